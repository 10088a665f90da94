/*
 * The Discover tab. On its first show it resolves DiscoverViewModel from the app's service provider
 * as its DataContext; every time it is shown it calls the view model's LoadAsync, which re-checks
 * the admin role, shows the cached directory and starts a background sync. Choosing a list in the
 * list filter has the view model take that list's server ids.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using PelleZa.ViewModels;

namespace PelleZa.Controls;

public partial class DiscoverControl : UserControl
{
    public DiscoverControl()
    {
        InitializeComponent();
        IsVisibleChanged += DiscoverControl_IsVisibleChanged;
    }

    private async void DiscoverControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not true)
            return;

        var services = (Application.Current as App)?.ServiceProvider;
        if (DataContext is not DiscoverViewModel)
        {
            if (services?.GetService(typeof(DiscoverViewModel)) is not DiscoverViewModel resolved)
                return;
            DataContext = resolved;
        }

        try
        {
            await ((DiscoverViewModel)DataContext).LoadAsync();
        }
        catch (Exception ex)
        {
            (services?.GetService(typeof(ILogger<DiscoverControl>)) as ILogger)?.LogError(ex, "Loading the Discover tab failed");
        }
    }

    private async void ListFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is DiscoverViewModel vm)
            await vm.ApplySelectedListAsync();
    }
}
