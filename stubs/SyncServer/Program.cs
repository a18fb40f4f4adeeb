// Replacement for the WalkingPadRemote sync server: the three calls the app's API client makes,
// with accounts and sessions held in memory while it runs.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
SyncEndpoints.Map(app);
app.Run("https://localhost:44320");

public static class SyncEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        var keysByEmail = new ConcurrentDictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        var entriesByKey = new ConcurrentDictionary<Guid, Dictionary<string, JsonNode>>();

        // Gives the key of the email's account, making the account on the first call
        app.MapPost("/api/magicloginnoemailsent", (JsonObject body) =>
        {
            var email = body["email"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(email))
                return Results.BadRequest("An email is needed");
            var key = keysByEmail.GetOrAdd(email.Trim(), _ => Guid.NewGuid());
            entriesByKey.TryAdd(key, new());
            return Results.Ok(new { key });
        });

        app.MapGet("/api/testauthorized", (HttpRequest request) =>
            Account(request) is null ? Results.Unauthorized() : Results.Ok());

        // Keeps the sent sessions, merged by id with those held, and gives back all of them
        app.MapPost("/api/sync", (HttpRequest request, JsonObject body) =>
        {
            var entries = Account(request);
            if (entries is null)
                return Results.Unauthorized();
            lock (entries)
            {
                foreach (var entry in body["historyEntries"]?.AsArray() ?? [])
                    entries[entry!["id"]!.GetValue<string>()] = entry.DeepClone();
                return Results.Ok(new { historyEntries = entries.Values.ToList() });
            }
        });

        Dictionary<string, JsonNode>? Account(HttpRequest request) =>
            Guid.TryParse(request.Headers["X-Api-Key"], out var key) && entriesByKey.TryGetValue(key, out var entries) ? entries : null;
    }
}
