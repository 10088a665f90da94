/*
 * Shows the Steam client's state in a WPF control and lets the user start Steam or switch
 * accounts. Services arrive through the two-argument constructor or through Initialize. Status and
 * download-lock events from the status service are moved onto the UI thread and passed to
 * UpdateStatus, which sets text, cursor, tooltip and visibility. A status-text click or an
 * account-list pick asks for confirmation, then SwitchSteamAccountAsync optionally wraps
 * PerformSteamAccountSwitchAsync in the disconnection service; that method kills and relaunches
 * Steam, waits for it to come online and log in, then detects the Steam ID. _currentSteamId is the
 * shared state that detection compares against and that selection uses to skip the current
 * account.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Entities;
using PelleZa.Dialogs;
using PelleZa.Services;

namespace PelleZa.Controls;

public partial class SteamStatusControl : UserControl
{
    /// <summary>
    /// All service fields start null, and their uses are guarded by null checks or ?. so the
    /// control still renders when built only by the parameterless constructor.
    /// </summary>
    private ILogger<SteamStatusControl>? _logger;

    private SteamStatusService? _steamStatusService;
    private SteamAccountService? _steamAccountService;
    private CustomSteamworksService? _steamworksService;
    private SteamDisconnectionService? _steamDisconnectionService;
    /// <summary>
    /// Steam ID of the signed-in account as this control last saw it, with 0 meaning none is known;
    /// it is seeded in Initialize, replaced after a switch or a start, and compared against both by
    /// the selection handler and by the polling detection loop.
    /// </summary>
    private ulong _currentSteamId;
    /// <summary>
    /// Backs AccountListBox; it is refilled on the UI thread by LoadAvailableAccountsAsync, and its
    /// count decides whether clicking the username opens the account popup.
    /// </summary>
    private ObservableCollection<SteamAccount> _availableAccounts = new();


    /// <summary>
    /// Leaves every service unset, so until Initialize runs the status display keeps its XAML
    /// defaults and the handlers do nothing.
    /// </summary>
    public SteamStatusControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML elements exist before UpdateStatus
    /// writes to them, then subscribes and renders the service's current state once.
    /// </summary>
    public SteamStatusControl(ILogger<SteamStatusControl> logger, SteamStatusService steamStatusService) : this()
    {
        _logger = logger;
        _steamStatusService = steamStatusService;

        if (_steamStatusService != null)
        {
            _steamStatusService.StatusChanged += OnSteamStatusChanged;
            _steamStatusService.DownloadLockChanged += OnDownloadLockChanged;
            UpdateStatus(_steamStatusService.Status, _steamStatusService.DownloadsLocked, _steamStatusService.LockReason);
        }
    }

    /// <summary>
    /// Besides subscribing, this seeds the current Steam ID and username and starts loading
    /// accounts in the background; without the account service the list stays empty, and without
    /// the steamworks service account detection falls back to status polling.
    /// </summary>
    public void Initialize(ILogger<SteamStatusControl> logger, SteamStatusService steamStatusService, SteamAccountService? steamAccountService = null, CustomSteamworksService? steamworksService = null, SteamDisconnectionService? steamDisconnectionService = null)
    {
        _logger = logger;
        _steamStatusService = steamStatusService;
        _steamAccountService = steamAccountService;
        _steamworksService = steamworksService;
        _steamDisconnectionService = steamDisconnectionService;

        if (_steamStatusService != null)
        {
            _steamStatusService.StatusChanged += OnSteamStatusChanged;
            _steamStatusService.DownloadLockChanged += OnDownloadLockChanged;
            UpdateStatus(_steamStatusService.Status, _steamStatusService.DownloadsLocked, _steamStatusService.LockReason);
            
            _currentSteamId = _steamStatusService.CurrentSteamId;
            UpdateSteamUsername(_steamStatusService.CurrentSteamUsername);
            
            // Runs on a thread-pool thread and is not awaited; the method catches and logs its own
            // exceptions and moves its UI work through the Dispatcher.
            _ = Task.Run(LoadAvailableAccountsAsync);
            
            // Rendered a second time because the Online branch shows the username only when
            // SteamUsernameText has text, which was still unset at the first call above.
            UpdateStatus(_steamStatusService.Status, _steamStatusService.DownloadsLocked, _steamStatusService.LockReason);
        }
    }

    private void OnSteamStatusChanged(object? sender, SteamStatusChangedEventArgs e)
    {
        // Service events may be raised off the UI thread, and Dispatcher.Invoke runs the update
        // synchronously on it; this event carries only the new status, so the lock state and
        // reason are read from the service.
        Dispatcher.Invoke(() =>
        {
            UpdateStatus(e.NewStatus, _steamStatusService?.DownloadsLocked ?? false, _steamStatusService?.LockReason ?? string.Empty);
        });
    }

    private void OnDownloadLockChanged(object? sender, DownloadLockChangedEventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            // This event carries the lock state and reason, so the status is read from the service
            // instead, falling back to Unknown when there is none.
            UpdateStatus(_steamStatusService?.Status ?? SteamStatus.Unknown, e.IsLocked, e.Reason);
        });
    }

    /// <summary>
    /// Maps state to visuals: Offline shows the Start Steam button, Online makes the text clickable
    /// and shows the lock reason when locked, and anything else is a neutral checking state.
    /// Tooltip text changes only when the XAML tooltip is a TextBlock. Example: Online, locked,
    /// reason "R" gives "Steam Online (Downloads Locked)" with "R" shown and the button hidden.
    /// </summary>
    public void UpdateStatus(SteamStatus status, bool downloadsLocked, string lockReason)
    {
        switch (status)
        {
            case SteamStatus.Offline:
                StatusText.Text = "Steam Offline";
                StatusText.Cursor = Cursors.Arrow;
                if (StatusText.ToolTip is TextBlock offlineTooltip)
                {
                    offlineTooltip.Text = "";
                }
                ActionButton.Content = "Start Steam";
                ActionButton.Visibility = Visibility.Visible;
                LockReasonText.Visibility = Visibility.Collapsed;
                SteamUsernameText.Visibility = Visibility.Collapsed;
                break;

            case SteamStatus.Online:
                StatusText.Cursor = Cursors.Hand;
                if (StatusText.ToolTip is TextBlock onlineTooltip)
                {
                    onlineTooltip.Text = "Click to switch accounts";
                }
                
                if (downloadsLocked)
                {
                    StatusText.Text = "Steam Online (Downloads Locked)";
                    LockReasonText.Text = lockReason;
                    LockReasonText.Visibility = Visibility.Visible;
                }
                else
                {
                    StatusText.Text = "Steam Online";
                    LockReasonText.Visibility = Visibility.Collapsed;
                }
                ActionButton.Visibility = Visibility.Collapsed;
                // Reads the text set by UpdateSteamUsername, so the name appears only if that ran
                // before this call.
                SteamUsernameText.Visibility = string.IsNullOrEmpty(SteamUsernameText.Text) ? Visibility.Collapsed : Visibility.Visible;
                break;

            case SteamStatus.Unknown:
            default:
                StatusText.Text = "Checking Steam status...";
                StatusText.Cursor = Cursors.Arrow;
                if (StatusText.ToolTip is TextBlock unknownTooltip)
                {
                    unknownTooltip.Text = "";
                }
                ActionButton.Visibility = Visibility.Collapsed;
                LockReasonText.Visibility = Visibility.Collapsed;
                SteamUsernameText.Visibility = Visibility.Collapsed;
                break;
        }
    }

    /// <summary>
    /// Null and empty both end as an empty string, which UpdateStatus treats as no name and hides.
    /// </summary>
    private void UpdateSteamUsername(string username)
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
    /// The query is awaited off the UI thread, then the collection is refilled and bound in a
    /// single Dispatcher call because a bound ObservableCollection must be changed on the UI
    /// thread.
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
                    foreach (var acc in accounts)
                    {
                        _availableAccounts.Add(acc);
                    }
                    AccountListBox.ItemsSource = _availableAccounts;
                    
                    if (_steamStatusService != null)
                    {
                        UpdateStatus(_steamStatusService.Status, _steamStatusService.DownloadsLocked, _steamStatusService.LockReason);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            // On failure the list keeps its previous contents; if it stays empty, clicking the
            // username never opens the popup.
            _logger?.LogError(ex, "Error loading available Steam accounts");
        }
    }

    /// <summary>
    /// async void because WPF handlers cannot return a task. The click acts only while Online,
    /// matching the hand cursor and tooltip that UpdateStatus sets, and passing null means no
    /// target, so the user picks the account in Steam's own picker after the restart.
    /// </summary>
    private async void StatusText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_steamStatusService?.Status == SteamStatus.Online)
        {
            var result = StyledMessageDialog.Show(
                "Switch Steam accounts?\n\nThis will restart Steam and show the account picker. You can then select a different account.",
                "Switch Steam Account",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            
            if (result == MessageBoxResult.Yes)
            {
                await SwitchSteamAccountAsync(null);
            }
        }
    }

    private void SteamUsernameText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // With one or no known account there is nothing to pick, so the popup stays closed.
        if (_availableAccounts.Count > 1)
        {
            AccountMenuPopup.IsOpen = true;
        }
    }

    private async void AccountListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also fires when the selection is cleared, in which case AddedItems is
        // empty and nothing happens.
        if (e.AddedItems.Count == 0 || AccountListBox.SelectedItem is not SteamAccount selectedAccount)
            return;

        AccountMenuPopup.IsOpen = false;

        // Picking the account already signed in only closes the popup.
        if (selectedAccount.SteamId == _currentSteamId)
            return;

        var result = StyledMessageDialog.Show(
            $"Switch to Steam account '{selectedAccount.DisplayName}'?\n\nThis will restart Steam and may take a moment.",
            "Switch Steam Account",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        await SwitchSteamAccountAsync(selectedAccount);
    }

    /// <summary>
    /// Exceptions from either path, including any thrown by the disconnection service, are caught
    /// here, logged and shown in a dialog, so the async void callers do not let them escape to the
    /// dispatcher.
    /// </summary>
    private async Task SwitchSteamAccountAsync(SteamAccount? targetAccount)
    {
        try
        {
            StatusText.Text = "Switching Steam account...";
            
            // Use centralized disconnection service if available, otherwise fall back to direct method
            if (_steamDisconnectionService != null)
            {
                // The switch runs as the disconnection service's callback; whatever it does before
                // and after the callback is defined in that service.
                await _steamDisconnectionService.ExecuteWithSteamDisconnectionAsync(async () =>
                {
                    await PerformSteamAccountSwitchAsync(targetAccount);
                });
            }
            else
            {
                await PerformSteamAccountSwitchAsync(targetAccount);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error switching Steam account");
            StyledMessageDialog.Show($"Error switching Steam account: {ex.Message}", "Account Switch Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    
    /// <summary>
    /// Stages run in order: release the Steam API, kill the client, relaunch it, wait up to 2
    /// minutes for Online, wait up to 1 minute for login, make sure the API is up, then detect the
    /// account. A failed stage shows a warning and returns, leaving the status text at that stage's
    /// message until the next UpdateStatus.
    /// </summary>
    private async Task PerformSteamAccountSwitchAsync(SteamAccount? targetAccount)
    {
        // The API connection is released while the client it talks to is still running, before the
        // kill below.
        if (_steamworksService != null && _steamworksService.IsInitialized)
        {
            _steamworksService.Shutdown();
            _logger?.LogInformation("Steam API shutdown for account switch");
        }

        // Each process named steam is killed and given up to 5 seconds to exit; it is disposed in
        // finally whether or not Kill threw, so one failed kill does not stop the others.
        var steamProcesses = Process.GetProcessesByName("steam");
        foreach (var process in steamProcesses)
        {
            try
            {
                process.Kill();
                process.WaitForExit(5000);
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

        await Task.Delay(2000);

        var steamPath = GetSteamPath();
        if (!string.IsNullOrEmpty(steamPath) && File.Exists(steamPath))
        {
            // Launched through the shell like a user start; the returned Process is disposed at
            // once because only the launch matters, and ?. tolerates a null result.
            Process.Start(new ProcessStartInfo
            {
                FileName = steamPath,
                UseShellExecute = true
            })?.Dispose();
        }
        else
        {
            StyledMessageDialog.Show("Steam executable not found. Please restart Steam manually and select the account.", "Steam Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        StatusText.Text = "Waiting for Steam to start...";
        var maxWaitTime = TimeSpan.FromMinutes(2);
        var startTime = DateTime.UtcNow;
        bool steamStarted = false;

        // Polls every 2 seconds for up to 2 minutes, about 60 checks, with the delay first, so the
        // first check comes 2 seconds after launch; the status service must notice Online by
        // itself.
        while (DateTime.UtcNow - startTime < maxWaitTime)
        {
            await Task.Delay(2000);

            if (_steamStatusService != null && _steamStatusService.Status == SteamStatus.Online)
            {
                steamStarted = true;
                break;
            }
        }

        if (!steamStarted)
        {
            StyledMessageDialog.Show("Steam did not start within the expected time. Please ensure Steam is running and logged in.", "Steam Start Timeout", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        StatusText.Text = "Waiting for Steam to log in...";
        var loginWaitTime = TimeSpan.FromMinutes(1);
        var loginStartTime = DateTime.UtcNow;
        bool steamLoggedIn = false;

        // Checks every 250 ms for up to 1 minute. With the steamworks service, success means
        // InitializeAsync returned true; without it, the status service reporting Online counts as
        // logged in.
        while (DateTime.UtcNow - loginStartTime < loginWaitTime)
        {
            if (_steamworksService != null)
            {
                var connected = await _steamworksService.InitializeAsync();
                if (connected)
                {
                    steamLoggedIn = true;
                    break;
                }
            }
            else if (_steamStatusService != null && _steamStatusService.Status == SteamStatus.Online)
            {
                steamLoggedIn = true;
                break;
            }

            await Task.Delay(250);
        }

        if (!steamLoggedIn)
        {
            StyledMessageDialog.Show("Steam did not log in within the expected time. Please ensure Steam is running and logged in, then try again.", "Steam Login Timeout", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (_steamworksService != null && !_steamworksService.IsInitialized)
        {
            var initialized = await _steamworksService.InitializeAsync();
            if (!initialized)
            {
                StyledMessageDialog.Show("Failed to reconnect to Steam API. Please ensure Steam is running and logged in, then restart Welvaren.", "Steam API Reconnect Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        StatusText.Text = "Detecting account...";
        var detectionStartTime = DateTime.UtcNow;
        
        // Detection needs both services; if either is missing, _currentSteamId keeps its old value
        // and the completion log below uses the picker branch unless the target already matched
        // it.
        if (_steamStatusService != null && _steamworksService != null)
        {
            if (!_steamworksService.IsInitialized)
            {
                await _steamworksService.InitializeAsync();
            }

            // 0 means the API gave no ID, which sends detection to the polling loop below.
            var directSteamId = _steamworksService.GetCurrentUserSteamID64();
            if (directSteamId != 0)
            {
                var detectionElapsed = (DateTime.UtcNow - detectionStartTime).TotalMilliseconds;
                _currentSteamId = directSteamId;
                // The status service gets a forced check and 100 ms before its username is read
                // and shown.
                _steamStatusService.ForceStatusCheck();
                await Task.Delay(100);
                UpdateSteamUsername(_steamStatusService.CurrentSteamUsername);
                _logger?.LogInformation("Account detected via direct API. Steam ID: {SteamId}, Username: {Username}, Detection time: {ElapsedMs}ms",
                    directSteamId, _steamStatusService.CurrentSteamUsername, detectionElapsed);
            }
            else
            {
                var maxDetectionTime = TimeSpan.FromSeconds(5);
                ulong newSteamId = 0;

                // Forces a check every 250 ms for up to 5 seconds, measured from
                // detectionStartTime, about 20 rounds. Example: the previous ID is A and the
                // service still reports A, so polling continues; once it reports B, B is accepted.
                // If the user picked the same account in Steam, the ID never changes and the loop
                // runs out.
                while (DateTime.UtcNow - detectionStartTime < maxDetectionTime)
                {
                    _steamStatusService.ForceStatusCheck();
                    await Task.Delay(250);

                    var currentId = _steamStatusService.CurrentSteamId;
                    
                    if (currentId != 0 && currentId != _currentSteamId)
                    {
                        newSteamId = currentId;
                        var elapsed = (DateTime.UtcNow - detectionStartTime).TotalMilliseconds;
                        _logger?.LogInformation("Detected new Steam account: {SteamId} (was {OldSteamId}), Detection time: {ElapsedMs}ms",
                            currentId, _currentSteamId, elapsed);
                        break;
                    }
                    
                    if (currentId != 0 && _currentSteamId == 0)
                    {
                        newSteamId = currentId;
                        var elapsed = (DateTime.UtcNow - detectionStartTime).TotalMilliseconds;
                        _logger?.LogInformation("Detected Steam account: {SteamId}, Detection time: {ElapsedMs}ms",
                            currentId, elapsed);
                        break;
                    }
                }

                if (newSteamId != 0)
                {
                    _currentSteamId = newSteamId;
                    UpdateSteamUsername(_steamStatusService.CurrentSteamUsername);
                }
                else
                {
                    // On timeout the stored ID and the displayed username stay as they were.
                    var elapsed = (DateTime.UtcNow - detectionStartTime).TotalMilliseconds;
                    _logger?.LogWarning("Account switch detection timeout - Steam ID not updated. Current ID: {CurrentId}, Elapsed: {ElapsedMs}ms",
                        _steamStatusService.CurrentSteamId, elapsed);
                }
            }
        }

        // Logged as completed to the targeted account only when detection found it signed in;
        // otherwise the account is the one Steam signed in, as chosen in its picker
        if (targetAccount != null && targetAccount.SteamId == _currentSteamId)
        {
            _logger?.LogInformation("Steam account switch completed to account: {DisplayName} ({SteamId})",
                targetAccount.DisplayName, targetAccount.SteamId);
        }
        else
        {
            _logger?.LogInformation("Steam account switch completed - user selected account via Steam picker");
        }
    }

    /// <summary>
    /// Tries the SteamPath value under HKCU first, accepted only if steam.exe exists there, then
    /// fixed install locations in order; any exception is logged and null is returned, which the
    /// caller treats as not found.
    /// </summary>
    private string? GetSteamPath()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            if (key != null)
            {
                var steamPath = key.GetValue("SteamPath") as string;
                if (!string.IsNullOrEmpty(steamPath))
                {
                    var steamExePath = Path.Combine(steamPath, "steam.exe");
                    if (File.Exists(steamExePath))
                    {
                        return steamExePath;
                    }
                }
            }

            var commonPaths = new[]
            {
                @"C:\Program Files (x86)\Steam\steam.exe",
                @"C:\Program Files\Steam\steam.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam", "steam.exe")
            };

            foreach (var path in commonPaths)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error getting Steam path");
        }

        return null;
    }

    /// <summary>
    /// The button is disabled and relabelled while the start runs, and finally restores it whatever
    /// happens. After a successful start the ID is read straight from the API when available, then
    /// a forced status check and a 200 ms wait come before the username is read; errors in that
    /// refresh are logged only at debug level because Steam has already started.
    /// </summary>
    private async void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_steamStatusService == null)
            return;

        try
        {
            ActionButton.IsEnabled = false;
            ActionButton.Content = "Starting...";
            
            var success = await _steamStatusService.TryStartSteamAsync();
            
            if (!success)
            {
                StyledMessageDialog.Show("Failed to start Steam. Please start Steam manually.", 
                    "Steam Start Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                try
                {
                    StatusText.Text = "Detecting account...";

                    if (_steamworksService != null)
                    {
                        await _steamworksService.InitializeAsync();
                        var directSteamId = _steamworksService.GetCurrentUserSteamID64();
                        if (directSteamId != 0)
                        {
                            _currentSteamId = directSteamId;
                        }
                    }

                    _steamStatusService.ForceStatusCheck();
                    await Task.Delay(200);
                    UpdateSteamUsername(_steamStatusService.CurrentSteamUsername);
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "Failed to refresh Steam profile immediately after starting Steam");
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error starting Steam");
            StyledMessageDialog.Show($"Error starting Steam: {ex.Message}", 
                "Steam Start Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            ActionButton.IsEnabled = true;
            ActionButton.Content = "Start Steam";
        }
    }
}
