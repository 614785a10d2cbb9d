/*
 * Drives the site's account endpoints over HTTP through Site.Post and checks each outcome in up to
 * three places: the JSON answer's ResponseCode and fields, rows read back with Site.Sql, and files
 * under the repository's .run folder (mails delivered and images uploaded). Root is found once, by
 * walking up from the test binary's folder, and both MailsTo and the image test build their paths
 * from it. Each test makes its own users, with NewName or Site.NewClient, and mails are picked by
 * recipient address, so one test's rows and mails are not read as another's.
 */
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Tests;

/// <summary>Accounts as a new client meets them: register, activate, log in, profile, passwords, balance, favourites, images.</summary>
public class AccountTests
{
    /// <summary>
    /// A base64 image used as the photo and document payload; the tests only compare stored or
    /// written bytes with its decoding.
    /// </summary>
    const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC";

    static readonly string Root = FindRoot();

    /// <summary>
    /// Climbs parent folders until one holds start.sh, so the test binary must lie somewhere below
    /// that folder.
    /// </summary>
    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "start.sh"))) dir = dir.Parent;
        return dir.FullName;
    }

    /// <summary>The bodies of the mails sent to an address, oldest first (aiosmtpd's mailbox, .run/mail/new).</summary>
    static string[] MailsTo(string email) =>
        Directory.GetFiles(Path.Combine(Root, ".run", "mail", "new")).OrderBy(File.GetLastWriteTimeUtc).Select(File.ReadAllText)
            .Where(m => Regex.IsMatch(m, "^To: " + Regex.Escape(email) + "$", RegexOptions.Multiline))
            .Select(m => m.Substring(m.IndexOf("\n\n") + 2))
            .Select(b => Encoding.UTF8.GetString(Convert.FromBase64String(b))).ToArray();

    /// <summary>
    /// Non-greedy, so it takes only the first bold element; with no match the group's value is an
    /// empty string.
    /// </summary>
    static string Bold(string body) => Regex.Match(body, "<b>(.*?)</b>").Groups[1].Value;

    static int Code(JToken answer) => (int)answer["ResponseCode"];

    /// <summary>
    /// DocumentNumber and CelPhone are random eight-digit numbers (10000000 to 99999998), so
    /// repeated registrations differ in them; the fixed password meets the rules checked by
    /// UserAvailableChecksThePasswordRulesAndTheName.
    /// </summary>
    static JToken Register(string user, string email, bool withDocuments)
    {
        var client = new Dictionary<string, string>
        {
            ["DocumentNumber"] = Random.Shared.Next(10000000, 99999999).ToString(), ["IdDocumentType"] = "1", ["Password"] = "Inicio123",
            ["Email"] = email, ["Name"] = "Juan", ["LastName"] = "Pérez", ["Sex"] = "M", ["BirthDate"] = "1990-05-01",
            ["DocumentExpirationDate"] = "2030-01-01", ["IdCivilStatus"] = "2", ["CountryBorn"] = "12",
            ["CelPhone"] = "15" + Random.Shared.Next(10000000, 99999999), ["Phone"] = "", ["AddAddress"] = "Calle 7 1234",
            ["AddPC"] = "1900", ["CountryAddress"] = "12", ["IdState"] = "1", ["IdTown"] = "2", ["UserName"] = user
        };
        // Both document sides get the same image, which is why the first test expects exactly two
        // ClientDocuments rows matching its decoding, and point of sale 3.
        if (withDocuments)
        {
            client["DocumentFront"] = client["DocumentBack"] = Png;
            client["PointSale"] = "3";
        }
        return Site.Post("api/LandeTix/CreateClient", client);
    }

    static (string User, string Email) NewName()
    {
        // The letter n plus the first 12 hex digits of a new GUID, e.g. n3f2a9c01b7d4; the address
        // is built from it, so MailsTo finds only this user's mails.
        string user = "n" + Guid.NewGuid().ToString("N").Substring(0, 12);
        return (user, user + "@mail.test");
    }

    static JToken Login(string user, string password) => Site.Post("api/LandeTix/Login", new { UserName = user, Password = password });

    [Fact]
    public void CreateClientRegistersTwoClientsAndTheMailedCodeActivatesOne()
    {
        var (user, email) = NewName();
        JToken created = Register(user, email, withDocuments: true);
        Assert.Equal(0, Code(created));
        long id = (long)created["IdClient"];
        Assert.Equal("P", Site.Sql($"SELECT Status FROM dbo.Clients WHERE IdClient = {id}"));
        Assert.Equal(2L, Site.Sql($"SELECT COUNT(*) FROM dbo.ClientDocuments WHERE IdClient = {id} AND Photo = decode('{Png}', 'base64')"));
        Assert.Equal(3, Site.Sql($"SELECT IdPointSale FROM dbo.ClientPointSale WHERE IdClient = {id}"));
        Assert.Equal(1L, Site.Sql($"SELECT COUNT(*) FROM dbo.ClientProfiles WHERE IdClient = {id}"));
        Assert.Equal(false, Site.Sql($"SELECT TermsAccepted FROM dbo.ClientOptions WHERE IdClient = {id}"));
        // A second user, different in name and email and without documents, still registers and
        // gets no document rows.
        JToken second = Register(user + "b", "b" + email, withDocuments: false);
        Assert.Equal(0, Code(second));
        Assert.Equal(0L, Site.Sql($"SELECT COUNT(*) FROM dbo.ClientDocuments WHERE IdClient = {second["IdClient"]}"));
        // Registering the first user name again, even with a new address, is refused with code 2.
        Assert.Equal(2, Code(Register(user, "c" + email, withDocuments: false)));

        // Single() also asserts that exactly one mail has reached this address so far; its bold
        // text is the activation code.
        string code = Bold(MailsTo(email).Single());
        // The code sent surely differs from the mailed one (AAAA, unless the real code is AAAA);
        // it must answer 3 and leave the status at P.
        Assert.Equal(3, Code(Site.Post("api/LandeTix/confirmUserName", new { userName = user, Code = code == "AAAA" ? "BBBB" : "AAAA" })));
        Assert.Equal("P", Site.Sql($"SELECT Status FROM dbo.Clients WHERE IdClient = {id}"));

        Assert.Equal(0, Code(Site.Post("api/LandeTix/resendCode", new { userName = user })));
        // Last() takes the newest mail, as MailsTo orders by write time, and the stored
        // ActivationCode must equal the resent code.
        string resent = Bold(MailsTo(email).Last());
        Assert.Equal(resent, Site.Sql($"SELECT ActivationCode FROM dbo.Clients WHERE IdClient = {id}"));
        Assert.Equal(0, Code(Site.Post("api/LandeTix/confirmUserName", new { userName = user, Code = resent })));
        Assert.Equal("A", Site.Sql($"SELECT Status FROM dbo.Clients WHERE IdClient = {id}"));
    }

    [Theory]
    [InlineData("Abcdefg1", 0)]
    [InlineData("Abc1", 2)]                   // too short
    [InlineData("Abcdefgh", 2)]               // no number
    [InlineData("abcdefg1", 2)]               // no upper case
    [InlineData("ABCDEFG1", 2)]               // no lower case
    [InlineData("Abcd efg1", 2)]              // a space
    public void UserAvailableChecksThePasswordRulesAndTheName(string password, int code)
    {
        // Each row gives a fresh name and a password with its expected code; an accepted password
        // is tried again with an existing client's name, which must answer 1.
        Assert.Equal(code, Code(Site.Post("api/LandeTix/UserAvailable", new { UserName = NewName().User, Password = password })));
        if (code == 0)
            Assert.Equal(1, Code(Site.Post("api/LandeTix/UserAvailable", new { UserName = Site.NewClient().User, Password = password })));
    }

    [Fact]
    public void EmailAvailableAnswersWhetherAnEmailIsInUse()
    {
        Assert.Equal(1, Code(Site.Post("api/LandeTix/EmailAvailable", new { Email = Site.NewClient().Email })));
        Assert.Equal(0, Code(Site.Post("api/LandeTix/EmailAvailable", new { Email = NewName().Email })));
    }

    [Fact]
    public void LoginAsksForTheTermsUntilTheyAreAccepted()
    {
        var c = Site.NewClient();
        // Clears TermsAccepted so that the first login has to ask for the terms.
        Site.Sql($"UPDATE dbo.ClientOptions SET TermsAccepted = false WHERE IdClient = {c.Id}");
        JToken first = Login(c.User, c.Password);
        Assert.Equal(0, Code(first));
        Assert.Equal("AceptTerms", (string)first["Status"]);
        Assert.Equal("Términos y condiciones del sitio", (string)first["ResponseDesc"]);
        // Even the login that answers with the terms marks the client Online.
        Assert.Equal(true, Site.Sql($"SELECT Online FROM dbo.ClientOptions WHERE IdClient = {c.Id}"));

        Assert.Equal(0, Code(Site.Post("api/LandeTix/AceptTerms", new { UserName = c.User })));
        JToken second = Login(c.User, c.Password);
        Assert.Equal("Active", (string)second["Status"]);
        Assert.Equal(c.Id, (long)second["IdClient"]);
        Assert.Equal("Buenos Aires", (string)second["AddState"]);
        Assert.Equal(0, Code(Site.Post("api/LandeTix/ValidateUserLogin", new { UserName = c.User })));
    }

    [Theory]
    [InlineData(", Active = false", 4)]
    [InlineData(", Bloqued = true", 5)]
    [InlineData(", Disabled = true", 5)]
    public void LoginAndValidateUserLoginRefuseAnInactiveBlockedOrDisabledClient(string options, int code)
    {
        // Each row sets one option column on the new client; Login and ValidateUserLogin must both
        // answer the same code.
        var c = Site.NewClient(options: options);
        Assert.Equal(code, Code(Login(c.User, c.Password)));
        Assert.Equal(code, Code(Site.Post("api/LandeTix/ValidateUserLogin", new { UserName = c.User })));
    }

    [Fact]
    public void FailedLoginsCloseTheAccountAndPassRecoveryReopensIt()
    {
        var c = Site.NewClient();
        // Three wrong passwords answer 3, 3 and then 6, and after that the right password is
        // refused with 6 as well.
        Assert.Equal(new[] { 3, 3, 6 }, Enumerable.Range(0, 3).Select(_ => Code(Login(c.User, "Mala12345"))));
        Assert.Equal(6, Code(Login(c.User, c.Password)));

        // A malformed address answers 3, and a real address paired with another user name answers
        // 2.
        Assert.Equal(3, Code(Site.Post("api/LandeTix/PassRecovery", new { Email = "no es un correo" })));
        Assert.Equal(2, Code(Site.Post("api/LandeTix/PassRecovery", new { Email = c.Email, UserName = "otro" })));
        Assert.Equal(0, Code(Site.Post("api/LandeTix/PassRecovery", new { Email = c.Email })));
        string mail = MailsTo(c.Email).Single();
        Assert.Contains("Ana Gómez", mail);
        Assert.Contains(c.User, mail);

        // After recovery the attempts count again from the start: two wrong ones answer 3, and the
        // mailed password (the bold text) logs in.
        Assert.Equal(new[] { 3, 3 }, Enumerable.Range(0, 2).Select(_ => Code(Login(c.User, "Mala12345"))));
        Assert.Equal(0, Code(Login(c.User, Bold(mail))));
    }

    [Fact]
    public void UserRecoveryMailsTheUserName()
    {
        var c = Site.NewClient();
        // Codes: 3 for a malformed address, 1 for an address nobody uses, 0 for the client's own,
        // whose mail holds the user name in bold.
        Assert.Equal(3, Code(Site.Post("api/LandeTix/UserRecovery", new { Email = "sin-arroba" })));
        Assert.Equal(1, Code(Site.Post("api/LandeTix/UserRecovery", new { Email = NewName().Email })));
        Assert.Equal(0, Code(Site.Post("api/LandeTix/UserRecovery", new { Email = c.Email })));
        Assert.Equal(c.User, Bold(MailsTo(c.Email).Single()));
    }

    [Fact]
    public void UpdateClientChangesTheProfileAndStoresTheImages()
    {
        var c = Site.NewClient();
        var change = new { UserName = c.User, Password = c.Password, Name = "Ana María", LastName = "Gómez", Sex = "F", Cbu = "0110599520000001234567",
            AliasCbu = "ana.gomez", Photo = Png, DocumentFront = Png, DocumentBack = Png };
        // with on an anonymous type copies change with one property replaced; a wrong password
        // answers 3 before the valid request is sent.
        Assert.Equal(3, Code(Site.Post("api/LandeTix/UpdateClient", change with { Password = "Mala12345" })));

        JToken answer = Site.Post("api/LandeTix/UpdateClient", change);
        Assert.Equal(0, Code(answer));
        Assert.Equal("Ana María", (string)answer["Name"]);
        // One concatenated value checks the alias, the CBU and that all three image columns are
        // set, num_nonnulls giving 3.
        Assert.Equal("ana.gomez|0110599520000001234567|3",
            Site.Sql($"SELECT AliasCBU || '|' || CBU || '|' || num_nonnulls(Photo, DocumentFront, DocumentBack) FROM dbo.Clients WHERE IdClient = {c.Id}"));

        // A change that can't be read (no sex chosen) fails and leaves no transaction open.
        const string Idle = "SELECT count(*) FROM pg_stat_activity WHERE state = 'idle in transaction'";
        // Counts sessions idle in transaction before the failing call; the count must not grow
        // afterwards, and <= allows other sessions to finish meanwhile.
        long open = (long)Site.Sql(Idle);
        // Posted through Site.Http directly, because the expected answer is a 500 status rather
        // than a JSON ResponseCode.
        var failed = Site.Http.PostAsync("api/LandeTix/UpdateClient",
            new StringContent(JToken.FromObject(change with { Sex = "" }).ToString(), Encoding.UTF8, "application/json")).Result;
        Assert.Equal(500, (int)failed.StatusCode);
        Assert.True((long)Site.Sql(Idle) <= open);
    }

    [Fact]
    public void UpdatePassKeepsThePasswordRules()
    {
        var c = Site.NewClient();
        JToken Change(string old, string next) => Site.Post("api/LandeTix/UpdatePass", new { UserName = c.User, Password = old, NewPassword = next });
        // A new password without an upper-case letter or a digit answers 2, and a wrong old
        // password answers 3.
        Assert.Equal(2, Code(Change(c.Password, "aaaaaaaa")));
        Assert.Equal(2, Code(Change(c.Password, "sinmayus12")));
        Assert.Equal(3, Code(Change("Mala12345", "Nueva12345")));
        Assert.Equal(0, Code(Change(c.Password, "Nueva12345")));
        // Once changed, the old password is refused with 3.
        Assert.Equal(3, Code(Login(c.User, c.Password)));
        Assert.Equal(0, Code(Login(c.User, "Nueva12345")));

        var pending = Site.NewClient();
        // A client whose Status is P gets 4 from UpdatePass even with the right password.
        Site.Sql($"UPDATE dbo.Clients SET Status = 'P' WHERE IdClient = {pending.Id}");
        Assert.Equal(4, Code(Site.Post("api/LandeTix/UpdatePass", new { UserName = pending.User, Password = pending.Password, NewPassword = "Nueva12345" })));
    }

    [Fact]
    public void DownUserNameDeactivatesTheClient()
    {
        var c = Site.NewClient();
        Assert.Equal(3, Code(Site.Post("api/LandeTix/downUserName", new { UserName = c.User, Password = "Mala12345" })));
        Assert.Equal(0, Code(Site.Post("api/LandeTix/downUserName", new { UserName = c.User, Password = c.Password })));
        // The deactivation mail is the only one this client has received.
        Assert.Contains("desactivado", MailsTo(c.Email).Single());
        Assert.Equal(4, Code(Login(c.User, c.Password)));
    }

    [Fact]
    public void GetBalanceAnswersRealAndCashableWithoutBonus()
    {
        // With a balance of 150.50 and 50 blocked, Casheable is 150.50 - 50 = 100.50; amounts come
        // back as text with two decimals and a comma separator.
        var c = Site.NewClient(balance: 150.50m);
        Site.Sql($"UPDATE dbo.Balances SET AmountBloqued = 50 WHERE IdClient = {c.Id}");
        JToken answer = Site.Post("api/LandeTix/GetBalance", Site.AsClient(c));
        Assert.Equal(c.Id, (long)answer["IdClient"]);
        Assert.Equal("150,50|100,50|150,50|0,00|No disponible",
            string.Join("|", new[] { "Real", "Casheable", "Balance", "Bonus", "BonusStatus" }.Select(f => (string)answer[f])));

        // A second new client that sends c's IdClient gets IdClient 0 and a zero balance, not c's
        // figures.
        JToken others = Site.Post("api/LandeTix/GetBalance", Site.AsClient(Site.NewClient(), new { IdClient = c.Id.ToString() }));
        Assert.Equal((0L, "0,00"), ((long)others["IdClient"], (string)others["Real"]));
    }

    [Fact]
    public void SetLikedMarksAndUnmarksAGameThatGetGamesShowsAsLiked()
    {
        int first = CatalogueTests.NewGame("none", "none"), second = CatalogueTests.NewGame("none", "none");
        var client = Site.NewClient();
        void Like(int game, string like) => Site.Post("api/LandeTix/SetLiked", new { IdClient = client.Id.ToString(), IdMachine = game.ToString(), Like = like });

        // Liking both games and then unliking the first leaves only the second, which GetGames
        // with liked = 1 must return alone and flagged Liked.
        Like(first, "1");
        Like(second, "1");
        Like(first, "0");

        var liked = Site.Post("api/LandeTix/GetGames", new { IdClient = client.Id.ToString(), liked = "1", category = "", features = "", gameType = "" });
        Assert.Equal(new[] { second }, liked.Select(x => (int)x["IdMachine"]).ToArray());
        Assert.True((bool)liked[0]["Liked"]);
    }

    [Fact]
    public void UploadImageWritesCategoryAndGameImages()
    {
        string name = NewName().User;
        // Type C with Format .png writes categories/<name>.png; type 2 with the extension already
        // in IdImage writes games/<name>-2.png, the type joined to the name before the extension.
        Assert.True((bool)Site.Post("api/LandeTix/UploadImage", new { Type = "C", Format = ".png", Image = Png, IdImage = name }));
        Assert.True((bool)Site.Post("api/LandeTix/UploadImage", new { Type = "2", Format = "", Image = Png, IdImage = name + ".png" }));
        Assert.Equal(Convert.FromBase64String(Png), File.ReadAllBytes(Path.Combine(Root, ".run", "images", "categories", name + ".png")));
        Assert.Equal(Convert.FromBase64String(Png), File.ReadAllBytes(Path.Combine(Root, ".run", "images", "games", name + "-2.png")));
    }
}
