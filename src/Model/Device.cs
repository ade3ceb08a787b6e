using gallaVan.Services;

namespace gallaVan.Model;

/// <summary>Подключённое устройство: имя, тип и версия iOS.</summary>
public class Device
{
    public string Udid { get; init; } = "";
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public string Ios { get; init; } = "";

    /// <summary>Устройство сейчас на проводе.</summary>
    public bool Connected { get; set; } = true;

    /// <summary>
    /// A disconnected device hides its iOS version and type.
    /// </summary>
    public string Subtitle => Connected ? "iOS " + Ios + " · " + Type
                                        : Loc.T("не подключён");
}
