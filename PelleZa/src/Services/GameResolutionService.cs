/*
 * Keeps the player's preferred screen resolution as two numeric settings and, at launch, turns it
 * into the mode written to a profile's video configuration. GetChosenAsync and SetChosenAsync read
 * and write the pair, with zero meaning no preference. ApplyToProfileAsync takes the chosen mode
 * or else the display's current one, and snaps it to the nearest offered mode when the display
 * does not list it. It then passes width, height and the windowed flag to the video config writer.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PelleZa.Services;

/// <summary>
/// The resolution the launcher should run the game at.
/// </summary>
/// <remarks>
/// A missing or zero setting means no preference; the display's current resolution is used.
/// Width and height are stored as two separate settings.
/// </remarks>
public sealed class GameResolutionService
{
    /// <summary>
    /// A missing value reads as "0", which counts as no choice.
    /// </summary>
    public const string WidthKey = "Video.ResolutionWidth";
    public const string HeightKey = "Video.ResolutionHeight";

    private readonly SettingsService _settings;
    private readonly DayZVideoConfigService _videoConfig;
    private readonly DisplayModeService _displays;
    private readonly ILogger<GameResolutionService> _logger;

    public GameResolutionService(
        SettingsService settings,
        DayZVideoConfigService videoConfig,
        DisplayModeService displays,
        ILogger<GameResolutionService> logger)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _videoConfig = videoConfig ?? throw new ArgumentNullException(nameof(videoConfig));
        _displays = displays ?? throw new ArgumentNullException(nameof(displays));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>The chosen resolution, or <see langword="null"/> when there is no valid one.</summary>
    public async Task<DisplayMode?> GetChosenAsync()
    {
        var width = await _settings.GetSettingAsync(WidthKey, "0");
        var height = await _settings.GetSettingAsync(HeightKey, "0");

        // Both values must parse and be positive; for example, "1920" with "0" gives null, so a
        // half-set pair counts as no choice.
        return int.TryParse(width, out var w) && int.TryParse(height, out var h) && w > 0 && h > 0
            ? new DisplayMode(w, h)
            : null;
    }

    /// <summary>Stores the chosen resolution; <see langword="null"/> or zero means the display's.</summary>
    public async Task SetChosenAsync(DisplayMode? mode)
    {
        // A null mode stores "0" in both keys, which GetChosenAsync reads back as null.
        var width = mode?.Width ?? 0;
        await _settings.SetSettingAsync(WidthKey, width.ToString(), "Game resolution width");

        var height = mode?.Height ?? 0;
        await _settings.SetSettingAsync(HeightKey, height.ToString(), "Game resolution height");

        _logger.LogInformation("Game resolution set to {Mode}", mode?.ToString() ?? "the display's current");
    }

    /// <summary>
    /// Resolves the resolution for this launch and writes it into the profile's DayZ.cfg.
    /// Returns the mode written, or <see langword="null"/> when none could be determined —
    /// in which case DayZ.cfg is left alone.
    /// </summary>
    public async Task<DisplayMode?> ApplyToProfileAsync(string profileDirectory, bool? windowed = null)
    {
        // A blank profile directory returns null before any setting or display is read.
        if (string.IsNullOrWhiteSpace(profileDirectory))
        {
            return null;
        }

        // The stored choice wins; the display's current mode is read only when there is none.
        var mode = await GetChosenAsync() ?? _displays.GetCurrent();
        if (mode is null)
        {
            _logger.LogDebug("No resolution chosen and the display could not be read; leaving DayZ.cfg alone");
            return null;
        }

        // A pick that this display does not offer is snapped to the nearest offered mode.
        var offered = _displays.GetOfferable();
        // An empty offered list skips snapping, and the mode is used as it is.
        if (offered.Count > 0 && !offered.Contains(mode))
        {
            var fallback = DisplayModeService.NearestAvailable(offered, mode.Width, mode.Height);
            _logger.LogWarning(
                "Chosen resolution {Chosen} is not one DayZ will use on this display; using {Fallback} instead",
                mode, fallback);
            mode = fallback;
        }

        // Null is also returned when the writer reports failure, so a non-null result always means
        // the mode was written.
        return mode is not null && _videoConfig.Write(profileDirectory, mode.Width, mode.Height, windowed)
            ? mode
            : null;
    }
}
