/*
 * Edits the in-game overlay for one scope: all servers (Settings, the main window), one server
 * (Edit Server) or one offline profile (Offline tab). The caller sets ScopeKind and ScopeId before
 * showing it. Loaded reads the scope's enable flag and template, the shared style and, for all
 * servers, the reboot-warning masters, and turns on the overlay's live preview; Closed turns the
 * preview off. Save writes everything back through OverlaySettingsService and re-applies it to
 * the live overlay. For a server an empty template or an undecided tick inherits; for an offline
 * profile an empty template uses the default.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using PelleZa.Overlay;

namespace PelleZa.Dialogs;

public partial class OverlayDesignerWindow : Window
{
    /// <summary>
    /// Only Global, Server and Offline exist; LoadAsync and Save_Click both treat any value other
    /// than Server or Offline as all servers.
    /// </summary>
    public enum OverlayScopeKind
    {
        Global,
        Server,
        Offline
    }

    public OverlayScopeKind ScopeKind { get; set; } = OverlayScopeKind.Global;

    /// <summary>The server id or offline profile id; unused for Global.</summary>
    public int ScopeId { get; set; }

    /// <summary>
    /// Each service is looked up from the App's provider and is null when the app, provider or
    /// registration is missing; without a settings service the fields stay empty and Save just
    /// closes.
    /// </summary>
    private readonly OverlaySettingsService? _settings;
    private readonly OverlayController? _controller;
    private readonly ILogger<OverlayDesignerWindow>? _logger;
    /// <summary>
    /// Starts as the default style and is replaced by the stored one in LoadAsync; Save builds the
    /// new style from it with a with expression, so if loading failed, fields not filled keep these
    /// default values.
    /// </summary>
    private OverlayStyle _style = OverlaySettingsService.DefaultStyle;

    public OverlayDesignerWindow()
    {
        InitializeComponent();

        var app = Application.Current as App;
        _settings = app?.ServiceProvider?.GetService(typeof(OverlaySettingsService)) as OverlaySettingsService;
        _controller = app?.ServiceProvider?.GetService(typeof(OverlayController)) as OverlayController;
        _logger = app?.ServiceProvider?.GetService(typeof(ILogger<OverlayDesignerWindow>)) as ILogger<OverlayDesignerWindow>;

        // The items are OverlayPosition values, so Save_Click can pattern-match SelectedItem back
        // to the enum.
        PositionBox.ItemsSource = Enum.GetValues<OverlayPosition>();
        Loaded += async (_, _) => await LoadAsync();
        Closed += (_, _) => _controller?.SetPreviewMode(false);
    }

    private async Task LoadAsync()
    {
        // Preview turns on before the settings check, so it is on even when nothing loads; the
        // Closed handler turns it off whichever button closes the window.
        _controller?.SetPreviewMode(true);
        if (_settings == null) return;

        try
        {
            // Only a server has an "inherit" state for the enable flag.
            EnabledBox.IsThreeState = ScopeKind == OverlayScopeKind.Server;
            // The reboot-warning controls are shown only for all servers, and only the Global
            // branch of Save_Click writes them.
            RebootWarnPanel.Visibility = ScopeKind == OverlayScopeKind.Global ? Visibility.Visible : Visibility.Collapsed;
            switch (ScopeKind)
            {
                case OverlayScopeKind.Server:
                    ScopeText.Text = $"Server #{ScopeId} (an empty template or an undecided tick follows its group and all servers)";
                    EnabledBox.IsChecked = await _settings.GetServerEnabledAsync(ScopeId);
                    TemplateBox.Text = await _settings.GetServerTemplateAsync(ScopeId);
                    break;
                case OverlayScopeKind.Offline:
                    ScopeText.Text = $"Offline profile #{ScopeId} (an empty template uses the default)";
                    EnabledBox.IsChecked = await _settings.GetOfflineEnabledAsync(ScopeId);
                    TemplateBox.Text = await _settings.GetOfflineTemplateAsync(ScopeId);
                    break;
                default:
                    ScopeText.Text = "All servers";
                    EnabledBox.IsChecked = await _settings.IsEnabledAsync();
                    TemplateBox.Text = await _settings.GetGlobalTemplateAsync();
                    WarnColourBox.IsChecked = await _settings.GetGlobalRebootWarnColourEnabledAsync();
                    WarnSoundBox.IsChecked = await _settings.GetGlobalRebootWarnSoundEnabledAsync();
                    // Written with the invariant culture so Save_Click's invariant parse reads it
                    // back, e.g. 5 shows as "5" in every locale.
                    WarnMinutesBox.Text = (await _settings.GetGlobalRebootWarnMinutesAsync()).ToString(CultureInfo.InvariantCulture);
                    break;
            }

            // GetStyleAsync takes no scope, so the same style is shown and saved whichever scope
            // is being edited.
            _style = await _settings.GetStyleAsync();
            FontSizeBox.Text = Inv(_style.FontSize);
            TextColourBox.Text = _style.TextColourHex;
            TextOpacityBox.Text = Inv(_style.TextOpacity);
            BgColourBox.Text = _style.BackgroundColourHex;
            BgOpacityBox.Text = Inv(_style.BackgroundOpacity);
            PositionBox.SelectedItem = _style.Position;
            OffsetXBox.Text = Inv(_style.OffsetX);
            OffsetYBox.Text = Inv(_style.OffsetY);
            WarnColourHexBox.Text = _style.RebootWarnColourHex;
        }
        catch (Exception ex)
        {
            // Fields filled before the failure keep their loaded values and the rest stay empty;
            // the window stays open and can still save.
            _logger?.LogWarning(ex, "Overlay designer: failed to load settings for {Scope} #{ScopeId}", ScopeKind, ScopeId);
        }
    }

    /// <summary>
    /// An async void event handler; every failure after the settings check is caught below, so none
    /// escapes to the dispatcher.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_settings == null)
        {
            Close();
            return;
        }

        try
        {
            switch (ScopeKind)
            {
                case OverlayScopeKind.Server:
                    // IsChecked is passed unchanged, so an undecided tick is stored as null; the
                    // Offline and Global branches turn null into false with == true.
                    await _settings.SetServerEnabledAsync(ScopeId, EnabledBox.IsChecked);
                    await _settings.SetServerTemplateAsync(ScopeId, TemplateBox.Text.Trim());
                    break;
                case OverlayScopeKind.Offline:
                    await _settings.SetOfflineEnabledAsync(ScopeId, EnabledBox.IsChecked == true);
                    await _settings.SetOfflineTemplateAsync(ScopeId, TemplateBox.Text.Trim());
                    break;
                default:
                    await _settings.SetEnabledAsync(EnabledBox.IsChecked == true);
                    await _settings.SetGlobalTemplateAsync(TemplateBox.Text.Trim());
                    await _settings.SetGlobalRebootWarnColourEnabledAsync(WarnColourBox.IsChecked == true);
                    await _settings.SetGlobalRebootWarnSoundEnabledAsync(WarnSoundBox.IsChecked == true);
                    // Text such as "10" is saved, while text that is not an integer, such as
                    // "10.5" or an empty box, leaves the stored minutes unchanged.
                    if (int.TryParse(WarnMinutesBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes))
                    {
                        await _settings.SetGlobalRebootWarnMinutesAsync(minutes);
                    }
                    break;
            }

            // A number that doesn't parse keeps the stored value.
            await _settings.SetStyleAsync(_style with
            {
                FontSize = ParseOr(FontSizeBox.Text, _style.FontSize),
                TextColourHex = TextColourBox.Text.Trim(),
                TextOpacity = ParseOr(TextOpacityBox.Text, _style.TextOpacity),
                BackgroundColourHex = BgColourBox.Text.Trim(),
                BackgroundOpacity = ParseOr(BgOpacityBox.Text, _style.BackgroundOpacity),
                Position = PositionBox.SelectedItem is OverlayPosition position ? position : _style.Position,
                OffsetX = ParseOr(OffsetXBox.Text, _style.OffsetX),
                OffsetY = ParseOr(OffsetYBox.Text, _style.OffsetY),
                RebootWarnColourHex = WarnColourHexBox.Text.Trim()
            });

            // The live overlay is re-applied only after every write has finished; if a write
            // throws, the earlier writes stay stored and the window remains open with the message.
            _controller?.ApplyCurrentSettings();
            Close();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Overlay designer: failed to save settings for {Scope} #{ScopeId}", ScopeKind, ScopeId);
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Closes without writing anything; the Closed handler still turns the preview off.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Formats with a dot as the decimal separator in every locale, e.g. 0.85 shows as "0.85", so
    /// ParseOr can read it back.
    /// </summary>
    private static string Inv(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Trims the text first, so " 14.5 " gives 14.5, while an empty box, "abc" or "0,8" fail under
    /// the invariant culture and return the fallback.
    /// </summary>
    private static double ParseOr(string text, double fallback) =>
        double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;
}
