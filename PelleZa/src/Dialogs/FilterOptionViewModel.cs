/*
 * Plain data item that pairs a filter key with its display text.
 */
namespace PelleZa.Dialogs;

public class FilterOptionViewModel
{
    public string Key { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
