/*
 * Serves HTTP POST endpoints that return a client's sports-bet movement history, the client's
 * account operations, and the country, state and town lists used for lookups. Each action opens
 * its own MsSQLServer on DataAccess.DSN, reads rows through a SqlDataReader inside a using block,
 * and maps each row to a response object whose money fields are preformatted " $ #,##0.00"
 * strings. The two history actions parse IdClient and pass it to IsRequestOfClient before any
 * query runs. On failure they return an empty list. The location actions keep only rows whose id
 * appears in a pipe-delimited list from Configure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using GST.Core.Process;
using GST.Core.Security;
using GST.Core.Teller;




using System.Data.SqlClient;

using MercadoPago.Resource;

namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {

        /// <summary>
        /// Lists the client's sports bets from the Report_LANDETIX_Sport_Mvt_Detail procedure,
        /// called with two null arguments followed by the client id.
        /// </summary>
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/ClientMvtSport")]
        [HttpPost]
        public List<ResponseClientMvtSport> ClientMvtSport(JObject jsonData)
        {
            List<ResponseClientMvtSport> lsRes = new List<ResponseClientMvtSport>();

            DataServer fServer = new MsSQLServer(DataAccess.DSN);

            // Parsing into a long before building the EXEC text means only the re-rendered number,
            // not the raw request value, is placed in the query.
            string sIdClient = Convert.ToString(((dynamic)jsonData).IdClient.Value);
            long lIdClient;
            // The || short-circuits, so IsRequestOfClient is not consulted when parsing fails.
            // Both failures yield an empty list, not an HTTP error.
            if (!long.TryParse(sIdClient, out lIdClient) || !IsRequestOfClient(jsonData, lIdClient, fServer))
                return lsRes;

            using (SqlDataReader dr = fServer.GetReaderSQL(" EXEC Report_LANDETIX_Sport_Mvt_Detail null , null, " + lIdClient.ToString()))
            {
                while (dr.Read())
                {
                    ResponseClientMvtSport r = new ResponseClientMvtSport();

                    r.IdBet = dr["ProviderGameplayId"].ToString();
                    r.TsMvt = dr["tsmvtBet"].ToString();
                    r.TsMvtPago = dr["LastMvt"].ToString();
                    r.Estado = dr["LastStatus"].ToString();
                    r.Apuesta = dr["BetName"].ToString();
                    // A NULL Bet is shown as " $ 0.00". Under a culture with comma grouping and
                    // dot decimals, 1234.5 becomes " $ 1,234.50". Paid and InitBalance follow the
                    // same rule.
                    r.Bet = !(dr["Bet"] == System.DBNull.Value) ? String.Format(" $ {0:#,##0.00}", Convert.ToDecimal(dr["Bet"])) : " $ 0.00";
                    r.Paid = !(dr["Pay"] == System.DBNull.Value) ? String.Format(" $ {0:#,##0.00}", Convert.ToDecimal(dr["Pay"])) : " $ 0.00";
                    r.InitBalance = !(dr["InitBalance"] == System.DBNull.Value) ? String.Format(" $ {0:#,##0.00}", Convert.ToDecimal(dr["InitBalance"])) : " $ 0.00";

                    // Five known provider status strings are replaced with Spanish labels. Any
                    // other value is returned exactly as stored in LastStatus.
                    switch (r.Estado)
                    {
                        case "AwardWinnings - Won":
                            r.Estado = "Apuesta Ganada";
                            break;
                        case "CashoutBet - Cashout":
                            r.Estado = "Retiro de Apuesta";
                            break;
                        case "LossSignal - Lost":
                            r.Estado = "Apuesta Perdida";
                            break;
                        case "PlaceBet - Open":
                            r.Estado = "Apuesta Abierta";
                            break;
                        case "CashoutBet - Partialcashout":
                            r.Estado = "Retiro Parcial";
                            break;
                    }
                    lsRes.Add(r);
                }

            }

            return lsRes;
        }

        /// <summary>
        /// Lists the client's account movements from LANDETIX_ClientMVt. Payment rows show their
        /// amount after tax processing, and all other rows show the stored amount.
        /// </summary>
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/ClientOp")]
        [HttpPost]
        public List<ResponseClientOp> ClientOps(JObject jsonData)
        {
            List<ResponseClientOp> lsRes = new List<ResponseClientOp>();

            DataServer fServer = new MsSQLServer(DataAccess.DSN);
            List<Tax> ltTax;

            string sIdClient = Convert.ToString(((dynamic)jsonData).IdClient.Value);
            long lIdClient;
            if (!long.TryParse(sIdClient, out lIdClient) || !IsRequestOfClient(jsonData, lIdClient, fServer))
                return lsRes;

            using (SqlDataReader dr = fServer.GetReaderSQL(" EXEC LANDETIX_ClientMVt " + lIdClient.ToString()))
            {
                // Payment taxes are loaded once per request, before the row loop, so every payment
                // row is processed against the same tax list.
                ltTax = Tax.LoadTaxesByOperation(Convert.ToInt16(TypeOperation.enOperation.Payment));
                while (dr.Read())
                {
                    ResponseClientOp r = new ResponseClientOp();

                    r.TsMvt = dr["FechaHora"].ToString();
                    r.NoMvtGame = string.Format("{0}", Convert.ToInt32(dr["NoMvtGame"]));
                    r.InitBalance = String.Format(" $ {0:#,##0.00}", Convert.ToDecimal(dr["InitBalance"]));
                    r.EndBalance = String.Format(" $ {0:#,##0.00}", Convert.ToDecimal(dr["EndBalance"]));
                    r.Operation = dr["Operation"].ToString();
                    r.Status = dr["Status"].ToString();
                    Decimal lAmount = Convert.ToDecimal(dr["Amount"]);
                    // IdOperation is compared with the Payment enum value to decide whether the
                    // tax path applies to this row.
                    int IdOperation = Convert.ToInt32(dr["IdOperation"]);
                    Decimal lSubAmount = 0;
                    if ((int)TypeOperation.enOperation.Payment == IdOperation)
                    {
                        try
                        {
                            decimal lTax = 0;
                            // Only the first loaded tax is used. Its Percentage is divided by 100,
                            // so 10 becomes 0.10, and CalcTaxPay writes its results into lTax and
                            // lSubAmount by ref. With no taxes configured, the gross amount is
                            // shown.
                            if (ltTax.Count > 0)
                            {
                                Tax.CalcTaxPay(lAmount, (ltTax[0].Percentage / 100), ref lTax, ref lSubAmount);
                            }
                            else
                                lSubAmount = lAmount;
                        }
                        catch (Exception)
                        {
                            // Any exception from the tax calculation falls back to showing the
                            // gross amount, so a tax problem never drops the row or fails the
                            // request.
                            lSubAmount = lAmount;
                        }
                        r.Amount = String.Format(" $ {0:#,##0.00}", lSubAmount);
                    }
                    else
                    {
                        r.Amount = String.Format(" $ {0:#,##0.00}", lAmount);

                    }

                    lsRes.Add(r);
                }

            }

            return lsRes;
        }

        /// <summary>
        /// Returns the configured countries. The request body is not read.
        /// </summary>
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/GetCountries")]
        [HttpPost]
        public List<ResponseCountry> CBPais(JObject jsonData)
        {
            DataServer dsCountry = new MsSQLServer(DataAccess.DSN);
            List<ResponseCountry> obList = new List<ResponseCountry>();
            ResponseCountry rItemN;

            // Wrapping the list in pipes lets every id, including the first and last, be matched
            // as "|id|". For "3|12" the text becomes "|3|12|", so code 12 matches but code 1 does
            // not.
            string sWhereF = "|" + Configure.ShowCountries + "|";


            // Every country row is read, and filtering happens in memory against the configured
            // list.
            using (SqlDataReader dr = dsCountry.GetReaderSQL("SELECT * FROM dbo.Client_Country"))
            {

                while (dr.Read())
                {
                    rItemN = new ResponseCountry();
                    rItemN.Code = Convert.ToInt32(dr["IdCountry"]);
                    rItemN.Desc = dr["Name"].ToString();
                    // CountryDefault is passed through, so the caller can preselect the marked
                    // country.
                    rItemN.Default = Convert.ToBoolean(dr["CountryDefault"]);
                    if (sWhereF.Contains("|" + rItemN.Code.ToString() + "|"))
                        obList.Add(rItemN);
                }

            }

            return obList;
        }

        /// <summary>
        /// Returns the configured states of one country, taken from IdCountry in the body.
        /// </summary>
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/GetState")]
        [HttpPost]
        public List<ResponseState> CBProvincia(JObject jsonData)
        {
            string sCountry = string.Empty;
            DataServer dsState = new MsSQLServer(DataAccess.DSN);
            List<ResponseState> obList = new List<ResponseState>();
            ResponseState rItemN;
            string sWhereF = "|" + Configure.ShowState + "|";
            try
            {
                // If IdCountry is missing or unreadable, the exception is swallowed and sCountry
                // stays empty. That empty value triggers the default below.
                sCountry = Convert.ToString(((dynamic)jsonData).IdCountry.Value);
            }
            catch { }
            if (sCountry == string.Empty)
                sCountry = "12";
            int lCountry;
            // Non-numeric input returns an empty list, so only a parsed int is formatted into the
            // SELECT.
            if (!int.TryParse(sCountry, out lCountry))
                return obList;
            using (SqlDataReader dr = dsState.GetReaderSQL(string.Format("SELECT * FROM dbo.Client_State where IdCountry={0}", lCountry)))
            {

                while (dr.Read())
                {
                    rItemN = new ResponseState();
                    rItemN.Code = Convert.ToInt32(dr["IdState"]);
                    rItemN.Desc = dr["Name"].ToString();
                    // States are kept only when listed in Configure.ShowState, using the same pipe
                    // matching as countries.
                    if (sWhereF.Contains("|" + rItemN.Code.ToString() + "|"))
                        obList.Add(rItemN);
                }

            }

            return obList;
        }

        /// <summary>
        /// Returns the configured towns of one state, taken from IdState in the body.
        /// </summary>
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/GetCity")]
        [HttpPost]
        public List<ResponseCity> CBCiudad(JObject jsonData)
        {
            string sState = string.Empty;
            DataServer dsCity = new MsSQLServer(DataAccess.DSN);
            List<ResponseCity> obList = new List<ResponseCity>();
            ResponseCity rItemN;
            string sWhereF = "|" + Configure.ShowTown + "|";

            try
            {
                // A missing or unreadable IdState is swallowed here, leaving sState empty.
                sState = Convert.ToString(((dynamic)jsonData).IdState.Value);
            }
            catch { }
            // An empty state falls back to id "1". A non-numeric value then returns an empty list.
            if (sState == string.Empty) sState = "1";
            int lState;
            if (!int.TryParse(sState, out lState))
                return obList;

            using (SqlDataReader dr = dsCity.GetReaderSQL(string.Format("SELECT * FROM dbo.Client_Town where IdState={0}", lState)))
            {

                while (dr.Read())
                {
                    rItemN = new ResponseCity();
                    rItemN.Code = Convert.ToInt32(dr["IdTown"]);
                    rItemN.Desc = dr["Name"].ToString();
                    // Towns are kept only when their IdTown appears in Configure.ShowTown's
                    // pipe-delimited list.
                    if (sWhereF.Contains("|" + rItemN.Code.ToString() + "|"))
                        obList.Add(rItemN);
                }

            }

            return obList;
        }
    }
}
