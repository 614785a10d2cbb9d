/*
 * HTTP POST endpoints let a sign-up or login page check whether a user name, email, cell phone or
 * document number is already taken, and resend a forgotten user name by email. Each endpoint reads
 * one field from the posted JSON and answers with a ResponseHelper. Code 0 means available or
 * done, and other codes mean taken or a specific failure. User name and email availability comes
 * from whether a client lookup throws, while cell phone and document checks query dbo.Clients
 * directly. UserRecovery runs in order: validate the address, find the client, load and fill a
 * mail template, send it, then record a client note.
 */
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Mime;
using System.Data.SqlClient;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using MercadoPago.Client.Payment;
using MercadoPago.Client.Common;
using MercadoPago.Config;
using MercadoPago.Resource;
using MercadoPago.Resource.Payment;

namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/UserAvailable")]
        [HttpPost]
        public ResponseHelper UserAvailable(JObject jsonData)
        {
            ResponseHelper helper = new ResponseHelper();
            string NewUserstr = ((dynamic)jsonData).UserName.Value;
            string NewPwdstr = ((dynamic)jsonData).Password.Value;
            // The password is checked before the user name, so a password that fails the policy
            // returns code 2 and availability is never reported.
            GST.Core.Security.PasswordHelper Validar = new GST.Core.Security.PasswordHelper(GST.Core.Security.enOptionsPasswords.Numbers | GST.Core.Security.enOptionsPasswords.Lower | GST.Core.Security.enOptionsPasswords.Upper | GST.Core.Security.enOptionsPasswords.ValidateBreaks, false, 8, 20);
            try
            {
                Validar.Validate(NewPwdstr);
            }
            catch (Exception)
            {
                helper.ResponseCode = 2;
                helper.ResponseDesc = "Por seguridad, su clave debe tener al menos 8 caracteres. Contener números y letras";
                return helper;
            }

            // Availability is inferred from the lookup throwing: any exception is read as no such
            // user, and a normal return means the name exists.
            try
            {
                GST.Core.Security.Client.LoadClientUserName(NewUserstr);

            }
            catch (Exception)
            {
                helper.ResponseCode = 0;
                helper.ResponseDesc = "Usuario Disponible";
                return helper;
            }
            helper.ResponseCode = 1;
            helper.ResponseDesc = "Usuario en uso";
            return helper;
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/EmailAvailable")]
        [HttpPost]
        public ResponseHelper EmailAvailable(JObject jsonData)
        {
            ResponseHelper helper = new ResponseHelper();
            string emailstr = ((dynamic)jsonData).Email.Value;
            try
            {
                // Same pattern as UserAvailable: a thrown lookup gives code 0, and a successful
                // one falls through to code 1.
                GST.Core.Security.Client.LoadClientEmail(emailstr);
            }
            catch (Exception)
            {
                helper.ResponseCode = 0;
                helper.ResponseDesc = "Email Disponible";
                return helper;
            }
            helper.ResponseCode = 1;
            helper.ResponseDesc = "Email en uso";
            return helper;
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/CellAvailable")]
        [HttpPost]
        public ResponseHelper CellAvailable(JObject jsonData)
        {
            DataServer dataServer = new MsSQLServer(DataAccess.DSN);
            ResponseHelper helper = new ResponseHelper();
            string Cellstr = ((dynamic)jsonData).CellPhone.Value;
            // LIKE '%x%' is a substring match, so a posted "5555" counts as in use if any stored
            // number contains it, for example "1155551234". Quotes are doubled to keep the literal
            // closed. A null value becomes '%%', which matches every non-null CellPhone.
            using (SqlDataReader reader = dataServer.GetReaderSQL(string.Format("SELECT cl.Email FROM dbo.Clients cl WHERE cl.CellPhone LIKE '%{0}%'", (Cellstr ?? string.Empty).Replace("'", "''"))))
            {
                // One matching row is enough, and only Email is selected because no column is
                // read.
                if (reader.Read())
                {
                    helper.ResponseCode = 1;
                    helper.ResponseDesc = "Celular en uso";
                    return helper;
                }
            }
            helper.ResponseCode = 0;
            helper.ResponseDesc = "Celular Disponible";
            return helper;
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/DocumentAvailable")]
        [HttpPost]
        public ResponseHelper DocumentAvailable(JObject jsonData)
        {
            DataServer dataServer = new MsSQLServer(DataAccess.DSN);
            ResponseHelper helper = new ResponseHelper();
            string Documentstr = ((dynamic)jsonData).DocumentNumber.Value;
            // Unlike the phone check, this is an exact match on the whole document number.
            using (SqlDataReader reader = dataServer.GetReaderSQL(string.Format("SELECT cl.DocumentNumber FROM dbo.Clients cl WHERE cl.DocumentNumber = '{0}'", (Documentstr ?? string.Empty).Replace("'", "''"))))
            {
                if (reader.Read())
                {
                    helper.ResponseCode = 1;
                    helper.ResponseDesc = "Documento en uso";
                    return helper;
                }
            }
            helper.ResponseCode = 0;
            helper.ResponseDesc = "Documento Disponible";
            return helper;
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/UserRecovery")]
        [HttpPost]
        public ResponseHelper UserRecovery(JObject jsonData)
        {
            DataServer dataServer = new MsSQLServer(DataAccess.DSN);
            ResponseHelper helper = new ResponseHelper();
            string emailstr = ((dynamic)jsonData).Email.Value;
            try
            {
                // The MailAddress constructor throws on a malformed or empty address, so code 3 is
                // returned before any database work.
                new MailAddress(emailstr);
            }
            catch
            {
                helper.ResponseCode = 3;
                helper.ResponseDesc = "Debe ingresar un correo elecronico valido";
                return helper;
            }
            GST.Core.Security.Client client;
            try
            {
                client = GST.Core.Security.Client.LoadClientEmail(emailstr);
            }
            catch (Exception)
            {
                helper.ResponseCode = 1;
                helper.ResponseDesc = "No existe el cliente";
                return helper;
            }

            try
            {
                string HTMLBody = string.Empty;
                // The body comes from template row IdMail=2. If that row is missing, HTMLBody
                // stays empty and an empty mail is still sent.
                using (SqlDataReader reader = dataServer.GetReaderSQL("Select * from Landetix_MailsBody Where IdMail=2"))
                {
                    if (reader.Read())
                    {
                        // The stored body is URL-decoded before placeholders are filled, so client
                        // values such as a '+' in a name are inserted as-is and not decoded.
                        HTMLBody = System.Web.HttpUtility.UrlDecode(reader["BodyHTML"].ToString());
                    }
                }
                HTMLBody = HTMLBody.Replace("%Name%", client.Name);
                HTMLBody = HTMLBody.Replace("%LastName%", client.LastName);
                HTMLBody = HTMLBody.Replace("%Username%", client.UserLogin);
                // The mail goes to the address held on the loaded client record, not to the posted
                // string.
                SendMail(client.ContactData.Email, "Recuperacion de Usuario", HTMLBody);
                // The note is written only after SendMail returns. If Insert throws, code 5 is
                // returned even though the mail was already sent.
                GST.Core.CasinoOnline.ClientNotes.Insert(client.IdClient, "Recuperacion de Usuario", Configure.UserCreate);
            }
            catch (Exception exception2)
            {
                // Code 5 covers template, mail and note failures alike, and the exception text is
                // appended to the description.
                helper.ResponseCode = 5;
                helper.ResponseDesc = "Error al Enviar Usuario por Mail\n\r" + exception2.Message;
                return helper;
            }

            helper.ResponseCode = 0;
            helper.ResponseDesc = "OK";
            return helper;
        }
    }
}
