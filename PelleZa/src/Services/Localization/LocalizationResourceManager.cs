/*
 * Exposes translated strings to WPF bindings through one shared indexer and tells bindings to
 * reread every key whenever the localization service reports a culture change.
 */
using System;
using System.ComponentModel;

namespace PelleZa.Services.Localization;

public sealed class LocalizationResourceManager : INotifyPropertyChanged
{
    private static LocalizationResourceManager? _instance;
    private readonly ILocalizationService _localizationService;

    private LocalizationResourceManager(ILocalizationService localizationService)
    {
        _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));
        _localizationService.CultureChanged += (_, _) => Refresh();
    }

    public static LocalizationResourceManager Initialize(ILocalizationService localizationService)
    {
        // The first call fixes the instance, and later calls return it and ignore their argument.
        _instance ??= new LocalizationResourceManager(localizationService);
        return _instance;
    }

    public static LocalizationResourceManager Instance =>
        _instance ?? throw new InvalidOperationException("LocalizationResourceManager has not been initialized.");

    public string this[string key] => _localizationService.GetString(key);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Item[] is the name WPF uses for indexer bindings, so one notification refreshes every bound
    /// key.
    /// </summary>
    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
}
