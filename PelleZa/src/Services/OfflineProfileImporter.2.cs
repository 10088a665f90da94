/*
 * Turns an exported offline launch profile, given as JSON, into LocalLaunchProfile records stored
 * through LocalLaunchProfileService. ParseImportDataAsync reads the JSON into an unsaved profile
 * plus an OfflineImportAdditionalData holding ordered mod pairs and child entries.
 * CheckForDuplicatesAsync then looks for a stored profile with the same name in the same scope and
 * reports whether it matches exactly. ImportAsync either creates new rows or, with UpdateIfExists,
 * overwrites the matched profile. The additional data must be carried from the parse result into
 * the duplicate check's context and into ImportAsync, since the profile object holds no mods or
 * children.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Entities;
using PelleZa.Services.Contracts;

namespace PelleZa.Services;

/// <summary>
/// Profile importer for offline mode.
/// </summary>
public class OfflineProfileImporter : IProfileImporter<LocalLaunchProfile>
{
    /// <summary>
    /// Fixed key this importer reports as its import type; nothing else in this class reads it.
    /// </summary>
    public string ImportType => "Offline";

    /// <summary>
    /// The only storage used: listing, creating and updating profiles and replacing their mod lists
    /// all go through it.
    /// </summary>
    private readonly LocalLaunchProfileService _profileService;
    private readonly ILogger<OfflineProfileImporter> _logger;

    public OfflineProfileImporter(
        LocalLaunchProfileService profileService,
        ILogger<OfflineProfileImporter> logger)
    {
        // Both dependencies are required; a null one throws ArgumentNullException at construction
        // rather than on the first import.
        _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Runs synchronously and returns a completed task, so a malformed value throws straight out of
    /// the call instead of faulting the task. Examples are a non-string name, a non-boolean isBase,
    /// or a sortOrder beyond Int32. Nothing is written to storage here.
    /// </summary>
    public Task<ImportResult<LocalLaunchProfile>> ParseImportDataAsync(JsonElement data, string version)
    {
        // Handle nested structure where data contains a "data" property with the actual profile data
        // Both camelCase and PascalCase property names are accepted
        JsonElement actualData = data;
        // Only one level is unwrapped, and whatever sits under "data" must be a JSON object,
        // because TryGetProperty on any other kind throws InvalidOperationException.
        if (data.TryGetProperty("data", out JsonElement unwrapped))
        {
            actualData = unwrapped;
        }

        // Extract profile metadata (camelCase or PascalCase)
        string name = GetProperty(actualData, "name", "Name") ?? "Imported Local Profile";
        // The case-insensitive Enum.TryParse below maps this text to the enum, and a missing or
        // unknown branch falls back to Retail. A numeric string such as "7" parses to that
        // underlying value even if no member has it.
        string branch = GetProperty(actualData, "branch", "Branch") ?? "Retail";
        // Only a mode of "template" in any casing makes a template; a missing, null or other mode
        // such as "Fixed" gives a plain profile.
        bool isTemplate = (GetProperty(actualData, "mode", "Mode") ?? "fixed")
            .Equals("template", StringComparison.OrdinalIgnoreCase);
        // A parentTemplateId that is not a JSON number is ignored and gives null, which marks a
        // top-level profile; a number outside Int32 range throws.
        int? parentTemplateId = GetPropertyInt(actualData, "parentTemplateId", "ParentTemplateId");
        string extraArgs = GetProperty(actualData, "extraArgs", "ExtraArgs") ?? string.Empty;
        
        // ProfilePathOverride is not exported - each user sets their own path during import

        // Parse DayZVersionType
        DayZVersionType versionType = Enum.TryParse<DayZVersionType>(branch, true, out var parsedType)
            ? parsedType
            : DayZVersionType.Retail;

        // Create import profile
        var importedProfile = new LocalLaunchProfile
        {
            Name = name,
            DayZVersionType = versionType,
            IsTemplate = isTemplate,
            ParentTemplateId = parentTemplateId,
            ExtraArgs = extraArgs,
            ProfilePathOverride = null, // Always null - user's hard drive differs from exporter's
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        // Parse mods (camelCase or PascalCase)
        // Store as (long ModDbId, bool IsBase, int SortOrder) to keep the import order
        var modDataList = new List<(long ModDbId, bool IsBase, int SortOrder)>();
        // A missing mods property, or one that is not an array, leaves the list empty and the
        // parent gets no mods.
        if (actualData.TryGetProperty("mods", out var modsElement) || actualData.TryGetProperty("Mods", out modsElement))
        {
            if (modsElement.ValueKind == JsonValueKind.Array)
            {
                // Each entry must be an object. Example: [{workshopId: 500, sortOrder: 2},
                // {WorkshopId: 300, isBase: false, sortOrder: 1}, {sortOrder: 0}] yields
                // (500,true,2) and (300,false,1). The third entry is dropped for lacking an id,
                // and after sorting the pairs are [(300,false),(500,true)].
                foreach (var mod in modsElement.EnumerateArray())
                {
                    long? modDbId = null; // Stores WorkshopId (published file ID)
                    bool isBase = true;
                    int sortOrder = 0;

                    // A camelCase id that is not an Int64-sized integer, such as 1.5, falls
                    // through to the PascalCase name; an id stored as a JSON string makes
                    // TryGetInt64 throw rather than return false.
                    if (mod.TryGetProperty("workshopId", out var workshopIdEl) && workshopIdEl.TryGetInt64(out var publishedFileId))
                        modDbId = publishedFileId;
                    else if (mod.TryGetProperty("WorkshopId", out var workshopIdPascal) && workshopIdPascal.TryGetInt64(out var publishedFileIdPascal))
                        modDbId = publishedFileIdPascal;

                    // isBase defaults to true when absent. A camelCase value wins even if a
                    // PascalCase one is also present, and anything but true or false makes
                    // GetBoolean throw.
                    if (mod.TryGetProperty("isBase", out var isBaseEl))
                        isBase = isBaseEl.GetBoolean();
                    else if (mod.TryGetProperty("IsBase", out var isBasePascal))
                        isBase = isBasePascal.GetBoolean();

                    // A non-number sortOrder is ignored and leaves 0, which places that mod ahead
                    // of every positive order. OrderBy is stable, so mods with equal sortOrder
                    // keep their array order.
                    if (mod.TryGetProperty("sortOrder", out var sortOrderEl) && sortOrderEl.ValueKind == JsonValueKind.Number)
                        sortOrder = sortOrderEl.GetInt32();
                    else if (mod.TryGetProperty("SortOrder", out var sortOrderPascal) && sortOrderPascal.ValueKind == JsonValueKind.Number)
                        sortOrder = sortOrderPascal.GetInt32();

                    // Zero, negative or missing ids are dropped silently, so the parsed count can
                    // be lower than the array length.
                    if (modDbId.HasValue && modDbId.Value > 0)
                        modDataList.Add((modDbId.Value, isBase, sortOrder));
                }
            }
        }

        // Sort by SortOrder and extract just (ModDbId, IsBase) pairs
        var modPairs = modDataList.OrderBy(m => m.SortOrder).Select(m => (m.ModDbId, m.IsBase)).ToList();

        // Parse children if this is a template (camelCase or PascalCase)
        List<OfflineChildImportData>? children = null;
        // children stays null when the property is absent or not an array, and becomes an empty
        // list for []; ImportAsync treats both as no children. Children are read whatever the
        // mode, and only ImportAsync decides whether to use them.
        if (actualData.TryGetProperty("children", out var childrenElement) || actualData.TryGetProperty("Children", out childrenElement))
        {
            if (childrenElement.ValueKind == JsonValueKind.Array)
            {
                children = new List<OfflineChildImportData>();
                foreach (var child in childrenElement.EnumerateArray())
                {
                    // A child without a name gets an empty string rather than a placeholder,
                    // unlike the parent. A child entry has no mode or parentTemplateId of its own;
                    // its parent is whichever profile ImportAsync creates or updates.
                    var childName = GetProperty(child, "name", "Name") ?? string.Empty;
                    // Branch stays as text here and is turned into the enum only in ImportAsync,
                    // with the same Retail fallback.
                    var childBranch = GetProperty(child, "branch", "Branch") ?? "Retail";
                    var childExtraArgs = GetProperty(child, "extraArgs", "ExtraArgs") ?? string.Empty;

                    // Parse child mods (camelCase or PascalCase)
                    var childModDataList = new List<(long ModDbId, bool IsBase, int SortOrder)>();
                    // Child mods follow exactly the same id, isBase, sortOrder and filtering rules
                    // as the parent's mods above.
                    if (child.TryGetProperty("mods", out var childModsElement) || child.TryGetProperty("Mods", out childModsElement))
                    {
                        if (childModsElement.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var childMod in childModsElement.EnumerateArray())
                            {
                                long? modDbId = null;
                                bool isBase = true;
                                int sortOrder = 0;

                                if (childMod.TryGetProperty("workshopId", out var workshopIdEl) && workshopIdEl.TryGetInt64(out var publishedFileId))
                                    modDbId = publishedFileId;
                                else if (childMod.TryGetProperty("WorkshopId", out var workshopIdPascal) && workshopIdPascal.TryGetInt64(out var publishedFileIdPascal))
                                    modDbId = publishedFileIdPascal;

                                if (childMod.TryGetProperty("isBase", out var isBaseEl))
                                    isBase = isBaseEl.GetBoolean();
                                else if (childMod.TryGetProperty("IsBase", out var isBasePascal))
                                    isBase = isBasePascal.GetBoolean();

                                if (childMod.TryGetProperty("sortOrder", out var sortOrderEl) && sortOrderEl.ValueKind == JsonValueKind.Number)
                                    sortOrder = sortOrderEl.GetInt32();
                                else if (childMod.TryGetProperty("SortOrder", out var sortOrderPascal) && sortOrderPascal.ValueKind == JsonValueKind.Number)
                                    sortOrder = sortOrderPascal.GetInt32();

                                if (modDbId.HasValue && modDbId.Value > 0)
                                    childModDataList.Add((modDbId.Value, isBase, sortOrder));
                            }
                        }
                    }

                    // Sort child mods by SortOrder and extract just (ModDbId, IsBase) pairs
                    var childModPairs = childModDataList.OrderBy(m => m.SortOrder).Select(m => (m.ModDbId, m.IsBase)).ToList();

                    // Only the sorted (id, isBase) pairs are kept, so from here on the child's
                    // load order is fixed by list position.
                    children.Add(new OfflineChildImportData
                    {
                        Name = childName,
                        Branch = childBranch,
                        ExtraArgs = childExtraArgs,
                        Mods = childModPairs
                    });
                }
            }
        }

        // Mods and children travel in AdditionalData because LocalLaunchProfile holds neither, and
        // SourceVersion is passed through unchecked.
        return Task.FromResult(new ImportResult<LocalLaunchProfile>
        {
            Profile = importedProfile,
            AdditionalData = new OfflineImportAdditionalData
            {
                Mods = modPairs,
                Children = children
            },
            SourceVersion = version
        });
    }

    /// <summary>
    /// A child matches only a profile with the same ParentTemplateId, and a top-level profile
    /// matches only another top-level one. Names are compared case-insensitively, so "Main" under
    /// template 4 and a top-level "main" never collide.
    /// </summary>
    public async Task<DuplicateCheckResult<LocalLaunchProfile>> CheckForDuplicatesAsync(
        LocalLaunchProfile profile,
        ImportContext context)
    {
        // Check by name (case-insensitive)
        var allProfiles = await _profileService.GetAllAsync();
        
        // When checking for children, also consider Name + ParentTemplateId (child with same name under same template)
        var offlineData = context.AdditionalData as OfflineImportAdditionalData;
        // Imported mods come from the context rather than the profile. If the context carries no
        // OfflineImportAdditionalData, the imported list is empty and the result can be identical
        // only to a stored profile with no mods.
        var importedModPairs = offlineData?.Mods ?? new List<(long ModDbId, bool IsBase)>();
        
        LocalLaunchProfile? sameName;
        if (profile.ParentTemplateId != null)
        {
            // Importing a child - check Name + ParentTemplateId
            sameName = allProfiles.FirstOrDefault(p =>
                p.ParentTemplateId == profile.ParentTemplateId &&
                p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            // Importing a template/profile - check Name + ParentTemplateId == null
            sameName = allProfiles.FirstOrDefault(p =>
                p.ParentTemplateId == null &&
                p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase));
        }

        // With no match in scope the import can proceed as a plain create, and ExistingProfile
        // stays unset.
        if (sameName == null)
        {
            return new DuplicateCheckResult<LocalLaunchProfile>
            {
                IsDuplicate = false,
                IsIdentical = false
            };
        }

        // Check if mods are identical (compare ModDbId + IsBase pairs)
        var existingMods = await _profileService.GetModsAsync(sameName.Id);
        // The comparison respects load order. Existing mods are ordered by SortOrder here and
        // imported pairs keep the SortOrder order they were parsed in. So
        // [(5,true),(3,false)] and [(3,false),(5,true)] count as different.
        var existingModPairs = existingMods
            .OrderBy(m => m.SortOrder)
            .Select(m => (m.WorkshopId, m.IsBase))
            .ToList();

        // Imported mod pairs are already in load order
        var normalizedImportedModPairs = importedModPairs.ToList();

        // Check if profile settings and mods are identical
        var isIdentical = sameName.IsTemplate == profile.IsTemplate &&
                         sameName.DayZVersionType == profile.DayZVersionType &&
                         sameName.ParentTemplateId == profile.ParentTemplateId &&
                         (sameName.ExtraArgs ?? string.Empty) == (profile.ExtraArgs ?? string.Empty)
                         && existingModPairs.Count == normalizedImportedModPairs.Count
                         && existingModPairs.SequenceEqual(normalizedImportedModPairs);

        // IsIdentical compares the template flag, branch, parent id, ExtraArgs with null counted
        // as empty, and the ordered mod pairs. Name casing, path override and children are not
        // compared, so a template whose children differ still reports identical.
        return new DuplicateCheckResult<LocalLaunchProfile>
        {
            IsDuplicate = true,
            IsIdentical = isIdentical,
            ExistingProfile = sameName,
            Message = isIdentical 
                ? $"This profile already exists with identical configuration."
                : $"A profile named '{profile.Name}' already exists with different configuration."
        };
    }

    /// <summary>
    /// With UpdateIfExists it repeats the lookup rules of CheckForDuplicatesAsync to find its
    /// target. Otherwise it always creates new rows, even when a same-named profile exists. The
    /// returned profile is the stored parent, not the object from importData.
    /// </summary>
    public async Task<LocalLaunchProfile> ImportAsync(
        ImportResult<LocalLaunchProfile> importData,
        ImportOptions options)
    {
        var profile = importData.Profile;
        
        // Get additional data (mod pairs with IsBase flag)
        var additionalData = importData.AdditionalData as OfflineImportAdditionalData;
        // Without OfflineImportAdditionalData the profile is still imported, and an empty mod list
        // is passed to ReplaceModsAsync.
        var modPairs = additionalData?.Mods ?? new List<(long ModDbId, bool IsBase)>();
        
        _logger.LogInformation("Starting import for profile '{ProfileName}' (IsTemplate: {IsTemplate}, ParentTemplateId: {ParentTemplateId}, Mods: {ModCount})", 
            profile.Name, profile.IsTemplate, profile.ParentTemplateId, modPairs.Count);

        LocalLaunchProfile created;
        if (options.UpdateIfExists)
        {
            // Find existing profile
            var allProfiles = await _profileService.GetAllAsync();
            
            LocalLaunchProfile? existing;
            if (profile.ParentTemplateId != null)
            {
                // Updating a child - use Name + ParentTemplateId
                existing = allProfiles.FirstOrDefault(p =>
                    p.ParentTemplateId == profile.ParentTemplateId &&
                    p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // Updating a template/profile - use Name + ParentTemplateId == null
                existing = allProfiles.FirstOrDefault(p =>
                    p.ParentTemplateId == null &&
                    p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase));
            }

            // Reached when the match seen by the duplicate check is gone or no check was made;
            // nothing has been written yet at this point.
            if (existing == null)
            {
                throw new InvalidOperationException("Profile to update not found");
            }

            // Update existing profile
            existing.DayZVersionType = profile.DayZVersionType;
            // Name is not copied, so the stored casing stays after a case-insensitive match;
            // ParentTemplateId is left as is, and the lookup already made it equal.
            existing.IsTemplate = profile.IsTemplate;
            existing.ExtraArgs = profile.ExtraArgs ?? string.Empty;
            // When importData came from ParseImportDataAsync this is always null, so an update
            // clears any local path override on the existing profile.
            existing.ProfilePathOverride = profile.ProfilePathOverride;

            // Metadata is saved before the mods are replaced, and children come only after both,
            // since they need the parent's Id.
            await _profileService.UpdateAsync(existing);

            // Replace mods
            await _profileService.ReplaceModsAsync(existing.Id, modPairs);

            created = existing;

            // For update mode, also handle children if they exist in the import data
            if (additionalData?.Children != null && additionalData.Children.Any() && created.IsTemplate)
            {
                // Children are processed only when the updated profile is now a template;
                // otherwise they are dropped without a log entry, unlike create mode, which warns.
                // Stored children missing from the import are left untouched.
                _logger.LogInformation("Importing {ChildCount} children for template '{TemplateName}' (update mode)", 
                    additionalData.Children.Count, created.Name);
                
                // There is no per-child catch in this mode, so a failure stops the loop with the
                // parent and earlier children already saved.
                foreach (var childData in additionalData.Children)
                {
                    _logger.LogDebug("Processing child '{ChildName}'", childData.Name);
                    
                    // Check if child already exists (by name and parent template id)
                    var existingChild = (await _profileService.GetAllAsync()).FirstOrDefault(c =>
                        c.ParentTemplateId == created.Id &&
                        c.Name.Equals(childData.Name, StringComparison.OrdinalIgnoreCase));

                    // The store is listed again for each child instead of reusing the earlier
                    // list, and children are matched by case-insensitive name under this parent's
                    // Id.
                    LocalLaunchProfile child;
                    if (existingChild != null)
                    {
                        _logger.LogDebug("Child '{ChildName}' already exists, updating", childData.Name);
                        // Update existing child
                        child = existingChild;
                        // Same branch parsing as ParseImportDataAsync: unknown text falls back to
                        // Retail.
                        child.DayZVersionType = Enum.TryParse<DayZVersionType>(childData.Branch, true, out var childVersionTypeExisting) 
                            ? childVersionTypeExisting 
                            : DayZVersionType.Retail;
                        child.ExtraArgs = childData.ExtraArgs ?? string.Empty;
                        await _profileService.UpdateAsync(child);
                    }
                    else
                    {
                        _logger.LogDebug("Creating new child '{ChildName}'", childData.Name);
                        // Create new child
                        var childVersionType = Enum.TryParse<DayZVersionType>(childData.Branch, true, out var parsedChildType) 
                            ? parsedChildType 
                            : DayZVersionType.Retail;

                        // CreateChildAsync takes only the parent id and name, so branch and
                        // ExtraArgs need a separate UpdateAsync before the mods are replaced.
                        child = await _profileService.CreateChildAsync(created.Id, childData.Name);
                        child.DayZVersionType = childVersionType;
                        child.ExtraArgs = childData.ExtraArgs ?? string.Empty;
                        await _profileService.UpdateAsync(child);
                    }

                    // Replace child mods
                    await _profileService.ReplaceModsAsync(child.Id, childData.Mods);
                    _logger.LogDebug("Child '{ChildName}' imported with {ModCount} mods", childData.Name, childData.Mods.Count);
                }
            }
        }
        else
        {
            // ParentTemplateId already points to the template when importing a child
            // Create profile metadata
            if (profile.ParentTemplateId.HasValue)
            {
                // Creating a child template
                created = await _profileService.CreateChildAsync(profile.ParentTemplateId.Value, profile.Name);
                // A parsed child carries the parent id read from the JSON, so that template must
                // already exist in the store. IsTemplate is not applied to a child.
                created.DayZVersionType = profile.DayZVersionType;
                created.ExtraArgs = profile.ExtraArgs ?? string.Empty;
                // ProfilePathOverride is not imported - each user sets their own path
                await _profileService.UpdateAsync(created);
            }
            else
            {
                // Creating a top-level profile or template
                _logger.LogDebug("Creating top-level profile '{ProfileName}'", profile.Name);
                // CreateAsync takes only the name, so every other imported field is applied
                // afterwards through UpdateAsync.
                created = await _profileService.CreateAsync(profile.Name);
                _logger.LogDebug("Profile created with ID {ProfileId}, updating properties", created.Id);
                
                created.DayZVersionType = profile.DayZVersionType;
                created.IsTemplate = profile.IsTemplate;
                created.ExtraArgs = profile.ExtraArgs ?? string.Empty;
                created.ProfilePathOverride = profile.ProfilePathOverride;
                created.ParentTemplateId = profile.ParentTemplateId;
                // UpdatedAt is refreshed here, while CreatedAt from the parsed profile is not
                // copied.
                created.UpdatedAt = DateTime.UtcNow;
                
                try
                {
                    await _profileService.UpdateAsync(created);
                    _logger.LogDebug("Profile properties updated successfully");
                }
                catch (Exception ex)
                {
                    // The inner exception text is logged as its own field, and throw; rethrows
                    // with the original stack trace.
                    _logger.LogError(ex, "Failed to update profile properties. Inner: {InnerException}", ex.InnerException?.ToString() ?? "None");
                    throw;
                }
                
                _logger.LogDebug("Adding {ModCount} mods to profile {ProfileId}", modPairs.Count, created.Id);
            }

            // Add mods
            await _profileService.ReplaceModsAsync(created.Id, modPairs);
            
            _logger.LogInformation("Successfully imported profile '{ProfileName}' with {ModCount} mods",
                created.Name, modPairs.Count);

            // If this is a template and children were imported, create them now
            if (additionalData?.Children != null && additionalData.Children.Any())
            {
                // An empty children list counts as no children. The IsTemplate check uses the
                // value just stored, so children of a non-template import are skipped with a
                // warning.
                _logger.LogInformation("Found {ChildCount} children to import. Template status: {IsTemplate}",
                    additionalData.Children.Count, created.IsTemplate);
                
                if (created.IsTemplate)
                {
                    // Children are always created as new rows here, never matched to existing
                    // ones, because the parent was itself just created. Each child gets its own
                    // ReplaceModsAsync call with its parsed pairs.
                    foreach (var childData in additionalData.Children)
                    {
                        _logger.LogDebug("Importing child '{ChildName}' with {ModCount} mods",
                            childData.Name, childData.Mods.Count);
                        
                        try
                        {
                            // Parse child branch
                            var childVersionType = Enum.TryParse<DayZVersionType>(childData.Branch, true, out var parsedChildType)
                                ? parsedChildType
                                : DayZVersionType.Retail;

                            // Create child profile
                            var child = await _profileService.CreateChildAsync(created.Id, childData.Name);

                            // Update child properties
                            child.DayZVersionType = childVersionType;
                            child.ExtraArgs = childData.ExtraArgs ?? string.Empty;
                            await _profileService.UpdateAsync(child);

                            // Add child mods
                            await _profileService.ReplaceModsAsync(child.Id, childData.Mods);

                            _logger.LogInformation("Successfully imported child '{ChildName}' with {ModCount} mods",
                                childData.Name, childData.Mods.Count);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Failed to import child '{ChildName}'. Inner: {InnerException}",
                                childData.Name, ex.InnerException?.ToString() ?? "None");
                            // The rethrow stops the loop: later children are not attempted, while
                            // the parent and any earlier children stay as already written.
                            throw;
                        }
                    }
                }
                else
                {
                    _logger.LogWarning("Children found in import data but profile is not a template. Skipping children import.");
                }
            }
            else
            {
                _logger.LogDebug("No children to import (Children: {HasChildren}, Count: {Count})",
                    additionalData?.Children != null, additionalData?.Children?.Count ?? 0);
            }
        }

        return created;
    }

    // Helper method to get property (camelCase first, then PascalCase)
    internal static string? GetProperty(JsonElement element, string camelCase, string pascalCase)
    {
        // A camelCase property that exists but holds JSON null returns null without trying
        // PascalCase, so {"name": null, "Name": "X"} yields the caller's default. A number or
        // other non-string value makes GetString throw InvalidOperationException.
        if (element.TryGetProperty(camelCase, out var prop))
            return prop.GetString();
        if (element.TryGetProperty(pascalCase, out var propPascal))
            return propPascal.GetString();
        return null;
    }

    internal static int? GetPropertyInt(JsonElement element, string camelCase, string pascalCase)
    {
        // Unlike GetProperty, a camelCase value that is not a number falls through to PascalCase.
        // A number with a fraction or beyond Int32 range makes GetInt32 throw FormatException.
        if (element.TryGetProperty(camelCase, out var prop) && prop.ValueKind == JsonValueKind.Number)
            return prop.GetInt32();
        if (element.TryGetProperty(pascalCase, out var propPascal) && propPascal.ValueKind == JsonValueKind.Number)
            return propPascal.GetInt32();
        return null;
    }
}

/// <summary>
/// Additional data for offline (Local) profiles with children support.
/// </summary>
public class OfflineImportAdditionalData
{
    /// <summary>Mods with IsBase flag for parent profile.</summary>
    public List<(long ModDbId, bool IsBase)> Mods { get; set; } = new();
    /// <summary>
    /// Null when the source had no children array, and an empty list when it had []. Each entry's
    /// Mods are already in load order.
    /// </summary>
    public List<OfflineChildImportData>? Children { get; set; }
}
