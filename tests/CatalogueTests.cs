/*
 * Inserts catalogue, location, tax and movement rows straight into the database and checks what
 * the list, catalogue, parameter, history and tax quote endpoints answer. Key is one random number
 * per run, and these rows take their ids and short names from it to keep them apart from other
 * data. NewGame builds on Key to add a game with its integrator, two images and category links. It
 * can also seed play rows that rank the game among the most played.
 */
using Newtonsoft.Json.Linq;

namespace Tests;

/// <summary>Lists, catalogue, site parameters, history and the tax quote, answered from rows the tests put.</summary>
public class CatalogueTests
{
    /// <summary>
    /// Key is drawn once per run between 1000 and 29999, so derived ids such as Key + 4, or Key *
    /// 10 plus a digit, stay well within int.
    /// </summary>
    static readonly int Key = Random.Shared.Next(1000, 30000);

    static int[] Codes(JToken list) => list.Select(x => (int)x["Code"]).ToArray();

    [Fact]
    public void ListsShowOnlyTheCountriesStatesAndTownsTheSettingsName()
    {
        // The state and town added with code Key must stay out of the lists below, which answer
        // only codes 1 and 2.
        Site.Sql($"INSERT INTO dbo.Client_State VALUES ({Key}, 12, 'Oculta'); INSERT INTO dbo.Client_Town VALUES ({Key}, 1, 'Oculto')");

        Assert.Equal(new[] { 12 }, Codes(Site.Post("api/LandeTix/GetCountries", new { })));
        Assert.Equal(new[] { 1, 2 }, Codes(Site.Post("api/LandeTix/GetState", new { IdCountry = "12" })));
        Assert.Equal(new[] { 1, 2 }, Codes(Site.Post("api/LandeTix/GetCity", new { IdState = "1" })));
        Assert.Empty(Site.Post("api/LandeTix/GetCity", new { IdState = "77" }));
        Assert.Empty(Site.Post("api/LandeTix/GetState", new { IdCountry = "doce" }));
    }

    [Fact]
    public void CellAndDocumentInUseAreNotAvailable()
    {
        var client = Site.NewClient();
        string cell = (string)Site.Sql($"SELECT CellPhone FROM dbo.Clients WHERE IdClient = {client.Id}");
        string document = (string)Site.Sql($"SELECT DocumentNumber FROM dbo.Clients WHERE IdClient = {client.Id}");

        // ResponseCode 1 answers a cell or document the client already holds. ResponseCode 0
        // answers a value built from Key.
        Assert.Equal(1, (int)Site.Post("api/LandeTix/CellAvailable", new { CellPhone = cell })["ResponseCode"]);
        Assert.Equal(0, (int)Site.Post("api/LandeTix/CellAvailable", new { CellPhone = "99" + Key + "0000" })["ResponseCode"]);
        Assert.Equal(1, (int)Site.Post("api/LandeTix/DocumentAvailable", new { DocumentNumber = document })["ResponseCode"]);
        Assert.Equal(0, (int)Site.Post("api/LandeTix/DocumentAvailable", new { DocumentNumber = "X" + Key })["ResponseCode"]);
    }

    /// <summary>A game of its own integrator in a category, a feature and a tematic, with two images; answers its id.</summary>
    internal static int NewGame(string category, string feature, int bets = 0)
    {
        // The first id tried is Key * 10 plus a random digit, so for Key 1234 it falls between
        // 12340 and 12349. It then steps up past any game already stored.
        int id = Key * 10 + Random.Shared.Next(10);
        while (Site.Sql($"SELECT IdGame FROM dbo.LANDETIX_Games WHERE IdGame = {id}") != null) id++;
        // The integrator takes the game's id and is inserted only when absent. Category links come
        // from matching the two short names, so a name that no category has, such as none, adds no
        // link.
        Site.Sql($@"INSERT INTO dbo.Integrators SELECT {id}, 'Integrador {id}', 'i{id}' WHERE NOT EXISTS (SELECT 1 FROM dbo.Integrators WHERE IdIntegrator = {id});
            INSERT INTO dbo.LANDETIX_Games (IdGame, Name, IdIntegrator, IntegratorGameId, SubIntegratorGameId, Description, Manufacturer)
              VALUES ({id}, 'Juego {id}', {id}, 'g{id}', 'v2', 'Tragamonedas', 'Fabrica');
            INSERT INTO dbo.LANDETIX_GamesImages VALUES ({id}, 1, 'image/png'), ({id}, 2, 'image/jpeg');
            INSERT INTO dbo.LANDETIX_GameCategory SELECT {id}, IdCategory FROM dbo.LANDETIX_Categories WHERE ShortName IN ('{category}', '{feature}')");
        // The seeded plays are stakes of 10 by one fresh client against casino id CT-g plus the
        // game id. The 30 seeded for hot are what place it first in the HOT list.
        var client = Site.NewClient();
        for (int i = 0; i < bets; i++)
            Site.Sql($"INSERT INTO dbo.MvtGame (IdClient, IdOperation, CasinoID, Amount) VALUES ({client.Id}, 1000, 'CT-g{id}', 10)");
        return id;
    }

    [Fact]
    public void CatalogueAnswersCategoriesFeaturesTematicsBannersGamesAndTheMostPlayed()
    {
        string c = "C" + Key, f = "F" + Key, t = "T" + Key;
        // Five Key-based categories are added: a visible type C, a hidden one, two features of
        // which the second is live, and a tematic. ContentType sets the image extension, so Key +
        // 4 with image/jpeg is answered as .jpg.
        Site.Sql($@"INSERT INTO dbo.LANDETIX_Categories (IdCategory, Name, ShortName, Type, visible, IsLiveGame, OrderCategory, ContentType) VALUES
            ({Key}, 'Tragamonedas', '{c}', 'C', 1, 0, 1, 'image/png'), ({Key + 1}, 'Oculta', 'H{Key}', 'C', 0, 0, 2, NULL),
            ({Key + 2}, 'Jackpot', '{f}', 'F', 1, 0, 1, 'image/gif'), ({Key + 3}, 'En vivo', 'L{Key}', 'F', 1, 1, 1, NULL),
            ({Key + 4}, 'Egipto', '{t}', 'T', 1, 0, 1, 'image/jpeg');
            INSERT INTO dbo.LANDETIX_Advertising (Name, FileName, URL) VALUES ('Banner {Key}', 'b{Key}.png', 'http://sitio/promo')");
        int hot = NewGame(c, f, bets: 30), plain = NewGame(c, "none");

        var categories = Site.Post("api/LandeTix/GetCategories", new { });
        Assert.Contains(categories, x => (string)x["ShortName"] == c && (string)x["imagen"] == Key + ".png");
        Assert.DoesNotContain(categories, x => (string)x["ShortName"] == "H" + Key);
        Assert.Contains(Site.Post("api/LandeTix/GetFeatures", new { category = "" }), x => (string)x["ShortName"] == f);
        Assert.Contains(Site.Post("api/LandeTix/GetFeatures", new { category = "L" }), x => (string)x["ShortName"] == "L" + Key);
        Assert.DoesNotContain(Site.Post("api/LandeTix/GetFeatures", new { category = "L" }), x => (string)x["ShortName"] == f);
        Assert.Contains(Site.Post("api/LandeTix/GetTematics", new { }), x => (string)x["ShortName"] == t && (string)x["imagen"] == (Key + 4) + ".jpg");
        Assert.Contains(Site.Post("api/LandeTix/LoadBanners", new { }), x => (string)x["Name"] == "Banner " + Key && (string)x["imagen"] == $"b{Key}.png");

        var game = Site.Post("api/LandeTix/GetGame", new { IdGame = hot.ToString() });
        // The game id joins IntegratorGameId and SubIntegratorGameId with a dash. Each image name
        // is the game id, the image number and the extension.
        Assert.Equal($"g{hot}-v2", (string)game["IntegratorGameId"]);
        Assert.Equal(hot + "-1.png", (string)game["imagen"]);
        Assert.Equal(hot + "-2.jpg", (string)game["imagen2"]);
        Assert.Contains(game["Categories"], x => (string)x["ShortName"] == f);

        var inCategory = Site.Post("api/LandeTix/GetGames", new { category = c, features = "", gameType = "" });
        // Both games come back ordered by name using ordinal comparison. Features for hot holds
        // only its feature's short name, not its category's.
        Assert.Equal(new[] { hot, plain }.OrderBy(x => "Juego " + x, StringComparer.Ordinal), inCategory.Select(x => (int)x["IdMachine"]).ToArray());
        Assert.Equal(f, (string)inCategory.Single(x => (int)x["IdMachine"] == hot)["Features"]);
        var withFeature = Site.Post("api/LandeTix/GetGames", new { category = c, features = f, gameType = "" });
        Assert.Equal(new[] { hot }, withFeature.Select(x => (int)x["IdMachine"]).ToArray());

        var mostPlayed = Site.Post("api/LandeTix/GetGames", new { category = "HOT", features = "", gameType = "" });
        // HOT ranks games by play: hot, with 30 rows, comes first, and plain, with none, is left
        // out.
        Assert.Equal(hot, (int)mostPlayed[0]["IdMachine"]);
        Assert.DoesNotContain(mostPlayed, x => (int)x["IdMachine"] == plain);
    }

    [Fact]
    public void SiteParametersAndDayStatsAnswer()
    {
        var parameters = Site.Post("api/LandeTix/GetParams", new { });
        Assert.Equal("Términos y condiciones del sitio", (string)parameters["Terms"]);
        Assert.Equal(100000m, (decimal)parameters["Limit"]);
        Assert.Null(Site.Post("api/LandeTix/TEST", new { }));
    }

    [Fact]
    public void HistoryListsOperationsWithWithdrawalsNetOfTaxAndGameSessions()
    {
        var client = Site.NewClient();
        // nextval and currval tie the account row to the movement just added. Session rows 1 and 2
        // share one casino id, and the tax row applies to operation 1060.
        Site.Sql($@"INSERT INTO dbo.MvtGame (NoMvtGame, IdClient, IdOperation, Balance, Amount) VALUES
              (nextval('dbo.mvtgame_nomvtgame_seq'), {client.Id}, 1011, 0, 1000);
            INSERT INTO dbo.MvtGameAccount (NoMvtGame, Provider, Status) VALUES (currval('dbo.mvtgame_nomvtgame_seq'), 'MP', 1);
            INSERT INTO dbo.MvtGame (IdClient, IdOperation, Balance, Amount) VALUES ({client.Id}, 1060, 1000, 200);
            INSERT INTO dbo.MvtGame (IdClient, IdOperation, CasinoID, IdSession, Balance, Amount) VALUES
              ({client.Id}, 1000, 'CT-z{Key}', 1, 800, 10), ({client.Id}, 1050, 'CT-z{Key}', 1, 790, 25), ({client.Id}, 1000, 'CT-z{Key}', 1, 815, 10),
              ({client.Id}, 1000, 'CT-z{Key}', 2, 805, 5);
            INSERT INTO dbo.Taxes VALUES ({Key}, 1060, 'Impuesto a las ganancias', 'IG', 10, 2)");
        try
        {
            var operations = Site.Post("api/LandeTix/ClientOp", Site.AsClient(client));
            Assert.Equal(2, operations.Count());
            // The later operation comes first. 180.00 is the 200 of operation 1060 less the 10 %
            // of its tax row, and EndBalance 800 is its balance of 1000 less 200.
            Assert.Equal(" $ 180.00", (string)operations[0]["Amount"]);
            Assert.Equal(" $ 800.00", (string)operations[0]["EndBalance"]);
            Assert.Equal(" $ 1,000.00", (string)operations[1]["Amount"]);
            Assert.Equal("Aprobado", (string)operations[1]["Status"]);
            // A non-numeric id and a wrong password both answer an empty list.
            Assert.Empty(Site.Post("api/LandeTix/ClientOp", new { IdClient = "uno" }));
            Assert.Empty(Site.Post("api/LandeTix/ClientOp", Site.AsClient(client, new { Password = "Mala12345" })));
        }
        finally
        {
            // Removing the tax row in finally keeps it from changing other withdrawals, even when
            // an assertion above fails.
            Site.Sql($"DELETE FROM dbo.Taxes WHERE IdTax = {Key}");
        }

        Assert.Empty(Site.Post("api/LandeTix/ClientMvt", new { IdClient = client.Id.ToString() }));
        var sessions = Site.Post("api/LandeTix/ClientMvt", Site.AsClient(client));
        Assert.Equal(2, sessions.Count());
        // Sessions group rows by IdSession. Session 1 has two plays of 10 for Bet 20 and one
        // payment of 25, and it starts at its first row's balance of 800.
        var first = sessions.Single(x => (string)x["GamesPlayed"] == "2");
        Assert.Equal(" $ 20.00", (string)first["Bet"]);
        Assert.Equal(" $ 25.00", (string)first["Paid"]);
        Assert.Equal(" $ 800.00", (string)first["InitBalance"]);
        Assert.Equal(" $ 805.00", (string)first["EndBalance"]);
    }

    [Fact]
    public void MercadoPagoTaxQuoteTakesTheWithholdingOutOfTheAmount()
    {
        // 1210, written with a decimal comma, splits into 1000 to buy and 210 of tax, since 1210 /
        // 1.21 = 1000. A non-numeric amount gives a tax of 0.
        var quote = Site.Post("api/LandeTix/GetMercadoPagoTax", new { Amount = "1210,00" });
        Assert.Equal(2, (int)quote["ResponseCode"]);
        Assert.Equal(1000m, (decimal)quote["ToBuy"]);
        Assert.Equal(210m, (decimal)quote["TaxValue"]);
        Assert.Equal("Retención por compra online: $210.00 (21.00 %)", (string)quote["ResponseDesc"]);
        Assert.Equal(0m, (decimal)Site.Post("api/LandeTix/GetMercadoPagoTax", new { Amount = "mil" })["TaxValue"]);
    }
}
