// Stand-in for ipatool and, behind it, Apple's sign-in and App Store. It answers the command lines
// that StoreService and PrepService send, in the forms they parse, and keeps its state in
// XDG_STATE_HOME/ipatool as the real tool does. Apple's side is the JSON file that
// GALLAVAN_STUB_APPLE names:
//   {"accounts": [{"email", "password", "name", "code" (a 2FA code, or null), "owns": [app ids]}],
//    "apps": [{"id", "bundleId", "name", "version", "minOs", "free"}]}
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Claunia.PropertyList;

var state = Path.Combine(Environment.GetEnvironmentVariable("XDG_STATE_HOME") ?? ".", "ipatool");
Directory.CreateDirectory(state);
var accountFile = Path.Combine(state, "account");
var applePath = Environment.GetEnvironmentVariable("GALLAVAN_STUB_APPLE") ?? "";
var apple = JsonNode.Parse(File.Exists(applePath) ? File.ReadAllText(applePath) : """{"accounts":[],"apps":[]}""")!;

JsonNode? Account(string email) => apple["accounts"]!.AsArray()
    .FirstOrDefault(a => string.Equals((string?)a!["email"], email, StringComparison.OrdinalIgnoreCase));
var signedIn = File.Exists(accountFile) ? Account(File.ReadAllText(accountFile)) : null;
var appId = long.TryParse(Arg("--app-id"), out var id) ? id : 0;
var app = apple["apps"]!.AsArray().FirstOrDefault(a => (long)a!["id"]! == appId);
var owned = signedIn != null && signedIn["owns"]!.AsArray().Any(o => (long)o! == appId);

switch (args.ElementAtOrDefault(0), args.ElementAtOrDefault(1))
{
    // No preparation happens here: the loop only prints six GALLAVAN-PREP counts, 0 to 385,000,000
    // in steps of 77,000,000, and then an empty anisette-v4 file is written.
    case ("gallavan-prepare", _):
        for (var done = 0L; done <= 385_000_000; done += 77_000_000) Console.WriteLine($"GALLAVAN-PREP {done}");
        File.WriteAllText(Path.Combine(state, "anisette-v4"), "");
        Answer(new { success = true });
        break;
    case ("auth", "login"):
        var account = Account(Arg("-e"));
        var code = Environment.GetEnvironmentVariable("GALLAVAN_AUTH_CODE") ?? "";
        if (account == null || (string?)account["password"] != Environment.GetEnvironmentVariable("GALLAVAN_PASSWORD"))
            Fail("the Apple ID or password is incorrect");
        else if ((string?)account["code"] is { } wanted && code != wanted)
            Fail(code.Length == 0 ? "a verification code (2FA) is required" : "the password or code is incorrect");
        else
        {
            File.WriteAllText(accountFile, (string)account["email"]!);
            Answer(new { success = true });
        }
        break;
    case ("auth", "info"):
        if (signedIn == null) Fail("not logged in");
        else Answer(new { success = true, email = (string?)signedIn["email"], name = (string?)signedIn["name"] });
        break;
    case ("auth", "revoke"):
        File.Delete(accountFile);
        Answer(new { success = true });
        break;
    case ("list-versions", _):
        if (signedIn == null) Fail("failed to get account: not logged in");
        else if (app == null) Fail("app not found");
        else if (!owned) Fail("failed to get versions: license is required");
        else Answer(new { success = true, name = (string?)app["name"], bundleID = (string?)app["bundleId"] });
        break;
    case ("download", _):
        if (signedIn == null) Fail("failed to get account: not logged in");
        else if (app == null) Fail("app not found");
        else if (!owned && !((bool?)app["free"] == true && args.Contains("--purchase"))) Fail("failed to download: license is required");
        else
        {
            WriteIpa(Arg("-o"), app, (string)signedIn["email"]!);
            Answer(new { success = true, output = Arg("-o") });
        }
        break;
    default:
        Fail("unknown command");
        break;
}

string Arg(string name)
{
    var at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : "";
}

void Answer(object value) => Console.WriteLine(JsonSerializer.Serialize(value));

void Fail(string error)
{
    Answer(new { success = false, error });
    Environment.ExitCode = 1;
}

// A real .ipa: the app's Info.plist, its licence, its iTunesMetadata.plist and an incompressible
// binary large enough to pass StoreService's size check.
void WriteIpa(string path, JsonNode app, string buyer)
{
    var name = (string)app["name"]!;
    var info = new NSDictionary();
    info.Add("CFBundleIdentifier", (string)app["bundleId"]!);
    info.Add("CFBundleShortVersionString", (string?)app["version"] ?? "1.0");
    info.Add("CFBundleDisplayName", name);
    info.Add("MinimumOSVersion", (string?)app["minOs"] ?? "12.0");
    var metadata = new NSDictionary();
    metadata.Add("itemId", appId);
    metadata.Add("itemName", name);
    metadata.Add("appleId", buyer);
    var binary = new byte[400_000];
    new Random((int)appId).NextBytes(binary);

    using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
    Put($"Payload/{name}.app/Info.plist", Encoding.UTF8.GetBytes(info.ToXmlPropertyList()));
    Put($"Payload/{name}.app/SC_Info/{name}.sinf", Encoding.UTF8.GetBytes(buyer));
    Put("iTunesMetadata.plist", Encoding.UTF8.GetBytes(metadata.ToXmlPropertyList()));
    using var stream = zip.CreateEntry($"Payload/{name}.app/{name}", CompressionLevel.NoCompression).Open();
    for (var done = 0; done < binary.Length; done += 100_000)
    {
        stream.Write(binary, done, 100_000);
        if (Environment.GetEnvironmentVariable("GALLAVAN_PROGRESS") == "1")
            Console.WriteLine($"GALLAVAN-PROGRESS {(done + 100_000) * 100L / binary.Length} {done + 100_000} {binary.Length}");
    }

    void Put(string entry, byte[] bytes)
    {
        using var s = zip.CreateEntry(entry).Open();
        s.Write(bytes);
    }
}
