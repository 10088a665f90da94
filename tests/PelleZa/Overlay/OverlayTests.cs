using PelleZa.Database;
using PelleZa.Overlay;
using Xunit;

namespace Tests.PelleZa.Overlay;

public class OverlayTests
{
    /// <summary>The tokens as the overlay builds them for a session: the server's row, and the countdown from its reboot schedule.</summary>
    private static string Render(string template, ServerDisplayDto server, DateTime nowUtc, string rebootBaseTimeUtc, int interval)
    {
        var values = new Dictionary<string, OverlayTokenValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["server"] = OverlayTokenValue.Value(server.Name),
            ["playercount"] = OverlayTokenValue.Value(server.PlayerCountText),
            ["ping"] = OverlayTokenValue.UnusableValue(),
            ["reboot"] = new RebootScheduleCalculator().TryGetTimeUntilNextReboot(nowUtc, rebootBaseTimeUtc, interval, out var until)
                ? OverlayTokenValue.Value($"{(int)until.TotalHours:00}:{until.Minutes:00}")
                : OverlayTokenValue.UnusableValue(),
        };
        return new OverlayTemplateRenderer().Render(template, values).Text;
    }

    [Fact]
    public void Template_renders_name_players_and_the_countdown_to_the_next_utc_reboot()
    {
        const string template = "{server}{ - {playercount} players}{ - Reboots in {reboot}}{ - {ping}ms}";
        var server = new ServerDisplayDto { Name = "Pine Ridge", PlayerCount = 42, MaxPlayers = 60 };
        var now = new DateTime(2026, 1, 5, 15, 30, 0, DateTimeKind.Utc);

        // Reboots every 6 hours from 04:00 UTC: the next one is 16:00 UTC.
        Assert.Equal("Pine Ridge - 42/60 players - Reboots in 00:30", Render(template, server, now, "04:00", 360));
        Assert.Equal("Pine Ridge - 42/60 players - Reboots in 05:50", Render(template, server, now.AddMinutes(40), "04:00", 360));
        // No interval: no countdown, and its group goes with it.
        Assert.Equal("Pine Ridge - 42/60 players", Render(template, server, now, "04:00", 0));
    }
}
