/*
 * Exercises MissingService: which remembered App Store apps count as gone from the phone, how
 * hiding persists, and what InspectIpa and ReadIpa read from an .ipa or report as problems.
 */
using gallaVan.Services;
using Xunit;

namespace gallaVan.Tests;

public class MissingTests
{
    [Fact]
    public void LoadGivesOwnedAppsGoneFromThePhoneUnlessHidden()
    {
        // Five cases: an app on the phone, one owned under a differently cased Apple ID, one
        // bought by an Apple ID outside the given set, one with no Apple ID, and a hidden one;
        // only the second and fourth come back.
        MissingService.Remember("missing.onphone", 1, "On phone", "ann@example.com");
        MissingService.Remember("missing.owned", 2, "Owned", "Ann@Example.com");
        MissingService.Remember("missing.other", 3, "Other's", "eve@example.com");
        MissingService.Remember("missing.added", 4, "Added here", "");
        MissingService.Remember("missing.hidden", 5, "Hidden", "ann@example.com");
        MissingService.Hide("missing.hidden", 5, "Hidden");
        // Remembering a hidden app again does not unhide it.
        MissingService.Remember("missing.hidden", 5, "Hidden", "ann@example.com");

        var found = MissingService.Load(new HashSet<string> { "missing.onphone" }, new HashSet<string> { "ann@example.com" })
            .Where(a => a.BundleId.StartsWith("missing.")).OrderBy(a => a.AppId).ToList();

        Assert.Equal(["missing.owned", "missing.added"], found.Select(a => a.BundleId));
        Assert.All(found, a => Assert.True(a.IsMissing));
        Assert.Equal((2L, "Owned", "Ann@Example.com"), (found[0].AppId, found[0].Name, found[0].AppleId));
        Assert.Contains("missing.hidden", MissingService.HiddenBundles());
    }

    [Fact]
    public void InspectIpaReadsTheFileAndFindsProblems()
    {
        var ipa = Setup.Ipa("com.example.file", "File", "3.2", "15.0", 700001, "ann@example.com", licence: true);

        // An empty iOS version skips the minimum-OS check.
        var info = MissingService.InspectIpa(ipa, "");
        Assert.Equal(("File", "com.example.file", "3.2", "15.0", 700001L, "ann@example.com", true),
            (info.Name, info.BundleId, info.Version, info.MinOs, info.AppId, info.AppleId, info.HasLicense));
        Assert.Empty(info.Problems);
        Assert.Equal(("com.example.file", "3.2", "File"), MissingService.ReadIpa(ipa));

        // A phone on an older iOS can't take it.
        Assert.Equal([Loc.F("нужна iOS {0} или новее, а на айфоне {1}", "15.0", "14.8")], MissingService.InspectIpa(ipa, "14.8").Problems);
        Assert.Empty(MissingService.InspectIpa(ipa, "15.0").Problems);
        // Without the SC_Info .sinf entry, the package reports no licence.
        Assert.False(MissingService.InspectIpa(Setup.Ipa("com.example.free", "Free"), "").HasLicense);

        var notZip = Path.Combine(Setup.Root, "not.ipa");
        File.WriteAllText(notZip, "not a zip");
        Assert.Null(MissingService.ReadIpa(notZip));
        Assert.Equal([Loc.T("файл не читается как программа .ipa")], MissingService.InspectIpa(notZip, "16.0").Problems);
    }
}
