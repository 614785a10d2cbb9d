/*
 * Handles a client withdrawal request posted as JSON with UserName, Password and Amount. It checks
 * in order that the client exists, the password matches, the client may withdraw and the amount
 * reaches the configured minimum, and answers each failure with its own response code. It then
 * opens a transaction on one data server, checks the total and unblocked balance, writes the
 * balance change and a withdrawal movement, and commits. Afterwards it adds a client note and
 * sends an email, logging any failure there, and returns code 0 with the message.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using System.Net.Mail;
using System.IO;
using Newtonsoft.Json.Linq;
using GST.Core.FWK;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;
using System.Web.Http.Cors;
using System.Transactions;
using System.Net.Http.Headers;
using System.Globalization;
using GST.Core.Security;


namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/ClientPayTrans")]
        [HttpPost]
        public ResponseHelper ClientPayTrans(JObject jsonData)
        {
            // Every read and write below goes through this one server object, so the balance
            // update and the movement share its transaction.
            GST.Core.AccessControl.DataServer dsServer = new MsSQLServer(GST.Core.FWK.DataAccess.DataAccess.DSN);

            GST.Core.CasinoOnline.Balance oBalance;
            GST.Core.CasinoOnline.MvtGame oMvtGame;
            GST.Core.CasinoOnline.MvtGameAccount oMvtGameAccount;



            GST.Core.CasinoOnline.ClientOptions oClientOptions;

            // Each field is read through dynamic, so a missing key throws here, before any
            // response code is set.
            string user = ((dynamic)jsonData).UserName.Value;
            string Password = ((dynamic)jsonData).Password.Value;
            string Amount = ((dynamic)jsonData).Amount.Value;

            ResponseHelper oResultG = new ResponseHelper();


            GST.Core.Security.Client oClient;
            try
            {
                // A failed lookup, or a failure while loading the client's options, is answered as
                // code 1.
                oClient = GST.Core.Security.Client.LoadClientUserName(user, dsServer);
                oClientOptions = new GST.Core.CasinoOnline.ClientOptions(oClient.IdClient);
            }
            catch (System.Exception ex)
            {
                oResultG.ResponseCode = 1;
                oResultG.ResponseDesc = "No existe el cliente";
                return oResultG;
            }

            if (!oClient.PassOk(((dynamic)jsonData).Password.Value))
            {
                oResultG.ResponseCode = 3;
                oResultG.ResponseDesc = "Clave Erronea";
                return oResultG;
            }

            if (!oClientOptions.CanCollect)
            {
                oResultG.ResponseCode = 4;
                oResultG.ResponseDesc = "El usuario no tiene autorizado realizar retiros.";
                return oResultG;

            }


            // The amount is parsed with the eu-ES culture, which uses a comma as its decimal
            // separator, so "150,50" gives 150.50.
            if (Convert.ToDecimal(Amount, new CultureInfo("eu-ES")) < GST.Core.CasinoOnline.Configure.MinAmountPay)
            {
                oResultG.ResponseCode = 5;
                oResultG.ResponseDesc = "El monto minimo a retirar " + GST.Core.CasinoOnline.Configure.MinAmountPay.ToString() + " Pesos.";
                return oResultG;

            }


            // The balance checks and both writes run inside this transaction, and each early
            // return aborts it first.
            dsServer.BeginTransaction();
            try
            {

                oBalance = GST.Core.CasinoOnline.Balance.Load((short)GST.Core.CasinoOnline.BalanceTypes.Total, oClient.IdClient, dsServer);
                if (oBalance.Amount < Convert.ToDecimal(Amount, new CultureInfo("eu-ES")))
                {
                    oResultG.ResponseCode = 2;
                    oResultG.ResponseDesc = "Saldo Insuficiente";
                    dsServer.AbortTransaccion();
                    return oResultG;

                }


                // Blocked funds are taken off before comparing, and a null blocked amount counts
                // as zero. With a balance of 1000, 300 blocked and a request of 800, the total
                // check passes, but 700 < 800 fails here.
                if ((oBalance.Amount - (oBalance.AmountBloqued ?? 0)) < Convert.ToDecimal(Amount, new CultureInfo("eu-ES")))
                {
                    oResultG.ResponseCode = 2;
                    oResultG.ResponseDesc = "Saldo Disponible Insuficiente";
                    dsServer.AbortTransaccion();
                    return oResultG;

                }

                oMvtGame = new GST.Core.CasinoOnline.MvtGame();
                oMvtGame.Amount = Convert.ToDecimal(Amount, new CultureInfo("eu-ES"));
                oMvtGame.IdClient = oClient.IdClient;
                oMvtGame.IdCasino = GST.Core.CasinoOnline.Configure.IdCasino;
                oMvtGame.CasinoID = string.Empty;



                oMvtGame.IdOperation = (short)GST.Core.AccessControl.OperationCasino.RetiroDeFondos;
                oMvtGame.IdSession = 0;

                oMvtGame.ProviderGameplayId = string.Empty;
                oMvtGame.ProviderSessionId = string.Empty;
                oMvtGame.ProviderTransaccionId = string.Empty;
                oMvtGame.IdMachine = null;
                oMvtGame.Balance = oBalance.Amount;


                oMvtGameAccount = new GST.Core.CasinoOnline.MvtGameAccount();

                oMvtGameAccount.Provider = string.Empty;
                // The movement starts as pending payment. If the segmentation check returns false,
                // it becomes a pending request that needs approval instead.
                oMvtGameAccount.Status = GST.Core.CasinoOnline.MvtGameAccount.enStatus.PendientedePago;

                if (GST.Core.CasinoOnline.Client.SegmentationCanPays(oClient.IdClient, oMvtGame.Amount, dsServer) == false)
                    oMvtGameAccount.Status = GST.Core.CasinoOnline.MvtGameAccount.enStatus.SolicitudPendiente;


                // Descuenta El Saldo
                oBalance.Amount = -oMvtGame.Amount;
                oBalance.TSMvt = DateTime.Now;
                // The balance is written before the movement is created. If Create throws, the
                // outer catch aborts the transaction.
                oBalance.UpdateNonBlock(dsServer);


                oMvtGame.oMvtGameAccount = oMvtGameAccount;
                oMvtGame.Create(dsServer);



                dsServer.EndTransaction();

                string AuxSt = string.Empty;
                if (oMvtGameAccount.Status == GST.Core.CasinoOnline.MvtGameAccount.enStatus.SolicitudPendiente)
                    AuxSt = "Su solicitud se encuentra pendiente de aprobación.";
                else
                    AuxSt = "Su Solicitud se realizó con éxito.";

                // The withdrawal code given to the client is NoMvtGame, read after Create has run.
                AuxSt += " El código de retiro es " + oMvtGame.NoMvtGame.ToString() + ".";


                // This runs after the commit, so a failure in the note or the email is only logged
                // and the client still gets code 0.
                try
                {
                    GST.Core.CasinoOnline.ClientNotes.Insert(oClient.IdClient, AuxSt, GST.Core.CasinoOnline.Configure.UserCreate);


                    SendMail(oClient.ContactData.Email, "Solicitud de Retiro", AuxSt);
                }
                catch (System.Exception ex)
                {
                    AddErrorLog(ex);
                }


                oResultG.ResponseCode = 0;
                oResultG.ResponseDesc = AuxSt;

                return oResultG;

            }
            catch (System.Exception ex)
            {

                // Any exception inside the transaction block is answered with this same code 4 and
                // aborts the transaction.
                oResultG.ResponseCode = 4;
                oResultG.ResponseDesc = "Error en transaccion";
                dsServer.AbortTransaccion();

                return oResultG;
            }

        }



    }
}
