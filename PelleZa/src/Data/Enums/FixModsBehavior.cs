namespace PelleZa.Data.Enums;

/// <summary>
/// Behavior options for handling mods that failed with 'ERROR! Unable to fix the following mods:'
/// </summary>
public enum FixModsBehavior
{
    /// <summary>
    /// Manual - Show dialog with options when failure is detected
    /// </summary>
    Manual,
    
    /// <summary>
    /// Auto-Update - Automatically force update failed mods when failure is detected
    /// </summary>
    AutoUpdate,
    
    /// <summary>
    /// Auto-Skip - Automatically skip failed mods and continue launch when failure is detected
    /// </summary>
    AutoSkip
}
