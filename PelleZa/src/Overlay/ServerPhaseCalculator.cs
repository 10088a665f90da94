/*
 * Works out whether it is day or night in-game, how long in real time until the phase changes, and
 * how long the current phase lasts in real time. Sunrise and sunset come from a per-map table,
 * matched after trimming and without regard to case. Blank or unlisted maps fall back to 06:00 and
 * 20:00. In-game spans are divided by the current phase's multiplier to give real time.
 */
using System;
using System.Collections.Generic;

namespace PelleZa.Overlay;

public sealed record ServerPhaseResult(bool IsDay, TimeSpan UntilNextTransition, TimeSpan CurrentPhaseLength);

public sealed class ServerPhaseCalculator
{
    private static readonly TimeSpan DefaultSunrise = TimeSpan.FromHours(6);
    private static readonly TimeSpan DefaultSunset = TimeSpan.FromHours(20);
    private static readonly TimeSpan Day = TimeSpan.FromHours(24);

    public static (TimeSpan sunrise, TimeSpan sunset) GetSunTimes(string? map)
    {
        if (!string.IsNullOrWhiteSpace(map)
            && MapSunTimes.TryGetValue(map.Trim(), out var times))
        {
            return times;
        }

        return (DefaultSunrise, DefaultSunset);
    }

    public ServerPhaseResult Compute(TimeSpan currentInGameTime, double dayMultiplier, double nightMultiplier, string? map)
    {
        // Non-positive multipliers fall back to 1 so the divisions below stay finite and positive.
        if (dayMultiplier <= 0)
        {
            dayMultiplier = 1.0;
        }

        if (nightMultiplier <= 0)
        {
            nightMultiplier = 1.0;
        }

        var (sunrise, sunset) = GetSunTimes(map);

        // Wraps the clock into [0, 24h): for example, 25:00 becomes 01:00 and -02:00 becomes
        // 22:00.
        var t = Normalize(currentInGameTime);

        // Sunrise itself counts as day and sunset as night.
        var isDay = t >= sunrise && t < sunset;

        TimeSpan inGameUntil;
        double phaseMultiplier;

        if (isDay)
        {
            inGameUntil = sunset - t;
            phaseMultiplier = dayMultiplier;
        }
        else
        {
            // At night before midnight the next sunrise is tomorrow's. For example, t=22:00 with
            // sunrise at 06:00 gives 8h in-game, which is 2h real with a night multiplier of 4.
            inGameUntil = (t < sunrise ? sunrise : sunrise + Day) - t;
            phaseMultiplier = nightMultiplier;
        }

        // Example by day: t=18:00 with sunset at 20:00 and a day multiplier of 2 gives 2h in-game
        // and 1h real.
        var untilNext = TimeSpan.FromSeconds(inGameUntil.TotalSeconds / phaseMultiplier);

        var dayLength = sunset - sunrise;
        // Night is whatever remains of 24h: 10h for 06:00 to 20:00, and 13h for 07:00 to 18:00.
        var nightLength = Day - dayLength;
        var phaseLength = isDay
            ? TimeSpan.FromSeconds(dayLength.TotalSeconds / dayMultiplier)
            : TimeSpan.FromSeconds(nightLength.TotalSeconds / nightMultiplier);

        return new ServerPhaseResult(isDay, untilNext, phaseLength);
    }

    private static TimeSpan Normalize(TimeSpan t)
    {
        while (t < TimeSpan.Zero)
        {
            t += Day;
        }

        while (t >= Day)
        {
            t -= Day;
        }

        return t;
    }

    private static readonly Dictionary<string, (TimeSpan sunrise, TimeSpan sunset)> MapSunTimes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["chernarusplus"] = (TimeSpan.FromHours(6), TimeSpan.FromHours(20)),
            ["chernarus"] = (TimeSpan.FromHours(6), TimeSpan.FromHours(20)),
            ["enoch"] = (TimeSpan.FromHours(6), TimeSpan.FromHours(20)),
            ["livonia"] = (TimeSpan.FromHours(6), TimeSpan.FromHours(20)),
            ["sakhal"] = (TimeSpan.FromHours(7), TimeSpan.FromHours(18)),
        };
}
