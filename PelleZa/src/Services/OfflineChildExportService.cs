using PelleZa.Services.Contracts;

namespace PelleZa.Services;

/// <summary>
/// Options for offline export operations
/// </summary>
public class OfflineExportOptions : ExportOptions
{
    public List<int> SelectedChildren { get; set; }
    public bool IncludeTemplate { get; set; }
    /// <summary>
    /// When set, a mod set in "auto" mode is exported as "fixed" so it loads offline without a
    /// network lookup.
    /// </summary>
    public bool ConvertToFixed { get; set; } // Convert "auto" to "fixed" for offline
}

/// <summary>
/// Data structure for offline export
/// </summary>
public class OfflineExportData
{
    /// <summary>
    /// Null when the export is not based on a saved parent template.
    /// </summary>
    public int? ParentTemplateId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Branch { get; set; } = "Retail";
    public string Mode { get; set; } = "fixed";
    public string ExtraArgs { get; set; } = string.Empty;
    public List<OfflineModData> Mods { get; set; } = new();
    /// <summary>
    /// No initializer, unlike Mods, so this is null unless it is assigned.
    /// </summary>
    public List<OfflineChildData> Children { get; set; }
}

/// <summary>
/// Mod data for offline export
/// </summary>
public class OfflineModData
{
    public long WorkshopId { get; set; }
    public bool IsBase { get; set; }
    /// <summary>
    /// Keeps the load order of the mods, since the list alone may be reordered on import.
    /// </summary>
    public int SortOrder { get; set; }
}

/// <summary>
/// Child configuration data for offline export
/// </summary>
public class OfflineChildData
{
    public string Name { get; set; } = string.Empty;
    public string Branch { get; set; } = "Retail";
    public string ExtraArgs { get; set; } = string.Empty;
    public List<OfflineModData> Mods { get; set; } = new();
}
