/*
 * Drives the sportsbook wallet callback with XML requests for a client created with a known
 * balance. It checks each answer's ErrorCode and Balance, and how ClientMvtSport then lists the
 * bet. Call builds one request per operation, Expect checks the answer, and SportBet with Shows
 * reads one bet's listed state, stake and paid text. Each test makes its own client, so ids such
 * as T1 and B1 repeat across tests.
 */
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Tests;

/// <summary>Altenar's sportsbook wallet, and the sports bets it records as the client's ClientMvtSport reads them.</summary>
public class AltenarTests
{
    /// <summary>
    /// XElement skips null content, so a transaction, bet or amount that is not given is left out
    /// of the request rather than sent empty. Extra elements such as BetName or IsPartial follow
    /// Amount.
    /// </summary>
    static XElement Call(string name, long id, string tx = null, string bet = null, decimal? amount = null, params XElement[] more) =>
        Site.PostXml("api/casino/callbackAltenar", new XElement(name, new XElement("UserId", id),
            tx == null ? null : new XElement("TransactionId", tx), bet == null ? null : new XElement("BetId", bet),
            amount == null ? null : new XElement("Amount", amount), more));

    /// <summary>
    /// The explicit XElement casts throw when an element is absent, so every answer checked here,
    /// errors included, must carry both ErrorCode and Balance.
    /// </summary>
    static void Expect(int error, decimal balance, XElement answer)
    {
        Assert.Equal(error, (int)answer.Element("ErrorCode"));
        Assert.Equal(balance, (decimal)answer.Element("Balance"));
    }

    /// <summary>
    /// Single fails the test unless the listing holds exactly one row for the bet id.
    /// </summary>
    static JToken SportBet((long Id, string User, string Password, string Email) client, string bet) =>
        Site.Post("api/LandeTix/ClientMvtSport", Site.AsClient(client)).Single(b => (string)b["IdBet"] == bet);

    static void Shows(string state, string stake, string paid, JToken row) =>
        Assert.Equal((state, stake, paid), ((string)row["Estado"], (string)row["Bet"], (string)row["Paid"]));

    [Fact]
    public void ABetPlacedThenWonIsReadBackWithClientMvtSport()
    {
        var client = Site.NewClient(100);
        long id = client.Id;

        Expect(0, 100, Call("GetBalance", id));
        XElement placed = Call("PlaceBet", id, "T1", "B1", 10, new XElement("BetName", "Boca - River: Boca"));
        Assert.Equal("PlaceBetResponse", placed.Name.LocalName);
        Expect(0, 90, placed);
        JToken open = SportBet(client, "B1");
        // Amounts come back as text with a leading space and a dollar sign. InitBalance is the 100
        // held before the stake.
        Shows("Apuesta Abierta", " $ 10.00", " $ 0.00", open);
        Assert.Equal(("Boca - River: Boca", " $ 100.00"), ((string)open["Apuesta"], (string)open["InitBalance"]));

        // Winnings of 25 on top of the 90 left after the stake give 115.
        Expect(0, 115, Call("AwardWinnings", id, "T2", "B1", 25));
        Shows("Apuesta Ganada", " $ 10.00", " $ 25.00", SportBet(client, "B1"));
        Assert.Equal(115m, Site.BalanceOf(id));
    }

    [Fact]
    public void ABetPlacedThenLostPaysNothing()
    {
        var client = Site.NewClient(100);
        long id = client.Id;

        Expect(0, 90, Call("PlaceBet", id, "T1", "B1", 10));
        Expect(0, 90, Call("LossSignal", id, "T2", "B1"));
        Shows("Apuesta Perdida", " $ 10.00", " $ 0.00", SportBet(client, "B1"));
    }

    [Fact]
    public void CashoutsInPartAndInFullAndARefundPayTheBet()
    {
        var client = Site.NewClient(100);
        long id = client.Id;
        Expect(0, 70, Call("PlaceBet", id, "T1", "B1", 30));
        Expect(0, 60, Call("PlaceBet", id, "T2", "B2", 10));

        // The partial cashout of 12 takes 60 to 72, and the full one of 8 takes it to 80. Paid
        // then sums both, 20, against the stake of 30.
        Expect(0, 72, Call("CashoutBet", id, "T3", "B1", 12, new XElement("IsPartial", true)));
        Shows("Retiro Parcial", " $ 30.00", " $ 12.00", SportBet(client, "B1"));
        Expect(0, 80, Call("CashoutBet", id, "T4", "B1", 8, new XElement("IsPartial", false)));
        Shows("Retiro de Apuesta", " $ 30.00", " $ 20.00", SportBet(client, "B1"));
        Expect(0, 90, Call("RefundBet", id, "T5", "B2", 10));
        Shows("RefundBet - Refund", " $ 10.00", " $ 10.00", SportBet(client, "B2"));
    }

    [Fact]
    public void RefusesABetOverTheBalanceAnUnknownBetAndASettledOneAndRepeatsNothing()
    {
        long id = Site.NewClient(20).Id;

        // 20.01 is one cent over the balance of 20, so it is refused with code 2 and the balance
        // does not change.
        Expect(2, 20, Call("PlaceBet", id, "T1", "B1", 20.01m));
        Expect(0, 15, Call("PlaceBet", id, "T2", "B2", 5));
        // The repeated TransactionId answers success without charging again. The count below finds
        // a single operation 1000 row for the client.
        Expect(0, 15, Call("PlaceBet", id, "T2", "B2", 5));
        // Code 3 answers a bet id that was never placed. Code 4 answers winnings on B2 after its
        // loss has settled it.
        Expect(3, 15, Call("AwardWinnings", id, "T3", "B9", 50));
        Expect(3, 15, Call("RefundBet", id, "T4", "B9", 5));
        Expect(0, 15, Call("LossSignal", id, "T5", "B2"));
        Expect(4, 15, Call("AwardWinnings", id, "T6", "B2", 50));
        Assert.Equal(15m, Site.BalanceOf(id));
        Assert.Equal(1L, Site.Sql($"SELECT COUNT(*) FROM dbo.MvtGame WHERE IdClient = {id} AND IdOperation = 1000"));

        // An unreadable call is answered as an error, and the wallet goes on answering.
        var unreadable = Site.Http.PostAsync("api/casino/callbackAltenar", new StringContent("", System.Text.Encoding.UTF8, "text/xml")).Result;
        // Call always sends a well-formed element, so the empty body is posted directly. The error
        // answer is still XML, with code 6.
        Assert.Equal(6, (int)XElement.Parse(unreadable.Content.ReadAsStringAsync().Result).Element("ErrorCode"));
        Expect(0, 15, Call("GetBalance", id));
    }
}
