/*
 * Names the mod operation an error concerns, from download to restore.
 */
namespace PelleZa.Shared.Application.Errors;

public enum ModOperation
{
    Download,
    Update,
    Validate,
    Uninstall,
    Backup,
    Restore
}
