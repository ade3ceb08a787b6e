/*
 * Checks the rules the services depend on: licence validation, the free-restore count and
 * per-phone restore counts, numeric version comparison, the checksum gate before an update runs,
 * app ids read from text, scrubbing and sorting of error reports, and detection of the Apple
 * support service by its listening port.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using gallaVan.Services;
using Xunit;

namespace gallaVan.Tests;

/// <summary>The rules the jobs rest on, in the services of the first commit.</summary>
public class RuleTests
{
    [Fact]
    public void LicenceMustBeSignedForThisMachinePlanAndDate()
    {
        // A random 512-byte signature cannot verify, so each licence below fails, whatever else is
        // right or wrong in it.
        var signature = Convert.ToBase64String(RandomNumberGenerator.GetBytes(512));
        LicenseService.License Licence(string machine = "", string plan = "pro", int days = 365, string sig = "") => new()
        {
            Key = "ARSC-TEST", Machine = machine.Length > 0 ? machine : LicenseService.MachineId, Plan = plan,
            Expires = DateTime.UtcNow.AddDays(days).ToString("yyyy-MM-dd"), Signature = sig,
        };

        Assert.False(LicenseService.IsValid(null));
        Assert.False(LicenseService.IsValid(Licence()));                          // unsigned
        Assert.False(LicenseService.IsValid(Licence(sig: signature)));            // signed by someone else, or changed after signing
        Assert.False(LicenseService.IsValid(Licence(machine: "another", sig: signature)));
        Assert.False(LicenseService.IsValid(Licence(plan: "trial", sig: signature)));
        Assert.False(LicenseService.IsValid(Licence(days: -1, sig: signature)));
        Assert.False(LicenseService.VerifySignature(Licence().Payload + "x", signature));
        Assert.False(LicenseService.Licensed);
    }

    [Fact]
    public void FreeRestoresCountDownAndRestoresCountPerPhone()
    {
        LicenseService.FreeUsed = 0;
        Assert.Equal(LicenseService.FreeLimit, LicenseService.FreeLeft);
        LicenseService.FreeUsed++;
        Assert.Equal(LicenseService.FreeLimit - 1, LicenseService.FreeLeft);
        // Using more than the limit clamps FreeLeft at 0 rather than letting it go negative.
        LicenseService.FreeUsed = LicenseService.FreeLimit + 3;
        Assert.Equal(0, LicenseService.FreeLeft);

        // Counts start at 1 for each phone id and grow with each call for that id.
        Assert.Equal(1, LicenseService.NoteRestored("phone-a"));
        Assert.Equal(2, LicenseService.NoteRestored("phone-a"));
        Assert.Equal(1, LicenseService.NoteRestored("phone-b"));
    }

    [Fact]
    public void VersionsCompareAsNumbers()
    {
        Assert.True(UpdateService.IsNewer("1.10.0", "1.9.1"));
        Assert.False(UpdateService.IsNewer("1.9.1", "1.10.0"));
        // Missing parts count as zero, so 1.2 and 1.2.0 are equal either way round.
        Assert.False(UpdateService.IsNewer("1.2", "1.2.0"));
        Assert.False(UpdateService.IsNewer("1.2.0", "1.2"));
        Assert.True(UpdateService.IsNewer("1.2.1", "1.2"));
    }

    [Fact]
    public async Task UpdateStartsOnlyWithTheRightChecksum()
    {
        var installer = Encoding.ASCII.GetBytes("the installer");
        using var server = new LocalServer(installer);
        // On Unix, Path.GetTempPath follows TMPDIR, which Setup points into the run's folder, so
        // the installer lands there.
        var file = Path.Combine(Path.GetTempPath(), "gallaVan-Setup-9.9.exe");
        var log = new List<string>();

        // An empty checksum and a wrong 64-character one are both refused before any file is kept.
        Assert.Equal(Loc.T("нет отпечатка файла — обновление отменено"),
            await UpdateService.InstallAsync(new("9.9", server.Url, "", ""), log.Add));
        Assert.Equal(Loc.T("отпечаток файла не совпал — обновление отменено"),
            await UpdateService.InstallAsync(new("9.9", server.Url, new string('0', 64), ""), log.Add));
        Assert.False(File.Exists(file));

        // The hash is given in upper-case hex, as Convert.ToHexString writes it; it matches, so
        // only starting the installer fails.
        var started = await UpdateService.InstallAsync(new("9.9", server.Url, Convert.ToHexString(SHA256.HashData(installer)), ""), log.Add);
        Assert.StartsWith(Loc.T("не удалось запустить установку: "), started);   // there is no cmd.exe here
        Assert.Contains(Loc.T("Ставлю новую версию…"), log);
        Assert.Equal(installer, File.ReadAllBytes(file));
    }

    [Fact]
    public void AppIdComesFromANumberOrALink()
    {
        Assert.Equal(422689480, CatalogService.AppIdFrom(" 422689480 "));
        Assert.Equal(422689480, CatalogService.AppIdFrom("https://apps.apple.com/ru/app/some-app/id422689480?l=en"));
        // Five digits give 0, while nine digits, bare or after "id" in a link, are read.
        Assert.Equal(0, CatalogService.AppIdFrom("12345"));
        Assert.Equal(0, CatalogService.AppIdFrom("some app"));
    }

    [Fact]
    public void StatsScrubPrivateTextAndSortErrors()
    {
        // The email and phone number are masked; short numbers such as 403 and the version stay.
        Assert.Equal("from <email> phone <num>, code 403 v1.2",
            StatsService.Scrub("from ann.b@example.com phone +7 (912) 345-67-89, code 403 v1.2"));
        // Long text is cut to 200 characters.
        Assert.Equal(200, StatsService.Scrub(new string('a', 300)).Length);

        Assert.Equal("not_owned", StatsService.ErrorKind(Loc.T("У этого Apple ID нет такой покупки")));
        Assert.Equal("auth", StatsService.ErrorKind(Loc.T("Вход устарел — войдите в Apple ID заново")));
        Assert.Equal("network", StatsService.ErrorKind(Loc.T("Apple временно недоступна, попробуйте позже")));
        Assert.Equal("network", StatsService.ErrorKind(Loc.T("связь с Apple оборвалась — похоже, слабый интернет; попробуйте ещё раз")));
        Assert.Equal("other", StatsService.ErrorKind("something else"));
    }

    [Fact]
    public void AppleSupportRunsWhileItsPortListens()
    {
        // The port is fixed, so the test fails if something else already listens there.
        var listener = new TcpListener(IPAddress.Loopback, 27015);
        listener.Start();
        try { Assert.True(AppleSupport.ServiceRunning()); }
        finally { listener.Stop(); }
        Assert.False(AppleSupport.ServiceRunning());
    }
}
