/*
 * Shows the edit button only when a DiscoveredServer is bound and the DiscoverViewModel from the
 * App's service provider says it can be edited. Any other value, or a missing App, provider or
 * view model, collapses the button.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using PelleZa.Data.Entities;
using PelleZa.ViewModels;

namespace PelleZa.Converters;

/// <summary>
/// Drives the Discover card's edit button visibility by asking
/// <see cref="DiscoverViewModel.CanEditServer"/>.
/// </summary>
public class ServerOwnershipToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is DiscoveredServer server
            && Application.Current is App { ServiceProvider: { } sp }
            && sp.GetService(typeof(DiscoverViewModel)) is DiscoverViewModel vm
            && vm.CanEditServer(server))
        {
            return Visibility.Visible;
        }

        return Visibility.Collapsed;
    }

    /// <summary>
    /// One-way only; converting back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
