using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace PelleZa.Dialogs;

/// <summary>
/// Interaction logic for UpdateNotificationDialog.xaml
/// </summary>
public partial class UpdateNotificationDialog : Window, System.ComponentModel.INotifyPropertyChanged
{
    private string _message = string.Empty;
    private string _changelog = string.Empty;
    private bool _isExpanded;
    private string _detailsButtonText = "Details";

    public UpdateNotificationDialog()
    {
        InitializeComponent();
        this.DataContext = this; // Set DataContext for bindings
    }


    /// <summary>
    /// Message text to display in the dialog
    /// </summary>
    public string Message
    {
        get => _message;
        set => SetProperty(ref _message, value);
    }

    /// <summary>
    /// Changelog content to display when details are expanded
    /// </summary>
    public string Changelog
    {
        get => _changelog;
        set => SetProperty(ref _changelog, value);
    }

    /// <summary>
    /// Whether the details section is expanded
    /// </summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (SetProperty(ref _isExpanded, value))
            {
                DetailsButtonText = value ? "Hide Details" : "Details";
            }
        }
    }

    /// <summary>
    /// Text for the details button
    /// </summary>
    public string DetailsButtonText
    {
        get => _detailsButtonText;
        set => SetProperty(ref _detailsButtonText, value);
    }

    /// <summary>
    /// Result indicating whether the update was requested
    /// </summary>
    public bool UpdateRequested { get; private set; }

    /// <summary>
    /// Function to fetch the changelog content
    /// </summary>
    public Func<Task<string>>? ChangelogFetcher { get; set; }

    /// <summary>
    /// Toggles first, so the panel opens at once while the change log loads; it is fetched once,
    /// and only while it is still empty.
    /// </summary>
    private async void DetailsButton_Click(object sender, RoutedEventArgs e)
    {
        IsExpanded = !IsExpanded;

        // If expanding and changelog is empty, fetch it
        if (IsExpanded && string.IsNullOrEmpty(_changelog) && ChangelogFetcher != null)
        {
            try
            {
                var changelog = await ChangelogFetcher();
                // A null result leaves the change log empty, so the next expand tries again.
                if (changelog != null)
                {
                    Changelog = changelog;
                }
            }
            catch
            {
                // Ignore errors when fetching changelog
            }
        }
    }

    /// <summary>
    /// UpdateRequested is the only result that tells an update apart from a plain close, since
    /// DialogResult is also false when the window is closed.
    /// </summary>
    private void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        UpdateRequested = true;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    // Implementation of INotifyPropertyChanged
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Raises PropertyChanged only on a real change and reports whether one happened; IsExpanded
    /// uses that to update the button text just once.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
