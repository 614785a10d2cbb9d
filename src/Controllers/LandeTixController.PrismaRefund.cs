/*
 * Reverses an earlier Prisma card deposit for a client. The client is found by user name and the
 * movement by operation number. Only a movement owned by that client with operation 1013 or 1014
 * goes on to the refund call to the Prisma payments API. The JSON reply is parsed for an error
 * text or a status. On "approved", the original movement is flagged, the total balance is updated
 * and a new 1063 movement is recorded in one database transaction.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web.Http.Cors;
using System.IO;
using System.Net;

using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;
using GST.Core.Security;
using GST.Core.Teller;
using GST.Core.Process;
using System.Web;
using GST.Core.CasinoOnline;
using System.Security.Cryptography;
using System.Net.Http.Headers;

namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {
        /// <summary>
        /// Response codes are 0 for an approved refund. Code 1 covers an unknown client, a
        /// non-approved status or a failed HTTP exchange. Code 2 covers a movement that doesn't
        /// qualify, a provider error or a database failure.
        /// </summary>
        [Route("api/LandeTix/PrismaRefund")]
        [HttpPost]
        public ResponseHelper PrismaRefund(Newtonsoft.Json.Linq.JObject jsonData)
        {
            ResponseHelper oRet = new ResponseHelper();
            DataServer iServer = new MsSQLServer(DataAccess.DSN);
            GST.Core.Security.Client Client = new GST.Core.Security.Client();
            Balance oBalance;
            MvtGame oMvtGame;
            MvtGameAccount oMvtGameAccount;


            HttpWebResponse httpResponse = null;
            string result, paymentId;
            int amount = 0;
            // NoOperation arrives as a string and is converted to the movement id further down.
            string username = ((dynamic)jsonData).UserName.Value;
            string idop = ((dynamic)jsonData).NoOperation.Value;

            try
            {
                Client = GST.Core.Security.Client.LoadClientUserName(username, iServer);
            }
            catch (Exception e)
            {
                iServer.AbortTransaccion();
                oRet.ResponseCode = 1;
                oRet.ResponseDesc = "No existe el Cliente";
                return oRet;
            }

            oMvtGame = MvtGame.Load(Convert.ToInt32(idop));

            // The movement must belong to this client and be a Prisma load, operation 1013 or
            // 1014. Anything else stops before any HTTP call.
            if (oMvtGame.IdClient != Client.IdClient || !(oMvtGame.IdOperation == 1014 || oMvtGame.IdOperation == 1013))
            {
                oRet.ResponseCode = 2;
                oRet.ResponseDesc = "Errror en Refund Operacion a cancelar no es una cargar por Prisma ";
                return oRet;

            }

            paymentId = oMvtGame.ProviderTransaccionId;
            // The amount is kept in cents and converted back when the new movement is built: 12.34
            // becomes 1234 and returns as 12.34. The int cast drops any fraction below a cent, so
            // 12.345 also gives 1234.
            amount = (int)(oMvtGame.Amount * 100);

            string route1 = string.Format("{0}/payments/{1}/refunds", Configure.PrismaUrl, paymentId);

            var httpRequest = (HttpWebRequest)WebRequest.Create(route1);
            httpRequest.ContentType = "application/json";
            httpRequest.Method = "POST";
            httpRequest.Headers["apikey"] = Configure.PrismaApikeyPrivate;
            httpRequest.Headers["Cache-Control"] = "no-cache";
           
            using (var streamWriter = new StreamWriter(httpRequest.GetRequestStream()))
            {
                // An empty JSON body is posted, so the request identifies the payment only through
                // the id in the URL.
                string json = @"{}";
                streamWriter.Write(json);
                streamWriter.Flush();
                streamWriter.Close();
            }

            try
            {
                try
                {
                    httpResponse = (HttpWebResponse)httpRequest.GetResponse();
                }
                catch (WebException ex)
                {
                    // HTTP error statuses raise WebException but still carry a response whose body
                    // holds the provider's error JSON, so that body is read like a success. With
                    // no response at all, the exception is rethrown to the outer catch, which
                    // returns code 1.
                    httpResponse = (HttpWebResponse)ex.Response ?? throw ex;
                }

                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                }

                dynamic jsonObject = JsonConvert.DeserializeObject(result);
                string status = string.Empty;
                string error = string.Empty;

                try
                {
                    // status stays empty when the reply has no status field.
                    status = jsonObject.status.Value;
                }
                catch { }

                

                // Builds the error text as "error_type - code : param" from the first validation
                // error. Each part is optional. A reply without error_type leaves error empty and
                // moves on to the status check.
                try
                {
                    error = jsonObject.error_type.Value;

                    try
                    {
                        error += " - " + jsonObject.validation_errors[0].code.Value;
                    }
                    catch { }

                    try
                    {
                        error += " : " + jsonObject.validation_errors[0].param.Value;
                    }
                    catch { }


                }
                catch
                {
                }

              

                if (error != string.Empty)
                {
                    oRet.ResponseCode = 2;
                    oRet.ResponseDesc = "Errror en Refund : " + error;
                    return oRet;
                }


                try
                {
                    iServer.BeginTransaction();

                    // Only "approved" changes data. Any other status ends the transaction without
                    // writes and returns code 1 with that status.
                    if (jsonObject.status.Value == "approved")
                    {
                        // The original deposit's account record is set to Error and saved first.
                        // oMvtGame is then reused for the new refund movement, and every write
                        // goes through iServer's open transaction.
                        oMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Error;
                        oMvtGame.Update(iServer);

                        oBalance = Balance.Load((short)BalanceTypes.Total, Client.IdClient, iServer);
                        oMvtGame = new MvtGame();
                        // The new movement keeps the balance as it stood before this update.
                        oMvtGame.Balance = oBalance.Amount;
                        oBalance.Amount = -(decimal)amount / 100;
                        oBalance.TSMvt = DateTime.Now;
                        oBalance.Update(iServer);
                        oMvtGame.Amount = (decimal)amount / 100;
                        oMvtGame.IdClient = Client.IdClient;
                        oMvtGame.IdCasino = Client.IdCasino;
                        oMvtGame.CasinoID = string.Empty;
                        oMvtGame.IdOperation = 1063;
                        oMvtGame.IdSession = 0;
                        oMvtGame.ProviderGameplayId = string.Empty;
                        oMvtGame.IdMachine = null;
                        // The provider's refund id, read as an integer, becomes this movement's
                        // transaction id and also appears in Obs with the status.
                        oMvtGame.ProviderTransaccionId = ((int)jsonObject.id.Value).ToString();

                        oMvtGameAccount = new MvtGameAccount();
                        oMvtGame.oMvtGameAccount = oMvtGameAccount;
                        oMvtGame.oMvtGameAccount.Provider = "Prisma";
                        oMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Proccessed;
                        oMvtGame.oMvtGameAccount.Obs = string.Format("Op: {0} - {1}", (int)jsonObject.id.Value, jsonObject.status.Value);
                        oMvtGame.Create(iServer);

                        iServer.EndTransaction();
                        oRet.ResponseCode = 0;
                        oRet.ResponseDesc = "Refund OK! " + jsonObject.status.Value;
                        return oRet;
                    }
                    else
                    {
                        iServer.EndTransaction();
                        oRet.ResponseCode = 1;
                        oRet.ResponseDesc = "Refund con error:  " + jsonObject.status.Value;
                        return oRet;
                        

                    }
                }
                catch (Exception e)
                {
                    // A failure during the writes, including a missing status or id in the reply,
                    // aborts the transaction and returns code 2. By then the refund has already
                    // been requested from the provider.
                    iServer.AbortTransaccion();
                    AddErrorLog(e);
                    oRet.ResponseCode = 2;
                    oRet.ResponseDesc = "Errror en refund ";
                    return oRet;
                }
            }
            catch (Exception e)
            {
                // Reached on network failures or a reply that can't be read or parsed. No
                // transaction is open at this point, so the error is only logged.
                AddErrorLog(e);
                oRet.ResponseCode = 1;
                oRet.ResponseDesc = "Errror en refund ";
                return oRet;
            }
        }



    }
}
