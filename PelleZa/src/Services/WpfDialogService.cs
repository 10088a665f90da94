/*
 * The plain dialog service: shows StyledMessageDialog on the calling thread, with message and title
 * keys turned into localized text where the localization service knows them.
 * ThreadSafeDialogService wraps it for calls from other threads.
 */
using System.Windows;
using PelleZa.Dialogs;
using PelleZa.Services.Contracts;
using PelleZa.Services.Localization;

namespace PelleZa.Services;

public class WpfDialogService : IDialogService
{
    private readonly ILocalizationService? _localizationService;

    public WpfDialogService(ILocalizationService? localizationService)
    {
        _localizationService = localizationService;
    }

    public void ShowMessage(string message, string title)
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public bool ShowConfirmation(string message, string title)
        => Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public MessageBoxResult ShowWarning(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK)
        => Show(message, title, buttons, MessageBoxImage.Warning);

    public MessageBoxResult ShowError(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK)
        => Show(message, title, buttons, MessageBoxImage.Error);

    public MessageBoxResult ShowConfirmation(string message, string title, MessageBoxButton buttons)
        => Show(message, title, buttons, MessageBoxImage.Question);

    private MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
        => StyledMessageDialog.Show(Localize(message), Localize(title), buttons, icon);

    /// <summary>
    /// A key the service does not know comes back unchanged, so plain text passes through.
    /// </summary>
    private string Localize(string text)
        => _localizationService == null || string.IsNullOrWhiteSpace(text) ? text : _localizationService.GetString(text);
}
