/*
 * Kinds of mod operation with explicit values 0 to 5, from Download to Restore.
 */
namespace PelleZa.Shared.Application.Errors
{
    public enum ModOperation
    {
        Download = 0,
        Update = 1,
        Validate = 2,
        Uninstall = 3,
        Backup = 4,
        Restore = 5,
    }
}
