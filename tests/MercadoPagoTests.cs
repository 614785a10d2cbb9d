using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Tests;

/// <summary>
/// MercadoPago deposits: Checkout Pro (MercadoPagoPay, MercadoPagoPayNew), teller-recorded (EcommerceMPCreatePreference,
/// PaymentMercadoPagoPreferenceBetNew), the notifications the stand-in sends when the payer pays, card payments
/// (MPCallback) and the refund webhook (MPWebHook).
/// </summary>
public class MercadoPagoTests
{
    /// <summary>
    /// These are the two Checkout Pro endpoints. Each theory runs its case once per endpoint of a
    /// pair, so both endpoints must keep the same behaviour.
    /// </summary>
    const string Pay1 = "api/LandeTix/MercadoPagoPay", PayNew = "api/LandeTix/MercadoPagoPayNew";
    /// <summary>
    /// These are the teller-recorded endpoints. Ecommerce has no api/LandeTix prefix, so it is
    /// posted as a path relative to the site's base address.
    /// </summary>
    const string Ecommerce = "EcommerceMPCreatePreference", BetNew = "api/LandeTix/PaymentMercadoPagoPreferenceBetNew";

    /// <summary>A call to MercadoPago's API at the stand-in, as the payer (or, with a token, the merchant) makes it.</summary>
    static JObject AtMercadoPago(string path, JObject body, bool merchant = false)
    {
        // The URL is absolute, so Site.Http's base address is bypassed and the request reaches the
        // MercadoPago service instead of the site.
        var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:8091/mercadopago/" + path)
        {
            Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json")
        };
        // Only merchant calls, such as refunds, carry the bearer token; payer calls go without
        // authorization.
        if (merchant)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "mp-checkout-access-token");
        var response = Site.Http.SendAsync(request).Result;
        string text = response.Content.ReadAsStringAsync().Result;
        // The message carries the path, status code and body, so a failing call shows the
        // service's own answer.
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
        return JObject.Parse(text);
    }

    /// <summary>The payer pays the preference (the stand-in then notifies the site) and the payment's id.</summary>
    static long Pay(string preference, string status = "approved", decimal? amount = null)
    {
        // The service takes the payment status from the body; passing "rejected" drives the
        // rejection test.
        var body = new JObject { ["status"] = status };
        // With no amount the whole preference is paid; with an amount only that part is paid, as
        // with 400 and then 600 of a 1000 deposit.
        if (amount != null)
            body["amount"] = amount;
        // The returned id is the MercadoPago payment id, which the site stores in
        // ProviderTransaccionId.
        return (long)AtMercadoPago($"checkout/preferences/{preference}/pay", body)["id"];
    }

    static void Refund(long payment) => AtMercadoPago($"v1/payments/{payment}/refunds", new JObject(), merchant: true);

    /// <summary>Starts a deposit through endpoint: the preference's id and the client's new movement.</summary>
    static (string Preference, int NoMvtGame) Deposit(string endpoint, long idClient, decimal amount, string bonusCode = null)
    {
        JToken answer = Site.Post(endpoint, new { IdClient = idClient, Amount = amount, BonusCode = bonusCode });
        // The endpoints answer in two shapes. Some put the preference under "data"; others leave
        // "data" null and put it under "ResponseMP". Either way the object holds Url and
        // PreferenceId.
        JToken mp = answer["data"].Type == JTokenType.Null ? answer["ResponseMP"] : answer["data"];
        Assert.StartsWith("http://127.0.0.1:8091/mercadopago/", (string)mp["Url"]);
        // The new movement is taken to be the client's highest NoMvtGame, which holds only while
        // this deposit is the client's latest movement.
        return ((string)mp["PreferenceId"], Convert.ToInt32(Site.Sql($"SELECT MAX(NoMvtGame) FROM dbo.MvtGame WHERE IdClient = {idClient}")));
    }

    /// <summary>
    /// The tests expect status 2 before payment, 1 once the deposit is credited, and 3 after a
    /// refund or rejection.
    /// </summary>
    static int Status(int noMvtGame) => Convert.ToInt32(Site.Sql($"SELECT Status FROM dbo.MvtGameAccount WHERE NoMvtGame = {noMvtGame}"));

    /// <summary>
    /// Several payment ids share one string: they are comma-separated for a deposit paid in parts
    /// and "|"-separated when an approved deposit is paid again.
    /// </summary>
    static string PaymentIds(int noMvtGame) => (string)Site.Sql($"SELECT ProviderTransaccionId FROM dbo.MvtGame WHERE NoMvtGame = {noMvtGame}");

    static JToken CardPayment(long idClient, string holder, string amount)
    {
        // Tokenizes the card at the service with its public key. The holder name decides the
        // outcome: "APRO" is approved and other names are rejected, as the card test checks.
        JObject token = AtMercadoPago("v1/card_tokens?public_key=TEST-public-key", JObject.FromObject(new
        {
            card_number = "5031755734530604", expiration_month = 11, expiration_year = 2030, security_code = "123",
            cardholder = new { name = holder, identification = new { type = "DNI", number = "12345678" } }
        }));
        // Amount and IDClient go as strings. Amount may use a comma as the decimal separator:
        // "300,50" credits 300.50 in the webhook test.
        return Site.Post("api/LandeTix/MPCallback", new
        {
            token = (string)token["id"], issuer_id = "3", installments = "1", payment_method_id = "master", Amount = amount, IDClient = idClient.ToString()
        });
    }

    /// <summary>
    /// Before payment the deposit exists with status 2 and nothing is credited. After Pay, the
    /// service's notification credits 1000, sets status 1 and records the payment id.
    /// </summary>
    [Theory]
    [InlineData(Pay1)]
    [InlineData(PayNew)]
    public void CheckoutDepositIsCreditedWhenThePayerPays(string endpoint)
    {
        var client = Site.NewClient();
        var (preference, no) = Deposit(endpoint, client.Id, 1000);
        Assert.Equal(2, Status(no));
        Assert.Equal(0m, Site.BalanceOf(client.Id));

        long payment = Pay(preference);

        Assert.Equal(1000m, Site.BalanceOf(client.Id));
        Assert.Equal(1, Status(no));
        Assert.Equal(payment.ToString(), PaymentIds(no));
    }

    /// <summary>
    /// The 1210 deposit splits into 1000 net and 210 of VAT (1210 / 1.21 = 1000). The game movement
    /// holds 1000, and the teller movement holds the gross 1210 under the endpoint's operation. Its
    /// items 1210, -210 and -1000 sum to zero. Paying credits the net 1000 and settles the teller
    /// movement to status 1.
    /// </summary>
    [Theory]
    [InlineData(Ecommerce, 1016)]
    [InlineData(BetNew, 1015)]
    public void TellerDepositCreditsTheAmountNetOfVatAndSettlesTheTellerMovement(string endpoint, int tellerOperation)
    {
        var client = Site.NewClient();
        var (preference, no) = Deposit(endpoint, client.Id, 1210);
        object noMvtTeller = Site.Sql($"SELECT NoMvtTeller FROM dbo.MvtGameAccount WHERE NoMvtGame = {no}");
        Assert.Equal(1000m, Convert.ToDecimal(Site.Sql($"SELECT Amount FROM dbo.MvtGame WHERE NoMvtGame = {no}")));
        Assert.Equal(tellerOperation + " 1210.00", Site.Sql($"SELECT IdOperation || ' ' || Amount FROM dbo.MvtTeller WHERE NoMvtTeller = {noMvtTeller}"));
        Assert.Equal("1210.00 -210.00 -1000.00", Site.Sql($"SELECT string_agg(CAST(Amount AS text), ' ' ORDER BY IdItem) FROM dbo.MvtTellerItem WHERE NoMvtTeller = {noMvtTeller}"));

        Pay(preference);

        Assert.Equal(1000m, Site.BalanceOf(client.Id));
        Assert.Equal(1, Status(no));
        Assert.Equal(1, Convert.ToInt32(Site.Sql($"SELECT Status FROM dbo.MvtTeller WHERE NoMvtTeller = {noMvtTeller}")));
    }

    /// <summary>
    /// After 400 of 1000, nothing is credited and the status stays 2. The 600 that completes the
    /// deposit credits the full 1000, and both payment ids are stored comma-separated.
    /// </summary>
    [Theory]
    [InlineData(Pay1)]
    [InlineData(PayNew)]
    public void ADepositPaidInPartIsCreditedOnceTheRestIsPaid(string endpoint)
    {
        var client = Site.NewClient();
        var (preference, no) = Deposit(endpoint, client.Id, 1000);

        long first = Pay(preference, amount: 400);
        Assert.Equal(0m, Site.BalanceOf(client.Id));
        Assert.Equal(2, Status(no));

        long rest = Pay(preference, amount: 600);
        Assert.Equal(1000m, Site.BalanceOf(client.Id));
        Assert.Equal(first + "," + rest, PaymentIds(no));
    }

    /// <summary>
    /// A repeated payment leaves the balance at 1000 and is recorded with "|". The site mails about
    /// it, and the mail is found among the files in .run/mail/new below the directory that holds
    /// start.sh.
    /// </summary>
    [Theory]
    [InlineData(Pay1)]
    [InlineData(PayNew)]
    public void ASecondPaymentOfAnApprovedDepositIsMailedAndNotCredited(string endpoint)
    {
        var client = Site.NewClient();
        var (preference, no) = Deposit(endpoint, client.Id, 1000);
        long first = Pay(preference);

        long second = Pay(preference);

        Assert.Equal(1000m, Site.BalanceOf(client.Id));
        Assert.Equal(first + "|" + second, PaymentIds(no));
        string root = AppContext.BaseDirectory;
        // Walks up from the test binaries' directory to the one holding start.sh. TrimEnd stops
        // GetDirectoryName from returning the same path when the path ends in a slash.
        while (!File.Exists(Path.Combine(root, "start.sh")))
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        // The subject is MIME-encoded, where "=20" is a space, so "Mov:=20" plus the movement
        // number picks this deposit's mail. Single fails if no mail or more than one matches.
        string mail = Directory.GetFiles(Path.Combine(root, ".run", "mail", "new")).Select(File.ReadAllText)
            .Single(m => m.Contains("To: pagos@landetix.local") && m.Contains("Mov:=20" + no + "?="));
        // The body starts after the first blank line and is base64 split into lines, so the line
        // breaks are removed before decoding.
        string body = Encoding.UTF8.GetString(Convert.FromBase64String(mail.Substring(mail.IndexOf("\n\n")).Replace("\n", "")));
        Assert.Contains("Nro. Mov: " + no + "<br/>PaymentId/Operación (Mercado Pago): " + second + "<br/>", body);
    }

    /// <summary>
    /// The notification names the other client's 1000 movement but carries the payment id of the
    /// first client's 100 deposit. It must credit nothing: the balances stay 100 and 0, and the
    /// large movement stays at status 2.
    /// </summary>
    [Theory]
    [InlineData(Pay1, "MercadoPagoNotificationPay")]
    [InlineData(PayNew, "MercadoPagoNotificationPayNew")]
    public void ANotificationCreditsOnlyTheMovementItsOrderPays(string endpoint, string notification)
    {
        var client = Site.NewClient();
        var other = Site.NewClient();
        long payment = Pay(Deposit(endpoint, client.Id, 100).Preference);
        int large = Deposit(endpoint, other.Id, 1000).NoMvtGame;

        Site.Post($"api/LandeTix/{notification}/{other.Id}/{large}?source_news=ipn&topic=payment&id={payment}", new { });

        Assert.Equal((100m, 0m), (Site.BalanceOf(client.Id), Site.BalanceOf(other.Id)));
        Assert.Equal(2, Status(large));
    }

    /// <summary>
    /// Starting from 50, the 1000 deposit is credited. The merchant's refund at the service then
    /// brings the balance back to 50 and sets status 3.
    /// </summary>
    [Theory]
    [InlineData(Pay1)]
    [InlineData(PayNew)]
    public void ARefundTakesTheDepositBack(string endpoint)
    {
        var client = Site.NewClient(balance: 50);
        var (preference, no) = Deposit(endpoint, client.Id, 1000);
        long payment = Pay(preference);

        Refund(payment);

        Assert.Equal(50m, Site.BalanceOf(client.Id));
        Assert.Equal(3, Status(no));
    }

    /// <summary>
    /// A rejected payment credits nothing, sets status 3 and still records the payment id.
    /// </summary>
    [Theory]
    [InlineData(Pay1)]
    [InlineData(PayNew)]
    public void ARejectedPaymentCancelsTheDeposit(string endpoint)
    {
        var client = Site.NewClient();
        var (preference, no) = Deposit(endpoint, client.Id, 1000);

        long payment = Pay(preference, "rejected");

        Assert.Equal(0m, Site.BalanceOf(client.Id));
        Assert.Equal(3, Status(no));
        Assert.Equal(payment.ToString(), PaymentIds(no));
    }

    /// <summary>
    /// options is appended to the SET clause of NewClient's ClientOptions update, turning off one
    /// permission; 600000 is above the 500,000 maximum. Each refusal answers code 2 and writes no
    /// movement.
    /// </summary>
    [Theory]
    [InlineData(Ecommerce, ", CanDeposit = false", 100, "No tiene permitido realizar Depósitos")]
    [InlineData(Ecommerce, ", CanDepositCC = false", 100, "No tiene permitido realizar Depósitos Electrónicos")]
    [InlineData(Ecommerce, "", 600000, "El monto máximo por depósito es $ 500,000.00")]
    [InlineData(BetNew, ", CanDeposit = false", 100, "No tiene permitido realizar Depósitos")]
    [InlineData(BetNew, ", CanDepositCC = false", 100, "No tiene permitido realizar Depósitos Electrónicos")]
    [InlineData(BetNew, "", 600000, "El monto máximo por depósito es $ 500,000.00")]
    public void ADepositTheClientMayNotMakeIsRefused(string endpoint, string options, int amount, string message)
    {
        var client = Site.NewClient(options: options);

        JToken answer = Site.Post(endpoint, new { IdClient = client.Id, Amount = amount });

        Assert.Equal(2, (int)answer["ResponseCode"]);
        Assert.Equal(message, (string)answer["ResponseDesc"]);
        Assert.Equal(0L, Site.Sql($"SELECT COUNT(*) FROM dbo.MvtGame WHERE IdClient = {client.Id}"));
    }

    /// <summary>
    /// An unknown bonus code is refused with code 2 before any movement is written.
    /// </summary>
    [Theory]
    [InlineData(Ecommerce)]
    [InlineData(BetNew)]
    public void AnInvalidBonusCodeIsRefused(string endpoint)
    {
        var client = Site.NewClient();

        JToken answer = Site.Post(endpoint, new { IdClient = client.Id, Amount = 100, BonusCode = "NO-SUCH-CODE" });

        Assert.Equal(2, (int)answer["ResponseCode"]);
        Assert.Equal("Bóno inválido", (string)answer["ResponseDesc"]);
        Assert.Equal(0L, Site.Sql($"SELECT COUNT(*) FROM dbo.MvtGame WHERE IdClient = {client.Id}"));
    }

    /// <summary>
    /// The first deposit earns the type 1 bonus, which has no code; the second earns the type 2
    /// bonus through its code. string_agg ordered by NoMvt lists them in the order they were
    /// earned.
    /// </summary>
    [Theory]
    [InlineData(Pay1)]
    [InlineData(PayNew)]
    public void AFirstDepositAndABonusCodeEarnTheirBonuses(string endpoint)
    {
        // A fresh code on each run keeps this bonus from matching codes inserted by earlier runs.
        string code = "MP" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Site.Sql($@"INSERT INTO dbo.Bonus (Name, Type, Status, AssignStartDate, AssignEndDate, BonusCode) VALUES
            ('Primer depósito', 1, 1, now() - interval '1 day', now() + interval '1 day', NULL), ('Código', 2, 1, now() - interval '1 day', now() + interval '1 day', '{code}')");
        try
        {
            var client = Site.NewClient();
            Pay(Deposit(endpoint, client.Id, 1000).Preference);
            Pay(Deposit(endpoint, client.Id, 500, code).Preference);

            Assert.Equal("Primer depósito,Código", Site.Sql($"SELECT string_agg(b.Name, ',' ORDER BY m.NoMvt) FROM dbo.MvtBonus m JOIN dbo.Bonus b ON b.IdBonus = m.IdBonus WHERE m.IdClient = {client.Id}"));
        }
        finally
        {
            // Deactivates every bonus with these names, including those from earlier runs, so they
            // stay inactive for other tests even when an assertion fails.
            Site.Sql("UPDATE dbo.Bonus SET Status = 0 WHERE Name IN ('Primer depósito', 'Código')");
        }
    }

    /// <summary>
    /// Only the "APRO" holder is approved and credited. "OTHE" is answered with code 2 and the
    /// service's status detail, and an unknown token with code 1. The operation 1011 rows read
    /// "1,5": the approved and rejected payments each leave a movement, and the unknown token
    /// leaves none of that operation.
    /// </summary>
    [Fact]
    public void ACardPaymentIsApprovedOnlyForTheTestHolderApro()
    {
        var client = Site.NewClient();

        JToken approved = CardPayment(client.Id, "APRO", "300");
        JToken rejected = CardPayment(client.Id, "OTHE", "300");
        JToken unknownToken = Site.Post("api/LandeTix/MPCallback", new
        {
            token = "vencido", issuer_id = "3", installments = "1", payment_method_id = "master", Amount = "300", IDClient = client.Id.ToString()
        });

        Assert.Equal("0 PAGO OK! accredited", approved["ResponseCode"] + " " + approved["ResponseDesc"]);
        Assert.Equal("2 PAGO ???! cc_rejected_other_reason", rejected["ResponseCode"] + " " + rejected["ResponseDesc"]);
        Assert.Equal("1 Error en pago", unknownToken["ResponseCode"] + " " + unknownToken["ResponseDesc"]);
        Assert.Equal(300m, Site.BalanceOf(client.Id));
        Assert.Equal("1,5", Site.Sql($"SELECT string_agg(CAST(a.Status AS text), ',' ORDER BY m.NoMvtGame) FROM dbo.MvtGame m JOIN dbo.MvtGameAccount a ON a.NoMvtGame = m.NoMvtGame WHERE m.IdClient = {client.Id} AND m.IdOperation = 1011"));
    }

    /// <summary>
    /// 20 plus 300.50 gives 320.50. The refund at the service makes it call the webhook, which
    /// takes 300.50 back with one operation 1012 movement. Posting the same webhook again changes
    /// neither the balance nor the count.
    /// </summary>
    [Fact]
    public void TheRefundWebhookTakesACardRechargeBackOnce()
    {
        var client = Site.NewClient(balance: 20);
        CardPayment(client.Id, "APRO", "300,50");
        Assert.Equal(320.50m, Site.BalanceOf(client.Id));
        // A card payment's MercadoPago id is stored in ProviderSessionId, unlike Checkout
        // deposits, which use ProviderTransaccionId.
        string payment = (string)Site.Sql($"SELECT ProviderSessionId FROM dbo.MvtGame WHERE IdClient = {client.Id} AND IdOperation = 1011");
        string refunds = $"SELECT COUNT(*) || ' ' || SUM(Amount) FROM dbo.MvtGame WHERE IdClient = {client.Id} AND IdOperation = 1012";

        Refund(long.Parse(payment)); // MercadoPago then calls the webhook
        Assert.Equal(20m, Site.BalanceOf(client.Id));
        Assert.Equal("1 300.50", Site.Sql(refunds));

        Site.Post("api/LandeTix/MPWebHook", new { action = "payment.updated", type = "payment", data = new { id = payment } });
        Assert.Equal(20m, Site.BalanceOf(client.Id));
        Assert.Equal("1 300.50", Site.Sql(refunds));
    }

    /// <summary>
    /// Each path answers a missing client differently. MercadoPagoPay fails with HTTP 500 and an
    /// ExceptionMessage, so it is read with the raw client, since Site.Post would fail the test on
    /// it. The teller and card endpoints answer code 1.
    /// </summary>
    [Fact]
    public void AnUnknownClientIsAnsweredAsTheCodeSays()
    {
        var response = Site.Http.PostAsync(Pay1, new StringContent("{\"IdClient\":999999999,\"Amount\":100}", Encoding.UTF8, "application/json")).Result;
        Assert.Equal(500, (int)response.StatusCode);
        Assert.Equal("No se puede realizar la operación porque el cliente han sido eliminado.", (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["ExceptionMessage"]);

        JToken teller = Site.Post(Ecommerce, new { IdClient = 999999999, Amount = 100 });
        Assert.Equal("1 No existe el Cliente", teller["ResponseCode"] + " " + teller["ResponseDesc"]);

        JToken card = CardPayment(999999999, "APRO", "100");
        Assert.Equal("1 No existe el Cliente", card["ResponseCode"] + " " + card["ResponseDesc"]);
    }
}
