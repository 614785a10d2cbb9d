// Stand-in for the mercadopago-sdk package, which this machine's NuGet does not serve.
// Only the types and members the controllers use. The clients make real HTTP calls with
// MercadoPago's JSON field names to the base address of the appSettings key
// "MercadoPagoBaseUrl", authorised with the call's RequestOptions.AccessToken, else MercadoPagoConfig.AccessToken.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace MercadoPago.Config
{
    public static class MercadoPagoConfig
    {
        public static string AccessToken { get; set; }

        internal static string BaseUrl =>
            (ConfigurationManager.AppSettings["MercadoPagoBaseUrl"] ?? "https://api.mercadopago.com").TrimEnd('/');
    }
}

namespace MercadoPago.Client
{
    using MercadoPago.Config;

    public class RequestOptions
    {
        public string AccessToken { get; set; }
    }

    internal static class Http
    {
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore
        };

        internal static async Task<T> SendAsync<T>(HttpMethod method, string path, object body, RequestOptions options)
        {
            using (var http = new HttpClient())
            {
                var request = new HttpRequestMessage(method, MercadoPagoConfig.BaseUrl + path);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options?.AccessToken ?? MercadoPagoConfig.AccessToken);
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body, Settings), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false);
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException(string.Format("MercadoPago {0} {1}: {2}", (int)response.StatusCode, path, text));
                return JsonConvert.DeserializeObject<T>(text, Settings);
            }
        }

        internal static T Send<T>(HttpMethod method, string path, object body, RequestOptions options)
        {
            return Task.Run(() => SendAsync<T>(method, path, body, options)).GetAwaiter().GetResult();
        }
    }
}

namespace MercadoPago.Client.Common
{
    public class IdentificationRequest
    {
        public string Type { get; set; }
        public string Number { get; set; }
    }
}

namespace MercadoPago.Resource.Preference
{
    public class Preference
    {
        public string Id { get; set; }
        public string InitPoint { get; set; }
        public string SandboxInitPoint { get; set; }
    }
}

namespace MercadoPago.Client.Preference
{
    using MercadoPago.Client.Common;
    using MercadoPago.Resource.Preference;

    public class PreferenceItemRequest
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public int? Quantity { get; set; }
        public string CurrencyId { get; set; }
        public decimal? UnitPrice { get; set; }
    }

    public class PreferenceBackUrlsRequest
    {
        public string Success { get; set; }
        public string Failure { get; set; }
        public string Pending { get; set; }
    }

    public class PreferencePayerRequest
    {
        public string Email { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public IdentificationRequest Identification { get; set; }
    }

    public class PreferenceRequest
    {
        public string ExternalReference { get; set; }
        public IList<PreferenceItemRequest> Items { get; set; }
        public PreferenceBackUrlsRequest BackUrls { get; set; }
        public bool? BinaryMode { get; set; }
        public string AutoReturn { get; set; }
        public string NotificationUrl { get; set; }
        public string StatementDescriptor { get; set; }
        public string Purpose { get; set; }
        public PreferencePayerRequest Payer { get; set; }
        public bool? Expires { get; set; }
        public DateTime? ExpirationDateTo { get; set; }
    }

    public class PreferenceClient
    {
        public Task<Preference> CreateAsync(PreferenceRequest request, RequestOptions requestOptions = null)
        {
            return Http.SendAsync<Preference>(HttpMethod.Post, "/checkout/preferences", request, requestOptions);
        }
    }
}

namespace MercadoPago.Resource.Payment
{
    public class PaymentOrder
    {
        public long? Id { get; set; }
    }

    /// <summary>
    /// Only these fields are read from the response, while the SDK's Payment carries many more,
    /// such as payer and fee details.
    /// </summary>
    public class Payment
    {
        public long? Id { get; set; }
        public string Status { get; set; }
        public string StatusDetail { get; set; }
        public decimal? TransactionAmount { get; set; }
        public PaymentOrder Order { get; set; }
    }
}

namespace MercadoPago.Client.Payment
{
    using MercadoPago.Resource.Payment;

    public class PaymentPayerRequest
    {
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class PaymentCreateRequest
    {
        public decimal? TransactionAmount { get; set; }
        public string Token { get; set; }
        public string Description { get; set; }
        public int? Installments { get; set; }
        public string PaymentMethodId { get; set; }
        public string IssuerId { get; set; }
        public string NotificationUrl { get; set; }
        public string StatementDescriptor { get; set; }
        public string ExternalReference { get; set; }
        public bool? BinaryMode { get; set; }
        public PaymentPayerRequest Payer { get; set; }
    }

    public class PaymentClient
    {
        public Payment Get(long id, RequestOptions requestOptions = null)
        {
            return Http.Send<Payment>(HttpMethod.Get, "/v1/payments/" + id, null, requestOptions);
        }

        public Task<Payment> CreateAsync(PaymentCreateRequest request, RequestOptions requestOptions = null)
        {
            return Http.SendAsync<Payment>(HttpMethod.Post, "/v1/payments", request, requestOptions);
        }
    }
}

namespace MercadoPago.Resource.MerchantOrder
{
    public class MerchantOrderPayment
    {
        public long? Id { get; set; }
        public string Status { get; set; }
        public decimal? TransactionAmount { get; set; }
    }

    /// <summary>
    /// Only these fields are read from the response, while the SDK's MerchantOrder carries more,
    /// such as its items and shipments.
    /// </summary>
    public class MerchantOrder
    {
        public long? Id { get; set; }
        public string ExternalReference { get; set; }
        public decimal? TotalAmount { get; set; }
        public List<MerchantOrderPayment> Payments { get; set; }
    }
}

namespace MercadoPago.Client.MerchantOrder
{
    using MercadoPago.Resource.MerchantOrder;

    public class MerchantOrderClient
    {
        public MerchantOrder Get(long id, RequestOptions requestOptions = null)
        {
            return Http.Send<MerchantOrder>(HttpMethod.Get, "/merchant_orders/" + id, null, requestOptions);
        }
    }
}
