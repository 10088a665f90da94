/*
 * Drives the application's colour scheme by writing SolidColorBrush entries into the WPF
 * application resource dictionary. The brushes come either from a fixed light/dark token set
 * tinted with one of nine accent colours, or from a loaded custom theme's own token map. Both
 * paths then set a DWM system backdrop on every open window, force each window's content to
 * re-layout and redraw, persist the choice through SettingsService and raise ThemeChanged.
 * InitializeAsync reads the stored settings at startup and routes to ApplyThemeAsync or
 * LoadCustomThemeAsync. The fields _isCustomTheme and _currentCustomTheme are the only in-memory
 * record of what is applied, and GetCurrentThemeAsync consults them before stored settings.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using ApplicationServices = System.Windows.Application;
using PelleZa.Data.Models;
using PelleZa.Services.Export;

namespace PelleZa.Services.UI
{
    /// <summary>
    /// Theme service implementation for managing application themes
    /// Provides 11 custom premium colors: Blue, Teal, Green, Orange, Red, Pink, Purple, Yellow, Gray + White (Light) + Black (Dark)
    /// </summary>
    public class ThemeService : IThemeService
    {
        /// <summary>
        /// Values handed as integers to DwmSetWindowAttribute; ApplyBackdrop parses a style string
        /// into this enum case-insensitively, so "mica" and "Mica" both map to Mica.
        /// </summary>
        private enum SystemBackdropType
        {
            None = 1,
            Mica = 2,
            Acrylic = 3,
            Tabbed = 4
        }

        /// <summary>
        /// Only the single attribute that the backdrop call sets is declared here.
        /// </summary>
        private enum DWMWINDOWATTRIBUTE
        {
            DWMWA_SYSTEMBACKDROP_TYPE = 38
        }

        /// <summary>
        /// Native call used by ApplyBackdrop; the value is passed by reference along with its byte
        /// size.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true, SetLastError = false)]
        private static extern int DwmSetWindowAttribute(nint hwnd, DWMWINDOWATTRIBUTE attribute, ref int value, int size);

        /// <summary>
        /// Keys compare case-insensitively, so an accent stored as "green" still resolves; any name
        /// not found here falls back to the Blue entry in ApplyThemeAsync. GetAvailableAccentsAsync
        /// exposes these nine keys in alphabetical order.
        /// </summary>
        private static readonly Dictionary<string, Color> AccentPalette = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Blue"] = (Color)ColorConverter.ConvertFromString("#FF0078D4"),
            ["Teal"] = (Color)ColorConverter.ConvertFromString("#FF17A2B8"),
            ["Green"] = (Color)ColorConverter.ConvertFromString("#FF28A745"),
            ["Orange"] = (Color)ColorConverter.ConvertFromString("#FFFF8C00"),
            ["Red"] = (Color)ColorConverter.ConvertFromString("#FFDC3545"),
            ["Pink"] = (Color)ColorConverter.ConvertFromString("#FFE83E8C"),
            ["Purple"] = (Color)ColorConverter.ConvertFromString("#FF6F42C1"),
            ["Yellow"] = (Color)ColorConverter.ConvertFromString("#FFFFC107"),
            ["Gray"] = (Color)ColorConverter.ConvertFromString("#FF6C757D")
        };

        private readonly ILogger<ThemeService> _logger;
        private readonly IConfiguration _configuration;
        private readonly SettingsService _settingsService;
        private readonly IThemeImportExportService _importExportService;
        /// <summary>
        /// Folder holding *.zmb custom theme files; both LoadCustomThemeAsync and
        /// GetAvailableCustomThemesAsync resolve files here.
        /// </summary>
        private readonly string _themesDirectory;
        /// <summary>
        /// These two fields change together: ApplyCustomThemeAsync sets both, ApplyThemeAsync
        /// clears both.
        /// </summary>
        private Theme? _currentCustomTheme;
        private bool _isCustomTheme;

        /// <summary>
        /// Raised after resources, backdrop, window refresh and any settings writes have finished,
        /// so handlers see the new brushes already in place.
        /// </summary>
        public event EventHandler<ThemeChangedEventArgs>? ThemeChanged;

        public ThemeService(
            ILogger<ThemeService> logger,
            IConfiguration configuration,
            SettingsService settingsService,
            IThemeImportExportService importExportService,
            WelvarenPaths? paths = null)
        {
            // All four dependencies are required; only paths is optional and defaults to a new
            // WelvarenPaths.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _importExportService = importExportService ?? throw new ArgumentNullException(nameof(importExportService));

            var resolvedPaths = paths ?? new WelvarenPaths();
            _themesDirectory = resolvedPaths.ThemesDirectory;
            // A failure here is only logged so the service still constructs;
            // GetAvailableCustomThemesAsync checks the folder exists before listing it.
            try
            {
                Directory.CreateDirectory(_themesDirectory);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create themes directory: {Directory}", _themesDirectory);
            }
        }

        /// <summary>
        /// Initializes the theme service from database settings
        /// </summary>
        public async Task InitializeAsync()
        {
            // Every read passes a default and a description; the built-in path applies with
            // savePreference false so startup does not write back the values it just read.
            try
            {
                // Load theme preference from database
                var themeName = await _settingsService.GetOrCreateSettingAsync(
                    "Theme:Name", "Dark", "Current theme name");
                var accentName = await _settingsService.GetOrCreateSettingAsync(
                    "Theme:Accent", "Blue", "Current accent color");

                // Check if custom theme is active
                var isCustomStr = await _settingsService.GetOrCreateSettingAsync(
                    "Theme:IsCustom", "false", "Whether using custom theme");

                // bool.TryParse accepts "true" in any letter case; any other or unparseable text
                // counts as not custom.
                if (bool.TryParse(isCustomStr, out bool isCustom) && isCustom)
                {
                    // Load custom theme
                    var customThemeName = await _settingsService.GetOrCreateSettingAsync(
                        "Theme:CustomName", "", "Custom theme name");

                    if (!string.IsNullOrEmpty(customThemeName))
                    {
                        await LoadCustomThemeAsync(customThemeName);
                        if (!_isCustomTheme)
                        {
                            // Custom theme file missing or unreadable, falling back to built-in
                            // Dark/Blue without saving it.
                            await ApplyThemeAsync("Dark", "Blue", false);
                        }
                    }
                    else
                    {
                        // Custom mode with an empty stored name falls back to built-in Dark/Blue
                        // without saving it.
                        await ApplyThemeAsync("Dark", "Blue", false); // Fallback
                    }
                }
                else
                {
                    await ApplyThemeAsync(themeName, accentName, false);
                }

                _logger.LogInformation("Theme service initialized with theme: {Theme}, accent: {Accent}",
                    themeName, accentName);
            }
            catch (Exception ex)
            {
                // The fallback also runs with savePreference false; if it fails too,
                // ApplyThemeAsync rethrows and the exception leaves InitializeAsync.
                _logger.LogError(ex, "Failed to initialize theme service");
                // Fallback to default with Blue accent
                await ApplyThemeAsync("Dark", "Blue", false);
            }
        }

        /// <summary>
        /// Applies a theme with accent color (11 total: 9 accents + White + Black)
        /// Triggers immediate UI update via ThemeChanged event
        /// </summary>
        public async Task ApplyThemeAsync(string themeName, string accentName, bool savePreference = true)
        {
            try
            {
                // Custom state is cleared before any resource is written, so GetCurrentThemeAsync
                // stops reporting the custom theme even if a later step throws.
                _isCustomTheme = false;
                _currentCustomTheme = null;

                // Only "Light" (any case) selects the light tokens; "Dark" and every other string
                // give the dark set, while the name itself is still saved and reported unchanged.
                var isLight = themeName.Equals("Light", StringComparison.OrdinalIgnoreCase);
                // An unknown accent name takes Blue's colour, e.g. "Cyan" paints Blue, yet "Cyan"
                // is what gets stored and sent in the event.
                var accentColor = AccentPalette.TryGetValue(accentName, out var color)
                    ? color
                    : AccentPalette["Blue"];

                // Apply all color tokens
                ApplyBaseTokens(isLight, accentColor);
                // Built-in themes always request Mica; windows whose native handle isn't created
                // yet are skipped by ApplyBackdrop.
                ApplyWindowBackdropOverride("Mica");

                // Force UI refresh on all windows
                RefreshAllWindows();

                // Three separate writes, awaited in order; Theme:CustomName is left as it was.
                if (savePreference)
                {
                    await _settingsService.SetSettingAsync("Theme:Name", themeName, "Current theme name");
                    await _settingsService.SetSettingAsync("Theme:Accent", accentName, "Current accent color");
                    await _settingsService.SetSettingAsync("Theme:IsCustom", "false", "Whether using custom theme");
                }

                // Raise event to notify all listening components
                ThemeChanged?.Invoke(this, new ThemeChangedEventArgs(themeName, accentName, false, null));

                _logger.LogInformation("Applied theme: {Theme}, accent: {Accent}", themeName, accentName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to apply theme: {Theme}, accent: {Accent}", themeName, accentName);
                // Rethrows after logging so callers see the failure; resources already written
                // before the failure stay applied.
                throw;
            }
        }

        /// <summary>
        /// Loads and applies a custom theme from file
        /// </summary>
        public async Task LoadCustomThemeAsync(string themeName)
        {
            try
            {
                // The theme name maps directly to a file name, e.g. "Ocean" becomes Ocean.zmb
                // inside _themesDirectory.
                var themePath = Path.Combine(_themesDirectory, $"{themeName}.zmb");

                // A missing file or a null load result only logs a warning and returns, leaving
                // the current theme and state untouched; other exceptions are logged and rethrown.
                if (!File.Exists(themePath))
                {
                    _logger.LogWarning("Custom theme file not found: {Path}", themePath);
                    return;
                }

                var theme = await _importExportService.LoadThemeAsync(themePath);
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
                throw;
            }
        }

        /// <summary>
        /// Applies an already loaded custom theme
        /// </summary>
        public async Task ApplyCustomThemeAsync(Theme theme)
        {
            try
            {
                // State is switched before tokens are applied, so GetCurrentThemeAsync reports
                // this theme from this point on.
                _isCustomTheme = true;
                _currentCustomTheme = theme;

                // Apply all color tokens from custom theme
                if (theme.ColorTokens != null)
                {
                    // Each pair overwrites only its own resource key, so keys the theme doesn't
                    // list keep the brush left by the previous theme.
                    foreach (var token in theme.ColorTokens)
                    {
                        TryApplyColorToken(token.Key, token.Value);
                    }
                }

                // Apply style overrides
                if (theme.StyleOverrides != null)
                {
                    // A missing, empty or whitespace WindowBackdrop entry falls back to Mica;
                    // "None" reaches ApplyWindowBackdropOverride and leaves the windows' backdrop
                    // as is.
                    theme.StyleOverrides.TryGetValue("WindowBackdrop", out var customBackdrop);
                    ApplyWindowBackdropOverride(string.IsNullOrWhiteSpace(customBackdrop) ? "Mica" : customBackdrop);
                }
                else
                {
                    ApplyWindowBackdropOverride("Mica");
                }

                // Force UI refresh on all windows
                RefreshAllWindows();

                // Save custom theme preference
                await _settingsService.SetSettingAsync("Theme:Name", theme.Name, "Current theme name");
                // Together with the Theme:Name write above, these settings are saved on every call
                // since there is no savePreference switch, including when InitializeAsync loads
                // the stored theme; Theme:Accent keeps its old value, which InitializeAsync
                // ignores while Theme:IsCustom is true.
                await _settingsService.SetSettingAsync("Theme:IsCustom", "true", "Whether using custom theme");
                await _settingsService.SetSettingAsync("Theme:CustomName", theme.Name, "Custom theme name");

                // Raise event to notify all listening components
                ThemeChanged?.Invoke(this, new ThemeChangedEventArgs(theme.Name, "Custom", true, theme));

                _logger.LogInformation("Applied custom theme: {Name}", theme.Name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to apply custom theme: {Name}", theme.Name);
                throw;
            }
        }

        /// <summary>
        /// Gets the currently applied theme and accent
        /// </summary>
        public async Task<(string ThemeName, string AccentName, bool IsCustomTheme, Theme? CustomTheme)> GetCurrentThemeAsync()
        {
            // In-memory custom state wins; both fields must be set, which only
            // ApplyCustomThemeAsync does.
            if (_isCustomTheme && _currentCustomTheme != null)
            {
                return (_currentCustomTheme.Name, "Custom", true, _currentCustomTheme);
            }

            // Built-in names come from stored settings rather than from what was applied, so after
            // an ApplyThemeAsync call with savePreference false this returns the previously saved
            // pair.
            var themeName = await _settingsService.GetOrCreateSettingAsync(
                "Theme:Name", "Dark", "Current theme name");
            var accentName = await _settingsService.GetOrCreateSettingAsync(
                "Theme:Accent", "Blue", "Current accent color");

            return (themeName, accentName, false, null);
        }

        /// <summary>
        /// Gets available built-in themes
        /// </summary>
        public async Task<IEnumerable<string>> GetAvailableThemesAsync()
        {
            // Fixed pair; ApplyThemeAsync treats anything other than "Light" as dark.
            return new[] { "Light", "Dark" };
        }

        /// <summary>
        /// Gets available accent colors
        /// </summary>
        public async Task<IEnumerable<string>> GetAvailableAccentsAsync()
        {
            // 9 accent colors
            return AccentPalette.Keys.OrderBy(k => k).ToList();
        }

        /// <summary>
        /// Gets custom themes from files
        /// </summary>
        public async Task<IEnumerable<Theme>> GetAvailableCustomThemesAsync()
        {
            // Returns an empty list when the folder is missing or cannot be listed; a file that
            // throws or loads as null is skipped, so one bad file doesn't hide the others.
            var themes = new List<Theme>();

            if (!Directory.Exists(_themesDirectory))
                return themes;

            try
            {
                var themeFiles = Directory.GetFiles(_themesDirectory, "*.zmb");

                foreach (var file in themeFiles)
                {
                    try
                    {
                        // Each file is fully loaded, one after another, just to list it; the order
                        // follows Directory.GetFiles.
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
                _logger.LogError(ex, "Failed to enumerate custom themes");
            }

            return themes;
        }

        /// <summary>
        /// Applies a window backdrop (defaults to Mica) and refreshes all windows
        /// </summary>
        public void ApplyBackdropOverride(string backdropValue)
        {
            // Blank input means Mica; "None" changes no window backdrop, though the refresh still
            // runs.
            ApplyWindowBackdropOverride(string.IsNullOrWhiteSpace(backdropValue) ? "Mica" : backdropValue);
            RefreshAllWindows();
        }

        /// <summary>
        /// Applies the base theme tokens (background, surface, text, borders, primary)
        /// </summary>
        private void ApplyBaseTokens(bool isLight, Color accentColor)
        {
            // Background tokens
            var bg = isLight ? "#FFFFFFFF" : "#FF1E1E1E";
            // Each token picks its light or dark value in #AARRGGBB form; beyond the mode, only
            // the accent-driven tokens below vary.
            var surface = isLight ? "#FFF5F5F5" : "#FF2D2D30";
            var surfaceElevated = isLight ? "#FFFFFFFF" : "#FF252526";

            // Text tokens
            var text = isLight ? "#FF000000" : "#FFFFFFFF";
            var textSecondary = isLight ? "#FF666666" : "#FFCCCCCC";
            var textTertiary = isLight ? "#FF888888" : "#FFAAAAAA";

            // Border tokens
            var border = isLight ? "#FFCCCCCC" : "#FF555555";

            // The window chrome tokens carry partial alpha, e.g. #CC1E1E1E has alpha CC out of FF,
            // unlike the opaque base colours above.
            var windowSurface = isLight ? "#CCFFFFFF" : "#CC1E1E1E";
            var windowTitleBar = isLight ? "#E6FFFFFF" : "#B02D2D30";
            var windowTitleBarInactive = isLight ? "#D9FFFFFF" : "#99242424";
            var windowBorder = isLight ? "#1A000000" : "#40FFFFFF";
            var chromeGlyph = isLight ? "#FF000000" : "#FFFFFFFF";
            var chromeButtonHover = isLight ? "#11000000" : "#22FFFFFF";
            var chromeButtonPressed = isLight ? "#1A000000" : "#33FFFFFF";

            // Apply base tokens
            TryApplyColorToken("BackgroundBrush", bg);
            TryApplyColorToken("SurfaceBrush", surface);
            TryApplyColorToken("SurfaceElevatedBrush", surfaceElevated);
            // Hover and pressed shades lighten each RGB channel with clamping at 255: dark surface
            // #FF2D2D30 plus 15 gives #FF3C3C3F, while light #FFF5F5F5 plus 15 or 30 clamps to
            // #FFFFFFFF, the same as the light background.
            TryApplyColorToken("SurfaceHoverBrush", AdjustColor(surface, 15));
            TryApplyColorToken("SurfacePressedBrush", AdjustColor(surface, 30));
            TryApplyColorToken("SurfaceSelectedBrush", isLight ? "#FFE8F2FF" : "#FF2A3A4A");
            TryApplyColorToken("SurfaceSelectedHoverBrush", isLight ? "#FFDCEBFF" : "#FF354A5A");
            TryApplyColorToken("TextBrush", text);
            TryApplyColorToken("TextSecondaryBrush", textSecondary);
            TryApplyColorToken("TextTertiaryBrush", textTertiary);
            TryApplyColorToken("TextDisabledBrush", isLight ? "#FF999999" : "#FF808080");
            TryApplyColorToken("BorderBrush", border);
            TryApplyColorToken("BorderHoverBrush", AdjustColor(border, 20));
            // Color.ToString gives the #AARRGGBB string, which TryApplyColorToken parses back into
            // a brush.
            TryApplyColorToken("BorderFocusedBrush", accentColor.ToString());
            TryApplyColorToken("WindowSurfaceBrush", windowSurface);
            TryApplyColorToken("WindowTitleBarBrush", windowTitleBar);
            TryApplyColorToken("WindowTitleBarInactiveBrush", windowTitleBarInactive);
            TryApplyColorToken("WindowBorderBrush", windowBorder);
            TryApplyColorToken("WindowChromeGlyphBrush", chromeGlyph);
            TryApplyColorToken("WindowChromeButtonHoverBrush", chromeButtonHover);
            TryApplyColorToken("WindowChromeButtonPressedBrush", chromeButtonPressed);
            TryApplyColorToken("WindowChromeCloseHoverBrush", "#FFE81123");
            TryApplyColorToken("WindowChromeClosePressedBrush", "#FFC50F1F");

            // Apply accent color to all accent-related tokens
            TryApplyColorToken("PrimaryBrush", accentColor.ToString());
            // Accent shades shift each channel by 20 with clamping: Blue #FF0078D4 becomes
            // #FF148CE8 for hover and #FF0064C0 for pressed, where red already at 00 stays 00.
            TryApplyColorToken("PrimaryHoverBrush", AdjustColor(accentColor, 20));
            TryApplyColorToken("PrimaryPressedBrush", AdjustColor(accentColor, -20));
            TryApplyColorToken("AccentBrush", accentColor.ToString());
            TryApplyColorToken("AccentHoverBrush", AdjustColor(accentColor, 20));
            TryApplyColorToken("AccentPressedBrush", AdjustColor(accentColor, -20));

            // Secondary color (fixed gray for contrast)
            TryApplyColorToken("SecondaryBrush", "#FF6C757D");
            // The status families from here on are fixed values that don't change with mode or
            // accent; SecondaryBrush matches the Gray palette entry, SuccessBrush the Green one
            // and InfoBrush the Teal one.
            TryApplyColorToken("SecondaryHoverBrush", "#FF5A6268");
            TryApplyColorToken("SecondaryPressedBrush", "#FF545B62");

            // Success color (fixed green for indicators)
            TryApplyColorToken("SuccessBrush", "#FF28A745");
            TryApplyColorToken("SuccessHoverBrush", "#FF218838");
            TryApplyColorToken("SuccessPressedBrush", "#FF1E7E34");

            // Warning color (fixed yellow)
            TryApplyColorToken("WarningBrush", "#FFFFC107");
            TryApplyColorToken("WarningHoverBrush", "#FFE0A800");
            TryApplyColorToken("WarningPressedBrush", "#FFCC9900");

            // Danger color (fixed red)
            TryApplyColorToken("DangerBrush", "#FFDC3545");
            TryApplyColorToken("DangerHoverBrush", "#FFC82333");
            TryApplyColorToken("DangerPressedBrush", "#FFBD2130");

            // Info color (fixed cyan/blue)
            TryApplyColorToken("InfoBrush", "#FF17A2B8");
            TryApplyColorToken("InfoHoverBrush", "#FF138496");
            TryApplyColorToken("InfoPressedBrush", "#FF117A8B");

            // Connection status colors
            TryApplyColorToken("ConnectionStatusDisconnectedBrush", "#FF5A5A5A");
            TryApplyColorToken("ConnectionStatusConnectingBrush", "#FFFFC107");
            TryApplyColorToken("ConnectionStatusConnectedBrush", "#FF4CAF50");
            TryApplyColorToken("ConnectionStatusErrorBrush", "#FFE91E63");

            // Accent foreground for text on accent backgrounds
            TryApplyColorToken("AccentForegroundBrush", "#FFFFFFFF"); // White text on colored backgrounds
        }

        /// <summary>
        /// Tries to apply a color token by parsing hex color
        /// </summary>
        private void TryApplyColorToken(string key, string colorValue)
        {
            try
            {
                // ColorConverter accepts any format it knows, such as named colours, not only hex;
                // an unparseable value or a missing Application throws and is logged instead of
                // propagated.
                var color = (Color)ColorConverter.ConvertFromString(colorValue);
                ApplicationServices.Current.Resources[key] = new SolidColorBrush(color);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to apply color token {Key} with value {Value}",
                    key, colorValue);
            }
        }

        /// <summary>
        /// Applies a color token directly from Color struct
        /// </summary>
        private void TryApplyColorToken(string key, Color color)
        {
            // Unlike the string overload this has no catch, so any failure reaches the caller.
            ApplicationServices.Current.Resources[key] = new SolidColorBrush(color);
        }

        /// <summary>
        /// Adjusts a color brightness by a delta value
        /// </summary>
        private string AdjustColor(string hexColor, int delta)
        {
            // Parsing errors here are not caught and propagate to ApplyBaseTokens; its inputs are
            // fixed hex literals.
            var color = (Color)ColorConverter.ConvertFromString(hexColor);
            return AdjustColor(color, delta);
        }

        /// <summary>
        /// Adjusts a color brightness by a delta value
        /// </summary>
        private string AdjustColor(Color color, int delta)
        {
            // Adds delta to one channel and clamps to 0–255, e.g. 250 + 20 yields 255 and 10 − 20
            // yields 0.
            byte Adjust(byte c)
            {
                int value = c + delta;
                if (value < 0) return 0;
                if (value > 255) return 255;
                return (byte)value;
            }

            // Alpha is copied unchanged, so translucent colours keep their transparency; only R, G
            // and B shift.
            var adjusted = Color.FromArgb(
                color.A,
                Adjust(color.R),
                Adjust(color.G),
                Adjust(color.B));

            return adjusted.ToString();
        }

        /// <summary>
        /// Forces all windows to refresh their UI
        /// </summary>
        private void RefreshAllWindows()
        {
            // Invoke runs synchronously on the UI thread at Loaded priority, so a caller resuming
            // on a worker thread still touches windows on the right thread and waits until all are
            // invalidated.
            ApplicationServices.Current.Dispatcher.Invoke(() =>
            {
                foreach (Window window in ApplicationServices.Current.Windows)
                {
                    // Force visual refresh
                    if (window.Content is FrameworkElement element)
                    {
                        // Only a window whose Content is a FrameworkElement is invalidated; the
                        // window itself and non-element content are left alone.
                        element.InvalidateVisual();
                        element.InvalidateArrange();
                        element.InvalidateMeasure();
                    }
                }
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void ApplyWindowBackdropOverride(string backdropValue)
        {
            // "None" and blank values return before any window is touched, so this method never
            // removes an existing backdrop.
            if (string.IsNullOrWhiteSpace(backdropValue) ||
                backdropValue.Equals("None", StringComparison.OrdinalIgnoreCase))
                return;

            // Walks Application.Current.Windows at call time; windows opened later don't get this
            // backdrop from here.
            foreach (Window window in ApplicationServices.Current.Windows)
            {
                ApplyBackdrop(window, backdropValue);
            }
        }

        private void ApplyBackdrop(Window window, string backdropValue)
        {
            // The handle is zero until the window's native window has been created, so such
            // windows are skipped silently.
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
                return;

            // The parse and OS check run per window, so an unknown name or unsupported OS logs one
            // warning for each open window.
            if (!Enum.TryParse<SystemBackdropType>(backdropValue, true, out var backdropType))
            {
                _logger.LogWarning("Unknown WindowBackdrop value: {Backdrop}", backdropValue);
                return;
            }

            if (!DwmSupportsBackdrop())
            {
                _logger.LogWarning("Window backdrop is not supported on this OS.");
                return;
            }

            // The enum's integer is passed together with its size from Marshal.SizeOf<int>().
            var value = (int)backdropType;
            DwmSetWindowAttribute(handle, DWMWINDOWATTRIBUTE.DWMWA_SYSTEMBACKDROP_TYPE, ref value, Marshal.SizeOf<int>());
        }

        /// <summary>
        /// Checks only the major OS version number, so any version reporting 10 or higher passes.
        /// </summary>
        private static bool DwmSupportsBackdrop()
        {
            return Environment.OSVersion.Version.Major >= 10;
        }
    }

    /// <summary>
    /// Event arguments for theme changed event
    /// </summary>
    public class ThemeChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Read-only after construction; for custom themes AccentName is "Custom" and CustomTheme
        /// holds the applied theme, for built-in ones CustomTheme is null.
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
}
