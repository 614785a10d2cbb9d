/*
 * Handles Mercado Pago payment notifications for one deposit movement and, through a separate
 * helper, can ask Mercado Pago to refund a single payment. The handler reads the topic and id from
 * the query string and loads the merchant order with the Mercado Pago SDK, either directly or
 * through the payment's order. It checks that the order belongs to the movement and client named
 * in the route, then groups the order's payments by status. Inside one database transaction it
 * then either marks the movement Normal and updates the balance with an optional bonus, or marks
 * it Anulado and updates the balance with the negated amount. The refund helper posts to a
 * configured payments URL and returns true only on a 201 response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Net.Http.Headers;
using System.Net;
using System.IO;
using GST.Core.Security;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;
using GST.Core.CasinoOnline;
using GST.Core.Teller;
using GST.Core.Process;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;

using static GST.Core.CasinoOnline.Bonus;
using static GST.Core.CasinoOnline.MvtGameAccount;
using static GST.Core.Teller.MvtTeller;

using MercadoPago.Config;
using MercadoPago.Resource.MerchantOrder;
using MercadoPago.Client.MerchantOrder;
using MercadoPago.Client;
using MercadoPago.Client.Payment;
using Newtonsoft.Json.Converters;

namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {
        /// <summary>
        /// The route carries the client id and movement number, and Mercado Pago adds topic, id and
        /// an optional bonuscode to the query. The body is bound to jsonData, but every decision
        /// below uses only the route and query values.
        /// </summary>
        [System.Web.Http.Route("api/LandeTix/MercadoPagoNotificationPayNew/{IdClientParam}/{NoMvtGameParam}")]
        [System.Web.Http.HttpPost]
        public void MercadoPagoNotificationPayNew(string IdClientParam, string NoMvtGameParam, [FromBody] JObject jsonData)
        {
            // The whole handler runs under lockObject. Calls that share that object therefore run
            // one at a time, so two notifications for the same order, such as one per topic,
            // cannot change the same movement at once.
            lock (lockObject)
            {
                // Both conversions throw on non-numeric route text before any lookup is made. That
                // exception reaches the caller as an error response.
                long IdClient = Convert.ToInt64(IdClientParam);
                int NoMvtGame = Convert.ToInt32(NoMvtGameParam);

                // Keys are compared case-sensitively, and a repeated key overwrites the earlier
                // value. The raw pairs are kept, because later they are serialized into the
                // movement's Obs history.
                var query = Request.GetQueryNameValuePairs();
                string topic = null;
                long id = 0;
                string bonusCode = string.Empty;
                foreach (var kv in query)
                {
                    if (kv.Key == "topic")
                    {
                        topic = kv.Value;
                    }
                    else if (kv.Key == "id")
                    {
                        // An empty id leaves id at 0, which ends the call at the check below. A
                        // non-numeric id throws.
                        if (kv.Value != string.Empty)
                            id = Convert.ToInt64(kv.Value);
                    }
                    else if (kv.Key == "bonuscode")
                    {
                        bonusCode = kv.Value;
                    }
                }

                // The method is void, so this early return answers with an empty success response
                // and changes nothing.
                if (topic == null || id == 0)
                {
                    return;
                }

                // This token is put on the per-request options and also on the static
                // MercadoPagoConfig, so any other SDK client in the process that relies on the
                // global setting sees it too.
                string MPAccessToken = Configure.MPCheckoutproAccessTokenNew;

                MercadoPago.Client.RequestOptions oRequestOptions = new MercadoPago.Client.RequestOptions();

                // Any failure while setting the per-request token is swallowed, and the global
                // token set below is still applied.
                try
                {
                    oRequestOptions.AccessToken = MPAccessToken;
                }
                catch
                {

                }

                MercadoPagoConfig.AccessToken = MPAccessToken;

                var client = new MerchantOrderClient();
                MerchantOrder merchantOrder = null;

                try
                {
                    // For "payment" the payment is fetched first and its order id is used to load
                    // the merchant order. If the payment has no order id, .Value throws, and that
                    // exception is logged and rethrown. Any other topic returns without doing
                    // anything.
                    switch (topic)
                    {
                        case "payment":
                            PaymentClient payment_client = new PaymentClient();
                            var payment = payment_client.Get(id, oRequestOptions);

                            merchantOrder = client.Get(payment.Order.Id.Value, oRequestOptions);

                            break;

                        case "merchant_order":

                            merchantOrder = client.Get(id, oRequestOptions);

                            break;

                        default:
                            return;
                    }

                }
                catch (Exception ex)
                {
                    // The exception is logged and rethrown, so the caller gets an error response
                    // and nothing has been written yet.
                    Logger.AddMP("MercadoPagoNotificationPay Error:" + ex.Message);
                    throw ex;
                }

                // The order's ExternalReference must equal the movement number as text, and the
                // stored movement must belong to the route's client. If not, the notification is
                // ignored. This load runs outside any transaction.
                if (merchantOrder.ExternalReference != NoMvtGame.ToString() || MvtGame.Load(NoMvtGame).IdClient != IdClient)
                    return;


                // The status flags are independent, because one order can hold payments in several
                // states. Example: TotalAmount 100 with approved payments of 60 and 40 gives a sum
                // of 100, so ApprovedBool is true. A single approved payment of 60 gives a sum of
                // 60 and counts as partial. A null TransactionAmount adds 0.
                decimal SumApprovedAmounts = 0.00M;
                bool ApprovedBool = false;
                bool RejectedBool = false;
                bool RefundedBool = false;
                List<string> PaymentsIDApproved = new List<string>();
                List<string> PaymentsIDRefunded = new List<string>();
                List<string> PaymentsIDRejected = new List<string>();

                foreach (var Payment in merchantOrder.Payments)
                {
                    if (Payment.Status == "approved")
                    {
                        SumApprovedAmounts = SumApprovedAmounts + (Payment.TransactionAmount ?? decimal.Zero);
                        if (Payment.Id != null) PaymentsIDApproved.Add(Payment.Id.ToString());
                    }

                    if (Payment.Status == "rejected" || Payment.Status == "cancelled")
                    {
                        RejectedBool = true;
                        if (Payment.Id != null) PaymentsIDRejected.Add(Payment.Id.ToString());
                    }

                    if (Payment.Status == "refunded" || Payment.Status == "charged_back")
                    {
                        RefundedBool = true;
                        if (Payment.Id != null) PaymentsIDRefunded.Add(Payment.Id.ToString());
                    }
                }

                if (SumApprovedAmounts >= merchantOrder.TotalAmount)
                {
                    ApprovedBool = true;
                }


                // Orders whose payments are all in other states, for example pending, leave no
                // approved, rejected or refunded payment, so the call stops here.
                if (SumApprovedAmounts == decimal.Zero && !RejectedBool && !RefundedBool)
                {
                    return;
                }

                // A client id that does not exist ends the call without error. Any other load
                // failure propagates.
                GST.Core.AccessControl.DataServer oDataServer = new GST.Core.AccessControl.MsSQLServer(DataAccess.DSN);

                GST.Core.Security.Client oClient = new GST.Core.Security.Client();

                try
                {
                    oClient = GST.Core.Security.Client.LoadClientByID(IdClient, oDataServer);
                }
                catch (GST.Core.Security.Exceptions.ClientNotExistException)
                {
                    return;
                }

                // This branch runs whenever any approved amount exists, even a partial one. Every
                // path in it returns or throws, so the refund and reject branches below run only
                // when nothing is approved.
                if (SumApprovedAmounts > decimal.Zero)
                {
                    GST.Core.CasinoOnline.Bonus Bonus = null;
                    // The first-deposit ("Ingreso") bonus is looked for only if the client has no
                    // earlier charges, and it must be enabled and inside its assignment window at
                    // this moment. If none is found and a bonuscode was given, an enabled code
                    // bonus with exactly that code is used. Find returns the first match in the
                    // order LoadAll gives.
                    List<GST.Core.CasinoOnline.Bonus> lBonus = GST.Core.CasinoOnline.Bonus.LoadAll();
                    if (!GST.Core.CasinoOnline.Client.HasCharges(oClient.IdClient))
                    {
                        Bonus = lBonus.Find(x => x.Type.Equals(GST.Core.CasinoOnline.Bonus.enType.Ingreso) && x.Status.Equals(GST.Core.CasinoOnline.Bonus.enStatus.Enabled)
                            && x.AssignStartDate <= DateTime.Now && x.AssignEndDate >= DateTime.Now);
                    }

                    if (Bonus == null && bonusCode != string.Empty)
                    {
                        Bonus = lBonus.Find(x => x.Type.Equals(GST.Core.CasinoOnline.Bonus.enType.Codigo) && x.Status.Equals(GST.Core.CasinoOnline.Bonus.enStatus.Enabled)
                           && x.BonusCode == bonusCode);
                    }

                    try
                    {
                        oDataServer.BeginTransaction();

                        // The movement is loaded again inside the transaction. If the returned
                        // number does not match, the transaction is aborted.
                        MvtGame oMvtGame = MvtGame.Load(NoMvtGame);

                        if (oMvtGame.NoMvtGame != NoMvtGame)
                        {
                            oDataServer.AbortTransaccion();
                            return;
                        }

                        // The movement is already Normal, so an approved payment id not yet stored
                        // is treated as a duplicate payment. It is appended to
                        // ProviderTransaccionId and reported by mail. Contains is a substring
                        // test, so an id found inside a longer stored id counts as already stored.
                        if (oMvtGame.oMvtGameAccount.Status == GST.Core.CasinoOnline.MvtGameAccount.enStatus.Normal)
                        {
                            if (oMvtGame.ProviderTransaccionId != string.Empty)
                            {
                                if (PaymentsIDApproved.Count > 0)
                                {
                                    foreach (string PaymentId in PaymentsIDApproved)
                                    {
                                        if (!oMvtGame.ProviderTransaccionId.Contains(PaymentId))
                                        {
                                            // Example: stored "111" with new "222" gives
                                            // "111|222". Stored "111|222" with new "333" gives
                                            // "111|222,333". A value with two or more '|' stays
                                            // unchanged, but it is still saved.
                                            var values = oMvtGame.ProviderTransaccionId.Split('|');

                                            if (values.Length == 1)
                                            {
                                                oMvtGame.ProviderTransaccionId = values[0] + "|" + PaymentId;
                                            }
                                            else if (values.Length == 2)
                                            {
                                                oMvtGame.ProviderTransaccionId = values[0] + "|" + values[1] + "," + PaymentId;
                                            }

                                            oMvtGame.Update(oDataServer);

                                            // Only the id bookkeeping is committed, and the
                                            // balance is not touched. The call returns after the
                                            // first new id, so any further new ids are left for a
                                            // later notification.
                                            oDataServer.EndTransaction();
                                            Logger.AddMP("MercadoPagoNotificationPay Duplication Pay Approved:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message: id de Pago no procesado debido a que el movimiento ya se encuentra Aprobado (NORMAL) - paymentId: " + PaymentId);
                                            SendMail(Configure.MPCheckoutproEmailTo, "Detección de pago duplicado de Mercado Pago - Mro. Mov: " + oMvtGame.NoMvtGame.ToString() ,
                                                "Se detectó un pago duplicado. Pago (paymentId) no procesado debido a que el movimiento (Nro. Mov.) ya se encuentra Aprobado (NORMAL)<br/><br/>" +
                                                "Id de Cliente: " + oMvtGame.IdClient.ToString() + "<br/>" +
                                                "Nombre y Apellido: " + oClient.Name + " " + oClient.LastName + "<br/>" +
                                                oClient.DocumentType.Name + ": " + oClient.DocumentNumber + "<br/>" +
                                                "Nro. Mov: " + oMvtGame.NoMvtGame.ToString() + "<br/>" +
                                                "PaymentId/Operación (Mercado Pago): " + PaymentId + "<br/>" +
                                                "Monto: $" + SumApprovedAmounts.ToString());
                                            return;
                                        }
                                    }
                                }
                            }

                            // Every approved id is already stored, or no id is stored at all.
                            // Nothing changes, so the transaction is aborted.
                            oDataServer.AbortTransaccion();

                            return;
                        }

                        if (ApprovedBool)
                        {
                            // The movement records the total balance as it was before this change.
                            // The balance object's Amount is then set to the movement amount and
                            // saved, and the refund and reject paths do the same with the negated
                            // amount.
                            Balance oBalance = Balance.Load((short)BalanceTypes.Total, oClient.IdClient, oDataServer);
                            oMvtGame.Balance = oBalance.Amount;
                            oBalance.Amount = oMvtGame.Amount;
                            oBalance.TSMvt = DateTime.Now;
                            oBalance.Update(oDataServer);

                            oMvtGame.oMvtGameAccount.Status = GST.Core.CasinoOnline.MvtGameAccount.enStatus.Normal;
                            // Each state change wraps the earlier Obs text in brackets and appends
                            // a JSON object holding the serialized query pairs and the new status.
                            // Example: Obs "X" becomes
                            // "[X,{\"NotificationQuery\":[...],\"Status\":\"Approved\"}]".
                            oMvtGame.oMvtGameAccount.Obs = "[" + oMvtGame.oMvtGameAccount.Obs + ",{\"NotificationQuery\":" + JsonConvert.SerializeObject(query).ToString() + ",\"Status\":\"Approved\"}]";
                            // The stored ids are replaced by the comma-joined approved ids. The
                            // duplicate, refund and reject checks later search this string.
                            oMvtGame.ProviderTransaccionId = string.Join(",", PaymentsIDApproved); ;
                            oMvtGame.Update(oDataServer);

                            // A movement may have no teller movement. In that case only the game
                            // movement changes status.
                            MvtTeller oMvtTeller = MvtTeller.Load(oDataServer, oMvtGame.oMvtGameAccount.NoMvtTeller);

                            if (oMvtTeller != null)
                            {
                                oMvtTeller.Status = GST.Core.Teller.enStatus.Normal;
                                oMvtTeller.UpdateQR(oDataServer);
                            }

                            if (Bonus != null)
                            {
                                // MvtBonus.Create and ClientPointSale.Create are not given
                                // oDataServer. A point of sale is linked only if the client has
                                // none and the bonus names a positive point of sale. Any failure
                                // while creating that link is swallowed.
                                MvtBonus.Create(Bonus.IdBonus, oClient.IdClient, oMvtGame.Amount, string.Empty);

                                if (!ClientPointSale.IsAsigned(oClient.IdClient))
                                {
                                    if (Bonus.IdPointSale != null && Bonus.IdPointSale > 0)
                                    {
                                        try
                                        {
                                            ClientPointSale.Create((int)Bonus.IdPointSale, oClient.IdClient);
                                        }
                                        catch { }
                                    }
                                }
                            }

                            oDataServer.EndTransaction();
                            Logger.AddMP("MercadoPagoNotificationPay Approved:" + JsonConvert.SerializeObject(merchantOrder).ToString());
                        }
                        else
                        {
                            // The approved sum is below the order total, so nothing is written. A
                            // later notification whose approved payments reach the total can still
                            // approve the movement.
                            oDataServer.AbortTransaccion();
                            Logger.AddMP("MercadoPagoNotificationPay Approved Parcial:" + JsonConvert.SerializeObject(merchantOrder).ToString());
                        }

                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any failure inside the transaction rolls it back and is rethrown after
                        // logging with the serialized order.
                        oDataServer.AbortTransaccion();
                        Logger.AddMP("Error MercadoPagoNotificationPay Approved:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message: " + ex.Message);
                        throw ex;
                    }

                }

                // Refunds change only a movement that is Normal. Every refunded payment id must
                // appear in the stored ids, which means it must have been one of the payments that
                // approved the movement. Otherwise the change is logged and aborted.
                if (RefundedBool)
                {
                    try
                    {
                        oDataServer.BeginTransaction();

                        MvtGame oMvtGame = MvtGame.Load(NoMvtGame);

                        if (oMvtGame.oMvtGameAccount.Status == GST.Core.CasinoOnline.MvtGameAccount.enStatus.Normal)
                        {
                            if (oMvtGame.ProviderTransaccionId != string.Empty)
                            {
                                if (PaymentsIDRefunded.Count > 0)
                                {
                                    foreach (string PaymentId in PaymentsIDRefunded)
                                    {
                                        if (!oMvtGame.ProviderTransaccionId.Contains(PaymentId))
                                        {
                                            Logger.AddMP("MercadoPagoNotificationPay Duplication Pay Refunded:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message: id de Pago no procesado debido a que el movimiento se encuentra Aprobado (NORMAL) pero no se corresponde con el utilizado para la aprobación - paymentId: " + PaymentId);
                                            oDataServer.AbortTransaccion();
                                            return;
                                        }
                                    }
                                }
                            }

                            Balance oBalance = Balance.Load((short)BalanceTypes.Total, oClient.IdClient, oDataServer);
                            oMvtGame.Balance = oBalance.Amount;
                            // The negated movement amount is applied, for example 100 becomes
                            // -100. The movement still records the balance from before the change.
                            oBalance.Amount = oMvtGame.Amount * (-1);
                            oBalance.TSMvt = DateTime.Now;
                            oBalance.Update(oDataServer);

                            oMvtGame.oMvtGameAccount.Status = GST.Core.CasinoOnline.MvtGameAccount.enStatus.Anulado;
                            oMvtGame.oMvtGameAccount.Obs = "[" + oMvtGame.oMvtGameAccount.Obs + ",{\"NotificationQuery\":" + JsonConvert.SerializeObject(query).ToString() + ",\"Status\":\"Refunded\"}]";
                            oMvtGame.ProviderTransaccionId = string.Join(",", PaymentsIDRefunded); ;
                            oMvtGame.Update(oDataServer);

                            MvtTeller oMvtTeller = MvtTeller.Load(oDataServer, oMvtGame.oMvtGameAccount.NoMvtTeller);

                            if (oMvtTeller != null)
                            {
                                oMvtTeller.Status = GST.Core.Teller.enStatus.Anulado;
                                oMvtTeller.UpdateQR(oDataServer);
                            }

                            oDataServer.EndTransaction();
                            Logger.AddMP("MercadoPagoNotificationPay Refunded:" + JsonConvert.SerializeObject(merchantOrder).ToString());
                            return;
                        }
                        else
                        {
                            // The movement is not Normal, so there is nothing to reverse. The
                            // refund is ignored.
                            oDataServer.AbortTransaccion();
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        oDataServer.AbortTransaccion();
                        Logger.AddMP("Error MercadoPagoNotificationPay Refunded:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message:" + ex.Message);
                        throw ex;
                    }
                }

                // This branch is reached only when nothing is approved and no refund occurred,
                // because the refund branch always returns or throws.
                if (RejectedBool)
                {
                    try
                    {
                        oDataServer.BeginTransaction();

                        MvtGame oMvtGame = MvtGame.Load(NoMvtGame);

                        // A movement that is already Anulado is left alone, so repeated rejection
                        // notifications change nothing.
                        if (oMvtGame.oMvtGameAccount.Status == GST.Core.CasinoOnline.MvtGameAccount.enStatus.Anulado)
                        {
                            oDataServer.AbortTransaccion();
                            return;
                        }

                        // A Normal movement goes through the same payment-id check as refunds and
                        // has its balance reversed. For any other status the balance step is
                        // skipped, but the movement is still marked Anulado below.
                        if (oMvtGame.oMvtGameAccount.Status == GST.Core.CasinoOnline.MvtGameAccount.enStatus.Normal)
                        {
                            if (oMvtGame.ProviderTransaccionId != string.Empty)
                            {
                                if (PaymentsIDRejected.Count > 0)
                                {
                                    foreach (string PaymentId in PaymentsIDRejected)
                                    {
                                        if (!oMvtGame.ProviderTransaccionId.Contains(PaymentId))
                                        {
                                            Logger.AddMP("MercadoPagoNotificationPay Duplication Pay Rejected:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message: id de Pago no procesado debido a que el movimiento se encuentra Aprobado (NORMAL) pero no se corresponde con el utilizado para la aprobación - paymentId: " + PaymentId);
                                            oDataServer.AbortTransaccion();
                                            return;
                                        }
                                    }
                                }
                            }
                            Balance oBalance = Balance.Load((short)BalanceTypes.Total, oClient.IdClient, oDataServer);
                            oMvtGame.Balance = oBalance.Amount;
                            oBalance.Amount = oMvtGame.Amount * (-1);
                            oBalance.TSMvt = DateTime.Now;
                            oBalance.Update(oDataServer);
                        }

                        oMvtGame.oMvtGameAccount.Status = GST.Core.CasinoOnline.MvtGameAccount.enStatus.Anulado;
                        oMvtGame.oMvtGameAccount.Obs = "[" + oMvtGame.oMvtGameAccount.Obs + ",{\"NotificationQuery\":" + JsonConvert.SerializeObject(query).ToString() + ",\"Status\":\"Rejected\"}]";
                        // The stored ids become the rejected ones, replacing any earlier list.
                        oMvtGame.ProviderTransaccionId = string.Join(",", PaymentsIDRejected); ;
                        oMvtGame.Update(oDataServer);

                        MvtTeller oMvtTeller = MvtTeller.Load(oDataServer, oMvtGame.oMvtGameAccount.NoMvtTeller);

                        if (oMvtTeller != null)
                        {
                            oMvtTeller.Status = GST.Core.Teller.enStatus.Anulado;
                            oMvtTeller.UpdateQR(oDataServer);
                        }

                        oDataServer.EndTransaction();
                        Logger.AddMP("MercadoPagoNotificationPay Rejected:" + JsonConvert.SerializeObject(merchantOrder).ToString());
                        return;
                    }
                    catch (Exception ex)
                    {
                        oDataServer.AbortTransaccion();
                        Logger.AddMP("Error MercadoPagoNotificationPay Rejected:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message: " + ex.Message);
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Asks Mercado Pago to refund one payment by posting to the configured payments URL
        /// followed by the id and "/refunds". It uses MPCheckoutproAccessToken, not the token used
        /// by the notification handler above. An id of zero or less returns false without sending a
        /// request.
        /// </summary>
        private bool MercadoPagoRefundPay(long pPaymentId)
        {
            try
            {
                if (pPaymentId > 0)
                {

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Configure.MercadoPagoPaymentsURL + pPaymentId.ToString() + "/refunds");
                    request.ContentType = "application/json";
                    request.Headers.Add("Authorization", "Bearer " + Configure.MPCheckoutproAccessToken);
                    request.Method = "POST";

                    Logger.AddMP("MercadoPagoRefundPay Request:" + JsonConvert.SerializeObject(request).ToString());

                    // GetResponse throws WebException for error status codes. The catch below logs
                    // that exception, and the method returns false.
                    HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse();

                    //log the response
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        // The response body is logged whether or not the refund succeeded.
                        var result = streamReader.ReadToEnd();
                        Logger.AddMP("MercadoPagoRefundPay Response payment.Id:" + pPaymentId.ToString() + "- result:" + result);
                    }
                    // Only 201 Created counts as success. Any other status that does not throw,
                    // such as 200, returns false.
                    if (httpResponse.StatusCode == HttpStatusCode.Created)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }

                return false;

            }
            catch (Exception ex)
            {
                // Every failure ends here with a logged message and false, so callers never see an
                // exception from this method.
                Logger.AddMP("Error MercadoPagoRefundPay payment.Id:" + pPaymentId.ToString() + "- Error Message:" + ex.Message);
            }

            return false;
        }
    }
}
