/*
 * Asks the user whether to update outdated mods before a server is launched or loaded. The
 * constructor fills every text from the localization service resolved from the app's service
 * provider, and isLoadRequest picks between launch and load wording. Both buttons set Confirmed
 * and DialogResult before closing, so a caller showing it modally can read either one.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PelleZa.Services.Localization;

namespace PelleZa.Dialogs;

public partial class UpdateLaunchConfirmDialog : Window
{
    public bool Confirmed { get; private set; } = false;

    private readonly ILocalizationService? _localization;

    public UpdateLaunchConfirmDialog(string serverName, int modCount, string sizeText, bool isLoadRequest)
    {
        InitializeComponent();

        // Resolution yields null when the app or its provider is unavailable; Localize then
        // returns the English fallbacks.
        _localization = (Application.Current as App)?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;

        Title = string.Format(Localize("Dialog_UpdateLaunch_Title_Format", "Update mods for {0}?"), serverName);
        HeaderText.Text = Title;

        // A null or empty size drops the size part: 3 mods with "120 MB" gives "3 mods need
        // updating · 120 MB", and without a size it gives "3 mods need updating".
        if (string.IsNullOrEmpty(sizeText))
        {
            BodyText.Text = string.Format(
                Localize("Dialog_UpdateLaunch_Body_NoSize_Format", "{0} mods need updating"),
                modCount);
        }
        else
        {
            BodyText.Text = string.Format(
                Localize("Dialog_UpdateLaunch_Body_Format", "{0} mods need updating · {1}"),
                modCount,
                sizeText);
        }

        SubText.Text = isLoadRequest
            ? Localize("Dialog_UpdateLaunch_Sub_Load", "They need updating before you can load this server.")
            : Localize("Dialog_UpdateLaunch_Sub_Launch", "They need updating before you can play this server.");

        ConfirmButtonText.Text = isLoadRequest
            ? Localize("Dialog_UpdateLaunch_Button_UpdateLoad", "Update & Load")
            : Localize("Dialog_UpdateLaunch_Button_UpdateLaunch", "Update & Launch");
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        DialogResult = true;
        Close();
    }

    private void NotNow_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        DialogResult = false;
        Close();
    }

    private string Localize(string key, string fallback)
    {
        if (_localization is null) return fallback;
        string value = _localization.GetString(key);
        // A blank result, or one equal to the key itself, is treated as a missing translation.
        return (!string.IsNullOrWhiteSpace(value) && value != key) ? value : fallback;
    }
}
