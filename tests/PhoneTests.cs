/*
 * Builds phones and apps with Setup, then checks what PhoneService reports, that InstallService
 * restores an offloaded app and refuses or fails with readable text, and that IconService caches
 * the icons it can read from the phone.
 */
using gallaVan.Services;
using Xunit;

namespace gallaVan.Tests;

/// <summary>The scan, the install and the icons, through the real services on a stand-in phone.</summary>
public class PhoneTests
{
    [Fact]
    public void ScanFindsTrustedPhoneAndItsOffloadedApp()
    {
        Setup.Phone("A1");
        Setup.PhoneApp("A1", "com.example.gone", "Gone", 500001, "ann@example.com", offloaded: true);
        // Item id 0 writes no iTunesMetadata.plist, so this app reads as not from the App Store,
        // with AppId 0.
        Setup.PhoneApp("A1", "com.example.own", "Own", 0, "", offloaded: false);
        // With alone set to false, A1's folder is kept; B2 is untrusted, so Devices lists only A1
        // and Apps gives nothing for B2.
        Setup.Phone("B2", trusted: false, alone: false);

        var device = Assert.Single(PhoneService.Devices());
        Assert.Equal(("A1", "Phone A1", "iPhone14,2", "16.4"), (device.Udid, device.Name, device.Type, device.Ios));

        var apps = PhoneService.Apps("A1");
        var gone = apps.Single(a => a.BundleId == "com.example.gone");
        Assert.True(gone.IsPlaceholder && !gone.Installed && gone.CanRestore);
        Assert.Equal((500001L, "ann@example.com", "Gone"), (gone.AppId, gone.AppleId, gone.StoreName));
        var own = apps.Single(a => a.BundleId == "com.example.own");
        Assert.True(own.Installed && !own.IsPlaceholder && own.AppId == 0);

        // The App Store app is remembered: deleted from the phone, it shows under «Нет на айфоне».
        Assert.Contains(MissingService.Load(new HashSet<string>(), new HashSet<string> { "ann@example.com" }),
            a => a.BundleId == "com.example.gone");
        Assert.Empty(PhoneService.Apps("B2"));
    }

    [Fact]
    public async Task InstallPutsTheAppOnThePhoneAndCleansUp()
    {
        var phone = Setup.Phone("A1");
        Setup.PhoneApp("A1", "com.example.gone", "Gone", 500001, "ann@example.com", offloaded: true);

        var (ok, error) = await InstallService.InstallAsync("A1", Setup.Ipa("com.example.gone", "Gone", itemId: 500001, appleId: "ann@example.com"));

        Assert.True(ok, error);
        var gone = PhoneService.Apps("A1").Single(a => a.BundleId == "com.example.gone");
        Assert.True(gone.Installed && !gone.IsPlaceholder);
        // The staged package must be removed after a successful install.
        Assert.Empty(Directory.GetFiles(Path.Combine(phone, "files", "PublicStaging")));

        // A package the phone can't inspect is refused, and says so.
        (ok, error) = await InstallService.InstallAsync("A1", Setup.Ipa("", "Broken"));
        // The package built with an empty bundle id has no Info.plist, and the phone's refusal
        // code ends up inside the message.
        Assert.False(ok);
        Assert.Equal(Loc.F("Айфон отказал в установке ({0})", "PackageInspectionFailed"), error);

        // Without a phone the error comes back as text.
        (ok, error) = await InstallService.InstallAsync("NOPHONE", Setup.Ipa("com.example.gone", "Gone"));
        Assert.False(ok);
        Assert.NotEmpty(error);
    }

    [Fact]
    public async Task InstallWithTooLittleSpaceSaysSo()
    {
        var phone = Setup.Phone("A1", free: 1000);

        var (ok, error) = await InstallService.InstallAsync("A1", Setup.Ipa("com.example.gone", "Gone"));

        Assert.False(ok);
        // Only the text before the first colon is compared, since the needed and free amounts
        // after it depend on the package.
        Assert.StartsWith(Loc.T("на айфоне мало места: нужно примерно {0}, свободно {1}. Освободите место (Настройки → Основные → Хранилище iPhone) и повторите").Split(':')[0], error);
        // The refused package must not be left in staging.
        Assert.False(File.Exists(Path.Combine(phone, "files", "PublicStaging", "gallavan.ipa")));
    }

    [Fact]
    public void IconFromThePhoneIsCached()
    {
        // These are only the first four PNG signature bytes, followed by filler; the cache must
        // keep them byte for byte.
        var png = new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3 };
        Setup.Phone("A1");
        Setup.PhoneApp("A1", "com.example.icon", "Icon", 0, "", offloaded: false, icon: png);

        IconService.FromPhone("A1", ["com.example.icon", "com.example.noicon"]);

        Assert.Equal(png, File.ReadAllBytes(IconService.Cached("com.example.icon")!));
        // An app with no icon file gets no cache entry.
        Assert.Null(IconService.Cached("com.example.noicon"));
    }
}
