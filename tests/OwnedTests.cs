/*
 * Checks OwnedService's ownership answers: they are stored per Apple ID with its case ignored, and
 * are read by their sign and age.
 */
using gallaVan.Services;
using Xunit;

namespace gallaVan.Tests;

public class OwnedTests
{
    [Fact]
    public void AnswersAreKeptPerAppleId()
    {
        OwnedService.Save("Ann@Example.com", new Dictionary<string, double> { ["1"] = 100 });
        OwnedService.Save("bob@example.com", new Dictionary<string, double> { ["2"] = -200 });

        Assert.Equal(100, Assert.Single(OwnedService.Answers("ann@example.com")).Value);
        Assert.Equal("2", Assert.Single(OwnedService.Answers("bob@example.com")).Key);
        Assert.Empty(OwnedService.Answers("eve@example.com"));
    }

    [Fact]
    public void TheSignSaysOwnedAndTheAgeSaysAskAgain()
    {
        // Answers are signed Unix times, positive for owned and negative for not. Traced: 1 and 2
        // are fresh, so they are not asked; 3 and 4 are 31 days old, so they are asked again,
        // though 3 still counts as owned; 5 has no answer, so it is asked and not owned.
        double now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), old = now - 31 * 86400;
        var answers = new Dictionary<string, double> { ["1"] = now, ["2"] = -now, ["3"] = old, ["4"] = -old };

        Assert.Equal([false, false, true, true, true], new long[] { 1, 2, 3, 4, 5 }.Select(id => OwnedService.NeedsAsking(answers, id)));
        Assert.Equal([true, false, true, false, false], new long[] { 1, 2, 3, 4, 5 }.Select(id => OwnedService.IsOwned(answers, id)));
    }

    [Fact]
    public async Task ListIsEmptyWhenTheSiteCantBeReached()
        => Assert.Empty(await OwnedService.ListAsync());
}
