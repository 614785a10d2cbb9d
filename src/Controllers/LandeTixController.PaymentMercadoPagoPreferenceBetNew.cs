/*
 * Handles a request to fund a client's betting account through a Mercado Pago payment preference.
 * It first validates the request: the optional bonus code, that the client exists, the client's
 * deposit permissions and the segmentation limit for the amount. It then splits the amount into
 * tax, commission and net parts, and records a teller movement plus a game movement in one
 * database transaction. Only after that commit does it request the preference, passing along the
 * created game movement. ResponseCode 0 means success; 1 covers a missing client, a persistence
 * error or a preference error; 2 covers validation refusals.
 */
using System.Collections.Generic;
using System.Web.Http;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Web;
using System;
using System.IO;
using System.Web.Hosting;
using MercadoPago.Client.Common;
using MercadoPago.Client.Payment;
using MercadoPago.Config;
using MercadoPago.Resource.Payment;
using Newtonsoft.Json;
using GST.Core.AccessControl;
using System.Data.SqlClient;
using GST.Core.FWK.DataAccess;
using GST.Core.CasinoOnline;
using System.Globalization;
using GST.Core.Security;
using GST.Core.Teller;
using Newtonsoft.Json.Serialization;
using System.Security.Cryptography.X509Certificates;
using static GST.Core.Teller.TypeOperation;
using GST.Core.Process;

namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {
        public async Task<ResponseMPHelper> PaymentMercadoPagoPreferenceBetNew(JObject jsonData)
        {
            Int64 idClient = Convert.ToInt64(((dynamic)jsonData).IdClient.Value);
            // The amount is converted with the Basque culture, whose decimal separator is a comma,
            // so a string "150,50" becomes 150.50.
            decimal BetAmount = Convert.ToDecimal(((dynamic)jsonData).Amount.Value, new System.Globalization.CultureInfo("eu-ES"));
            ResponseMPHelper response = new ResponseMPHelper();
            DataServer dataServer = new MsSQLServer(DataAccess.DSN);
            GST.Core.Security.Client c = new GST.Core.Security.Client();
            string bonusCode = string.Empty;
            
            try
            {
                // Reading BonusCode sits inside the try, so a missing or null code lands in the
                // catch below instead of aborting the request.
                bonusCode = ((dynamic)jsonData).BonusCode.Value;
                if(bonusCode.Trim() != string.Empty)
                {
                    if(!ValidateActiveBono(bonusCode))
                    {
                        response.ResponseCode = 2;
                        response.ResponseDesc = "Bóno inválido";
                        return response;
                    }
                }
            }
            catch
            {
                // If a non-blank code was already read, the failure came from trimming or
                // validating it, so the request is rejected. Otherwise the code was absent or null
                // and the request goes on without a bonus.
                if (!string.IsNullOrWhiteSpace(bonusCode))
                {
                    response.ResponseCode = 2;
                    response.ResponseDesc = "Bóno inválido";
                    return response;
                }
                bonusCode = string.Empty;
            }
            
            try
            {
                // Only ClientNotExistException is mapped to code 1; any other exception from the
                // load is not caught here.
                c = GST.Core.Security.Client.LoadClientByID(idClient, dataServer);
            }
            catch (GST.Core.Security.Exceptions.ClientNotExistException)
            {
                response.ResponseCode = 1;
                response.ResponseDesc = "No existe el Cliente";
                return response;
            }
            ClientOptions co = new ClientOptions();
            co.Load(c.IdClient,dataServer);
            // Both flags must be true. The general deposit right is checked before the electronic
            // one, so a client lacking both gets the general message.
            if (!co.CanDeposit)
            {
                response.ResponseCode = 2;
                response.ResponseDesc = "No tiene permitido realizar Depósitos";
                return response;
            }
            if (!co.CanDepositCC)
            {
                response.ResponseCode = 2;
                response.ResponseDesc = "No tiene permitido realizar Depósitos Electrónicos";
                return response;
            }
            try
            {
                // SegmentationCanSale signals refusal by throwing, and its message is returned to
                // the caller as the response text.
                GST.Core.CasinoOnline.Client.SegmentationCanSale(c.IdClient, BetAmount,dataServer);
            }
            catch (Exception ex)
            {
                response.ResponseCode = 2;
                response.ResponseDesc = ex.Message;
                return response;
                
            }
            

            // The operation's IdOperation, Sign, LMeansPayment and LValues drive every teller item
            // built below.
            TypeOperation toAux = new TypeOperation(Convert.ToInt16(TypeOperation.enOperation.MercadoPagoOutInBet), true);
            decimal commision = 0;
            decimal taxImport = 0;
            decimal amountToBuy = 0;
            List<Tax> lTax = new List<Tax>();
            try
            {
                lTax = Tax.LoadTaxesByOperation(toAux.IdOperation);
                if (lTax.Count > 0)
                {
                    // Only the first configured tax is applied, and its percentage is turned into
                    // a fraction, so 21 becomes 0.21. With no taxes, the whole BetAmount is the
                    // net amount and commision stays 0.
                    Tax.CalcTaxBuy(BetAmount, lTax[0].Percentage / 100, out taxImport, out amountToBuy, out commision);
                }
                else
                {
                    amountToBuy = BetAmount;
                }  
            }
            catch (Exception ex)
            {
                response.ResponseCode = 2;
                response.ResponseDesc = ex.Message; ;
                return response;

            }
            
            GST.Core.CasinoOnline.MvtGame mg = null;

            #region="Persistencia del movimiento"
            //PERSISTENCIA DEL DEPOSITO            
            try
            {
                // The transaction covers both the teller movement and the game movement. Any
                // exception aborts both and returns code 1.
                dataServer.BeginTransaction();
                TellerUser usr = GST.Core.Teller.TellerUser.Load(Configure.UserCreate);
                Value val;
                val = new Value();
                val.LoadPrimaryCurrency();
                GST.Core.Teller.MvtTeller mt = new MvtTeller();
                mt.IdTeller = 1;
                mt.IdOperation = toAux.IdOperation;
                mt.UserName = Configure.UserCreate;
                mt.DateApplication = Teller_CasinoConfigSiac.DateApplication();
                mt.NoTurn = 1;
                mt.Amount = BetAmount * toAux.Sign;
                mt.Status = GST.Core.Teller.enStatus.Applied;
                mt.Obs = string.Empty;
                mt.Sign = (enSign)toAux.Sign;
                mt.IdPointSale = usr.IdPointSale;
                mt.IdMeans = 1;

                GST.Core.Teller.MvtTellerItem mti = new MvtTellerItem();
                // The value attached to means 1 is preferred; if it has none, the operation's
                // first value is used.
                if (toAux.LMeansPayment.Find(x => x.IdMeans == 1).Value != null)
                    val = toAux.LMeansPayment.Find(x => x.IdMeans == 1).Value;
                else
                {
                    val = toAux.LValues[0];
                }
                mti = new MvtTellerItem();
                mti.IdCurrency = val.CurrencyType.IdCurrency;
                mti.IdValue = val.IdValue;
                mti.IdTypeValue = val.TypeValue.IdTypeValue;
                mti.NoMvtTeller = mt.NoMvtTeller;
                mti.Amount = BetAmount;
                mti.ValidateInventory = false;
                mti.Sign = enSign.Add;
                // Convert.ToInt32 rounds to the nearest integer, so 150 at denomination 1 gives a
                // quantity of 150.
                mti.Quantity = Convert.ToInt32(BetAmount / val.Denomination);
                mt.LMvtTellerItem.Add(mti);

                if (lTax.Count > 0)
                {
                    val = lTax[0].Value;
                    mti = new MvtTellerItem();
                    mti.IdCurrency = val.CurrencyType.IdCurrency;
                    mti.IdValue = val.IdValue;
                    mti.IdTypeValue = val.TypeValue.IdTypeValue;
                    mti.NoMvtTeller = mt.NoMvtTeller;
                    // The commission item is the commission negated by the first value's sign.
                    // With a sign of 1, a commission of 10 gives an amount of -10 on a Subtract
                    // item.
                    mti.Amount = commision * toAux.LValues[0].Sign * (-1);
                    mti.ValidateInventory = false;
                    mti.Sign = enSign.Subtract;
                    mti.Quantity = Convert.ToInt32(commision / val.Denomination) * toAux.LValues[0].Sign * (-1);
                    mt.LMvtTellerItem.Add(mti);
                }

                mti = new MvtTellerItem();
                // The third item carries the net amount in the second operation value, signed by
                // that value. With amountToBuy 90 and sign -1, both the amount and the quantity
                // (at denomination 1) become -90.
                val = toAux.LValues[1];
                mti.IdCurrency = val.CurrencyType.IdCurrency;
                mti.IdValue = val.IdValue;
                mti.IdTypeValue = val.TypeValue.IdTypeValue;
                mti.NoMvtTeller = mt.NoMvtTeller;
                mti.Sign = (enSign)val.Sign;
                mti.Amount = (amountToBuy) * val.Sign;
                mti.ValidateInventory = false;
                mti.Quantity = (Convert.ToInt32(amountToBuy / val.Denomination)) * val.Sign;
                mt.LMvtTellerItem.Add(mti);
                // The teller movement is persisted together with its items. Its NoMvtTeller is
                // then stored on the game account below, which links the two movements.
                mt.Create(dataServer);

                // The total balance is read before the game movement is created and is stored in
                // that movement as its Balance.
                GST.Core.CasinoOnline.Balance cb = GST.Core.CasinoOnline.Balance.Load((short)BalanceTypes.Total, c.IdClient, dataServer);
                mg = new MvtGame()
                {
                    Balance = cb.Amount,
                    Amount = amountToBuy,
                    IdClient = c.IdClient,
                    IdCasino = c.IdCasino,
                    CasinoID = string.Empty,
                    IdOperation = 1010,
                    IdSession = 0,
                    ProviderGameplayId = string.Empty,
                    ProviderTransaccionId = string.Empty,
                    IdMachine = null
                    
                };

                GST.Core.CasinoOnline.MvtGameAccount mgAccount = new MvtGameAccount();
                mg.oMvtGameAccount = mgAccount;
                mg.oMvtGameAccount.Provider = "Mercado Pago";
                mg.oMvtGameAccount.Status = MvtGameAccount.enStatus.Procesed;
                mg.oMvtGameAccount.NoMvtTeller = mt.NoMvtTeller;
                mg.Create(dataServer);
                

                dataServer.EndTransaction();
            }
            catch (Exception)
            {
                dataServer.AbortTransaccion();
                response.ResponseCode = 1;
                response.ResponseDesc = "Error de persistencia del movimiento en Cuenta";
                return response;
            }
            #endregion
            try
            {
                // The preference is requested after the commit and receives the gross BetAmount.
                // If it fails, CancelMovementWithoutPreference is called with the already
                // persisted game movement before code 1 is returned.
                response.ResponseMP = await MercadoPagoCreatePreferenceNew(c, mg, bonusCode, BetAmount, dataServer);
            }
            catch (Exception)
            {
                CancelMovementWithoutPreference(mg, dataServer);
                response.ResponseCode = 1;
                response.ResponseDesc = "Error en la generación de la Preferencia";
                return response;
            }
            // Success returns code 0 with the preference stored in ResponseMP.
            response.ResponseCode = 0;
            response.ResponseDesc = "Preferencia de Pago iniciada";
            return response;
        }

    }
}
