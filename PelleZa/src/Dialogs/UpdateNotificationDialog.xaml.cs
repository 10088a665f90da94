/*
 * Announces an available app update with a message and a collapsible changelog, and reports
 * whether the user chose to update. The window is its own binding source, and its properties raise
 * change notifications through SetProperty. Toggling IsExpanded both shows the changelog box and
 * switches the details button text. The changelog can be preset through Changelog or loaded on
 * first expansion through ChangelogFetcher. The caller sets these before showing the dialog and
 * reads UpdateRequested afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PelleZa.Services.Localization;

namespace PelleZa.Dialogs;

public partial class UpdateNotificationDialog : Window, INotifyPropertyChanged
{
    private string _message = string.Empty;
    private string _changelog = string.Empty;
    private bool _isExpanded;
    private string _detailsButtonText = string.Empty;
    private readonly ILocalizationService? _localizationService;

    public UpdateNotificationDialog()
    {
        InitializeComponent();
        // The XAML binds to Message, Changelog, IsExpanded and DetailsButtonText, so the window
        // must be its own DataContext.
        DataContext = this;
        
        _localizationService = (Application.Current as App)?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;
        // Initial button text for the collapsed state, matching what IsExpanded sets when it
        // becomes false.
        _detailsButtonText = Localize("ContextMenu_Details", "Details");

        // Make modal behavior robust if the window loses focus (common when parent window shows alerts).
        try
        {
            // Whenever the window loses activation, it reactivates itself; any failure is
            // swallowed so this handler never throws.
            Deactivated += (_, __) =>
            {
                try { Activate(); } catch { }
            };
        }
        catch { }
    }

    public string Message
    {
        get => _message;
        set => SetProperty(ref _message, value);
    }

    public string Changelog
    {
        get => _changelog;
        set => SetProperty(ref _changelog, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // The button text is updated only on a real change, because SetProperty returns false
            // for an equal value.
            if (SetProperty(ref _isExpanded, value))
            {
                DetailsButtonText = value ? Localize("Dialog_UpdateNotification_HideDetails", "Hide details") : Localize("ContextMenu_Details", "Details");
            }
        }
    }

    public string DetailsButtonText
    {
        get => _detailsButtonText;
        set => SetProperty(ref _detailsButtonText, value);
    }

    public bool UpdateRequested { get; private set; }

    public Func<Task<string?>>? ChangelogFetcher { get; set; }

    private async void DetailsButton_Click(object sender, RoutedEventArgs e)
    {
        IsExpanded = !IsExpanded;

        // Fetch the full changelog lazily, when the user expands the details panel
        // and no changelog has been loaded yet.
        if (IsExpanded && string.IsNullOrEmpty(_changelog) && ChangelogFetcher is not null)
        {
            // If the fetch throws or returns null, the panel stays empty; collapsing and expanding
            // again retries, because the changelog is still empty.
            try
            {
                var full = await ChangelogFetcher();
                if (full is not null)
                {
                    Changelog = full;
                }
            }
            catch { }
        }
    }

    private void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        UpdateRequested = true;
        // Setting DialogResult requires the window to have been opened with ShowDialog.
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private string Localize(string key, string fallback = "")
    {
        if (_localizationService is null)
        {
            // Without the service, a nonblank fallback wins; otherwise the key itself is shown, so
            // Localize("X") returns "X".
            return string.IsNullOrWhiteSpace(fallback) ? key : fallback;
        }

        var value = _localizationService.GetString(key);
        return string.IsNullOrWhiteSpace(value) || value == key
            ? (string.IsNullOrWhiteSpace(fallback) ? key : fallback)
            : value;
    }
}
