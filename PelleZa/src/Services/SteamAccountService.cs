/*
 * Records the user's platform accounts, keyed by their 64-bit Steam ID, plus one launch profile
 * per account, in a SQLite store through Entity Framework Core. Each public method does its work
 * inside a callback handed to the database runner, which supplies the context. Accounts are
 * created on first sight and then keep their stored display name. New profiles take defaults from
 * the caller, from settings, or from the account's Steam ID. The two create paths log and rethrow,
 * while lookups and updates log and then return null, an empty list or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Database;

namespace PelleZa.Services;

public class SteamAccountService
{
    /// <summary>
    /// Every query and save goes through this runner's ExecuteAsync callback; the service keeps no
    /// context of its own.
    /// </summary>
    private readonly IDatabaseContextRunner _databaseRunner;
    /// <summary>
    /// Consulted only when a new profile gets no player name from the caller.
    /// </summary>
    private readonly SettingsService _settingsService;
    private readonly ILogger<SteamAccountService> _logger;

    public SteamAccountService(
        IDatabaseContextRunner databaseRunner,
        SettingsService settingsService,
        ILogger<SteamAccountService> logger)
    {
        // The dependencies are checked once here, so the methods below use the fields without null
        // checks.
        _databaseRunner = databaseRunner ?? throw new ArgumentNullException(nameof(databaseRunner));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns the row for steamId, inserting one with displayName only when none exists. An
    /// existing row is returned as stored, so a later call with a different displayName leaves the
    /// name unchanged and only logs the difference.
    /// </summary>
    public async Task<SteamAccount> GetOrCreateSteamAccountAsync(ulong steamId, string displayName)
    {
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
                var existingAccount = await context.SteamAccounts
                    .FirstOrDefaultAsync(sa => sa.SteamId == steamId);

                if (existingAccount != null)
                {
                    // Never overwrite a user's manual rename — Steam persona
                    // names change often and picking one up silently would undo
                    // a choice the user deliberately made. The stored
                    // DisplayName is our source of truth once the row exists.
                    if (existingAccount.DisplayName != displayName)
                        _logger.LogDebug(
                            "Skipping display name update for {SteamId} - stored name '{StoredName}' differs from Steam username '{SteamName}' (preserving manual edit)",
                            steamId,
                            existingAccount.DisplayName,
                            displayName);

                    return existingAccount;
                }

                // One timestamp feeds both fields, so a new row starts with CreatedAt equal to
                // UpdatedAt. New rows start active, and other rows keep their IsActive value until
                // UpdateActiveStatusAsync runs.
                var now = DateTime.UtcNow;
                var newAccount = new SteamAccount
                {
                    SteamId = steamId,
                    DisplayName = displayName,
                    IsActive = true,
                    CreatedAt = now,
                    UpdatedAt = now
                };

                context.SteamAccounts.Add(newAccount);
                await context.SaveChangesAsync();

                _logger.LogInformation("Created new Steam account: {SteamId} ({DisplayName})",
                    steamId, displayName);

                return newAccount;
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting or creating Steam account for Steam ID {SteamId}", steamId);
            // Rethrowing means a failed lookup or insert surfaces as an exception, because this
            // method has no null result to report it with.
            throw;
        }
    }

    /// <summary>
    /// Looks up by the account's row Id, not its Steam ID. An error is logged and returned as null,
    /// exactly like a missing profile.
    /// </summary>
    public async Task<SteamAccountProfile?> GetSteamAccountProfileAsync(int steamAccountId)
    {
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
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
    /// Returns an existing profile untouched and ignores both defaults; otherwise it creates one.
    /// The player name comes from the argument, then from the PlayerName setting with a built-in
    /// fallback. The path comes from the argument unless that is blank.
    /// </summary>
    public async Task<SteamAccountProfile> GetOrCreateSteamAccountProfileAsync(
        int steamAccountId,
        string? defaultPlayerName = null,
        string? defaultProfilePath = null)
    {
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
                var existingProfile = await context.SteamAccountProfiles
                    .FirstOrDefaultAsync(sap => sap.SteamAccountId == steamAccountId);

                if (existingProfile != null)
                {
                    return existingProfile;
                }

                // Create new profile with defaults
                var playerName = defaultPlayerName ?? await _settingsService.GetSettingAsync("PlayerName", "Welvaren");
                string profilePath;
                if (!string.IsNullOrWhiteSpace(defaultProfilePath))
                {
                    profilePath = defaultProfilePath;
                }
                else
                {
                    // The Steam ID is needed to build the default path. If no account has this Id,
                    // 0 is passed to ProfilePaths and the profile is still inserted.
                    var steamAccount = await context.SteamAccounts
                        .FirstOrDefaultAsync(sa => sa.Id == steamAccountId);
                    profilePath = ProfilePaths.GetDefaultProfileRelative(steamAccount?.SteamId ?? 0);
                }

                var now = DateTime.UtcNow;
                var newProfile = new SteamAccountProfile
                {
                    SteamAccountId = steamAccountId,
                    DefaultUsername = playerName,
                    DefaultProfilePath = profilePath,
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
            _logger.LogError(ex, "Error getting or creating Steam account profile for account ID {SteamAccountId}",
                steamAccountId);
            throw;
        }
    }

    /// <summary>Gets all Steam accounts ordered by creation date</summary>
    public async Task<List<SteamAccount>> GetAllSteamAccountsAsync()
    {
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
                // Each account is loaded together with its profiles, oldest first. On error an
                // empty list is returned, so callers cannot tell a failure from having no
                // accounts.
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

    /// <summary>Gets a Steam account by Steam ID</summary>
    public async Task<SteamAccount?> GetSteamAccountBySteamIdAsync(ulong steamId)
    {
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
                // Loads the account's profiles along with it. A failure is returned as null, the
                // same as no match.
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

    /// <summary>Gets the most recently used Steam account (active, or by updated date)</summary>
    public async Task<SteamAccount?> GetMostRecentSteamAccountAsync()
    {
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
                // First try active accounts
                var activeAccount = await context.SteamAccounts
                    .Where(sa => sa.IsActive)
                    .OrderByDescending(sa => sa.UpdatedAt)
                    .FirstOrDefaultAsync();

                if (activeAccount != null)
                    return activeAccount;

                // Fall back to most recently updated account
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
    /// Updates the IsActive status for all accounts.
    /// Pass 0 to mark all as inactive.
    /// </summary>
    public async Task<bool> UpdateActiveStatusAsync(ulong currentSteamId)
    {
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
                // Every row is loaded and rewritten, so only rows matching currentSteamId are left
                // active.
                var allAccounts = await context.SteamAccounts.ToListAsync();

                foreach (var account in allAccounts)
                {
                    // The > 0 guard makes 0 mean that no account is active. With rows for IDs 5
                    // and 7, passing 7 leaves only 7 active, while passing 0 clears both.
                    account.IsActive = currentSteamId > 0 && account.SteamId == currentSteamId;
                }

                await context.SaveChangesAsync();

                _logger.LogInformation(
                    "Updated IsActive status for {Count} accounts (active: {ActiveSteamId})",
                    allAccounts.Count,
                    currentSteamId > 0 ? currentSteamId.ToString() : "none");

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
    /// Sets a Steam account's display name — the name shown in the client's
    /// account list. Blank input falls back to the Steam username so the
    /// account can never end up nameless. No-op (returns false) when the
    /// account doesn't exist.
    /// </summary>
    public async Task<bool> RenameSteamAccountAsync(ulong steamId, string displayName, string? steamUsername = null)
    {
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
                var account = await context.SteamAccounts
                    .FirstOrDefaultAsync(sa => sa.SteamId == steamId);
                if (account == null)
                {
                    _logger.LogWarning("Steam account {SteamId} not found; cannot rename", steamId);
                    return false;
                }

                // Input such as "  Alice " becomes "Alice". A null or all-blank name falls through
                // to the Steam username.
                var trimmed = displayName?.Trim();
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    if (string.IsNullOrWhiteSpace(steamUsername))
                        return true; // nothing to fall back to — keep current name

                    _logger.LogInformation("Steam account {SteamId} renamed back to its Steam username", steamId);
                    trimmed = steamUsername.Trim();
                }

                // The ordinal comparison means a case-only change, such as "alice" to "Alice", is
                // saved. An identical name returns true with no write and no new UpdatedAt.
                if (string.Equals(account.DisplayName, trimmed, StringComparison.Ordinal))
                    return true;

                _logger.LogInformation(
                    "Renaming Steam account {SteamId}: '{Old}' -> '{New}'",
                    steamId, account.DisplayName, trimmed);
                account.DisplayName = trimmed;
                account.UpdatedAt = DateTime.UtcNow;
                await context.SaveChangesAsync();
                return true;
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to rename Steam account {SteamId}", steamId);
            return false;
        }
    }

    /// <summary>Updates a Steam account and its profile</summary>
    public async Task<bool> UpdateSteamAccountProfileAsync(int steamAccountId, string displayName, string defaultPlayerName, string defaultProfilePath)
    {
        try
        {
            return await _databaseRunner.ExecuteAsync(async context =>
            {
                // Finds the account by row Id, not Steam ID, and overwrites DisplayName as given,
                // without the trimming or blank fallback that RenameSteamAccountAsync applies.
                var steamAccount = await context.SteamAccounts
                    .Include(sa => sa.SteamAccountProfiles)
                    .FirstOrDefaultAsync(sa => sa.Id == steamAccountId);

                if (steamAccount == null)
                {
                    _logger.LogWarning("Steam account with ID {SteamAccountId} not found for update", steamAccountId);
                    return false;
                }

                // Update Steam account
                steamAccount.DisplayName = displayName;
                steamAccount.UpdatedAt = DateTime.UtcNow;

                // Update or create profile
                var profile = steamAccount.SteamAccountProfiles.FirstOrDefault();
                if (profile == null)
                {
                    profile = new SteamAccountProfile
                    {
                        SteamAccountId = steamAccountId,
                        DefaultUsername = defaultPlayerName,
                        DefaultProfilePath = defaultProfilePath,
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

                // A single save writes the account change together with the profile insert or
                // update.
                await context.SaveChangesAsync();

                _logger.LogInformation("Updated Steam account profile: ID {SteamAccountId}, DisplayName: {DisplayName}",
                    steamAccountId, displayName);

                return true;
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating Steam account profile for account ID {SteamAccountId}", steamAccountId);
            // Both a missing account and a failure return false; only the log tells them apart.
            return false;
        }
    }
}
