/*
 * Runs the window's start-up and its link to the phone: StartAsync checks that Apple's device
 * service is installed and running, refreshes the signed-in account and scans, while WatchAsync
 * polls every three seconds and rescans when the set of connected phones changes. ScanAsync reads
 * the phone's apps, icons and App Store status, then hands over to LoadMissingAsync and
 * SuggestOwnedAsync and finally to command-line runs. Known and hidden phones are kept as JSON in
 * Settings and merged into the phone list beside the license row. The rest drives the tabs, the
 * busy spinner, the notice and setup cards, and test screenshots.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using gallaVan.Model;
using gallaVan.Services;

namespace gallaVan;

public partial class MainWindow : Window
{
    // список подключённых айфонов, по которому построен экран
    private string _devicesKey = "";

    /// <summary>
    /// The phone in use; a scan keeps it while it stays connected and otherwise picks the first
    /// connected phone.
    /// </summary>
    private Device? _device;
    private StoreService.Account? _account;
    /// <summary>
    /// Phones connected at the last scan; ShowDevices adds remembered but absent phones to these.
    /// </summary>
    private List<Device> _devices = new();
    /// <summary>
    /// The watch loop, started on the first pass of StartAsync only.
    /// </summary>
    private Task? _watch;
    /// <summary>
    /// Set once the PrepService handler is attached, so a repeated StartAsync does not attach it
    /// twice.
    /// </summary>
    private bool _prepWatched;
    /// <summary>
    /// SuggestOwnedAsync asks Apple nothing before this time; it is moved 65 s ahead again after
    /// each login.
    /// </summary>
    private DateTime _ownedNotBefore = DateTime.Now.AddSeconds(65);

    public MainWindow()
    {
        InitializeComponent();
        _busyTimer.Tick += (_, _) =>
        {
            // 45° per 90 ms tick, so the spinner turns once every 8 ticks, 720 ms.
            BusyRotation.Angle = (BusyRotation.Angle + 45) % 360;
        };
        // Start-up waits for Loaded so all controls exist before StartAsync touches them.
        Loaded += async (_, _) => await StartAsync();
    }

    /// <summary>
    /// Example: at 1000 px the top cards may take 500 px; at 400 px the 220 px floor wins over 200.
    /// </summary>
    private void MainArea_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // карточки сверху занимают не больше половины высоты окна, остальное — список
        TopScroll.MaxHeight = Math.Max(220, e.NewSize.Height * 0.5);
    }

    internal void Say(string text)
    {
        // Dispatcher.Invoke lets worker threads and progress callbacks call Say; the log line gets
        // a time prefix, and a failed write is ignored so logging never stops an action.
        Dispatcher.Invoke(() => StatusText.Text = text);
        try
        {
            File.AppendAllText(Path.Combine(StoreService.DataDir, "gallavan.log"),
                $"{DateTime.Now:HH:mm:ss}  {text}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    // ---------- запуск ----------

    private readonly HashSet<string> _restoredBundles = new();
    /// <summary>
    /// Drives the spinner's rotation; started and stopped by ShowBusy.
    /// </summary>
    private readonly DispatcherTimer _busyTimer = new() { Interval = TimeSpan.FromMilliseconds(90) };

    private async Task StartAsync()
    {
        // In license-check mode the window only writes results to the log and then closes.
        if (App.LicenseCheck)
        {
            // проверка лицензии из командной строки: только пишем в журнал и выходим
            Say(Loc.F("Отпечаток этого компьютера: {0}", LicenseService.MachineId));
            Say(Loc.F("Сохранённая лицензия: {0}, бесплатно осталось {1} из {2}",
                LicenseService.Licensed ? LicenseService.Stored!.Key : Loc.T("нет"),
                LicenseService.FreeLeft, 6));
            var ping = await StatsService.ReportAsync();
            Say(Loc.F("Отметка об установке ушла, ответ сервера: {0}", ping));
            var act = await LicenseService.ActivateAsync();
            Say(Loc.F("Ответ сервера без ключа: {0} {1}", act.Result, act.Message));
            var fake = await LicenseService.ActivateAsync("ARSC-0000-0000-0000");
            Say(Loc.F("Ответ сервера на выдуманный ключ: {0} {1}", fake.Result, fake.Message));
            // A JSON file with payload and signature is checked as given and with one character
            // appended, and both results are logged.
            if (App.VerifyFile is { } caseFile)
            {
                var check = JsonDocument.Parse(File.ReadAllText(caseFile)).RootElement;
                var payload = check.GetProperty("payload").GetString() ?? "";
                var sig = check.GetProperty("signature").GetString() ?? "";
                Say(Loc.F("Подпись настоящая: {0}", LicenseService.VerifySignature(payload, sig)));
                Say(Loc.F("Подпись подделанной строки: {0}", LicenseService.VerifySignature(payload + "x", sig)));
            }
            Application.Current.Shutdown();
            return;
        }

        // Reports which local address is used for internet access, if one was chosen.
        var local = NetworkService.PreferredLocalAddressCached();
        Say(local != null
            ? Loc.F("Сеть: выхожу в интернет через {0} (в обход телефона)", local)
            : Loc.T("Сеть: обычная, как выбрала система"));
        // When the phone shares internet over the cable, the notice's action button lets
        // NoticeAction_Click lower that adapter.
        _phoneAdapter = AppleSupport.PhoneInternetAdapter();
        if (_phoneAdapter != null)
            Notice(Loc.T("Айфон раздаёт интернет по кабелю"),
                Loc.T("Windows может пустить интернет компьютера через айфон — тогда скачивание идёт медленно и тратит его трафик. Нажмите «Исправить», чтобы компьютер выходил в интернет через своё подключение."),
                warning: true, action: Loc.T("Исправить"));
        // These run in the background without being awaited, so start-up goes on meanwhile.
        RestoreLicenseAsync();
        StatsService.Step("start");
        LicenseService.SyncFreeAsync();
        CheckUpdateAsync();
        // The setup card's buttons start this again; the handler is added on the first start only.
        if (!_prepWatched)
            PrepService.Changed += () =>
                Dispatcher.BeginInvoke(new Action(ShowPrep));
        _prepWatched = true;

        // Below Windows 10 a warning is shown and component preparation is skipped.
        if (Environment.OSVersion.Version.Major < 10)
        {
            // до ноября 2026 вход в Apple ID ещё работает; потом — нет
            StatsService.Step("prep_fail", err: "os");
            Notice(Loc.T("Нужна Windows 10 или 11"),
                Loc.T("С ноября 2026 года вход в Apple ID в iВерни работает только на Windows 10 и 11. На этом компьютере можно поставить сохранённые файлы .ipa, а вернуть программы — прямо с айфона на apps-back.example/online или на другом компьютере."),
                warning: true);
        }
        else
            PrepService.EnsureAsync();

        // Screenshot mode renders the login window to a PNG at its own size and 96 dpi, then
        // closes the program.
        if (App.LoginShotPath is { } shot)
        {
            // окно входа само, без Apple ID: нужно для проверки вёрстки
            var w = new LoginWindow("") { Owner = this };
            w.Loaded += (_, _) =>
            {
                w.UpdateLayout();
                var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)w.ActualWidth, (int)w.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(w);
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                using (var f = File.Create(shot)) enc.Save(f);
                w.Close();
                Application.Current.Shutdown();
            };
            w.Show();
            return;
        }

        // пока программа открыта, она сама замечает айфон: начнёшь доверять — шаг сам прыгает дальше
        _watch ??= WatchAsync();

        // The watch loop above starts only once, though StartAsync runs again from the setup
        // button.
        Say(Loc.T("Проверяю поддержку Apple…"));
        if (!AppleSupport.ServiceRunning())
        {
            // пока окно Apple Devices закрыто, сервис AMDS простаивает, и iPhone не виден ни iВерни,
            // ни даже самому Windows. Запускаем окно сами (дальше запуск крутится в цикле WatchAsync).
            if (!AppleSupport.Installed())
            {
                // Store availability decides both the text and whether the install button is
                // shown.
                var canStore = AppleSupport.StoreAvailable();
                ShowSetup(Loc.T("Нужна поддержка Apple"),
                    canStore
                        ? Loc.T("Windows умеет разговаривать с айфоном только через программу Apple — это её требование, обойти нельзя. Нажмите кнопку: откроется магазин, поставьте бесплатное приложение «Apple Devices». После установки его нужно ОТКРЫТЬ хотя бы один раз — пока его окно не запущено, Windows айфон не видит. Как только оно появится на компьютере, iВерни попробует открыть его сама и продолжит без перезапуска. Подойдёт и классический iTunes: он тяжелее, зато работает в фоне и открывать его не нужно.")
                        : Loc.T("Windows умеет разговаривать с айфоном только через программу Apple. Магазина на этом компьютере нет, поэтому поставьте классический iTunes с сайта Apple — он работает в фоне и ничего открывать не нужно."),
                    canStore ? Loc.T("Установить Apple Devices") : "", secondary: true);
                Say(Loc.T("Поддержка Apple не установлена"));
                StatsService.Step("no_apple");
                return;
            }
            // Start progress lines go to the status line; if the service cannot be started, the
            // setup card asks the user to open it.
            if (!await AppleSupport.StartAsync(new Progress<string>(Say)))
            {
                ShowSetup(Loc.T("Откройте Apple Devices"),
                    Loc.T("Программа Apple установлена, но её окно не запущено — без него Windows не видит айфон. Откройте «Apple Devices» из меню «Пуск» и оставьте открытым. Как только оно заработает, iВерни продолжит сама, перезапускать её не нужно."),
                    Loc.T("Попробовать снова"));
                StatsService.Step("apple_closed");
                return;
            }
        }

        // Account first, so the scan's follow-up steps see the signed-in account.
        await RefreshAccountAsync();
        await ScanAsync();
    }

    // Пока окно открыто, раз в 3 секунды смотрит, не появился ли айфон — без нажатия кнопки
    private async Task WatchAsync()
    {
        while (true)
        {
            // Every 3 s; a poll is skipped while a scan, restore or copy save is running.
            await Task.Delay(TimeSpan.FromSeconds(3));
            if (_scanning || _restoringAll || _restoringOne) continue;
            try
            {
                // поддержка Apple не отвечает — значит AMDS снова простаивает; запускаем окно обратно
                if (!AppleSupport.ServiceRunning())
                {
                    // A non-empty key means phones were shown; clearing it and rescanning brings
                    // back the "connect your iPhone" card.
                    if (_devicesKey != "")
                    {
                        // кабель отключили: возвращаемся к надписи «Подключите айфон кабелем»
                        _devicesKey = "";
                        await ScanAsync();
                    }
                    // A start is tried at most every 30 s; on success the setup card closes and
                    // the account and phone are read again.
                    if (AppleSupport.Installed() && DateTime.Now - _lastSupportTry > TimeSpan.FromSeconds(30))
                    {
                        _lastSupportTry = DateTime.Now;
                        Say(Loc.T("Вижу Apple Devices — запускаю…"));
                        if (await AppleSupport.StartAsync(new Progress<string>(Say)))
                        {
                            SetupCard.Visibility = Visibility.Collapsed;
                            await RefreshAccountAsync();
                            await ScanAsync();
                        }
                    }
                    continue;
                }
                var list = await Task.Run(PhoneService.Devices);
                // Udids sorted and joined, so "A,B" compares equal whatever order the phones are
                // reported in.
                var key = string.Join(",", list.Select(d => d.Udid).OrderBy(x => x));
                if (key == _devicesKey) continue;
                await ScanAsync();
            }
            catch
            {
                // сбой опроса не останавливает слежение: пробуем на следующем круге
            }
        }
    }
    /// <summary>
    /// MinValue lets the first start attempt happen at once.
    /// </summary>
    private DateTime _lastSupportTry = DateTime.MinValue;

    private async Task RefreshAccountAsync()
    {
        // The account line shows the name, or the email when the name is empty; a null account
        // shows the sign-in prompt.
        var acc = await StoreService.AccountAsync();
        AccountName.Text = acc == null ? Loc.T("Войти в Apple ID") : (string.IsNullOrEmpty(acc.Name) ? acc.Email : acc.Name);
        AccountHint.Text = acc == null ? Loc.T("нужен для скачивания") : acc.Email;
        _account = acc;
    }

    private async void Account_Click(object sender, MouseButtonEventArgs e)
    {
        // есть вход — показываем карточку; выйти можно тут же, не увозя из аккаунта
        if (_account != null)
        {
            // With an account, its card is shown first; a sign-out there refreshes the display,
            // and the login opens only if the card asks for it.
            var acc = new AccountWindow(_account) { Owner = this };
            acc.ShowDialog();
            if (acc.Changed)
            {
                await RefreshAccountAsync();
                Say(Loc.T("Вы вышли из Apple ID"));
            }
            if (!acc.WantsLogin) return;
        }
        StatsService.Step("login");
        // The login window starts with SuggestedAppleId filled in.
        var w = new LoginWindow(SuggestedAppleId()) { Owner = this };
        if (w.ShowDialog() == true)
        {
            StatsService.Step("login_ok");
            // A new login delays the Apple ownership questions by 65 s again.
            _ownedNotBefore = DateTime.Now.AddSeconds(65);
            _account = w.Account;
            // The email is saved as lastAppleId for the next suggestion.
            if (!string.IsNullOrEmpty(_account?.Email))
                Settings.SetString("lastAppleId", _account.Email);
            AccountName.Text = !string.IsNullOrEmpty(_account?.Name) ? _account.Name : _account?.Email ?? "";
            AccountHint.Text = _account?.Email ?? "";
            Say(Loc.F("Вход выполнен: {0}", _account?.Email));
            // Started without waiting; it returns at once if another run is active.
            SuggestOwnedAsync();
        }
    }

    // подсказка в поле входа: текущий вход, иначе самый частый Apple ID программ на айфоне, иначе прошлый вход
    private string SuggestedAppleId()
    {
        // Example: 7 apps under one Apple ID and 2 under another suggest the first; its first
        // app's spelling is used, not the lower-cased group key.
        if (!string.IsNullOrEmpty(_account?.Email)) return _account.Email;
        var owner = _apps.Where(a => !string.IsNullOrEmpty(a.AppleId))
            .GroupBy(a => a.AppleId!.ToLowerInvariant()).OrderByDescending(g => g.Count()).FirstOrDefault();
        return owner?.First().AppleId ?? Settings.GetString("lastAppleId") ?? "";
    }

    // ---------- поиск ----------

    private bool _scanning;
    // Set when another phone is picked: a scan that is running then goes round once more.
    private bool _scanAgain;

    private async Task ScanAsync()
    {
        // A second call while a scan runs returns at once; the running scan repeats while
        // _scanAgain is set, so Device_Click can force one more pass.
        if (_scanning) return;
        _scanning = true;
        try { do { _scanAgain = false; await ScanInnerAsync(); } while (_scanAgain); }
        finally { _scanning = false; }
    }

    private async Task ScanInnerAsync()
    {
        Say(Loc.T("Ищу айфон…"));
        // Phones are listed on a worker thread; the key stored next is what WatchAsync compares.
        var devices = await Task.Run(PhoneService.Devices);
        // по этой строке слежение за подключением понимает, что набор айфонов сменился
        _devicesKey = string.Join(",", devices.Select(d => d.Udid).OrderBy(x => x));
        // With no phone everything phone-related is cleared and the setup card explains the next
        // step.
        if (devices.Count == 0)
        {
            _device = null;
            _devices = new List<Device>();
            _apps = new List<AppEntry>();
            RememberDevices(_devices);
            ShowDevices();
            DeviceCard.Visibility = Visibility.Collapsed;
            ActionCard.Visibility = Visibility.Collapsed;
            AppList.ItemsSource = null;
            ListTitle.Text = "";
            CountPlaceholders.Text = CountRemoved.Text = CountAll.Text = "0";
            // A phone seen on USB but not listed is taken as waiting for "Trust", so the card asks
            // the user to look at the phone.
            var usb = await Task.Run(AppleSupport.UsbDevicePresent);
            ShowSetup(usb ? Loc.T("Посмотрите на айфон") : Loc.T("Подключите айфон кабелем"),
                usb ? Loc.T("На экране телефона появился вопрос «Доверять этому компьютеру?». Нажмите «Доверять» и введите код-пароль — после этого программа увидит устройство.")
                    : Loc.T("Соедините айфон с компьютером кабелем, разблокируйте его и ответьте «Доверять»."),
                Loc.T("Проверить снова"));
            Say(usb ? Loc.T("Ждём подтверждения на айфоне") : Loc.T("Айфон не подключён"));
            StatsService.Step(usb ? "trust" : "no_phone");
            // Snapshot mode saves a picture even when no phone is connected.
            if (App.SnapshotPath is { } skip) SaveSnapshot(skip);
            return;
        }

        SetupCard.Visibility = Visibility.Collapsed;
        _devices = devices;
        RememberDevices(devices);
        // The chosen phone is kept while it is still connected; otherwise the first listed phone
        // is used.
        if (_device == null || devices.All(d => d.Udid != _device.Udid)) _device = devices[0];
        ShowDevices();
        DeviceCard.Visibility = Visibility.Visible;
        DeviceTitle.Text = _device.Name;
        DeviceSubtitle.Text = "iOS " + _device.Ios + " · " + _device.Type;

        Say(Loc.T("Читаю список программ…"));
        var udid = _device.Udid;
        // The app list is read on a worker thread.
        _apps = await Task.Run(() => PhoneService.Apps(udid));

        // сначала — значки пропавших: их мало; остальные догружаются в фоне
        var placeholderIds = _apps.Where(a => a.IsPlaceholder).Select(a => a.BundleId).ToList();
        // Placeholder icons are loaded first and awaited, so the first render already shows them.
        await Task.Run(() => IconService.FromPhone(udid, placeholderIds));
        RenderApps();
        // The other icons load in chunks of 40 with a redraw after each; 100 apps give chunks
        // 0–39, 40–79 and 80–99, and loading stops when a bulk restore starts.
        _ = Task.Run(async () =>
        {
            var rest = _apps.Where(a => !a.IsPlaceholder).Select(a => a.BundleId).ToList();
            for (var i = 0; i < rest.Count; i += 40)
            {
                if (_restoringAll) return;  // телефон нужен восстановлению
                var chunk = rest.Skip(i).Take(40).ToList();
                IconService.FromPhone(udid, chunk);
                await Dispatcher.InvokeAsync(RenderApps);
            }
        });

        Say(Loc.T("Проверяю наличие в App Store…"));
        // One catalog lookup for all ids; only apps with a positive AppId get a store status,
        // artwork and size.
        var info = await CatalogService.StatusAsync(_apps.Select(a => a.AppId));
        foreach (var a in _apps.Where(a => a.AppId > 0))
        {
            a.InStore = info.ContainsKey(a.AppId);
            if (info.TryGetValue(a.AppId, out var i))
            {
                a.Artwork = i.Artwork;
                a.StoreSize = i.Size;
            }
        }
        // значки отсутствующих компьютер ещё не видел: они лежат только в App Store
        await IconService.FromCatalogAsync(from a in _apps where a.IsPlaceholder select (a.BundleId, a.Artwork));
        // Redrawn after the store status, again after the missing list, so each step shows as soon
        // as it is ready.
        RenderApps();

        await LoadMissingAsync();
        RenderApps();

        // Started without waiting; its questions to Apple can take minutes.
        SuggestOwnedAsync();

        var placeholders = _apps.Where(a => a.IsPlaceholder).ToList();
        StatsService.Step("phone", placeholders: placeholders.Count);
        // счётчик бесплатных восстановлений сверяем для этого айфона
        LicenseService.SyncFreeAsync(LicenseService.PhoneId(udid));

        Say(Loc.F("Всего программ {0}, пропавших {1}; из них можно восстановить {2}, убрано из App Store {3}",
            _apps.Count, placeholders.Count,
            placeholders.Count(a => a.CanRestore), placeholders.Count(a => a.InStore == false)));

        // The command-line bulk restore starts once per program run, guarded by _restoreAllDone.
        if (App.RestoreAll && !_restoringAll && !_restoreAllDone)
        {
            _restoreAllDone = true;
            RestoreAll_Click(this, null!);
            return;
        }
        // A single command-line restore installs the app and closes the program; the result stays
        // in the log.
        if (App.RestoreBundle is { } one)
        {
            // одна программа из командной строки: поставили — закрываемся, итог остаётся в журнале
            await RestoreAsync(one, null!);
            Application.Current.Shutdown();
            return;
        }
        if (App.SnapshotPath is { } shot) SaveSnapshot(shot);
    }

    // лицензия, уже выданная этому компьютеру, восстанавливается с сервера
    private async Task RestoreLicenseAsync()
    {
        // Only when no license is stored; the server is asked for one already issued to this
        // computer.
        if (LicenseService.Licensed) return;
        var result = await LicenseService.ActivateAsync();
        if (result.Result != LicenseService.Result.Ok) return;
        LicenseService.Stored = result.License;
        Say(Loc.F("Расширенная версия восстановлена до {0}", result.License!.Expires));
    }

    private async Task CheckUpdateAsync()
    {
        // In update mode the update is installed and the program closes; otherwise a dialog offers
        // it unless only a snapshot is wanted.
        var release = await UpdateService.CheckAsync(manual: App.UpdateNow);
        if (release == null) return;
        Say(Loc.F("Есть новая версия {0}", release.Version));
        if (App.UpdateNow)
        {
            // при запуске с ключом обновления окно не нужно
            var err = await UpdateService.InstallAsync(release, Say);
            Say(err == null ? Loc.T("Замена запущена") : Loc.T("Не получилось: ") + err);
            Application.Current.Shutdown();
            return;
        }
        if (!App.SnapshotOnly) new UpdateWindow(release) { Owner = this }.ShowDialog();
    }

    // ---------- айфоны ----------

    // Айфоны, которые уже подключали к этому компьютеру (последние 10)
    private static List<KnownDevice> KnownDevices
    {
        get
        {
            try
            {
                // Stored as JSON under "knownDevices"; missing or unreadable data gives an empty
                // list.
                return JsonSerializer.Deserialize<List<KnownDevice>>(Settings.GetString("knownDevices") ?? "[]")
                       ?? new List<KnownDevice>();
            }
            catch
            {
                return new List<KnownDevice>();
            }
        }
        set => Settings.SetString("knownDevices", JsonSerializer.Serialize(value));
    }

    // Айфоны, которые человек сам убрал из этого списка крестиком
    private static HashSet<string> HiddenDevices
    {
        get
        {
            try
            {
                // Stored as JSON under "hiddenDevices"; missing or unreadable data gives an empty
                // set.
                return JsonSerializer.Deserialize<HashSet<string>>(Settings.GetString("hiddenDevices") ?? "[]")
                       ?? new HashSet<string>();
            }
            catch
            {
                return new HashSet<string>();
            }
        }
        set => Settings.SetString("hiddenDevices", JsonSerializer.Serialize(value));
    }

    private void RememberDevices(List<Device> connected)
    {
        // now holds the connected udids; ones not connected at the previous call count as just
        // plugged back in.
        var now = connected.Select(d => d.Udid).ToHashSet();
        // айфон, подключённый заново, снова показываем, даже если его убирали крестиком
        var back = now.Except(_presentUdids).ToList();
        _presentUdids = now;
        // A phone hidden with the cross shows again once it reconnects, e.g. hidden A unplugged
        // and plugged in leaves the hidden set.
        if (back.Count > 0)
        {
            var hidden = HiddenDevices;
            if (hidden.RemoveWhere(back.Contains) > 0) HiddenDevices = hidden;
        }
        // With no phone the known list is left as it is.
        if (connected.Count == 0) return;
        // Connected phones replace their old entries with LastSeen set to now, and only the 10
        // most recent are kept: 10 known plus 1 new drops the oldest.
        var known = KnownDevices.Where(k => !now.Contains(k.Udid)).ToList();
        known.AddRange(connected.Select(d => new KnownDevice(d.Udid, d.Name, d.Type, d.Ios, DateTime.Now)));
        KnownDevices = known.OrderBy(k => k.LastSeen).TakeLast(10).ToList();
    }

    private void ShowDevices()
    {
        var hidden = HiddenDevices;
        // Remembered phones not connected now, newest first, after the connected ones.
        var away = KnownDevices
            .Where(k => _devices.All(d => d.Udid != k.Udid))
            .OrderByDescending(k => k.LastSeen)
            .Select(k => new Device
            {
                Udid = k.Udid, Name = k.Name, Type = k.Type, Ios = k.Ios, Connected = false
            });
        var license = LicenseService.Stored;
        var counted = LicenseService.IsValid(license)
            ? LicenseService.LicensedPhones(license!.Key).ToHashSet()
            : new HashSet<string>();
        // Hidden phones are left out; absent ones are dimmed and get no hand cursor, and the
        // selected phone gets the darker background.
        DeviceList.ItemsSource = (from d in _devices.Concat(away)
                                  where !hidden.Contains(d.Udid)
                                  select new
                                      {
                                          d.Name,
                                          d.Udid,
                                          Title = d.Subtitle + (counted.Contains(LicenseService.PhoneId(d.Udid))
                                                                 ? Loc.T(" · в лицензии") : ""),
                                          Opacity = d.Connected ? 1.0 : 0.55,
                                          Cur = d.Connected ? Cursors.Hand : Cursors.Arrow,
                                          Back = new SolidColorBrush(d.Connected && d.Udid == _device?.Udid
                                              ? Color.FromRgb(234, 228, 252)
                                              : Color.FromRgb(247, 245, 253))
                                      }).ToList();
        ShowLicenseRow();
    }

    // Крестик у айфона: убирает его из списка, пока он снова не подключится
    private void ForgetDevice_Click(object sender, RoutedEventArgs e)
    {
        // The phone is hidden and dropped from the known list; its license entry is untouched.
        if (sender is not FrameworkElement { Tag: string udid }) return;
        var name = _devices.FirstOrDefault(d => d.Udid == udid)?.Name
                   ?? KnownDevices.FirstOrDefault(k => k.Udid == udid)?.Name ?? "";
        var hidden = HiddenDevices;
        hidden.Add(udid);
        HiddenDevices = hidden;
        KnownDevices = KnownDevices.Where(k => k.Udid != udid).ToList();
        ShowDevices();
        Say(Loc.F("Айфон «{0}» убран из списка (в лицензии он по-прежнему учтён)", name));
    }

    // Чья лицензия активна сейчас и сколько айфонов под ней
    private void ShowLicenseRow()
    {
        var license = LicenseService.Stored;
        if (LicenseService.IsValid(license))
        {
            var used = LicenseService.LicensedPhones(license!.Key).Count;
            var limit = LicenseService.PhoneLimit(license.Plan);
            // The expiry date is shown as dd.MM.yyyy when it parses, otherwise as stored.
            var date = DateTime.TryParse(license.Expires, out var d) ? d.ToString("dd.MM.yyyy") : license.Expires;
            LicenseName.Text = LicenseService.PlanTitle(license.Plan);
            LicenseHint.Text = limit == int.MaxValue
                ? Loc.F("до {0} · айфонов {1}, без ограничения", date, used)
                : Loc.F("до {0} · айфонов {1} из {2}", date, used, limit);
        }
        else
        {
            LicenseName.Text = Loc.T("Бесплатная версия");
            LicenseHint.Text = Loc.F("осталось {0} из {1} · Купить…", LicenseService.FreeLeft, 6);
        }
    }

    private void License_Click(object sender, MouseButtonEventArgs e)
    {
        // ShowDevices afterwards refreshes the phone list and the license row with whatever the
        // dialog changed.
        new LicenseWindow(false) { Owner = this }.ShowDialog();
        // после покупки сразу показываем новую лицензию
        ShowDevices();
    }

    private async void Device_Click(object sender, MouseButtonEventArgs e)
    {
        // Only another connected phone can be selected; the click then sets _scanAgain so a
        // running scan repeats for it.
        if (sender is not FrameworkElement { Tag: string udid }) return;
        var device = _devices.FirstOrDefault(d => d.Udid == udid);
        // отключённый показан только напоминанием; переключаться можно лишь между подключёнными
        if (device == null || !device.Connected || device.Udid == _device?.Udid) return;
        _device = device;
        ShowDevices();
        _scanAgain = true;
        await ScanAsync();
    }

    private async void Tab_Click(object sender, MouseButtonEventArgs e)
    {
        // The Tag is the tab key that RenderApps and HighlightTab compare against.
        if (sender is not FrameworkElement { Tag: string tag }) return;
        _tab = tag;
        HighlightTab();
        // длинный список собирается заметно долго — показываем крутилку
        AppList.ItemsSource = null;
        ListTitle.Text = Loc.T("Собираю список…");
        ShowBusy(true);
        // Yielding at Background priority lets the cleared list, label and spinner draw before the
        // slow RenderApps call.
        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background); // показать надпись и крутилку, потом собирать
        RenderApps();
        ShowBusy(false);
    }

    private void HighlightTab()
    {
        // пока открыто окно бокового пункта (журнал, об iВерни), вкладки не подсвечиваем; _tab при этом прежний
        var shown = _sidebarWindowOpen ? "" : _tab;
        var accent = Res("Accent", 0x6D, 0x46, 0xE8);
        var ink = Res("Ink", 0x1A, 0x11, 0x36);
        TabPlaceholders.Background = shown == "placeholders" ? accent : Brushes.Transparent;
        TabRemoved.Background = shown == "removed" ? accent : Brushes.Transparent;
        TabAll.Background = shown == "all" ? accent : Brushes.Transparent;
        TabMissing.Background = shown == "missing" ? accent : Brushes.Transparent;
        TabIpa.Background = shown == "ipa" ? accent : Brushes.Transparent;
        // Highlighting uses shown, but the cards below use _tab, so they stay while a sidebar
        // window is open.
        TabIpaText.Foreground = CountIpa.Foreground = shown == "ipa" ? Brushes.White : ink;
        IpaCard.Visibility = _tab == "ipa" ? Visibility.Visible : Visibility.Collapsed;
        TabMissingText.Foreground = CountMissing.Foreground = shown == "missing" ? Brushes.White : ink;
        // The add card needs a connected phone as well as the missing tab.
        AddCard.Visibility = _tab == "missing" && _device != null ? Visibility.Visible : Visibility.Collapsed;
        AcquireFreeBox.IsChecked = StoreService.AcquireFree;
        TabPlaceholdersText.Foreground = CountPlaceholders.Foreground = shown == "placeholders" ? Brushes.White : ink;
        TabRemovedText.Foreground = CountRemoved.Foreground = shown == "removed" ? Brushes.White : ink;
        TabAllText.Foreground = CountAll.Foreground = shown == "all" ? Brushes.White : ink;
    }

    // кисть из ресурсов окна, а если её там нет — заданный цвет
    private Brush Res(string key, byte r, byte g, byte b) =>
        TryFindResource(key) as Brush ?? new SolidColorBrush(Color.FromRgb(r, g, b));

    // Крутилка: показываем/прячем и запускаем вращение
    private void ShowBusy(bool busy)
    {
        // The timer runs only while the spinner is visible.
        BusySpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (busy) _busyTimer.Start(); else _busyTimer.Stop();
    }

    private void Log_Click(object sender, MouseButtonEventArgs e)
    {
        // The log window is modal, opened through ShowFromSidebar.
        ShowFromSidebar(TabLog, TabLogText, new LogWindow { Owner = this });
    }

    // Выбранность у боковых пунктов не хранится отдельно: журнал и «об iВерни» — обычные окна.
    // На время открытого окна подсвечиваем сам пункт, а ни одну из вкладок — иначе
    // подсвеченными оказались бы сразу две.
    private bool _sidebarWindowOpen;

    private void ShowFromSidebar(Border item, TextBlock label, Window window)
    {
        // The window is modal; the finally block restores the item and tab highlight even if it
        // throws.
        _sidebarWindowOpen = true;
        HighlightTab();
        item.Background = Res("Accent", 0x6D, 0x46, 0xE8);
        label.Foreground = Brushes.White;
        try { window.ShowDialog(); }
        finally
        {
            item.Background = Brushes.Transparent;
            label.Foreground = Res("Ink", 0x1A, 0x11, 0x36);
            _sidebarWindowOpen = false;
            HighlightTab();
        }
    }

    private void About_Click(object sender, MouseButtonEventArgs e)
    {
        ShowFromSidebar(TabAbout, TabAboutText, new AboutWindow { Owner = this });
    }

    // ---------- уведомления и подсказки ----------

    private void Notice(string title, string text, bool warning = false, string action = "")
    {
        // One card serves every notice, so a new notice replaces the previous one.
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        NoticeAction.Content = action;
        // Re-enabled each time because NoticeAction_Click disables the button.
        NoticeAction.IsEnabled = true;
        NoticeAction.Visibility = string.IsNullOrEmpty(action) ? Visibility.Collapsed : Visibility.Visible;
        // Warnings get the yellow colours, other notices the green ones.
        NoticeCard.Background = new SolidColorBrush(warning ? Color.FromRgb(253, 243, 222) : Color.FromRgb(232, 247, 239));
        NoticeCard.BorderBrush = new SolidColorBrush(warning ? Color.FromRgb(240, 220, 168) : Color.FromRgb(191, 230, 210));
        NoticeCard.Visibility = Visibility.Visible;
    }

    private void ShowPrep()
    {
        // While a percent is reported the progress card shows; afterwards it hides and either
        // readiness or the error is reported.
        if (PrepService.Percent is { } percent)
        {
            PrepTitle.Text = Loc.T("Готовлю компоненты Apple для входа — ") + PrepService.ProgressText;
            PrepText.Text = Loc.T("Пока они не готовы, войти в Apple ID нельзя. Только в первый раз — несколько минут. Не закрывайте программу; можно пока подключить айфон.");
            PrepBar.Value = percent;
            PrepCard.Visibility = Visibility.Visible;
            return;
        }
        PrepCard.Visibility = Visibility.Collapsed;
        if (PrepService.IsReady)
        {
            Say(Loc.T("Компоненты Apple для входа готовы"));
            return;
        }
        if (PrepService.Error is { } error)
        {
            Say(Loc.T("Не удалось подготовить компоненты Apple: ") + error);
            Notice(Loc.T("Не удалось подготовить компоненты Apple"),
                Loc.T("Без них Apple не примет вход. Проверьте интернет — программа попробует снова при входе в Apple ID."),
                warning: true);
        }
    }

    private void Notice_Close(object sender, RoutedEventArgs e)
    {
        NoticeCard.Visibility = Visibility.Collapsed;
    }

    private async void NoticeAction_Click(object sender, RoutedEventArgs e)
    {
        // The action button is used only for the phone adapter; without one the click does
        // nothing.
        if (_phoneAdapter is not { } adapter) return;
        NoticeAction.IsEnabled = false;
        NoticeAction.Content = Loc.T("Исправляю…");
        var ok = await AppleSupport.LowerPhoneAdapterAsync(adapter);
        Say(ok ? Loc.T("Подключение айфона понижено в приоритете") : Loc.T("Изменить настройку сети не вышло"));
        NoticeCard.Visibility = Visibility.Collapsed;
    }

    private void ShowSetup(string title, string text, string button, bool secondary = false)
    {
        // An empty button text hides the main button; secondary shows the second button, which
        // opens Apple's site.
        SetupCard.Visibility = Visibility.Visible;
        SetupTitle.Text = title;
        SetupText.Text = text;
        SetupButton.Content = button;
        SetupButton.Visibility = string.IsNullOrEmpty(button) ? Visibility.Collapsed : Visibility.Visible;
        SetupButton2.Visibility = secondary ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetupButton2_Click(object sender, RoutedEventArgs e)
    {
        AppleSupport.OpenAppleSite();
    }

    private async void SetupButton_Click(object sender, RoutedEventArgs e)
    {
        // The action is chosen by comparing the button text with the install label; any other
        // label reruns StartAsync.
        if (SetupButton.Content as string == Loc.T("Установить Apple Devices"))
        {
            AppleSupport.OpenStore();
            return;
        }
        SetupCard.Visibility = Visibility.Collapsed;
        await StartAsync();
    }

    // Снимок окна для проверки вёрстки: сохраняем картинку и закрываемся
    private void SaveSnapshot(string path)
    {
        // Runs at ApplicationIdle so layout and rendering are finished; the picture is twice the
        // window size at 192 dpi, and the program closes once it is saved.
        Dispatcher.InvokeAsync(() =>
        {
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)ActualWidth * 2, (int)ActualHeight * 2, 192, 192, PixelFormats.Pbgra32);
            rtb.Render(this);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            using (var f = File.Create(path))
            {
                enc.Save(f);
                Application.Current.Shutdown();
            }
        }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// One remembered phone as kept in Settings; LastSeen decides which 10 are kept and their order
    /// in the list.
    /// </summary>
    private record KnownDevice(string Udid, string Name, string Type, string Ios, DateTime LastSeen);
}
