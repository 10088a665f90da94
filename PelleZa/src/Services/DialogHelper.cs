/*
 * Static front for the message dialogs, for code that has no IDialogService at hand. Like
 * ThreadSafeDialogService it turns key-like text into localized text, shows StyledMessageDialog on
 * the UI dispatcher's thread (blocking a worker thread until it closes), and reads a failed dialog
 * as no answer.
 */
using System;
using System.Windows;
using PelleZa.Dialogs;
using PelleZa.Services.Localization;

namespace PelleZa.Services;

public static class DialogHelper
{
    public static MessageBoxResult ShowMessage(string message, string title,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information)
    {
        try
        {
            string text = TranslateIfKey(message), caption = TranslateIfKey(title);
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
                return StyledMessageDialog.Show(text, caption, buttons, icon);
            return dispatcher.Invoke(() => StyledMessageDialog.Show(text, caption, buttons, icon));
        }
        catch (Exception)
        {
            return MessageBoxResult.None;
        }
    }

    public static MessageBoxResult ShowWarning(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK)
        => ShowMessage(message, title, buttons, MessageBoxImage.Warning);

    public static MessageBoxResult ShowError(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK)
        => ShowMessage(message, title, buttons, MessageBoxImage.Error);

    /// <summary>Yes/No question; only Yes returns true.</summary>
    public static bool ShowConfirmation(string message, string title)
        => ShowMessage(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>
    /// Text with an underscore and no space is looked up as a localization key; a miss (the key
    /// comes back unchanged) or no localization service leaves the text as given.
    /// </summary>
    private static string TranslateIfKey(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text ?? string.Empty;
        if (!text.Contains('_') || text.Contains(' '))
            return text;
        try
        {
            // Set up by App once the localization service is initialised.
            return LocalizationResourceManager.Instance[text] ?? text;
        }
        catch (InvalidOperationException)
        {
            return text;
        }
    }
}
