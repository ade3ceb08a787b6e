/*
 * Prepares the run before any test: a module initializer points the home, data, config and temp
 * folders and the stub variables into a fresh folder, writes the Apple accounts and apps, and
 * switches the UI to English. Phone, PhoneApp and Ipa build phones and packages there, and
 * LocalServer serves a fixed HTTP reply, or none, on loopback.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Claunia.PropertyList;

// The tests share the data folder, the stand-in phones and the ipatool sign-in.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace gallaVan.Tests;

/// <summary>Keeps every file the program writes in a temporary folder, and shows it in English.</summary>
internal static class Setup
{
    /// <summary>
    /// A new GUID per run, so separate runs do not share files; ProcessExit deletes the folder.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "gallaVan-tests-" + Guid.NewGuid().ToString("N"));
    public static string Phones => Path.Combine(Root, "phones");

    [ModuleInitializer]
    internal static void Init()
    {
        foreach (var (variable, folder) in new[] { ("HOME", "home"), ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config"), ("TMPDIR", "tmp") })
        {
            Directory.CreateDirectory(Path.Combine(Root, folder));
            Environment.SetEnvironmentVariable(variable, Path.Combine(Root, folder));
        }
        Environment.SetEnvironmentVariable("GALLAVAN_STUB_PHONES", Phones);
        Environment.SetEnvironmentVariable("GALLAVAN_STUB_APPLE", Path.Combine(Root, "apple.json"));
        // The first account needs no code and owns 500001; the second needs code 424242 and owns
        // nothing, so no one owns 500002.
        File.WriteAllText(Path.Combine(Root, "apple.json"), """
            {"accounts": [{"email": "ann@example.com", "password": "right", "name": "Ann", "code": null, "owns": [500001]},
                          {"email": "bob@example.com", "password": "pw", "name": "Bob", "code": "424242", "owns": []}],
             "apps": [{"id": 500001, "bundleId": "com.example.gone", "name": "Gone", "version": "2.1", "minOs": "12.0", "free": false},
                      {"id": 500002, "bundleId": "com.example.paid", "name": "Paid", "version": "1.0", "minOs": "12.0", "free": false}]}
            """);
        // Sets both the default for new threads and the current thread, so texts come out in
        // English on every thread.
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
    }

    /// <summary>A stand-in phone, alone on the cable.</summary>
    public static string Phone(string udid, bool trusted = true, long free = 10_000_000_000, bool alone = true)
    {
        // Unless alone is false, every earlier phone is removed first, so the test starts with
        // just this one.
        if (alone && Directory.Exists(Phones)) Directory.Delete(Phones, true);
        var folder = Path.Combine(Phones, udid);
        Directory.CreateDirectory(folder);
        // device.json holds what the device reports: name, model, iOS version, free bytes and
        // trust.
        File.WriteAllText(Path.Combine(folder, "device.json"), JsonSerializer.Serialize(new
        {
            DeviceName = "Phone " + udid, ProductType = "iPhone14,2", ProductVersion = "16.4", FSFreeBytes = free, Trusted = trusted,
        }));
        return folder;
    }

    public static void PhoneApp(string udid, string bundleId, string name, long itemId, string appleId, bool offloaded, byte[]? icon = null)
    {
        var folder = Path.Combine(Phones, udid, "apps", bundleId);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "Info.plist"), InfoPlist(bundleId, name, "1.0", "12.0").ToXmlPropertyList());
        // Only an App Store app, with an item id above 0, gets iTunesMetadata.plist; offloaded and
        // icon.png are plain files beside it.
        if (itemId > 0) File.WriteAllText(Path.Combine(folder, "iTunesMetadata.plist"), Metadata(itemId, name, appleId).ToXmlPropertyList());
        if (offloaded) File.WriteAllText(Path.Combine(folder, "offloaded"), "");
        if (icon != null) File.WriteAllBytes(Path.Combine(folder, "icon.png"), icon);
    }

    /// <summary>An .ipa as the App Store gives it; without an Info.plist when bundleId is empty.</summary>
    public static string Ipa(string bundleId, string name, string version = "1.0", string minOs = "12.0",
        long itemId = 0, string appleId = "", bool licence = false)
    {
        // Each package gets a new GUID name, so packages never overwrite each other.
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".ipa");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Put(string entry, string text)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open(), Encoding.UTF8);
            writer.Write(text);
        }
        if (bundleId.Length > 0) Put($"Payload/{name}.app/Info.plist", InfoPlist(bundleId, name, version, minOs).ToXmlPropertyList());
        if (itemId > 0) Put("iTunesMetadata.plist", Metadata(itemId, name, appleId).ToXmlPropertyList());
        if (licence) Put($"Payload/{name}.app/SC_Info/{name}.sinf", "licence");
        // Every package gets a 1,000-byte binary, even one with no Info.plist.
        Put($"Payload/{name}.app/{name}", new string('x', 1000));
        return path;
    }

    private static NSDictionary InfoPlist(string bundleId, string name, string version, string minOs)
    {
        var info = new NSDictionary();
        info.Add("CFBundleIdentifier", bundleId);
        info.Add("CFBundleDisplayName", name);
        info.Add("CFBundleShortVersionString", version);
        info.Add("MinimumOSVersion", minOs);
        return info;
    }

    private static NSDictionary Metadata(long itemId, string name, string appleId)
    {
        var meta = new NSDictionary();
        meta.Add("itemId", itemId);
        meta.Add("itemName", name);
        meta.Add("appleId", appleId);
        return meta;
    }
}

/// <summary>A web server on 127.0.0.1 that answers every request with the body, or with a null body never answers.</summary>
internal sealed class LocalServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port; Url reads it from the listener after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Accepted connections stay open until Dispose, so a server with a null body keeps its clients
    /// waiting instead of closing them.
    /// </summary>
    private readonly List<TcpClient> _held = new();

    public string Url => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";

    public LocalServer(byte[]? body)
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                // Stop in Dispose makes the pending accept throw, which ends the loop.
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch { return; }
                _held.Add(client);
                if (body == null) continue;
                var stream = client.GetStream();
                var request = "";
                var buffer = new byte[4096];
                // Reads only until the blank line that ends the headers, or until the client
                // closes; the request itself is ignored.
                while (!request.Contains("\r\n\r\n"))
                {
                    var read = await stream.ReadAsync(buffer);
                    if (read == 0) break;
                    request += Encoding.ASCII.GetString(buffer, 0, read);
                }
                // Connection: close with an exact Content-Length lets the client read the body and
                // stop; the socket is then disposed.
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(body);
                client.Dispose();
            }
        });
    }

    public void Dispose()
    {
        _listener.Stop();
        foreach (var client in _held) client.Dispose();
    }
}
