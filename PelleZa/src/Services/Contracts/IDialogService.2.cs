/*
 * Abstracts modal message boxes: ShowMessage returns nothing, the two-argument ShowConfirmation
 * returns a bool, and the other methods return the clicked MessageBoxResult, with buttons
 * defaulting to OK.
 */
using System.Windows;

namespace PelleZa.Services.Contracts;

public interface IDialogService
{
    void ShowMessage(string message, string title);
    bool ShowConfirmation(string message, string title);
    MessageBoxResult ShowWarning(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK);
    MessageBoxResult ShowError(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK);
    MessageBoxResult ShowConfirmation(string message, string title, MessageBoxButton buttons);
}
