/*
 * Holds the plain data for an offline profile import or export: mod entries as tuples, plus
 * optional child entries that each carry their own name, branch, arguments and mods.
 */
namespace PelleZa.Services;

/// <summary>
/// Additional data structure for offline import/export
/// </summary>
public class OfflineImportAdditionalData
{
    public List<(long WorkshopId, bool IsBase, string? LocalModPath, string? LocalModDisplayName)> Mods { get; set; } = [];

    public List<OfflineChildImportData>? Children { get; set; }
}

/// <summary>
/// Child import data for offline import/export
/// </summary>
public class OfflineChildImportData
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// A new child starts on the "Retail" branch unless one is set.
    /// </summary>
    public string Branch { get; set; } = "Retail";

    public string? ExtraArgs { get; set; } = string.Empty;

    public List<(long WorkshopId, bool IsBase, string? LocalModPath, string? LocalModDisplayName)> Mods { get; set; } = [];
}
