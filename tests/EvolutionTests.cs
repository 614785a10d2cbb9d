/*
 * Exercises the live casino through three routes: the launch redirect, the live tables GetGames
 * reads from the provider's lobby, and the JSON wallet calls. For the wallet it checks each
 * answer's status and balance and the MvtGame rows written. Wallet posts a body with the auth
 * token in the query, and Player builds a client's session identity. Tx adds a transaction whose
 * refId ties a credit or cancel to its debit.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace Tests;

/// <summary>Evolution's live casino: a table's launch, the live tables of GetGames, and its One Wallet calls.</summary>
public class EvolutionTests
{
    /// <summary>
    /// The default token is accepted, and any other is answered INVALID_TOKEN_ID.
    /// </summary>
    static JObject Wallet(string call, object body, string token = "evo-wallet-token") =>
        (JObject)Site.Post($"api/casino/{call}?authToken={token}", body);

    /// <summary>
    /// sid and userId are built from the client id in the same forms the launch test uses. uuid is
    /// fresh on each call.
    /// </summary>
    static object Player(long id) => new { sid = $"s-{id}", userId = $"GST-{id}", channel = new { type = "P" }, uuid = Guid.NewGuid().ToString() };

    /// <summary>
    /// A debit and a later credit or cancel that share a refId name one round. The table id matches
    /// the launched table.
    /// </summary>
    static object Tx(long id, string txId, string refId, decimal amount) => new
    {
        sid = $"s-{id}", userId = $"GST-{id}", currency = "ARS",
        game = new { id = "g" + refId, type = "roulette", details = new { table = new { id = "vctlz20yfnmp1ylr" } } },
        transaction = new { id = txId, refId, amount }, uuid = Guid.NewGuid().ToString()
    };

    static void Expect(string status, decimal balance, JObject answer)
    {
        Assert.Equal(status, (string)answer["status"]);
        Assert.Equal(balance, (decimal)answer["balance"]);
    }

    [Fact]
    public void LaunchingALiveTableLandsOnEvolutionsEntryForThePlayerAndTable()
    {
        long id = Site.NewClient().Id;
        // The client's name is given double quotes before the launch, and the entry page must
        // still be reached.
        Site.Sql($"UPDATE dbo.Clients SET Name = 'Ana \"Anita\"' WHERE IdClient = {id}");

        // accountid joins the user id, the game type and the table id with dashes. The final
        // request URI shows the redirect was followed to the entry page.
        var response = Site.Http.GetAsync($"api/casino/RedirectEvolution?gameid=1&sessionid=s-{id}&accountid=GST-{id}-roulette-vctlz20yfnmp1ylr").Result;

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.StartsWith("http://127.0.0.1:8091/evolution/entry?", response.RequestMessage.RequestUri.ToString());
        Assert.Contains($"player GST-{id}, roulette table vctlz20yfnmp1ylr", response.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void GetGamesListsTheLobbysLiveTablesOfTheKindsTheSiteShows()
    {
        // The site reads Evolution's lobby in the background, from the first GetGames on.
        JArray live = new JArray();
        // Polls up to 90 times, a second apart after the first try, because the list stays empty
        // until the background read has answered.
        for (int i = 0; i < 90 && live.Count == 0; i++)
        {
            Thread.Sleep(i == 0 ? 0 : 1000);
            live = (JArray)Site.Post("api/LandeTix/GetGames", new { category = "LIVE", features = "", gameType = "" });
        }

        Assert.Equal(new[] { "roulette-vctlz20yfnmp1ylr", "roulette-LightningTable01", "blackjack-uwd2bl2khwcikjlz" },
            live.Select(g => (string)g["IntegratorGameId"]));
        JToken roulette = live[0];
        Assert.Equal(("Roulette", "evolution", "EV", "Lucía", "57"),
            ((string)roulette["Name"], (string)roulette["Manufacturer"], (string)roulette["Integrator"], (string)roulette["Dealer"], (string)roulette["Players"]));
        Assert.Equal("$ 100 - $ 500,000", (string)roulette["BetLimits"]);
        // Features holds the id of the category whose short name is the game type, or 0 when no
        // such category exists.
        Assert.Equal(Site.Sql("SELECT IdCategory FROM dbo.LANDETIX_Categories WHERE ShortName = 'roulette'")?.ToString() ?? "0", (string)roulette["Features"]);
        Assert.Equal("https://cdn.evo.test/roulette-L.jpg", (string)roulette["imagen"]);
        Assert.Equal("http://127.0.0.1:8091/evolution/frontend/evo/r2/images/lightning-L.jpg", (string)live[1]["imagen"]);

        var blackjack = (JArray)Site.Post("api/LandeTix/GetGames", new { category = "LIVE", features = "", gameType = "blackjack" });
        Assert.Equal(new[] { "blackjack-uwd2bl2khwcikjlz" }, blackjack.Select(g => (string)g["IntegratorGameId"]));
    }

    [Fact]
    public void OneWalletPlaysARoundOfDebitsCreditsACancelAndAPromotion()
    {
        long id = Site.NewClient(100).Id;

        // check echoes the sid it was given, while sid and pushmessage only have to answer a
        // non-empty one.
        JObject check = Wallet("OneWallet/check", Player(id));
        Assert.Equal(("OK", $"s-{id}"), ((string)check["status"], (string)check["sid"]));
        foreach (string call in new[] { "OneWallet/sid", "pushmessage" })
        {
            JObject sid = Wallet(call, Player(id));
            Assert.Equal("OK", (string)sid["status"]);
            Assert.False(string.IsNullOrEmpty((string)sid["sid"]));
        }
        Expect("OK", 100, Wallet("OneWallet/balance", Player(id)));
        // The round in numbers: 100 − 10 = 90, plus 25 is 115, less 5 is 110. The cancel of D2
        // returns its 5 for 115, and the promotion adds 3 for 118.
        Expect("OK", 90, Wallet("OneWallet/debit", Tx(id, "D1", $"R1-{id}", 10)));
        Expect("OK", 115, Wallet("OneWallet/credit", Tx(id, "C1", $"R1-{id}", 25)));
        Expect("OK", 110, Wallet("OneWallet/debit", Tx(id, "D2", $"R2-{id}", 5)));
        Expect("OK", 115, Wallet("OneWallet/cancel", Tx(id, "D2", $"R2-{id}", 5)));
        Expect("OK", 118, Wallet("OneWallet/promo_payout", new { sid = $"s-{id}", userId = $"GST-{id}", currency = "ARS",
            promoTransaction = new { type = "JackpotWin", id = $"P1-{id}", amount = 3 }, uuid = "p1" }));

        Assert.Equal(118m, Site.BalanceOf(id));
        // In insertion order, both debits are written as operation 1000, and the credit, the
        // cancel's refund and the promotion as 1050.
        Assert.Equal("1000:10.00 1050:25.00 1000:5.00 1050:5.00 1050:3.00",
            Site.Sql($"SELECT string_agg(IdOperation || ':' || Amount, ' ' ORDER BY NoMvtGame) FROM dbo.MvtGame WHERE IdClient = {id}"));
    }

    [Fact]
    public void OneWalletRefusesABadTokenADebitOverTheBalanceAndARepeatedDebit()
    {
        long id = Site.NewClient(20).Id;

        // An empty body sent with a valid token is answered INVALID_PARAMETER.
        var unreadable = Site.Http.PostAsync("api/casino/OneWallet/debit?authToken=evo-wallet-token", new StringContent("", System.Text.Encoding.UTF8, "application/json")).Result;
        Assert.Equal("INVALID_PARAMETER", (string)JObject.Parse(unreadable.Content.ReadAsStringAsync().Result)["status"]);
        Assert.Equal("INVALID_TOKEN_ID", (string)Wallet("OneWallet/debit", Tx(id, "D1", $"R1-{id}", 5), "wrong")["status"]);
        // 20.01 is one cent over the balance of 20. The refused debit does not hold D1, which the
        // next debit then uses.
        Expect("INSUFFICIENT_FUNDS", 20, Wallet("OneWallet/debit", Tx(id, "D1", $"R1-{id}", 20.01m)));
        Expect("OK", 15, Wallet("OneWallet/debit", Tx(id, "D1", $"R1-{id}", 5)));
        Expect("BET_ALREADY_EXIST", 15, Wallet("OneWallet/debit", Tx(id, "D1", $"R1-{id}", 5)));
        Assert.Equal(15m, Site.BalanceOf(id));
    }

    [Fact]
    public void OneWalletSettlesOnlyAKnownBetAndOnlyOnce()
    {
        long id = Site.NewClient(20).Id;

        // No debit has opened round R9, so neither the credit nor the cancel finds a bet.
        Expect("BET_DOES_NOT_EXIST", 20, Wallet("OneWallet/credit", Tx(id, "C9", $"R9-{id}", 5)));
        Expect("BET_DOES_NOT_EXIST", 20, Wallet("OneWallet/cancel", Tx(id, "D9", $"R9-{id}", 5)));
        Expect("OK", 15, Wallet("OneWallet/debit", Tx(id, "D1", $"R1-{id}", 5)));
        // A credit of 0 still settles the round, so any later credit or cancel of it is refused
        // and moves no money.
        Expect("OK", 15, Wallet("OneWallet/credit", Tx(id, "C1", $"R1-{id}", 0)));
        Expect("BET_ALREADY_SETTLED", 15, Wallet("OneWallet/credit", Tx(id, "C2", $"R1-{id}", 30)));
        Expect("BET_ALREADY_SETTLED", 15, Wallet("OneWallet/cancel", Tx(id, "D1", $"R1-{id}", 5)));
        Assert.Equal(15m, Site.BalanceOf(id));
    }
}
