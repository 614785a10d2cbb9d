/*
 * Updates a client's profile through a POST endpoint. It reads the fields from a JSON body and
 * loads the client by user name. After checking the password, it applies the name, sex and bank
 * fields plus any base64 images, then saves everything inside a database transaction. It then
 * marks the client online and returns a response built from the saved client and its total
 * balance. The response codes are 0 for success, 1 for an unknown client, 2 for a failed save and
 * 3 for a wrong password.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using GST.Core.AccessControl;
using GST.Core.FWK;
using GST.Core.CasinoOnline;
using GST.Core.Process;
using GST.Core.Security;
using GST.Core.Teller;
using GST.Core.FWK.DataAccess;
using System.Net.Mail;
using System.Net.Mime;
using System.IO;
namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {
        /// <summary>
        /// Cross-origin calls are accepted from any origin, with any header and any method.
        /// </summary>
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*")]
        [System.Web.Http.Route("api/LandeTix/UpdateClient")]
        [System.Web.Http.HttpPost]
        public ResponseLogin UpdateClient([FromBody] JObject jsonData)
        {
            // This single connection serves the client lookup, the transaction and the update.
            DataServer MyServer = new MsSQLServer(GST.Core.FWK.DataAccess.DataAccess.DSN);
            ResponseLogin myResponse = new ResponseLogin();
            dynamic Data = jsonData;
            // These required fields are read through dynamic access outside any try block, so an
            // absent field throws here instead of producing a coded response.
            string UserName = Data.UserName.Value;
            ClientOptions ClientOptions;


            string Password = Data.Password.Value;
            string Name = Data.Name.Value;
            string LastName = Data.LastName.Value;
            string Sex = Data.Sex.Value;
            string CBU = Data.Cbu.Value;
            string AliasCBU = Data.AliasCbu.Value;
            string UserPhoto = String.Empty;
            string DocumentFront = String.Empty;
            string DocumentBack = String.Empty;

            // The three images are optional; a missing field throws, the exception is swallowed,
            // and the empty string left behind makes the later image step skip that image.
            try
            {
                UserPhoto = Data.Photo.Value;
            }
            catch { }
            try
            {
                DocumentFront = Data.DocumentFront.Value;
            }
            catch { }
            try
            {
                DocumentBack = Data.DocumentBack.Value;
            }
            catch { }

            GST.Core.Security.Client MyClient;


            try
            {
                // Any exception from loading the client or building its options is reported as
                // code 1.
                MyClient = GST.Core.CasinoOnline.Client.LoadClientUserName(Data.UserName.Value, MyServer);
                ClientOptions = new ClientOptions(MyClient.IdClient);

            }
            catch (Exception)
            {
                myResponse.ResponseCode = 1;
                myResponse.ResponseDesc = "No existe el cliente";
                MyServer.AbortTransaccion();
                return myResponse;
            }

            // A wrong password returns code 3 before any client field has been assigned.
            if (MyClient.PassOk(Password))
            {
            }
            else
            {
                myResponse.ResponseCode = 3;
                myResponse.ResponseDesc = "Clave Erronea";
                MyServer.AbortTransaccion();
                return myResponse;
            }
            MyClient.Name = Name;
            MyClient.LastName = LastName;
            // Convert.ToChar accepts only a one-character string, and the enum takes the numeric
            // code of that character.
            MyClient.Sex = (EnClientSex)Convert.ToChar(Sex);
            MyClient.CBU = CBU;
            MyClient.AliasCBU = AliasCBU;
            if (UserPhoto != string.Empty)
            {
                // Invalid base64 or unreadable image data throws here, outside any catch. The
                // stream stays undisposed because Image.FromStream needs it open for the image's
                // lifetime.
                byte[] bytesPhoto = Convert.FromBase64String(UserPhoto);
                MemoryStream memoryStreamPhoto = new MemoryStream(bytesPhoto);
                MyClient.Photo = System.Drawing.Image.FromStream(memoryStreamPhoto);
            }
            if (DocumentFront != string.Empty)
                {
                    byte[] bytesFront = Convert.FromBase64String(DocumentFront);
                    MemoryStream memoryStreamFront = new MemoryStream(bytesFront);
                    MyClient.DocumentFront = System.Drawing.Image.FromStream(memoryStreamFront);
                }

            if (DocumentBack != string.Empty)
            {
                byte[] bytesBack = Convert.FromBase64String(DocumentBack);
                MemoryStream memoryStreamBack = new MemoryStream(bytesBack);
                MyClient.DocumentBack = System.Drawing.Image.FromStream(memoryStreamBack);
            }



            // The update runs inside a transaction. Any failure aborts it and returns code 2,
            // while success commits before the response is built.
            MyServer.BeginTransaction();
                try
                {
                    MyClient.Update(MyServer, null, null);
                }
                catch
                {
                myResponse.ResponseCode = 2;
                myResponse.ResponseDesc = "Error al modificar";
                MyServer.AbortTransaccion();
                return myResponse;
            }
            MyServer.EndTransaction();


            // Options are read again after the commit; only CanDepositCC is taken from this copy,
            // while the earlier instance is the one marked online.
            ClientOptions UpdatedClientOptions = new ClientOptions(MyClient.IdClient);
            Balance BalanceClient = Balance.Load((short)BalanceTypes.Total, MyClient.IdClient);

            ClientOptions.Online = true;
            ClientOptions.UpdateOnLine();
            myResponse.ResponseCode = 0;
            myResponse.ResponseDesc = "Actualización exitosa.";
            myResponse.IdClient = MyClient.IdClient;
            myResponse.BirthDate = MyClient.BirthDate;
            myResponse.LastName = MyClient.LastName;
            myResponse.Name = MyClient.Name;
            myResponse.Sex = MyClient.Sex.ToString();
            myResponse.Status = MyClient.Status.ToString();
            myResponse.CreateDate = MyClient.CreateDate;
            myResponse.DocumentType = MyClient.DocumentType.IdDocumentType.ToString();
            myResponse.DocumentNumber = MyClient.DocumentNumber;
            myResponse.UserName = MyClient.UserLogin;
            myResponse.Cbu = MyClient.CBU;
            myResponse.AliasCbu = MyClient.AliasCBU;
            // The total balance is formatted with the eu-ES number format, so 1234.5 becomes
            // "1.234,50".
            myResponse.Balance = BalanceClient.Amount.ToString("N", new System.Globalization.CultureInfo("eu-ES"));
            // The boolean option is sent as the string "1" or "0".
            myResponse.CanDepositCC = UpdatedClientOptions.CanDepositCC ? "1" : "0";
            myResponse.Email = MyClient.ContactData.Email;
            // The address fields are read through nested address, town, state and country objects.
            myResponse.AddAddress = MyClient.Address.AddAddress;
            myResponse.AddIdTown = MyClient.Address.Town.IdTown;
            myResponse.AddTown = MyClient.Address.Town.Name;
            myResponse.AddIdState = MyClient.Address.State.IdState;
            myResponse.AddState = MyClient.Address.State.Name;
            myResponse.AddIdCountry = MyClient.Address.CountryAddress.IdCountry;
            myResponse.AddCountry = MyClient.Address.CountryAddress.Name;
            myResponse.AddCP = MyClient.Address.AddPC;
            return myResponse;
        }
    }
}
