/*
 * Compares a theme's colour tokens with the brush keys the built-in themes set
 * (ThemeService.ApplyBaseTokens): a custom theme that lacks one leaves that brush as the previous
 * theme painted it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelleZa.Data.Models;

namespace PelleZa.Services.UI;

public class ThemeCompletenessService : IThemeCompletenessService
{
    /// <summary>
    /// Matching is ordinal and case-sensitive: a theme key "backgroundBrush" does not fill
    /// "BackgroundBrush", so it is reported both as missing and as extra.
    /// </summary>
    private static readonly IReadOnlySet<string> DefaultColorTokens = new HashSet<string>(StringComparer.Ordinal)
    {
        "BackgroundBrush", "SurfaceBrush", "SurfaceElevatedBrush", "SurfaceHoverBrush", "SurfacePressedBrush",
        "SurfaceSelectedBrush", "SurfaceSelectedHoverBrush",
        "TextBrush", "TextSecondaryBrush", "TextTertiaryBrush", "TextDisabledBrush",
        "BorderBrush", "BorderHoverBrush", "BorderFocusedBrush",
        "WindowSurfaceBrush", "WindowTitleBarBrush", "WindowTitleBarInactiveBrush", "WindowBorderBrush",
        "WindowChromeGlyphBrush", "WindowChromeButtonHoverBrush", "WindowChromeButtonPressedBrush",
        "WindowChromeCloseHoverBrush", "WindowChromeClosePressedBrush",
        "PrimaryBrush", "PrimaryHoverBrush", "PrimaryPressedBrush",
        "AccentBrush", "AccentHoverBrush", "AccentPressedBrush", "AccentForegroundBrush",
        "SecondaryBrush", "SecondaryHoverBrush", "SecondaryPressedBrush",
        "SuccessBrush", "SuccessHoverBrush", "SuccessPressedBrush",
        "WarningBrush", "WarningHoverBrush", "WarningPressedBrush",
        "DangerBrush", "DangerHoverBrush", "DangerPressedBrush",
        "InfoBrush", "InfoHoverBrush", "InfoPressedBrush",
        "ConnectionStatusDisconnectedBrush", "ConnectionStatusConnectingBrush",
        "ConnectionStatusConnectedBrush", "ConnectionStatusErrorBrush"
    };

    /// <summary>
    /// Returns the shared static set itself, the same instance on every call.
    /// </summary>
    public IReadOnlySet<string> GetDefaultColorTokens() => DefaultColorTokens;

    /// <summary>
    /// A null theme or null ColorTokens is treated as an empty map, so every default key is
    /// reported missing, ProvidedTokens is 0 and IsComplete is false.
    /// </summary>
    public ThemeCompletenessReport AnalyzeTheme(Theme theme)
    {
        // Blank values count as missing: they cannot be applied.
        var provided = (theme?.ColorTokens ?? new Dictionary<string, string>())
            .Where(t => !string.IsNullOrWhiteSpace(t.Value))
            .Select(t => t.Key)
            .ToHashSet(StringComparer.Ordinal);

        // Ordinal sorting keeps the report order stable across runs and cultures.
        var missing = DefaultColorTokens.Where(k => !provided.Contains(k)).OrderBy(k => k, StringComparer.Ordinal).ToList();
        // ProvidedTokens counts only default keys, never extras. For example, a theme with every
        // default key, one of them blank, plus "FooBrush" gives one missing key, ExtraTokens
        // ["FooBrush"], ProvidedTokens equal to TotalTokens minus 1, and IsComplete false.
        return new ThemeCompletenessReport
        {
            IsComplete = missing.Count == 0,
            MissingTokens = missing,
            ExtraTokens = provided.Where(k => !DefaultColorTokens.Contains(k)).OrderBy(k => k, StringComparer.Ordinal).ToList(),
            TotalTokens = DefaultColorTokens.Count,
            ProvidedTokens = DefaultColorTokens.Count - missing.Count
        };
    }
}
