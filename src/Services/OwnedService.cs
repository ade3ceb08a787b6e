using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace gallaVan.Services;

/// <summary>
/// Покупки Apple ID, убранные из App Store: список таких программ ведёт наш сайт, а ответы
/// Apple «куплено / не куплено» хранятся по каждому Apple ID в owned.json в папке данных.
/// </summary>
public static class OwnedService
{
    /// <summary>The site that StatsService reports restored and vanished apps to.</summary>
    private const string ListUrl = "https://api.example/lic/gone";

    private static readonly HttpClient Http = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(15));

    /// <summary>An answer older than this is asked again.</summary>
    private static readonly TimeSpan Fresh = TimeSpan.FromDays(30);

    public record Listed(long Id, string Name, string BundleId);

    /// <summary>Apps known to have left the App Store; empty when the site can't be reached or answers with anything else.</summary>
    public static async Task<List<Listed>> ListAsync()
    {
        try { return await Http.GetFromJsonAsync<List<Listed>>(ListUrl, JsonSerializerOptions.Web) ?? new(); }
        catch { return new(); }
    }

    private static string FilePath => Path.Combine(StoreService.DataDir, "owned.json");

    private static Dictionary<string, Dictionary<string, double>> ReadAll()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, double>>>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    /// <summary>Apple's answers for this Apple ID by app id: +t owned, −t not owned, t the Unix time of the answer.</summary>
    public static Dictionary<string, double> Answers(string email)
        => ReadAll().TryGetValue(email.ToLowerInvariant(), out var answers) ? answers : new();

    public static void Save(string email, Dictionary<string, double> answers)
    {
        var all = ReadAll();
        all[email.ToLowerInvariant()] = answers;
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(all)); }
        catch { }
    }

    public static bool NeedsAsking(Dictionary<string, double> answers, long id)
        => !answers.TryGetValue(id.ToString(), out var answer)
           || DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Math.Abs(answer) > Fresh.TotalSeconds;

    public static bool IsOwned(Dictionary<string, double> answers, long id)
        => answers.TryGetValue(id.ToString(), out var answer) && answer > 0;
}
