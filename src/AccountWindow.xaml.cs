using System.Windows;
using gallaVan.Services;

namespace gallaVan;

/// <summary>
/// Окно учётной записи: кто вошёл, вход в другой аккаунт и выход.
/// </summary>
public partial class AccountWindow : Window
{
    /// <summary>Вход или выход изменился.</summary>
    public bool Changed { get; private set; }

    /// <summary>Открыта, чтобы войти в другой аккаунт.</summary>
    public bool WantsLogin { get; private set; }

    public AccountWindow(StoreService.Account account)
    {
        InitializeComponent();
        WhoText.Text = string.IsNullOrEmpty(account.Name)
            ? account.Email
            : account.Name + " · " + account.Email;
    }

    private void Switch_Click(object sender, RoutedEventArgs e)
    {
        WantsLogin = true;
        // WantsLogin with DialogResult true tells the caller to open sign-in. Changed stays false
        // here.
        DialogResult = true;
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons stay disabled while revocation runs, so a second click cannot start another
        // sign-out or a switch.
        SignOutButton.IsEnabled = SwitchButton.IsEnabled = false;
        Status.Text = Loc.T("Выхожу…");
        Status.Visibility = Visibility.Visible;
        await StoreService.RevokeAsync();
        // Set only after RevokeAsync has finished. Assigning DialogResult also closes the window.
        Changed = true;
        DialogResult = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
