using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Claunia.PropertyList;
using Microsoft.Win32;

namespace gallaVan.Services;

/// <summary>
/// Product analytics — all of the events are automatic, without the user sending a file:
/// – step — one of the app's measured steps, with the error category and the time it took.
/// – install — a device with the restored apps count, model and iOS.
/// – app — an app was restored or transferred.
/// – card — the app's card from iTunesMetadata.plist.
/// There's NO Apple ID in the text fields — Scrub cuts e-mails and numbers.
/// </summary>
public static class StatsService
{
    private const string Endpoint = "https://api.example/lic/stats";
    private const string AppEndpoint = "https://api.example/lic/app";
    private const string CardEndpoint = "https://api.example/online/api/card";
    private static readonly HttpClient Http = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(15));

    /// <summary>The master switch «Send usage statistics». The default (no saved value) = ON —
    /// turned on by default, can be turned off.</summary>
    public static bool Enabled
    {
        get => Settings.GetBool("sendStats", true);
        set
        {
            // The off-notice is sent only on a real transition from on to off, and while the stats
            // are still enabled. It goes out before the new value is saved, without waiting for
            // it.
            if (!value && Enabled) _ = SendOffAsync();
            Settings.SetBool("sendStats", value);
        }
    }

    /// <summary>Commit of the off-switch: EXPLICITLY (stats=off) — the server must KNOW it was switched off,
    /// instead of waiting for the next run's request. Errors are swallowed.</summary>
    private static async Task SendOffAsync()
    {
        try
        {
            await Http.PostAsJsonAsync(Endpoint, new Dictionary<string, object?>
            {
                ["app"] = "gallaVan", ["machine"] = LicenseService.MachineId, ["version"] = App.Version,
                ["platform"] = "windows", ["stats"] = "off",
            });
        }
        catch { }
    }

    /// <summary>Sends app/machine, version, platform, lang, Windows name, license (pro/free) and free_used
    /// (free signs used), plus the step or the device when passed. Returns the HTTP status or the error text.</summary>
    public static async Task<string> ReportAsync(string? phone = null, string? model = null, string? ios = null,
        int restored = 0, string? step = null, int? placeholders = null, string? err = null, int? prepMin = null, string? errText = null)
    {
        // When disabled, nothing is sent and the localized "off" text comes back in place of a
        // status code.
        if (!Enabled) return Loc.T("выключено");
        var body = new Dictionary<string, object?>
        {
            ["app"] = "gallaVan", ["machine"] = LicenseService.MachineId, ["version"] = App.Version, ["platform"] = "windows",
            ["lang"] = Loc.Language,
            ["macos"] = WindowsName(),
            ["license"] = LicenseService.Licensed ? "pro" : "free",
            ["free_used"] = LicenseService.FreeUsed,
        };
        // Step fields are attached only when a step is named, and device fields only when a phone
        // is given. Both can go in one request.
        if (step is not null)
        {
            body["step"] = step;
            if (placeholders is { } placeholders2) body["placeholders"] = placeholders2;
            if (err is not null) body["err"] = err;
            if (prepMin is { } prepMin2) body["prep_min"] = prepMin2;
            // Free error text goes through Scrub, so e-mails and long digit runs are masked and
            // the text is cut to 200 characters.
            if (!string.IsNullOrEmpty(errText)) body["err_text"] = Scrub(errText);
        }
        if (phone is not null)
        {
            body["phone"] = phone; body["restored"] = restored;
            if (model is not null) body["model"] = model;
            if (ios is not null) body["ios"] = ios;
        }
        try
        {
            var response = await Http.PostAsJsonAsync(Endpoint, body);
            return ((int)response.StatusCode).ToString();
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>Throttle: each step/placeholders/error combination is sent once per run.</summary>
    private static readonly HashSet<string> SentSteps = new();

    public static void Step(string step, int? placeholders = null, string? err = null, int? prepMin = null, string? errText = null)
    {
        // The key leaves out prepMin and errText. A repeat failure with a different text or
        // duration in the same run is dropped.
        lock (SentSteps) if (!SentSteps.Add($"{step}|{placeholders}|{err}")) return;
        _ = ReportAsync(step: step, placeholders: placeholders, err: err, prepMin: prepMin, errText: errText);
    }

    /// <summary>The error text for telemetry: e-mails and long numbers (phones, UDIDs) are cut.
    /// We keep no more than 200 characters.</summary>
    public static string Scrub(string s)
    {
        s = Regex.Replace(s, @"[^\s@]+@[^\s@]+", "<email>"); // email
        // This needs at least 8 characters, starting and ending with a digit. Short numbers such
        // as error codes or versions stay.
        s = Regex.Replace(s, @"\+?\d[\d ()-]{6,}\d", "<num>"); // phone in text and UDID
        // Masking happens before truncation, so a cut can never expose half of an e-mail.
        return s.Length > 200 ? s[..200] : s;
    }

    /// <summary>Which category the server breaks the error down by.</summary>
    public static string ErrorKind(string message)
    {
        // Matching uses the localized message texts, so these strings must stay identical to the
        // ones shown to the user.
        if (message.Contains(Loc.T("У этого Apple ID нет такой покупки")) ||
            message.Contains(Loc.T("Этой программы нет в покупках Apple ID. Если она бесплатная — включите галочку «Получать бесплатные программы» и повторите")) ||
            message.Contains(Loc.T("Этой программы нет в покупках Apple ID, под которым выполнен вход. Возможно, её устанавливали под другим Apple ID — войдите под ним. Если программа бесплатная и есть в App Store — включите галочку «Получать бесплатные программы» и повторите")))
            return "not_owned";
        if (message.Contains(Loc.T("Вход устарел — войдите в Apple ID заново"))) return "auth";
        if (message.Contains(Loc.T("Apple временно недоступна, попробуйте позже")) ||
            message.Contains(Loc.T("связь с Apple оборвалась — похоже, слабый интернет; попробуйте ещё раз")))
            return "network";
        return "other";
    }

    /// <summary>A restore or a transfer of ONE app, by its App Store id.</summary>
    public static async Task CountAppAsync(long appId, bool transfer = false, bool gone = false)
    {
        // Ids of zero or below are never reported.
        if (!Enabled || appId <= 0) return;
        try { await Http.PostAsJsonAsync(AppEndpoint, new Dictionary<string, object?>
        {
            ["kind"] = transfer ? "transfer" : "restore",
            ["id"] = appId, ["gone"] = gone,
        }); } catch { }
    }

    /// <summary>The app's card — title/artist/version/icon and the rest from iTunesMetadata.plist inside the IPA.
    /// Texts are cut to 300 characters, dates go as UTC.</summary>
    public static async Task CardAsync(string ipaPath)
    {
        if (!Enabled || string.IsNullOrEmpty(ipaPath) || !File.Exists(ipaPath)) return;
        try
        {
            NSDictionary? meta;
            using (var zip = ZipFile.OpenRead(ipaPath))
            {
                var entry = zip.GetEntry("iTunesMetadata.plist");
                if (entry is null) return;
                using var buffer = new MemoryStream();
                using (var stream = entry.Open()) stream.CopyTo(buffer);
                meta = PropertyListParser.Parse(buffer.ToArray()) as NSDictionary;
            }
            // Without a numeric itemId the card is not sent at all.
            if (meta is null || !meta.TryGetValue("itemId", out var itemIdValue) || itemIdValue is not NSNumber itemId) return;
            var card = new Dictionary<string, object?> { ["itemId"] = itemId.ToLong() };
            foreach (var key in new[] { "itemName", "artistName", "artistId", "genre", "genreId", "softwareVersionBundleId",
                         "bundleShortVersionString", "bundleVersion", "releaseDate", "copyright", "softwareIcon57x57URL",
                         "hasOrEverHasHadIAP", "software-platform" })
            {
                if (!meta.TryGetValue(key, out var value)) continue;
                switch (value)
                {
                    case NSString text:
                        card[key] = text.Content.Length > 300 ? text.Content[..300] : text.Content;
                        break;
                    case NSNumber number:
                        // Plist booleans are also NSNumber, so they are checked first to send true
                        // or false rather than 0 or 1.
                        if (number.isBoolean()) card[key] = number.ToBool();
                        else card[key] = number.ToLong();
                        break;
                    case NSDate date:
                        // Dates are converted to UTC with a trailing Z, so the server gets one
                        // timezone whatever the machine's locale.
                        card[key] = date.Date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                        break;
                }
            }
            if (meta.TryGetValue("rating", out var ratingValue) && ratingValue is NSDictionary rating
                && rating.TryGetValue("label", out var labelValue) && labelValue is NSString label)
                card["rating"] = label.Content;
            await Http.PostAsJsonAsync(CardEndpoint, card);
        }
        catch { }
    }

    /// <summary>
    /// The registry ProductName still says "Windows 10" on Windows 11. Builds from 22000 up are
    /// renamed to Windows 11.
    /// </summary>
    private static string WindowsName()
    { try { using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"); var name = k?.GetValue("ProductName") as string ?? "Windows"; var build = k?.GetValue("CurrentBuild") as string ?? ""; if (int.TryParse(build, out var number) && number >= 22000) name = name.Replace("Windows 10", "Windows 11"); return string.IsNullOrEmpty(build) ? name : $"{name} ({build})"; } catch { return "Windows"; } }
}
