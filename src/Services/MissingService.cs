using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Claunia.PropertyList;
using gallaVan.Model;

namespace gallaVan.Services;

/// <summary>
/// Программы, которые были на айфоне («Нет на айфоне»), и разбор файлов .ipa.
/// Список хранится в missing.json в папке данных.
/// </summary>
public static class MissingService
{
    private record Record(string BundleId, long AppId, string Name, string AppleId, bool Hidden);

    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(StoreService.DataDir, "missing.json");

    private static List<Record> Read()
    {
        try { return JsonSerializer.Deserialize<List<Record>>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }     // файла ещё нет или он испорчен — список пуст
    }

    private static void Update(string bundleId, Func<Record?, Record> change)
    {
        lock (Gate)
        {
            var records = Read();
            var old = records.FirstOrDefault(r => r.BundleId == bundleId);
            var changed = change(old);
            // Each scan remembers every App Store app again: an unchanged record is not rewritten.
            if (changed == old) return;
            records.Remove(old!);
            records.Add(changed);
            try { File.WriteAllText(FilePath, JsonSerializer.Serialize(records)); }
            catch { }
        }
    }

    /// <summary>Records that the app was on a phone; a hidden app stays hidden.</summary>
    public static void Remember(string bundleId, long appId, string name, string appleId)
        => Update(bundleId, old => new Record(bundleId, appId, name, appleId, old?.Hidden ?? false));

    /// <summary>«Убрать»: the app never comes back from Load, and the owned-apps search skips it.</summary>
    public static void Hide(string bundleId, long appId, string name)
        => Update(bundleId, old => (old ?? new Record(bundleId, appId, name, "", false)) with { Hidden = true });

    public static HashSet<string> HiddenBundles()
    {
        lock (Gate) return Read().Where(r => r.Hidden).Select(r => r.BundleId).ToHashSet();
    }

    /// <summary>
    /// Remembered apps not on the phone now and not hidden, bought by one of the owners; an app
    /// with no Apple ID was added on this computer and counts.
    /// </summary>
    public static List<AppEntry> Load(ISet<string> present, ISet<string> owners)
    {
        lock (Gate)
            return Read()
                .Where(r => !r.Hidden && !present.Contains(r.BundleId)
                            && (r.AppleId.Length == 0 || owners.Contains(r.AppleId.ToLowerInvariant())))
                .Select(r => new AppEntry { BundleId = r.BundleId, Name = r.Name, AppId = r.AppId, AppleId = r.AppleId, IsMissing = true })
                .ToList();
    }

    public record IpaInfo(string Name, string BundleId, string Version, string MinOs, long AppId, string AppleId,
        bool HasLicense, List<string> Problems);

    /// <summary>Bundle id, version and name from the .ipa's Info.plist; null when it isn't a readable .ipa.</summary>
    public static (string BundleId, string Version, string Name)? ReadIpa(string path)
    {
        var info = InspectIpa(path, "");
        return info.BundleId.Length > 0 ? (info.BundleId, info.Version, info.Name) : null;
    }

    /// <summary>What the ".ipa" tab shows of a file, with its problems for the phone's iOS (empty: no phone).</summary>
    public static IpaInfo InspectIpa(string path, string ios)
    {
        var problems = new List<string>();
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.Entries.First(e => Regex.IsMatch(e.FullName, @"^Payload/[^/]+\.app/Info\.plist$"));
            var app = entry.FullName[..^"Info.plist".Length];
            var info = (NSDictionary)Parse(entry);
            var meta = zip.GetEntry("iTunesMetadata.plist") is { } m ? Parse(m) as NSDictionary : null;
            var minOs = PhoneService.Text(info, "MinimumOSVersion");
            if (ios.Length > 0 && minOs.Length > 0 && UpdateService.IsNewer(minOs, ios))
                problems.Add(Loc.F("нужна iOS {0} или новее, а на айфоне {1}", minOs, ios));
            return new IpaInfo(
                new[] { PhoneService.Text(info, "CFBundleDisplayName"), PhoneService.Text(info, "CFBundleName") }.FirstOrDefault(n => n.Length > 0) ?? "",
                PhoneService.Text(info, "CFBundleIdentifier"),
                PhoneService.Text(info, "CFBundleShortVersionString"),
                minOs,
                meta != null && meta.TryGetValue("itemId", out var id) && id is NSNumber n ? n.ToLong() : 0,
                meta == null ? "" : PhoneService.Text(meta, "appleId"),
                zip.Entries.Any(e => e.FullName.StartsWith(app + "SC_Info/") && e.FullName.EndsWith(".sinf")),
                problems);
        }
        catch
        {
            problems.Add(Loc.T("файл не читается как программа .ipa"));
            return new IpaInfo("", "", "", "", 0, "", false, problems);
        }
    }

    private static NSObject Parse(ZipArchiveEntry entry)
    {
        using var buffer = new MemoryStream();
        using (var stream = entry.Open()) stream.CopyTo(buffer);
        return PropertyListParser.Parse(buffer.ToArray());
    }
}
