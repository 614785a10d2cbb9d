/*
 * Web API endpoints for a client account: login, a status check without a password, acceptance of
 * terms, and balance lookup. Each request builds a new controller, whose constructor reloads the
 * application parameters into Configure before any action reads them. Login and ValidateUserLogin
 * load the client by user name, then check its ClientOptions flags in a fixed order and return the
 * first failing code. Login and AceptTerms also write ClientOptions and ClientNotes. GetBalance
 * merges the total balance with any active bonus into culture-formatted strings.
 */
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using GST.Core.Security;
using Client = GST.Core.Security.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;

namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {
        /// <summary>
        /// Web API creates one controller per request, so this refresh runs every time and the
        /// Configure values read below (attempt limit, creating user, terms text) come from this
        /// load.
        /// </summary>
        public LandeTixController()
        {
            Configure.Refresh(AplicationParameter.LoadAll(GST.Core.Security.IdAplication.LandeTix));
        }
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/Login")]
        [HttpPost]
        public ResponseLogin Login(JObject jsonData)
        {
            // Unlike IP, these two fields are read outside any try block, so the request must
            // carry both UserName and Password.
            string sUserName = (((dynamic)jsonData).UserName.Value);
            string sPassword = (((dynamic)jsonData).Password.Value);

            string sIP = string.Empty;
            try
            {
                // IP is optional: if the field is absent, the dynamic access throws, the catch
                // ignores it, and sIP keeps its initial value.
                sIP = (((dynamic)jsonData).IP.Value);
            }
            catch { }
            ResponseLogin oLoginResult = new ResponseLogin();
            GST.Core.AccessControl.DataServer oDataServer = new GST.Core.AccessControl.MsSQLServer(DataAccess.DSN);
            Client oClient;
            ClientOptions oClientOptions;

            try
            {
                // A failure to load either the client or its options gives InvalidUser with the
                // same text as a wrong password, so both cases look alike to the caller.
                oClient = Client.LoadClientUserName(sUserName);
                oClientOptions = new ClientOptions(oClient.IdClient);
            }
            catch (Exception)
            {
                oLoginResult.ResponseCode = (((int)ResponseLogin.ReturnCode.InvalidUser));
                oLoginResult.ResponseDesc = ("Usuario o contraseña inválido");
                return oLoginResult;
            }
            // A limit of zero or less turns off both the closed-account check and the
            // failed-attempt counting below.
            short shLoginAttempt = Configure.LoguinAttemp;
            if (shLoginAttempt > 0)
            {
                // The closed check runs before the password is verified, so a closed account is
                // refused even with the correct password, and its attempt counter is reset first.
                if (oClientOptions.Closed)
                {
                    LoginAttemptCounter.ResetLoginAttempts(oClient.IdClient);

                    oLoginResult.ResponseCode = ((int)ResponseLogin.ReturnCode.InvalidUserClosed);
                    oLoginResult.ResponseDesc = ("El usuario se encuentra Cerrado por alcanzar el máximo de intentos fallidos para el inicio de sesión, debe reestablecer su contraseña");
                    return oLoginResult;
                }
            }
            if (!oClient.PassOk(sPassword))
            {
                if (shLoginAttempt > 0)
                {
                    // When RegisterFailedLogin returns true, the account is marked Closed and
                    // saved, and the response is InvalidUserClosed instead of InvalidPassword.
                    if (LoginAttemptCounter.RegisterFailedLogin(oClient.IdClient, shLoginAttempt))
                    {
                        oClientOptions.Closed = true;
                        oClientOptions.Update(Configure.UserCreate, oDataServer);

                        oLoginResult.ResponseCode = ((int)ResponseLogin.ReturnCode.InvalidUserClosed);
                        oLoginResult.ResponseDesc = ("Alcanzó el máximo de intentos fallidos para el inicio de sesión, deberá reestablecer su contraseña");
                        return oLoginResult;
                    }
                }
                oLoginResult.ResponseCode = ((int)ResponseLogin.ReturnCode.InvalidPassword);
                oLoginResult.ResponseDesc = ("Usuario o contraseña inválido");
                return oLoginResult;
            }
            // The Active, Bloqued and Disabled checks run only after a correct password, so these
            // states are revealed only to someone who knows it. Each rejection is logged as a
            // client note with the source IP.
            if (!oClientOptions.Active)
            {

                ClientNotes.Insert(oClient.IdClient, "Intento de logueo Usuario Inactivo Plataforma Web, Ip de origen: " + sIP, Configure.UserCreate);
                oLoginResult.ResponseCode = ((int)ResponseLogin.ReturnCode.InvalidUserInactive);
                oLoginResult.ResponseDesc = ("El usuario no se encuentra Activo");
                return oLoginResult;
            }
            if (oClientOptions.Bloqued)
            {
                ClientNotes.Insert(oClient.IdClient, "Intento de logueo Usuario Bloqueado Plataforma Web, Ip de origen: " + sIP, Configure.UserCreate);
                oLoginResult.ResponseCode = ((int)ResponseLogin.ReturnCode.InvalidUserlocked);
                oLoginResult.ResponseDesc = ("El usuario se encuentra Bloqueado");
                return oLoginResult;
            }
            if (oClientOptions.Disabled)
            {

                ClientNotes.Insert(oClient.IdClient, "Intento de logueo Usuario Deshabilitado Plataforma Web, Ip de origen: " + sIP, Configure.UserCreate);
                // Disabled reuses the InvalidUserlocked code, so only ResponseDesc distinguishes
                // it from Bloqued.
                oLoginResult.ResponseCode = ((int)ResponseLogin.ReturnCode.InvalidUserlocked);
                oLoginResult.ResponseDesc = ("El usuario se encuentra Deshabilitado");
                return oLoginResult;
            }
            // A second ClientOptions is loaded for the same client, and only CanDepositCC is read
            // from it below.
            ClientOptions oCliOpt = new ClientOptions(oClient.IdClient);
            GST.Core.CasinoOnline.Balance oBalance = GST.Core.CasinoOnline.Balance.Load((short)BalanceTypes.Total, oClient.IdClient);
            // The client is flagged online before the response is filled, and this happens even
            // when terms are still pending below.
            oClientOptions.Online = (true);
            oClientOptions.UpdateOnLine();
            oLoginResult.ResponseCode = ((int)ResponseLogin.ReturnCode.ValidDate);
            oLoginResult.ResponseDesc = ("Datos validados");
            oLoginResult.IdClient = oClient.IdClient;
            oLoginResult.BirthDate = oClient.BirthDate;
            oLoginResult.LastName = oClient.LastName;
            oLoginResult.Name = oClient.Name;
            oLoginResult.Sex = oClient.Sex.ToString();
            oLoginResult.Status = oClient.Status.ToString();
            oLoginResult.CreateDate = oClient.CreateDate;
            oLoginResult.DocumentType = oClient.DocumentType.IdDocumentType.ToString();
            oLoginResult.DocumentNumber = oClient.DocumentNumber;
            oLoginResult.UserName = oClient.UserLogin;
            // The total balance is formatted with format "N" under the eu-ES culture, the same
            // formatting GetBalance uses.
            oLoginResult.Balance = oBalance.Amount.ToString("N", new System.Globalization.CultureInfo("eu-ES"));
            oLoginResult.Cbu = oClient.CBU;
            oLoginResult.AliasCbu = oClient.AliasCBU;
            oLoginResult.CanDepositCC = oCliOpt.CanDepositCC ? "1" : "0";
            oLoginResult.Email = oClient.ContactData.Email;
            oLoginResult.AddAddress = oClient.Address.AddAddress;
            oLoginResult.AddIdTown = oClient.Address.Town.IdTown;
            oLoginResult.AddTown = oClient.Address.Town.Name;
            oLoginResult.AddIdState = oClient.Address.State.IdState;
            oLoginResult.AddState = oClient.Address.State.Name;
            oLoginResult.AddIdCountry = oClient.Address.CountryAddress.IdCountry;
            oLoginResult.AddCountry = oClient.Address.CountryAddress.Name;
            oLoginResult.AddCP = oClient.Address.AddPC;

            // Pending terms do not fail the login: the code stays ValidDate, but Status becomes
            // "AceptTerms" and ResponseDesc carries the terms text instead of "Datos validados".
            if (!oClientOptions.TermsAccepted)
            {
                oLoginResult.Status = "AceptTerms";
                oLoginResult.ResponseDesc = (Configure.Terms);
                oLoginResult.ResponseCode = (((int)ResponseLogin.ReturnCode.ValidDate));
            }
            // The login note is written on both paths, with or without pending terms.
            ClientNotes.Insert(oClient.IdClient, "Login Plataforma Web, Ip de origen: " + sIP, Configure.UserCreate);
            return oLoginResult;
        }
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/ValidateUserLogin")]
        [HttpPost]
        public ResponseLogin ValidateUserLogin(JObject jsonData)
        {
            Client oClient;
            ClientOptions oClientOptions;
            ResponseLogin oLoginResult = new ResponseLogin();
            try
            {
                oClient = Client.LoadClientUserName(((dynamic)jsonData).UserName.Value);
                oClientOptions = new ClientOptions(oClient.IdClient);
            }
            catch
            {
                oLoginResult.ResponseCode = (((int)ResponseLogin.ReturnCode.InvalidUser));
                oLoginResult.ResponseDesc = ("Usuario inválido");
                return oLoginResult;
            }
            if (!oClientOptions.Active)
            {
                oLoginResult.ResponseCode = ((int)ResponseLogin.ReturnCode.InvalidUserInactive);
                oLoginResult.ResponseDesc = ("El usuario no se encuentra Activo");
                return oLoginResult;
            }
            if (oClientOptions.Bloqued)
            {

                oLoginResult.ResponseCode = ((int)ResponseLogin.ReturnCode.InvalidUserlocked);
                oLoginResult.ResponseDesc = ("El usuario se encuentra Bloqueado");
                return oLoginResult;
            }
            if (oClientOptions.Disabled)
            {

                oLoginResult.ResponseCode = ((int)ResponseLogin.ReturnCode.InvalidUserlocked);
                oLoginResult.ResponseDesc = ("El usuario se encuentra Deshabilitado");
                return oLoginResult;
            }

            oLoginResult.ResponseCode = (((int)ResponseLogin.ReturnCode.ValidDate));
            return oLoginResult;
        }
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/AceptTerms")]
        [HttpPost]
        public ResponseLogin AceptTerms(JObject jsonData)
        {
            GST.Core.AccessControl.DataServer oDataServer = new GST.Core.AccessControl.MsSQLServer(DataAccess.DSN);
            Client oClient;
            ClientOptions oClientOptions;
            ResponseLogin oLoginResult = new ResponseLogin();
            try
            {
                oClient = Client.LoadClientUserName(((dynamic)jsonData).UserName.Value);
                oClientOptions = new ClientOptions(oClient.IdClient);
            }
            catch
            {
                oLoginResult.ResponseCode = (((int)ResponseLogin.ReturnCode.InvalidUser));
                oLoginResult.ResponseDesc = ("Usuario inválido");
                return oLoginResult;
            }

            if (!oClientOptions.TermsAccepted)
            {
                oClientOptions.TermsAccepted = true;
                oClientOptions.Update(Configure.UserCreate, oDataServer);
                ClientNotes.Insert(oClient.IdClient, "Aceptacion de Terminos y Condiciones: " + Configure.Terms, Configure.UserCreate);
            }
            oLoginResult.ResponseCode = (((int)ResponseLogin.ReturnCode.ValidDate));
            return oLoginResult;
        }
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/GetBalance")]
        [HttpPost]
        public ResponseBalance GetBalance(JObject jsonData)
        {
            GST.Core.AccessControl.DataServer oDataServer = new GST.Core.AccessControl.MsSQLServer(DataAccess.DSN);
            ResponseBalance oResponse = new ResponseBalance();
            try
            {
                string sIdClient = ((dynamic)jsonData).IdClient.Value;
                // A missing or non-numeric IdClient throws here and ends in the zeroed response
                // below.
                long idclient = Convert.ToInt64(sIdClient);
                // A false result from IsRequestOfClient is turned into an exception so that it
                // also reaches the catch and the zeroed response.
                if (!IsRequestOfClient(jsonData, idclient, oDataServer))
                    throw new UnauthorizedAccessException();
                System.Globalization.CultureInfo oCultureInfo = new System.Globalization.CultureInfo("eu-ES");
                GST.Core.CasinoOnline.Balance oBalance = GST.Core.CasinoOnline.Balance.Load((short)BalanceTypes.Total, idclient, oDataServer);
                GST.Core.CasinoOnline.MvtBonus oMvtBonus = GST.Core.CasinoOnline.MvtBonus.LoadActive(idclient, oDataServer);
                oResponse.IdClient = idclient;
                oResponse.Real = (oBalance.Amount).ToString("N", oCultureInfo);
                // Casheable is the amount minus the blocked part, or the whole amount when
                // AmountBloqued is null; e.g. Amount 100 and AmountBloqued 30 give 70.
                oResponse.Casheable = ((oBalance.AmountBloqued == null ? oBalance.Amount : (oBalance.Amount - oBalance.AmountBloqued.Value))).ToString("N", oCultureInfo);
                // NoMvt of zero is taken to mean no active bonus: Balance is then the real amount
                // alone and Bonus and PercentDone are zero.
                if (oMvtBonus.NoMvt == 0)
                {
                    oResponse.BonusStatus = ("No disponible");
                    oResponse.Balance = oBalance.Amount.ToString("N", oCultureInfo);
                    oResponse.Bonus = 0.ToString("N", oCultureInfo);
                    oResponse.PercentDone = 0.ToString("N", oCultureInfo);
                }
                else
                {
                    oResponse.BonusStatus = (oMvtBonus.Status.ToString());
                    // With a bonus, Balance is the current bonus plus the real amount; PercentDone
                    // is AmountPlay over AmountFree times 100, e.g. 250 over 1000 gives 25, and it
                    // is zero when AmountFree is zero to avoid dividing by zero.
                    oResponse.Balance = ((oMvtBonus.AmountCurrent + oBalance.Amount)).ToString("N", oCultureInfo);
                    oResponse.Bonus = oMvtBonus.AmountCurrent.ToString("N", oCultureInfo);
                    oResponse.PercentDone = ((oMvtBonus.AmountFree != decimal.Zero ? (oMvtBonus.AmountPlay / oMvtBonus.AmountFree) * 100 : decimal.Zero)).ToString("N", oCultureInfo);
                }
                return oResponse;
            }
            catch { }
            // Any exception in the block above lands here. Every amount becomes the literal
            // "0,00", IdClient becomes 0, and BonusStatus becomes empty, so callers see a zero
            // balance rather than an error.
            oResponse.IdClient = 0;
            oResponse.Balance = "0,00";
            oResponse.Bonus = ("0,00");
            oResponse.Casheable = ("0,00");
            oResponse.Real = ("0,00");
            oResponse.PercentDone = ("0,00");
            oResponse.BonusStatus = string.Empty;
            return oResponse;
        }
        /// <summary>
        /// These are static, so every controller instance and request shares them; each list is
        /// paired with the DateTime declared after it.
        /// </summary>
        private static List<EvolutionTables> lEvolutionTables;
        private static DateTime tEvolutionTables;
        private static List<ResponseGames> lMorePlayed;
        private static DateTime tMorePlayed;
    }
}
