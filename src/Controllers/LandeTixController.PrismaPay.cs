/*
 * Takes a card deposit request for a client and charges it through Prisma's REST API. It loads the
 * client and checks segmentation limits, card-ownership options and deposit permissions, then
 * picks an applicable bonus. Next it tokenizes the card with the public key and records a
 * Processing game movement, so the movement's number can serve as the site transaction id. It then
 * posts the payment with the private key. The Prisma response decides whether the movement is
 * confirmed with a balance update and bonus, or cancelled, and the outcome returns as a
 * ResponseHelper where code 0 means approved and 1 or 2 mean failure.
 */
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Web;
using System.Web.Http;
using System.Security.Cryptography;

using Newtonsoft.Json.Linq;
using System.Globalization;
using GST.Core.Teller;

namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {

        #region Prisma

        /// <summary>
        /// POST endpoint taking the raw JSON body; every field is read dynamically, so a missing
        /// required field fails on access rather than at binding.
        /// </summary>
        [Route("api/LandeTix/PrismaPay")]
        [HttpPost]
        public ResponseHelper PrismaPay(JObject jsonData)
        {
            ResponseHelper resp = new ResponseHelper();
            // One MsSQLServer instance carries every database call below, including the
            // transaction opened after the payment response.
            DataServer dSrv = new GST.Core.AccessControl.MsSQLServer(GST.Core.FWK.DataAccess.DataAccess.DSN);

            dynamic data = jsonData;
            long idClient = Convert.ToInt64(data.IdClient.Value);
            // Amount arrives in currency units and becomes integer cents; the cast truncates, so
            // 12.345 becomes 1234 and 12.5 becomes 1250.
            int amount = (int)(Convert.ToDecimal(data.Amount.Value, new CultureInfo("eu-ES")) * 100);

            string card_number = data.card_number.Value;
            string card_expiration_month = data.card_expiration_month.Value;
            string card_expiration_year = data.card_expiration_year.Value;
            string security_code = data.security_code.Value;
            string card_holder_name = data.card_holder_name.Value;
            string card_holder_dni_type = data.dni_type.Value;
            string card_holder_dni_number = data.dni_number.Value;
            string card_holder_debit = data.card_is_debit.Value;

            string BonusCode = string.Empty;
            // BonusCode is optional: if the property is absent the dynamic access throws, the
            // empty catch swallows it, and the code stays empty.
            try
            {
                BonusCode = data.BonusCode.Value;
            } catch
            {
            }

            GST.Core.CasinoOnline.Bonus bonus = null;
            List<GST.Core.CasinoOnline.Bonus> bonuses = GST.Core.CasinoOnline.Bonus.LoadAll();
            // Pads a one-digit month to two digits, e.g. "3" becomes "03", before it goes into the
            // token request.
            card_expiration_month = card_expiration_month.Length == 1 ? "0" + card_expiration_month : card_expiration_month;

            GST.Core.Security.Client client = new GST.Core.Security.Client();
            try
            {
                // A failed load is reported as a missing client with code 1.
                client = GST.Core.Security.Client.LoadClientByID(idClient, dSrv);
            } catch(Exception)
            {
                resp.ResponseCode = 1;
                resp.ResponseDesc = "No existe el Cliente";
                return resp;
            }
            try
            {
                // Integer division drops the cents, so 1250 cents is checked as 12; any exception
                // message from the check is returned to the caller with code 2.
                GST.Core.CasinoOnline.Client.SegmentationCanSale(client.IdClient, amount / 100, dSrv);
            } catch (Exception err)
            {
                resp.ResponseCode = 2;
                resp.ResponseDesc = err.Message;
                return resp;
            }
            ClientOptions clientOptions = new ClientOptions();
            clientOptions.Load(client.IdClient, dSrv);

            // The card counts as someone else's when the DNI sent differs from the client's
            // document number as an exact string comparison; then debit cards need
            // ThirdPartyDebitCard and any other value of card_is_debit needs ThirdPartyCreditCard.
            if (client.DocumentNumber != card_holder_dni_number)
            {
                if (card_holder_debit == "1" && !clientOptions.ThirdPartyDebitCard)
                {
                    resp.ResponseCode = 2;
                    resp.ResponseDesc = "No puede usar una tarjeta de otra persona";
                    return resp;
                }
                if (card_holder_debit != "1" && !clientOptions.ThirdPartyCreditCard)
                {
                    resp.ResponseCode = 2;
                    resp.ResponseDesc = "No puede usar una tarjeta de otra persona";
                    return resp;
                }					
            }
            // Both general deposits and electronic deposits must be enabled, checked after the
            // card-ownership rule.
            if (clientOptions.CanDeposit != true)
            {
                resp.ResponseCode = 2;
                resp.ResponseDesc = "No tiene permitido realizar Depósitos";
                return resp;
            }
            if (clientOptions.CanDepositCC != true)
            {
                resp.ResponseCode = 2;
                resp.ResponseDesc = "No tiene permitido realizar Depósitos Electrónicos";
                return resp;
            }

            // A first-deposit welcome bonus applies only to clients with no prior charges and only
            // if an active one is inside its assignment window now.
            if (!GST.Core.CasinoOnline.Client.HasCharges(client.IdClient))
            {
                bonus = bonuses.Find(x => x.Type.Equals(Bonus.enType.BienvenidaPrimerDepositoSinAp) && x.Status.Equals(Bonus.enStatus.Active) && x.AssignStartDate <= DateTime.Now && x.AssignEndDate >= DateTime.Now);
            }
            // The code bonus is a fallback: it is looked up only when no welcome bonus was found
            // and a code was sent, and it matches on exact code equality.
            if (bonus == null && BonusCode != string.Empty)
            {
                bonus = bonuses.Find(x => x.Type.Equals(Bonus.enType.BonoConCodigo) && x.Status.Equals(Bonus.enStatus.Active) && x.BonusCode == BonusCode);
            }

            // First call: tokenizes the card with the public key; the payment call later needs the
            // token id and bin it returns.
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(Configure.PrismaUrl + "/tokens");
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";
            httpWebRequest.Headers["apikey"] = Configure.PrismaApikeyPublic;
            httpWebRequest.Headers["Cache-Control"] = "no-cache";
            string jsonPrisma;
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                // The birthday, door number and device identifier are fixed literals in this
                // template, not values from the request; doubled braces are literal braces for
                // string.Format.
                string tokenFormat = @"{{""card_number"":""{0}"", 
                              ""card_expiration_month"":""{1}"",
                              ""card_expiration_year"":""{2}"",
                              ""security_code"":""{3}"",
                              ""card_holder_name"":""{4}"",
                              ""card_holder_birthday"":""01011970"",
                              ""card_holder_door_number"":348,
                              ""card_holder_identification"":{{
                                    ""type"":""{5}"",
                                    ""number"":""{6}""
                                    }},
                              ""fraud_detection"":{{
                                    ""device_unique_identifier"":""12345""
                                    }}
                              }}";
                jsonPrisma = string.Format(tokenFormat, card_number, card_expiration_month, card_expiration_year, security_code, card_holder_name, card_holder_dni_type, card_holder_dni_number);

                // The log copy masks the card number to its last four digits (a 16-digit number
                // becomes 12 asterisks plus the last four) and replaces the security code with
                // "***"; the unmasked JSON is only written to the request stream.
                string maskedCardNumber = string.IsNullOrEmpty(card_number) || card_number.Length <= 4
                    ? "****"
                    : new string('*', card_number.Length - 4) + card_number.Substring(card_number.Length - 4);
                Logger.AddLogPrisma(string.Format(tokenFormat, maskedCardNumber, card_expiration_month, card_expiration_year, "***", card_holder_name, card_holder_dni_type, card_holder_dni_number));
                streamWriter.Write(jsonPrisma);
                streamWriter.Flush();
                streamWriter.Close();
            }
            String responseServer;
            HttpWebResponse httpResponse = null;

            try
            {
                try
                {
                    httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                }
                catch (WebException e)
                {
                    // The token error body is logged if there is one; httpResponse then stays
                    // null, so reading it below throws and the outer catch returns code 1.
                    Logger.AddLogPrisma(e.Response == null ? e.Message : new StreamReader(e.Response.GetResponseStream()).ReadToEnd());
                }
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    responseServer = streamReader.ReadToEnd();
                }
            }
            catch (Exception err)
            {
                resp.ResponseCode = 1;
                resp.ResponseDesc = err.ToString();
                resp.ResponseDesc = "Error al procesar el pago";
                return resp;
            }

            dynamic dynObj = JsonConvert.DeserializeObject(responseServer);
            // Starts a combined JSON text with the token response; the payment response is
            // appended later and the whole string is stored as the movement's observations.
            string jsonTrans = "{ \"RequestToken\": " + dynObj;

            Logger.AddLogPrisma(dynObj.ToString());
            // Picks Prisma's payment method id from the card number prefix, testing one-, two-,
            // three- and six-digit prefixes in order; the first match wins, and the debit flag
            // selects between two ids for most prefixes. A number matching none keeps the default
            // 1.
            int paymentMethodId = 1;

            if (card_number.Substring(0, 1) == "4")
            {
                paymentMethodId = card_holder_debit == "1" ? 31 : 1;
            } else
                if (card_number.Substring(0, 2) == "34" || card_number.Substring(0, 2) == "37")
            {
                paymentMethodId = card_holder_debit == "1" ? 0 : 65;
            } else
                    if (card_number.Substring(0, 2) == "36")
            {
                paymentMethodId = card_holder_debit == "1" ? 0 : 8;
            } else
                        if (card_number.Substring(0, 2) == "51" || card_number.Substring(0, 2) == "52" || 
                            card_number.Substring(0, 2) == "53" || card_number.Substring(0, 2) == "54" ||
                            card_number.Substring(0, 2) == "55")
            {
                paymentMethodId = card_holder_debit == "1" ? 105 : 104;
            }
            else
                            if (card_number.Substring(0, 3) == "604" || card_number.Substring(0, 6) == "589657") {
                paymentMethodId = card_holder_debit == "1" ? 108 : 63;
            }
            else
                                if (card_number.Substring(0, 6) == "501105")
            {
                paymentMethodId = 30;
            }

            // The current total balance is captured on the movement before any credit, so the
            // record shows the balance at deposit time.
            Balance balance = GST.Core.CasinoOnline.Balance.Load((short)BalanceTypes.Total, client.IdClient, dSrv);
            GST.Core.CasinoOnline.MvtGame mvtGame = new GST.Core.CasinoOnline.MvtGame();
            mvtGame.Balance = balance.Amount;
            mvtGame.Amount = (decimal)amount / 100;
            mvtGame.IdClient = client.IdClient;
            mvtGame.IdCasino = client.IdCasino;
            mvtGame.CasinoID = string.Empty;
            // The operation id depends only on the debit flag.
            mvtGame.IdOperation = card_holder_debit == "1" ? (Int16)1014 : (Int16)1013;
            mvtGame.IdSession = 0;
            mvtGame.IdMachine = null;
            mvtGame.ProviderGameplayId = string.Empty;
            mvtGame.ProviderTransaccionId = string.Empty;
            GST.Core.CasinoOnline.MvtGameAccount mvtGameAccount = new GST.Core.CasinoOnline.MvtGameAccount();
            mvtGame.oMvtGameAccount = mvtGameAccount;
            mvtGame.oMvtGameAccount.Provider = "Prisma";
            mvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Processing;
            // The movement is stored as Processing before the payment call, so it exists even if
            // that call fails; Create supplies the NoMvtGame used in the site transaction id.
            mvtGame.Create(dSrv);

            // Second call: charges the token with the private key.
            httpWebRequest = (HttpWebRequest)WebRequest.Create(Configure.PrismaUrl + "/payments");
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";
            httpWebRequest.Headers["apikey"] = Configure.PrismaApikeyPrivate;
            httpWebRequest.Headers["Cache-Control"] = "no-cache";
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                // NoMvtGame is zero-padded to ten digits behind "GST", e.g. 42 becomes
                // "GST0000000042"; amount is sent in cents, currency ARS, one installment.
                jsonPrisma = string.Format(@"{{""site_transaction_id"": ""GST{0,10:D10}"",
                                ""token"": ""{1}"",
                                ""payment_method_id"": {4},
                                ""bin"": ""{2}"",
                                ""amount"": {3},
                                ""currency"": ""ARS"",
                                ""installments"": 1,
                                ""description"": """",
                                ""payment_type"": ""single"",
                                ""sub_payments"": []
                              }}", mvtGame.NoMvtGame, dynObj.id.Value, dynObj.bin.Value, amount, paymentMethodId);


                Logger.AddLogPrisma(jsonPrisma);
                streamWriter.Write(jsonPrisma);
                streamWriter.Flush();
                streamWriter.Close();
            }
            try
            {
                try
                {
                    httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                }
                catch (WebException e)
                {
                    // A Prisma error reply still carries a JSON body, so that response is read
                    // like a success; with no response the exception is rethrown to the outer
                    // catch, which cancels the movement.
                    httpResponse = (HttpWebResponse)e.Response ?? throw e;
                }

                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    responseServer = streamReader.ReadToEnd();
                }

                dynamic dynObj2 = JsonConvert.DeserializeObject(responseServer);
                // Closes the combined object, giving {"RequestToken": ..., "RequestPay": ...},
                // which is parsed back below to read card digits.
                jsonTrans += ", \"RequestPay\": " + dynObj2 + "}";

                Logger.AddLogPrisma(dynObj2.ToString());
                string status = string.Empty;
                string errMsg = string.Empty;
                string error = string.Empty;
                // Each field read is wrapped in its own empty catch so absent properties leave the
                // defaults; status stays empty when missing and is then treated as not approved.
                try
                {
                    status = dynObj2.status.Value;
                }
                catch { }
                try
                {
                    // An error_type marks a rejected request; the first validation error's code
                    // and param are appended when present, e.g. "type - code : param".
                    error = dynObj2.error_type.Value;
                    try
                    {
                        error += " - " + dynObj2.validation_errors[0].code.Value;
                    } catch {}

                    try
                    {
                        error += " : " + dynObj2.validation_errors[0].param.Value;
                    }
                    catch { }
                } catch { }
                // Rejected requests cancel the movement outside any transaction and return code 2,
                // preferring Prisma's reason description over the assembled error text.
                if (error != string.Empty)
                {
                    mvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Cancel;
                    mvtGame.oMvtGameAccount.Obs = jsonTrans;
                    mvtGame.Update(dSrv);
                    resp.ResponseCode = 2;
                    string ErrorDesc = string.Empty;
                    try
                    {
                        ErrorDesc = dynObj2.status_details.error.reason.description.Value;
                    } catch
                    {

                    }
                    if (ErrorDesc != "")
                        resp.ResponseDesc = "PAGO con error : " + ErrorDesc;
                    else
                        resp.ResponseDesc = "Errror en pago : " + error;
                    return resp;
                }
                try
                {
                    // Everything from here to EndTransaction runs in one database transaction; any
                    // exception aborts it in the catch below and the movement is then marked
                    // Error.
                    dSrv.BeginTransaction();
                    // The provider id is read from the payment response and stored as the provider
                    // transaction reference.
                    mvtGame.ProviderTransaccionId = ((int)dynObj2.id.Value).ToString();
                    mvtGame.oMvtGameAccount.Provider = "Prisma";
                    mvtGame.oMvtGameAccount.Obs = jsonTrans;
                    dynamic transData = JsonConvert.DeserializeObject(jsonTrans);
                    try
                    {
                        // Stored card number is the bin followed by the last four digits from the
                        // token response; if either is missing it is left unset.
                        mvtGame.oMvtGameAccount.NroCard = transData.RequestToken.bin.Value + transData.RequestToken.last_four_digits.Value;
                    } catch { }
                    

                    // Only the exact status "approved" confirms the deposit; any other status
                    // falls through to the cancel path.
                    bool bOK = status == "approved";
                    if (bOK == true)
                    {
                        // Reloads the balance inside the transaction, records its current amount
                        // on the movement, then sets balance.Amount to the deposit in currency
                        // units (1250 cents gives 12.50) and stamps TSMvt.
                        balance = GST.Core.CasinoOnline.Balance.Load((short)BalanceTypes.Total, client.IdClient, dSrv);
                        mvtGame.Balance = balance.Amount;
                        balance.Amount = (decimal)amount / 100;
                        balance.TSMvt = System.DateTime.Now;
                        balance.Update(dSrv);

                        mvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Confirm;
                        mvtGame.Update(dSrv);

                        if (bonus != null)
                        {
                            // A selected bonus is granted on the deposit amount; the client is
                            // linked to the bonus's point of sale only if not already assigned and
                            // the bonus names a positive IdPointSale, and a failed link is
                            // ignored.
                            GST.Core.CasinoOnline.MvtBonus.Create(bonus.IdBonus, client.IdClient, (decimal)amount / 100, string.Empty);

                            if (!GST.Core.CasinoOnline.ClientPointSale.IsAsigned(client.IdClient))
                            {
                                if (bonus.IdPointSale.HasValue && bonus.IdPointSale > 0)
                                {
                                    try
                                    {
                                        GST.Core.CasinoOnline.ClientPointSale.Create((int)bonus.IdPointSale, client.IdClient);
                                    }
                                    catch { }
                                }
                            }
                        }
                        dSrv.EndTransaction();
                        resp.ResponseCode = 0;
                        resp.ResponseDesc = "PAGO OK, Transacción Aprobada";
                        return resp;
                    }
                    // Any non-approved status cancels the movement with the current balance
                    // recorded and commits, returning code 1.
                    balance = GST.Core.CasinoOnline.Balance.Load((short)BalanceTypes.Total, client.IdClient, dSrv);
                    mvtGame.Balance = balance.Amount;
                    mvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Cancel;
                    mvtGame.Update(dSrv);


                    dSrv.EndTransaction();
                    resp.ResponseCode = 1;

                    // Reason description wins when non-empty; otherwise ids 5, 51, 57 and 91 get
                    // fixed messages and any other id a generic one.
                    long codigoError = dynObj2.status_details.error.reason.id.Value;
                    string ErrorDesc = dynObj2.status_details.error.reason.description.Value;
                    if (ErrorDesc != "")
                        resp.ResponseDesc = "PAGO con error : " + ErrorDesc;
                    else
                        if (codigoError == 5) resp.ResponseDesc = "PAGO con error : Denegada";
                    else
                        if (codigoError == 51) resp.ResponseDesc = "PAGO con error : Falta de fondos";
                    else
                        if (codigoError == 57) resp.ResponseDesc = "PAGO con error : Transacción no permitida";
                    else 
                        if (codigoError == 91) resp.ResponseDesc = "PAGO con error : Emisor fuera de linea";
                    else
                        resp.ResponseDesc = "PAGO con error ";
                    return resp;



                }
                catch (Exception err)
                {
                    // Aborting first undoes the partial balance and movement writes; the Error
                    // status update after it runs outside the transaction.
                    dSrv.AbortTransaccion();
                    Logger.AddLogPrisma(err.ToString());
                    mvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Error;
                    mvtGame.Update(dSrv);
                    resp.ResponseCode = 2;
                    resp.ResponseDesc = "Errror en proceso de pago ";
                    return resp;
                }
            }
            catch (Exception err)
            {
                // Reached when the payment call has no response or its body cannot be read or
                // parsed; the Processing movement is cancelled with a fixed note.
                mvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Cancel;
                mvtGame.oMvtGameAccount.Obs = "Error al intentar ejecutar el Pago";
                mvtGame.Update(dSrv);

                resp.ResponseCode = 1;
                Logger.AddLogPrisma(err.ToString());
                resp.ResponseDesc = "Error al procesar el pago";
            }
            return resp;
        }

        #endregion

    }


}
