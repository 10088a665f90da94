/*
 * Exposes a mod list for binding. When built from a server row, it shares that row's collection
 * instance and follows its changes. When built from model objects, it wraps each one in a new
 * ServerModViewModel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using PelleZa.Models;
using PelleZa.ViewModels;

namespace PelleZa.Dialogs
{
    // ViewModel for the server mods flyout
    public class ServerModsFlyoutViewModel : INotifyPropertyChanged
    {
        public ObservableCollection<ServerModViewModel> Mods { get; }

        /// <summary>
        /// Evaluated from the collection count on each read; a row's collection raises its change
        /// when the row's mods arrive.
        /// </summary>
        public bool HasMods => Mods.Count > 0;

        public ServerModsFlyoutViewModel(DiscoveredServerViewModel serverViewModel)
        {
            if (serverViewModel == null) throw new ArgumentNullException(nameof(serverViewModel));
            Mods = serverViewModel.Mods;
            // The row fills this same collection when its mod query finishes, possibly after the flyout opened.
            Mods.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasMods));
        }

        public ServerModsFlyoutViewModel(IEnumerable<ServerMod> mods)
        {
            // A null sequence yields an empty collection rather than an exception.
            Mods = new ObservableCollection<ServerModViewModel>((mods ?? Enumerable.Empty<ServerMod>()).Select(m => new ServerModViewModel(m)));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
