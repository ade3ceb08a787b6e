using gallaVan.Services;

namespace gallaVan.Model;

/// <summary>
/// Приложение на устройстве. <see cref="IsPlaceholder"/> — приложение из App
/// Store, у которого пропала копия на телефоне.
/// </summary>
public class AppEntry
{
    public string BundleId { get; init; } = "";
    public string Name { get; set; } = "";
    public string StoreName { get; init; } = "";
    public string Version { get; init; } = "";
    public long AppId { get; init; }
    public string AppleId { get; init; } = "";

    /// <summary>Приложение в файле (в каталоге с IPA), а не на устройстве.</summary>
    public bool IsFile { get; set; }

    public bool Installed { get; set; }
    public string FileDetails { get; set; } = "";
    public bool IsPlaceholder { get; set; }
    public bool? InStore { get; set; }
    public string? Artwork { get; set; }
    public long StoreSize { get; set; }

    /// <summary>Приложения сейчас нет на телефоне.</summary>
    public bool IsMissing { get; set; }

    /// <summary>Путь к IPA, если приложение сохранено отсюда.</summary>
    public string? LocalIpa { get; set; }

    /// <summary>
    /// File entries show FileDetails as is. Others join the store name (only if it differs from
    /// Name), "ID n" (only for a positive AppId) and the bundle id, which is always last. For
    /// example "Foo · ID 42 · com.x.foo".
    /// </summary>
    public string Details
    {
        get
        {
            if (IsFile) return FileDetails;
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(StoreName) && StoreName != Name) parts.Add(StoreName);
            if (AppId > 0) parts.Add("ID " + AppId);
            parts.Add(BundleId);
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Restoring needs both a placeholder and a positive App ID.
    /// </summary>
    public bool CanRestore => IsPlaceholder && AppId > 0;

    /// <summary>Сохранить копию можно у приложений из App Store, которых больше нет в каталоге.</summary>
    public bool CanSaveCopy => !IsPlaceholder && AppId > 0 && InStore == false;

    /// <summary>
    /// Any nonzero AppId clears the badge; only zero asks for an ID.
    /// </summary>
    public string Badge => AppId != 0 ? "" : Loc.T("нужен App ID");
}
