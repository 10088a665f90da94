/*
 * One page of the first-run tour: a title, a body text and an optional action run when the page
 * is shown (the main window uses it to switch to the tab the page talks about).
 */
namespace PelleZa.Controls;

public class TourStep
{
    public string Title { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
    public Action? OnShown { get; init; }
}
