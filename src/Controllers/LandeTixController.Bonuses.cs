/*
 * Serves the client bonus endpoints: it lists a client's bonus movements, checks a promotional
 * code against active code-type bonuses, and accepts or cancels one bonus movement. The list,
 * accept and cancel endpoints open a SQL Server connection and call IsRequestOfClient before
 * returning data or changing a movement's state. Code validation loads every bonus with no
 * connection. Results come back as ResponseHelper codes: 0 for success, 1 for a rejected code, -1
 * for any caught exception, and -2 when the movement's current status does not allow the action.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Http;
using System.Web.Http;
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using GST.Core.Process;
using GST.Core.Security;
using GST.Core.Teller;
using Newtonsoft.Json.Linq;
using GST.Core;
using System.Globalization;
using System.Web;

namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {
        [System.Web.Http.Cors.EnableCors("*", "*", "*")]
        [Route("api/LandeTix/GetBonos")]
        [HttpPost]
        public List<ResponseBonos> GetBonos(JObject jsonData)
        {
            DataServer ds = new MsSQLServer(DataAccess.DSN);
            ResponseBonos b = new ResponseBonos();
            List<ResponseBonos> lB = new List<ResponseBonos>();
            // IdClient is read as a string and converted to a long. A missing or non-numeric value
            // throws here, outside any try block.
            long idclient = Convert.ToInt64((string)((dynamic)jsonData).IdClient.Value);
            // A request that fails the ownership check gets an empty list, not an error code.
            if (!IsRequestOfClient(jsonData, idclient, ds))
                return lB;
            List<MvtBonus> lMB = MvtBonus.LoadAll(idclient, ds);
            foreach (MvtBonus mvt in lMB)
            {
                // A new object is made for each movement so the list entries never share one
                // instance; the instance created at the top of the method is never added.
                b = new ResponseBonos();
                b.NoMvt = mvt.NoMvt;
                b.Name = mvt.Name;
                b.DateStart = mvt.DateAssign.ToString("dd/MM/yyyy");
                // The amount is formatted with the Basque culture's "N" pattern, so the separators
                // follow that culture, not the server's.
                b.Amount = mvt.Amount.ToString("N", new CultureInfo("eu-ES"));
                // This is the share of the free amount already played. For example, with
                // AmountPlay 50 and AmountFree 200 as decimals, the ratio is 0.25, which becomes
                // 25 before formatting.
                b.PercentDone = ((mvt.AmountPlay / mvt.AmountFree) * 100).ToString("N", new CultureInfo("eu-ES"));
                // Double quotes in the terms text are swapped for single quotes.
                b.Terms = mvt.Terms.Replace('\"', '\'');
                b.Status = mvt.Status.ToString();
                b.MayCancel = mvt.MayCancel;
                lB.Add(b);
            }

            return lB;
        }

        [System.Web.Http.Cors.EnableCors("*", "*", "*")]
        [Route("api/LandeTix/ValidateActiveBono")]
        [HttpPost]
        public ResponseHelper ValidateActiveBono(JObject jsonData)
        {
            dynamic bonusCode = Convert.ToString(((dynamic)jsonData).BonusCode.Value);
            ResponseHelper response = new ResponseHelper();
            Bonus validBono = null;
            List<Bonus> lbono = Bonus.LoadAll();
            try
            {
                // An empty code skips the search, so validBono stays null and the code is rejected
                // with response code 1.
                if (bonusCode != string.Empty)
                {
                    // A bonus matches only if it is a code-type bonus, is active, and has exactly
                    // this code. Find returns the first match or null.
                    validBono = lbono.Find(x => x.Type.Equals(Bonus.enType.Code) && x.Status.Equals(Bonus.enStatus.Active) && x.BonusCode == bonusCode);
                }
                if (validBono != null)
                {
                    response.ResponseCode = 0;
                    response.ResponseDesc = "Código válido";
                }
                else
                {
                    response.ResponseCode = 1;
                    response.ResponseDesc = "Código rechazado";
                }
            }
            catch (Exception)
            {
                response.ResponseCode = -1;
                response.ResponseDesc = "Error de aceptación del bono.";
            }
            return response;
        }
        /// <summary>
        /// This private overload applies the same matching rules as the endpoint above and reports
        /// the result as a bool. An exception inside the try also gives false.
        /// </summary>
        private bool ValidateActiveBono(string bonusCode)
        {
            Bonus validBono = null;
            List<Bonus> lbono = Bonus.LoadAll();
            try
            {
                if (bonusCode != string.Empty)
                {
                    validBono = lbono.Find(x => x.Type.Equals(Bonus.enType.Code) && x.Status.Equals(Bonus.enStatus.Active) && x.BonusCode == bonusCode);
                }
                if (validBono != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        [System.Web.Http.Cors.EnableCors("*", "*", "*")]
        [Route("api/LandeTix/AceptBono")]
        [HttpPost]
        public ResponseHelper AceptBonos(JObject jsonData)
        {
            DataServer ds = new MsSQLServer(DataAccess.DSN);
            ResponseHelper responsehelper = new ResponseHelper();
            try
            {
                // A NoMvt of 0 raises ArgumentException. The catch below turns that into the
                // generic -1 response.
                int noMvt = Convert.ToInt32(((dynamic)jsonData).NoMvt.Value);
                if (noMvt != 0)
                {
                    MvtBonus mvt = MvtBonus.LoadMvt(noMvt, ds);
                    // Ownership is checked against the client stored on the movement, so the
                    // request cannot name a different owner. A failed check throws, and the catch
                    // reports it as -1.
                    if (!IsRequestOfClient(jsonData, mvt.IdClient, ds))
                        throw new UnauthorizedAccessException();
                    // Only InProgress movements can be confirmed. Any other status returns -2,
                    // with the current status added to the message.
                    if (mvt.Status == MvtBonus.enStatus.InProgress)
                    {
                        MvtBonus.Confirm(noMvt);
                    }
                    else
                    {
                        responsehelper.ResponseCode = -2;
                        responsehelper.ResponseDesc = "Error de acpetación del Bono, se encuentra en estado " + mvt.Status.ToString();
                        return responsehelper;
                    }
                }
                else
                    throw new ArgumentException("NoMvt");
            }
            catch
            {
                // Every exception ends here with the same text: a missing field, an unauthorized
                // request, or a failure in LoadMvt or Confirm.
                responsehelper.ResponseCode = -1;
                responsehelper.ResponseDesc = "Error de aceptación del Bono";
                return responsehelper;
            }
            // This is reached only after Confirm returns without throwing.
            responsehelper.ResponseCode = 0;
            responsehelper.ResponseDesc = "El Bono ha sido Aceptado";
            return responsehelper;
        }

        [System.Web.Http.Cors.EnableCors("*", "*", "*")]
        [Route("api/LandeTix/CancelBono")]
        [HttpPost]
        public ResponseHelper CancelBonos(JObject jsonData)
        {
            DataServer ds = new MsSQLServer(DataAccess.DSN);
            ResponseHelper responsehelper = new ResponseHelper();
            try
            {
                int noMvt = Convert.ToInt32(((dynamic)jsonData).NoMvt.Value);
                if (noMvt != 0)
                {
                    MvtBonus mvt = MvtBonus.LoadMvt(noMvt, ds);
                    if (!IsRequestOfClient(jsonData, mvt.IdClient, ds))
                        throw new UnauthorizedAccessException();
                    // Cancellation accepts both Assigned and InProgress, so it allows more states
                    // than acceptance does.
                    if (mvt.Status == MvtBonus.enStatus.Assigned || mvt.Status == MvtBonus.enStatus.InProgress)
                    {
                        MvtBonus.Cancel(noMvt);
                    }
                    else
                    {
                        responsehelper.ResponseCode = -2;
                        responsehelper.ResponseDesc = "Error de cancelación del Bono, se encuentra en estado " + mvt.Status.ToString();
                        return responsehelper;
                    }
                }
                else
                    throw new ArgumentException("NoMvt");
            }
            catch
            {
                // As in acceptance, every failure, including the ownership check, collapses to -1.
                responsehelper.ResponseCode = -1;
                responsehelper.ResponseDesc = "Error de cancelación del Bono";
                return responsehelper;
            }
            // This is reached only after Cancel returns without throwing.
            responsehelper.ResponseCode = 0;
            responsehelper.ResponseDesc = "El Bono ha sido Cancelado";
            return responsehelper;
        }
    }
}
