/*
 * Measures how fully a set of supplied translation keys covers the default key set read from the
 * en-GB resources. Both sides first pass through an alias map, loaded once from a JSON file beside
 * the application when the service is built, so a key supplied under its old name still matches.
 * Set differences then give the missing and extra keys, which go into a report with the counts
 * behind the completion percentage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;
using System.Resources;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelleZa.Resources.Localization;

namespace PelleZa.Services.Localization;

public class TranslationCompletenessService : ITranslationCompletenessService
{
    private const string AliasFileName = "TranslationAliasMap.json";
    private readonly ILogger<TranslationCompletenessService> _logger;
    private readonly string _aliasMapPath;
    /// <summary>
    /// Maps an old key to its replacement, ignoring case; if the file is missing or unreadable it
    /// stays empty and keys are only trimmed.
    /// </summary>
    private readonly Dictionary<string, string> _aliasMap = new(StringComparer.OrdinalIgnoreCase);

    public TranslationCompletenessService(ILogger<TranslationCompletenessService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _aliasMapPath = Path.Combine(AppContext.BaseDirectory, AliasFileName);
        LoadAliasMap();
    }

    public async Task<TranslationCompletenessReport> AnalyzeTranslationAsync(string cultureCode, Dictionary<string, string> providedTranslations)
    {
        // The default keys go through the same aliases, so both sides are compared under their
        // final names.
        var defaultKeys = (await GetDefaultTranslationKeysAsync())
            .Select(ResolveCanonicalKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A null dictionary gives an empty set, so every default key is reported missing. Keys
        // that resolve to the same name, ignoring case, count once.
        var providedKeysCanonical = (providedTranslations?.Keys
                                    .Select(ResolveCanonicalKey)
                                    .ToHashSet(StringComparer.OrdinalIgnoreCase)
                                ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase));

        var missingKeys = defaultKeys.Except(providedKeysCanonical).OrderBy(k => k).ToList();
        var extraKeys = providedKeysCanonical.Except(defaultKeys).OrderBy(k => k).ToList();

        // ProvidedKeys counts only default keys supplied: with 10 default keys, 8 of them supplied
        // plus 1 extra, it is 8 and CompletionPercentage is 80. If the default keys fail to load, TotalKeys is 0,
        // IsComplete is true and every supplied key is extra.
        return new TranslationCompletenessReport
        {
            CultureCode = cultureCode,
            IsComplete = missingKeys.Count == 0,
            MissingKeys = missingKeys,
            TotalKeys = defaultKeys.Count,
            ProvidedKeys = defaultKeys.Count - missingKeys.Count,
            ExtraKeys = extraKeys
        };
    }

    public Task<HashSet<string>> GetDefaultTranslationKeysAsync()
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // With tryParents set, a missing en-GB set falls back through en to the neutral
            // resources.
            var resourceManager = new ResourceManager(typeof(TranslationResource));
            // Try to load the default culture (en-GB)
            var defaultCulture = new CultureInfo("en-GB");
            using var resourceSet = resourceManager.GetResourceSet(defaultCulture, createIfNotExists: true, tryParents: true);

            if (resourceSet != null)
            {
                foreach (System.Collections.DictionaryEntry entry in resourceSet)
                {
                    if (entry.Key?.ToString() is { Length: > 0 } key)
                    {
                        keys.Add(key);
                    }
                }
            }

            _logger.LogDebug("Loaded {Count} default translation keys from .resx file", keys.Count);
        }
        catch (Exception ex)
        {
            // Returns an empty set instead of throwing, so the analysis still produces a report.
            _logger.LogError(ex, "Failed to get default translation keys from .resx file");
        }

        return Task.FromResult(keys);
    }

    private string ResolveCanonicalKey(string? key)
    {
        // A blank key becomes the empty string, which still counts as one provided key.
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        // The chain is followed until a key has no alias or the next key was already seen, which
        // stops cycles: with A→B and B→C, A gives C; with A→B and B→A, A gives B.
        var current = key.Trim();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { current };

        while (_aliasMap.TryGetValue(current, out var next) && !seen.Contains(next))
        {
            seen.Add(next);
            current = next;
        }

        return current;
    }

    private void LoadAliasMap()
    {
        try
        {
            if (!File.Exists(_aliasMapPath))
            {
                _logger.LogWarning("Translation alias map not found at {Path} while calculating completeness", _aliasMapPath);
                return;
            }

            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            var content = File.ReadAllText(_aliasMapPath);
            var aliases = JsonSerializer.Deserialize<Dictionary<string, string>>(content, options);
            if (aliases == null)
            {
                _logger.LogWarning("Translation alias map at {Path} is empty or invalid", _aliasMapPath);
                return;
            }

            foreach (var pair in aliases)
            {
                var legacy = pair.Key?.Trim();
                var replacement = pair.Value?.Trim();
                if (string.IsNullOrWhiteSpace(legacy) || string.IsNullOrWhiteSpace(replacement))
                {
                    continue;
                }

                // Entries with a blank side are skipped; names that differ only in case overwrite
                // each other, so the last one wins.
                _aliasMap[legacy] = replacement;
            }

            _logger.LogInformation("Loaded {Count} translation aliases for completeness checks", _aliasMap.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load translation alias map for completeness service");
        }
    }
}

public class TranslationCompletenessReport
{
    public string CultureCode { get; set; } = string.Empty;
    public bool IsComplete { get; set; }
    public List<string> MissingKeys { get; set; } = new();
    public int TotalKeys { get; set; }
    public int ProvidedKeys { get; set; }
    /// <summary>
    /// Gives 0 instead of dividing by zero when there are no default keys.
    /// </summary>
    public double CompletionPercentage => TotalKeys > 0 ? ((double)ProvidedKeys / TotalKeys) * 100.0 : 0.0;
    public List<string> ExtraKeys { get; set; } = new();
}
