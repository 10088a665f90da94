/*
 * Works out the player name and profile folder to use when launching a server for one Steam
 * account, and turns a profile path into an absolute directory on disk.
 * ResolveProfileSettingsAsync checks three levels in order: a per-server override row, then a
 * per-group override row, then per-account settings and the account profile's defaults. Each
 * override kind has its own pair of name and path resolvers. Relative override paths are prefixed
 * with the account's SteamId. Any missing server, profile or navigation, and any exception, falls
 * back to GetDefaultSettingsAsync. ResolveProfilePathAsync and EnsureProfileDirectoryExistsAsync
 * then anchor relative results under the EnhancedProfilePath setting.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Database;

namespace PelleZa.Services;

/// <summary>
/// Service for resolving profile settings (PlayerName and ProfilePath) for server launches
/// </summary>
public class ProfileResolutionService
{
    private readonly ILogger<ProfileResolutionService> _logger;
    private readonly IDatabaseContextRunner _database;
    /// <summary>
    /// Settings are read from here under two keys: "PlayerName", scoped to a Steam account, and
    /// "EnhancedProfilePath", read without an account.
    /// </summary>
    private readonly SettingsService _settingsService;

    public ProfileResolutionService(
        ILogger<ProfileResolutionService> logger,
        IDatabaseContextRunner database,
        SettingsService settingsService)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
    }

    /// <summary>
    /// Resolves profile settings for a server launch.
    /// Resolution order:
    /// 1. Check if server has ServerProfileOverride -> use it
    /// 2. Check if server has ServerGroupProfileOverride -> use it
    /// 3. Fall back to application-level defaults (SteamAccountProfile + Settings)
    /// </summary>
    /// <param name="steamAccountId">The Steam account ID</param>
    /// <param name="serverId">The server ID</param>
    /// <returns>Resolved profile settings containing PlayerName and ProfilePath</returns>
    public async Task<ResolvedProfileSettings> ResolveProfileSettingsAsync(int steamAccountId, int serverId)
    {
        try
        {
            // All queries share the one db handed to this callback, and every result, defaults
            // included, is returned through ExecuteAsync.
            return await _database.ExecuteAsync(async db =>
            {
                var server = await db.Servers.FirstOrDefaultAsync(s => s.Id == serverId);
                // An unknown server id skips every override and goes straight to defaults, so the
                // ProfilePath becomes the bare "Default".
                if (server == null)
                {
                    _logger.LogWarning("Server {ServerId} not found, using default settings", serverId);
                    return await GetDefaultSettingsAsync(steamAccountId);
                }
                // SteamAccount is eager-loaded because its SteamId prefixes relative override
                // paths and the final default path further down.
                var steamAccountProfile = await db.SteamAccountProfiles
                    .Include(sap => sap.SteamAccount)
                    .FirstOrDefaultAsync(sap => sap.SteamAccountId == steamAccountId);

                if (steamAccountProfile == null)
                {
                    _logger.LogWarning("No Steam account profile found for Steam account {SteamAccountId}, using default settings", steamAccountId);
                    return await GetDefaultSettingsAsync(steamAccountId);
                }
                _logger.LogInformation("Checking for server-specific override: SteamAccountId={SteamAccountId}, ServerId={ServerId}",
                    steamAccountId, serverId);

                // PlayerName is included so the server resolver can read PlayerName.Name without
                // another query. Once a server row matches, it decides both name and path, even
                // when its own fields are empty, because its resolvers fall back internally.
                var serverOverride = await db.ServerProfileOverrides
                    .Include(so => so.PlayerName)
                    .FirstOrDefaultAsync(so => so.SteamAccountId == steamAccountId && so.ServerId == serverId);

                if (serverOverride != null)
                {
                    _logger.LogDebug("Server override found: ProfilePathOverride={ProfilePathOverride}, UsernameOverride={UsernameOverride}, PlayerNameId={PlayerNameId}",
                        serverOverride.ProfilePathOverride ?? "(null)",
                        serverOverride.UsernameOverride ?? "(null)",
                        serverOverride.PlayerNameId?.ToString() ?? "(null)");

                    // For example, an override with empty UsernameOverride, a linked PlayerName
                    // "Rook" and ProfilePathOverride "Enhanced" on server 42 gives PlayerName
                    // "Rook" and ProfilePath "<SteamId>\Server\42".
                    var playerName = await ResolvePlayerNameAsync(serverOverride, steamAccountProfile, steamAccountId);
                    var profilePath = ResolveProfilePath(serverOverride, steamAccountProfile, server);

                    var resolvedSettings = new ResolvedProfileSettings
                    {
                        PlayerName = playerName,
                        ProfilePath = profilePath,
                        Source = "Server-specific override"
                    };

                    _logger.LogInformation("Using server-specific override for server {ServerId}: PlayerName={PlayerName}, ProfilePath={ProfilePath}",
                        serverId, resolvedSettings.PlayerName, resolvedSettings.ProfilePath);

                    return resolvedSettings;
                }

                // These stay null when there is no group override, which lets the chains below
                // fall through to per-account and profile defaults.
                string? groupProfilePath = null;
                string? groupPlayerName = null;

                // The group lookup only runs when GroupId is greater than 1. Any server with
                // GroupId 0 or 1 goes straight to the per-account fallbacks.
                if (server.GroupId > 1)
                {
                    _logger.LogInformation("Checking for group-level override: SteamAccountId={SteamAccountId}, ServerGroupId={ServerGroupId}",
                        steamAccountId, server.GroupId);

                    var groupOverride = await db.ServerGroupProfileOverrides
                        .FirstOrDefaultAsync(go => go.SteamAccountId == steamAccountId && go.ServerGroupId == server.GroupId);

                    if (groupOverride != null)
                    {
                        _logger.LogDebug("Group override found: ProfilePathOverride={ProfilePathOverride}, UsernameOverride={UsernameOverride}",
                            groupOverride.ProfilePathOverride ?? "(null)",
                            groupOverride.UsernameOverride ?? "(null)");

                        // If the group row has no ProfilePathOverride, this returns the profile's
                        // DefaultProfilePath, so groupProfilePath is non-empty whenever that
                        // default is.
                        groupProfilePath = ResolveProfilePath(groupOverride, steamAccountProfile, server);
                        groupPlayerName = await ResolvePlayerNameAsync(groupOverride, steamAccountProfile, steamAccountId);

                        _logger.LogDebug("Group override resolved: ProfilePath={ProfilePath}, PlayerName={PlayerName}", groupProfilePath, groupPlayerName);
                    }
                }
                // This is read even when a group name is already set, because the Source text
                // below checks it as well.
                var perAccountPlayerName = await _settingsService.GetSettingAsync("PlayerName", "", steamAccountId);
                string finalPlayerName;
                // Priority is group name, then the per-account setting, then DefaultUsername, then
                // the literal "Welvaren". The same order is used inside both
                // ResolvePlayerNameAsync overloads.
                if (!string.IsNullOrEmpty(groupPlayerName))
                {
                    finalPlayerName = groupPlayerName;
                }
                else if (!string.IsNullOrEmpty(perAccountPlayerName))
                {
                    finalPlayerName = perAccountPlayerName;
                }
                else if (!string.IsNullOrEmpty(steamAccountProfile.DefaultUsername))
                {
                    finalPlayerName = steamAccountProfile.DefaultUsername;
                }
                else
                {
                    finalPlayerName = "Welvaren";
                }

                var steamAccount = steamAccountProfile.SteamAccount;
                // This check comes after the names were computed, so a missing navigation discards
                // them. GetDefaultSettingsAsync then returns the per-account name and the
                // unprefixed "Default" path.
                if (steamAccount == null)
                {
                    _logger.LogWarning("SteamAccountProfile is missing SteamAccount navigation for SteamAccountId={SteamAccountId}. Falling back to defaults.", steamAccountId);
                    return await GetDefaultSettingsAsync(steamAccountId);
                }

                // Without a group path the folder is "<SteamId>\Default". For SteamId 123 that
                // gives "123\Default", which is not combined with DefaultProfilePath.
                var finalProfilePath = !string.IsNullOrEmpty(groupProfilePath)
                    ? groupProfilePath
                    : $"{steamAccount.SteamId}\\Default";
                    // The group resolver always returns a non-empty string: its last resort is
                    // "Welvaren". So whenever a group override row exists, Source reads
                    // "Group-level override", even if the name came from a later fallback.
                    var defaultSettings = new ResolvedProfileSettings
                    {
                        PlayerName = finalPlayerName,
                        ProfilePath = finalProfilePath,
                        Source = !string.IsNullOrEmpty(groupPlayerName)
                            ? "Group-level override"
                            : (!string.IsNullOrEmpty(perAccountPlayerName)
                                ? "Settings PlayerName (per steam account)"
                                : (!string.IsNullOrEmpty(steamAccountProfile.DefaultUsername)
                                    ? "Default profile settings"
                                    : "Application default (Welvaren)"))
                    };

                _logger.LogDebug("Using default settings for server {ServerId}: PlayerName={PlayerName}, ProfilePath={ProfilePath}, Source={Source}",
                    serverId, defaultSettings.PlayerName, defaultSettings.ProfilePath, defaultSettings.Source);

                return defaultSettings;
            });
        }
        catch (Exception ex)
        {
            // Any exception from the queries, the settings reads or the resolvers ends here and
            // yields the plain default settings instead of propagating.
            _logger.LogError(ex, "Error resolving profile settings for Steam account {SteamAccountId} and server {ServerId}", steamAccountId, serverId);
            return await GetDefaultSettingsAsync(steamAccountId);
        }
    }

    /// <summary>
    /// Ensures that a profile directory exists, creating it if necessary
    /// </summary>
    /// <param name="profilePath">The profile path to check/create</param>
    /// <returns>True if directory exists or was created successfully, false otherwise</returns>
    public async Task<bool> EnsureProfileDirectoryExistsAsync(string profilePath)
    {
        try
        {
            if (string.IsNullOrEmpty(profilePath))
            {
                _logger.LogWarning("Profile path is null or empty, cannot ensure directory exists");
                return false;
            }

            // A rooted path resolves only if the directory already exists, so new folders can only
            // be created for relative paths joined under EnhancedProfilePath.
            var resolvedPath = await ResolveProfilePathAsync(profilePath);
            if (string.IsNullOrEmpty(resolvedPath))
            {
                _logger.LogError("Failed to resolve profile path: {ProfilePath}", profilePath);
                return false;
            }

            if (Directory.Exists(resolvedPath))
            {
                _logger.LogDebug("Profile directory already exists: {ProfilePath}", resolvedPath);
                return true;
            }

            _logger.LogInformation("Creating profile directory: {ProfilePath}", resolvedPath);
            // CreateDirectory also creates missing parent folders. A failure throws into the catch
            // below, which returns false. The re-check after it confirms the folder is present
            // before returning true.
            Directory.CreateDirectory(resolvedPath);
            
            if (Directory.Exists(resolvedPath))
            {
                _logger.LogInformation("Successfully created profile directory: {ProfilePath}", resolvedPath);
                return true;
            }
            else
            {
                _logger.LogError("Failed to create profile directory: {ProfilePath}", resolvedPath);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error ensuring profile directory exists: {ProfilePath}", profilePath);
            return false;
        }
    }

    /// <summary>
    /// Resolves the player name from server override
    /// </summary>
    private async Task<string> ResolvePlayerNameAsync(ServerProfileOverride serverOverride, SteamAccountProfile steamAccountProfile, int steamAccountId)
    {
        // The server resolver checks UsernameOverride first, then the linked PlayerName record
        // loaded by the Include in the caller, and only then the shared fallbacks.
        if (!string.IsNullOrEmpty(serverOverride.UsernameOverride))
        {
            return serverOverride.UsernameOverride;
        }

        if (serverOverride.PlayerName != null)
        {
            return serverOverride.PlayerName.Name;
        }

        // After the override's own fields, the fallbacks are per-account setting, then
        // DefaultUsername, then "Welvaren", the same order as the group and default chains.
        var perAccountPlayerName = await _settingsService.GetSettingAsync("PlayerName", "", steamAccountId);
        if (!string.IsNullOrEmpty(perAccountPlayerName))
        {
            return perAccountPlayerName;
        }

        if (!string.IsNullOrEmpty(steamAccountProfile.DefaultUsername))
        {
            return steamAccountProfile.DefaultUsername;
        }

        return "Welvaren";
    }

    /// <summary>
    /// Resolves the player name from group override
    /// </summary>
    private async Task<string> ResolvePlayerNameAsync(ServerGroupProfileOverride groupOverride, SteamAccountProfile steamAccountProfile, int steamAccountId)
    {
        // Unlike the server resolver, the group resolver has no linked PlayerName step. An empty
        // UsernameOverride goes straight to the per-account setting.
        if (!string.IsNullOrEmpty(groupOverride.UsernameOverride))
        {
            return groupOverride.UsernameOverride;
        }

        var perAccountPlayerName = await _settingsService.GetSettingAsync("PlayerName", "", steamAccountId);
        if (!string.IsNullOrEmpty(perAccountPlayerName))
        {
            return perAccountPlayerName;
        }

        if (!string.IsNullOrEmpty(steamAccountProfile.DefaultUsername))
        {
            return steamAccountProfile.DefaultUsername;
        }

        return "Welvaren";
    }

    /// <summary>
    /// Resolves the profile path from server override
    /// </summary>
    private string ResolveProfilePath(ServerProfileOverride serverOverride, SteamAccountProfile steamAccountProfile, Server server)
    {
        // An empty override path means the profile's DefaultProfilePath is used as stored, with no
        // SteamId prefix and no "Group:" or "Enhanced" handling.
        if (!string.IsNullOrEmpty(serverOverride.ProfilePathOverride))
        {
            _logger.LogDebug("Server override has ProfilePathOverride: {ProfilePathOverride}", serverOverride.ProfilePathOverride);
            var resolvedOverride = ResolveProfilePathOverride(serverOverride.ProfilePathOverride, server);
            // The SteamId prefix keeps one account's override folders apart from another's; a
            // rooted override is used as it is.
            // Without the navigation the override is dropped in favour of DefaultProfilePath,
            // which is returned unprefixed.
            var steamAccount = steamAccountProfile.SteamAccount;
            if (steamAccount == null)
            {
                _logger.LogWarning("SteamAccountProfile is missing SteamAccount navigation for SteamAccountId={SteamAccountId}. Using DefaultProfilePath.", steamAccountProfile.SteamAccountId);
                return steamAccountProfile.DefaultProfilePath;
            }
            // For SteamId 123, the override "Group:Alpha" resolves to "Alpha" and becomes
            // "123\Alpha", while "C:\Profiles\X" is rooted and passes through unchanged.
            var resolvedPath = Path.IsPathRooted(resolvedOverride) ? resolvedOverride : $"{steamAccount.SteamId}\\{resolvedOverride}";
            _logger.LogDebug("Resolved server override profile path: {ResolvedPath} (from override: {ProfilePathOverride})", resolvedPath, serverOverride.ProfilePathOverride);
            return resolvedPath;
        }

        _logger.LogDebug("Server override has no ProfilePathOverride, using DefaultProfilePath: {DefaultProfilePath}", steamAccountProfile.DefaultProfilePath);
        return steamAccountProfile.DefaultProfilePath;
    }

    /// <summary>
    /// Resolves the profile path from group override
    /// </summary>
    private string ResolveProfilePath(ServerGroupProfileOverride groupOverride, SteamAccountProfile steamAccountProfile, Server server)
    {
        // This mirrors the server-override version step for step. Any change to the prefix or
        // fallback rules needs to be made in both.
        if (!string.IsNullOrEmpty(groupOverride.ProfilePathOverride))
        {
            _logger.LogDebug("Group override has ProfilePathOverride: {ProfilePathOverride}", groupOverride.ProfilePathOverride);
            var resolvedOverride = ResolveProfilePathOverride(groupOverride.ProfilePathOverride, server);
            var steamAccount = steamAccountProfile.SteamAccount;
            if (steamAccount == null)
            {
                _logger.LogWarning("SteamAccountProfile is missing SteamAccount navigation for SteamAccountId={SteamAccountId}. Using DefaultProfilePath.", steamAccountProfile.SteamAccountId);
                return steamAccountProfile.DefaultProfilePath;
            }
            var resolvedPath = Path.IsPathRooted(resolvedOverride) ? resolvedOverride : $"{steamAccount.SteamId}\\{resolvedOverride}";
            _logger.LogDebug("Resolved group override profile path: {ResolvedPath} (from override: {ProfilePathOverride})", resolvedPath, groupOverride.ProfilePathOverride);
            return resolvedPath;
        }

        _logger.LogDebug("Group override has no ProfilePathOverride, using DefaultProfilePath: {DefaultProfilePath}", steamAccountProfile.DefaultProfilePath);
        return steamAccountProfile.DefaultProfilePath;
    }

    /// <summary>
    /// Resolves profile path override - handles special cases like "Enhanced" or "Group:X"
    /// </summary>
    private string ResolveProfilePathOverride(string profilePathOverride, Server server)
    {
        // The six characters removed are exactly "Group:", so "Group:Alpha" yields "Alpha".
        // "Group:" alone yields an empty string, which the caller then prefixes to "<SteamId>\".
        if (profilePathOverride.StartsWith("Group:"))
        {
            return profilePathOverride.Substring(6);
        }

        // Only the exact, case-sensitive value "Enhanced" is expanded: for server 42 it becomes
        // "Server\42". Every other value is returned as given.
        if (profilePathOverride == "Enhanced")
        {
            return $"Server\\{server.Id}";
        }

        return profilePathOverride;
    }

    /// <summary>
    /// Gets default settings from application settings
    /// </summary>
    private async Task<ResolvedProfileSettings> GetDefaultSettingsAsync(int? steamAccountId = null)
    {
        // The setting lookup is scoped to the given account. The parameter defaults to null, but
        // every call in this class passes an account id.
        var playerName = await _settingsService.GetSettingAsync("PlayerName", "", steamAccountId);

        // An empty or missing per-account setting falls back to "Welvaren", and Source records
        // which of the two was used.
        var resolvedPlayerName = !string.IsNullOrEmpty(playerName) ? playerName : "Welvaren";

        // Unlike the main resolution path, this default carries no SteamId prefix.
        var profilePath = "Default";

        return new ResolvedProfileSettings
        {
            PlayerName = resolvedPlayerName,
            ProfilePath = profilePath,
            Source = !string.IsNullOrEmpty(playerName)
                ? "Settings PlayerName (per steam account)"
                : "Application default (Welvaren)"
        };
    }

    /// <summary>
    /// Resolves a profile path to an absolute path, handling relative paths by combining with the configured enhanced profile path
    /// </summary>
    /// <param name="profilePath">The profile path (can be relative or absolute)</param>
    /// <returns>The resolved absolute profile path, or null if resolution fails</returns>
    public async Task<string?> ResolveProfilePathAsync(string profilePath)
    {
        try
        {
            if (string.IsNullOrEmpty(profilePath))
            {
                return null;
            }

            // Rooted paths are never created here. One that does not exist returns null, which
            // EnsureProfileDirectoryExistsAsync reports as a resolution failure.
            if (Path.IsPathRooted(profilePath))
            {
                if (Directory.Exists(profilePath))
                {
                    _logger.LogDebug("Using existing absolute profile path: {ProfilePath}", profilePath);
                    return profilePath;
                }
                else
                {
                    _logger.LogWarning("Absolute profile path does not exist: {ProfilePath}", profilePath);
                    return null;
                }
            }

            // The EnhancedProfilePath setting is read without an account id, so every account
            // shares the same base folder for relative profile paths.
            var enhancedProfilePath = await _settingsService.GetSettingAsync("EnhancedProfilePath", "");
            if (string.IsNullOrEmpty(enhancedProfilePath))
            {
                _logger.LogError("Enhanced profile path not configured in settings");
                return null;
            }

            // For example, base "D:\Profiles" and relative "123\Default" give
            // "D:\Profiles\123\Default". This path is returned whether or not the folder exists.
            var resolvedPath = Path.Combine(enhancedProfilePath, profilePath);
            _logger.LogDebug("Resolved relative profile path: {RelativePath} -> {FullPath}", profilePath, resolvedPath);
            return resolvedPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resolving profile path: {ProfilePath}", profilePath);
            return null;
        }
    }

    /// <summary>
    /// Gets DayZ installation path from the default Steam library location
    /// </summary>
    private Task<string?> GetDayZInstallationPathAsync()
    {
        try
        {
            // If the ProgramFiles(x86) variable is unset, concatenating null adds nothing, and the
            // check runs against the rooted "\Steam\steamapps\common\DayZ".
            var steamPath = Environment.GetEnvironmentVariable("ProgramFiles(x86)") + @"\Steam\steamapps\common\DayZ";
            if (Directory.Exists(steamPath))
            {
                // Only the folder's presence is checked. The returned executable path is not
                // checked for existence.
                return Task.FromResult<string?>(Path.Combine(steamPath, "DayZ_x64.exe"));
            }

            return Task.FromResult<string?>(null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detecting DayZ installation path");
            return Task.FromResult<string?>(null);
        }
    }
}

/// <summary>
/// Represents resolved profile settings for a server launch
/// </summary>
public class ResolvedProfileSettings
{
    /// <summary>
    /// The resolved player name for the server
    /// </summary>
    public string PlayerName { get; set; } = string.Empty;

    /// <summary>
    /// The resolved profile path (can be relative or absolute)
    /// </summary>
    public string ProfilePath { get; set; } = string.Empty;

    /// <summary>
    /// Description of where the settings were resolved from (for debugging/logging)
    /// </summary>
    public string Source { get; set; } = string.Empty;
}
