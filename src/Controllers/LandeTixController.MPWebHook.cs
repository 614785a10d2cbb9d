/*
 * Handles MercadoPago webhook POSTs, reading the notification's type, action and data.id. For
 * "payment.updated" it fetches the payment from the payments API with a bearer token. If the
 * payment was rejected, cancelled, refunded or charged back and has no refund movement yet, it
 * books one against the original charge. The balance change and the new movement share a single
 * database transaction. A payment with neither movement is logged and answered with HTTP 200, and
 * a database error aborts the transaction and returns 500.
 */
using System;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;
using Newtonsoft.Json.Linq;
using MercadoPago.Resource.Payment;
using MercadoPago.Client.Payment;
using MercadoPago.Config;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;
using GST.Core.FWK.DataAccess;
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;

namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/MPWebHook")]
        [HttpPost]
        public void MPWebHook([FromBody] JObject jsonData)
        {
            // The connection is created for every call but only used inside the refund
            // transaction.
            DataServer ds = new MsSQLServer(DataAccess.DSN);

            // Acceder a cualquier campo del objeto JSON
            string topic = ((dynamic)jsonData).type.Value;
            string action = ((dynamic)jsonData).action.Value;
            string data_id = ((dynamic)jsonData).data.id.Value;
            // The token is fetched before the action is checked, so every notification requests
            // one.
            string accessToken = MPGetToken();
            if (action == "payment.updated")
            {
                // The payment id from the notification is appended to the configured payments base
                // URL.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Configure.MercadoPagoPaymentsURL + data_id);
                request.ContentType = "application/json";
                request.Method = "GET";
                request.Headers.Add("Authorization", "Bearer  " + accessToken);

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                string responseBody;
                using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    responseBody = reader.ReadToEnd(); // esto devuelve un string
                }

                dynamic js_request = JsonConvert.DeserializeObject(responseBody);

                // Deserializar el JSON
                long respId = js_request.id.Value;
                string respStatus = js_request.status.Value;
                string respStatusDetail = js_request.status_detail.Value;
                decimal respReceivedAmount = Convert.ToDecimal(js_request.transaction_amount.Value);
                decimal respRefundedAmount = Convert.ToDecimal(js_request.transaction_amount_refunded.Value);
                long respMerchantAccountId = Convert.ToInt64(js_request.merchant_account_id.Value);

                // Generar Operation ID
                string opId = "0x" + BitConverter.ToString(BitConverter.GetBytes(respId)).Replace("-", string.Empty).PadRight(32, '0');

                // The numeric id returned by the API must match the notification's id; a
                // non-numeric data_id makes Convert.ToInt64 throw.
                if (Convert.ToInt64(data_id) == respId)
                {   // Si es una devolucion
                    if (respStatus == "rejected" || respStatus == "cancelled" || respStatus == "refunded" || respStatus == "charged_back")
                    {
                        // Buscar el movimiento en la base

                        MvtGame m = MvtGame.Load(opId, (short)IdOperation.REFUND_MERCADOPAGOATR);

                        // A null here means no refund movement exists yet for opId, which is the
                        // payment id's bytes in hex, padded to 32 digits; on a little-endian
                        // machine id 1 gives "0x01" followed by thirty '0' characters.
                        if (m == null)
                        {
                            m = MvtGame.Load(opId, (short)IdOperation.CHARGE_MERCADOPAGO);

                            if (m == null)
                            {
                                AddLog(String.Format("Payment.ID:{0} No encontrado en Refound!!!!", data_id));
                                // Throwing with a 200 response ends the request as a success
                                // without booking anything.
                                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.OK));
                            }


                            try
                            {
                                // The balance update and the movement creation commit or roll back
                                // together.
                                ds.BeginTransaction();

                                Balance b = Balance.Load((short)PlayerAccount.enAccountsType.PLAYERS, m.IdClient, ds);

                                // The movement records the balance as it was before this update.
                                m.Balance = b.Amount;
                                b.Amount = -respRefundedAmount;
                                b.TSMvt = DateTime.Now;
                                b.UpdateNonBlock(ds);

                                // The loaded charge movement is reused and rewritten as a refund
                                // before Create is called on it.
                                m.Amount = respRefundedAmount;
                                m.IdOperation = (short)IdOperation.REFUND_MERCADOPAGOATR;
                                m.ProviderSessionId = respId.ToString();

                                AddLog(String.Format("Payment.ID:{0} Refounded!!", data_id));

                                // The attached account record marks the refund as coming from
                                // provider "MP" with a processed-withdraw status.
                                MvtGameAccount ma = new MvtGameAccount();
                                ma.Provider = "MP";
                                ma.Status = MvtGameAccount.enStatus.PROCESSED_SUCCESSFULLY_REQUEST_WITHDRAW;
                                m.oMvtGameAccount = ma;

                                m.Create(ds);

                                ds.EndTransaction();
                            }
                            catch (Exception ex)
                            {
                                // Any failure after BeginTransaction rolls back both writes before
                                // the error is logged and a 500 is returned.
                                ds.AbortTransaccion();
                                AddLog(ex.ToString());
                                throw new HttpResponseException(HttpStatusCode.InternalServerError);
                            }
                        }
                    }
                }
            }
        }

    }
}
