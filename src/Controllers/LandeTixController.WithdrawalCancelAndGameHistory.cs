/*
 * Two client-facing POST endpoints: one cancels a game movement awaiting cancellation, the other
 * lists a client's game history as display-ready strings. Each opens its own SQL Server connection
 * from DataAccess.DSN. ClientPayTransCancel checks the username and password, then loads, checks
 * and updates the movement inside one transaction, and returns a numeric code with a Spanish
 * description. ClientMvt first checks the request with IsRequestOfClient, then runs a stored
 * procedure and turns each row into a ResponseClientMvt.
 */
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using GST.Core.Security;
using Client = GST.Core.Security.Client;
using GST.Core.Teller;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using http = System.Net.Http;
using mime = System.Net.Mime;
using mvt = GST.Core.CasinoOnline.MvtGameAccount;

namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/ClientPayTransCancel")]
        [HttpPost]
        public ResponseHelper ClientPayTransCancel(JObject jsonData)
        {
            DataServer myConnection = new MsSQLServer(DataAccess.DSN);

            String pUserName = ((dynamic)jsonData).UserName.Value;
            String pPassword = ((dynamic)jsonData).Password.Value;
            String pNoMvtGame = ((dynamic)jsonData).NoMvtGame.Value;
            MvtGame oMvtGame;

            ResponseHelper r = new ResponseHelper();
            Client oClient;
            try
            {
                // Any exception while loading the client, not only a missing user, is reported as
                // code 1.
                oClient = Client.LoadClientUserName(pUserName, myConnection);
            }
            catch (Exception oe1)
            {
                r.ResponseCode = 1; r.ResponseDesc = "No existe el cliente";
                return r;
            }

            if (!oClient.PassOk(pPassword))
            {
                r.ResponseCode = 3; r.ResponseDesc = "Clave Erronea";
                return r;
            }

            // Codes returned after this point are 0 for success, 2 for a missing or foreign
            // movement, 4 for an exception, and 5 for a movement too old or not awaiting
            // cancellation.
            myConnection.BeginTransaction();
            try
            {
                oMvtGame = MvtGame.Load(Convert.ToInt32(pNoMvtGame));
                // Both the loaded number and the owner must match, so client 17 asking to cancel
                // movement 500 owned by client 22 gets code 2.
                if (oMvtGame.NoMvtGame == Convert.ToInt32(pNoMvtGame) && oMvtGame.IdClient == oClient.IdClient)
                {
                    // Movements older than HourMaxCancelPay hours are refused: with a limit of 24,
                    // a movement made 30 hours ago falls before the cutoff and returns code 5.
                    if (oMvtGame.TSMvt < DateTime.Now.AddHours(-Configure.HourMaxCancelPay))
                    {
                        r.ResponseCode = 5; r.ResponseDesc = "Operacion en proceso";
                        myConnection.AbortTransaccion();
                        return r;
                    }

                    // Only a movement in WaithCancelLandeTix moves to CancelLandeTix with a cancel
                    // timestamp, and every other status is reported as already cancelled.
                    if (oMvtGame.oMvtGameAccount.Status == mvt.enStatus.WaithCancelLandeTix)
                    {
                        oMvtGame.oMvtGameAccount.DateTimeCancel = DateTime.Now;
                        oMvtGame.oMvtGameAccount.Status = mvt.enStatus.CancelLandeTix;
                        oMvtGame.Update(myConnection);
                    }
                    else
                    {
                        r.ResponseCode = 5; r.ResponseDesc = "Operación ya cancelada";
                        myConnection.AbortTransaccion();
                        return r;
                    }

                    
                }
                else
                {
                    r.ResponseCode = 2; r.ResponseDesc = "Operacion Inexistente";
                    myConnection.AbortTransaccion();
                    return r;
                }
                // The commit is reached only after the status update, because every refusal path
                // above aborts and returns first.
                myConnection.EndTransaction();
            }
            catch (Exception e)
            {
                // A non-numeric NoMvtGame makes Convert.ToInt32 throw inside this try, so it also
                // ends here as code 4 with a rollback.
                r.ResponseCode = 4; r.ResponseDesc = "Error en transaccion";
                myConnection.AbortTransaccion();
                return r;
            }

            r.ResponseCode = 0; r.ResponseDesc = "Pago Cancelado ";
            return r;
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/ClientMvt")]
        [HttpPost]
        public List<ResponseClientMvt> ClientMvt(JObject jsonData)
        {
            List<ResponseClientMvt> oRet = new List<ResponseClientMvt>();
            DataServer myConnection = new MsSQLServer(DataAccess.DSN);
            String pIDClient = Convert.ToString(((dynamic)jsonData).IdClient.Value);
            // A rejected request gets an empty list rather than an error, which the caller cannot
            // tell apart from a client with no history.
            if (!IsRequestOfClient(jsonData, Convert.ToInt64(pIDClient), myConnection))
                return oRet;
            // Single quotes in the id are doubled before it is embedded in the EXEC text.
            using (SqlDataReader reader = myConnection.GetReaderSQL(" EXEC LANDETIX_ClientMVt2 '" + pIDClient.Replace("'", "''") + "'"))
            {
                while (reader.Read())
                {
                    ResponseClientMvt r = new ResponseClientMvt();
                    r.TsMvt = reader["FechaHora"].ToString();
                    // Duracion is read as a DateTime and only its time of day is shown, such as
                    // 00:05:30.
                    r.Duration = string.Format("{0:HH:mm:ss}", Convert.ToDateTime(reader["Duracion"]));
                    r.Manufacturer = reader["Fabricante"].ToString();
                    r.Game = reader["Juego"].ToString();
                    // NULL amounts are shown as " $ 0.00", keeping the same leading space as
                    // formatted values.
                    r.Bet = reader["Apuesta"] == DBNull.Value ? " $ 0.00" : string.Format(" $ {0:#,##0.00}", Convert.ToDecimal(reader["Apuesta"]));
                    r.Paid = reader["Pago"] == DBNull.Value ? " $ 0.00" : string.Format(" $ {0:#,##0.00}", Convert.ToDecimal(reader["Pago"]));
                    r.GamesPlayed = reader["Partidas"] == DBNull.Value ? "0" : string.Format("{0}", Convert.ToDecimal(reader["Partidas"]));
                    // Net amount is Pago minus Apuesta only when both are present: a bet of 10.00
                    // and payment of 25.50 gives " $ 15.50", and a loss shows a minus sign after
                    // the dollar sign.
                    r.Amount = (reader["Apuesta"] != DBNull.Value && reader["Pago"] != DBNull.Value) ? string.Format(" $ {0:#,##0.00}", Convert.ToDecimal(reader["Pago"]) - Convert.ToDecimal(reader["Apuesta"])) : " $ 0.00";
                    r.InitBalance = reader["InitBalance"] == DBNull.Value ? " $ 0.00" : string.Format(" $ {0:#,##0.00}", Convert.ToDecimal(reader["InitBalance"]));
                    r.EndBalance = reader["EndBalance"] == DBNull.Value ? " $ 0.00" : string.Format(" $ {0:#,##0.00}", Convert.ToDecimal(reader["EndBalance"]));
                    oRet.Add(r);
                }
            }
            return oRet;
        }

    }
}
