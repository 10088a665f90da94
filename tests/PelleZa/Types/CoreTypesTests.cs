using PelleZa.Database;
using Xunit;

namespace Tests.PelleZa.Types;

public class CoreTypesTests
{
    [Fact]
    public void Server_clock_moves_on_at_the_day_rate_and_day_times_night_rate_after_sunset()
    {
        var row = new ServerDisplayDto { MapName = "chernarusplus", TimeAcceleration = 2, NightTimeAcceleration = 4 };
        Assert.Equal("N/A", row.CurrentServerTimeText);

        // 19:00 seen an hour ago: 30 real minutes take the clock to sunset (20:00) at 2x, the other
        // 30 run at 8x, giving 4 in-game hours: 00:00.
        row.ServerTime = "19:00";
        row.LastSeen = DateTime.UtcNow.AddHours(-1);
        Assert.True(row.TryGetEstimatedServerTime(out var time));
        Assert.InRange(time.TotalMinutes, 0, 1);
        Assert.StartsWith("00:0", row.CurrentServerTimeText);
        Assert.Equal("Chernarusplus", row.MapNameCapitalized);
    }
}
