/*
 * One colour-token row of the theme editor. The older editor (ThemeEditorDialog.2.xaml.cs) holds
 * the first form of this class; the current editor also shows a label and a category per token.
 */
namespace PelleZa.Dialogs;

/// <summary>
/// View model for color tokens
/// </summary>
public class ColorTokenViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private string _key = string.Empty;
    private string _displayName = string.Empty;
    private string _category = string.Empty;
    private string _colorValue = string.Empty;
    private System.Windows.Media.SolidColorBrush _previewBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
    private bool _isMissing;

    public string Key
    {
        get => _key;
        set { _key = value; OnPropertyChanged(nameof(Key)); }
    }

    public string DisplayName
    {
        get => _displayName;
        set { _displayName = value; OnPropertyChanged(nameof(DisplayName)); }
    }

    public string Category
    {
        get => _category;
        set { _category = value; OnPropertyChanged(nameof(Category)); }
    }

    public string ColorValue
    {
        get => _colorValue;
        set { _colorValue = value; OnPropertyChanged(nameof(ColorValue)); }
    }

    public System.Windows.Media.SolidColorBrush PreviewBrush
    {
        get => _previewBrush;
        set { _previewBrush = value; OnPropertyChanged(nameof(PreviewBrush)); }
    }

    public bool IsMissing
    {
        get => _isMissing;
        set { _isMissing = value; OnPropertyChanged(nameof(IsMissing)); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
