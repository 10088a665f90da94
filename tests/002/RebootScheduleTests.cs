using PelleZa.Overlay;
using Xunit;

namespace Tests.PelleZa;

public class RebootScheduleTests
{
    [Fact]
    public void Countdown_runs_to_the_next_reboot_from_the_utc_base_time()
    {
        var now = new DateTime(2026, 1, 5, 15, 30, 0, DateTimeKind.Utc);
        Assert.True(new RebootScheduleCalculator().TryGetTimeUntilNextReboot(now, "04:00", 360, out var until));
        Assert.Equal(TimeSpan.FromMinutes(30), until);
        Assert.False(new RebootScheduleCalculator().TryGetTimeUntilNextReboot(now, "04:00", 0, out _));
    }
}
