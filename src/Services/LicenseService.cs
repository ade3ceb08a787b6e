/*
 * Handles licensing and the free-use allowance for this computer. The machine fingerprint is a
 * truncated SHA-256 of the Windows machine GUID, and it ties everything together: it goes into
 * every server request and purchase link, it must match inside any license, and it is mixed into
 * the tag on the local state file. The license, the free-flash counter, the phones per key and the
 * restore counts all live in one lazily loaded State object. Every setter writes that object back
 * to disk immediately. ActivateAsync, ClaimPhoneAsync and SyncFreeAsync post JSON to sibling
 * endpoints and fold the replies into that state. LoginGuard separately keeps recent failure
 * timestamps in Settings.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace gallaVan.Services;

/// <summary>
/// Лицензия: машина по MachineId, подписанный ключ, сервер проверки.
///
/// Бесплатно — <see cref="FreeLimit"/> успешных прошивок с этого ПК. Счётчик сверяется с сервером
/// по machine_id. Нет связи — лимит считается локально. Платная — полная версия, пока лицензия
/// подписана сервером, выдана этому компьютеру и не истекла.
/// </summary>
public static class LicenseService
{
    /// <summary>
    /// Number of successful free flashes allowed before a license is needed. FreeLeft,
    /// SyncFreeAsync and the tampered-file fallback in Load all depend on it.
    /// </summary>
    public const int FreeLimit = 6;
    public const string SupportEmail = "support@vendor.example";

    /// <summary>«Мастерская» — отдельный тариф с другим лимитом и ценой.</summary>
    public const string ShopPlan = "shop";

    /// <summary>Лимит телефонов на план.</summary>
    public static int PhoneLimit(string plan) => plan == ShopPlan ? int.MaxValue : 5;

    /// <summary>Название плана для экрана активации и подтверждения.</summary>
    public static string PlanTitle(string plan) => plan == ShopPlan ? Loc.T("Мастерская") : Loc.T("Для дома");

    /// <summary>Цена плана в долларах.</summary>
    public static string Price(string plan) => plan == ShopPlan ? "30 $" : "10 $";

    /// <summary>Цена плана в рублях.</summary>
    public static string PriceRub(string plan) => plan == ShopPlan ? "2490 ₽" : "890 ₽";

    /// <summary>
    /// Ссылка на покупку через Stripe Payment Link; machine_id передаётся в
    /// `client_reference_id`, чтобы оплату можно было связать с этим компьютером.
    /// </summary>
    const string PaymentLink = "https://buy.stripe.com/PAYMENT_LINK_HOME";
    /// <summary>
    /// The chosen link gets the machine id appended as a query parameter, so the payment and this
    /// PC can be matched up.
    /// </summary>
    const string PaymentLinkShop = "https://buy.stripe.com/PAYMENT_LINK_SHOP";
    public static string PurchaseUrl(string plan) =>
        (plan == ShopPlan ? PaymentLinkShop : PaymentLink) + "?client_reference_id=" + MachineId;

    public const string PayRuUrl = "https://vendor.example/pay/";

    /// <summary>Оплата для РФ: тариф и машина передаются в ссылке.</summary>
    public static string PayRu(string plan) =>
        "https://vendor.example/pay/?tariff=" + (plan == ShopPlan ? "gallavan-shop" : "gallavan-year") + "&machine=" + MachineId;

    const string ActivateUrl = "https://vendor.example/lic/activate";

    /// <summary>
    /// One shared client with a 20-second timeout serves all three license endpoints.
    /// </summary>
    static readonly HttpClient Http = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(20));

    /// <summary>
    /// Prefers the registry MachineGuid. If the key is missing, unreadable or empty, it falls back
    /// to the machine name plus the user name, so the id then changes from one Windows user to
    /// another.
    /// </summary>
    static string WindowsId()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (k?.GetValue("MachineGuid") is string g && g.Length > 0)
                return g;
        }
        catch { }
        return Environment.MachineName + "|" + Environment.UserName;
    }

    /// <summary>Машина считается один раз при запуске.</summary>
    public static string MachineId { get; } = Sha256("gallaVan:" + WindowsId())[..32];

    /// <summary>
    /// Phone ids are hashed under a different prefix from MachineId, so the same input string never
    /// produces the same id in both roles.
    /// </summary>
    public static string PhoneId(string udid) => Sha256("gallaVan-phone:" + udid)[..32];

    /// <summary>
    /// Returns 64 lowercase hex characters. Both MachineId and PhoneId keep only the first 32,
    /// which is 128 bits.
    /// </summary>
    static string Sha256(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    /// <summary>
    /// All fields are strings that default to empty. Email and Signature are left out of Payload,
    /// so changing Email never affects the signature check.
    /// </summary>
    public class License
    {
        public string Key { get; set; } = "";
        public string Email { get; set; } = "";
        public string Machine { get; set; } = "";
        public string Expires { get; set; } = "";
        public string Plan { get; set; } = "";
        public string Signature { get; set; } = "";

        /// <summary>Строка, которую подписал сервер.</summary>
        [JsonIgnore]
        public string Payload => $"{Key}|{Machine}|{Expires}|{Plan}";
    }

    /// <summary>
    /// Лицензия и счётчики в одном файле с подписью.
    /// </summary>
    class State
    {
        public License? License { get; set; }
        public int FreeUsed { get; set; }
        /// <summary>
        /// Maps a license key to the phone ids already bound to it.
        /// </summary>
        public Dictionary<string, List<string>> Phones { get; set; } = new();
        /// <summary>
        /// Maps a phone id to how many restores were counted for it. SyncFreeAsync reads it as
        /// phone_used.
        /// </summary>
        public Dictionary<string, int> RestoredByPhone { get; set; } = new();
    }
    /// <summary>
    /// Stays null until something first reads Current. From then on every accessor shares this
    /// single instance.
    /// </summary>
    static State? _cache;
    static string StatePath => Path.Combine(StoreService.DataDir, "state.json");
    // Подпись привязана к машине: скопированный с другого ПК файл счётчика не проходит.
    static string Mac(string json) => Sha256(json + "|" + MachineId + "|gallaVan-state");
    static State Current => _cache ??= Load();
    static State Load()
    {
        try
        {
            var file = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StatePath))!;
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(file["data"]));
                // A tag mismatch does not reset the state. It yields an empty state with FreeUsed
                // already at FreeLimit, so no stored license is kept and the free allowance reads
                // as spent.
                var s = file["sig"] == Mac(json)
                    ? JsonSerializer.Deserialize<State>(json) ?? new State() : new State { FreeUsed = FreeLimit };
            return s;
        }
        catch { return new State(); }   // файла не было или он испорчен — 0 из 6
    }
    static void Save()
    {
        try
        {
            Directory.CreateDirectory(StoreService.DataDir);
            // Serialises the whole cached state, and the tag is computed over these same JSON
            // bytes before they are base64-encoded.
            var json = JsonSerializer.Serialize(Current);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(json)),
                ["sig"] = Mac(json),
            }));
        }
        catch { }
    }

    /// <summary>
    /// Assigning either property saves the whole state file at once.
    /// </summary>
    public static License? Stored { get => Current.License; set { Current.License = value; Save(); } }
    public static int FreeUsed { get => Current.FreeUsed; set { Current.FreeUsed = value; Save(); } }

    /// <summary>Телефоны, занятые лицензией с этим ключом.</summary>
    public static List<string> LicensedPhones(string key) =>
        Current.Phones.TryGetValue(key, out var p) ? p : new();
    public static void SetLicensedPhones(string key, List<string> phones)
    { Current.Phones[key] = phones; Save(); }

    /// <summary>
    /// Отмечает восстановление телефона и возвращает номер попытки для этого телефона.
    /// </summary>
    public static int NoteRestored(string phone)
    {
        // For an unseen phone, TryGetValue leaves n at 0, so the first call stores and returns 1,
        // and the second returns 2.
        Current.RestoredByPhone.TryGetValue(phone, out var n);
        Current.RestoredByPhone[phone] = ++n;
        Save();
        return n;
    }

    /// <summary>Добавляет к локальному списку телефоны, которые вернул сервер; известные
    /// локально не вычёркиваются.</summary>
    static void MergePhones(JsonElement json, string? key)
    {
        // Returns without touching local state when the key is empty or the reply has no "phones"
        // array.
        if (string.IsNullOrEmpty(key) || !json.TryGetProperty("phones", out var arr)
            || arr.ValueKind != JsonValueKind.Array) return;
        var known = new List<string>(LicensedPhones(key));
        foreach (var p in arr.EnumerateArray())
            if (p.ValueKind == JsonValueKind.String && p.GetString() is { } s && !known.Contains(s))
                known.Add(s);
        SetLicensedPhones(key, known);
    }

    /// <summary>
    /// Checked on every read: ownership, plan, expiry and the RSA signature are all verified again
    /// against the stored license.
    /// </summary>
    public static bool Licensed => IsValid(Stored);
    /// <summary>
    /// Clamped at zero. With FreeUsed at 4 this gives 2. With 9 it gives 0, not -3.
    /// </summary>
    public static int FreeLeft => Math.Max(0, FreeLimit - FreeUsed);

    /// <summary>
    /// Сверяет счётчик бесплатных прошивок с сервером: если сервер насчитал больше,
    /// локальный счётчик подтягивается к нему, но не выше <see cref="FreeLimit"/>.
    /// </summary>
    public static async Task SyncFreeAsync(string? phone = null)
    {
        // Licensed machines skip the server call entirely.
        if (Licensed) return;
        var body = new Dictionary<string, object?> { ["machine"] = MachineId, ["used"] = FreeUsed };
        if (phone != null)
        {   // личный счёт этого телефона
            body["phone"] = phone;
            // Sends the phone's restore count, or 0 if NoteRestored was never called for it.
            body["phone_used"] = Current.RestoredByPhone.TryGetValue(phone, out var pu) ? pu : 0;
        }
        try
        {
            // 8 с на запрос.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            // The free-count endpoint is derived by swapping the last path segment of the
            // activation URL. ClaimPhoneAsync does the same for "/phone".
            var r = await Http.PostAsJsonAsync(ActivateUrl.Replace("/activate", "/free"), body, cts.Token);
            if (!r.IsSuccessStatusCode) return;
            var json = JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;
            // Only ever raises the local count, and never above the limit. If local is 2 and the
            // server says 5, it becomes 5. If the server says 9, it becomes 6. If the server says
            // 1, it stays at 2.
            if (json.TryGetProperty("used", out var u) && u.TryGetInt32(out var server) && server > FreeUsed)
                FreeUsed = Math.Min(server, FreeLimit);
        }
        catch { }                        // нет связи — локальный счётчик остаётся в силе
    }

    /// <summary>Итог отправки телефона серверу.</summary>
    public enum PhoneClaim { Ok, Limit, Unavailable }

    /// <summary>
    /// Ok is returned only when "ok" is JSON true. Limit needs "error" equal to "phone_limit". Any
    /// other reply, HTTP failure or exception gives Unavailable.
    /// </summary>
    public static async Task<PhoneClaim> ClaimPhoneAsync(string key, string phone, int restored = 0)
    {
        var body = new Dictionary<string, object?>
        {
            ["machine"] = MachineId, ["key"] = key, ["phone"] = phone,
            ["restored"] = restored, ["platform"] = "windows", ["version"] = App.Version,
        };
        try
        {
            var r = await Http.PostAsJsonAsync(ActivateUrl.Replace("/activate", "/phone"), body);
            if (!r.IsSuccessStatusCode) return PhoneClaim.Unavailable;
            var json = JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;
            // The server's phone list is merged even when the claim is refused.
            MergePhones(json, key);
            return json.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
                ? PhoneClaim.Ok
                : (json.TryGetProperty("error", out var e) && e.GetString() == "phone_limit"
                    ? PhoneClaim.Limit : PhoneClaim.Unavailable);
        }
        catch { return PhoneClaim.Unavailable; }    // нет связи
    }

    /// <summary>
    /// manual=true — только по кнопке «Активировать».
    /// </summary>
    public static async Task<Activation> ActivateAsync(string? key = null, bool manual = false)
    {
        var body = new Dictionary<string, object?>
        {
            ["machine"] = MachineId, ["app"] = "gallaVan", ["platform"] = "windows", ["lang"] = Loc.Language,
            ["version"] = App.Version,
        };
        // Keys are trimmed and upper-cased before sending, so " abc " goes out as "ABC".
        if (!string.IsNullOrWhiteSpace(key)) body["key"] = key.Trim().ToUpperInvariant();
        if (manual) body["manual"] = true;
        // Вместе с ключом уходят телефоны, уже записанные за ним локально.
        var forKey = body.TryGetValue("key", out var k) ? (string)k! : Stored?.Key;
        // Uses the typed key if there is one, otherwise the stored license's key. With neither, no
        // phone list is sent.
        if (!string.IsNullOrEmpty(forKey))
            body["phones"] = LicensedPhones(forKey);

        JsonElement json, lic;
        License license;
        try
        {
            var resp = await Http.PostAsJsonAsync(ActivateUrl, body);
            // Only transport and HTTP failures are caught here. Parsing the body and reading the
            // license below happen outside the try.
            if (!resp.IsSuccessStatusCode)
                return new Activation(Result.Failed, null, Loc.T("Сервер лицензий ответил ошибкой"));
            json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
        }
        catch { return new Activation(Result.Failed, null, Loc.T("Нет связи с сервером лицензий")); }

        if (!(json.TryGetProperty("ok", out var ok) && ok.GetBoolean()))
        {
            var err = json.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "";
            // The server's error code is mapped to a result. Expiry and both kinds of transfer
            // refusal count as Revoked. An unknown code is shown to the user as it stands, and a
            // missing code falls back to "not found".
            return err switch
            {
                "not_found"      => new Activation(Result.NotFound, null, ""),
                "expired"        => new Activation(Result.Revoked, null, Loc.T("Срок лицензии истёк")),
                "limit"          => new Activation(Result.Revoked, null, Loc.T("Лицензия перенесена на другой компьютер")),
                "transfer_limit" => new Activation(Result.Revoked, null, Loc.T("Лицензию уже переносили дважды — больше переносов нет")),
                "bad_key"        => new Activation(Result.Failed, null, Loc.T("Неверный лицензионный ключ")),
                _                => new Activation(Result.Failed, null, string.IsNullOrEmpty(err) ? Loc.T("Лицензия не найдена") : err),
            };
        }

        lic = json.GetProperty("license");
        license = new License
        {
            Key = S(lic, "key"), Email = S(lic, "email"), Machine = S(lic, "machine"),
            Expires = S(lic, "expires"), Plan = S(lic, "plan"),
            Signature = json.TryGetProperty("signature", out var sig) ? sig.GetString() ?? "" : "",
        };
        // Phones from the reply are kept only for a license that passes the signature check. This
        // method never assigns Stored itself.
        if (IsValid(license)) MergePhones(json, license.Key);
        return IsValid(license)
            ? new Activation(Result.Ok, license, "")
            : new Activation(Result.Failed, null, Loc.T("Подпись лицензии не прошла проверку"));
    }

    /// <summary>
    /// Reads a string property and returns an empty string when it is absent or JSON null.
    /// </summary>
    static string S(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";

    /// <summary>Сверяет подпись лицензии с публичным ключом, зашитым в приложение.</summary>
    public static bool VerifySignature(string payload, string signature)
    {
        try
        {
            using var rsa = RSA.Create();
            // The constant is base64 DER in the PKCS#1 RSAPublicKey form. The byte count reported
            // through the out parameter is ignored.
            rsa.ImportRSAPublicKey(Convert.FromBase64String(PublicKey), out _);
            // Verifies a PKCS#1 v1.5 signature over SHA-256 of the UTF-8 payload. Bad base64 or a
            // key import error ends up as false.
            return rsa.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    /// <summary>Срок сравниваем с текущей датой в UTC.</summary>
    public static bool IsValid(License? l) =>
        l != null && l.Machine == MachineId
        && (l.Plan == "pro" || l.Plan == ShopPlan)
        && DateTime.TryParse(l.Expires, out var d) && d.Date >= DateTime.UtcNow.Date
        && VerifySignature(l.Payload, l.Signature);

    public record Activation(Result Result, License? License, string Message);
    /// <summary>
    /// Revoked means the server recognised the key but refused it, as opposed to NotFound or a
    /// generic Failed.
    /// </summary>
    public enum Result { Ok, NotFound, Revoked, Failed }

    // Публичный ключ для проверки подписи лицензии. Не секрет.
    const string PublicKey =
        "MIICCgKCAgEAoY2l4/YQj/oKKy3elwIjo82epluierKuM+i1+F2wsGthTSV88l7tkWqBsJ24Z7kxz0Ppodj"
        + "Os2ywsa72xtsQY15Mv+ml3y75VNVq3Cdoeod1t7R6Va7gGgcFsC5/opj0MhhkzRlKc98oZi8LVBQF3cmqR"
        + "ahjMdOOc4BzvVak+S5wTWJfq3+row0k0VgAURalAFEpqkLMYRgQPVR4G6T+cs3EZHPoY47mllIhMuood7f"
        + "De9LCzBiQnKP+YKJ58K7t3pDwCfgXu5P8OGR+M0uZiMqDbMOR9SQ4UZVkZi4Qs6BMTBFVjlZfFVoevFDrA"
        + "0Ym4EyVGA6uGgU0DPbqZNvJ/K2Ij8Q88QHqav2ocAZ3PvmRbdHCW41auTGFbcjdSbBb8I/mg21YgyFaPAX"
        + "dkcHhKFGN177tAZP3c07W1V3WFf7/Ss6oAeMp7vknZ9WM2p91V43gvM4sJ+rM+ofOQrSx8oF6KBP2Df0Wp"
        + "QTyOkkOMR15PJOgtOKTZaGAHL32e0TFBiDBr2c0WrnfFXL4X2s20wRwXDjWFv73ESEY8exm8juE65nLSRsO"
        + "oVr6E6qV/KaEOHENHDZNxdVch2M71UmKZ/4Lj6WCJYi9rU6rXt+Ky7zZqsDB/DEsNjNKa5ri5g9Bp9TrY5"
        + "lZsM524r4VCi54GKlYOUmniqucjGLvj1oI6LsCAwEAAQ==";
}

/// <summary>
/// Счётчик неудачных входов за окно в три часа: после трёх сбоев вход блокируется.
/// </summary>
public static class LoginGuard
{
    const string Key = "loginFailures";
    /// <summary>
    /// The window is 10,800 seconds. Timestamps older than that drop out the next time Recent is
    /// called.
    /// </summary>
    static readonly TimeSpan Window = TimeSpan.FromHours(3);
    static long[] Recent()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Unparseable entries become 0, which is far outside the window, so they are dropped along
        // with expired ones.
        return (Settings.GetString(Key) ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => long.TryParse(x, out var v) ? v : 0L)
            .Where(v => now - v < (long)Window.TotalSeconds).ToArray();
    }
    /// <summary>
    /// Three failures within the last three hours block login. The oldest one ageing out unblocks
    /// it.
    /// </summary>
    public static bool Blocked => Recent().Length >= 3;
    /// <summary>
    /// Сбрасывает счётчик неудачных входов.
    /// </summary>
    public static void Reset() => Settings.SetString(Key, "");

    /// <summary>
    /// Rewrites the list as the pruned recent timestamps plus now, so the setting never holds stale
    /// entries after a failure.
    /// </summary>
    public static void NoteFailure() =>
        Settings.SetString(Key,
            string.Join(",", Recent().Append(DateTimeOffset.UtcNow.ToUnixTimeSeconds())));
}
