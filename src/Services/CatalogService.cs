using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace gallaVan.Services;

/// Search over the public Apple catalogue — it is free and requires no account.
public static class CatalogService
{
    /// Application's state in the store: current version, artwork, size, name and bundle id.
    public record StoreInfo(string Version, string Artwork, long Size, string Name = "", string BundleId = "");

    /// Search result: one application only, already without duplicates across all regions.
    public record Found(long Id, string Name, string Developer, string BundleId, string? Artwork);

    /// Store regions that are queried in turn.
    private static readonly string[] Countries = { "ru", "th", "us" };

    /// <summary>
    /// One shared client for all requests, with a 25-second timeout per call.
    /// </summary>
    private static readonly HttpClient Http = NetworkService.CreateHttpClient(System.TimeSpan.FromSeconds(25));

    /// Store state of all given ids, merged over all regions; ids are looked up 150 per request.
    public static async Task<Dictionary<long, StoreInfo>> StatusAsync(IEnumerable<long> ids)
    {
        // Non-positive ids are dropped and duplicates removed, so an empty or all-zero input sends
        // no request.
        var list = ids.Where(i => i > 0).Distinct().ToList();
        var found = new Dictionary<long, StoreInfo>();
        if (list.Count == 0) return found;

        // One URL per region per chunk of up to 150 ids; e.g. 320 ids give 3 chunks × 3 regions =
        // 9 requests, all sent at once.
        var urls = new List<string>();
        foreach (var country in Countries)
            for (var i = 0; i < list.Count; i += 150)
                urls.Add("https://itunes.apple.com/lookup?id=" + string.Join(',', list.Skip(i).Take(150)) + "&country=" + country);

        // WhenAll keeps the order of the URL list, so with TryAdd the first region in Countries
        // wins for an id found in several.
        foreach (var part in await Task.WhenAll(urls.Select(AskAsync)))
            foreach (var kv in part)
                found.TryAdd(kv.Key, kv.Value);

        return found;
    }

    /// Number out of whatever text got in: pure AppID or link (…/id422689480).
    public static long AppIdFrom(string text)
    {
        text = text.Trim();
        // Six or more digits only are taken as a bare id; shorter numbers go through the pattern
        // and yield 0.
        if (text.Length >= 6 && text.All(char.IsDigit) && long.TryParse(text, out var direct))
            return direct;
        // Takes the first "id" followed by 6–12 digits, e.g. ".../id422689480" gives 422689480; no
        // match returns 0.
        var m = System.Text.RegularExpressions.Regex.Match(text, @"id([0-9]{6,12})");
        return m.Success && long.TryParse(m.Groups[1].Value, out var id) ? id : 0;
    }

    /// Search by words over the regions in turn, merging results without duplicates until the limit is reached.
    public static async Task<List<Found>> SearchAsync(string term, int limit = 8)
    {
        var result = new List<Found>();
        foreach (var country in Countries)   // region by region, so that both Russian and English names are found
        {
            try
            {
                // Each region is asked for up to the full limit, so the merged list can exceed it
                // before trimming.
                var url = "https://itunes.apple.com/search?term=" + Uri.EscapeDataString(term) + $"&entity=software&limit={limit}&country={country}";
                using var doc = JsonDocument.Parse(await Http.GetStringAsync(url));
                if (!doc.RootElement.TryGetProperty("results", out var list)) continue;
                foreach (var r in list.EnumerateArray())
                {
                    if (!r.TryGetProperty("trackId", out var idEl) || !idEl.TryGetInt64(out var appId)) continue;
                    // Dedup is by trackId, keeping the entry from the earlier region.
                    if (result.Any(f => f.Id == appId)) continue;   // already found in another region
                    static string? S(JsonElement e, string key) => e.TryGetProperty(key, out var v) ? v.GetString() : null;
                    result.Add(new Found(appId, S(r, "trackName") ?? "", S(r, "artistName") ?? "", S(r, "bundleId") ?? "",
                        r.TryGetProperty("artworkUrl100", out var icon) ? icon.GetString() : null));
                }
            }
            catch { }   // one region fell over — go to next one, others may answer

            // Later regions are asked only while fewer than the limit are collected.
            if (result.Count >= limit) break;
        }
        // Trims the overflow from the last region queried.
        return result.Take(limit).ToList();
    }

    /// One regional lookup request — version, artwork, size, name and bundle id of each application found there.
    private static async Task<Dictionary<long, StoreInfo>> AskAsync(string url)
    {
        var part = new Dictionary<long, StoreInfo>();
        try
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(url));
            if (!doc.RootElement.TryGetProperty("results", out var list)) return part;
            foreach (var r in list.EnumerateArray())
            {
                if (!r.TryGetProperty("trackId", out var idEl) || !idEl.TryGetInt64(out var appId)) continue;
                long size = 0;
                // The size arrives as a JSON string; a missing or unparsable value leaves 0.
                if (r.TryGetProperty("fileSizeBytes", out var sizeEl)) long.TryParse(sizeEl.GetString(), out size);
                // A missing version shows as "?"; a repeated trackId within one answer keeps the
                // last entry.
                part[appId] = new StoreInfo(r.TryGetProperty("version", out var v) ? v.GetString() ?? "?" : "?",
                    r.TryGetProperty("artworkUrl100", out var icon) ? icon.GetString() : null, size,
                    r.TryGetProperty("trackName", out var nm) ? nm.GetString() ?? "" : "",
                    r.TryGetProperty("bundleId", out var bid) ? bid.GetString() ?? "" : "");
            }
        }
        catch { }   // this region's results are just skipped
        return part;
    }
}
