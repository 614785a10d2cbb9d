/*
 * Handles two CORS-open POST endpoints on LandeTixController: MPCallback charges a client through
 * the Mercado Pago SDK and records the outcome, and GetParams returns two configuration values.
 * MPCallback looks up the client by numeric ID or username inside one database transaction and
 * requires an email. It then builds a PaymentCreateRequest from the posted card token and amount
 * plus Configure settings, and awaits PaymentClient.CreateAsync. If the payment is approved, it
 * updates the client's total balance and writes an accepted recharge movement. Any other status
 * writes a rejected movement, and both of these paths commit. The other exits after the
 * transaction opens abort it and return a numeric code with a Spanish description.
 */
namespace PriraLia.Controllers
{
    using System;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Web.Http;
    using System.Web.Http.Cors;
    using Newtonsoft.Json.Linq;
    using GST.Core.AccessControl;
    using GST.Core.FWK.DataAccess;
    using GST.Core.Security;
    using Client = GST.Core.Security.Client;
    using System.IO;
    using MercadoPago;
    using System.Threading.Tasks;
    using MercadoPago.Client.Payment;
    using MercadoPago.Config;
    using MercadoPago.Resource.Payment;
    using GST.Core.CasinoOnline;
    using System.Web;
    using System.Globalization;
    using Newtonsoft.Json;
    using System.Net.Http.Headers;
    using System.Web.UI.WebControls;
    using System.Drawing.Imaging;
    using System.IO.Compression;

    public partial class LandeTixController : ApiController
    {
        #region  MP

        [EnableCors("*", "*", "*")]
        [Route("api/LandeTix/MPCallback")]
        [HttpPost]
        public async Task<ResponseMP> MPCallbackAsync(JObject jsonData)
        {
            // Starts as an empty Client, so the email check below runs even when neither IDClient
            // nor username was posted.
            Client CD = new Client();
            string IDClient = string.Empty;
            string username = string.Empty;
            // These five fields are read with no try, so a missing one throws here, before any
            // transaction is opened.
            string token = ((dynamic)jsonData).token.Value;
            string issuer_id = ((dynamic)jsonData).issuer_id.Value;
            string installments = ((dynamic)jsonData).installments.Value;
            string payment_method_id = ((dynamic)jsonData).payment_method_id.Value;
            string Amount = ((dynamic)jsonData).Amount.Value;

            // IDClient and username are optional, so a missing field leaves the value empty and
            // skips that lookup.
            try
            {
                IDClient = ((dynamic)jsonData).IDClient.Value;
            }
            catch { }
            try
            {
                username = ((dynamic)jsonData).username.Value;
            }
            catch { }

            ResponseMP response = new ResponseMP();
            DataServer oDataServer = new MsSQLServer(DataAccess.DSN);
            // Every return below first calls AbortTransaccion or EndTransaction on this
            // transaction, so none leaves it open.
            oDataServer.BeginTransaction();

            try
            {
                // When both IDClient and username are posted, the username lookup runs second and
                // its result replaces this one.
                if (IDClient != string.Empty)
                {
                    try
                    {
                        // A non-numeric IDClient also throws in Convert.ToInt32 and ends up with
                        // the same "client does not exist" code 1.
                        CD = Client.LoadClientByID(Convert.ToInt32(IDClient), oDataServer);
                    }
                    catch (Exception E)
                    {
                        oDataServer.AbortTransaccion();
                        response.ResponseCode = 1;
                        response.ResponseDesc = "No existe el Cliente";
                        return response;
                    }
                }
                if (username != string.Empty)
                {
                    try
                    {
                        CD = Client.LoadClientUserName(username, oDataServer);
                    }
                    catch (Exception E)
                    {
                        oDataServer.AbortTransaccion();
                        response.ResponseCode = 1;
                        response.ResponseDesc = "No existe el Cliente";
                        return response;
                    }
                }


                // Code 2 here means no email. The non-approved payment branch further down also
                // returns code 2.
                if (CD.ContactData.Email == string.Empty)
                {
                    oDataServer.AbortTransaccion();
                    response.ResponseCode = 2;
                    response.ResponseDesc = "Email erroneo";
                    return response;
                }


                string accessToken = Configure.MPToken;
                var requestOptions = new MercadoPago.Client.RequestOptions();
                try
                {
                    // The token is set both on this request's options and globally on
                    // MercadoPagoConfig, which is static and shared by every request in the
                    // process.
                    requestOptions.AccessToken = accessToken;
                }
                catch { }
                MercadoPagoConfig.AccessToken = accessToken;
                // The amount string is parsed with the eu-ES culture rather than the server's
                // current culture. Installments goes through Convert.ToInt32, so a bad value
                // throws and reaches the outer catch as code 1.
                var request = new PaymentCreateRequest
                {
                    TransactionAmount = Convert.ToDecimal(Amount, new CultureInfo("eu-ES")),
                    Token = token,
                    Description = Configure.MPDescription,
                    Installments = Convert.ToInt32(installments),
                    PaymentMethodId = payment_method_id,
                    IssuerId = issuer_id,
                    NotificationUrl = Configure.MPCallBack,
                    StatementDescriptor = Configure.MPStatementDescriptor,
                    ExternalReference = Configure.MPExternalReference,
                    BinaryMode = true,
                    Payer = new PaymentPayerRequest
                    {
                        Email = CD.ContactData.Email,
                        FirstName = CD.Name,
                        LastName = CD.LastName,
                    },
                };
                Payment payment = new Payment();
                try
                {
                    PaymentClient client = new PaymentClient();
                    // A failure from the SDK call is logged and reported as code 1, and nothing is
                    // written to the database.
                    payment = await client.CreateAsync(request, requestOptions); ;

                }
                catch (Exception E)
                {
                    oDataServer.AbortTransaccion();
                    AddErrorLog(E);
                    response.ResponseCode = 1;
                    response.ResponseDesc = "Error en pago";
                    return response; ;
                }

                // A null status is treated as no usable answer and returns code 4 with nothing
                // recorded.
                if (payment.Status != null)
                {
                    if (payment.Status == "approved")
                    {
                        //aqui se hace la recarga
                        Balance oBalance = Balance.Load((short)BalanceTypes.Total, CD.IdClient, oDataServer);
                        // Mv.Balance keeps the balance as read before this payment, and Mv.Amount
                        // keeps the charged amount.
                        MvtGame Mv = new MvtGame();
                        Mv.Balance = oBalance.Amount;
                        Mv.Amount = request.TransactionAmount.Value;
                        Mv.IdClient = CD.IdClient;
                        Mv.IdCasino = CD.IdCasino;
                        Mv.CasinoID = string.Empty;
                        Mv.IdOperation = (short)MvtCasinoOperations.Recharge;
                        Mv.IdSession = 0;
                        Mv.ProviderGameplayId = string.Empty;
                        // The Mercado Pago payment id is stored as ProviderSessionId, which ties
                        // the movement to the provider's payment.
                        Mv.ProviderSessionId = payment.Id.Value.ToString();
                        Mv.ProviderTransaccionId = string.Empty;
                        Mv.IdMachine = null;
                        MvtGameAccount MvA = new MvtGameAccount();
                        MvA.Provider = "MP";
                        MvA.Status = MvtGameAccount.enStatus.Accepted;
                        Mv.oMvtGameAccount = MvA;
                        oBalance.Amount = request.TransactionAmount.Value;
                        oBalance.TSMvt = DateTime.Now;
                        // The balance update and the movement insert share the transaction and
                        // become durable together only at EndTransaction.
                        oBalance.Update(oDataServer);
                        Mv.Create(oDataServer);
                        oDataServer.EndTransaction();
                        response.ResponseCode = 0;
                        response.ResponseDesc = "PAGO OK! " + payment.StatusDetail;
                        return response; ;
                    }
                    else
                    {
                        //se registra el intento pero no se hace la recarga
                        Balance oBalance = Balance.Load((short)BalanceTypes.Total, CD.IdClient, oDataServer);
                        // Any status other than "approved", such as a rejection, still leaves an
                        // audit trail. Only a movement marked Rejected is written here, and the
                        // balance row is read but not changed.
                        MvtGame Mv = new MvtGame();
                        Mv.Balance = oBalance.Amount;
                        Mv.Amount = request.TransactionAmount.Value;
                        Mv.IdClient = CD.IdClient;
                        Mv.IdCasino = CD.IdCasino;
                        Mv.CasinoID = string.Empty;
                        Mv.IdOperation = (short)MvtCasinoOperations.Recharge;
                        Mv.IdSession = 0;
                        Mv.ProviderGameplayId = string.Empty;
                        Mv.ProviderSessionId = payment.Id.Value.ToString();
                        Mv.ProviderTransaccionId = string.Empty;
                        MvtGameAccount MvA = new MvtGameAccount();
                        MvA.Provider = "MP";
                        MvA.Status = MvtGameAccount.enStatus.Rejected;
                        Mv.oMvtGameAccount = MvA;
                        Mv.Create(oDataServer);
                        // The attempt is committed even though no money was credited, and the
                        // caller gets code 2 with the provider's StatusDetail.
                        oDataServer.EndTransaction();
                        response.ResponseCode = 2;
                        response.ResponseDesc = "PAGO ???! " + payment.StatusDetail;
                        return response; ;
                    }
                }
                else
                {
                    oDataServer.AbortTransaccion();
                    response.ResponseCode = 4;
                    response.ResponseDesc = "ERROR";
                    return response; ;
                }
            }
            catch (Exception E)
            {
                // Catches anything thrown after the transaction began that the inner handlers did
                // not catch, such as a failed balance load or insert. It rolls everything back and
                // returns code 1.
                oDataServer.AbortTransaccion();
                AddErrorLog(E);
                response.ResponseCode = 1;
                response.ResponseDesc = "Error en pago";
                return response; ;
            }
        }

        #endregion
        /// <summary>
        /// Open to any origin. Its body is never read, so any JSON, even an empty object, gets the
        /// same reply.
        /// </summary>
        [EnableCors("*", "*", "*")]
        [Route("api/LandeTix/GetParams")]
        [HttpPost]
        public JObject GetParams(JObject jsonData)
        {
            JObject oJson = new JObject();
            JProperty oJsonField;
            // The reply has the shape {"Terms": ..., "Limit": ...}, built from the current
            // Configure values on each call.
            oJsonField = new JProperty("Terms", Configure.Terms);
            oJson.Add(oJsonField);
            oJsonField = new JProperty("Limit", Configure.Limit);
            oJson.Add(oJsonField);
            return oJson;
        }
    }
}
