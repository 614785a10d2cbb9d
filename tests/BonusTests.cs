/*
 * Sets up bonuses and their client movements with direct SQL, then checks what the bonus endpoints
 * answer and how they change the MvtBonus status. NewBonus and Give insert the rows. Post sends an
 * accept or a cancel of one movement number with the client's credentials and returns the code and
 * message.
 */
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Tests;

/// <summary>Bonuses as the site's front end shows them: GetBonos, ValidateActiveBono, AceptBono, CancelBono.</summary>
public class BonusTests
{
    /// <summary>A bonus by code (type 2) with status 1 active or 0 not; answers its IdBonus.</summary>
    static int NewBonus(string code, int status = 1) =>
        Convert.ToInt32(Site.Sql($@"INSERT INTO dbo.Bonus (Name, Type, Status, BonusCode, Percentage, MaxAmount, Rollover, Terms)
            VALUES ('Bono {code}', 2, {status}, '{code}', 50, 1000, 5, 'Jugar ""5"" veces lo recibido') RETURNING IdBonus"));

    /// <summary>The bonus given to the client, status 1 waiting to be accepted, 2 accepted (in play), 3 cancelled.</summary>
    static int Give(int idBonus, long idClient, int status, decimal amount = 100, decimal played = 0) =>
        Convert.ToInt32(Site.Sql($@"INSERT INTO dbo.MvtBonus (IdBonus, IdClient, Amount, AmountPlay, AmountFree, AmountCurrent, Status)
            VALUES ({idBonus}, {idClient}, {amount}, {played}, {amount * 5}, {amount}, {status}) RETURNING NoMvt"));

    static (int, string) Post(string action, int noMvt, (long Id, string User, string Password, string Email) c)
    {
        JToken answer = Site.Post("api/LandeTix/" + action, Site.AsClient(c, new { NoMvt = noMvt }));
        return ((int)answer["ResponseCode"], (string)answer["ResponseDesc"]);
    }

    [Fact]
    public void AClientSeesItsBonusesAcceptsOneAndCancelsAnother()
    {
        var c = Site.NewClient(1000);
        int idBonus = NewBonus("B" + c.User);
        int first = Give(idBonus, c.Id, 1), second = Give(idBonus, c.Id, 1, 200, 50);

        JArray bonuses = (JArray)Site.Post("api/LandeTix/GetBonos", Site.AsClient(c));
        // The two waiting movements come back in NoMvt order.
        Assert.Equal(new[] { first, second }, bonuses.Select(b => (int)b["NoMvt"]));
        Assert.Equal("Bono B" + c.User, (string)bonuses[1]["Name"]);
        // Dates come day first, and amounts use a decimal comma and a dot for thousands, as in
        // 1.100,00 below.
        Assert.Equal(DateTime.Now.ToString("dd/MM/yyyy"), (string)bonuses[1]["DateStart"]);
        Assert.Equal("200,00", (string)bonuses[1]["Amount"]);
        // PercentDone 5,00 is the 50 played over AmountFree 1000 (200 × 5): 50 / 1000 = 5 %.
        Assert.Equal("5,00", (string)bonuses[1]["PercentDone"]);
        Assert.Equal("Jugar '5' veces lo recibido", (string)bonuses[1]["Terms"]);
        // A movement still waiting to be accepted shows as InProgress and may be cancelled.
        Assert.Equal("InProgress", (string)bonuses[1]["Status"]);
        Assert.True((bool)bonuses[1]["MayCancel"]);

        Assert.Equal((0, "El Bono ha sido Aceptado"), Post("AceptBono", first, c));
        Assert.Equal((0, "El Bono ha sido Cancelado"), Post("CancelBono", second, c));

        bonuses = (JArray)Site.Post("api/LandeTix/GetBonos", Site.AsClient(c));
        // The accepted movement becomes Assigned and can still be cancelled. The cancelled one
        // shows Cancelled and no longer can be.
        Assert.Equal(new[] { ("Assigned", true), ("Cancelled", false) }, bonuses.Select(b => ((string)b["Status"], (bool)b["MayCancel"])));
        // The accepted bonus is the one in play that GetBalance shows.
        JToken balance = Site.Post("api/LandeTix/GetBalance", Site.AsClient(c));
        // Balance 1.100,00 matches the client's 1000 plus the 100 of the accepted bonus.
        Assert.Equal(("Assigned", "100,00", "1.100,00"), ((string)balance["BonusStatus"], (string)balance["Bonus"], (string)balance["Balance"]));

        // A bet at a provider's game counts toward the bonus in play only.
        Site.PostXml("api/casino/callbackAltenar", new XElement("PlaceBet", new XElement("UserId", c.Id), new XElement("TransactionId", "T1"),
            new XElement("BetId", "B1"), new XElement("Amount", 50)));
        bonuses = (JArray)Site.Post("api/LandeTix/GetBonos", Site.AsClient(c));
        // The stake of 50 counts only toward the accepted movement: 50 of its 500 gives 10,00,
        // while the cancelled one stays at 5,00.
        Assert.Equal(new[] { "10,00", "5,00" }, bonuses.Select(b => (string)b["PercentDone"]));
    }

    [Fact]
    public void OnlyAnActiveBonusCodeIsValid()
    {
        string code = "V" + Guid.NewGuid().ToString("N").Substring(0, 10);
        NewBonus(code);
        NewBonus(code + "X", status: 0);

        // An empty code is refused in the same way as the inactive one.
        foreach (var (bonusCode, expected) in new[] { (code, (0, "Código válido")), (code + "X", (1, "Código rechazado")), ("", (1, "Código rechazado")) })
        {
            JToken answer = Site.Post("api/LandeTix/ValidateActiveBono", new { BonusCode = bonusCode });
            Assert.Equal(expected, ((int)answer["ResponseCode"], (string)answer["ResponseDesc"]));
        }
    }

    [Fact]
    public void ABonusIsAcceptedOnlyWhenWaitingAndCancelledOnlyWhenOpen()
    {
        var c = Site.NewClient();
        int idBonus = NewBonus("S" + c.User);
        int inPlay = Give(idBonus, c.Id, 2), cancelled = Give(idBonus, c.Id, 3);

        // Only a waiting movement can be accepted. Any other answers -2, with its current status
        // in the same words GetBonos shows.
        Assert.Equal((-2, "Error de acpetación del Bono, se encuentra en estado Assigned"), Post("AceptBono", inPlay, c));
        Assert.Equal((-2, "Error de acpetación del Bono, se encuentra en estado Cancelled"), Post("AceptBono", cancelled, c));
        Assert.Equal((-2, "Error de cancelación del Bono, se encuentra en estado Cancelled"), Post("CancelBono", cancelled, c));
        // A movement number with no row answers -1, unlike the -2 given for a wrong status.
        Assert.Equal((-1, "Error de aceptación del Bono"), Post("AceptBono", int.MaxValue, c));
        Assert.Equal((-1, "Error de cancelación del Bono"), Post("CancelBono", int.MaxValue, c));
        // Another client neither sees nor cancels the client's bonuses.
        var other = Site.NewClient();
        // Even with the first client's IdClient in the body, a call made with another client's
        // credentials lists nothing.
        Assert.Empty(Site.Post("api/LandeTix/GetBonos", Site.AsClient(other, new { IdClient = c.Id.ToString() })));
        Assert.Equal((-1, "Error de cancelación del Bono"), Post("CancelBono", inPlay, other));
        // The refused cancel left status 2. The owner can still cancel an accepted bonus, which
        // sets status 3.
        Assert.Equal(2, Convert.ToInt32(Site.Sql($"SELECT Status FROM dbo.MvtBonus WHERE NoMvt = {inPlay}")));
        Assert.Equal((0, "El Bono ha sido Cancelado"), Post("CancelBono", inPlay, c));
        Assert.Equal(3, Convert.ToInt32(Site.Sql($"SELECT Status FROM dbo.MvtBonus WHERE NoMvt = {inPlay}")));
    }
}
