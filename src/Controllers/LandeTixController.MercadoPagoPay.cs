/*
 * Starts and settles MercadoPago Checkout Pro deposits for client accounts. MercadoPagoPay and
 * MercadoPagoPayNew open a database transaction, create a game movement for the requested amount,
 * and call the matching preference builder. The builder asks MercadoPago for a checkout preference
 * whose external reference is the movement number and whose notification URL carries the client
 * id, the movement number and the bonus code. MercadoPagoNotificationPay later handles
 * notifications for the first flow: it reads the merchant order back from MercadoPago and, under a
 * lock, approves the movement, reverses it, or records a duplicate payment. The movement account's
 * Obs text and the movement's ProviderTransaccionId carry state from the creation step to the
 * notification step.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Http.Cors;
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using GST.Core.Process;
using GST.Core.Security;
using GST.Core.Security.Exceptions;
using GST.Core.Teller;
using MercadoPago.Client;
using MercadoPago.Client.Common;
using MercadoPago.Client.MerchantOrder;
using MercadoPago.Client.Payment;
using MercadoPago.Client.Preference;
using MercadoPago.Config;
using MercadoPago.Resource.MerchantOrder;
using MercadoPago.Resource.Payment;
using MercadoPago.Resource.Preference;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Process = System.Diagnostics.Process;
using Client = GST.Core.Security.Client;

namespace PriraLia.Controllers
{
    public partial class LandeTixController : System.Web.Http.ApiController
    {
        /// <summary>
        /// Builds and submits a Checkout Pro preference for one deposit movement, and returns its
        /// id and both checkout URLs. It writes a note to the movement account's Obs through the
        /// caller's oDataServer, both on success and on failure, so it must run while the caller's
        /// transaction is open. On failure it also rethrows, so the caller decides whether to
        /// commit or abort.
        /// </summary>
        private async Task<MercadoPagoResponse> MercadoPagoCreatePreference(Client oClient, MvtGame oMvtGame, string bonusCode, decimal amount, DataServer oDataServer)
        {
            MercadoPagoResponse oMercadoPagoResponse = new MercadoPagoResponse();

            string jsonTransac;

            try
            {
                // MercadoPagoConfig.AccessToken is a static, process-wide SDK setting, so this
                // assignment affects every client built afterwards. The CreateAsync call below
                // also passes the token explicitly through RequestOptions.
                MercadoPagoConfig.AccessToken = Configure.MPCheckoutproAccessToken;

                // 6 * 60 = 360 minutes, so the preference stops accepting payment six hours after
                // DateTime.Now.
                int timeExpiration = 6 * 60; //minutos

                // ExternalReference is the movement number as text. MercadoPagoNotificationPay
                // ignores any order whose ExternalReference differs from its route movement
                // number, so the two values must stay in step. With IdClient 15, movement 420 and
                // bonus code "A B", the notification path is
                // {base}/api/LandeTix/MercadoPagoNotificationPay/15/420?source_news=ipn&bonuscode=A%20B.
                // A null or empty code leaves the bonuscode parameter off.
                PreferenceRequest request = new PreferenceRequest
                {
                    ExternalReference = oMvtGame.NoMvtGame.ToString(),
                    Items = new List<PreferenceItemRequest>()
                    {
                        new PreferenceItemRequest { Title = "Depósito en cuenta" , Description = "Depósito en cuenta usuario para " + Configure.MPCheckoutproName , Quantity = 1 , CurrencyId = "ARS" , UnitPrice = amount }
                    },
                    BackUrls = new PreferenceBackUrlsRequest
                    {
                        Success = Configure.MPCheckoutproBackUrlBase + "/paymentsCC/?result=success",
                        Failure = Configure.MPCheckoutproBackUrlBase + "/paymentsCC/?result=failure", 
                        Pending = Configure.MPCheckoutproBackUrlBase + "/paymentsCC/?result=pending"
                    },
                    BinaryMode = false,
                    AutoReturn = "approved" , // if the back_url.success is not null it also needs to be specified in the preference.auto_return.
                    NotificationUrl = string.Format("{0}/api/LandeTix/MercadoPagoNotificationPay/{1}/{2}?source_news=ipn{3}", Configure.MPCheckoutproNotificationUrlBase , oClient.IdClient , oMvtGame.NoMvtGame , (!string.IsNullOrEmpty(bonusCode) ? "&bonuscode=" + Uri.EscapeDataString(bonusCode) : "") ) ,
                    StatementDescriptor = "Depósito " + Configure.MPCheckoutproName,
                    Purpose = "wallet_purchase",
                    Payer = new PreferencePayerRequest
                    {
                        Email = oClient.ContactData.Email , // physical/email required
                        Name = oClient.Name,
                        Surname = oClient.LastName ,
                        Identification = new IdentificationRequest
                        {
                            Number = oClient.DocumentNumber , // physical required
                            Type = oClient.DocumentType.ShortName // physical required
                        }
                    },
                    Expires = true ,
                    ExpirationDateTo = DateTime.Now.AddMinutes(timeExpiration) // maximum period is 99 days from current date
                };

                PreferenceClient client = new PreferenceClient();

                // Starts the Obs note before the remote call. InvariantCulture keeps a dot as the
                // decimal separator whatever the server culture; movement 420 and amount 1500.50
                // give {"Request":{"NoMvtGame":420,"Amount":1500.50}. If CreateAsync throws, the
                // catch replaces this text.
                jsonTransac = "{\"Request\":{\"NoMvtGame\":" + oMvtGame.NoMvtGame.ToString() + ",\"Amount\":" + amount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";

                // Serializes the whole request into the log, payer details included, before it is
                // sent.
                Logger.AddMP("MercadoPagoCreatePreference Request:" + JsonConvert.SerializeObject(request).ToString());

                // Awaits the HTTP call to MercadoPago. Any API or network error raised here goes
                // to the catch below, which records the message in Obs and rethrows.
                Preference preference = await client.CreateAsync(request, new RequestOptions { AccessToken = Configure.MPCheckoutproAccessToken });

                // InitPoint is the live checkout URL and SandboxInitPoint the test one; both reach
                // the caller unchanged.
                oMercadoPagoResponse.PreferenceId = preference.Id;
                oMercadoPagoResponse.Url = preference.InitPoint;
                oMercadoPagoResponse.UrlSandbox = preference.SandboxInitPoint;
                
                // Appends the preference id, e.g. ,{"PreferenceId":"123-abc"}, to the note. The
                // notification handler later wraps this whole text in [ ... ] and adds its own
                // entry after it.
                jsonTransac = jsonTransac + ",{\"PreferenceId\":\"" + preference.Id + "\"}";

                Logger.AddMP("MercadoPagoCreatePreference Response:" + JsonConvert.SerializeObject(preference).ToString());

                // Stores the note on the movement's account record through the caller's
                // transactional connection.
                oMvtGame.oMvtGameAccount.Obs = jsonTransac ;
                oMvtGame.oMvtGameAccount.Update(oDataServer);
            }
            catch (Exception e)
            {
                // On failure the note holds only the exception message, in place of the request
                // text built earlier.
                jsonTransac = "{\"Error\":\"" + e.Message + "\"}";

                oMvtGame.oMvtGameAccount.Obs = jsonTransac;
                oMvtGame.oMvtGameAccount.Update(oDataServer);

                Logger.AddMP("MercadoPagoCreatePreference:" + e.Message);
                // Rethrows so that MercadoPagoPay's catch aborts its transaction and returns
                // status 0.
                throw e;
            }

            return oMercadoPagoResponse;
        }

        /// <summary>
        /// Entry point that starts a deposit. It expects a JSON body with IdClient, Amount and an
        /// optional BonusCode. It returns status 1 with the preference data on success, or status 0
        /// with the exception message when creating the movement or the preference fails. CORS
        /// accepts any origin, header and method.
        /// </summary>
        [EnableCors("*", "*", "*")]
        [HttpPost]
        [Route("api/LandeTix/MercadoPagoPay")]
        public async Task<ResponseMPHelper> MercadoPagoPay(
            JObject jsonData
        )
        {

            // An absent IdClient or Amount key converts to 0, and an absent BonusCode stays null.
            // These conversions and the client load run before the try blocks, so their exceptions
            // leave the action as exceptions rather than as a status 0 response.
            long IdClient = Convert.ToInt64(jsonData["IdClient"]);
            decimal amount = Convert.ToDecimal(jsonData["Amount"]);
            string bonusCode = (string)jsonData["BonusCode"];

            Client oClient = new Client();
            // The same oDataServer is passed into the preference builder, so its Obs update goes
            // through the transaction opened below.
            DataServer oDataServer = new MsSQLServer(DataAccess.DSN);

            int NoMvtGame = 0;

            try
            {
                oClient = Client.LoadClientByID(IdClient, oDataServer);
            }
            catch (ClientNotExistException)
            {
                // Replaces the not-found error with the same exception type carrying a Spanish
                // message for the user. It is thrown outside the try blocks, so it propagates out
                // of the action.
                throw new ClientNotExistException("No se puede realizar la operación porque el cliente han sido eliminado.");
            }
            // The transaction starts only after the client is found, and it stays open across the
            // awaited call to MercadoPago.
            oDataServer.BeginTransaction();

            MvtGame oMvtGame;
            try
            {
                try
                {
                    // Creates the deposit movement with the requested amount, the request's IP
                    // address and the bonus code. Its NoMvtGame becomes the preference's external
                    // reference.
                    oMvtGame = MvtGame.Create(
                           Configure.IdGamingProperty,
                           8,//online
                           9,
                           0,
                           IdClient,
                           oClient.CurrentLanguage,
                           DateTime.Now,
                           DateTime.Now,
                           amount,
                           0,
                           0,
                           Configure.CurrencyOfBalance,
                           1,
                           ip: IpHelper.GetClientIPAddress(),
                           idPosCash: 0,
                           idPosOperator: 0,
                           bonusCode: bonusCode
                           );

                    NoMvtGame = oMvtGame.NoMvtGame;
                    // The builder rethrows on failure, so reaching the next line means the
                    // preference exists at MercadoPago and its id has been written to Obs.
                    var response = await this.MercadoPagoCreatePreference(oClient, oMvtGame, bonusCode , amount, oDataServer);

                    // Commits only after the preference id has been recorded; every failure above
                    // reaches AbortTransaccion instead.
                    oDataServer.EndTransaction();

                    return new ResponseMPHelper
                    {
                        status = 1,
                        message = "El proceso de pago se ha iniciado correctamente.",
                        data = response
                    };
                }
                catch (Exception e)
                {
                    // Aborts before logging and rethrowing. The outer catch then turns the
                    // exception into the status 0 response.
                    oDataServer.AbortTransaccion();

                    Logger.AddMP("Error MercadoPagoPay:" + e.Message);
                    throw e;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the inner block ends here as a response with null data, so
                // callers must check status before reading data.
                return new ResponseMPHelper
                {
                    status = 0,
                    message = ex.Message,
                    data = null
                };
            }
        }

        /// <summary>
        /// Follows the same flow as MercadoPagoCreatePreference, but authenticates with
        /// MPCheckoutproAccessTokenNew and sends the buyer back to the /dashboard/deposit/ pages
        /// under MPCheckoutproBackUrlBaseNew. It points the notification at the
        /// MercadoPagoNotificationPayNew route. The notification base URL, statement descriptor,
        /// six-hour expiry and Obs note format are the same as in the first flow.
        /// </summary>
        private async Task<MercadoPagoResponse> MercadoPagoCreatePreferenceNew(Client oClient, MvtGame oMvtGame, string bonusCode, decimal amount, DataServer oDataServer)
        {
            MercadoPagoResponse oMercadoPagoResponse = new MercadoPagoResponse();

            string jsonTransac;

            try
            {
                // Overwrites the same static SDK token that the first flow sets, so the value left
                // there is whichever flow ran last. The per-request RequestOptions below carries
                // the correct token for this call.
                MercadoPagoConfig.AccessToken = Configure.MPCheckoutproAccessTokenNew;

                int timeExpiration = 6 * 60; //minutos

                // The notification route is MercadoPagoNotificationPayNew, a different attribute
                // route, so MercadoPagoNotificationPay does not receive notifications for
                // preferences made here. ExternalReference is still the movement number.
                PreferenceRequest request = new PreferenceRequest
                {
                    ExternalReference = oMvtGame.NoMvtGame.ToString(),
                    Items = new List<PreferenceItemRequest>()
                    {
                        new PreferenceItemRequest { Title = "Depósito en cuenta" , Description = "Depósito en cuenta usuario para " + Configure.MPCheckoutproName , Quantity = 1 , CurrencyId = "ARS" , UnitPrice = amount }
                    },
                    BackUrls = new PreferenceBackUrlsRequest
                    {
                        Success = Configure.MPCheckoutproBackUrlBaseNew + "/dashboard/deposit/?result=success",
                        Failure = Configure.MPCheckoutproBackUrlBaseNew + "/dashboard/deposit/?result=failure", 
                        Pending = Configure.MPCheckoutproBackUrlBaseNew + "/dashboard/deposit/?result=pending"
                    },
                    BinaryMode = false,
                    AutoReturn = "approved" , // if the back_url.success is not null it also needs to be specified in the preference.auto_return.
                    NotificationUrl = string.Format("{0}/api/LandeTix/MercadoPagoNotificationPayNew/{1}/{2}?source_news=ipn{3}", Configure.MPCheckoutproNotificationUrlBase , oClient.IdClient , oMvtGame.NoMvtGame , (!string.IsNullOrEmpty(bonusCode) ? "&bonuscode=" + Uri.EscapeDataString(bonusCode) : "") ) ,
                    StatementDescriptor = "Depósito " + Configure.MPCheckoutproName,
                    Purpose = "wallet_purchase",
                    Payer = new PreferencePayerRequest
                    {
                        Email = oClient.ContactData.Email , // physical/email required
                        Name = oClient.Name,
                        Surname = oClient.LastName ,
                        Identification = new IdentificationRequest
                        {
                            Number = oClient.DocumentNumber , // physical required
                            Type = oClient.DocumentType.ShortName // physical required
                        }
                    },
                    Expires = true ,
                    ExpirationDateTo = DateTime.Now.AddMinutes(timeExpiration) // maximum period is 99 days from current date
                };

                PreferenceClient client = new PreferenceClient();

                jsonTransac = "{\"Request\":{\"NoMvtGame\":" + oMvtGame.NoMvtGame.ToString() + ",\"Amount\":" + amount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";

                // Log lines use the same MercadoPagoCreatePreference prefix as the first flow, so
                // the two flows are told apart in the log only by content.
                Logger.AddMP("MercadoPagoCreatePreference Request:" + JsonConvert.SerializeObject(request).ToString());

                // Passes the second account's token per request, matching the static value set
                // above.
                Preference preference = await client.CreateAsync(request, new RequestOptions { AccessToken = Configure.MPCheckoutproAccessTokenNew });

                oMercadoPagoResponse.PreferenceId = preference.Id;
                oMercadoPagoResponse.Url = preference.InitPoint;
                oMercadoPagoResponse.UrlSandbox = preference.SandboxInitPoint;
                
                jsonTransac = jsonTransac + ",{\"PreferenceId\":\"" + preference.Id + "\"}";

                Logger.AddMP("MercadoPagoCreatePreference Response:" + JsonConvert.SerializeObject(preference).ToString());

                oMvtGame.oMvtGameAccount.Obs = jsonTransac ;
                oMvtGame.oMvtGameAccount.Update(oDataServer);
            }
            catch (Exception e)
            {
                jsonTransac = "{\"Error\":\"" + e.Message + "\"}";

                oMvtGame.oMvtGameAccount.Obs = jsonTransac;
                oMvtGame.oMvtGameAccount.Update(oDataServer);

                Logger.AddMP("MercadoPagoCreatePreference:" + e.Message);
                // Rethrows into MercadoPagoPayNew, which aborts its transaction and returns status
                // 0.
                throw e;
            }

            return oMercadoPagoResponse;
        }

        /// <summary>
        /// Deposit entry point for the second flow. The body fields, client check, transaction
        /// handling and responses match MercadoPagoPay; only the preference builder it calls
        /// differs.
        /// </summary>
        [EnableCors("*", "*", "*")]
        [HttpPost]
        [Route("api/LandeTix/MercadoPagoPayNew")]
        public async Task<ResponseMPHelper> MercadoPagoPayNew(
            JObject jsonData
        )
        {

            long IdClient = Convert.ToInt64(jsonData["IdClient"]);
            decimal amount = Convert.ToDecimal(jsonData["Amount"]);
            string bonusCode = (string)jsonData["BonusCode"];

            Client oClient = new Client();
            DataServer oDataServer = new MsSQLServer(DataAccess.DSN);

            int NoMvtGame = 0;

            try
            {
                oClient = Client.LoadClientByID(IdClient, oDataServer);
            }
            catch (ClientNotExistException)
            {
                throw new ClientNotExistException("No se puede realizar la operación porque el cliente han sido eliminado.");
            }
            oDataServer.BeginTransaction();

            MvtGame oMvtGame;
            try
            {
                try
                {
                    // Uses the same arguments as MercadoPagoPay, so movements from both flows are
                    // created alike.
                    oMvtGame = MvtGame.Create(
                        Configure.IdGamingProperty,
                        8, //online
                        9,
                        0,
                        IdClient,
                        oClient.CurrentLanguage,
                        DateTime.Now,
                        DateTime.Now,
                        amount,
                        0,
                        0,
                        Configure.CurrencyOfBalance,
                        1,
                        ip: IpHelper.GetClientIPAddress(),
                        idPosCash: 0,
                        idPosOperator: 0,
                        bonusCode: bonusCode
                    );

                    NoMvtGame = oMvtGame.NoMvtGame;
                    // Calls the second builder, which uses the second account's token, back URLs
                    // and notification route.
                    var response = await this.MercadoPagoCreatePreferenceNew(oClient, oMvtGame, bonusCode , amount, oDataServer);

                    oDataServer.EndTransaction();

                    return new ResponseMPHelper
                    {
                        status = 1,
                        message = "El proceso de pago se ha iniciado correctamente.",
                        data = response
                    };
                }
                catch (Exception e)
                {
                    oDataServer.AbortTransaccion();

                    // The log prefix here is the only other difference from MercadoPagoPay's error
                    // handling.
                    Logger.AddMP("Error MercadoPagoPayNew:" + e.Message);
                    throw e;
                }
            }
            catch (Exception ex)
            {
                return new ResponseMPHelper
                {
                    status = 0,
                    message = ex.Message,
                    data = null
                };
            }
        }

        /// <summary>
        /// Receives MercadoPago notifications for preferences made by MercadoPagoCreatePreference.
        /// The client id and movement number come from the route embedded in the notification URL;
        /// topic, id and bonuscode come from the query string. It returns no body, so a thrown
        /// exception becomes an error response to the sender.
        /// </summary>
        [HttpPost]
        [Route("api/LandeTix/MercadoPagoNotificationPay/{IdClientParam}/{NoMvtGameParam}")]
        public void MercadoPagoNotificationPay(
            string IdClientParam,
            string NoMvtGameParam,
            JObject jsonData
        )
        {
            // Holds lockObject for the whole handler, remote lookups included, so requests that
            // share that object run one at a time. Because of this, two notifications for the same
            // movement can't both pass the status checks below before either commits.
            lock (lockObject) // Bloquear el acceso simultáneo
            {
                // Non-numeric route values throw FormatException before any other work is done.
                long IdClient = Convert.ToInt64(IdClientParam);
                int NoMvtGame = Convert.ToInt32(NoMvtGameParam);

                var queryParams = Request.GetQueryNameValuePairs();
                string topic = null;
                Int64 id = 0;

                string bonusCode = String.Empty;

                // Only topic, id and bonuscode are read; other keys such as source_news are
                // ignored. If a key repeats, its last value wins.
                foreach (var queryParam in queryParams)
                {
                    if (queryParam.Key == "topic")
                    {
                        topic = queryParam.Value;
                    }
                    else if (queryParam.Key == "id")
                    {
                        // An empty id leaves 0, which the check below treats as absent; a
                        // non-numeric id throws.
                        if (queryParam.Value != String.Empty)
                            id = Convert.ToInt64(queryParam.Value);
                    }
                    else if (queryParam.Key == "bonuscode")
                    {
                        bonusCode = queryParam.Value;
                    }
                }

                // A notification without a topic or a usable id ends here with no change and no
                // error.
                if (topic == null || id == 0)
                {
                    return;
                }

                // Uses the first flow's token, the same account that MercadoPagoCreatePreference
                // used to create the preference.
                string access_token = Configure.MPCheckoutproAccessToken;

                // Configuración de la solicitud
                RequestOptions requestOptions = new RequestOptions();
                try
                {
                    requestOptions.AccessToken = access_token;
                }
                catch
                {
                }

                // Resets the static SDK token as well, because the preference builders may have
                // set a different one.
                MercadoPagoConfig.AccessToken = access_token;

                // Consultar el estado
                MerchantOrderClient orderClient = new MerchantOrderClient();
                MerchantOrder oOrder = null;

                try
                {
                    // Both topics end with the merchant order, because settlement is judged from
                    // the order's payment list and its total. For a payment notification, the
                    // payment is fetched only to find its order id; a payment with no order throws
                    // on .Value, and the error is logged and rethrown. Any other topic is ignored.
                    switch (topic)
                    {
                        case "payment":
                            var paymentClient = new PaymentClient();
                            Payment payment = paymentClient.Get(id, requestOptions);
                            oOrder = orderClient.Get(payment.Order.Id.Value, requestOptions);
                            break;
                        case "merchant_order":
                            oOrder = orderClient.Get(id, requestOptions);
                            break;
                        default:
                            return;
                    }
                }
                catch (Exception e)
                {
                    Logger.AddMP("MercadoPagoNotificationPay Error:" + e.Message);
                    throw e;
                }

                // Ignores the notification unless the order's external reference equals the route
                // movement number and the stored movement belongs to the route client. Route
                // values that don't match the order and the stored movement therefore change
                // nothing.
                if (oOrder.ExternalReference != NoMvtGame.ToString() || MvtGame.Load(NoMvtGame).IdClient != IdClient)
                    return;

                // The flags and id lists below summarize the order's payments. Approved amounts
                // are summed, and each payment id is sorted into one of three lists by its status.
                decimal paidAmount = 0;
                bool approved = false;
                bool rejected = false;
                bool refunded = false;
                List<String> paymentIdApproved = new List<string>();
                List<String> paymentIdRefunded = new List<string>();
                List<String> paymentIdRejected = new List<string>();

                // Statuses other than the six tested here, such as pending or in_process, add
                // nothing to the sum and set no flag.
                foreach (MerchantOrderPayment payment in oOrder.Payments)
                {
                    if (payment.Status == "approved")
                    {
                        // A null TransactionAmount counts as zero. A payment with no id still
                        // counts toward the sum but is not listed.
                        paidAmount += payment.TransactionAmount ?? Decimal.Zero;
                        if (payment.Id != null)
                            paymentIdApproved.Add(payment.Id.ToString());
                    }

                    if (payment.Status == "rejected" || payment.Status == "cancelled")
                    {
                        rejected = true;
                        if (payment.Id != null)
                            paymentIdRejected.Add(payment.Id.ToString());
                    }

                    if (payment.Status == "refunded" || payment.Status == "charged_back")
                    {
                        refunded = true;
                        if (payment.Id != null)
                            paymentIdRefunded.Add(payment.Id.ToString());
                    }

                }

                // Full approval needs the approved sum to reach the order total. With TotalAmount
                // 1000, approved payments of 600 and 400 sum to 1000 and approve the deposit,
                // while 600 alone leaves approved false. A null TotalAmount makes this comparison
                // false.
                if (paidAmount >= oOrder.TotalAmount)
                {
                    approved = true;
                }

                // An order with nothing paid, rejected or refunded, such as one holding only
                // pending payments, needs no action yet.
                if (paidAmount == 0 && rejected == false && refunded == false)
                {
                    return;
                }

                // The database connection is opened only after all the early exits above.
                DataServer oDataServer = new MsSQLServer(DataAccess.DSN);
                Client oClient = new Client();

                try
                {
                    oClient = Client.LoadClientByID(IdClient, oDataServer);
                }
                catch (ClientNotExistException)
                {
                    // A notification for a client that no longer exists is dropped without error.
                    return;
                }

                // The branches are checked in this order: approved money takes priority over
                // refund and rejection flags in the same order, and a refund takes priority over a
                // rejection. An order with one rejected and one approved payment therefore goes
                // down this approval path.
                if (paidAmount > Decimal.Zero)
                {
                    Bonus bonus = null;
                    // The bonus is chosen before the transaction starts and is applied only if the
                    // deposit is approved below.
                    List<Bonus> bonuses = Bonus.LoadAll();

                    // A client with no earlier charges may get the active profile-assignment bonus
                    // whose assignment window includes now. If several qualify, List.Find returns
                    // the first in list order.
                    if (
                       !GST.Core.CasinoOnline.Client.HasCharges(oClient.IdClient) // No hay cargas en el casino
                    )
                    {
                        bonus = bonuses.Find(x => x.Type.Equals(Bonus.enType.AsignacionPerfil) && x.Status.Equals(Bonus.enStatus.Activo) && x.AssignStartDate <= DateTime.Now && x.AssignEndDate >= DateTime.Now);
                    }

                    //PRIORIDAD AL BONUS POR PERFIL
                    if (bonus == null && bonusCode != String.Empty)
                    {
                        // The code comes from the notification query, so it is the bonus code that
                        // was placed in the notification URL when the preference was created.
                        bonus = bonuses.Find(x => x.Type.Equals(Bonus.enType.Otorgado) && x.Status.Equals(Bonus.enStatus.Activo) && x.BonusCode == bonusCode);
                    }

                    try
                    {
                        // Movement, balance and teller changes below are written through this
                        // transaction.
                        oDataServer.BeginTransaction();
                        // Reloads the movement inside the lock, so the status checks see what
                        // earlier notifications have committed.
                        MvtGame oMvtGame = MvtGame.Load(NoMvtGame);

                        if (oMvtGame.NoMvtGame != NoMvtGame)
                        {
                            oDataServer.AbortTransaccion();
                            return;
                        }

                        // Normal is the status set on approval below, so this notification is
                        // either a repeat or a second payment for an already credited movement.
                        if (oMvtGame.oMvtGameAccount.Status == MvtGameAccount.enStatus.Normal)
                        {
                            if (oMvtGame.ProviderTransaccionId != String.Empty)
                            {
                                if (paymentIdApproved.Count > 0)
                                {
                                    foreach (var paymentId in paymentIdApproved)
                                    {
                                        // A recorded approved id is a repeat and is skipped. A new
                                        // id is appended rather than credited: stored "111" plus
                                        // payment 222 gives "111|222", and a further payment 333
                                        // then gives "111|222,333". The handler stops after the
                                        // first new id.
                                        if (!oMvtGame.ProviderTransaccionId.Contains(paymentId))
                                        {
                                            var values = oMvtGame.ProviderTransaccionId.Split('|');
                                            if (values.Length == 1)
                                            {
                                                oMvtGame.ProviderTransaccionId = values[0] + "|" + paymentId;
                                            }
                                            else if (values.Length == 2)
                                            {
                                                oMvtGame.ProviderTransaccionId = values[0] + "|" + values[1] + "," + paymentId;
                                            }

                                            oMvtGame.Update(oDataServer);
                                            // Commits the recorded id before logging and mailing.
                                            // The mailed amount is paidAmount, the sum of all
                                            // approved payments in the order, not only this
                                            // payment.
                                            oDataServer.EndTransaction();

                                            Logger.AddMP("MercadoPagoNotificationPay Duplication Pay Approved:" + JsonConvert.SerializeObject(oOrder).ToString() + " - Message: id de Pago no procesado debido a que el movimiento ya se encuentra Aprobado (NORMAL) - paymentId: " + paymentId); 

                                            SendMail(Configure.MPCheckoutproEmailTo, 
                                                "Detección de pago duplicado de Mercado Pago - Mro. Mov: " + oMvtGame.NoMvtGame.ToString(),
                                                "Se detectó un pago duplicado. Pago (paymentId) no procesado debido a que el movimiento (Nro. Mov.) ya se encuentra Aprobado (NORMAL)<br/><br/>" +
                                                "Id de Cliente: " + oMvtGame.IdClient.ToString() + "<br/>Nombre y Apellido: " + oClient.Name + " " + oClient.LastName + "<br/>" + oClient.DocumentType.Name + ": " + oClient.DocumentNumber + "<br/>Nro. Mov: " + oMvtGame.NoMvtGame.ToString() + 
                                                "<br/>PaymentId/Operación (Mercado Pago): " + paymentId + "<br/>Monto: $" + paidAmount.ToString()
                                                );

                                            return;
                                        }
                                    }
                                }
                            }

                            // A repeat whose approved ids are all recorded, or a movement with no
                            // recorded ids, leaves everything unchanged.
                            oDataServer.AbortTransaccion();
                            return;
                        }

                        if (approved)
                        {
                            // Loads the balance through the transaction. The movement keeps, in
                            // its Balance field, the balance amount seen before this deposit.
                            Balance oBalance = Balance.Load((short)BalanceTypes.Total, oClient.IdClient, oDataServer);

                            oMvtGame.Balance = oBalance.Amount;

                            // oBalance.Amount is assigned the deposit amount itself, not a sum,
                            // before Update. The refund and rejection paths assign the negated
                            // amount in the same way.
                            oBalance.Amount = oMvtGame.Amount;
                            oBalance.TSMvt = DateTime.Now;
                            oBalance.Update(oDataServer);

                            oMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Normal;
                            // Wraps the earlier note as the first element of a bracketed list and
                            // adds this notification, e.g. [<earlier
                            // note>,{"NotificationQuery":[{"Key":"topic","Value":"payment"},...],"Status":"Approved"}].
                            oMvtGame.oMvtGameAccount.Obs = "[" + oMvtGame.oMvtGameAccount.Obs + ",{\"NotificationQuery\":" + JsonConvert.SerializeObject(queryParams).ToString() + ",\"Status\":\"Approved\"}]";

                            // Replaces the stored ids with the approved ids joined by commas, e.g.
                            // "111,222". The duplicate check above later searches this text.
                            oMvtGame.ProviderTransaccionId = string.Join(",", paymentIdApproved);

                            oMvtGame.Update(oDataServer);

                            // When a teller movement is linked through NoMvtTeller, it is marked
                            // Normal as well.
                            MvtTeller oMvtTeller = MvtTeller.Load(oDataServer, oMvtGame.oMvtGameAccount.NoMvtTeller);

                            if (oMvtTeller != null)
                            {
                                oMvtTeller.Status = GST.Core.Teller.enStatus.Normal;
                                oMvtTeller.UpdateQR(oDataServer);
                            }

                            // The bonus is created for the deposit amount. A point-of-sale link is
                            // created only for clients without one, and only when the bonus names
                            // a positive IdPointSale. Any error creating that link is ignored, so
                            // it cannot stop the approval.
                            if (bonus != null)
                            {
                                MvtBonus.Create(bonus.IdBonus, oClient.IdClient, oMvtGame.Amount, String.Empty);
                                //asigno punto de venta
                                if (!ClientPointSale.IsAsigned(oClient.IdClient))
                                {
                                    if (bonus.IdPointSale != null && bonus.IdPointSale > 0)
                                    {
                                        try
                                        {
                                            ClientPointSale.Create(bonus.IdPointSale.Value, oClient.IdClient);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                            // Commits the balance, movement and teller changes together.
                            oDataServer.EndTransaction();
                            
                            Logger.AddMP("MercadoPagoNotificationPay Approved:" + JsonConvert.SerializeObject(oOrder).ToString());
                        }
                        else
                        {
                            // A partial payment changes nothing and is only logged. A later
                            // notification for the same order approves it once the approved sum
                            // reaches the total.
                            oDataServer.AbortTransaccion();
                            Logger.AddMP("MercadoPagoNotificationPay Approved Parcial:" + JsonConvert.SerializeObject(oOrder).ToString());
                        }

                        return;
                    }
                    catch (Exception e)
                    {
                        // Errors abort the transaction, are logged with the whole order, and are
                        // rethrown, so the sender receives an error response.
                        oDataServer.AbortTransaccion();
                        Logger.AddMP("Error MercadoPagoNotificationPay Approved:" + JsonConvert.SerializeObject(oOrder).ToString() + " - Message: " + e.Message);
                        throw e;
                    }
                }
                else if (refunded)
                {
                    // Handles a refund or chargeback in an order with nothing approved. Only a
                    // Normal (approved) movement is reversed; in any other status the notification
                    // is ignored.
                    try
                    {
                        oDataServer.BeginTransaction();
                        MvtGame oMvtGame = MvtGame.Load(NoMvtGame);

                        if (oMvtGame.oMvtGameAccount.Status == MvtGameAccount.enStatus.Normal)
                        {
                            // When the movement has recorded ids, each refunded id must be among
                            // them. A refund for a payment other than the one credited is logged,
                            // and nothing changes.
                            if (oMvtGame.ProviderTransaccionId != String.Empty)
                            {
                                if (paymentIdRefunded.Count > 0)
                                {
                                    foreach (var paymentId in paymentIdRefunded)
                                    {
                                        if (!oMvtGame.ProviderTransaccionId.Contains(paymentId))
                                        {
                                            Logger.AddMP("MercadoPagoNotificationPay Duplication Pay Refunded:" + JsonConvert.SerializeObject(oOrder).ToString() + " - Message: id de Pago no procesado debido a que el movimiento se encuentra Aprobado (NORMAL) pero no se corresponde con el utilizado para la aprobación - paymentId: " + paymentId);

                                            oDataServer.AbortTransaccion();
                                            return;
                                        }
                                    }
                                }
                            }

                            // Reverses the deposit. The movement keeps the balance seen before,
                            // and the balance is given the negated amount, e.g. -1500.50 for a
                            // 1500.50 deposit.
                            Balance oBalance = GST.Core.CasinoOnline.Balance.Load((short)BalanceTypes.Total, oClient.IdClient, oDataServer);

                            oMvtGame.Balance = oBalance.Amount;

                            oBalance.Amount = oMvtGame.Amount * decimal.MinusOne;
                            oBalance.TSMvt = DateTime.Now;
                            oBalance.Update(oDataServer);

                            // Cancelado sends any later refund notification for this movement into
                            // the ignore branch below.
                            oMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Cancelado;
                            oMvtGame.oMvtGameAccount.Obs = "[" + oMvtGame.oMvtGameAccount.Obs + ",{\"NotificationQuery\":" + JsonConvert.SerializeObject(queryParams).ToString() + ",\"Status\":\"Refunded\"}]";

                            // The stored ids now hold the refunded ids instead of the approved
                            // ones.
                            oMvtGame.ProviderTransaccionId = string.Join(",", paymentIdRefunded);

                            oMvtGame.Update(oDataServer);

                            MvtTeller oMvtTeller = MvtTeller.Load(oDataServer, oMvtGame.oMvtGameAccount.NoMvtTeller);

                            if (oMvtTeller != null)
                            {
                                oMvtTeller.Status = GST.Core.Teller.enStatus.Cancelado;
                                oMvtTeller.UpdateQR(oDataServer);
                            }

                            oDataServer.EndTransaction();
                            Logger.AddMP("MercadoPagoNotificationPay Refunded:" + JsonConvert.SerializeObject(oOrder).ToString());
                            return;
                        }
                        else
                        {
                            oDataServer.AbortTransaccion();
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        oDataServer.AbortTransaccion();
                        Logger.AddMP("Error MercadoPagoNotificationPay Refunded:" + JsonConvert.SerializeObject(oOrder).ToString() + " - Message:" + e.Message);
                        throw e;
                    }
                }
                else if (rejected)
                {
                    // Handles a rejection or cancellation with nothing approved and no refund. A
                    // movement that is already Cancelado is left alone.
                    try
                    {
                        oDataServer.BeginTransaction();
                        MvtGame oMvtGame = MvtGame.Load(NoMvtGame);

                        // nada, ya procesado
                        if (oMvtGame.oMvtGameAccount.Status == MvtGameAccount.enStatus.Cancelado)
                        {
                            oDataServer.AbortTransaccion();
                            return;
                        }

                        // Only an approved movement has money to take back. The same id check as
                        // in the refund path runs before the balance is given the negated amount.
                        if (oMvtGame.oMvtGameAccount.Status == MvtGameAccount.enStatus.Normal)
                        {
                            if (oMvtGame.ProviderTransaccionId != String.Empty)
                            {
                                if (paymentIdRejected.Count > 0)
                                {
                                    foreach (var paymentId in paymentIdRejected)
                                    {
                                        if (!oMvtGame.ProviderTransaccionId.Contains(paymentId))
                                        {
                                            Logger.AddMP("MercadoPagoNotificationPay Duplication Pay Rejected:" + JsonConvert.SerializeObject(oOrder).ToString() + " - Message: id de Pago no procesado debido a que el movimiento se encuentra Aprobado (NORMAL) pero no se corresponde con el utilizado para la aprobación - paymentId: " + paymentId);

                                            oDataServer.AbortTransaccion();
                                            return;
                                        }
                                    }
                                }
                            }

                            Balance oBalance = GST.Core.CasinoOnline.Balance.Load((short)BalanceTypes.Total, oClient.IdClient, oDataServer);

                            oMvtGame.Balance = oBalance.Amount;

                            oBalance.Amount = oMvtGame.Amount * decimal.MinusOne;
                            oBalance.TSMvt = DateTime.Now;
                            oBalance.Update(oDataServer);
                        }

                        // Unlike the refund path, a movement in any status other than Cancelado is
                        // cancelled here, including one that was never approved. Only a Normal
                        // movement also changes the balance.
                        oMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Cancelado;
                        oMvtGame.oMvtGameAccount.Obs = "[" + oMvtGame.oMvtGameAccount.Obs + ",{\"NotificationQuery\":" + JsonConvert.SerializeObject(queryParams).ToString() + ",\"Status\":\"Rejected\"}]";

                        oMvtGame.ProviderTransaccionId = string.Join(",", paymentIdRejected);

                        oMvtGame.Update(oDataServer);

                        // The linked teller movement, if there is one, is cancelled in the same
                        // transaction.
                        MvtTeller oMvtTeller = MvtTeller.Load(oDataServer, oMvtGame.oMvtGameAccount.NoMvtTeller);

                        if (oMvtTeller != null)
                        {
                            oMvtTeller.Status = GST.Core.Teller.enStatus.Cancelado;
                            oMvtTeller.UpdateQR(oDataServer);
                        }
                        oDataServer.EndTransaction();
                        Logger.AddMP("MercadoPagoNotificationPay Rejected:" + JsonConvert.SerializeObject(oOrder).ToString());
                        return;
                    }
                    catch (Exception e)
                    {
                        // Errors abort, are logged with the order and are rethrown, as in the
                        // other branches.
                        oDataServer.AbortTransaccion();
                        Logger.AddMP("Error MercadoPagoNotificationPay Rejected:" + JsonConvert.SerializeObject(oOrder).ToString() + " - Message: " + e.Message);
                        throw e;
                    }
                }
            }
        }
    }
}
