/*
 * Links each mod a launch needs into a junction folder under names built from the mod's workshop
 * name, then returns the folder paths to pass to the game. The three public entry points are a
 * server launch with fresh links, a server launch reusing links, and a local launch from an
 * ordered list. Each reads mod records through a fresh database context, turns every record into a
 * link path and a real target, and collects both into a mirror list. For server mods the real
 * target passes through ResolveJunctionTargetAsync, which may swap the installed folder for a
 * backup whose hash matches the server. BuildShortPathMirror then relinks every target under a
 * folder at the drive root and returns those shorter paths, or the long junction paths when that
 * cannot be done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;

namespace PelleZa.Services.Launcher;

public class ModJunctionManager
{
    /// <summary>
    /// Folder created directly under the drive root of the junction base path, e.g. base
    /// D:\Games\X\!Workshop gives D:\ZMB; every launch on that drive shares it, so it holds only
    /// the links of the latest launch.
    /// </summary>
    public const string ShortRootName = "ZMB";

    private readonly ILogger<ModJunctionManager> _logger;
    private readonly IDbContextFactory<WelvarenDbContext> _contextFactory;
    private readonly ModBackupManager _backupManager;
    /// <summary>
    /// Optional; when null, known-exception lookup and recording are skipped, but an up-to-date mod
    /// with a mismatched hash is still allowed to launch.
    /// </summary>
    private readonly ServerModHashExceptionService? _hashExceptionService;

    /// <summary>
    /// Logger, context factory and backup manager are required and throw ArgumentNullException when
    /// null.
    /// </summary>
    public ModJunctionManager(
        ILogger<ModJunctionManager> logger,
        IDbContextFactory<WelvarenDbContext> contextFactory,
        ModBackupManager backupManager,
        ServerModHashExceptionService? hashExceptionService = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _backupManager = backupManager ?? throw new ArgumentNullException(nameof(backupManager));
        _hashExceptionService = hashExceptionService;
    }

    /// <summary>
    /// Removes links in the junction folder that do not belong to the given server, so mods of a
    /// previously launched server do not stay beside this server's mods. A null, empty or
    /// nonexistent base path is treated as nothing to clean.
    /// </summary>
    public async Task CleanupServerJunctionsAsync(string junctionBasePath, Server server, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(junctionBasePath) || !Directory.Exists(junctionBasePath))
        {
            return;
        }

        _logger.LogDebug("Cleaning up junctions for server: {ServerName}", server.Name);

        try
        {
            using var context = _contextFactory.CreateDbContext();
            var serverMods = await context.ServerMods
                .Where(sm => sm.ServerId == server.Id)
                .ToListAsync(cancellationToken);

            // Expected names are rebuilt the same way the create methods build them, '@' plus
            // MakeSafeFolderName of the workshop name; if the two rules ever differ, valid links
            // are deleted here. Server mods that are not installed produce no name, which does no
            // harm because they have no link.
            var serverWorkshopIds = serverMods.Select(sm => sm.WorkshopId).ToList();
            var serverJunctionNames = (await context.InstalledMods
                .Where(im => serverWorkshopIds.Contains(im.WorkshopId))
                .ToListAsync(cancellationToken))
                .Select(im => "@" + MakeSafeFolderName(im.SteamName ?? string.Empty, im.WorkshopId))
                .ToHashSet();

            var existingJunctions = Directory.GetDirectories(junctionBasePath);

            foreach (var junctionPath in existingJunctions)
            {
                var folderName = Path.GetFileName(junctionPath);
                // The comparison is exact and case-sensitive, since the HashSet uses the default
                // string comparer.
                if (serverJunctionNames.Contains(folderName))
                {
                    continue;
                }

                try
                {
                    // Only links are removed; a real directory is logged and left alone so no mod
                    // content is deleted. A failure on one entry is logged and the scan continues,
                    // while failures outside the loop, such as the database query, are logged and
                    // rethrown.
                    if (JunctionUtils.IsJunction(junctionPath))
                    {
                        JunctionUtils.DeleteJunction(junctionPath);
                        continue;
                    }

                    _logger.LogWarning("Skipping cleanup of '{JunctionPath}': it is a real directory, not a junction. Remove it manually if it should not be there.", junctionPath);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete old junction: {JunctionPath}", junctionPath);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during junction cleanup for server: {ServerName}", server.Name);
            throw;
        }
    }

    /// <summary>
    /// Builds a fresh link for every server mod in load order and returns the paths to pass to the
    /// game. A mod without an installation path either stops the launch with
    /// ModNotInstalledException or, when skipMissingMods is true, is left out of both the links and
    /// the returned list.
    /// </summary>
    public async Task<List<string>> CreateModJunctionsAsync(string junctionBasePath, Server server, bool skipMissingMods = false, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Creating mod junctions for server: {ServerName} (skipMissingMods: {SkipMissing})",
            server.Name, skipMissingMods);

        var modPaths = new List<string>();
        var mirror = new List<MirrorEntry>();

        EnsureJunctionRootExists(junctionBasePath);

        // Under Wine links are not made one at a time; each link and target pair is collected and
        // created in one batch after the loop.
        var isWine = PelleZa.Shared.WineHost.IsWine;
        var winePairs = new List<(string Link, string Target)>();

        using var context = _contextFactory.CreateDbContext();
        // Sorting by Id after LoadOrder keeps mods with equal load order in a stable order between
        // launches, which matters because the returned list is the order the game loads them in.
        var serverMods = await context.ServerMods
            .Where(sm => sm.ServerId == server.Id)
            .OrderBy(sm => sm.LoadOrder)
            .ThenBy(sm => sm.Id)
            .ToListAsync(cancellationToken);

        foreach (var serverMod in serverMods)
        {
            var installedMod = await context.InstalledMods
                .FirstOrDefaultAsync(im => im.WorkshopId == serverMod.WorkshopId, cancellationToken);

            if (installedMod?.InstallationPath == null)
            {
                if (skipMissingMods)
                {
                    _logger.LogWarning("Mod '{ModName}' (Workshop ID: {WorkshopId}) is not installed locally. Skipping junction creation and command line parameter as requested.", serverMod.Name, serverMod.WorkshopId);
                    continue;
                }
                throw new ModNotInstalledException($"Mod '{serverMod.Name}' is not installed locally.");
            }

            var safeName = MakeSafeFolderName(installedMod.SteamName ?? string.Empty, serverMod.WorkshopId);
            var junctionPath = Path.Combine(junctionBasePath, $"@{safeName}");
            var targetPath = installedMod.InstallationPath;

            try
            {
                // The link target may differ from the installed folder: when the installed files'
                // hash does not match the server's, a matching backup folder can be used instead.
                // The mod counts as up to date when it has no pending update.
                var launchTargetPath = await ResolveJunctionTargetAsync(
                    targetPath,
                    serverMod.WorkshopId,
                    serverMod.ModHash,
                    !installedMod.HasUpdate,
                    server.Id,
                    cancellationToken);

                if (isWine)
                    winePairs.Add((junctionPath, launchTargetPath));
                else
                    JunctionUtils.CreateJunction(junctionPath, launchTargetPath);
                modPaths.Add(junctionPath);
                // The mirror records the resolved target rather than the junction, so the
                // short-path link points straight at the same content, backup included.
                mirror.Add(new MirrorEntry($"@{safeName}", launchTargetPath));
            }
            catch (LauncherException ex)
            {
                // Errors that are already LauncherException are logged and rethrown with their
                // type unchanged.
                _logger.LogError(ex, "Cannot create junction for mod '{ModName}': {JunctionPath} -> {TargetPath}",
                    serverMod.Name, junctionPath, targetPath);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create junction for mod '{ModName}': {JunctionPath} -> {TargetPath}",
                    serverMod.Name, junctionPath, targetPath);
                // Any other error, such as a file system failure while linking, is wrapped in
                // JunctionCreationException with the original kept as the inner exception.
                throw new JunctionCreationException($"Failed to create junction for mod '{serverMod.Name}': {ex.Message}", ex);
            }
        }

        if (isWine && winePairs.Count > 0)
        {
            // The batch reports how many links it made, and any shortfall fails the whole launch:
            // 18 of 20 throws rather than starting the game with a partial mod set.
            var linkedCount = await PelleZa.Shared.WineNative.CreateSymlinksBatchAsync(winePairs, cancellationToken);
            if (linkedCount < winePairs.Count)
                throw new JunctionCreationException($"Only {linkedCount} of {winePairs.Count} mod symlinks could be created under Wine for server '{server.Name}'.");
        }

        _logger.LogDebug("Created {ModCount} mod junctions for server: {ServerName}", modPaths.Count, server.Name);
        // Under Wine the mirror step hands back these long paths unchanged.
        return BuildShortPathMirror(junctionBasePath, mirror, modPaths);
    }

    /// <summary>
    /// Reuses links made earlier, checks that each one still points at the right folder, relinks it
    /// when it does not, and returns the paths in load order. It does not hash every mod: the
    /// stored hash of the installed mod is compared with the server's, and only a nonzero server
    /// hash that differs triggers full resolution.
    /// </summary>
    public async Task<List<string>> GetModPathsFromExistingJunctionsAsync(string junctionBasePath, Server server, bool skipMissingMods = false, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Getting mod paths from existing junctions for server: {ServerName}", server.Name);

        var modPaths = new List<string>();
        var mirror = new List<MirrorEntry>();

        if (!Directory.Exists(junctionBasePath))
        {
            _logger.LogWarning("!Workshop directory does not exist, no junctions available");
            // The folder is recreated so the links below are made again instead of returning no
            // mod paths.
            EnsureJunctionRootExists(junctionBasePath);
        }

        using var context = _contextFactory.CreateDbContext();
        var serverMods = await context.ServerMods
            .Where(sm => sm.ServerId == server.Id)
            .OrderBy(sm => sm.LoadOrder)
            .ThenBy(sm => sm.Id)
            .ToListAsync(cancellationToken);

        foreach (var serverMod in serverMods)
        {
            var installedMod = await context.InstalledMods
                .FirstOrDefaultAsync(im => im.WorkshopId == serverMod.WorkshopId, cancellationToken);

            if (installedMod?.InstallationPath == null)
            {
                if (skipMissingMods)
                {
                    _logger.LogWarning("Mod '{ModName}' (Workshop ID: {WorkshopId}) is not installed locally. Skipping as requested.", serverMod.Name, serverMod.WorkshopId);
                    continue;
                }
                throw new ModNotInstalledException($"Mod '{serverMod.Name}' is not installed locally.");
            }

            var targetPath = installedMod.InstallationPath;
            // Example: a server hash of 0 means no requirement, so the installed folder is used; a
            // server hash of A1B2C3D4 with a stored hash of A1B2C3D4 also skips resolution. Any
            // other stored hash runs ResolveJunctionTargetAsync, which may return a backup path or
            // throw.
            if (serverMod.ModHash != 0 && installedMod.ModHash != serverMod.ModHash)
                targetPath = await ResolveJunctionTargetAsync(installedMod.InstallationPath, serverMod.WorkshopId, serverMod.ModHash, !installedMod.HasUpdate, server.Id, cancellationToken);

            var safeName = MakeSafeFolderName(installedMod.SteamName ?? string.Empty, installedMod.WorkshopId);
            var junctionPath = Path.Combine(junctionBasePath, $"@{safeName}");

            // A link that is absent, is not a junction, or aims elsewhere (for example at a backup
            // chosen for another server) is created toward the resolved target. The base folder
            // may have been removed since the last launch, so it is recreated first.
            if (!PointsAtMod(junctionPath, targetPath))
            {
                EnsureJunctionRootExists(junctionBasePath);
                JunctionUtils.CreateJunction(junctionPath, targetPath);
                _logger.LogInformation("Repointed junction '@{SafeName}' -> {Target} for server '{Server}' (Workshop ID {WorkshopId})", safeName, targetPath, server.Name, serverMod.WorkshopId);
            }

            modPaths.Add(junctionPath);
            mirror.Add(new MirrorEntry($"@{safeName}", targetPath));
        }

        _logger.LogInformation("Found {ModCount} mod paths from existing junctions for server: {ServerName}", modPaths.Count, server.Name);
        return BuildShortPathMirror(junctionBasePath, mirror, modPaths);
    }

    /// <summary>
    /// Builds links for an ordered list of local and workshop mods with no server hash check. Local
    /// mods always get a new link toward their own folder; workshop mods reuse an existing link
    /// when one can be found and get a new one otherwise.
    /// </summary>
    public async Task<List<string>> GetOrCreateJunctionsForLocalLaunchAsync(string junctionBasePath, IReadOnlyList<LaunchModEntry> orderedMods, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Getting mod paths from existing junctions for local launch");

        var modPaths = new List<string>();
        var mirror = new List<MirrorEntry>();

        EnsureJunctionRootExists(junctionBasePath);

        using var context = _contextFactory.CreateDbContext();
        var seenWorkshopIds = new HashSet<long>();

        foreach (var entry in orderedMods)
        {
            if (entry.IsLocal)
            {
                // A local mod whose folder is absent stops the whole launch rather than being
                // skipped.
                if (string.IsNullOrWhiteSpace(entry.LocalModPath) || !Directory.Exists(entry.LocalModPath))
                    throw new DirectoryNotFoundException($"Local mod directory not found: {entry.LocalModPath}");

                // The display name, or the folder's own name when none is given, becomes the link
                // name; id 0 is used only when that name is blank, giving '@0'. Local entries are
                // not deduplicated, so two entries with the same name map to the same link path.
                var safeName = MakeSafeFolderName(entry.DisplayName ?? Path.GetFileName(entry.LocalModPath), 0);
                var junctionPath = Path.Combine(junctionBasePath, $"@{safeName}");

                _logger.LogInformation("Creating junction for local mod '{DisplayName}': {JunctionPath} -> {LocalPath}", entry.DisplayName, junctionPath, entry.LocalModPath);
                JunctionUtils.CreateJunction(junctionPath, entry.LocalModPath);
                modPaths.Add(junctionPath);
                mirror.Add(new MirrorEntry($"@{safeName}", entry.LocalModPath));
                continue;
            }

            // Entries without a positive workshop id are dropped silently, and a repeated workshop
            // id keeps only its first position in the order.
            if (entry.WorkshopId <= 0 || !seenWorkshopIds.Add(entry.WorkshopId))
                continue;

            var installed = await context.InstalledMods.AsNoTracking().FirstOrDefaultAsync(m => m.WorkshopId == entry.WorkshopId, cancellationToken);
            // A workshop mod that is recorded as installed but whose folder no longer exists also
            // throws here.
            if (installed == null || string.IsNullOrWhiteSpace(installed.InstallationPath) || !Directory.Exists(installed.InstallationPath))
                throw new ModNotInstalledException($"Workshop mod {entry.WorkshopId} is not installed locally.");

            var workshopSafeName = MakeSafeFolderName(installed.SteamName ?? string.Empty, entry.WorkshopId);
            var workshopJunctionPath = Path.Combine(junctionBasePath, $"@{workshopSafeName}");

            // The expected name may not match when a link was made under an earlier workshop name.
            // In that case the folder is searched for a link with the id in its name or a link
            // aimed at the installation folder.
            if (!Directory.Exists(workshopJunctionPath) || !JunctionUtils.IsJunction(workshopJunctionPath))
            {
                var foundJunction = await FindJunctionByWorkshopIdAsync(junctionBasePath, entry.WorkshopId, cancellationToken);
                if (foundJunction != null)
                    workshopJunctionPath = foundJunction;
            }

            if (!string.IsNullOrEmpty(workshopJunctionPath) && Directory.Exists(workshopJunctionPath) && JunctionUtils.IsJunction(workshopJunctionPath))
            {
                modPaths.Add(workshopJunctionPath);
                // The mirror uses the existing link's target, which may be a backup set up by a
                // server launch; when the target cannot be read, the installation folder is used
                // instead.
                var existingTarget = TryGetJunctionTarget(workshopJunctionPath) ?? installed.InstallationPath;
                mirror.Add(new MirrorEntry(Path.GetFileName(workshopJunctionPath), existingTarget));
                _logger.LogDebug("Found existing junction for mod {WorkshopId}: {JunctionPath}", entry.WorkshopId, workshopJunctionPath);
            }
            else
            {
                // The path is rebuilt from the expected name so that a newly created link always
                // gets the standard name.
                workshopJunctionPath = Path.Combine(junctionBasePath, $"@{workshopSafeName}");
                _logger.LogInformation("Junction not found for mod {WorkshopId}, creating: {JunctionPath}", entry.WorkshopId, workshopJunctionPath);
                JunctionUtils.CreateJunction(workshopJunctionPath, installed.InstallationPath);
                modPaths.Add(workshopJunctionPath);
                mirror.Add(new MirrorEntry($"@{workshopSafeName}", installed.InstallationPath));
                _logger.LogDebug("Created junction for mod {WorkshopId}: {JunctionPath}", entry.WorkshopId, workshopJunctionPath);
            }
        }

        _logger.LogInformation("Found {ModCount} mod paths from existing junctions for local launch", modPaths.Count);
        return BuildShortPathMirror(junctionBasePath, mirror, modPaths);
    }

    /// <summary>
    /// Decides which folder a server mod's link should point at. No workshop id or a zero required
    /// hash means no check and the installed folder; otherwise the folder is hashed, and a match
    /// returns it. On a mismatch it tries, in turn, a known exception for this server, a backup
    /// with the required hash, and finally acceptance when the mod has no pending update. Only a
    /// mismatched mod with a pending update and no usable backup throws ModHashMismatchException.
    /// </summary>
    private async Task<string> ResolveJunctionTargetAsync(
        string targetPath,
        long workshopId,
        uint requiredModHash,
        bool modIsUpToDateWithSteam,
        int serverId,
        CancellationToken cancellationToken)
    {
        if (workshopId <= 0 || requiredModHash == 0)
            return targetPath;

        uint currentModHash;
        try
        {
            currentModHash = await ModHashCalculator.CalculateModHashAsync(targetPath, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unchanged; any other hashing failure becomes
            // ModVerificationException, so callers see a verification error instead of a raw IO
            // error.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to calculate hash for mod {WorkshopId} at {TargetPath}", workshopId, targetPath);
            throw new ModVerificationException($"Could not verify integrity of mod (Workshop ID: {workshopId}) at '{targetPath}': {ex.Message}", ex);
        }

        if (currentModHash == requiredModHash)
            return targetPath;

        // X8 prints each 32-bit hash as eight hex digits, e.g. 0000BEEF for 48879.
        _logger.LogWarning("Mod hash mismatch for Workshop ID {WorkshopId}: Current={Current:X8}, Required={Required:X8}", workshopId, currentModHash, requiredModHash);

        // A computed hash of 0 is never looked up as a known exception, and the lookup also needs
        // a positive server id.
        if (_hashExceptionService != null && serverId > 0 && currentModHash > 0)
        {
            if (await _hashExceptionService.IsKnownExceptionAsync(serverId, workshopId, requiredModHash, currentModHash))
            {
                _logger.LogDebug("Hash mismatch for Workshop ID {WorkshopId} is a known server bug exception; launching with installed mod", workshopId);
                return targetPath;
            }
        }

        var backup = await _backupManager.FindBackupByHashAsync(workshopId, requiredModHash);
        // A backup record whose folder no longer exists is ignored and the method falls through to
        // the next check.
        if (backup != null && Directory.Exists(backup.BackupPath))
        {
            _logger.LogInformation("Using backup for Workshop ID {WorkshopId}: {BackupPath}", workshopId, backup.BackupPath);
            return backup.BackupPath;
        }

        // Example: required 11111111, installed 22222222, no backup and no pending update: the
        // pair is recorded for this server and the installed folder is returned. A failure to
        // record it is only logged, and the launch still goes ahead.
        if (modIsUpToDateWithSteam && currentModHash > 0)
        {
            if (_hashExceptionService != null && serverId > 0)
            {
                try
                {
                    await _hashExceptionService.RecordExceptionAsync(serverId, workshopId, requiredModHash, currentModHash);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to record hash exception for Workshop ID {WorkshopId}", workshopId);
                }
            }

            _logger.LogWarning("Mod hash mismatch for Workshop ID {WorkshopId} but mod is up-to-date with Steam and no backup found. Recording as server bug exception and allowing launch.", workshopId);
            return targetPath;
        }

        throw new ModHashMismatchException(
            $"Mod hash mismatch for Workshop ID {workshopId}: " +
            $"Current mod hash is {currentModHash:X8}, but server requires {requiredModHash:X8}. " +
            $"No compatible backup found and mod has an update available. Please update the mod before launching.");
    }

    /// <summary>
    /// Looks for any link in the folder that belongs to a workshop id: first by a folder name
    /// containing a hyphen followed by the id, then by comparing the link's target with the
    /// installation folder, both case-insensitively. The first match in directory order wins; a
    /// missing folder, a missing install record or any error gives null.
    /// </summary>
    private async Task<string?> FindJunctionByWorkshopIdAsync(string junctionBasePath, long workshopId, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(junctionBasePath))
            return null;

        try
        {
            using var context = _contextFactory.CreateDbContext();
            var mod = await context.InstalledMods.AsNoTracking().FirstOrDefaultAsync(m => m.WorkshopId == workshopId, cancellationToken);
            if (mod == null || string.IsNullOrWhiteSpace(mod.InstallationPath))
                return null;

            // Both sides go through GetFullPath so that relative or differently written paths
            // compare equal.
            var modTarget = Path.GetFullPath(mod.InstallationPath);
            var junctionDirs = Directory.GetDirectories(junctionBasePath);
            foreach (var junctionPath in junctionDirs)
            {
                if (!JunctionUtils.IsJunction(junctionPath))
                    continue;

                var folderName = Path.GetFileName(junctionPath);
                if (System.Text.RegularExpressions.Regex.IsMatch(folderName, $"-{workshopId}(?!\\d)"))
                    return junctionPath;

                try
                {
                    var target = JunctionUtils.GetJunctionTarget(junctionPath);
                    if (!string.IsNullOrEmpty(target))
                    {
                        var normalizedTarget = Path.GetFullPath(target);
                        if (string.Equals(normalizedTarget, modTarget, StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.LogDebug("Found junction by target path match: {JunctionPath} -> {TargetPath} (Workshop ID: {WorkshopId})", junctionPath, normalizedTarget, workshopId);
                            return junctionPath;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An unreadable link only skips that entry; the scan goes on.
                    _logger.LogDebug(ex, "Could not read junction target for {JunctionPath}; continuing scan", junctionPath);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error finding junction by Workshop ID {WorkshopId}", workshopId);
        }

        return null;
    }

    /// <summary>
    /// Relinks each mod under the short root and returns those paths in the same order as the
    /// input. It falls back to the long junction paths when there are no mods, under Wine, when no
    /// drive root can be found, or when any step throws.
    /// </summary>
    private List<string> BuildShortPathMirror(string junctionBasePath, List<MirrorEntry> entries, List<string> workshopPaths)
    {
        if (entries.Count == 0)
            return workshopPaths;

        if (PelleZa.Shared.WineHost.IsWine)
            return workshopPaths;

        var shortRoot = GetShortRootPath(junctionBasePath);
        if (shortRoot == null)
            return workshopPaths;

        try
        {
            Directory.CreateDirectory(shortRoot);
            // Names compare case-insensitively here, matching Windows file names.
            var desired = entries.Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Links left from an earlier launch are removed first so the short root holds only
            // this launch's mods; real directories and links that cannot be deleted stay.
            foreach (var existing in Directory.GetDirectories(shortRoot))
            {
                if (desired.Contains(Path.GetFileName(existing)))
                    continue;

                try
                {
                    if (JunctionUtils.IsJunction(existing))
                        JunctionUtils.DeleteJunction(existing);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not remove stale short-path junction: {Path}", existing);
                }
            }

            var mirroredPaths = new List<string>(entries.Count);
            foreach (var entry in entries)
            {
                var mirrorLink = Path.Combine(shortRoot, entry.Name);
                // A link already aimed at the right target is kept, so repeated launches do not
                // rebuild it.
                if (!PointsAtMod(mirrorLink, entry.Target))
                    JunctionUtils.CreateJunction(mirrorLink, entry.Target);
                mirroredPaths.Add(mirrorLink);
            }

            _logger.LogDebug("Mirrored {Count} mod junctions to {ShortRoot} for the launch command line", mirroredPaths.Count, shortRoot);
            return mirroredPaths;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not build the short mod-path mirror at {ShortRoot}; launching with !Workshop paths instead. Large mod lists may exceed DayZ's 8192-character command line this way.", shortRoot);
            return workshopPaths;
        }
    }

    /// <summary>
    /// Example: base path D:\Games\Game\!Workshop gives D:\ZMB. A blank path, a path with no root,
    /// or one that GetFullPath rejects gives null, and the caller then keeps the long paths.
    /// </summary>
    internal static string? GetShortRootPath(string junctionBasePath)
    {
        if (string.IsNullOrWhiteSpace(junctionBasePath))
            return null;
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(junctionBasePath));
            return string.IsNullOrEmpty(root) ? null : Path.Combine(root, ShortRootName);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the trimmed target of a link, or null when the target is blank or cannot be read.
    /// </summary>
    private static string? TryGetJunctionTarget(string junctionPath)
    {
        try
        {
            var target = JunctionUtils.GetJunctionTarget(junctionPath);
            return string.IsNullOrWhiteSpace(target) ? null : target.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The folder is hidden only when it is created here; an existing folder keeps its attributes,
    /// and a failure to hide it does not stop the launch.
    /// </summary>
    private void EnsureJunctionRootExists(string junctionBasePath)
    {
        if (Directory.Exists(junctionBasePath))
            return;

        Directory.CreateDirectory(junctionBasePath);
        try
        {
            File.SetAttributes(junctionBasePath, FileAttributes.Hidden);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not mark junction root hidden: {Path}", junctionBasePath);
        }
    }

    /// <summary>
    /// True only when the path is an existing junction whose target equals the given folder after
    /// trimming spaces and a trailing separator, ignoring case, so C:\Mods\A\ matches c:\mods\a.
    /// Any read error counts as false, which makes callers create the link again.
    /// </summary>
    private static bool PointsAtMod(string junctionPath, string? installationPath)
    {
        if (string.IsNullOrWhiteSpace(installationPath))
            return false;

        if (!Directory.Exists(junctionPath) || !JunctionUtils.IsJunction(junctionPath))
            return false;

        try
        {
            var target = JunctionUtils.GetJunctionTarget(junctionPath);
            if (string.IsNullOrWhiteSpace(target))
                return false;

            return string.Equals(
                Path.TrimEndingDirectorySeparator(target.Trim()),
                Path.TrimEndingDirectorySeparator(installationPath.Trim()),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    internal static string MakeSafeFolderName(string name, long workshopId)
    {
        var cleaned = (name ?? string.Empty).Trim().TrimStart('@');
        if (string.IsNullOrWhiteSpace(cleaned))
            cleaned = workshopId.ToString();

        foreach (var c in Path.GetInvalidFileNameChars())
            cleaned = cleaned.Replace(c, '_');

        cleaned = cleaned.Trim();
        if (cleaned.Length > 80)
            cleaned = cleaned.Substring(0, 80).Trim();

        return cleaned;
    }

    private readonly record struct MirrorEntry(string Name, string Target);
}
