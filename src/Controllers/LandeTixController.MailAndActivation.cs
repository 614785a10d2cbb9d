/*
 * Handles LandeTix client activation, activation-code resend and self-deactivation as CORS-open
 * POST endpoints that read fields from a JSON body and answer with a ResponseLogin code and
 * description. confirmUserName loads the client inside a database transaction and commits the
 * status change only when the submitted code matches. resendCode stores a fresh code from
 * GetRandom and emails it through SendMail. downUserName checks the password, then turns the
 * client's options inactive and sends a notice mail. Each path also writes a ClientNotes entry
 * under Configure.UserCreate.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Web.Http.Cors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GST.Core.Security;
using Client = GST.Core.Security.Client;
using GST.Core.CasinoOnline;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {
      
        public void SendMail(string pMail, string pSubject, string pTxt)
        {
            // SMTP settings are reloaded on every call, so configuration changes apply to the next
            // mail without a restart.
            GST.Core.Process.Mail objMailSettings = GST.Core.Process.Mail.Load();
            MailMessage objmail = new MailMessage();

            objmail.From = new MailAddress(objMailSettings.MailDirection);
            objmail.Subject = pSubject;
            objmail.To.Add(pMail);

            SmtpClient SMail = new SmtpClient(objMailSettings.Host, objMailSettings.Port);
            // Default credentials are used only when the settings do not ask for explicit ones;
            // SSL is switched on only together with explicit credentials.
            SMail.UseDefaultCredentials = !objMailSettings.UseCredentials;

            if (objMailSettings.UseCredentials == true)
            {
                SMail.Credentials = new System.Net.NetworkCredential(objMailSettings.UserCredentials, objMailSettings.Password);
                SMail.EnableSsl = true;
            }

            objmail.Body = pTxt;
            // The body is sent as UTF-8 HTML, which lets callers such as resendCode wrap the code
            // in bold tags.
            objmail.IsBodyHtml = true;
            objmail.BodyEncoding = System.Text.Encoding.UTF8;
            // Both the client and the message are disposed after Send; exceptions from Send reach
            // the caller, and resendCode turns them into response code 1.
            using (SMail)
            using (objmail)
                SMail.Send(objmail);

        }

        /// <summary>
        /// Builds an uppercase alphanumeric code of the given length from cryptographically random
        /// bytes, one character per byte.
        /// </summary>
        public static string GetRandom(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            // Each byte picks a character by its remainder modulo 36: byte 40 gives 40 % 36 = 4,
            // which is 'E', and byte 255 gives 3, which is 'D'.
            return new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
        }

        [EnableCorsAttribute("*", "*", "*")]
        [Route("api/LandeTix/confirmUserName")]
        [HttpPost]
        public ResponseLogin confirmUserName(JObject jsonData)
        {
            GST.Core.AccessControl.DataServer objDataBase = new GST.Core.AccessControl.MsSQLServer(DataAccess.DSN);

            ResponseLogin RLogin = new ResponseLogin();

            // Expects the JSON keys "userName" and "Code" in that exact casing.
            string UserName = ((dynamic)jsonData).userName.Value;
            string ActivationCode = ((dynamic)jsonData).Code.Value;

            // The transaction is opened before the client is loaded, so the lookup and the status
            // update share it; every failure path below aborts it before returning.
            objDataBase.BeginTransaction();

            Client objClient;

            try
            {
                objClient = GST.Core.Security.Client.LoadClientUserName(UserName, objDataBase);
            }
            catch
            {
                RLogin.ResponseCode = 1;
                RLogin.ResponseDesc = "No existe el cliente";

                objDataBase.AbortTransaccion();

                return RLogin;
            }
            

            // Exact, case-sensitive string comparison against the code stored by resendCode or at
            // registration.
            if (objClient.ActivationCode == ActivationCode)
            {
                objClient.Status = EnStatusClient.STATUS_ACTIVED;

                try
                {
                    objClient.Update(objDataBase);

                    RLogin.ResponseCode = 0;
                    RLogin.ResponseDesc = "Ok";
                }
                catch
                {
                    RLogin.ResponseCode = 2;
                    RLogin.ResponseDesc = "Error al modificar";

                    objDataBase.AbortTransaccion();

                    return RLogin;
                }

            }
            else
            {
                RLogin.ResponseCode = 3;
                RLogin.ResponseDesc = "Codigo Erroneo";

                objDataBase.AbortTransaccion();

                return RLogin;
            }
            // Commits the activation; this is reached only on the success path, where ResponseCode
            // is already 0.
            objDataBase.EndTransaction();





            // The note is written after the commit and outside the transaction.
            ClientNotes.Insert(objClient.IdClient, "Activacion por Plataforma  Web", Configure.UserCreate);

            return RLogin;
        }

        [EnableCorsAttribute("*", "*", "*")]
        [Route("api/LandeTix/resendCode")]
        [HttpPost]
        public ResponseLogin resendCode(JObject jsonData)
        {
            // No transaction is opened here, so the note insert and the client update are
            // independent writes.
            GST.Core.AccessControl.DataServer objDataBase = new GST.Core.AccessControl.MsSQLServer(DataAccess.DSN);
            ResponseLogin RLogin = new ResponseLogin();


            string UserName = ((dynamic)jsonData).userName.Value;


            Client ClientConfirm;

            try
            {
                ClientConfirm = GST.Core.Security.Client.LoadClientUserName(UserName, objDataBase);
            }
            catch
            {
                RLogin.ResponseCode = 1;
                RLogin.ResponseDesc = "No existe el cliente";
                return RLogin;
            }

                try
                {
                    // Replaces any earlier code with four random characters, so only the most
                    // recently sent code will pass confirmUserName.
                    ClientConfirm.ActivationCode = LandeTixController.GetRandom(4);

                    // The note is inserted before the update, so it exists even when the update
                    // then fails with code 2.
                    ClientNotes.Insert(ClientConfirm.IdClient, "Reenvio de codigo de activacion por Plataforma Web", Configure.UserCreate);

                try
                    {
                        ClientConfirm.Update(objDataBase);
                    }
                    catch
                    {
                        RLogin.ResponseCode = 2;
                        RLogin.ResponseDesc = "Error al Generar codigo";
                        return RLogin;
                    }
                    // The code is appended in bold after the configured message text; SendMail
                    // sends it as HTML.
                    string txt = Configure.ActivationMessage + " <b>" + ClientConfirm.ActivationCode + "</b>";

                    SendMail(ClientConfirm.ContactData.Email, "Código de Activación", txt);

                }
                catch
                {
                    // Any exception from the note insert or from SendMail ends here, reusing code
                    // 1, which also means a missing client above.
                    RLogin.ResponseCode = 1;
                    RLogin.ResponseDesc = "Error al enviar el correo";
                    return RLogin;
                }

            RLogin.ResponseCode = 0;
            RLogin.ResponseDesc = "Ok";
            return RLogin;
        }

        [EnableCorsAttribute("*", "*", "*")]
        [Route("api/LandeTix/downUserName")]
        [HttpPost]
        public ResponseLogin downUserName(JObject jsonData)
        {
            // Unlike the other endpoints, this one reads "UserName" and "Password" with capital
            // initials.
            string UserName = ((dynamic)jsonData).UserName.Value;
            string Password = ((dynamic)jsonData).Password.Value;

            ResponseLogin RLogin = new ResponseLogin();

            GST.Core.AccessControl.DataServer objDataBase = new GST.Core.AccessControl.MsSQLServer(DataAccess.DSN);
            Client objClient;
            ClientOptions objClientOption;
            // A failure to load either the client or its options yields the same "invalid user or
            // password" reply as a wrong password.
            try
            {

                objClient = GST.Core.Security.Client.LoadClientUserName(UserName);
                objClientOption = new ClientOptions(objClient.IdClient);
            }

            catch (Exception)
            {
                RLogin.ResponseCode = 1;
                RLogin.ResponseDesc = "Usuario o contraseña inválido";
                return RLogin;
            }

            // On success the reply keeps its defaults: ResponseCode 0 and a null ResponseDesc.
            if (objClient.PassOk(Password))
            {
               
                ClientNotes.Insert(objClient.IdClient, "Desactivacion por Plataforma Web", Configure.UserCreate);

                // Deactivation is done through the client options, not the client status that
                // confirmUserName sets.
                objClientOption.Active = false;
                objClientOption.Update(Configure.UserCreate, objDataBase);
                // This call is outside any try block, so a mail failure surfaces as an unhandled
                // exception after the options have already been updated.
                SendMail(objClient.ContactData.Email, "Desactivacion de Usuario", "Su usuario ha sido desactivado por su solicitud");


            }
            else
            {
                RLogin.ResponseCode = 3;
                RLogin.ResponseDesc = "Usuario o contraseña inválido";
                return RLogin;
            }

            return RLogin;
        }






    }
}
