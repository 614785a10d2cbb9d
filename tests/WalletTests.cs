/*
 * Plays the casino integrators' wallet callbacks the way each provider calls them, then checks the
 * answers, the movements written and the balance. Launch inserts a new game for an integrator,
 * starts it for a client and returns the launch URL's query; later callbacks reuse its account
 * ids, tokens and sessions. Movements lists the client's movements, and AssertBalanceAgrees checks
 * that they add up to the balance change. CT and WAC count money in cents and Groove and Vibra in
 * currency units, while the stored movements are in currency units.
 */
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Tests;

/// <summary>The game providers' wallets (CT, WAC, Groove, Vibra) and the start of a game, played as the providers play them.</summary>
public class WalletTests
{
    /// <summary>
    /// The new IdGame is one past the highest present, and the integrator is looked up by
    /// ShortName. Each call adds a game row.
    /// </summary>
    static int NewGame(string integrator, string integratorGameId) => Convert.ToInt32(Site.Sql(
        $@"INSERT INTO dbo.LANDETIX_Games (IdGame, Name, IdIntegrator, IntegratorGameId)
           SELECT COALESCE(MAX(IdGame), 0) + 1, 'Juego {integratorGameId}', (SELECT IdIntegrator FROM dbo.Integrators WHERE ShortName = '{integrator}'), '{integratorGameId}'
           FROM dbo.LANDETIX_Games RETURNING IdGame"));

    /// <summary>Starts a new game of the integrator for the client, as the site does, and answers the launch URL's query.</summary>
    static System.Collections.Specialized.NameValueCollection Launch(string integrator, string integratorGameId, (long Id, string User, string Password, string Email) client)
    {
        // StartGame answers the launch URL as a JSON string; RealMoney "1" asks for a real-money
        // game.
        string url = Site.Post("api/casino/StartGame", Site.AsClient(client, new { IdGame = NewGame(integrator, integratorGameId).ToString(), RealMoney = "1" })).Value<string>();
        return HttpUtility.ParseQueryString(new Uri(url).Query);
    }

    /// <summary>The client's movements, "operation:amount" oldest first.</summary>
    static string Movements(long idClient) => (string)Site.Sql(
        $"SELECT string_agg(IdOperation || ':' || Amount, ' ' ORDER BY NoMvtGame) FROM dbo.MvtGame WHERE IdClient = {idClient}");

    /// <summary>Checks the balance moved from start by the client's wins less their bets.</summary>
    static void AssertBalanceAgrees(long idClient, decimal start) => Assert.Equal(Site.BalanceOf(idClient) - start, Convert.ToDecimal(Site.Sql(
        $"SELECT COALESCE(SUM(CASE WHEN IdOperation = 1000 THEN -Amount ELSE Amount END), 0) FROM dbo.MvtGame WHERE IdClient = {idClient}")));

    /// <summary>
    /// Integrators that call with a query string go through this GET helper, which fails the test
    /// on a non-success status.
    /// </summary>
    static JObject Get(string pathAndQuery)
    {
        var response = Site.Http.GetAsync(pathAndQuery).Result;
        string text = response.Content.ReadAsStringAsync().Result;
        Assert.True(response.IsSuccessStatusCode, $"{pathAndQuery}: {(int)response.StatusCode} {text}");
        return JObject.Parse(text);
    }

    /// <summary>
    /// Each integrator encodes the client differently: Vibra as GST-{id}, CT as A-{id} with a token
    /// G-{id}-{session}, and Groove as GST{id}T{game}. An evolution game answers an empty string.
    /// </summary>
    [Fact]
    public void StartGameAnswersTheLaunchUrlOfEachIntegrator()
    {
        var client = Site.NewClient();
        var vibra = Launch("Vb", "vb-fruits", client);
        Assert.Equal(("vb-fruits", $"GST-{client.Id}", "REAL"), (vibra["gameId"], vibra["userId"], vibra["gameMode"]));
        var ct = Launch("ctgaming", "ct-book", client);
        Assert.Equal(("ct-book", $"A-{client.Id}", "ARS"), (ct["game_id"], ct["icasino_account_id"], ct["icasino_account_currency"]));
        Assert.StartsWith($"G-{client.Id}-", ct["icasino_token"]);
        var groove = Launch("gr", "gr-777", client);
        Assert.Equal(("gr-777", $"GST{client.Id}Tgr-777", "real"), (groove["nogsgameid"], groove["accountid"], groove["nogsmode"]));
        Assert.Equal("", Site.Post("api/casino/StartGame", Site.AsClient(client, new { IdGame = NewGame("evolution", "vip-roulette").ToString(), RealMoney = "1" })).Value<string>());
        // A real-money game is started only for the client who asks for it.
        Assert.Equal("", Site.Post("api/casino/StartGame", Site.AsClient(Site.NewClient(), new { IdGame = NewGame("ctgaming", "ct-book").ToString(), RealMoney = "1", IdClient = client.Id.ToString() })).Value<string>());
    }

    /// <summary>
    /// The command travels inside payload_json. The outer token, checksum and key are fixed
    /// strings, and the account acted on is the payload's account_id.
    /// </summary>
    static JToken Ct(string command, object payload)
    {
        JObject json = JObject.FromObject(payload);
        json["command"] = command;
        return Site.Post("api/casino/callbackCT", new { icasino_token = "G-1-1", checksum = "c", api_key = "k", payload_json = json.ToString() });
    }

    /// <summary>
    /// Amounts are in cents, so 100 becomes 10000. A bet of 1000 leaves 9000; a win of 500 with a
    /// 2000 jackpot gives 11500; bet 300 and win 100 give 11300; cancelling ct-1 returns 1000 for
    /// 12300. The cancel is stored as a 1000 movement of -10.00, which AssertBalanceAgrees counts
    /// as +10: -10 + 5 + 20 - 3 + 1 + 10 = 23 = 123 - 100.
    /// </summary>
    [Fact]
    public void CtPlaysBetWinWithJackpotBetAndWinAndCancel()
    {
        var client = Site.NewClient(100);
        var launch = Launch("ctgaming", "ct-sevens", client);
        string account = launch["icasino_account_id"], token = launch["icasino_token"];
        // Every call carries the same account, game, gameplay and session; only the merged amounts
        // object differs per command.
        JObject Play(string transaction, object amounts)
        {
            JObject payload = JObject.FromObject(new { account_id = account, game_id = launch["game_id"], gameplay_id = "gp-1", session_id = token, transaction_id = transaction });
            payload.Merge(JObject.FromObject(amounts));
            return payload;
        }

        Assert.Equal(10000, Ct("get_account_balance", new { account_id = account })["totalbalance"].Value<int>());
        JToken bet = Ct("add_account_game_bet", Play("ct-1", new { amount = 1000 }));
        Assert.Equal((9000, 1000), (bet["totalbalance"].Value<int>(), bet["cash_amount_spent_cents"].Value<int>()));
        Assert.Equal(11500, Ct("add_account_game_win", Play("ct-2", new { amount = 500, jp_amount = 2000, jp_level = 3 }))["totalbalance"].Value<int>());
        Assert.Equal(11300, Ct("add_account_game_bet_and_win", Play("ct-3", new { bet_amount = 300, win_amount = 100 }))["totalbalance"].Value<int>());
        Assert.Equal(12300, Ct("cancel", Play("ct-1", new { amount = 1000 }))["totalbalance"].Value<int>());

        Assert.Equal("1000:10.00 1050:5.00 1053:20.00 1000:3.00 1050:1.00 1000:-10.00", Movements(client.Id));
        Assert.Equal(123m, Site.BalanceOf(client.Id));
        AssertBalanceAgrees(client.Id, 100);
        // Every movement carries the casino id CT-{game} and the session, taken from the third
        // dash-separated part of the token.
        Assert.Equal($"CT-ct-sevens {token.Split('-')[2]}", (string)Site.Sql($"SELECT MAX(CasinoID || ' ' || IdSession) FROM dbo.MvtGame WHERE IdClient = {client.Id}"));
    }

    /// <summary>
    /// An unknown command answers JSON null, moves no money and writes no movement; Movements is
    /// null when there are none.
    /// </summary>
    [Fact]
    public void CtAnswersNothingToAnUnknownCommand()
    {
        var client = Site.NewClient(10);
        JToken answer = Ct("add_account_game_tip", new { account_id = $"A-{client.Id}", amount = 100, transaction_id = "ct-x" });
        Assert.Equal(JTokenType.Null, answer.Type);
        Assert.Equal(10m, Site.BalanceOf(client.Id));
        Assert.Null(Movements(client.Id));
    }

    /// <summary>
    /// The token is timestamp-client-session followed by the base64 HMAC-SHA256 of those three
    /// parts. The site checks both the signature and the session number.
    /// </summary>
    static string WacToken(long idClient, int session)
    {
        // The timestamp is local time, to the second.
        string head = $"{DateTime.Now:yyyyMMddHHmmss}-{idClient}-{session}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("WAC_HMAC_KEY_PLACEHOLDER"));
        return head + "-" + Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(head)));
    }

    static XElement P(string name, object value) => new XElement(name, new XAttribute("value", value));

    /// <summary>
    /// The token always comes first in params, before the method's own parameters.
    /// </summary>
    static XElement Wac(string method, string token, params XElement[] parameters) =>
        new XElement("message",
            new XElement("method", new XAttribute("name", method),
                new XElement("credentials", new XAttribute("login", "wac"), new XAttribute("password", "secret")),
                new XElement("params", new XElement("token", new XAttribute("value", token)), parameters)));

    /// <summary>Posts a WAC request and answers its returnset, checking success.</summary>
    static XElement WacResult(string method, string token, string success, params XElement[] parameters)
    {
        XElement result = Site.PostXml("api/casino/callbackWAC", Wac(method, token, parameters)).Element("result");
        Assert.Equal((method, success), (result.Attribute("name").Value, result.Attribute("success").Value));
        return result.Element("returnset");
    }

    static string V(XElement returnset, string name) => returnset.Element(name).Attribute("value").Value;

    /// <summary>
    /// Starting from 50 (5000 cents), a bet of 1000 leaves 4000, and a zero win that does not close
    /// the round leaves 4000. A 2500 win that closes the round gives 6500, and refunding w-1
    /// returns 1000 for 7500; closeRound and getBalance then leave 7500. The refund is stored as a
    /// 1050 movement of 10.00: -10 + 0 + 25 + 10 = 25 = 75 - 50.
    /// </summary>
    [Fact]
    public void WacPlaysBetWinRefundAndCloseRound()
    {
        var client = Site.NewClient(50);
        string token = WacToken(client.Id, 3);
        XElement info = WacResult("getPlayerInfo", token, "1");
        Assert.Equal(("5000", "ARS"), (V(info, "balance"), V(info, "currency")));
        XElement bet = WacResult("bet", token, "1", P("transactionId", "w-1"), P("amount", 1000), P("gameReference", "wac-slot"), P("roundId", "r-1"));
        Assert.Equal(("4000", "w-1"), (V(bet, "balance"), V(bet, "transactionId")));
        Assert.Equal("4000", V(WacResult("win", token, "1", P("transactionId", "w-0"), P("amount", 0), P("gameReference", "wac-slot"), P("roundId", "r-1"), P("closeRound", "false")), "balance"));
        Assert.Equal("6500", V(WacResult("win", token, "1", P("transactionId", "w-2"), P("amount", 2500), P("gameReference", "wac-slot"), P("roundId", "r-1"), P("closeRound", "true")), "balance"));
        Assert.Equal("7500", V(WacResult("refundTransaction", token, "1", P("transactionId", "w-3"), P("amount", 1000), P("gameReference", "wac-slot"),
            P("roundId", "r-1"), P("refundedTransactionId", "w-1")), "balance"));
        Assert.Equal("7500", V(WacResult("closeRound", token, "1", P("gameReference", "wac-slot"), P("roundId", "r-1")), "balance"));
        Assert.Equal("7500", V(WacResult("getBalance", token, "1"), "balance"));

        Assert.Equal("1000:10.00 1050:0.00 1050:25.00 1050:10.00", Movements(client.Id));
        AssertBalanceAgrees(client.Id, 50);
    }

    /// <summary>
    /// With 5 (500 cents), a bet of 600 is refused with code 200 and a bet of 300 leaves 200. Once
    /// session 8 has been used, a token for session 7 is answered with code 102. Only the 300 bet
    /// is stored.
    /// </summary>
    [Fact]
    public void WacRefusesABetOverTheBalanceAndAnOlderSession()
    {
        var client = Site.NewClient(5);
        XElement[] Bet(string transaction, int cents) => new[] { P("transactionId", transaction), P("amount", cents), P("gameReference", "wac-slot"), P("roundId", "r-9") };

        XElement refused = WacResult("bet", WacToken(client.Id, 8), "0", Bet("w-9", 600));
        Assert.Equal(("200", "Saldo Insuficiente"), (V(refused, "errorCode"), V(refused, "error")));
        Assert.Equal("200", V(WacResult("bet", WacToken(client.Id, 8), "1", Bet("w-10", 300)), "balance"));
        XElement expired = WacResult("getBalance", WacToken(client.Id, 7), "0");
        Assert.Equal(("102", "Token Expirado"), (V(expired, "errorCode"), V(expired, "error")));
        Assert.Equal("1000:3.00", Movements(client.Id));
    }

    /// <summary>
    /// A token in the right shape whose signature does not match its parts is answered with code
    /// 101.
    /// </summary>
    [Fact]
    public void WacRefusesATokenWhoseSignatureDoesNotMatch()
    {
        XElement answer = Site.PostXml("api/casino/callbackWAC", Wac("getBalance", "20261210-5-7-bm90LXRoZS1zaWduYXR1cmU="));

        XElement result = answer.Element("result");
        Assert.Equal("0", result.Attribute("success").Value);
        Assert.Equal("101", result.Element("returnset").Element("errorCode").Attribute("value").Value);
        Assert.Equal("Token Invalido", result.Element("returnset").Element("error").Attribute("value").Value);
    }

    /// <summary>
    /// more carries the request's own parameters and must begin with "&amp;".
    /// </summary>
    static JObject Groove(string request, string account, string session, string more = "") =>
        Get($"api/casino/callbackGroove/groove?request={request}&accountid={account}&gamesessionid={session}&device=desktop&gameid=gr-fruit&apiversion=1.2{more}");

    /// <summary>
    /// Starting from 100, wager 10 leaves 90. Repeating the same transactionid is answered as a
    /// duplicate with the same balance and accounttransactionid. Result 25 gives 115,
    /// wagerAndResult 5 and 2 gives 112, and rolling back g-1 gives 122, with a repeat again
    /// answered as a duplicate. The rollback is stored as a 1000 movement of -10.00: -10 + 25 - 5 +
    /// 2 + 10 = 22.
    /// </summary>
    [Fact]
    public void GroovePlaysWagerResultWagerAndResultAndRollback()
    {
        var client = Site.NewClient(100);
        var launch = Launch("gr", "gr-fruit", client);
        string account = launch["accountid"], session = launch["sessionid"];

        JObject accountInfo = Groove("getaccount", account, session);
        Assert.Equal((200, "Success", account, 100m), (accountInfo["code"].Value<int>(), (string)accountInfo["status"], (string)accountInfo["accountid"], accountInfo["real_balance"].Value<decimal>()));
        Assert.Equal("La Plata", (string)accountInfo["city"]);
        Assert.Equal(100m, Groove("getbalance", account, session)["balance"].Value<decimal>());
        JObject wager = Groove("wager", account, session, "&betamount=10.00&roundid=g-r1&transactionid=g-1");
        Assert.Equal((200, "Success", 90m), (wager["code"].Value<int>(), (string)wager["status"], wager["balance"].Value<decimal>()));
        JObject again = Groove("wager", account, session, "&betamount=10.00&roundid=g-r1&transactionid=g-1");
        Assert.Equal(("Success - duplicate request", 90m, (string)wager["accounttransactionid"]), ((string)again["status"], again["balance"].Value<decimal>(), (string)again["accounttransactionid"]));
        Assert.Equal(115m, Groove("result", account, session, "&result=25.00&roundid=g-r1&transactionid=g-2&gamestatus=completed")["balance"].Value<decimal>());
        Assert.Equal(112m, Groove("wagerAndResult", account, session, "&betamount=5.00&result=2.00&roundid=g-r2&transactionid=g-3&gamestatus=completed")["balance"].Value<decimal>());
        Assert.Equal(122m, Groove("rollback", account, session, "&rollbackamount=10.00&roundid=g-r1&transactionid=g-1")["balance"].Value<decimal>());
        Assert.Equal("Success - duplicate request", (string)Groove("rollback", account, session, "&rollbackamount=10.00&roundid=g-r1&transactionid=g-1")["status"]);

        Assert.Equal("1000:10.00 1050:25.00 1000:5.00 1050:2.00 1000:-10.00", Movements(client.Id));
        Assert.Equal(122m, Site.BalanceOf(client.Id));
        AssertBalanceAgrees(client.Id, 100);
    }

    /// <summary>
    /// An account with no client still answers code 200, but with no city. With 5, a wager of 6 is
    /// refused with 1006 and a rollback of an unknown transaction with 102. The session is a fixed
    /// string and the account is built in Launch's format, without starting a game.
    /// </summary>
    [Fact]
    public void GrooveRefusesAWagerOverTheBalanceAndARollbackOfAnUnknownWager()
    {
        var client = Site.NewClient(5);
        string account = $"GST{client.Id}Tgr-fruit";
        JObject nobody = Groove("getaccount", "GST0Tgr-fruit", "GR1");
        Assert.Equal((200, null), (nobody["code"].Value<int>(), nobody["city"]));
        JObject refused = Groove("wager", account, "GR1", "&betamount=6.00&roundid=g-r9&transactionid=g-9");
        Assert.Equal((1006, "Out of money"), (refused["code"].Value<int>(), (string)refused["status"]));
        JObject unknown = Groove("rollback", account, "GR1", "&rollbackamount=1.00&roundid=g-r9&transactionid=g-none");
        Assert.Equal((102, "Wager not found"), (unknown["code"].Value<int>(), (string)unknown["status"]));
        Assert.Equal(5m, Site.BalanceOf(client.Id));
        Assert.Null(Movements(client.Id));
    }

    /// <summary>
    /// siteId and currency are fixed; query supplies the token, game, round and the operation's own
    /// fields.
    /// </summary>
    static JObject Vibra(string action, string user, string query) =>
        Get($"api/casino/VibraWallet/{action}?siteId=landetix&userId={user}&currency=USD&{query}");

    /// <summary>
    /// Starting from 100, a debit of 10 leaves 90, and repeating v-1 still leaves 90. A forced
    /// credit of 30 gives 120, voiding v-1 gives 130, and voiding it again changes nothing: -10 +
    /// 30 + 10 = 30 = 130 - 100.
    /// </summary>
    [Fact]
    public void VibraPlaysDebitCreditAndVoid()
    {
        var client = Site.NewClient(100);
        var launch = Launch("Vb", "vb-gems", client);
        string user = launch["userId"], game = $"token={launch["token"]}&gameId={launch["gameId"]}&roundId=v-r1";

        Assert.Equal(100m, Vibra("requestBalance", user, game)["balance"].Value<decimal>());
        JObject debit = Vibra("updateBalance", user, game + "&operation=DEBIT&amount=10.00&transactionId=v-1");
        Assert.Equal(("OK", 90m), ((string)debit["status"], debit["balance"].Value<decimal>()));
        Assert.Equal(90m, Vibra("updateBalance", user, game + "&operation=DEBIT&amount=10.00&transactionId=v-1")["balance"].Value<decimal>());
        Assert.Equal(120m, Vibra("updateBalanceForced", user, game + "&operation=CREDIT&amount=30.00&transactionId=v-2")["balance"].Value<decimal>());
        Assert.Equal(130m, Vibra("voidTransaction", user, game + "&transactionId=v-1")["balance"].Value<decimal>());
        Assert.Equal(130m, Vibra("voidTransaction", user, game + "&transactionId=v-1")["balance"].Value<decimal>());

        Assert.Equal("1000:10.00 1050:30.00 1000:-10.00", Movements(client.Id));
        Assert.Equal(130m, Site.BalanceOf(client.Id));
        AssertBalanceAgrees(client.Id, 100);
    }

    /// <summary>
    /// With 5, a debit of 6 is refused with INSUFFICIENT_FUNDS and a void of an unknown transaction
    /// with TRANSACTION_NOT_FOUND. The token is a fixed string and no game is launched.
    /// </summary>
    [Fact]
    public void VibraRefusesADebitOverTheBalanceAndAVoidOfAnUnknownDebit()
    {
        var client = Site.NewClient(5);
        string game = "token=GST-1-1&gameId=vb-gems&roundId=v-r9";
        JObject refused = Vibra("updateBalance", $"GST-{client.Id}", game + "&operation=DEBIT&amount=6.00&transactionId=v-9");
        Assert.Equal(("ERROR", "INSUFFICIENT_FUNDS"), ((string)refused["status"], (string)refused["errorCode"]));
        JObject unknown = Vibra("voidTransaction", $"GST-{client.Id}", game + "&transactionId=v-none");
        Assert.Equal(("ERROR", "TRANSACTION_NOT_FOUND"), ((string)unknown["status"], (string)unknown["errorCode"]));
        Assert.Equal(5m, Site.BalanceOf(client.Id));
        Assert.Null(Movements(client.Id));
    }
}
