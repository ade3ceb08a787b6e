/*
 * Shows the program version, the license state and the settings toggles; each checkbox writes its
 * value straight into a static property on its service when clicked. After either license dialog
 * closes, the license summary is read again from LicenseService. Picking a language saves it,
 * starts a new copy of the program and shuts this one down, because captions are applied only when
 * windows load. The constructor has to select the stored language before _languageReady turns
 * true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using gallaVan.Services;

namespace gallaVan;

public partial class AboutWindow : Window
{
    // Пока язык подставляется из настроек — выбор не считается «сменой»,
    // иначе окно «перезапускалось» бы само собой, едва открывшись.
    private bool _languageReady;

    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = Loc.F(
            "Версия {0} · {1}", App.Version, "support@gallavan.example");
        AutoUpdate.IsChecked = UpdateService.AutoCheck;
        // Selects the item whose Tag equals the saved language; if no tag matches, the box stays
        // empty.
        foreach (ComboBoxItem item in LanguageBox.Items)
            if ((string)item.Tag == Loc.Setting)
                LanguageBox.SelectedItem = item;
        _languageReady = true;
        AcquireFree.IsChecked = StoreService.AcquireFree;
        SendStats.IsChecked = StatsService.Enabled;
        ShowLicense();
    }

    private void ShowLicense()
    {
        var license = LicenseService.Stored;
        // A valid stored license shows plan, key and expiry and hides the key-entry button;
        // otherwise the remaining free restores are shown against a fixed total of 6 and the key
        // button is shown.
        if (LicenseService.IsValid(license))
        {
            LicenseText.Text = Loc.F("{0} · ключ {1} · действует до {2}",
                LicenseService.PlanTitle(license!.Plan), license.Key, license.Expires);
            LicenseButton.Content = Loc.T("Показать лицензию");
            KeyButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            LicenseText.Text = Loc.F("Бесплатная версия: осталось {0} из {1} восстановлений",
                LicenseService.FreeLeft, 6);
            LicenseButton.Content = Loc.T("Приобрести лицензионный ключ");
            KeyButton.Visibility = Visibility.Visible;
        }
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        new LicenseWindow { Owner = this }.ShowDialog();
        // Either dialog may have stored or erased a license, so the summary is redrawn after the
        // modal dialog returns, whatever its result.
        ShowLicense();
    }

    private void Key_Click(object sender, RoutedEventArgs e)
    {
        // keyFirst opens the license window directly on key entry when no license is active.
        new LicenseWindow(keyFirst: true) { Owner = this }.ShowDialog();
        ShowLicense();
    }

    private void Support_Click(object sender, RoutedEventArgs e)
        => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(
                "mailto:support@gallavan.example") { UseShellExecute = true });

    private void AcquireFree_Click(object sender, RoutedEventArgs e)
        => StoreService.AcquireFree = AcquireFree.IsChecked == true;

    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips the event raised while the constructor restores the saved choice, and the case of
        // a cleared selection.
        if (!_languageReady || LanguageBox.SelectedItem is not ComboBoxItem item)
            return;
        var chosen = (string)item.Tag;
        // Choosing the language already in use does nothing, so no restart happens.
        if (chosen == Loc.Setting)
            return;
        Loc.Setting = chosen;
        // Подписи XAML подставляются при загрузке окна, поэтому окно заново
        // загрузит новый язык. Надёжнее всего — перезапустить программу, а
        // не обновлять каждое окно на месте.
        var path = Environment.ProcessPath;
        // Shutdown still follows when no new process could be started, because Loc.Setting has
        // already been saved.
        if (path != null)
            try { System.Diagnostics.Process.Start(path); }
            catch { /* перезапуск не удался — язык применится при следующем запуске */ }
        // Report checks this flag and skips its message box, so errors raised while windows close
        // only go to the log.
        App.Exiting = true;            // окна уже закрываются сами — смолчать
        Application.Current.Shutdown();
    }

    private void AutoUpdate_Click(object sender, RoutedEventArgs e)
        => UpdateService.AutoCheck = AutoUpdate.IsChecked == true;

    private void SendStats_Click(object sender, RoutedEventArgs e)
        => StatsService.Enabled = SendStats.IsChecked == true;

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        UpdateStatus.Text = Loc.T("Смотрю на сайте…");
        // A null release means nothing newer was found; otherwise the status is cleared and the
        // update dialog opens modally over this window.
        var release = await UpdateService.CheckAsync(manual: true);
        if (release == null)
        {
            UpdateStatus.Text = Loc.T("У вас последняя версия");
            return;
        }
        UpdateStatus.Text = "";
        new UpdateWindow(release) { Owner = this }.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
