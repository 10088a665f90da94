/*
 * Stores string key/value settings in the Settings table, each scoped either globally (null
 * account id) or to one Steam account id, with an in-memory dictionary in front of the database.
 * Reads check the cache first, then query the row for that exact scope. When an account-scoped
 * read misses, it falls back to the global value and caches that value under the account key.
 * Writes go through SetSettingAsync, which saves one setting at a time under a lock shared by all
 * instances and updates the cache only after the save succeeds. The setup flag, the layout-reset
 * flag and the JSON list of workshop ids are built on these primitives.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Database;

namespace PelleZa.Services;

/// <summary>
/// Service for managing settings in the database.
/// </summary>
public class SettingsService
{
    /// <summary>
    /// Global key whose value is a sorted JSON array of workshop ids, for example [3,7,9].
    /// </summary>
    private const string UnsubscribedWorkshopIdsKey = "UnsubscribedWorkshopIds";
    private const string UiLayoutResetPendingKey = "UiLayout.ResetPending";

    private readonly IDatabaseContextRunner _databaseRunner;
    private readonly ILogger<SettingsService> _logger;
    /// <summary>
    /// Keyed by GetCacheKey output and held per instance. Entries stay until they are overwritten,
    /// deleted or cleared by ClearCache, so database changes made outside this instance are not
    /// seen in the meantime.
    /// </summary>
    private readonly Dictionary<string, string> _settingsCache;
    /// <summary>
    /// Static, so all SettingsService instances share one permit and their SetSettingAsync saves
    /// run one at a time; reads and deletes do not take it.
    /// </summary>
    private static readonly SemaphoreSlim WriteLock = new(1, 1);
    /// <summary>
    /// Static, so adding and removing unsubscribed workshop ids read and save the list one at a time.
    /// </summary>
    private static readonly SemaphoreSlim UnsubscribedIdsLock = new(1, 1);

    /// <summary>
    /// Initializes a new instance of the SettingsService.
    /// </summary>
    /// <param name="databaseRunner">The database context runner.</param>
    /// <param name="logger">The logger instance.</param>
    public SettingsService(IDatabaseContextRunner databaseRunner, ILogger<SettingsService> logger)
    {
        _databaseRunner = databaseRunner ?? throw new ArgumentNullException(nameof(databaseRunner));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _settingsCache = new Dictionary<string, string>();
    }

    /// <summary>
    /// Checks if Welvaren has been properly initialized/configured.
    /// Returns true if the WelvarenSetup setting exists and is set to "true".
    /// </summary>
    /// <returns>True if Welvaren is setup, false otherwise.</returns>
    public async Task<bool> IsWelvarenSetupAsync()
    {
        try
        {
            // The first check creates the flag as "false", so later reads find a stored row.
            var setting = await GetOrCreateSettingAsync("WelvarenSetup", "false", "Indicates if Welvaren has been properly initialized");
            // bool.TryParse ignores case, so "True" counts as set up, while an unparsable value
            // such as "yes" gives false.
            return bool.TryParse(setting, out var result) && result;
        }
        catch (Exception ex)
        {
            // Any failure is reported as not set up rather than passed to the caller.
            _logger.LogError(ex, "Error checking Welvaren setup status");
            return false;
        }
    }

    /// <summary>
    /// Marks Welvaren as setup/initialized by setting the WelvarenSetup flag to "true".
    /// </summary>
    public async Task MarkWelvarenAsSetupAsync()
    {
        try
        {
            await SetSettingAsync("WelvarenSetup", "true", "Indicates if Welvaren has been properly initialized");
            _logger.LogInformation("Welvaren setup flag marked as true");
        }
        catch (Exception ex)
        {
            // SetSettingAsync rethrows its errors, but here they are only logged, so the caller
            // cannot tell whether the flag was saved.
            _logger.LogError(ex, "Error marking Welvaren as setup");
        }
    }

    /// <summary>
    /// Gets a setting from the database, creating it with a default value if it doesn't exist.
    /// </summary>
    /// <param name="key">The setting key.</param>
    /// <param name="defaultValue">The default value to use if the setting doesn't exist.</param>
    /// <param name="description">Optional description for the setting.</param>
    /// <param name="steamAccountId">Optional Steam account ID for account-specific settings. Null for global settings.</param>
    /// <returns>The setting value or default value.</returns>
    public async Task<string> GetOrCreateSettingAsync(string key, string defaultValue = "", string description = "", int? steamAccountId = null)
    {
        try
        {
            var cacheKey = GetCacheKey(key, steamAccountId);

            // Check cache first
            if (_settingsCache.TryGetValue(cacheKey, out var cachedValue))
            {
                return cachedValue;
            }

            // Read-only query, so no tracking is needed. The scope is matched exactly, so a null
            // account id finds only global rows.
            var setting = await _databaseRunner.ExecuteAsync(async context =>
            {
                return await context.Settings
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.Key == key && s.SteamAccountId == steamAccountId);
            });

            if (setting == null)
            {
                // If requesting account-specific setting, fall back to global
                if (steamAccountId.HasValue)
                {
                    // Calls GetSettingAsync rather than this method, so a missing global row is
                    // not created here. The account key then caches whatever came back, including
                    // defaultValue.
                    var globalSetting = await GetSettingAsync(key, defaultValue, null);
                    _settingsCache[cacheKey] = globalSetting;
                    return globalSetting;
                }

                _logger.LogInformation("Global setting '{Key}' not found, creating with default value", key);
                // SetSettingAsync inserts the row and caches the default. If it throws, the catch
                // below still returns defaultValue.
                await SetSettingAsync(key, defaultValue, description);
                return defaultValue;
            }

            // Update cache
            _settingsCache[cacheKey] = setting.Value;
            return setting.Value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting or creating setting '{Key}'", key);
            // Errors never reach the caller: they get defaultValue and nothing new is cached.
            return defaultValue;
        }
    }

    /// <summary>
    /// Gets a setting from the database without creating it if it doesn't exist.
    /// </summary>
    /// <param name="key">The setting key.</param>
    /// <param name="defaultValue">The default value to return if the setting doesn't exist.</param>
    /// <param name="steamAccountId">Optional Steam account ID for account-specific settings. Null for global settings.</param>
    /// <returns>The setting value or default value.</returns>
    public async Task<string> GetSettingAsync(string key, string defaultValue = "", int? steamAccountId = null)
    {
        try
        {
            var cacheKey = GetCacheKey(key, steamAccountId);

            // Check cache first
            if (_settingsCache.TryGetValue(cacheKey, out var cachedValue))
            {
                return cachedValue;
            }

            var setting = await _databaseRunner.ExecuteAsync(async context =>
            {
                return await context.Settings
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.Key == key && s.SteamAccountId == steamAccountId);
            });

            // Same lookup and fallback as GetOrCreateSettingAsync, but this method never writes to
            // the database.
            if (setting == null)
            {
                // If requesting account-specific setting, fall back to global
                if (steamAccountId.HasValue)
                {
                    // The recursion stops after one step because the inner call passes null.
                    // Example: if account 42 has no row but the global row holds "true", both
                    // "global::key" and "42::key" end up cached as "true".
                    var globalSetting = await GetSettingAsync(key, defaultValue, null);
                    _settingsCache[cacheKey] = globalSetting;
                    return globalSetting;
                }

                _logger.LogWarning("Global setting '{Key}' not found, using default value", key);
                // The default is returned but not cached, so every later call queries the database
                // again until a row exists.
                return defaultValue;
            }

            // Update cache
            _settingsCache[cacheKey] = setting.Value;
            return setting.Value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting setting '{Key}'", key);
            // Read failures are swallowed and give the caller's default.
            return defaultValue;
        }
    }

    /// <summary>
    /// Sets or updates a setting in the database.
    /// </summary>
    /// <param name="key">The setting key.</param>
    /// <param name="value">The setting value.</param>
    /// <param name="description">Optional description for the setting.</param>
    /// <param name="steamAccountId">Optional Steam account ID for account-specific settings. Null for global settings.</param>
    public async Task SetSettingAsync(string key, string value, string description = "", int? steamAccountId = null)
    {
        try
        {
            // Waiting happens inside the outer try, so a failure while acquiring the lock is also
            // logged and rethrown.
            await WriteLock.WaitAsync();
            try
            {
                await _databaseRunner.ExecuteAsync(async context =>
                {
                    // Tracked query, so the entity found can be changed and saved by this same
                    // context.
                    var existingSetting = await context.Settings
                        .FirstOrDefaultAsync(s => s.Key == key && s.SteamAccountId == steamAccountId);

                    var now = DateTime.UtcNow;

                    if (existingSetting == null)
                    {
                        // Create new setting
                        var newSetting = new Settings
                        {
                            SteamAccountId = steamAccountId,
                            Key = key,
                            Value = value,
                            Description = description,
                            CreatedAt = now,
                            UpdatedAt = now
                        };
                        context.Settings.Add(newSetting);
                    }
                    else
                    {
                        // Update existing setting
                        existingSetting.Value = value;
                        existingSetting.UpdatedAt = now;
                        // An empty description keeps the stored one, so callers can change only
                        // the value.
                        if (!string.IsNullOrEmpty(description))
                        {
                            existingSetting.Description = description;
                        }
                        context.Settings.Update(existingSetting);
                    }

                    await context.SaveChangesAsync();
                });
            }
            finally
            {
                // Released in finally so a failed save does not block every later writer; the
                // cache line below runs only after a successful save.
                WriteLock.Release();
            }

            // Update cache after successful database operation
            _settingsCache[GetCacheKey(key, steamAccountId)] = value;
            if (!steamAccountId.HasValue)
            {
                RemoveAccountCacheEntries(key);
            }
            _logger.LogInformation("Setting '{Key}' updated to '{Value}' (SteamAccountId={SteamAccountId})", key, value, steamAccountId?.ToString() ?? "null");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting '{Key}' to '{Value}'", key, value);
            // Unlike the read methods, write failures are rethrown to the caller after logging.
            throw;
        }
    }

    /// <summary>
    /// Gets all settings as a dictionary.
    /// </summary>
    /// <param name="steamAccountId">Optional Steam account ID for account-specific settings. Null for global settings.</param>
    /// <returns>A dictionary containing all settings.</returns>
    public async Task<Dictionary<string, string>> GetAllSettingsAsync(int? steamAccountId = null)
    {
        try
        {
            // Returns only rows stored in exactly this scope, so an account scope does not include
            // inherited global values.
            var settings = await _databaseRunner.ExecuteAsync(async context =>
            {
                // If the scope holds two rows with the same key, ToDictionaryAsync throws, and the
                // catch below turns that into an empty dictionary.
                return await context.Settings
                    .AsNoTracking()
                    .Where(s => s.SteamAccountId == steamAccountId)
                    .ToDictionaryAsync(s => s.Key, s => s.Value);
            });

            // Update cache
            foreach (var setting in settings)
            {
                // Each returned row refreshes its cache entry. Cached keys that no longer exist in
                // the database are left untouched.
                _settingsCache[GetCacheKey(setting.Key, steamAccountId)] = setting.Value;
            }

            return settings;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting all settings");
            // Any error gives an empty dictionary, so an empty result does not prove the scope has
            // no rows.
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Clears the settings cache. Useful when settings are changed by other parts of the application.
    /// </summary>
    public void ClearCache()
    {
        // After this, the next read for any key and scope queries the database again.
        _settingsCache.Clear();
    }

    /// <summary>
    /// Returns true when UI layout should be reset on next startup.
    /// </summary>
    /// <param name="steamAccountId">Optional account scope. Null uses global settings.</param>
    public async Task<bool> IsUiLayoutResetPendingAsync(int? steamAccountId = null)
    {
        // Reads without creating a row. An account scope with no value of its own inherits the
        // global flag, which defaults to "false".
        var raw = await GetSettingAsync(UiLayoutResetPendingKey, "false", steamAccountId);
        // Ordinal ignore-case comparison, so "TRUE" and "True" both mean pending; anything else
        // means not pending.
        return raw.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets whether UI layout should be reset on next startup.
    /// </summary>
    /// <param name="pending">True to trigger reset on next launch.</param>
    /// <param name="steamAccountId">Optional account scope. Null uses global settings.</param>
    public async Task SetUiLayoutResetPendingAsync(bool pending, int? steamAccountId = null)
    {
        // Stored as lowercase text that both IsUiLayoutResetPendingAsync and bool parsing accept.
        await SetSettingAsync(
            UiLayoutResetPendingKey,
            pending ? "true" : "false",
            "UI layout reset pending flag",
            steamAccountId);
    }

    /// <summary>
    /// Deletes settings for the specified keys.
    /// </summary>
    /// <param name="keys">Keys to delete.</param>
    /// <param name="steamAccountId">Optional Steam account ID scope. Null for global settings.</param>
    public async Task DeleteSettingsAsync(IEnumerable<string> keys, int? steamAccountId = null)
    {
        try
        {
            // A null sequence becomes an empty list, blank keys are dropped and duplicates merged;
            // for example ["a", " ", "a"] becomes ["a"].
            var keyList = keys?.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct().ToList() ?? new List<string>();
            if (keyList.Count == 0)
            {
                // Nothing valid to delete, so no database call is made.
                return;
            }

            await _databaseRunner.ExecuteAsync(async context =>
            {
                // keyList.Contains becomes an IN filter, limited to the given scope.
                var settingsToDelete = await context.Settings
                    .Where(s => s.SteamAccountId == steamAccountId && keyList.Contains(s.Key))
                    .ToListAsync();

                if (settingsToDelete.Count == 0)
                {
                    return;
                }

                context.Settings.RemoveRange(settingsToDelete);
                await context.SaveChangesAsync();
            });

            // Cache entries are dropped for every requested key, found or not, so the next read of
            // any of them goes to the database.
            foreach (var key in keyList)
            {
                _settingsCache.Remove(GetCacheKey(key, steamAccountId));
                if (!steamAccountId.HasValue)
                {
                    RemoveAccountCacheEntries(key);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting settings for keys {Keys}", keys);
            // Rethrown after logging, so a failed delete is visible to the caller and the cache is
            // left unchanged.
            throw;
        }
    }

    /// <summary>
    /// Deletes all settings with keys matching the specified prefix.
    /// </summary>
    public async Task DeleteSettingsByPrefixAsync(string prefix, int? steamAccountId = null)
    {
        try
        {
            // A null, empty or whitespace prefix deletes nothing instead of matching every key.
            if (string.IsNullOrWhiteSpace(prefix))
            {
                return;
            }

            // Filled inside the delegate. The lambda captures the variable itself, so the new list
            // assigned there is visible here after ExecuteAsync returns.
            var removedKeys = new List<string>();

            await _databaseRunner.ExecuteAsync(async context =>
            {
                // StartsWith becomes a prefix match in the query; for example, the prefix
                // "UiLayout." matches UiLayout.ResetPending in the given scope.
                var settingsToDelete = await context.Settings
                    .Where(s => s.SteamAccountId == steamAccountId && s.Key.StartsWith(prefix))
                    .ToListAsync();

                if (settingsToDelete.Count == 0)
                {
                    return;
                }

                removedKeys = settingsToDelete.Select(s => s.Key).Distinct().ToList();

                context.Settings.RemoveRange(settingsToDelete);
                await context.SaveChangesAsync();
            });

            // Only keys that were actually deleted are removed from the cache. If nothing matched,
            // the list stays empty.
            foreach (var key in removedKeys)
            {
                _settingsCache.Remove(GetCacheKey(key, steamAccountId));
                if (!steamAccountId.HasValue)
                {
                    RemoveAccountCacheEntries(key);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting settings with prefix {Prefix}", prefix);
            throw;
        }
    }

    /// <summary>
    /// Gets workshop IDs that the user has manually unsubscribed from (stored globally).
    /// </summary>
    public async Task<HashSet<long>> GetUnsubscribedWorkshopIdsAsync()
    {
        // The first call creates the global row holding an empty JSON array.
        var raw = await GetOrCreateSettingAsync(
            UnsubscribedWorkshopIdsKey,
            "[]",
            "JSON array of unsubscribed Steam Workshop IDs (global)");

        try
        {
            // A JSON null gives an empty list, and ids of zero or below are dropped; for example,
            // [5, 0, -3, 5] gives {5}.
            var items = JsonSerializer.Deserialize<List<long>>(raw) ?? new List<long>();
            return items.Where(x => x > 0).ToHashSet();
        }
        catch
        {
            // Malformed JSON is treated as no unsubscribed ids rather than failing the caller.
            return new HashSet<long>();
        }
    }

    /// <summary>
    /// Adds a workshop ID to the unsubscribed list (globally).
    /// </summary>
    public async Task AddUnsubscribedWorkshopIdAsync(long workshopId)
    {
        // Ids of zero or below are ignored, matching the filter applied when reading.
        if (workshopId <= 0)
        {
            return;
        }

        await UnsubscribedIdsLock.WaitAsync();
        try
        {
            var removed = await GetUnsubscribedWorkshopIdsAsync();
            // A failed read is not cached and gives an empty list; saving that would drop every
            // stored id.
            if (!_settingsCache.ContainsKey(GetCacheKey(UnsubscribedWorkshopIdsKey, null)))
            {
                throw new InvalidOperationException("Unsubscribed workshop ids could not be read");
            }
            // HashSet.Add returns false when the id is already present, so duplicates cause no write.
            if (!removed.Add(workshopId))
            {
                return;
            }

            // Sorted before saving so the stored text does not depend on insertion order: adding 7 to
            // {9, 3} stores [3,7,9].
            var serialized = JsonSerializer.Serialize(removed.OrderBy(x => x).ToList());
            await SetSettingAsync(UnsubscribedWorkshopIdsKey, serialized, "JSON array of unsubscribed Steam Workshop IDs (global)");
        }
        finally
        {
            UnsubscribedIdsLock.Release();
        }
    }

    /// <summary>
    /// Removes a workshop ID from the unsubscribed list (globally).
    /// </summary>
    public async Task RemoveUnsubscribedWorkshopIdAsync(long workshopId)
    {
        if (workshopId <= 0)
        {
            return;
        }

        await UnsubscribedIdsLock.WaitAsync();
        try
        {
            var removed = await GetUnsubscribedWorkshopIdsAsync();
            // Nothing is written if the id was not in the list.
            if (!removed.Remove(workshopId))
            {
                return;
            }

            // Sorted the same way as when adding, so removing 7 from [3,7,9] stores [3,9].
            var serialized = JsonSerializer.Serialize(removed.OrderBy(x => x).ToList());
            await SetSettingAsync(UnsubscribedWorkshopIdsKey, serialized, "JSON array of unsubscribed Steam Workshop IDs (global)");
        }
        finally
        {
            UnsubscribedIdsLock.Release();
        }
    }

    /// <summary>
    /// Drops account-scoped cache entries for the key so they are read again after the global value changes.
    /// </summary>
    private void RemoveAccountCacheEntries(string key)
    {
        var suffix = "::" + key;
        var stale = _settingsCache.Keys
            .Where(k => k.EndsWith(suffix, StringComparison.Ordinal) && !k.StartsWith("global::", StringComparison.Ordinal))
            .ToList();
        foreach (var cacheKey in stale)
        {
            _settingsCache.Remove(cacheKey);
        }
    }

    /// <summary>
    /// Prefixes the key with the account id or "global". Account 42 with UiLayout.ResetPending
    /// gives "42::UiLayout.ResetPending", and the null scope gives "global::UiLayout.ResetPending",
    /// so scopes never share cache entries.
    /// </summary>
    private static string GetCacheKey(string key, int? steamAccountId) =>
        $"{steamAccountId?.ToString() ?? "global"}::{key}";
}
