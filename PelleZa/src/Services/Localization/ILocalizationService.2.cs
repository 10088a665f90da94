/*
 * Key-based string lookup for the current culture, with async initialization, culture switching
 * and a CultureChanged event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace PelleZa.Services.Localization
{
    public interface ILocalizationService
    {
        CultureInfo CurrentCulture { get; }

        event EventHandler<CultureChangedEventArgs> CultureChanged;

        Task InitializeAsync();

        Task SetCultureAsync(string cultureName);

        string GetString(string key);

        /// <summary>
        /// Overload that passes extra args along with the key for strings that take values.
        /// </summary>
        string GetString(string key, params object[] args);

        Task<IEnumerable<CultureInfo>> GetSupportedCulturesAsync();

        /// <summary>
        /// Pairs with ClearTestTranslations: one installs a key-to-text dictionary for tests, the
        /// other removes it.
        /// </summary>
        void SetTestTranslations(Dictionary<string, string> testTranslations);

        void ClearTestTranslations();
    }
}
