/*
 * Holds one editable translation entry for a bound table row and raises change notifications so
 * the view refreshes. Key, Label and Source are fixed at construction, while Translation and
 * IsAuto are the editable state. StatusKey is derived from both, so each of their setters also
 * raises notifications for StatusKey and StatusLabel.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelleZa.Dialogs;

/// <summary>
/// One translation row binding <see cref="INotifyPropertyChanged"/>.
/// </summary>
public class TransRow : INotifyPropertyChanged
{
    private string _translation = string.Empty;
    private bool _isAuto;

    public TransRow(string key, string label, string source)
    {
        Key = key;
        Label = label;
        Source = source;
    }

    public string Key { get; }
    public string Label { get; }
    public string Source { get; }

    /// <summary>True for the source-language row in the table (always read-only).</summary>
    public bool IsReadOnly { get; set; }

    /// <summary>True when the value was produced by auto-translate and hasn't been reviewed yet.</summary>
    public bool IsAuto
    {
        get => _isAuto;
        // IsAuto takes priority in StatusKey, so a row that has text but is still marked auto
        // reports "Auto", not "Done".
        set { if (_isAuto != value) { _isAuto = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusKey)); OnPropertyChanged(nameof(StatusLabel)); } }
    }

    public string Translation
    {
        get => _translation;
        // A null assignment is stored as an empty string, so Translation is never null and such a
        // row then reports "Missing".
        set { if (_translation != value) { _translation = value ?? string.Empty; OnPropertyChanged(); OnPropertyChanged(nameof(StatusKey)); OnPropertyChanged(nameof(StatusLabel)); } }
    }

    /// <summary>Stable status key: "Done", "Missing", or "Auto".</summary>
    public string StatusKey => IsAuto ? "Auto" : string.IsNullOrWhiteSpace(Translation) ? "Missing" : "Done";

    /// <summary>Display status. The XAML applies its own localized text; keep this key-based for stability.</summary>
    public string StatusLabel => StatusKey;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
