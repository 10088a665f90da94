/*
 * Builds the per-server list of required mods shown to the player by joining each mod a server
 * lists with workshop metadata and with the local installed-mod record. GetModsForServerAsync
 * loads a server's mods and passes them to ConvertServerModsToDisplayDtosAsync. That method
 * fetches workshop details and installed rows in one batch each, then runs every mod through
 * ConvertSingleServerModToDisplayDto and UpdateModStatus. Failures are contained at each level: a
 * failed workshop lookup falls back to server-reported names, a mod that fails conversion is
 * dropped, and a failed load yields an empty list.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.DTOs;
using PelleZa.Data.Entities;
using PelleZa.Database;
using PelleZa.DataContracts;

namespace PelleZa.Services;

/// <summary>
/// Service for integrating server mods with the local mod management system
/// </summary>
public class ServerModIntegrationService
{
    private readonly ILogger<ServerModIntegrationService> _logger;
    private readonly IDatabaseContextRunner _database;
    private readonly ModSynchronizationService _modSyncService;
    private readonly SteamWorkshopApiService _steamApiService;

    public ServerModIntegrationService(
        ILogger<ServerModIntegrationService> logger,
        IDatabaseContextRunner database,
        ModSynchronizationService modSyncService,
        SteamWorkshopApiService steamApiService)
    {
        // All four dependencies must be non-null, and the constructor throws ArgumentNullException
        // for the first one that is missing.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _modSyncService = modSyncService ?? throw new ArgumentNullException(nameof(modSyncService));
        _steamApiService = steamApiService ?? throw new ArgumentNullException(nameof(steamApiService));
    }

    /// <summary>
    /// Convert ServerMod entities to ModDisplayDto with Steam and local data
    /// </summary>
    public async Task<IEnumerable<ModDisplayDto>> ConvertServerModsToDisplayDtosAsync(IEnumerable<ServerMod> serverMods, int serverId)
    {
        // A null collection is logged and treated as an empty list instead of throwing.
        if (serverMods == null)
        {
            _logger.LogWarning("Server mods collection is null for server {ServerId}", serverId);
            return Enumerable.Empty<ModDisplayDto>();
        }

        var displayDtos = new List<ModDisplayDto>();

        // Materialize the server's mod list once (defensive against double enumeration)
        // and dedupe the workshop IDs — the same mod is commonly listed by several servers.
        var modList = serverMods.ToList();
        // IDs of zero or below are kept out of both lookups. Such a mod still gets a DTO, but with
        // no workshop data and no installed match, which makes it Missing.
        var workshopIds = modList.Select(m => m.WorkshopId).Where(id => id > 0).Distinct().ToList();
        // Starts empty so that, when GetModDetailsAsync throws, every GetValueOrDefault below
        // returns null and each mod uses its fallback values.
        var steamDataDict = new Dictionary<long, SteamModDetails>();

        // Pull Steam metadata in bulk. Failure must NOT abort the conversion: a thrown
        // exception here would discard ALL mods and present a server that is entirely
        // "missing mods". Fall back to the names the server itself reports.
        try
        {
            steamDataDict = await _steamApiService.GetModDetailsAsync(workshopIds, false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Steam details unavailable for server {ServerId}; showing the server's own mod names",
                serverId);
        }

        // Pull the local mod db in one round-trip.
        var installedModsDict = await _database.ExecuteAsync(async db =>
        {
            // AsNoTracking returns detached rows that are only read. The dictionary needs at most
            // one installed row per workshop ID, because ToDictionaryAsync throws on a duplicate
            // key and that exception is not caught in this method.
            return await db.InstalledMods
                .AsNoTracking()
                .Where(im => workshopIds.Contains(im.WorkshopId))
                .ToDictionaryAsync(im => im.WorkshopId).ConfigureAwait(false);
        });

        // Iterates the original list, not the deduplicated IDs, so a mod listed twice produces two
        // DTOs and the output follows the server's order.
        foreach (var serverMod in modList)
        {
            try
            {
                var displayDto = ConvertSingleServerModToDisplayDto(
                    serverMod,
                    steamDataDict.GetValueOrDefault(serverMod.WorkshopId),
                    installedModsDict.GetValueOrDefault(serverMod.WorkshopId));

                // A null result means ConvertSingleServerModToDisplayDto caught its own error, so
                // that mod is left out.
                if (displayDto != null)
                {
                    displayDtos.Add(displayDto);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error converting server mod {ModName} (ID: {WorkshopId}) to display DTO", 
                    serverMod.Name, serverMod.WorkshopId);
                // Continue with other mods instead of failing completely
            }
        }

        return displayDtos;
    }

    /// <summary>
    /// Convert a single ServerMod with its Steam data and installed mod to ModDisplayDto
    /// </summary>
    private ModDisplayDto? ConvertSingleServerModToDisplayDto(
        ServerMod serverMod, 
        SteamModDetails? steamData, 
        InstalledMod? installedMod)
    {
        try
        {
            // Each missing workshop field falls back to a placeholder: the Steam name to the
            // server's name, author and version to Unknown, and size to 0. A mod that is not
            // installed gets ModHash 0, an empty path, no write time and IsInstalled false, which
            // sends UpdateModStatus down the Missing branch.
            var displayDto = new ModDisplayDto
            {
                WorkshopId = serverMod.WorkshopId,
                ModName = serverMod.Name,

                // Steam information
                SteamName = steamData?.SteamName ?? serverMod.Name,
                SteamAuthor = steamData?.SteamAuthor ?? "Unknown",
                SteamDescription = steamData?.SteamDescription ?? string.Empty,
                SteamVersion = steamData?.SteamVersion ?? "Unknown",
                SteamFileSize = steamData?.FileSize ?? 0,
                SteamLastUpdated = steamData?.SteamLastUpdated,

                // Local installation information
                InstallationPath = installedMod?.InstallationPath ?? string.Empty,
                ModHash = installedMod?.ModHash ?? 0,
                RequiredModHash = serverMod.ModHash, // This is the required hash from server
                LocalFileSize = installedMod?.LocalFileSize ?? 0,
                DirectoryLastWriteTime = installedMod?.DirectoryLastWriteTime,

                IsInstalled = installedMod != null,
                IsRequired = true, // All server mods are required
                LastChecked = DateTime.UtcNow
            };

            // Update status flags based on server requirements
            UpdateModStatus(displayDto);

            return displayDto;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error converting server mod {ModName} (ID: {WorkshopId})", 
                serverMod.Name, serverMod.WorkshopId);
            // Returning null instead of rethrowing lets the caller skip only this mod.
            return null;
        }
    }



    /// <summary>
    /// Update mod status flags based on local installation and server requirements
    /// </summary>
    private void UpdateModStatus(ModDisplayDto displayDto)
    {
        // Reset flags
        displayDto.IsMissing = false;
        // Every flag is reset before the branches below set one, so the DTO's starting values
        // never leak into the status. IsMismatched, HasUpdate and IsDownloading always remain
        // false after this method, except IsMismatched, which is set when the hashes differ.
        displayDto.IsMismatched = false;
        displayDto.IsOutdated = false;
        displayDto.HasUpdate = false;
        displayDto.IsDownloading = false;

        // There are three outcomes: not installed gives Missing, installed with a zero ModHash
        // gives Unknown, and installed with a nonzero hash is judged against the required hash,
        // then by timestamps.
        if (!displayDto.IsInstalled)
        {
            displayDto.IsMissing = true;
            displayDto.SyncStatus = ModSyncStatus.Missing;
        }
        else if (displayDto.ModHash != 0)
        {
            // A local hash that differs from the server's required hash is surfaced as mismatched.
            var steamUpdated = displayDto.SteamLastUpdated;
            var localFilesWrittenAt = displayDto.DirectoryLastWriteTime;
            // If either timestamp is absent and the hash matches, the mod is reported UpToDate.
            if (displayDto.RequiredModHash != 0 && displayDto.ModHash != displayDto.RequiredModHash)
            {
                displayDto.IsMismatched = true;
                displayDto.SyncStatus = ModSyncStatus.Outdated;
            }
            else if (steamUpdated.HasValue && localFilesWrittenAt.HasValue)
            {
                // SpecifyKind relabels the workshop timestamp as UTC without shifting its value.
                var steamUpdatedUtc = DateTime.SpecifyKind(steamUpdated.Value, DateTimeKind.Utc);
                // DirectoryInfo.LastWriteTime is local wall-clock, so pin it to local kind
                // before converting: assuming it was UTC silently shifts the comparison by
                // the machine's UTC offset, which is a large fraction of a day in some
                // timezones and makes "outdated" an arbitrary call in both directions.
                var localFilesUtc = DateTime.SpecifyKind(localFilesWrittenAt.Value, DateTimeKind.Local).ToUniversalTime();

                // Example on a UTC+3 machine: a workshop update at 10:00 UTC with local files
                // written at 12:00 local (09:00 UTC) gives Outdated. Files written at 14:00 local
                // (11:00 UTC) give UpToDate, and equal instants also count as UpToDate.
                if (steamUpdatedUtc > localFilesUtc)
                {
                    displayDto.IsOutdated = true;
                    displayDto.SyncStatus = ModSyncStatus.Outdated;
                }
                else
                {
                    displayDto.SyncStatus = ModSyncStatus.UpToDate;
                }
            }
            else
            {
                displayDto.SyncStatus = ModSyncStatus.UpToDate;
            }
        }
        else
        {
            // An installed row whose ModHash is 0 skips the timestamp check entirely and is
            // reported as Unknown.
            displayDto.SyncStatus = ModSyncStatus.Unknown;
        }

        // Runs on every branch, after the flags and SyncStatus are final.
        displayDto.UpdateStatusMessage();
    }



    /// <summary>
    /// Get mods for a specific server by server ID
    /// </summary>
    public async Task<IEnumerable<ModDisplayDto>> GetModsForServerAsync(int serverId)
    {
        try
        {
            var serverMods = await _database.ExecuteAsync(async db =>
            {
                // SelectMany over the matched server returns its ServerMods rows, so an unknown
                // serverId just yields an empty list.
                return await db.Servers
                    .Where(s => s.Id == serverId)
                    .SelectMany(s => s.ServerMods)
                    .AsNoTracking()
                    .ToListAsync().ConfigureAwait(false);
            });

            // A server with no mods returns early and skips the workshop and installed-mod
            // queries.
            if (!serverMods.Any())
            {
                return Enumerable.Empty<ModDisplayDto>();
            }

            // The sort below is deferred LINQ, so it runs when the caller enumerates the result,
            // outside this try block.
            var displayDtos = await ConvertServerModsToDisplayDtosAsync(serverMods, serverId);
            
            // Sort by status (mods that need action first) and name
            return displayDtos.OrderBy(dto => dto.StatusSortRank).ThenBy(dto => dto.DisplayName);
        }
        catch (Exception ex)
        {
            // Any failure while loading or converting is logged and returns an empty list, which
            // looks the same as a server with no mods.
            _logger.LogError(ex, "Error getting mods for server {ServerId}", serverId);
            return Enumerable.Empty<ModDisplayDto>();
        }
    }
}
