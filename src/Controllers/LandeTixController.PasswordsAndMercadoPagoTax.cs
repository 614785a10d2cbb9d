/*
 * HTTP endpoints for password recovery, password change and the MercadoPago purchase tax quote,
 * plus a helper that fetches a MercadoPago access token. Each password endpoint opens a
 * transaction on its own MsSQLServer and then either commits or aborts it before returning. Every
 * failure is reported as a ResponseHelper code rather than an exception. The tax endpoint reads
 * the first tax configured for the MercadoPago purchase operation and returns its breakdown for
 * the given amount. MPGetToken posts client credentials from the configuration and returns the
 * access_token field of the reply.
 */
using JWT;
using JWT.Algorithms;
using JWT.Exceptions;
using JWT.Serializers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using GST.Core.Process;
using GST.Core.Security;
using Client = GST.Core.Security.Client;
using System.Data.SqlClient;
using System.Net.Mail;
using System.Web.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Converters;
using GST.Core.Teller;
using System.Globalization;
using MercadoPago;
using System.Security.Cryptography;
using Microsoft.SqlServer.Server;
using System.Net.Http.Formatting;
using System.Web.Http.Cors;
using Newtonsoft.Json.Serialization;

namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {
        #region ResponseHelper

        /// <summary>
        /// Resets a client's password to a random one, emails it and reopens the account. Response
        /// codes are 3 for a malformed email, 1 when the email is not found, 2 for a user name
        /// mismatch or a failed update, 5 when the mail fails and 0 on success.
        /// </summary>
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/PassRecovery")]
        [HttpPost]
        public ResponseHelper PassRecovery([FromBody] JObject jsonData)
        {
            DataServer s = new MsSQLServer(DataAccess.DSN);
            ResponseHelper Response = new ResponseHelper();
            String UserName = string.Empty;
            String Email = ((dynamic)jsonData).Email.Value;
			   
            try
            {
                // The MailAddress constructor is used only to check the email format; a format it
                // rejects returns code 3 before any database work.
                new MailAddress(Email);
            }
            catch
            {
                Response.ResponseCode = 3;
                Response.ResponseDesc = "Debe ingresar un correo elecronico valido";
                return Response;
            }

            try   // La aplicacion Web no tiene UserName que recibir en parametro. El Backoffice si.
            {
                // When the UserName field is absent, the dynamic access throws, and UserName stays
                // empty so that the user name check below is skipped.
                UserName = ((dynamic)jsonData).UserName.Value;
            }
            catch 
            {
            }

            s.BeginTransaction();
            Client cnt = null;
            ClientOptions co = null;
            try
            {
    			// A lookup failure for the email, or a failure building the options, is treated
    			// the same and answered with code 1.
    			cnt = Client.LoadClientEmail(Email);
                co = new ClientOptions(cnt.IdClient);
            }
            catch (Exception)
            {
                Response.ResponseCode = 1;
                Response.ResponseDesc = "Usuario o Email no identificado";
                s.AbortTransaccion();
                return Response;
            }
            
            // The user name must match only when one was supplied; an empty UserName lets the
            // email alone identify the client.
            if (cnt.UserLogin != UserName && UserName != string.Empty)
            {
                Response.ResponseCode = 2;
                Response.ResponseDesc = "Usuario o Email no identificado";
                s.AbortTransaccion();
                return Response;
            }

            String newpass = GST.Core.Security.PasswordHelper.GenerateRandomPassword(8);
            // The new password is set on the loaded client here but is stored only by cnt.Update
            // further down, after the mail has gone out.
            cnt.PasswordEnc = newpass;

            // Envio el mail al Cliente
            try
            {
                string msgHTML = string.Empty;
                // Mail template 1 is read from the database; if no row exists, msgHTML stays empty
                // and an empty body is sent.
                using (SqlDataReader reader = s.GetReaderSQL("Select * from Landetix_MailsBody Where IdMail=1"))
                {
                    if (reader.Read())
                    {
                        // The stored body is URL-encoded, so it is decoded before the placeholders
                        // are replaced.
                        msgHTML = HttpUtility.UrlDecode(reader["BodyHTML"].ToString());
                    }
                }

                msgHTML = msgHTML.Replace("%Name%", cnt.Name);
                msgHTML = msgHTML.Replace("%LastName%", cnt.LastName);
                msgHTML = msgHTML.Replace("%Username%", cnt.UserLogin);
                msgHTML = msgHTML.Replace("%Password%", newpass);

                // The mail goes to the address on the client's contact data, not to the Email
                // value from the request.
                this.SendMail(cnt.ContactData.Email, "Recuperacion de Contraseña", msgHTML);

                ClientNotes.Insert(cnt.IdClient, "Recuperacion de Contraseña", Configure.UserCreate);
            }
            catch (Exception e)
            {
                Response.ResponseCode = 5;
                Response.ResponseDesc = "Error al Enviar Usuario por Mail\n\r" + e.Message;
                s.AbortTransaccion();
                return Response;
            }


            try
            {
                // Because the update runs after the mail, a failure here aborts the transaction
                // even though the client may already have received a password that was never
                // saved.
                cnt.Update(s); //Se registró en el paso anterior (Se tiene que enviar el mail), porque se actualizan varias cosas, intentos de Login, bloqueo, etc.
                co.Closed = false;
                co.Update(Configure.UserCreate, s);
                // Clears the failed login counter so that the new password can be used at once.
                LoginAttemptCounter.ResetLoginAttempts(cnt.IdClient);
                s.EndTransaction();
            }
            catch
            {
                Response.ResponseCode = 2;
                Response.ResponseDesc = "Error al modificar";
                s.AbortTransaccion();
                return Response;
            }
 
            Response.ResponseCode = 0;
            Response.ResponseDesc = "OK";
            return Response;
        }

        /// <summary>
        /// Changes a password after checking that the client is active, that the new password
        /// passes the policy and that the old password matches. Code 2 covers both a policy failure
        /// and a failed update, so callers cannot tell them apart.
        /// </summary>
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/UpdatePass")]
        [HttpPost]
        public ResponseHelper UpdatePass([FromBody] JObject jsonData)
        {
            DataServer s = new MsSQLServer(DataAccess.DSN);
            Client cnt = null;

            String UserName = ((dynamic)jsonData).UserName.Value;
            String PasswordOld = ((dynamic)jsonData).Password.Value;
            String PasswordNew = ((dynamic)jsonData).NewPassword.Value;
            
            ResponseHelper Response = new ResponseHelper();

            s.BeginTransaction();

            try
            {
                cnt = Client.LoadClientUserName(UserName);
            }
            catch (Exception)
            {
                Response.ResponseCode = 1;
                Response.ResponseDesc = "No existe el cliente";
                s.AbortTransaccion();
                return Response;
            }

            if (cnt.Status != EnStatusClient.Active)
            {
                Response.ResponseCode = 4;
                Response.ResponseDesc = "Cliente pendiente de confirmacion";
                s.AbortTransaccion();
                return Response;
            }

            // The password rules are flags combined with bitwise OR and passed to PasswordHelper
            // along with the other arguments.
            PasswordHelper password = new PasswordHelper((enOptionsPasswords.BeNotEqual |
                enOptionsPasswords.MustHaveLetters |
                enOptionsPasswords.MustHaveNumbers |
                enOptionsPasswords.MustHaveUpperCase |
                enOptionsPasswords.MustHaveLowerCase), false, 8, 20);
            try
            {
                password.Validate(PasswordNew);
            }
            catch (Exception)
            {
                Response.ResponseCode = 2;
                Response.ResponseDesc = "Por seguridad, su clave debe tener al menos 8 caracteres. Contener números y letras";
                s.AbortTransaccion();
                return Response;
            }

            // The old password is checked only after the new one passes validation, so a weak new
            // password is reported first even when the old one is wrong.
            bool pasok = cnt.PassOk(PasswordOld);
            if (pasok == false)
            {
                Response.ResponseCode = 3;
                Response.ResponseDesc = "Clave Erronea";
                s.AbortTransaccion();
                return Response;
            }

            cnt.PasswordEnc = PasswordNew;

            try
            {
                cnt.Update(s);
                ClientNotes.Insert(cnt.IdClient, "Cambio de Contraseña", Configure.UserCreate);
            }
            catch
            {
                Response.ResponseCode = 2;
                Response.ResponseDesc = "Error al modificar";
                s.AbortTransaccion();
                return Response;
            }

            Response.ResponseCode = 0;
            Response.ResponseDesc = "Actualización exitosa.";

            // The commit runs after the response fields are set; an exception from EndTransaction
            // would escape this method.
            s.EndTransaction();

            return Response;
        }
        #endregion

        #region ApiMercadoPago

        /// <summary>
        /// Returns code 2 with a tax breakdown when a tax applies, code 0 when none is configured
        /// and code 1 on any error, which is logged.
        /// </summary>
        [Route("api/LandeTix/GetMercadoPagoTax")]
        [HttpPost]
        public ResponseTax GetMercadoPagoTax([FromBody] JObject jsonData)
        {
            decimal Amount = 0;
            try
            {
                // An Amount that is missing or cannot be parsed with this culture leaves Amount at
                // 0, and the tax is still calculated.
                Amount = Convert.ToDecimal(jsonData.Value<String>("Amount"), new CultureInfo("eu-ES"));
            }
            catch
            {
            }

            ResponseTax Response = new ResponseTax();

            try
            {
                // Only the first tax returned for the operation is used.
                List<Tax> Taxes = Tax.LoadTaxesByOperation(Convert.ToInt16(TypeOperation.enOperation.enMPBuy));

                if (Taxes.Count > 0)
                {
                    decimal TaxBase = 0;
                    decimal ToBuy = 0;
                    decimal TaxValue = 0;

                    // The stored percentage is turned into a fraction, so 3 becomes 0.03 before
                    // CalcTaxBuy fills the three outputs.
                    Tax.CalcTaxBuy(Amount, Taxes[0].Percentage / 100, out TaxBase, out ToBuy, out TaxValue);

                    Response.IdTax = Taxes[0].IdTax;
                    Response.Name = Taxes[0].Name;
                    Response.ShortName = Taxes[0].ShortName;
                    Response.Percentage = Taxes[0].Percentage;
                    Response.TaxBase = TaxBase;
                    Response.ToBuy = ToBuy;
                    Response.TaxValue = TaxValue;

                    Response.ResponseCode = 2;
                    // Commas in the formatted tax value become dots, so a value formatted as
                    // "12,50" is shown as "12.50"; the percentage keeps its current culture
                    // format.
                    Response.ResponseDesc = "Retención por compra online: $" + Response.TaxValue.ToString("0.00").Replace(",", ".") + " (" + Taxes[0].Percentage.ToString("0.00") + " %)"; ;
                }
                else
                {
                    Response.ResponseCode = 0;
                    Response.ResponseDesc = "OK";
                }
            }
            catch (Exception e)
            {
                Logger.AddMP("GetMercadoPagoTax Error:" + e.Message);
                Response.ResponseCode = 1;
                Response.ResponseDesc = "Se produjo un error al obtener impuesto.";
            }

            return Response;
        }

        #endregion        
        #region MercadoPagoGenericMethods

        public string MPGetToken()
        {
            // The token endpoint is the MercadoPagoBaseUrl app setting plus /oauth/token, and the
            // call runs synchronously.
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["MercadoPagoBaseUrl"] + "/oauth/token");
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";

            // The JSON body is built by string concatenation, so the client id and secret are
            // inserted without JSON escaping.
            string Parm = "{\"grant_type\":\"client_credentials\",\"client_id\":\"" + Configure.MPClientId + "\",\"client_secret\":\"" + Configure.MPClientSecret + "\"}";
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(Parm);
                streamWriter.Flush();
                streamWriter.Close();
            }

            // Network or HTTP errors from GetResponse are not caught and reach the caller.
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            string responseText;
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                responseText = streamReader.ReadToEnd();
            }

            dynamic jsonResult = JsonConvert.DeserializeObject(responseText);
            // If the reply has no access_token, this dynamic access throws instead of returning
            // null.
            string Token = jsonResult.access_token.Value;

            return Token;
        }
        #endregion

    }
}
