using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PelleZa.Data.Models;

namespace PelleZa.Services.UI
{
    /// <summary>
    /// Service for managing application themes and accent colors
    /// </summary>
    public interface IThemeService
    {
        /// <summary>
        /// Initialize the theme service and load saved preferences
        /// </summary>
        Task InitializeAsync();

        /// <summary>
        /// Apply a theme and accent color to the application
        /// </summary>
        Task ApplyThemeAsync(string themeName, string accentName, bool savePreference = true);

        /// <summary>
        /// Load a custom theme from JSON file
        /// </summary>
        Task LoadCustomThemeAsync(string themeName);

        /// <summary>
        /// Apply a custom theme directly
        /// </summary>
        Task ApplyCustomThemeAsync(Theme theme);

        /// <summary>
        /// Get the current theme and accent information
        /// </summary>
        Task<(string? ThemeName, string? AccentName, bool IsCustomTheme, Theme? CustomTheme)> GetCurrentThemeAsync();

        /// <summary>
        /// Get all available themes including custom themes
        /// </summary>
        Task<IEnumerable<string>> GetAvailableThemesAsync();

        /// <summary>
        /// Get all available accent colors
        /// </summary>
        Task<IEnumerable<string>> GetAvailableAccentsAsync();

        /// <summary>
        /// Get all available custom themes
        /// </summary>
        Task<IEnumerable<Theme>> GetAvailableCustomThemesAsync();

        /// <summary>
        /// Apply a window backdrop override, independent of the theme's own backdrop.
        /// </summary>
        void ApplyBackdropOverride(string? backdropValue);

        /// <summary>
        /// Event raised when theme or accent changes
        /// </summary>
        event EventHandler<ThemeChangedEventArgs>? ThemeChanged;
    }
}
