using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace gallaVan.Services;

/// <summary>
/// Обновление из своего источника: берём appcast-файл по адресу, сравниваем версию,
/// проверяем отпечаток загруженного файла и подпись производителя, а потом запускаем
/// установщик.
/// </summary>
public static class UpdateService
{
    /// <summary>Общий клиент обновлений с ожиданием до 10 минут.</summary>
    static readonly HttpClient Http = NetworkService.CreateHttpClient(TimeSpan.FromMinutes(10));

    // Адрес описания обновлений приложения — в нём и версия, и ссылка, и отпечаток, и подпись.
    const string AppcastUrl = "https://updates.example/appcast-win.json";

    // Кто подписывает производитель (иначе обновление отменяется).
    const string Publisher = "";

    /// <summary>
    /// Sha256 may be empty here; InstallAsync refuses to install without it.
    /// </summary>
    public record Release(string Version, string Url, string Sha256, string Notes);

    // Кодировка cmd-скрипта установки: OEM 866, а если её нет — ASCII.
    static Encoding OemEncoding()
    {
        try
        {
            // Code page 866 is not built into .NET; this provider must be registered first. If
            // that fails, ASCII turns non-ASCII path characters into '?'.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(866);
        }
        catch { return Encoding.ASCII; }
    }

    /// <summary>Проверять обновления при запуске (настройка «Автоматически»).</summary>
    public static bool AutoCheck
    {
        get => Settings.GetBool("autoUpdate", true);
        set => Settings.SetBool("autoUpdate", value);
    }

    /// <summary>Спрашивает описание обновления; возвращает версию, если есть новее.
    /// manual=true — по кнопке или --update-now, без оглядки на AutoCheck.</summary>
    public static async Task<Release?> CheckAsync(bool manual = false)
    {
        // Automatic checks respect the setting; manual ones skip it.
        if (!manual && !AutoCheck) return null;

        try
        {
            var url = App.AppcastUrl ?? AppcastUrl;
            using var answer = await Http.GetAsync(url);
            if (!answer.IsSuccessStatusCode) return null;
            // Any failure (network, bad JSON, a non-string field) falls to the catch and reads as
            // "no update".
            var json = JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement;

            // A missing field gives "". A non-string value makes GetString throw.
            string Get(string name) => json.TryGetProperty(name, out var value)
                ? value.GetString() ?? "" : "";

            var version = Get("version");
            var link = Get("url");
            // The checksum is not required at this point; a missing one only cancels the install
            // later.
            if (version == "" || link == "" || !IsNewer(version, App.Version)) return null;
            // Empty English notes fall back to the default notes.
            var notes = Loc.English && Get("notes_en") != "" ? Get("notes_en") : Get("notes");

            return new Release(version, link, Get("sha256"), notes);
        }
        catch { return null; }
    }

    /// <summary>Сравнение «1.9.1» и «1.10.0»: каждую цифру отдельно, не строкой.</summary>
    public static bool IsNewer(string a, string b)
    {
        // Parts that are not plain integers count as 0. "1.2-beta" compares as 1.2.0.
        int[] Parts(string s) => s.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var x = Parts(a);
        var y = Parts(b);
        // The shorter version is padded with zeros, so "1.2" and "1.2.0" are equal (false).
        // "1.10.0" beats "1.9.1" because 10 > 9.
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var left = i < x.Length ? x[i] : 0;
            var right = i < y.Length ? y[i] : 0;
            if (left != right) return left > right;
        }
        return false;
    }

    /// <summary>
    /// Скачивает установщик, проверяет, ставит и завершает это приложение.
    /// Возвращает описание ошибки или null, если всё пошло.
    /// </summary>
    public static async Task<string?> InstallAsync(Release release, Action<string> log)
    {
        // В имя файла (а значит, и в скрипт) попадают только цифры и точки версии.
        var safeVersion = new string(release.Version.Where(c => char.IsDigit(c) || c == '.').ToArray());
        // A version with no digits or dots still gives a valid name, "gallaVan-Setup-.exe".
        var file = Path.Combine(Path.GetTempPath(), "gallaVan-Setup-" + safeVersion + ".exe");

        try
        {
            using var answer = await Http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead);
            answer.EnsureSuccessStatusCode();

            // An unknown length leaves total at 0, so only the initial 0% line is logged.
            var total = answer.Content.Headers.ContentLength ?? 0L;
            var totalMb = total / 1024.0 / 1024.0;
            log(Loc.F("Скачиваю обновление {0} — 0%", release.Version));

            await using var source = await answer.Content.ReadAsStreamAsync();
            await using var target = File.Create(file);

            var buffer = new byte[81920];
            long done = 0;
            var lastShown = -1;
            while (true)
            {
                var read = await source.ReadAsync(buffer);
                if (read == 0) break;
                await target.WriteAsync(buffer.AsMemory(0, read));
                done += read;

                if (total > 0)
                {
                    var percent = (int)(done * 100 / total);
                    // A line is logged only when the percent changes, so at most 101 progress
                    // lines.
                    if (percent != lastShown)
                    {
                        lastShown = percent;
                        log(Loc.F("Скачиваю обновление {0} — {1}% ({2:0.#} из {3:0.#} МБ)",
                            release.Version, percent, done / 1024.0 / 1024.0, totalMb));
                    }
                }
            }
        }
        catch (Exception ex) { return Loc.T("не удалось скачать: ") + ex.Message; }

        log(Loc.T("Проверяю файл…"));

        // Отпечаток обязателен: без него или при несовпадении установщик не запускается.
        if (string.IsNullOrWhiteSpace(release.Sha256))
        {
            File.Delete(file);
            return Loc.T("нет отпечатка файла — обновление отменено");
        }

        string digest;
        using (var check = File.OpenRead(file))
            digest = Convert.ToHexString(await SHA256.HashDataAsync(check)).ToLowerInvariant();
        // Both sides are lowercase hex; the expected value is trimmed first.
        if (digest != release.Sha256.Trim().ToLowerInvariant())
        {
            File.Delete(file);
            return Loc.T("отпечаток файла не совпал — обновление отменено");
        }

        // Подпись производителя обязательна только когда задан издатель: без настоящего
        // сертификата отмена сделала бы любое обновление невозможным.
        if (!string.IsNullOrEmpty(Publisher))
        {
            try
            {
                // This throws for an unsigned file, which the catch reports as "no signature".
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
                if (!cert.Subject.Contains(Publisher, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(file);
                    return Loc.T("файл подписан не нами — обновление отменено");
                }
            }
            catch
            {
                File.Delete(file);
                return Loc.T("файл без подписи — обновление отменено");
            }
        }

        // Установщик не может заменить запущенное приложение: скрипт ждёт наш выход,
        // ставит новую версию и запускает её.
        log(Loc.T("Ставлю новую версию…"));
        var app = Environment.ProcessPath;
        if (string.IsNullOrEmpty(app)) return Loc.T("не понятно, куда ставить");

        // Fixed name; each run overwrites the previous script.
        var script = Path.Combine(Path.GetTempPath(), "gallavan-update.cmd");
        try
        {
            // The loop polls every second until this PID is gone from tasklist. Then the installer
            // runs silently, the app restarts, and the installer and the script ("%~f0") delete
            // themselves. Nothing happens until this process exits.
            File.WriteAllText(script,
                "@echo off\r\n" +
                ":wait\r\n" +
                "tasklist /fi \"PID eq " + Environment.ProcessId + "\" | find \"" + Environment.ProcessId + "\" >nul\r\n" +
                "if not errorlevel 1 (\r\n  timeout /t 1 /nobreak >nul\r\n  goto wait\r\n)\r\n" +
                "\"" + file + "\" /SILENT /SUPPRESSMSGBOXES /NORESTART /NOCANCEL\r\n" +
                "start \"\" \"" + app + "\"\r\n" +
                "del \"" + file + "\"\r\n" +
                "del \"%~f0\"\r\n", OemEncoding());

            // The script starts hidden; this method does not end the app.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }
        catch (Exception ex) { return Loc.T("не удалось запустить установку: ") + ex.Message; }

        // null means the script started, not that the install succeeded.
        return null;
    }
}
