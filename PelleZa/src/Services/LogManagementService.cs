/*
 * Keeps a log folder bounded. PerformLogRotationAsync renames log.txt to a timestamped copy once
 * it passes 10 MB, then deletes the oldest log*.txt files beyond seven, all on a thread-pool
 * thread. Rotation, counting and clearing take the same lock, so they do not interleave, while
 * GetCurrentLogFileSize reads without it. Failures are logged rather than thrown.
 */
using System.IO;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services;

public class LogManagementService
{
    private readonly ILogger<LogManagementService> _logger;
    private readonly string _logsDirectory;
    private readonly int _maxLogFiles = 7;
    private readonly long _maxLogFileSize = 10 * 1024 * 1024; // 10MB
    /// <summary>
    /// Shared by rotation, GetLogFileCount and ClearAllLogs, so listing and deleting files in one
    /// never overlaps another.
    /// </summary>
    private readonly object _lockObject = new object();

    public LogManagementService(ILogger<LogManagementService> logger, string logsDirectory)
    {
        _logger = logger;
        _logsDirectory = logsDirectory;
    }

    public async Task PerformLogRotationAsync()
    {
        await Task.Run(() =>
        {
            lock (_lockObject)
            {
                try
                {
                    // A missing folder is created and the pass ends, since there are no files yet
                    // to rotate or prune.
                    if (!Directory.Exists(_logsDirectory))
                    {
                        Directory.CreateDirectory(_logsDirectory);
                        return;
                    }

                    // Get all log files sorted by creation time
                    var logFiles = Directory.GetFiles(_logsDirectory, "log*.txt")
                        .Select(f => new FileInfo(f))
                        .OrderBy(f => f.CreationTime)
                        .ToList();

                    // Current log file
                    var currentLog = Path.Combine(_logsDirectory, "log.txt");

                    // Check if current log needs rotation (file exists and size exceeded)
                    if (File.Exists(currentLog) && new FileInfo(currentLog).Length > _maxLogFileSize)
                    {
                        // A log.txt of 10,485,761 bytes or more is renamed to
                        // log-yyyyMMdd-HHmmss.txt, stamped with local time to the second.
                        var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                        var rotatedLog = Path.Combine(_logsDirectory, $"log-{timestamp}.txt");

                        File.Move(currentLog, rotatedLog);
                        _logger.LogInformation("Log rotated: {RotatedLog}", rotatedLog);
                    }

                    // Delete old files beyond retention limit
                    if (logFiles.Count > _maxLogFiles)
                    {
                        // The list is sorted oldest first by creation time, so taking Count minus
                        // seven removes the oldest: with ten matching files, the first three are
                        // deleted.
                        var filesToDelete = logFiles.Take(logFiles.Count - _maxLogFiles);
                        foreach (var file in filesToDelete)
                        {
                            // Each delete has its own catch, so a locked file is logged and
                            // skipped without halting the remaining deletions.
                            try
                            {
                                File.Delete(file.FullName);
                                _logger.LogDebug("Deleted old log file: {FileName}", file.Name);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "Failed to delete old log file: {FileName}", file.Name);
                            }
                        }
                    }

                    _logger.LogDebug("Log rotation completed. {FileCount} log files remaining.", logFiles.Count);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error during log rotation");
                }
            }
        });
    }

    /// <summary>
    /// Reads without the lock and returns 0 when log.txt does not exist, for example right after a
    /// rotation renamed it.
    /// </summary>
    public long GetCurrentLogFileSize()
    {
        var currentLog = Path.Combine(_logsDirectory, "log.txt");
        if (File.Exists(currentLog))
        {
            return new FileInfo(currentLog).Length;
        }
        return 0;
    }

    public int GetLogFileCount()
    {
        lock (_lockObject)
        {
            if (!Directory.Exists(_logsDirectory))
                return 0;

            // The log*.txt pattern counts both log.txt and the rotated log-timestamp.txt files.
            return Directory.GetFiles(_logsDirectory, "log*.txt").Length;
        }
    }

    public void ClearAllLogs()
    {
        lock (_lockObject)
        {
            try
            {
                if (!Directory.Exists(_logsDirectory))
                    return;

                // An exception on any one file ends the loop and is logged; earlier deletions stay
                // done and later files stay in place.
                var logFiles = Directory.GetFiles(_logsDirectory, "log*.txt");
                foreach (var file in logFiles)
                {
                    File.Delete(file);
                }

                _logger.LogInformation("Cleared {Count} log files", logFiles.Length);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing log files");
            }
        }
    }
}
