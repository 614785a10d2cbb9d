/*
 * Card deposits and refunds go through the site's PrismaPay and PrismaRefund and are checked
 * against the movements and balances written to the database. Pay sends the card data with the
 * client's own DNI, or with another DNI to act as a third party. LastMvt then finds the movement
 * Pay wrote, and Mvt reads one column of that movement joined with its account row. Refund names
 * the movement by NoMvtGame and the client by user name.
 */
using Newtonsoft.Json.Linq;

namespace Tests;

/// <summary>Card deposits and refunds through Prisma (its stand-in approves only the card holder name "APRO").</summary>
public class PrismaTests
{
    /// <summary>
    /// NroCard keeps the first six and last four digits, so Visa is stored as 4507994905.
    /// </summary>
    const string Visa = "4507990000004905", Master = "5299910010000015";

    static string Dni(long idClient) => (string)Site.Sql($"SELECT DocumentNumber FROM dbo.Clients WHERE IdClient = {idClient}");

    /// <summary>
    /// card_is_debit is "1" for debit and "0" for credit. The tests expect debit deposits under
    /// operation 1014 and credit deposits under 1013.
    /// </summary>
    static JToken Pay(long idClient, decimal amount, string debit, string dni, string holder = "APRO", string card = Visa) =>
        Site.Post("api/LandeTix/PrismaPay", new
        {
            IdClient = idClient, Amount = amount, card_number = card, card_expiration_month = "8", card_expiration_year = "30",
            security_code = "123", card_holder_name = holder, dni_type = "DNI", dni_number = dni, card_is_debit = debit
        });

    static JToken Refund(string user, int noMvtGame) =>
        Site.Post("api/LandeTix/PrismaRefund", new { UserName = user, NoOperation = noMvtGame.ToString() });

    /// <summary>
    /// COALESCE answers 0 for a client with no movements, which the third-party test relies on.
    /// </summary>
    static int LastMvt(long idClient) => Convert.ToInt32(Site.Sql($"SELECT COALESCE(MAX(NoMvtGame), 0) FROM dbo.MvtGame WHERE IdClient = {idClient}"));

    static object Mvt(int noMvtGame, string column) =>
        Site.Sql($"SELECT {column} FROM dbo.MvtGame m JOIN dbo.MvtGameAccount a ON a.NoMvtGame = m.NoMvtGame WHERE m.NoMvtGame = {noMvtGame}");

    /// <summary>
    /// The description is checked before the code, so a mismatch shows the site's message.
    /// </summary>
    static void AssertAnswer(JToken answer, int code, string desc)
    {
        Assert.Equal(desc, (string)answer["ResponseDesc"]);
        Assert.Equal(code, (int)answer["ResponseCode"]);
    }

    /// <summary>
    /// The 100.50 debit deposit earns the active first-deposit bonus; the 50 credit deposit that
    /// follows earns none, so the count stays 1. Balance holds the balance before the movement:
    /// 100.50 for the credit deposit, which brings it to 150.50.
    /// </summary>
    [Fact]
    public void ApprovedDepositsByDebitAndCreditCardAndTheFirstDepositBonus()
    {
        var client = Site.NewClient();
        int idBonus = Convert.ToInt32(Site.Sql("INSERT INTO dbo.Bonus (Name, Type, Status, AssignStartDate, AssignEndDate) " +
            "VALUES ('Bienvenida Prisma', 1, 1, now() - interval '1 day', now() + interval '1 day') RETURNING IdBonus"));
        try
        {
            AssertAnswer(Pay(client.Id, 100.50m, "1", Dni(client.Id)), 0, "PAGO OK, Transacción Aprobada");
            int debit = LastMvt(client.Id);
            Assert.Equal(100.50m, Site.BalanceOf(client.Id));
            Assert.Equal((short)1014, Convert.ToInt16(Mvt(debit, "m.IdOperation")));
            Assert.Equal(100.50m, Convert.ToDecimal(Mvt(debit, "m.Amount")));
            Assert.Equal((short)1, Convert.ToInt16(Mvt(debit, "a.Status")));
            Assert.Equal("4507994905", Mvt(debit, "a.NroCard"));
            Assert.NotEqual("", Mvt(debit, "m.ProviderTransaccionId"));
            Assert.Equal(1L, Site.Sql($"SELECT COUNT(*) FROM dbo.MvtBonus WHERE IdClient = {client.Id}"));

            AssertAnswer(Pay(client.Id, 50m, "0", Dni(client.Id), card: Master), 0, "PAGO OK, Transacción Aprobada");
            int credit = LastMvt(client.Id);
            Assert.Equal(150.50m, Site.BalanceOf(client.Id));
            Assert.Equal((short)1013, Convert.ToInt16(Mvt(credit, "m.IdOperation")));
            Assert.Equal(100.50m, Convert.ToDecimal(Mvt(credit, "m.Balance")));
            Assert.Equal(1L, Site.Sql($"SELECT COUNT(*) FROM dbo.MvtBonus WHERE IdClient = {client.Id}"));
        }
        finally
        {
            Site.Sql($"UPDATE dbo.Bonus SET Status = 0 WHERE IdBonus = {idBonus}");
        }
    }

    /// <summary>
    /// A DNI other than the client's is refused for both card kinds. ThirdPartyDebitCard then
    /// allows only debit, and ThirdPartyCreditCard afterwards allows credit; the two approved 20
    /// deposits leave 40.
    /// </summary>
    [Fact]
    public void AThirdPartyCardIsRefusedUnlessTheClientMayUseIt()
    {
        var client = Site.NewClient();
        AssertAnswer(Pay(client.Id, 20m, "1", "20111222"), 2, "No puede usar una tarjeta de otra persona");
        AssertAnswer(Pay(client.Id, 20m, "0", "20111222", card: Master), 2, "No puede usar una tarjeta de otra persona");
        Assert.Equal(0, LastMvt(client.Id));

        Site.Sql($"UPDATE dbo.ClientOptions SET ThirdPartyDebitCard = true WHERE IdClient = {client.Id}");
        AssertAnswer(Pay(client.Id, 20m, "1", "20111222"), 0, "PAGO OK, Transacción Aprobada");
        AssertAnswer(Pay(client.Id, 20m, "0", "20111222", card: Master), 2, "No puede usar una tarjeta de otra persona");
        Site.Sql($"UPDATE dbo.ClientOptions SET ThirdPartyCreditCard = true WHERE IdClient = {client.Id}");
        AssertAnswer(Pay(client.Id, 20m, "0", "20111222", card: Master), 0, "PAGO OK, Transacción Aprobada");
        Assert.Equal(40m, Site.BalanceOf(client.Id));
    }

    /// <summary>
    /// A holder other than APRO is denied with code 1. The movement is still written with status 3,
    /// and the balance stays 25.
    /// </summary>
    [Fact]
    public void ARejectedPaymentLeavesTheBalance()
    {
        var client = Site.NewClient(25m);
        AssertAnswer(Pay(client.Id, 30m, "1", Dni(client.Id), holder: "Ana Gomez"), 1, "PAGO con error : DENEGADA");
        int rejected = LastMvt(client.Id);
        Assert.Equal((short)3, Convert.ToInt16(Mvt(rejected, "a.Status")));
        Assert.Equal(25m, Site.BalanceOf(client.Id));
    }

    /// <summary>
    /// This client can refund neither its own bet (operation 1000) nor another client's Prisma
    /// deposit. The balance and the other deposit's status 1 stay untouched.
    /// </summary>
    [Fact]
    public void ARefundOfAMovementThatIsNotTheClientsPrismaDepositIsRefused()
    {
        var client = Site.NewClient(40m);
        var other = Site.NewClient();
        // Inserted directly, with a ProviderTransaccionId and a Prisma account row, so it looks
        // like an approved Prisma deposit of the other client.
        int othersDeposit = Convert.ToInt32(Site.Sql($"INSERT INTO dbo.MvtGame (IdClient, IdOperation, Balance, Amount, ProviderTransaccionId) " +
            $"VALUES ({other.Id}, 1014, 0, 15, '777') RETURNING NoMvtGame"));
        Site.Sql($"INSERT INTO dbo.MvtGameAccount (NoMvtGame, Provider, Status) VALUES ({othersDeposit}, 'Prisma', 1)");
        int bet = Convert.ToInt32(Site.Sql($"INSERT INTO dbo.MvtGame (IdClient, IdOperation, Balance, Amount) VALUES ({client.Id}, 1000, 40, 5) RETURNING NoMvtGame"));

        foreach (int noMvtGame in new[] { bet, othersDeposit })
            AssertAnswer(Refund(client.User, noMvtGame), 2, "Errror en Refund Operacion a cancelar no es una cargar por Prisma ");
        Assert.Equal(40m, Site.BalanceOf(client.Id));
        Assert.Equal((short)1, Convert.ToInt16(Mvt(othersDeposit, "a.Status")));
    }

    /// <summary>
    /// 10 + 123.45 gives 133.45. The refund writes operation 1063 for exactly 123.45 with the
    /// pre-refund balance 133.45, brings the balance back to 10 and sets the deposit to status 4. A
    /// second refund is refused with the provider's refunded status and writes no movement.
    /// </summary>
    [Fact]
    public void ARefundTakesBackExactlyTheDepositWithItsCentsOnce()
    {
        var client = Site.NewClient(10m);
        AssertAnswer(Pay(client.Id, 123.45m, "0", Dni(client.Id), card: Master), 0, "PAGO OK, Transacción Aprobada");
        int deposit = LastMvt(client.Id);
        Assert.Equal(133.45m, Site.BalanceOf(client.Id));

        AssertAnswer(Refund(client.User, deposit), 0, "Refund OK! approved");
        int refund = LastMvt(client.Id);
        Assert.Equal(10m, Site.BalanceOf(client.Id));
        Assert.Equal((short)1063, Convert.ToInt16(Mvt(refund, "m.IdOperation")));
        Assert.Equal(123.45m, Convert.ToDecimal(Mvt(refund, "m.Amount")));
        Assert.Equal(133.45m, Convert.ToDecimal(Mvt(refund, "m.Balance")));
        Assert.Equal((short)4, Convert.ToInt16(Mvt(deposit, "a.Status")));

        AssertAnswer(Refund(client.User, deposit), 2, "Errror en Refund : invalid_status_error - invalid_status : refunded");
        Assert.Equal(refund, LastMvt(client.Id));
        Assert.Equal(10m, Site.BalanceOf(client.Id));
    }
}
