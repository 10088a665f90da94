/*
 * Plain value-and-label pairs, each pairing a stored setting value (an int, a string or a
 * FixModsBehavior enum) with the text displayed for it.
 */
namespace PelleZa.ViewModels;

public class NoPauseModeOption
{
    public int Value { get; set; }
    public string DisplayName { get; set; } = string.Empty;
}

public class MouseActionOption
{
    public string Value { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}

public class FixModsBehaviorOption
{
    /// <summary>
    /// Holds the enum value itself rather than a string or number form of it.
    /// </summary>
    public PelleZa.Data.Enums.FixModsBehavior Value { get; set; }
    public string DisplayName { get; set; } = string.Empty;
}

public class WorkshopDirectoryBehaviorOption
{
    public string Value { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
