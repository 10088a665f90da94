/*
 * Enumerates the mods list's sort fields, implicitly numbered zero to three in order.
 */
using System.Runtime.CompilerServices;

namespace PelleZa.ViewModels
{
    /// <summary>
    /// Sort field options for the mods list.
    /// </summary>
    public enum ModSortField
    {
        Name,
        Status,
        Size,
        Date
    }
}
