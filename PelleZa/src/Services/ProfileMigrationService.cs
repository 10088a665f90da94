/*
 * Moves the legacy game profile folder from Documents into the app's profile root once, guarded by
 * a stored settings flag. MigrateProfilesToAppDataIfNeededAsync drives every step in order. It
 * checks the flag, then moves or merges the Documents folder into the primary account's default
 * profile, or into a Legacy folder when no account exists. It then rewrites every stored profile
 * path to its normalized form, sets the flag, and clears the game cache only when something
 * actually moved. Move and cache errors are logged rather than thrown, so a failed move still lets
 * paths be normalized and the flag be set.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Database;
using PelleZa.Data.Entities;

namespace PelleZa.Services;

/// <summary>
/// Migra perfis antigos em Documents\DayZ para a raiz unica do AppData.
/// </summary>
public class ProfileMigrationService
{
    /// <summary>
    /// The value "true" in any letter case marks the migration as done; any other value, including
    /// the "false" default used when the key is missing, lets it run.
    /// </summary>
    private const string MigrationFlagKey = "Profiles.Migration.AppDataCompleted";

    private readonly ILogger<ProfileMigrationService> _logger;
    private readonly SettingsService _settingsService;
    private readonly IDatabaseContextRunner _databaseRunner;
    private readonly DayZCacheCleanupService _cacheCleanupService;

    public ProfileMigrationService(
        ILogger<ProfileMigrationService> logger,
        SettingsService settingsService,
        IDatabaseContextRunner databaseRunner,
        DayZCacheCleanupService cacheCleanupService)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _databaseRunner = databaseRunner ?? throw new ArgumentNullException(nameof(databaseRunner));
        _cacheCleanupService = cacheCleanupService ?? throw new ArgumentNullException(nameof(cacheCleanupService));
    }

    /// <summary>
    /// The flag is written only after paths are normalized, so an exception there, caught below,
    /// leaves the flag unset and the whole run repeats on the next call. The cache clean runs after
    /// the flag, so its failure never causes a repeat.
    /// </summary>
    public async Task MigrateProfilesToAppDataIfNeededAsync()
    {
        try
        {
            var alreadyDone = await _settingsService.GetSettingAsync(MigrationFlagKey, "false");
            if (alreadyDone.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Creates the profile root so the move has a parent; CreateDirectory does nothing when
            // the folder already exists.
            Directory.CreateDirectory(ProfilePaths.ProfilesRoot);

            var documentsDayZ = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "DayZ");

            var documentsMoved = false;
            if (Directory.Exists(documentsDayZ))
            {
                documentsMoved = await TryMigrateDocumentsProfilesAsync(documentsDayZ);
            }

            // Runs even when nothing was moved, so stored paths that still point into Documents
            // are rewritten either way.
            await NormalizeProfileDefaultsAsync(documentsDayZ);

            await _settingsService.SetSettingAsync(
                MigrationFlagKey,
                "true",
                "Profiles migrated to AppData root");

            // A run with no legacy folder, or one that moved nothing, skips the cache clean.
            if (documentsMoved)
            {
                await RunSilentFixBugsAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Profile migration failed");
        }
    }

    /// <summary>
    /// Returns true only if at least one entry moved. Any exception, including one from the account
    /// lookup, is logged and yields false, so the caller still normalizes paths and sets the flag.
    /// </summary>
    private async Task<bool> TryMigrateDocumentsProfilesAsync(string documentsDayZ)
    {
        try
        {
            var primarySteamId = await GetPrimarySteamIdAsync();
            string targetDir;

            if (primarySteamId.HasValue)
            {
                var targetFull = ProfilePaths.GetDefaultProfileFull(primarySteamId.Value);
                return await MoveDirectoryToTargetAsync(documentsDayZ, targetFull);
            }

            // With no account at all, profiles go to a fixed subfolder under ProfilesRoot\Legacy.
            var fallbackDir = Path.Combine(ProfilePaths.ProfilesRoot, "Legacy");
            Directory.CreateDirectory(fallbackDir);
            targetDir = Path.Combine(fallbackDir, "Documents-DayZ");
            return await MoveDirectoryToTargetAsync(documentsDayZ, targetDir);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to migrate Documents\\DayZ profiles");
            return false;
        }
    }

    /// <summary>
    /// When the target is absent, moves the whole source in one rename. Otherwise it merges entry
    /// by entry, with source files overwriting target files of the same name, and then deletes the
    /// source. Returns false for a missing source, for an empty source merged into an existing
    /// target, or on any error.
    /// </summary>
    private async Task<bool> MoveDirectoryToTargetAsync(string sourceDir, string targetDir)
    {
        if (!Directory.Exists(sourceDir))
        {
            return false;
        }

        try
        {
            // Directory.Move needs the target's parent to exist but fails if the target itself
            // exists, so only the parent is created here.
            var parent = Path.GetDirectoryName(targetDir);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                Directory.CreateDirectory(parent);
            }

            if (!Directory.Exists(targetDir))
            {
                Directory.Move(sourceDir, targetDir);
                _logger.LogInformation("Moved profiles from {Source} to {Target}", sourceDir, targetDir);
                return true;
            }

            var moved = false;
            // Only top-level entries are visited; a colliding subfolder is merged recursively by
            // CopyDirectoryContents and then deleted. Example: source Default\a.cfg and target
            // Default\b.cfg leave the target with both files.
            foreach (var entry in Directory.GetFileSystemEntries(sourceDir))
            {
                var name = Path.GetFileName(entry);
                var targetEntry = Path.Combine(targetDir, name);

                if (Directory.Exists(entry))
                {
                    if (!Directory.Exists(targetEntry))
                    {
                        Directory.Move(entry, targetEntry);
                        moved = true;
                    }
                    else
                    {
                        CopyDirectoryContents(entry, targetEntry);
                        Directory.Delete(entry, true);
                        moved = true;
                    }
                }
                else if (File.Exists(entry))
                {
                    File.Copy(entry, targetEntry, overwrite: true);
                    File.Delete(entry);
                    moved = true;
                }
            }

            // Recursive delete removes the emptied source along with anything the loop did not
            // handle.
            if (Directory.Exists(sourceDir))
            {
                Directory.Delete(sourceDir, true);
            }

            if (moved)
            {
                _logger.LogInformation("Merged profiles from {Source} into {Target}", sourceDir, targetDir);
            }

            return moved;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to move profiles from {Source} to {Target}", sourceDir, targetDir);
            return false;
        }
    }

    /// <summary>
    /// Recreates the whole folder tree first, including empty folders, then copies every file with
    /// overwrite. Files that exist only in targetDir are kept. Relative paths keep the layout:
    /// sourceDir\x\y.cfg lands at targetDir\x\y.cfg.
    /// </summary>
    private static void CopyDirectoryContents(string sourceDir, string targetDir)
    {
        Directory.CreateDirectory(targetDir);

        foreach (var dir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, dir);
            Directory.CreateDirectory(Path.Combine(targetDir, relative));
        }

        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, file);
            var target = Path.Combine(targetDir, relative);
            File.Copy(file, target, overwrite: true);
        }
    }

    /// <summary>
    /// Loads all profiles with their accounts in one context and saves once, only if any path
    /// changed; profiles without an account are left untouched.
    /// </summary>
    private async Task NormalizeProfileDefaultsAsync(string documentsDayZ)
    {
        await _databaseRunner.ExecuteAsync(async db =>
        {
            var profiles = await db.SteamAccountProfiles
                .Include(p => p.SteamAccount)
                .ToListAsync();

            var now = DateTime.UtcNow;
            var changed = false;

            foreach (var profile in profiles)
            {
                var account = profile.SteamAccount;
                if (account == null)
                {
                    continue;
                }

                var normalized = NormalizeProfilePath(profile.DefaultProfilePath, account.SteamId, documentsDayZ);
                // The comparison ignores case, so a path that differs only in letter case is not
                // rewritten and keeps its UpdatedAt.
                if (!string.Equals(profile.DefaultProfilePath, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    profile.DefaultProfilePath = normalized;
                    profile.UpdatedAt = now;
                    changed = true;
                }
            }

            if (changed)
            {
                await db.SaveChangesAsync();
            }
        });
    }

    /// <summary>
    /// Chooses the path to store. An empty path, or an absolute path equal to or inside the old
    /// Documents folder, becomes the account's default relative path. An absolute path inside ProfilesRoot
    /// becomes relative to it. Anything else, including any relative path, is kept. Example:
    /// ProfilesRoot\123\Custom becomes 123\Custom.
    /// </summary>
    private static string NormalizeProfilePath(string profilePath, ulong steamId, string documentsDayZ)
    {
        var relativeDefault = ProfilePaths.GetDefaultProfileRelative(steamId);

        if (string.IsNullOrWhiteSpace(profilePath))
        {
            return relativeDefault;
        }

        if (Path.IsPathRooted(profilePath))
        {
            if (!string.IsNullOrWhiteSpace(documentsDayZ)
                && (IsUnderPath(profilePath, documentsDayZ)
                    || string.Equals(
                        Path.GetFullPath(profilePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                        Path.GetFullPath(documentsDayZ).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                        StringComparison.OrdinalIgnoreCase)))
            {
                return relativeDefault;
            }

            if (IsUnderPath(profilePath, ProfilePaths.ProfilesRoot))
            {
                return Path.GetRelativePath(ProfilePaths.ProfilesRoot, profilePath);
            }

            return profilePath;
        }

        return profilePath;
    }

    private static bool IsUnderPath(string path, string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        // A separator is appended to the root so that a sibling sharing its prefix does not match.
        // Root C:\A\Game accepts C:\A\Game\x but not C:\A\Game2, and not the root itself.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Active accounts come first, then the most recently updated. The whole ordered list is loaded
    /// and its first entry taken; the result is null when there are no accounts.
    /// </summary>
    private async Task<ulong?> GetPrimarySteamIdAsync()
    {
        return await _databaseRunner.ExecuteAsync(async db =>
        {
            var account = (await db.SteamAccounts
                .OrderByDescending(a => a.IsActive)
                .ThenByDescending(a => a.UpdatedAt)
                .ToListAsync())
                .FirstOrDefault();

            return account?.SteamId;
        });
    }

    /// <summary>
    /// Clears every cache directory the cleanup service reports and returns early when there are
    /// none. A warning with the error count is logged when any deletion failed, and exceptions are
    /// logged, never thrown.
    /// </summary>
    private async Task RunSilentFixBugsAsync()
    {
        try
        {
            var caches = await _cacheCleanupService.GetCacheDirectoriesAsync();
            if (caches.Count == 0)
            {
                return;
            }

            var paths = caches.Select(c => c.Path).ToList();
            var (count, errors) = await _cacheCleanupService.ClearCacheAsync(paths);

            if (errors.Count > 0)
            {
                _logger.LogWarning("Silent Fix Bugs completed with {ErrorCount} errors", errors.Count);
            }
            else
            {
                _logger.LogInformation("Silent Fix Bugs completed (deleted {Count} cache directories)", count);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Silent Fix Bugs failed");
        }
    }
}
