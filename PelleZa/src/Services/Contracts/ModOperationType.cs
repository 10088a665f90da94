namespace PelleZa.Services.Contracts;

/// <summary>
/// Types of mod operations that can be performed
/// </summary>
public enum ModOperationType
{
    /// <summary>
    /// Install a new mod
    /// </summary>
    Install,

    /// <summary>
    /// Update an existing mod
    /// </summary>
    Update
}
