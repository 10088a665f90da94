/*
 * Stores string settings by name, either globally or per Steam account, in the database reached
 * through the runner, with an in-memory dictionary in front of it. Reads check the dictionary
 * first, then query the database; a missing account row falls back to the global value, which is
 * then cached under the account's own key. Writes insert or update the row, refresh the cached
 * entry and, for a global key, drop the cached account entries for that key so their fallback is
 * read again. The setup flag and the list of unsubscribed Workshop IDs are built on these calls,
 * with the list stored as a JSON array in one global setting. Most methods log errors and return a
 * default, but SetSettingAsync rethrows.
 */
using PelleZa.Database;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using PelleZa.Data.Entities;
using PelleZa.Data;

namespace PelleZa.Services;

public class SettingsService(IDatabaseContextRunner databaseRunner, ILogger<SettingsService> logger)
{
    private readonly IDatabaseContextRunner _databaseRunner = databaseRunner ?? throw new ArgumentNullException(nameof(databaseRunner));
    private readonly ILogger<SettingsService> _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    /// <summary>
    /// Keyed by GetCacheKey. Entries are never refreshed on their own: once a key is cached,
    /// database changes made outside this instance stay hidden until ClearCache or a write through
    /// SetSettingAsync replaces or removes that entry.
    /// </summary>
    private readonly Dictionary<string, string> _settingsCache = [];
    private const string UnsubscribedWorkshopIdsKey = "UnsubscribedWorkshopIds";

    /// <summary>
    /// Verifica se o Welvaren foi inicializado pela primeira vez
    /// </summary>
    public async Task<bool> IsWelvarenSetupAsync()
    {
        try
        {
            var setupFlag = await GetOrCreateSettingAsync("WelvarenSetup", "false", "Indicates if Welvaren has been properly initialized");
            // bool.TryParse ignores case, so "True" also counts; an empty or unparsable value
            // yields false.
            return bool.TryParse(setupFlag, out var result) && result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking Welvaren setup status");
            // Any failure is reported as "not set up", so callers cannot tell an error from a
            // fresh install.
            return false;
        }
    }

    /// <summary>
    /// Marca o Welvaren como inicializado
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
            // The error is swallowed, so the caller continues, and a later IsWelvarenSetupAsync
            // can still return false.
            _logger.LogError(ex, "Error marking Welvaren as setup");
        }
    }

    /// <summary>
    /// Obtém ou cria uma configuração se ela não existir
    /// </summary>
    public async Task<string> GetOrCreateSettingAsync(string key, string defaultValue = "", string description = "", int? steamAccountId = null)
    {
        try
        {
            // Example: key "Theme" with account 7 gives "7::Theme"; with no account it gives
            // "global::Theme".
            var cacheKey = GetCacheKey(key, steamAccountId);
            if (_settingsCache.TryGetValue(cacheKey, out var cachedValue))
            {
                return cachedValue;
            }

            // AsNoTracking fits here because the row is only read, never saved back.
            var setting = await _databaseRunner.ExecuteAsync(async context =>
            {
                return await context.Settings
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.Key == key && s.SteamAccountId == steamAccountId);
            });

            if (setting is null)
            {
                // Para configurações específicas de conta, busca o valor global como fallback
                if (steamAccountId.HasValue)
                {
                    // GetSettingAsync is used for the fallback, so a missing global row is not
                    // created here. Its result, or the default, is cached under the account key
                    // until a global write or ClearCache removes it.
                    var globalValue = await GetSettingAsync(key, defaultValue, null);
                    _settingsCache[cacheKey] = globalValue;
                    return globalValue;
                }

                // Cria a configuração se não existir (apenas para configurações globais)
                _logger.LogInformation("Global setting '{Key}' not found, creating with default value", key);
                // SetSettingAsync also caches the default under the global key. If it throws, the
                // catch below still returns the default.
                await SetSettingAsync(key, defaultValue, description, null);
                return defaultValue;
            }

            _settingsCache[cacheKey] = setting.Value;
            return setting.Value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting or creating setting '{Key}'", key);
            return defaultValue;
        }
    }

    /// <summary>
    /// Obtém uma configuração (sem criar se não existir)
    /// </summary>
    public async Task<string> GetSettingAsync(string key, string defaultValue = "", int? steamAccountId = null)
    {
        try
        {
            var cacheKey = GetCacheKey(key, steamAccountId);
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

            if (setting is null)
            {
                // Para configurações específicas de conta, busca o valor global como fallback
                if (steamAccountId.HasValue)
                {
                    // The recursion ends after one step because the inner call passes a null
                    // account.
                    var globalValue = await GetSettingAsync(key, defaultValue, null);
                    _settingsCache[cacheKey] = globalValue;
                    return globalValue;
                }

                // Unlike GetOrCreateSettingAsync, nothing is written and the default is not
                // cached, so every later call queries the database again.
                _logger.LogWarning("Global setting '{Key}' not found, using default value", key);
                return defaultValue;
            }

            _settingsCache[cacheKey] = setting.Value;
            return setting.Value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting setting '{Key}'", key);
            return defaultValue;
        }
    }

    /// <summary>
    /// Define um valor para uma configuração
    /// </summary>
    public async Task SetSettingAsync(string key, string value, string description = "", int? steamAccountId = null)
    {
        try
        {
            await _databaseRunner.ExecuteAsync(async context =>
            {
                // This query is tracked, unlike the reads, so changes to the found row are picked
                // up by SaveChangesAsync.
                var existingSetting = await context.Settings
                    .FirstOrDefaultAsync(s => s.Key == key && s.SteamAccountId == steamAccountId);

                var now = DateTime.UtcNow;

                if (existingSetting is null)
                {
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
                    existingSetting.Value = value;
                    existingSetting.UpdatedAt = now;
                    // An empty description keeps the stored one, so callers may update only the
                    // value.
                    if (!string.IsNullOrEmpty(description))
                    {
                        existingSetting.Description = description;
                    }
                    context.Settings.Update(existingSetting);
                }

                // A single save covers both the insert and the update branch. If it throws, the
                // cache update below is skipped.
                await context.SaveChangesAsync();
            });

            // Atualiza o cache
            _settingsCache[GetCacheKey(key, steamAccountId)] = value;
            if (!steamAccountId.HasValue)
            {
                // Account entries holding the old global fallback are dropped, so they are read again.
                foreach (var staleKey in _settingsCache.Keys.Where(k => k.EndsWith("::" + key, StringComparison.Ordinal) && !k.StartsWith("global::", StringComparison.Ordinal)).ToList())
                    _settingsCache.Remove(staleKey);
            }

            _logger.LogInformation("Setting '{Key}' updated to '{Value}' (SteamAccountId={SteamAccountId})", key, value, steamAccountId?.ToString() ?? "null");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting '{Key}' to '{Value}'", key, value);
            // Rethrows after logging, so write failures reach the caller, including the wrappers
            // below.
            throw;
        }
    }

    /// <summary>
    /// Obtém todas as configurações
    /// </summary>
    public async Task<Dictionary<string, string>> GetAllSettingsAsync(int? steamAccountId = null)
    {
        try
        {
            var settings = await _databaseRunner.ExecuteAsync(async context =>
            {
                // Only rows for exactly this account are returned, with no global fallback merged
                // in. Duplicate keys make ToDictionaryAsync throw, which the catch turns into an
                // empty dictionary.
                return await context.Settings
                    .AsNoTracking()
                    .Where(s => s.SteamAccountId == steamAccountId)
                    .ToDictionaryAsync(s => s.Key, s => s.Value);
            });

            // Atualiza o cache
            foreach (var setting in settings)
            {
                _settingsCache[GetCacheKey(setting.Key, steamAccountId)] = setting.Value;
            }

            return settings;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting all settings");
            return [];
        }
    }

    /// <summary>
    /// Limpa o cache de configurações
    /// </summary>
    public void ClearCache()
    {
        // Forces every following read to go back to the database.
        _settingsCache.Clear();
    }

    /// <summary>
    /// Lista IDs de mods baixados marcados como desinscritos
    /// </summary>
    public async Task<HashSet<long>> GetUnsubscribedWorkshopIdsAsync()
    {
        // Goes through the cache, and creates the global row with "[]" when it is absent.
        var json = await GetOrCreateSettingAsync(
            UnsubscribedWorkshopIdsKey,
            "[]",
            "JSON array of unsubscribed Steam Workshop IDs (global)");

        try
        {
            var ids = System.Text.Json.JsonSerializer.Deserialize<List<long>>(json) ?? [];
            // Drops zero and negative IDs and removes duplicates.
            return ids.Where(x => x > 0).ToHashSet();
        }
        catch
        {
            // Malformed JSON is treated as an empty list rather than raising an error.
            return [];
        }
    }

    /// <summary>
    /// Adiciona um workshopId à lista de desinscritos
    /// </summary>
    public async Task AddUnsubscribedWorkshopIdAsync(long workshopId)
    {
        if (workshopId <= 0) return;

        // Reads the database directly, bypassing the cache and without creating the row, so the
        // add starts from the stored list.
        var current = await LoadUnsubscribedWorkshopIdsForUpdateAsync();
        // HashSet.Add returns false for an ID already present, and then nothing is written.
        if (!current.Add(workshopId)) return; // já estava presente
        // Sorting keeps the stored JSON stable; example: {42, 7} is saved as "[7,42]".
        var json = System.Text.Json.JsonSerializer.Serialize(current.OrderBy(x => x).ToList());
        await SetSettingAsync(UnsubscribedWorkshopIdsKey, json, "JSON array of unsubscribed Steam Workshop IDs (global)");
    }

    /// <summary>
    /// Remove um workshopId da lista de desinscritos
    /// </summary>
    public async Task RemoveUnsubscribedWorkshopIdAsync(long workshopId)
    {
        if (workshopId <= 0) return;

        // Unlike the add path, this reads through the cache and may create the "[]" row first.
        var current = await GetUnsubscribedWorkshopIdsAsync();
        // Nothing is written when the ID was not in the list.
        if (!current.Remove(workshopId)) return; // não estava presente
        var json = System.Text.Json.JsonSerializer.Serialize(current.OrderBy(x => x).ToList());
        await SetSettingAsync(UnsubscribedWorkshopIdsKey, json, "JSON array of unsubscribed Steam Workshop IDs (global)");
    }

    private static string GetCacheKey(string key, int? steamAccountId)
        => $"{steamAccountId?.ToString() ?? "global"}::{key}";

    private async Task<HashSet<long>> LoadUnsubscribedWorkshopIdsForUpdateAsync()
    {
        var setting = await _databaseRunner.ExecuteAsync(async context =>
        {
            return await context.Settings
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.Key == UnsubscribedWorkshopIdsKey && s.SteamAccountId == null);
        });

        // A missing row gives an empty set; the SetSettingAsync upsert in the caller then creates
        // it.
        if (setting is null) return [];

        try
        {
            var ids = System.Text.Json.JsonSerializer.Deserialize<List<long>>(setting.Value) ?? [];
            return ids.Where(x => x > 0).ToHashSet();
        }
        catch
        {
            // A malformed stored value becomes an empty set, so the next add writes a list holding
            // only the new ID.
            return [];
        }
    }
}
