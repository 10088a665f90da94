/*
 * Wraps another dialog service so that callers on any thread can show message boxes. Each method
 * first turns key-like text into localized text, then shows the dialog directly when already on
 * the UI dispatcher's thread, or otherwise marshals it there with a blocking Invoke. Most methods
 * show StyledMessageDialog themselves with a fixed icon; only the ShowConfirmation overload that
 * takes buttons delegates to the inner service. Every method logs and swallows exceptions,
 * returning false or MessageBoxResult.None, so a failed dialog reads like a declined one.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using PelleZa.Dialogs;
using PelleZa.Services.Contracts;
using PelleZa.Services.Localization;

namespace PelleZa.Services;

/// <summary>
/// Thread-safe wrapper for IDialogService that ensures all dialogs are shown on the UI thread
/// </summary>
public class ThreadSafeDialogService : IDialogService
{
    private readonly IDialogService _innerDialogService;
    private readonly ILogger<ThreadSafeDialogService> _logger;
    /// <summary>
    /// Taken from Application.Current when constructed, so an application object must already exist
    /// at that point.
    /// </summary>
    private readonly Dispatcher _uiDispatcher;
    private readonly ILocalizationService? _localizationService;

    public ThreadSafeDialogService(IDialogService innerDialogService, ILogger<ThreadSafeDialogService> logger)
    {
        _innerDialogService = innerDialogService ?? throw new ArgumentNullException(nameof(innerDialogService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _uiDispatcher = Application.Current.Dispatcher;
        // Resolved from the App's service provider rather than injected; it stays null if the
        // application is not an App or the service is not registered, and then text passes through
        // unchanged.
        _localizationService = (Application.Current as App)?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;
    }

    /// <summary>
    /// Try to translate a key to localized text, fallback to the original text if translation fails.
    /// This allows services to use message keys instead of localized strings.
    /// </summary>
    private string TranslateIfKey(string? text)
    {
        // Null or whitespace input is never translated: null becomes an empty string and
        // whitespace is returned as it is.
        if (string.IsNullOrWhiteSpace(text))
            return text ?? string.Empty;
        
        if (_localizationService == null)
            return text;
        
        // Check if it looks like a localization key (contains underscore and no spaces)
        if (text.Contains('_') && !text.Contains(' '))
        {
            // Only text with an underscore and no space is looked up, so "download_failed" would
            // be looked up but "Download failed" would not.
            var translated = _localizationService.GetString(text);
            // If translation returns the key itself, it's not a valid key, use original text
            if (translated != text)
                return translated;
        }
        
        // A lookup that returns the key unchanged counts as a miss, so unknown keys and ordinary
        // underscored words are shown verbatim.
        return text;
    }

    public void ShowMessage(string message, string title)
    {
        try
        {
            // Translate keys to localized text
            var translatedMessage = TranslateIfKey(message);
            // Translation runs on the calling thread before dispatching, so the UI thread only
            // shows the dialog.
            var translatedTitle = TranslateIfKey(title);

            // When called from a worker thread, Invoke blocks that worker until the user closes
            // the dialog and the result comes back.
            if (_uiDispatcher.CheckAccess())
            {
                StyledMessageDialog.Show(translatedMessage, translatedTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                _uiDispatcher.Invoke(() => StyledMessageDialog.Show(translatedMessage, translatedTitle, MessageBoxButton.OK, MessageBoxImage.Information));
            }
        }
        catch (Exception ex)
        {
            // Exceptions from translation or display are logged here and not rethrown, so callers
            // never see the failure.
            _logger.LogError(ex, "Error showing styled message dialog: {Message}", ex.Message);
        }
    }

    public bool ShowConfirmation(string message, string title)
    {
        try
        {
            // Translate keys to localized text
            var translatedMessage = TranslateIfKey(message);
            var translatedTitle = TranslateIfKey(title);

            if (_uiDispatcher.CheckAccess())
            {
                // Only Yes returns true, and any other result such as No or None returns false.
                return StyledMessageDialog.Show(translatedMessage, translatedTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            }
            else
            {
                return _uiDispatcher.Invoke(() => StyledMessageDialog.Show(translatedMessage, translatedTitle, MessageBoxButton.YesNo, MessageBoxImage.Question)) == MessageBoxResult.Yes;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error showing styled confirmation dialog: {Message}", ex.Message);
            // A failure reads as a refusal, so callers carry on as if the user answered no.
            return false;
        }
    }

    public MessageBoxResult ShowWarning(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK)
    {
        try
        {
            // Translate keys to localized text
            var translatedMessage = TranslateIfKey(message);
            var translatedTitle = TranslateIfKey(title);

            if (_uiDispatcher.CheckAccess())
            {
                return StyledMessageDialog.Show(translatedMessage, translatedTitle, buttons, MessageBoxImage.Warning);
            }
            else
            {
                return _uiDispatcher.Invoke(() => StyledMessageDialog.Show(translatedMessage, translatedTitle, buttons, MessageBoxImage.Warning));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error showing styled warning dialog: {Message}", ex.Message);
            // None leaves no button result, which lets callers tell a failure apart from a real
            // choice.
            return MessageBoxResult.None;
        }
    }

    public MessageBoxResult ShowError(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK)
    {
        try
        {
            // Translate keys to localized text
            var translatedMessage = TranslateIfKey(message);
            var translatedTitle = TranslateIfKey(title);

            if (_uiDispatcher.CheckAccess())
            {
                return StyledMessageDialog.Show(translatedMessage, translatedTitle, buttons, MessageBoxImage.Error);
            }
            else
            {
                return _uiDispatcher.Invoke(() => StyledMessageDialog.Show(translatedMessage, translatedTitle, buttons, MessageBoxImage.Error));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error showing styled error dialog: {Message}", ex.Message);
            return MessageBoxResult.None;
        }
    }
    public MessageBoxResult ShowConfirmation(string message, string title, MessageBoxButton buttons)
    {
        try
        {
            // Translate keys to localized text
            var translatedMessage = TranslateIfKey(message);
            var translatedTitle = TranslateIfKey(title);

            if (_uiDispatcher.CheckAccess())
            {
                // Unlike the other methods, this overload shows the inner service's dialog, with
                // whatever icon and styling it uses.
                return _innerDialogService.ShowConfirmation(translatedMessage, translatedTitle, buttons);
            }
            else
            {
                return _uiDispatcher.Invoke(() => _innerDialogService.ShowConfirmation(translatedMessage, translatedTitle, buttons));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error showing confirmation dialog with buttons: {Message}", ex.Message);
            return MessageBoxResult.None;
        }
    }
}
