/*
 * Runs a modal editor for one Theme. The constructor resolves optional services, loads or creates
 * the theme, turns its ColorTokens dictionary into row view models, takes a snapshot of the
 * current application brushes and asks the completeness service which tokens are missing. Every
 * colour edit, whether typed, picked or added from the missing list, writes the hex text into the
 * theme's dictionary, pushes a frozen brush into Application.Current.Resources so the whole app
 * shows it at once, and then recomputes completeness. The backdrop combo maps localized labels
 * back to stored values and previews each choice immediately. Save exports the theme after an
 * overwrite prompt, Save and apply also hands it to the theme service, and Cancel restores the
 * snapshot brushes before closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Models;
using PelleZa.Services;
using PelleZa.Services.Localization;
using PelleZa.Services.UI;

namespace PelleZa.Dialogs;

/// <summary>
/// Theme editor dialog for creating and editing themes with color tokens
/// </summary>
public partial class ThemeEditorDialog : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Each service field can be null when Application.Current is not this App, when it has no
    /// provider or when the type is not registered; every use below checks for null first or uses
    /// ?. to skip the call.
    /// </summary>
    private readonly ILogger<ThemeEditorDialog>? _logger;
    private readonly IThemeService? _themeService;
    private readonly IThemeImportExportService? _themeImportExport;
    private readonly IThemeCompletenessService? _completenessService;
    private readonly ILocalizationService? _localizationService;
    /// <summary>
    /// Holds the same reference the caller passed in, so property setters and colour edits change
    /// the caller's Theme object directly, even if the dialog is later cancelled.
    /// </summary>
    private Theme _theme;
    /// <summary>
    /// One row per entry in _theme.ColorTokens; the click and text handlers keep the rows and the
    /// dictionary in step, because the collection itself does not write back to the theme.
    /// </summary>
    private ObservableCollection<ColorTokenViewModel> _colorTokens = new();
    /// <summary>
    /// CheckCompleteness replaces this with a new collection on every run instead of editing it in
    /// place.
    /// </summary>
    private ObservableCollection<ColorTokenViewModel> _missingTokens = new();
    private double _completenessPercentage;
    private string _completenessStatus = string.Empty;
    /// <summary>
    /// Keyed by token key and filled before any preview brush is written; it holds clones, so later
    /// writes to the application resources cannot change it, and RevertTemporaryBrushes restores
    /// from it.
    /// </summary>
    private readonly Dictionary<string, System.Windows.Media.SolidColorBrush> _originalBrushes = new();
    /// <summary>
    /// Resource values seen before the first preview write for keys with no snapshot above; a null
    /// value means the key had no resource.
    /// </summary>
    private readonly Dictionary<string, object?> _previewedResources = new();

    /// <summary>
    /// Predefined label and category metadata for the known color tokens.
    /// </summary>
    private static readonly Dictionary<string, (string LabelKey, string LabelFallback, string CategoryKey, string CategoryFallback)> TokenMetadata = new()
    {
        // Backgrounds
        { "BackgroundBrush", ("ThemeToken_BackgroundBrush_Label", "Window background", "ThemeToken_Category_Backgrounds", "Backgrounds") },
        { "SurfaceBrush", ("ThemeToken_SurfaceBrush_Label", "Surface / panel", "ThemeToken_Category_Backgrounds", "Backgrounds") },
        { "SurfaceElevatedBrush", ("ThemeToken_SurfaceElevatedBrush_Label", "Elevated surface", "ThemeToken_Category_Backgrounds", "Backgrounds") },
        { "SurfaceHoverBrush", ("ThemeToken_SurfaceHoverBrush_Label", "Surface hover", "ThemeToken_Category_Backgrounds", "Backgrounds") },
        { "SurfacePressedBrush", ("ThemeToken_SurfacePressedBrush_Label", "Surface pressed", "ThemeToken_Category_Backgrounds", "Backgrounds") },
        { "SurfaceSelectedBrush", ("ThemeToken_SurfaceSelectedBrush_Label", "Selection", "ThemeToken_Category_Backgrounds", "Backgrounds") },
        { "SurfaceSelectedHoverBrush", ("ThemeToken_SurfaceSelectedHoverBrush_Label", "Selection hover", "ThemeToken_Category_Backgrounds", "Backgrounds") },
        // Text
        { "TextBrush", ("ThemeToken_TextBrush_Label", "Text primary", "ThemeToken_Category_Text", "Text") },
        { "TextSecondaryBrush", ("ThemeToken_TextSecondaryBrush_Label", "Text secondary", "ThemeToken_Category_Text", "Text") },
        { "TextTertiaryBrush", ("ThemeToken_TextTertiaryBrush_Label", "Text muted", "ThemeToken_Category_Text", "Text") },
        { "TextDisabledBrush", ("ThemeToken_TextDisabledBrush_Label", "Text disabled", "ThemeToken_Category_Text", "Text") },
        // Borders
        { "BorderBrush", ("ThemeToken_BorderBrush_Label", "Border", "ThemeToken_Category_Borders", "Borders") },
        { "BorderHoverBrush", ("ThemeToken_BorderHoverBrush_Label", "Border hover", "ThemeToken_Category_Borders", "Borders") },
        { "BorderFocusedBrush", ("ThemeToken_BorderFocusedBrush_Label", "Focus ring", "ThemeToken_Category_Borders", "Borders") },
        // Primary / Accent
        { "PrimaryBrush", ("ThemeToken_PrimaryBrush_Label", "Primary", "ThemeToken_Category_PrimaryAccent", "Primary / Accent") },
        { "PrimaryHoverBrush", ("ThemeToken_PrimaryHoverBrush_Label", "Primary hover", "ThemeToken_Category_PrimaryAccent", "Primary / Accent") },
        { "PrimaryPressedBrush", ("ThemeToken_PrimaryPressedBrush_Label", "Primary pressed", "ThemeToken_Category_PrimaryAccent", "Primary / Accent") },
        { "AccentBrush", ("ThemeToken_AccentBrush_Label", "Accent", "ThemeToken_Category_PrimaryAccent", "Primary / Accent") },
        { "AccentHoverBrush", ("ThemeToken_AccentHoverBrush_Label", "Accent hover", "ThemeToken_Category_PrimaryAccent", "Primary / Accent") },
        { "AccentPressedBrush", ("ThemeToken_AccentPressedBrush_Label", "Accent pressed", "ThemeToken_Category_PrimaryAccent", "Primary / Accent") },
        { "AccentForegroundBrush", ("ThemeToken_AccentForegroundBrush_Label", "Accent text", "ThemeToken_Category_PrimaryAccent", "Primary / Accent") },
        // Secondary
        { "SecondaryBrush", ("ThemeToken_SecondaryBrush_Label", "Secondary", "ThemeToken_Category_Secondary", "Secondary") },
        { "SecondaryHoverBrush", ("ThemeToken_SecondaryHoverBrush_Label", "Secondary hover", "ThemeToken_Category_Secondary", "Secondary") },
        { "SecondaryPressedBrush", ("ThemeToken_SecondaryPressedBrush_Label", "Secondary pressed", "ThemeToken_Category_Secondary", "Secondary") },
        // Status
        { "SuccessBrush", ("ThemeToken_SuccessBrush_Label", "Success", "ThemeToken_Category_Status", "Status") },
        { "SuccessHoverBrush", ("ThemeToken_SuccessHoverBrush_Label", "Success hover", "ThemeToken_Category_Status", "Status") },
        { "SuccessPressedBrush", ("ThemeToken_SuccessPressedBrush_Label", "Success pressed", "ThemeToken_Category_Status", "Status") },
        { "WarningBrush", ("ThemeToken_WarningBrush_Label", "Warning", "ThemeToken_Category_Status", "Status") },
        { "WarningHoverBrush", ("ThemeToken_WarningHoverBrush_Label", "Warning hover", "ThemeToken_Category_Status", "Status") },
        { "WarningPressedBrush", ("ThemeToken_WarningPressedBrush_Label", "Warning pressed", "ThemeToken_Category_Status", "Status") },
        { "DangerBrush", ("ThemeToken_DangerBrush_Label", "Danger", "ThemeToken_Category_Status", "Status") },
        { "DangerHoverBrush", ("ThemeToken_DangerHoverBrush_Label", "Danger hover", "ThemeToken_Category_Status", "Status") },
        { "DangerPressedBrush", ("ThemeToken_DangerPressedBrush_Label", "Danger pressed", "ThemeToken_Category_Status", "Status") },
        { "InfoBrush", ("ThemeToken_InfoBrush_Label", "Info", "ThemeToken_Category_Status", "Status") },
        { "InfoHoverBrush", ("ThemeToken_InfoHoverBrush_Label", "Info hover", "ThemeToken_Category_Status", "Status") },
        { "InfoPressedBrush", ("ThemeToken_InfoPressedBrush_Label", "Info pressed", "ThemeToken_Category_Status", "Status") },
        // Connection
        { "ConnectionStatusDisconnectedBrush", ("ThemeToken_ConnectionStatusDisconnectedBrush_Label", "Disconnected", "ThemeToken_Category_Connection", "Connection") },
        { "ConnectionStatusConnectingBrush", ("ThemeToken_ConnectionStatusConnectingBrush_Label", "Connecting", "ThemeToken_Category_Connection", "Connection") },
        { "ConnectionStatusConnectedBrush", ("ThemeToken_ConnectionStatusConnectedBrush_Label", "Connected", "ThemeToken_Category_Connection", "Connection") },
        { "ConnectionStatusErrorBrush", ("ThemeToken_ConnectionStatusErrorBrush_Label", "Error", "ThemeToken_Category_Connection", "Connection") },
    };

    /// <summary>
    /// A null existingTheme starts a new dark theme with seven seed tokens and a Mica backdrop;
    /// every other token then shows up as missing, depending on what the completeness report lists.
    /// </summary>
    public ThemeEditorDialog(Theme? existingTheme = null)
    {
        InitializeComponent();
        // The dialog is its own data context, so every binding in the XAML resolves against the
        // properties declared below.
        DataContext = this;

        // GetService returns null for an unregistered type; with no App all services stay null,
        // and the dialog then runs with fallback text, no logging, no completeness report, and a
        // Save that only shows an error.
        var app = System.Windows.Application.Current as App;
        _themeService = app?.ServiceProvider?.GetService(typeof(IThemeService)) as IThemeService;
        _themeImportExport = app?.ServiceProvider?.GetService(typeof(IThemeImportExportService)) as IThemeImportExportService;
        _completenessService = app?.ServiceProvider?.GetService(typeof(IThemeCompletenessService)) as IThemeCompletenessService;
        _logger = app?.ServiceProvider?.GetService(typeof(ILogger<ThemeEditorDialog>)) as ILogger<ThemeEditorDialog>;
        _localizationService = app?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;

        if (existingTheme != null)
        {
            _theme = existingTheme;
        }
        else
        {
            // Create new theme with default dark colors
            _theme = new Theme
            {
                Name = "CustomTheme",
                DisplayName = Localize("Theme_DisplayName_Custom", "Custom Theme"),
                IsDark = true,
                ColorTokens = new Dictionary<string, string>
                {
                    // Backgrounds
                    { "BackgroundBrush", "#FF1E1E1E" },
                    { "SurfaceBrush", "#FF2D2D30" },
                    
                    // Primary Colors
                    { "PrimaryBrush", "#FF0078D4" },
                    
                    // Text
                    { "TextBrush", "#FFFFFFFF" },
                    { "TextSecondaryBrush", "#FFCCCCCC" },
                    
                    // Borders
                    { "BorderBrush", "#FF555555" },
                    
                    // Accents
                    { "AccentBrush", "#FF0078D4" }
                },
                StyleOverrides = new Dictionary<string, string>
                {
                    { "WindowBackdrop", "Mica" }
                }
            };
        }

        // The order matters here: rows are built first, the original brushes are captured before
        // any preview write can happen, completeness is checked, and only then is the backdrop
        // selected, because the SelectedBackdrop setter writes StyleOverrides and applies the
        // backdrop.
        InitializeColorTokens();
        CaptureOriginalBrushes();
        CheckCompleteness();

        // Replacing the collection raises PropertyChanged; each AddBackdropOption call adds a
        // localized label and records the mapping in both directions.
        BackdropOptions = new ObservableCollection<string>();
        AddBackdropOption("None", "Theme_Backdrop_None", "None");
        AddBackdropOption("Mica", "Theme_Backdrop_Mica", "Mica");
        AddBackdropOption("Acrylic", "Theme_Backdrop_Acrylic", "Acrylic");
        AddBackdropOption("Tabbed", "Theme_Backdrop_Tabbed", "Tabbed");

        // A stored value is turned into its label. An unknown value such as "Blur" falls back to
        // the None label, and the setter then writes "None" back into StyleOverrides and applies
        // it, so the unknown value is replaced as soon as the dialog opens.
        if (_theme.StyleOverrides.TryGetValue("WindowBackdrop", out var initialBackdrop) && !string.IsNullOrWhiteSpace(initialBackdrop))
        {
            SelectedBackdrop = _backdropValueToDisplay.TryGetValue(initialBackdrop, out var displayValue) ? displayValue : _backdropValueToDisplay["None"];
        }
        else
        {
            // A missing or blank WindowBackdrop entry selects Mica, which the setter also writes
            // into the theme.
            SelectedBackdrop = _backdropValueToDisplay["Mica"];
        }
    }

    /// <summary>
    /// Label-to-value and value-to-label maps that only AddBackdropOption fills; if two labels
    /// localize to the same text, the later value wins in the label map.
    /// </summary>
    private readonly Dictionary<string, string> _backdropDisplayToValue = new();
    private readonly Dictionary<string, string> _backdropValueToDisplay = new();

    public ObservableCollection<ColorTokenViewModel> MissingTokens
    {
        get => _missingTokens;
        set
        {
            _missingTokens = value;
            OnPropertyChanged(nameof(MissingTokens));
        }
    }

    public string CompletenessStatus
    {
        get => _completenessStatus;
        set
        {
            _completenessStatus = value;
            OnPropertyChanged(nameof(CompletenessStatus));
        }
    }

    /// <summary>
    /// Bound one way to a progress bar whose range is 0 to 100 in the XAML.
    /// </summary>
    public double CompletenessPercentage
    {
        get => _completenessPercentage;
        set
        {
            _completenessPercentage = value;
            OnPropertyChanged(nameof(CompletenessPercentage));
        }
    }

    private ObservableCollection<string> _backdropOptions = new();
    public ObservableCollection<string> BackdropOptions
    {
        get => _backdropOptions;
        set
        {
            _backdropOptions = value;
            OnPropertyChanged(nameof(BackdropOptions));
        }
    }

    private string _selectedBackdrop = string.Empty;
    public string SelectedBackdrop
    {
        get => _selectedBackdrop;
        set
        {
            // The field starts empty and every label is non-empty because Localize falls back to a
            // non-empty default, so the constructor's first assignment always gets past this
            // check; picking the same item again does nothing.
            if (_selectedBackdrop != value)
            {
                _selectedBackdrop = value;
                // Labels are translated back to stored values, for example the localized Mica
                // label becomes "Mica"; text not found in the map is stored exactly as given.
                var backdropValue = _backdropDisplayToValue.TryGetValue(value, out var mapped) ? mapped : value;
                _theme.StyleOverrides["WindowBackdrop"] = backdropValue;
                // The backdrop is applied on every change as a live preview, not only when the
                // theme is saved.
                _themeService?.ApplyBackdropOverride(backdropValue);
                OnPropertyChanged(nameof(SelectedBackdrop));
            }
        }
    }

    /// <summary>
    /// Checks theme completeness and updates the UI
    /// </summary>
    private void CheckCompleteness()
    {
        // Without the service, the status text, progress bar and missing list keep their last
        // values, which are empty text, 0 and an empty list when the dialog opens.
        if (_completenessService == null) return;

        var report = _completenessService.AnalyzeTheme(_theme);
        
        // With the fallback text, a report of 7 provided out of 40 total tokens with 33 missing
        // reads "Incomplete (7/40 tokens, 33 missing)".
        CompletenessStatus = report.IsComplete 
            ? string.Format(Localize("Theme_Completeness_Complete_Format", "Complete ({0}/{1} tokens)"), report.ProvidedTokens, report.TotalTokens)
            : string.Format(Localize("Theme_Completeness_Incomplete_Format", "Incomplete ({0}/{1} tokens, {2} missing)"), report.ProvidedTokens, report.TotalTokens, report.MissingTokens.Count);
        
        CompletenessPercentage = report.CompletionPercentage;

        var missingTokensList = new ObservableCollection<ColorTokenViewModel>();
        foreach (var missingKey in report.MissingTokens)
        {
            // Each missing key is previewed with the brush the app currently holds under that key.
            // Anything that is not a SolidColorBrush, including a missing resource, gives the text
            // #FF000000 and a gray swatch; the + button later stores that text as the token value.
            var placeholderBrush = System.Windows.Application.Current.Resources[missingKey] as System.Windows.Media.SolidColorBrush;
            var placeholderColorHex = (placeholderBrush?.Color.ToString()) ?? "#FF000000";
            missingTokensList.Add(new ColorTokenViewModel
            {
                Key = missingKey,
                DisplayName = GetDisplayName(missingKey),
                Category = GetCategory(missingKey),
                ColorValue = placeholderColorHex,
                PreviewBrush = placeholderBrush ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray),
                IsMissing = true
            });
        }
        // Setting a new collection replaces the whole list shown in the missing-token area; rows
        // created by an earlier run are no longer part of it.
        MissingTokens = missingTokensList;
    }

    /// <summary>
    /// Gets or sets the theme name
    /// </summary>
    public string ThemeName
    {
        // Name is also the key that ThemeExistsAsync checks on save; edits here go straight into
        // the theme with no validation.
        get => _theme.Name;
        set
        {
            _theme.Name = value;
            OnPropertyChanged(nameof(ThemeName));
        }
    }

    /// <summary>
    /// Gets or sets the theme display name
    /// </summary>
    public string ThemeDisplayName
    {
        get => _theme.DisplayName;
        set
        {
            _theme.DisplayName = value;
            OnPropertyChanged(nameof(ThemeDisplayName));
        }
    }

    /// <summary>
    /// Gets or sets the theme author
    /// </summary>
    public string ThemeAuthor
    {
        get => _theme.Author;
        set
        {
            _theme.Author = value;
            OnPropertyChanged(nameof(ThemeAuthor));
        }
    }

    /// <summary>
    /// Gets or sets the theme description
    /// </summary>
    public string ThemeDescription
    {
        get => _theme.Description;
        set
        {
            _theme.Description = value;
            OnPropertyChanged(nameof(ThemeDescription));
        }
    }

    /// <summary>
    /// Gets or sets whether this is a dark theme
    /// </summary>
    public bool IsDarkTheme
    {
        // The getter uses the 0.299/0.587/0.114 brightness weights on BackgroundBrush: #FF1E1E1E
        // gives 30/255 ≈ 0.12, so the theme counts as dark, while #FFFFFFFF gives 1.0 and counts
        // as light. Unparsable text counts as dark.
        get
        {
            // Calculate based on background color brightness
            if (_theme.ColorTokens.TryGetValue("BackgroundBrush", out var bgHex))
            {
                try
                {
                    var bgColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bgHex);
                    var brightness = (0.299 * bgColor.R + 0.587 * bgColor.G + 0.114 * bgColor.B) / 255;
                    return brightness < 0.5;
                }
                catch
                {
                    return true;
                }
            }
            // The stored IsDark, which the setter writes, is only returned when the theme has no
            // BackgroundBrush token.
            return _theme.IsDark;
        }
        set
        {
            _theme.IsDark = value;
            OnPropertyChanged(nameof(IsDarkTheme));
        }
    }

    /// <summary>
    /// Gets the color tokens collection
    /// </summary>
    public ObservableCollection<ColorTokenViewModel> ColorTokens
    {
        get => _colorTokens;
        set
        {
            _colorTokens = value;
            OnPropertyChanged(nameof(ColorTokens));
        }
    }

    /// <summary>
    /// Gets the theme being edited
    /// </summary>
    public Theme Theme => _theme;

    /// <summary>
    /// Initializes color tokens from the theme
    /// </summary>
    private void InitializeColorTokens()
    {
        var tokens = new ObservableCollection<ColorTokenViewModel>();

        // Rows follow the dictionary's enumeration order; a null ColorTokens gives an empty list
        // instead of throwing.
        foreach (var kvp in _theme.ColorTokens ?? new Dictionary<string, string>())
        {
            try
            {
                // ColorConverter throws on text it cannot parse, such as "not-a-color"; the catch
                // still adds a row with the raw text so the value can be corrected, but its swatch
                // is red.
                var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(kvp.Value));
                tokens.Add(new ColorTokenViewModel
                {
                    Key = kvp.Key,
                    DisplayName = GetDisplayName(kvp.Key),
                    Category = GetCategory(kvp.Key),
                    ColorValue = kvp.Value,
                    PreviewBrush = brush,
                    IsMissing = false
                });
            }
            catch
            {
                // Invalid color, use red
                tokens.Add(new ColorTokenViewModel
                {
                    Key = kvp.Key,
                    DisplayName = GetDisplayName(kvp.Key),
                    Category = GetCategory(kvp.Key),
                    ColorValue = kvp.Value,
                    PreviewBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red),
                    IsMissing = false
                });
            }
        }

        // Assigned once at the end, so the binding receives the complete list in a single change
        // notification.
        ColorTokens = tokens;
    }

    /// <summary>
    /// Adds a missing token back into the theme
    /// </summary>
    private void AddMissingToken_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        // Tag holds the whole missing-row view model, because the XAML binds Tag to the row
        // itself.
        if (button.Tag is not ColorTokenViewModel token) return;

        // Skips keys already in the theme, so a repeated click cannot create a second row for the
        // same key.
        if (!_theme.ColorTokens.ContainsKey(token.Key))
        {
            // Add to colorTokens dictionary
            _theme.ColorTokens[token.Key] = token.ColorValue;

            // The placeholder colour becomes both the stored value and the app-wide preview; for a
            // gray-swatch row that value is #FF000000.
            ApplyTemporaryBrush(token.Key, token.ColorValue);

            // Add to ColorTokens list
            ColorTokens.Add(new ColorTokenViewModel
            {
                Key = token.Key,
                DisplayName = token.DisplayName,
                Category = token.Category,
                ColorValue = token.ColorValue,
                PreviewBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(token.ColorValue)),
                IsMissing = false
            });

            // Remove from MissingTokens list
            MissingTokens.Remove(token);

            // The new report counts the added key, and CheckCompleteness replaces MissingTokens
            // with a fresh collection, which supersedes the Remove above.
            CheckCompleteness();
        }
    }

    /// <summary>
    /// Opens Windows color picker dialog
    /// </summary>
    private void ColorPickerButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        // Tag holds the colour row's view model, so the handler can update its text and swatch
        // directly.
        if (button.Tag is not ColorTokenViewModel token) return;

        try
        {
            // Unparsable text in the row throws here, before the picker opens, and ends in the
            // error message in the catch.
            var currentColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(token.ColorValue);
            var originalAlpha = currentColor.A;

            // Use WinForms ColorDialog for picking the color
            using var dialog = new System.Windows.Forms.ColorDialog
            {
                AllowFullOpen = true,
                FullOpen = true, // Show custom colors section by default
                Color = System.Drawing.Color.FromArgb(
                    currentColor.R,
                    currentColor.G,
                    currentColor.B
                )
            };

            // ShowDialog blocks until the picker closes; if the user cancels, the theme and
            // preview stay unchanged.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Preserve original alpha channel (ColorDialog doesn't support alpha)
                var c = dialog.Color;
                // Example: an alpha of 0x80 and a picked RGB of 255,128,0 give "#80FF8000", which
                // the row, the theme dictionary and the app preview all receive.
                var hexColor = $"#{originalAlpha:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
                token.ColorValue = hexColor;
                token.PreviewBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(originalAlpha, c.R, c.G, c.B)
                );
                _theme.ColorTokens[token.Key] = hexColor;
                ApplyTemporaryBrush(token.Key, hexColor);
                CheckCompleteness();
            }
        }
        catch (Exception ex)
        {
            // The key is logged as a structured value; the user only sees the exception message.
            _logger?.LogWarning(ex, "Failed to open color picker for token: {Key}", token.Key);
            DialogHelper.ShowMessage(
                string.Format(Localize("Message_FailedToOpenColorPicker", "Failed to open color picker: {0}"), ex.Message),
                "Common_Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Converts color token key to friendly display name
    /// </summary>
    private string GetDisplayName(string key)
    {
        // Unknown keys, such as a custom "ChartLineBrush", are shown as the raw key; known keys
        // show the localized label or its English fallback.
        if (!TokenMetadata.TryGetValue(key, out var meta))
        {
            return key;
        }

        return Localize(meta.LabelKey, meta.LabelFallback);
    }

    /// <summary>
    /// Groups color tokens into friendly categories
    /// </summary>
    private string GetCategory(string key)
    {
        if (!TokenMetadata.TryGetValue(key, out var meta))
        {
            // Every key not listed in TokenMetadata goes into one shared Other category.
            return Localize("ThemeToken_Category_Other", "Other");
        }

        return Localize(meta.CategoryKey, meta.CategoryFallback);
    }

    /// <summary>
    /// Captures original brushes from Application.Resources (only tokens with existing brushes)
    /// </summary>
    private void CaptureOriginalBrushes()
    {
        // Only keys listed in TokenMetadata are captured, and only when the current resource is a
        // SolidColorBrush; other keys previewed later have nothing here to restore.
        foreach (var key in TokenMetadata.Keys)
        {
            if (System.Windows.Application.Current.Resources[key] is System.Windows.Media.SolidColorBrush brush)
            {
                // Clone gives an independent copy, so later changes to the live brush do not reach
                // the snapshot.
                _originalBrushes[key] = brush.Clone();
            }
        }
    }

    /// <summary>
    /// Applies a temporary brush to Application.Resources for real-time preview
    /// </summary>
    private void ApplyTemporaryBrush(string key, string colorValue)
    {
        // Blank text is ignored instead of being parsed, so the current preview stays in place.
        if (string.IsNullOrWhiteSpace(colorValue))
            return;

        try
        {
            var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorValue));
            // Freezing makes the brush immutable, so it can be shared by every element that uses
            // it. Writing it at application level makes every DynamicResource reference to the key
            // update, including this dialog's own background and text.
            brush.Freeze();
            
            // Use Application.Current.Resources to override the entire chain (including System.* keys)
            if (!_originalBrushes.ContainsKey(key) && !_previewedResources.ContainsKey(key))
                _previewedResources[key] = System.Windows.Application.Current.Resources[key];
            System.Windows.Application.Current.Resources[key] = brush;
        }
        catch
        {
            // Invalid color hex — skip preview
        }
    }

    /// <summary>
    /// Reverts all temporary brushes to original values
    /// </summary>
    private void RevertTemporaryBrushes()
    {
        // ToList copies the entries before the loop, and each value is cloned again, so the stored
        // snapshot never becomes the live resource and can be restored more than once.
        foreach (var kvp in _originalBrushes.ToList())
        {
            System.Windows.Application.Current.Resources[kvp.Key] = kvp.Value.Clone();
        }
        foreach (var kvp in _previewedResources.ToList())
        {
            if (kvp.Value == null)
                System.Windows.Application.Current.Resources.Remove(kvp.Key);
            else
                System.Windows.Application.Current.Resources[kvp.Key] = kvp.Value;
        }
    }

    /// <summary>
    /// Updates preview brush when color text changes
    /// </summary>
    private void ColorTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Tag carries the row's Key. The Text binding updates ColorValue on every keystroke, but
        // the theme only gets the text once it parses: partial input such as "#FF123" fails and
        // leaves the theme at its last valid value.
        if (sender is TextBox textBox && textBox.Tag is string key)
        {
            try
            {
                var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(textBox.Text);
                var brush = new System.Windows.Media.SolidColorBrush(color);

                // Rows are looked up by key; keys come from a dictionary, so at most one row
                // matches.
                var token = ColorTokens.FirstOrDefault(t => t.Key == key);
                if (token != null)
                {
                    token.PreviewBrush = brush;
                    _theme.ColorTokens[key] = textBox.Text;
                    ApplyTemporaryBrush(key, textBox.Text);
                    // Runs on every keystroke that parses, so the missing list is rebuilt while
                    // the user types.
                    CheckCompleteness();
                }
            }
            catch
            {
                // Invalid color, don't update preview
            }
        }
    }

    /// <summary>
    /// Saves the theme
    /// </summary>
    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // A Click handler has to be async void, so every failure, including those from the awaited
        // calls, is caught here instead of reaching the dispatcher.
        try
        {
            if (_themeImportExport == null)
            {
                DialogHelper.ShowMessage("Message_ThemeImportExportServiceUnavailable", "Common_Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Check if theme with this name already exists
            if (await _themeImportExport.ThemeExistsAsync(_theme.Name))
            {
                var result = DialogHelper.ShowMessage(
                    string.Format(Localize("Message_ThemeAlreadyExists", "Theme \"{0}\" already exists. Overwrite?"), _theme.Name),
                    Localize("Title_ThemeAlreadyExists", "Theme Already Exists"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning
                );
                
                if (result == MessageBoxResult.No)
                {
                    return; // User cancelled
                }
            }

            // Update IsDark based on current colors
            if (_theme.ColorTokens.TryGetValue("BackgroundBrush", out var bgHex))
            {
                try
                {
                    // Same brightness rule as IsDarkTheme: #FF0078D4 gives (0.587·120 +
                    // 0.114·212)/255 ≈ 0.37, so IsDark becomes true; with no BackgroundBrush token
                    // or with unparsable text, the previous IsDark is kept.
                    var bgColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bgHex);
                    var brightness = (0.299 * bgColor.R + 0.587 * bgColor.G + 0.114 * bgColor.B) / 255;
                    _theme.IsDark = brightness < 0.5;
                }
                catch
                {
                    // Keep current value
                }
            }

            // Export theme to file
            await _themeImportExport.ExportThemeAsync(_theme, null, true);
            
            DialogHelper.ShowMessage(
                Localize("Message_ThemeSavedSuccessfully", "Theme saved successfully."),
                Localize("Common_Success", "Success"), MessageBoxButton.OK, MessageBoxImage.Information);
            
            // Setting DialogResult on a window opened with ShowDialog closes it and returns true
            // to the caller; brushes previewed while editing stay in the application resources.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to save theme");
            DialogHelper.ShowMessage(
                string.Format(Localize("Message_ThemeSaveFailed_Format", "Failed to save theme: {0}"), ex.Message),
                Localize("Common_Error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error
            );
        }
    }

    /// <summary>
    /// Saves and applies the theme
    /// </summary>
    private async void SaveAndApplyButton_Click(object sender, RoutedEventArgs e)
    {
        // Same flow as Save, except that IsDark is updated before the service check and the theme
        // is applied after the export; because the export is awaited first, an export failure
        // skips applying.
        try
        {
            // Update IsDark based on current colors
            if (_theme.ColorTokens.TryGetValue("BackgroundBrush", out var bgHex))
            {
                try
                {
                    var bgColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bgHex);
                    var brightness = (0.299 * bgColor.R + 0.587 * bgColor.G + 0.114 * bgColor.B) / 255;
                    _theme.IsDark = brightness < 0.5;
                }
                catch
                {
                    // Keep current value
                }
            }

            if (_themeImportExport == null)
            {
                DialogHelper.ShowMessage("Message_ThemeImportExportServiceUnavailable", "Common_Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Check if theme with this name already exists
            if (await _themeImportExport.ThemeExistsAsync(_theme.Name))
            {
                var result = DialogHelper.ShowMessage(
                    string.Format(Localize("Message_ThemeAlreadyExists", "Theme \"{0}\" already exists. Overwrite?"), _theme.Name),
                    Localize("Title_ThemeAlreadyExists", "Theme Already Exists"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning
                );
                
                if (result == MessageBoxResult.No)
                {
                    return; // User cancelled
                }
            }

            // Save theme first with overwrite
            await _themeImportExport.ExportThemeAsync(_theme, null, true);

            // Apply theme
            if (_themeService != null)
            {
                // Skipped when the theme service is absent; the success message still appears.
                await _themeService.ApplyCustomThemeAsync(_theme);
            }
            
            DialogHelper.ShowMessage("Message_ThemeSavedAndAppliedSuccessfully", "Common_Success", MessageBoxButton.OK, MessageBoxImage.Information);
            
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to save and apply theme");
            DialogHelper.ShowMessage(
                string.Format(Localize("Message_FailedToSaveAndApplyTheme", "Failed to save and apply theme: {0}"), ex.Message),
                "Common_Error", MessageBoxButton.OK, MessageBoxImage.Error
            );
        }
    }

    /// <summary>
    /// Cancels editing
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Revert temporary brushes to original values
        RevertTemporaryBrushes();
        // Only previewed brushes are restored or removed above; theme fields and the backdrop
        // override set while editing are not rolled back.
        DialogResult = false;
        Close();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Every caller in this class passes nameof explicitly; CallerMemberName only supplies the name
    /// when the argument is left out.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// A service result that is blank or equal to the key itself counts as not found, so an
    /// untranslated "Theme_Backdrop_Mica" yields "Mica"; with no service every call returns the
    /// fallback.
    /// </summary>
    private string Localize(string key, string fallback = "")
    {
        if (_localizationService == null)
            return fallback;

        var localized = _localizationService.GetString(key);
        return string.IsNullOrWhiteSpace(localized) || localized == key
            ? fallback
            : localized;
    }

    private void AddBackdropOption(string value, string labelKey, string labelFallback)
    {
        // The localized label is what the combo shows, while the raw value is what StyleOverrides
        // stores and ApplyBackdropOverride receives.
        var label = Localize(labelKey, labelFallback);
        _backdropDisplayToValue[label] = value;
        _backdropValueToDisplay[value] = label;
        BackdropOptions.Add(label);
    }
}
