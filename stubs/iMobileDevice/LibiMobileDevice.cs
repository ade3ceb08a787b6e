// Stand-in for the iMobileDevice-net library and a connected iPhone. The phones live in the folder
// that GALLAVAN_STUB_PHONES names, one subfolder per phone named by its UDID:
//   device.json                       DeviceName, ProductType, ProductVersion, FSFreeBytes, Trusted
//   apps/<bundle id>/Info.plist       the app's Info.plist
//   apps/<bundle id>/iTunesMetadata.plist, icon.png, offloaded (an empty marker: the app is offloaded)
//   files/                            what AFC writes
using System.Text.Json;
using iMobileDevice.Afc;
using iMobileDevice.iDevice;
using iMobileDevice.InstallationProxy;
using iMobileDevice.Lockdown;
using iMobileDevice.Plist;
using iMobileDevice.SpringBoardServices;

namespace iMobileDevice;

public static class NativeLibraries
{
    // Nothing native to load: the phone is a folder.
    public static void Load() { }
}

public class LibiMobileDevice
{
    public static LibiMobileDevice Instance { get; } = new();

    public IiDeviceApi iDevice { get; } = new iDeviceApi();
    public ILockdownApi Lockdown { get; } = new LockdownApi();
    public IAfcApi Afc { get; } = new AfcApi();
    public IInstallationProxyApi InstallationProxy { get; } = new InstallationProxyApi();
    public ISpringBoardServicesApi SpringBoardServices { get; } = new SpringBoardServicesApi();
    public IPlistApi Plist { get; } = new PlistApi();
}

public static class ErrorExtensions
{
    // Every error enum here has Success = 0.
    public static void ThrowOnError<TError>(this TError error) where TError : struct, Enum
    {
        if (Convert.ToInt32(error) != 0)
            throw new InvalidOperationException($"{typeof(TError).Name}.{error}");
    }
}

internal static class Phone
{
    public static string Root => Environment.GetEnvironmentVariable("GALLAVAN_STUB_PHONES") ?? "";

    public static JsonElement Values(string folder)
        => JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "device.json"))).RootElement;

    public static bool Trusts(string folder)
        => Values(folder).TryGetProperty("Trusted", out var trusted) && trusted.GetBoolean();

    public static string Apps(string folder) => Path.Combine(folder, "apps");

    public static string Files(string folder) => Path.Combine(folder, "files");
}
