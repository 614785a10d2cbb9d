// Stand-in for Evolution's API (Evolution Gaming's live casino), the part of it the site calls, under /evolution:
// - UA2 user authentication, POST /evolution/ua/v1/{casinoKey}/{apiToken}: opens a game session for the player
//   and the game category (and table) asked, and answers {"entry": ..., "entryEmbedded": ...}, the address the
//   player is sent to;
// - that entry, GET /evolution/entry?JSESSIONID=...: the game client's page, here a line naming the player and
//   the table of the session; unknown sessions are not found;
// - the External Lobby API, GET /evolution/api/lobby/v1/{casinoKey}/state, with basic authentication (user: the
//   casino key): the lobby state {"tables": {...}} read from the JSON file named by the EVOLUTION_LOBBY variable
//   (tests/data/evolution-lobby.json for the tests), or no tables when there is none.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

static class Evolution
{
    static readonly ConcurrentDictionary<string, string> Sessions = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/evolution/ua/v1/{casinoKey}/{apiToken}", async (HttpRequest request) =>
        {
            JsonNode login = await JsonNode.ParseAsync(request.Body);
            string player = (string)login?["player"]?["id"];
            string category = (string)login?["config"]?["game"]?["category"];
            string table = (string)login?["config"]?["game"]?["table"]?["id"];
            if (string.IsNullOrEmpty(player) || string.IsNullOrEmpty(category))
                return Results.BadRequest(new { errors = new[] { new { code = "G.1", message = "player.id and config.game.category are required" } } });
            string session = Guid.NewGuid().ToString("N");
            Sessions[session] = $"player {player}, {category} table {table ?? "lobby"}";
            string entry = "/entry?JSESSIONID=" + session;
            return Results.Json(new { entry, entryEmbedded = entry + "&embedded=true" });
        });

        app.MapGet("/evolution/entry", (string JSESSIONID) =>
            Sessions.TryGetValue(JSESSIONID ?? "", out string what)
                ? Results.Content($"<html><body>Evolution live casino: {what}</body></html>", "text/html")
                : Results.NotFound());

        app.MapGet("/evolution/api/lobby/v1/{casinoKey}/state", (HttpContext context, string casinoKey) =>
        {
            string authorization = context.Request.Headers.Authorization;
            string user = null;
            if (authorization != null && authorization.StartsWith("Basic "))
                user = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':')[0];
            if (user != casinoKey)
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"Evolution\"";
                return Results.Unauthorized();
            }
            string file = Environment.GetEnvironmentVariable("EVOLUTION_LOBBY");
            return Results.Content(file != null && File.Exists(file) ? File.ReadAllText(file) : "{\"tables\": {}}", "application/json");
        });
    }
}
