/*
 * Applies either a built-in light or dark theme with an accent, through the ControlzEx
 * ThemeManager, or a custom theme loaded from .zmb files in a per-user themes folder. In both
 * cases it then writes brushes into Application.Current.Resources under MahApps keys and the app's
 * own keys such as BackgroundBrush and TextBrush. InitializeAsync reads the stored settings and
 * routes to ApplyThemeAsync, or to LoadCustomThemeAsync and then ApplyCustomThemeAsync, falling
 * back to Dark.Blue. The two apply methods share _isCustomTheme and _currentCustomTheme, which
 * GetCurrentThemeAsync reads back. Each apply method saves settings and then raises ThemeChanged,
 * and every method that touches resources relies on a running WPF Application.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Models;
using ControlzEx.Theming;
using MahApps.Metro.Controls;
using Theme = PelleZa.Data.Models.Theme;

namespace PelleZa.Services.UI;

/// <summary>
/// Service for managing application themes (Light/Dark) and accent colors with custom theme support.
/// </summary>
public class ThemeService : IThemeService
{
    private readonly ILogger<ThemeService> _logger;
    private readonly IConfiguration _configuration;
    private readonly SettingsService _settingsService;
    private readonly IThemeImportExportService _importExportService;
    /// <summary>
    /// Set once in the constructor; LoadCustomThemeAsync and GetAvailableCustomThemesAsync both
    /// resolve .zmb files only inside this folder.
    /// </summary>
    private readonly string _themesDirectory;
    
    /// <summary>
    /// Written together with _isCustomTheme: ApplyThemeAsync clears both, and ApplyCustomThemeAsync
    /// sets both before it changes any resources.
    /// </summary>
    private Theme? _currentCustomTheme;
    private bool _isCustomTheme;

    /// <summary>
    /// Event raised when theme changes.
    /// </summary>
    public event EventHandler<ThemeChangedEventArgs>? ThemeChanged;

    /// <summary>
    /// Constructor for ThemeService.
    /// </summary>
    public ThemeService(
        ILogger<ThemeService> logger, 
        IConfiguration configuration,
        SettingsService settingsService,
        IThemeImportExportService importExportService)
    {
        // Every dependency is required; a null argument fails construction immediately rather than
        // at the first theme call.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _importExportService = importExportService ?? throw new ArgumentNullException(nameof(importExportService));
        
        // Initialize themes directory
        var pelleZaAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MineVo", "PelleZa");
        // Resolves to LocalApplicationData\MineVo\PelleZa\themes for the current user.
        _themesDirectory = Path.Combine(pelleZaAppData, "themes");
        
        try
        {
            // CreateDirectory does nothing when the folder already exists; if it fails, the error
            // is only logged and the service is still built, which is why
            // GetAvailableCustomThemesAsync checks that the folder exists.
            Directory.CreateDirectory(_themesDirectory);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create themes directory: {Directory}", _themesDirectory);
        }
    }

    /// <summary>
    /// Initialize theme from settings.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            // Reads the same keys that the apply methods write; the second argument is the default
            // passed for each setting.
            var themeName = await _settingsService.GetOrCreateSettingAsync("Theme:Name", "Dark", "Current theme name");
            
            var accentName = await _settingsService.GetOrCreateSettingAsync("Theme:Accent", "Blue", "Current accent color");
            
            // Check if we're using a custom theme
            var isCustomTheme = await _settingsService.GetOrCreateSettingAsync("Theme:IsCustom", "false", "Whether using custom theme");
            
            // A value that does not parse as a boolean, for example "yes", counts as false and
            // takes the standard-theme path below.
            if (bool.TryParse(isCustomTheme, out var isCustom) && isCustom)
            {
                // Theme:CustomName is written only by ApplyCustomThemeAsync, so an empty value
                // means no custom theme was ever saved.
                var customThemeName = await _settingsService.GetOrCreateSettingAsync("Theme:CustomName", "", "Custom theme name");
                
                if (!string.IsNullOrEmpty(customThemeName))
                {
                    // LoadCustomThemeAsync returns quietly when the file is missing or cannot be
                    // read, so success is detected by the flag rather than by an exception.
                    await LoadCustomThemeAsync(customThemeName);
                    // At startup the flag is false, and only ApplyCustomThemeAsync sets it true,
                    // so false here means the custom theme was never applied.
                    if (!_isCustomTheme)
                    {
                        // Custom theme file missing or unreadable, falling back to standard theme
                        await ApplyThemeAsync("Dark", "Blue", false);
                    }
                }
                else
                {
                    // Custom theme flag set but no name found, falling back to standard theme
                    await ApplyThemeAsync("Dark", "Blue", false);
                }
            }
            else
            {
                // savePreference is false so startup does not rewrite the settings it has just
                // read.
                await ApplyThemeAsync(themeName, accentName, false);
            }
            
            // Logs the standard name and accent settings, even when a custom theme or the
            // Dark.Blue fallback was applied instead.
            _logger.LogInformation("Theme service initialized with theme: {Theme}, accent: {Accent}", themeName, accentName);
        }
        catch (Exception ex)
        {
            // If the fallback call below also throws, the exception leaves InitializeAsync,
            // because ApplyThemeAsync rethrows after logging.
            _logger.LogError(ex, "Failed to initialize theme service");
            await ApplyThemeAsync("Dark", "Blue", false);
        }
    }

    /// <summary>
    /// Recursively invalidates visual state for an element and its children.
    /// </summary>
    private void InvalidateChildren(FrameworkElement element)
    {
        // Returns early on null so the recursive calls below need no null checks of their own.
        if (element == null) return;
        
        // Marks the element for re-render, re-arrange and re-measure, so resource changes show up
        // on the next layout pass.
        element.InvalidateVisual();
        element.InvalidateArrange();
        element.InvalidateMeasure();
        
        // Handle different container types
        if (element is Panel panel)
        {
            // OfType skips children that are not FrameworkElements, such as plain UIElements,
            // instead of failing on the cast.
            foreach (var child in panel.Children.OfType<FrameworkElement>())
            {
                InvalidateChildren(child);
            }
        }
        else if (element is ContentControl contentControl && contentControl.Content is FrameworkElement contentChild)
        {
            // Descends only when Content is itself an element; data objects shown through
            // templates are not walked.
            InvalidateChildren(contentChild);
        }
        else if (element is ItemsControl itemsControl)
        {
            // ContainerFromItem returns null for items whose containers have not been generated,
            // for example virtualized rows that are off screen, so those are skipped.
            foreach (var item in itemsControl.Items)
            {
                if (itemsControl.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement container)
                {
                    InvalidateChildren(container);
                }
            }
        }
    }

    /// <summary>
    /// Apply a predefined theme.
    /// </summary>
    public async Task ApplyThemeAsync(string themeName, string accentName, bool savePreference = true)
    {
        try
        {
            // Clears the custom state first, so GetCurrentThemeAsync reports a standard theme even
            // if a later step throws.
            _isCustomTheme = false;
            _currentCustomTheme = null;

            // Construct the full theme name
            var fullThemeName = $"{themeName}.{accentName}";
            
            // Get the theme
            var theme = ThemeManager.Current.GetTheme(fullThemeName);
            // GetTheme returns null when no theme is registered under the exact key, for example
            // "dark.blue" typed in lower case.
            if (theme == null)
            {
                // Fallback to a default theme
                _logger.LogWarning("Theme {ThemeKey} not found, trying to find available theme", fullThemeName);
                // A second, case-insensitive search over base scheme and accent, so "dark" with
                // "blue" still finds Dark.Blue.
                theme = ThemeManager.Current.Themes.FirstOrDefault(t => 
                    t.BaseColorScheme.Equals(themeName, StringComparison.OrdinalIgnoreCase) && 
                    t.ColorScheme.Equals(accentName, StringComparison.OrdinalIgnoreCase));
                
                if (theme == null)
                {
                    // The last fallback; an unknown name and accent pair ends up as Dark.Blue,
                    // while the saved settings and the event still carry the requested names.
                    theme = ThemeManager.Current.GetTheme("Dark.Blue");
                    _logger.LogWarning("Using fallback theme: Dark.Blue");
                }
            }

            // Apply the theme
            ThemeManager.Current.ChangeTheme(Application.Current, theme!);
            
            // Explicitly update MahApps colors for the metro window and invalidate visual state
            if (theme != null)
            {
                // The as cast leaves null when the resource is missing or is not a
                // SolidColorBrush, and in that case the accent keys and the window refresh are
                // skipped.
                var accentBrush = theme.Resources["MahApps.Brushes.Accent"] as SolidColorBrush;
                if (accentBrush != null)
                {
                    // The same brush instance is shared by all four accent keys.
                    Application.Current.Resources["MahApps.Brushes.Accent"] = accentBrush;
                    Application.Current.Resources["MahApps.Brushes.Highlight"] = accentBrush;
                    Application.Current.Resources["MahApps.Brushes.WindowTitle.Color"] = accentBrush;
                    Application.Current.Resources["AccentBrush"] = accentBrush;
                    // The hover colour lightens each channel by 20 and clamps at 255: an accent of
                    // (27, 161, 240) becomes (47, 181, 255), and the alpha is kept.
                    Application.Current.Resources["AccentHoverBrush"] = new SolidColorBrush(Color.FromArgb(
                        accentBrush.Color.A,
                        (byte)Math.Min(255, accentBrush.Color.R + 20),
                        (byte)Math.Min(255, accentBrush.Color.G + 20),
                        (byte)Math.Min(255, accentBrush.Color.B + 20)));
                    
                    // Force UI refresh by invalidating all visual elements
                    var appResourcesForRefresh = Application.Current.Resources;
                    // Dispatcher.Invoke runs the refresh on the UI thread at Loaded priority and
                    // returns only after the delegate has finished.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        foreach (Window window in Application.Current.Windows)
                        {
                            // Windows whose Content is not a FrameworkElement are not refreshed.
                            if (window.Content is FrameworkElement content)
                            {
                                content.InvalidateVisual();
                                content.InvalidateArrange();
                                content.InvalidateMeasure();
                                
                                // Special handling for MahApps controls
                                if (window is MetroWindow metroWindow)
                                {
                                    // Force refresh the title bar and border colors
                                    var backgroundBrush = appResourcesForRefresh["MahApps.Brushes.Control.Background"] as Brush;
                                    if (backgroundBrush != null)
                                    {
                                        // Reads the background brush from application resources at
                                        // the moment of the refresh and assigns it directly to the
                                        // MetroWindow.
                                        metroWindow.Background = backgroundBrush;
                                    }
                                }
                                
                                // Recursively invalidate child elements
                                InvalidateChildren(content);
                            }
                        }
                    }, System.Windows.Threading.DispatcherPriority.Loaded);
                }

                // Update application resources for manual theming
                var appResources = Application.Current.Resources;
                // Update theme-specific brushes using MahApps keys
                SolidColorBrush background, surface, textPrimary, textSecondary, borderColor;

                // Any theme name other than "Light", in any letter case, gets the dark palette,
                // including names that matched no registered theme.
                if (themeName.Equals("Light", StringComparison.OrdinalIgnoreCase))
                {
                    background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
                    surface = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF5F5F5"));
                    textPrimary = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF000000"));
                    textSecondary = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF666666"));
                    borderColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFCCCCCC"));
                }
                else // Dark theme
                {
                    background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF1E1E1E"));
                    surface = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2D2D30"));
                    textPrimary = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
                    textSecondary = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFCCCCCC"));
                    borderColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF555555"));
                }

                // Set both the custom keys and MahApps keys for complete coverage
                appResources["BackgroundBrush"] = background;
                appResources["SurfaceBrush"] = surface;
                // The surface hover brush lightens each channel by 15 with the same clamp, so a
                // channel of 250 becomes 255 instead of wrapping past the byte range.
                appResources["SurfaceHoverBrush"] = new SolidColorBrush(Color.FromArgb(surface.Color.A, (byte)Math.Min(255, surface.Color.R + 15), (byte)Math.Min(255, surface.Color.G + 15), (byte)Math.Min(255, surface.Color.B + 15)));
                appResources["TextBrush"] = textPrimary;
                appResources["TextSecondaryBrush"] = textSecondary;
                appResources["BorderBrush"] = borderColor;

                // Also set the MahApps standard keys for complete coverage
                appResources["MahApps.Brushes.Control.Background"] = background;
                appResources["MahApps.Brushes.Window.Background"] = background;
                appResources["MahApps.Brushes.Text"] = textPrimary;
                appResources["MahApps.Brushes.Text.Disabled"] = textSecondary;
                appResources["MahApps.Brushes.Border"] = borderColor;
            }

            // Save theme preference only if requested (not during initialization)
            if (savePreference)
            {
                // Only these three keys are written; Theme:CustomName keeps its old value, and
                // InitializeAsync ignores it because IsCustom is now "false".
                await _settingsService.SetSettingAsync("Theme:Name", themeName, "Current theme name");
                await _settingsService.SetSettingAsync("Theme:Accent", accentName, "Current accent color");
                await _settingsService.SetSettingAsync("Theme:IsCustom", "false", "Whether using custom theme");
            }

            // Notify of theme change
            ThemeChanged?.Invoke(this, new ThemeChangedEventArgs(themeName, accentName, false, null));
            
            // Reached only after the settings have been saved and ThemeChanged has fired.
            _logger.LogInformation("Applied theme: {Theme}, accent: {Accent}", themeName, accentName);
        }
        catch (Exception ex)
        {
            // Rethrows after logging, so callers such as InitializeAsync see the failure.
            _logger.LogError(ex, "Failed to apply theme: {Theme}, accent: {Accent}", themeName, accentName);
            throw;
        }
    }

    /// <summary>
    /// Load and apply a custom theme from a .zmb file.
    /// </summary>
    public async Task LoadCustomThemeAsync(string themeName)
    {
        try
        {
            // The file name is the theme name plus .zmb, so "Ocean" maps to themes\Ocean.zmb.
            var themePath = Path.Combine(_themesDirectory, $"{themeName}.zmb");
            
            // A missing file only logs a warning and returns without touching any state, and
            // callers check _isCustomTheme to notice this.
            if (!File.Exists(themePath))
            {
                _logger.LogWarning("Custom theme file not found: {Path}", themePath);
                return;
            }
            
            var theme = await _importExportService.LoadThemeAsync(themePath);
            
            // A null result from the loader is handled like a missing file: warn and return.
            if (theme == null)
            {
                _logger.LogWarning("Failed to load custom theme: {Name}", themeName);
                return;
            }
            
            await ApplyCustomThemeAsync(theme);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load custom theme: {Name}", themeName);
            // Exceptions from loading or applying are logged here and then passed on to the
            // caller.
            throw;
        }
    }

    /// <summary>
    /// Apply a custom theme object.
    /// </summary>
    public async Task ApplyCustomThemeAsync(Theme theme)
    {
        try
        {
            // Set before any resource work, so GetCurrentThemeAsync already reports this theme
            // while it is being applied.
            _isCustomTheme = true;
            _currentCustomTheme = theme;

            // Apply custom theme by overriding the base theme's resources
            var baseTheme = theme.IsDark ? ThemeManager.Current.GetTheme("Dark.Blue") : ThemeManager.Current.GetTheme("Light.Blue");
            // Resets to Dark.Blue or Light.Blue according to IsDark, so every resource that no
            // token overrides keeps that base theme's value.
            ThemeManager.Current.ChangeTheme(Application.Current, baseTheme!);
            
            var appResources = Application.Current.Resources;
            
            // Apply color tokens from the custom theme
            foreach (var colorToken in theme.ColorTokens ?? new Dictionary<string, string>())
            {
                try
                {
                    // ConvertFromString throws on a value it cannot parse; the catch below skips
                    // that one token and keeps applying the rest.
                    var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorToken.Value));
                    
                    // Map theme color tokens to WPF resources
                    appResources[colorToken.Key] = brush;
                    
                    // Also update MahApps-specific resources
                    switch (colorToken.Key)
                    {
                        // Both BackgroundBrush and SurfaceBrush write
                        // MahApps.Brushes.Control.Background, so whichever of the two tokens is
                        // enumerated later wins.
                        case "BackgroundBrush":
                            appResources["MahApps.Brushes.Control.Background"] = brush;
                            appResources["MahApps.Brushes.Window.Background"] = brush;
                            break;
                        case "SurfaceBrush":
                            appResources["MahApps.Brushes.Control.Background"] = brush;
                            break;
                        case "TextBrush":
                            appResources["MahApps.Brushes.Text"] = brush;
                            break;
                        case "TextSecondaryBrush":
                            appResources["MahApps.Brushes.Text.Disabled"] = brush;
                            break;
                        case "BorderBrush":
                            appResources["MahApps.Brushes.Border"] = brush;
                            break;
                    }
                    
                    // Logs each token that was applied at debug level, which shows what actually
                    // reached the resources.
                    _logger.LogDebug("Applied color token: {Key} = {Value}", colorToken.Key, colorToken.Value);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to apply color token {Key} with value {Value}", colorToken.Key, colorToken.Value);
                }
            }
            
            // Apply style overrides
            if (theme.StyleOverrides.TryGetValue("MahApps.Accent", out var mahappsAccent))
            {
                // A MahApps.Accent style override takes precedence over the AccentBrush token and
                // also overwrites the AccentBrush key that the token loop set.
                try
                {
                    var accentBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(mahappsAccent));
                    appResources["MahApps.Brushes.Accent"] = accentBrush;
                    appResources["MahApps.Brushes.Highlight"] = accentBrush;
                    appResources["MahApps.Brushes.WindowTitle.Color"] = accentBrush;
                    appResources["AccentBrush"] = accentBrush;
                    // Derives the accent hover brush in the same way as ApplyThemeAsync, +20 per
                    // channel clamped at 255.
                    appResources["AccentHoverBrush"] = new SolidColorBrush(Color.FromArgb(
                        accentBrush.Color.A,
                        (byte)Math.Min(255, accentBrush.Color.R + 20),
                        (byte)Math.Min(255, accentBrush.Color.G + 20),
                        (byte)Math.Min(255, accentBrush.Color.B + 20)));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to apply MahApps accent color: {Color}", mahappsAccent);
                }
            }
            else if (theme.ColorTokens?.TryGetValue("AccentBrush", out var fallbackAccentColor) == true)
            {
                // If no MahApps accent override, map AccentBrush to MahApps Accent
                try
                {
                    // AccentBrush was already written by the token loop, so only the three MahApps
                    // keys are set here; AccentHoverBrush is not derived on this path.
                    var accentBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallbackAccentColor));
                    appResources["MahApps.Brushes.Accent"] = accentBrush;
                    appResources["MahApps.Brushes.Highlight"] = accentBrush;
                    appResources["MahApps.Brushes.WindowTitle.Color"] = accentBrush;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to apply AccentBrush to MahApps resources: {Color}", fallbackAccentColor);
                }
            }
            
            // Force UI refresh to emulate manual restart
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Refreshes only each window's top-level content; unlike ApplyThemeAsync, it does
                // not call InvalidateChildren.
                foreach (Window window in Application.Current.Windows)
                {
                    if (window.Content is FrameworkElement content)
                    {
                        content.InvalidateVisual();
                        content.InvalidateArrange();
                        content.InvalidateMeasure();
                        
                        // Special handling for MahApps controls
                        if (window is MetroWindow metroWindow)
                        {
                            // Force refresh the title bar and border colors
                            var backgroundBrush = appResources["MahApps.Brushes.Control.Background"] as Brush;
                            if (backgroundBrush != null)
                            {
                                // Uses the Control.Background value as it stands after the token
                                // loop, so the last background or surface token applied decides
                                // it.
                                metroWindow.Background = backgroundBrush;
                            }
                        }
                    }
                }
            }, System.Windows.Threading.DispatcherPriority.Loaded);
            
            // Save theme preference
            await _settingsService.SetSettingAsync("Theme:Name", theme.Name, "Current theme name");
            // Theme:Name holds the custom theme's name and Theme:Accent is left as it was;
            // InitializeAsync looks at IsCustom and CustomName before either of them.
            await _settingsService.SetSettingAsync("Theme:IsCustom", "true", "Whether using custom theme");
            await _settingsService.SetSettingAsync("Theme:CustomName", theme.Name, "Custom theme name");
            
            // Notify of theme change
            ThemeChanged?.Invoke(this, new ThemeChangedEventArgs(theme.Name, "Custom", true, theme));
            
            // Logged only after the settings have been saved and the event has been raised.
            _logger.LogInformation("Applied custom theme: {Name}", theme.Name);
        }
        catch (Exception ex)
        {
            // Rethrown after logging; _isCustomTheme stays true, because it was set before the
            // failing step.
            _logger.LogError(ex, "Failed to apply custom theme: {Name}", theme.Name);
            throw;
        }
    }

    /// <summary>
    /// Get the current theme name.
    /// </summary>
    public async Task<(string themeName, string accentName, bool isCustom, Theme? customTheme)> GetCurrentThemeAsync()
    {
        // Both checks are needed: the custom branch is taken only when the flag is set and a theme
        // object is held.
        if (_isCustomTheme && _currentCustomTheme != null)
        {
            return (_currentCustomTheme.Name, "Custom", true, _currentCustomTheme);
        }
        
        var currentTheme = ThemeManager.Current.DetectTheme(Application.Current);
        // Splits the detected name at its dots, so "Light.Orange" gives "Light"; when no theme is
        // detected, the result is "Dark".
        var themeName = currentTheme?.Name?.Split('.')[0] ?? "Dark";
        // A detected name without a dot falls back to "Blue" for the accent.
        var accentName = currentTheme?.Name?.Split('.').Length > 1 ? currentTheme.Name.Split('.')[1] : "Blue";
        
        return (themeName, accentName, false, null);
    }

    /// <summary>
    /// Get available theme names.
    /// </summary>
    public async Task<IEnumerable<string>> GetAvailableThemesAsync()
    {
        // A fixed list that completes synchronously; it does not depend on what ThemeManager has
        // registered.
        return new[] { "Light", "Dark" };
    }

    /// <summary>
    /// Get available accent names.
    /// </summary>
    public async Task<IEnumerable<string>> GetAvailableAccentsAsync()
    {
        // Keeps names that start with "Dark." or "Light." and takes the part after the first dot,
        // so Dark.Red and Light.Red both give "Red", which Distinct then merges.
        return ThemeManager.Current.Themes
            .Where(t => t.Name.StartsWith("Dark.") || t.Name.StartsWith("Light."))
            .Select(t => t.Name.Split('.').Length > 1 ? t.Name.Split('.')[1] : t.Name)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Get all custom themes available in the themes folder.
    /// </summary>
    public async Task<IEnumerable<Theme>> GetAvailableCustomThemesAsync()
    {
        // Returned empty when the folder does not exist or cannot be listed.
        var themes = new List<Theme>();
        
        if (!Directory.Exists(_themesDirectory))
        {
            return themes;
        }
        
        try
        {
            // Matches .zmb files in the top folder only; subfolders are not searched.
            var themeFiles = Directory.GetFiles(_themesDirectory, "*.zmb");
            
            foreach (var file in themeFiles)
            {
                try
                {
                    // Each file is loaded in full; a file that throws or returns null is skipped,
                    // so one bad file does not hide the others.
                    var theme = await _importExportService.LoadThemeAsync(file);
                    if (theme != null)
                    {
                        themes.Add(theme);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to load theme metadata from: {File}", file);
                }
            }
        }
        catch (Exception ex)
        {
            // An enumeration failure is logged and the themes collected so far, usually none, are
            // returned instead of an exception.
            _logger.LogError(ex, "Failed to enumerate custom themes");
        }
        
        return themes;
    }
}

/// <summary>
/// Event arguments for theme change events.
/// </summary>
public class ThemeChangedEventArgs : EventArgs
{
    /// <summary>
    /// Standard themes send a null CustomTheme with the real accent name; custom themes send
    /// "Custom" as the accent along with the theme object.
    /// </summary>
    public string ThemeName { get; }
    public string AccentName { get; }
    public bool IsCustom { get; }
    public Theme? CustomTheme { get; }
    
    public ThemeChangedEventArgs(string themeName, string accentName, bool isCustom, Theme? customTheme)
    {
        ThemeName = themeName;
        AccentName = accentName;
        IsCustom = isCustom;
        CustomTheme = customTheme;
    }
}
