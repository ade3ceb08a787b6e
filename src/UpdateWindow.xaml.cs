/*
 * Offers the user the given release, showing both versions and any release notes. Update runs the
 * install, streaming its progress into Status, then shuts the application down on success or shows
 * the error and allows a retry.
 */
using System.Threading.Tasks;
using System.Windows;
using gallaVan.Services;

namespace gallaVan;

public partial class UpdateWindow
{
    private readonly UpdateService.Release _release;

    public UpdateWindow(UpdateService.Release release)
    {
        InitializeComponent();
        _release = release;
        Subtitle.Text = Loc.F("iВерни {0} — обновление крайне важно. Просто нажмите «Обновить»: программа сама скачает новую версию, установит её и перезапустится. Больше ничего делать не нужно, займёт меньше минуты. Сейчас у вас {1}.", release.Version, App.Version);
        if (!string.IsNullOrWhiteSpace(release.Notes))
        {
            Notes.Text = release.Notes;
            Notes.Visibility = Visibility.Visible;
        }
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        // Disabled so a second click cannot start another install while one is running; it is
        // re-enabled only on failure.
        UpdateButton.IsEnabled = false;
        // A null result means success; any other value is the error text.
        var error = await UpdateService.InstallAsync(_release, t => Status.Text = t);
        if (error is null)
        {
            Status.Text = Loc.T("Обновление устанавливается. Программа закроется и примерно через минуту откроется сама — ничего нажимать не нужно.");
            // Four seconds for the user to read the message before the application closes.
            await Task.Delay(4000);
            App.Exiting = true;
            Application.Current.Shutdown();
        }
        else
        {
            Status.Text = Loc.T("Не получилось: ") + error;
            UpdateButton.IsEnabled = true;
        }
    }

    private void Later_Click(object sender, RoutedEventArgs e) => Close();
}
