/*
 * Checks the English translation: under the en-US UI culture, Loc.T gives a Russian text's
 * loc-en.json entry or the text itself, and every Russian text in the program's sources has an
 * entry with the same placeholders.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using gallaVan.Services;
using Xunit;

namespace gallaVan.Tests;

public class LocTests
{
    /// <summary>
    /// Climbs from the test binaries' folder to the first ancestor that holds src/gallaVan.csproj;
    /// if none has it, Parent turns null at the root and the loop throws.
    /// </summary>
    private static string Src()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "gallaVan.csproj"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "src");
    }

    /// <summary>
    /// The placeholders are sorted and keep their formats, so a translation may reorder them but
    /// must keep each one, format included.
    /// </summary>
    private static IEnumerable<string> Placeholders(string text)
        => Regex.Matches(text, @"\{\d+(:[^}]*)?\}").Select(m => m.Value).Order();

    [Fact]
    public void EnglishComesFromTheDictionary()
    {
        Assert.True(Loc.English);
        Assert.Equal("Sign in", Loc.T("Войти"));
        Assert.Equal("Нет такого текста", Loc.T("Нет такого текста"));
        Assert.Equal("Restoring 2 of 5", Loc.F("Восстанавливаю {0} из {1}", 2, 5));
    }

    [Fact]
    public void DictionaryHasEveryTextOfTheProgram()
    {
        var src = Src();
        var english = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(src, "loc-en.json")))!;
        var texts = new List<string>();
        // Takes the literal that opens each Loc.T or Loc.F call and undoes its \n and \" escapes
        // so it matches the JSON keys; an interpolated string does not match the pattern.
        foreach (var file in Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories).Where(f => !f.Contains("/obj/")))
            texts.AddRange(Regex.Matches(File.ReadAllText(file), @"Loc\.[TF]\(\s*""((?:[^""\\]|\\.)*)""")
                .Select(m => m.Groups[1].Value.Replace("\\n", "\n").Replace("\\\"", "\"")));
        foreach (var file in Directory.EnumerateFiles(src, "*.xaml"))
        {
            var xaml = File.ReadAllText(file);
            texts.AddRange(Regex.Matches(xaml, @"\b(?:Title|Text|Content|ToolTip)=""([^""]*)""").Select(m => m.Groups[1].Value)
                .Concat(Regex.Matches(xaml, @">([^<>]+)<").Select(m => m.Groups[1].Value.Trim()))
                .Where(t => Regex.IsMatch(t, "[\u0400-\u04FF]")));
        }

        // Fails if the scans stop finding texts, rather than passing on an empty list.
        Assert.True(texts.Count > 250);
        Assert.All(texts, text =>
        {
            Assert.True(english.ContainsKey(text), "not in loc-en.json: " + text);
            Assert.Equal(Placeholders(text), Placeholders(english[text]));
        });
    }
}
