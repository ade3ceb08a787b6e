/*
 * Runs StoreService against the ipatool stub and Setup's Apple data: login with and without a
 * code, the account's tie to the anisette-v4 file, ownership answers, downloads with progress,
 * stopping a hung tool after its timeout, and restoring an offloaded app onto a phone.
 */
using gallaVan.Services;
using Xunit;

namespace gallaVan.Tests;

/// <summary>Sign-in, ownership and downloads through StoreService and the ipatool stand-in.</summary>
public class StoreTests
{
    private sealed class Collect : IProgress<string>
    {
        public readonly List<string> Lines = new();
        public void Report(string value) => Lines.Add(value);
    }

    /// <summary>
    /// Runs the stub's preparation step first, which prints GALLAVAN-PREP lines and writes
    /// anisette-v4, then logs in.
    /// </summary>
    private static async Task SignIn(string email, string password)
    {
        var lines = new List<string>();
        var (_, output) = await StoreService.RunToolAsync("gallavan-prepare", 60, lines.Add);
        Assert.Contains("\"success\":true", output);
        Assert.Contains(lines, l => l.StartsWith("GALLAVAN-PREP "));
        Assert.True((await StoreService.LoginAsync(email, password)).Ok);
    }

    [Fact]
    public async Task SignInAsksForTheCodeAndRefusesAWrongPassword()
    {
        Assert.True((await StoreService.LoginAsync("ann@example.com", "right")).Ok);

        var first = await StoreService.LoginAsync("bob@example.com", "pw");
        // The account that needs a code fails first with NeedCode, then passes with 424242.
        Assert.True(first is { Ok: false, NeedCode: true });
        Assert.True((await StoreService.LoginAsync("bob@example.com", "pw", "424242")).Ok);

        var wrong = await StoreService.LoginAsync("ann@example.com", "wrong");
        // A wrong password is neither a success nor a request for a code; its kind is bad_code.
        Assert.False(wrong.Ok || wrong.NeedCode);
        Assert.Equal((Loc.T("Apple не приняла пароль"), "bad_code"), (wrong.Message, wrong.Kind));
    }

    [Fact]
    public async Task AccountNeedsPreparationAndGoesWithSignOut()
    {
        await SignIn("ann@example.com", "right");
        Assert.Equal(new StoreService.Account("ann@example.com", "Ann"), await StoreService.AccountAsync());

        await StoreService.RevokeAsync();
        Assert.Null(await StoreService.AccountAsync());

        // Without anisette-v4 the half login is revoked.
        await SignIn("ann@example.com", "right");
        // Deleting anisette-v4 after login makes AccountAsync return null and remove the account
        // file, so the sign-in counts as revoked.
        File.Delete(Path.Combine(StoreService.DataDir, "ipatool", "anisette-v4"));
        Assert.Null(await StoreService.AccountAsync());
        Assert.False(File.Exists(Path.Combine(StoreService.DataDir, "ipatool", "account")));
    }

    [Fact]
    public async Task OwnsAnswersYesNoOrUnknown()
    {
        await SignIn("ann@example.com", "right");
        Assert.Equal((true, "Gone", "com.example.gone"), await StoreService.OwnsAsync(500001));
        // An app that is not owned gives false with an empty name and bundle; signed out, the
        // answer is null, meaning unknown.
        Assert.Equal((false, "", ""), await StoreService.OwnsAsync(500002));

        await StoreService.RevokeAsync();
        Assert.Null(await StoreService.OwnsAsync(500001));
    }

    [Fact]
    public async Task DownloadSavesACopyOrExplainsAMissingPurchase()
    {
        await SignIn("ann@example.com", "right");
        var copy = StoreService.CopyPath("Gone", "com.example.gone");
        var progress = new Collect();

        var (ok, error, path) = await StoreService.DownloadAsync(500001, "Gone", progress, targetPath: copy);

        Assert.True(ok, error);
        Assert.Equal(copy, path);
        Assert.Equal(("com.example.gone", "2.1", "Gone"), MissingService.ReadIpa(copy));
        // The stub's binary is 400,000 bytes, and 400000 / 1048576 ≈ 0.38 MB, so under the en-US
        // culture the 100% line shows 0.4 of 0.4.
        Assert.Contains(Loc.F("скачиваю {0}% ({1:0.#} из {2:0.#} МБ)", 100, 400000 / 1048576.0, 400000 / 1048576.0), progress.Lines);

        (ok, error, path) = await StoreService.DownloadAsync(500002, "Paid");
        // No account owns 500002, so the download fails with an empty path and a text that
        // StatsService files under not_owned.
        Assert.False(ok);
        Assert.Equal("", path);
        Assert.Equal(Loc.T("Этой программы нет в покупках Apple ID, под которым выполнен вход. Возможно, её устанавливали под другим Apple ID — войдите под ним. Если программа бесплатная и есть в App Store — включите галочку «Получать бесплатные программы» и повторите"), error);
        Assert.Equal("not_owned", StatsService.ErrorKind(error));
    }

    [Fact]
    public async Task ToolPastItsTimeoutIsStopped()
    {
        // Apple's side is a pipe that nobody writes to, so the stand-in waits on it for ever.
        var apple = Environment.GetEnvironmentVariable("GALLAVAN_STUB_APPLE");
        var pipe = Path.Combine(Setup.Root, "apple.pipe");
        // mkfifo makes a named pipe; the stub's read of the Apple file blocks until a writer opens
        // the pipe, which never happens.
        System.Diagnostics.Process.Start("mkfifo", pipe).WaitForExit();
        Environment.SetEnvironmentVariable("GALLAVAN_STUB_APPLE", pipe);
        // RunToolAsync must throw TimeoutException once its limit of 1 passes; the variable is
        // restored in finally so later tests read apple.json.
        try { await Assert.ThrowsAsync<TimeoutException>(() => StoreService.RunToolAsync("auth info", 1, null)); }
        finally { Environment.SetEnvironmentVariable("GALLAVAN_STUB_APPLE", apple); }

        // Waits up to 50 × 100 ms for the stopped process to vanish before asserting that none is
        // left.
        for (var i = 0; i < 50 && System.Diagnostics.Process.GetProcessesByName("ipatool.exe").Length > 0; i++) await Task.Delay(100);
        Assert.Empty(System.Diagnostics.Process.GetProcessesByName("ipatool.exe"));
    }

    [Fact]
    public async Task RestoreBringsAnOffloadedAppBack()
    {
        Setup.Phone("A1");
        Setup.PhoneApp("A1", "com.example.gone", "Gone", 500001, "ann@example.com", offloaded: true);
        await SignIn("ann@example.com", "right");

        var app = PhoneService.Apps("A1").Single(a => a.CanRestore);
        var (ok, error, path) = await StoreService.DownloadAsync(app.AppId, app.Name);
        Assert.True(ok, error);
        var (installed, installError) = await InstallService.InstallAsync("A1", path);
        Assert.True(installed, installError);

        var back = PhoneService.Apps("A1").Single(a => a.BundleId == app.BundleId);
        Assert.True(back.Installed && !back.IsPlaceholder);
    }
}
