using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace gallaVan.Services;

/// <summary>
/// Локализация в двух языках, русском и английском. Строки в коде остаются русскими,
/// из них собран вшитый словарь loc-en.json, и <see cref="T"/> отдаёт английский
/// перевод, если он есть. Тексты окон переводятся при загрузке (<see cref="Hook"/>).
/// </summary>
public static class Loc
{
    public static string Setting
    {
        // Any stored value other than "ru" or "en" reads as "auto".
        get { var v = Settings.GetString("language"); return v is "ru" or "en" ? v : "auto"; }
        set => Settings.SetString("language", value);
    }

    /// <summary>
    /// Evaluated once at startup; a changed Setting applies on the next launch.
    /// </summary>
    public static string Language { get; } = Setting switch
    {
        "ru" => "ru",
        "en" => "en",
        _ => System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en",
    };

    public static bool English => Language == "en";

    /// <summary>
    /// A missing or broken resource yields an empty dictionary, and T then returns the Russian
    /// text.
    /// </summary>
    static readonly Dictionary<string, string> En = Load();

    static Dictionary<string, string> Load()
    {
        try
        {
            using var s = typeof(Loc).Assembly.GetManifestResourceStream(
                "gallaVan.loc-en.json");
            return s == null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? new();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Keys are the exact Russian source strings; in Russian mode the input is returned unchanged.
    /// </summary>
    public static string T(string text) => English && En.TryGetValue(text, out var x) ? x : text;

    /// <summary>
    /// If the Russian template also fails to format, that FormatException reaches the caller.
    /// </summary>
    public static string F(string text, params object[] args)
    {
        try { return string.Format(T(text), args); }                // шаблон в переводе может не совпасть
        catch (FormatException) { return string.Format(text, args); }
    }

    /// <summary>
    /// Число приложений: по-английски две формы, по-русски — переданная функция склонения.
    /// </summary>
    public static string Apps(int n, string one, string few, string many, Func<int, string, string, string, string> russian) =>
        English ? (n == 1 ? "1 app" : $"{n} apps") : russian(n, one, few, many);

    /// <summary>
    /// Переводит окна при загрузке.
    /// Одна подписка на класс Window вместо обработчика <c>Loaded</c> в каждом окне.
    /// </summary>
    public static void Hook()
    {
        // Markup is already Russian, so the handler is registered only for English.
        if (!English) return;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => { if (sender is Window w) Walk(w); }));
    }

    static void Walk(DependencyObject node)
    {
        Translate(node as FrameworkElement);
        if (node is ItemsControl list) Watch(list);
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
            Walk(child);
    }

    /// <summary>
    /// Строки списка создаются из шаблона позже окна, поэтому после каждой генерации
    /// контейнеров перебираем визуальное дерево списка: через LogicalTree оно не ходит.
    /// </summary>
    static void Watch(ItemsControl list)
    {
        list.ItemContainerGenerator.StatusChanged += (_, _) =>
        {
            // Контейнеры готовы, но ещё не встроены в дерево — обходим после загрузки.
            if (list.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
                list.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => WalkVisual(list)));
        };
        // Also walks now, for containers generated before the subscription.
        list.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => WalkVisual(list)));
    }

    static void WalkVisual(DependencyObject node)
    {
        Translate(node as FrameworkElement);
        // VisualTreeHelper throws on elements that are not Visual, so the walk stops there.
        if (node is not Visual) return;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            WalkVisual(VisualTreeHelper.GetChild(node, i));
    }

    static void Translate(FrameworkElement? element)
    {
        if (element == null) return;
        if (element.ToolTip is string tip && En.TryGetValue(tip, out var x)) element.ToolTip = x;
        switch (element)
        {
            case Window w when En.TryGetValue(w.Title, out var t): w.Title = t; break;
            case TextBlock tb:
                // Assigning Text would replace a one-way binding with a fixed value.
                if (BindingOperations.IsDataBound(tb, TextBlock.TextProperty)) break;          // привязанный текст не переводится
                if (En.TryGetValue(tb.Text, out var tt)) tb.Text = tt;
                // Текст целиком не нашёлся: если он пуст или в нём есть кириллица,
                // переводим его куски (Run) по отдельности.
                else if (tb.Text.Length == 0 || tb.Text.Any(c => c is >= '\u0400' and <= '\u04FF'))
                    Translate(tb.Inlines);
                break;
            case ContentControl { Content: string c } button when element is not TextBlock && !BindingOperations.IsDataBound(element, ContentControl.ContentProperty)
                                                                && En.TryGetValue(c, out var cc):
                button.Content = cc; break;
        }
    }

    /// <summary>
    /// Переводит каждый Run отдельно, заходя во вложенные Span.
    /// </summary>
    static void Translate(InlineCollection inlines)
    {
        // Walks a snapshot of the collection, so changes made during translation cannot break the
        // loop.
        foreach (var inline in inlines.ToList())
        {
            switch (inline)
            {
                // Matched exactly, so surrounding spaces must be part of the dictionary key.
                case Run r when En.TryGetValue(r.Text, out var x): r.Text = x; break;
                case Span span: Translate(span.Inlines); break;
            }
        }
    }
}
