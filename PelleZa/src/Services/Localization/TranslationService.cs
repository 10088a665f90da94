using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelleZa.Services.Localization;

/// <summary>
/// Provides translation services for the entire application
/// </summary>
public class TranslationService : ITranslationService
{
    private readonly ILogger<TranslationService> _logger;
    private readonly ILocalizationService _localizationService;
    private readonly Dictionary<string, string> _keyContextMap = new();
    private readonly Dictionary<string, List<string>> _duplicateStrings = new();

    public TranslationService(ILogger<TranslationService> logger, ILocalizationService localizationService)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));
    }

    /// <summary>
    /// Gets a translation key for a specific component and context
    /// </summary>
    public string GetTranslationKey(string component, string context, string key)
    {
        // e.g. ("main window", "button", "save") becomes "main window_button_save" before
        // normalizing.
        var translationKey = $"{component}_{context}_{key}";
        
        // Ensure the key follows our naming convention
        translationKey = NormalizeKey(translationKey);
        
        return translationKey;
    }

    /// <summary>
    /// Gets translated text using simplified API
    /// </summary>
    public string GetTranslation(string component, string context, string key)
    {
        var translationKey = GetTranslationKey(component, context, key);
        return _localizationService.GetString(translationKey);
    }

    /// <summary>
    /// Gets translated text with parameters
    /// </summary>
    public string GetTranslation(string component, string context, string key, params object[] args)
    {
        var translationKey = GetTranslationKey(component, context, key);
        return _localizationService.GetString(translationKey, args);
    }

    /// <summary>
    /// Registers a string context for duplicate detection
    /// </summary>
    public void RegisterStringContext(string text, string component, string context)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        // Trimmed text is the duplicate-tracking key, so " Save" and "Save" count together, while
        // comparison stays case-sensitive.
        var normalizedText = text.Trim();
        var translationKey = GetTranslationKey(component, context, normalizedText);

        if (!_keyContextMap.ContainsKey(translationKey))
        {
            // The first registration for a key wins; later ones do not overwrite its context.
            _keyContextMap[translationKey] = $"{component}.{context}";
        }

        // Track duplicates
        if (!_duplicateStrings.ContainsKey(normalizedText))
        {
            _duplicateStrings[normalizedText] = new List<string>();
        }
        
        var duplicateContext = $"{component}.{context}";
        // Each component.context pair is recorded once per text, so registering the same place
        // twice does not create a duplicate.
        if (!_duplicateStrings[normalizedText].Contains(duplicateContext))
        {
            _duplicateStrings[normalizedText].Add(duplicateContext);
        }
    }

    /// <summary>
    /// Gets all duplicate strings that should be extracted
    /// </summary>
    public Dictionary<string, List<string>> GetDuplicateStrings()
    {
        // Only texts seen in more than one distinct place are returned, as a new dictionary.
        return _duplicateStrings.Where(kvp => kvp.Value.Count > 1)
                              .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
    }

    /// <summary>
    /// Normalizes translation keys to follow PascalCase convention
    /// </summary>
    private string NormalizeKey(string key)
    {
        // Remove special characters
        key = Regex.Replace(key, @"[^a-zA-Z0-9_]", string.Empty);

        // Convert to PascalCase
        var words = key.Split('_', StringSplitOptions.RemoveEmptyEntries);
        // Empty segments from doubled underscores are dropped, so "A__b" becomes "A_B".
        return string.Join("_", words.Select(w => char.ToUpperInvariant(w[0]) + (w.Length > 1 ? w.Substring(1).ToLowerInvariant() : string.Empty)));
    }
}
