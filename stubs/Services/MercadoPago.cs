// Stand-in for MercadoPago's API (api.mercadopago.com), which can't be had here, under /mercadopago in MercadoPago's
// JSON: the OAuth token, Checkout Pro preferences, card tokens, payments, merchant orders and refunds.
// Nothing is paid unless the payer's own call asks for it:
// - a checkout is paid only by POST /mercadopago/checkout/preferences/{id}/pay, the call a test or a try makes as
//   the payer ({"status": "approved" | "rejected", "amount": optional, the preference's total by
//   default}); it creates the payment and the merchant order and sends MercadoPago's IPN to the preference's
//   notification_url (with &topic=payment&id=<payment id>);
// - a card payment is approved only when its card token's holder is MercadoPago's test name APRO, else rejected.
// A refund (POST /v1/payments/{id}/refunds, 201) makes an approved payment refunded and notifies its notification_url.
using System.Text;
using System.Text.Json.Nodes;

public static class MercadoPago
{
    const long CollectorId = 1300000001;
    static readonly object Sync = new();
    static readonly Dictionary<string, JsonObject> Preferences = new();
    static readonly Dictionary<string, string> CardHolders = new();
    static readonly Dictionary<long, JsonObject> Payments = new();
    static readonly Dictionary<long, JsonObject> Orders = new();
    static readonly HttpClient Notifier = new() { Timeout = TimeSpan.FromMinutes(3) };
    static long lastId = 1000000000;

    public static void Map(WebApplication app)
    {
        var mp = app.MapGroup("/mercadopago");

        mp.MapPost("/oauth/token", async (HttpRequest r) =>
        {
            JsonObject body = await Body(r);
            // Any non-empty client_id and client_secret are accepted and each call mints a new
            // random token, unlike MercadoPago, which checks the credentials.
            if ((string)body["grant_type"] != "client_credentials" || string.IsNullOrEmpty((string)body["client_id"]) || string.IsNullOrEmpty((string)body["client_secret"]))
                return Error(400, "invalid_client", "invalid client_id or client_secret");
            return Results.Json(new JsonObject
            {
                ["access_token"] = "APP_USR-" + Guid.NewGuid().ToString("N"), ["token_type"] = "Bearer", ["expires_in"] = 21600,
                ["scope"] = "offline_access payments read write", ["user_id"] = CollectorId, ["live_mode"] = false
            });
        });

        mp.MapPost("/checkout/preferences", async (HttpRequest r) =>
        {
            if (!Authorized(r)) return Unauthorized();
            JsonObject pref = await Body(r);
            string id = CollectorId + "-" + Guid.NewGuid();
            pref["id"] = id;
            pref["collector_id"] = CollectorId;
            pref["date_created"] = Now();
            pref["init_point"] = Base(r) + "/checkout/v1/redirect?pref_id=" + id;
            pref["sandbox_init_point"] = Base(r) + "/checkout/v1/redirect?pref_id=" + id + "&sandbox=true";
            lock (Sync) Preferences[id] = pref;
            return Results.Json(pref, statusCode: 201);
        });

        mp.MapPost("/checkout/preferences/{id}/pay", async (string id, HttpRequest r) =>
        {
            JsonObject body = await Body(r);
            string status = (string)body["status"];
            if (status != "approved" && status != "rejected")
                return Error(400, "bad_request", "status must be approved or rejected");
            JsonObject payment;
            lock (Sync)
            {
                if (!Preferences.TryGetValue(id, out JsonObject pref))
                    return Error(404, "not_found", "preference not found");
                decimal total = 0;
                foreach (JsonNode item in pref["items"].AsArray())
                    total += (decimal)item["unit_price"] * ((int?)item["quantity"] ?? 1);
                if (pref["merchant_order_id"] == null)
                {
                    long orderId = ++lastId;
                    Orders[orderId] = new JsonObject
                    {
                        ["id"] = orderId, ["preference_id"] = id, ["external_reference"] = (string)pref["external_reference"],
                        ["collector"] = new JsonObject { ["id"] = CollectorId }, ["total_amount"] = Amount(total), ["payment_ids"] = new JsonArray(),
                        ["notification_url"] = (string)pref["notification_url"], ["date_created"] = Now()
                    };
                    pref["merchant_order_id"] = orderId;
                }
                long order = (long)pref["merchant_order_id"];
                payment = NewPayment((decimal?)body["amount"] ?? total, status, status == "approved" ? "accredited" : "cc_rejected_other_reason",
                    (string)pref["notification_url"], (string)pref["external_reference"], order);
                payment["payer"] = pref["payer"]?.DeepClone();
                Orders[order]["payment_ids"].AsArray().Add((long)payment["id"]);
            }
            int notified = await Notify(payment, "payment.created");
            JsonObject answer = payment.DeepClone().AsObject();
            answer["notification_status"] = notified;
            return Results.Json(answer, statusCode: 201);
        });

        mp.MapPost("/v1/card_tokens", async (HttpRequest r) =>
        {
            JsonObject card = await Body(r);
            string number = ((string)card["card_number"] ?? "").Replace(" ", "");
            if (number.Length < 13)
                return Error(400, "bad_request", "invalid card_number");
            string token = Guid.NewGuid().ToString("N");
            lock (Sync) CardHolders[token] = (string)card["cardholder"]?["name"] ?? "";
            return Results.Json(new JsonObject
            {
                ["id"] = token, ["first_six_digits"] = number.Substring(0, 6), ["last_four_digits"] = number.Substring(number.Length - 4),
                ["expiration_month"] = card["expiration_month"]?.DeepClone(), ["expiration_year"] = card["expiration_year"]?.DeepClone(),
                ["cardholder"] = card["cardholder"]?.DeepClone(), ["status"] = "active", ["date_created"] = Now(),
                ["card_number_length"] = number.Length, ["security_code_length"] = ((string)card["security_code"] ?? "").Length, ["live_mode"] = false
            }, statusCode: 201);
        });

        mp.MapPost("/v1/payments", async (HttpRequest r) =>
        {
            if (!Authorized(r)) return Unauthorized();
            JsonObject request = await Body(r);
            JsonObject payment;
            lock (Sync)
            {
                if (!CardHolders.TryGetValue((string)request["token"] ?? "", out string holder))
                    return Error(400, "bad_request", "Invalid card_token_id", 2006);
                CardHolders.Remove((string)request["token"]);
                bool approved = holder == "APRO";
                payment = NewPayment((decimal)request["transaction_amount"], approved ? "approved" : "rejected", approved ? "accredited" : "cc_rejected_other_reason",
                    (string)request["notification_url"], (string)request["external_reference"], null);
                foreach (string field in new[] { "description", "installments", "payment_method_id", "issuer_id", "statement_descriptor", "binary_mode", "payer" })
                    payment[field] = request[field]?.DeepClone();
            }
            return Results.Json(payment, statusCode: 201);
        });

        mp.MapGet("/v1/payments/{id:long}", (long id, HttpRequest r) =>
        {
            if (!Authorized(r)) return Unauthorized();
            lock (Sync)
                return Payments.TryGetValue(id, out JsonObject payment) ? Results.Json(payment) : Error(404, "not_found", "Payment not found", 2000);
        });

        mp.MapPost("/v1/payments/{id:long}/refunds", async (long id, HttpRequest r) =>
        {
            if (!Authorized(r)) return Unauthorized();
            JsonObject payment, refund;
            lock (Sync)
            {
                if (!Payments.TryGetValue(id, out payment))
                    return Error(404, "not_found", "Payment not found", 2000);
                if ((string)payment["status"] != "approved")
                    return Error(400, "bad_request", "Payment not refundable: " + (string)payment["status"]);
                // The whole transaction_amount is always refunded and the request body is not
                // read, unlike MercadoPago, where an amount in the body makes a partial refund.
                decimal amount = (decimal)payment["transaction_amount"];
                refund = new JsonObject
                {
                    ["id"] = ++lastId, ["payment_id"] = id, ["amount"] = Amount(amount), ["status"] = "approved",
                    ["source"] = new JsonObject { ["type"] = "collector", ["id"] = CollectorId.ToString() }, ["date_created"] = Now()
                };
                payment["status"] = "refunded";
                payment["status_detail"] = "refunded";
                payment["transaction_amount_refunded"] = Amount(amount);
                payment["date_last_updated"] = Now();
                payment["refunds"].AsArray().Add(refund.DeepClone());
            }
            await Notify(payment, "payment.updated");
            return Results.Json(refund, statusCode: 201);
        });

        mp.MapGet("/merchant_orders/{id:long}", (long id, HttpRequest r) =>
        {
            if (!Authorized(r)) return Unauthorized();
            lock (Sync)
            {
                if (!Orders.TryGetValue(id, out JsonObject stored))
                    return Error(404, "not_found", "Merchant Order not found");
                JsonObject order = stored.DeepClone().AsObject();
                order.Remove("payment_ids");
                JsonArray payments = new();
                decimal paid = 0, refunded = 0;
                foreach (JsonNode paymentId in stored["payment_ids"].AsArray())
                {
                    JsonObject p = Payments[(long)paymentId];
                    if ((string)p["status"] == "approved") paid += (decimal)p["transaction_amount"];
                    refunded += (decimal)p["transaction_amount_refunded"];
                    payments.Add(new JsonObject
                    {
                        ["id"] = p["id"].DeepClone(), ["transaction_amount"] = p["transaction_amount"].DeepClone(),
                        ["total_paid_amount"] = p["transaction_amount"].DeepClone(), ["currency_id"] = "ARS", ["status"] = p["status"].DeepClone(),
                        ["status_detail"] = p["status_detail"].DeepClone(), ["date_approved"] = p["date_approved"]?.DeepClone(),
                        ["date_created"] = p["date_created"].DeepClone(), ["last_modified"] = p["date_last_updated"].DeepClone(),
                        ["amount_refunded"] = p["transaction_amount_refunded"].DeepClone()
                    });
                }
                decimal total = (decimal)order["total_amount"];
                order["payments"] = payments;
                order["paid_amount"] = Amount(paid);
                order["refunded_amount"] = Amount(refunded);
                order["status"] = paid >= total ? "closed" : "opened";
                order["order_status"] = paid >= total ? "paid" : paid > 0 ? "partially_paid" : "payment_required";
                return Results.Json(order);
            }
        });
    }

    /// <summary>A payment kept by the stand-in (call under Sync).</summary>
    static JsonObject NewPayment(decimal amount, string status, string detail, string notificationUrl, string externalReference, long? orderId)
    {
        long id = ++lastId;
        string now = Now();
        JsonObject payment = new()
        {
            ["id"] = id, ["date_created"] = now, ["date_approved"] = status == "rejected" ? null : now, ["date_last_updated"] = now,
            ["status"] = status, ["status_detail"] = detail, ["currency_id"] = "ARS", ["transaction_amount"] = Amount(amount),
            ["transaction_amount_refunded"] = Amount(0m), ["collector_id"] = CollectorId,
            ["merchant_account_id"] = null, ["external_reference"] = externalReference, ["notification_url"] = notificationUrl,
            ["order"] = orderId == null ? null : new JsonObject { ["id"] = orderId, ["type"] = "mercadopago" },
            ["refunds"] = new JsonArray(), ["live_mode"] = false
        };
        Payments[id] = payment;
        return payment;
    }

    /// <summary>
    /// Sends MercadoPago's notification of the payment to its notification_url: the IPN's topic and id in the query,
    /// the webhook's JSON in the body. Answers the status the site gave, 0 when there is no URL or it can't be reached.
    /// </summary>
    static async Task<int> Notify(JsonObject payment, string action)
    {
        string url, id;
        lock (Sync)
        {
            url = (string)payment["notification_url"];
            id = payment["id"].ToString();
        }
        if (string.IsNullOrEmpty(url))
            return 0;
        JsonObject body = new()
        {
            ["action"] = action, ["api_version"] = "v1", ["data"] = new JsonObject { ["id"] = id }, ["date_created"] = Now(),
            ["id"] = Interlocked.Increment(ref lastId), ["live_mode"] = false, ["type"] = "payment", ["user_id"] = CollectorId.ToString()
        };
        try
        {
            using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            // The notification is posted once, with no retry after a failure or an error status,
            // unlike MercadoPago, which retries notifications the site does not acknowledge.
            using var response = await Notifier.PostAsync(url + (url.Contains('?') ? "&" : "?") + "topic=payment&id=" + id, content);
            return (int)response.StatusCode;
        }
        catch (HttpRequestException)
        {
            return 0;
        }
    }

    static async Task<JsonObject> Body(HttpRequest r)
    {
        string text = await new StreamReader(r.Body).ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text).AsObject();
    }

    static bool Authorized(HttpRequest r)
    {
        string header = r.Headers.Authorization.ToString();
        // Any non-empty Bearer token passes, so tokens from /oauth/token are never looked up,
        // unlike MercadoPago, which answers 401 for an access token it did not issue.
        return header.StartsWith("Bearer ") && header.Substring(7).Trim().Length > 0;
    }

    static IResult Unauthorized() => Error(401, "unauthorized", "invalid access token");

    static IResult Error(int status, string error, string message, int cause = 0) =>
        Results.Json(new JsonObject
        {
            ["message"] = message, ["error"] = error, ["status"] = status,
            ["cause"] = new JsonArray(new JsonObject { ["code"] = cause, ["description"] = message })
        }, statusCode: status);

    /// <summary>An amount as MercadoPago writes it: no trailing zeros (100, 58.8).</summary>
    static decimal Amount(decimal amount) => amount / 1.000000000000000000000000000000000m;

    static string Base(HttpRequest r) => r.Scheme + "://" + r.Host + "/mercadopago";

    static string Now() => DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz");
}
