/*
 * Turns a local launch profile and its mods into an ExportData envelope, then into indented
 * camelCase JSON. PrepareExportAsync reads mods through LocalLaunchProfileService, deduplicates
 * them and renumbers them. Depending on OfflineExportOptions it either embeds selected children of
 * a template, prepends the parent template's mods to a child's list, or hands off to
 * ConvertChildToFixedAsync to flatten a child into a standalone fixed profile. The DTO classes
 * define the JSON payload shape, and GenerateJsonAsync wraps one with its type and format version.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Entities;
using PelleZa.Services.Contracts;

namespace PelleZa.Services;

/// <summary>
/// Export options for offline profiles
/// </summary>
public class OfflineExportOptions : ExportOptions
{
    /// <summary>
    /// For templates: list of child profile IDs to include
    /// </summary>
    public List<int>? SelectedChildren { get; set; }

    /// <summary>
    /// For child profiles: include parent template as first mod list
    /// </summary>
    public bool IncludeTemplate { get; set; } = false;

    /// <summary>
    /// For child profiles: convert to fixed profile (flattened)
    /// </summary>
    public bool ConvertToFixed { get; set; } = false;
}

/// <summary>
/// Transferable data structure for offline (local launch) profiles
/// </summary>
public class OfflineExportData
{
    public string Name { get; set; } = string.Empty;
    public string Branch { get; set; } = "Retail";
    public string Mode { get; set; } = "fixed"; // "template" or "fixed"
    /// <summary>
    /// Copied from the source profile; set to null when a child is flattened.
    /// </summary>
    public int? ParentTemplateId { get; set; }
    public List<OfflineModData> Mods { get; set; } = new();
    public string ExtraArgs { get; set; } = string.Empty;

    /// <summary>
    /// True for diagnostics profiles.
    /// </summary>
    public bool IsDiagnostics { get; set; }

    /// <summary>
    /// For templates: embedded children
    /// </summary>
    public List<OfflineChildData>? Children { get; set; }
}

/// <summary>
/// Mod data for offline profile export.
/// </summary>
public class OfflineModData
{
    /// <summary>
    /// Zero for entries exported by local path; those entries carry LocalModPath instead.
    /// </summary>
    public long WorkshopId { get; set; }
    public bool IsBase { get; set; }
    /// <summary>
    /// A dense position from zero assigned during export, not the stored SortOrder.
    /// </summary>
    public int SortOrder { get; set; }
    public string? LocalModPath { get; set; }
    public string? LocalModDisplayName { get; set; }
}

/// <summary>
/// Child profile data for offline template export.
/// </summary>
public class OfflineChildData
{
    public string Name { get; set; } = string.Empty;
    public string Branch { get; set; } = "Retail";
    public List<OfflineModData> Mods { get; set; } = new();
    public string ExtraArgs { get; set; } = string.Empty;
}

public class OfflineProfileExporter : IProfileExporter<LocalLaunchProfile>
{
    private readonly LocalLaunchProfileService _profileService;
    private readonly ILogger<OfflineProfileExporter> _logger;
    /// <summary>
    /// Written as the version field of every envelope this exporter builds.
    /// </summary>
    public const string ExportFormatVersion = "3";

    /// <summary>
    /// Written as the type field of the envelope.
    /// </summary>
    public string ExportType => "Offline";

    public OfflineProfileExporter(
        LocalLaunchProfileService profileService,
        ILogger<OfflineProfileExporter> logger)
    {
        // Null dependencies fail at construction rather than on the first export.
        _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Prepare export data for a single offline profile
    /// </summary>
    public async Task<ExportData> PrepareExportAsync(LocalLaunchProfile source, ExportOptions? options = null)
    {
        // A plain ExportOptions or null gives null here, so every offline-specific branch below is
        // skipped and a plain export results.
        var offlineOptions = options as OfflineExportOptions;

        // Loaded before the option check because both the flattening path and the normal path need
        // the source's mods.
        var mods = await _profileService.GetModsAsync(source.Id);

        // Handle converting child to fixed
        if (offlineOptions?.ConvertToFixed == true && source.ParentTemplateId.HasValue)
        {
            // Flattening wins over every other option and returns early; a profile without a
            // parent falls through to the normal export instead.
            return await ConvertChildToFixedAsync(source, mods);
        }

        var exportMods = new List<OfflineModData>();
        // Separate sets per kind: workshop IDs dedupe workshop rows, and paths dedupe local rows
        // case-insensitively, so C:\Mods\A and c:\mods\a count as one.
        var seenWorkshopIds = new HashSet<long>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int sortOrder = 0;

        // Rows are walked in stored order and renumbered densely; stored orders 5, 10, 40 export
        // as 0, 1, 2, and skipped duplicates leave no gap.
        foreach (var mod in mods.OrderBy(m => m.SortOrder))
        {
            // A non-empty path takes priority over the workshop ID. A path already seen falls
            // through to the else branch, so that row is still exported there if its WorkshopId is
            // positive; rows with neither are dropped.
            if (!string.IsNullOrEmpty(mod.LocalModPath) && seenPaths.Add(mod.LocalModPath))
            {
                exportMods.Add(new OfflineModData
                {
                    WorkshopId = 0,
                    IsBase = mod.IsBase,
                    SortOrder = sortOrder++,
                    LocalModPath = mod.LocalModPath,
                    LocalModDisplayName = mod.LocalModDisplayName
                });
            }
            else if (mod.WorkshopId > 0 && seenWorkshopIds.Add(mod.WorkshopId))
            {
                exportMods.Add(new OfflineModData
                {
                    WorkshopId = mod.WorkshopId,
                    IsBase = mod.IsBase,
                    SortOrder = sortOrder++
                });
            }
        }

        // Branch is the enum name of DayZVersionType, and a null ExtraArgs becomes an empty
        // string.
        var exportData = new OfflineExportData
        {
            Name = source.Name,
            Branch = source.DayZVersionType.ToString(),
            Mode = source.IsTemplate ? "template" : "fixed",
            ParentTemplateId = source.ParentTemplateId,
            Mods = exportMods,
            ExtraArgs = source.ExtraArgs ?? string.Empty,
            IsDiagnostics = source.IsDiagnostics
        };

        // If exporting template, also prepare children
        if (source.IsTemplate && offlineOptions?.SelectedChildren?.Any() == true)
        {
            var children = new List<OfflineChildData>();

            // Children follow the order of SelectedChildren; IDs that no longer resolve to a
            // profile are skipped without error.
            foreach (var childId in offlineOptions.SelectedChildren)
            {
                var child = await _profileService.GetByIdAsync(childId);
                if (child != null)
                {
                    var childMods = await _profileService.GetModsAsync(childId);
                    var childExportMods = new List<OfflineModData>();
                    var childSeenWorkshopIds = new HashSet<long>();
                    var childSeenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    int childSortOrder = 0;

                    // Same path-first dedupe and dense renumbering as the source's own mods, with
                    // fresh sets for each child.
                    foreach (var mod in childMods.OrderBy(m => m.SortOrder))
                    {
                        if (!string.IsNullOrEmpty(mod.LocalModPath) && childSeenPaths.Add(mod.LocalModPath))
                        {
                            childExportMods.Add(new OfflineModData
                            {
                                WorkshopId = 0,
                                IsBase = mod.IsBase,
                                SortOrder = childSortOrder++,
                                LocalModPath = mod.LocalModPath,
                                LocalModDisplayName = mod.LocalModDisplayName
                            });
                        }
                        else if (mod.WorkshopId > 0 && childSeenWorkshopIds.Add(mod.WorkshopId))
                        {
                            childExportMods.Add(new OfflineModData
                            {
                                WorkshopId = mod.WorkshopId,
                                IsBase = mod.IsBase,
                                SortOrder = childSortOrder++
                            });
                        }
                    }

                    // Children carry only name, branch, mods and extra args; their diagnostics
                    // flag and parent link are not written.
                    children.Add(new OfflineChildData
                    {
                        Name = child.Name,
                        Branch = child.DayZVersionType.ToString(),
                        Mods = childExportMods,
                        ExtraArgs = child.ExtraArgs ?? string.Empty
                    });
                }
            }

            // Set even when none of the selected children resolved, which gives an empty list.
            exportData.Children = children;
        }

        // If exporting child with template option
        if (!source.IsTemplate && source.ParentTemplateId.HasValue && offlineOptions?.IncludeTemplate == true)
        {
            // A missing template leaves the child's list as built above.
            var template = await _profileService.GetByIdAsync(source.ParentTemplateId.Value);
            if (template != null)
            {
                var templateMods = await _profileService.GetModsAsync(template.Id);
                var templateModIds = new HashSet<long>();
                var templateList = new List<OfflineModData>();
                int templateSortOrder = 0;

                foreach (var mod in templateMods.OrderBy(m => m.SortOrder))
                {
                    // Only workshop rows are taken from the template, and each becomes a base mod.
                    if (mod.WorkshopId > 0 && templateModIds.Add(mod.WorkshopId))
                    {
                        templateList.Add(new OfflineModData
                        {
                            WorkshopId = mod.WorkshopId,
                            IsBase = true, // Template mods become base mods
                            SortOrder = templateSortOrder++
                        });
                    }
                }

                // A copy seeded with the template IDs, so Add returns false both for child mods
                // already in the template and for repeats. Example: template A, B and child B, C
                // give A 0 base, B 1 base, C 2.
                var templateIdsHashSet = new HashSet<long>(templateModIds);
                var childMods = new List<OfflineModData>();
                // Child entries continue numbering right after the template's entries.
                int childSortOrder = templateList.Count;

                // Walks the already deduplicated list built above; local-path entries have
                // WorkshopId 0 and so are not carried into the merged list.
                foreach (var mod in exportData.Mods)
                {
                    if (mod.WorkshopId > 0 && templateIdsHashSet.Add(mod.WorkshopId))
                    {
                        childMods.Add(new OfflineModData
                        {
                            WorkshopId = mod.WorkshopId,
                            IsBase = mod.IsBase,
                            SortOrder = childSortOrder++
                        });
                    }
                }

                // Template entries come first, and the merged list replaces the one built above.
                exportData.Mods = templateList.Concat(childMods).ToList();
            }
        }

        return new ExportData
        {
            Type = ExportType,
            Version = ExportFormatVersion,
            Data = exportData
        };
    }

    /// <summary>
    /// Convert child profile to fixed format with template mods merged
    /// </summary>
    private async Task<ExportData> ConvertChildToFixedAsync(LocalLaunchProfile child, List<LocalLaunchProfileMod> childMods)
    {
        // Guards direct calls; PrepareExportAsync only calls this when a parent ID exists.
        if (!child.ParentTemplateId.HasValue)
            throw new InvalidOperationException("Cannot convert non-child profile to fixed");

        // Load parent template
        var template = await _profileService.GetByIdAsync(child.ParentTemplateId.Value)
            ?? throw new InvalidOperationException("Parent template not found");

        var templateMods = await _profileService.GetModsAsync(template.Id);

        // Merge: template mods first (as base), then child mods
        var fixedMods = new List<OfflineModData>();
        // One set is shared across both passes, so a mod in both template and child keeps its
        // template position and base flag.
        var seen = new HashSet<long>();
        int sortOrder = 0;

        // Template mods
        foreach (var mod in templateMods.OrderBy(m => m.SortOrder))
        {
            if (mod.WorkshopId > 0 && seen.Add(mod.WorkshopId))
            {
                fixedMods.Add(new OfflineModData
                {
                    WorkshopId = mod.WorkshopId,
                    IsBase = true,
                    SortOrder = sortOrder++
                });
            }
        }

        // Child mods
        foreach (var mod in childMods.OrderBy(m => m.SortOrder))
        {
            // Child rows keep their own IsBase; rows without a positive WorkshopId are skipped.
            if (mod.WorkshopId > 0 && seen.Add(mod.WorkshopId))
            {
                fixedMods.Add(new OfflineModData
                {
                    WorkshopId = mod.WorkshopId,
                    IsBase = mod.IsBase,
                    SortOrder = sortOrder++
                });
            }
        }

        // ParentTemplateId is cleared so the result stands alone; IsDiagnostics and Children keep
        // their defaults.
        var exportData = new OfflineExportData
        {
            Name = child.Name,
            Branch = child.DayZVersionType.ToString(),
            Mode = "fixed",
            ParentTemplateId = null,
            Mods = fixedMods,
            ExtraArgs = child.ExtraArgs ?? string.Empty
        };

        return new ExportData
        {
            Type = ExportType,
            Version = ExportFormatVersion,
            Data = exportData
        };
    }

    /// <summary>
    /// Generate formatted JSON document
    /// </summary>
    public Task<string> GenerateJsonAsync(ExportData data)
    {
        // The anonymous wrapper names the top-level keys, and CamelCase turns payload properties
        // such as WorkshopId into workshopId, giving
        // {"type":"Offline","version":"3","data":{...}}.
        var json = JsonSerializer.Serialize(new
        {
            type = data.Type,
            version = data.Version,
            data = data.Data
        }, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });

        // Serialization is synchronous, so the result is wrapped in an already completed task.
        return Task.FromResult(json);
    }
}
