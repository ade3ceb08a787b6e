using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace gallaVan.Services;

/// <summary>
/// Credit count on the site: the balance per Apple ID, and a spend per sign that carries a
/// unique ref.
/// </summary>
public static class SiteCredits
{
    private const string Base = "https://api.example/online/api/desktop/";
    private static readonly HttpClient Http = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(15));

    /// <summary>Posts the body as JSON. Returns (status, body).</summary>
    private static async Task<(int Status, JsonElement Body)?> PostAsync(string path, Dictionary<string, object?> body)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync(Base + path, body);
            var text = await resp.Content.ReadAsStringAsync();
            // An empty body becomes a default JsonElement whose ValueKind is Undefined. Callers
            // must check ValueKind before reading it.
            var element = string.IsNullOrWhiteSpace(text) ? new JsonElement() : JsonDocument.Parse(text).RootElement.Clone();
            return ((int)resp.StatusCode, element);
        }
        catch { return null; } // network/DNS — caller decides (don't count anything)
    }

    /// <summary>How many credits are left (0 if the account isn't linked / site unreachable).</summary>
    public static async Task<int> AvailableAsync(string appleId)
    {
        var r = await PostAsync("balance", new() { ["apple_id"] = appleId });
        // An unreachable site, a non-200 status and a non-object body all read as zero credits. A
        // caller cannot tell them apart from a truly empty balance.
        if (r is not { Status: 200 } || r.Value.Body.ValueKind != JsonValueKind.Object) return 0;
        return r.Value.Body.TryGetProperty("available", out var available) && available.TryGetInt32(out var count) ? count : 0;
    }

    /// <summary>Debits one credit for a sign; true when the server accepted it.</summary>
    public static async Task<bool> SpendAsync(string appleId, long appId, string name)
    {
        var r = await PostAsync("spend", new()
        {
            ["apple_id"] = appleId,
            ["app_id"] = appId > 0 ? appId : 1L,
            ["name"] = name,
            ["ref"] = Guid.NewGuid().ToString("N"),
            ["platform"] = "windows",
        });
        // Only status 200 counts as accepted. A network failure returns false, even if the server
        // may have processed the request.
        return r is { Status: 200 };
    }
}
