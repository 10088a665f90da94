/*
 * Predicts the next server reboot from a base UTC time of day and a repeat interval in minutes.
 * TryGetTimeUntilNextReboot returns false for a blank or unparsable time, or for a missing or
 * non-positive interval. Otherwise GetLastRebootUtc finds the latest reboot at or before now,
 * counting whole intervals from the most recent base time, and the next reboot is one interval
 * later.
 */
using System;
using System.Globalization;

namespace PelleZa.Overlay;

public sealed class RebootScheduleCalculator
{
    public bool TryGetTimeUntilNextReboot(DateTime nowUtc, string? rebootBaseTimeOfDay, int? intervalMinutes, out TimeSpan untilNext)
    {
        untilNext = default;

        if (string.IsNullOrWhiteSpace(rebootBaseTimeOfDay))
        {
            return false;
        }

        if (!TimeSpan.TryParse(rebootBaseTimeOfDay, CultureInfo.InvariantCulture, out var baseTimeUtc))
        {
            return false;
        }

        if (intervalMinutes is null || intervalMinutes.Value <= 0)
        {
            return false;
        }

        var next = GetNextRebootUtc(nowUtc, baseTimeUtc, intervalMinutes.Value);
        untilNext = next - nowUtc;
        // Clamped so callers never get a negative countdown.
        if (untilNext < TimeSpan.Zero)
        {
            untilNext = TimeSpan.Zero;
        }

        return true;
    }

    /// <summary>
    /// Example: base 04:00, interval 360, now 15:30 UTC gives a last reboot of 10:00, a next reboot
    /// of 16:00 and 30 minutes to go; at exactly 16:00 the next reboot is 22:00.
    /// </summary>
    public DateTime GetNextRebootUtc(DateTime nowUtc, TimeSpan baseTimeUtc, int intervalMinutes)
    {
        var anchor = GetLastRebootUtc(nowUtc, baseTimeUtc, intervalMinutes);
        var next = anchor.AddMinutes(intervalMinutes);

        // Keeps the result strictly after now.
        if (next <= nowUtc)
        {
            next = next.AddMinutes(intervalMinutes);
        }

        return next;
    }

    private static DateTime GetLastRebootUtc(DateTime nowUtc, TimeSpan baseTimeUtc, int intervalMinutes)
    {
        // Built with DateTimeKind.Utc from nowUtc's date fields, so nowUtc is expected to be UTC.
        // A base time later than now moves the anchor back to the previous day.
        var anchor = new DateTime(nowUtc.Year, nowUtc.Month, nowUtc.Day, 0, 0, 0, DateTimeKind.Utc).Add(baseTimeUtc);
        if (anchor > nowUtc)
        {
            anchor = anchor.AddDays(-1);
        }

        var minutes = (nowUtc - anchor).TotalMinutes;
        if (minutes < 0)
        {
            minutes = 0;
        }

        var n = (int)Math.Floor(minutes / intervalMinutes);
        return anchor.AddMinutes(n * intervalMinutes);
    }
}
