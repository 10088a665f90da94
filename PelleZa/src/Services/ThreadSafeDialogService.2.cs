using Microsoft.Extensions.Logging;
using PelleZa.Dialogs;
using PelleZa.Services.Contracts;
using System.Windows;
using System.Windows.Threading;

namespace PelleZa.Services;

/// <summary>
/// Thread-safe wrapper for IDialogService that ensures all dialog operations
/// are executed on the UI thread using the Dispatcher
/// </summary>
public class ThreadSafeDialogService : IDialogService
{
    private readonly IDialogService _innerDialogService;
    private readonly ILogger<ThreadSafeDialogService> _logger;
    private readonly Dispatcher _uiDispatcher;

    public ThreadSafeDialogService(IDialogService innerDialogService, ILogger<ThreadSafeDialogService> logger)
    {
        _innerDialogService = innerDialogService ?? throw new ArgumentNullException(nameof(innerDialogService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Capture the UI dispatcher to ensure all operations are on the UI thread
        _uiDispatcher = Application.Current.Dispatcher;
    }

    public void ShowMessage(string message, string title)
    {
        try
        {
            // On the UI thread the dialog is shown directly, without going through the dispatcher
            // queue.
            if (_uiDispatcher.CheckAccess())
            {
                StyledMessageDialog.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // Invoke blocks the background caller until the user closes the dialog.
                _uiDispatcher.Invoke(() => StyledMessageDialog.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information));
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so callers never see an exception from showing a
            // message.
            _logger.LogError(ex, "Error showing styled message dialog: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Shows a message dialog with Yes/No buttons and returns true if user selects Yes
    /// </summary>
    /// <param name="message">Message to display</param>
    /// <param name="title">Dialog title</param>
    /// <returns>True if user selected Yes, false otherwise</returns>
    public bool ShowConfirmation(string message, string title)
    {
        try
        {
            if (_uiDispatcher.CheckAccess())
            {
                // Any result other than Yes counts as false, including closing the dialog.
                return StyledMessageDialog.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            }
            else
            {
                return _uiDispatcher.Invoke(() => StyledMessageDialog.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error showing styled confirmation dialog: {Message}", ex.Message);
            // A failure to show the dialog reads as a No answer. Callers cannot tell the two
            // apart.
            return false;
        }
    }

    /// <summary>
    /// Shows a warning dialog with optional Yes/No buttons
    /// </summary>
    /// <param name="message">Warning message to display</param>
    /// <param name="title">Dialog title</param>
    /// <param name="buttons">Dialog buttons (OK, or YesNo for confirmation)</param>
    /// <returns>MessageBoxResult indicating user choice</returns>
    public MessageBoxResult ShowWarning(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK)
    {
        try
        {
            if (_uiDispatcher.CheckAccess())
            {
                return StyledMessageDialog.Show(message, title, buttons, MessageBoxImage.Warning);
            }
            else
            {
                return _uiDispatcher.Invoke(() => StyledMessageDialog.Show(message, title, buttons, MessageBoxImage.Warning));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error showing styled warning dialog: {Message}", ex.Message);
            // None is returned on failure, which differs from every button the user could press.
            return MessageBoxResult.None;
        }
    }

    /// <summary>
    /// Shows an error dialog with optional Yes/No buttons
    /// </summary>
    /// <param name="message">Error message to display</param>
    /// <param name="title">Dialog title</param>
    /// <param name="buttons">Dialog buttons (OK, or YesNo for confirmation)</param>
    /// <returns>MessageBoxResult indicating user choice</returns>
    public MessageBoxResult ShowError(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK)
    {
        try
        {
            if (_uiDispatcher.CheckAccess())
            {
                return StyledMessageDialog.Show(message, title, buttons, MessageBoxImage.Error);
            }
            else
            {
                return _uiDispatcher.Invoke(() => StyledMessageDialog.Show(message, title, buttons, MessageBoxImage.Error));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error showing styled error dialog: {Message}", ex.Message);
            return MessageBoxResult.None;
        }
    }

    /// <summary>
    /// Shows a confirmation dialog with the given buttons through the inner dialog service
    /// </summary>
    /// <param name="message">Message to display</param>
    /// <param name="title">Dialog title</param>
    /// <param name="buttons">Dialog buttons</param>
    /// <returns>MessageBoxResult indicating user choice</returns>
    public MessageBoxResult ShowConfirmation(string message, string title, MessageBoxButton buttons)
    {
        // This overload delegates to the inner dialog service. The other methods call
        // StyledMessageDialog directly.
        try
        {
            // Handle both UI thread and background thread scenarios
            if (_uiDispatcher.CheckAccess())
            {
                // Already on UI thread, execute directly
                return _innerDialogService.ShowConfirmation(message, title, buttons);
            }
            else
            {
                // Need to execute on UI thread
                return _uiDispatcher.Invoke(() => _innerDialogService.ShowConfirmation(message, title, buttons));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error showing confirmation dialog with buttons: {Message}", ex.Message);
            return MessageBoxResult.None;
        }
    }
}
