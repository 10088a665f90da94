/*
 * Keeps the InstalledMods table in step with the workshop folders on disk and with Steam, for the
 * Mods tab. ScanLocalModsAsync records every workshop mod folder it finds (hash, size, folder time)
 * and drops rows whose folder is gone; CheckForSteamUpdatesAsync compares each mod's Steam
 * time_updated with the version installed (or, for mods Steam installed on its own, with the
 * folder time) and sets HasUpdate; ValidateAllModsAsync and RefreshSingleModAsync re-hash rows.
 * UninstallModAsync removes a mod through Steam (SteamModRemover), takes a backup, deletes the
 * folder and forgets the row.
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
using PelleZa.Data.DTOs;
using PelleZa.Data.Entities;
using PelleZa.Database;
using PelleZa.Services.Steam;

namespace PelleZa.Services;

public class ModSynchronizationService
{
    private readonly ILogger<ModSynchronizationService> _logger;
    private readonly IDatabaseContextRunner _database;
    private readonly ModScannerService _scanner;
    private readonly DayZVersionService _dayZVersionService;
    private readonly SteamWorkshopApiService _steamApi;
    private readonly ModBackupManager _backupManager;
    private readonly SteamModRemover _remover;
    private readonly ModChangeNotifier _notifier;

    public ModSynchronizationService(
        ILogger<ModSynchronizationService> logger,
        IDatabaseContextRunner database,
        ModScannerService scanner,
        DayZVersionService dayZVersionService,
        SteamWorkshopApiService steamApi,
        ModBackupManager backupManager,
        SteamModRemover remover,
        ModChangeNotifier notifier)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _scanner = scanner ?? throw new ArgumentNullException(nameof(scanner));
        _dayZVersionService = dayZVersionService ?? throw new ArgumentNullException(nameof(dayZVersionService));
        _steamApi = steamApi ?? throw new ArgumentNullException(nameof(steamApi));
        _backupManager = backupManager ?? throw new ArgumentNullException(nameof(backupManager));
        _remover = remover ?? throw new ArgumentNullException(nameof(remover));
        _notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
    }

    /// <summary>The recorded installed mods as Mods-tab rows (no disk or Steam access).</summary>
    public async Task<List<ModDisplayDto>> GetAllModsAsync()
    {
        return await _database.ExecuteAsync(async db =>
        {
            var mods = await db.InstalledMods.AsNoTracking().OrderBy(m => m.SteamName).ToListAsync().ConfigureAwait(false);
            return mods.Select(m => new ModDisplayDto
            {
                WorkshopId = m.WorkshopId,
                ModName = m.SteamName ?? string.Empty,
                SteamName = m.SteamName,
                SteamAuthor = m.SteamAuthor,
                SteamDescription = m.SteamDescription,
                SteamVersion = m.SteamVersion,
                SteamFileSize = m.SteamFileSize,
                SteamLastUpdated = m.SteamLastUpdated,
                InstallationPath = m.InstallationPath ?? string.Empty,
                ModHash = m.ModHash,
                LocalFileSize = m.LocalFileSize,
                DirectoryLastWriteTime = m.DirectoryLastWriteTime,
                IsInstalled = true,
                HasUpdate = m.HasUpdate,
                IsDownloading = m.IsDownloading,
                LastChecked = m.LastRefreshed,
            }).ToList();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the workshop mods found in the DayZ workshop folders (or in <paramref name="directory"/>)
    /// and forgets rows whose folder no longer exists.
    /// </summary>
    public async Task ScanLocalModsAsync(Action<string>? progress = null, string? directory = null)
    {
        IReadOnlyList<string> directories = directory is not null
            ? [directory]
            : _dayZVersionService.GetAllModDirectories(DayZVersionType.Retail);

        var found = new List<ModScanResult>();
        foreach (string dir in directories)
        {
            progress?.Invoke($"Scanning {dir}...");
            found.AddRange((await _scanner.ScanDirectoryAsync(dir, recursive: false).ConfigureAwait(false))
                .Where(r => r.WorkshopId > 0));
        }

        await _database.ExecuteAsync(async db =>
        {
            var rows = await db.InstalledMods.ToDictionaryAsync(m => m.WorkshopId).ConfigureAwait(false);
            foreach (ModScanResult mod in found)
            {
                if (!rows.TryGetValue(mod.WorkshopId, out InstalledMod? row))
                {
                    row = new InstalledMod { WorkshopId = mod.WorkshopId, SteamName = mod.ModName, InstallDate = DateTime.UtcNow };
                    db.InstalledMods.Add(row);
                    rows[mod.WorkshopId] = row;
                }
                else if (string.IsNullOrWhiteSpace(row.SteamName))
                {
                    row.SteamName = mod.ModName;
                }
                row.InstallationPath = mod.ModDirectoryPath;
                row.ModHash = mod.ModHash;
                row.LocalFileSize = mod.TotalSize;
                row.DirectoryLastWriteTime = Directory.GetLastWriteTime(mod.ModDirectoryPath);
                row.LastRefreshed = DateTime.UtcNow;
            }

            // Only rows under a scanned folder are judged, so mods in a library that was not
            // scanned keep their rows.
            foreach (InstalledMod gone in rows.Values.Where(r => IsUnder(r.InstallationPath, directories) && !Directory.Exists(r.InstallationPath)).ToList())
                db.InstalledMods.Remove(gone);

            await db.SaveChangesAsync().ConfigureAwait(false);
        }).ConfigureAwait(false);

        progress?.Invoke($"Found {found.Count} installed mods.");
        _logger.LogInformation("Mod scan recorded {Count} workshop mods from {Folders} folder(s)", found.Count, directories.Count);
    }

    /// <summary>Asks Steam for each recorded mod's last update and marks the mods that have a newer version.</summary>
    public async Task CheckForSteamUpdatesAsync()
    {
        await _database.ExecuteAsync(async db =>
        {
            var rows = await db.InstalledMods.ToListAsync().ConfigureAwait(false);
            if (rows.Count == 0)
                return;

            var details = await _steamApi.GetModDetailsAsync(rows.Select(r => r.WorkshopId), useCache: false).ConfigureAwait(false);
            foreach (InstalledMod row in rows)
            {
                if (details.TryGetValue(row.WorkshopId, out var steam))
                    ApplySteamDetails(row, steam);
            }
            await db.SaveChangesAsync().ConfigureAwait(false);
            _logger.LogInformation("Steam update check: {Outdated} of {Count} mods have an update",
                rows.Count(r => r.HasUpdate), rows.Count);
        }).ConfigureAwait(false);
    }

    /// <summary>Re-hashes every recorded mod, then checks Steam for updates.</summary>
    public async Task ValidateAllModsAsync(Action<string>? progress = null)
    {
        var ids = await _database.ExecuteAsync(db => db.InstalledMods.Select(m => m.WorkshopId).ToListAsync()).ConfigureAwait(false);
        for (int i = 0; i < ids.Count; i++)
        {
            progress?.Invoke($"Validating mod {i + 1} of {ids.Count}...");
            await RefreshSingleModAsync(ids[i], checkSteam: false).ConfigureAwait(false);
        }
        await CheckForSteamUpdatesAsync().ConfigureAwait(false);
    }

    /// <summary>Re-reads one mod's folder (hash, size, time; the row goes when the folder is gone) and its Steam details.</summary>
    public async Task RefreshSingleModAsync(long workshopId) => await RefreshSingleModAsync(workshopId, checkSteam: true).ConfigureAwait(false);

    private async Task RefreshSingleModAsync(long workshopId, bool checkSteam)
    {
        var steam = checkSteam
            ? await _steamApi.GetModDetailsAsync(workshopId, refreshCache: true).ConfigureAwait(false)
            : null;

        await _database.ExecuteAsync(async db =>
        {
            InstalledMod? row = await db.InstalledMods.FirstOrDefaultAsync(m => m.WorkshopId == workshopId).ConfigureAwait(false);
            if (row is null)
                return;

            if (string.IsNullOrEmpty(row.InstallationPath) || !Directory.Exists(row.InstallationPath))
            {
                db.InstalledMods.Remove(row);
            }
            else
            {
                row.ModHash = ModHashCalculator.CalculateModHash(row.InstallationPath);
                row.FastHash = FastModHashCalculator.CalculateFastHash(row.InstallationPath);
                row.LocalFileSize = new DirectoryInfo(row.InstallationPath)
                    .EnumerateFiles("*", FastModHashCalculator.RecurseSkipSymlinks).Sum(f => f.Length);
                row.DirectoryLastWriteTime = Directory.GetLastWriteTime(row.InstallationPath);
                row.LastRefreshed = DateTime.UtcNow;
                if (steam is not null)
                    ApplySteamDetails(row, steam);
            }
            await db.SaveChangesAsync().ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>Whether saved servers require the mod, with their names.</summary>
    public async Task<(bool IsInUse, List<string> Servers)> IsModInUseAsync(long workshopId)
    {
        var servers = await _database.ExecuteAsync(db => db.ServerMods.AsNoTracking()
            .Where(sm => sm.WorkshopId == workshopId && sm.Server != null)
            .Select(sm => sm.Server!.Name)
            .Distinct()
            .ToListAsync()).ConfigureAwait(false);
        return (servers.Count > 0, servers);
    }

    /// <summary>
    /// Unsubscribes the mod in Steam, backs its folder up, deletes the folder and forgets the
    /// row. Throws when Steam keeps the mod (another account's subscription, or no answer).
    /// </summary>
    public async Task UninstallModAsync(long workshopId, CancellationToken cancellationToken)
    {
        ModRemovalResult removal = await _remover.RemoveAsync((ulong)workshopId, cancellationToken).ConfigureAwait(false);
        if (removal.Outcome == ModRemovalOutcome.OwnedByAnotherAccount)
            throw new ModOwnedByAnotherAccountException(
                $"Mod {workshopId} is subscribed on another Steam account ({string.Join(", ", removal.Accounts ?? [])}) and was left in place.");
        if (!removal.CanForget)
            throw new InvalidOperationException(removal.Error
                ?? $"The owner of mod {workshopId} is not known ({string.Join(", ", removal.Accounts ?? [])}); it was left in place.");

        await _database.ExecuteAsync(async db =>
        {
            InstalledMod? row = await db.InstalledMods.FirstOrDefaultAsync(m => m.WorkshopId == workshopId, cancellationToken).ConfigureAwait(false);
            string? folder = row?.InstallationPath;
            if (removal.CanDeleteFiles && !string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                var backup = await _backupManager.CreateBackupAsync(workshopId, folder, row!.ModHash, "Before uninstall").ConfigureAwait(false);
                if (!backup.Success)
                    _logger.LogWarning("No backup of mod {WorkshopId} before uninstall: {Message}", workshopId, backup.Message);
                Directory.Delete(folder, recursive: true);
            }
            if (row is not null)
            {
                db.InstalledMods.Remove(row);
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }).ConfigureAwait(false);

        _logger.LogInformation("Uninstalled mod {WorkshopId} ({Outcome})", workshopId, removal.Outcome);
        _notifier.Notify();
    }

    private static void ApplySteamDetails(InstalledMod row, PelleZa.DataContracts.SteamModDetails steam)
    {
        if (!string.IsNullOrWhiteSpace(steam.Title))
            row.SteamName = steam.Title;
        row.SteamFileSize = steam.FileSize;
        if (steam.TimeUpdated <= DateTime.MinValue)
            return;

        row.SteamLastUpdated = steam.TimeUpdated;
        row.SteamVersionIdUtc = InstalledMod.FormatVersionId(steam.TimeUpdated);
        // A version pinned at download is compared as text (the stamps sort in time order); a
        // mod Steam installed on its own is outdated when Steam's update is newer than its folder.
        row.HasUpdate = row.InstalledVersionUtc is { } installed
            ? string.CompareOrdinal(row.SteamVersionIdUtc, installed) > 0
            : row.DirectoryLastWriteTime is { } written && written.ToUniversalTime() < steam.TimeUpdated;
    }

    private static bool IsUnder(string? path, IReadOnlyList<string> directories)
        => !string.IsNullOrEmpty(path) && directories.Any(d =>
            string.Equals(Path.GetDirectoryName(path.TrimEnd('\\', '/')), d.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
}
