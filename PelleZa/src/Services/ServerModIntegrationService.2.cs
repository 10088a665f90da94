using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.DTOs;
using PelleZa.Data.Entities;
using PelleZa.Database;
using PelleZa.DataContracts;

namespace PelleZa.Services
{
    /// <summary>
    /// Service that integrates server mod data with Steam Workshop and local installation information.
    /// Converts server-reported mods into display DTOs with complete information from multiple sources.
    /// </summary>
    public class ServerModIntegrationService
    {
        /// <summary>
        /// Comments the integration service, which merges server-reported mods, workshop details
        /// and the local installed-mod record into ModDisplayDto objects.
        /// </summary>
        private readonly ILogger<ServerModIntegrationService> _logger;
        private readonly IDatabaseContextRunner _database;
        private readonly ModSynchronizationService _modSyncService;
        private readonly SteamWorkshopApiService _steamApiService;

        /// <summary>
        /// Initializes a new instance of the ServerModIntegrationService class.
        /// </summary>
        /// <param name="logger">Logger instance</param>
        /// <param name="database">Database context runner</param>
        /// <param name="modSyncService">Mod synchronization service</param>
        /// <param name="steamApiService">Steam API service</param>
        public ServerModIntegrationService(
            ILogger<ServerModIntegrationService> logger,
            IDatabaseContextRunner database,
            ModSynchronizationService modSyncService,
            SteamWorkshopApiService steamApiService)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _database = database ?? throw new ArgumentNullException(nameof(database));
            _modSyncService = modSyncService ?? throw new ArgumentNullException(nameof(modSyncService));
            _steamApiService = steamApiService ?? throw new ArgumentNullException(nameof(steamApiService));
        }

        /// <summary>
        /// Converts server mods to integrated mod display DTOs with Steam Workshop and local installation data.
        /// </summary>
        /// <param name="serverMods">The server mods to convert</param>
        /// <param name="serverId">The server ID for context</param>
        /// <returns>Collection of integrated mod display DTOs</returns>
        public async Task<IEnumerable<ModDisplayDto>> ConvertServerModsToDisplayDtosAsync(
            IEnumerable<ServerMod> serverMods, int serverId)
        {
            // A null collection yields an empty result plus a warning instead of an exception, so
            // callers can always enumerate the result.
            if (serverMods == null)
            {
                _logger.LogWarning("Server mods collection is null for server {ServerId}", serverId);
                return Enumerable.Empty<ModDisplayDto>();
            }

            var displayDtos = new List<ModDisplayDto>();

            foreach (var serverMod in serverMods)
            {
                // Each mod is converted in its own try, so one failing mod is logged and skipped
                // while the rest are still returned.
                try
                {
                    var displayDto = await ConvertSingleServerModToDisplayDtoAsync(serverMod, serverId);
                    // A null result means the single-mod conversion already caught and logged its
                    // own error, so it is dropped silently here.
                    if (displayDto !=  null) 
                    { 
                        displayDtos.Add(displayDto); 
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error converting server mod {ModName} (ID: {WorkshopId}) to display DTO", 
                        serverMod.Name, serverMod.WorkshopId);
                }
            }

            return displayDtos;
        }

        /// <summary>
        /// Converts a single server mod to an integrated display DTO.
        /// Combines server-reported data with Steam Workshop and local installation data.
        /// </summary>
        private async Task<ModDisplayDto?> ConvertSingleServerModToDisplayDtoAsync(
            ServerMod serverMod, int serverId)
        {
            try
            {
                // Get Steam Workshop data
                var steamData = await _steamApiService.GetModDetailsAsync(serverMod.WorkshopId);

                // Get local installation data
                var localMod = await _database.ExecuteAsync(async db =>
                    await db.InstalledMods
                        .AsNoTracking()
                        .FirstOrDefaultAsync(im => im.WorkshopId == serverMod.WorkshopId)
                        .ConfigureAwait(false));

                // When the workshop lookup gives nothing, the names fall back to the server's mod
                // name and the other fields fall back to "Unknown", empty or 0. A mod with no
                // local record gets ModHash 0, which later produces the Unknown status.
                var displayDto = new ModDisplayDto
                {
                    // Server-reported data (highest priority)
                    WorkshopId = serverMod.WorkshopId,
                    ModName = serverMod.Name,

                    // Steam Workshop data
                    SteamName = steamData?.SteamName ?? serverMod.Name,
                    SteamAuthor = steamData?.SteamAuthor ?? "Unknown",
                    SteamDescription = steamData?.SteamDescription ?? string.Empty,
                    SteamVersion = steamData?.SteamVersion ?? "Unknown",
                    SteamFileSize = steamData?.FileSize ?? 0,
                    SteamLastUpdated = steamData?.SteamLastUpdated,

                    // Local installation data
                    InstallationPath = localMod?.InstallationPath ?? string.Empty,
                    ModHash = localMod?.ModHash ?? 0,
                    RequiredModHash = serverMod.ModHash,
                    LocalFileSize = localMod?.LocalFileSize ?? 0,
                    DirectoryLastWriteTime = localMod?.DirectoryLastWriteTime,

                    // Status information
                    IsInstalled = localMod != null,
                    IsRequired = true, // All mods in this context are required by the server

                    LastChecked = DateTime.UtcNow
                };

                // Update display status based on installation state and timestamps
                UpdateModStatus(displayDto);

                // The status flags are set before return, so callers see a DTO whose status
                // already matches its data.
                return displayDto;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error converting server mod {ModName} (ID: {WorkshopId})", 
                    serverMod.Name, serverMod.WorkshopId);
                return null;
            }
        }

        /// <summary>
        /// Updates the mod status based on the local installation state and Steam Workshop timestamps.
        /// </summary>
        private void UpdateModStatus(ModDisplayDto displayDto)
        {
            // Reset all status flags - we'll set them based on comparison
            displayDto.IsMissing = false;
            // Every flag is cleared first because the DTO might be reused; without the reset,
            // flags from an earlier evaluation could stay behind.
            displayDto.IsMismatched = false;
            displayDto.IsOutdated = false;
            displayDto.HasUpdate = false;
            displayDto.IsDownloading = false;

            // If mod is not installed, it's missing
            if (!displayDto.IsInstalled)
            {
                displayDto.IsMissing = true;
                displayDto.SyncStatus = ModSyncStatus.Missing;
            }
            else if (displayDto.ModHash != 0u)
            {
                // A local hash that differs from the server's required hash is surfaced as mismatched.
                if (displayDto.RequiredModHash != 0 && displayDto.ModHash != displayDto.RequiredModHash)
                {
                    displayDto.IsMismatched = true;
                    displayDto.SyncStatus = ModSyncStatus.Outdated;
                }
                // Check if mod is outdated by comparing local files with Steam Workshop
                else if (displayDto.SteamLastUpdated != null && 
                    displayDto.DirectoryLastWriteTime != null)
                {
                    // Convert local time to UTC (assume local files are in local time zone)
                    var steamUpdatedUtc = DateTime.SpecifyKind(displayDto.SteamLastUpdated!.Value, DateTimeKind.Utc);
                    // The workshop time is taken as UTC and the directory time as local, then both
                    // are compared in UTC; a directory written after the workshop update counts as
                    // up to date.
                    var localWriteUtc = DateTime.SpecifyKind(displayDto.DirectoryLastWriteTime.Value, DateTimeKind.Local).ToUniversalTime();
                    
                    // Check if Steam version is newer than local files
                    if (steamUpdatedUtc > localWriteUtc)
                    {
                        // Past the hash check, being outdated depends only on timestamps.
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
                    // If we can't determine if outdated due to missing timestamps, 
                    // assume it's up to date
                    displayDto.SyncStatus = ModSyncStatus.UpToDate;
                }
            }
            else
            {
                // Without a local hash the state can't be determined
                displayDto.SyncStatus = ModSyncStatus.Unknown;
            }
        
            // The status message is rebuilt last, so it reflects the final flags and SyncStatus.
            displayDto.UpdateStatusMessage();
        }

        /// <summary>
        /// Gets mods for a specific server with complete integrated information.
        /// </summary>
        /// <param name="serverId">The server ID</param>
        /// <returns>The integrated mod display DTOs for the server</returns>
        public async Task<IEnumerable<ModDisplayDto>> GetModsForServerAsync(int serverId)
        {
            try
            {
                // AsNoTracking keeps these read-only rows out of the change tracker; an unknown
                // server id gives an empty list rather than an error.
                var serverMods = await _database.ExecuteAsync(async db =>
                    await db.Servers
                        .Where(s => s.Id == serverId)
                        .SelectMany(s => s.ServerMods)
                        .AsNoTracking()
                        .ToListAsync()
                        .ConfigureAwait(false));

                if (!serverMods.Any())
                    return Enumerable.Empty<ModDisplayDto>();

                // Results are sorted by Priority and then DisplayName. Any error here is logged
                // and returns an empty sequence, so the caller cannot tell a failure from a server
                // with no mods.
                return (await this.ConvertServerModsToDisplayDtosAsync(serverMods, serverId))
                    .OrderBy(dto => dto.Priority)
                    .ThenBy(dto => dto.DisplayName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting mods for server {ServerId}", serverId);
                return Enumerable.Empty<ModDisplayDto>();
            }
        }
    }
}
