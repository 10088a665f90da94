/*
 * Runs a maintenance screen that finds and deletes leftover files and DayZ cache folders. A scan
 * first resolves the current Steam account into _steamAccountId, which scopes the profile-path
 * settings lookups. It then gathers installed DayZ folders and has MaintenanceService build and
 * scan targets, wrapping each result for display. Cleaning one result or all of them deletes
 * through the same service and then rescans, so sizes and counts reflect what remains on disk. A
 * separate cache-cleanup flow lists cache folders, limited to the current Steam user when an ID is
 * known, confirms with the user, deletes them and reports the outcome. Every property change also
 * asks WPF to re-query command availability.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using PelleZa.Commands;
using PelleZa.Services;
using PelleZa.Data.Entities;

namespace PelleZa.ViewModels;

public class MaintenanceViewModel : INotifyPropertyChanged
{
    private readonly ILogger<MaintenanceViewModel> _logger;
    private readonly MaintenanceService _maintenance;
    private readonly SettingsService _settings;
    private readonly SteamAccountService _steamAccounts;
    private readonly CustomSteamworksService _steamworks;
    private readonly DayZVersionService _dayZVersionService;
    private readonly DayZCacheCleanupService _cacheCleanup;
    /// <summary>
    /// Null when Steam could not be initialized, reported no user, or had no stored account; the
    /// value is passed as-is to the settings lookups.
    /// </summary>
    private int? _steamAccountId;

    private MaintenanceScanResultViewModel? _selectedResult;
    public MaintenanceScanResultViewModel? SelectedResult
    {
        get => _selectedResult;
        set
        {
            // The selected size text is derived from SelectedResult, so it is re-announced only
            // when the selection really changes.
            if (SetProperty(ref _selectedResult, value))
            {
                OnPropertyChanged(nameof(SelectedSpaceUsedFormatted));
            }
        }
    }

    private string _statusMessage = "Scan to see what can be cleaned.";
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Recomputed on every read and not tied to changes in Results, which is why ScanAsync raises
    /// its notification by hand after filling the list.
    /// </summary>
    public long TotalSpaceUsed => Results.Sum(r => r.TotalBytes);
    public string TotalSpaceUsedFormatted => FormatBytes(TotalSpaceUsed);
    public string SelectedSpaceUsedFormatted => SelectedResult != null ? FormatBytes(SelectedResult.TotalBytes) : "0 B";

    public ObservableCollection<MaintenanceScanResultViewModel> Results { get; } = new();

    public ICommand ScanCommand { get; }
    public ICommand CleanSelectedCommand { get; }
    public ICommand CleanAllCommand { get; }
    public ICommand OpenSelectedRootCommand { get; }
    public ICommand OpenSelectedItemCommand { get; }
    public ICommand FixBugsCommand { get; }

    public MaintenanceViewModel(
        ILogger<MaintenanceViewModel> logger,
        MaintenanceService maintenance,
        SettingsService settings,
        SteamAccountService steamAccounts,
        CustomSteamworksService steamworks,
        DayZVersionService dayZVersionService,
        DayZCacheCleanupService cacheCleanup)
    {
        _logger = logger;
        _maintenance = maintenance;
        _settings = settings;
        _steamAccounts = steamAccounts;
        _steamworks = steamworks;
        _dayZVersionService = dayZVersionService;
        _cacheCleanup = cacheCleanup;

        ScanCommand = new AsyncRelayCommand(ScanAsync, null, _logger);
        // These can-execute checks read SelectedResult and Results.Count. They are re-evaluated
        // when CommandManager requeries, and SetProperty triggers that requery on every property
        // change.
        CleanSelectedCommand = new AsyncRelayCommand(CleanSelectedAsync, () => SelectedResult != null, _logger);
        CleanAllCommand = new AsyncRelayCommand(CleanAllAsync, () => Results.Count > 0, _logger);
        OpenSelectedRootCommand = new RelayCommand<object>(OpenSelectedRoot);
        OpenSelectedItemCommand = new RelayCommand<object>(OpenSelectedItem);
        FixBugsCommand = new AsyncRelayCommand(FixBugsAsync, null, _logger);
    }

    /// <summary>
    /// Initializes Steamworks only if needed. A SteamID of 0, including the case where
    /// initialization failed, means no user. Any exception also clears the id, so a scan always
    /// proceeds, just with a null account id.
    /// </summary>
    private async Task ResolveSteamAccountAsync()
    {
        try
        {
            var initialized = _steamworks.IsInitialized;
            if (!initialized)
                initialized = await _steamworks.InitializeAsync();

            var steamId = initialized ? _steamworks.GetCurrentUserSteamID64() : 0UL;
            if (steamId == 0UL)
            {
                _steamAccountId = null;
                return;
            }

            var steamAccount = await _steamAccounts.GetSteamAccountBySteamIdAsync(steamId);
            _steamAccountId = steamAccount?.Id;
        }
        catch
        {
            _steamAccountId = null;
        }
    }

    private async Task ScanAsync()
    {
        StatusMessage = "Scanning...";
        // The list is emptied before the first await, so the view shows no stale results while the
        // scan runs.
        Results.Clear();

        await ResolveSteamAccountAsync();

        var enhancedProfiles = await _settings.GetSettingAsync("EnhancedProfilePath", string.Empty, _steamAccountId);
        var defaultProfiles = await _settings.GetSettingAsync("DefaultProfilePath", string.Empty, _steamAccountId);
        // Only the default profile path gets a fallback (Documents\DayZ); an empty
        // EnhancedProfilePath is passed to BuildTargets unchanged.
        if (string.IsNullOrWhiteSpace(defaultProfiles))
        {
            defaultProfiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DayZ");
        }

        // Collect all installed DayZ directories
        var dayZDirectories = _dayZVersionService.GetInstalledVersions()
            .Select(v => _dayZVersionService.GetDayZInstallationPath(v))
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();

        var targets = _maintenance.BuildTargets(enhancedProfiles, defaultProfiles, dayZDirectories);

        foreach (var target in targets)
        {
            // Each target is scanned synchronously in turn on the calling thread, and results keep
            // the order BuildTargets returned.
            var result = _maintenance.Scan(target);
            Results.Add(new MaintenanceScanResultViewModel(result));
        }

        // Preselects the largest target. For results of 5 MB and 200 MB, the 200 MB one is
        // selected; with no results the selection becomes null.
        SelectedResult = Results.OrderByDescending(r => r.TotalBytes).FirstOrDefault();

        // These totals are computed properties, so they must be announced explicitly once Results
        // is filled.
        OnPropertyChanged(nameof(TotalSpaceUsed));
        OnPropertyChanged(nameof(TotalSpaceUsedFormatted));
        OnPropertyChanged(nameof(SelectedSpaceUsedFormatted));

        var totalFileCount = Results.Sum(r => r.FileCount);
        StatusMessage = $"Scan complete. {totalFileCount} item(s), {TotalSpaceUsedFormatted} total.";
    }

    private async Task CleanSelectedAsync()
    {
        if (SelectedResult is null) return;
        
        var spaceUsed = FormatBytes(SelectedResult.TotalBytes);
        var confirmed = DialogHelper.ShowConfirmation(
            $"Delete {SelectedResult.FileCount} item(s) ({spaceUsed}) from:\n{SelectedResult.RootPath}\n\n" +
            $"This will recover {spaceUsed} of disk space.\n\n" +
            $"This cannot be undone.",
            "Confirm Cleanup");
        if (!confirmed) return;

        // Errors are only logged by count; the status text reports deleted items alone.
        var (deletedCount, errors) = _maintenance.Cleanup(SelectedResult.ToScanResult());

        if (errors.Count > 0)
        {
            _logger.LogWarning("Cleanup completed with {ErrorCount} errors", errors.Count);
        }

        StatusMessage = $"Deleted {deletedCount} item(s).";
        // The rescan refreshes the list and totals. It immediately replaces the status text with
        // "Scanning..." and then the scan summary, so the deleted count is shown only briefly.
        await ScanAsync();
    }

    private async Task CleanAllAsync()
    {
        // The confirmation uses the totals from the last scan, not a fresh measurement.
        var totalFileCount = Results.Sum(r => r.FileCount);
        var totalSpaceFormatted = TotalSpaceUsedFormatted;
        var confirmed = DialogHelper.ShowConfirmation(
            $"Delete {totalFileCount} item(s) ({totalSpaceFormatted}) across all targets?\n\n" +
            $"This will recover {totalSpaceFormatted} of disk space.\n\n" +
            $"This cannot be undone.",
            "Confirm Cleanup (All)");
        if (!confirmed) return;

        int total = 0;
        // Iterates a snapshot of Results and discards each target's error list, so the final count
        // is only the sum of the deleted counts.
        foreach (var result in Results.ToList())
        {
            var (deleted, _) = _maintenance.Cleanup(result.ToScanResult());
            total += deleted;
        }

        StatusMessage = $"Deleted {total} item(s).";
        await ScanAsync();
    }

    private void OpenSelectedRoot(object? parameter)
    {
        // Try to get result from parameter first, then fall back to SelectedResult
        MaintenanceScanResultViewModel? result = null;
        // A result passed as the command parameter takes priority over the current selection. Any
        // other parameter type falls back to SelectedResult.
        if (parameter is MaintenanceScanResultViewModel paramResult)
        {
            result = paramResult;
        }
        else if (SelectedResult != null)
        {
            result = SelectedResult;
        }

        if (result == null)
        {
            _logger.LogWarning("OpenSelectedRoot: No result to open");
            return;
        }

        _logger.LogInformation("OpenSelectedRoot: Opening directory {Path}", result.RootPath);
        TryOpenDirectoryInExplorer(result.RootPath);
    }

    private void OpenSelectedItem(object? parameter)
    {
        // Try to get item path from parameter first, then fall back to SelectedResult.SelectedItem
        string? itemPath = null;
        // Only a string parameter is treated as a path; otherwise the selected result's
        // SelectedItem is used.
        if (parameter is string paramPath)
        {
            itemPath = paramPath;
        }
        else if (SelectedResult?.SelectedItem != null)
        {
            itemPath = SelectedResult.SelectedItem;
        }

        if (string.IsNullOrWhiteSpace(itemPath))
        {
            _logger.LogWarning("OpenSelectedItem: No item path to open");
            return;
        }

        _logger.LogInformation("OpenSelectedItem: Opening file {Path}", itemPath);
        TryOpenFileWithDefaultProgram(itemPath);
    }

    /// <summary>
    /// Opens the folder through the shell. If the path is missing, its parent is tried, so
    /// "D:\Games\gone" opens "D:\Games" when that exists. Otherwise nothing happens, and exceptions
    /// are swallowed.
    /// </summary>
    private static void TryOpenDirectoryInExplorer(string directoryPath)
    {
        try
        {
            // Check if the path exists as-is (should be a directory)
            if (Directory.Exists(directoryPath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = directoryPath,
                    UseShellExecute = true
                });
                return;
            }

            // If not, try to get the parent directory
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
        catch (Exception)
        {
            // Ignore errors - user will notice if it doesn't open
        }
    }

    /// <summary>
    /// Same fallback as the folder helper. An existing file opens with its associated program;
    /// otherwise its parent folder is opened if present.
    /// </summary>
    private static void TryOpenFileWithDefaultProgram(string filePath)
    {
        try
        {
            // If it's a file, open it with default program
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
                // If not found, try opening parent directory
                var parentDir = Path.GetDirectoryName(filePath);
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
            // Ignore errors - user will notice if it doesn't open
        }
    }

    /// <summary>
    /// Steps: obtain the Steam ID if possible, list the cache folders, confirm with a size summary,
    /// delete, then report. Any exception along the way is logged and shown in an error dialog
    /// instead of propagating.
    /// </summary>
    private async Task FixBugsAsync()
    {
        try
        {
            StatusMessage = "Scanning DayZ cache directories...";

            // Initialize Steam to get Steam ID (required for limiting to current user)
            ulong? steamId64 = null;
            var initialized = _steamworks.IsInitialized;
            if (!initialized)
            {
                initialized = await _steamworks.InitializeAsync();
            }
            if (initialized)
            {
                var currentSteamId = _steamworks.GetCurrentUserSteamID64();
                // A zero ID is treated as no user, leaving steamId64 null so the lookup is not
                // limited to one profile.
                if (currentSteamId > 0)
                {
                    steamId64 = currentSteamId;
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

            // Get cache directories
            var cacheDirs = await _cacheCleanup.GetCacheDirectoriesAsync(steamId64);

            // No folders found ends the flow here with an informational dialog and nothing
            // deleted.
            if (cacheDirs.Count == 0)
            {
                StatusMessage = "No DayZ cache directories found to clean.";
                DialogHelper.ShowMessage(
                    "No DayZ cache directories were found.\n\n" +
                    "This may mean:\n" +
                    "- DayZ cache has already been cleared\n" +
                    "- DayZ is not installed\n" +
                    "- Cache directories are in a non-standard location",
                    "No Cache Found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Show what will be cleared
            var totalSize = cacheDirs.Sum(c => c.Size);
            // The size is summed before deletion. The "recovered" figure reported later is this
            // pre-delete total even if some deletions fail.
            var totalSizeFormatted = FormatBytes(totalSize);
            var cacheList = string.Join("\n", cacheDirs.Select(c => $"  • {c.Name}: {c.SizeFormatted}"));

            var result = DialogHelper.ShowMessage(
                $"This will clear DayZ cache directories to fix the 'Mantis Hands' bug (stretched limbs).\n\n" +
                $"Found {cacheDirs.Count} cache directory(ies) totaling {totalSizeFormatted}:\n{cacheList}\n\n" +
                $"This will recover {totalSizeFormatted} of disk space.\n\n" +
                $"This cannot be undone. Continue?",
                "Fix Bugs - Clear DayZ Cache",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the dialog, cancels the cleanup.
            if (result != MessageBoxResult.Yes)
            {
                StatusMessage = "Cache cleanup cancelled.";
                return;
            }

            StatusMessage = "Clearing cache directories...";

            // Only the folder paths go to the service; it returns the number of deleted folders
            // and a list of error messages.
            var (deletedCount, errors) = await _cacheCleanup.ClearCacheAsync(
                cacheDirs.Select(c => c.Path).ToList());

            // Errors are shown in a warning dialog, but the completion status and dialog below
            // still follow.
            if (errors.Count > 0)
            {
                var errorSummary = string.Join("\n", errors);
                DialogHelper.ShowWarning(
                    $"Cache cleanup completed with {errors.Count} error(s):\n\n{errorSummary}",
                    "Cache Cleanup - Errors");
            }

            StatusMessage = $"Cache cleanup complete. Deleted {deletedCount} directory(ies), recovered {totalSizeFormatted}.";

            DialogHelper.ShowMessage(
                $"Cache cleanup complete!\n\n" +
                $"Deleted {deletedCount} directory(ies)\n" +
                $"Recovered {totalSizeFormatted} of disk space\n\n" +
                $"The 'Mantis Hands' bug should be fixed. You may need to restart DayZ for changes to take effect.",
                "Cache Cleanup Complete",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during Fix Bugs operation");
            StatusMessage = "Error during cache cleanup.";
            DialogHelper.ShowError(
                $"An error occurred during cache cleanup:\n\n{ex.Message}",
                "Cache Cleanup Error");
        }
    }

    /// <summary>
    /// Uses 1024-based units with up to two decimals and trailing zeros dropped. For example, 1023
    /// gives "1023 B", 1536 gives "1.5 KB" and 2048 gives "2 KB". The GB constant fits in an int,
    /// so its multiplication does not overflow.
    /// </summary>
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
        // Forces WPF to re-run every command's can-execute check, so buttons such as Clean
        // Selected update after any property change.
        CommandManager.InvalidateRequerySuggested();
        return true;
    }
}

public class MaintenanceScanResultViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The wrapped scan result is never replaced; ToScanResult hands back this same instance for
    /// cleanup.
    /// </summary>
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
    /// Items and Errors build a new collection on every read, so edits to a returned collection
    /// never reach the scan result.
    /// </summary>
    public ObservableCollection<string> Items => new(_scan.Files);
    public ObservableCollection<string> Errors => new(_scan.Errors);

    public string? SelectedItem
    {
        get => _selectedItem;
        set => SetProperty(ref _selectedItem, value);
    }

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

    /// <summary>
    /// Same thresholds and format as the copy in MaintenanceViewModel, so per-target and total
    /// sizes read consistently.
    /// </summary>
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
