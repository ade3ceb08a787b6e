/*
 * Shows the stored license or the free allowance, opens a payment page for the chosen plan, and
 * activates either a typed key or a payment made without a key. Both activation buttons go through
 * Activate, which calls LicenseService.ActivateAsync. An Ok result stores the license, redraws the
 * window and closes it with DialogResult true, while a Revoked result erases the stored license.
 * In key-first mode the purchase controls are hidden so that only key entry remains.
 */
using System;
using System.Diagnostics;
using System.Windows;
using gallaVan.Services;

namespace gallaVan;

public partial class LicenseWindow : Window
{
    /// <param name="keyFirst">
    /// Окно открыто, чтобы ввести ключ из письма, которое пришло после
    /// оплаты, — значит, от покупки на этом окне нужно только поле ключа.
    /// </param>
    public LicenseWindow(bool keyFirst = false)
    {
        InitializeComponent();
        Show(LicenseService.Stored);
        // The key-first layout is skipped when a license is already held, so the license view set
        // up by Show stays as it is.
        if (!keyFirst || LicenseService.Licensed)
            return;

        HeadText.Text = Loc.T("Ввод лицензионного ключа");
        Subtitle.Text = Loc.T("Вставьте ключ из письма — он начинается с ARSC. Если ключа ещё нет, закройте это окно и нажмите «Приобрести лицензионный ключ».");
        PlansBox.Visibility = Visibility.Collapsed;
        BuyRow.Visibility = Visibility.Collapsed;
        Loaded += (_, _) => KeyBox.Focus();     // курсор — в поле ввода
    }

    /// <summary>
    /// Only a checked shop button means shop; unchecked or null both mean pro.
    /// </summary>
    private string Plan => PlanShop.IsChecked == true ? "shop" : "pro";

    private void Show(LicenseService.License? license)
    {
        if (LicenseService.IsValid(license))
        {
            HeadText.Text = LicenseService.PlanTitle(license!.Plan);
            Subtitle.Text = Loc.F("Ключ {0} · действует до {1}", license.Key, license.Expires)
                + (string.IsNullOrEmpty(license.Email) ? "" : " · " + license.Email);
            PlansBox.Visibility = Visibility.Collapsed;
            BuyRow.Visibility = Visibility.Collapsed;
            return;
        }
        HeadText.Text = Loc.T("Расширенная версия");
        // A FreeLeft of zero or below switches to the used-up text; in both texts the total is the
        // literal 6.
        Subtitle.Text = LicenseService.FreeLeft > 0
            ? Loc.F("Бесплатно можно восстановить ещё {0} из {1} приложений.", LicenseService.FreeLeft, 6)
            : Loc.F("Бесплатные {0} восстановлений израсходованы.", 6);
    }

    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        StatsService.Step("buy");
        Open(LicenseService.PurchaseUrl(Plan));
    }

    private void BuyRu_Click(object sender, RoutedEventArgs e)
    {
        StatsService.Step("buy");
        Open(LicenseService.PayRu(Plan));
    }

    private static void Open(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// A null key asks the server about a payment without a key, which is why NotFound gives a
    /// wait-and-retry message in that case.
    /// </summary>
    private async void Check_Click(object sender, RoutedEventArgs e) => await Activate(null);

    private async void Activate_Click(object sender, RoutedEventArgs e) => await Activate(KeyBox.Text);

    private async System.Threading.Tasks.Task Activate(string? key)
    {
        Status.Text = Loc.T("Спрашиваю сервер…");
        // Both buttons stay disabled during the request so that a second activation cannot start
        // meanwhile, and they are enabled again before the result is handled.
        ActivateButton.IsEnabled = CheckButton.IsEnabled = false;
        var result = await LicenseService.ActivateAsync(key, true);
        ActivateButton.IsEnabled = CheckButton.IsEnabled = true;

        switch (result.Result)
        {
            case LicenseService.Result.Ok:
                LicenseService.Stored = result.License;
                Status.Text = Loc.T("Готово — ограничение снято.");
                Show(result.License);
                // Setting DialogResult closes the modal window, and the opener then redraws its
                // own license summary.
                DialogResult = true;
                break;
            case LicenseService.Result.NotFound:
                Status.Text = key == null
                    ? Loc.T("Оплата ещё не дошла. Если платили только что — подождите минуту и нажмите снова.")
                    : Loc.T("Такой ключ не найден.");
                break;
            case LicenseService.Result.Revoked:
                // The saved license is cleared, and the message the service returned is shown as
                // is, as in the default branch.
                LicenseService.Stored = null;
                Status.Text = result.Message!;
                break;
            default:
                Status.Text = result.Message!;
                break;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
