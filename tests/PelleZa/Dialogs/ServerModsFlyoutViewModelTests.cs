/*
 * Checks that a mods flyout built on a discovered-server row that has no mods yet picks them up
 * later: UpdateMods on the row flips HasMods and raises PropertyChanged for it, so a bound view
 * refreshes.
 */
using System.ComponentModel;
using PelleZa.DataContracts;
using PelleZa.Dialogs;
using PelleZa.Models;
using PelleZa.ViewModels;
using Xunit;

namespace Tests.PelleZa.Dialogs;

public class ServerModsFlyoutViewModelTests
{
    [Fact]
    public void Flyout_opened_before_the_row_query_finishes_shows_the_mods_when_they_arrive()
    {
        var row = new DiscoveredServerViewModel(new DiscoveredServerInfo { IpAddress = "127.0.0.1", GamePort = 2302, QueryPort = 27016 });
        var vm = new ServerModsFlyoutViewModel(row);
        var raised = new List<string?>();
        ((INotifyPropertyChanged)vm).PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        Assert.False(vm.HasMods);

        row.UpdateMods([new ServerMod { WorkshopId = 1559212036, Name = "CF" }]);

        Assert.True(vm.HasMods);
        Assert.Contains(nameof(ServerModsFlyoutViewModel.HasMods), raised);
    }
}
