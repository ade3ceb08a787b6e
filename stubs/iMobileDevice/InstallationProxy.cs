// Stand-in for iMobileDevice-net and a connected iPhone (installation_proxy): see LibiMobileDevice.cs.
using System.IO.Compression;
using System.Text.RegularExpressions;
using Claunia.PropertyList;
using iMobileDevice.iDevice;
using iMobileDevice.Lockdown;
using iMobileDevice.Plist;

namespace iMobileDevice.InstallationProxy;

public enum InstallationProxyError { Success = 0, PackageInspectionFailed = -20 }

public delegate void InstallationProxyStatusCallBack(IntPtr command, IntPtr status, IntPtr userData);

public class InstallationProxyClientHandle : IDisposable
{
    internal InstallationProxyClientHandle(string folder) => Folder = folder;
    internal string Folder { get; }
    public void Dispose() { }
}

public interface IInstallationProxyApi
{
    InstallationProxyError instproxy_client_new(iDeviceHandle device, LockdownServiceDescriptorHandle service, out InstallationProxyClientHandle client);
    InstallationProxyError instproxy_browse(InstallationProxyClientHandle client, PlistHandle clientOptions, out PlistHandle result);
    InstallationProxyError instproxy_install(InstallationProxyClientHandle client, string pkgPath, PlistHandle clientOptions,
        InstallationProxyStatusCallBack? statusCallBack, IntPtr userData);
}

internal class InstallationProxyApi : IInstallationProxyApi
{
    public InstallationProxyError instproxy_client_new(iDeviceHandle device, LockdownServiceDescriptorHandle service, out InstallationProxyClientHandle client)
    {
        client = new InstallationProxyClientHandle(device.Folder);
        return InstallationProxyError.Success;
    }

    // Every app on the stand-in phone is a user app, so the options are not needed.
    public InstallationProxyError instproxy_browse(InstallationProxyClientHandle client, PlistHandle clientOptions, out PlistHandle result)
    {
        var list = new NSArray();
        var apps = Phone.Apps(client.Folder);
        foreach (var app in Directory.Exists(apps) ? Directory.GetDirectories(apps) : [])
        {
            var info = (NSDictionary)PropertyListParser.Parse(Path.Combine(app, "Info.plist"));
            info["ApplicationType"] = new NSString("User");
            info["IsDemotedApp"] = new NSNumber(File.Exists(Path.Combine(app, "offloaded")));
            var metadata = Path.Combine(app, "iTunesMetadata.plist");
            if (File.Exists(metadata)) info["iTunesMetadata"] = new NSData(File.ReadAllBytes(metadata));
            list.Add(info);
        }
        result = new PlistHandle(list);
        return InstallationProxyError.Success;
    }

    public InstallationProxyError instproxy_install(InstallationProxyClientHandle client, string pkgPath, PlistHandle clientOptions,
        InstallationProxyStatusCallBack? statusCallBack, IntPtr userData)
    {
        using var ipa = ZipFile.OpenRead(Path.Combine(Phone.Files(client.Folder), pkgPath));
        var infoEntry = ipa.Entries.FirstOrDefault(e => Regex.IsMatch(e.FullName, @"^Payload/[^/]+\.app/Info\.plist$"));
        if (infoEntry == null) return InstallationProxyError.PackageInspectionFailed;
        var info = Read(infoEntry);
        var app = Path.Combine(Phone.Apps(client.Folder), ((NSDictionary)PropertyListParser.Parse(info))["CFBundleIdentifier"].ToString()!);
        Directory.CreateDirectory(app);
        File.WriteAllBytes(Path.Combine(app, "Info.plist"), info);
        if (ipa.GetEntry("iTunesMetadata.plist") is { } metadata)
            File.WriteAllBytes(Path.Combine(app, "iTunesMetadata.plist"), Read(metadata));
        File.Delete(Path.Combine(app, "offloaded"));
        return InstallationProxyError.Success;
    }

    private static byte[] Read(ZipArchiveEntry entry)
    {
        using var buffer = new MemoryStream();
        using (var stream = entry.Open()) stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
