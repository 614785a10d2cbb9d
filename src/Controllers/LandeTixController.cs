/*
 * Provides shared helpers for the LandeTix controller: a daily error log file, a check that a
 * request's credentials belong to a given client id, and the response types its endpoints
 * serialize to JSON. ResponseHelper supplies the ResponseCode/ResponseDesc pair that several
 * response types inherit, and ResponseLogin lists the known codes. ResponseCategories.LoadxGame
 * reads a game's categories from the database and derives image file names from their stored
 * content types. Two static fields hold a thread reference and a lock object shared across the
 * controller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using System.IO;
using GST.Core.FWK.DataAccess;
using GST.Core.AccessControl;
using GST.Core.Security;
using GST.Core.Teller;
using GST.Core.CasinoOnline;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Threading;
using GST.Core.Process;
using System.Drawing.Imaging;
using MercadoPago.Client.Preference;


namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {
        /// <summary>
        /// Appends one line to a per-day file named "LandeTix" + yyyyMMdd + "Error.log", so each
        /// calendar day gets its own file.
        /// </summary>
        public static void AddErrorLog(string Text)
        {
            string FechaString;
            FechaString = "LandeTix" + System.DateTime.Now.ToString("yyyyMMdd") + "Error.log";

            string fileRuta = @"c:\GST\@Logs\APIS";
            try
            {

                // Creates the log directory on first use, so a fresh machine needs no setup.
                if (!(Directory.Exists(fileRuta))) Directory.CreateDirectory(fileRuta);

                // Append mode adds to the end of the day's file; FileShare.ReadWrite lets other
                // writers and readers keep it open at the same time.
                using (var fs = new FileStream(fileRuta + @"\" + FechaString, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    using (var sw = new StreamWriter(fs))
                    {
                        // Each line is a millisecond timestamp, a comma, then the text unchanged,
                        // so text that contains commas or line breaks is not escaped.
                        sw.WriteLine(System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "," + Text);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Logs the full exception text, including its type, message and stack trace.
        /// </summary>
        public static void AddErrorLog(Exception Exc)
        {
            AddErrorLog(Exc.ToString());
        }

        /// <summary>Whether the request's UserName and Password are those of the client idClient.</summary>
        public static bool IsRequestOfClient(JObject jsonData, long idClient, DataServer ds)
        {
            try
            {
                // A missing or null UserName leads to whatever LoadClientUserName does with it;
                // only ClientNotExistException is turned into false, and other exceptions
                // propagate.
                GST.Core.Security.Client oClient = GST.Core.Security.Client.LoadClientUserName((string)jsonData["UserName"], ds);
                // Both conditions must hold: the name must resolve to exactly idClient and the
                // password must pass PassOk, so valid credentials of another client still give
                // false.
                return oClient.IdClient == idClient && oClient.PassOk((string)jsonData["Password"]);
            }
            catch (GST.Core.Security.Exceptions.ClientNotExistException)
            {
                return false;
            }
        }



        #region Entidades

        /// <summary>
        /// Base for responses that report a numeric outcome; ResponseCode defaults to 0, which
        /// callers treat as success.
        /// </summary>
        public class ResponseHelper
        {
            public int ResponseCode { get; set; } = 0;
            public string ResponseDesc { get; set; }
        }

        public class ResponseLogin : ResponseHelper
        {
            /// <summary>
            /// Code 2, which the activation endpoints return for update failures, has no member
            /// here; ValidDate = 0 is the success value.
            /// </summary>
            public enum ReturnCode { ValidDate = 0, InvalidUser = 1, InvalidPassword = 3, InvalidUserInactive = 4, InvalidUserlocked = 5, InvalidUserClosed = 6 }
            public long IdClient { get; set; } = 0;
            public System.DateTime? BirthDate { get; set; }
            public string LastName { get; set; }
            public string Name { get; set; }
            public string Sex { get; set; }
            public string Status { get; set; }
            public System.DateTime? CreateDate { get; set; }
            public string DocumentType { get; set; }
            public string DocumentNumber { get; set; }
            public string UserName { get; set; }
            public string Balance { get; set; }
            public string Cbu { get; set; }
            public string AliasCbu { get; set; }
            public string CanDepositCC { get; set; }
            public string Email { get; set; }
            public string AddAddress { get; set; }
            /// <summary>
            /// Town, state and country ids are short, so values above 32767 cannot be held.
            /// </summary>
            public short AddIdTown { get; set; }
            public string AddTown { get; set; }
            public short AddIdState { get; set; }
            public string AddState { get; set; }
            public short AddIdCountry { get; set; }
            public string AddCountry { get; set; }
            public string AddCP { get; set; }
        }

        public class ResponseBalance
        {
            public long IdClient { get; set; } = 0;
            public string Balance { get; set; }
            public string Real { get; set; }
            public string Bonus { get; set; }
            public string Casheable { get; set; }
            public string PercentDone { get; set; }
            public string BonusStatus { get; set; }
        }

        public class ResponseBonos
        {
            public int NoMvt { get; set; }
            public string Name { get; set; }
            public string DateStart { get; set; }
            public string Amount { get; set; }
            public string PercentDone { get; set; }
            public string Terms { get; set; }
            public bool MayCancel { get; set; }
            public string Status { get; set; }
        }

        /// <summary>
        /// Carries the same code and description as ResponseHelper without inheriting from it, plus
        /// the id of the created client.
        /// </summary>
        public class ResponseCreate
        {
            public int ResponseCode { get; set; } = 0;
            public string ResponseDesc { get; set; }
            public long IdClient { get; set; } = 0;
        }

        public class ResponseTax : ResponseHelper
        {
            public short IdTax { get; set; }
            public string Name { get; set; }
            public string ShortName { get; set; }
            public decimal Percentage { get; set; }
            public decimal TaxBase { get; set; }
            public decimal ToBuy { get; set; }
            /// <summary>
            /// Monetary and percentage fields here are decimals, unlike the string-formatted
            /// amounts in the other response types.
            /// </summary>
            public decimal TaxValue { get; set; }
        }

        /// <summary>
        /// Has the same two fields as ResponseHelper but is a separate type, so it cannot be used
        /// where a ResponseHelper is expected.
        /// </summary>
        public class ResponseMP
        {
            public int ResponseCode { get; set; } = 0;
            public string ResponseDesc { get; set; }
        }

        public class ResponseClientPayTrans
        {
            public string Msg { get; set; }
            public string Status { get; set; }
        }

        public class ResponseClientMvt
        {
            public string TsMvt { get; set; }
            public string Duration { get; set; }
            public string Manufacturer { get; set; }
            public string Game { get; set; }
            public string Bet { get; set; }
            public string Paid { get; set; }
            public string GamesPlayed { get; set; }
            public string Amount { get; set; }
            public string InitBalance { get; set; }
            public string EndBalance { get; set; }
        }

        public class ResponseClientMvtSport
        {
            public string IdBet { get; set; }
            public string TsMvt { get; set; }
            public string TsMvtPago { get; set; }
            public string Estado { get; set; }
            public string Apuesta { get; set; }
            public string Bet { get; set; }
            public string Paid { get; set; }
            public string InitBalance { get; set; }
        }

        public class ResponseClientOp
        {
            public string TsMvt { get; set; }
            public string NoMvtGame { get; set; }
            public string Amount { get; set; }
            public string InitBalance { get; set; }
            public string EndBalance { get; set; }
            public string Operation { get; set; }
            public string Status { get; set; }
        }

        public class ResponseCountry
        {
            public int Code { get; set; }
            public string Desc { get; set; }
            /// <summary>
            /// Lets a list response mark one country as preselected; false unless set.
            /// </summary>
            public bool Default { get; set; } = false;
        }

        public class ResponseState
        {
            public int Code { get; set; }
            public string Desc { get; set; }
        }

        public class ResponseCity
        {
            public int Code { get; set; }
            public string Desc { get; set; }
        }

        public class MercadoPagoResponse
        {
            public string PreferenceId { get; set; }
            public string Url { get; set; }
            public string UrlSandbox { get; set; }
        }

        /// <summary>
        /// Carries the payment preference twice, in ResponseMP and in data, with its own lowercase
        /// status and message beside the inherited code and description.
        /// </summary>
        public class ResponseMPHelper : ResponseHelper
        {
            public MercadoPagoResponse ResponseMP { get; set; } = null;
            public int status { get; set; }
            public string message { get; set; }
            public MercadoPagoResponse data { get; set; }
        }

        public class ResponseGames
        {
            public int IdMachine { get; set; }
            public string Name { get; set; }
            public string Manufacturer { get; set; }
            public string IntegratorGameId { get; set; }
            public string Description { get; set; }
            public string imagen { get; set; }
            public string ContentType { get; set; }
            public string Integrator { get; set; }
            public bool Liked { get; set; } = false;
            public string Features { get; set; }
            public string BetLimits { get; set; }
            public string Dealer { get; set; }
            public string Players { get; set; }
            public string imagen2 { get; set; }
            public string imagen3 { get; set; }
            /// <summary>
            /// Filled per game, for example by ResponseCategories.LoadxGame.
            /// </summary>
            public List<ResponseCategories> Categories { get; set; }
        }

        public class ResponseCategories
        {
            public int IdCategory { get; set; }
            public string Name { get; set; }
            public string ShortName { get; set; }
            /// <summary>
            /// Holds the database value as text, not as a bool.
            /// </summary>
            public string IsLive { get; set; }
            public string imagen { get; set; }
            public string Type { get; set; }

            /// <summary>
            /// Returns one entry per category row linked to the game; an id with no links yields an
            /// empty list, not null.
            /// </summary>
            public static List<ResponseCategories> LoadxGame(int IdGame)
            {
                // Opens its own server object on each call rather than joining a caller's
                // connection or transaction.
                var DatabaseServer = new MsSQLServer(DataAccess.DSN);
                List<ResponseCategories> Resp = new List<ResponseCategories>();
                ResponseCategories categorias;
                // The integer id is formatted straight into the WHERE clause; the SELECT * join
                // returns the columns of both tables.
                using (var drGames = DatabaseServer.GetReaderSQL("SELECT * FROM LANDETIX_GameCategory ogc INNER JOIN LANDETIX_Categories oc ON ogc.IdCategory = oc.IdCategory " +
                    String.Format("WHERE ogc.IdMachine={0}", IdGame)))
                {
                    // The reader is disposed by the using block once all rows are read or an
                    // exception escapes.
                    while (drGames.Read())
                    {
                        categorias = new ResponseCategories();
                        categorias.IdCategory = System.Convert.ToInt32(drGames["IdCategory"]);
                        categorias.Name = (drGames["Name"]).ToString();
                        categorias.ShortName = (drGames["ShortName"]).ToString();
                        categorias.IsLive = (drGames["IsLiveGame"]).ToString();
                        categorias.Type = (drGames["Type"]).ToString();

                        // The image name is the category id plus an extension picked by MIME type:
                        // id 12 with "image/png" gives "12.png".
                        switch (drGames["ContentType"] as string)
                        {
                            case "image/jpeg":
                                categorias.imagen = categorias.IdCategory.ToString() + ".jpg";
                                break;
                            case "image/png":
                                categorias.imagen = categorias.IdCategory.ToString() + ".png";
                                break;
                            case "image/gif":
                                categorias.imagen = categorias.IdCategory.ToString() + ".gif";
                                // Any other content type, or a null one, leaves imagen null.
                                break;
                        }

                        Resp.Add(categorias);
                    }
                }
                return Resp;
            }
        }

        public class ResponseBanners
        {
            public string Name { get; set; }
            public string imagen { get; set; }
            public string ContentType { get; set; }
            public string URL { get; set; }
        }

        #endregion
        #region Multithreading
        /// <summary>
        /// Static, so a single thread reference is shared by every controller instance and request.
        /// </summary>
        public static System.Threading.Thread HiloMesas = null;
        /// <summary>
        /// Static and readonly, so all instances lock on the same object.
        /// </summary>
        private static readonly object lockObject = new object();
        #endregion
    }
}
