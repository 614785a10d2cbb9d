using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using Npgsql;

namespace Tests;

/// <summary>The running site (./start.sh) as its callers reach it, and its database.</summary>
public static class Site
{
    /// <summary>
    /// BaseAddress ends in '/', so relative paths like "api/..." resolve under it.
    /// </summary>
    public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/"), Timeout = TimeSpan.FromMinutes(3) };

    /// <summary>
    /// PG_PORT overrides the default port 55432.
    /// </summary>
    public static string Db => $"Host=127.0.0.1;Port={Environment.GetEnvironmentVariable("PG_PORT") ?? "55432"};Username=postgres;Database=landetix";

    /// <summary>Posts JSON the way the site's front end does and answers the JSON it gets.</summary>
    public static JToken Post(string path, object body)
    {
        var content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
        var response = Http.PostAsync(path, content).Result;
        string text = response.Content.ReadAsStringAsync().Result;
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
        // An empty body answers null rather than failing to parse.
        return text.Length == 0 ? null : JToken.Parse(text);
    }

    /// <summary>Posts XML the way a provider does and answers the XML it gets.</summary>
    public static XElement PostXml(string path, XElement body)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body.ToString(), Encoding.UTF8, "text/xml") };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
        var response = Http.SendAsync(request).Result;
        string text = response.Content.ReadAsStringAsync().Result;
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
        return XElement.Parse(text);
    }

    /// <summary>Runs SQL on the site's PostgreSQL database and answers the first column of the first row.</summary>
    public static object Sql(string sql)
    {
        using var connection = new NpgsqlConnection(Db);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        object value = command.ExecuteScalar();
        // Both an empty result and a NULL value come back as null.
        return value == DBNull.Value ? null : value;
    }

    /// <summary>
    /// A new active client put straight into the database, with its options, default profile and balance:
    /// (IdClient, user name, password, e-mail).
    /// </summary>
    public static (long Id, string User, string Password, string Email) NewClient(decimal balance = 0, string options = "")
    {
        // A unique user name, reused for the e-mail.
        string user = "u" + Guid.NewGuid().ToString("N").Substring(0, 12);
        string password = "Clave1234";
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        // Stored as base64 salt, ':', then base64 of a 32-byte PBKDF2-SHA256 key over 10000
        // iterations.
        string hash = Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32));
        // Document and phone numbers are random eight-digit values, 10000000 to 99999998, since
        // Next's upper bound is exclusive.
        long id = Convert.ToInt64(Sql($@"INSERT INTO dbo.Clients (UserLogin, PasswordEnc, Name, LastName, IdDocumentType, DocumentNumber, Sex, BirthDate,
              Status, Email, CellPhone, IdCountryAddress, IdState, IdTown, IdCountryBorn, IdCivilStatus, IdLevel, IdOcupation)
            VALUES ('{user}', '{hash}', 'Ana', 'Gómez', 1, '{Random.Shared.Next(10000000, 99999999)}', 'F', '1990-05-01', 'A',
              '{user}@mail.test', '11{Random.Shared.Next(10000000, 99999999)}', 12, 1, 1, 12, 1, 1, 1) RETURNING IdClient"));
        // options is pasted into the SET clause, so it must be empty or start with ", ".
        Sql($"INSERT INTO dbo.ClientOptions (IdClient, TermsAccepted) VALUES ({id}, true); UPDATE dbo.ClientOptions SET TermsAccepted = true {options} WHERE IdClient = {id}");
        Sql($"INSERT INTO dbo.ClientProfiles (IdClient, IdProfile) VALUES ({id}, 1)");
        // Invariant culture writes 300.50 with a dot whatever the machine's locale.
        Sql($"INSERT INTO dbo.Balances (IdClient, IdAccountType, Amount) VALUES ({id}, 1, {balance.ToString(System.Globalization.CultureInfo.InvariantCulture)})");
        return (id, user, password, user + "@mail.test");
    }

    /// <summary>The client as the site names it once logged in: its id, user name and password, and the request's other fields.</summary>
    public static JObject AsClient((long Id, string User, string Password, string Email) client, object fields = null)
    {
        JObject body = JObject.FromObject(new { IdClient = client.Id.ToString(), UserName = client.User, client.Password });
        // Same-named fields replace the client's own values.
        if (fields != null)
            body.Merge(JObject.FromObject(fields));
        return body;
    }

    /// <summary>
    /// Only the balance of account type 1 is read.
    /// </summary>
    public static decimal BalanceOf(long idClient) => Convert.ToDecimal(Sql($"SELECT Amount FROM dbo.Balances WHERE IdClient = {idClient} AND IdAccountType = 1"));
}
