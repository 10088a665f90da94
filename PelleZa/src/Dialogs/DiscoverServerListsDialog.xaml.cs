/*
 * Lets the user view, search, subscribe to, create, rename, delete, unsubscribe from and alias
 * shared server lists through the discovery service, with the window serving as its own binding
 * source. When the window loads, and after each successful change, it fetches the user's lists,
 * sorts them newest-updated first and selects the first one. Each changing action trims and checks
 * its input, confirms sign-in through EnsureDiscoveryClientAuthAsync, calls one service method,
 * then reloads on success or shows a warning on failure. The current selection fills the rename
 * and alias boxes and decides, together with the admin flag, which edit controls are enabled.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PelleZa.Services;
using PelleZa.Services.Localization;

namespace PelleZa.Dialogs;

public partial class DiscoverServerListsDialog : Window, System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Refilled in place with Clear and Add rather than replaced, so the ListBox keeps watching the
    /// same collection instance.
    /// </summary>
    public ObservableCollection<WebsiteServerDiscoveryService.DiscoverServerListInfo> Lists { get; } = new();

    public string SearchText
    {
        get => _searchText;
        // Null becomes empty so the handlers' Trim calls never see null, and the event fires on
        // every set, even when the value is unchanged.
        set { _searchText = value ?? string.Empty; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(SearchText))); }
    }
    private string _searchText = string.Empty;

    public string SubscribeIdentifier
    {
        get => _subscribeIdentifier;
        set { _subscribeIdentifier = value ?? string.Empty; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(SubscribeIdentifier))); }
    }
    private string _subscribeIdentifier = string.Empty;

    public string NewListName
    {
        get => _newListName;
        set { _newListName = value ?? string.Empty; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(NewListName))); }
    }
    private string _newListName = string.Empty;

    public string RenameListName
    {
        get => _renameListName;
        set { _renameListName = value ?? string.Empty; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(RenameListName))); }
    }
    private string _renameListName = string.Empty;

    public string AliasToSet
    {
        get => _aliasToSet;
        set { _aliasToSet = value ?? string.Empty; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AliasToSet))); }
    }
    private string _aliasToSet = string.Empty;

    /// <summary>
    /// Neither computed flag has a backing field, so any code that changes Selected or
    /// _hasAdminPermissions must raise both names itself, or the bound buttons keep their old
    /// enabled state.
    /// </summary>
    public bool CanEditSelected => Selected != null && (Selected.IsOwner || _hasAdminPermissions);
    /// <summary>
    /// Setting an alias needs admin rights; owning the list is not enough.
    /// </summary>
    public bool CanSetAlias => Selected != null && _hasAdminPermissions;

    public WebsiteServerDiscoveryService.DiscoverServerListInfo? Selected
    {
        get => _selected;
        set
        {
            _selected = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Selected)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanEditSelected)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanSetAlias)));
            // Choosing another list overwrites any half-typed rename or alias text with that
            // list's stored values, and clearing the selection empties both boxes.
            RenameListName = _selected?.ListName ?? string.Empty;
            AliasToSet = _selected?.AdminAlias ?? string.Empty;
        }
    }
    private WebsiteServerDiscoveryService.DiscoverServerListInfo? _selected;

    private readonly WebsiteServerDiscoveryService _discoveryService;
    private readonly ulong _steamId;
    /// <summary>
    /// Not readonly because a successful sign-in check can update it through
    /// RefreshAdminPermissionsAsync.
    /// </summary>
    private bool _hasAdminPermissions;
    private readonly ILocalizationService? _localizationService;

    public DiscoverServerListsDialog(WebsiteServerDiscoveryService discoveryService, ulong steamId, bool hasAdminPermissions)
    {
        _discoveryService = discoveryService ?? throw new ArgumentNullException(nameof(discoveryService));
        _steamId = steamId;
        _hasAdminPermissions = hasAdminPermissions;
        // Resolves to null when the current application is not App or has no provider, in which
        // case Localize and the limit notice fall back to their built-in English text.
        _localizationService = (Application.Current as App)?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;

        InitializeComponent();
        // Set after InitializeComponent so the XAML bindings resolve against this window's own
        // properties.
        DataContext = this;

        // The first fetch waits until the window has loaded, so the window appears before the
        // service call finishes.
        Loaded += async (_, _) =>
        {
            await ReloadAsync();
        };
    }

    private async Task ReloadAsync()
    {
        try
        {
            var lists = await _discoveryService.GetClientServerListsAsync(_steamId);
            Lists.Clear();
            // Example: lists updated at 10:00, 12:00 and 11:00 show as 12:00, 11:00, 10:00, and
            // the 12:00 list becomes selected.
            foreach (var l in lists.OrderByDescending(x => x.UpdatedAt))
            {
                Lists.Add(l);
            }

            // An empty result leaves Selected null, which disables Rename, Delete and Set Alias
            // through the computed flags.
            Selected = Lists.FirstOrDefault();
        }
        catch
        {
            DialogHelper.ShowMessage(
                Localize("Dialog_DiscoverServerLists_LoadFailed", "Could not load your server lists."),
                Localize("Dialog_DiscoverServerLists_Title", "Server Lists"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns true only when the service confirms sign-in. If no sign-in is stored, the user must
    /// accept the sign-in dialog first, and declining returns false without asking the service. The
    /// failure message is shown here, so callers just return on false.
    /// </summary>
    private async Task<bool> EnsureDiscoveryClientAuthAsync()
    {
        // If auth isn't available, show auth dialog
        if (!await _discoveryService.HasDiscoveryClientAuthAsync(_steamId))
        {
            if (!DiscoverAuthDialog.ShowDialogAndGetResult())
                return false;
        }

        var ok = await _discoveryService.EnsureDiscoveryClientAuthAsync(_steamId);
        if (!ok)
        {
            DialogHelper.ShowError("Message_Discover_AuthFailed", "Dialog_DiscoverAuth_Title");
        }
        else
        {
            // Admin rights are rechecked after every confirmed sign-in, so the edit buttons can
            // change state partway through an action.
            await RefreshAdminPermissionsAsync();
        }

        return ok;
    }

    private async Task RefreshAdminPermissionsAsync()
    {
        try
        {
            var resp = await _discoveryService.CheckAdminPermissionsAsync(_steamId);
            // A null response leaves the current admin flag as it is.
            if (resp != null)
            {
                _hasAdminPermissions = resp.HasAdminPermissions;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanEditSelected)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanSetAlias)));
            }
        }
        catch
        {
        }
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var q = (SearchText ?? string.Empty).Trim();
            // An empty query goes to the search only for admins; for everyone else it brings back
            // their own and subscribed lists instead.
            if (string.IsNullOrWhiteSpace(q) && !_hasAdminPermissions)
            {
                // Non-admins can only browse their subscribed/owned lists
                await ReloadAsync();
                return;
            }

            // Search does not check sign-in first, and its results replace the shown lists until
            // the next reload.
            var results = await _discoveryService.SearchServerListsAsync(q, _steamId);
            Lists.Clear();
            foreach (var l in results.OrderByDescending(x => x.UpdatedAt))
            {
                Lists.Add(l);
            }

            Selected = Lists.FirstOrDefault();
        }
        catch
        {
        }
    }

    private async void Subscribe_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var id = (SubscribeIdentifier ?? string.Empty).Trim();
            // Whitespace-only input returns before any sign-in prompt appears.
            if (string.IsNullOrWhiteSpace(id))
                return;

            if (!await EnsureDiscoveryClientAuthAsync())
                return;

            var ok = await _discoveryService.SubscribeToServerListAsync(id, _steamId);
            if (!ok)
            {
                DialogHelper.ShowWarning("Dialog_DiscoverServerLists_SubscribeFailed", "Dialog_DiscoverServerLists_Title");
                return;
            }

            // Cleared only on success, so a failed identifier stays in the box to correct.
            SubscribeIdentifier = string.Empty;
            await ReloadAsync();
        }
        catch
        {
            DialogHelper.ShowWarning("Dialog_DiscoverServerLists_SubscribeFailed", "Dialog_DiscoverServerLists_Title");
        }
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var name = (NewListName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
                return;

            if (!await EnsureDiscoveryClientAuthAsync())
                return;

            var id = await _discoveryService.CreateServerListAsync(name, _steamId);
            // An empty or whitespace ID from the service means creation failed.
            if (string.IsNullOrWhiteSpace(id))
            {
                // Surface the most common failure(s) explicitly so users understand why it fails.
                if (_discoveryService.LastCreateListLimit is int limit)
                {
                    await ReloadAsync();

                    var msg = _localizationService?.GetString("Message_Discover_Lists_LimitReached") ?? "You already have {0} server lists, which is the maximum.";
                    var text = string.Format(msg, limit);

                    var title = _localizationService?.GetString("Title_Discover_Lists_LimitReached") ?? "List limit reached";
                    DialogHelper.ShowMessage(text, title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Any other failure still reloads, so the list matches the server's state before
                // the warning appears.
                await ReloadAsync();
                DialogHelper.ShowWarning("Dialog_DiscoverServerLists_CreateWarning", "Dialog_DiscoverServerLists_Title");
                return;
            }

            NewListName = string.Empty;
            await ReloadAsync();
        }
        catch
        {
            DialogHelper.ShowWarning("Dialog_DiscoverServerLists_CreateWarning", "Dialog_DiscoverServerLists_Title");
        }
    }

    private async void RenameSelected_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (Selected == null)
                return;

            // These checks repeat the button bindings, so the handler does nothing for a
            // disallowed list even if it is called while the flags are out of date.
            if (!CanEditSelected)
                return;

            var listId = Selected.ListId;
            var name = (RenameListName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
                return;

            if (!await EnsureDiscoveryClientAuthAsync())
                return;

            var ok = await _discoveryService.UpdateServerListNameAsync(listId, name, _steamId);
            if (!ok)
            {
                DialogHelper.ShowWarning("Dialog_DiscoverServerLists_RenameFailed", "Dialog_DiscoverServerLists_Title");
                return;
            }

            await ReloadAsync();
        }
        catch
        {
            DialogHelper.ShowWarning("Dialog_DiscoverServerLists_RenameFailed", "Dialog_DiscoverServerLists_Title");
        }
    }

    private async void DeleteSelected_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (Selected == null)
                return;

            if (!CanEditSelected)
                return;

            // The confirmation comes before the sign-in check, so cancelling never brings up a
            // sign-in prompt. Example: a list shown as "EU Servers" gives "Delete list 'EU
            // Servers'?" followed by the entries warning.
            var listId = Selected.ListId;
            var msg = string.Format(
                Localize("Dialog_DiscoverServerLists_DeleteConfirm_Format", "Delete list '{0}'?\n\nThis will remove the list and all its entries."),
                Selected.DisplayName);
            var title = Localize("Dialog_DiscoverServerLists_DeleteConfirm_Title", "Delete List");
            var resp = StyledMessageDialog.Show(msg, title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (resp != MessageBoxResult.Yes)
                return;

            if (!await EnsureDiscoveryClientAuthAsync())
                return;

            var ok = await _discoveryService.DeleteServerListAsync(listId, _steamId);
            if (!ok)
            {
                DialogHelper.ShowWarning("Dialog_DiscoverServerLists_DeleteFailed", "Dialog_DiscoverServerLists_Title");
                return;
            }

            await ReloadAsync();
        }
        catch
        {
            DialogHelper.ShowWarning("Dialog_DiscoverServerLists_DeleteFailed", "Dialog_DiscoverServerLists_Title");
        }
    }

    private async void SetAlias_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (Selected == null)
                return;

            if (!CanSetAlias)
                return;

            // Unlike rename, an empty result is not rejected here and goes to the service as an
            // empty string.
            var alias = (AliasToSet ?? string.Empty).Trim();
            var listId = Selected.ListId;

            if (!await EnsureDiscoveryClientAuthAsync())
                return;

            var ok = await _discoveryService.SetServerListAliasAsync(listId, alias, _steamId);
            if (!ok)
            {
                DialogHelper.ShowWarning("Dialog_DiscoverServerLists_SetAliasFailed", "Dialog_DiscoverServerLists_Title");
                return;
            }

            await ReloadAsync();
        }
        catch
        {
            DialogHelper.ShowWarning("Dialog_DiscoverServerLists_SetAliasFailed", "Dialog_DiscoverServerLists_Title");
        }
    }

    private async void UnsubscribeSelected_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Unsubscribing has no ownership or admin check and works for any selected list.
            if (Selected == null)
                return;

            var listId = Selected.ListId;
            if (!await EnsureDiscoveryClientAuthAsync())
                return;

            var ok = await _discoveryService.UnsubscribeFromServerListAsync(listId, _steamId);
            if (!ok)
            {
                DialogHelper.ShowWarning("Dialog_DiscoverServerLists_UnsubscribeFailed", "Dialog_DiscoverServerLists_Title");
                return;
            }

            await ReloadAsync();
        }
        catch
        {
            DialogHelper.ShowWarning("Dialog_DiscoverServerLists_UnsubscribeFailed", "Dialog_DiscoverServerLists_Title");
        }
    }

    private void CopyId_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (Selected == null)
                return;
            // Copies ListId, not the display name.
            Clipboard.SetText(Selected.ListId);
        }
        catch
        {
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Both this button and Escape, through IsCancel, close the window with a true result.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Returns the fallback when there is no localization service, or when the lookup comes back
    /// blank or equal to the key itself, which is treated as missing. Example: if GetString returns
    /// "Dialog_DiscoverServerLists_DeleteConfirm_Title" unchanged, the result is "Delete List".
    /// </summary>
    private string Localize(string key, string fallback = "")
    {
        if (_localizationService == null)
            return fallback;

        var v = _localizationService.GetString(key);
        if (!string.IsNullOrWhiteSpace(v) && v != key)
            return v;

        return fallback;
    }
}
