/*
 * Stores a player name with its creation and update times, marked as a keyed record with
 * validation attributes. Scalar setters raise PropertyChanged on change, while the collection of
 * related ServerProfileOverride objects is a plain auto-property.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace PelleZa.Data.Entities;

public class PlayerName : INotifyPropertyChanged
{
    private int _id;
    private string _name = string.Empty;
    private DateTime _createdAt;
    private DateTime _updatedAt;

    [Key]
    public int Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    /// <summary>
    /// These attributes are metadata only; the setter does not check them, so a 100-character name
    /// is stored until some validator reads the attributes.
    /// </summary>
    [Required, MaxLength(64)]
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public DateTime CreatedAt
    {
        get => _createdAt;
        set => SetProperty(ref _createdAt, value);
    }

    public DateTime UpdatedAt
    {
        get => _updatedAt;
        set => SetProperty(ref _updatedAt, value);
    }

    /// <summary>
    /// This property bypasses SetProperty, so replacing the collection raises no PropertyChanged
    /// event; it starts as an empty collection, not null.
    /// </summary>
    public virtual ICollection<ServerProfileOverride> ServerProfileOverrides { get; set; } = [];

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T newValue, [CallerMemberName] string? propertyName = null)
    {
        // Uses object.Equals, which boxes value types but still compares by value, so assigning
        // "Bob" over "Bob" returns false with no event.
        if (!Equals(field, newValue))
        {
            field = newValue;
            OnPropertyChanged(propertyName);
            return true;
        }
        return false;
    }
}
