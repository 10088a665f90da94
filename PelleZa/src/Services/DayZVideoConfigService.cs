/*
 * Reads and writes the game's profile config, a text file of Key=Value; lines, to get or set its
 * resolution. Then compares the configured size with the modes the display reports. ConfigPathFor
 * finds the file, and Read, Write and Check all go through it. Read and Check never throw: a
 * missing or unreadable file gives null, which Check treats as "use the game's default". Write
 * upserts the resolution keys line by line and swaps the file in whole. Read also leaves the
 * player's own edits to other keys and lines in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services;

/// <summary>
/// The resolution DayZ is configured to use, read from its profile config.
/// </summary>
public sealed record DayZVideoSettings(int Width, int Height, bool Windowed, int WindowWidth = 0, int WindowHeight = 0)
{
    /// <summary>False when the config has no (usable) resolution in it.</summary>
    public bool HasResolution => Width > 0 && Height > 0;

    /// <summary>
    /// The resolution DayZ actually renders at.
    ///
    /// DayZ keeps two of these: Resolution_W/H for fullscreen and
    /// WindowWidth/WindowHeight for windowed. When it is windowed the
    /// window size is the one that applies, and reporting the
    /// fullscreen one is misleading.
    /// </summary>
    public int EffectiveWidth => Windowed && WindowWidth > 0 ? WindowWidth : Width;

    /// <summary>See <see cref="EffectiveWidth"/>.</summary>
    public int EffectiveHeight => Windowed && WindowHeight > 0 ? WindowHeight : Height;

    /// <summary>
    /// Reports the effective size, so a windowed config with WindowWidth=1280 and WindowHeight=720
    /// prints "1280x720 windowed" even if Resolution_W is 1920. A zero window size falls back to
    /// the fullscreen pair.
    /// </summary>
    public override string ToString()
        => HasResolution ? $"{EffectiveWidth}x{EffectiveHeight}{(Windowed ? " windowed" : " fullscreen")}" : "(not set)";
}

/// <summary>
/// What DayZ is configured for versus what the display can actually do.
/// </summary>
public sealed record VideoConfigCheck(
    DayZVideoSettings? Configured,
    DisplayMode CurrentDisplay,
    bool IsAvailable,
    DisplayMode Suggested)
{
    /// <summary>True when DayZ is asking for something the display cannot show.</summary>
    public bool NeedsAttention => Configured is { HasResolution: true } && !IsAvailable;
}

/// <summary>
/// Reads and writes DayZ's own video configuration.
///
/// PelleZa.exe has no resolution switch of its own. Whatever
/// -window / -width / -height it is launched with gets handed to
/// DayZ_x64.exe, and the game uses its own DayZ.cfg automatically.
/// So the thing to configure is DayZ's profile, not our arguments.
///
/// DayZ keeps its config in %USERPROFILE%\Documents\DayZ\, which under
/// Wine is the "steamuser" profile.
/// </summary>
public sealed partial class DayZVideoConfigService
{
    private readonly ILogger<DayZVideoConfigService> _logger;

    public DayZVideoConfigService(ILogger<DayZVideoConfigService> logger)
    {
        // A null logger fails here, at construction, rather than at the first log call.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Path of DayZ's video config, found by what DayZ actually wrote.
    ///
    /// The account folder under Users\ is whatever logged in — a Steam
    /// account name, steamuser, or a Windows username — and there is no
    /// reliable way to work it out. So instead find the file that looks
    /// like DayZ's own, which is unambiguous.
    /// </summary>
    public static string ConfigPathFor(string profileDirectory)
    {
        // Account folders live under Users; the returned path is always somewhere inside this
        // folder.
        var users = Path.Combine(profileDirectory, "Users");

        // Any exception from the lookup below is swallowed, so this method never throws for file
        // system reasons.
        try
        {
            // Under Wine it is always steamuser; on native Windows it is
            // the Windows username.
            var candidate = Path.Combine(users, GameAccountName, "DayZ.cfg");
            // The expected account path is tried first, so the recursive search below only runs
            // when that file is absent.
            if (File.Exists(candidate))
            {
                return candidate;
            }

            // The search takes the first DayZ.cfg in enumeration order that passes
            // LooksLikeDayZWroteIt. The enumeration options come from FastModHashCalculator.
            if (Directory.Exists(users))
            {
                // Some other account has logged in before.
                var found = Directory.EnumerateFiles(users, "DayZ.cfg", FastModHashCalculator.RecurseSkipSymlinks)
                    .FirstOrDefault(LooksLikeDayZWroteIt);
                if (found is not null)
                {
                    return found;
                }
            }
        }
        catch (Exception)
        {
            // Permissions or a half-written profile. Fall back to the
            // default account path.
        }

        // May return a path that does not exist yet. Read then returns null for it, and Write
        // creates its directory.
        return Path.Combine(users, GameAccountName, "DayZ.cfg");
    }

    /// <summary>
    /// Picks the account folder name: a fixed name under Wine, otherwise the current user name.
    /// </summary>
    private static string GameAccountName
        => Shared.WineHost.IsWine ? "steamuser" : Environment.UserName;

    /// <summary>
    /// Read the resolution DayZ is configured for.
    ///
    /// The fullscreen and windowed resolutions are kept separately
    /// (Resolution_W/H vs WindowWidth/WindowHeight) and Windowed says
    /// which one applies right now.
    /// </summary>
    public DayZVideoSettings? Read(string profileDirectory)
    {
        // A missing file is an expected case: it is logged at debug level and gives null, not an
        // error.
        var path = ConfigPathFor(profileDirectory);
        if (!File.Exists(path))
        {
            _logger.LogDebug("No DayZ.cfg at {Path}", path);
            return null;
        }

        // Any read or parse failure is logged and turned into null, so callers only have to handle
        // the null case.
        try
        {
            var text = File.ReadAllText(path);

            var width = ReadInt(text, "Resolution_W");
            var height = ReadInt(text, "Resolution_H");
            // Only the exact value 1 means windowed. A missing key, 0 or any other number reads as
            // fullscreen.
            var windowed = ReadInt(text, "Windowed");

            // Missing keys become 0, which makes HasResolution false when either fullscreen
            // dimension is absent.
            var settings = new DayZVideoSettings(
                Width: width ?? 0,
                Height: height ?? 0,
                Windowed: windowed == 1,
                WindowWidth: ReadInt(text, "WindowWidth") ?? 0,
                WindowHeight: ReadInt(text, "WindowHeight") ?? 0);

            _logger.LogInformation("DayZ video settings from {Path}: {Settings}", path, settings);
            return settings;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read DayZ.cfg at {Path}", path);
            return null;
        }
    }

    /// <summary>
    /// Set DayZ's resolution.
    ///
    /// Both the fullscreen (Resolution_W/H) and windowed
    /// (WindowWidth/WindowHeight) resolutions are written, so switching
    /// between the two launch modes keeps the same size instead of
    /// jumping back to whatever the other one happens to be set to.
    ///
    /// Windowed is only written when it is given; otherwise it stays
    /// the player's own choice.
    /// </summary>
    public bool Write(string profileDirectory, int width, int height, bool? windowed = null)
    {
        // Rejects zero or negative sizes before touching the file, so a bad value never reaches
        // the config.
        if (width <= 0 || height <= 0)
        {
            _logger.LogWarning("Refusing to write a {Width}x{Height} resolution", width, height);
            return false;
        }

        // The same path lookup as Read, so a write lands in the file that a later Read will find.
        var path = ConfigPathFor(profileDirectory);
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                // Creates the account folder when the config does not exist yet, for example on a
                // first run.
                Directory.CreateDirectory(directory);
            }

            // Reads the existing lines so that every key other than the ones upserted below is
            // written back unchanged.
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];

            var w = width.ToString(CultureInfo.InvariantCulture);
            var h = height.ToString(CultureInfo.InvariantCulture);

            // The same value goes to both the fullscreen and windowed pairs. Writing 1920x1080
            // sets Resolution_W and WindowWidth to 1920.
            Upsert(lines, "Resolution_W", w);
            Upsert(lines, "Resolution_H", h);
            Upsert(lines, "WindowWidth", w);
            Upsert(lines, "WindowHeight", h);

            // A null windowed value leaves any existing Windowed line exactly as it was.
            if (windowed is { } isWindowed)
            {
                Upsert(lines, "Windowed", isWindowed ? "1" : "0");
            }

            // Write to a temp file and rename, so DayZ never reads a
            // half-written config if it happens to start mid-write.
            var temp = path + ".tmp";
            // File.Move with overwrite replaces the target in one step, and the temporary file is
            // consumed by the move.
            File.WriteAllLines(temp, lines);
            File.Move(temp, path, overwrite: true);

            _logger.LogInformation(
                "Set DayZ resolution to {Width}x{Height} (fullscreen and windowed) in {Path}", width, height, path);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not write DayZ.cfg at {Path}", path);
            return false;
        }
    }

    /// <summary>
    /// Read DayZ's configured resolution and compare it with what the display can actually do.
    /// </summary>
    public VideoConfigCheck Check(string profileDirectory, DisplayModeService displays)
    {
        // Config, current mode and mode list are fetched fresh on every call, so nothing here is
        // cached between checks.
        var configured = Read(profileDirectory);
        var current = displays.GetCurrent();
        var available = displays.GetAvailable();

        // A config without a usable resolution is reported as Configured null and available, so
        // NeedsAttention stays false.
        if (configured is null || !configured.HasResolution)
        {
            // Nothing to be unavailable. DayZ will use its own default.
            return new VideoConfigCheck(null, current, IsAvailable: true, Suggested: current);
        }

        // Availability is an exact width and height match on the fullscreen pair (Width/Height),
        // not on the effective window size.
        var isAvailable = available.Any(m => m.Width == configured.Width && m.Height == configured.Height);
        // When the configured size matches a mode, that size is suggested back unchanged.
        // Otherwise DisplayModeService.NearestAvailable picks the replacement.
        var suggested = isAvailable
            ? new DisplayMode(configured.Width, configured.Height)
            : DisplayModeService.NearestAvailable(available, configured.Width, configured.Height);

        // A mismatch is only logged here; changing the config is left to a separate Write call.
        if (!isAvailable)
        {
            // The configured resolution is one the display cannot show.
            _logger.LogWarning(
                "DayZ is set to {Configured}, which this display cannot show (current {Current}). Suggesting {Suggested}.",
                configured, current, suggested);
        }

        return new VideoConfigCheck(configured, current, isAvailable, suggested);
    }

    /// <summary>
    /// Returns the first matching value, or null when the key is absent, lacks the trailing
    /// semicolon or does not fit in an int. For example, "resolution_w = 1920;" gives 1920 for key
    /// "Resolution_W", because matching ignores case and spaces.
    /// </summary>
    private static int? ReadInt(string text, string key)
    {
        // Anchored to the start of a line so another key that merely ends
        // in the same word does not match.
        var match = Regex.Match(text, @"^\s*" + Regex.Escape(key) + @"\s*=\s*(-?\d+)\s*;", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Replaces the first line whose key matches and rewrites it in the normalized form Key=Value;.
    /// Later duplicates of the same key are left untouched.
    /// </summary>
    private static void Upsert(List<string> lines, string key, string value)
    {
        // Requiring "=" right after the key (spaces allowed) keeps "Resolution_W" from matching a
        // longer key that merely starts with it.
        var pattern = new Regex(@"^\s*" + Regex.Escape(key) + @"\s*=", RegexOptions.IgnoreCase);
        for (var i = 0; i < lines.Count; i++)
        {
            if (pattern.IsMatch(lines[i]))
            {
                lines[i] = $"{key}={value};";
                return;
            }
        }

        // Not present yet. DayZ writes its keys as Key=Value;
        lines.Add($"{key}={value};");
    }

}
