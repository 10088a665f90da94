/*
 * Builds a JSON export of a local launch profile and its mod list. PrepareExportAsync loads the
 * profile's mods through the profile service and keeps each positive WorkshopId only once,
 * renumbering SortOrder from zero. Depending on the options it adds selected child profiles to a
 * template, puts a child's parent template mods first, or passes to ConvertChildToFixedAsync,
 * which flattens parent and child into one standalone list. GenerateJsonAsync then serializes the
 * resulting ExportData.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Entities;
using PelleZa.Services.Contracts;

namespace PelleZa.Services;

public class OfflineProfileExporter : IProfileExporter<LocalLaunchProfile>
{
    /// <summary>
    /// Source of profiles (GetByIdAsync) and their mod rows (GetModsAsync); every lookup in this
    /// class goes through it.
    /// </summary>
    private readonly LocalLaunchProfileService _profileService;
    private readonly ILogger<OfflineProfileExporter> _logger;

    /// <summary>
    /// Written into every ExportData this class builds as its Type.
    /// </summary>
    public string ExportType => "Offline";

    public OfflineProfileExporter(LocalLaunchProfileService profileService, ILogger<OfflineProfileExporter> logger)
    {
        _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ExportData> PrepareExportAsync(LocalLaunchProfile source, ExportOptions? options = null)
    {
        // Any other ExportOptions subtype, or null, gives null here, so all the ?. checks below
        // read as false and only the plain export runs.
        var offlineOptions = options as OfflineExportOptions;
        var mods = await _profileService.GetModsAsync(source.Id);

        // Only a profile that has a parent can be flattened; with ConvertToFixed on a profile that
        // has no parent, the normal export runs instead.
        if (offlineOptions?.ConvertToFixed == true && source.ParentTemplateId != null)
        {
            return await ConvertChildToFixedAsync(source, mods);
        }

        var seenModIds = new HashSet<long>();
        var uniqueMods = new List<OfflineModData>();
        var order = 0;

        // Rows are visited by SortOrder, so the first row with a given WorkshopId is kept and
        // later rows with that ID are dropped. For example, rows (SortOrder 5, ID 100), (2, 200)
        // and (9, 100) give 200 at order 0 and 100 at order 1.
        foreach (var mod in mods.OrderBy(m => m.SortOrder))
        {
            // Rows with WorkshopId zero or below are skipped. HashSet.Add returns false for an ID
            // already seen, which filters duplicates in the same test.
            if (mod.WorkshopId > 0 && seenModIds.Add(mod.WorkshopId))
            {
                uniqueMods.Add(new OfflineModData
                {
                    WorkshopId = mod.WorkshopId,
                    IsBase = mod.IsBase,
                    SortOrder = order++
                });
            }
        }

        var exportData = new OfflineExportData
        {
            Name = source.Name,
            Branch = source.DayZVersionType.ToString(),
            Mode = source.IsTemplate ? "template" : "fixed",
            ParentTemplateId = source.ParentTemplateId,
            ExtraArgs = source.ExtraArgs ?? string.Empty,
            Mods = uniqueMods
        };

        // Children are only embedded for a template, and only when the caller listed their IDs.
        if (source.IsTemplate && offlineOptions?.SelectedChildren != null && offlineOptions.SelectedChildren.Any())
        {
            var children = new List<OfflineChildData>();
            foreach (var childId in offlineOptions.SelectedChildren)
            {
                // An ID that finds no profile is passed over silently, so Children can hold fewer
                // entries than were selected.
                var child = await _profileService.GetByIdAsync(childId);
                if (child != null)
                {
                    var childMods = await _profileService.GetModsAsync(childId);
                    // Each child gets its own seen-set and counter, so its list is deduplicated
                    // and numbered apart from the template's.
                    var childSeenModIds = new HashSet<long>();
                    var childUniqueMods = new List<OfflineModData>();
                    var childOrder = 0;

                    foreach (var mod in childMods.OrderBy(m => m.SortOrder))
                    {
                        if (mod.WorkshopId > 0 && childSeenModIds.Add(mod.WorkshopId))
                        {
                            childUniqueMods.Add(new OfflineModData
                            {
                                WorkshopId = mod.WorkshopId,
                                IsBase = mod.IsBase,
                                SortOrder = childOrder++
                            });
                        }
                    }

                    children.Add(new OfflineChildData
                    {
                        Name = child.Name,
                        Branch = child.DayZVersionType.ToString(),
                        ExtraArgs = child.ExtraArgs ?? string.Empty,
                        Mods = childUniqueMods
                    });
                }
            }
            exportData.Children = children;
        }

        // ParentTemplateId stays set in this case, and Mode stays "fixed", while the template's
        // mods are merged in below.
        if (!source.IsTemplate && source.ParentTemplateId != null && offlineOptions?.IncludeTemplate == true)
        {
            var template = await _profileService.GetByIdAsync(source.ParentTemplateId.Value);
            if (template != null)
            {
                var templateMods = await _profileService.GetModsAsync(template.Id);
                var templateSeenModIds = new HashSet<long>();
                var templateUniqueMods = new List<OfflineModData>();
                var templateOrder = 0;

                foreach (var mod in templateMods.OrderBy(m => m.SortOrder))
                {
                    if (mod.WorkshopId > 0 && templateSeenModIds.Add(mod.WorkshopId))
                    {
                        templateUniqueMods.Add(new OfflineModData
                        {
                            WorkshopId = mod.WorkshopId,
                            IsBase = true,
                            SortOrder = templateOrder++
                        });
                    }
                }

                // Remove duplicates: template mods take precedence over the child's own mods
                var childModIds = new HashSet<long>(templateSeenModIds);
                var filteredTemplateMods = new List<OfflineModData>();
                // Child mods continue numbering after the template's. With template mods 10, 20
                // and child mods 20, 30, the result is 10 at order 0, 20 at order 1 and 30 at
                // order 2.
                var filteredOrder = templateUniqueMods.Count;

                foreach (var mod in exportData.Mods)
                {
                    if (mod.WorkshopId > 0 && childModIds.Add(mod.WorkshopId))
                    {
                        filteredTemplateMods.Add(new OfflineModData
                        {
                            WorkshopId = mod.WorkshopId,
                            IsBase = mod.IsBase,
                            SortOrder = filteredOrder++
                        });
                    }
                }

                // Combine: template mods first, then child's own mods (deduplicated)
                exportData.Mods = templateUniqueMods.Concat(filteredTemplateMods).ToList();
            }
        }

        return new ExportData
        {
            Type = ExportType,
            Version = "1.0",
            Data = exportData
        };
    }

    /// <summary>
    /// Flattens a child into a fixed profile: the parent's mods come first, then the child's own
    /// mods. An InvalidOperationException thrown here passes straight out of PrepareExportAsync.
    /// </summary>
    private async Task<ExportData> ConvertChildToFixedAsync(LocalLaunchProfile child, List<LocalLaunchProfileMod> childMods)
    {
        if (child.ParentTemplateId == null)
        {
            throw new InvalidOperationException("Cannot convert non-child profile to fixed");
        }

        var parent = await _profileService.GetByIdAsync(child.ParentTemplateId.Value);
        if (parent == null)
        {
            throw new InvalidOperationException("Parent template not found");
        }

        var parentMods = await _profileService.GetModsAsync(parent.Id);
        var combinedMods = new List<OfflineModData>();
        // One set and one counter are shared across both loops, so a child mod already supplied by
        // the parent is dropped and numbering runs on without gaps.
        var modsSeen = new HashSet<long>();
        var order = 0;

        foreach (var mod in parentMods.OrderBy(m => m.SortOrder))
        {
            if (mod.WorkshopId > 0 && modsSeen.Add(mod.WorkshopId))
            {
                combinedMods.Add(new OfflineModData
                {
                    WorkshopId = mod.WorkshopId,
                    IsBase = true,
                    SortOrder = order++
                });
            }
        }

        foreach (var mod in childMods.OrderBy(m => m.SortOrder))
        {
            if (mod.WorkshopId > 0 && modsSeen.Add(mod.WorkshopId))
            {
                combinedMods.Add(new OfflineModData
                {
                    WorkshopId = mod.WorkshopId,
                    IsBase = mod.IsBase,
                    SortOrder = order++
                });
            }
        }

        var exportData = new OfflineExportData
        {
            Name = child.Name,
            Branch = child.DayZVersionType.ToString(),
            Mode = "fixed",
            ParentTemplateId = null,
            ExtraArgs = child.ExtraArgs ?? string.Empty,
            Mods = combinedMods
        };

        return new ExportData
        {
            Type = ExportType,
            Version = "1.0",
            Data = exportData
        };
    }

    public Task<string> GenerateJsonAsync(ExportData data)
    {
        // The anonymous wrapper gives the type, version and data keys at the top level. The
        // camel-case policy also renames the properties of the nested Data object.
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
        // Serialization is synchronous, so the finished string is returned as an already completed
        // task.
        return Task.FromResult(json);
    }
}
