/*
 * Drives a panel that shows whether Steam is running and whether downloads are locked, and lets
 * the user start Steam or switch accounts. Services arrive through the injecting constructor or
 * through Initialize, and both subscribe to the status service's events. Those event handlers
 * marshal onto the UI thread and funnel into UpdateStatus. Every account switch goes through
 * SwitchSteamAccountAsync, which may be wrapped by the disconnection service, into
 * PerformSteamAccountSwitchAsync. That method stops Steam, restarts it, waits for it to come up
 * and log in, then detects the signed-in account into _currentSteamId. The _lifetime token,
 * cancelled on unload, is the only thing that ends the otherwise open-ended wait for Steam to
 * start.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using PelleZa.Services;
using PelleZa.Data.Entities;
using PelleZa.Services.Steam;
using PelleZa.Services.Localization;
using Microsoft.Extensions.DependencyInjection;

namespace PelleZa.Controls
{
    public partial class SteamStatusControl : UserControl
    {
        /// <summary>
        /// Cancelled when the control unloads. Only the open-ended start wait observes its token,
        /// so a switch still in flight at unload stops at that wait instead of polling forever.
        /// </summary>
        private System.Threading.CancellationTokenSource _lifetime = new();

        public SteamStatusControl()
        {
            InitializeComponent();
            // Cancelling here ends the indefinite start wait in PerformSteamAccountSwitchAsync
            // once the control leaves the visual tree. The catch covers a token source that has
            // already been disposed.
            Unloaded += (_, _) =>
            {
                try { _lifetime.Cancel(); }
                catch (ObjectDisposedException) { /* token source already released */ }
            };
            // A control loaded again after an unload gets a fresh token source.
            Loaded += (_, _) =>
            {
                if (_lifetime.IsCancellationRequested)
                {
                    _lifetime.Dispose();
                    _lifetime = new();
                }
            };
        }

        // Wine: the host talks to the native Steam helper to stop and start Steam.
        private PelleZa.Services.Steam.SteamHelperClient? _steamHelper =>
            ((App)System.Windows.Application.Current)?.ServiceProvider?.GetService(typeof(PelleZa.Services.Steam.SteamHelperClient))
                as PelleZa.Services.Steam.SteamHelperClient;
        private ILogger<SteamStatusControl>? _logger;
        /// <summary>
        /// Source of Status, DownloadsLocked, LockReason, CurrentSteamId and CurrentSteamUsername.
        /// Every UI refresh reads from it, and most handlers do nothing while it is null.
        /// </summary>
        private SteamStatusService? _steamStatusService;
        /// <summary>
        /// Set only through Initialize. While it is null the account list stays empty and
        /// GetAccountsAsync returns an empty list.
        /// </summary>
        private SteamAccountService? _steamAccountService;
        /// <summary>
        /// Steamworks wrapper. It is shut down before Steam is stopped, then initialized again to
        /// detect login and read the signed-in SteamID64.
        /// </summary>
        private CustomSteamworksService? _steamworksService;
        /// <summary>
        /// When present, its ExecuteWithSteamDisconnectionAsync surrounds the whole stop, restart
        /// and detection sequence.
        /// </summary>
        private SteamDisconnectionService? _steamDisconnectionService;
        private ILocalizationService? _localizationService;
        /// <summary>
        /// SteamID64 of the account this control believes is signed in, with 0 meaning unknown. It
        /// is compared with picked accounts to skip no-op switches, and with fresh readings to
        /// notice a changed login.
        /// </summary>
        private ulong _currentSteamId = 0;
        /// <summary>
        /// Backs AccountListBox. It is refilled in place on the UI thread, so the ListBox keeps the
        /// same source instance.
        /// </summary>
        private ObservableCollection<SteamAccount> _availableAccounts = new();

        // Constructor for dependency injection
        public SteamStatusControl(ILogger<SteamStatusControl> logger, SteamStatusService steamStatusService) : this()
        {
            // Only the status service is taken here. The account, Steamworks and disconnection
            // services stay null, so switching falls back to the paths that work without them.
            _logger = logger;
            _steamStatusService = steamStatusService;
            _localizationService = ((App)Application.Current)?.ServiceProvider?.GetService<ILocalizationService>();

            // Subscribe to status changes - ensure no duplicate subscriptions
            if (_steamStatusService != null)
            {
                // Removing before adding keeps the subscription single. Chaining this constructor
                // with Initialize, or calling Initialize twice, still leaves one handler per
                // event, so each change refreshes the UI only once.
                _steamStatusService.StatusChanged -= OnSteamStatusChanged;
                _steamStatusService.StatusChanged += OnSteamStatusChanged;

                _steamStatusService.DownloadLockChanged -= OnDownloadLockChanged;
                _steamStatusService.DownloadLockChanged += OnDownloadLockChanged;

                // Set initial status
                UpdateStatus(_steamStatusService.Status, _steamStatusService.DownloadsLocked, _steamStatusService.LockReason);
            }
        }

        public void Initialize(ILogger<SteamStatusControl> logger, SteamStatusService steamStatusService, SteamAccountService? steamAccountService = null, CustomSteamworksService? steamworksService = null, SteamDisconnectionService? steamDisconnectionService = null)
        {
            // Every service reference is replaced, and omitted optional services are set back to
            // null, so a later call fully overrides any earlier wiring.
            _logger = logger;
            _steamStatusService = steamStatusService;
            _steamAccountService = steamAccountService;
            _steamworksService = steamworksService;
            _steamDisconnectionService = steamDisconnectionService;
            _localizationService = ((App)Application.Current)?.ServiceProvider?.GetService<ILocalizationService>();
            
            // Subscribe to status changes - ensure no duplicate subscriptions
            if (_steamStatusService != null)
            {
                _steamStatusService.StatusChanged -= OnSteamStatusChanged;
                _steamStatusService.StatusChanged += OnSteamStatusChanged;
                
                _steamStatusService.DownloadLockChanged -= OnDownloadLockChanged;
                _steamStatusService.DownloadLockChanged += OnDownloadLockChanged;
                
                // Set initial status
                UpdateStatus(_steamStatusService.Status, _steamStatusService.DownloadsLocked, _steamStatusService.LockReason);
                
                // Initialize current Steam ID and username
                _currentSteamId = _steamStatusService.CurrentSteamId;
                // Seeds the current ID and name, so the first switch can tell whether a picked
                // account is already signed in.
                UpdateSteamUsername(_steamStatusService.CurrentSteamUsername);
                
                // Load available accounts
                _ = Task.Run(LoadAvailableAccountsAsync);
                
                // Force an immediate UI status update after initialization
                UpdateStatus(_steamStatusService.Status, _steamStatusService.DownloadsLocked, _steamStatusService.LockReason);
            }
        }

        /// <summary>
        /// Events may be raised off the UI thread, and Dispatcher.Invoke blocks the raising thread
        /// until the controls are updated. Lock state is read from the service because this event
        /// carries only the new status.
        /// </summary>
        private void OnSteamStatusChanged(object? sender, SteamStatusChangedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateStatus(e.NewStatus, _steamStatusService?.DownloadsLocked ?? false, _steamStatusService?.LockReason ?? "");
            });
        }

        /// <summary>
        /// Mirrors the status handler: this event carries the lock state, so the status is read
        /// from the service instead. It defaults to Unknown when the service is gone, which renders
        /// as the checking text.
        /// </summary>
        private void OnDownloadLockChanged(object? sender, DownloadLockChangedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateStatus(_steamStatusService?.Status ?? SteamStatus.Unknown, e.IsLocked, e.Reason);
            });
        }

        /// <summary>
        /// Cheap "is Steam running" check for the UI: trusts an Online status from
        /// SteamStatusService, and otherwise falls back to the process list
        /// (not available under Wine).
        /// </summary>
        private bool SteamIsActuallyUp()
        {
            // An Online status wins outright, so no process scan runs while the service already
            // reports Steam up.
            if (_steamStatusService?.Status == SteamStatus.Online)
                return true;
            // No process-table visibility of native Steam under Wine.
            if (PelleZa.Shared.WineHost.IsWine)
                return false;
            // Any failure while enumerating processes counts as "not running", which keeps the
            // start wait polling instead of throwing.
            try
            {
                var steamProcesses = System.Diagnostics.Process.GetProcessesByName("steam");
                foreach (var process in steamProcesses) process.Dispose();
                return steamProcesses.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Pure view update that must run on the UI thread. Only Offline shows the start button.
        /// Only Online gives the status text a hand cursor and the switch tooltip, matching
        /// StatusText_MouseLeftButtonDown, which acts only when Online. Any other status, such as
        /// Unknown, shows the checking text.
        /// </summary>
        public void UpdateStatus(SteamStatus status, bool downloadsLocked, string lockReason)
        {
            switch (status)
            {
                case SteamStatus.Offline:
                    StatusText.Text = Localize("Status_SteamStatus_Offline", "Steam Offline");
                    StatusText.Cursor = System.Windows.Input.Cursors.Arrow;
                    // The tooltip is the named TextBlock from the markup; the pattern check skips
                    // the update if the tooltip holds anything else.
                    if (StatusText.ToolTip is TextBlock tb1) tb1.Text = "";
                    ActionButton.Content = Localize("Common_Button_StartSteam", "Start Steam");
                    ActionButton.Visibility = Visibility.Visible;
                    LockReasonText.Visibility = Visibility.Collapsed;
                    SteamUsernameText.Visibility = Visibility.Collapsed;
                    break;
                case SteamStatus.Online:
                    StatusText.Cursor = System.Windows.Input.Cursors.Hand;
                    if (StatusText.ToolTip is TextBlock tb2) tb2.Text = Localize("Tooltip_SteamStatus_ClickToSwitch", "Click to switch accounts");
                    
                    // The lock reason shows only when Online with downloads locked. Every other
                    // branch collapses it, so a stale reason never lingers.
                    if (downloadsLocked)
                    {
                        StatusText.Text = Localize("Status_SteamStatus_OnlineLocked", "Steam Online (Downloads Locked)");
                        LockReasonText.Text = lockReason;
                        LockReasonText.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        StatusText.Text = Localize("Status_SteamStatus_Online", "Steam Online");
                        LockReasonText.Visibility = Visibility.Collapsed;
                    }
                    ActionButton.Visibility = Visibility.Collapsed;
                    SteamUsernameText.Visibility = Visibility.Visible;
                    break;
                default:
                    StatusText.Text = Localize("Status_SteamStatus_Checking", "Checking Steam status...");
                    StatusText.Cursor = System.Windows.Input.Cursors.Arrow;
                    if (StatusText.ToolTip is TextBlock tb3) tb3.Text = "";
                    ActionButton.Visibility = Visibility.Collapsed;
                    LockReasonText.Visibility = Visibility.Collapsed;
                    SteamUsernameText.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Null and empty both blank the text.
        /// </summary>
        private void UpdateSteamUsername(string? username)
        {
            if (!string.IsNullOrEmpty(username))
            {
                SteamUsernameText.Text = username;
            }
            else
            {
                SteamUsernameText.Text = "";
            }
        }

        /// <summary>
        /// Started on a thread-pool thread from Initialize. The fetch runs there, and only the
        /// collection and ListBox work is marshalled to the UI thread. Errors are logged and not
        /// rethrown, since nothing awaits this task.
        /// </summary>
        private async Task LoadAvailableAccountsAsync()
        {
            try
            {
                if (_steamAccountService != null)
                {
                    var accounts = await _steamAccountService.GetAllSteamAccountsAsync();
                    
                    Dispatcher.Invoke(() =>
                    {
                        _availableAccounts.Clear();
                        foreach (var account in accounts)
                        {
                            _availableAccounts.Add(account);
                        }
                        AccountListBox.ItemsSource = _availableAccounts;
                        
                        if (_steamStatusService != null)
                        {
                            // Re-renders the status after the list has been refilled.
                            UpdateStatus(_steamStatusService.Status, _steamStatusService.DownloadsLocked, _steamStatusService.LockReason);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error loading available Steam accounts");
            }
        }

        /// <summary>
        /// async void is the WPF handler shape. The switch catches its own errors, and clicks do
        /// nothing unless Steam is Online.
        /// </summary>
        private async void StatusText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_steamStatusService?.Status == SteamStatus.Online)
            {
                var result = PelleZa.Dialogs.StyledMessageDialog.Show(
                    Localize("Message_SteamStatus_SwitchAccountPrompt", "Switch Steam accounts?\n\nThis will restart Steam and show the account picker. You can then select a different account."),
                    Localize("Title_SteamStatus_SwitchAccount", "Switch Steam Account"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                
                if (result == MessageBoxResult.Yes)
                {
                    // With no target account, Steam is restarted and the user picks an account in
                    // Steam's own picker.
                    await SwitchSteamAccountAsync();
                }
            }
        }

        /// <summary>
        /// Entry point for other views. It returns an empty list, not null, when no account service
        /// was supplied.
        /// </summary>
        public async Task<List<SteamAccount>> GetAccountsAsync()
        {
            return _steamAccountService != null
                ? await _steamAccountService.GetAllSteamAccountsAsync()
                : new();
        }

        public async Task SwitchToAccountWithConfirmAsync(SteamAccount account)
        {
            // A null account, or the one already signed in, returns without a prompt. While
            // _currentSteamId is 0, any account with a nonzero ID passes.
            if (account == null || account.SteamId == _currentSteamId) return;
            var result = PelleZa.Dialogs.StyledMessageDialog.Show(
                string.Format(Localize("Message_SteamStatus_SwitchToAccount_Format", "Switch to Steam account '{0}'?\n\nThis will restart Steam and may take a moment."), account.DisplayName),
                Localize("Title_SteamStatus_SwitchAccount", "Switch Steam Account"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
                await SwitchSteamAccountAsync(account);
        }

        /// <summary>
        /// Same flow as clicking the status text, but without requiring an Online status. It
        /// restarts Steam into its picker so another account can sign in.
        /// </summary>
        public async Task AddAccountAsync()
        {
            var result = PelleZa.Dialogs.StyledMessageDialog.Show(
                Localize("Message_SteamStatus_SwitchAccountPrompt", "Switch Steam accounts?\n\nThis will restart Steam and show the account picker. You can then select a different account."),
                Localize("Title_SteamStatus_SwitchAccount", "Switch Steam Account"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
                await SwitchSteamAccountAsync();
        }

        /// <summary>
        /// With zero or one saved account there is nothing to choose, so the popup stays closed.
        /// </summary>
        private void SteamUsernameText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only show account menu if there are multiple accounts available
            if (_availableAccounts.Count > 1)
            {
                AccountMenuPopup.IsOpen = true;
            }
        }

        /// <summary>
        /// Fires for user picks and for programmatic selection alike. The AddedItems check skips
        /// pure deselection events, which add nothing.
        /// </summary>
        private async void AccountListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0 && AccountListBox.SelectedItem is SteamAccount selectedAccount)
            {
                // Close the popup first
                AccountMenuPopup.IsOpen = false;
                
                // Check if this is actually a different account than currently logged in
                if (selectedAccount.SteamId == _currentSteamId)
                {
                    // No change needed
                    return;
                }

                // Confirm account switch
                var result = PelleZa.Dialogs.StyledMessageDialog.Show(
                    string.Format(Localize("Message_SteamStatus_SwitchToAccount_Format", "Switch to Steam account '{0}'?\n\nThis will restart Steam and may take a moment."), selectedAccount.DisplayName),
                    Localize("Title_SteamStatus_SwitchAccount", "Switch Steam Account"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Declining leaves the selection in the list but changes nothing else.
                if (result == MessageBoxResult.Yes)
                {
                    await SwitchSteamAccountAsync(selectedAccount);
                }
            }
        }

        /// <summary>
        /// Top-level switch wrapper. It sets an in-progress caption and routes through the
        /// disconnection service when present. Any exception from any step becomes a logged error
        /// plus a dialog, so callers never see it.
        /// </summary>
        private async Task SwitchSteamAccountAsync(SteamAccount? targetAccount = null)
        {
            try
            {
                // Set visual status to indicate account switch in progress
                StatusText.Text = Localize("Status_SteamStatus_SwitchingAccount", "Switching Steam account...");
                
                // Use SteamDisconnectionService to manage the account switch properly
                if (_steamDisconnectionService != null)
                {
                    // The switch runs as the callback, so whatever the disconnection service does
                    // happens around the entire stop, restart and detect sequence.
                    await _steamDisconnectionService.ExecuteWithSteamDisconnectionAsync(async () =>
                    {
                        await PerformSteamAccountSwitchAsync(targetAccount);
                    });
                }
                else
                {
                    // Fallback without SteamDisconnectionService
                    await PerformSteamAccountSwitchAsync(targetAccount);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error switching Steam account");
                PelleZa.Dialogs.StyledMessageDialog.Show(
                    string.Format(Localize("Message_SteamStatus_SwitchError_Format", "Error switching Steam account: {0}"), ex.Message),
                    Localize("Title_SteamStatus_SwitchError", "Account Switch Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Core logic for switching Steam accounts.
        /// </summary>
        private async Task PerformSteamAccountSwitchAsync(SteamAccount? targetAccount = null)
        {
            // Force Steam API shutdown before account switch
            if (_steamworksService != null && _steamworksService.IsInitialized)
            {
                // Shut down first so the Steam API is not left attached to the session being
                // stopped. It is initialized again after login.
                _steamworksService.Shutdown();
                _logger?.LogInformation("Steam API shutdown for account switch");
            }

            // On Wine, the native helper stops and restarts Steam. There is no process
            // list under Wine, so the kill/start flow below is Windows-only.
            bool viaHelper = PelleZa.Shared.WineHost.IsWine && _steamHelper != null;

            // viaHelper is true only under Wine with a resolvable helper. Under Wine without a
            // helper, the process-kill path below runs instead.
            if (viaHelper)
            {
                // The helper must be running before it can stop Steam. If EnsureRunningAsync
                // fails, the stop is skipped but the start step still runs. ConfigureAwait(true)
                // keeps continuations on the UI thread, which the later control updates need.
                if (await _steamHelper!.EnsureRunningAsync().ConfigureAwait(true))
                {
                    bool stopped = await _steamHelper.StopSteamAsync().ConfigureAwait(true);
                    _logger?.LogInformation("Steam stopped via the native helper: {Stopped}", stopped);
                }
            }
            else
            {
                // Kill all Steam processes
                var steamProcesses = System.Diagnostics.Process.GetProcessesByName("steam");
                // Each process gets up to 5 s to exit after Kill. A failure on one is logged and
                // the loop moves on. With three processes the worst case is about 15 s, plus the 2
                // s pause that follows.
                foreach (var process in steamProcesses)
                {
                    try
                    {
                        process.Kill();
                        process.WaitForExit(5000); // Wait up to 5 seconds
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "Error killing Steam process");
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }

                // Wait a moment for Steam to fully shut down
                await Task.Delay(2000);
            }

            // Start Steam (the executable path is only needed outside Wine).
            var steamPath = viaHelper ? null : GetSteamPath();

            // Both start paths show the same "not found" dialog and end the switch if Steam cannot
            // be launched, so no waiting happens in that case.
            if (viaHelper)
            {
                if (!await _steamHelper!.StartSteamAsync().ConfigureAwait(true))
                {
                    PelleZa.Dialogs.StyledMessageDialog.Show(
                        Localize("Message_SteamStatus_SteamNotFound", "Steam executable not found. Please restart Steam manually and select the account."),
                        Localize("Title_SteamStatus_SteamNotFound", "Steam Not Found"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }
            else if (!string.IsNullOrEmpty(steamPath) && System.IO.File.Exists(steamPath))
            {
                // Steam is launched through the shell and not tracked afterwards; the polling
                // below detects when it is up.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = steamPath,
                    UseShellExecute = true
                })?.Dispose();
            }
            else
            {
                // Fallback: Show message to manually restart Steam
                PelleZa.Dialogs.StyledMessageDialog.Show(
                    Localize("Message_SteamStatus_SteamNotFound", "Steam executable not found. Please restart Steam manually and select the account."),
                    Localize("Title_SteamStatus_SteamNotFound", "Steam Not Found"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Wait for Steam to fully start AND login (indefinitely)
            StatusText.Text = Localize("Status_SteamStatus_WaitingForSteamStart", "Waiting for Steam to start...");
            // Open-ended wait that polls every 5 s until SteamIsActuallyUp reports true. The only
            // other exit is unload cancelling _lifetime, which ends the switch without a dialog.
            // Under Wine this depends on the status service reaching Online.
            while (!SteamIsActuallyUp())
            {
                // 5s cadence: this wait is indefinite until Steam is up or the control unloads.
                try { await Task.Delay(TimeSpan.FromSeconds(5), _lifetime.Token).ConfigureAwait(true); }
                catch (OperationCanceledException) { return; }
            }
            
            // Force immediate status check so UI updates
            _steamStatusService?.ForceStatusCheck();
            
            // Now wait for Steam to actually log in and be ready for API calls (1 minute timeout)
            StatusText.Text = Localize("Status_SteamStatus_WaitingForLogin", "Waiting for Steam to log in...");
            // The login wait is bounded at 1 minute and checked every 250 ms, so about 240 tries
            // at most, not counting time spent inside InitializeAsync.
            var loginWaitTime = TimeSpan.FromMinutes(1);
            var loginStartTime = DateTime.UtcNow;
            bool steamLoggedIn = false;
            
            // With Steamworks present, login means InitializeAsync succeeding; without it, an
            // Online status counts instead. With neither service nothing can succeed, and the loop
            // runs to the timeout.
            while (DateTime.UtcNow - loginStartTime < loginWaitTime)
            {
                // Check if Steam API is available
                if (_steamworksService != null)
                {
                    var isAvailable = await _steamworksService.InitializeAsync();
                    if (isAvailable)
                    {
                        steamLoggedIn = true;
                        break;
                    }
                }
                else if (_steamStatusService != null)
                {
                    // Fallback: use status service to check login status
                    if (_steamStatusService.Status == SteamStatus.Online)
                    {
                        steamLoggedIn = true;
                        break;
                    }
                }
                
                await Task.Delay(250); // Check every 250ms for fast detection
            }
            
            // If Steam didn't log in within 1 minute, show error and don't proceed
            if (!steamLoggedIn)
            {
                // A timeout leaves Steam running but skips account detection, so _currentSteamId
                // keeps its old value.
                PelleZa.Dialogs.StyledMessageDialog.Show(
                    Localize("Message_SteamStatus_LoginTimeout", "Steam did not log in within the expected time. Please ensure Steam is running and logged in, then try again."),
                    Localize("Title_SteamStatus_LoginTimeout", "Steam Login Timeout"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            
            // Steam is logged in - ensure Steamworks API is initialized
            if (_steamworksService != null && !_steamworksService.IsInitialized)
            {
                // Guarded by IsInitialized, so a success in the login loop makes this step do
                // nothing.
                var initialized = await _steamworksService.InitializeAsync();
                if (!initialized)
                {
                    // Failed to reinitialize, show error and don't proceed
                    PelleZa.Dialogs.StyledMessageDialog.Show(
                        Localize("Message_SteamStatus_ReconnectFailed", "Failed to reconnect to Steam API. Please ensure Steam is running and logged in, then restart Welvaren."),
                        Localize("Title_SteamStatus_ReconnectFailed", "Steam API Reconnect Failed"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }
            
            // Check if user logged into a different account
            StatusText.Text = Localize("Status_SteamStatus_DetectingAccount", "Detecting account...");
            // Used for the elapsed times logged below and as the start of the 5 s fallback window.
            var detectionStartTime = DateTime.UtcNow;
            
            // Detection needs both services. If either is missing, the switch ends without
            // updating _currentSteamId or the shown name.
            if (_steamStatusService != null && _steamworksService != null)
            {
                if (!_steamworksService.IsInitialized)
                {
                    await _steamworksService.InitializeAsync();
                }
                
                // Try direct API call first for faster detection
                var directSteamId = _steamworksService.GetCurrentUserSteamID64();
                
                // A nonzero ID from the API is taken as the current account even if it equals the
                // old one. An ID of 0 sends detection to the status-service polling instead.
                if (directSteamId != 0)
                {
                    var detectionElapsed = (DateTime.UtcNow - detectionStartTime).TotalMilliseconds;
                    _currentSteamId = directSteamId;
                    // keep the status service in sync with what we just detected
                    _steamStatusService.ForceStatusCheck();
                    // Give the status service a tick to settle, then sync the username
                    await Task.Delay(100);
                    // The 100 ms pause before this read gives ForceStatusCheck a chance to refresh
                    // CurrentSteamUsername. If it has not refreshed yet, the previous name is
                    // shown.
                    UpdateSteamUsername(_steamStatusService.CurrentSteamUsername);
                    _logger?.LogInformation("Account detected via direct API. Steam ID: {SteamId}, Username: {Username}, Detection time: {ElapsedMs}ms", 
                        directSteamId, _steamStatusService.CurrentSteamUsername, detectionElapsed);
                }
                else
                {
                    // Fallback: Monitor Steam ID changes via status service
                    var maxDetectionTime = TimeSpan.FromSeconds(5);
                    ulong newSteamId = 0;
                    
                    // Polls for up to 5 s in 250 ms steps, about 20 checks, forcing a status check
                    // before each read. A nonzero ID equal to the old one is ignored, so signing
                    // back into the same account runs until the timeout.
                    while (DateTime.UtcNow - detectionStartTime < maxDetectionTime)
                    {
                        _steamStatusService.ForceStatusCheck();
                        await Task.Delay(250); // Check every 250ms for fast detection
                        
                        var checkedSteamId = _steamStatusService.CurrentSteamId;
                        
                        // Check if Steam ID is valid and different from previous
                        if (checkedSteamId != 0 && checkedSteamId != _currentSteamId)
                        {
                            newSteamId = checkedSteamId;
                            var detectionElapsed = (DateTime.UtcNow - detectionStartTime).TotalMilliseconds;
                            _logger?.LogInformation("Detected new Steam account: {SteamId} (was {OldSteamId}), Detection time: {ElapsedMs}ms", 
                                checkedSteamId, _currentSteamId, detectionElapsed);
                            break;
                        }
                        else if (checkedSteamId != 0 && _currentSteamId == 0)
                        {
                            // First account detection after switch
                            newSteamId = checkedSteamId;
                            var detectionElapsed = (DateTime.UtcNow - detectionStartTime).TotalMilliseconds;
                            _logger?.LogInformation("Detected Steam account: {SteamId}, Detection time: {ElapsedMs}ms",
                                checkedSteamId, detectionElapsed);
                            break;
                        }
                    }
                    
                    // On timeout the previous ID and name are kept, and only a warning is logged.
                    if (newSteamId != 0)
                    {
                        _currentSteamId = newSteamId;
                        UpdateSteamUsername(_steamStatusService.CurrentSteamUsername);
                    }
                    else
                    {
                        var detectionElapsed = (DateTime.UtcNow - detectionStartTime).TotalMilliseconds;
                        _logger?.LogWarning("Account switch detection timeout - Steam ID not updated. Current ID: {CurrentId}, Elapsed: {ElapsedMs}ms",
                            _steamStatusService.CurrentSteamId, detectionElapsed);
                    }
                }
            }

            // Log the account switch for debugging
            if (targetAccount != null && targetAccount.SteamId == _currentSteamId)
            {
                // The steps above never pass the target account on to Steam, so the switch is
                // logged as completed to it only when detection found that account signed in.
                _logger?.LogInformation("Steam account switch completed to account: {DisplayName} ({SteamId})", 
                    targetAccount.DisplayName, targetAccount.SteamId);
            }
            else
            {
                _logger?.LogInformation("Steam account switch completed - user selected account via Steam picker");
            }
        }

        /// <summary>
        /// Returns the first steam.exe that exists. It tries the per-user registry SteamPath joined
        /// with steam.exe, then each WellKnownPaths candidate in order. It returns null when none
        /// exists or the lookup throws.
        /// </summary>
        private string? GetSteamPath()
        {
            try
            {
                // Try to get Steam path from registry
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
                // A missing key and a non-string value both give null and fall through to the
                // candidate paths.
                var steamPath = key?.GetValue("SteamPath") as string;
                if (!string.IsNullOrEmpty(steamPath))
                {
                    var exePath = System.IO.Path.Combine(steamPath, "steam.exe");
                    if (System.IO.File.Exists(exePath))
                        return exePath;
                }
                
                // Try common installation paths
                string[] commonPaths = Shared.WellKnownPaths.SteamExeCandidates();
                
                foreach (var path in commonPaths)
                {
                    if (System.IO.File.Exists(path))
                        return path;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error getting Steam path");
            }
            
            return null;
        }

        /// <summary>
        /// Reachable only from the Offline state, where UpdateStatus shows this button.
        /// </summary>
        private async void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (_steamStatusService == null)
                return;
                
            // The button stays disabled for the whole attempt, so repeated clicks cannot start
            // overlapping launches. The finally restores its state and caption whatever the
            // outcome.
            try
            {
                // Disable the button while Steam is starting
                ActionButton.IsEnabled = false;
                ActionButton.Content = Localize("Common_Status_Starting", "Starting...");

                var started = await _steamStatusService.TryStartSteamAsync();
                if (!started)
                {
                    PelleZa.Dialogs.StyledMessageDialog.Show(
                        Localize("Dialog_SteamRequired_StartFailed", "Failed to start Steam."),
                        Localize("Dialog_SteamRequired_StartFailed_Title", "Steam Start Failed"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                else
                {
                    // Refresh profile info once Steam is up (non-blocking-ish)
                    try
                    {
                        StatusText.Text = Localize("Status_SteamStatus_DetectingAccount", "Detecting account...");
                        
                        // Initialize Steamworks API if not already initialized
                        if (_steamworksService != null)
                        {
                            // The return value is ignored; only a nonzero ID from the next call
                            // replaces _currentSteamId.
                            await _steamworksService.InitializeAsync();
                            
                            // Get current Steam ID directly from API for immediate display
                            ulong currentSteamId = _steamworksService.GetCurrentUserSteamID64();
                            if (currentSteamId != 0)
                            {
                                _currentSteamId = currentSteamId;
                            }
                        }
                        
                        // Force status check to update profile name
                        _steamStatusService.ForceStatusCheck();
                        
                        // Wait for status to update, then sync username
                        await Task.Delay(200);
                        // The 200 ms pause gives the forced check time to refresh
                        // CurrentSteamUsername before it is read.
                        UpdateSteamUsername(_steamStatusService.CurrentSteamUsername);
                    }
                    catch (Exception ex)
                    {
                        // Refresh errors are logged only at debug level, because Steam itself did
                        // start.
                        _logger?.LogDebug(ex, "Failed to refresh Steam profile immediately after starting Steam");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error starting Steam");
                PelleZa.Dialogs.StyledMessageDialog.Show(
                    string.Format(Localize("Dialog_SteamRequired_StartError_Format", "Error starting Steam: {0}"), ex.Message),
                    Localize("Dialog_SteamRequired_StartError_Title", "Steam Start Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Re-enable the button and restore its original content
                ActionButton.IsEnabled = true;
                // The restored caption matches the Offline state, the only state in which the
                // button is shown.
                ActionButton.Content = Localize("Common_Button_StartSteam", "Start Steam");
            }
        }

        /// <summary>
        /// Returns the fallback when there is no service, or when the lookup returns blank text or
        /// echoes the key back, which counts as missing. For example, if
        /// GetString("Common_Button_StartSteam") returns that same key, the result is "Start
        /// Steam".
        /// </summary>
        private string Localize(string key, string fallback = "")
        {
            if (_localizationService == null)
                return fallback;

            var localized = _localizationService.GetString(key);
            return !string.IsNullOrWhiteSpace(localized) && localized != key
                ? localized
                : fallback;
        }
    }
}
