using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PelleZa.ViewModels;

namespace PelleZa.Dialogs;

/// <summary>
/// Thin wrapper that exposes the server view model's own Mods collection, so changes there show up
/// directly.
/// </summary>
public class ServerModsFlyoutViewModel : INotifyPropertyChanged
{
    private readonly DiscoveredServerViewModel _serverViewModel;

    public ServerModsFlyoutViewModel(DiscoveredServerViewModel serverViewModel)
    {
        _serverViewModel = serverViewModel ?? throw new ArgumentNullException(nameof(serverViewModel));
        // The row fills its collection when its mod query finishes, possibly after the flyout opened.
        Mods.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasMods));
    }

    public string WindowTitle => $"Mods for {_serverViewModel.ServerName}";

    public ObservableCollection<ServerModViewModel> Mods => _serverViewModel.Mods;

    /// <summary>
    /// Computed on read; PropertyChanged is raised for it whenever Mods changes.
    /// </summary>
    public bool HasMods => Mods.Count > 0;

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
