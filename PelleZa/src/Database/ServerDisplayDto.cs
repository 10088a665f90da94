/*
 * One row of the saved-servers list (and the overlay's copy of the joined server). Every setter
 * raises PropertyChanged when the value changes, and also the computed texts that read it.
 * The in-game clock is estimated from the last reported time (ServerTime, "HH:mm" at LastSeen)
 * moved on by the real time since then at the server's day rate by day and day × night rate by
 * night, with sunrise and sunset from ServerPhaseCalculator's per-map table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using PelleZa.Overlay;
using PelleZa.Services;

namespace PelleZa.Database;

public class ServerDisplayDto : INotifyPropertyChanged
{
    private static readonly TimeSpan Day = TimeSpan.FromHours(24);

    public int Id { get; set => SetProperty(ref field, value, nameof(ServerId)); }
    public string Name { get; set => SetProperty(ref field, value, nameof(ServerName), nameof(DisplayName)); } = string.Empty;
    public string IpAddress { get; set => SetProperty(ref field, value, nameof(DisplayName)); } = string.Empty;
    public int GamePort { get; set => SetProperty(ref field, value, nameof(DisplayName)); }
    public int QueryPort { get; set => SetProperty(ref field, value); }
    public int PlayerCount { get; set => SetProperty(ref field, value, nameof(PlayerCountText)); }
    public int MaxPlayers { get; set => SetProperty(ref field, value, nameof(PlayerCountText)); }
    public int QueueCount { get; set => SetProperty(ref field, value); }
    public int PingMs { get; set => SetProperty(ref field, value); }
    public int QueryLatencyMs { get; set => SetProperty(ref field, value); }
    public string MapName { get; set => SetProperty(ref field, value, nameof(MapNameCapitalized), nameof(CurrentServerTimeText)); } = string.Empty;
    public bool IsOnline { get; set => SetProperty(ref field, value); }
    public bool IsFavorite { get; set => SetProperty(ref field, value); }
    public bool IsRefreshing { get; set => SetProperty(ref field, value); }
    public DateTime LastSeen { get; set => SetProperty(ref field, value, nameof(CurrentServerTimeText)); }
    public DateTime? LastPlayedAt { get; set => SetProperty(ref field, value); }
    public int? RebootIntervalMinutes { get; set => SetProperty(ref field, value); }
    public string? RebootBaseTimeLocal { get; set => SetProperty(ref field, value); }
    public bool ShowRebootAsCountdown { get; set => SetProperty(ref field, value); }
    public bool AllowNameOverride { get; set => SetProperty(ref field, value); }
    public bool UseDiscoverName { get; set => SetProperty(ref field, value); }
    public string WebsiteUrl { get; set => SetProperty(ref field, value); } = string.Empty;
    public string DiscordInvite { get; set => SetProperty(ref field, value); } = string.Empty;
    public string AboutText { get; set => SetProperty(ref field, value); } = string.Empty;
    public string ServerVersion { get; set => SetProperty(ref field, value); } = string.Empty;
    public string Environment { get; set => SetProperty(ref field, value); } = string.Empty;
    public byte Visibility { get; set => SetProperty(ref field, value); }
    public string Keywords { get; set => SetProperty(ref field, value); } = string.Empty;
    public string ServerType { get; set => SetProperty(ref field, value); } = string.Empty;
    public bool IsRoleplay { get; set => SetProperty(ref field, value); }
    public DateTime? WipeDate { get; set => SetProperty(ref field, value); }
    public DateTime? LastReachableAt { get; set => SetProperty(ref field, value); }
    public string Password { get; set => SetProperty(ref field, value); } = string.Empty;
    public DayZVersionType DayZVersionType { get; set => SetProperty(ref field, value); }
    public int RequiredDlcFlags { get; set => SetProperty(ref field, value); }
    public string ServerTime { get; set => SetProperty(ref field, value, nameof(CurrentServerTimeText)); } = string.Empty;
    public float TimeAcceleration { get; set => SetProperty(ref field, value, nameof(CurrentServerTimeText)); }
    public float NightTimeAcceleration { get; set => SetProperty(ref field, value, nameof(CurrentServerTimeText)); }
    public long SteamId { get; set => SetProperty(ref field, value); }
    public long GameId { get; set => SetProperty(ref field, value); }
    public int GroupId { get; set => SetProperty(ref field, value); }
    public int? DiscoveredServerId { get; set => SetProperty(ref field, value); }
    public List<Models.ServerMod> Mods { get; set => SetProperty(ref field, value); } = new();

    public int ServerId => Id;
    public string ServerName => Name;
    /// <summary>
    /// The name, or "ip:port" for a row that has no name yet.
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(Name) ? $"{IpAddress}:{GamePort}" : Name;
    /// <summary>
    /// "42/60": players online over the slot count.
    /// </summary>
    public string PlayerCountText => $"{PlayerCount}/{MaxPlayers}";
    /// <summary>
    /// The map name with its first letter in upper case ("chernarusplus" gives "Chernarusplus").
    /// </summary>
    public string MapNameCapitalized => string.IsNullOrEmpty(MapName) ? string.Empty : char.ToUpperInvariant(MapName[0]) + MapName[1..];
    /// <summary>
    /// The estimated in-game time as "HH:mm", or "N/A" while the server has reported none.
    /// </summary>
    public string CurrentServerTimeText => TryGetEstimatedServerTime(out var time)
        ? time.ToString(@"hh\:mm", CultureInfo.InvariantCulture)
        : "N/A";

    /// <summary>
    /// Moves the last reported in-game time on by the real time since LastSeen (taken as UTC
    /// unless marked local). False when no time was reported or it doesn't parse.
    /// Example: 12:00 seen 10 minutes ago with acceleration 4 gives 12:40.
    /// </summary>
    public bool TryGetEstimatedServerTime(out TimeSpan time)
    {
        time = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(ServerTime) || LastSeen == default
            || !TimeSpan.TryParse(ServerTime, CultureInfo.InvariantCulture, out var t))
        {
            return false;
        }

        var (sunrise, sunset) = ServerPhaseCalculator.GetSunTimes(MapName);
        double dayRate = TimeAcceleration > 0 ? TimeAcceleration : 1.0;
        double nightRate = dayRate * (NightTimeAcceleration > 0 ? NightTimeAcceleration : 1.0);
        var seenUtc = LastSeen.Kind == DateTimeKind.Local ? LastSeen.ToUniversalTime() : LastSeen;
        double realLeft = Math.Max(0, (DateTime.UtcNow - seenUtc).TotalSeconds);

        // Whole in-game days bring the clock back to the same time, so only the remainder is walked.
        double realPerDay = (sunset - sunrise).TotalSeconds / dayRate + (Day - (sunset - sunrise)).TotalSeconds / nightRate;
        realLeft %= realPerDay;

        t = TimeSpan.FromTicks(((t.Ticks % Day.Ticks) + Day.Ticks) % Day.Ticks);
        while (realLeft > 0)
        {
            bool isDay = t >= sunrise && t < sunset;
            double rate = isDay ? dayRate : nightRate;
            var untilNext = isDay ? sunset - t : (t < sunrise ? sunrise : sunrise + Day) - t;
            double realToNext = untilNext.TotalSeconds / rate;
            if (realLeft < realToNext)
            {
                t += TimeSpan.FromSeconds(realLeft * rate);
                break;
            }

            t += untilNext;
            realLeft -= realToNext;
            if (t >= Day) t -= Day;
        }

        time = t >= Day ? t - Day : t;
        return true;
    }

    /// <summary>
    /// Called every second by the list's clock: re-raises the texts that depend on the time now.
    /// </summary>
    public void NotifyClockTick()
    {
        OnPropertyChanged(nameof(CurrentServerTimeText));
        OnPropertyChanged(nameof(LastSeen));
        OnPropertyChanged(nameof(LastPlayedAt));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private void SetProperty<T>(ref T storage, T value, string? also1 = null, string? also2 = null, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value)) return;
        storage = value;
        OnPropertyChanged(propertyName);
        if (also1 != null) OnPropertyChanged(also1);
        if (also2 != null) OnPropertyChanged(also2);
    }
}
