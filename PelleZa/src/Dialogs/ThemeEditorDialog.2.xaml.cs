/*
 * Edits a theme's metadata and color tokens in a window that binds to itself as its DataContext.
 * The constructor looks up its services from the application's service provider, and any of them
 * may come back null. It then either takes the given theme or builds a dark default, and fills the
 * token rows before the first completeness check. Picking a color, typing a value or adding a
 * missing token writes into `_theme.ColorTokens`; each of these except adding a token then reruns
 * `CheckCompleteness`, which rebuilds `MissingTokens`. Save exports the theme after an overwrite
 * prompt and a luminance-based `IsDark` update, and Save and Apply also applies it.
 * `ColorTokenViewModel` holds one row's key, color string, preview brush and missing flag, and
 * raises change notifications for each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using MahApps.Metro.Controls;
using PelleZa.Data.Models;
using PelleZa.Services;
using PelleZa.Services.UI;
using PelleZa.Services.Localization;

namespace PelleZa.Dialogs;

/// <summary>
/// Interaction logic for ThemeEditorDialog.xaml
/// </summary>
public partial class ThemeEditorDialog : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Every service field is nullable because resolution goes through `GetService` and `as`. A
    /// missing service makes the dependent feature skip its work or report an error, instead of
    /// failing construction.
    /// </summary>
    private readonly ILogger<ThemeEditorDialog>? _logger;
    private readonly IThemeService? _themeService;
    private readonly IThemeImportExportService? _themeImportExport;
    private readonly IThemeCompletenessService? _completenessService;
    private readonly ILocalizationService? _localizationService;
    /// <summary>
    /// This is the model that every edit writes into; the `Theme` property exposes it to the caller
    /// once the dialog has closed.
    /// </summary>
    private Theme _theme;
    /// <summary>
    /// Holds one row for each token that already has a value in the theme; toolbar and text-box
    /// edits look rows up here by key.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<ColorTokenViewModel> _colorTokens = new();
    /// <summary>
    /// Holds the tokens the completeness report lists as absent; `CheckCompleteness` replaces this
    /// whole collection on each run.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<ColorTokenViewModel> _missingTokens = new();
    private string _completenessStatus = string.Empty;

    /// <summary>
    /// Passing null makes the dialog start from a dark default theme named "CustomTheme" with seven
    /// brush tokens.
    /// </summary>
    public ThemeEditorDialog(Theme? existingTheme = null)
    {
        InitializeComponent();
        // Setting the DataContext to the window itself lets the XAML bind to `ThemeName`,
        // `ColorTokens`, `MissingTokens` and the other properties defined here.
        this.DataContext = this;

        // If the current application is not an `App`, or its ServiceProvider is null, every
        // service below stays null.
        var app = Application.Current as App;
        _themeService = app?.ServiceProvider?.GetService(typeof(IThemeService)) as IThemeService;
        _themeImportExport = app?.ServiceProvider?.GetService(typeof(IThemeImportExportService)) as IThemeImportExportService;
        _completenessService = app?.ServiceProvider?.GetService(typeof(IThemeCompletenessService)) as IThemeCompletenessService;
        _logger = app?.ServiceProvider?.GetService(typeof(ILogger<ThemeEditorDialog>)) as ILogger<ThemeEditorDialog>;
        _localizationService = app?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;

        if (existingTheme != null)
        {
            // The given theme is kept as is, so edits go to the object the caller passed in.
            _theme = existingTheme;
        }
        else
        {
            // Create a new theme with default dark colors
            _theme = new Theme
            {
                Name = "CustomTheme",
                DisplayName = "Custom Theme",
                IsDark = true,
                ColorTokens = new Dictionary<string, string>
                {
                    { "BackgroundBrush", "#FF1E1E1E" },
                    { "SurfaceBrush", "#FF2D2D30" },
                    { "PrimaryBrush", "#FF0078D4" },
                    { "TextBrush", "#FFFFFFFF" },
                    { "TextSecondaryBrush", "#FFCCCCCC" },
                    { "BorderBrush", "#FF555555" },
                    { "AccentBrush", "#FF0078D4" }
                },
                StyleOverrides = new Dictionary<string, string>()
            };
        }

        // Token rows are built before the completeness check so that both collections exist when
        // the window first renders.
        InitializeColorTokens();
        CheckCompleteness();
    }

    public System.Collections.ObjectModel.ObservableCollection<ColorTokenViewModel> MissingTokens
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
    /// Without a completeness service, the status text stays empty and `MissingTokens` keeps its
    /// initial empty collection.
    /// </summary>
    private void CheckCompleteness()
    {
        if (_completenessService == null) return;

        // For example, a report with 7 provided tokens out of 20 produces "Incomplete (7/20
        // tokens, 13 missing)".
        var report = _completenessService.AnalyzeTheme(_theme);
        CompletenessStatus = report.IsComplete 
            ? $"Complete ({report.ProvidedTokens}/{report.TotalTokens} tokens)" 
            : $"Incomplete ({report.ProvidedTokens}/{report.TotalTokens} tokens, {report.MissingTokens.Count} missing)";

        var missingList = new System.Collections.ObjectModel.ObservableCollection<ColorTokenViewModel>();
        foreach (var missingKey in report.MissingTokens)
        {
            // The suggested value for a missing token comes from the application's current
            // resources under the same key. `Color.ToString()` gives an "#AARRGGBB" string.
            var defaultBrush = global::System.Windows.Application.Current.Resources[missingKey] as SolidColorBrush;
            // When no `SolidColorBrush` exists under that key, the row shows "#FF000000" as its
            // value but a gray preview brush.
            var defaultColorValue = defaultBrush?.Color.ToString() ?? "#FF000000";
            
            missingList.Add(new ColorTokenViewModel
            {
                Key = missingKey,
                ColorValue = defaultColorValue,
                PreviewBrush = defaultBrush ?? new SolidColorBrush(Colors.Gray),
                IsMissing = true
            });
        }
        // The collection is replaced through the setter rather than edited in place, so bindings
        // get a PropertyChanged for the new instance.
        MissingTokens = missingList;
    }

    /// <summary>
    /// These metadata properties read and write the theme directly, so every edit reaches `_theme`
    /// immediately.
    /// </summary>
    public string ThemeName
    {
        get => _theme.Name;
        set { _theme.Name = value; OnPropertyChanged(nameof(ThemeName)); }
    }
    

    public string ThemeDisplayName
    {
        get => _theme.DisplayName;
        set { _theme.DisplayName = value; OnPropertyChanged(nameof(ThemeDisplayName)); }
    }
    

    public string ThemeAuthor
    {
        get => _theme.Author;
        set { _theme.Author = value; OnPropertyChanged(nameof(ThemeAuthor)); }
    }
    

    public string ThemeDescription
    {
        get => _theme.Description;
        set { _theme.Description = value; OnPropertyChanged(nameof(ThemeDescription)); }
    }
    

    /// <summary>
    /// When a BackgroundBrush token exists, the getter derives darkness from its color and ignores
    /// the stored `IsDark` flag. The setter only writes that flag.
    /// </summary>
    public bool IsDarkTheme
    {
        get
        {
            if (!_theme.ColorTokens.TryGetValue("BackgroundBrush", out var backgroundBrushValue))
                return _theme.IsDark;

            try
            {
                // Example: the default "#FF1E1E1E" has R=G=B=30, which gives 30/255 ≈ 0.12. That
                // is below 0.5, so the theme counts as dark.
                var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(backgroundBrushValue);
                // Simple luminance heuristic: (0.299*R + 0.587*G + 0.114*B) / 255 < 0.5 = dark
                return (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255.0 < 0.5;
            }
            catch
            {
                // A background value that cannot be parsed counts as dark.
                return true;
            }
        }
        set { _theme.IsDark = value; OnPropertyChanged(nameof(IsDarkTheme)); }
    }

    public System.Collections.ObjectModel.ObservableCollection<ColorTokenViewModel> ColorTokens
    {
        get => _colorTokens;
        set { _colorTokens = value; OnPropertyChanged(nameof(ColorTokens)); }
    }

    public Theme Theme => _theme;

    /// <summary>
    /// Builds one row per dictionary entry and treats a null ColorTokens dictionary as empty.
    /// </summary>
    private void InitializeColorTokens()
    {
        var coll = new System.Collections.ObjectModel.ObservableCollection<ColorTokenViewModel>();
        var dict = _theme.ColorTokens ?? new Dictionary<string, string>();
        foreach (var kv in dict)
        {
            try
            {
                var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(kv.Value));
                coll.Add(new ColorTokenViewModel { Key = kv.Key, ColorValue = kv.Value, PreviewBrush = brush, IsMissing = false });
            }
            catch
            {
                // A value that cannot be parsed is still listed with its original text, and a red
                // preview marks it as invalid.
                coll.Add(new ColorTokenViewModel { Key = kv.Key, ColorValue = kv.Value, PreviewBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red), IsMissing = false });
            }
        }
        ColorTokens = coll;
    }

    /// <summary>
    /// The button's Tag carries the row from `MissingTokens`. A key already in the theme is
    /// skipped, so a repeated click adds nothing.
    /// </summary>
    private void AddMissingToken_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button btn) return;
        if (btn.Tag is not ColorTokenViewModel token) return;

        if (!_theme.ColorTokens.ContainsKey(token.Key))
        {
            // The suggested default is written into the theme first; a new non-missing row is then
            // added to `ColorTokens`, because the missing row itself is not reused.
            _theme.ColorTokens[token.Key] = token.ColorValue;
            
            // Add to main tokens collection
            ColorTokens.Add(new ColorTokenViewModel
            {
                Key = token.Key,
                ColorValue = token.ColorValue,
                PreviewBrush = token.PreviewBrush,
                IsMissing = false
            });

            // Remove from missing tokens collection
            MissingTokens.Remove(token);
            
            // Recheck completeness status
            CheckCompleteness();
        }
    }

    /// <summary>
    /// The button's Tag must hold the row to edit; any other sender or Tag does nothing.
    /// </summary>
    private void ColorPickerButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) 
        {
            return;
        }
        if (btn.Tag is not ColorTokenViewModel token) 
        {
            return;
        }

        // Create a simple color picker dialog
        try
        {
            // Parse the current color - use ColorConverter which handles hex strings properly
            Color currentColor = (Color)System.Windows.Media.ColorConverter.ConvertFromString(token.ColorValue);

            // Create a window for the color picker
            var colorPickerDialog = new Window
            {
                Title = "Select Color",
                Width = 500,
                Height = 400,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize
            };
            
            // Set background color from resources or default
            var backgroundBrush = TryFindResource("MahApps.Brushes.Control.Background") as Brush;
            // When the MahApps control background resource is not found, the picker falls back to
            // a fixed dark gray (30,30,30).
            if (backgroundBrush != null)
                colorPickerDialog.Background = backgroundBrush;
            else
                colorPickerDialog.Background = new SolidColorBrush(Color.FromRgb(30, 30, 30));

            // The canvas starts at the token's current color. Parsing that color happens first, so
            // an invalid stored value throws into the catch below before any window appears.
            var colorCanvas = new ColorCanvas
            {
                SelectedColor = currentColor,
                Margin = new Thickness(16),
                AreRgbChannelsVisible = true,
                AreHsvChannelsVisible = true,
                IsAlphaChannelVisible = true,
                IsColorNameVisible = true,
                IsEyeDropperVisible = true
            };

            // The OK and Cancel buttons share the flat MahApps style only when that resource can
            // be found.
            var okButton = new Button
            {
                Content = "OK",
                Width = 80,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 0)
            };

            // Apply the flat button style if available
            var buttonStyle = TryFindResource("MahApps.Styles.Button.Flat") as Style;
            if (buttonStyle != null)
            {
                okButton.Style = buttonStyle;
            }

            var cancelButton = new Button
            {
                Content = "Cancel",
                Width = 80,
                Height = 30
            };
            
            if (buttonStyle != null)
            {
                cancelButton.Style = buttonStyle;
            }

            var buttonPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(16, 0, 16, 16)
            };
            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);

            var mainGrid = new Grid();
            // The first row is star-sized so the canvas takes all the height left after the
            // auto-sized button row.
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            Grid.SetRow(colorCanvas, 0);
            Grid.SetRow(buttonPanel, 1);
            mainGrid.Children.Add(colorCanvas);
            mainGrid.Children.Add(buttonPanel);
            colorPickerDialog.Content = mainGrid;

            // Cancelling or closing the picker window leaves the token, its preview and the theme
            // unchanged; only OK writes anything back.
            okButton.Click += (s, args) =>
            {
                if (colorCanvas.SelectedColor != null)
                {
                    var newColor = colorCanvas.SelectedColor.Value;
                    // Formats the color as uppercase "#AARRGGBB". For example, A=255, R=0, G=120,
                    // B=212 gives "#FF0078D4", the default primary color.
                    var newColorString = $"#{newColor.A:X2}{newColor.R:X2}{newColor.G:X2}{newColor.B:X2}";
                    
                    token.ColorValue = newColorString;
                    token.PreviewBrush = new SolidColorBrush(newColor);
                    // The row, its preview and the theme dictionary are all updated together so
                    // that the list and the saved theme stay in step.
                    _theme.ColorTokens[token.Key] = newColorString;
                    CheckCompleteness();
                }
                colorPickerDialog.DialogResult = true;
                colorPickerDialog.Close();
            };

            cancelButton.Click += (s, args) =>
            {
                colorPickerDialog.DialogResult = false;
                colorPickerDialog.Close();
            };

            // Show the dialog
            colorPickerDialog.ShowDialog();
        }
        catch (Exception ex)
        {
            // The error text uses the localized format string with the exception message when
            // localization is available, and an English fallback otherwise.
            _logger?.LogWarning(ex, "Failed to open color picker for token: {Key}", token.Key);
            DialogHelper.ShowMessage(_localizationService != null ? string.Format(_localizationService.GetString("Message_FailedToOpenColorPicker"), ex.Message) : "Failed to open color picker: " + ex.Message, "Common_Message_Error_Title", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The TextBox Tag holds the token key as a string. Every change of text is parsed on its own.
    /// </summary>
    private void ColorTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox textBox) return;
        if (textBox.Tag is not string key) return;

        try
        {
            // Partial input such as "#FF12" fails to parse and is ignored, so the theme keeps its
            // last valid value while the user types.
            var brush = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(textBox.Text));
            
            // Find the token and update its preview
            var token = ColorTokens.FirstOrDefault(t => t.Key == key);
            if (token != null)
            {
                // Only keys already present in `ColorTokens` are updated. This path changes the
                // preview brush and the dictionary entry, but not the row's `ColorValue`.
                token.PreviewBrush = brush;
                _theme.ColorTokens[key] = textBox.Text;
                CheckCompleteness();
            }
        }
        catch
        {
            // Invalid color format, ignore
        }
    }


    /// <summary>
    /// This async void handler catches every exception itself, so a failure shows a message instead
    /// of leaving the task unobserved.
    /// </summary>
    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_themeImportExport == null)
            {
                DialogHelper.ShowMessage("Message_ThemeImportExportServiceUnavailable", "Common_Message_Error_Title", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Check if theme name already exists
            if (await _themeImportExport.ThemeExistsAsync(_theme.Name))
            {
                // Answering No returns with the dialog still open, and the theme is neither
                // written nor closed.
                var result = DialogHelper.ShowMessage($"A theme named '{_theme.Name}' already exists. Do you want to overwrite it?", "Theme Already Exists", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.No)
                {
                    return;
                }
            }

            // Set the IsDark property based on background brush luminance
            if (_theme.ColorTokens.TryGetValue("BackgroundBrush", out var backgroundBrushValue))
            {
                try
                {
                    var backgroundColor = (Color)System.Windows.Media.ColorConverter.ConvertFromString(backgroundBrushValue);
                    var luminance = (0.299 * backgroundColor.R + 0.587 * backgroundColor.G + 0.114 * backgroundColor.B) / 255.0;
                    _theme.IsDark = luminance < 0.5;
                }
                catch
                {
                    // Ignore if we can't parse the color
                }
            }

            // Export the theme - force overwrite to ensure the file is updated
            await _themeImportExport.ExportThemeAsync(_theme, null, overwrite: true);

            // Save only exports the theme and never applies it. Setting `DialogResult` to true
            // reports success to whoever called `ShowDialog`.
            DialogHelper.ShowMessage("Theme saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            // We do not apply the theme here; user can control application by applying explicitly if wanted.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to save theme");
            DialogHelper.ShowMessage("Failed to save theme: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Unlike Save, this handler recomputes `IsDark` before checking that the export service is
    /// available.
    /// </summary>
    private async void SaveAndApplyButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Set the IsDark property based on background brush luminance
            if (_theme.ColorTokens.TryGetValue("BackgroundBrush", out var backgroundBrushValue))
            {
                try
                {
                    var backgroundColor = (Color)System.Windows.Media.ColorConverter.ConvertFromString(backgroundBrushValue);
                    var luminance = (0.299 * backgroundColor.R + 0.587 * backgroundColor.G + 0.114 * backgroundColor.B) / 255.0;
                    _theme.IsDark = luminance < 0.5;
                }
                catch
                {
                    // Ignore if we can't parse the color
                }
            }

            if (_themeImportExport == null)
            {
                DialogHelper.ShowMessage("Message_ThemeImportExportServiceUnavailable", "Common_Message_Error_Title", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Check if theme name already exists
            if (await _themeImportExport.ThemeExistsAsync(_theme.Name))
            {
                var result = DialogHelper.ShowMessage($"A theme named '{_theme.Name}' already exists. Do you want to overwrite it?", "Theme Already Exists", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.No)
                {
                    return;
                }
            }

            // Export the theme - force overwrite to ensure the file is updated
            await _themeImportExport.ExportThemeAsync(_theme, null, overwrite: true);

            // Apply the theme if service is available
            if (_themeService != null)
            {
                // Applying the theme is skipped when the theme service is unavailable, yet the
                // success message below is shown anyway.
                await _themeService.ApplyCustomThemeAsync(_theme);
            }

            DialogHelper.ShowMessage("Message_ThemeSavedAndAppliedSuccessfully", "Title_Success", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to save and apply theme");
            DialogHelper.ShowMessage(_localizationService != null ? string.Format(_localizationService.GetString("Message_FailedToSaveAndApplyTheme"), ex.Message) : "Failed to save and apply theme: " + ex.Message, "Common_Message_Error_Title", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Edits already written into `_theme` are not reverted by cancelling.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises the event on every setter call, even when the new value equals the old one.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// View model for color tokens
/// </summary>
public class ColorTokenViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// `Key` matches the theme dictionary key and the string Tag that `ColorTextBox_TextChanged`
    /// uses for its lookup.
    /// </summary>
    private string _key = string.Empty;
    private string _colorValue = string.Empty;
    /// <summary>
    /// A row starts with a transparent preview until a brush is assigned.
    /// </summary>
    private System.Windows.Media.SolidColorBrush _previewBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
    private bool _isMissing;

    public string Key
    {
        get => _key;
        set { _key = value; OnPropertyChanged(nameof(Key)); }
    }
    

    public string ColorValue
    {
        get => _colorValue;
        set { _colorValue = value; OnPropertyChanged(nameof(ColorValue)); }
    }
    

    public System.Windows.Media.SolidColorBrush PreviewBrush
    {
        get => _previewBrush;
        set { _previewBrush = value; OnPropertyChanged(nameof(PreviewBrush)); }
    }

    /// <summary>
    /// True only for rows built by `CheckCompleteness` for `MissingTokens`; rows in `ColorTokens`
    /// are always created with false.
    /// </summary>
    public bool IsMissing
    {
        get => _isMissing;
        set { _isMissing = value; OnPropertyChanged(nameof(IsMissing)); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
