using System.Collections.ObjectModel;
using System.Text;
using Claunia.PropertyList;
using gallaVan.Model;
using iMobileDevice;
using iMobileDevice.iDevice;
using iMobileDevice.InstallationProxy;
using iMobileDevice.Lockdown;
using iMobileDevice.Plist;

namespace gallaVan.Services;

/// <summary>
/// Айфоны на проводе (idevice и lockdown) и программы на них (installation_proxy).
/// </summary>
public static class PhoneService
{
    /// <summary>
    /// Phones that trust this computer. One that refuses the handshake is left out, so the scan
    /// shows its "look at the phone" card.
    /// </summary>
    public static List<Device> Devices()
    {
        NativeLibraries.Load();
        var devices = new List<Device>();
        var count = 0;
        if (LibiMobileDevice.Instance.iDevice.idevice_get_device_list(out ReadOnlyCollection<string> udids, ref count) != iDeviceError.Success)
            return devices;
        foreach (var udid in udids.Distinct())
        {
            try
            {
                devices.Add(WithLockdown(udid, (_, lk, client) => new Device
                {
                    Udid = udid,
                    Name = Value(lk, client, "DeviceName"),
                    Type = Value(lk, client, "ProductType"),
                    Ios = Value(lk, client, "ProductVersion"),
                }));
            }
            catch { /* не доверяет этому компьютеру или отключился на ходу */ }
        }
        return devices;
    }

    /// <summary>
    /// The user apps on the phone; an offloaded one is a placeholder. Each App Store app is
    /// remembered, so that once deleted it shows under «Нет на айфоне». An unreadable phone gives
    /// an empty list.
    /// </summary>
    public static List<AppEntry> Apps(string udid)
    {
        var apps = new List<AppEntry>();
        try
        {
            NativeLibraries.Load();
            var xml = WithLockdown(udid, (dev, lk, client) =>
            {
                IPlistApi plist = LibiMobileDevice.Instance.Plist;
                IInstallationProxyApi inst = LibiMobileDevice.Instance.InstallationProxy;
                lk.lockdownd_start_service(client, "com.apple.mobile.installation_proxy", out var svc).ThrowOnError();
                using (svc)
                {
                    inst.instproxy_client_new(dev, svc, out var a).ThrowOnError();
                    using (a)
                    {
                        const string opts = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict><key>ApplicationType</key><string>User</string></dict></plist>";
                        plist.plist_from_xml(opts, (uint)opts.Length, out PlistHandle hOpts);
                        PlistHandle result;
                        using (hOpts)
                            inst.instproxy_browse(a, hOpts, out result).ThrowOnError();
                        using (result)
                        {
                            uint length = 0;
                            plist.plist_to_xml(result, out string text, ref length);
                            return text;
                        }
                    }
                }
            });
            foreach (var info in ((NSArray)PropertyListParser.Parse(Encoding.UTF8.GetBytes(xml))).OfType<NSDictionary>())
            {
                var meta = info.TryGetValue("iTunesMetadata", out var data) && data is NSData bytes
                    ? PropertyListParser.Parse(bytes.Bytes) as NSDictionary : null;
                var bundleId = Text(info, "CFBundleIdentifier");
                var app = new AppEntry
                {
                    BundleId = bundleId,
                    Name = new[] { Text(info, "CFBundleDisplayName"), Text(info, "CFBundleName"), bundleId }.First(n => n.Length > 0),
                    Version = Text(info, "CFBundleShortVersionString"),
                    StoreName = meta == null ? "" : Text(meta, "itemName"),
                    AppId = meta != null && meta.TryGetValue("itemId", out var id) && id is NSNumber n ? n.ToLong() : 0,
                    AppleId = meta == null ? "" : Text(meta, "appleId"),
                };
                app.IsPlaceholder = info.TryGetValue("IsDemotedApp", out var demoted) && demoted is NSNumber d && d.ToBool();
                app.Installed = !app.IsPlaceholder;
                apps.Add(app);
                if (app.AppId > 0) MissingService.Remember(app.BundleId, app.AppId, app.Name, app.AppleId);
            }
        }
        catch { return new List<AppEntry>(); }
        return apps;
    }

    //   Соединение lockdown с рукопожатием; телефон, который не доверяет, бросает исключение
    private static T WithLockdown<T>(string udid, Func<iDeviceHandle, ILockdownApi, LockdownClientHandle, T> work)
    {
        ILockdownApi lk = LibiMobileDevice.Instance.Lockdown;
        LibiMobileDevice.Instance.iDevice.idevice_new(out iDeviceHandle dev, udid).ThrowOnError();
        using (dev)
        {
            lk.lockdownd_client_new_with_handshake(dev, out LockdownClientHandle client, "gallaVan").ThrowOnError();
            using (client)
                return work(dev, lk, client);
        }
    }

    private static string Value(ILockdownApi lk, LockdownClientHandle client, string key)
    {
        lk.lockdownd_get_value(client, null, key, out PlistHandle node).ThrowOnError();
        using (node)
        {
            LibiMobileDevice.Instance.Plist.plist_get_string_val(node, out string value);
            return value ?? "";
        }
    }

    internal static string Text(NSDictionary dict, string key)
        => dict.TryGetValue(key, out var value) && value is NSString text ? text.Content : "";
}
