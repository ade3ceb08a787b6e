/*
 * Shows the log file's text and path in a window, reading it once when the window is built. The
 * buttons copy the text, empty the file after the user confirms, show the file in Explorer, or
 * close the window. Both reading and emptying open the file with FileShare.ReadWrite, so they
 * still work while another handle has it open for writing.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Ctl = System.Windows.Controls;

namespace gallaVan;

/// <summary>
/// Окно «Журнал» — то, что человек показывает службе поддержки. Журнал лежит
/// в файле gallavan.log в папке данных программы и переживает перезапуски.
/// </summary>
public partial class LogWindow : Window
{
    private readonly string _path = Path.Combine(Services.StoreService.DataDir, "gallavan.log");

    public LogWindow()
    {
        InitializeComponent();
        PathText.Text = _path;
        try
        {
            // FileMode.Open throws if the file does not exist yet; the catch below then shows the
            // localized empty-log text with the exception message.
            using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs);
            Text.Text = reader.ReadToEnd();
        }
        catch (Exception ex)
        {
            Text.Text = Services.Loc.T("Журнал пока пуст (") + ex.Message + ")";
        }
        // Scrolling is deferred to Loaded because the layout isn't measured inside the
        // constructor, so the window opens at the end of the text.
        Loaded += (_, _) => Scroll.ScrollToEnd();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(Text.Text); } catch { /* буфер обмена может быть занят */ }
    }

    // Стереть — спросить: из журнала исчезнут записи о прошлых запусках.
    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(Services.Loc.T("Стереть журнал? Записи о прошлых запусках пропадут."),
            Services.Loc.T("iВерни"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        try
        {
            using var fs = new FileStream(_path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            // Truncates the file in place rather than deleting it, so the file stays where it is.
            fs.SetLength(0);
            Text.Text = "";
        }
        catch (Exception ex) { MessageBox.Show(Services.Loc.T("Не получилось стереть: ") + ex.Message, Services.Loc.T("iВерни"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// The /select switch opens Explorer with the file highlighted; the path is quoted so spaces in
    /// it survive.
    /// </summary>
    private void Folder_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _path + "\"") { UseShellExecute = true });

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
