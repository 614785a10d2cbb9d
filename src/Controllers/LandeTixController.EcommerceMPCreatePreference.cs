/*
 * Starts a Mercado Pago deposit for a client from a JSON body holding IdClient, Amount and an
 * optional BonusCode. The request passes through bonus, client, deposit-permission and
 * segmentation checks, then a tax split, and any failed step returns a ResponseMPHelper with code
 * 1 or 2 and a message. A pending teller movement and a pending game movement are written together
 * in one database transaction, which is committed before the payment preference is requested. If
 * the preference request then throws, CancelMovementWithoutPreference marks both committed
 * movements as cancelled through updates, since there is nothing left to roll back.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Net.Http;
using System.Web.Http.Cors;
using System.Web;
using GST.Core.AccessControl;
using GST.Core.Security;
using System.Globalization;
using Newtonsoft.Json.Linq;
using GST.Core.FWK.DataAccess;
using static GST.Core.Teller.TypeOperation;
using System.Security.Cryptography;
using GST.Core.Security.Exceptions;
using System.IO;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using MercadoPago.Client.Preference;
using MercadoPago.Resource.Preference;
using GST.Core.CasinoOnline;

namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {
        [Route("EcommerceMPCreatePreference")]
        [HttpPost]
        public async Task<ResponseMPHelper> EcommerceMPCreatePreference(JObject jsonData) 
        {
            // No try surrounds these two reads, so a missing or unconvertible IdClient or Amount
            // fails the request without a ResponseMPHelper code.
            long idClient = Convert.ToInt64(((dynamic)jsonData).IdClient.Value);
            // The eu-ES culture only matters when Amount arrives as a string, where it uses a
            // comma as the decimal separator: "10,5" parses as 10.5. A JSON number is converted
            // directly.
            decimal amount = Convert.ToDecimal(((dynamic)jsonData).Amount.Value, new CultureInfo("eu-ES"));
            ResponseMPHelper oResponseMPHelper = new ResponseMPHelper();
            DataServer ds = new MsSQLServer(DataAccess.DSN);

            GST.Core.Security.Client oClient = new GST.Core.Security.Client();
            GST.Core.CasinoOnline.Balance oBalance;
            GST.Core.CasinoOnline.MvtGame oMvtGame;
            GST.Core.CasinoOnline.MvtGameAccount oMvtGameAccount;

            string BonusCode = string.Empty;
            try
            {
                // A missing BonusCode property, or a JSON null that makes Trim throw, lands in the
                // catch with BonusCode still empty or null, so the request goes on without a
                // bonus.
                BonusCode = ((dynamic)jsonData).BonusCode.Value;
                // Validamos Bono
                if (BonusCode.Trim() != string.Empty && !ValidateActiveBono(BonusCode))
                {
                    oResponseMPHelper.ResponseCode = 2;
                    oResponseMPHelper.ResponseDesc = "Bóno inválido";
                    return oResponseMPHelper;
                }
            }
            catch
            {
                // A non-empty BonusCode here means the exception came from ValidateActiveBono
                // after the code was read, so the bonus is rejected rather than ignored.
                if (!string.IsNullOrWhiteSpace(BonusCode))
                {
                    oResponseMPHelper.ResponseCode = 2;
                    oResponseMPHelper.ResponseDesc = "Bóno inválido";
                    return oResponseMPHelper;
                }
                BonusCode = string.Empty;
            }
            // Verificamos que el cliente exista.
            try
            {
                // Only ClientNotExistException is turned into code 1. Any other load error leaves
                // the method unhandled.
                oClient = GST.Core.Security.Client.LoadClientByID(idClient, ds);
            }
            catch (ClientNotExistException)
            {
                oResponseMPHelper.ResponseCode = 1;
                oResponseMPHelper.ResponseDesc = "No existe el Cliente";
                return oResponseMPHelper;

            }

            // Verificamos que el sitio le permitan depositar
            ClientOptions oClientOptions = new GST.Core.CasinoOnline.ClientOptions();
            oClientOptions.Load(oClient.IdClient, ds);

            // CanDeposit is checked before CanDepositCC, so a client lacking both permissions gets
            // the general deposit message.
            if (!oClientOptions.CanDeposit)
            {
                oResponseMPHelper.ResponseCode = 2;
                oResponseMPHelper.ResponseDesc = "No tiene permitido realizar Depósitos";
                return oResponseMPHelper;
            }
            if (!oClientOptions.CanDepositCC)
            {
                oResponseMPHelper.ResponseCode = 2;
                oResponseMPHelper.ResponseDesc = "No tiene permitido realizar Depósitos Electrónicos";
                return oResponseMPHelper;
            }


            // Verificar Segmentación
            try
            {
                // SegmentationCanSale signals refusal by throwing, and its message is passed back
                // to the caller as ResponseDesc.
                GST.Core.CasinoOnline.Client.SegmentationCanSale(oClient.IdClient, amount, ds);
            }
            catch (Exception x)
            {
                oResponseMPHelper.ResponseCode = 2;
                oResponseMPHelper.ResponseDesc = x.Message;
                return oResponseMPHelper;
            }

            // Se trae el la operacion del movimiento en ventanilla segun Configuración
            GST.Core.Teller.TypeOperation oTypeOperation = new GST.Core.Teller.TypeOperation(Convert.ToInt16(enOperation.WalletPurchaseEcommerce), true);
            decimal Value;
            decimal AmountIVA = new decimal();
            decimal TaxAmount = new decimal();
            List<GST.Core.Teller.Tax> Impuestos = new List<GST.Core.Teller.Tax>();
            try
            {
                // Only the first tax of the operation is applied.
                Impuestos = GST.Core.Teller.Tax.LoadTaxesByOperation(oTypeOperation.IdOperation);
                if (Impuestos.Count > 0)
                {
                    // The percentage is scaled to a fraction, so 21 becomes 0.21, and CalcTaxBuy
                    // fills Value and TaxAmount. Those two numbers drive the tax item and the base
                    // item below.
                    GST.Core.Teller.Tax.CalcTaxBuy(amount, (Impuestos[0].Percentage / 100), out AmountIVA, out Value, out TaxAmount);
                }
                else
                {
                    // With no taxes, the whole amount becomes the base Value and no tax item is
                    // added.
                    Value = amount;
                }
            }
            catch (Exception oEx)
            {
                oResponseMPHelper.ResponseCode = 2;
                oResponseMPHelper.ResponseDesc = oEx.Message;
                return oResponseMPHelper;
            }

            // Grabamos el movimiento del Cliente
            try
            {
                // Both the teller movement and the game movement are written inside this
                // transaction, so a failure in either aborts both.
                ds.BeginTransaction();

                // Cargamos el Usuario
                GST.Core.Teller.TellerUser oTellerUser = GST.Core.Teller.TellerUser.Load(GST.Core.CasinoOnline.Configure.UserCreate);

                //Cargamos la divisa primaria
                GST.Core.Teller.Value oTvToPay = new GST.Core.Teller.Value();
                oTvToPay.LoadPrimaryCurrency();

                // Grabamos en Ventanilla ya que me imagino que El Cliente Pego su recibo.
                GST.Core.Teller.MvtTeller oMvtTeller = new GST.Core.Teller.MvtTeller();

                // Position asigno 1, ya que la operación va a ser generada desde ventanilla
                oMvtTeller.IdTeller = 1;
                // The header takes its operation, amount sign and movement sign from the
                // WalletPurchaseEcommerce operation configuration.
                oMvtTeller.IdOperation = oTypeOperation.IdOperation;
                oMvtTeller.UserName = GST.Core.CasinoOnline.Configure.UserCreate;
                oMvtTeller.DateApplication = GST.Core.Security.Teller_CasinoConfigSiac.DateApplication();
                oMvtTeller.NoTurn = 1;
                oMvtTeller.Amount = (amount) * oTypeOperation.Sign;
                oMvtTeller.Status = GST.Core.Teller.enStatus.Pending;
                oMvtTeller.Obs = string.Empty;
                oMvtTeller.Sign = (GST.Core.Teller.enSign)oTypeOperation.Sign;
                oMvtTeller.IdPointSale = oTellerUser.IdPointSale;
                oMvtTeller.IdMeans = 1; //Ya que le pagaron en impresora
                GST.Core.Teller.MvtTellerItem oMvtTellerItem = new GST.Core.Teller.MvtTellerItem();

                // Depósito TD
                if (oTypeOperation.LMeansPayment.Find(tv => tv.IdMeans == 1).Value != null)
                    oTvToPay = oTypeOperation.LMeansPayment.Find(tv => tv.IdMeans == 1).Value;
                else
                {
                    // Used when the means with IdMeans 1 has no configured value: the first value
                    // of the operation stands in.
                    oTvToPay = oTypeOperation.LValues[0];
                }

                // 1.- Depósito TD ( IN )
                oMvtTellerItem = new GST.Core.Teller.MvtTellerItem();
                oMvtTellerItem.IdCurrency = oTvToPay.CurrencyType.IdCurrency;
                oMvtTellerItem.IdValue = oTvToPay.IdValue;
                oMvtTellerItem.IdTypeValue = oTvToPay.TypeValue.IdTypeValue;
                oMvtTellerItem.NoMvtTeller = oMvtTeller.NoMvtTeller;
                oMvtTellerItem.Amount = amount;
                oMvtTellerItem.ValidateInventory = false;
                oMvtTellerItem.Sign = GST.Core.Teller.enSign.Positive;
                // Convert.ToInt32 rounds to the nearest integer, with halves going to even. An
                // amount of 250 with a denomination of 100 gives 2.5, which rounds to a quantity
                // of 2.
                oMvtTellerItem.Quantity = Convert.ToInt32(amount / oTvToPay.Denomination);
                oMvtTeller.LMvtTellerItem.Add(oMvtTellerItem);

                // 2.- Valor IVA depósitos ( OUT )
                if (Impuestos.Count > 0)
                {
                    oTvToPay = Impuestos[0].Value;
                    oMvtTellerItem = new GST.Core.Teller.MvtTellerItem();
                    oMvtTellerItem.IdCurrency = oTvToPay.CurrencyType.IdCurrency;
                    oMvtTellerItem.IdValue = oTvToPay.IdValue;
                    oMvtTellerItem.IdTypeValue = oTvToPay.TypeValue.IdTypeValue;
                    oMvtTellerItem.NoMvtTeller = oMvtTeller.NoMvtTeller;
                    // The tax item carries TaxAmount with the sign reversed against the first
                    // operation value. A TaxAmount of 21 with a sign of 1 is stored as -21.
                    oMvtTellerItem.Amount = TaxAmount * (oTypeOperation.LValues[0].Sign) * -1;
                    oMvtTellerItem.ValidateInventory = false;
                    oMvtTellerItem.Sign = GST.Core.Teller.enSign.Negative;
                    // The quantity gets the same reversal as the amount, so a tax of 21 with a
                    // denomination of 1 gives -21.
                    oMvtTellerItem.Quantity = Convert.ToInt32(TaxAmount / oTvToPay.Denomination) * (oTypeOperation.LValues[0].Sign) * -1;
                    oMvtTeller.LMvtTellerItem.Add(oMvtTellerItem);
                }

                // 3.- Monto base libre de iva
                oMvtTellerItem = new GST.Core.Teller.MvtTellerItem();

                // The base item needs the operation to be configured with at least two values. The
                // second value holds the tax-free base.
                oTvToPay = oTypeOperation.LValues[1];
                oMvtTellerItem.IdCurrency = oTvToPay.CurrencyType.IdCurrency;
                oMvtTellerItem.IdValue = oTvToPay.IdValue;
                oMvtTellerItem.IdTypeValue = oTvToPay.TypeValue.IdTypeValue;
                oMvtTellerItem.NoMvtTeller = oMvtTeller.NoMvtTeller;
                oMvtTellerItem.Sign = (GST.Core.Teller.enSign)oTvToPay.Sign;
                // The base amount and its quantity both follow the sign configured on this value.
                oMvtTellerItem.Amount = Value * (oTvToPay.Sign);
                oMvtTellerItem.ValidateInventory = false;
                oMvtTellerItem.Quantity = Convert.ToInt32(Value / oTvToPay.Denomination) * (oTvToPay.Sign);
                // Agrego items a Movimiento
                oMvtTeller.LMvtTellerItem.Add(oMvtTellerItem);

                // This persists the header with its items. oMvtTeller.NoMvtTeller is read
                // afterwards to link the game account record to this teller movement.
                oMvtTeller.Create(ds);

                // Se carga el balance del Cliente
                oBalance = GST.Core.CasinoOnline.Balance.Load((short)BalanceTypes.Total, oClient.IdClient, ds);

                // Se le agrega el movimiento a la cuenta del Cliente
                oMvtGame = new GST.Core.CasinoOnline.MvtGame
                {
                    Balance = oBalance.Amount,
                    Amount = Value,
                    IdClient = oClient.IdClient,
                    IdCasino = oClient.IdCasino,
                    CasinoID = string.Empty,
                    IdOperation = 1010,
                    IdSession = 0,
                    ProviderGameplayId = string.Empty,
                    ProviderTransaccionId = string.Empty,
                    IdMachine = null,
                }; ;

                // The account record ties the game movement to the provider and to the teller
                // movement number. CancelMovementWithoutPreference later relies on that number to
                // find the teller movement.
                oMvtGameAccount = new GST.Core.CasinoOnline.MvtGameAccount();
                oMvtGame.oMvtGameAccount = oMvtGameAccount;
                oMvtGame.oMvtGameAccount.Provider = "Mercado Pago";
                // The record stays Pending until the payment outcome is known.
                oMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Pending;
                oMvtGame.oMvtGameAccount.NoMvtTeller = oMvtTeller.NoMvtTeller;
                // The game movement is created with Amount set to Value rather than the gross
                // amount, and Balance set to the client's total balance as loaded just before.
                oMvtGame.Create(ds);

                // The commit happens before the external preference call, so no database
                // transaction stays open during the network request.
                ds.EndTransaction();
            }
            catch (Exception)
            {
                // Rolling back here undoes both the teller and the game movement. The original
                // exception is discarded and only a fixed message is returned.
                ds.AbortTransaccion();
                oResponseMPHelper.ResponseCode = 1;
                oResponseMPHelper.ResponseDesc = "Error de persistencia del movimiento en Cuenta";
                return oResponseMPHelper;
            }

            try
            {
                // The preference is created from the gross amount and the bonus code, together
                // with the movement that was just committed.
                oResponseMPHelper.ResponseMP = await MercadoPagoCreatePreference(oClient, oMvtGame, BonusCode, amount, ds);

            }
            catch
            {
                // The movements are already committed at this point, so they are cancelled through
                // status updates instead of a rollback.
                CancelMovementWithoutPreference(oMvtGame, ds);
                oResponseMPHelper.ResponseCode = 1;
                oResponseMPHelper.ResponseDesc = "Error en la generación de la Preferencia";
                return oResponseMPHelper;
            }

            // Code 0 means only that the preference was created. The movements stay Pending.
            oResponseMPHelper.ResponseCode = 0;
            oResponseMPHelper.ResponseDesc = "Preferencia de Pago iniciada";
            return oResponseMPHelper;

        }

        /// <summary>A deposit whose payment preference could not be made is never paid: its game and teller movements are cancelled.</summary>
        private static void CancelMovementWithoutPreference(GST.Core.CasinoOnline.MvtGame oMvtGame, DataServer ds)
        {
            // The account status is updated first and independently. No transaction is opened
            // here, so the two updates in this method are applied separately.
            oMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Cancelado;
            oMvtGame.oMvtGameAccount.Update(ds);
            // The teller movement is reloaded by the number stored on the account record, not
            // taken from the calling method.
            GST.Core.Teller.MvtTeller oMvtTeller = GST.Core.Teller.MvtTeller.Load(ds, oMvtGame.oMvtGameAccount.NoMvtTeller);
            oMvtTeller.Status = GST.Core.Teller.enStatus.Anulado;
            // UpdateQR is the call that persists the Anulado status on the reloaded teller
            // movement.
            oMvtTeller.UpdateQR(ds);
        }

    }

}
