/*
 * Looks up localized strings by key, optionally formatted with arguments, for the current culture,
 * and exposes an event for culture changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Globalization;

namespace PelleZa.Services.Localization;

public interface ILocalizationService
{
    CultureInfo CurrentCulture { get; }
    event EventHandler<CultureChangedEventArgs>? CultureChanged;

    Task InitializeAsync();
    Task SetCultureAsync(string cultureName);
    string GetString(string key);
    string GetString(string key, params object[] args);
    Task<IEnumerable<CultureInfo>> GetSupportedCulturesAsync();
}
