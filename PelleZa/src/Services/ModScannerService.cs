/*
 * Finds game mod folders on disk, counting only directories whose name parses as a long integer as
 * mods, and reports them through two events. ScanDirectoryAsync lists such folders with
 * GetModDirectories, builds a ModScanResult for each with ScanModDirectoryAsync and then raises
 * ScanCompleted. At most three of these bulk scans run at once. StartMonitoring attaches a
 * FileSystemWatcher to each directory it is given. The watcher callbacks either rescan the changed
 * mod folder or, for deletions, build a minimal result from the folder name, and then raise
 * ModDetected. The watcher map is shared across threads under one lock, and Dispose cancels queued
 * background work before it tears down the watchers, the semaphore and the token source.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace PelleZa.Services
{
    /// <summary>
    /// Service for scanning and monitoring mod directories
    /// </summary>
    public class ModScannerService : IDisposable
    {
        private readonly ILogger<ModScannerService> _logger;
        /// <summary>
        /// Keyed by the exact path string passed to StartMonitoring, using the default
        /// case-sensitive ordinal comparer, so "mods" and "mods/" count as two separate entries
        /// even though they name the same folder.
        /// </summary>
        private readonly Dictionary<string, FileSystemWatcher> _watchers;
        /// <summary>
        /// Guards every read and write of _watchers, because StartMonitoring, StopMonitoring and
        /// StopAllMonitoring may be called from different threads.
        /// </summary>
        private readonly object _watchersLock = new();
        /// <summary>
        /// Throttles only ScanDirectoryAsync; direct calls to ScanModDirectoryAsync, including the
        /// ones made from watcher events, never take a slot.
        /// </summary>
        private readonly SemaphoreSlim _scanSemaphore;
        private readonly int _maxConcurrentScans = 3;
        /// <summary>
        /// Its token is handed to the Task.Run calls made from watcher events, so cancelling it
        /// drops tasks that have not started yet; delegates that are already running never read the
        /// token.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new();
        /// <summary>
        /// Set by Dispose so that a second Dispose call returns at once, and read by
        /// StartMonitoring so that no new watchers are created afterwards.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Event handler for mod detection events
        /// </summary>
        public event EventHandler<ModScanEventArgs>? ModDetected;

        /// <summary>
        /// Event handler for scan completion
        /// </summary>
        public event EventHandler<ModScanCompletedEventArgs>? ScanCompleted;

        public ModScannerService(ILogger<ModScannerService> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _watchers = new Dictionary<string, FileSystemWatcher>();
            // Initial and maximum counts are both three, so three ScanDirectoryAsync calls can run
            // together and a fourth waits asynchronously until one of them calls Release.
            _scanSemaphore = new SemaphoreSlim(_maxConcurrentScans, _maxConcurrentScans);
        }

        /// <summary>
        /// Start monitoring a directory for mod changes
        /// </summary>
        /// <param name="directoryPath">Directory to monitor</param>
        /// <param name="recursive">Whether to monitor subdirectories</param>
        /// <returns>True if monitoring started successfully</returns>
        public bool StartMonitoring(string directoryPath, bool recursive = true)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(ModScannerService));
            }

            if (string.IsNullOrEmpty(directoryPath))
            {
                throw new ArgumentNullException(nameof(directoryPath), "Directory path cannot be null or empty.");
            }

            // A missing directory is an expected case and is reported as false, not as an
            // exception; the catches below cover failures while the watcher itself is being
            // created, such as the directory vanishing after this check.
            if (!Directory.Exists(directoryPath))
            {
                _logger.LogWarning("Directory does not exist: {DirectoryPath}", directoryPath);
                return false;
            }

            try
            {
                lock (_watchersLock)
                {
                    // Returns true for a path that is already watched even when recursive differs
                    // from the first call; the existing watcher keeps its original setting.
                    if (_watchers.ContainsKey(directoryPath))
                    {
                        return true; // Already monitoring
                    }

                    // The NotifyFilter covers names of files and directories plus last-write
                    // changes, so adding, renaming or removing entries under the path all produce
                    // callbacks.
                    FileSystemWatcher watcher = new FileSystemWatcher(directoryPath)
                    {
                        IncludeSubdirectories = recursive,
                        EnableRaisingEvents = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
                    };

                    // All four change kinds share one handler, which maps ChangeType to
                    // ModScanEventType; for Renamed events FullPath holds the new path.
                    watcher.Created += OnFileSystemEvent;
                    watcher.Changed += OnFileSystemEvent;
                    watcher.Deleted += OnFileSystemEvent;
                    watcher.Renamed += OnFileSystemEvent;
                    // Watcher failures, such as an overflowing internal buffer, are only logged,
                    // and the watcher stays in the map.
                    watcher.Error += OnWatcherError;

                    // The watcher is stored only after it is fully set up, and the map owns it
                    // from here until StopMonitoring or StopAllMonitoring disposes it.
                    _watchers[directoryPath] = watcher;
                    _logger.LogInformation("Started monitoring directory: {DirectoryPath}", directoryPath);
                    return true;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogError(ex, "Access denied starting monitoring directory: {DirectoryPath}", directoryPath);
                return false;
            }
            catch (DirectoryNotFoundException ex)
            {
                _logger.LogError(ex, "Directory not found for monitoring: {DirectoryPath}", directoryPath);
                return false;
            }
            catch (IOException ex)
            {
                _logger.LogError(ex, "IO error starting monitoring directory: {DirectoryPath}", directoryPath);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error starting monitoring directory: {DirectoryPath}", directoryPath);
                return false;
            }
        }

        /// <summary>
        /// Stop monitoring a directory
        /// </summary>
        /// <param name="directoryPath">Directory to stop monitoring</param>
        /// <returns>True if monitoring was stopped successfully</returns>
        public bool StopMonitoring(string directoryPath)
        {
            // This method does not check _disposed; after Dispose the map is empty, so the call
            // simply returns false.
            if (string.IsNullOrEmpty(directoryPath))
            {
                throw new ArgumentNullException(nameof(directoryPath), "Directory path cannot be null or empty.");
            }

            try
            {
                lock (_watchersLock)
                {
                    // The lookup uses the exact string given to StartMonitoring; a differently
                    // written path to the same folder finds nothing and returns false.
                    if (_watchers.TryGetValue(directoryPath, out FileSystemWatcher? watcher))
                    {
                        // Disposed before removal so that this watcher raises no further events
                        // once it is gone from the map.
                        watcher.Dispose();
                        _watchers.Remove(directoryPath);
                        _logger.LogInformation("Stopped monitoring directory: {DirectoryPath}", directoryPath);
                        return true;
                    }
                    return false;
                }
            }
            catch (ObjectDisposedException ex)
            {
                _logger.LogError(ex, "Watcher already disposed for directory: {DirectoryPath}", directoryPath);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error stopping monitoring directory: {DirectoryPath}", directoryPath);
                return false;
            }
        }

        /// <summary>
        /// Scan a directory for mods
        /// </summary>
        /// <param name="directoryPath">Directory to scan</param>
        /// <param name="recursive">Whether to scan subdirectories</param>
        /// <returns>List of found mod directories</returns>
        public async Task<IEnumerable<ModScanResult>> ScanDirectoryAsync(string directoryPath, bool recursive = true)
        {
            if (string.IsNullOrEmpty(directoryPath))
            {
                throw new ArgumentNullException(nameof(directoryPath), "Directory path cannot be null or empty.");
            }

            // The wait has no token and no timeout, so a fourth concurrent caller waits until one
            // of the three running scans releases its slot.
            await _scanSemaphore.WaitAsync();
            try
            {
                _logger.LogInformation("Starting scan of directory: {DirectoryPath}", directoryPath);
                var results = new List<ModScanResult>();

                // A missing or unreadable base path yields an empty list, so the scan finishes
                // with zero results and still raises ScanCompleted.
                var modDirectories = GetModDirectories(directoryPath, recursive);
                foreach (var modDir in modDirectories)
                {
                    try
                    {
                        // Folders are scanned one after another, not in parallel. A null result is
                        // skipped; it comes from a missing folder, an I/O failure or a workshop
                        // folder without meta.cpp. Each successful scan also raises its own
                        // ModDetected event of type Scanned.
                        var result = await ScanModDirectoryAsync(modDir);
                        if (result != null)
                        {
                            results.Add(result);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error scanning mod directory: {ModDirectory}", modDir);
                    }
                }

                // Raised on the scanning thread while the semaphore slot is still held, so a slow
                // subscriber delays queued scans; ModCount always equals the number of results.
                ScanCompleted?.Invoke(this, new ModScanCompletedEventArgs(directoryPath, results.Count, results));
                return results;
            }
            finally
            {
                // Catching the failed Release lets a finished scan still return its results to the
                // caller.
                try
                {
                    _scanSemaphore.Release();
                }
                catch (ObjectDisposedException)
                {
                    // The service was disposed while this scan was running
                }
            }
        }

        /// <summary>
        /// Scan a specific mod directory
        /// </summary>
        /// <param name="modDirectoryPath">Mod directory to scan</param>
        /// <returns>Mod scan result or null if invalid</returns>
        public async Task<ModScanResult?> ScanModDirectoryAsync(string modDirectoryPath)
        {
            if (string.IsNullOrEmpty(modDirectoryPath))
            {
                throw new ArgumentNullException(nameof(modDirectoryPath), "Mod directory path cannot be null or empty.");
            }

            if (!Directory.Exists(modDirectoryPath))
            {
                _logger.LogWarning("Mod directory does not exist: {ModDirectoryPath}", modDirectoryPath);
                return null;
            }

            try
            {
                // The last path segment serves as the fallback display name and as the source of
                // the workshop ID; a path ending in a separator gives an empty name here, which
                // parses to ID 0.
                string modName = System.IO.Path.GetFileName(modDirectoryPath);
                DateTime lastWriteTime = Directory.GetLastWriteTime(modDirectoryPath);
                // This one array feeds the newest-time check, FileCount and the size total; an
                // access error while listing drops to the catches below and returns null.
                string[] files = Directory.GetFiles(modDirectoryPath, "*", SearchOption.AllDirectories);
                
                // Use the most recent file time if it is newer than the directory time
                if (files.Length > 0)
                {
                    try
                    {
                        // A directory's own timestamp changes only when its direct entries change,
                        // so nested edits are found through the files. Example: the folder reads
                        // 10:00 and a nested file was edited at 12:30, so LastWriteTime becomes
                        // 12:30, in local time.
                        DateTime mostRecentFileTime = files.Max(f => File.GetLastWriteTime(f));
                        if (mostRecentFileTime > lastWriteTime)
                        {
                            lastWriteTime = mostRecentFileTime;
                        }
                    }
                    catch
                    {
                        // If we can't check file times, just use directory time
                    }
                }
                
                // Calculate total size
                long totalSize = files.Sum(f => new FileInfo(f).Length);

                // Calculate mod hash for uniqueness
                uint modHash = ModHashCalculator.CalculateModHash(modDirectoryPath);

                // Extract Workshop ID from folder name
                long workshopId = long.TryParse(modName, out var parsedId) ? parsedId : 0;
                
                // Extract mod name from meta.cpp if available
                var actualModName = await ExtractModNameFromMetaCppAsync(modDirectoryPath);
                
                // Workshop mods are only included if they have meta.cpp
                bool hasMetaCpp = File.Exists(Path.Combine(modDirectoryPath, "meta.cpp"));
                // Example: a folder named "450814997" with no meta.cpp returns null and raises no
                // event. A folder whose name parses to 0, or does not parse at all, is kept even
                // without meta.cpp.
                if (workshopId > 0 && !hasMetaCpp)
                {
                    // This is a workshop ID folder but lacks meta.cpp - incomplete download
                    return null;
                }

                // Example: when meta.cpp gives no name, ModName falls back to the folder name,
                // such as "450814997".
                var result = new ModScanResult
                {
                    ModName = !string.IsNullOrEmpty(actualModName) ? actualModName : modName,
                    ModDirectoryPath = modDirectoryPath,
                    LastWriteTime = lastWriteTime,
                    FileCount = files.Length,
                    TotalSize = totalSize,
                    ModHash = modHash,
                    WorkshopId = workshopId,
                    ScanTime = DateTime.UtcNow
                };

                // Raised for every successful scan. Scans started by watcher events are followed
                // by a second ModDetected event for the same result, carrying the watcher's event
                // type.
                ModDetected?.Invoke(this, new ModScanEventArgs(result, ModScanEventType.Scanned));
                return result;
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogError(ex, "Access denied scanning mod directory: {ModDirectoryPath}", modDirectoryPath);
                return null;
            }
            catch (DirectoryNotFoundException ex)
            {
                _logger.LogError(ex, "Mod directory not found: {ModDirectoryPath}", modDirectoryPath);
                return null;
            }
            catch (IOException ex)
            {
                _logger.LogError(ex, "IO error scanning mod directory: {ModDirectoryPath}", modDirectoryPath);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error scanning mod directory: {ModDirectoryPath}", modDirectoryPath);
                return null;
            }
        }

        /// <summary>
        /// Get all mod directories in a base directory
        /// </summary>
        /// <param name="basePath">Base directory path</param>
        /// <param name="recursive">Whether to scan subdirectories</param>
        /// <returns>List of mod directory paths</returns>
        public IEnumerable<string> GetModDirectories(string basePath, bool recursive = true)
        {
            if (string.IsNullOrEmpty(basePath))
            {
                throw new ArgumentNullException(nameof(basePath), "Base path cannot be null or empty.");
            }

            if (!Directory.Exists(basePath))
            {
                _logger.LogWarning("Base directory does not exist: {BasePath}", basePath);
                return Enumerable.Empty<string>();
            }

            try
            {
                // Workshop mods are folders with numeric names
                var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                var searchPattern = "*";
                
                // A recursive search goes through every nested level, so numeric folders inside a
                // mod's own subfolders also count as mods; one inaccessible subfolder anywhere
                // sends the whole listing to the catch below.
                var allDirs = Directory.GetDirectories(basePath, searchPattern, searchOption);
                
                // Only workshop mods are included
                var workshopModDirs = new List<string>();
                
                foreach (var dir in allDirs)
                {
                    var dirName = Path.GetFileName(dir);
                    
                    // Any name that long.TryParse accepts qualifies. For example, "123" and "-5"
                    // pass, while "12a", "1.5" and values beyond the range of long do not.
                    if (long.TryParse(dirName, out var workshopId))
                    {
                        workshopModDirs.Add(dir);
                    }
                }
                
                // Returned as a fully built list, so enumerating it later does not touch the disk
                // again.
                return workshopModDirs;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting mod directories from: {BasePath}", basePath);
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Stop all monitoring
        /// </summary>
        public void StopAllMonitoring()
        {
            // Disposing inside the lock means a concurrent StartMonitoring waits until the map is
            // empty and then adds its watcher normally.
            lock (_watchersLock)
            {
                foreach (var watcher in _watchers.Values)
                {
                    watcher.Dispose();
                }
                _watchers.Clear();
                _logger.LogInformation("Stopped all directory monitoring");
            }
        }

        /// <summary>
        /// Runs on a watcher callback thread. It does only cheap filtering here and hands any scan
        /// to a background task, so the callback returns quickly; exceptions are logged rather than
        /// allowed to escape.
        /// </summary>
        private void OnFileSystemEvent(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Any ChangeType value other than the four single kinds maps to Unknown; such an
                // event still passes on when its path is a mod folder.
                var eventType = e.ChangeType switch
                {
                    WatcherChangeTypes.Created => ModScanEventType.Created,
                    WatcherChangeTypes.Changed => ModScanEventType.Changed,
                    WatcherChangeTypes.Deleted => ModScanEventType.Deleted,
                    WatcherChangeTypes.Renamed => ModScanEventType.Renamed,
                    _ => ModScanEventType.Unknown
                };

                // Check if this is a mod directory
                bool isModDirectory = eventType == ModScanEventType.Deleted 
                    ? long.TryParse(Path.GetFileName(e.FullPath), out _) // For deleted dirs, just check name
                    : IsModDirectory(e.FullPath);

                // For anything other than a deletion, the path itself must be an existing
                // numeric-named directory. An edit to 12345/addons/x.pbo therefore reports a path
                // ending in x.pbo and is ignored here.
                if (isModDirectory)
                {
                    // The task is discarded, so order between events is not kept: two quick events
                    // for one folder may raise ModDetected in either order, and it is raised on a
                    // thread-pool thread.
                    _ = Task.Run(async () => // Fire and forget with proper exception handling
                    {
                        try
                        {
                            // Handle deletion without scanning (directory no longer exists)
                            if (eventType == ModScanEventType.Deleted)
                            {
                                var modName = Path.GetFileName(e.FullPath);
                                
                                // Extract Workshop ID from folder name for deletion events
                                long workshopId = long.TryParse(modName, out var parsedId) ? parsedId : 0;
                                
                                // A name such as "0" or "-5" passed the name check above but gives
                                // an ID of zero or below, so no event is raised for it.
                                if (workshopId > 0)
                                {
                                    // The folder is already gone, so only the path, ID, name and
                                    // scan time are filled; the size, file count, hash and
                                    // LastWriteTime keep their defaults.
                                    var deletedResult = new ModScanResult
                                    {
                                        ModDirectoryPath = e.FullPath,
                                        WorkshopId = workshopId,
                                        ModName = modName,
                                        ScanTime = DateTime.UtcNow
                                    };
                                    ModDetected?.Invoke(this, new ModScanEventArgs(deletedResult, eventType));
                                }
                            }
                            else
                            {
                                // A newly created numeric folder that has no meta.cpp yet returns
                                // null here and raises nothing for this event.
                                var result = await ScanModDirectoryAsync(e.FullPath);
                                if (result != null)
                                {
                                    ModDetected?.Invoke(this, new ModScanEventArgs(result, eventType));
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is expected during shutdown
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error processing file system event for: {FullPath}", e.FullPath);
                        }
                    }, _cancellationTokenSource.Token);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling file system event: {FullPath}", e.FullPath);
            }
        }

        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            // GetException returns the underlying error, for example an
            // InternalBufferOverflowException when too many changes arrive at once; the changes
            // lost that way are not rescanned.
            _logger.LogError(e.GetException(), "File system watcher error");
        }

        /// <summary>
        /// Uses the same numeric-name rule as GetModDirectories, and also requires the directory to
        /// exist at the moment of the check.
        /// </summary>
        private static bool IsModDirectory(string path)
        {
            // Mods are directories with numeric names
            return Directory.Exists(path) && long.TryParse(Path.GetFileName(path), out _);
        }
        
        /// <summary>
        /// Returns an empty string rather than null whenever meta.cpp is absent, unreadable or has
        /// no match, and ScanModDirectoryAsync then falls back to the folder name.
        /// </summary>
        private async Task<string> ExtractModNameFromMetaCppAsync(string modDirectoryPath)
        {
            try
            {
                var metaCppPath = Path.Combine(modDirectoryPath, "meta.cpp");
                if (!File.Exists(metaCppPath))
                    return string.Empty;
                
                var content = await File.ReadAllTextAsync(metaCppPath);
                // Takes the first case-sensitive match of a form like name = "Some Mod";
                // whitespace is allowed around the equals sign, and the semicolon must follow the
                // closing quote directly. An empty value or a value containing a quote does not
                // match.
                var match = Regex.Match(content, @"name\s*=\s*""([^""]+)"";");
                
                return match.Success ? match.Groups[1].Value : string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error extracting mod name from meta.cpp in {ModDirectoryPath}", modDirectoryPath);
                return string.Empty;
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            try
            {
                // Cancelled first, so background tasks from watcher events that have not started
                // yet are dropped before the watchers are torn down.
                _cancellationTokenSource.Cancel();
                // Removing the watchers stops new events from queueing tasks against a token
                // source that is about to be disposed.
                StopAllMonitoring();
                // Disposing the semaphore while a scan still holds a slot makes that scan's
                // Release throw ObjectDisposedException, which the scan ignores.
                _scanSemaphore?.Dispose();
                // Disposed last, after the cancellation above, because queued watcher tasks were
                // created with its token.
                _cancellationTokenSource.Dispose();
                
                _logger.LogInformation("ModScannerService disposed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error disposing ModScannerService: {Message}", ex.Message);
            }
        }
    }

    /// <summary>
    /// Result of scanning a mod directory
    /// </summary>
    public class ModScanResult
    {
        /// <summary>
        /// Holds the name from meta.cpp when one is found, and otherwise the folder name.
        /// </summary>
        public string ModName { get; set; } = string.Empty;
        public string ModDirectoryPath { get; set; } = string.Empty;
        /// <summary>
        /// The newer of the directory's time and its newest file's time, in local time; deletion
        /// results leave it at the default value.
        /// </summary>
        public DateTime LastWriteTime { get; set; }
        public int FileCount { get; set; }
        public long TotalSize { get; set; }
        /// <summary>
        /// Produced by ModHashCalculator for the folder; deletion results leave it at zero.
        /// </summary>
        public uint ModHash { get; set; }
        /// <summary>
        /// The folder name parsed as a long, or 0 when the name does not parse.
        /// </summary>
        public long WorkshopId { get; set; }
        /// <summary>
        /// Recorded in UTC, unlike LastWriteTime, which is local time.
        /// </summary>
        public DateTime ScanTime { get; set; }
    }

    /// <summary>
    /// Event arguments for mod scan events
    /// </summary>
    public class ModScanEventArgs : EventArgs
    {
        /// <summary>
        /// For Deleted events only the path, workshop ID, name and scan time are set on this
        /// result.
        /// </summary>
        public ModScanResult Result { get; }
        public ModScanEventType EventType { get; }

        public ModScanEventArgs(ModScanResult result, ModScanEventType eventType)
        {
            Result = result;
            EventType = eventType;
        }
    }

    /// <summary>
    /// Event arguments for scan completion
    /// </summary>
    public class ModScanCompletedEventArgs : EventArgs
    {
        public string DirectoryPath { get; }
        public int ModCount { get; }
        /// <summary>
        /// This is the same list instance that ScanDirectoryAsync returns, so a change made by a
        /// subscriber is also visible to the caller.
        /// </summary>
        public IEnumerable<ModScanResult> Results { get; }

        public ModScanCompletedEventArgs(string directoryPath, int modCount, IEnumerable<ModScanResult> results)
        {
            DirectoryPath = directoryPath;
            ModCount = modCount;
            Results = results;
        }
    }
}
