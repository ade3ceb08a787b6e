using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using gallaVan.Services;

namespace gallaVan;

public partial class App : Application
{
    public static string? SnapshotPath { get; private set; }

    public static string? RestoreBundle { get; private set; }

    public static string? VerifyFile { get; private set; }

    /// <summary>Полное восстановление без вопросов.</summary>
    public static bool RestoreAll { get; private set; }
    public static bool DryRun { get; private set; }

    /// <summary>Остановиться после указанного числа записей.</summary>
    public static int StopAfter { get; private set; }

    /// <summary>Показать окно проверки лицензии.</summary>
    public static bool LicenseCheck { get; private set; }

    /// <summary>С какого адреса читать отметки обновлений.</summary>
    public static string? AppcastUrl { get; private set; }

    /// <summary>Проверить обновление и показать, не дожидаясь дня проверки.</summary>
    public static bool UpdateNow { get; private set; }

    /// <summary>Снять окно подтверждения входа.</summary>
    public static string? LoginShotPath { get; private set; }

    /// <summary>Программа закрывается — ошибки и неверный ключ не нужны.</summary>
    public static bool Exiting { get; set; }
    public static bool SnapshotOnly => SnapshotPath != null;

    /// <summary>
    /// Версия, прошитая в ресурсе программы. Чтение здесь, чтобы и заголовок
    /// окна, и поиск обновлений брали её из одного источника.
    /// </summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>
    /// Any failure, or an empty version, yields "0", so the title and the update check always get a
    /// value.
    /// </summary>
    private static string ReadVersion()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
                return "0";
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
            var text = info.ProductVersion ?? info.FileVersion ?? "";
            // Only a '+' after the first character cuts the text. For example, "1.4.2+abc123"
            // becomes "1.4.2".
            var at = text.IndexOf('+');                // сборка — после знака плюс
            if (at > 0)
                text = text[..at];
            text = text.Trim();
            return string.IsNullOrEmpty(text) ? "0" : text;
        }
        catch
        {
            return "0";
        }
    }

    /// <summary>
    /// Сбой в одном окне не должен обрывать программу: пользователь увидит
    /// понятную записку, а в журнал уходит причина.
    /// </summary>
    private void CatchEverything()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            Report(Loc.T("в окне"), args.Exception);
            // Marking it handled keeps the dispatcher and the open windows running after the
            // report.
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Report(Loc.T("в фоне"), args.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Report(Loc.T("в фоновой задаче"), args.Exception);
            // SetObserved stops the exception from being escalated once the task is collected.
            args.SetObserved();
        };
    }

    private static void Report(string where, Exception? error)
    {
        var text = Loc.F("Сбой {0}: {1}: {2}",
            where, error?.GetType().Name, error?.Message);
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "gallaVan");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "gallavan.log"),
                $"{DateTime.Now:HH:mm:ss}  {text}{Environment.NewLine}{error}{Environment.NewLine}");
        }
        catch { /* даже запись в журнал не должна остановить работу */ }
        // When Exiting is set, the failure is still written to the log first.
        if (Exiting)                       // программа закрывается —
            return;                        // сообщение уже ни к чему
        MessageBox.Show(text + Loc.T("\n\nПрограмма продолжит работу. Подробности — в журнале."),
            Loc.T("iВерни"), MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // The handlers are installed first, so failures during argument parsing and while the
        // first window loads are also reported.
        CatchEverything();
        Loc.Hook();                            // язык ставят при первой же загрузке XAML
        foreach (var a in e.Args)
        {
            if (a == "--restore-all") RestoreAll = true;
            if (a == "--dry-run") DryRun = true;
            if (a == "--license-check") LicenseCheck = true;
            // Values are sliced by prefix length. "--verify-file=" is 14 characters, so
            // "--verify-file=a.bin" gives "a.bin". Verifying a file also turns on the license
            // check.
            if (a.StartsWith("--verify-file=")) { VerifyFile = a[14..]; LicenseCheck = true; }
            if (a.StartsWith("--appcast=")) AppcastUrl = a[10..];
            if (a == "--update-now") UpdateNow = true;
            if (a.StartsWith("--snapshot-login=")) LoginShotPath = a[17..];
            if (a.StartsWith("--stop-after=")) StopAfter = int.Parse(a[13..]);
        }
        // The loop stops one before the end because these flags take the next argument as their
        // value. A trailing flag with no value is ignored, and a later occurrence overrides an
        // earlier one.
        for (var i = 0; i < e.Args.Length - 1; i++)
        {
            if (e.Args[i] == "--snapshot") SnapshotPath = e.Args[i + 1];
            if (e.Args[i] == "--restore") RestoreBundle = e.Args[i + 1];
        }
        // Called last so that every flag is set before the StartupUri window is created.
        base.OnStartup(e);
    }
}
