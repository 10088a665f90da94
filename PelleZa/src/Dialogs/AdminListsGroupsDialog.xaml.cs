/*
 * Shows an administrator the server lists and groups passed in by the caller, and runs one of
 * three actions on a chosen row: blacklist a list, blacklist a group, or move a group to a new
 * owner. The window is its own binding source, so the two grids read the Lists and Groups
 * properties. Each row button's handler takes the row item from the button's DataContext and
 * passes it to an async method. That method asks for input in an InputDialog, checks that Steam is
 * initialized and has a signed-in user, and then calls the discovery service. On success the
 * dialog closes; on failure it stays open and shows an error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using PelleZa.Services;
using PelleZa.Services.Contracts;
using PelleZa.Services.Localization;

namespace PelleZa.Dialogs;

public partial class AdminListsGroupsDialog : Window, System.ComponentModel.INotifyPropertyChanged
{
    private readonly ILogger<AdminListsGroupsDialog> _logger;
    private readonly WebsiteServerDiscoveryService? _discoveryService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Never null after construction; the constructor swaps a null argument for an empty list, so
    /// the grid just shows no rows.
    /// </summary>
    private readonly List<AdminListInfo> _lists;
    private readonly List<AdminGroupInfo> _groups;
    private readonly ILocalizationService? _localizationService;

    /// <summary>
    /// These are public because DataContext is this window and the XAML binds ItemsSource to Lists
    /// and Groups by name.
    /// </summary>
    public List<AdminListInfo> Lists => _lists;
    public List<AdminGroupInfo> Groups => _groups;

    public AdminListsGroupsDialog(
        ILogger<AdminListsGroupsDialog> logger,
        WebsiteServerDiscoveryService discoveryService,
        IDialogService dialogService,
        List<AdminListInfo> lists,
        List<AdminGroupInfo> groups)
    {
        // The named grids and the Click handlers are wired here, before any field is set.
        InitializeComponent();
        _logger = logger;
        _discoveryService = discoveryService;
        _dialogService = dialogService;
        _lists = lists ?? new List<AdminListInfo>();
        _groups = groups ?? new List<AdminGroupInfo>();
        // The localization service comes from the application's service provider, not from a
        // constructor argument. It may be null, and then every Localize call returns its English
        // fallback.
        _localizationService = ((App)Application.Current)?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;
        // With no DataContext set to this window, the grids' {Binding Lists} and {Binding Groups}
        // would find no source and stay empty.
        DataContext = this;
    }

    private async void BlacklistList_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button inherits that row's item as its DataContext, so this check picks out
        // the clicked list. Any other DataContext makes the click do nothing.
        if (sender is FrameworkElement fe && fe.DataContext is AdminListInfo listInfo)
        {
            await BlacklistListAsync(listInfo);
        }
    }

    private async void BlacklistGroup_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is AdminGroupInfo groupInfo)
        {
            await BlacklistGroupAsync(groupInfo);
        }
    }

    /// <summary>
    /// Returns true only when the discovery service exists and authentication ends in success. If
    /// the user declines the DiscoverAuthDialog prompt, it returns false with no error message;
    /// only a failed authentication attempt shows one.
    /// </summary>
    private async Task<bool> EnsureDiscoveryClientAuthAsync(ulong steamId)
    {
        if (_discoveryService == null)
        {
            return false;
        }

        var hasAuth = await _discoveryService.HasDiscoveryClientAuthAsync(steamId);
        // Because of short-circuit evaluation, the prompt appears only when there is no stored
        // auth for this Steam ID.
        if (!hasAuth && !DiscoverAuthDialog.ShowDialogAndGetResult())
        {
            return false;
        }

        var authenticated = await _discoveryService.EnsureDiscoveryClientAuthAsync(steamId);
        if (!authenticated)
        {
            _dialogService?.ShowError("Message_Discover_AuthFailed", "Dialog_DiscoverAuth_Title");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Blacklists one server list by name: asks for a reason, resolves the current Steam ID, makes
    /// sure discovery auth is in place, and then sends the request.
    /// </summary>
    private async Task BlacklistListAsync(AdminListInfo listInfo)
    {
        // Ask for reason
        var reasonDialog = new InputDialog(
            Localize("Dialog_AdminLists_BlacklistList_Title", "Blacklist List"),
            string.Format(
                Localize("Dialog_AdminLists_BlacklistList_Prompt_Format", "Enter reason for blacklisting list '{0}':"),
                listInfo.ListName),
            "")
        {
            Owner = this
        };

        // If the user cancels or leaves the reason blank (for example "   "), the method returns
        // before any Steam lookup or network call.
        if (reasonDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(reasonDialog.Answer))
        {
            return;
        }

        // Any exception from the Steam lookup, the auth step or the service call ends up here. It
        // is logged and its message is shown, and the dialog stays open.
        try
        {
            var steamService = ((App)Application.Current).ServiceProvider?.GetService(typeof(CustomSteamworksService)) as CustomSteamworksService;
            if (steamService == null || !steamService.IsInitialized)
            {
                _dialogService?.ShowError("Message_SteamNotAvailable", "Title_SteamNotAvailable");
                return;
            }

            var steamId = steamService.GetCurrentUserSteamID64();
            // A Steam ID of zero is treated as no signed-in user.
            if (steamId == 0)
            {
                _dialogService?.ShowError("Message_SteamIdUnavailable", "Title_SteamError");
                return;
            }

            if (!await EnsureDiscoveryClientAuthAsync(steamId))
            {
                return;
            }

            // Sends the entity kind "server_list" with the list name and the trimmed reason. If
            // the discovery service is null, the Task.FromResult(false) fallback sends control to
            // the failure branch.
            var success = await (_discoveryService?.BlacklistEntityAsync("server_list", listInfo.ListName, reasonDialog.Answer.Trim(), steamId)
                ?? Task.FromResult(false));

            if (success)
            {
                _dialogService?.ShowMessage(string.Format(Localize("Message_AdminLists_ListBlacklisted_Format", "List '{0}' has been blacklisted."), listInfo.ListName), "Common_Success");
                // The window closes only on success, so after a failure the user can retry from
                // the same grid.
                Close();
            }
            else
            {
                _dialogService?.ShowError("Message_AdminLists_BlacklistListFailed", "Common_Error");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to blacklist list");
            _dialogService?.ShowError(string.Format(Localize("Message_AdminLists_BlacklistListFailed_Format", "Failed to blacklist list: {0}"), ex.Message), "Common_Error");
        }
    }

    private async void ChangeGroupOwner_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is AdminGroupInfo groupInfo)
        {
            await ChangeGroupOwnerAsync(groupInfo);
        }
    }

    /// <summary>
    /// Moves a group to a new owner. The prompt shows the current owner; the answer must parse as a
    /// ulong. The request is keyed by the group's Id, not its name, and carries both the new owner
    /// and the caller's own Steam ID.
    /// </summary>
    private async Task ChangeGroupOwnerAsync(AdminGroupInfo groupInfo)
    {
        // Ask for new owner's Steam ID
        var ownerDialog = new InputDialog(
            Localize("Dialog_AdminLists_ChangeOwner_Title", "Change Group Owner"),
            string.Format(
                Localize("Dialog_AdminLists_ChangeOwner_Prompt_Format", "Enter new owner Steam ID for group '{0}':\n\nCurrent owner: {1}"),
                groupInfo.GroupName,
                groupInfo.CreatedBySteamId),
            "")
        {
            Owner = this
        };

        if (ownerDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(ownerDialog.Answer))
        {
            return;
        }

        try
        {
            var steamService = ((App)Application.Current).ServiceProvider?.GetService(typeof(CustomSteamworksService)) as CustomSteamworksService;
            if (steamService == null || !steamService.IsInitialized)
            {
                _dialogService?.ShowError("Message_SteamNotAvailable", "Title_SteamNotAvailable");
                return;
            }

            var steamId = steamService.GetCurrentUserSteamID64();
            if (steamId == 0)
            {
                _dialogService?.ShowError("Message_SteamIdUnavailable", "Title_SteamError");
                return;
            }

            var newOwnerSteamId = ownerDialog.Answer.Trim();
            // Input such as "abc", "12.5" or "18446744073709551616" (one more than ulong.MaxValue)
            // fails here and shows an invalid-input error.
            if (!ulong.TryParse(newOwnerSteamId, out _))
            {
                _dialogService?.ShowError("Message_AdminLists_InvalidSteamId", "Title_InvalidInput");
                return;
            }

            // The second parse cannot throw, because TryParse has already accepted this same
            // trimmed string. The success message shows that trimmed string.
            var success = await (_discoveryService?.ChangeGroupOwnerAsync(groupInfo.Id, ulong.Parse(newOwnerSteamId), steamId)
                ?? Task.FromResult(false));

            if (success)
            {
                _dialogService?.ShowMessage(string.Format(Localize("Message_AdminLists_GroupOwnerChanged_Format", "Group '{0}' ownership has been changed to Steam ID {1}."), groupInfo.GroupName, newOwnerSteamId), "Common_Success");
                Close();
            }
            else
            {
                _dialogService?.ShowError("Message_AdminLists_ChangeOwnerFailed", "Common_Error");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to change group owner");
            _dialogService?.ShowError(string.Format(Localize("Message_AdminLists_ChangeOwnerFailed_Format", "Failed to change group ownership: {0}"), ex.Message), "Common_Error");
        }
    }

    /// <summary>
    /// Follows the same steps as BlacklistListAsync, but sends the entity kind "server_group" and
    /// identifies the group by GroupName, not by Id.
    /// </summary>
    private async Task BlacklistGroupAsync(AdminGroupInfo groupInfo)
    {
        // Ask for reason
        var reasonDialog = new InputDialog(
            Localize("Dialog_AdminLists_BlacklistGroup_Title", "Blacklist Group"),
            string.Format(
                Localize("Dialog_AdminLists_BlacklistGroup_Prompt_Format", "Enter reason for blacklisting group '{0}':"),
                groupInfo.GroupName),
            "")
        {
            Owner = this
        };

        if (reasonDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(reasonDialog.Answer))
        {
            return;
        }

        try
        {
            var steamService = ((App)Application.Current).ServiceProvider?.GetService(typeof(CustomSteamworksService)) as CustomSteamworksService;
            if (steamService == null || !steamService.IsInitialized)
            {
                _dialogService?.ShowError("Message_SteamNotAvailable", "Title_SteamNotAvailable");
                return;
            }

            var steamId = steamService.GetCurrentUserSteamID64();
            if (steamId == 0)
            {
                _dialogService?.ShowError("Message_SteamIdUnavailable", "Title_SteamError");
                return;
            }

            if (!await EnsureDiscoveryClientAuthAsync(steamId))
            {
                return;
            }

            var success = await (_discoveryService?.BlacklistEntityAsync("server_group", groupInfo.GroupName, reasonDialog.Answer.Trim(), steamId)
                ?? Task.FromResult(false));

            if (success)
            {
                _dialogService?.ShowMessage(string.Format(Localize("Message_AdminLists_GroupBlacklisted_Format", "Group '{0}' has been blacklisted."), groupInfo.GroupName), "Common_Success");
                Close();
            }
            else
            {
                _dialogService?.ShowError("Message_AdminLists_BlacklistGroupFailed", "Common_Error");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to blacklist group");
            _dialogService?.ShowError(string.Format(Localize("Message_AdminLists_BlacklistGroupFailed_Format", "Failed to blacklist group: {0}"), ex.Message), "Common_Error");
        }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException unless the left mouse button is down, so it is
        // called only in that state.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult needs a window opened with ShowDialog; with it set, the caller's
        // ShowDialog returns false.
        DialogResult = false;
        Close();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a setter can call
    /// OnPropertyChanged() with no argument.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns the fallback when there is no service, when the lookup is blank, or when the lookup
    /// just echoes the key. For example, GetString("Common_X") returning "Common_X" counts as
    /// missing and yields the fallback.
    /// </summary>
    private string Localize(string key, string fallback = "")
    {
        if (_localizationService is null)
        {
            return fallback;
        }

        var value = _localizationService.GetString(key);
        return !string.IsNullOrWhiteSpace(value) && !string.Equals(value, key, StringComparison.Ordinal) ? value : fallback;
    }
}
