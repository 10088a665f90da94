/*
 * Stores Steam account rows and their per-account profile rows. Each operation runs as one lambda
 * passed to the injected database runner, which supplies the context. Callers first get or create
 * an account by its Steam ID, then pass that row's integer Id to the profile methods. Lookup and
 * update methods log failures and return null, an empty list or false, while both get-or-create
 * methods log and rethrow. The IsActive flag is shared across all accounts:
 * UpdateActiveStatusAsync sets it, and GetMostRecentSteamAccountAsync prefers it when choosing an
 * account.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Entities;
using PelleZa.Database;

namespace PelleZa.Services;

/// <summary>
/// Service for managing steam account and profile CRUD operations via databaseRunner.
/// </summary>
public class SteamAccountService
{
    private readonly IDatabaseContextRunner _databaseRunner;
    /// <summary>
    /// Used only when a new profile is created without an explicit player name or profile path.
    /// </summary>
    private readonly SettingsService _settingsService;
    private readonly ILogger<SteamAccountService> _logger;

    /// <summary>
    /// All three dependencies are required, and a null one throws ArgumentNullException here, so no
    /// later method needs to null-check them.
    /// </summary>
    public SteamAccountService(
        IDatabaseContextRunner databaseRunner,
        SettingsService settingsService,
        ILogger<SteamAccountService> logger)
    {
        _databaseRunner = databaseRunner ?? throw new ArgumentNullException(nameof(databaseRunner));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    #region SteamAccount CRUD Operations

    /// <summary>
    /// Get or create a steam account by steam ID. Auto-creates if missing.
    /// An existing account's stored display name is never overwritten (preserves manual edits).
    /// </summary>
    public async Task<SteamAccount> GetOrCreateSteamAccountAsync(ulong steamId, string displayName)
    {
        // Any error from the query or the save is logged with the Steam ID and rethrown. Unlike
        // the lookup methods below, no fallback value is returned, so callers must handle the
        // exception.
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
                // Try to find existing account
                var existing = await context.SteamAccounts
                    .FirstOrDefaultAsync(sa => sa.SteamId == steamId);

                // An existing row is returned unchanged in both branches below. The name
                // comparison only decides whether a debug line is written, so a stored 'old' and
                // an incoming 'new' still leave 'old' in the database.
                if (existing != null)
                {
                    if (existing.DisplayName == displayName)
                    {
                        // Already has correct Steam name - no update needed
                        return existing;
                    }

                    // User has manually edited the name - preserve it
                    _logger.LogDebug(
                        "Skipping display name update for {SteamId} - stored name '{StoredName}' differs from Steam username '{SteamName}' (preserving manual edit)",
                        steamId, existing.DisplayName, displayName);
                    return existing;
                }

                // Create new account
                var now = DateTime.UtcNow;
                // A new account starts active, but other accounts' flags are not cleared here.
                // UpdateActiveStatusAsync is what leaves exactly one account active. Both
                // timestamps share one value, so the row starts with CreatedAt equal to UpdatedAt.
                var newAccount = new SteamAccount
                {
                    SteamId = steamId,
                    DisplayName = displayName,
                    IsActive = true,
                    CreatedAt = now,
                    UpdatedAt = now
                };

                context.SteamAccounts.Add(newAccount);
                // The save happens inside the lambda, so the returned entity has been written
                // before the caller uses it, for example to reach the profile methods.
                await context.SaveChangesAsync();

                _logger.LogInformation("Created new Steam account: {SteamId} ({DisplayName})",
                    steamId, displayName);

                return newAccount;
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting or creating Steam account for Steam ID {SteamId}", steamId);
            throw;
        }
    }

    /// <summary>
    /// Get a Steam account profile by account ID.
    /// </summary>
    public async Task<SteamAccountProfile?> GetSteamAccountProfileAsync(int steamAccountId)
    {
        // Errors become null, so a null result can mean either that no profile exists or that the
        // query failed.
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
                // No ordering is applied, so if one account has several profiles, this query does
                // not determine which one comes back.
                return await context.SteamAccountProfiles
                    .FirstOrDefaultAsync(sap => sap.SteamAccountId == steamAccountId);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting Steam account profile for account ID {SteamAccountId}", steamAccountId);
            return null;
        }
    }

    /// <summary>
    /// Get or create a Steam account profile by account ID.
    /// </summary>
    public async Task<SteamAccountProfile> GetOrCreateSteamAccountProfileAsync(
        int steamAccountId,
        string? defaultPlayerName = null,
        string? defaultProfilePath = null)
    {
        // As with account creation, errors are logged and rethrown rather than turned into a
        // default value.
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
                // Try to find existing profile
                var existing = await context.SteamAccountProfiles
                    .FirstOrDefaultAsync(sap => sap.SteamAccountId == steamAccountId);

                // The default arguments are ignored when a profile already exists; they only seed
                // a new row.
                if (existing != null)
                {
                    return existing;
                }

                // Create new profile
                var playerName = defaultPlayerName;
                // Only null falls back to the stored setting. A caller-supplied empty string is
                // stored as given.
                if (playerName == null)
                {
                    playerName = await _settingsService.GetSettingAsync(
                        "PlayerName", "Welvaren");
                }

                var profilePath = defaultProfilePath;
                if (profilePath == null)
                {
                    // The path falls back to the DefaultProfilePath setting, read through a
                    // get-or-create call that also carries a description. This differs from the
                    // player name, which uses a plain get with a fallback value.
                    profilePath = await _settingsService.GetOrCreateSettingAsync(
                        "DefaultProfilePath",
                        "",
                        "Default DayZ profile path");
                }

                var now = DateTime.UtcNow;
                // New profiles start with UseEnhancedProfiles on, matching the profile created in
                // UpdateSteamAccountProfileAsync.
                var newProfile = new SteamAccountProfile
                {
                    SteamAccountId = steamAccountId,
                    DefaultUsername = playerName,
                    DefaultProfilePath = profilePath,
                    UseEnhancedProfiles = true,
                    CreatedAt = now,
                    UpdatedAt = now
                };

                context.SteamAccountProfiles.Add(newProfile);
                await context.SaveChangesAsync();

                _logger.LogInformation("Created new Steam account profile for account ID {SteamAccountId}",
                    steamAccountId);

                return newProfile;
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting or creating Steam account profile for account ID {SteamAccountId}", steamAccountId);
            throw;
        }
    }

    /// <summary>
    /// Get all steam accounts.
    /// </summary>
    public async Task<List<SteamAccount>> GetAllSteamAccountsAsync()
    {
        // A failure returns an empty list, which the caller cannot tell apart from a database with
        // no accounts.
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
                // Profiles are loaded with each account, and accounts come back oldest first by
                // CreatedAt.
                return await context.SteamAccounts
                    .Include(sa => sa.SteamAccountProfiles)
                    .OrderBy(sa => sa.CreatedAt)
                    .ToListAsync();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting all Steam accounts");
            return new List<SteamAccount>();
        }
    }

    /// <summary>
    /// Get a steam account by Steam ID.
    /// </summary>
    public async Task<SteamAccount?> GetSteamAccountBySteamIdAsync(ulong steamId)
    {
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
                // Unlike GetOrCreateSteamAccountAsync, this lookup loads the account's profiles
                // along with it.
                return await context.SteamAccounts
                    .Include(sa => sa.SteamAccountProfiles)
                    .FirstOrDefaultAsync(sa => sa.SteamId == steamId);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting Steam account by Steam ID {SteamId}", steamId);
            return null;
        }
    }

    /// <summary>
    /// Get the most recent steam account: the active one, else the most recently updated.
    /// </summary>
    public async Task<SteamAccount?> GetMostRecentSteamAccountAsync()
    {
        // Returns null both when the table is empty and when the query fails.
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
                // Try active account first
                var active = await context.SteamAccounts
                    .Where(sa => sa.IsActive)
                    .OrderByDescending(sa => sa.UpdatedAt)
                    .FirstOrDefaultAsync();

                if (active != null)
                {
                    return active;
                }

                // Fallback to most recently updated account
                return await context.SteamAccounts
                    .OrderByDescending(sa => sa.UpdatedAt)
                    .ThenByDescending(sa => sa.CreatedAt)
                    .FirstOrDefaultAsync();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting most recent Steam account");
            return null;
        }
    }

    /// <summary>
    /// Update IsActive status for all accounts. Sets target account to true, all others to false.
    /// </summary>
    public async Task<bool> UpdateActiveStatusAsync(ulong currentSteamId)
    {
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
                // Every account is loaded and tracked, so one SaveChanges call below writes all
                // the changed flags together.
                var allAccounts = await context.SteamAccounts.ToListAsync();

                // Update all accounts: set target to true, all others to false
                foreach (var account in allAccounts)
                {
                    // Passing 0 clears every account. A Steam ID that matches no row also leaves
                    // all accounts inactive, and the method still returns true. Example: for
                    // accounts 111 and 222 and an input of 222, 111 becomes false and 222 becomes
                    // true.
                    account.IsActive = currentSteamId > 0 && account.SteamId == currentSteamId;
                }

                await context.SaveChangesAsync();
                _logger.LogInformation("Updated IsActive status for {Count} accounts (active: {ActiveSteamId})",
                    allAccounts.Count, currentSteamId > 0 ? currentSteamId.ToString() : "none");
                return true;
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating IsActive status for Steam accounts");
            return false;
        }
    }

    /// <summary>
    /// Update a Steam account profile. Updates display name in SteamAccount and defaults in SteamAccountProfile.
    /// </summary>
    public async Task<bool> UpdateSteamAccountProfileAsync(int steamAccountId, string displayName, string defaultPlayerName, string defaultProfilePath)
    {
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
                // The lookup is by the database Id, not the Steam ID. Profiles are included so the
                // check below sees an existing profile without a second query.
                var steamAccount = await context.SteamAccounts
                    .Include(sa => sa.SteamAccountProfiles)
                    .FirstOrDefaultAsync(sa => sa.Id == steamAccountId);

                if (steamAccount == null)
                {
                    _logger.LogWarning("Steam account with ID {SteamAccountId} not found for update", steamAccountId);
                    return false;
                }

                // The display name is overwritten unconditionally here. This is the edit path
                // whose result GetOrCreateSteamAccountAsync later leaves untouched.
                steamAccount.DisplayName = displayName;
                steamAccount.UpdatedAt = DateTime.UtcNow;

                // Only the first loaded profile is updated; any further profiles for the account
                // are left as they are.
                var profile = steamAccount.SteamAccountProfiles.FirstOrDefault();
                if (profile == null)
                {
                    // Create profile if it doesn't exist
                    profile = new SteamAccountProfile
                    {
                        SteamAccountId = steamAccountId,
                        DefaultUsername = defaultPlayerName,
                        DefaultProfilePath = defaultProfilePath,
                        UseEnhancedProfiles = true,
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow
                    };
                    context.SteamAccountProfiles.Add(profile);
                }
                else
                {
                    profile.DefaultUsername = defaultPlayerName;
                    profile.DefaultProfilePath = defaultProfilePath;
                    profile.UpdatedAt = DateTime.UtcNow;
                }

                // One save writes the account change and the profile insert or update together.
                await context.SaveChangesAsync();

                _logger.LogInformation("Updated Steam account profile: ID {SteamAccountId}, DisplayName: {DisplayName}",
                    steamAccountId, displayName);

                return true;
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating Steam account profile for account ID {SteamAccountId}", steamAccountId);
            return false;
        }
    }

    #endregion
}
