/*
 * Hosts the application shell: it switches which content panel is visible when a top tab is
 * checked, binds each tab to a view model from the service provider, and keeps the account chip in
 * step with the Steam connection and the active account. Startup runs in two stages: the
 * constructor builds the XAML, applies environment switches and sets the shell data context, and
 * the Loaded handler initialises the main view model, binds the tabs, wires help and tour events
 * and then starts Steam monitoring. A screenshot mode renders the window off-screen, saves a PNG
 * and exits. Closing is deferred while the mod uninstall or fix queues still report work, and the
 * window closes itself once that work ends or five minutes pass.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using PelleZa.Dialogs;
using PelleZa.Services.Contracts;
using PelleZa.ViewModels;

using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Microsoft.Extensions.DependencyInjection;
using PelleZa.Services;
using PelleZa.Services.Localization;

namespace PelleZa
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModelNew _viewModel; // main shell view model
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<MainWindow> _logger;
        /// <summary>
        /// Both Steam services stay null until the Loaded handler resolves them, so the chip and
        /// indicator code checks for null before using them.
        /// </summary>
        private SteamStatusService? _steamStatusService;
        private SteamAccountService? _steamAccountService;
        /// <summary>
        /// Held so a repeated Loaded can dispose the earlier placement hook before attaching a new
        /// one, instead of attaching the window twice.
        /// </summary>
        private IDisposable? _windowPlacementSubscription;
        private bool _closeConfirmed;
        private readonly ILocalizationService _localizationService;

        /// <summary>
        /// Builds the visual tree, then applies the hide and remove switches before any data
        /// context is set, so a removed element is never bound. All asynchronous work waits for
        /// Loaded.
        /// </summary>
        public MainWindow(
            MainViewModelNew viewModel,
            IServiceProvider serviceProvider,
            ILogger<MainWindow> logger)
        {
            _logger = logger;
            // The ambient timer is optional; the null-conditional call makes each mark a no-op
            // when no timer is active.
            PelleZa.Shared.Application.Logging.PhaseTimer.Ambient?.Mark("main-vm-ctor");

            // Named elements such as ContentHost and the Nav buttons exist only after this call,
            // so the FindName lookups below must come after it.
            InitializeComponent();
            PelleZa.Shared.Application.Logging.PhaseTimer.Ambient?.Mark("xaml");

            // Environment switches: hide or remove named elements
            var hideList = Environment.GetEnvironmentVariable("WELVAREN_HIDE");
            if (!string.IsNullOrWhiteSpace(hideList))
            {
                // The value is a comma-separated list of x:Name values; for example " NavDiscord,
                // UserChip " collapses both elements. Names that match nothing, or that resolve to
                // a non-UIElement, are skipped.
                foreach (var elementName in hideList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (FindName(elementName) is UIElement element)
                        element.Visibility = Visibility.Collapsed;
                }
            }

            var removeList = Environment.GetEnvironmentVariable("WELVAREN_REMOVE");
            if (!string.IsNullOrWhiteSpace(removeList))
            {
                var names = removeList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // When any entry is "all" in any letter case, every content panel is dropped and
                // the other names in the list are ignored.
                if (Array.Exists(names, n => n.Equals("all", StringComparison.OrdinalIgnoreCase)) && ContentHost != null)
                {
                    ContentHost.Children.Clear();
                }
                else
                {
                    foreach (var elementName in names)
                    {
                        // An element is only detached when its visual parent is a Panel; elements
                        // under a Border or a Popup stay where they are. The named fields keep
                        // their references after removal, so later code can still touch those
                        // objects.
                        if (FindName(elementName) is UIElement element &&
                            VisualTreeHelper.GetParent(element) is Panel parent)
                        {
                            parent.Children.Remove(element);
                        }
                    }
                }
            }

            _viewModel = viewModel;
            _serviceProvider = serviceProvider;
            // Set the main DataContext for the window
            DataContext = _viewModel;

            // Localize checks this field for null and then returns its fallback text, so a missing
            // service only affects translations.
            _localizationService = serviceProvider.GetService<ILocalizationService>()!;

            // Resolved with GetService, so the status bar gets a null data context when the view
            // model is not registered.
            ActivityStatusBar.DataContext = serviceProvider.GetService<StatusBarViewModel>();

            Title = Localize("MainWindow_Title", "PelleZa - DayZ Manager");

            // Forces the window to show as a normal taskbar window; the screenshot branch below
            // turns ShowInTaskbar off again.
            Visibility = Visibility.Visible;
            ShowInTaskbar = true;
            WindowState = WindowState.Normal;
            
            // Handle window loaded event for ViewModel initialization
            Loaded += MainWindow_Loaded;

            // Screenshot mode: render off-screen and capture the shell once it has rendered
            var shotOut = Environment.GetEnvironmentVariable("WELVAREN_SHOT_OUT");
            if (!string.IsNullOrWhiteSpace(shotOut))
            {
                // Manual placement far off-screen lets WPF lay out and render the window at full
                // size without it appearing on any monitor.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = -6000;
                Top = -6000;
                ShowInTaskbar = false;
                // ContentRendered fires after the first frame is drawn, so the capture delay
                // starts from a window that has real layout.
                ContentRendered += (s, e) => CaptureShellAfterDelay(shotOut);
            }
            
            _logger.LogInformation("MainWindow constructor finished.");
        }

        /// <summary>
        /// Switches to the requested screen, waits for it to settle, saves a PNG of the shell
        /// (or of an optional dialog) to <paramref name="outPath"/> and shuts the app down.
        /// </summary>
        private void CaptureShellAfterDelay(string outPath)
        {
            // The screen value is joined to "Nav" to find a tab button; for example "Mods" checks
            // NavMods. Values that match no RadioButton leave the Servers tab that Loaded selects.
            var screen = Environment.GetEnvironmentVariable("WELVAREN_SHOT_SCREEN");
            if (!string.IsNullOrWhiteSpace(screen) && FindName("Nav" + screen) is RadioButton navButton)
            {
                navButton.IsChecked = true;
            }

            // The 3.5-second wait gives the view models time to load after the tab switch; the
            // timer is stopped on its first tick, so the capture runs once.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                try
                {
                    // On the Servers screen the first listed server is selected when none is, so
                    // the capture shows a populated detail area. Any failure here is ignored and
                    // the capture goes ahead.
                    if (string.Equals(screen, "Servers", StringComparison.OrdinalIgnoreCase)
                        && _viewModel.SelectedServer == null
                        && _viewModel.SortedServers != null)
                    {
                        _viewModel.SelectedServer = _viewModel.SortedServers
                            .OfType<PelleZa.Database.ServerDisplayDto>()
                            .FirstOrDefault();
                    }
                }
                catch
                {
                }

                try
                {
                    // By default the whole window content is captured; a recognised modal value
                    // replaces the root with that dialog's content.
                    var root = Content as FrameworkElement;
                    var modal = Environment.GetEnvironmentVariable("WELVAREN_SHOT_MODAL");
                    if (!string.IsNullOrWhiteSpace(modal))
                    {
                        // Unknown modal values give null, and the shell is captured instead.
                        Window? dialog = modal.ToLowerInvariant() switch
                        {
                            "overlay"     => new OverlayDesignerWindow(),
                            "theme"       => new ThemeCreatorWindow(null),
                            "translation" => new TranslationEditorWindow(),
                            "wizard"      => new FirstTimeSetupDialog(),
                            _ => null
                        };
                        if (dialog != null)
                        {
                            dialog.Owner = this;
                            dialog.WindowStartupLocation = WindowStartupLocation.Manual;
                            // The dialog is shown at its own off-screen spot and laid out at once
                            // so its ActualWidth and ActualHeight are set before rendering.
                            dialog.Left = -6500;
                            dialog.Top = -6500;
                            dialog.ShowInTaskbar = false;
                            dialog.Show();
                            dialog.UpdateLayout();
                            root = dialog.Content as FrameworkElement;
                        }
                    }

                    root?.UpdateLayout();
                    // A zero-sized root writes no file, but the finally block still shuts the app
                    // down.
                    if (root != null && root.ActualWidth > 0 && root.ActualHeight > 0)
                    {
                        // Sizes are rounded up so a fractional layout size is not cropped; for
                        // example a width of 1280.4 gives a 1281-pixel bitmap, rendered at 96 DPI.
                        var width = (int)Math.Ceiling(root.ActualWidth);
                        var height = (int)Math.Ceiling(root.ActualHeight);
                        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                        bitmap.Render(root);
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bitmap));
                        using (var stream = File.Create(outPath))
                        {
                            encoder.Save(stream);
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Capture failures are written next to the requested path; for example
                        // "shell.png" gets "shell.png.err.txt". A failure to write that file is
                        // swallowed too.
                        File.WriteAllText(outPath + ".err.txt", ex.ToString());
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // Runs on success and failure alike, so a screenshot run always ends the
                    // process.
                    Application.Current.Shutdown();
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Runs the asynchronous part of startup on the UI thread. Checking NavServers first raises
        /// Nav_Checked and shows the Servers panel before the main view model loads. Any exception
        /// in the sequence shows a startup error and shuts the app down.
        /// </summary>
        private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            var loadedTimer = PelleZa.Shared.Application.Logging.PhaseTimer.Start("WindowLoaded");
            try
            {
                Title = Localize("MainWindow_Title", "PelleZa - DayZ Manager");

                // Sync the tab shell with Servers
                NavServers.IsChecked = true;

                // The main view model must finish initialising before the tab view models below
                // are resolved and bound.
                await _viewModel.InitializeAsync();
                loadedTimer.Mark("main-vm-init");

                // Set DataContext for Mod Display Panel
                if (ModDisplayPanel != null)
                {
                    // GetRequiredService throws when the type is not registered, which drops into
                    // the fatal catch below.
                    var modDisplayViewModel = _serviceProvider.GetRequiredService<ViewModels.ModDisplayViewModel>();
                    ModDisplayPanel.DataContext = modDisplayViewModel;
                    _logger.LogInformation("ModDisplayPanel DataContext set to ModDisplayViewModel");
                }
                loadedTimer.Mark("mods-vm");

                // Set DataContext for the settings tab
                if (SettingsControl != null)
                {
                    var settingsVm = _serviceProvider.GetRequiredService<ViewModels.SettingsViewModel>();
                    SettingsControl.DataContext = settingsVm;
                    _logger.LogInformation("SettingsControl DataContext set to SettingsViewModel");
                }
                loadedTimer.Mark("settings-vm");

                // Local Launch is not resolved here - it's deferred to first navigation (see EnsureOfflineViewModel)
                loadedTimer.Mark("locallaunch-vm");

                // Set DataContext for the Maintenance tab
                if (MaintenanceControl != null)
                {
                    var maintenanceVm = _serviceProvider.GetRequiredService<ViewModels.MaintenanceViewModel>();
                    MaintenanceControl.DataContext = maintenanceVm;
                    _logger.LogInformation("MaintenanceControl DataContext set to MaintenanceViewModel");
                }

                // Set DataContext for Identity tab
                if (ProfileManagementControl != null)
                {
                    var profManVm = _serviceProvider.GetRequiredService<ViewModels.ProfileManagementViewModel>();
                    ProfileManagementControl.DataContext = profManVm;
                    _logger.LogInformation("ProfileManagementControl DataContext set to ProfileManagementViewModel");
                }
                
                // Set DataContext for About tab
                if (AboutControl != null)
                {
                    var aboutVm = _serviceProvider.GetRequiredService<AboutViewModel>();
                    AboutControl.DataContext = aboutVm;
                    _logger.LogInformation("AboutControl DataContext set to AboutViewModel");
                }
                loadedTimer.Mark("maint+profile+about-vm");

                // Set DataContext for the Help tab and wire cross-component navigation
                if (HelpControl != null)
                {
                    HelpControl.DataContext = _serviceProvider.GetRequiredService<ViewModels.HelpViewModel>();
                }
                // Help events are static, so the handlers are attached once here; each later
                // Loaded would attach them again.
                Services.Help.HelpNavigator.TopicRequested += OnHelpTopicRequested;
                Services.Help.HelpNavigator.TourRequested += OnTourRequested;
                TourOverlay.Finished += OnTourFinished;
                // Awaited only for the settings read; StartTour starts the overlay and returns, so
                // Steam setup below goes on while the tour is shown.
                await ShowFirstRunTourIfNeededAsync();
                loadedTimer.Mark("help-vm");

                // Initialize Steam status checking
                if (SteamStatusControl != null)
                {
                    // Stored in fields because the chip, popup and indicator methods use these
                    // services after Loaded returns.
                    _steamStatusService = _serviceProvider.GetRequiredService<PelleZa.Services.SteamStatusService>();
                    _steamAccountService = _serviceProvider.GetRequiredService<PelleZa.Services.SteamAccountService>();
                    var steamStatusLogger = _serviceProvider.GetRequiredService<ILogger<Controls.SteamStatusControl>>();
                    var steamworksService = _serviceProvider.GetService<PelleZa.Services.CustomSteamworksService>();
                    var steamDisconnectionService = _serviceProvider.GetService<PelleZa.Services.SteamDisconnectionService>();
                    SteamStatusControl.Initialize(steamStatusLogger, _steamStatusService, _steamAccountService, steamworksService, steamDisconnectionService);
                    
                    // Subscribe to Steam status changes to update the profile indicator
                    _steamStatusService.StatusChanged += OnSteamStatusChanged;
                    // Account switches change the SteamID without changing the connection status,
                    // so both events are needed to keep the chip current.
                    _steamStatusService.ProfileChanged += OnSteamProfileChanged;
                    
                    // Initialize profile indicator
                    _ = Task.Run(async () =>
                    {
                        await UpdateCurrentProfileIndicatorAsync();
                    });
                    
                    _logger.LogInformation("Steam status control and profile indicator initialized");
                }

                // Persist and restore window placement to prevent dialogs from spawning off-screen
                try
                {
                    var placementService = _serviceProvider.GetRequiredService<PelleZa.Services.UI.WindowPlacementService>();
                    // Disposing first means a second Loaded does not leave two placement hooks on
                    // the window.
                    _windowPlacementSubscription?.Dispose();
                    _windowPlacementSubscription = placementService.Attach(this);
                }
                catch (Exception placementEx)
                {
                    // Placement is optional: a missing or failing service is logged at debug level
                    // and startup goes on.
                    _logger.LogDebug(placementEx, "WindowPlacementService not available; skipping window clamping");
                }
            }
            catch (Exception ex)
            {
                 // Errors from any earlier step end here, including a failed view model resolve,
                 // and the app is shut down after the message is dismissed.
                 _logger.LogError(ex, "Error during ViewModel initialization in MainWindow_Loaded.");
                 var dlgService = _serviceProvider.GetRequiredService<IDialogService>();
                 dlgService.ShowMessage(string.Format(Localize("Message_MainWindow_StartupError_Format", "A critical error occurred during startup: {0}"), ex.Message), "Title_StartupError");
                 Application.Current.Shutdown(); // Fatal error
            }

            // These marks and the log line still run after a fatal error, because they sit outside
            // the try block.
            loadedTimer.Mark("steam+placement");
            loadedTimer.Complete(_logger);
            _logger.LogInformation("MainWindow_Loaded event finished.");
        }

        /// <summary>
        /// Handle Steam status changes to update user chip
        /// </summary>
        private async void OnSteamStatusChanged(object? sender, SteamStatusChangedEventArgs e)
        {
            try
            {
                // The handler is async void, so the catch is what keeps an indicator failure from
                // reaching the event source as an unhandled exception.
                await UpdateCurrentProfileIndicatorAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating current profile indicator");
            }
        }

        /// <summary>
        /// Handle account switches, which change the SteamID without changing connection status
        /// </summary>
        private async void OnSteamProfileChanged(object? sender, SteamProfileChangedEventArgs e)
        {
            try
            {
                _logger.LogDebug("Steam account changed to {SteamId}; refreshing the indicator", e.NewSteamId);
                // The new SteamID is only logged; the indicator reads the current ID from the
                // status service again.
                await UpdateCurrentProfileIndicatorAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating current profile indicator after an account change");
            }
        }

        /// <summary>
        /// Public method to refresh the current profile indicator
        /// Called when accounts are switched by external sources
        /// </summary>
        public void RefreshProfileIndicator()
        {
            // Fire-and-forget on the thread pool; the indicator method marshals its UI updates
            // through the dispatcher.
            _ = Task.Run(async () => await UpdateCurrentProfileIndicatorAsync());
        }

        /// <summary>
        /// Shows the account name and an initial in the chip, or a generic label and "?" when the
        /// name is blank, then refreshes the status line.
        /// </summary>
        private void SetUserChip(string? name)
        {
            if (ChipName == null) return;
            ChipName.Text = string.IsNullOrWhiteSpace(name) ? Localize("MainWindow_Chip_Steam", "Steam") : name;
            // Leading spaces are trimmed before the first character is taken; for example "  bob"
            // gives "B".
            ChipAvatar.Text = string.IsNullOrWhiteSpace(name) ? "?" : name.Trim()[..1].ToUpperInvariant();
            UpdateUserChipStatus();
        }

        /// <summary>
        /// Reflects the Steam connection state in the chip and offers to start Steam when it is offline.
        /// </summary>
        private void UpdateUserChipStatus()
        {
            if (ChipStatus == null || ChipDot == null) return;

            // Before Steam monitoring starts, the status counts as Unknown and the chip shows the
            // connecting state.
            var status = _steamStatusService?.Status ?? SteamStatus.Unknown;
            if (StartSteamRow != null)
            {
                // The Start Steam row in the popup is only shown while Steam is known to be
                // offline.
                StartSteamRow.Visibility = status == SteamStatus.Offline ? Visibility.Visible : Visibility.Collapsed;
            }

            switch (status)
            {
                case SteamStatus.Online:
                    ChipStatus.Text = Localize("MainWindow_Chip_SteamConnected", "Steam connected");
                    // Brushes are set as resource references, so a theme change recolours the dot
                    // without calling this again.
                    ChipDot.SetResourceReference(Border.BackgroundProperty, "ConnectionStatusConnectedBrush");
                    break;
                case SteamStatus.Offline:
                    ChipStatus.Text = Localize("MainWindow_Chip_SteamOffline", "Steam offline");
                    ChipDot.SetResourceReference(Border.BackgroundProperty, "ConnectionStatusErrorBrush");
                    break;
                default:
                    ChipStatus.Text = Localize("MainWindow_Chip_Connecting", "Connecting…");
                    ChipDot.SetResourceReference(Border.BackgroundProperty, "ConnectionStatusDisconnectedBrush");
                    break;
            }
        }

        // MARK: - User chip account popup

        private async void UserChip_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (SteamStatusControl != null)
            {
                try
                {
                    // The account list is reloaded each time the chip is clicked; if loading
                    // fails, the popup opens with the list it had before.
                    ChipAccountsList.ItemsSource = await SteamStatusControl.GetAccountsAsync();
                }
                catch
                {
                }
            }
            AccountPopup.IsOpen = true;
        }

        private async void AccountRow_Click(object sender, RoutedEventArgs e)
        {
            // The popup is closed before the switch, so any confirmation dialog is not covered by
            // it.
            AccountPopup.IsOpen = false;
            // Each row button's DataContext is the account item from ChipAccountsList; any other
            // sender is ignored.
            if ((sender as FrameworkElement)?.DataContext is not PelleZa.Data.Entities.SteamAccount account)
                return;
            if (SteamStatusControl != null)
                await SteamStatusControl.SwitchToAccountWithConfirmAsync(account);
        }

        private async void StartSteam_Click(object sender, RoutedEventArgs e)
        {
            AccountPopup.IsOpen = false;
            // Before Loaded has resolved the service there is nothing to start, and the click only
            // closes the popup.
            if (_steamStatusService == null)
                return;
            try
            {
                await _steamStatusService.TryStartSteamAsync();
                // A status check is forced after the start attempt so the chip changes without
                // waiting for the next regular poll.
                _steamStatusService.ForceStatusCheck();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not start Steam from the account chip");
            }
        }

        private async void AddAccount_Click(object sender, RoutedEventArgs e)
        {
            AccountPopup.IsOpen = false;
            if (SteamStatusControl != null)
                await SteamStatusControl.AddAccountAsync();
        }

        /// <summary>
        /// Works out which stored account matches the current SteamID and shows it in the chip. It
        /// can run on a thread-pool thread, so every UI change goes through Dispatcher.Invoke.
        /// CurrentProfileText is collapsed on every path; the chip is what shows the account.
        /// </summary>
        private async Task UpdateCurrentProfileIndicatorAsync()
        {
            // Null services mean Loaded has not finished Steam setup, so nothing is updated.
            if (_steamStatusService == null || _steamAccountService == null || CurrentProfileText == null)
            {
                _logger.LogWarning("UpdateCurrentProfileIndicatorAsync: Missing dependencies");
                return;
            }
            
            try
            {
                // Get current Steam ID
                var currentSteamId = _steamStatusService.CurrentSteamId;
                
                // Update ActiveAccount flags and get stored accounts
                await _steamAccountService.UpdateActiveStatusAsync(currentSteamId);
                // The active-account flags are updated before the list is read, so the accounts
                // returned already reflect the current SteamID.
                var allAccounts = await _steamAccountService.GetAllSteamAccountsAsync();

                // With no stored accounts the chip is left unchanged.
                if (allAccounts.Count == 0)
                {
                    // No accounts configured - hide indicator
                    Dispatcher.Invoke(() => CurrentProfileText.Visibility = Visibility.Collapsed);
                    return;
                }
                
                // Find which account matches the current Steam ID
                var currentAccount = allAccounts.FirstOrDefault(a => a.SteamId == currentSteamId);
                
                // A SteamID of zero or less never counts as a match, even if a stored account has
                // that ID.
                if (currentAccount != null && currentSteamId > 0)
                {
                    // We found the current account (with or without custom label)
                    Dispatcher.Invoke(() =>
                    {
                        // A missing display name falls back to the localised "Unknown".
                        var displayName = currentAccount.DisplayName ?? Localize("Common_Unknown", "Unknown");
                        CurrentProfileText.Text = displayName;
                        CurrentProfileText.Visibility = Visibility.Collapsed;
                        SetUserChip(displayName);
                    });
                }
                else
                {
                    // Unknown Steam ID or no current account
                    Dispatcher.Invoke(() =>
                    {
                        // With no match, the chip keeps the name it had and only its status line
                        // and dot are refreshed.
                        CurrentProfileText.Visibility = Visibility.Collapsed;
                        UpdateUserChipStatus();
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating current profile indicator");
                // Errors are logged and the hidden indicator stays hidden; the chip is not
                // changed.
                Dispatcher.Invoke(() => CurrentProfileText.Visibility = Visibility.Collapsed);
            }
        }

        /// <summary>
        /// Checks both mod queues when the window is asked to close. When either still has work, a
        /// warning dialog decides whether to wait for all work, wait only for running work, or stay
        /// open. Every choice cancels this close; the wait methods call Close again later, which
        /// comes back through here.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Check if there are active operations in queues
                var uninstallQueueService = _serviceProvider?.GetService<ModUninstallQueueService>();
                // Both queue services are optional; a missing service counts as having no work.
                var fixQueueService = _serviceProvider?.GetService<ModFixQueueService>();
                
                var hasUninstallOps = uninstallQueueService?.HasActiveOperations() ?? false;
                var hasFixOps = fixQueueService?.HasActiveOperations() ?? false;
                
                // When neither queue has work the dialog is skipped and the close goes ahead.
                if (!_closeConfirmed && (hasUninstallOps || hasFixOps))
                {
                    var queueSize = uninstallQueueService?.GetQueueSize() ?? 0;
                    var activeCount = uninstallQueueService?.GetActiveOperationCount() ?? 0;
                    var fixQueueCount = fixQueueService?.GetQueueCount() ?? 0;
                    var fixActiveCount = fixQueueService?.GetActiveCount() ?? 0;
                    
                    // Counts from the two queues are added; for example 3 queued uninstalls, 1
                    // queued fix and 1 running uninstall give "4 queued, 1 processing".
                    var totalQueued = queueSize + fixQueueCount;
                    var totalActive = activeCount + fixActiveCount;

                    var message = $"{totalQueued} queued, {totalActive} processing\n\n" +
                                $"Closing now may cause partial operations and data loss.";
                    
                    var dialog = new PelleZa.Dialogs.ShutdownWarningDialog(message)
                    {
                        Owner = this
                    };
                    
                    // ShowDialog blocks until the user picks an option; the choice is read from
                    // Result afterwards.
                    dialog.ShowDialog();
                    
                    switch (dialog.Result)
                    {
                        case PelleZa.Dialogs.ShutdownWarningDialog.ShutdownOption.CompleteAndQuit:
                            _logger.LogInformation("User chose to complete all queued operations before closing");
                            // The close is cancelled so the window can stay open while the queued
                            // work runs; the wait task closes it later.
                            e.Cancel = true; // Cancel the initial close request
                            _ = WaitForOperationsAndCloseAsync(); // Start waiting for all operations
                            break;
                            
                        case PelleZa.Dialogs.ShutdownWarningDialog.ShutdownOption.JustQuit:
                            _logger.LogInformation("User chose to complete current operations before closing (abandoning remaining queue)");
                            e.Cancel = true; // Cancel the initial close request
                            _ = WaitForCurrentOperationsAndCloseAsync(); // Start waiting for processing operations only
                            break;
                            
                        // Any other result, including closing the dialog without a choice, keeps
                        // the window open.
                        default: // Cancel
                            _logger.LogInformation("User cancelled close operation");
                            e.Cancel = true;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during window closing check");
                // Allow closing if there's an error checking operations
            }
            
            // Any error while checking leaves Cancel unset, so the window closes.
            base.OnClosing(e);
        }

        /// <summary>
        /// Polls both queues once a second until neither reports work, or until five minutes have
        /// passed, then closes the window whatever the result. The later Close goes through
        /// OnClosing again, which skips the warning because the close was confirmed.
        /// </summary>
        private async Task WaitForOperationsAndCloseAsync()
        {
            try
            {
                var uninstallQueueService = _serviceProvider?.GetService<ModUninstallQueueService>();
                var fixQueueService = _serviceProvider?.GetService<ModFixQueueService>();
                
                _logger.LogInformation("Waiting for all queued operations to complete before closing...");
                
                // Five minutes at one-second polls is about 300 checks before the wait gives up.
                var maxWaitTime = TimeSpan.FromMinutes(5); // 5 minute timeout
                var startTime = DateTime.UtcNow;
                
                while ((DateTime.UtcNow - startTime) < maxWaitTime)
                {
                    var hasUninstallOps = uninstallQueueService?.HasActiveOperations() ?? false;
                    var hasFixOps = fixQueueService?.HasActiveOperations() ?? false;
                    
                    if (!hasUninstallOps && !hasFixOps)
                    {
                        _logger.LogInformation("All queued operations completed, closing window");
                        break;
                    }
                    
                    await Task.Delay(1000); // Check every second
                }
                
                // Checked once more after the loop only to tell a normal finish from a timeout in
                // the log.
                var stillProcessingCheck1 = uninstallQueueService?.HasActiveOperations() ?? false;
                var stillProcessingCheck2 = fixQueueService?.HasActiveOperations() ?? false;
                
                if (stillProcessingCheck1 || stillProcessingCheck2)
                {
                    _logger.LogWarning("Timeout waiting for all operations to complete, closing anyway");
                }
                
                // Close the window on the UI thread
                Dispatcher.Invoke(() => { _closeConfirmed = true; Close(); });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error waiting for operations to complete");
                Dispatcher.Invoke(() => { _closeConfirmed = true; Close(); }); // Close anyway on error
            }
        }
        
        /// <summary>
        /// Like WaitForOperationsAndCloseAsync, but waits only for operations that are running now
        /// and does not wait for queued items that have not started.
        /// </summary>
        private async Task WaitForCurrentOperationsAndCloseAsync()
        {
            try
            {
                var uninstallQueueService = _serviceProvider?.GetService<ModUninstallQueueService>();
                var fixQueueService = _serviceProvider?.GetService<ModFixQueueService>();
                
                _logger.LogInformation("Waiting for currently processing operations to complete before closing...");
                
                var maxWaitTime = TimeSpan.FromMinutes(5); // 5 minute timeout
                var startTime = DateTime.UtcNow;
                
                while ((DateTime.UtcNow - startTime) < maxWaitTime)
                {
                    // Only check if actively processing - don't wait for queue to empty
                    var isUninstallProcessing = uninstallQueueService?.IsProcessing() ?? false;
                    // With no fix service the lifted comparison null > 0 is false, so a missing
                    // service never holds the close back.
                    var isFixProcessing = fixQueueService?.GetActiveCount() > 0;
                    
                    if (!isUninstallProcessing && !isFixProcessing)
                    {
                        _logger.LogInformation("Currently processing operations completed, closing window (remaining queue abandoned)");
                        break;
                    }
                    
                    await Task.Delay(1000); // Check every second
                }
                
                var stillProcessingCheck1 = uninstallQueueService?.IsProcessing() ?? false;
                // Same test as in the loop, used only to log whether the wait timed out.
                var stillProcessingCheck2 = fixQueueService?.GetActiveCount() > 0;
                
                if (stillProcessingCheck1 || stillProcessingCheck2)
                {
                    _logger.LogWarning("Timeout waiting for current operations to complete, closing anyway");
                }
                
                // Close the window on the UI thread
                Dispatcher.Invoke(() => { _closeConfirmed = true; Close(); });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error waiting for current operations to complete");
                Dispatcher.Invoke(() => { _closeConfirmed = true; Close(); }); // Close anyway on error
            }
        }

        #region Help Navigation

        /// <summary>
        /// A help page asked for a specific topic - switch to the Help tab and show it.
        /// </summary>
        private void OnHelpTopicRequested(string topicId)
        {
            // Checking the tab raises Nav_Checked, so the Help panel is visible before the topic
            // is selected.
            NavHelp.IsChecked = true;

            // When the Help panel has no HelpViewModel yet, the tab still opens but no topic is
            // selected.
            var vm = HelpControl?.DataContext as ViewModels.HelpViewModel;
            vm?.SelectTopic(topicId);
        }

        /// <summary>
        /// The Help tab's "Start Tour" action - centralised so the tour can be re-run any time.
        /// </summary>
        private void OnTourRequested()
        {
            StartTour();
        }

        /// <summary>
        /// Show the walkthrough automatically the first time the app runs.
        ///
        /// Tracked against an actual "I finished it" flag rather than a version stamp:
        /// the tour has been revised repeatedly, and an all-new user should see the
        /// current version in full - not a delta from five releases ago.
        /// </summary>
        private const string TourCompletedSettingKey = "Help.TourCompleted";

        /// <summary>
        /// Reads the completion flag and starts the tour unless the stored value is "true".
        /// Failures are logged, and the tour is not shown.
        /// </summary>
        private async System.Threading.Tasks.Task ShowFirstRunTourIfNeededAsync()
        {
            try
            {
                var settings = _serviceProvider.GetRequiredService<Services.SettingsService>();
                // A missing setting reads as "false", so a new install always sees the tour.
                var completed = await settings.GetSettingAsync(TourCompletedSettingKey, "false");
                // Any value other than "true" in any letter case, such as "yes" or an empty
                // string, counts as not completed.
                if (!string.Equals(completed, "true", StringComparison.OrdinalIgnoreCase))
                {
                    StartTour();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "First-run tour check failed");
            }
        }

        /// <summary>
        /// Builds the tour steps and hands them to the overlay. Each step after the welcome checks
        /// a tab button in its OnShown action, so the tour moves through the real tabs as the user
        /// steps forward.
        /// </summary>
        private void StartTour()
        {
            var steps = new System.Collections.Generic.List<Controls.TourStep>
            {
                new()
                {
                    Title = Localize("Tour_Welcome_Title", "Welcome to Welvaren"),
                    Body = Localize("Tour_Welcome_Body",
                        "Welvaren keeps your DayZ servers and their mods in sync so you can just click Launch and play. This short tour shows you around - you can re-run it any time from the Help tab.")
                },
                new()
                {
                    Title = Localize("Tour_Servers_Title", "Servers"),
                    Body = Localize("Tour_Servers_Body",
                        "Your server list. Add a server once and Welvaren tracks its mod requirements for you. Right-click a server for more actions - including Update Mods, which downloads everything a server needs without launching the game."),
                    OnShown = () => NavServers.IsChecked = true
                },
                new()
                {
                    Title = Localize("Tour_Mods_Title", "Mods"),
                    Body = Localize("Tour_Mods_Body",
                        "Every mod Welvaren manages, with a status dot showing whether it is ready, needs an update, or has a problem. Welvaren links mods into DayZ using junctions, so one downloaded copy serves every server that uses it."),
                    OnShown = () => NavMods.IsChecked = true
                },
                new()
                {
                    Title = Localize("Tour_Profiles_Title", "Identity"),
                    Body = Localize("Tour_Profiles_Body",
                        "Your player names and settings, in one place. Keep a default name and per-server extras, and choose whether Controls, Video, Audio and Look apply everywhere, per group or per server."),
                    OnShown = () => NavIdentity.IsChecked = true
                },
                new()
                {
                    Title = Localize("Tour_Offline_Title", "Offline"),
                    Body = Localize("Tour_Offline_Body",
                        "Launch DayZ with a hand-picked set of installed mods - no server needed. Useful for offline play or testing a mod combination."),
                    OnShown = () => NavOffline.IsChecked = true
                },
                new()
                {
                    Title = Localize("Tour_Maintenance_Title", "Maintenance"),
                    Body = Localize("Tour_Maintenance_Body",
                        "Housekeeping tools: clean up leftover mod folders, verify installations and reclaim disk space. Each scan tells you exactly what it found before anything is removed."),
                    OnShown = () => NavMaintenance.IsChecked = true
                },
                new()
                {
                    Title = Localize("Tour_Discover_Title", "Discover"),
                    Body = Localize("Tour_Discover_Body",
                        "Browse community servers, read their about pages and add them to your list with one click."),
                    OnShown = () => NavDiscover.IsChecked = true
                },
                new()
                {
                    Title = Localize("Tour_Settings_Title", "Settings & Preferences"),
                    Body = Localize("Tour_Settings_Body",
                        "Settings holds your game and server options; Preferences covers the app itself - language, appearance and logging."),
                    OnShown = () => NavSettings.IsChecked = true
                },
                new()
                {
                    Title = Localize("Tour_Help_Title", "Help"),
                    Body = Localize("Tour_Help_Body",
                        "Guides to everything you just saw - including the powerful bits that are easy to miss, like junctions, release channels and web-join links for server owners. Look for the small ? badges around the app; they jump straight to the right page. Enjoy!"),
                    OnShown = () => NavHelp.IsChecked = true
                }
            };

            // The progress format gets step and total; for example with these nine steps the third
            // reads "Step 3 of 9".
            TourOverlay.Start(
                steps,
                Localize("Tour_Next", "Next"),
                Localize("Tour_Done", "Done"),
                Localize("Tour_Progress_Format", "Step {0} of {1}"));
        }

        /// <summary>
        /// The completion flag is only written when the overlay reports it has finished, so a run
        /// that never finishes shows the tour again on the next start.
        /// </summary>
        private async void OnTourFinished(object? sender, EventArgs e)
        {
            try
            {
                var settings = _serviceProvider.GetRequiredService<Services.SettingsService>();
                await settings.SetSettingAsync(
                    TourCompletedSettingKey,
                    "true",
                    "First-run tour has been shown");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist tour completion");
            }
        }

        /// <summary>
        /// Look up a localised string, returning the fallback when the key is missing.
        /// </summary>
        private string Localize(string key, string fallback = "")
        {
            // Returns the fallback when there is no localisation service.
            if (_localizationService == null) return fallback;
            var value = _localizationService.GetString(key);
            // A blank result or the key itself both count as a missing translation; for example
            // GetString("Tour_Next") returning "Tour_Next" gives "Next".
            return string.IsNullOrWhiteSpace(value) || value == key ? fallback : value;
        }

        #endregion

        #region Navigation

        /// <summary>
        /// Switch the visible content panel when a top-level tab is checked.
        /// The panels keep their existing DataContext wiring; only their Visibility changes.
        /// </summary>
        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // The RadioButton's x:Name picks the panel, so renaming a Nav button in XAML needs the
            // same change in NavigateTo.
            if (sender is RadioButton rb)
            {
                NavigateTo(rb.Name);
            }
        }

        /// <summary>Open the PelleZa Discord community in the default browser.</summary>
        private void NavDiscord_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://discord.gg/INVITE_CODE",
                    UseShellExecute = true
                });
            }
            catch
            {
                // Opening the browser is a convenience; failing silently is acceptable here.
            }
        }

        /// <summary>
        /// Maps a Nav button name to its content panel, makes only that panel visible, and starts
        /// any lazy loading the tab needs.
        /// </summary>
        private void NavigateTo(string? navName)
        {
            // Names with no entry give null, and nothing changes.
            FrameworkElement? target = navName switch
            {
                "NavServers"     => ServerListControl,
                "NavDiscover"    => DiscoverControl,
                "NavMods"        => ModDisplayPanel,
                "NavIdentity"    => ProfileManagementControl,
                "NavOffline"     => LocalLaunchControl,
                "NavSettings"    => SettingsControl,
                "NavBackup"      => BackupSyncControl,
                "NavMaintenance" => MaintenanceControl,
                "NavHelp"        => HelpControl,
                "NavAbout"       => AboutControl,
                _ => null
            };
            if (target == null) return;

            // Offline tab is lazy: resolve its VM only when first shown
            if (target == LocalLaunchControl)
            {
                // Bound before the visibility change, so the Offline panel is never shown without
                // its view model.
                EnsureOfflineViewModel();
            }

            // Every panel is set each time, so exactly one panel is visible afterwards, even if
            // several were visible before.
            foreach (var panel in NavContent())
            {
                if (panel != null)
                    panel.Visibility = ReferenceEquals(panel, target) ? Visibility.Visible : Visibility.Collapsed;
            }

            if (target == SettingsControl)
            {
                var settingsViewModel = SettingsControl?.DataContext as SettingsViewModel;
                if (settingsViewModel != null)
                {
                    // Server groups and player names are reloaded every time Settings opens, at
                    // Background priority so the tab switch is drawn first; groups load before
                    // names, and errors are logged.
                    Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        try
                        {
                            await settingsViewModel.LoadServerGroupsAsync();
                            await settingsViewModel.LoadPlayerNamesAsync();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error loading settings data on Settings tab activation");
                        }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// Resolve the offline-launch VM on first navigation and bind it.
        /// </summary>
        private void EnsureOfflineViewModel()
        {
            // DataContext is inherited from the window, so it is never null here; the type check
            // is what tells a bound panel from an unbound one, and it makes later calls no-ops.
            if (LocalLaunchControl == null || LocalLaunchControl.DataContext is LocalLaunchViewModel)
                return;

            // Resolved on the first visit to the Offline tab instead of in Loaded.
            LocalLaunchControl.DataContext = _serviceProvider.GetRequiredService<LocalLaunchViewModel>();
            _logger.LogInformation("LocalLaunchControl DataContext set to LocalLaunchViewModel (on first navigation)");
        }

        /// <summary>All content panels that participate in tab switching.</summary>
        private FrameworkElement?[] NavContent() => new FrameworkElement?[]
        {
            ServerListControl, DiscoverControl, ModDisplayPanel, ProfileManagementControl,
            LocalLaunchControl, SettingsControl, BackupSyncControl, MaintenanceControl, HelpControl, AboutControl
        };

        #endregion
    }
}
