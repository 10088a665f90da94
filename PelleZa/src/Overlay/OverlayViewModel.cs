/*
 * Holds the overlay's display state for binding: text, segments, font size and brushes. Segments
 * marked Warn are drawn with a separate warn brush. Every setter goes through SetField, which
 * raises PropertyChanged with the property's name only when the value differs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace PelleZa.Overlay;

/// <summary>
/// Warn selects WarnForeground in place of the normal foreground for this text.
/// </summary>
public readonly record struct OverlayDisplaySegment(string Text, bool Warn);

public sealed class OverlayViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private string _text = string.Empty;
    private double _fontSize = 15;
    private Brush _foreground = Brushes.White;
    private Brush _background = Brushes.Transparent;
    private Brush _warnForeground = Brushes.Red;
    private IReadOnlyList<OverlayDisplaySegment> _segments = Array.Empty<OverlayDisplaySegment>();

    public string Text
    {
        get => _text;
        set => SetField(ref _text, value);
    }

    public IReadOnlyList<OverlayDisplaySegment> Segments
    {
        get => _segments;
        set => SetField(ref _segments, value);
    }

    public Brush WarnForeground
    {
        get => _warnForeground;
        set => SetField(ref _warnForeground, value);
    }

    public double FontSize
    {
        get => _fontSize;
        set => SetField(ref _fontSize, value);
    }

    public Brush Foreground
    {
        get => _foreground;
        set => SetField(ref _foreground, value);
    }

    public Brush Background
    {
        get => _background;
        set => SetField(ref _background, value);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Uses the type's default equality, which for the segment list compares references. Assigning
    /// a new list raises the event even when its contents are the same, while changing a list in
    /// place and assigning it again does not.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
