/*
 * Tests call the withdrawal endpoints through Site.Post as a client would, then check the outcome
 * in the database through Site.Sql and Site.BalanceOf. Pay and Cancel send the client's user name
 * and password with an amount or a withdrawal number. StatusOf reads one withdrawal back as
 * operation/amount/status. Withdrawal inserts rows directly, so cancellation cases can start from
 * a chosen age and status. Each test creates its own client with Site.NewClient.
 */
using Newtonsoft.Json.Linq;

namespace Tests;

/// <summary>Withdrawals as the site's front end asks for them: ClientPayTrans and ClientPayTransCancel.</summary>
public class WithdrawalTests
{
    static JToken Pay((long Id, string User, string Password, string Email) c, string amount) =>
        Site.Post("api/LandeTix/ClientPayTrans", new { UserName = c.User, Password = c.Password, Amount = amount });

    static JToken Cancel((long Id, string User, string Password, string Email) c, object noMvtGame) =>
        Site.Post("api/LandeTix/ClientPayTransCancel", new { UserName = c.User, Password = c.Password, NoMvtGame = noMvtGame.ToString() });

    /// <summary>
    /// Joins the movement to its account row by NoMvtGame. The `?.` skips ToString when Site.Sql
    /// returns null.
    /// </summary>
    static string StatusOf(int noMvtGame) =>
        Site.Sql($"SELECT m.IdOperation || '/' || m.Amount || '/' || a.Status FROM dbo.MvtGame m JOIN dbo.MvtGameAccount a USING (NoMvtGame) WHERE NoMvtGame = {noMvtGame}")?.ToString();

    /// <summary>A withdrawal of the client's own, as ClientPayTrans leaves one: status 7, awaiting payment and cancellable.</summary>
    static int Withdrawal(long idClient, int hoursAgo = 0, int status = 7) =>
        Convert.ToInt32(Site.Sql($@"WITH m AS (INSERT INTO dbo.MvtGame (IdClient, IdOperation, Balance, Amount, TSMvt)
            VALUES ({idClient}, 1060, 1000, 300, '{DateTime.Now.AddHours(-hoursAgo):yyyy-MM-dd HH:mm:ss}') RETURNING NoMvtGame)
            INSERT INTO dbo.MvtGameAccount (NoMvtGame, Provider, Status) SELECT NoMvtGame, '', {status} FROM m RETURNING NoMvtGame"));

    [Fact]
    public void AClientWithdrawsCancelsAndAsksAgainPastTheApprovalLimit()
    {
        var c = Site.NewClient(80000);

        // The amount is sent as text with a comma as the decimal separator. StatusOf then reads it
        // back as 1500.50.
        JToken answer = Pay(c, "1500,50");
        Assert.Equal(0, (int)answer["ResponseCode"]);
        string desc = (string)answer["ResponseDesc"];
        Assert.StartsWith("Su Solicitud se realizó con éxito. El código de retiro es ", desc);
        // The withdrawal number is the last word of the description, with the trailing period
        // trimmed.
        int noMvtGame = int.Parse(desc.Split(' ').Last().TrimEnd('.'));
        Assert.Equal("1060/1500.50/7", StatusOf(noMvtGame));
        // The balance is debited when the request is made: 80000 − 1500.50 = 78499.50.
        Assert.Equal(78499.50m, Site.BalanceOf(c.Id));
        Assert.Contains(desc, (string)Site.Sql($"SELECT string_agg(Text, '|') FROM dbo.ClientNotes WHERE IdClient = {c.Id}"));
        // Looks for a mail file addressed to the client in .run/mail/new, four levels up from the
        // test output folder.
        Assert.Contains(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "../../../../.run/mail/new")),
            f => File.ReadAllText(f).Contains("To: " + c.Email));

        answer = Cancel(c, noMvtGame);
        Assert.Equal((0, "Pago Cancelado "), ((int)answer["ResponseCode"], (string)answer["ResponseDesc"]));
        Assert.Equal("1060/1500.50/8", StatusOf(noMvtGame));
        // Cancelling moves the status from 7 to 8 and puts the full 1500.50 back, restoring 80000.
        Assert.Equal(80000m, Site.BalanceOf(c.Id));
        Assert.NotNull(Site.Sql($"SELECT DateTimeCancel FROM dbo.MvtGameAccount WHERE NoMvtGame = {noMvtGame}"));

        // The default profile pays up to 50.000 without approval.
        answer = Pay(c, "60000");
        Assert.Equal(0, (int)answer["ResponseCode"]);
        Assert.StartsWith("Su solicitud se encuentra pendiente de aprobación. El código de retiro es ", (string)answer["ResponseDesc"]);
        int pending = int.Parse(((string)answer["ResponseDesc"]).Split(' ').Last().TrimEnd('.'));
        // 60000 is over the 50.000 limit, so the withdrawal is stored with status 9 instead of 7.
        Assert.Equal("1060/60000.00/9", StatusOf(pending));
    }

    /// <summary>
    /// Cases: 99,99 is under the 100 minimum (code 5). 1000,01 is one cent over a 1000 balance. 600
    /// is more than the 500 left free when 500 of 1000 is blocked.
    /// </summary>
    [Theory]
    [InlineData("99,99", 1000, null, 5, "El monto minimo a retirar 100 Pesos.")]
    [InlineData("1000,01", 1000, null, 2, "Saldo Insuficiente")]
    [InlineData("600", 1000, 500, 2, "Saldo Disponible Insuficiente")]
    public void AWithdrawalIsRefusedUnderTheMinimumOrOverTheBalanceFreeToCollect(string amount, int balance, int? bloqued, int code, string desc)
    {
        var c = Site.NewClient(balance);
        if (bloqued != null)
            Site.Sql($"UPDATE dbo.Balances SET AmountBloqued = {bloqued} WHERE IdClient = {c.Id}");

        JToken answer = Pay(c, amount);

        Assert.Equal((code, desc), ((int)answer["ResponseCode"], (string)answer["ResponseDesc"]));
        // A refused request leaves the balance untouched and creates no MvtGame row.
        Assert.Equal(balance, Site.BalanceOf(c.Id));
        Assert.Equal(0L, Site.Sql($"SELECT count(*) FROM dbo.MvtGame WHERE IdClient = {c.Id}"));
    }

    [Fact]
    public void AWithdrawalIsNotCancelledPastTheWindowTwiceOrWhenUnknown()
    {
        var c = Site.NewClient(1000);
        // old is dated 25 hours back. cancelled is inserted already at status 8.
        int old = Withdrawal(c.Id, 25), cancelled = Withdrawal(c.Id, status: 8);

        Assert.Equal((5, "Operacion en proceso"), Code(Cancel(c, old)));
        Assert.Equal((5, "Operación ya cancelada"), Code(Cancel(c, cancelled)));
        // int.MaxValue is used as a number expected to match no withdrawal.
        Assert.Equal((2, "Operacion Inexistente"), Code(Cancel(c, int.MaxValue)));
        Assert.Equal("1060/300.00/7", StatusOf(old));

        // Another client can't cancel it.
        int fresh = Withdrawal(c.Id);
        // Another client's credentials get the same answer as an unknown number.
        Assert.Equal((2, "Operacion Inexistente"), Code(Cancel(Site.NewClient(), fresh)));
        Assert.Equal("1060/300.00/7", StatusOf(fresh));
        // The balance stays 1000 because Withdrawal inserts rows without debiting the balance.
        Assert.Equal(1000m, Site.BalanceOf(c.Id));
    }

    [Fact]
    public void AWithdrawalIsAnsweredAsMadeWhenItsMailCannotBeSent()
    {
        var c = Site.NewClient(1000);
        // With no email on file, the withdrawal still goes through: 1000 − 400 leaves 600.
        Site.Sql($"UPDATE dbo.Clients SET Email = NULL WHERE IdClient = {c.Id}");

        JToken answer = Pay(c, "400");

        Assert.Equal(0, (int)answer["ResponseCode"]);
        Assert.Equal(600m, Site.BalanceOf(c.Id));
    }

    /// <summary>
    /// Pairs the response code with its description so a single tuple comparison checks both.
    /// </summary>
    static (int, string) Code(JToken answer) => ((int)answer["ResponseCode"], (string)answer["ResponseDesc"]);
}
