/*
 * Backs the maintenance screen, which does five jobs: it scans folder targets and deletes their
 * contents, clears the game's cache folders, finds workshop mods that no Steam account subscribes
 * to and removes them, and exports or imports the whole setup as a zip. Each job is an async
 * method wrapped in a command, and each command's CanExecute reads state on this class such as the
 * busy flags, Results and SelectedResult. SetProperty calls
 * CommandManager.InvalidateRequerySuggested on every change, so buttons re-enable as that state
 * moves. The leftover scan stores its report in a field, and the clean step later acts on that
 * same report. Both folder-cleanup methods end by calling ScanAsync, so Results always reflects
 * the disk after a delete.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using PelleZa.Commands;
using PelleZa.Dialogs;
using PelleZa.Services;
using PelleZa.Services.Contracts;
using PelleZa.Services.Export;
using PelleZa.Services.Localization;
using PelleZa.Services.Steam;
using System.Runtime.CompilerServices;

namespace PelleZa.ViewModels
{
    /// <summary>
    /// Raises PropertyChanged itself instead of using a base class, and resolves localization on
    /// its own rather than taking it through the constructor.
    /// </summary>
    public class MaintenanceViewModel : INotifyPropertyChanged
    {
        private readonly ILogger<MaintenanceViewModel> _logger;
        private readonly MaintenanceService _maintenance;
        private readonly SteamAccountService _steamAccounts;
        private readonly CustomSteamworksService _steamworks;
        private readonly DayZVersionService _dayZVersionService;
        private readonly DayZCacheCleanupService _cacheCleanup;
        private readonly EnvironmentExportService _environmentExport;
        private readonly EnvironmentImportService _environmentImport;
        private readonly SettingsService _settings;
        private readonly IDialogService _dialogs;
        private readonly WorkshopCleanupService _workshopCleanup;
        /// <summary>
        /// Taken from the application's service provider, not from the constructor, so it may be
        /// null; Localize then returns the English fallback text.
        /// </summary>
        private readonly ILocalizationService? _localizationService;
        /// <summary>
        /// Written only by ResolveSteamAccountAsync: the stored account id for the signed-in Steam
        /// user, or null when there is no user, no stored account, or any failure.
        /// </summary>
        private int? _steamAccountId;
        private MaintenanceScanResultViewModel? _selectedResult;
        /// <summary>
        /// CleanSelectedCommand's CanExecute reads this property, and SetProperty refreshes
        /// commands whenever it changes.
        /// </summary>
        public MaintenanceScanResultViewModel? SelectedResult
        {
            get => _selectedResult;
            set
            {
                // SelectedSpaceUsedFormatted is derived from the selection, so its change notice
                // is raised here and only when the selection actually changed.
                if (SetProperty(ref _selectedResult, value))
                {
                    OnPropertyChanged(nameof(SelectedSpaceUsedFormatted));
                }
            }
        }

        private string _statusMessage = string.Empty;
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// ScanAsync clears and refills this collection. The totals below are computed on each
        /// read, and collection changes don't notify them, so ScanAsync raises their change notices
        /// itself.
        /// </summary>
        public ObservableCollection<MaintenanceScanResultViewModel> Results { get; } = new();

        /// <summary>
        /// Settings key for the folder of the last successful export; GetExportDirectoryAsync reads
        /// it to seed both the export and the import file dialogs.
        /// </summary>
        private const string ExportDirectorySettingKey = "Export.LastDirectory";

        /// <summary>
        /// The last leftover analysis, kept between scan and clean so the delete acts on exactly
        /// the list the user saw. It is reset to null after a successful delete.
        /// </summary>
        private OrphanReport? _orphanReport;
        private bool _canCleanLeftovers;
        private bool _isLeftoverBusy;
        private bool _isEnvironmentBusy;
        private string _leftoverSummary = string.Empty;
        private string _leftoverAction = string.Empty;
        private string _environmentStatus = string.Empty;

        /// <summary>
        /// Recomputed on every read. For example, results of 1073741824 and 536870912 bytes sum to
        /// 1610612736, which TotalSpaceUsedFormatted shows as "1.5 GB".
        /// </summary>
        public long TotalSpaceUsed => Results.Sum(r => r.TotalBytes);
        public string TotalSpaceUsedFormatted => FormatBytes(TotalSpaceUsed);
        public string SelectedSpaceUsedFormatted => SelectedResult == null ? FormatBytes(0) : FormatBytes(SelectedResult.TotalBytes);

        public string LeftoverSummary
        {
            get => _leftoverSummary;
            set => SetProperty(ref _leftoverSummary, value);
        }

        public string LeftoverAction
        {
            get => _leftoverAction;
            set => SetProperty(ref _leftoverAction, value);
        }

        public bool CanCleanLeftovers
        {
            get => _canCleanLeftovers;
            // Becomes true only when a scan found orphans and the report says they can be removed
            // safely. The extra requery refresh updates the clean button at once.
            private set
            {
                if (SetProperty(ref _canCleanLeftovers, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Blocks both leftover commands while an analysis or a delete runs, so a scan and a clean
        /// can't overlap.
        /// </summary>
        public bool IsLeftoverBusy
        {
            get => _isLeftoverBusy;
            private set
            {
                if (SetProperty(ref _isLeftoverBusy, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Same guard for export and import: while either runs, both commands are disabled.
        /// </summary>
        public bool IsEnvironmentBusy
        {
            get => _isEnvironmentBusy;
            private set
            {
                if (SetProperty(ref _isEnvironmentBusy, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string EnvironmentStatus
        {
            get => _environmentStatus;
            set => SetProperty(ref _environmentStatus, value);
        }

        public ICommand ScanCommand { get; }
        public ICommand CleanSelectedCommand { get; }
        public ICommand CleanAllCommand { get; }
        public ICommand OpenSelectedRootCommand { get; }
        public ICommand OpenSelectedItemCommand { get; }
        public ICommand FixBugsCommand { get; }
        public ICommand ExportEnvironmentCommand { get; }
        public ICommand ImportEnvironmentCommand { get; }
        public ICommand ScanLeftoverModsCommand { get; }
        public ICommand CleanLeftoverModsCommand { get; }

        /// <summary>
        /// Only workshopCleanup is null-checked and throws ArgumentNullException; the other
        /// services are stored as passed.
        /// </summary>
        public MaintenanceViewModel(
            ILogger<MaintenanceViewModel> logger,
            MaintenanceService maintenance,
            SteamAccountService steamAccounts,
            CustomSteamworksService steamworks,
            DayZVersionService dayZVersionService,
            DayZCacheCleanupService cacheCleanup,
            EnvironmentExportService environmentExport,
            EnvironmentImportService environmentImport,
            SettingsService settings,
            IDialogService dialogs,
            WorkshopCleanupService workshopCleanup)
        {
            _workshopCleanup = workshopCleanup ?? throw new ArgumentNullException(nameof(workshopCleanup));
            _logger = logger;
            _maintenance = maintenance;
            _steamAccounts = steamAccounts;
            _steamworks = steamworks;
            _dayZVersionService = dayZVersionService;
            _cacheCleanup = cacheCleanup;
            _environmentExport = environmentExport;
            _environmentImport = environmentImport;
            _settings = settings;
            _dialogs = dialogs;

            // If Application.Current is not App, or no localization service is registered, the
            // field stays null and every text falls back to its English default.
            var app = Application.Current as App;
            _localizationService = app?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;

            // Commands without a predicate are always enabled. The others are re-evaluated
            // whenever CommandManager requeries, which SetProperty triggers.
            ScanCommand = new AsyncRelayCommand(ScanAsync, logger: _logger);
            CleanSelectedCommand = new AsyncRelayCommand(CleanSelectedAsync, () => SelectedResult != null, _logger);
            // Adding to Results doesn't refresh commands by itself, but ScanAsync then sets
            // SelectedResult and StatusMessage, and both go through SetProperty.
            CleanAllCommand = new AsyncRelayCommand(CleanAllAsync, () => Results.Count > 0, _logger);
            OpenSelectedRootCommand = new RelayCommand<object>(OpenSelectedRoot);
            OpenSelectedItemCommand = new RelayCommand<object>(OpenSelectedItem);
            FixBugsCommand = new AsyncRelayCommand(FixBugsAsync, logger: _logger);
            ExportEnvironmentCommand = new AsyncRelayCommand(ExportEnvironmentAsync, () => !IsEnvironmentBusy, _logger);
            ImportEnvironmentCommand = new AsyncRelayCommand(ImportEnvironmentAsync, () => !IsEnvironmentBusy, _logger);
            ScanLeftoverModsCommand = new AsyncRelayCommand(ScanLeftoverModsAsync, () => !IsLeftoverBusy, _logger);
            CleanLeftoverModsCommand = new AsyncRelayCommand(CleanLeftoverModsAsync, () => !IsLeftoverBusy && CanCleanLeftovers, _logger);

            // Starting texts shown before any scan has run.
            LeftoverSummary = Localize("Leftover_NotScanned", "Scan to find mods left on disk that no Steam account is subscribed to.");
            StatusMessage = Localize("Status_Maintenance_Ready", "Scan to see what can be cleaned.");
        }

        /// <summary>
        /// Three outcomes: no orphans, orphans that can be cleaned, or orphans blocked because some
        /// known accounts haven't been seen subscribing yet. Only the second enables cleaning.
        /// </summary>
        private async Task ScanLeftoverModsAsync()
        {
            IsLeftoverBusy = true;
            try
            {
                var report = await _workshopCleanup.AnalyseAsync();
                // The report is stored before any branching, so every later path, including the
                // blocked one, leaves the field matching what is on screen.
                _orphanReport = report;

                if (_orphanReport.Orphans.Count == 0)
                {
                    LeftoverSummary = Localize("Leftover_None", "No leftover mods. Nothing to clean up.");
                    LeftoverAction = string.Empty;
                    CanCleanLeftovers = false;
                    return;
                }

                // The header line carries the count and total size, followed by up to 15 per-mod
                // lines from FormatOrphanList.
                LeftoverSummary = string.Format(
                    Localize("Leftover_Found_Format", "{0} leftover mods taking {1}. No Steam account is subscribed to these."),
                    _orphanReport.Orphans.Count,
                    FormatBytes(_orphanReport.TotalBytes))
                    + "\n" + FormatOrphanList(_orphanReport);

                // The service decides CanCleanSafely. When it is true, no action text is needed
                // and the clean command becomes available.
                if (_orphanReport.CanCleanSafely)
                {
                    LeftoverAction = string.Empty;
                    CanCleanLeftovers = true;
                    return;
                }

                // Names every account in AccountsNeverSeen. Two accounts shown as "A" and "B"
                // produce "A, B" inside the sign-in instruction. Cleaning stays off until a later
                // scan reports that cleaning is safe.
                var missingNames = string.Join(", ", _orphanReport.AccountsNeverSeen.Select(a => a.DisplayName));
                LeftoverAction = string.Format(
                    Localize(
                        "Leftover_Blocked_Format",
                        "Before Welvaren can remove these safely, it needs to see what your other Steam account is subscribed to - otherwise it might delete mods that account still uses, and Steam would just download them again.\n\nSign in to Steam as {0}, come back here and press Scan. Then you can clean up."),
                    missingNames);

                CanCleanLeftovers = false;
            }
            catch (Exception ex)
            {
                // If the analysis throws, the field keeps any earlier report, but
                // CanCleanLeftovers is false, so the clean command can't run on it.
                _logger.LogError(ex, "Leftover mod scan failed");
                LeftoverSummary = Localize("Leftover_ScanFailed", "Could not scan for leftover mods. Is Steam running?");
                LeftoverAction = string.Empty;
                CanCleanLeftovers = false;
            }
            finally
            {
                // Runs after the early returns too, so the commands always come back.
                IsLeftoverBusy = false;
            }
        }

        private async Task CleanLeftoverModsAsync()
        {
            // Repeats the command's own condition and also covers a null report, so the delete
            // never runs without a report marked safe.
            if (_orphanReport is null || !_orphanReport.CanCleanSafely)
            {
                return;
            }

            // Declining returns before the busy flag is set, so nothing changes on screen.
            if (!_dialogs.ShowConfirmation(
                string.Format(
                    Localize("Leftover_Confirm_Format", "Delete {0} leftover mods and free {1}?\n\nNo Steam account is subscribed to these, so Steam will not download them again."),
                    _orphanReport.Orphans.Count,
                    FormatBytes(_orphanReport.TotalBytes))
                + "\n\n" + FormatOrphanList(_orphanReport),
                Localize("Leftover_Confirm_Title", "Clean up leftover mods")))
            {
                return;
            }

            IsLeftoverBusy = true;
            try
            {
                // Progress<T> created here captures the UI context, so each reported name updates
                // LeftoverSummary on the UI thread as "Removing name...".
                var progress = new Progress<string>(name =>
                {
                    LeftoverSummary = string.Format(
                        Localize("Leftover_Deleting_Format", "Removing {0}..."),
                        name);
                });

                // The stored report is passed as it is, without re-analysis, and the service
                // returns how many mods it removed.
                var deleted = await _workshopCleanup.DeleteOrphansAsync(_orphanReport, progress);

                LeftoverSummary = string.Format(
                    Localize("Leftover_Cleaned_Format", "Removed {0} leftover mods."),
                    deleted);
                LeftoverAction = string.Empty;
                CanCleanLeftovers = false;
                // Dropping the report means another clean needs a fresh scan first.
                _orphanReport = null;
            }
            catch (Exception ex)
            {
                // On failure the report and CanCleanLeftovers are left as they were, so the user
                // can retry the same clean.
                _logger.LogError(ex, "Leftover mod cleanup failed");
                LeftoverSummary = Localize("Leftover_CleanFailed", "Cleanup failed.");
                _dialogs.ShowError(ex.Message, Localize("Leftover_CleanFailed_Title", "Cleanup failed"));
            }
            finally
            {
                IsLeftoverBusy = false;
            }
        }

        /// <summary>
        /// Order: pick a file, export with progress, remember the folder, then report. Cancelling
        /// the dialog returns before the busy flag is set.
        /// </summary>
        private async Task ExportEnvironmentAsync()
        {
            // The default file name carries the local time down to the second, so two exports made
            // a second or more apart get different names.
            var dialog = new SaveFileDialog
            {
                Title = Localize("Export_SaveDialog_Title", "Export Welvaren environment"),
                Filter = "Welvaren export (*.zip)|*.zip",
                FileName = $"welvaren-export-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
                InitialDirectory = await GetExportDirectoryAsync()
            };

            // ShowDialog returns bool?; only an explicit true goes on, so closing the dialog
            // counts as cancel.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            IsEnvironmentBusy = true;
            try
            {
                // Each report replaces the status with the stage and percentage, for example a
                // stage reported at 40 shows as "stage... 40%".
                var progress = new Progress<ExportProgress>(p =>
                {
                    EnvironmentStatus = $"{p.Stage}... {p.Percent}%";
                });

                var result = await _environmentExport.ExportAsync(dialog.FileName, progress);

                // The folder is saved only after the export succeeded, so a failed export leaves
                // the remembered folder unchanged. It is skipped when the chosen path has no
                // directory part.
                var directory = Path.GetDirectoryName(dialog.FileName);
                if (!string.IsNullOrEmpty(directory))
                {
                    await _settings.SetSettingAsync(ExportDirectorySettingKey, directory);
                }

                EnvironmentStatus = string.Format(
                    Localize("Export_Status_Complete", "Exported {0} ({1})."),
                    Path.GetFileName(result.ZipPath),
                    FormatBytes(result.SizeBytes));

                // The completion text warns that the zip holds sign-in tokens, since the export
                // includes them.
                _dialogs.ShowMessage(
                    string.Format(
                        Localize(
                            "Export_Complete_Message",
                            "Your environment was exported to:\n{0}\n\nThis file contains your Discover sign-in and release-channel tokens. Anyone who has it can act as you - treat it like a password."),
                        result.ZipPath),
                    Localize("Export_Complete_Title", "Export complete"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Environment export failed");
                EnvironmentStatus = Localize("Export_Status_Failed", "Export failed.");
                _dialogs.ShowError(
                    string.Format(Localize("Export_Failed_Message", "The export failed:\n\n{0}"), ex.Message),
                    Localize("Export_Failed_Title", "Export failed"));
            }
            finally
            {
                IsEnvironmentBusy = false;
            }
        }

        /// <summary>
        /// Returns the saved folder only when it is non-blank and still exists. Otherwise, or if
        /// reading the setting throws, it falls back to the user's Downloads folder, so the dialogs
        /// always get a starting folder.
        /// </summary>
        private async Task<string> GetExportDirectoryAsync()
        {
            try
            {
                var saved = await _settings.GetSettingAsync(ExportDirectorySettingKey, string.Empty);
                if (!string.IsNullOrWhiteSpace(saved) && Directory.Exists(saved))
                {
                    return saved;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not read the last export directory");
            }

            return PelleZa.Shared.Platform.KnownFolders.Downloads;
        }

        /// <summary>
        /// Works in two phases: PrepareAsync builds a plan from the zip, the preview dialog lets
        /// the user confirm it, and only then does ApplyAsync change anything.
        /// </summary>
        private async Task ImportEnvironmentAsync()
        {
            var dialog = new OpenFileDialog
            {
                Title = Localize("Import_OpenDialog_Title", "Import Welvaren environment"),
                Filter = "Welvaren export (*.zip)|*.zip",
                InitialDirectory = await GetExportDirectoryAsync()
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            IsEnvironmentBusy = true;
            // Declared outside the try block so finally can dispose it whether preparing fails,
            // the user cancels, or applying throws.
            ImportPlan? plan = null;
            try
            {
                var progress = new Progress<ImportProgress>(p =>
                {
                    EnvironmentStatus = $"{p.Stage}... {p.Percent}%";
                });

                plan = await _environmentImport.PrepareAsync(dialog.FileName, progress);

                // Owned by the main window so the preview is modal over it.
                var preview = new ImportPreviewDialog(plan)
                {
                    Owner = Application.Current.MainWindow
                };
                var confirmed = preview.ShowDialog() == true;

                // Returning here still runs finally, which disposes the prepared plan.
                if (!confirmed)
                {
                    EnvironmentStatus = Localize("Import_Status_Cancelled", "Import cancelled.");
                    return;
                }

                // The same progress object reports both phases into EnvironmentStatus.
                var result = await _environmentImport.ApplyAsync(plan, progress);

                EnvironmentStatus = Localize("Import_Status_Complete", "Import complete. Restart Welvaren to see it.");
                _dialogs.ShowMessage(
                    string.Format(
                        Localize(
                            "Import_Complete_Message",
                            "Your environment was imported.\n\nYour previous database was backed up to:\n{0}\n\nRestart Welvaren to load the imported data. Your installed mods will be rescanned."),
                        result.BackupPath),
                    Localize("Import_Complete_Title", "Import complete"));
            }
            catch (ImportValidationException ex)
            {
                _logger.LogWarning(ex, "Environment import rejected");
                EnvironmentStatus = Localize("Import_Status_Rejected", "That file could not be imported.");
                _dialogs.ShowError(ex.Message, Localize("Import_Rejected_Title", "Cannot import this file"));
            }
            catch (MergeException ex)
            {
                _logger.LogError(ex, "Environment import merge failed");
                EnvironmentStatus = Localize("Import_Status_Failed", "Import failed.");
                _dialogs.ShowError(ex.Message, Localize("Import_Failed_Title", "Import failed"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Environment import failed");
                EnvironmentStatus = Localize("Import_Status_Failed", "Import failed.");
                _dialogs.ShowError(
                    string.Format(Localize("Import_Failed_Message", "The import failed:\n\n{0}"), ex.Message),
                    Localize("Import_Failed_Title", "Import failed"));
            }
            finally
            {
                // plan is null when PrepareAsync threw, so the null-conditional call covers that
                // path. Disposal happens before the busy flag clears.
                plan?.Dispose();
                IsEnvironmentBusy = false;
            }
        }

        /// <summary>
        /// Makes sure Steam is initialised, reads the signed-in user's 64-bit id, and maps it to a
        /// stored account. Any failure leaves no account context rather than failing the scan.
        /// </summary>
        private async Task ResolveSteamAccountAsync()
        {
            try
            {
                // Short-circuits: InitializeAsync runs only when Steam isn't initialised yet, and
                // a false result makes the id 0.
                var initialized = _steamworks.IsInitialized || await _steamworks.InitializeAsync();
                var steamId64 = initialized ? _steamworks.GetCurrentUserSteamID64() : 0UL;
                // An id of 0 means no signed-in user, so the lookup is skipped.
                if (steamId64 == 0UL)
                {
                    _steamAccountId = null;
                    return;
                }
                var acct = await _steamAccounts.GetSteamAccountBySteamIdAsync(steamId64);
                _steamAccountId = acct?.Id;
            }
            catch
            {
                _steamAccountId = null;
            }
        }

        /// <summary>
        /// Pipeline: clear the list, resolve the account, gather the root folders, build targets,
        /// scan them off the UI thread, then refill Results and pick a selection.
        /// </summary>
        private async Task ScanAsync()
        {
            StatusMessage = Localize("ModDisplay_Status_Scanning", "Scanning...");
            // Clearing before the first await empties the list on screen while the scan runs.
            Results.Clear();

            // Ensure we have an account context
            await ResolveSteamAccountAsync();

            var versionRoot = ProfilePaths.ProfilesRoot;
            // Use the Documents\DayZ folder if it exists; it's optional
            var documentsDayZ = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DayZ");
            // The documents folder is optional; when it is missing, BuildTargets gets an empty
            // string for this argument.
            var databasePath = Directory.Exists(documentsDayZ) ? documentsDayZ : string.Empty;

            var dayZVersions = _dayZVersionService.GetInstalledVersions();
            // One install path per installed game version; blank paths are dropped before building
            // targets.
            var installedModsPaths = dayZVersions
                .Select(v => _dayZVersionService.GetDayZInstallationPath(v))
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();

            var targets = _maintenance.BuildTargets(versionRoot, databasePath, installedModsPaths);

            // Scan in background
            var scanResults = await Task.Run(() =>
                targets.Select(t => _maintenance.Scan(t)).ToList()
            );

            // This code runs after the await on the UI context, so the bound collection is
            // modified on the UI thread.
            foreach (var r in scanResults)
            {
                Results.Add(new MaintenanceScanResultViewModel(r));
            }

            // Auto-select the largest folder
            SelectedResult = Results.OrderByDescending(r => r.TotalBytes).FirstOrDefault();

            OnPropertyChanged(nameof(TotalSpaceUsed));
            OnPropertyChanged(nameof(TotalSpaceUsedFormatted));
            OnPropertyChanged(nameof(SelectedSpaceUsedFormatted));

            // The count is the number of files across all results, not the number of targets.
            StatusMessage = string.Format(
                Localize("Status_Maintenance_ScanComplete_Format", "Scan complete. {0} item(s), {1} total."),
                Results.Sum(r => r.FileCount),
                TotalSpaceUsedFormatted);
        }

        /// <summary>
        /// Asks for confirmation, deletes the selected target's items synchronously on the UI
        /// thread, logs only the number of errors, then rescans to refresh sizes.
        /// </summary>
        private async Task CleanSelectedAsync()
        {
            if (SelectedResult == null)
            {
                return;
            }

            // Formatted once because the message uses it twice, as {1}.
            var selectedSize = FormatBytes(SelectedResult.TotalBytes);
            if (!DialogHelper.ShowConfirmation(
                string.Format(
                    Localize("Message_Maintenance_ConfirmCleanupSelected_Format", "Delete {0} item(s) ({1}) from:\n{2}\n\nThis will recover {1} of disk space.\n\nThis cannot be undone."),
                    SelectedResult.FileCount,
                    selectedSize,
                    SelectedResult.RootPath),
                "Title_Maintenance_ConfirmCleanup"))
            {
                return;
            }

            // The view model is turned back into the scan result the service understands, and the
            // service returns the deleted count and a list of errors.
            var (deleted, errors) = _maintenance.Cleanup(SelectedResult.ToScanResult());
            if (errors.Count > 0)
            {
                _logger.LogWarning("Cleanup completed with {ErrorCount} errors", errors.Count);
            }

            StatusMessage = string.Format(Localize("Status_Maintenance_DeletedItems_Format", "Deleted {0} item(s)."), deleted);
            await ScanAsync();
        }

        /// <summary>
        /// The totals are read from the current Results before confirming, so the prompt matches
        /// what the last scan showed.
        /// </summary>
        private async Task CleanAllAsync()
        {
            var totalItems = Results.Sum(r => r.FileCount);
            var totalSize = TotalSpaceUsedFormatted;

            if (!DialogHelper.ShowConfirmation(
                string.Format(
                    Localize("Message_Maintenance_ConfirmCleanupAll_Format", "Delete {0} item(s) ({1}) across all targets?\n\nThis will recover {1} of disk space.\n\nThis cannot be undone."),
                    totalItems,
                    totalSize),
                "Title_Maintenance_ConfirmCleanupAll"))
            {
                return;
            }

            var total = 0;
            var errorCount = 0;
            // ToList iterates a copy, so the loop never enumerates the bound collection directly;
            // the deleted counts and error counts are added up.
            foreach (var r in Results.ToList())
            {
                var (deleted, errors) = _maintenance.Cleanup(r.ToScanResult());
                total += deleted;
                errorCount += errors.Count;
            }

            if (errorCount > 0)
            {
                _logger.LogWarning("Cleanup completed with {ErrorCount} errors", errorCount);
            }

            StatusMessage = string.Format(Localize("Status_Maintenance_DeletedItems_Format", "Deleted {0} item(s)."), total);
            await ScanAsync();
        }

        /// <summary>
        /// A result passed as the command parameter takes priority over the list selection; with
        /// neither, the call just logs a warning.
        /// </summary>
        private void OpenSelectedRoot(object? parameter)
        {
            MaintenanceScanResultViewModel? resultToOpen = null;

            // Check if a result was passed as a parameter (from DataGrid context menu)
            if (parameter is MaintenanceScanResultViewModel result)
            {
                resultToOpen = result;
            }
            // Otherwise use the SelectedResult from the list
            else if (SelectedResult != null)
            {
                resultToOpen = SelectedResult;
            }

            if (resultToOpen == null)
            {
                _logger.LogWarning("OpenSelectedRoot: No result to open");
                return;
            }

            _logger.LogInformation("OpenSelectedRoot: Opening directory {Path}", resultToOpen.RootPath);
            TryOpenDirectoryInExplorer(resultToOpen.RootPath);
        }

        /// <summary>
        /// A string parameter takes priority; otherwise the selected result's selected item is
        /// used. Blank or whitespace paths are rejected.
        /// </summary>
        private void OpenSelectedItem(object? parameter)
        {
            string? pathToOpen = null;

            // Check if a path was passed as a parameter (from DataGrid context menu)
            if (parameter is string path)
            {
                pathToOpen = path;
            }
            // Otherwise use the SelectedItem from the list
            else if (SelectedResult?.SelectedItem != null)
            {
                pathToOpen = SelectedResult.SelectedItem;
            }

            if (string.IsNullOrWhiteSpace(pathToOpen))
            {
                _logger.LogWarning("OpenSelectedItem: No item path to open");
                return;
            }

            _logger.LogInformation("OpenSelectedItem: Opening file {Path}", pathToOpen);
            TryOpenFileWithDefaultProgram(pathToOpen);
        }

        /// <summary>
        /// With UseShellExecute, a folder path opens in the system file manager. A missing folder
        /// falls back to its parent; if neither exists nothing happens, and all exceptions are
        /// swallowed.
        /// </summary>
        private static void TryOpenDirectoryInExplorer(string directoryPath)
        {
            try
            {
                if (Directory.Exists(directoryPath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = directoryPath,
                        UseShellExecute = true
                    });
                }
                else
                {
                    // If the directory doesn't exist, try to open the parent directory
                    var parentDir = Path.GetDirectoryName(directoryPath);
                    if (!string.IsNullOrWhiteSpace(parentDir) && Directory.Exists(parentDir))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = parentDir,
                            UseShellExecute = true
                        });
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail - we don't want to show error dialogs for opening folders
            }
        }

        /// <summary>
        /// Opens the file with its associated program. When the file is missing it opens the
        /// containing folder instead, and does nothing if that is also missing.
        /// </summary>
        private static void TryOpenFileWithDefaultProgram(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = filePath,
                        UseShellExecute = true
                    });
                }
                else
                {
                    // If the file doesn't exist, try to open the containing folder
                    var containingFolder = Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrWhiteSpace(containingFolder) && Directory.Exists(containingFolder))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = containingFolder,
                            UseShellExecute = true
                        });
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail - we don't want to show error dialogs
            }
        }

        /// <summary>
        /// Finds the current Steam user, lists the game's cache folders, asks for confirmation with
        /// a per-folder size list, deletes them, then reports any errors and the outcome.
        /// </summary>
        private async Task FixBugsAsync()
        {
            try
            {
                StatusMessage = Localize("Status_Maintenance_ScanningCache", "Scanning DayZ cache directories...");

                // Get current user Steam ID for per-account cleanup
                ulong? steamId64 = null;
                // steamId64 stays null when Steam can't be initialised or reports id 0. The null
                // is passed on, which as logged means all profiles are scanned instead of only the
                // current user's.
                if (_steamworks.IsInitialized || await _steamworks.InitializeAsync())
                {
                    var steamId = _steamworks.GetCurrentUserSteamID64();
                    if (steamId > 0)
                    {
                        steamId64 = steamId;
                        _logger.LogInformation("Using Steam ID {SteamId} for cache cleanup", steamId64.Value);
                    }
                    else
                    {
                        _logger.LogWarning("Steam is initialized but no Steam ID detected");
                    }
                }
                else
                {
                    _logger.LogWarning("Steam not initialized - will scan all profiles (not limited to current user)");
                }

                // Scan for cache directories
                var cacheDirectories = await _cacheCleanup.GetCacheDirectoriesAsync(steamId64);

                // With no cache folders, the user is told so and the method returns before any
                // confirmation.
                if (cacheDirectories.Count == 0)
                {
                    StatusMessage = Localize("Message_Maintenance_NoCacheFound", "No cache directories found.");
                    DialogHelper.ShowMessage("Message_Maintenance_NoCacheFound", "Title_Maintenance_NoCacheFound", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Sizes come from the scan before deletion; the "recovered" figure reported later
                // is this total and is not recomputed.
                var totalSize = cacheDirectories.Sum(c => c.Size);
                var totalSizeFormatted = FormatBytes(totalSize);

                // Show confirmation - this is a destructive operation
                var cacheDetails = string.Join("\n", cacheDirectories.Select(c => $"  • {c.Name}: {c.SizeFormatted}"));
                var confirmationResult = DialogHelper.ShowMessage(
                    string.Format(
                        Localize("Message_Maintenance_FixBugsConfirm_Format", "This will clear DayZ cache directories to fix the 'Mantis Hands' bug (stretched limbs).\n\nFound {0} cache directory(ies) totaling {1}:\n{2}\n\nThis will recover {1} of disk space.\n\nThis cannot be undone. Continue?"),
                        cacheDirectories.Count,
                        totalSizeFormatted,
                        cacheDetails),
                    "Title_Maintenance_FixBugs",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                // Only Yes goes on; No or closing the box cancels.
                if (confirmationResult != MessageBoxResult.Yes)
                {
                    StatusMessage = Localize("Status_Maintenance_CacheCleanupCancelled", "Cache cleanup cancelled.");
                    return;
                }

                StatusMessage = Localize("Status_Maintenance_ClearingCache", "Clearing cache directories...");

                var cachePaths = cacheDirectories.Select(c => c.Path).ToList();
                var (deletedCount, errors) = await _cacheCleanup.ClearCacheAsync(cachePaths);

                // Errors are listed one per line in a warning, after which the completion status
                // and message are still shown.
                if (errors.Count > 0)
                {
                    var errorDetails = string.Join("\n", errors);
                    DialogHelper.ShowWarning(
                        string.Format(
                            Localize("Message_Maintenance_CacheCleanupErrors_Format", "Cache cleanup completed with {0} error(s):\n\n{1}"),
                            errors.Count,
                            errorDetails),
                        "Title_Maintenance_CacheCleanupErrors");
                }

                StatusMessage = string.Format(
                    Localize("Status_Maintenance_CacheCleanupComplete_Format", "Cache cleanup complete. Deleted {0} directory(ies), recovered {1}."),
                    deletedCount,
                    totalSizeFormatted);

                DialogHelper.ShowMessage(
                    string.Format(
                        Localize("Message_Maintenance_CacheCleanupComplete_Format", "Cache cleanup complete!\n\nDeleted {0} directory(ies)\nRecovered {1} of disk space\n\nThe 'Mantis Hands' bug should be fixed. You may need to restart DayZ for changes to take effect."),
                        deletedCount,
                        totalSizeFormatted),
                    "Title_Maintenance_CacheCleanupComplete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during Fix Bugs operation");
                StatusMessage = Localize("Status_Maintenance_CacheCleanupError", "Error during cache cleanup.");
                DialogHelper.ShowError(
                    string.Format(Localize("Message_Maintenance_CacheCleanupError_Format", "An error occurred during cache cleanup:\n\n{0}"), ex.Message),
                    "Title_Maintenance_CacheCleanupError");
            }
        }

        /// <summary>
        /// Uses binary units, with up to two decimals and trailing zeros dropped. 1536 gives "1.5
        /// KB", 1023 gives "1023 B", and 5368709120 gives "5 GB". Zero and negative values take the
        /// raw-byte branch.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            const long GB = 1024L * 1024L * 1024L;
            const long MB = 1024L * 1024L;
            const long KB = 1024L;

            if (bytes >= GB) return $"{(bytes / (double)GB):0.##} GB";
            if (bytes >= MB) return $"{(bytes / (double)MB):0.##} MB";
            if (bytes >= KB) return $"{(bytes / (double)KB):0.##} KB";
            return $"{bytes} B";
        }

        /// <summary>
        /// Lists at most 15 orphans, using the workshop id when a name is blank, and summarises the
        /// rest. For example, 20 orphans give 15 lines plus "…and 5 more".
        /// </summary>
        private string FormatOrphanList(OrphanReport report)
        {
            var shown = report.Orphans.Take(15).Select(o =>
                string.Format("  • {0} ({1})",
                    string.IsNullOrWhiteSpace(o.Name) ? o.WorkshopId.ToString() : o.Name,
                    FormatBytes(o.SizeBytes)));

            var list = string.Join("\n", shown);

            if (report.Orphans.Count > 15)
            {
                list += "\n" + string.Format(
                    Localize("Leftover_More_Format", "  …and {0} more"),
                    report.Orphans.Count - 15);
            }

            return list;
        }
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters don't pass it.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the value is unchanged. On a change it notifies
        /// the property and asks WPF to re-evaluate every command's CanExecute.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            CommandManager.InvalidateRequerySuggested();
            return true;
        }

        #endregion

        /// <summary>
        /// Falls back when there is no service, when the value is blank, or when the service
        /// returns the key itself. For example, if GetString("Leftover_None") returns
        /// "Leftover_None", the English fallback is shown.
        /// </summary>
        private string Localize(string key, string fallback = "")
        {
            if (_localizationService == null)
            {
                return fallback;
            }

            var value = _localizationService.GetString(key);
            return !string.IsNullOrWhiteSpace(value) && value != key ? value : fallback;
        }
    }

    /// <summary>
    /// Read-only wrapper around one target's scan result, plus the item currently selected in its file
    /// list.
    /// </summary>
    public class MaintenanceScanResultViewModel : INotifyPropertyChanged
    {
        private readonly MaintenanceScanResult _scan;
        private string? _selectedItem;

        public MaintenanceScanResultViewModel(MaintenanceScanResult scan)
        {
            _scan = scan;
        }

        public string TargetName => _scan.TargetName;
        public string RootPath => _scan.RootPath;
        public int FileCount => _scan.FileCount;
        public long TotalBytes => _scan.TotalBytes;
        public string TotalBytesFormatted => FormatBytes(_scan.TotalBytes);
        /// <summary>
        /// Each read builds a new collection from the scan. Edits to it never reach the underlying
        /// result.
        /// </summary>
        public ObservableCollection<string> Items => new(_scan.Files);
        public ObservableCollection<string> Errors => new(_scan.Errors);

        public string? SelectedItem
        {
            get => _selectedItem;
            set => SetProperty(ref _selectedItem, value);
        }

        /// <summary>
        /// Returns the same scan result instance given to the constructor. Cleanup therefore acts on
        /// the file list from that scan.
        /// </summary>
        public MaintenanceScanResult ToScanResult() => _scan;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private static string FormatBytes(long bytes)
        {
            const long KB = 1024;
            const long MB = 1024 * 1024;
            const long GB = 1024 * 1024 * 1024;

            if (bytes >= GB)
                return $"{bytes / (double)GB:0.##} GB";

            if (bytes >= MB)
                return $"{bytes / (double)MB:0.##} MB";

            if (bytes >= KB)
                return $"{bytes / (double)KB:0.##} KB";

            return $"{bytes} B";
        }
    }
}
