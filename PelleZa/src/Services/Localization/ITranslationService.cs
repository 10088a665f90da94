using System.Collections.Generic;

namespace PelleZa.Services.Localization
{
    /// <summary>
    /// Service for retrieving translated strings based on context
    /// </summary>
    public interface ITranslationService
    {
        /// <summary>
        /// Get context-aware translation key
        /// </summary>
        /// <param name="component">Component name (e.g., 'component', 'view', 'command')</param>
        /// <param name="context">Context name (e.g., 'dialog', 'form', 'button')</param>
        /// <param name="key">Translation key</param>
        /// <returns>Translated string or key if not found</returns>
        string GetTranslationKey(string component, string context, string key);

        /// <summary>
        /// Get translation with fallback to default hierarchy
        /// </summary>
        /// <param name="component">Component name</param>
        /// <param name="context">Context name</param>
        /// <param name="key">Translation key</param>
        /// <returns>Translated string with fallback or original text</returns>
        string GetTranslation(string component, string context, string key);

        /// <summary>
        /// Get translation with format arguments
        /// </summary>
        /// <param name="component">Component name</param>
        /// <param name="context">Context name</param>
        /// <param name="key">Translation key</param>
        /// <param name="args">Format arguments</param>
        /// <returns>Formatted translated string</returns>
        string GetTranslation(string component, string context, string key, params object[] args);

        /// <summary>
        /// Register a string for duplicate detection
        /// </summary>
        /// <param name="text">Original text</param>
        /// <param name="component">Component name</param>
        /// <param name="context">Context name</param>
        void RegisterStringContext(string text, string component, string context);

        /// <summary>
        /// Get duplicate strings across components
        /// </summary>
        /// <returns>Dictionary of duplicate strings with their component contexts</returns>
        Dictionary<string, List<string>> GetDuplicateStrings();
    }
}
