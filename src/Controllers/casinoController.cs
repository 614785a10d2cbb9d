/*
 * Receives wallet callbacks from several casino game providers and launches their games. Each
 * provider's request format is turned into balance changes and game movements on the client's
 * total balance. The CT callback parses a JSON envelope and hands the inner payload to one private
 * handler per command. The WAC callback checks an HMAC-signed token in an XML message and updates
 * the balance inline, while Groove, Evolution, Altenar and Vibra requests go to their own
 * interface classes. All callbacks except WAC run between StartLock and EndLock on one static
 * Lock, so they are handled one at a time in the process. StartGame picks a launcher by the game's
 * integrator short name and returns that provider's launch URL.
 */
using GST.Core.CasinoOnline;
using GST.Core.Process;
using GST.Core.Teller;
using GST.Core.Security;
using Client = GST.Core.Security.Client;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using static GST.Core.CasinoOnline.InterfazCT;
using System.Xml.Linq;

namespace PriraLia.Controllers
{
	public class casinoController : ApiController
	{
		/// <summary>
		/// Holds the Evolution login response between GetResponse and reading its stream in
		/// EvolutionRedirect. Web API creates a controller per request, so it starts as null on
		/// each call.
		/// </summary>
		HttpWebResponse httpResponse;

        /// <summary>
        /// Static, so every controller instance and every request shares this one flag. Each caller
        /// of StartLock waits for whichever request currently holds it.
        /// </summary>
        public static Lock oLock = new Lock();
        /// <summary>
        /// A polling mutual-exclusion flag. StartLock spins until the flag is free and EndLock
        /// clears it. It does not track which caller holds it.
        /// </summary>
        public class Lock
        {
            /// <summary>
            /// 0 means free and 1 means held. It is only read or written inside lock (LockLock), so
            /// the check and the set in StartLock happen as one step.
            /// </summary>
            private int Contador;
            private readonly object LockLock = new object();

            public Lock()
            {
                Contador = 0;
            }
            /// <summary>
            /// Makes one attempt to take the flag under the monitor. If the flag is held, it polls
            /// with short random sleeps until the flag reads 0, then sets it to 1 for this caller.
            /// Returns how many milliseconds the wait took.
            /// </summary>
            public long StartLock()
            {
                bool Locked = false;
                // A new Random is made on each call. Next(2, 6) gives 2, 3, 4 or 5 milliseconds,
                // which spreads out competing waiters.
                Random r = new Random();
                System.Diagnostics.Stopwatch CallTime = new System.Diagnostics.Stopwatch();
                CallTime.Restart();
                lock (LockLock)
                {
                    // The first attempt: a free flag is claimed at once and the loop below is
                    // skipped.
                    if (Contador != 0)
                        Locked = true;
                    else
                        Contador = 1;
                }
                // Each pass sleeps outside the monitor, so the holder can enter EndLock while this
                // caller waits.
                while (Locked)
                {
                    Thread.Sleep(r.Next(2, 6));
                    lock (LockLock)
                    {
                        // Besides a free flag, the wait also ends once the stopwatch passes
                        // 100000000 ms (about 27.8 hours). In that case the flag is taken even
                        // though another caller still holds it.
                        if ((Contador == 0) || (CallTime.ElapsedMilliseconds > 100000000))
                        {
                            Locked = false;
                            Contador = 1;
                        }
                    }
                }
                // Callers log this value as IdCalltime. It is typically 0 when the flag was free
                // on the first try.
                return CallTime.ElapsedMilliseconds;
            }


            /// <summary>
            /// Clears the flag no matter who set it. Every StartLock must be followed by exactly
            /// one EndLock on every path, or later callers wait until the 100000000 ms takeover.
            /// </summary>
            public void EndLock()
            {
                lock (LockLock)
                {
                    Contador = 0;
                }

            }

        }

        /// <summary>
        /// CT wallet callback. The outer JSON carries payload_json as a string, and that string's
        /// command selects a handler. Returns the handler's response as JSON, or null when the
        /// command is unknown or a handler throws.
        /// </summary>
        [Route("api/casino/callbackCT")]
		[HttpPost]
		public JObject Ejecutar(JObject jsonData)
		{
            long IdCalltime = 0;
            System.Diagnostics.Stopwatch CallTime = new System.Diagnostics.Stopwatch();
            CallTime.Restart();
            string icasino_token = jsonData.Value<string>("icasino_token");
            string checksum = jsonData.Value<string>("checksum");
            string api_key = jsonData.Value<string>("api_key");
            // payload_json is itself JSON text, so it is parsed a second time, for example
            // {"payload_json":"{\"command\":\"get_account_balance\",...}"}. If it is absent or
            // malformed, Parse throws here, before the lock is taken and outside the try below.
            string raw_data = jsonData.Value<string>("payload_json");
            JObject payload = JObject.Parse(raw_data);
            JObject Result = null;
            string Command = payload.Value<string>("command");


            // The lock is taken only after parsing. Each of the three return paths below releases
            // it exactly once.
            IdCalltime = oLock.StartLock();

            try
            {
                // Logs the request before dispatch. This first call passes the elapsed time and 0,
                // while the later log calls pass IdCalltime and the elapsed time.
                GST.Core.CasinoOnline.Logger.AddLogCT(Command + " -           " + payload.ToString(Newtonsoft.Json.Formatting.None), CallTime.ElapsedMilliseconds,0);

                // Any command not listed leaves Result null, which ends in the "No procesado!" log
                // and a null reply.
                switch (Command)
                {
                    case "get_account_balance":
                        {
                            InterfazCT.Get_account_balance_Response data = get_account_balance(payload);
                            Result = JObject.FromObject(data);
                            break;
                        }
                    case "add_account_game_bet":
                        {

                            InterfazCT.Add_account_game_bet_Response data = add_account_game_bet(payload);
                            Result = JObject.FromObject(data);
                            break;
                        }
                    case "add_account_game_win":
                        {

                            InterfazCT.Add_account_game_win_Response data = add_account_game_win(payload);
                            Result = JObject.FromObject(data);
                            break;
                        }

                    case "add_account_game_bet_and_win":
                        {

                            InterfazCT.Add_account_game_bet_and_win_Response data = add_account_game_bet_and_win(payload);
                            Result = JObject.FromObject(data);
                            break;
                        }

                    case "cancel":
                        {
                            InterfazCT.Cancel_Response data = cancel(payload);
                            Result = JObject.FromObject(data);
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                // Exceptions from a handler's parsing land here, such as a bad account_id split.
                // So do Ejecutar's own serialization errors. They are logged, the lock is
                // released, and null is returned.
                GST.Core.CasinoOnline.Logger.AddLogCT(e.ToString(), IdCalltime, CallTime.ElapsedMilliseconds);
                oLock.EndLock();
                return null;
            }

            // A non-null Result means a handler ran to the end. This covers handler replies with
            // response_code "error", which are still returned as data.
            if (Result != null)
            {
                GST.Core.CasinoOnline.Logger.AddLogCT(Command + " - Response: " + Result.ToString(Newtonsoft.Json.Formatting.None), IdCalltime, CallTime.ElapsedMilliseconds);
                oLock.EndLock();
                return Result;
            }

            GST.Core.CasinoOnline.Logger.AddLogCT(Command + " - No procesado!", IdCalltime, CallTime.ElapsedMilliseconds);
            oLock.EndLock();

            return null;
        }


        /// <summary>
        /// Read-only balance query with no transaction. The client id is the second dash-separated
        /// part of account_id: "A-42" gives 42, which matches the IdCliente form that CTStartGame
        /// sends to CT. An account_id without a dash throws, and Ejecutar catches it.
        /// </summary>
        private InterfazCT.Get_account_balance_Response get_account_balance(JObject payload_json)
		{
            DataServer _ds = new MsSQLServer(DataAccess.DSN);


            InterfazCT.Get_account_balance Data = new InterfazCT.Get_account_balance();
            InterfazCT.Get_account_balance_Response Response = new InterfazCT.Get_account_balance_Response();

            Data.Parse(payload_json);
            string[] ID = Data.account_id.Split('-');
            Int64 IdClient = Convert.ToInt64(ID[1]);
            // Loads the client's Total balance type, the same balance the bet, win and cancel
            // handlers change.
            Balance Saldo = Balance.Load((short)BalanceTypes.Total, IdClient, _ds);

            Response.response_code = "ok";
            Response.response_message = "ok";
            // Turns units into integer cents. Convert.ToInt32 on a decimal rounds to the nearest
            // value, with ties going to the even one: 12.345 becomes 1234.5 and then 1234.
            Response.totalbalance = Convert.ToInt32(Saldo.Amount * 100);
            Response.currency = "ARS";

            return Response;
        }

        /// <summary>
        /// Debits a bet. Data.Parse fills the request fields and RD (client, game, session and
        /// provider ids). The balance change and the movement row are written in one transaction,
        /// and if either throws the transaction is aborted and an error reply with zeroed fields is
        /// returned.
        /// </summary>
        private Add_account_game_bet_Response add_account_game_bet(JObject payload_json)
		{
            DataServer _ds = new MsSQLServer(DataAccess.DSN);
            InterfazCT.Add_account_game_bet_Response Response = new InterfazCT.Add_account_game_bet_Response();
            InterfazCT.Add_account_game_bet Data = new InterfazCT.Add_account_game_bet();
            Balance Balance;
            RequestData RD = new RequestData();
            MvtGame Mvt = new MvtGame();

            // Parsing happens before BeginTransaction and outside the try. A parse failure
            // therefore opens no transaction and reaches Ejecutar's catch instead of the error
            // reply.
            Data.Parse(payload_json, ref RD);



            _ds.BeginTransaction();

            try
            {
                Balance = Balance.Load((short)BalanceTypes.Total, RD.IdClient, _ds);
                // Mvt.Balance keeps the total from before the change. The next line then replaces
                // Balance.Amount with the signed change that UpdateGame applies: amount 250 cents
                // becomes -2.50.
                Mvt.Balance = Balance.Amount;
                Balance.Amount = -(decimal)Data.amount / 100;
                Balance.TSMvt = DateTime.Now;
                Balance.UpdateGame(_ds);

                // The movement records the bet as a positive 2.50 for amount 250, tagged with
                // operation code 1000.
                Mvt.Amount = (decimal)Data.amount / 100;
                Mvt.IdClient = RD.IdClient;
                Mvt.IdCasino = Configure.IdCasino;
                // The movement's CasinoID is the game id prefixed with "CT-", for example "CT-17".
                Mvt.CasinoID = string.Format("CT-{0}", RD.IdGame);
                Mvt.IdOperation = 1000;
                Mvt.IdSession = RD.IdSession;
                Mvt.ProviderGameplayId = RD.Provider_gameplay_id.ToString();
                Mvt.ProviderSessionId = RD.Provider_session_id.ToString();
                Mvt.ProviderTransaccionId = RD.Provider_transaction_id.ToString();
                // Create runs after UpdateGame inside the same transaction. If it throws, the
                // balance update is rolled back with it.
                Mvt.Create(_ds);


            }
            catch (Exception)
            {
                _ds.AbortTransaccion();
                Response.response_code = "error";
                Response.response_message = "Error en transaccion";
                Response.totalbalance = 0;
                Response.currency = "ARS";
                Response.cash_amount_spent_cents = 0;
                Response.bonus_amount_spent_cents = 0;

                return Response;
            }

            // Committed only after both writes succeed.
            _ds.EndTransaction();

            Response.response_code = "ok";
            Response.response_message = "ok";
            // Reports Balance.Amount as it stands after UpdateGame, converted to cents with the
            // same rounding as get_account_balance.
            Response.totalbalance = Convert.ToInt32(Balance.Amount * 100);
            Response.currency = "ARS";
            // Echoes the requested cents unchanged. None of the bet is ever reported as bonus
            // money.
            Response.cash_amount_spent_cents = Data.amount;
            Response.bonus_amount_spent_cents = 0;

            return Response;
        }

        /// <summary>
        /// Credits a win together with any jackpot: amount 1000 and jp_amount 500 give a +15.00
        /// change. It writes one 10.00 movement with code 1050, then a separate 5.00 jackpot
        /// movement when jp_amount is positive.
        /// </summary>
        private Add_account_game_win_Response add_account_game_win(JObject payload_json)
		{

            DataServer _ds = new MsSQLServer(DataAccess.DSN);
            InterfazCT.Add_account_game_win_Response Response = new InterfazCT.Add_account_game_win_Response();
            InterfazCT.Add_account_game_win Data = new InterfazCT.Add_account_game_win();
            Balance Balance;
            RequestData RD = new RequestData();
            MvtGame Mvt = new MvtGame();

            Data.Parse(payload_json, ref RD);



            _ds.BeginTransaction();

            try
            {
                Balance = Balance.Load((short)BalanceTypes.Total, RD.IdClient, _ds);
                Mvt.Balance = Balance.Amount;
                // The balance change includes the jackpot, but the first movement below records
                // only the base amount.
                Balance.Amount = (decimal)(Data.amount + Data.jp_amount) / 100; ;
                Balance.TSMvt = DateTime.Now;
                Balance.UpdateGame(_ds);

                // The base win movement excludes the jackpot, which gets its own row further down.
                Mvt.Amount = (decimal)Data.amount / 100;
                Mvt.IdClient = RD.IdClient;
                Mvt.IdCasino = Configure.IdCasino;
                Mvt.CasinoID = string.Format("CT-{0}", RD.IdGame);
                Mvt.IdOperation = 1050;
                Mvt.IdSession = RD.IdSession;
                Mvt.ProviderGameplayId = RD.Provider_gameplay_id.ToString();
                Mvt.ProviderSessionId = RD.Provider_session_id.ToString();
                Mvt.ProviderTransaccionId = RD.Provider_transaction_id.ToString();
                Mvt.Create(_ds);


                // The jackpot row reuses Mvt, so client, game, session and provider ids carry
                // over. Jackpot levels 1 to 5 map to codes 1051 to 1055. Any other level keeps
                // code 1050 from the row before.
                if (Data.jp_amount > 0)
                {
                    Mvt.Amount = (decimal)Data.jp_amount / 100;
                    switch (Data.jp_level)
                    {
                        case 1:
                            Mvt.IdOperation = 1051;                           
                            break;

                        case 2:
                            Mvt.IdOperation = 1052;
                            break;

                        case 3:
                            Mvt.IdOperation = 1053;
                            break;

                        case 4:
                            Mvt.IdOperation = 1054;
                            break;

                        case 5:
                            Mvt.IdOperation = 1055;
                            break;
                    }
                    // The second Create inserts a new row with the jackpot amount, inside the same
                    // transaction as the first.
                    Mvt.Create(_ds);
                }

            }
            catch (Exception)
            {
                _ds.AbortTransaccion();
                Response.response_code = "error";
                Response.response_message = "Error en transaccion";
                Response.totalbalance = 0;
                Response.currency = "ARS";
                Response.cash_amount_spent_cents = 0;
                Response.bonus_amount_spent_cents = 0;

                return Response;
            }

            _ds.EndTransaction();
            Response.response_code = "ok";
            Response.response_message = "ok";
            Response.totalbalance = Convert.ToInt32(Balance.Amount * 100);
            Response.currency = "ARS";
            // Spent fields are always 0 for a win.
            Response.cash_amount_spent_cents = 0;
            Response.bonus_amount_spent_cents = 0;

            return Response;
        }

        /// <summary>
        /// Settles a bet and a win in one call. The balance moves by the net (win - bet) / 100: bet
        /// 200 and win 500 give +3.00. Two movements are still recorded, 2.00 with code 1000 and
        /// 5.00 with code 1050, both with the same provider ids.
        /// </summary>
        private Add_account_game_bet_and_win_Response add_account_game_bet_and_win(JObject payload_json)
		{
            DataServer _ds = new MsSQLServer(DataAccess.DSN);
            InterfazCT.Add_account_game_bet_and_win_Response Response = new InterfazCT.Add_account_game_bet_and_win_Response();
            InterfazCT.Add_account_game_bet_and_win Data = new InterfazCT.Add_account_game_bet_and_win();
            Balance Balance;
            RequestData RD = new RequestData();
            MvtGame Mvt = new MvtGame();

            Data.Parse(payload_json, ref RD);



            _ds.BeginTransaction();

            try
            {
                Balance = Balance.Load((short)BalanceTypes.Total, RD.IdClient, _ds);
                Mvt.Balance = Balance.Amount;
                // A single UpdateGame applies the net amount. A win smaller than the bet gives a
                // negative change.
                Balance.Amount = (decimal)(-Data.bet_amount + Data.win_amount) / 100; ;
                Balance.TSMvt = DateTime.Now;
                Balance.UpdateGame(_ds);



                Mvt.Amount = (decimal)Data.bet_amount / 100;
                Mvt.IdClient = RD.IdClient;
                Mvt.IdCasino = Configure.IdCasino;
                Mvt.CasinoID = string.Format("CT-{0}", RD.IdGame);
                Mvt.IdOperation = 1000;
                Mvt.IdSession = RD.IdSession;
                Mvt.ProviderGameplayId = RD.Provider_gameplay_id.ToString();
                Mvt.ProviderSessionId = RD.Provider_session_id.ToString();
                Mvt.ProviderTransaccionId = RD.Provider_transaction_id.ToString();
                Mvt.Create(_ds);


                // The second row reuses Mvt. Only Amount and IdOperation end up different from the
                // bet row.
                Mvt.Amount = (decimal)Data.win_amount / 100;
                Mvt.IdClient = RD.IdClient;
                Mvt.IdCasino = Configure.IdCasino;
                Mvt.CasinoID = string.Format("CT-{0}", RD.IdGame);
                Mvt.IdOperation = 1050;
                Mvt.IdSession = RD.IdSession;
                Mvt.ProviderGameplayId = RD.Provider_gameplay_id.ToString();
                Mvt.ProviderSessionId = RD.Provider_session_id.ToString();
                Mvt.ProviderTransaccionId = RD.Provider_transaction_id.ToString();
                Mvt.Create(_ds);

            }
            catch (Exception)
            {
                _ds.AbortTransaccion();
                Response.response_code = "error";
                Response.response_message = "Error en transaccion";
                Response.totalbalance = 0;
                Response.currency = "ARS";
                Response.cash_amount_spent_cents = 0;
                Response.bonus_amount_spent_cents = 0;

                return Response;
            }

            _ds.EndTransaction();
            Response.response_code = "ok";
            Response.response_message = "ok";
            Response.totalbalance = Convert.ToInt32(Balance.Amount * 100);
            Response.currency = "ARS";
            // Only the bet cents are reported as spent, not the net.
            Response.cash_amount_spent_cents = Data.bet_amount;
            Response.bonus_amount_spent_cents = 0;

            return Response;
        }

        /// <summary>
        /// Credits the cancelled amount back to the balance and records a movement with the
        /// negative amount under code 1000. For amount 250 the balance gets +2.50 and the movement
        /// shows -2.50.
        /// </summary>
        private InterfazCT.Cancel_Response cancel(JObject payload_json)
        {
            DataServer _ds = new MsSQLServer(DataAccess.DSN);
            InterfazCT.Cancel_Response Response = new InterfazCT.Cancel_Response();
            InterfazCT.Cancel Data = new InterfazCT.Cancel();
            Balance Balance;
            RequestData RD = new RequestData();
            MvtGame Mvt = new MvtGame();

            Data.Parse(payload_json, ref RD);

            _ds.BeginTransaction();

            try
            {
                Balance = Balance.Load((short)BalanceTypes.Total, RD.IdClient, _ds);
                Mvt.Balance = Balance.Amount;
                // The change is positive, the opposite sign of the bet handler's change.
                Balance.Amount = (decimal)(Data.amount) / 100; ;
                Balance.TSMvt = DateTime.Now;
                Balance.UpdateGame(_ds);

                // The negative movement amount offsets the positive bet row recorded with the same
                // code.
                Mvt.Amount = -(decimal)Data.amount / 100;
                Mvt.IdClient = RD.IdClient;
                Mvt.IdCasino = Configure.IdCasino;
                Mvt.CasinoID = string.Format("CT-{0}", RD.IdGame);
                Mvt.IdOperation = 1000;
                Mvt.IdSession = RD.IdSession;
                Mvt.ProviderGameplayId = RD.Provider_gameplay_id.ToString();
                Mvt.ProviderSessionId = RD.Provider_session_id.ToString();
                Mvt.ProviderTransaccionId = RD.Provider_transaction_id.ToString();
                Mvt.Create(_ds);


            }
            catch (Exception)
            {
                _ds.AbortTransaccion();
                Response.response_code = "error";
                Response.response_message = "Error en transaccion";
                Response.totalbalance = 0;
                // This response type gets no spent-amount fields here, unlike the bet and win
                // handlers.
                Response.currency = "ARS";

                return Response;
            }

            _ds.EndTransaction();
            Response.response_code = "ok";
            Response.response_message = "ok";
            Response.totalbalance = Convert.ToInt32(Balance.Amount * 100);
            Response.currency = "ARS";

            return Response;
        }



        /// <summary>
        /// WAC callback. Reads an XML message, checks the token's HMAC signature, blocks older
        /// sessions for some methods, then runs the method against the client's balance in a
        /// transaction. Every handled path returns an XML message/result element with success 1 or
        /// 0 and, on failure, an error text and code. This endpoint does not take oLock.
        /// </summary>
        [Route("api/casino/callbackWAC")]
        [HttpPost]
        public XElement EjecutarWAC(HttpRequestMessage request)
        {


            string metodo;
            string token;
            string clave;
            string hmac;
            XmlDocument doc = new XmlDocument();
            string[] hmac_args;
            Int64 IdClient;
            string ID_Session;
            string hmac_horatiempo;

            DataServer _ds = new MsSQLServer(DataAccess.DSN);


            // With no resolver, XmlDocument does not fetch external DTDs or entities that the
            // incoming document refers to.
            doc.XmlResolver = null;
            // .Result blocks this thread until the request body stream is ready.
            doc.Load(request.Content.ReadAsStreamAsync().Result);
            // The XPath is relative to the document node, so it matches only a root element named
            // message. The loop runs at most once, and any other root name skips it and returns
            // null.
            XmlNodeList nodes = doc.SelectNodes("message");
            foreach (XmlNode node in nodes)
            {
                // Detrmina el metodo a ejecutar
                metodo = node.SelectSingleNode("method").Attributes["name"].Value;
                //detremima el usuario y clave
                clave = node.SelectSingleNode("method").SelectSingleNode("credentials").Attributes["login"].Value;
                hmac = node.SelectSingleNode("method").SelectSingleNode("credentials").Attributes["password"].Value;
                // Determina el token de operacion
                token = node.SelectSingleNode("method").SelectSingleNode("params").SelectSingleNode("token").Attributes["value"].Value;
                // The token has four dash-separated parts, for example "X-42-7-<signature>": part
                // 1 is the client id (42), part 2 the session (7), and part 3 the signature. A
                // token with fewer parts throws here, outside any try.
                hmac_args = token.Split('-');
                IdClient = Convert.ToInt64(hmac_args[1]);
                ID_Session = hmac_args[2];

                // Rebuilds the first three parts, "X-42-7" in the example, as the text that was
                // signed.
                hmac_horatiempo = string.Format("{0}-{1}-{2}",hmac_args[0], hmac_args[1], hmac_args[2]);

                // Preparo para hashear
                System.Text.Encoding encoding = System.Text.Encoding.UTF8;
                byte[] keyByte = encoding.GetBytes("WAC_HMAC_KEY_PLACEHOLDER");
                HMACSHA256 hmacSha256 = new HMACSHA256(keyByte);
                // HMAC-SHA256 over the UTF-8 bytes of that text, keyed with the literal above. The
                // result is Base64 encoded and compared ordinally with the fourth part. Base64
                // never contains '-', so the split cannot cut the signature apart.
                byte[] HMACSHA256Bytes = hmacSha256.ComputeHash(encoding.GetBytes(hmac_horatiempo));
                // After ComputeHash, Hash holds the same bytes as HMACSHA256Bytes.
                string base64String = Convert.ToBase64String(hmacSha256.Hash, 0, hmacSha256.Hash.Length);

                // A bad signature is rejected with code 101 before any database access.
                if (hmac_args[3] != base64String)
                {
                    GST.Core.CasinoOnline.Logger.AddLogWAC(string.Format("Firma Erronea:  Recibido : {0}", hmac_args[3]));
                    var oXML = new XElement("message",
                          new XElement("result",
                              new XAttribute("name", metodo),
                              new XAttribute("success", 0),
                              new XElement("returnset",
                                  new XElement("error", new XAttribute("value", "Token Invalido")),
                                  new XElement("errorCode", new XAttribute("value", 101)))));
                    return oXML;
                }
                // Any exception in the session check, including a non-numeric session part,
                // returns code -1 and opens no transaction.
                try
                {


                    // Asks the stored procedure for the client's latest session. IdClient is an
                    // Int64, so only digits enter the command text.
                    using (SqlDataReader LastTransact = _ds.GetReaderSQL((string.Format("LANDETIX_P_S_LANDETIX_LastTransact {0}",IdClient))))
                    {
                        // With no row, the session check is skipped.
                        if (LastTransact.Read())
                        {
                            int Last_Session = Convert.ToInt32(LastTransact["IdSession"]);
                            // Only getPlayerInfo, getBalance and bet are refused for a session
                            // older than the latest one. For session 7 against latest 9, a bet
                            // gets code 102, while a win, refund or closeRound still goes through.
                            if (Convert.ToInt32(ID_Session) < Last_Session)
                            {
                                GST.Core.CasinoOnline.Logger.AddLogWAC(string.Format("Session Erronea:  Recibido : {0} , Ultima : {1}", ID_Session, Last_Session));
                                if ((metodo== "getPlayerInfo")||(metodo == "getBalance")||(metodo == "bet"))
                                {
                                    GST.Core.CasinoOnline.Logger.AddLogWAC(string.Format("      Paquete rechazado Metodo: {0} , Token : {1}", metodo, token));
                                    var oXML = new XElement("message",
                                        new XElement("result",
                                            new XAttribute("name", metodo),
                                            new XAttribute("success", 0),
                                            new XElement("returnset",
                                                new XElement("error", new XAttribute("value", "Token Expirado")),
                                                new XElement("errorCode", new XAttribute("value", 102)))));
                                    return oXML;
                                }
                            }

                        }
                    }
                }
                catch (Exception)
                {
                    var oXML = new XElement("message",
                        new XElement("result",
                            new XAttribute("name", metodo),
                            new XAttribute("success", 0),
                        new XElement("returnset",
                                new XElement("error", new XAttribute("value", "Error en transaccion")),
                                new XElement("errorCode", new XAttribute("value", -1)))));
                    return oXML;
                }
                // From here on, each case closes the transaction with EndTransaction or
                // AbortTransaccion before it returns.
                _ds.BeginTransaction();
                Balance Balance = Balance.Load((short)BalanceTypes.Total, IdClient, _ds);
                GST.Core.CasinoOnline.Logger.AddLogWAC(string.Format("Metodo: {0} , Token : {1}", metodo, token));

                switch (metodo)
                {
               


                    // Read-only, so it just commits. The (int) cast truncates: 12.349 becomes
                    // 1234.9 and then 1234 cents. The loginName is fixed text.
                    case "getPlayerInfo":
                        _ds.EndTransaction();
                        var oXML_getPlayerInfo = new XElement("message",
                            new XElement("result",
                                new XAttribute("name", "getPlayerInfo"),
                                new XAttribute("success", 1),
                            new XElement("returnset",
                                    new XElement("token", new XAttribute("value", token)),
                                    new XElement("loginName", new XAttribute("value", "Nombre del jugador")),
                                    new XElement("currency", new XAttribute("value", "ARS")),
                                    new XElement("balance", new XAttribute("value", ((int)(Balance.Amount * 100)).ToString())))));

                        return oXML_getPlayerInfo;
                    case "getBalance":

                        // Commits the read-only transaction and replies with the same
                        // truncated-cents balance.
                        _ds.EndTransaction();
                        var oXML_getBalance = new XElement("message",
                            new XElement("result",
                                new XAttribute("name", "getBalance"),
                                new XAttribute("success", 1),
                            new XElement("returnset",
                                    new XElement("token", new XAttribute("value", token)),
                                    new XElement("balance", new XAttribute("value", ((int)(Balance.Amount * 100)).ToString())))));

                        return oXML_getBalance;


                    // Debits a bet. The params are read outside the inner try, so a missing
                    // element throws past every catch in this method.
                    case "bet":


                        string transactionId_bet = node.SelectSingleNode("method").SelectSingleNode("params").SelectSingleNode("transactionId").Attributes["value"].Value;
                        string betAmount = node.SelectSingleNode("method").SelectSingleNode("params").SelectSingleNode("amount").Attributes["value"].Value;
                        string betGameReference = node.SelectSingleNode("method").SelectSingleNode("params").SelectSingleNode("gameReference").Attributes["value"].Value;
                        string betRoundId = node.SelectSingleNode("method").SelectSingleNode("params").SelectSingleNode("roundId").Attributes["value"].Value;


                        GST.Core.CasinoOnline.Logger.AddLogWAC(string.Format("   TransactioId : {0} - Amount : {1} - GameReference : {2} - RoundId : {3}", transactionId_bet, betAmount, betGameReference, betRoundId));

                        // Funds check in units: amount "500" against a balance of 4.00 compares
                        // 5.00 > 4.00 and is refused with code 200. A bet equal to the balance is
                        // allowed.
                        if ((Convert.ToDecimal(betAmount) / 100) > Balance.Amount)
                        {
                            // Nothing has been written yet, so the transaction is closed normally.
                            _ds.EndTransaction();
                            var oXML2 = new XElement("message",
                                new XElement("result",
                                    new XAttribute("name", "bet"),
                                    new XAttribute("success", 0),
                                new XElement("returnset",
                                        new XElement("error", new XAttribute("value", "Saldo Insuficiente")),
                                        new XElement("errorCode", new XAttribute("value", 200)))));
                            return oXML2;

                        }

                        MvtGame mvtBet = new MvtGame();

                        try
                        {
                            mvtBet.Balance = Balance.Amount;
                            // Balance.Amount becomes the negative change, and the movement stores
                            // its negation, so the movement amount is positive.
                            Balance.Amount = -Convert.ToDecimal(betAmount) / 100;
                            mvtBet.Amount = -Balance.Amount;
                            mvtBet.IdClient = IdClient;
                            mvtBet.IdCasino = Configure.IdCasino;
                            mvtBet.CasinoID = string.Format("WAC-{0}", betGameReference);
                            mvtBet.IdOperation = 1000; // Apuesta
                            mvtBet.ProviderTransaccionId = transactionId_bet;
                            mvtBet.ProviderGameplayId = betRoundId;
                            mvtBet.IdSession = Convert.ToInt32(ID_Session);
                            Balance.TSMvt = DateTime.Now;
                            // The balance update comes first and the movement insert second. If
                            // either throws, both are aborted together.
                            Balance.UpdateGame(_ds);
                            mvtBet.Create(_ds);
                        }
                        catch (Exception)
                        {
                            _ds.AbortTransaccion();
                            var oXML = new XElement("message",
                                new XElement("result",
                                    new XAttribute("name", "bet"),
                                    new XAttribute("success", 0),
                                   new XElement("returnset",
                                        new XElement("error", new XAttribute("value", "Error en transaccion")),
                                        new XElement("errorCode", new XAttribute("value", -1)))));
                            return oXML;
                        }

                        _ds.EndTransaction();
                        // transactionId carries alreadyProcessed as a child element, and it is
                        // always "false".
                        var oXML3 = new XElement("message",
                            new XElement("result",
                                new XAttribute("name", "bet"),
                                new XAttribute("success", 1),
                            new XElement("returnset",
                                    new XElement("token", new XAttribute("value", token)),
                                    new XElement("balance", new XAttribute("value", ((int)(Balance.Amount * 100)).ToString())),
                                    new XElement("transactionId", new XAttribute("value", transactionId_bet),
                                        new XElement("alreadyProcessed", new XAttribute("value", "false"))))));
                        return oXML3;

                    // Credits a win. closeRound is parsed with Convert.ToBoolean, which accepts
                    // "true" or "false" in any case and throws otherwise. Here it is only logged.
                    case "win":


                        string transactionId_win = node.SelectSingleNode("method").SelectSingleNode("params").SelectSingleNode("transactionId").Attributes["value"].Value;
                        string winAmount = node.SelectSingleNode("method").SelectSingleNode("params").SelectSingleNode("amount").Attributes["value"].Value;
                        string winGameReference = node.SelectSingleNode("method").SelectSingleNode("params").SelectSingleNode("gameReference").Attributes["value"].Value;
                        string winRoundId = node.SelectSingleNode("method").SelectSingleNode("params").SelectSingleNode("roundId").Attributes["value"].Value;
                        bool closeRound = Convert.ToBoolean(node.SelectSingleNode("method").SelectSingleNode("params").SelectSingleNode("closeRound").Attributes["value"].Value);

                        GST.Core.CasinoOnline.Logger.AddLogWAC(string.Format("   TransactioId : {0} - Amount : {1} - GameReference : {2} - RoundId : {3} - closeRound : {4}"
                            , transactionId_win, winAmount, winGameReference, winRoundId, closeRound));


                        MvtGame mvtWin = new MvtGame();

                        try
                        {
                            mvtWin.Balance = Balance.Amount;
                            // A positive amount is applied with UpdateGame. Zero or a negative
                            // amount writes nothing to the balance and restores Balance.Amount to
                            // the loaded total, but a movement of 0 is still recorded.
                            Balance.Amount = Convert.ToDecimal(winAmount) / 100;
                            if (Convert.ToDecimal(winAmount) > 0)
                            {
                                mvtWin.Amount = Balance.Amount;
                                Balance.UpdateGame(_ds);
                            }
                            else
                            {
                                mvtWin.Amount = 0;
                                Balance.Amount = mvtWin.Balance;
                            }
                            mvtWin.IdClient = IdClient;
                            mvtWin.IdCasino = Configure.IdCasino;
                            mvtWin.CasinoID = string.Format("WAC-{0}", winGameReference);
                            mvtWin.IdOperation = 1050;
                            mvtWin.ProviderTransaccionId = transactionId_win;
                            mvtWin.ProviderGameplayId = winRoundId;
                            mvtWin.IdSession = Convert.ToInt32(ID_Session);
                            // TSMvt is set after the UpdateGame call above, so it does not affect
                            // that write.
                            Balance.TSMvt = DateTime.Now;
                            mvtWin.Create(_ds);
                        }
                        catch (Exception)
                        {
                            _ds.AbortTransaccion();
                            var oXML = new XElement("message",
                                new XElement("result",
                                    new XAttribute("name", "win"),
                                    new XAttribute("success", 0),
                                    new XElement("returnset",
                                        new XElement("error", new XAttribute("value", "Error en transaccion")),
                                        new XElement("errorCode", new XAttribute("value", -1)))));
                            return oXML;
                        }

                        _ds.EndTransaction();
                        var oXML5 = new XElement("message",
                            new XElement("result",
                                new XAttribute("name", "win"),
                                new XAttribute("success", 1),
                            new XElement("returnset",
                                    new XElement("token", new XAttribute("value", token)),
                                    new XElement("balance", new XAttribute("value", ((int)(Balance.Amount * 100)).ToString())),
                                    new XElement("transactionId", new XAttribute("value", transactionId_win),
                                        new XElement("alreadyProcessed", new XAttribute("value", "false")))
                                )));
                        return oXML5;

                    // Credits the refunded amount as a positive change and records it under code
                    // 1050, the same code used for wins. For example, "300" adds 3.00.
                    case "refundTransaction":
                        {

                            string transactionId_refund = node.SelectSingleNode("method").SelectSingleNode("params").SelectSingleNode("transactionId").Attributes["value"].Value;
                            string refundAmount = node.SelectSingleNode("method").SelectSingleNode("params").SelectSingleNode("amount").Attributes["value"].Value;
                            string refundGameReference = node.SelectSingleNode("method").SelectSingleNode("params").SelectSingleNode("gameReference").Attributes["value"].Value;
                            string refundRoundId = node.SelectSingleNode("method").SelectSingleNode("params").SelectSingleNode("roundId").Attributes["value"].Value;
                            string refundedTransactionId = node.SelectSingleNode("method").SelectSingleNode("params").SelectSingleNode("refundedTransactionId").Attributes["value"].Value;

                            GST.Core.CasinoOnline.Logger.AddLogWAC(string.Format("   TransactioId : {0} - Amount : {1} - GameReference : {2} - RoundId : {3}", transactionId_refund, refundAmount, refundGameReference, refundRoundId));


                            MvtGame mvtRefund = new MvtGame();

                            try
                            {
                                mvtRefund.Balance = Balance.Amount;
                                // The chained assignment gives the movement and the balance change
                                // the same positive value.
                                mvtRefund.Amount = Balance.Amount = Convert.ToDecimal(refundAmount) / 100;

                                mvtRefund.IdClient = IdClient;
                                mvtRefund.IdCasino = Configure.IdCasino;
                                mvtRefund.CasinoID = string.Format("WAC-{0}", refundGameReference);
                                mvtRefund.IdOperation = 1050;
                                mvtRefund.ProviderTransaccionId = transactionId_refund;
                                mvtRefund.ProviderGameplayId = refundRoundId;
                                mvtRefund.IdSession = Convert.ToInt32(ID_Session);
                                Balance.TSMvt = DateTime.Now;
                                Balance.UpdateGame(_ds);
                                mvtRefund.Create(_ds);
                            }
                            catch (Exception)
                            {
                                _ds.AbortTransaccion();
                                var oXML = new XElement("message",
                                    new XElement("result",
                                        new XAttribute("name", "refundTransaction"),
                                        new XAttribute("success", 0),
                                        new XElement("returnset",
                                            new XElement("error", new XAttribute("value", "Error en transaccion")),
                                            new XElement("errorCode", new XAttribute("value", -1)))));
                                return oXML;
                            }

                            _ds.EndTransaction();
                            var oXML6 = new XElement("message",
                                new XElement("result",
                                    new XAttribute("name", "refundTransaction"),
                                    new XAttribute("success", 1),
                                new XElement("returnset",
                                        new XElement("token", new XAttribute("value", token)),
                                        new XElement("balance", new XAttribute("value", ((int)(Balance.Amount * 100)).ToString())),
                                        new XElement("transactionId", new XAttribute("value", transactionId_refund),
                                            new XElement("alreadyProcessed", new XAttribute("value", "false")))
                                    )));
                            return oXML6;

                        }



                    // Writes nothing. It commits and reports the balance as loaded at the start of
                    // the request.
                    case "closeRound":

                        string clgameReference = node.SelectSingleNode("method").SelectSingleNode("params").SelectSingleNode("gameReference").Attributes["value"].Value;
                        string clroundId = node.SelectSingleNode("method").SelectSingleNode("params").SelectSingleNode("roundId").Attributes["value"].Value;

                        GST.Core.CasinoOnline.Logger.AddLogWAC(string.Format("   GameReference : {0} - RoundId : {1}", clgameReference, clroundId));

                        _ds.EndTransaction();
                        var oXML_closeRound = new XElement("message",
                                new XElement("result",
                                    new XAttribute("name", "closeRound"),
                                    new XAttribute("success", 1),
                                new XElement("returnset",
                                        new XElement("token", new XAttribute("value", token)),
                                        new XElement("balance", new XAttribute("value", ((int)(Balance.Amount * 100)).ToString())),
                                        new XElement("alreadyProcessed", new XAttribute("value", "false")))));
                        return oXML_closeRound;
                }
                // Any other method name aborts the open transaction, and the loop then ends with a
                // null reply.
                _ds.AbortTransaccion();

            } // nodes
            return null;
        }

        /// <summary>
        /// Builds an upper-case hex string, two characters per byte: {0x0A, 0xFF} gives "0AFF". An
        /// empty array gives "".
        /// </summary>
        private static string ByteToString(byte[] buff)
        {
            string sbinary = "";

            for (int i = 0; i < buff.Length; i++)
                sbinary += buff[i].ToString("X2"); /* hex format */
            return sbinary;
        }


        /// <summary>
        /// Groove callback over GET. Parse reads the query string and returns the command name, and
        /// the matching Interfaz method builds the reply. An unknown command returns null.
        /// </summary>
        [Route("api/casino/callbackGroove/groove")]
        [HttpGet]
        public JObject EjecutarGroove(HttpRequestMessage request)
        {
            InterfazGroove Interfaz = new InterfazGroove();

            string request_para = "";
            JObject ret = null;

            System.Diagnostics.Stopwatch CallTime = new System.Diagnostics.Stopwatch();
            CallTime.Restart();

            string message = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("request");
            // The handler methods below get no arguments. The query reaches them only through this
            // Interfaz instance's Parse call.
            request_para = Interfaz.Parse(request.RequestUri.Query);
            long IdCalltime = 0;

            IdCalltime = oLock.StartLock();

            // {0,4} right-aligns in four characters. IdCalltime, the lock wait time, is printed in
            // both slots here, while the response log puts the elapsed time in the second one.
            GST.Core.CasinoOnline.Logger.AddLogGroove(String.Format("{0,4}/{1,4}-{2}          {3}", IdCalltime, IdCalltime, request_para, request.RequestUri.Query));


            switch (request_para)
            {
                case "getaccount":
                    ret = JObject.FromObject(Interfaz.Getaccount());
                    break;
                case "getbalance":
                    ret = JObject.FromObject(Interfaz.Getbalance());
                    break;
                case "wager":
                    ret = JObject.FromObject(Interfaz.Wager());
                    break;
                case "result":
                    ret = JObject.FromObject(Interfaz.Result());
                    break;
                case "wagerAndResult":
                    ret = JObject.FromObject(Interfaz.WagerAndResult());
                    break;
                case "rollback":
                    ret = JObject.FromObject(Interfaz.Rollback());
                    break;
                default:
                    break;

            }

            // Released before the response is logged, so logging does not hold up the next queued
            // request.
            oLock.EndLock();
            // ret?. prints an empty value when no command matched.
            GST.Core.CasinoOnline.Logger.AddLogGroove(String.Format("{0,4}/{1,4}-{2} Response {3}", IdCalltime, CallTime.ElapsedMilliseconds, request_para, ret?.ToString(Newtonsoft.Json.Formatting.None)));

            return ret;
        }




        /// <summary>
        /// Logs a client into Evolution and redirects the browser to the game entry URL. accountid
        /// is split on '-', for example "P-42-CH" or "P-42-CH-T9": part 1 is the client id, part 2
        /// the channel, and an optional part 3 is used as a table id.
        /// </summary>
        [Route("api/casino/RedirectEvolution")]
        [HttpGet]
        public void EvolutionRedirect(HttpRequestMessage request)
        {

            string Response;

            string cookie="";
            Int64 IdClient;
            string Channel;
            DataServer _ds = new MsSQLServer(DataAccess.DSN);

            string url = request.RequestUri.Query;
            string gameid = HttpUtility.ParseQueryString(url).Get("gameid");
            string sessionid = HttpUtility.ParseQueryString(url).Get("sessionid");
            string accountid = HttpUtility.ParseQueryString(url).Get("accountid");

            // A missing accountid, or one with fewer than three parts, throws here.
            string[] details = accountid.Split('-');
            Channel = details[2];
            if (details.Length >3)
            {
                cookie = details[3];
            }
            IdClient = Convert.ToInt64(details[1]);
            Client client = Client.LoadClientByID(IdClient, _ds);
            GST.Core.CasinoOnline.Games Game = GST.Core.CasinoOnline.Games.Load(Channel, _ds);

            // POST of JSON to the Evolution URL joined with the login path, both taken from
            // Configure.
            var httpWebRequest2 = (HttpWebRequest)WebRequest.Create(string.Format("{0}{1}", Configure.EvolutionUrl, Configure.EvolutionLoginPath));
            httpWebRequest2.ContentType = "application/json";
            httpWebRequest2.KeepAlive = true;
            httpWebRequest2.Method = "POST";

            dynamic jVoucher;
            string EntriesGame;
            // The id sent as player.id keeps only the first two parts, "P-42" in the example.
            accountid = string.Format("{0}-{1}",details[0],details[1]);
            using (var streamWriter = new System.IO.StreamWriter(httpWebRequest2.GetRequestStream()))
            {
                EntriesGame = "";
                // With a table part, the game config also names the table. Without it, only the
                // category (the channel) is sent.
                if (cookie!="")
                {
                    // Braces are doubled because of string.Format. Each value is escaped with
                    // JavaScriptStringEncode, so quotes or backslashes in client names stay inside
                    // their JSON strings.
                    EntriesGame = string.Format("{{\"uuid\": \"{0}\",\"player\": {{ \"id\": \"{1}\", \"update\": true,\"firstName\": \"{2}\", \"lastName\": \"{3}\", \"country\": \"UK\", \"language\": \"en\", \"currency\": \"EUR\", \r\n            \"session\": {{ \"id\": \"{0}\", \"ip\": \"203.0.113.10\"  }}  }}, \"config\": {{ \"brand\": {{\"id\": \"1\", \"skin\": \"1\"  }},\r\n             \"game\":{{ \"category\": \"{4}\",  \"table\": {{ \"id\": \"{5}\" }} }}, \"channel\": {{\"wrapped\": true,\"mobile\": false }} }} }}", HttpUtility.JavaScriptStringEncode(sessionid), HttpUtility.JavaScriptStringEncode(accountid), HttpUtility.JavaScriptStringEncode(client.Name), HttpUtility.JavaScriptStringEncode(client.LastName), HttpUtility.JavaScriptStringEncode(Channel), HttpUtility.JavaScriptStringEncode(cookie));
                }
                else
                {
                    EntriesGame = string.Format("{{\"uuid\": \"{0}\",\"player\": {{ \"id\": \"{1}\", \"update\": true,\"firstName\": \"{2}\", \"lastName\": \"{3}\", \"country\": \"UK\", \"language\": \"en\", \"currency\": \"EUR\", \r\n            \"session\": {{ \"id\": \"{0}\", \"ip\": \"203.0.113.10\"  }}  }}, \"config\": {{ \"brand\": {{\"id\": \"1\", \"skin\": \"1\"  }},\r\n             \"game\":{{ \"category\": \"{4}\" }}, \"channel\": {{\"wrapped\": true,\"mobile\": false }} }} }}", HttpUtility.JavaScriptStringEncode(sessionid), HttpUtility.JavaScriptStringEncode(accountid), HttpUtility.JavaScriptStringEncode(client.Name), HttpUtility.JavaScriptStringEncode(client.LastName), HttpUtility.JavaScriptStringEncode(Channel));
                }

                streamWriter.Write(EntriesGame);
                streamWriter.Flush();
                streamWriter.Close();
            }


            try
            {
                try
                {
                    // GetResponse throws on non-success HTTP codes, and that is swallowed here.
                    // httpResponse then stays null on this fresh controller, the read below
                    // throws, and the outer catch turns that into 502 Bad Gateway.
                    httpResponse = (HttpWebResponse)httpWebRequest2.GetResponse();
                }
                catch { }

                using (var streamReader = new System.IO.StreamReader(httpResponse.GetResponseStream()))
                {
                    Response = streamReader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                throw new HttpResponseException(HttpStatusCode.BadGateway);
            }

            // The reply is parsed dynamically, and its entry property is appended to EvolutionUrl
            // to form the redirect target.
            jVoucher = JsonConvert.DeserializeObject(Response);
            string Url = string.Format("{0}{1}",Configure.EvolutionUrl,jVoucher.entry);
            // The method returns void, so the browser is redirected through the ASP.NET response
            // object.
            HttpContext.Current.Response.Redirect(Url);
        }


        /// <summary>
        /// Evolution wallet check. Each OneWallet route holds oLock around one InterfazEvolution
        /// call, wraps its result in a 200 response, and adds keep-alive headers.
        /// </summary>
        [Route("api/casino/OneWallet/check")]
        [HttpPost]
        public HttpResponseMessage OneWalletCheck(HttpRequestMessage request)
        {
            long IdCallTime = oLock.StartLock();
            var response = Request.CreateResponse(HttpStatusCode.OK, GST.Core.CasinoOnline.InterfazEvolution.ProcessCheck(request, IdCallTime));

            oLock.EndLock();
            // The headers are added after the lock is released, since they don't touch shared
            // state.
            response.Headers.Add("Connection", "keep-alive");
            response.Headers.Add("Keep-Alive", "timeout=5, max=100");
            return response;
        }

        [Route("api/casino/OneWallet/balance")]
        [HttpPost]
        public HttpResponseMessage OneWalletBalance(HttpRequestMessage request)
        {
            // Same pattern as check, delegating to ProcessBalance.
            long IdCallTime = oLock.StartLock();
            var response = Request.CreateResponse(HttpStatusCode.OK, GST.Core.CasinoOnline.InterfazEvolution.ProcessBalance(request, IdCallTime));

            oLock.EndLock();
            response.Headers.Add("Connection", "keep-alive");
            response.Headers.Add("Keep-Alive", "timeout=5, max=100");
            return response;
        }

        [Route("api/casino/OneWallet/debit")]
        [HttpPost]
        public HttpResponseMessage OneWalletDebit(HttpRequestMessage request)
        {
            // Same pattern, delegating to ProcessDebit.
            long IdCallTime = oLock.StartLock();
            var response = Request.CreateResponse(HttpStatusCode.OK, GST.Core.CasinoOnline.InterfazEvolution.ProcessDebit(request, IdCallTime));

            oLock.EndLock();
            response.Headers.Add("Connection", "keep-alive");
            response.Headers.Add("Keep-Alive", "timeout=5, max=100");
            return response;
        }

        [Route("api/casino/OneWallet/credit")]
        [HttpPost]
        public HttpResponseMessage OneWalletCredit(HttpRequestMessage request)
        {
            // Same pattern, delegating to ProcessCredit.
            long IdCallTime = oLock.StartLock();
            var response = Request.CreateResponse(HttpStatusCode.OK, GST.Core.CasinoOnline.InterfazEvolution.ProcessCredit(request, IdCallTime));

            oLock.EndLock();
            response.Headers.Add("Connection", "keep-alive");
            response.Headers.Add("Keep-Alive", "timeout=5, max=100");
            return response;
        }

        [Route("api/casino/OneWallet/cancel")]
        [HttpPost]
        public HttpResponseMessage OneWalletCancel(HttpRequestMessage request)
        {
            // Same pattern, delegating to ProcessCancel.
            long IdCallTime = oLock.StartLock();
            var response = Request.CreateResponse(HttpStatusCode.OK, GST.Core.CasinoOnline.InterfazEvolution.ProcessCancel(request, IdCallTime));

            oLock.EndLock();
            response.Headers.Add("Connection", "keep-alive");
            response.Headers.Add("Keep-Alive", "timeout=5, max=100");
            return response;
        }

        [Route("api/casino/OneWallet/promo_payout")]
        [HttpPost]
        public HttpResponseMessage OneWalletPromo(HttpRequestMessage request)
        {
            // Same pattern, delegating to ProcessPromo.
            long IdCallTime = oLock.StartLock();
            var response = Request.CreateResponse(HttpStatusCode.OK, GST.Core.CasinoOnline.InterfazEvolution.ProcessPromo(request, IdCallTime));

            oLock.EndLock();
            response.Headers.Add("Connection", "keep-alive");
            response.Headers.Add("Keep-Alive", "timeout=5, max=100");
            return response;
        }

        [Route("api/casino/OneWallet/sid")]
        [HttpPost]
        public HttpResponseMessage OneWalletSid(HttpRequestMessage request)
        {
            // Same pattern, delegating to ProcessSid.
            long IdCallTime = oLock.StartLock();
            var response = Request.CreateResponse(HttpStatusCode.OK, GST.Core.CasinoOnline.InterfazEvolution.ProcessSid(request, IdCallTime));

            oLock.EndLock();
            response.Headers.Add("Connection", "keep-alive");
            response.Headers.Add("Keep-Alive", "timeout=5, max=100");
            return response;
        }

        /// <summary>
        /// Calls ProcessSid, the same handler as the sid route, under the same lock and headers.
        /// </summary>
        [Route("api/casino/pushmessage")]
        [HttpPost]
        public HttpResponseMessage pushmessage(HttpRequestMessage request)
        {
            long IdCallTime = oLock.StartLock();
            var response = Request.CreateResponse(HttpStatusCode.OK, GST.Core.CasinoOnline.InterfazEvolution.ProcessSid(request, IdCallTime));

            oLock.EndLock();
            response.Headers.Add("Connection", "keep-alive");
            response.Headers.Add("Keep-Alive", "timeout=5, max=100");
            return response;
        }

        // Interfaz Altenar
        [Route("api/casino/callbackAltenar")]
        [HttpPost]
        public HttpResponseMessage EjecutarAltenar(HttpRequestMessage request)
        {
            // Altenar returns a value that is written out as UTF-8 text with an application/xml
            // content type, not through content negotiation.
            long IdCallTime = oLock.StartLock();
            var response = new HttpResponseMessage()
            {
                Content = new StringContent(GST.Core.CasinoOnline.InterfazAltenar.EjecutarAltenar(request, IdCallTime).ToString(), System.Text.Encoding.UTF8, "application/xml")
            };
            oLock.EndLock();

            return response;
        }







        // Interfaz Vibra
        [Route("api/casino/VibraWallet/updateBalance")]
        [HttpGet]
        public HttpResponseMessage VibraWalletupdateBalance(HttpRequestMessage request)
        {
            // Only "DEBIT" selects ProcessDebit. Any other value, or a missing operation
            // parameter, goes to ProcessCredit.
            string operation = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("operation");
            // Stays 500 if processing throws. The empty catch below keeps that response and still
            // releases the lock.
            HttpResponseMessage response= new HttpResponseMessage(HttpStatusCode.InternalServerError);
            long IdCallTime = oLock.StartLock();
            try
            {
                switch (operation)
                {
                    case "DEBIT":
                        response = Request.CreateResponse(HttpStatusCode.OK, GST.Core.CasinoOnline.InterfazVibra.ProcessDebit(request, IdCallTime));
                        break;
                    default:
                        response = Request.CreateResponse(HttpStatusCode.OK, GST.Core.CasinoOnline.InterfazVibra.ProcessCredit(request, IdCallTime));
                        break;
                }
            }
            catch { }
            // Always reached, because the catch swallows everything.
            oLock.EndLock();
            response.Headers.Add("Connection", "keep-alive");
            response.Headers.Add("Keep-Alive", "timeout=5, max=100");
            return response;
        }

        /// <summary>
        /// Same dispatch and error handling as updateBalance, on a separate route.
        /// </summary>
        [Route("api/casino/VibraWallet/updateBalanceForced")]
        [HttpGet]
        public HttpResponseMessage VibraWalletupdateBalanceForced(HttpRequestMessage request)
        {
            string operation = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("operation");
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.InternalServerError); ;
            long IdCallTime = oLock.StartLock();
            try
            {
                switch (operation)
                {
                    case "DEBIT":
                        response = Request.CreateResponse(HttpStatusCode.OK, GST.Core.CasinoOnline.InterfazVibra.ProcessDebit(request, IdCallTime));
                        break;
                    default:
                        response = Request.CreateResponse(HttpStatusCode.OK, GST.Core.CasinoOnline.InterfazVibra.ProcessCredit(request, IdCallTime));
                        break;
                }
            }
            catch { }
            oLock.EndLock();
            response.Headers.Add("Connection", "keep-alive");
            response.Headers.Add("Keep-Alive", "timeout=5, max=100");
            return response;
        }

        [Route("api/casino/VibraWallet/requestBalance")]
        [HttpGet]
        public HttpResponseMessage VibraWalletrequestBalance(HttpRequestMessage request)
        {
            // Vibra balance query. Any exception leaves the 500 response, and the lock is still
            // released.
            long IdCallTime = oLock.StartLock();
            var response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
            try
            {
                response = Request.CreateResponse(HttpStatusCode.OK, GST.Core.CasinoOnline.InterfazVibra.ProcessBalance(request, IdCallTime));
            }
            catch { }
            oLock.EndLock();
            response.Headers.Add("Connection", "keep-alive");
            response.Headers.Add("Keep-Alive", "timeout=5, max=100");
            return response;
        }

        [Route("api/casino/VibraWallet/voidTransaction")]
        [HttpGet]
        public HttpResponseMessage VibraWalletvoidTransaction(HttpRequestMessage request)
        {
            // Vibra void. Same shape as requestBalance, delegating to ProcessVoid.
            long IdCallTime = oLock.StartLock();
            var response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
            try
            {
                response = Request.CreateResponse(HttpStatusCode.OK, GST.Core.CasinoOnline.InterfazVibra.ProcessVoid(request, IdCallTime));
            }
            catch { }
            oLock.EndLock();
            response.Headers.Add("Connection", "keep-alive");
            response.Headers.Add("Keep-Alive", "timeout=5, max=100");
            return response;
        }







        //Arranque de Juegos por Integrador
        private string VibraStartGame(string IdGame, string IdClient, string RealMoney)
        {
            // Builds a Vibra launch URL from fixed site, currency and channel values. The same
            // time-derived number appears twice in the token.
            string eurl = "";
            string mode;
            string URL = "https://assets.mick.vsslots.com/launcher/GameManager.php";
            string siteId = "landetix";

            // Measured from local time, not UTC, with the 1970 date treated as local.
            System.TimeSpan diff = DateTime.Now.Subtract(new DateTime(1970, 1, 1, 0, 0, 0));
            // The (int) cast truncates the shifted seconds. Both halves of the token use the same
            // value, so the token has the form "GST-n-n".
            string token = "GST-" + ((int)(diff.TotalSeconds - 1.57680E9)).ToString() + "-" + ((int)(diff.TotalSeconds - 1.57680E9)).ToString();
            string UserId = "GST-" + IdClient;
            string currency = "USD";

            // Only the string "1" selects real money. Anything else, including null, gives FUN.
            if (RealMoney == "1")
            {
                mode = "REAL";
            }
            else
            {
                mode = "FUN";
            }

            // Parameters are joined in a fixed order, with IdGame and UserId inserted as given.
            eurl = URL + "?siteId=" + siteId + "&gameMode=" + mode + "&currency=" + currency + "&channel=desktop&locate=es&gameId=" + IdGame + "&userId=" + UserId + "&token=" + token;
            return eurl;

        }

        private string CTStartGame(string IdGame, string IdClient, string RealMoney)
        {
            // Builds a CT launch URL signed with HMAC-SHA1. The account id it sends, "A-<client>",
            // is the form that get_account_balance later splits to recover the client id.
            string URL = "https://rgs-stage.ctrgs.com/web-launch/";
            string PathGame = "base/CT_CASINO_ID_PLACEHOLDER";
            string Key = "CT_SECRET_KEY_PLACEHOLDER";

          System.TimeSpan diff = DateTime.Now.Subtract(new DateTime(1970, 1, 1, 0, 0, 0));
          // For client 42 this gives "G-42-<seconds>", which is sent as icasino_token.
          string IdTransaccion = "G-" + IdClient + "-"+((int)(diff.TotalSeconds - 1.57680E9)).ToString();
          string IdCliente = "A-"  + IdClient;
          string currency;
          currency="ARS";
          // Local time plus three hours, formatted as sortable ISO text and labeled with "Z". This
          // same string is signed and sent as launched_at_utc.
          DateTime d1 = DateTime.Now; d1 = d1.AddHours(3);
          string now = d1.ToString("s") + "Z";

          string code;
          if (RealMoney == "1")
            {
                // The real-money signature covers token, account, currency, money flag and launch
                // time, joined with dashes. A demo launch signs only the token and the launch
                // time.
                code = IdTransaccion + "-" + IdCliente + "-" + currency + "-" + RealMoney + "-" + now;
            }
            else
            {
                code = IdTransaccion + "-" + now;
            }

            // HMAC-SHA1 keyed with the UTF-8 bytes of Key. The Base64 digest is URL-encoded
            // because '+', '/' and '=' would otherwise change the query string.
            var hash = new System.Security.Cryptography.HMACSHA1(System.Text.Encoding.UTF8.GetBytes(Key));
            byte[] hmac = hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(code));

            string encodedData = Convert.ToBase64String(hmac);
            string cs = WebUtility.UrlEncode(encodedData);

            string eurl;

            // PathGame is used both in the path and as the ic parameter.
            eurl=URL + PathGame + "?game_id=" + IdGame + "&ic=" + PathGame + "&checksum=" + cs + "&icasino_token=" +IdTransaccion + 
                "&real_money_session=" + RealMoney + "&icasino_account_currency=" + currency + "&icasino_account_id=" + IdCliente + "&version=5&launched_at_utc="+now;        
            return eurl;

        }

        private string GrooveStartGame(string IdGame, string IdClient, string RealMoney)
        {
            // Builds a Groove launch URL. The mode is "real" for RealMoney "1" and "demo"
            // otherwise, and the language, country and licence values are fixed.
            string URL = "https://app-stg.groovegaming.com/game/";
            string nogsoperatorid = "GROOVE_OPERATOR_ID_PLACEHOLDER";
            string is_test_account="true";
            string mode;

            System.TimeSpan diff = DateTime.Now.Subtract(new DateTime(1970, 1, 1, 0, 0, 0));
            // A session id from truncated shifted seconds, prefixed with "GR".
            string sessionid = "GR" + ((int)(diff.TotalSeconds - 1.57680E9)).ToString();
            // Joins client and game: client 42 with game 7 gives "GST42T7".
            string accountId = "GST" + IdClient + "T" + IdGame;
            string currency="USD";
            DateTime d1 = DateTime.Now; d1 = d1.AddHours(3);
           string now = d1.ToString("s") + "Z";

            if (RealMoney == "1")
          {
           mode="real";

          }
            else
            {
                 mode="demo";

            }

            string eurl;

        eurl=URL + "?nogsgameid="+IdGame+"&nogsoperatorid="+nogsoperatorid+"&sessionid="+sessionid+"&nogscurrency=EUR&nogslang=en_us&nogsmode="+mode+"&accountid="+accountId+"&homeurl=lobby.example&device_type=desktop&country=AR&licence=UK&is_test_account="+is_test_account;        
        return eurl;
        }







        /// <summary>
        /// Open to any origin, header and method. Returns the launch URL for a game, or "" when the
        /// real-money ownership check fails or the integrator is not one of the three handled.
        /// </summary>
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/casino/StartGame")]
        [HttpPost]
        public string StartGame(JObject jsonData)
        {
            DataServer _ds = new MsSQLServer(DataAccess.DSN);
  
            string IdGame = jsonData.Value<string>("IdGame");
            string RealMoney = jsonData.Value<string>("RealMoney");
            string IdClient = jsonData.Value<string>("IdClient");



            string ret = "";
            // Only real-money launches are checked against the client with IsRequestOfClient.
            // Because of the && short-circuit, IdClient is not even converted for a demo launch.
            if (RealMoney == "1" && !LandeTixController.IsRequestOfClient(jsonData, Convert.ToInt64(IdClient), _ds))
                return ret;

            // IdGame must parse as an Int32, or Convert.ToInt32 throws. The game row points to its
            // integrator, and that integrator's ShortName selects the launcher.
            GST.Core.CasinoOnline.Games Game = GST.Core.CasinoOnline.Games.Load(Convert.ToInt32(IdGame), _ds);
            Integrators Integrator = Integrators.Load(Game.IdIntegrator, _ds);
            // The launcher gets the integrator's own game id, not the local IdGame. Any short name
            // other than the three cases leaves ret as "".
            switch (Integrator.ShortName)
            {
       
            case "Vb":
                {
                        ret = VibraStartGame(Game.IntegratorGameId, IdClient, RealMoney);
  
                        break;
                }
                
                case "ctgaming":
                    {

                    ret = CTStartGame(Game.IntegratorGameId, IdClient, RealMoney);


                        break;
                    }

                case "gr":
                    {

                        ret = GrooveStartGame(Game.IntegratorGameId, IdClient, RealMoney);


                        break;
                    }

            }


            return ret;

        }


    }
}
