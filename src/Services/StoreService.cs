/*
 * Drives the ipatool command-line executable to sign in to an Apple ID, check whether the account
 * owns an app, and download it as an .ipa, turning the tool's JSON or plain-text output into
 * results and user-facing messages. Every command goes through RunAsync, which finds or unpacks
 * the executable via Tool, points the tool's state at DataDir through XDG_STATE_HOME, passes
 * proxy, bind-address and secret values as environment variables, and collects stdout and stderr
 * lines. Failure text is classified by LoginFailKind and Explain, and unparsed answers are
 * appended to gallavan.log by RawLog. CopiesDir picks the first writable folder for finished
 * copies once per process, guarded by CopiesLock.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace gallaVan.Services;

/// <summary>
/// Обёртка над ipatool: вход в Apple ID, проверка владения и скачивание.
/// Учётные данные ipatool хранит в XDG_STATE_HOME/ipatool.
/// </summary>
public static class StoreService
{
    public const bool AppleLoginBroken = false;

    /// <summary>
    /// Cached result of CopiesDir: null until its first read, then fixed for the rest of the
    /// process; read and written only under CopiesLock.
    /// </summary>
    private static string? _copiesDir;

    public static string DataDir
    {
        get
        {
            // The folder is created on every read, so callers can write into it at once; it also
            // serves as the tool's state home, so account files end up in DataDir/ipatool.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "gallaVan");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Кэш ipatool рядом с данными.</summary>
    public static string CacheDir { get { var d = Path.Combine(DataDir, "ipatool-cache"); Directory.CreateDirectory(d); return d; } }

    private static string Tool
    {
        get
        {
            // An ipatool.exe next to the application binaries takes priority; otherwise the copy
            // embedded as a manifest resource is unpacked into DataDir.
            var path = Path.Combine(AppContext.BaseDirectory, "ipatool.exe");
            if (File.Exists(path)) return path;

            var dataPath = Path.Combine(DataDir, "ipatool.exe");
            try
            {
                using var raw = typeof(StoreService).Assembly
                                  .GetManifestResourceStream("gallaVan.ipatool.exe");
                // With no embedded resource the DataDir path is returned anyway, whether or not a
                // file exists there.
                if (raw == null) return dataPath;
                // Byte length is the only comparison: an existing file of the same size is reused
                // without rewriting, and a different size causes it to be overwritten.
                if (File.Exists(dataPath)
                    && new FileInfo(dataPath).Length == raw.Length) return dataPath;
                using var file = File.Create(dataPath);
                raw.CopyTo(file);
            }
            catch { /* не удалось распаковать встроенный инструмент — возвращаем путь как есть */ }
            // Reached after unpacking and also after a swallowed exception, so the returned path
            // is not guaranteed to exist.
            return dataPath;
        }
    }

    /// <summary>Выйти из Apple ID.</summary>
    public static async Task RevokeAsync()
        => await RunAsync("auth revoke --non-interactive", timeoutSeconds: 60);

    /// <summary>Причина неудачного входа по тексту ответа (в нижнем регистре).</summary>
    public static string LoginFailKind(string lower)
    {
        // Checks run in priority order and the first match wins, so text mentioning both a lock
        // and a password is reported as locked. The input must already be lower-cased; for example
        // "too many attempts" yields rate_limited before the password check is reached.
        if (LockWords.Any(lower.Contains))
            return "locked";   // Apple заблокировала этот Apple ID
        if (lower.Contains("rate limit") || lower.Contains("too many"))
            return "rate_limited";
        if (lower.Contains("did not complete verification") || lower.Contains("badlogin") || lower.Contains("password"))
            return "bad_code";
        if (lower.Contains("network") || lower.Contains("timed out") || lower.Contains("connection") || lower.Contains("wsarecv"))
            return "network";
        return "other";
    }

    /// <summary>
    /// Pass-through for callers outside this class; it offers no way to pass secrets.
    /// </summary>
    internal static Task<(int Code, string Output)> RunToolAsync(string arguments, int timeoutSeconds, Action<string>? onLine)
        => RunAsync(arguments, timeoutSeconds: timeoutSeconds, onLine: onLine);

    /// <summary>
    /// Runs the tool once and returns its exit code plus all stdout and stderr lines, interleaved
    /// in the order they were read. Values in secrets are set as environment variables instead of
    /// being added to the argument string.
    /// </summary>
    private static async Task<(int Code, string Output)> RunAsync(
        string arguments,
        (string Key, string Value)[]? secrets = null,
        int timeoutSeconds = 300,
        Action<string>? onLine = null)
    {
        var psi = new ProcessStartInfo(Tool, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };

        psi.Environment["XDG_STATE_HOME"] = DataDir;
        psi.Environment["GALLAVAN_CACHE_DIR"] = CacheDir;

        // Системный прокси передаём ipatool через переменные окружения.
        // Уже заданный пользователем HTTP_PROXY/HTTPS_PROXY не трогаем.
        bool hasProxy = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HTTPS_PROXY"))
                     || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HTTP_PROXY"));
        // The is-var pattern always matches, so sp.HasValue alone decides this branch; when no
        // system proxy is found, control falls through to the bind-address branch.
        if (!hasProxy && NetworkService.SystemProxyCached() is var sp && sp.HasValue)
        {
            psi.Environment["HTTPS_PROXY"] = sp.Value.Server;
            psi.Environment["HTTP_PROXY"] = sp.Value.Server;
            psi.Environment["NO_PROXY"] = sp.Value.Bypass;
        }
        // Без прокси ipatool привязывается к предпочтительному локальному адресу.
        else if (!hasProxy)
        {
            var bindIp = NetworkService.PreferredLocalAddress();
            if (bindIp != null) psi.Environment["GALLAVAN_BIND_IP"] = bindIp.ToString();
        }

        // Secrets are applied last, so they override any inherited variable with the same name.
        if (secrets != null)
            foreach (var (key, value) in secrets) psi.Environment[key] = value;

        // If the executable cannot be started, the exception leaves RunAsync; of the callers here
        // only OwnsAsync catches it.
        using var process = Process.Start(psi)!;
        var collected = new StringBuilder();

        // Each reader runs until end of stream. Both share collected, and the lock keeps their
        // appends from mixing within a line; onLine can therefore be called from the two streams
        // at the same time.
        async Task read(StreamReader reader)
        {
            while (true)
            {
                var line = await reader.ReadLineAsync();
                if (line == null) break;
                lock (collected) collected.AppendLine(line);
                try { onLine?.Invoke(line); } catch { /* сбой подписчика прогресса не валит поток чтения */ }
            }
        }

        // Both readers start before the wait so that neither redirected pipe fills up and stalls
        // the child.
        var reading = Task.WhenAll(read(process.StandardOutput), read(process.StandardError));
        // The wait is capped at timeoutSeconds; past that the child process and its children are
        // killed and WaitAsync's TimeoutException leaves this method. Readers are awaited only
        // after exit so no output written before exit is lost.
        try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(timeoutSeconds)); }
        catch (TimeoutException) { process.Kill(entireProcessTree: true); throw; }
        await reading;

        // Every method here that parses a result ignores the exit code and judges success from the
        // output text or the downloaded file.
        return (process.ExitCode, collected.ToString());
    }

    /// <summary>
    /// Signed-in account as reported by auth info; Name is empty when the JSON lacks it.
    /// </summary>
    public record Account(string Email, string Name);

    /// <summary>Владеет ли учётка программой. True/false — ответ Apple;
    /// null — ответ не получен или не распознан.</summary>
    public static async Task<(bool Owns, string Name, string Bundle)?> OwnsAsync(long appId)
    {
        try
        {
            var output = (await RunAsync($"list-versions --app-id {appId} --format json --non-interactive", timeoutSeconds: 90))
                         .Output;
            // Lines are scanned from last to first, so the final JSON object with a success field
            // decides; lines without that field are skipped. For example, a final error containing
            // "license is required" gives (false, "", ""), and any other error gives null.
            foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Reverse())
            {
                try
                {
                    var json = JsonDocument.Parse(line.Trim()).RootElement;
                    if (!json.TryGetProperty("success", out var ok)) continue;

                    // GetBoolean throws if success is not a boolean, and the per-line catch then
                    // moves on to the previous line.
                    if (ok.GetBoolean())
                        return (true,
                                Text(json, "name"),
                                Text(json, "bundleID"));

                    var error = Text(json, "error");

                    // «license is required» — владения нет; прочие отказы — владение неизвестно
                    return error.Contains("license is required") ? (false, "", "") : null;
                }
                catch { /* битая строка json — берём следующую */ }
            }
        }
        catch { /* запуск ipatool и разбор ответа не удались — владение неизвестно */ }
        return null;   // владение неизвестно
    }

    /// <summary>Какая учётка сейчас вошла.</summary>
    public static async Task<Account?> AccountAsync()
    {
        var authDir = Path.Combine(DataDir, "ipatool");
        // Without the anisette-v4 file no account is reported; a leftover account file is revoked
        // first, so no stale sign-in remains.
        if (!File.Exists(Path.Combine(authDir, "anisette-v4")))
        {
            if (File.Exists(Path.Combine(authDir, "account"))) await RevokeAsync();  // учётка без anisette-v4 — выходим из неё
            return null;
        }

        var (_, output) = await RunAsync("auth info --format json", timeoutSeconds: 30);
        // Unlike OwnsAsync, this scans forward and returns the first line that has success true
        // and an email; a line with success false is skipped and does not end the search.
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var json = JsonDocument.Parse(line.Trim()).RootElement;
                if (!json.TryGetProperty("success", out var ok) || !ok.GetBoolean()) continue;
                if (!json.TryGetProperty("email", out var e)) continue;
                return new Account(e.GetString() ?? "",
                                   json.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "");
            }
            catch { /* битая строка json — берём следующую */ }
        }
        return null;
    }

    private static bool IsOutage(string lower)
        => lower.Contains("no usable authentication")
        || lower.Contains("authentication redirect")
        || lower.Contains("amd-action");

    /// <summary>
    /// Вход в учётку. Если Apple требует код с устройств, окно попросит его.
    /// Пароль и код передаются в переменных окружения.
    /// </summary>
    public static async Task<LoginResult> LoginAsync(string email, string password, string? code = null)
    {
        // Password and code travel as environment variables through RunAsync's secrets; a missing
        // code is sent as an empty string.
        var secrets = new[] { ("GALLAVAN_PASSWORD", password), ("GALLAVAN_AUTH_CODE", code ?? "") };
        // Embedded quotes are removed and trailing backslashes trimmed so neither can end the
        // quoted argument early; for example a"b\ becomes "ab", and a null email becomes "".
        var email_q = '"' + (email ?? "").Replace("\"", "").TrimEnd('\\') + '"';
        var (_, output) = await RunAsync($"auth login -e {email_q} --format json --non-interactive",
                                         secrets, timeoutSeconds: 300);
        // Success is detected from this literal compact JSON fragment, not by parsing, so a space
        // after the colon would not match.
        if (output.Contains("\"success\":true"))
            return new(true, false, "");

        var lower = output.ToLowerInvariant();
        // The code request is checked before the password check, so an answer mentioning both
        // returns NeedCode true instead of a bad-password result.
        if (lower.Contains("2fa") || lower.Contains("verification code"))
            return new(false, true, Loc.T("Нужен код подтверждения с ваших устройств Apple"));
        if (lower.Contains("password") && lower.Contains("incorrect"))
            return new(false, false, Loc.T("Apple не приняла пароль"), Kind: "bad_code");

        RawLog("login", output);   // неразобранный ответ — в журнал
        // Progress lines prefixed GALLAVAN- are dropped; Raw is the last remaining nonblank line, or
        // empty.
        var raw = output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                        .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("GALLAVAN-")).LastOrDefault() ?? "";
        // Message comes from Explain over the full output, and Kind from LoginFailKind over the
        // lower-cased text.
        return new(false, false, Explain(output), LoginFailKind(lower), raw);
    }

    /// <summary>
    /// Папка копий: сначала «Документы», затем профиль пользователя,
    /// если ни туда, ни туда не пишется — временная папка.
    /// </summary>
    public static string CopiesDir
    {
        get
        {
            lock (CopiesLock) // путь могут запрашивать из разных потоков
            {
            // The first result is kept; later reads return it even if that folder stops being
            // writable.
            if (_copiesDir != null) return _copiesDir;

            var mine = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // An empty special-folder path gives an empty root, which the loop skips.
            var roots = new[]
            {
                mine.Length > 0 ? Path.Combine(mine, "gallaVan", "Копии") : "",
                profile.Length > 0 ? Path.Combine(profile, "gallaVan", "Копии") : "",
            };
            foreach (var root in roots)
            {
                if (root.Length == 0) continue;
                try
                {
                    Directory.CreateDirectory(root);
                    // Writing and deleting a probe file tests real write access, because
                    // CreateDirectory succeeds on an existing folder even if new files cannot be
                    // created in it.
                    var probe = Path.Combine(root, ".gallavan-write-test");
                    File.WriteAllText(probe, "ok");
                    File.Delete(probe);
                    // В «Документы» писать не дают — путь к папке копий в журнал.
                    if (!root.StartsWith(mine.Length > 0 ? mine : "\0", StringComparison.OrdinalIgnoreCase))
                        CopiesLog($"Копии: в «Документы» писать не дают, папка копий — {root}");
                    return _copiesDir = root;
                }
                catch (Exception ex) { CopiesLog($"Копии: нет записи в {root}: {ex.GetType().Name}: {ex.Message}"); }
            }

            // Last resort: the temp path is cached even if creating it failed, because that
            // exception is swallowed.
            var temp = Path.Combine(Path.GetTempPath(), "gallaVan", "Копии");
            try { Directory.CreateDirectory(temp); } catch { }
            return _copiesDir = temp;
            }
        }
    }

    /// <summary>
    /// Appends a timestamped line to the same gallavan.log that RawLog writes; any I/O failure is
    /// ignored.
    /// </summary>
    private static void CopiesLog(string text)
    {
        try { File.AppendAllText(Path.Combine(DataDir, "gallavan.log"), $"{DateTime.Now:HH:mm:ss}  {text}{Environment.NewLine}"); }
        catch { }   // журнал не обязан ронять работу
    }

    public static bool CopiesInDocuments
    {
        get
        {
            var mine = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Reading this triggers the CopiesDir selection if it has not run yet; the prefix test
            // is case-insensitive.
            return mine.Length > 0 && CopiesDir.StartsWith(mine, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static string CopyPath(string name, string bundleId)
    {
        // Splitting on invalid filename characters and joining with underscores replaces each one;
        // for example name a/b with bundle x.y gives "a_b [x.y].ipa" inside CopiesDir.
        var safe = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(CopiesDir, safe + " [" + bundleId + "].ipa");
    }

    /// <summary>Получать бесплатные программы при скачивании (--purchase).</summary>
    public static bool AcquireFree
    {
        // Stored in Settings under acquireFree with default false; read again on each download and
        // by Explain.
        get => Settings.GetBool("acquireFree", false);
        set => Settings.SetBool("acquireFree", value);
    }

    /// <summary>Скачать программу по id с отчётом о прогрессе.</summary>
    public static async Task<(bool Ok, string Error, string Path)> DownloadAsync(
        long appId, string name, IProgress<string>? progress = null, string? targetPath = null)
    {
        var safe = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
        // Same cleanup as CopyPath, but the default target is DataDir, not CopiesDir.
        var target = targetPath ?? Path.Combine(DataDir, safe + ".ipa");
        // Any earlier file is removed first so the size check after the run reflects only this
        // download.
        if (File.Exists(target)) File.Delete(target);

        // --purchase is added only when AcquireFree is on, and GALLAVAN_PROGRESS=1 goes through
        // the environment; progress lines are parsed in onLine.
        var (_, output) = await RunAsync(
            $"download --app-id {appId} -o \"{target}\" --format json --non-interactive" + (AcquireFree ? " --purchase" : ""),
            new[] { ("GALLAVAN_PROGRESS", "1") },
            timeoutSeconds: 300,
            onLine: line =>
            {
                if (progress == null || !line.StartsWith("GALLAVAN-PROGRESS")) return;
                // Expected line form: GALLAVAN-PROGRESS percent done total, with byte counts;
                // malformed lines are ignored. For example 2097152 bytes shows as 2 MB.
                var p = line.Split(' ');
                if (p.Length < 4) return;
                if (!int.TryParse(p[1], out var percent)) return;
                if (!long.TryParse(p[2], out var done)) return;
                if (!long.TryParse(p[3], out var total)) return;
                // Byte counts are divided by 1048576 and shown with at most one decimal; for
                // example 1572864 of 3145728 bytes reads 1.5 of 3.
                progress.Report(Loc.F("скачиваю {0}% ({1:0.#} из {2:0.#} МБ)",
                                      percent, done / 1048576.0, total / 1048576.0));
            });

        // Success is judged only from the file: it must exist and exceed 100,000 bytes, whatever
        // the tool printed.
        if (File.Exists(target) && new FileInfo(target).Length > 100_000)
            return (true, "", target);

        RawLog("download " + appId, output);
        return (false, Explain(output), "");
    }

    /// <summary>Последние строки ответа ipatool — в журнал.</summary>
    internal static void RawLog(string what, string output)
    {
        try
        {
            // Only the last three non-blank lines without the GALLAVAN- prefix are kept, joined
            // with " | " and cut to the final 600 characters, so each log entry stays one bounded
            // line.
            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                              .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("GALLAVAN-"))
                              .ToArray();
            var raw = string.Join(" | ", lines.Skip(Math.Max(0, lines.Length - 3)));
            if (raw.Length > 600) raw = raw[^600..];
            File.AppendAllText(Path.Combine(DataDir, "gallavan.log"),
                $"{DateTime.Now:HH:mm:ss}    ↳ {what}: {raw}{Environment.NewLine}");
        }
        catch { /* журнал не обязан ронять работу приложения */ }
    }

    private static string Explain(string output)
    {
        // Known fragments of the lower-cased output map to localized messages in a fixed order,
        // and the first match wins; unrecognised output falls back to its last line, trimmed, or
        // to a generic message when there are no lines.
        var lower = output.ToLowerInvariant();

        if ((lower.Contains("redownload") && lower.Contains("403"))
            || lower.Contains("platform version lookup returned no app"))
            return Loc.T("Эту программу Apple сейчас не отдаёт: после изменений Apple 7 ноября часть программ, убранных из App Store, временно не скачивается. Мы уже работаем над исправлением — оно придёт с одним из ближайших обновлений iВерни, следите за новыми версиями. Восстановление не списано.");

        if (LockWords.Any(lower.Contains))
            return Loc.T("Apple заблокировала этот Apple ID из соображений безопасности. Разблокируйте его на айфоне: Настройки → ваше имя → Вход и безопасность, подтвердите паролем от айфона (VPN на это время выключите)");

        // Any mention of license ends up here; when AcquireFree is off, the message suggests
        // turning it on.
        if (lower.Contains("license"))
        {
            if (!AcquireFree)
                return Loc.T("Этой программы нет в покупках Apple ID, под которым выполнен вход. Возможно, её устанавливали под другим Apple ID — войдите под ним. Если программа бесплатная и есть в App Store — включите галочку «Получать бесплатные программы» и повторите");
            return Loc.T("У этого Apple ID нет такой покупки");
        }

        if (lower.Contains("not provisioned") || lower.Contains("integrity check failed"))
            return Loc.T("Вход устарел — войдите в Apple ID заново");

        if (lower.Contains("sign-in expired"))
            return Loc.T("Вход устарел — войдите в Apple ID заново");

        if (lower.Contains("temporarily unavailable"))
            return Loc.T("Apple временно недоступна, попробуйте позже");

        if (lower.Contains("forcibly closed") || lower.Contains("connection reset")
            || lower.Contains("wsarecv"))
            return Loc.T("связь с Apple оборвалась — похоже, слабый интернет; попробуйте ещё раз");

        // Fallback: the tool's own last line is shown as it is.
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return Loc.T("Не удалось выполнить запрос");
        return lines[^1].Trim();
    }

    /// <summary>
    /// NeedCode reports that a verification code is required; Kind holds a LoginFailKind value
    /// (empty on success and when a code is needed), and Raw is the last meaningful output line.
    /// </summary>
    public record LoginResult(bool Ok, bool NeedCode, string Message, string Kind = "", string Raw = "");

    /// <summary>
    /// Serialises the first probe in CopiesDir so concurrent callers settle on one folder.
    /// </summary>
    private static readonly object CopiesLock = new();

    // Признаки заблокированной учётки в ответе Apple.
    private static readonly string[] LockWords =
        ["account is disabled", "has been disabled", "been locked", "is locked",
         "account locked", "locked for security", "security reasons"];

    /// <summary>
    /// Returns an empty string when the key is missing or null; GetString throws for non-string
    /// values, and OwnsAsync's per-line catch absorbs that.
    /// </summary>
    private static string Text(JsonElement json, string key)
        => json.TryGetProperty(key, out var value) ? value.GetString() ?? "" : "";
}
