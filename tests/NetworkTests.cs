/*
 * Checks that NetworkService picks no local address when no phone shares its connection, and that
 * its HTTP client reads a loopback reply but cancels an unanswered request after its timeout.
 */
using System.Diagnostics;
using System.Text;
using gallaVan.Services;
using Xunit;

namespace gallaVan.Tests;

public class NetworkTests
{
    [Fact]
    public async Task ClientFetchesLocallyAndGivesUpAfterItsTimeout()
    {
        // No phone shares its internet here, so traffic takes the system's route.
        Assert.Null(NetworkService.PreferredLocalAddress());

        using (var server = new LocalServer(Encoding.UTF8.GetBytes("hello")))
            Assert.Equal("hello", await NetworkService.CreateHttpClient(TimeSpan.FromSeconds(10)).GetStringAsync(server.Url));

        using var silent = new LocalServer(null);
        var clock = Stopwatch.StartNew();
        await Assert.ThrowsAsync<TaskCanceledException>(
            () => NetworkService.CreateHttpClient(TimeSpan.FromMilliseconds(300)).GetStringAsync(silent.Url));
        // The 250 ms lower bound allows for timer slack below 300 ms; the upper bound only rules
        // out a hang.
        Assert.InRange(clock.Elapsed, TimeSpan.FromMilliseconds(250), TimeSpan.FromSeconds(10));
    }
}
