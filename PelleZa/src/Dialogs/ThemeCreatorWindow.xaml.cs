/*
 * Lets the user compose a colour theme from a base flag, an accent and six palette colours, shows
 * it on a preview panel, and turns it into a full token map for saving or exporting. The
 * constructor resolves services, builds the swatch and palette controls, seeds the state from a
 * given theme or from the running application's brushes, then refreshes the UI once. All editable
 * state lives in _palette, _accent and _isDark. Every event handler changes that state and then
 * refreshes the chips, base buttons and preview resources that depend on it. BuildTheme reads the
 * same state only when saving or exporting, and derives hover, pressed, border and text shades
 * with the Adjust and Blend helpers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using PelleZa.Data.Models;
using PelleZa.Services.UI;
using DrawingColor = System.Drawing.Color;
using FormsColorDialog = System.Windows.Forms.ColorDialog;
using FormsDialogResult = System.Windows.Forms.DialogResult;

namespace PelleZa.Dialogs;

/// <summary>
/// Colour theme creator. A base (dark/light), an accent and six palette colours are chosen with
/// compact swatch controls; the window derives every theme token from those and updates a live
/// preview sample palette. Saves through <see cref="IThemeImportExportService"/> and can export
/// the theme as a .zmb file.
/// </summary>
public partial class ThemeCreatorWindow : Window
{
    // Preset accent swatches the user picks from.
    private static readonly string[] AccentSwatches = new[]
    {
        "#35B3A8", "#5AA0D6", "#8A86E0", "#D98F3F", "#D6604A", "#54B06A", "#C96FA8"
    };

    /// <summary>
    /// Fixed order of the six palette rows. The key indexes _palette, _paletteChips and
    /// _paletteHexBoxes and is stored in each row control's Tag; the label is only display text.
    /// </summary>
    private static readonly (string Key, string Label)[] PaletteSlots = new[]
    {
        ("Background", "Background"),
        ("Surface", "Surface"),
        ("Text", "Text"),
        ("Success", "Success"),
        ("Warning", "Warning"),
        ("Danger", "Danger")
    };

    /// <summary>
    /// Resolved from the application's service provider and null when absent. Save and Export
    /// refuse to run without the import/export service, while a missing theme service only skips
    /// applying the saved theme.
    /// </summary>
    private readonly IThemeService? _themeService;
    private readonly IThemeImportExportService? _themeImportExport;
    /// <summary>
    /// Optional; every log call is null-conditional, and failures still reach the user through
    /// ShowError.
    /// </summary>
    private readonly ILogger<ThemeCreatorWindow>? _logger;

    /// <summary>
    /// Holds the six palette colours keyed by slot key, normalised to #RRGGBB by ToHex or ToRgb
    /// unless a seeded token could not be parsed. Both seeding paths fill all six keys before
    /// RefreshUi indexes them.
    /// </summary>
    private readonly Dictionary<string, string> _palette = new();
    /// <summary>
    /// Maps each preset accent hex to its ring border, so UpdateAccentSelection can highlight the
    /// current accent.
    /// </summary>
    private readonly Dictionary<string, Border> _swatchBorders = new();
    private readonly Dictionary<string, Border> _paletteChips = new();
    private readonly Dictionary<string, TextBox> _paletteHexBoxes = new();

    private string _accent = AccentSwatches[0];
    private bool _isDark = true;
    /// <summary>
    /// True until the constructor has seeded the palette, so PaletteHex_TextChanged ignores text
    /// events while the controls are being built.
    /// </summary>
    private bool _loading = true;

    public ThemeCreatorWindow(Theme? existingTheme = null)
    {
        InitializeComponent();

        // If the application is not an App or has no provider, every resolve yields null rather
        // than throwing.
        var app = Application.Current as App;
        _themeService = app?.ServiceProvider?.GetService(typeof(IThemeService)) as IThemeService;
        _themeImportExport = app?.ServiceProvider?.GetService(typeof(IThemeImportExportService)) as IThemeImportExportService;
        _logger = app?.ServiceProvider?.GetService(typeof(ILogger<ThemeCreatorWindow>)) as ILogger<ThemeCreatorWindow>;

        // Controls are built before seeding so that RefreshUi finds an entry for every palette key
        // and swatch.
        BuildAccentSwatches();
        BuildPaletteRows();

        if (existingTheme != null)
        {
            SeedFromTheme(existingTheme);
            // The name box stays empty for nameless themes; BuildTheme then falls back to a
            // default name.
            if (!string.IsNullOrWhiteSpace(existingTheme.Name)) NameBox.Text = existingTheme.Name;
        }
        else
        {
            SeedFromCurrentAppTheme();
        }

        // Cleared before RefreshUi, so the hex-box writes RefreshUi makes pass through
        // PaletteHex_TextChanged, which re-parses the same values.
        _loading = false;
        RefreshUi();
    }

    // ---------- Seeding ----------

    private void SeedFromCurrentAppTheme()
    {
        // Reads the live application brushes and falls back to the literal defaults when a
        // resource is missing or is not a solid colour brush.
        _palette["Background"] = ReadAppBrush("BackgroundBrush", "#14161A");
        _palette["Surface"] = ReadAppBrush("SurfaceBrush", "#1B1E24");
        _palette["Text"] = ReadAppBrush("TextBrush", "#EDEFF2");
        _palette["Success"] = ReadAppBrush("SuccessBrush", "#28A745");
        _palette["Warning"] = ReadAppBrush("WarningBrush", "#FFC107");
        _palette["Danger"] = ReadAppBrush("DangerBrush", "#DC3545");
        _accent = MatchOrKeepAccent(ReadAppBrush("AccentBrush", AccentSwatches[0]));
        // The base flag is not read from resources but inferred from the background's luminance.
        _isDark = IsColorDark(_palette["Background"]);
    }

    private void SeedFromTheme(Theme theme)
    {
        // A theme without tokens behaves like an empty map, so every colour then comes from the
        // app brushes or the defaults.
        var t = theme.ColorTokens ?? new Dictionary<string, string>();
        string Pick(string key, string fallbackAppKey, string hardFallback)
        {
            // Token values are normalised to #RRGGBB. An unparseable non-blank value is kept as it
            // is and later renders as magenta through ParseColor.
            if (t.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v)) return ToRgb(v);
            return ReadAppBrush(fallbackAppKey, hardFallback);
        }

        _palette["Background"] = Pick("BackgroundBrush", "BackgroundBrush", "#14161A");
        _palette["Surface"] = Pick("SurfaceBrush", "SurfaceBrush", "#1B1E24");
        _palette["Text"] = Pick("TextBrush", "TextBrush", "#EDEFF2");
        _palette["Success"] = Pick("SuccessBrush", "SuccessBrush", "#28A745");
        _palette["Warning"] = Pick("WarningBrush", "WarningBrush", "#FFC107");
        _palette["Danger"] = Pick("DangerBrush", "DangerBrush", "#DC3545");
        _accent = MatchOrKeepAccent(Pick("AccentBrush", "AccentBrush", AccentSwatches[0]));
        // The stored IsDark flag is trusted only when the theme carries tokens; otherwise it is
        // inferred from the background, as for the current app theme.
        _isDark = t.Count > 0 ? theme.IsDark : IsColorDark(_palette["Background"]);
    }

    private static string ReadAppBrush(string key, string fallback)
    {
        // The resource indexer yields null for a missing key, so a missing or non-solid brush
        // falls back to the default. ToHex drops the brush's alpha channel.
        if (Application.Current?.Resources[key] is SolidColorBrush b) return ToHex(b.Color);
        return fallback;
    }

    private string MatchOrKeepAccent(string hex)
    {
        // Returns the preset's own spelling for a case-insensitive match, so a lower-case preset
        // hex comes back upper-case. Any other accent is kept as it is, and no swatch ring is
        // highlighted for it.
        foreach (var s in AccentSwatches)
            if (string.Equals(s, hex, StringComparison.OrdinalIgnoreCase)) return s;
        return hex;
    }

    // ---------- Chrome ----------

    private void BuildAccentSwatches()
    {
        foreach (var hex in AccentSwatches)
        {
            // The outer ring is 34 units wide with a 2-unit border and 2-unit padding, which
            // leaves a 26-unit inner disc. Corner radii of half each size make both round, and the
            // Tag carries the hex for the click handler.
            var ring = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(17),
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent,
                Margin = new Thickness(0, 0, 9, 9),
                Padding = new Thickness(2),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = hex
            };
            ring.Child = new Border
            {
                CornerRadius = new CornerRadius(13),
                Background = new SolidColorBrush(ParseColor(hex))
            };
            ring.MouseLeftButtonUp += AccentSwatch_Click;
            _swatchBorders[hex] = ring;
            AccentStrip.Children.Add(ring);
        }
    }

    private void BuildPaletteRows()
    {
        // Each row is a chip, a label and a hex box in auto/star/auto columns, wrapped with a
        // divider line. Chip and box share the slot key in Tag, so their handlers know which
        // palette entry to change.
        foreach (var (key, label) in PaletteSlots)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The brushes come from the application theme through FindResource, which throws when
            // a key is missing, so these keys must exist.
            var chip = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)FindResource("BorderHoverBrush"),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Tag = key
            };
            chip.MouseLeftButtonUp += PaletteChip_Click;
            Grid.SetColumn(chip, 0);

            var title = new TextBlock
            {
                Text = label,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(11, 0, 0, 0),
                Foreground = (Brush)FindResource("TextBrush")
            };
            Grid.SetColumn(title, 1);

            var hex = new TextBox
            {
                Width = 92,
                FontFamily = new FontFamily("Consolas, Cascadia Mono, monospace"),
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Tag = key
            };
            // Typing here is the only path that writes palette edits; the colour picker also uses
            // it by setting this box's text.
            hex.TextChanged += PaletteHex_TextChanged;
            Grid.SetColumn(hex, 2);

            row.Children.Add(chip);
            row.Children.Add(title);
            row.Children.Add(hex);

            var wrap = new StackPanel();
            wrap.Children.Add(row);
            var divider = new Border
            {
                Height = 1,
                Background = (Brush)FindResource("BorderBrush"),
                Margin = new Thickness(0, 9, 0, 0)
            };
            wrap.Children.Add(divider);

            _paletteChips[key] = chip;
            _paletteHexBoxes[key] = hex;
            PaletteList.Children.Add(wrap);
        }
    }

    // ---------- Refresh ----------

    private void RefreshUi()
    {
        // Palette chips + hex boxes mirror the palette map.
        foreach (var (key, _) in PaletteSlots)
        {
            var hex = _palette[key];
            _paletteChips[key].Background = new SolidColorBrush(ParseColor(hex));
            // Text is rewritten only when it differs, so an unchanged value raises no TextChanged
            // event.
            if (_paletteHexBoxes[key].Text != hex)
                _paletteHexBoxes[key].Text = hex;
        }

        UpdateAccentSelection();
        UpdateBaseButtons();
        RefreshPreview();
    }

    private void UpdateAccentSelection()
    {
        // The selection ring uses the window's own text brush, not the colours being designed.
        var textBrush = (Brush)FindResource("TextBrush");
        foreach (var kv in _swatchBorders)
        {
            var selected = string.Equals(kv.Key, _accent, StringComparison.OrdinalIgnoreCase);
            kv.Value.BorderBrush = selected ? textBrush : Brushes.Transparent;
        }
    }

    private void UpdateBaseButtons()
    {
        // The base buttons are styled with the running app's theme brushes, so they do not follow
        // the colours being designed.
        var active = (Brush)FindResource("AccentBrush");
        var activeFg = (Brush)FindResource("AccentForegroundBrush");
        var idle = (Brush)FindResource("TextSecondaryBrush");
        BaseDarkBtn.Background = _isDark ? active : Brushes.Transparent;
        BaseDarkBtn.Foreground = _isDark ? activeFg : idle;
        BaseLightBtn.Background = _isDark ? Brushes.Transparent : active;
        BaseLightBtn.Foreground = _isDark ? idle : activeFg;
    }

    private void RefreshPreview()
    {
        // The preview elements bind with DynamicResource, so replacing a brush in PvRoot's
        // resources repaints them immediately.
        void Set(string key, Color c) => PvRoot.Resources[key] = new SolidColorBrush(c);

        var bg = ParseColor(_palette["Background"]);
        var surface = ParseColor(_palette["Surface"]);
        var text = ParseColor(_palette["Text"]);
        var accent = ParseColor(_accent);

        // In dark mode the panel lightens the background by 14 per channel; in light mode it
        // darkens it by 10. These factors differ from BuildTheme's, so the preview approximates
        // rather than reproduces the saved tokens.
        var panel = Adjust(bg, _isDark ? 14 : -10);
        var line = Adjust(surface, _isDark ? 14 : -16);
        // Blend with t=0.42 moves the text 42% toward the background. A text channel of 240 over a
        // background of 20 gives 240*0.58+20*0.42 = 147.6, rounded to 148.
        var ink2 = Blend(text, bg, 0.42);
        var ink3 = Blend(text, bg, 0.62);
        var accent2 = Blend(accent, bg, 0.84);
        // The selected-chip ink is pushed toward white on dark bases and toward black on light
        // ones, because accent2 is 84% background and so is close to the base colour.
        var accentInk = _isDark ? Blend(accent, Colors.White, 0.55) : Blend(accent, Colors.Black, 0.40);

        Set("Pv.Bg", bg);
        Set("Pv.Surface", surface);
        Set("Pv.Panel", panel);
        Set("Pv.Line", line);
        Set("Pv.Text", text);
        Set("Pv.Ink2", ink2);
        Set("Pv.Ink3", ink3);
        Set("Pv.Accent", accent);
        Set("Pv.Accent2", accent2);
        Set("Pv.AccentInk", accentInk);
        Set("Pv.Ok", ParseColor(_palette["Success"]));
        Set("Pv.Warn", ParseColor(_palette["Warning"]));
        Set("Pv.Bad", ParseColor(_palette["Danger"]));
    }

    // ---------- Events ----------

    private void BaseDark_Click(object sender, RoutedEventArgs e) => SwitchBase(true);
    private void BaseLight_Click(object sender, RoutedEventArgs e) => SwitchBase(false);

    private void SwitchBase(bool dark)
    {
        // Clicking the active base does nothing, so custom background, surface and text colours
        // are not reset.
        if (_isDark == dark) return;
        _isDark = dark;
        // Swap the whole base to a matching neutral pair so the palette and preview adopt the right
        // surface colours instead of keeping the other base's surfaces.
        _palette["Background"] = dark ? "#14161A" : "#FFFFFF";
        _palette["Surface"] = dark ? "#1B1E24" : "#F5F5F2";
        _palette["Text"] = dark ? "#EDEFF2" : "#1B1D1E";
        // Success, warning and danger keep the values the user set; the defaults are written only
        // for a missing key.
        if (!_palette.ContainsKey("Success")) _palette["Success"] = "#28A745";
        if (!_palette.ContainsKey("Warning")) _palette["Warning"] = "#FFC107";
        if (!_palette.ContainsKey("Danger")) _palette["Danger"] = "#DC3545";
        RefreshUi();
    }

    private void AccentSwatch_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not Border b || b.Tag is not string hex) return;
        // Only the accent changes, so the palette rows need no refresh.
        _accent = hex;
        UpdateAccentSelection();
        RefreshPreview();
    }

    private void PaletteChip_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not Border b || b.Tag is not string key) return;
        try
        {
            // The picker opens at the current colour. The chosen colour is written as #RRGGBB into
            // the hex box, whose TextChanged handler updates the palette, chip and preview.
            var current = ParseColor(_palette[key]);
            using var dlg = new FormsColorDialog { AllowFullOpen = true, FullOpen = true };
            dlg.Color = DrawingColor.FromArgb(current.R, current.G, current.B);
            if (dlg.ShowDialog() == FormsDialogResult.OK)
            {
                var c = dlg.Color;
                _paletteHexBoxes[key].Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            }
        }
        catch (Exception ex)
        {
            // A picker failure is logged and otherwise ignored, leaving the palette unchanged.
            _logger?.LogWarning(ex, "Colour picker failed for {Key}", key);
        }
    }

    private void PaletteHex_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_loading) return;
        if (sender is not TextBox tb || tb.Tag is not string key) return;
        // Half-typed or invalid text is ignored and the last valid colour is kept. A valid entry
        // with alpha is stored without it by ToHex.
        if (!TryParseColor(tb.Text, out var c)) return;
        _palette[key] = ToHex(c);
        _paletteChips[key].Background = new SolidColorBrush(c);
        // Editing the background re-classifies the base by luminance but, unlike SwitchBase,
        // leaves the surface and text colours as they are.
        if (key == "Background") _isDark = IsColorDark(_palette["Background"]);
        RefreshPreview();
        UpdateBaseButtons();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_themeImportExport == null) { ShowError("The theme service is unavailable, so the theme cannot be saved."); return; }
        // The theme is built before the save starts, so edits made during the save do not change
        // what is saved.
        var theme = BuildTheme();
        // Not awaited; SaveThemeAsync reports its own errors and closes the window on success.
        _ = SaveThemeAsync(theme);
    }

    private async Task SaveThemeAsync(Theme theme)
    {
        try
        {
            // Asks before overwriting an existing theme of the same name. Choosing No cancels the
            // whole save and leaves the dialog open.
            if (await _themeImportExport!.ThemeExistsAsync(theme.Name) &&
                MessageBox.Show(this, $"A theme named \"{theme.Name}\" already exists. Overwrite it?",
                    "Theme already exists", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;

            // Overwrite is forced because the user has either confirmed it or no theme of that
            // name existed.
            await _themeImportExport.ExportThemeAsync(theme, null, overwriteExisting: true);
            if (_themeService != null)
                await _themeService.ApplyCustomThemeAsync(theme);

            // Any failure while saving or applying goes to the catch, so the dialog closes only
            // after both steps succeed.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to save theme {Name}", theme.Name);
            ShowError($"Failed to save the theme: {ex.Message}");
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_themeImportExport == null) { ShowError("The theme service is unavailable, so the theme cannot be exported."); return; }
        var theme = BuildTheme();
        // The suggested file name is the theme name with characters that are invalid in file names
        // replaced.
        var dlg = new SaveFileDialog
        {
            Title = "Export theme",
            Filter = "Welvaren theme (*.zmb)|*.zmb",
            DefaultExt = ".zmb",
            FileName = SanitizeFileName(theme.Name) + ".zmb",
            AddExtension = true
        };
        // Cancelling the save-file dialog ends the export with nothing written.
        if (dlg.ShowDialog(this) != true) return;
        _ = ExportThemeAsync(theme, dlg.FileName);
    }

    private async Task ExportThemeAsync(Theme theme, string path)
    {
        try
        {
            // The window stays open after exporting, and only a failure is reported to the user.
            await _themeImportExport!.ExportThemeAsync(theme, path, overwriteExisting: true);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to export theme {Name}", theme.Name);
            ShowError($"Failed to export the theme: {ex.Message}");
        }
    }

    private void ShowError(string message) =>
        MessageBox.Show(this, message, "Theme creator", MessageBoxButton.OK, MessageBoxImage.Error);

    // ---------- Derivation ----------

    private Theme BuildTheme()
    {
        // A blank name becomes "Custom Theme"; otherwise surrounding whitespace is trimmed. The
        // same string is used as both name and display name.
        var name = string.IsNullOrWhiteSpace(NameBox.Text) ? "Custom Theme" : NameBox.Text.Trim();

        var bg = _palette["Background"];
        var surface = _palette["Surface"];
        var text = _palette["Text"];
        var success = _palette["Success"];
        var warning = _palette["Warning"];
        var danger = _palette["Danger"];
        var accent = _accent;

        var bgC = ParseColor(bg);
        var surfaceC = ParseColor(surface);
        var textC = ParseColor(text);
        var accentC = ParseColor(accent);

        // Every token is #RRGGBB except the window chrome entries, which carry an alpha byte as
        // #AARRGGBB. Surface shades step lighter on dark bases and darker on light ones: with
        // _isDark a surface channel of 30 becomes 38, 42 and 52 for elevated, hover and pressed.
        var token = new Dictionary<string, string>
        {
            ["BackgroundBrush"] = bg,
            ["SurfaceBrush"] = surface,
            ["SurfaceElevatedBrush"] = ToHex(Adjust(surfaceC, _isDark ? 8 : -6)),
            ["SurfaceHoverBrush"] = ToHex(Adjust(surfaceC, _isDark ? 12 : -8)),
            ["SurfacePressedBrush"] = ToHex(Adjust(surfaceC, _isDark ? 22 : -16)),
            ["SurfaceSelectedBrush"] = ToHex(Blend(accentC, bgC, 0.82)),
            ["SurfaceSelectedHoverBrush"] = ToHex(Blend(accentC, bgC, 0.74)),
            ["TextBrush"] = text,
            ["TextSecondaryBrush"] = ToHex(Blend(textC, bgC, 0.35)),
            ["TextTertiaryBrush"] = ToHex(Blend(textC, bgC, 0.52)),
            ["TextDisabledBrush"] = ToHex(Blend(textC, bgC, 0.68)),
            ["BorderBrush"] = ToHex(Adjust(surfaceC, _isDark ? 16 : -18)),
            ["BorderHoverBrush"] = ToHex(Adjust(surfaceC, _isDark ? 28 : -30)),
            ["BorderFocusedBrush"] = accent,
            ["PrimaryBrush"] = accent,
            ["PrimaryHoverBrush"] = ToHex(Adjust(accentC, 20)),
            ["PrimaryPressedBrush"] = ToHex(Adjust(accentC, -20)),
            ["AccentBrush"] = accent,
            ["AccentHoverBrush"] = ToHex(Adjust(accentC, 20)),
            ["AccentPressedBrush"] = ToHex(Adjust(accentC, -20)),
            ["AccentForegroundBrush"] = bg,
            ["SecondaryBrush"] = "#6C757D",
            ["SecondaryHoverBrush"] = "#5A6268",
            ["SecondaryPressedBrush"] = "#545B62",
            ["SuccessBrush"] = success,
            ["SuccessHoverBrush"] = ToHex(Adjust(ParseColor(success), -14)),
            ["SuccessPressedBrush"] = ToHex(Adjust(ParseColor(success), -24)),
            ["WarningBrush"] = warning,
            ["WarningHoverBrush"] = ToHex(Adjust(ParseColor(warning), -14)),
            ["WarningPressedBrush"] = ToHex(Adjust(ParseColor(warning), -24)),
            ["DangerBrush"] = danger,
            ["DangerHoverBrush"] = ToHex(Adjust(ParseColor(danger), -14)),
            ["DangerPressedBrush"] = ToHex(Adjust(ParseColor(danger), -24)),
            ["InfoBrush"] = "#17A2B8",
            ["InfoHoverBrush"] = "#138496",
            ["InfoPressedBrush"] = "#117A8B",
            ["ConnectionStatusDisconnectedBrush"] = "#5A5A5A",
            ["ConnectionStatusConnectingBrush"] = warning,
            ["ConnectionStatusConnectedBrush"] = success,
            ["ConnectionStatusErrorBrush"] = danger,
            ["WindowSurfaceBrush"] = _isDark ? "#CC14161A" : "#CCFFFFFF",
            ["WindowTitleBarBrush"] = _isDark ? "#B01B1E24" : "#E6FFFFFF",
            ["WindowTitleBarInactiveBrush"] = _isDark ? "#99181B20" : "#D9FFFFFF",
            ["WindowBorderBrush"] = _isDark ? "#40FFFFFF" : "#1A000000",
            ["WindowChromeGlyphBrush"] = text,
            ["WindowChromeButtonHoverBrush"] = _isDark ? "#22FFFFFF" : "#11000000",
            ["WindowChromeButtonPressedBrush"] = _isDark ? "#33FFFFFF" : "#1A000000",
            ["WindowChromeCloseHoverBrush"] = "#FFE81123",
            ["WindowChromeClosePressedBrush"] = "#FFC50F1F"
        };

        // The style overrides always carry the same fixed backdrop setting, whatever the base.
        return new Theme
        {
            Name = name,
            DisplayName = name,
            IsDark = _isDark,
            ColorTokens = token,
            StyleOverrides = new Dictionary<string, string>
            {
                ["WindowBackdrop"] = "Mica"
            }
        };
    }

    // ---------- Colour helpers ----------

    private static Color ParseColor(string hex)
    {
        // Unparseable input returns magenta instead of throwing, so a bad value shows up plainly
        // in the chips and preview.
        if (TryParseColor(hex, out var c)) return c;
        return Colors.Magenta;
    }

    private static bool TryParseColor(string? hex, out Color color)
    {
        color = Colors.Black;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        try
        {
            // ColorConverter accepts named colours and the #RGB, #ARGB, #RRGGBB and #AARRGGBB
            // forms. Its exceptions are swallowed, so any failure returns false with black in
            // color.
            var converted = ColorConverter.ConvertFromString(hex!.Trim());
            if (converted is Color c) { color = c; return true; }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Drops alpha, so #80FF0000 and #FF0000 both become #FF0000.
    /// </summary>
    private static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// Normalises a colour string; unparseable input is returned unchanged.
    /// </summary>
    private static string ToRgb(string hex) => TryParseColor(hex, out var c) ? ToHex(c) : hex;

    /// <summary>Lightens (positive delta) or darkens (negative delta) a colour by a flat amount.</summary>
    private static Color Adjust(Color c, int delta)
    {
        // Adds the same delta to each channel and clamps to 0–255. With delta 20, a channel of 250
        // becomes 255 while 100 becomes 120, so colours near the limits can shift in hue.
        static byte Clamp(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
        return Color.FromRgb(Clamp(c.R + delta), Clamp(c.G + delta), Clamp(c.B + delta));
    }

    /// <summary>Blends <paramref name="a"/> over <paramref name="b"/>; t=0 gives <paramref name="a"/>.</summary>
    private static Color Blend(Color a, Color b, double t)
    {
        // Linear mix per channel, rounded to the nearest value. With t=0.82, a channel of 200 over
        // 20 gives 200*0.18+20*0.82 = 52.4, which becomes 52.
        byte Mix(byte x, byte y) => (byte)Math.Round(x * (1 - t) + y * t);
        return Color.FromRgb(Mix(a.R, b.R), Mix(a.G, b.G), Mix(a.B, b.B));
    }

    /// <summary>Luminance-based dark/light classification for an arbitrary colour.</summary>
    private static bool IsColorDark(string hex)
    {
        // Unparseable input counts as dark. With these weights, a grey of 128 gives about 0.502
        // and counts as light, while 127 gives about 0.498 and counts as dark.
        if (!TryParseColor(hex, out var c)) return true;
        var luminance = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
        return luminance < 0.5;
    }

    private static string SanitizeFileName(string name)
    {
        // Each character that is invalid in a file name becomes an underscore, so "A/B" becomes
        // "A_B".
        foreach (var ch in Path.GetInvalidFileNameChars())
            name = name.Replace(ch, '_');
        return name;
    }
}
