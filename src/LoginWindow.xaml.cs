using System.Windows;
using System.Windows.Input;
using Ctl = System.Windows.Controls;

namespace gallaVan;

/// <summary>
/// Вход в Apple ID без iTunes: сначала почта и пароль, потом — если Apple просит —
/// шестизначный код из сообщения на устройстве. Пароль набирается непрозрачными точками,
/// но «глазок» справа показывает, что набрано.
/// </summary>
public partial class LoginWindow : Window
{
    /// <summary>Раскладки с кириллицей: при них пароль легко набрать не теми буквами.</summary>
    private static readonly string[] CyrillicLayouts = ["ru", "uk", "be", "bg", "kk", "sr", "mk", "ky", "tg", "mn"];

    /// <summary>Учётка после успешного входа.</summary>
    public Services.StoreService.Account? Account { get; private set; }

    /// <summary>
    /// Switches the dialog between the credentials stage and the code stage; several handlers read
    /// it to decide which panel, warning and button text apply.
    /// </summary>
    private bool _codeStage;
    /// <summary>
    /// Saved when the credentials are first submitted and reused on the code stage, because the
    /// credential fields are hidden then and not read again.
    /// </summary>
    private string _email = "", _password = "";

    /// <summary>Провалы входа подряд.</summary>
    private static int _failures;

    /// <summary>Окно сейчас ждёт, пока дотянется фоновая подготовка (а не первый вход).</summary>
    private bool _waitingPrep;

    /// <summary>Вход удался — иначе закрытие окна уходит в статистику как провал.</summary>
    private bool _done;

    /// <summary>
    /// An empty suggestedEmail puts focus on the e-mail field; otherwise focus goes straight to the
    /// password.
    /// </summary>
    public LoginWindow(string suggestedEmail = "")
    {
        InitializeComponent();
        OutageCard.Visibility = Visibility.Collapsed;
        EmailBox.Text = suggestedEmail;
        Loaded += (_, _) => (string.IsNullOrEmpty(suggestedEmail) ? (System.Windows.UIElement)EmailBox : PasswordBox).Focus();

        // Предупредить о русской раскладке ДО отправки: Apple принимает пароль только латиницей.
        Loaded += (_, _) => UpdateLayoutWarning();
        PasswordBox.PasswordChanged += (_, _) => UpdateLayoutWarning();
        PasswordPlain.TextChanged += (_, _) => UpdateLayoutWarning();
        // This is a process-wide manager, so the handler is detached on Closed to keep the closed
        // window from being held and updated.
        InputLanguageManager.Current.InputLanguageChanged += LanguageChanged;
        Closed += (_, _) => InputLanguageManager.Current.InputLanguageChanged -= LanguageChanged;

        // Компоненты подтягиваются фоном на старте; обычно к этому времени они уже готовы.
        if (!Services.PrepService.IsReady)
        {
            // Subscribed only when preparation is not ready yet; the Closed handler removes it for
            // the same reason as the language handler.
            Services.PrepService.Changed += PrepChanged;
            Closed += (_, _) => Services.PrepService.Changed -= PrepChanged;
            // Called once right away so the panel and button show the current state before the
            // first Changed event arrives.
            PrepChanged();
            Services.PrepService.EnsureAsync(); // добрать, если на старте что-то не вышло
        }
    }

    // ---------- фоновая подготовка -------------------------------------------
    private void PrepChanged() => Dispatcher.BeginInvoke(() =>
    {
        // Changed may fire from a background thread, which is why the body goes through the
        // dispatcher.
        if (_codeStage) return; // на стадии кода панель уже скрыта, не возвращаем — логика входа ждёт её скрытой

        if (Services.PrepService.IsReady)
        {
            PrepBox.Visibility = Visibility.Collapsed;
            // While Submit_Click is awaiting preparation it owns the button, so this handler
            // leaves the button alone then.
            if (!_waitingPrep) { SubmitButton.IsEnabled = true; SubmitButton.Content = Services.Loc.T("Войти"); }
            return;
        }

        PrepLine.Text = Services.Loc.T("Готовлю компоненты Apple — ") +
                        (Services.PrepService.ProgressText.Length > 0 ? Services.PrepService.ProgressText : "0%");
        // A null Percent shows as an empty bar; null together with an Error is treated below as a
        // failed preparation.
        PrepBar.Value = Services.PrepService.Percent ?? 0;
        PrepBox.Visibility = Visibility.Visible;
        if (!_waitingPrep) { SubmitButton.IsEnabled = false; SubmitButton.Content = Services.Loc.T("Жду компоненты…"); }

        // Подготовка сорвалась (нет связи) — открываем кнопку для повтора.
        if (Services.PrepService.Percent == null && Services.PrepService.Error != null)
        {
            PrepLine.Text = Services.Loc.T("Не удалось подготовить компоненты Apple — проверьте интернет");
            SubmitButton.IsEnabled = true; SubmitButton.Content = Services.Loc.T("Повторить");
        }
    });

    /// <summary>Пока вход ждёт подготовку — показываем только ход загрузки, кнопку не трогаем.</summary>
    private void PrepProgress() => Dispatcher.BeginInvoke(() =>
    {
        // Used while Submit_Click awaits preparation; unlike PrepChanged it never touches the
        // button, so the click's own text and state stay in place.
        var percent = Services.PrepService.Percent ?? 0;
        PrepLine.Text = Services.Loc.T("Готовлю компоненты Apple — ") +
                        (Services.PrepService.ProgressText.Length > 0 ? Services.PrepService.ProgressText : percent + "%");
        PrepBar.Value = percent;
    });

    private void LanguageChanged(object? sender, InputLanguageEventArgs e) => UpdateLayoutWarning();

    private void UpdateLayoutWarning()
    {
        // Reads whichever field is visible, because the peek toggle copies the text between the
        // two only when it switches.
        var typed = PasswordPlain.Visibility == Visibility.Visible ? PasswordPlain.Text : PasswordBox.Password;
        // The U+0400..U+04FF range is the basic Cyrillic block; a single such character is enough
        // to show the typed-letters warning.
        var cyrillic = typed.Any(c => c is >= '\u0400' and <= '\u04FF');
        // A missing input language gives an empty name, which matches no entry in CyrillicLayouts,
        // so only the typed text can trigger the warning then.
        var layout  = InputLanguageManager.Current.CurrentInputLanguage?.TwoLetterISOLanguageName ?? "";

        string? warning = null;
        if (cyrillic)
            warning = Services.Loc.T("В пароле русские буквы. Переключите раскладку на английскую и наберите пароль заново.");
        else if (CyrillicLayouts.Contains(layout))
            warning = Services.Loc.T("Сейчас включена русская раскладка. Пароль Apple ID набирают латиницей — переключите раскладку.");

        LayoutWarning.Text = warning ?? "";
        // Hidden on the code stage even when a warning exists, since the password field is not
        // shown there.
        LayoutWarning.Visibility = warning == null || _codeStage ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;

        // После трёх провалов подряд вход закрыт — Apple такие попытки считает взломом и может
        // заблокировать саму учётку.
        if (!_codeStage && Services.LoginGuard.Blocked)
        {
            Services.StatsService.Step("login_fail", err: "paused");
            Fail(Services.Loc.T("Вход не удался уже 3 раза. Чтобы Apple не приняла это за взлом и не заблокировала учётку, вход на время закрыт. Проверьте пароль (латиницей) и попробуйте через 3–4 часа."));
            return;
        }
        SubmitButton.IsEnabled = false;
        SubmitButton.Content = Services.Loc.T("Проверяю…");

        if (!_codeStage)
        {
            _email = EmailBox.Text.Trim();
            _password = PasswordPlain.Visibility == Visibility.Visible ? PasswordPlain.Text : PasswordBox.Password;
            // Five characters is the minimum e-mail length accepted here; the password only has to
            // be non-empty.
            if (_email.Length < 5 || _password.Length == 0)
            {
                Fail(Services.Loc.T("Введите почту и пароль"));
                return;
            }
        }

        // Подготовка компонентов могла ещё не успеть — вход пойдёт, только когда «движок» готов.
        if (!Services.PrepService.IsReady)
        {
            // PrepProgress is removed after the await, whether or not preparation succeeds.
            Services.PrepService.Changed += PrepProgress;
            PrepProgress();
            PrepBox.Visibility = Visibility.Visible;
            SubmitButton.Content = Services.Loc.T("Жду компоненты…");
            // Set before the await so PrepChanged leaves the button alone and OnClosed can record
            // "prep_wait" if the window closes during the wait.
            _waitingPrep = true;
            var ready = await Services.PrepService.EnsureAsync();
            _waitingPrep = false;
            Services.PrepService.Changed -= PrepProgress;
            PrepBox.Visibility = Visibility.Collapsed;
            if (!ready)
            {
                Fail(Services.Loc.T("Не удалось подготовить компоненты Apple: ") + Services.PrepService.Error +
                     " " + Services.Loc.T("Проверьте интернет и нажмите «Войти» ещё раз."));
                return;
            }
            SubmitButton.Content = Services.Loc.T("Проверяю…");
        }

        // A null code means a plain credentials attempt; on the code stage the stored e-mail and
        // password are sent again with the code.
        var code = _codeStage ? CodeBox.Text.Trim() : null;
        var result = await Services.StoreService.LoginAsync(_email, _password, code);

        if (result.Ok)
        {
            Note(Services.Loc.T("Вход в Apple ID выполнен"));
            Account = await Services.StoreService.AccountAsync();
            // Set before Close so OnClosed does not log this successful exit as a failure.
            _done = true;
            // The static counter and the guard are both cleared on success.
            _failures = 0;
            Services.LoginGuard.Reset(); // успех снимает предохранитель
            DialogResult = true;
            Close();
        }
        else if (result.NeedCode && !_codeStage)
        {
            Note(Services.Loc.T("Вход: Apple просит код подтверждения"));
            _codeStage = true;
            Title.Text    = Services.Loc.T("Код подтверждения");
            Subtitle.Text = Services.Loc.T("Введите шестизначный код, который показали ваши устройства Apple.");
            CredentialsPanel.Visibility = Visibility.Collapsed;
            CodePanel.Visibility = Visibility.Visible;
            SubmitButton.Content = Services.Loc.T("Подтвердить");
            SubmitButton.IsEnabled = true;
            CodeBox.Focus();
        }
        else
        {
            // Провал: записываем вид ошибки в статистику, засчитываем попытку предохранителю
            // и после нескольких провалов подряд просим не перебирать.
            var kind = result.Kind.Length > 0 ? result.Kind : "other";
            // Raw is preferred as the detail and Message is used when Raw is empty; an empty Kind
            // is logged as "other".
            Services.StatsService.Step("login_fail", null, kind, null, result.Raw.Length > 0 ? result.Raw : result.Message);
            Services.LoginGuard.NoteFailure();
            Note((_codeStage ? Services.Loc.T("Вход с кодом не удался: ") : Services.Loc.T("Вход не удался: ")) + result.Message);
            // The counter is static, so it lasts across dialog instances: the longer warning
            // appears from the second failure in a row, even when it happens in a new window.
            _failures++;
            Fail(_failures >= 2
                ? result.Message + "\n\n" + Services.Loc.T("Вход не удался уже несколько раз подряд. Не пробуйте много раз: Apple может временно заблокировать вход в этот Apple ID. Проверьте пароль (латиницей) и код, а если не выйдет — попробуйте через несколько часов.")
                : result.Message);
        }
    }

    private void Fail(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        SubmitButton.IsEnabled = true;
        SubmitButton.Content = _codeStage ? Services.Loc.T("Подтвердить") : Services.Loc.T("Войти");
    }

    private void Peek_Click(object sender, RoutedEventArgs e)
    {
        var showingPlain = PasswordPlain.Visibility == Visibility.Visible;
        if (showingPlain)
        {
            PasswordBox.Password = PasswordPlain.Text;
            PasswordPlain.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordBox.Focus();
            PasswordBox.SelectAll();
        }
        else
        {
            PasswordPlain.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordPlain.Visibility = Visibility.Visible;
            PasswordPlain.Focus();
            PasswordPlain.SelectAll();
        }
        PeekButton.ToolTip = showingPlain ? Services.Loc.T("Показать пароль") : Services.Loc.T("Скрыть пароль");
    }

    private void BackToPassword_Click(object sender, RoutedEventArgs e)
    {
        // Returning to the password stage keeps the failure counter and guard state; only the code
        // and the error are cleared.
        _codeStage = false;
        CodeBox.Text = "";
        ErrorText.Visibility = Visibility.Collapsed;
        Title.Text    = Services.Loc.T("Вход в Apple ID");
        Subtitle.Text = Services.Loc.T("Проверьте пароль — глазок справа покажет, что набрано, — и войдите ещё раз.");
        CodePanel.Visibility = Visibility.Collapsed;
        CredentialsPanel.Visibility = Visibility.Visible;
        SubmitButton.Content = Services.Loc.T("Войти");
        SubmitButton.IsEnabled = true;
        PasswordBox.Focus();
        PasswordBox.SelectAll();
    }

    /// <summary>Строка в журнал главного окна — по ней поддержка видит, что было нажато.</summary>
    private void Note(string text) => (Owner as MainWindow)?.Say(text);

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Закрыли, не дойдя до успеха — записываем, где человек стоял: без этого был виден
        // только уход, без причины.
        if (!_done)
        {
            // The code stage takes priority over the preparation wait; any other close is recorded
            // as a cancel.
            var outcome = _codeStage ? "code_abandon" : _waitingPrep ? "prep_wait" : "cancel";
            Services.StatsService.Step("login_fail", err: outcome);
        }
        base.OnClosed(e);
    }
}
