// Stand-in for Prisma's Decidir API (payments by card), under /prisma: it keeps its tokens and payments in memory.
// Rule of approval: a payment is approved only when the card's holder name, given when its token was made, is
// "APRO" (as MercadoPago's test cards); with any other holder name the payment is rejected (reason 5, "DENEGADA").
// A token needs the public key in the apikey header, a payment or a refund the private key: the two keys of the
// settings (db/01_settings.sql), accepted here as written.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

public static class Prisma
{
    const string PublicKey = "prisma-public-key", PrivateKey = "prisma-private-key";

    record Token(string Bin, string LastFour, string HolderName);
    class Payment { public int Id; public long Amount; public string Status; }

    static readonly ConcurrentDictionary<string, Token> Tokens = new();
    static readonly ConcurrentDictionary<int, Payment> Payments = new();
    static int lastId;

    public static void Map(WebApplication app)
    {
        app.MapPost("/prisma/tokens", async (HttpRequest request) =>
        {
            if (request.Headers["apikey"] != PublicKey)
                return Unauthorized();
            JsonNode card = await JsonNode.ParseAsync(request.Body);
            string number = (string)card["card_number"] ?? "";
            string id = Guid.NewGuid().ToString();
            var token = new Token(number.Substring(0, 6), number.Substring(number.Length - 4), (string)card["card_holder_name"]);
            Tokens[id] = token;
            return Results.Json(new
            {
                id, status = "active", card_number_length = number.Length, date_created = DateTime.Now, bin = token.Bin,
                last_four_digits = token.LastFour, security_code_length = ((string)card["security_code"] ?? "").Length,
                expiration_month = (string)card["card_expiration_month"], expiration_year = (string)card["card_expiration_year"], cardholder = new { identification = card["card_holder_identification"], name = token.HolderName }
            }, statusCode: 201);
        });

        app.MapPost("/prisma/payments", async (HttpRequest request) =>
        {
            if (request.Headers["apikey"] != PrivateKey)
                return Unauthorized();
            JsonNode pay = await JsonNode.ParseAsync(request.Body);
            if (!Tokens.TryRemove((string)pay["token"] ?? "", out Token token))
                return Invalid("token");
            bool approved = token.HolderName == "APRO";
            var payment = new Payment { Id = Interlocked.Increment(ref lastId), Amount = (long)pay["amount"], Status = approved ? "approved" : "rejected" };
            Payments[payment.Id] = payment;
            // This stub always answers with one installment, a single payment type and the
            // currency "ars", whatever the request sent, whereas Decidir reports the installments
            // and currency given in the payment request.
            return Results.Json(new
            {
                id = payment.Id, site_transaction_id = (string)pay["site_transaction_id"], payment_method_id = (int)pay["payment_method_id"],
                amount = payment.Amount, currency = "ars", status = payment.Status, bin = token.Bin, installments = 1, payment_type = "single", date = DateTime.Now,
                status_details = new
                {
                    ticket = payment.Id.ToString(), card_authorization_code = approved ? payment.Id.ToString("D6") : "",
                    error = approved ? null : new { type = "invalid_card", reason = new { id = 5, description = "DENEGADA", additional_description = "" } }
                }
            }, statusCode: approved ? 201 : 402);
        });

        app.MapPost("/prisma/payments/{id:int}/refunds", (HttpRequest request, int id) =>
        {
            if (request.Headers["apikey"] != PrivateKey)
                return Unauthorized();
            if (!Payments.TryGetValue(id, out Payment payment))
                return Results.Json(new { error_type = "not_found_error", entity_name = "payment", id = id.ToString() }, statusCode: 404);
            lock (payment)
            {
                if (payment.Status != "approved")
                    return Results.Json(new { error_type = "invalid_status_error", validation_errors = new[] { new { code = "invalid_status", param = payment.Status } } }, statusCode: 400);
                payment.Status = "refunded";
            }
            return Results.Json(new { id = Interlocked.Increment(ref lastId), amount = payment.Amount, sub_payments = (object)null, error = (object)null, status = "approved" }, statusCode: 201);
        });
    }

    static IResult Unauthorized() => Results.Json(new { message = "Invalid authentication credentials" }, statusCode: 401);

    static IResult Invalid(string param) =>
        Results.Json(new { error_type = "invalid_request_error", validation_errors = new[] { new { code = "invalid_param", param } } }, statusCode: 400);
}
