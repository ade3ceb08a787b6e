using System.IO;

namespace gallaVan.Services;

/// <summary>
/// Runs the signing toolchain's preparation (gallavan-prepare) ONCE at startup instead of before
/// every sign, with the progress shown to the user. A marker file records a successful run.
/// </summary>
public static class PrepService
{
    /// <summary>
    /// Unicorn 2.1.4 build hash — the folder name in the prepper's cache layout. We bundle the
    /// library inside the binary and place it there, so the prepper finds it and skips the download.
    /// </summary>
    private const string UnicornSha = "d8f9a89222ffa74493a1d47090e17f8e1db8ac171a3128c6a76a4ea09de11469";

    /// <summary>
    /// Expected total size of what the prepper downloads — turns its byte counts into a percentage.
    /// </summary>
    private const double ExpectedBytes = 385 * 1000.0 * 1000;

    private static Task<bool>? _running;

    /// <summary>"READY" marker.</summary>
    private static string Marker => Path.Combine(StoreService.CacheDir, ".ready-v4");

    public static bool IsReady => File.Exists(Marker);

    /// <summary>Progress in percent (null = not running).</summary>
    public static int? Percent { get; private set; }

    /// <summary>The error text from the latest failed attempt (null once ready).</summary>
    public static string? Error { get; private set; }

    /// <summary>
    /// When the run started: "N% — about M min left" is estimated from the time elapsed since
    /// then. M = elapsed times (100-N)/N.
    /// </summary>
    public static DateTime? StartedAt { get; private set; }

    /// <summary>
    /// Below 3% the estimate is not shown at all — too early to say; before that, only "N%" is shown.
    /// </summary>
    public static int? MinutesLeft
    {
        get
        {
            // Percent below 3 gives no estimate, so the division below never runs with a zero or
            // tiny percent. Example: 10 minutes elapsed at 20% gives 10 × 80 / 20 = 40 minutes
            // left.
            if (Percent is not { } percent || percent < 3 || StartedAt is not { } started) return null;
            var elapsed = (DateTime.Now - started).TotalMinutes;
            // Ceiling rounds a partial minute up, and the floor of 1 keeps the text from ever
            // saying "0 min" while the run is still going.
            return Math.Max(1, (int)Math.Ceiling(elapsed * (100 - percent) / percent));
        }
    }

    /// <summary>"12% — about 8 min left" once under way, and plain "12%" at the start.</summary>
    public static string ProgressText
    {
        get
        {
            if (Percent is not { } percent) return "";
            // With no estimate yet, only the bare percentage is shown.
            if (MinutesLeft is not { } left) return Loc.F("{0}%", percent);
            return Loc.F("{0}% — осталось около {1} мин", percent, left);
        }
    }
    public static event Action? Changed;

    /// <summary>Locks with a private Gate object — covers only our own bookkeeping: successive
    /// callers of Ensure and changes to _running. The RunAsync itself runs OUTSIDE the lock.</summary>
    private static readonly object Gate = new();

    public static Task<bool> EnsureAsync()
    {
        // Once the marker exists, no lock is taken and no run starts. A finished task is cached so
        // callers get an immediate true.
        if (IsReady) return Task.FromResult(true);
        // Concurrent callers share one in-flight run. A completed task, whether it succeeded or
        // failed, is replaced so a failed prep can be retried by calling again.
        lock (Gate) return _running is not null && !_running.IsCompleted ? _running : (_running = RunAsync());
    }

    /// <summary>
    /// Unicorn library from the embedded resource — there's no real download, only extraction,
    /// before the prepper checks its cache. Idempotent: if the file is already there and
    /// large — no extraction needed.
    /// </summary>
    private static void EnsureUnicorn()
    {
        try
        {
            var dir = Path.Combine(StoreService.CacheDir, "unicorn", "2.1.4", UnicornSha);
            var dll = Path.Combine(dir, "libunicorn.dll");
            // A file over 1,000,000 bytes counts as already extracted. A smaller or truncated file
            // is overwritten by File.Create.
            if (File.Exists(dll) && new FileInfo(dll).Length > 1_000_000) return;
            using var resource = typeof(PrepService).Assembly.GetManifestResourceStream("gallaVan.libunicorn.dll");
            // With no embedded resource, nothing is placed and the prepper falls back to its own
            // cache lookup.
            if (resource is null) return;
            Directory.CreateDirectory(dir);
            using var file = File.Create(dll);
            // A half-written file would pass the size check above, so it goes.
            try { resource.CopyTo(file); }
            catch { file.Dispose(); File.Delete(dll); }
        }
        catch { }
    }

    /// <summary>Error category for telemetry, from the prepper's output or the exception text.</summary>
    private static string FailKind(string output)
    {
        // Matching is case-insensitive, and the first matching category wins. Text mentioning both
        // "github" and "timeout" counts as "github".
        var text = output.ToLowerInvariant();
        if (text.Contains("github")) return "github";
        if (text.Contains("cdn-apple") || text.Contains("ipsw") || text.Contains("apple.com")) return "apple";
        if (text.Contains("access is denied") || text.Contains("отказано в доступе") || text.Contains("virus") || text.Contains("blocked"))
            return "blocked";
        if (text.Contains("not enough space") || text.Contains("no space") || text.Contains("недостаточно места")) return "disk";
        if (text.Contains("timeout") || text.Contains("timed out") || text.Contains("connection") || text.Contains("dial tcp") || text.Contains("no such host"))
            return "network";
        return "other";
    }

    private static async Task<bool> RunAsync()
    {
        // State is reset and subscribers are notified before any work starts, so the UI shows 0%
        // and clears the previous error.
        Error = null;
        Percent = 0;
        Changed?.Invoke();
        var started = DateTime.Now;
        StartedAt = started;
        // The library has to be in place before the prepper starts, or the prepper goes on to
        // download it.
        EnsureUnicorn();
        // a step started — telemetry
        StatsService.Step("prep_start");
        // The time is counted from the local start, so it stays independent of StartedAt being
        // changed by a later run.
        int ElapsedMinutes() => (int)Math.Round((DateTime.Now - started).TotalMinutes);
        try
        {
            try
            {
                // line stream "GALLAVAN-PREP <downloaded bytes>" — the progress bar
                var output = (await StoreService.RunToolAsync("gallavan-prepare", 3600, line =>
                {
                    const string prep = "GALLAVAN-PREP ";
                    if (!line.StartsWith(prep)) return;
                    if (!double.TryParse(line.AsSpan(prep.Length).Trim(), out var bytes)) return;
                    // The value is capped at 99 so the bar never reads 100% before the success
                    // check below. Example: 192.5 MB of the expected 385 MB gives 50%.
                    var percent = (int)Math.Min(99, bytes * 100 / ExpectedBytes);
                    // Progress only moves forward. Lines that repeat or go backwards raise no
                    // Changed event.
                    if (percent > Percent.GetValueOrDefault())
                    {
                        Percent = percent;
                        Changed?.Invoke();
                    }
                })).Item2;
                // marker only on success — false + telemetry on failure, the last output line is the error
                if (output.Contains("\"success\":true"))
                {
                    // The marker is written only after the tool reports success, so IsReady stays
                    // false after any failed or interrupted run.
                    File.WriteAllText(Marker, "");
                    StatsService.Step("prep_done", prepMin: ElapsedMinutes());
                    return true;
                }
                var lines = output.Trim().Split('\n');
                // The last non-empty output line is kept as the user-facing error.
                Error = lines.Length != 0 ? lines[^1].Trim() : "";
                StatsService.Step("prep_fail", err: FailKind(output), prepMin: ElapsedMinutes(), errText: Error);
                return false;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                StatsService.Step("prep_fail", err: FailKind(ex.Message), prepMin: ElapsedMinutes(), errText: ex.Message);
                return false;
            }
        }
        finally { Percent = null; Changed?.Invoke(); }
    }
}
