/*
 * Builds the app list the window shows and runs the actions started from it: restoring greyed-out
 * apps, installing apps from the "not on iPhone" list or from chosen .ipa files, and saving .ipa
 * copies of apps pulled from the App Store. A scan fills _apps, LoadMissingAsync and
 * SuggestOwnedAsync fill _missing, and the file picker fills _files. RenderApps turns whichever of
 * these the current _tab needs into sectioned rows through Row. Installs started here go through
 * RestoreAsync, which sets _restoringOne, checks the license or free allowance in
 * AllowRestoreAsync, reuses a local file or downloads one, and installs it. The flags
 * _restoringAll, _restoringOne, _savingCopies and _suggesting keep bulk runs, single actions and
 * background Apple checks from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using gallaVan.Model;
using gallaVan.Services;

namespace gallaVan;

public partial class MainWindow
{
    // Состояние вкладок и списков
    private string _tab = "placeholders";
    /// <summary>
    /// Apps that were on this phone before or were added by hand, but are not installed now;
    /// rebuilt by LoadMissingAsync after each scan, with hand-added entries carried over.
    /// </summary>
    private List<AppEntry> _missing = new();
    /// <summary>
    /// User-chosen .ipa files; each entry's BundleId is "file:" plus the full path, so the same
    /// path is never added twice.
    /// </summary>
    private List<AppEntry> _files = new();
    /// <summary>
    /// Current results of the add box, plus owned apps found by SuggestOwnedAsync that have no
    /// known bundle id yet.
    /// </summary>
    private List<CatalogService.Found> _addFound = new();
    /// <summary>
    /// Apps read from the selected phone; replaced by every scan.
    /// </summary>
    private List<AppEntry> _apps = new();
    /// <summary>
    /// Phones connected at the previous scan; RememberDevices compares against it to find phones
    /// that have just been plugged back in.
    /// </summary>
    private HashSet<string> _presentUdids = new();

    // ---------- восстановление ----------

    private bool _stopRequested;
    /// <summary>
    /// Set by ScanInnerAsync before the command-line run, so later rescans do not start that run
    /// again.
    /// </summary>
    private bool _restoreAllDone;    // автоматический запуск /allrestore из командной строки — один раз
    private bool _restoringOne;      // идёт одно восстановление или сохранение копий
    /// <summary>
    /// True for the whole RestoreAll_Click loop; clicking the button again while it is set only
    /// sets _stopRequested.
    /// </summary>
    private bool _restoringAll;
    /// <summary>
    /// Stops a second SuggestOwnedAsync from starting while one is still in its long waits, for
    /// example when a rescan finishes meanwhile.
    /// </summary>
    private bool _suggesting;

    /// <summary>
    /// Apps installed since the window opened; shown in StatRestored and only ever increased.
    /// </summary>
    private int _restoredNow;
    // сетевое подключение айфона, которое можно понизить в приоритете из уведомления
    private string? _phoneAdapter;

    private void RenderApps()
    {
        // All counters, section rows and button states are derived here from _apps, _missing and
        // _files, so the method is called again after every change to those lists.
        var t0 = DateTime.Now;
        // восстановленные в этом сеансе уже не пропавшие
        foreach (var a in _apps.Where(a => a.IsPlaceholder && _restoredBundles.Contains(a.BundleId)))
            a.IsPlaceholder = false;
        // The loop above clears IsPlaceholder for bundles in _restoredBundles before anything is
        // counted, so an app installed in this session leaves the placeholder counts and sections
        // even if a rescan still reports it as a placeholder.
        var placeholders = _apps.Where(a => a.IsPlaceholder).ToList();
        // restorable drives both the action card's visibility and its title at the end of the
        // method.
        var restorable = placeholders.Count(a => a.CanRestore);
        CountPlaceholders.Text = placeholders.Count.ToString();
        CountAll.Text = _apps.Count.ToString();
        CountMissing.Text = _missing.Count.ToString();
        CountIpa.Text = _files.Count.ToString();
        // пока App Store не ответил, число убранных неизвестно
        CountRemoved.Text = _apps.Any(a => a.InStore != null)
            ? _apps.Count(a => a.InStore == false).ToString() : "…";
        StatCanRestore.Text = restorable.ToString();
        // The downloaded statistic counts every entry with a positive AppId.
        StatDownloaded.Text = _apps.Count(a => a.AppId > 0).ToString();
        ShowLicenseRow();
        HighlightTab();

        // Секции идут в фиксированном порядке; заголовок секции — у её первой строки
        var rows = new List<object>();
        // Adds nothing for an empty sequence; otherwise the header goes to the first row only, so
        // three apps under "X" give rows headed "X — 3", then two rows with a null header.
        void Section(string title, IEnumerable<AppEntry> apps)
        {
            var list = apps.ToList();
            if (list.Count == 0) return;
            var header = $"{title} — {list.Count}";
            for (var k = 0; k < list.Count; k++) rows.Add(Row(list[k], k == 0 ? header : null));
        }

        // n counts apps whose copy can be saved and whose copy path has no file yet. Example: 5
        // copyable apps with 2 copies on disk give n = 3, the save button reads "(3)", and the
        // open-folder button shows because 3 is below 5.
        var n = _apps.Count(a => a.CanSaveCopy && !System.IO.File.Exists(StoreService.CopyPath(a.Name, a.BundleId)));
        SaveCopiesButton.Visibility =
            _tab == "removed" && (n > 0 || _savingCopies) ? Visibility.Visible : Visibility.Collapsed;
        // While a bulk save runs, SaveCopies_Click writes its own progress text into this button,
        // so the label is left alone here.
        if (!_savingCopies)
            SaveCopiesButton.Content = Loc.F("Сохранить все копии ({0})", n);
        OpenCopiesButton.Visibility = _tab == "removed" &&
                                      n < _apps.Count(a => a.CanSaveCopy)
            ? Visibility.Visible
            : Visibility.Collapsed;

        // In the splits below InStore == false means confirmed missing from the App Store; null,
        // meaning not answered yet, is grouped with the apps that are still listed.
        switch (_tab)
        {
            case "ipa":
                ListTitle.Text = _files.Count > 0 ? Loc.F("Файлы — {0}", _files.Count) : "";
                Section(Loc.T("Выбранные файлы"), _files);
                break;
            case "missing":
                ListTitle.Text = _missing.Count > 0
                    ? Loc.F("Нет на айфоне — {0}", _missing.Count)
                    : Loc.T("Здесь появятся программы, которые раньше были на айфоне, а теперь их нет совсем");
                // On this tab an entry whose store status is still null falls into the second
                // section, since that test is InStore != false.
                Section(Loc.T("Убраны из App Store"), _missing.Where(a => a.InStore == false).OrderBy(a => a.Name));
                Section(Loc.T("Есть в App Store"), _missing.Where(a => a.InStore != false).OrderBy(a => a.Name));
                break;
            case "removed":
                // The removed tab uses only the phone's apps, split by whether they are still
                // placeholders and whether they have an App Store number.
                ListTitle.Text = Loc.F("Удалены из App Store — {0}", _apps.Count(a => a.InStore == false));
                Section(Loc.T("Можно восстановить"),
                    _apps.Where(a => a.InStore == false && a.IsPlaceholder && a.CanRestore));
                Section(Loc.T("Нужен номер в App Store"),
                    _apps.Where(a => a.InStore == false && a.IsPlaceholder && !a.CanRestore));
                Section(Loc.T("Уже на айфоне"), _apps.Where(a => a.InStore == false && !a.IsPlaceholder));
                break;
            case "all":
                ListTitle.Text = Loc.F("Все приложения — {0}", _apps.Count);
                Section(Loc.T("Можно восстановить"), _apps.Where(a => a.IsPlaceholder && a.CanRestore));
                Section(Loc.T("Нужен номер в App Store"), _apps.Where(a => a.IsPlaceholder && !a.CanRestore));
                Section(Loc.T("Уже на айфоне, но удалены из App Store"),
                    _apps.Where(a => !a.IsPlaceholder && a.InStore == false));
                Section(Loc.T("Остальные"), _apps.Where(a => !a.IsPlaceholder && a.InStore != false));
                break;
            // Covers the placeholders tab and any unknown tag value.
            default:
                ListTitle.Text = placeholders.Count > 0
                    ? Loc.F("Пропавшие программы — {0}", placeholders.Count)
                    : Loc.T("Всё на месте — пропавших программ нет");
                Section(Loc.T("Можно восстановить"), placeholders.Where(a => a.CanRestore));
                Section(Loc.T("Нужен номер в App Store"), placeholders.Where(a => !a.CanRestore));
                break;
        }
        // Rows are the anonymous objects made by Row, bound by property name in the list's item
        // template.
        AppList.ItemsSource = rows;
        // долгую сборку списка отмечаем в журнале
        var built = (DateTime.Now - t0).TotalMilliseconds;
        // Nothing is logged when the build takes 500 ms or less.
        if (built > 500) Say(Loc.F("Список из {0} строк собран за {1:0.#} с", rows.Count, built / 1000.0));

        // The card's title uses Plural for the Russian word form, e.g. 3 gives the "few" form.
        ActionCard.Visibility = restorable > 0 ? Visibility.Visible : Visibility.Collapsed;
        ActionTitle.Text = Loc.T("Восстановить ") +
                           Loc.Apps(restorable, "приложение", "приложения", "приложений", Plural);
    }

    // ---------- нет на айфоне ----------

    private async Task LoadMissingAsync()
    {
        // present is every bundle on the phone; owners holds the most common Apple ID among the
        // phone's apps and the signed-in account, both lower-cased, and MissingService.Load gets
        // both sets.
        var present = _apps.Select(a => a.BundleId).ToHashSet();
        var owners = new HashSet<string>();
        // Example: apps bought under ID A (7 apps) and ID B (2 apps) give A as owner; if no app
        // has an Apple ID, owner is null and only the account is used.
        var owner = _apps.Where(a => !string.IsNullOrEmpty(a.AppleId))
            .GroupBy(a => a.AppleId!.ToLowerInvariant()).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;
        if (owner != null) owners.Add(owner);
        if (_account != null) owners.Add(_account.Email.ToLowerInvariant());
        // добавленные вручную остаются, даже если в сохранённом списке их нет
        var manual = _missing.Where(m => !present.Contains(m.BundleId)).ToList();
        // The saved list is read on a worker thread so the window stays responsive.
        var loaded = await Task.Run(() => MissingService.Load(present, owners));
        // Loaded entries come first; a hand-added entry is appended only when no loaded entry has
        // its bundle id, so on a duplicate the loaded version wins.
        _missing = loaded.Concat(manual.Where(m => loaded.All(l => l.BundleId != m.BundleId))).ToList();

        // One catalog lookup for all ids; an id missing from the answer marks the entry as not in
        // the App Store.
        var info = await CatalogService.StatusAsync(_missing.Select(a => a.AppId));
        foreach (var a in _missing)
        {
            a.InStore = info.ContainsKey(a.AppId);
            if (info.TryGetValue(a.AppId, out var i))
            {
                a.Artwork = i.Artwork;
                a.StoreSize = i.Size;
                // The name is replaced only when the entry has nothing better than its bundle id
                // and the catalog has a non-empty name.
                if (a.Name == a.BundleId && i.Name.Length > 0) a.Name = i.Name;
            }
        }
        // Missing apps are not on the phone, so their icons can come only from the catalog
        // artwork.
        await IconService.FromCatalogAsync(_missing.Select(a => (a.BundleId, a.Artwork)));
        if (_missing.Count > 0) Say(Loc.F("Нет на айфоне, но было раньше: {0}", _missing.Count));
    }

    // Понемногу спрашиваем у Apple, какие из покупок этого Apple ID, убранных из App Store, ещё можно скачать
    private async Task SuggestOwnedAsync()
    {
        // Without an account or phone, in a dry run, or while another run is active, the method
        // does nothing; the flag is cleared in finally.
        if (_suggesting || _account == null || _device == null || App.DryRun) return;
        _suggesting = true;
        try
        {
            // Account and phone are captured here; after every wait they are compared again, and
            // the method quits if either changed, so results found for one account are not added
            // while another is signed in.
            var email = _account.Email;
            var udid = _device.Udid;
            var listed = await OwnedService.ListAsync();
            if (listed.Count == 0) return;
            var hidden = MissingService.HiddenBundles();
            // Candidates are owned apps not on the phone, not already in the missing list and not
            // hidden by the user.
            var candidates = listed.Where(c => !AlreadyListed(c) && !hidden.Contains(c.BundleId)).ToList();
            if (candidates.Count == 0) return;
            var inStore = await CatalogService.StatusAsync(candidates.Select(c => c.Id));
            // Apps still in the App Store are dropped, so Apple is asked only about apps that have
            // been pulled.
            candidates.RemoveAll(c => inStore.ContainsKey(c.Id));

            // Saved answers are keyed by the app id as a string; the sign of the value records the
            // answer.
            var answers = OwnedService.Answers(email);
            var told = new Dictionary<long, (string Name, string BundleId)>();
            var asked = 0;
            var unclear = 0;
            foreach (var c in candidates)
            {
                // Apps with a saved answer that NeedsAsking accepts are skipped without counting
                // toward the limits.
                if (!OwnedService.NeedsAsking(answers, c.Id)) continue;
                // At most five questions per run, and two unclear answers end the run early; the
                // remaining candidates wait for the next run.
                if (asked >= 5 || unclear >= 2) break;
                // не мешаем восстановлению и поиску
                while (_restoringAll || _restoringOne || _scanning) await Task.Delay(5000);
                if (_account?.Email != email || _device?.Udid != udid) return;
                if (asked == 0)
                {
                    // The first question waits until _ownedNotBefore, which is set 65 s after the
                    // window is created or after a login.
                    var wait = _ownedNotBefore - DateTime.Now;
                    if (wait > TimeSpan.Zero) await Task.Delay(wait);
                    if (_account?.Email != email || _device?.Udid != udid) return;
                    Say(Loc.T("Понемногу проверяю у Apple, какие ещё ваши программы можно вернуть, — раздел «Нет на айфоне» будет пополняться несколько минут. Восстанавливать можно, не дожидаясь"));
                }
                asked++;
                var answer = await StoreService.OwnsAsync(c.Id);
                // A null answer counts as unclear and nothing is stored for it.
                if (answer is not { } got)
                    unclear++;
                else
                {
                    var (owned, name, bundle) = got;
                    // The current Unix time T is stored as T when the app is owned and as -T when
                    // it is not, so one number holds both the answer and when it was given.
                    answers[c.Id.ToString()] = (owned ? 1 : -1) * (double)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // Keeps Apple's name and bundle id for owned apps, to fill gaps in the listed
                    // entry below.
                    if (owned && bundle.Length > 0) told[c.Id] = (name, bundle);
                }
                OwnedService.Save(email, answers);
                // A random pause of 30 to 90 seconds between questions.
                await Task.Delay(TimeSpan.FromSeconds(30 + Random.Shared.NextDouble() * 60));
            }
            if (_account?.Email != email || _device?.Udid != udid) return;

            var added = 0;
            // Covers every candidate the saved answers mark as owned, including ones answered in
            // earlier runs.
            foreach (var item in candidates.Where(c => OwnedService.IsOwned(answers, c.Id) && !AlreadyListed(c)))
            {
                var c = item;
                // Empty name or bundle id fields in the listed entry are filled from Apple's
                // answer; non-empty ones are kept.
                if (told.TryGetValue(c.Id, out var t))
                    c = c with
                    {
                        BundleId = c.BundleId.Length > 0 ? c.BundleId : t.BundleId,
                        Name = c.Name.Length > 0 ? c.Name : t.Name
                    };
                // Checked again because filling in the bundle id can reveal an app that is already
                // listed or hidden.
                if (AlreadyListed(c) || hidden.Contains(c.BundleId)) continue;
                // With no bundle id the app goes to the add box results, with empty developer and
                // bundle id and a fallback name; AddResult_Click will download it to learn what it
                // is.
                if (c.BundleId.Length == 0)
                {
                    if (_addFound.All(f => f.Id != c.Id))
                        _addFound.Add(new CatalogService.Found(c.Id,
                            c.Name.Length > 0 ? c.Name : Loc.F("Программа № {0} (в App Store её уже нет)", c.Id),
                            "", "", null));
                }
                else
                {
                    // Otherwise it becomes a missing entry marked as not in the App Store and is
                    // remembered by MissingService for later loads.
                    _missing.Add(new AppEntry
                    {
                        BundleId = c.BundleId, Name = c.Name.Length > 0 ? c.Name : c.BundleId, AppId = c.Id,
                        IsMissing = true, AppleId = email, InStore = false
                    });
                    MissingService.Remember(c.BundleId, c.Id, c.Name.Length > 0 ? c.Name : c.BundleId, email);
                }
                added++;
            }
            if (added == 0) return;
            Say(Loc.F("За вашим Apple ID числятся программы, которых на айфоне нет: {0}. Они в разделе «Нет на айфоне»", added));
            ShowAddResults();
            RenderApps();
        }
        catch (Exception ex)
        {
            // Any failure ends the run with a status message; the finally block still clears
            // _suggesting.
            Say(Loc.F("Проверка у Apple не удалась: {0}", ex.Message));
        }
        finally
        {
            _suggesting = false;
        }
    }

    // программа уже есть на айфоне или в списке «Нет на айфоне»
    private bool AlreadyListed(OwnedService.Listed c) =>
        _apps.Any(a => a.AppId == c.Id || a.BundleId == c.BundleId) ||
        _missing.Any(a => a.AppId == c.Id || a.BundleId == c.BundleId);

    private void AddBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the add box runs the same search as the button.
        if (e.Key == Key.Enter) AddFind_Click(sender, e);
    }

    private void ShowAddMessage(string? text)
    {
        // A null or empty text hides the message line.
        AddMessage.Text = text ?? "";
        AddMessage.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowAddResults()
    {
        // Details shows "developer · ID n" when the developer is known, otherwise "ID n".
        AddResults.ItemsSource = _addFound.Select(f => new
        {
            f.Id,
            f.Name,
            Details = string.IsNullOrEmpty(f.Developer) ? $"ID {f.Id}" : $"{f.Developer} · ID {f.Id}"
        }).ToList();
    }

    private async void AddFind_Click(object sender, RoutedEventArgs e)
    {
        var text = AddBox.Text.Trim();
        // The disabled button doubles as a busy flag, so Enter pressed during a search does
        // nothing.
        if (text.Length == 0 || !AddFindButton.IsEnabled) return;
        AddFindButton.IsEnabled = false;
        ShowAddMessage(null);
        // A fresh list, so old results disappear even if the search throws.
        _addFound = new List<CatalogService.Found>();
        try
        {
            // ссылка или номер — ищем по номеру, иначе по названию
            var id = CatalogService.AppIdFrom(text);
            // AppIdFrom gives a positive id for a store link or a bare number; any other text is
            // searched by name.
            if (id > 0)
            {
                var info = await CatalogService.StatusAsync(new[] { id });
                // An id the catalog does not return becomes an entry with an empty bundle id;
                // AddResult_Click takes the empty bundle id as the sign that the app must be
                // downloaded to learn what it is.
                _addFound.Add(info.TryGetValue(id, out var i)
                    ? new CatalogService.Found(id, i.Name, "", i.BundleId, i.Artwork)
                    : new CatalogService.Found(id, Loc.F("Программа № {0} (в App Store её уже нет)", id), "", "", null));
            }
            else
            {
                // Name search asks the catalog for up to 8 results.
                _addFound = await CatalogService.SearchAsync(text, 8);
                if (_addFound.Count == 0)
                    ShowAddMessage(Loc.T("Ничего не нашлось. Если программу убрали из App Store, по названию её не найти — вставьте ссылку на её страницу или номер."));
            }
        }
        finally
        {
            AddFindButton.IsEnabled = true;
        }
        ShowAddResults();
    }

    private async void AddResult_Click(object sender, RoutedEventArgs e)
    {
        // The result button's Tag holds the app id of its entry in _addFound.
        if (sender is not Button { Tag: long id } button) return;
        var found = _addFound.FirstOrDefault(f => f.Id == id);
        if (found == null) return;
        var bundle = found.BundleId;
        var name = found.Name;
        string? localIpa = null;
        if (bundle.Length == 0)
        {
            // программы нет в App Store — узнаём, что это, скачав её
            if (_account == null) { Say(Loc.T("Сначала войдите в Apple ID")); Account_Click(this, null!); if (_account == null) return; }
            // The download below needs the login checked just above; the method returns if the
            // user did not sign in.
            button.IsEnabled = false;
            button.Content = Loc.T("Скачиваю…");
            Say(Loc.F("Скачиваю программу № {0}, чтобы узнать, что это…", id));
            var progress = new Progress<string>(t => Say($"№ {id}: {t}"));
            // The file is downloaded under the name "id" plus the number, and progress lines go to
            // the status line prefixed with the number.
            var (ok, error, path) = await StoreService.DownloadAsync(id, $"id{id}", progress, null);
            // ReadIpa runs only after a successful download; Item1 is the bundle id and Item3 the
            // display name, with the bundle id used when the name is empty.
            var read = ok ? MissingService.ReadIpa(path) : null;
            button.Content = Loc.T("Добавить");
            button.IsEnabled = true;
            if (read == null)
            {
                ShowAddMessage(ok ? Loc.T("Файл скачался, но не читается") : error);
                Say(Loc.F("Программа № {0}: не скачалось — {1}", id, error));
                return;
            }
            bundle = read.Value.Item1;
            name = read.Value.Item3.Length > 0 ? read.Value.Item3 : bundle;
            localIpa = path;
        }
        // These checks run after the bundle id is known, so a downloaded app that turns out to be
        // installed or already listed is refused.
        if (_apps.Any(a => a.BundleId == bundle))
        {
            ShowAddMessage(Loc.T("Эта программа уже есть на айфоне"));
            return;
        }
        if (_missing.Any(a => a.BundleId == bundle))
        {
            ShowAddMessage(Loc.T("Эта программа уже есть в списке"));
            return;
        }
        // InStore uses found.BundleId, not bundle, so it is true only for a catalog hit; LocalIpa
        // keeps the downloaded file so the later install skips downloading.
        var app = new AppEntry
        {
            BundleId = bundle, Name = name, AppId = id, IsMissing = true, LocalIpa = localIpa,
            AppleId = _account?.Email ?? "", InStore = found.BundleId.Length > 0, Artwork = found.Artwork
        };
        _missing.Add(app);
        MissingService.Remember(bundle, id, name, app.AppleId);
        await IconService.FromCatalogAsync(new[] { (bundle, found.Artwork) });
        // The added app leaves the results and the search box is cleared.
        _addFound.RemoveAll(f => f.Id == id);
        AddBox.Text = "";
        ShowAddMessage(null);
        ShowAddResults();
        Say(Loc.F("{0}: добавлено в «Нет на айфоне» — можно ставить", name));
        RenderApps();
    }

    // ---------- файлы .ipa ----------

    private void IpaChoose_Click(object sender, RoutedEventArgs e)
    {
        // Several files can be picked at once; nothing happens unless the dialog returns true.
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("Выберите файлы программ .ipa"),
            Filter = Loc.T("Файлы программ для айфона (*.ipa)|*.ipa"),
            Multiselect = true
        };
        if (dialog.ShowDialog(this) == true) AddIpaFiles(dialog.FileNames);
    }

    private void Ipa_Drop(object sender, DragEventArgs e)
    {
        // Only file drops are handled; other dragged data is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files) AddIpaFiles(files);
    }

    private async void AddIpaFiles(IEnumerable<string> paths)
    {
        // Paths not ending in ".ipa" (any case) are skipped; files are inspected one after
        // another, so the list grows in the order given.
        foreach (var path in paths.Where(p => p.EndsWith(".ipa", StringComparison.OrdinalIgnoreCase)))
        {
            // The "file:" id makes a second add of the same path a no-op.
            var id = "file:" + path;
            if (_files.Any(f => f.BundleId == id)) continue;
            // The connected phone's iOS version, or an empty string without a phone, is passed to
            // InspectIpa.
            var ios = _device?.Ios ?? "";
            var info = await Task.Run(() => MissingService.InspectIpa(path, ios));
            // Details are joined with " · ", e.g. version 2.1 with no license and a minimum of iOS
            // 14 gives "v2.1 · " then the not-from-store note then " · iOS 14+".
            var details = new List<string>();
            if (info.Version.Length > 0) details.Add("v" + info.Version);
            if (info.AppleId.Length > 0) details.Add(Loc.T("куплено на ") + info.AppleId);
            else if (!info.HasLicense) details.Add(Loc.T("не из App Store"));
            if (info.MinOs.Length > 0) details.Add("iOS " + info.MinOs + "+");
            if (info.BundleId.Length > 0) details.Add(info.BundleId);
            if (info.Problems.Count > 0) details.Add(Loc.T("замечания: ") + string.Join("; ", info.Problems));
            // Without a name inside the file, the file name without extension is shown.
            _files.Add(new AppEntry
            {
                BundleId = id, IsFile = true, LocalIpa = path, AppleId = info.AppleId, AppId = info.AppId,
                Name = info.Name.Length > 0 ? info.Name : Path.GetFileNameWithoutExtension(path),
                FileDetails = string.Join(" · ", details)
            });
            Say(Loc.F("Файл «{0}»: ", Path.GetFileName(path)) +
                (info.Problems.Count == 0 ? Loc.T("проверен, замечаний нет") : string.Join("; ", info.Problems)));
        }
        // The list is redrawn once, after all files are inspected.
        RenderApps();
    }

    private void AcquireFree_Click(object sender, RoutedEventArgs e)
    {
        // HighlightTab copies StoreService.AcquireFree back into the checkbox, so the two stay in
        // step.
        StoreService.AcquireFree = AcquireFreeBox.IsChecked == true;
    }

    // «Убрать»: выбранный файл просто уходит из списка, а программа из «Нет на айфоне» скрывается
    // насовсем и после следующего поиска не возвращается.
    private void HideMissing_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the row's bundle id; file rows are looked up first, and a file is just
        // dropped from the list.
        if (sender is not FrameworkElement { Tag: string bundleId }) return;
        var file = _files.FirstOrDefault(a => a.BundleId == bundleId);
        if (file is not null)
        {
            _files.Remove(file);
            RenderApps();
            return;
        }
        var app = _missing.FirstOrDefault(a => a.BundleId == bundleId);
        if (app == null) return;
        // A missing app is hidden through MissingService, so the next LoadMissingAsync does not
        // bring it back.
        MissingService.Hide(app.BundleId, app.AppId, app.Name);
        _missing.Remove(app);
        RenderApps();
    }

    // ---------- строки списка ----------

    // Строка списка; у первой строки секции есть заголовок секции
    private object Row(AppEntry app, string? header)
    {
        // Null when no icon is cached; then the first letter is shown instead.
        var icon = IconService.Cached(app.BundleId);
        // кнопка нужна, если программу можно восстановить или поставить
        var actionable = app.IsPlaceholder && app.CanRestore || app.IsMissing && app.AppId > 0 ||
                         app is { IsFile: true, Installed: false };
        var saved = app.CanSaveCopy && File.Exists(StoreService.CopyPath(app.Name, app.BundleId));
        // saveOnly marks an app whose copy can be saved and is not on disk yet and which is not in
        // the missing list; its button saves a copy instead of installing.
        var saveOnly = app.CanSaveCopy && !saved && !app.IsMissing;
        // Files show only their installed state; placeholders and missing apps show none;
        // otherwise a saved copy wins over restored, which wins over plain installed.
        var stateText = app.IsFile
            ? (app.Installed ? Loc.T("Установлено из файла") : "")
            : app.IsPlaceholder || app.IsMissing ? ""
            : saved ? Loc.T("Копия сохранена") : _restoredBundles.Contains(app.BundleId) ? Loc.T("Восстановлено") : Loc.T("Установлено");
        // Property names match the bindings of the list's item template; every Visibility is
        // derived here so the template needs no converters.
        return new
        {
            Name = app.Name,
            Details = app.Details,
            BundleId = app.BundleId,
            Badge = app.Badge,
            Header = header ?? "",
            HeaderVisibility = header == null ? Visibility.Collapsed : Visibility.Visible,
            CardVisibility = Visibility.Visible,
            ButtonVisibility = actionable || saveOnly ? Visibility.Visible : Visibility.Collapsed,
            ButtonText = saveOnly ? Loc.T("Сохранить копию")
                         : app.IsMissing || app.IsFile ? Loc.T("Установить") : Loc.T("Восстановить"),
            SideButtonVisibility = app.IsMissing || app.IsFile ? Visibility.Visible : Visibility.Collapsed,
            StateText = stateText,
            StateVisibility = string.IsNullOrEmpty(stateText) ? Visibility.Collapsed : Visibility.Visible,
            BadgeVisibility = string.IsNullOrEmpty(app.Badge) ? Visibility.Collapsed : Visibility.Visible,
            Letter = string.IsNullOrEmpty(app.Name) ? "?" : app.Name.Substring(0, 1).ToUpper(),
            Icon = icon,
            IconVisibility = icon != null ? Visibility.Visible : Visibility.Collapsed,
            PlaceholderVisibility = icon != null ? Visibility.Collapsed : Visibility.Visible
        };
    }

    private static string Plural(int n, string one, string few, string many)
    {
        // Russian plural forms: 11 to 14 take "many"; otherwise the last digit decides, so 21
        // gives "one", 23 "few", 12 and 25 "many".
        var m100 = n % 100;
        if (m100 is >= 11 and <= 14) return $"{n} {many}";
        return (n % 10) switch
        {
            1 => $"{n} {one}",
            2 or 3 or 4 => $"{n} {few}",
            _ => $"{n} {many}"
        };
    }

    private async void RestoreAll_Click(object sender, RoutedEventArgs e)
    {
        // The same button starts and stops the run; while it runs a click only requests a stop.
        if (_restoringAll) { _stopRequested = true; RestoreAllButton.Content = Loc.T("Останавливаю…"); return; }
        if (_restoringOne) { Say(Loc.T("Дождитесь окончания текущего восстановления")); return; }
        if (_account == null) { Say(Loc.T("Сначала войдите в Apple ID")); Account_Click(this, null!); if (_account == null) return; }

        // The queue is a snapshot taken at the click, so apps that change state during the run are
        // not added or removed.
        var queue = _apps.Where(a => a.IsPlaceholder && a.CanRestore).ToList();
        if (queue.Count == 0) { Say(Loc.T("Восстанавливать нечего")); return; }

        _restoringAll = true;
        _stopRequested = false;
        RestoreAllButton.Content = Loc.T("Остановить");
        var done = 0;
        for (var i = 0; i < queue.Count; i++)
        {
            // The stop is checked before each app, so the app being installed when the stop is
            // pressed finishes first.
            if (_stopRequested) { Say(Loc.F("Остановлено: восстановлено {0} из {1}", done, queue.Count)); break; }
            ActionTitle.Text = Loc.F("Восстанавливаю {0} из {1}", i + 1, queue.Count);
            // After each app the handler is called again when App.StopAfter is reached; since
            // _restoringAll is set, that call only sets _stopRequested, so StopAfter 3 ends the
            // loop before the fourth app.
            if (await RestoreAsync(queue[i].BundleId, null)) done++;
            else if (!LicenseService.Licensed && LicenseService.FreeLeft == 0)
                break; // бесплатный предел: показывать paywall дальше в цикле нет смысла
            // запуск из командной строки может остановиться после заданного числа программ
            if (App.StopAfter > 0 && i + 1 == App.StopAfter) RestoreAll_Click(this, null!);
        }

        // The summary is skipped after a stop because the loop already reported how many were
        // done.
        _restoringAll = false;
        RestoreAllButton.Content = Loc.T("Восстановить все");
        if (!_stopRequested) Say(Loc.F("Готово: восстановлено {0} из {1}", done, queue.Count));
        // A command-line run closes the program; otherwise a rescan refreshes the placeholders.
        if (App.RestoreAll) { Application.Current.Shutdown(); return; }
        await ScanAsync();
    }

    // У действующей лицензии айфон либо учтён, либо добавляется в неё, пока не превышен лимит.
    // Без лицензии тратятся бесплатные восстановления или оплаченные на сайте.
    private async Task<bool> AllowRestoreAsync()
    {
        // The license path is used only with a valid stored license and a connected phone;
        // otherwise the free allowance and site credits decide.
        var license = LicenseService.Stored;
        if (LicenseService.IsValid(license) && _device != null)
        {
            // айфон уже в лицензии — спрашивать сервер не нужно
            var phone = LicenseService.PhoneId(_device.Udid);
            // Phones already counted for this key are kept locally, so a known phone needs no
            // server call.
            var have = LicenseService.LicensedPhones(license!.Key);
            if (have.Contains(phone)) return true;
            // сервер недоступен — засчитываем айфон сами, пока не превышен лимит
            var claim = await LicenseService.ClaimPhoneAsync(license.Key, phone);
            // A fresh copy of the stored list, so the phone can be added and saved back.
            var have2 = new List<string>(LicenseService.LicensedPhones(license.Key));
            var lim = LicenseService.PhoneLimit(license.Plan);
            // Example: a plan with a limit of 3, two phones stored and an unavailable server gives
            // "3 of 3"; a third stored phone would make the same case refuse.
            if (claim == LicenseService.PhoneClaim.Ok ||
                claim == LicenseService.PhoneClaim.Unavailable && have2.Count < lim)
            {
                if (!have2.Contains(phone)) have2.Add(phone);
                LicenseService.SetLicensedPhones(license.Key, have2);
                Say(lim == int.MaxValue
                    ? Loc.F("Айфон «{0}» добавлен в лицензию ({1}, без ограничения)", _device.Name, have2.Count)
                    : Loc.F("Айфон «{0}» добавлен в лицензию ({1} из {2})", _device.Name, have2.Count, lim));
                return true;
            }
            // Reached when the server refuses the claim, or when it is unavailable and the stored
            // list is already at the limit.
            Say(Loc.F("В лицензии уже {0} айфонов", lim));
            return false;
        }

        // сначала сверяем счётчик бесплатных восстановлений с сервером
        await LicenseService.SyncFreeAsync(_device != null ? LicenseService.PhoneId(_device.Udid) : null);

        // Cleared first, so only this check decides whether the next successful install spends a
        // site credit.
        _spendSiteCredit = false;
        if (LicenseService.FreeLeft > 0) return true;

        // бесплатные кончились — проверяем восстановления, оплаченные на сайте
        if (_account != null)
        {
            // Site credits are looked up by the account's email.
            var credits = await SiteCredits.AvailableAsync(_account.Email);
            if (credits > 0)
            {
                _spendSiteCredit = true;
                Say(Loc.F("Использую восстановления, оплаченные на сайте для {0}: осталось {1}",
                        _account.Email, credits));
                return true;
            }
        }

        // After the paywall the result is whether a license exists now, for example one bought in
        // that window.
        Say(Loc.F("Бесплатный предел исчерпан ({0} приложений)", 6));
        StatsService.Step("paywall");
        new LicenseWindow(false) { Owner = this }.ShowDialog();
        return LicenseService.Licensed;
    }

    // Копии .ipa программ, убранных из App Store, сохраняем на компьютер, пока их ещё можно скачать
    private bool _savingCopies, _stopCopies;

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the bundle id of its row, or the "file:" id for a chosen file.
        if (sender is not Button { Tag: string bundleId }) return;
        if (_restoringAll || _restoringOne) { Say(Loc.T("Дождитесь окончания текущего восстановления")); return; }

        // для своего .ipa вход в Apple ID не нужен — он нужен только для скачивания
        var isFile = _files.Any(f => f.BundleId == bundleId);
        if (_account == null && !isFile) { Say(Loc.T("Сначала войдите в Apple ID")); Account_Click(this, null!); if (_account == null) return; }

        // Files install straight away and the list is redrawn to show their new state.
        if (isFile) { await RestoreAsync(bundleId, sender as Button); RenderApps(); return; }
        var app = _apps.FirstOrDefault(a => a.BundleId == bundleId);
        // An installed app that is not in the missing list has a button only to save a copy, so
        // the click saves one; _restoringOne blocks other actions during the download.
        if (app is { IsPlaceholder: false } && _missing.All(m => m.BundleId != bundleId))
        {
            _restoringOne = true;
            try { await SaveCopyAsync(app, sender as Button); }
            finally { _restoringOne = false; }
            RenderApps();
            return;
        }
        await RestoreAsync(bundleId, sender as Button);
    }

    private async Task<bool> SaveCopyAsync(AppEntry app, Button? button)
    {
        // The button is optional; the bulk save passes null.
        if (button != null) { button.IsEnabled = false; button.Content = Loc.T("Скачиваю…"); }
        Say(Loc.F("{0}: сохраняю копию с серверов Apple…", app.Name));
        var progress = new Progress<string>(text => Say(app.Name + ": " + text));
        // The copy goes to CopyPath, the same path RestoreInnerAsync checks to install without
        // downloading.
        var (ok, error, path) = await StoreService.DownloadAsync(app.AppId, app.Name, progress,
            targetPath: StoreService.CopyPath(app.Name, app.BundleId));
        if (button != null) { button.Content = Loc.T("Сохранить копию"); button.IsEnabled = true; }
        Say(ok ? Loc.F("{0}: копия сохранена — {1}", app.Name, path) : Loc.F("{0}: копия не сохранилась — {1}", app.Name, error));
        return ok;
    }

    private async void SaveCopies_Click(object sender, RoutedEventArgs e)
    {
        // The same button starts and stops the bulk save.
        if (_savingCopies) { _stopCopies = true; SaveCopiesButton.Content = Loc.T("Останавливаю…"); return; }
        // Returns silently while a restore is running.
        if (_restoringAll || _restoringOne) return;
        if (_account == null) { Say(Loc.T("Сначала войдите в Apple ID")); Account_Click(this, null!); if (_account == null) return; }

        // Apps whose copy is already on disk are not queued again.
        var queue = _apps.Where(a => a.CanSaveCopy && !System.IO.File.Exists(StoreService.CopyPath(a.Name, a.BundleId))).ToList();
        if (queue.Count == 0) { Say(Loc.T("Все копии уже сохранены")); return; }

        // _restoringOne is set too, so restores, the watch loop and SuggestOwnedAsync hold off
        // during the whole save.
        _savingCopies = _restoringOne = true;
        _stopCopies = false;
        var done = 0;
        try
        {
            // The stop is checked before each download; the running one completes.
            for (var i = 0; i < queue.Count && !_stopCopies; i++)
            {
                SaveCopiesButton.Content = Loc.F("Остановить ({0} из {1})", i + 1, queue.Count);
                if (await SaveCopyAsync(queue[i], null)) done++;
            }
        }
        finally { _savingCopies = _restoringOne = false; }

        Say(Loc.F("Копии сохранены: {0} из {1}", done, queue.Count));
        // The notice is a warning when any copy failed; its text names the folder depending on
        // whether the Documents folder was writable.
        Notice(Loc.F("Сохранено копий: {0} из {1}", done, queue.Count),
            StoreService.CopiesInDocuments
                ? Loc.T("Файлы лежат в папке «Документы → gallaVan → Копии». Они пригодятся при переезде на новый айфон.")
                : Loc.F("Windows не разрешила писать в «Документы», поэтому файлы лежат в папке {0}. Они пригодятся при переезде на новый айфон.", StoreService.CopiesDir),
            warning: done < queue.Count);
        RenderApps();
    }

    private void OpenCopies_Click(object sender, RoutedEventArgs e)
    {
        // путь в кавычках: в нём могут быть пробелы
        System.Diagnostics.Process.Start("explorer.exe", "\"" + StoreService.CopiesDir + "\"");
    }

    /// <summary>
    /// Set by AllowRestoreAsync when the allowance comes from site credits, and cleared when a
    /// successful install spends one.
    /// </summary>
    private bool _spendSiteCredit;

    private async Task<bool> RestoreAsync(string bundleId, Button? button)
    {
        // The flag covers the whole download and install, and is cleared even when the inner
        // method throws.
        _restoringOne = true;
        try { return await RestoreInnerAsync(bundleId, button); }
        finally { _restoringOne = false; }
    }

    private async Task<bool> RestoreInnerAsync(string bundleId, Button? button)
    {
        // Looked up in files, then the missing list, then the phone's apps.
        var app = _files.FirstOrDefault(a => a.BundleId == bundleId)
                  ?? _missing.FirstOrDefault(a => a.BundleId == bundleId)
                  ?? _apps.FirstOrDefault(a => a.BundleId == bundleId);
        // The phone is captured here so the check before installing can tell if it was unplugged
        // or switched during the download.
        var device = _device;
        // A chosen file needs a phone; the other entries are handled by the general check below.
        if (app != null && device == null && app.IsFile)
        {
            Say(Loc.T("Подключите айфон кабелем — без него ставить некуда"));
            Notice(Loc.T("Айфон не подключён"),
                Loc.T("Соедините айфон с компьютером кабелем, разблокируйте его и нажмите «Установить» ещё раз."),
                warning: true);
            return false;
        }
        if (app == null || device == null) { Say(Loc.T("Программа не найдена в списке")); return false; }
        // Needs a known store number for a placeholder or missing app; files need none.
        if (!app.CanRestore && !(app.IsMissing && app.AppId > 0) && !app.IsFile)
        {
            Say(Loc.F("{0}: неизвестен номер в App Store", app.Name));
            return false;
        }
        var verb = app.IsMissing || app.IsFile ? Loc.T("Установить") : Loc.T("Восстановить");
        // The allowance is checked before the dry-run exit, so a dry run still goes through the
        // license steps.
        if (!await AllowRestoreAsync()) return false;
        if (App.DryRun)
        {
            Say(Loc.F("{0}: холостой прогон — скачивание и установка пропущены", app.Name));
            await Task.Delay(400);
            return true;
        }

        if (button != null) { button.IsEnabled = false; button.Content = app.IsFile ? Loc.T("Ставлю…") : Loc.T("Скачиваю…"); }
        Say(app.IsFile ? Loc.F("{0}: устанавливаю из файла…", app.Name) : Loc.F("{0}: скачиваю с серверов Apple…", app.Name));
        var progress = new Progress<string>(text => Say(app.Name + ": " + text));
        // свой файл или сохранённая копия ставятся без скачивания
        var local = app.LocalIpa ?? StoreService.CopyPath(app.Name, app.BundleId);
        // When the chosen file, or the saved copy at CopyPath, exists, nothing is downloaded; e.g.
        // an app whose copy was saved earlier installs from disk.
        bool ok;
        string error;
        string path;
        if (File.Exists(local))
        {
            ok = true;
            error = "";
            path = local;
        }
        else
            (ok, error, path) = await StoreService.DownloadAsync(app.AppId, app.Name, progress, null);

        if (!ok)
        {
            if (button != null) { button.Content = verb; button.IsEnabled = true; }
            Say(Loc.F("{0}: не скачалось — {1}", app.Name, error));
            StatsService.Step("fail", err: StatsService.ErrorKind(error));
            // For a stale-login error the stored login is revoked, the account display refreshed
            // and the login window opened.
            if (error == Loc.T("Вход устарел — войдите в Apple ID заново"))
            {
                await StoreService.RevokeAsync();
                await RefreshAccountAsync();
                Account_Click(this, null!);
            }
            return false;
        }

        if (button != null) button.Content = Loc.T("Ставлю…");
        var installProgress = new Progress<string>(text => Say(app.Name + ": " + text));
        // Compares with the phone captured before the download; if it is gone or another phone is
        // selected, nothing is installed.
        if (_device == null || _device.Udid != device.Udid)
        {
            Say(Loc.F("{0}: айфон отключили — установка отменена, скачанный файл сохранён", app.Name));
            if (button != null) { button.Content = verb; button.IsEnabled = true; }
            return false;
        }
        var (installed, installError) = await InstallService.InstallAsync(device.Udid, path, installProgress);
        // After a successful install the button stays disabled and reads "Done".
        if (button != null) { button.Content = installed ? Loc.T("Готово") : verb; button.IsEnabled = !installed; }
        Say(installed
            ? Loc.F("✅ {0} восстановлено — откройте его на айфоне", app.Name)
            : Loc.F("{0}: установка не удалась — {1}", app.Name, installError));
        StatsService.Step(installed ? "restored" : "fail", err: installed ? null : "install");

        if (installed)
        {
            // wasMissing picks the notice text, since a missing or file install starts without the
            // app's old data.
            var wasMissing = app.IsMissing || app.IsFile;
            app.Installed = true;
            app.IsPlaceholder = false;
            app.IsMissing = false;
            // The app leaves the missing list; a missing app that is not a file is remembered
            // again so later loads see it.
            _missing.Remove(app);
            if (!app.IsFile) MissingService.Remember(app.BundleId, app.AppId, app.Name, app.AppleId);
            // Recorded so RenderApps keeps the app out of the placeholders and shows it as
            // restored.
            _restoredBundles.Add(app.BundleId);
            _restoredNow++;
            StatRestored.Text = _restoredNow.ToString();
            Notice(Loc.F("✅ {0} установлено на айфоне", app.Name),
                wasMissing
                    ? Loc.T("Программа появилась на экране айфона. Данных прежней установки в ней нет — войдите в неё заново.")
                    : Loc.T("Откройте программу на телефоне — она на том же месте, где была бледная иконка. Данные внутри неё не пострадали."));
            RenderApps();
            // Unlicensed installs spend a site credit when AllowRestoreAsync chose one, otherwise
            // one free restore.
            if (!LicenseService.Licensed)
            {
                if (_spendSiteCredit && _account != null)
                {
                    _spendSiteCredit = false;
                    SiteCredits.SpendAsync(_account.Email, app.AppId, app.Name);
                }
                else
                    LicenseService.FreeUsed++;
            }
            // The phone's restore count, statistics and catalog counts are sent without waiting
            // for them.
            var phone = LicenseService.PhoneId(device.Udid);
            var count = LicenseService.NoteRestored(phone);
            LicenseService.SyncFreeAsync(phone);
            StatsService.ReportAsync(phone, device.Type, device.Ios, count);
            if (LicenseService.Licensed)
                LicenseService.ClaimPhoneAsync(LicenseService.Stored!.Key, phone, count);
            StatsService.CountAppAsync(app.AppId, app.IsFile, app.InStore == false);
            StatsService.CardAsync(path);
        }

        // A single click rescans after 3 s; the bulk run passes no button and rescans once at its
        // end.
        if (installed && button != null)
        {
            await Task.Delay(3000);
            await ScanAsync();
        }
        return installed;
    }
}
