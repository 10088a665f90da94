/*
 * Carries display data for one entry in the language switcher. It has no behavior and raises no
 * change notifications, so its values should be set before the entry is bound.
 */
namespace PelleZa.Dialogs;

/// <summary>
/// Flat data object for the language switcher dropdown.
/// </summary>
public class LanguagePickItem
{
    /// <summary>ISO/base code (or "Auto" for the auto-derived entry).</summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// English name of the language, shown before NativeName in the entry.
    /// </summary>
    public string EnglishName { get; set; } = string.Empty;

    /// <summary>Native name shown in parentheses after English. Empty for "Auto".</summary>
    public string NativeName { get; set; } = string.Empty;

    /// <summary>"100%" / "87%" / "—" / "…"</summary>
    public string PercentText { get; set; } = string.Empty;

    /// <summary>Highlights this entry as the currently-active language.</summary>
    public bool IsActive { get; set; }

    /// <summary>Marks the source language entry.</summary>
    public bool IsSource { get; set; }

    /// <summary>Marks the auto-derived language entry.</summary>
    public bool IsAuto { get; set; }
}
