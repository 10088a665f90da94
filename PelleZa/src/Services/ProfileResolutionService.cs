/*
 * Works out the player name and profile folder for one account joining one server, and turns a
 * profile folder into an absolute directory that can be created. ResolveProfileSettingsAsync loads
 * the server, the account profile and any server override inside one database context. A server
 * override row decides the result outright; otherwise a group override is tried, then the
 * per-account PlayerName setting, the stored DefaultUsername and a hardcoded name. Any missing row
 * or thrown exception falls back to GetDefaultSettingsAsync, whose path is the relative folder
 * "Default". Relative paths are joined to ProfilePaths.ProfilesRoot by ResolveProfilePathAsync,
 * which EnsureProfileDirectoryExistsAsync calls before it creates the folder.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Database;

namespace PelleZa.Services;

/// <summary>
/// Service for resolving profile-related settings including username and profile paths.
/// Handles hierarchy of default settings, profile overrides, and server-specific overrides.
/// </summary>
public class ProfileResolutionService
{
    private readonly ILogger<ProfileResolutionService> _logger;
    private readonly IDatabaseContextRunner _database;
    /// <summary>
    /// Supplies the per-account "PlayerName" setting; every read passes an empty-string default, so
    /// an unset setting is treated the same as a blank one.
    /// </summary>
    private readonly SettingsService _settingsService;

    public ProfileResolutionService(ILogger<ProfileResolutionService> logger, IDatabaseContextRunner database, SettingsService settingsService)
    {
        // Each dependency is checked here, so a missing registration fails at construction rather
        // than on the first resolve.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
    }

    /// <summary>
    /// Resolves the effective profile settings for a given Steam account and server.
    /// Priority: Server-specific override > Group-level override > Default settings
    /// </summary>
    public async Task<ResolvedProfileSettings> ResolveProfileSettingsAsync(int steamAccountId, int serverId)
    {
        // Any exception from the lookups, including one from the database runner, is caught below
        // and turned into the same defaults, so callers normally get a result instead of an error.
        try
        {
            // All queries run inside one callback on the runner's context; the early returns
            // inside it still go through GetDefaultSettingsAsync, which reads only the settings
            // service.
            return await _database.ExecuteAsync(async db =>
            {
                // Get the server information
                var server = await db.Servers.FirstOrDefaultAsync(s => s.Id == serverId);
                
                // An unknown server id skips every override and yields the settings-based name
                // with the relative path "Default".
                if (server == null)
                {
                    _logger.LogWarning("Server {ServerId} not found, using default settings", serverId);
                    return await GetDefaultSettingsAsync(steamAccountId);
                }

                // Get the Steam account profile
                var steamAccountProfile = await db.SteamAccountProfiles
                    .Include(sap => sap.SteamAccount)
                    .FirstOrDefaultAsync(sap => sap.SteamAccountId == steamAccountId);

                // Only the first profile row for the account is used; without one, neither the
                // overrides nor the stored default path can apply.
                if (steamAccountProfile == null)
                {
                    _logger.LogWarning("No Steam account profile found for Steam account {SteamAccountId}, using default settings", steamAccountId);
                    return await GetDefaultSettingsAsync(steamAccountId);
                }

                // Check for server-specific override
                _logger.LogInformation("Checking for server-specific override: SteamAccountId={SteamAccountId}, ServerId={ServerId}", steamAccountId, serverId);
                
                // PlayerName is included so that the server-override name resolver can read the
                // linked template's name without another query.
                var serverOverride = await db.ServerProfileOverrides
                    .Include(so => so.PlayerName)
                    .FirstOrDefaultAsync(so => so.SteamAccountId == steamAccountId && so.ServerId == serverId);

                // Once a server override row exists it decides both values, even if all its fields
                // are empty; group overrides are then never consulted, and empty fields fall
                // through inside the two resolvers instead.
                if (serverOverride != null)
                {
                    _logger.LogDebug("Server override found: ProfilePathOverride={ProfilePathOverride}, UsernameOverride={UsernameOverride}, PlayerNameId={PlayerNameId}",
                        serverOverride.ProfilePathOverride ?? "(null)",
                        serverOverride.UsernameOverride ?? "(null)",
                        serverOverride.PlayerNameId?.ToString() ?? "(null)");

                    var playerName = await ResolvePlayerNameAsync(serverOverride, steamAccountProfile, steamAccountId);
                    var profilePath = ResolveProfilePath(serverOverride, steamAccountProfile, server);
                    if (string.IsNullOrWhiteSpace(profilePath) && steamAccountProfile.SteamAccount != null)
                    {
                        profilePath = ProfilePaths.GetDefaultProfileRelative(steamAccountProfile.SteamAccount.SteamId);
                    }

                    var result = new ResolvedProfileSettings
                    {
                        PlayerName = playerName,
                        ProfilePath = profilePath,
                        Source = "Server-specific override"
                    };

                    _logger.LogInformation("Using server-specific override for server {ServerId}: PlayerName={PlayerName}, ProfilePath={ProfilePath}",
                        serverId, result.PlayerName, result.ProfilePath);
                    return result;
                }

                // Check for group-level override (if server belongs to a group)
                string? groupProfilePath = null;
                string? groupPlayerName = null;
                
                // Servers with GroupId 1 or lower count as ungrouped and never look up a group
                // override; for example, GroupId 5 queries this account's override for group 5.
                if (server.GroupId > 1) // GroupId > 1 means it belongs to a specific group (1 is "None")
                {
                    _logger.LogInformation("Checking for group-level override: SteamAccountId={SteamAccountId}, ServerGroupId={ServerGroupId}", steamAccountId, server.GroupId);
                    
                    var groupOverride = await db.ServerGroupProfileOverrides
                        .FirstOrDefaultAsync(go => go.SteamAccountId == steamAccountId && go.ServerGroupId == server.GroupId);
                    
                    // Both values are resolved from the group row, so a row with no overrides set
                    // still yields the stored DefaultProfilePath and the usual name fallbacks.
                    if (groupOverride != null)
                    {
                        _logger.LogDebug("Group override found: ProfilePathOverride={ProfilePathOverride}, UsernameOverride={UsernameOverride}",
                            groupOverride.ProfilePathOverride ?? "(null)",
                            groupOverride.UsernameOverride ?? "(null)");
                        
                        groupProfilePath = ResolveProfilePath(groupOverride, steamAccountProfile, server);
                        groupPlayerName = await ResolvePlayerNameAsync(groupOverride, steamAccountProfile, steamAccountId);
                        
                        _logger.LogDebug("Group override resolved: ProfilePath={ProfilePath}, PlayerName={PlayerName}",
                            groupProfilePath, groupPlayerName);
                    }
                }

                // Resolve profile path with priority: Group override > Profile default
                // Player name priority: Group override > Settings PlayerName > Default username > "Welvaren"
                var settingsPlayerName = await _settingsService.GetSettingAsync("PlayerName", "", steamAccountId);
                string playerNameToUse;
                // The group resolver always returns a non-empty name, because it ends in the
                // hardcoded fallback; so whenever a group row was found its name wins here, and
                // the remaining branches apply only when there is no group row.
                if (!string.IsNullOrEmpty(groupPlayerName))
                {
                    playerNameToUse = groupPlayerName;
                }
                else if (!string.IsNullOrEmpty(settingsPlayerName))
                {
                    playerNameToUse = settingsPlayerName;
                }
                else if (!string.IsNullOrEmpty(steamAccountProfile.DefaultUsername))
                {
                    playerNameToUse = steamAccountProfile.DefaultUsername;
                }
                else
                {
                    playerNameToUse = "Welvaren";
                }

                var steamAccount = steamAccountProfile.SteamAccount;
                // This check comes after the name has been chosen, so a profile loaded without its
                // SteamAccount discards both the group results and the computed name and returns
                // the settings defaults.
                if (steamAccount == null)
                {
                    _logger.LogWarning("SteamAccountProfile is missing SteamAccount navigation for SteamAccountId={SteamAccountId}. Falling back to defaults.", steamAccountId);
                    return await GetDefaultSettingsAsync(steamAccountId);
                }

                // Use the stored DefaultProfilePath if available, otherwise generate a default path
                string defaultProfilePath = !string.IsNullOrWhiteSpace(steamAccountProfile.DefaultProfilePath)
                    ? steamAccountProfile.DefaultProfilePath
                    : ProfilePaths.GetDefaultProfileRelative(steamAccount.SteamId);
                // An empty group path, as when a group row has no path override and
                // DefaultProfilePath is empty, falls back to the generated or stored default
                // computed just above.
                var finalProfilePath = !string.IsNullOrEmpty(groupProfilePath) ? groupProfilePath : defaultProfilePath;

                // Source follows the same order as the name chain, so it reports where the name
                // came from, not the path; any group row gives "Group-level override", even if its
                // name came from settings.
                var result2 = new ResolvedProfileSettings
                {
                    PlayerName = playerNameToUse,
                    ProfilePath = finalProfilePath,
                    Source = !string.IsNullOrEmpty(groupPlayerName) ? "Group-level override" :
                             !string.IsNullOrEmpty(settingsPlayerName) ? "Settings PlayerName (per steam account)" :
                             !string.IsNullOrEmpty(steamAccountProfile.DefaultUsername) ? "Default profile settings" :
                             "Application default (Welvaren)"
                };

                _logger.LogDebug("Using default settings for server {ServerId}: PlayerName={PlayerName}, ProfilePath={ProfilePath}, Source={Source}",
                    serverId, result2.PlayerName, result2.ProfilePath, result2.Source);
                return result2;
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resolving profile settings for Steam account {SteamAccountId} and server {ServerId}", 
                steamAccountId, serverId);
            // The fallback calls the settings service again outside any try, so if that call also
            // throws, the exception leaves this method.
            return await GetDefaultSettingsAsync(steamAccountId);
        }
    }

    /// <summary>
    /// Ensures that the profile directory exists, creating it if necessary.
    /// </summary>
    public async Task<bool> EnsureProfileDirectoryExistsAsync(string profilePath)
    {
        try
        {
            if (string.IsNullOrEmpty(profilePath))
            {
                _logger.LogWarning("Profile path is null or empty, cannot ensure directory exists");
                return false;
            }

            // Resolve absolute path
            var absolutePath = await ResolveProfilePathAsync(profilePath);
            // Null comes back for a rooted path that does not exist yet, so an absolute folder is
            // never created here and false is returned; only paths relative to the profiles root
            // get created.
            if (string.IsNullOrEmpty(absolutePath))
            {
                _logger.LogError("Failed to resolve profile path: {ProfilePath}", profilePath);
                return false;
            }

            if (Directory.Exists(absolutePath))
            {
                _logger.LogDebug("Profile directory already exists: {ProfilePath}", absolutePath);
                return true;
            }

            _logger.LogInformation("Creating profile directory: {ProfilePath}", absolutePath);
            // CreateDirectory also creates every missing parent folder; the recheck below confirms
            // the result rather than relying on the call alone.
            Directory.CreateDirectory(absolutePath);

            if (Directory.Exists(absolutePath))
            {
                _logger.LogInformation("Successfully created profile directory: {ProfilePath}", absolutePath);
                return true;
            }
            else
            {
                _logger.LogError("Failed to create profile directory: {ProfilePath}", absolutePath);
                return false;
            }
        }
        catch (Exception ex)
        {
            // IO and permission errors raised during creation land here and become false, so
            // callers must check the return value.
            _logger.LogError(ex, "Error ensuring profile directory exists: {ProfilePath}", profilePath);
            return false;
        }
    }

    /// <summary>
    /// Resolves the player name for a server-specific override.
    /// </summary>
    private async Task<string> ResolvePlayerNameAsync(ServerProfileOverride serverOverride, SteamAccountProfile steamAccountProfile, int steamAccountId)
    {
        // Priority: Server-specific username override > Player name template > Settings player name > Steam account default username

        // Check for direct username override first (highest priority for custom usernames)
        if (!string.IsNullOrEmpty(serverOverride.UsernameOverride))
        {
            return serverOverride.UsernameOverride;
        }

        // Check for player name template (structured data for reusable names)
        if (serverOverride.PlayerName != null)
        {
            // A linked template ends the chain even if its Name is empty, so the setting and the
            // default username are read only when no template is linked.
            return serverOverride.PlayerName.Name;
        }

        // Reached only when neither override field is set; this is the same setting read as in the
        // main resolver, and an empty default means unset.
        var settingsPlayerName = await _settingsService.GetSettingAsync("PlayerName", "", steamAccountId);
        if (!string.IsNullOrEmpty(settingsPlayerName))
        {
            return settingsPlayerName;
        }

        if (!string.IsNullOrEmpty(steamAccountProfile.DefaultUsername))
        {
            return steamAccountProfile.DefaultUsername;
        }

        // Last fallback, so the result is non-empty unless it came from an empty template name.
        return "Welvaren";
    }

    /// <summary>
    /// Resolves the player name for a group-level override.
    /// </summary>
    private async Task<string> ResolvePlayerNameAsync(ServerGroupProfileOverride groupOverride, SteamAccountProfile steamAccountProfile, int steamAccountId)
    {
        // Priority: Group-specific username override > Settings player name > Steam account default username

        // Check for direct username override first (highest priority for custom usernames)
        if (!string.IsNullOrEmpty(groupOverride.UsernameOverride))
        {
            return groupOverride.UsernameOverride;
        }

        // Group overrides carry no name template, so the chain goes straight from the username
        // override to the setting.
        var settingsPlayerName = await _settingsService.GetSettingAsync("PlayerName", "", steamAccountId);
        if (!string.IsNullOrEmpty(settingsPlayerName))
        {
            return settingsPlayerName;
        }

        if (!string.IsNullOrEmpty(steamAccountProfile.DefaultUsername))
        {
            return steamAccountProfile.DefaultUsername;
        }

        return "Welvaren";
    }

    /// <summary>
    /// Resolves the profile path for a server-specific override.
    /// </summary>
    private string ResolveProfilePath(ServerProfileOverride serverOverride, SteamAccountProfile steamAccountProfile, Server server)
    {
        // An override is placed under the account's SteamId folder: for example, SteamId 123 with
        // "Enhanced" on server 42 gives "123\Server\42", and "Group:Raid" gives "123\Raid". A
        // rooted override is used as it is.
        if (!string.IsNullOrEmpty(serverOverride.ProfilePathOverride))
        {
            _logger.LogDebug("Server override has ProfilePathOverride: {ProfilePathOverride}", serverOverride.ProfilePathOverride);
            
            // Handle special case: "Enhanced"
            var effectiveProfilePath = ResolveProfilePathOverride(serverOverride.ProfilePathOverride, server);
            var steamAccount = steamAccountProfile.SteamAccount;
            // Without the loaded SteamAccount the override is dropped and the stored default path
            // is returned instead.
            if (steamAccount == null)
            {
                _logger.LogWarning("SteamAccountProfile is missing SteamAccount navigation for SteamAccountId={SteamAccountId}. Using DefaultProfilePath.", steamAccountProfile.SteamAccountId);
                return steamAccountProfile.DefaultProfilePath;
            }

            var resolvedPath = Path.IsPathRooted(effectiveProfilePath) ? effectiveProfilePath : $"{steamAccount.SteamId}\\{effectiveProfilePath}";
            _logger.LogDebug("Resolved server override profile path: {ResolvedPath} (from override: {ProfilePathOverride})", 
                resolvedPath, serverOverride.ProfilePathOverride);
            return resolvedPath; // Use override
        }

        _logger.LogDebug("Server override has no ProfilePathOverride, using DefaultProfilePath: {DefaultProfilePath}", 
            steamAccountProfile.DefaultProfilePath);
        // A null or empty override returns the stored DefaultProfilePath unchanged, which may
        // itself be empty.
        return steamAccountProfile.DefaultProfilePath;
    }

    /// <summary>
    /// Resolves the profile path for a group-level override.
    /// </summary>
    private string ResolveProfilePath(ServerGroupProfileOverride groupOverride, SteamAccountProfile steamAccountProfile, Server server)
    {
        // Same rules as the server version: an override goes under the SteamId folder, otherwise
        // the stored DefaultProfilePath is returned; an empty result is replaced by the default
        // path in the caller.
        if (!string.IsNullOrEmpty(groupOverride.ProfilePathOverride))
        {
            _logger.LogDebug("Group override has ProfilePathOverride: {ProfilePathOverride}", groupOverride.ProfilePathOverride);
            
            // Handle special case: "Enhanced"
            var effectiveProfilePath = ResolveProfilePathOverride(groupOverride.ProfilePathOverride, server);
            var steamAccount = steamAccountProfile.SteamAccount;
            if (steamAccount == null)
            {
                _logger.LogWarning("SteamAccountProfile is missing SteamAccount navigation for SteamAccountId={SteamAccountId}. Using DefaultProfilePath.", steamAccountProfile.SteamAccountId);
                return steamAccountProfile.DefaultProfilePath;
            }

            var resolvedPath = Path.IsPathRooted(effectiveProfilePath) ? effectiveProfilePath : $"{steamAccount.SteamId}\\{effectiveProfilePath}";
            _logger.LogDebug("Resolved group override profile path: {ResolvedPath} (from override: {ProfilePathOverride})", 
                resolvedPath, groupOverride.ProfilePathOverride);
            return resolvedPath; // Use override
        }

        _logger.LogDebug("Group override has no ProfilePathOverride, using DefaultProfilePath: {DefaultProfilePath}", 
            steamAccountProfile.DefaultProfilePath);
        return steamAccountProfile.DefaultProfilePath;
    }

    /// <summary>
    /// Resolves the profile path override value, handling special cases.
    /// </summary>
    private string ResolveProfilePathOverride(string profilePathOverride, Server server)
    {
        // The match is ordinal and case-sensitive. "Group:" is six characters, so the slice keeps
        // everything after it: "Group:Raid" becomes "Raid", and a bare "Group:" becomes empty,
        // leaving "123\".
        if (profilePathOverride.StartsWith("Group:", StringComparison.Ordinal))
        {
            return profilePathOverride[6..]; // Remove "Group:" prefix
        }
        
        // Only an exact, case-sensitive match counts; the server id gives one folder per server,
        // for example server 42 gives "Server\42".
        if (profilePathOverride == "Enhanced")
        {
            return $@"Server\{server.Id}"; // Auto-generate path for server
        }
        
        // Any other text is returned unchanged; the caller prefixes it with the SteamId unless it
        // is a rooted path.
        return profilePathOverride; // Use as-is for custom paths
    }

    /// <summary>
    /// Gets default profile settings using application settings service as fallback.
    /// </summary>
    private async Task<ResolvedProfileSettings> GetDefaultSettingsAsync(int? steamAccountId = null)
    {
        // The id is passed through to the settings service unchanged; every caller in this class
        // passes the account id.
        var playerName = await _settingsService.GetSettingAsync("PlayerName", "", steamAccountId);
        var resolvedPlayerName = !string.IsNullOrEmpty(playerName) ? playerName : "Welvaren";

        // Use "Default" as the profile path for settings-based defaults
        var profilePath = "Default";

        // The path "Default" is relative, so ResolveProfilePathAsync puts it directly under the
        // profiles root, and every account that falls back here gets that same folder.
        return new ResolvedProfileSettings
        {
            PlayerName = resolvedPlayerName,
            ProfilePath = profilePath,
            Source = !string.IsNullOrEmpty(playerName) ? "Settings PlayerName (per steam account)" : "Application default (Welvaren)"
        };
    }

    /// <summary>
    /// Resolves a profile path to an absolute path.
    /// </summary>
    public async Task<string?> ResolveProfilePathAsync(string profilePath)
    {
        try
        {
            if (string.IsNullOrEmpty(profilePath))
            {
                return null;
            }

            // If it's already absolute, validate and return
            if (Path.IsPathRooted(profilePath))
            {
                // A rooted path is accepted only if it already exists; a missing one returns null
                // rather than a path to create.
                if (Directory.Exists(profilePath))
                {
                    _logger.LogDebug("Using existing absolute profile path: {ProfilePath}", profilePath);
                    return profilePath;
                }

                _logger.LogWarning("Absolute profile path does not exist: {ProfilePath}", profilePath);
                return null;
            }

            // Resolve relative path to profiles root
            var profilesRoot = ProfilePaths.ProfilesRoot;
            if (string.IsNullOrWhiteSpace(profilesRoot))
            {
                _logger.LogError("Profiles root is not available");
                return null;
            }

            // For example, a root of C:\P and "123\Server\42" give C:\P\123\Server\42; existence
            // is not checked for relative paths.
            var fullPath = Path.Combine(profilesRoot, profilePath);
            _logger.LogDebug("Resolved relative profile path: {RelativePath} -> {FullPath}", profilePath, fullPath);
            return fullPath;
        }
        catch (Exception ex)
        {
            // Invalid path characters or a failure reading the profiles root end here as null, the
            // same result as an empty input.
            _logger.LogError(ex, "Error resolving profile path: {ProfilePath}", profilePath);
            return null;
        }
    }

    /// <summary>
    /// Gets the DayZ executable path from the well-known Steam install locations.
    /// </summary>
    private async Task<string?> GetDayZInstallationPathAsync()
    {
        try
        {
            // Candidates are tried in order, empty ones are skipped, and the first library whose
            // common game folder holds the executable wins.
            foreach (var libraryPath in PelleZa.Shared.WellKnownPaths.SteamInstallCandidates())
            {
                if (string.IsNullOrEmpty(libraryPath)) continue;
                var dayzPath = Path.Combine(libraryPath, "steamapps", "common", "DayZ");
                if (Directory.Exists(dayzPath))
                {
                    var exe = Path.Combine(dayzPath, "DayZ_x64.exe");
                    // Task.FromResult only wraps the found path; the search itself is synchronous
                    // file-system checks.
                    if (File.Exists(exe)) return await Task.FromResult<string?>(exe);
                }
            }

            return await Task.FromResult<string?>(null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detecting DayZ installation path");
            return await Task.FromResult<string?>(null);
        }
    }
}

/// <summary>
/// Represents the resolved profile settings for a user and server combination.
/// </summary>
public class ResolvedProfileSettings
{
    public string PlayerName { get; set; } = string.Empty;
    public string ProfilePath { get; set; } = string.Empty;
    /// <summary>
    /// Holds fixed text naming the step of the name chain that supplied PlayerName; it does not
    /// describe where ProfilePath came from.
    /// </summary>
    public string Source { get; set; } = string.Empty;
}
