namespace PelleZa.Dialogs;

/// <summary>
/// User choice when importing a server entry.
/// </summary>
public enum ImportAction
{
    Import,
    Update,
    /// <summary>
    /// AddAsNew keeps the existing entry and adds a separate one.
    /// </summary>
    AddAsNew,
    Cancel
}
