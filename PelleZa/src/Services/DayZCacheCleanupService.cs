/*
 * Finds DayZ cache folders on disk, measures them and deletes the ones a caller passes back.
 * GetCacheDirectoriesAsync visits LocalAppData\DayZ, the folder in the "EnhancedProfilePath"
 * setting, Documents\DayZ and each installed version's folder, in that order. Profile roots go
 * through ScanProfileDirectoryForCacheAsync, which checks two fixed levels and then runs a
 * depth-limited recursive search. Every step appends to one shared list and skips a path already
 * in it, compared case-insensitively. BattlEye folders are sized and cleaned only by their
 * deletable files, while other folders are sized by all their files and deleted whole by
 * ClearCacheAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services;

/// <summary>
/// Holds no state of its own beyond the three injected services, so each scan builds a fresh list
/// and calls do not share results.
/// </summary>
public class DayZCacheCleanupService
{
    private readonly ILogger<DayZCacheCleanupService> _logger;
    /// <summary>
    /// Supplies the installed versions and their install paths used in the last scan step.
    /// </summary>
    private readonly DayZVersionService _dayZVersionService;
    /// <summary>
    /// Read only for the "EnhancedProfilePath" setting, once for the scan and again for the warning
    /// log when nothing is found.
    /// </summary>
    private readonly SettingsService _settingsService;

    public DayZCacheCleanupService(
        ILogger<DayZCacheCleanupService> logger,
        DayZVersionService dayZVersionService,
        SettingsService settingsService)
    {
        // The null checks make a bad registration fail at construction rather than later, in the
        // middle of a scan.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _dayZVersionService = dayZVersionService ?? throw new ArgumentNullException(nameof(dayZVersionService));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
    }

    /// <summary>
    /// A Steam ID above zero narrows the Enhanced Profile scan to that ID's subfolder, while null
    /// or 0 scans the whole configured folder. Any exception that escapes a step is logged and the
    /// entries gathered before it are still returned, so callers get a possibly shorter list and
    /// never an exception.
    /// </summary>
    public async Task<List<CacheDirectoryInfo>> GetCacheDirectoriesAsync(ulong? steamId64 = null)
    {
        // This one list is passed by reference into every scan helper, and their duplicate checks
        // look at it, so the order of steps decides which label a path found twice keeps.
        var cacheDirs = new List<CacheDirectoryInfo>();
        
        try
        {
            // 1. Always scan LOCAL APP DATA - DayZ Local Cache (Shader Cache)
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dayZLocalCache = Path.Combine(localAppData, "DayZ");
            
            if (Directory.Exists(dayZLocalCache))
            {
                // A size of 0 covers both an empty folder and one whose file walk failed at once,
                // because the size helper swallows errors.
                var size = await GetDirectorySizeAsync(dayZLocalCache);
                
                // Only folders with at least one counted byte are offered, so an empty shader
                // cache never appears in the list.
                if (size > 0)
                {
                    cacheDirs.Add(new CacheDirectoryInfo
                    {
                        Path = dayZLocalCache,
                        Name = "DayZ Local Cache (Shader Cache)",
                        Size = size
                    });
                }
            }
            
            // 2. Check Enhanced Profile Path - only the logged-in user's Steam ID folder when a Steam ID is known
            var enhancedProfilePath = await _settingsService.GetSettingAsync("EnhancedProfilePath", "");
            _logger.LogInformation("Enhanced Profile Path setting: {EnhancedProfilePath}", enhancedProfilePath ?? "(null or empty)");
            
            // A value of only spaces counts as not configured, just like an empty one.
            if (!string.IsNullOrWhiteSpace(enhancedProfilePath))
            {
                if (Directory.Exists(enhancedProfilePath))
                {
                    // Only scan Steam ID folder if we have a valid Steam ID from current user's path
                    if (steamId64.HasValue && steamId64.Value > 0)
                    {
                        // For example, a setting of D:\Profiles and ID 12345 gives
                        // D:\Profiles\12345, whose subfolders become the top-level folders of the
                        // profile scan.
                        var steamIdPath = Path.Combine(enhancedProfilePath, steamId64.Value.ToString());
                        _logger.LogInformation("Scanning Enhanced Profile Path for Steam ID {SteamId}: {SteamIdPath}", steamId64.Value, steamIdPath);
                        
                        if (Directory.Exists(steamIdPath))
                        {
                            // Will scan cache, shader cache, BattlEye, and other game-related directories
                            await ScanProfileDirectoryForCacheAsync(steamIdPath, cacheDirs, "Enhanced Profiles", steamId64.Value);
                        }
                        else
                        {
                            _logger.LogWarning("Steam ID profile directory does not exist: {SteamIdPath}", steamIdPath);
                        }
                    }
                    else
                    {
                        // No Steam ID provided - scan entire Enhanced Profile Path recursively
                        _logger.LogInformation("No Steam ID provided, scanning all Enhanced Profile Path: {EnhancedProfilePath}", enhancedProfilePath);
                        // With no ID, each user's folder under the configured path becomes a
                        // top-level folder of the scan, so every user's caches are listed.
                        await ScanProfileDirectoryForCacheAsync(enhancedProfilePath, cacheDirs, "Enhanced Profiles");
                    }
                }
                else
                {
                    _logger.LogWarning("Enhanced Profile Path does not exist: {EnhancedProfilePath}", enhancedProfilePath);
                }
            }
            else
            {
                _logger.LogWarning("Enhanced Profile Path is not configured in settings");
            }
            
            // 3. Check Documents\DayZ - Vanilla Profiles (scan everything - shader cache, cache, BattlEye, etc.)
            var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var myDocumentsDayZ = Path.Combine(documentsPath, "DayZ");
            
            if (Directory.Exists(myDocumentsDayZ))
            {
                _logger.LogDebug("Scanning Documents\\DayZ for cache directories: {DayZProfiles}", myDocumentsDayZ);
                // If the Enhanced Profile setting points at this same Documents\DayZ folder, the
                // duplicate checks keep the entries already labelled "Enhanced Profiles" and do
                // not add them again.
                await ScanProfileDirectoryForCacheAsync(myDocumentsDayZ, cacheDirs, "Vanilla Profiles");
            }
            
            // 4. Check DayZ installations for Install Cache folders
            var installedVersions = _dayZVersionService.GetInstalledVersions();
            foreach (var version in installedVersions)
            {
                // A version whose install path is empty or missing on disk is skipped without a
                // log entry.
                var installPath = _dayZVersionService.GetDayZInstallationPath(version);
                if (!string.IsNullOrEmpty(installPath) && Directory.Exists(installPath))
                {
                    // On a case-insensitive file system "cache" and "Cache" name the same folder,
                    // so a path already listed is skipped.
                    var possibleCacheFolders = new[] { "cache", "Cache", "DataCache" };
                    
                    foreach (var cacheFolderName in possibleCacheFolders)
                    {
                        var cachePath = Path.Combine(installPath, cacheFolderName);
                        // Because the match ignores case, "Cache" is skipped only when "cache" was
                        // already added, which needs a nonzero size. An empty "cache" folder is
                        // therefore measured twice and added under neither name.
                        if (Directory.Exists(cachePath) && !cacheDirs.Any(c => c.Path.Equals(cachePath, StringComparison.OrdinalIgnoreCase)))
                        {
                            var size = await GetDirectorySizeAsync(cachePath);
                            if (size > 0)
                            {
                                cacheDirs.Add(new CacheDirectoryInfo
                                {
                                    Path = cachePath,
                                    Name = $"DayZ {version} Install Cache: {cacheFolderName}",
                                    Size = size
                                });
                            }
                        }
                    }
                }
            }
            
            // Final summary
            _logger.LogInformation("Found {Count} DayZ cache directories total", cacheDirs.Count);
            
            // Log which paths were checked if no directories were found
            if (cacheDirs.Count == 0)
            {
                // The list written to the log covers the three profile locations only. Install
                // folders are not listed.
                _logger.LogWarning("No cache directories found. Checked locations:");
                _logger.LogWarning("  - LocalAppData\\DayZ: {LocalAppDataDayZ}", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DayZ"));
                var enhancedPath = await _settingsService.GetSettingAsync("EnhancedProfilePath", "");
                // The setting is read again here instead of reusing the earlier value, so it shows
                // what the settings service returns now.
                _logger.LogWarning("  - Enhanced Profile Path: {EnhancedPath}", enhancedPath ?? "(not configured)");
                _logger.LogWarning("  - Documents\\DayZ: {DocumentsDayZ}", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DayZ"));
            }
        }
        catch (Exception ex)
        {
            // Swallowing the error means a caller cannot tell a failed scan from an empty one
            // except through the log.
            _logger.LogError(ex, "Error scanning DayZ cache directories");
        }
        
        return cacheDirs;
    }

    /// <summary>
    /// The count mixes units: each plainly deleted folder adds 1, and a BattlEye folder adds the
    /// number of files removed from it. For example, two normal folders plus a BattlEye folder with
    /// three deletable files give 5. Paths that no longer exist are skipped without an error, and a
    /// failure on one path is recorded while the loop moves on.
    /// </summary>
    public async Task<(int deleted, List<string> errors)> ClearCacheAsync(IEnumerable<string> directories)
    {
        var errors = new List<string>();
        var deleted = 0;

        foreach (var directory in directories)
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    // Special handling for BattlEye directories - preserve critical files
                    var dirName = Path.GetFileName(directory);
                    // The choice depends only on the last path segment, so any folder named
                    // BattlEye in any case is cleaned file by file and never removed whole.
                    if (dirName.Equals("BattlEye", StringComparison.OrdinalIgnoreCase))
                    {
                        var deletedCount = await CleanBattlEyeSelectivelyAsync(directory);
                        // A BattlEye folder with nothing deletable adds nothing to the count and
                        // writes no log.
                        if (deletedCount > 0)
                        {
                            deleted += deletedCount;
                            _logger.LogInformation("Selectively cleaned BattlEye directory: {Directory} ({Count} files deleted)", directory, deletedCount);
                        }
                    }
                    else
                    {
                        // For other directories, use full delete
                        Directory.Delete(directory, true);
                        // A recursive delete that throws partway through can leave the folder
                        // partly emptied. It is then reported in errors and not counted.
                        deleted++;
                        _logger.LogInformation("Deleted cache directory: {Directory}", directory);
                    }
                }
            }
            catch (Exception ex)
            {
                // Each error string names the directory and carries only the exception message, so
                // the stack trace appears only in the log.
                var error = $"Failed to delete '{directory}': {ex.Message}";
                errors.Add(error);
                _logger.LogWarning(ex, "Failed to delete cache directory: {Directory}", directory);
            }
        }

        await Task.CompletedTask;
        return (deleted, errors);
    }

    /// <summary>
    /// Sums the length of every file under the folder at any depth. A file that cannot be read is
    /// skipped, and an error from the lazy enumeration itself ends the walk with the bytes counted
    /// so far. Results are therefore a lower bound when access is denied partway through.
    /// </summary>
    private async Task<long> GetDirectorySizeAsync(string directoryPath)
    {
        var totalSize = 0L;
        try
        {
            // Task.Run keeps the file walk, which can be long on large shader caches, off the
            // calling thread.
            await Task.Run(() =>
            {
                var files = Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        // totalSize is captured by the lambda and read only after the await, so
                        // the walk has finished before the value is returned.
                        totalSize += fileInfo.Length;
                    }
                    catch
                    {
                        // Skip files that can't be accessed
                    }
                }
            });
        }
        catch
        {
            // Return what we have so far
        }
        return totalSize;
    }

    /// <summary>
    /// Runs two passes over one profile root. First it checks fixed names under root\X and root\X\Y
    /// for every folder X and Y, then it runs a recursive search from the root. profileType only
    /// prefixes the labels. All results go into the shared list passed in, with the same duplicate
    /// rule as the caller.
    /// </summary>
    private async Task ScanProfileDirectoryForCacheAsync(string profileRoot, List<CacheDirectoryInfo> cacheDirs, string profileType, ulong? steamId64 = null)
    {
        try
        {
            if (!Directory.Exists(profileRoot))
            {
                _logger.LogWarning("Profile root directory does not exist: {ProfileRoot}", profileRoot);
                return;
            }

            _logger.LogDebug("Scanning profile root: {ProfileRoot}", profileRoot);
            
            // Both spellings of each name are listed for case-sensitive matching. On a
            // case-insensitive file system the second spelling reaches the same folder and is
            // skipped once the first was added.
            var cacheFolders = new[] { "cache", "Cache", "shadercache", "ShaderCache", "DataCache", "BattlEye" };
            
            // Step 1: Check top-level directories (e.g., promodsettings)
            var topLevelDirs = Directory.GetDirectories(profileRoot);
            // GetDirectories on the root throws if access is denied, which the outer catch turns
            // into a skipped root, including step 2.
            _logger.LogDebug("Found {Count} top-level directories in {ProfileRoot}", topLevelDirs.Length, profileRoot);
            
            foreach (var topLevelDir in topLevelDirs)
            {
                var topLevelName = Path.GetFileName(topLevelDir);
                
                _logger.LogDebug("Scanning top-level directory: {TopLevelName}", topLevelName);
                
                // Check if top-level directory itself is a cache directory (e.g., promodsettings/cache)
                foreach (var cacheFolderName in cacheFolders)
                {
                    var cachePath = Path.Combine(topLevelDir, cacheFolderName);
                    // The duplicate check ignores case so that a path already added earlier,
                    // possibly under another label, is not measured or listed again.
                    if (Directory.Exists(cachePath) && !cacheDirs.Any(c => c.Path.Equals(cachePath, StringComparison.OrdinalIgnoreCase)))
                    {
                        _logger.LogDebug("Found cache directory: {CachePath}", cachePath);
                        if (cacheFolderName.Equals("BattlEye", StringComparison.OrdinalIgnoreCase))
                        {
                            // For BattlEye, check if it has cleanable files (not just total size)
                            var cleanableSize = await GetBattlEyeCleanableSizeAsync(cachePath);
                            if (cleanableSize > 0)
                            {
                                // With profileType "Enhanced Profiles" and a folder promodsettings
                                // this gives "Enhanced Profiles Cache: promodsettings\BattlEye
                                // (selective cleanup)".
                                var profileTypeWithUser = steamId64.HasValue ? $"{profileType} Cache: {topLevelName}\\{cacheFolderName} (selective cleanup)" : $"{profileType} Cache: {topLevelName}\\{cacheFolderName} (selective cleanup)";
                                cacheDirs.Add(new CacheDirectoryInfo
                                {
                                    Path = cachePath,
                                    Name = profileTypeWithUser,
                                    Size = cleanableSize
                                });
                                // Last() is the entry added just above, so the log shows the label
                                // exactly as stored.
                                _logger.LogInformation("Added BattlEye directory for selective cleanup: {Name} ({Size} bytes of cleanable files)", cacheDirs.Last().Name, cleanableSize);
                            }
                            else
                            {
                                _logger.LogDebug("BattlEye directory exists but has no cleanable files: {CachePath}", cachePath);
                            }
                        }
                        else
                        {
                            var size = await GetDirectorySizeAsync(cachePath);
                            if (size > 0)
                            {
                                // Labels show the path relative to the profile root, so the same
                                // cache name under different top-level folders stays
                                // distinguishable.
                                var profileTypeWithUser = steamId64.HasValue ? $"{profileType} Cache: {topLevelName}\\{cacheFolderName}" : $"{profileType} Cache: {topLevelName}\\{cacheFolderName}";
                                cacheDirs.Add(new CacheDirectoryInfo
                                {
                                    Path = cachePath,
                                    Name = profileTypeWithUser,
                                    Size = size
                                });
                                _logger.LogInformation("Added cache directory: {Name} ({Size} bytes)", cacheDirs.Last().Name, size);
                            }
                            else
                            {
                                _logger.LogDebug("Cache directory exists but is empty: {CachePath}", cachePath);
                            }
                        }
                    }
                }
                
                // Check nested directories within top-level (e.g., promodsettings/Username/cache)
                var nestedDirs = Directory.GetDirectories(topLevelDir);
                // The GetDirectories call above is not guarded separately, so one unreadable
                // top-level folder ends the whole scan of this root, including the folders after
                // it and step 2.
                _logger.LogDebug("Found {Count} nested directories in {TopLevelName}", nestedDirs.Length, topLevelName);
                // Only one level below each top-level folder is checked here. Anything deeper is
                // left to the recursive search.
                foreach (var nestedDir in nestedDirs)
                {
                    var nestedName = Path.GetFileName(nestedDir);
                    _logger.LogDebug("Scanning nested directory: {TopLevelName}\\{NestedName}", topLevelName, nestedName);
                    foreach (var cacheFolderName in cacheFolders)
                    {
                        var cachePath = Path.Combine(nestedDir, cacheFolderName);
                        if (Directory.Exists(cachePath) && !cacheDirs.Any(c => c.Path.Equals(cachePath, StringComparison.OrdinalIgnoreCase)))
                        {
                            _logger.LogDebug("Found cache directory: {CachePath}", cachePath);
                            // Both branches meet at one size check, so a zero result from either
                            // measure skips the folder.
                            long size;
                            string displayName;
                            if (cacheFolderName.Equals("BattlEye", StringComparison.OrdinalIgnoreCase))
                            {
                                size = await GetBattlEyeCleanableSizeAsync(cachePath);
                                displayName = $"{profileType} Cache: {topLevelName}\\{nestedName}\\{cacheFolderName} (selective cleanup)";
                            }
                            else
                            {
                                size = await GetDirectorySizeAsync(cachePath);
                                displayName = $"{profileType} Cache: {topLevelName}\\{nestedName}\\{cacheFolderName}";
                            }
                            
                            // For BattlEye a zero here means there were no deletable files, not
                            // that the folder was empty.
                            if (size > 0)
                            {
                                cacheDirs.Add(new CacheDirectoryInfo
                                {
                                    Path = cachePath,
                                    Name = displayName,
                                    Size = size
                                });
                                _logger.LogInformation("Added cache directory: {Name} ({Size} bytes)", cacheDirs.Last().Name, size);
                            }
                            else
                            {
                                _logger.LogDebug("Cache directory exists but is empty: {CachePath}", cachePath);
                            }
                        }
                    }
                }
            }
            
            // Step 2: Perform a depth-limited recursive search for any cache directories we might have missed
            _logger.LogDebug("Performing recursive search for cache directories in {ProfileRoot}", profileRoot);
            // The root is depth 0 and a call at depth 3 returns at once, so only the root, its
            // children and its grandchildren are tested. A cache folder at root\A\B\cache sits at
            // depth 3 and is found only by step 1. In practice this pass adds the root itself or a
            // direct child named like a cache folder.
            await ScanRecursivelyForCacheAsync(profileRoot, cacheDirs, profileType, cacheFolders, 0, 3, steamId64);
            
            // This is the size of the whole shared list, so it includes entries from earlier
            // locations, not just this root.
            var totalFound = cacheDirs.Count;
            _logger.LogInformation("Scan complete for {ProfileRoot}: Found {Count} cache directories", profileRoot, totalFound);
        }
        catch (Exception ex)
        {
            // Errors are logged per root, so a failure here does not stop the caller from scanning
            // the remaining locations.
            _logger.LogError(ex, "Error scanning profile directory for cache: {ProfileRoot}", profileRoot);
        }
    }

    /// <summary>
    /// Recursively searches for additional cache directories, up to the given maximum depth.
    /// </summary>
    private async Task ScanRecursivelyForCacheAsync(string directory, List<CacheDirectoryInfo> cacheDirs, 
        string profileType, string[] cacheFolders, int currentDepth, int maxDepth, ulong? steamId64 = null)
    {
        // Use a reasonable max depth to avoid infinite recursion or performance issues
        if (currentDepth >= maxDepth)
            return;

        try
        {
            // Covers a folder deleted between being listed by its parent and being visited.
            if (!Directory.Exists(directory))
                return;

            // Only the folder's own name is tested here, not its path.
            var dirName = Path.GetFileName(directory);
            
            // Check if current directory is a cache directory
            if (cacheFolders.Contains(dirName))
            {
                // Contains on the string array compares ordinally and with case, so "cache" or
                // "BattlEye" match but "CACHE" or "battleye" do not.
                long size;
                if (dirName.Equals("BattlEye", StringComparison.OrdinalIgnoreCase))
                {
                    size = await GetBattlEyeCleanableSizeAsync(directory);
                }
                else
                {
                    size = await GetDirectorySizeAsync(directory);
                }
                
                // Only add if we have cleanable content and it's not already in our list
                if (size > 0 && !cacheDirs.Any(c => c.Path.Equals(directory, StringComparison.OrdinalIgnoreCase)))
                {
                    // The label carries only the folder name, so two hits in different profiles
                    // both read, for example, "Vanilla Profiles Cache: cache" and differ only by
                    // Path.
                    var displayName = dirName.Equals("BattlEye", StringComparison.OrdinalIgnoreCase) 
                        ? $"{profileType} Cache: {dirName} (selective cleanup)"
                        : $"{profileType} Cache: {dirName}";
                    
                    cacheDirs.Add(new CacheDirectoryInfo
                    {
                        Path = directory,
                        Name = displayName,
                        Size = size
                    });
                    _logger.LogInformation("Found cache directory via recursive search: {Path} ({Size} bytes)", directory, size);
                }
            }
            
            // Recursively scan subdirectories for more cache directories
            var subdirectories = Directory.GetDirectories(directory);
            // Each child is visited one level deeper, and a failure inside one child's call is
            // caught there, so siblings are still scanned.
            foreach (var subdir in subdirectories)
            {
                await ScanRecursivelyForCacheAsync(subdir, cacheDirs, profileType, cacheFolders, currentDepth + 1, maxDepth);
            }
        }
        catch (Exception ex)
        {
            // Logged at debug level only, because denied or vanished folders are expected while
            // walking profile trees.
            _logger.LogDebug(ex, "Error in recursive scan at {Directory} (depth {Depth})", directory, currentDepth);
        }
    }

    /// <summary>
    /// Gets the size of cleanable files in BattlEye directory (excludes critical files).
    /// </summary>
    private async Task<long> GetBattlEyeCleanableSizeAsync(string battlEyePath)
    {
        // Classifies each file under the folder in a fixed order: a preserved extension wins, then
        // a delete pattern counts the file's bytes, and anything else is kept. Trace: "crash.log"
        // is counted, "report.log.txt" has extension ".txt" and is kept, and "data.bin" matches
        // neither list and is kept.
        var totalSize = 0L;
        
        try
        {
            if (!Directory.Exists(battlEyePath))
                return 0;

            // Files to preserve in BattlEye (critical for anti-cheat)
            var preserveExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".dll", ".exe", ".cfg", ".ini", ".txt"
            };
            
            // Files/patterns to delete (cleanable diagnostic/runtime files)
            var deletePatterns = new[]
            {
                "*.log", "*.tmp", "*.temp", "*.cache", "*.bak", "*.old"
            };

            await Task.Run(() =>
            {
                // Check files in the directory and all its subdirectories
                var allFiles = Directory.EnumerateFiles(battlEyePath, "*", SearchOption.AllDirectories);
                
                foreach (var file in allFiles)
                {
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        var extension = fileInfo.Extension;
                        var fileName = fileInfo.Name;
                        
                        // Check if we should preserve based on extension
                        if (preserveExtensions.Contains(extension))
                        {
                            _logger.LogDebug("Preserving BattlEye file: {FileName} (extension: {Extension})", fileName, extension);
                            continue;
                        }
                        
                        // Check if file matches cleanable patterns
                        var shouldDelete = deletePatterns.Any(pattern => MatchesPattern(fileName, pattern));
                        
                        if (shouldDelete)
                        {
                            // The suffix test ignores case, so "ERR.LOG" is counted as well.
                            totalSize += fileInfo.Length;
                            _logger.LogDebug("BattlEye file marked for deletion: {FileName} ({Size} bytes)", fileName, fileInfo.Length);
                        }
                        else
                        {
                            // For unknown files, be conservative - preserve them unless they match delete patterns
                            _logger.LogDebug("Preserving unknown BattlEye file: {FileName} (extension: {Extension})", fileName, extension);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Error processing BattlEye file: {File}", file);
                    }
                }
            });
        }
        catch (Exception ex)
        {
            // An enumeration error ends the walk, and the bytes counted up to that point are still
            // returned.
            _logger.LogWarning(ex, "Error calculating BattlEye cleanable size: {Path}", battlEyePath);
        }

        return totalSize;
    }
    
    /// <summary>
    /// Selectively cleans BattlEye directory, preserving critical anti-cheat files.
    /// </summary>
    private async Task<int> CleanBattlEyeSelectivelyAsync(string battlEyePath)
    {
        // Returns the number of files removed, not bytes, and ClearCacheAsync adds that number to
        // its own count. It uses the same keep-or-delete rules as GetBattlEyeCleanableSizeAsync,
        // so the files removed are the ones that were measured, unless the folder changed in
        // between.
        var deletedCount = 0;
        
        try
        {
            if (!Directory.Exists(battlEyePath))
                return 0;

            // Files to preserve in BattlEye (critical for anti-cheat)
            var preserveExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".dll", ".exe", ".cfg", ".ini", ".txt"
            };
            
            // Files/patterns to delete (cleanable diagnostic/runtime files)
            var deletePatterns = new[]
            {
                "*.log", "*.tmp", "*.temp", "*.cache", "*.bak", "*.old"
            };

            await Task.Run(() =>
            {
                // Process files in the directory and all its subdirectories
                var allFiles = Directory.EnumerateFiles(battlEyePath, "*", SearchOption.AllDirectories);
                
                foreach (var file in allFiles)
                {
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        var extension = fileInfo.Extension;
                        var fileName = fileInfo.Name;
                        
                        // Check if we should preserve based on extension
                        if (preserveExtensions.Contains(extension))
                        {
                            _logger.LogDebug("Preserving BattlEye file: {FileName}", fileName);
                            continue;
                        }
                        
                        // Check if file matches cleanable patterns
                        var shouldDelete = deletePatterns.Any(pattern => MatchesPattern(fileName, pattern));
                        
                        if (shouldDelete)
                        {
                            // A locked or read-only file makes File.Delete throw. The catch below
                            // logs it, the file stays and the count is not raised.
                            File.Delete(file);
                            deletedCount++;
                            _logger.LogInformation("Deleted BattlEye file: {FileName} ({Size} bytes)", fileName, fileInfo.Length);
                        }
                        else
                        {
                            // For unknown files, be conservative - preserve them unless they match delete patterns
                            _logger.LogDebug("Preserving unknown BattlEye file: {FileName} (extension: {Extension})", fileName, extension);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A per-file failure is logged and the loop goes on, so one locked log
                        // does not stop the rest of the folder from being cleaned.
                        _logger.LogWarning(ex, "Error deleting BattlEye file: {File}", file);
                    }
                }
            });
        }
        catch (Exception ex)
        {
            // Reached only when enumeration fails. Files deleted before that point are still
            // counted.
            _logger.LogWarning(ex, "Error cleaning BattlEye directory: {Path}", battlEyePath);
        }

        return deletedCount;
    }
    
    /// <summary>
    /// Simple pattern matching for file deletion (supports * wildcard).
    /// </summary>
    private static bool MatchesPattern(string fileName, string pattern)
    {
        if (pattern == "*")
            return true;
            
        if (!pattern.Contains('*'))
            return string.Equals(fileName, pattern, StringComparison.OrdinalIgnoreCase);
            
        // Simple wildcard matching
        if (pattern.StartsWith("*"))
        {
            // Everything after the leading asterisk is the suffix, including the dot, so "*.log"
            // does not match a file named "catalog".
            var suffix = pattern.Substring(1);
            return fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
        }
        
        if (pattern.EndsWith("*"))
        {
            var prefix = pattern.Substring(0, pattern.Length - 1);
            return fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
        
        return false;
    }
}

/// <summary>
/// Path is the key used by every duplicate check, and Name is the display label. Size is in bytes,
/// and for BattlEye entries it holds only the deletable bytes, not the folder's full size.
/// </summary>
public class CacheDirectoryInfo
{
    public string Path { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public long Size { get; set; }
    /// <summary>
    /// Worked out again on each read from the current Size, so it stays correct if Size is changed.
    /// </summary>
    public string SizeFormatted => FormatBytes(Size);

    /// <summary>
    /// Uses 1024-based units and picks the largest unit the value reaches. The "0.##" format rounds
    /// to two decimals, drops trailing zeros and uses the current culture's decimal separator.
    /// Examples: 1536 gives "1.5 KB", 1048576 gives "1 MB", 1023 gives "1023 B", and zero or
    /// negative values fall to the byte branch.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const long gb = 1024L * 1024L * 1024L;
        const long mb = 1024L * 1024L;
        const long kb = 1024L;
        
        if (bytes >= gb)
            return $"{bytes / (double)gb:0.##} GB";
        if (bytes >= mb)
            return $"{bytes / (double)mb:0.##} MB";
        if (bytes >= kb)
            return $"{bytes / (double)kb:0.##} KB";
        return $"{bytes} B";
    }
}
