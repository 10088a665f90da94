/*
 * Dialog calls for messages, warnings, errors and confirmations. One confirmation overload returns
 * a plain yes/no bool. The others return the WPF MessageBoxResult for the button set given, which
 * defaults to OK for warnings and errors.
 */
using System.Windows;

namespace PelleZa.Services.Contracts
{
    /// <summary>
    /// Abstraction for showing user dialogs/messages
    /// </summary>
    public interface IDialogService
    {
        void ShowMessage(string message, string title);
        bool ShowConfirmation(string message, string title);
        MessageBoxResult ShowWarning(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK);
        MessageBoxResult ShowError(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK);
        MessageBoxResult ShowConfirmation(string message, string title, MessageBoxButton buttons);

        /// <summary>An information box with a plain title.</summary>
        void ShowInfo(string message) => ShowMessage(message, "Information");

        /// <summary>
        /// A confirmation made of an intro, a description and a link; true when the user takes
        /// the primary choice.
        /// </summary>
        bool ShowComposite(string title, string intro, string description, string primaryText, string continueText, string linkText, string linkTarget)
            => ShowConfirmation($"{intro}\n\n{description}\n\n{linkText}: {linkTarget}\n\n{primaryText}?", title);
    }
}
