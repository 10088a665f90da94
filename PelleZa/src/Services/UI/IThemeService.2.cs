/*
 * Theme selection: built-in themes combine with accents, custom Theme objects are loaded by name
 * or applied directly, and ThemeChanged announces changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PelleZa.Data.Models;

namespace PelleZa.Services.UI
{
    public interface IThemeService
    {
        event EventHandler<ThemeChangedEventArgs> ThemeChanged;

        Task InitializeAsync();

        /// <summary>
        /// savePreference is true unless a caller passes false.
        /// </summary>
        Task ApplyThemeAsync(string themeName, string accentName, bool savePreference = true);

        Task LoadCustomThemeAsync(string themeName);

        Task ApplyCustomThemeAsync(Theme theme);

        /// <summary>
        /// The tuple is unnamed, so callers read its parts by position: two strings, a bool, then a
        /// Theme.
        /// </summary>
        Task<(string, string, bool, Theme)> GetCurrentThemeAsync();

        Task<IEnumerable<string>> GetAvailableThemesAsync();

        Task<IEnumerable<string>> GetAvailableAccentsAsync();

        Task<IEnumerable<Theme>> GetAvailableCustomThemesAsync();
    }
}
