/*
 * Code-behind for a window that shows server lists and groups supplied by the caller and lets an
 * administrator blacklist a list or group, or give a group a new owner. Each row button handler
 * takes the bound item from the clicked element's DataContext and passes it to a matching async
 * method. Each of those methods follows one sequence: ask for text in a modal InputDialog, resolve
 * the Steam service from the application's service provider, require it to be initialized with a
 * nonzero current Steam ID, then call the discovery service and report the outcome through the
 * dialog service. A successful call closes this window, while a failed call or an exception leaves
 * it open.
 */
using Microsoft.Extensions.Logging;
using PelleZa.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace PelleZa.Dialogs
{
    /// <summary>
    /// Dialog for viewing and blacklisting server lists and groups
    /// </summary>
    public partial class AdminListsGroupsDialog : System.Windows.Window, INotifyPropertyChanged
    {
        private readonly ILogger<AdminListsGroupsDialog> _logger;
        private readonly PelleZa.Services.WebsiteServerDiscoveryService _discoveryService;
        private readonly PelleZa.Services.Contracts.IDialogService _dialogService;
        /// <summary>
        /// These hold the references passed to the constructor, so Lists and Groups expose the
        /// caller's own list instances.
        /// </summary>
        private readonly List<AdminListInfo> _lists;
        private readonly List<AdminGroupInfo> _groups;

        public List<AdminListInfo> Lists => _lists;
        public List<AdminGroupInfo> Groups => _groups;

        public AdminListsGroupsDialog(
            ILogger<AdminListsGroupsDialog> logger,
            PelleZa.Services.WebsiteServerDiscoveryService discoveryService,
            PelleZa.Services.Contracts.IDialogService dialogService,
            List<AdminListInfo> lists,
            List<AdminGroupInfo> groups)
        {
            InitializeComponent();
            _logger = logger;
            _discoveryService = discoveryService;
            _dialogService = dialogService;
            // A null argument becomes an empty list, so bindings to Lists and Groups always get a
            // collection.
            _lists = lists ?? new List<AdminListInfo>();
            _groups = groups ?? new List<AdminGroupInfo>();
            
            // The window is its own binding source, so the XAML reads Lists and Groups straight
            // from these properties.
            DataContext = this;
        }

        /// <summary>
        /// The button sits inside an item template, so the row's AdminListInfo comes from the
        /// sender's DataContext. Any other sender or context does nothing. The handler is async
        /// void because routed event handlers must return void.
        /// </summary>
        private async void BlacklistList_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is FrameworkElement frameworkElement && 
                frameworkElement.DataContext is AdminListInfo listInfo)
            {
                await BlacklistListAsync(listInfo);
            }
        }

        /// <summary>
        /// This matches BlacklistList_Click but expects an AdminGroupInfo row.
        /// </summary>
        private async void BlacklistGroup_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is FrameworkElement frameworkElement && 
                frameworkElement.DataContext is AdminGroupInfo groupInfo)
            {
                await BlacklistGroupAsync(groupInfo);
            }
        }

        /// <summary>
        /// Cancelling the prompt or entering only whitespace returns before any Steam or discovery
        /// service work.
        /// </summary>
        private async Task BlacklistListAsync(AdminListInfo listInfo)
        {
            var inputDialog = new InputDialog("Blacklist List", $"Enter reason for blacklisting list '{listInfo.ListName}':", "", false);
            // Setting Owner ties the prompt to this window while it is shown modally.
            inputDialog.Owner = this;
            if (inputDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(inputDialog.Answer))
            {
                try
                {
                    // The Steam service is looked up when the method runs rather than being
                    // injected. A missing provider or an unregistered service gives null, which is
                    // reported the same way as an uninitialized client.
                    var steamworksService = ((PelleZa.App)System.Windows.Application.Current).ServiceProvider?.GetService(typeof(PelleZa.Services.CustomSteamworksService)) as PelleZa.Services.CustomSteamworksService;
                    if (steamworksService == null || !steamworksService.IsInitialized)
                    {
                        _dialogService?.ShowError("Steam must be running and you must be logged in.", "Steam Not Available");
                        return;
                    }

                    // A zero ID is treated as having no usable Steam identity, so the discovery
                    // call is skipped.
                    ulong steamId = steamworksService.GetCurrentUserSteamID64();
                    if (steamId == 0)
                    {
                        _dialogService?.ShowError("Unable to get Steam ID. Please ensure Steam is running.", "Steam Error");
                        return;
                    }

                    // The string "server_list" tells the discovery service what kind of entity to
                    // blacklist. The list is identified by its name, and the trimmed reason and
                    // the acting user's Steam ID are sent with it.
                    var success = await _discoveryService?.BlacklistEntityAsync("server_list", listInfo.ListName, inputDialog.Answer.Trim(), steamId);
                    if (success)
                    {
                        _dialogService?.ShowMessage($"List '{listInfo.ListName}' has been blacklisted.", "Success");
                        // A success closes the window without setting DialogResult.
                        Close();
                    }
                    else
                    {
                        _dialogService?.ShowError("Failed to blacklist list. Please try again.", "Error");
                    }
                }
                catch (Exception ex)
                {
                    // An exception from the service lookup, the Steam ID call or the discovery
                    // call is logged and its message is shown. The window stays open so the action
                    // can be tried again.
                    _logger?.LogError(ex, "Failed to blacklist list");
                    _dialogService?.ShowError($"Failed to blacklist list: {ex.Message}", "Error");
                }
            }
        }

        private async void ChangeGroupOwner_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is FrameworkElement frameworkElement && 
                frameworkElement.DataContext is AdminGroupInfo groupInfo)
            {
                await ChangeGroupOwnerAsync(groupInfo);
            }
        }

        /// <summary>
        /// This follows the blacklisting flow but reads a new owner ID instead of a reason and
        /// checks that the ID is numeric.
        /// </summary>
        private async Task ChangeGroupOwnerAsync(AdminGroupInfo groupInfo)
        {
            // The prompt shows the group's current owner ID so the administrator can compare it
            // before entering the new one.
            var inputDialog = new InputDialog("Change Group Owner", $"Enter new owner Steam ID for group '{groupInfo.GroupName}':\n\nCurrent owner: {groupInfo.CreatedBySteamId}", "", false);
            inputDialog.Owner = this;
            if (inputDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(inputDialog.Answer))
            {
                try
                {
                    var steamworksService = ((PelleZa.App)System.Windows.Application.Current).ServiceProvider?.GetService(typeof(PelleZa.Services.CustomSteamworksService)) as PelleZa.Services.CustomSteamworksService;
                    if (steamworksService == null || !steamworksService.IsInitialized)
                    {
                        _dialogService?.ShowError("Steam must be running and you must be logged in.", "Steam Not Available");
                        return;
                    }

                    ulong steamId = steamworksService.GetCurrentUserSteamID64();
                    if (steamId == 0)
                    {
                        _dialogService?.ShowError("Unable to get Steam ID. Please ensure Steam is running.", "Steam Error");
                        return;
                    }

                    var newOwnerSteamId = inputDialog.Answer.Trim();
                    // TryParse rejects letters, negative numbers and values above ulong.MaxValue,
                    // so "76561x" or "-5" stop here. Because this check passes first, the
                    // ulong.Parse of the same string below cannot throw.
                    if (!ulong.TryParse(newOwnerSteamId, out _))
                    {
                        _dialogService?.ShowError("Invalid Steam ID format. Please enter a numeric Steam ID.", "Invalid Input");
                        return;
                    }

                    // The group is addressed by its Id here, while blacklisting identifies the
                    // group by its name. The current user's Steam ID is sent as the actor.
                    var success = await _discoveryService?.ChangeGroupOwnerAsync(groupInfo.Id, ulong.Parse(newOwnerSteamId), steamId);
                    if (success)
                    {
                        _dialogService?.ShowMessage($"Group '{groupInfo.GroupName}' ownership has been changed to Steam ID {newOwnerSteamId}.", "Success");
                        Close();
                    }
                    else
                    {
                        _dialogService?.ShowError("Failed to change group ownership. Please try again.", "Error");
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Failed to change group owner");
                    _dialogService?.ShowError($"Failed to change group ownership: {ex.Message}", "Error");
                }
            }
        }

        /// <summary>
        /// This mirrors BlacklistListAsync, using the entity type "server_group" and the group's
        /// name.
        /// </summary>
        private async Task BlacklistGroupAsync(AdminGroupInfo groupInfo)
        {
            var inputDialog = new InputDialog("Blacklist Group", $"Enter reason for blacklisting group '{groupInfo.GroupName}':", "", false);
            inputDialog.Owner = this;
            if (inputDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(inputDialog.Answer))
            {
                try
                {
                    var steamworksService = ((PelleZa.App)System.Windows.Application.Current).ServiceProvider?.GetService(typeof(PelleZa.Services.CustomSteamworksService)) as PelleZa.Services.CustomSteamworksService;
                    if (steamworksService == null || !steamworksService.IsInitialized)
                    {
                        _dialogService?.ShowError("Steam must be running and you must be logged in.", "Steam Not Available");
                        return;
                    }

                    ulong steamId = steamworksService.GetCurrentUserSteamID64();
                    if (steamId == 0)
                    {
                        _dialogService?.ShowError("Unable to get Steam ID. Please ensure Steam is running.", "Steam Error");
                        return;
                    }

                    var success = await _discoveryService?.BlacklistEntityAsync("server_group", groupInfo.GroupName, inputDialog.Answer.Trim(), steamId);
                    if (success)
                    {
                        _dialogService?.ShowMessage($"Group '{groupInfo.GroupName}' has been blacklisted.", "Success");
                        Close();
                    }
                    else
                    {
                        _dialogService?.ShowError("Failed to blacklist group. Please try again.", "Error");
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Failed to blacklist group");
                    _dialogService?.ShowError($"Failed to blacklist group: {ex.Message}", "Error");
                }
            }
        }

        /// <summary>
        /// This handler lets the custom title bar drag the window. DragMove throws unless the left
        /// mouse button is down, which is why the button state is checked first.
        /// </summary>
        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A false DialogResult makes ShowDialog return false to whoever opened this window.
            DialogResult = false;
            Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
