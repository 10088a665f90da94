/*
 * Turns a JSON profile export into a LocalLaunchProfile with its mod list and child profiles, then
 * writes them through LocalLaunchProfileService. ParseImportDataAsync reads the JSON without
 * touching storage and packs mods and children into an OfflineImportAdditionalData.
 * CheckForDuplicatesAsync and ImportAsync read that object back to compare or to persist. Both
 * later steps find an existing profile the same way: the same ParentTemplateId, or top level when
 * it is null, plus a case-insensitive name match. ImportAsync either updates that match or creates
 * a new profile, and only profiles flagged as templates receive children. JSON keys are tried in
 * camelCase first, then PascalCase.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Entities;
using PelleZa.Services.Contracts;
using PelleZa.Services.Launcher;

namespace PelleZa.Services;

/// <summary>
/// Imports offline profiles from PelleZa JSON files
/// </summary>
public class OfflineProfileImporter : IProfileImporter<LocalLaunchProfile>
{
    /// <summary>
    /// Storage for every lookup, create, update and mod replacement. Each public method reads all
    /// profiles from it afresh instead of caching them.
    /// </summary>
    private readonly LocalLaunchProfileService _profileService;
    private readonly Microsoft.Extensions.Logging.ILogger<OfflineProfileImporter> _logger;

    /// <summary>
    /// Fixed key that identifies this importer as the offline profile kind.
    /// </summary>
    public string ImportType => "Offline";

    /// <summary>
    /// Both dependencies are required, so a null service or logger throws at construction rather
    /// than later during an import.
    /// </summary>
    public OfflineProfileImporter(
        LocalLaunchProfileService profileService,
        Microsoft.Extensions.Logging.ILogger<OfflineProfileImporter> logger)
    {
        _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Parse import data from JSON content
    /// </summary>
    public Task<ImportResult<LocalLaunchProfile>> ParseImportDataAsync(JsonElement data, string version)
    {
        // Accepts either a bare profile object or an envelope whose "data" property holds the
        // profile object. The envelope is unwrapped only when "data" is itself an object.
        var profileElement = data;
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("data", out var profileData) && profileData.ValueKind == JsonValueKind.Object)
            profileElement = profileData;
        if (profileElement.ValueKind != JsonValueKind.Object)
            profileElement = EmptyObject();

        // Missing or non-string fields fall back to defaults: "Imported Local Profile", the Retail
        // branch and "fixed" mode. ExtraArgs stays null here and is passed on to sanitising as
        // null.
        var name            = ReadString(profileElement, "name",      "Name")      ?? "Imported Local Profile";
        var branch          = ReadString(profileElement, "branch",    "Branch")    ?? nameof(DayZVersionType.Retail);
        var mode            = ReadString(profileElement, "mode",      "Mode")      ?? "fixed";
        var extraArgsRaw    = ReadString(profileElement, "extraArgs", "ExtraArgs");

        // Branch names match enum members case-insensitively, so "experimental" and "Experimental"
        // parse the same way. An unknown name falls back to Retail instead of failing the import.
        var dayzVersionType = Enum.TryParse<DayZVersionType>(branch, true, out var branchType) ? branchType : DayZVersionType.Retail;

        // The entity is only a carrier at this point. Nothing is saved until ImportAsync, so no Id
        // is assigned here.
        var profile = new LocalLaunchProfile
        {
            Name                = name,
            DayZVersionType     = dayzVersionType,
            IsTemplate          = mode.Equals("template", StringComparison.OrdinalIgnoreCase),
            ParentTemplateId    = GetPropertyInt(profileElement, "parentTemplateId", "ParentTemplateId"),
            // Sanitise on the way in
            ExtraArgs           = LaunchArguments.SanitiseImported(extraArgsRaw),
            ProfilePathOverride = null, // Never import file paths - not usable on different PCs
            IsDiagnostics       = GetPropertyBool(profileElement, "isDiagnostics", "IsDiagnostics") ?? false,
            CreatedAt           = DateTime.UtcNow,
            UpdatedAt           = DateTime.UtcNow
        };

        // SortOrder is kept only long enough to order the list. The tuples that leave this method
        // carry their order as list position.
        var modsList = new List<(long WorkshopId, bool IsBase, int SortOrder, string? LocalModPath, string? LocalModDisplayName)>();
        if (profileElement.TryGetProperty("mods", out var modsJson) ||
            profileElement.TryGetProperty("Mods", out modsJson))
        {
            if (modsJson.ValueKind == JsonValueKind.Array)
            {
                foreach (var modElement in modsJson.EnumerateArray())
                {
                    // Non-object entries such as bare numbers or strings are skipped silently.
                    if (modElement.ValueKind != JsonValueKind.Object) continue;

                    long? workshopId = null;
                    // A mod counts as base unless the JSON explicitly says false.
                    var isBase       = true;
                    var sortOrder    = 0;

                    // Fractional or out-of-range numbers fail TryGetInt64, so a bad camelCase
                    // value falls through to the PascalCase key, then to no id at all.
                    if (modElement.TryGetProperty("workshopId", out var wsIdCamel) && wsIdCamel.ValueKind == JsonValueKind.Number && wsIdCamel.TryGetInt64(out var wsId))
                        workshopId = wsId;
                    else if (modElement.TryGetProperty("WorkshopId", out var wsIdPascal) && wsIdPascal.ValueKind == JsonValueKind.Number && wsIdPascal.TryGetInt64(out var wsId2))
                        workshopId = wsId2;

                    if (modElement.TryGetProperty("isBase", out var isBaseCamel) && isBaseCamel.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        isBase = isBaseCamel.GetBoolean();
                    else if (modElement.TryGetProperty("IsBase", out var isBasePascal) && isBasePascal.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        isBase = isBasePascal.GetBoolean();

                    // GetInt32 throws FormatException for numbers that don't fit an Int32, such as
                    // 1.5 or 3000000000. That exception ends the whole parse.
                    if (modElement.TryGetProperty("sortOrder", out var sortOrderCamel) && sortOrderCamel.ValueKind == JsonValueKind.Number)
                        sortOrder = sortOrderCamel.GetInt32();
                    else if (modElement.TryGetProperty("SortOrder", out var sortOrderPascal) && sortOrderPascal.ValueKind == JsonValueKind.Number)
                        sortOrder = sortOrderPascal.GetInt32();

                    string? localModPath        = null;
                    string? localModDisplayName = null;
                    if (modElement.TryGetProperty("localModPath", out var localPathCamel) && localPathCamel.ValueKind == JsonValueKind.String)
                        localModPath = localPathCamel.GetString();
                    else if (modElement.TryGetProperty("LocalModPath", out var localPathPascal) && localPathPascal.ValueKind == JsonValueKind.String)
                        localModPath = localPathPascal.GetString();

                    if (modElement.TryGetProperty("localModDisplayName", out var localNameCamel) && localNameCamel.ValueKind == JsonValueKind.String)
                        localModDisplayName = localNameCamel.GetString();
                    else if (modElement.TryGetProperty("LocalModDisplayName", out var localNamePascal) && localNamePascal.ValueKind == JsonValueKind.String)
                        localModDisplayName = localNamePascal.GetString();

                    // A local path wins over a workshop id. Such a mod is stored with WorkshopId 0
                    // and its display name. A mod with neither a path nor a positive id, for
                    // example workshopId 0 or -5, is dropped.
                    if (!string.IsNullOrEmpty(localModPath))
                        modsList.Add((0L, isBase, sortOrder, localModPath, localModDisplayName));
                    else if (workshopId.HasValue && workshopId.Value > 0)
                        modsList.Add((workshopId.Value, isBase, sortOrder, null, null));
                }
            }
        }

        // OrderBy is stable, so ties keep file order. For example, entries A(sortOrder 2), B(0)
        // and C(2) come out as B, A, C.
        var mods = modsList.OrderBy(m => m.SortOrder).Select(m => (m.WorkshopId, m.IsBase, m.LocalModPath, m.LocalModDisplayName)).ToList();

        // Children stays null when no array is present but becomes an empty list for an empty
        // array. ImportAsync checks for null and Any(), so both cases import no children.
        var children = (List<OfflineChildImportData>?)null;
        if (profileElement.TryGetProperty("children", out var childrenJson) || profileElement.TryGetProperty("Children", out childrenJson))
        {
            if (childrenJson.ValueKind == JsonValueKind.Array)
            {
                children = [];
                foreach (var childElement in childrenJson.EnumerateArray())
                {
                    // Child entries get no top-level fallback name; a missing name becomes an
                    // empty string. The branch is kept as raw text and parsed later in
                    // ImportAsync.
                    var childName    = ReadString(childElement, "name",      "Name")   ?? string.Empty;
                    var childBranch  = ReadString(childElement, "branch",    "Branch") ?? nameof(DayZVersionType.Retail);
                    var childExtra   = LaunchArguments.SanitiseImported(ReadString(childElement, "extraArgs", "ExtraArgs"));

                    // Child mods follow the same precedence as parent mods: a local path wins,
                    // then a positive workshop id, otherwise the mod is dropped.
                    var childMods = new List<(long WorkshopId, bool IsBase, int SortOrder, string? LocalModPath, string? LocalModDisplayName)>();

                    if (childElement.TryGetProperty("mods", out var childModsJson) || childElement.TryGetProperty("Mods", out childModsJson))
                    {
                        if (childModsJson.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var modElement in childModsJson.EnumerateArray())
                            {
                                if (modElement.ValueKind != JsonValueKind.Object) continue;

                                long? workshopId = null;
                                var isBase       = true;
                                var sortOrder    = 0;

                                if (modElement.TryGetProperty("workshopId", out var wsIdCamel) && wsIdCamel.ValueKind == JsonValueKind.Number && wsIdCamel.TryGetInt64(out var wsId))
                                    workshopId = wsId;
                                else if (modElement.TryGetProperty("WorkshopId", out var wsIdPascal) && wsIdPascal.ValueKind == JsonValueKind.Number && wsIdPascal.TryGetInt64(out var wsId2))
                                    workshopId = wsId2;

                                if (modElement.TryGetProperty("isBase", out var isBaseCamel) && isBaseCamel.ValueKind is JsonValueKind.True or JsonValueKind.False)
                                    isBase = isBaseCamel.GetBoolean();
                                else if (modElement.TryGetProperty("IsBase", out var isBasePascal) && isBasePascal.ValueKind is JsonValueKind.True or JsonValueKind.False)
                                    isBase = isBasePascal.GetBoolean();

                                if (modElement.TryGetProperty("sortOrder", out var sortOrderCamel) && sortOrderCamel.ValueKind == JsonValueKind.Number)
                                    sortOrder = sortOrderCamel.GetInt32();
                                else if (modElement.TryGetProperty("SortOrder", out var sortOrderPascal) && sortOrderPascal.ValueKind == JsonValueKind.Number)
                                    sortOrder = sortOrderPascal.GetInt32();

                                string? localModPath        = null;
                                string? localModDisplayName = null;
                                if (modElement.TryGetProperty("localModPath", out var localPathCamel))
                                    localModPath = localPathCamel.GetString();
                                else if (modElement.TryGetProperty("LocalModPath", out var localPathPascal))
                                    localModPath = localPathPascal.GetString();

                                if (modElement.TryGetProperty("localModDisplayName", out var localNameCamel))
                                    localModDisplayName = localNameCamel.GetString();
                                else if (modElement.TryGetProperty("LocalModDisplayName", out var localNamePascal))
                                    localModDisplayName = localNamePascal.GetString();

                                if (!string.IsNullOrEmpty(localModPath))
                                    childMods.Add((0L, isBase, sortOrder, localModPath, localModDisplayName));
                                else if (workshopId.HasValue && workshopId.Value > 0)
                                    childMods.Add((workshopId.Value, isBase, sortOrder, null, null));
                            }
                        }
                    }

                    // Same stable ordering as the parent list, then SortOrder is discarded.
                    var childModsOrdered = childMods.OrderBy(m => m.SortOrder).Select(m => (m.WorkshopId, m.IsBase, m.LocalModPath, m.LocalModDisplayName)).ToList();

                    children.Add(new OfflineChildImportData { Name = childName, Branch = childBranch, ExtraArgs = childExtra, Mods = childModsOrdered });
                }
            }
        }

        // Mods and children travel outside the entity, in AdditionalData. Later steps recover them
        // with an "as" cast, and any other type there means no mods and no children.
        var result = new ImportResult<LocalLaunchProfile>
        {
            Profile = profile,
            AdditionalData = new OfflineImportAdditionalData
            {
                Mods = mods,
                Children = children
            },
            SourceVersion = version
        };

        // No work here is asynchronous; the result is wrapped so the method fits the async
        // importer signature.
        return Task.FromResult(result);

        // Tries each spelling in turn and returns the first real JSON boolean. A string such as
        // "true" is ignored and gives null.
        static bool? GetPropertyBool(JsonElement element, string camelCase, string pascalCase)
        {
            foreach (var prop in new[] { camelCase, pascalCase })
            {
                if (element.TryGetProperty(prop, out var el) && el.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    return el.GetBoolean();
            }
            return null;
        }

        // Same camelCase-then-PascalCase fallback for numbers. The same Int32 range rule as
        // GetInt32 applies.
        static int? GetPropertyInt(JsonElement element, string camelCase, string pascalCase)
        {
            if (element.TryGetProperty(camelCase,  out var el) && el.ValueKind == JsonValueKind.Number) return el.GetInt32();
            if (element.TryGetProperty(pascalCase, out var el2) && el2.ValueKind == JsonValueKind.Number) return el2.GetInt32();
            return null;
        }
    }


    /// <summary>
    /// Check if profile already exists (and is identical or different)
    /// </summary>
    public async Task<DuplicateCheckResult<LocalLaunchProfile>> CheckForDuplicatesAsync(
        LocalLaunchProfile profile,
        ImportContext context)
    {
        // The match runs in memory over every stored profile.
        var allProfiles = await _profileService.GetAllAsync();
        // Mods come from the context, not from the profile. Without OfflineImportAdditionalData
        // the import counts as having no mods.
        var offlineData = context.AdditionalData as OfflineImportAdditionalData;
        var mods = offlineData?.Mods ?? [];

        // Child profiles match only within the same parent template, and top-level profiles match
        // only top-level ones. So "PvP" under template 3 and a top-level "pvp" never collide,
        // while top-level "PvP" and "pvp" do.
        var existingProfile = profile.ParentTemplateId.HasValue
            ? allProfiles.FirstOrDefault(p =>
                p.ParentTemplateId == profile.ParentTemplateId &&
                p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase))
            : allProfiles.FirstOrDefault(p =>
                !p.ParentTemplateId.HasValue &&
                p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase));

        // With no name match the import is treated as new, and no mods are loaded.
        if (existingProfile == null)
        {
            return new DuplicateCheckResult<LocalLaunchProfile>
            {
                IsDuplicate = false,
                IsIdentical = false
            };
        }

        // Stored mods are first put into their SortOrder sequence and reduced to the same
        // four-field tuple the import uses, so the two can be compared element by element.
        var existingMods = await _profileService.GetModsAsync(existingProfile.Id);
        var existingModsList = existingMods
            .OrderBy(m => m.SortOrder)
            .Select(m => (m.WorkshopId, m.IsBase, m.LocalModPath, m.LocalModDisplayName))
            .ToList();

        // Identity covers the template flag, branch, parent, ExtraArgs (with null treated as
        // empty) and the mods in load order. Tuple equality compares paths and names
        // case-sensitively. Name casing, IsDiagnostics and children are not compared.
        var isIdentical = existingProfile.IsTemplate == profile.IsTemplate &&
                         existingProfile.DayZVersionType == profile.DayZVersionType &&
                         existingProfile.ParentTemplateId == profile.ParentTemplateId &&
                         (existingProfile.ExtraArgs ?? string.Empty) == (profile.ExtraArgs ?? string.Empty) &&
                         existingModsList.Count == mods.Count &&
                         existingModsList.SequenceEqual(mods);

        // Any name match counts as a duplicate. IsIdentical tells the caller whether importing
        // would change anything.
        return new DuplicateCheckResult<LocalLaunchProfile>
        {
            IsDuplicate = true,
            IsIdentical = isIdentical,
            ExistingProfile = existingProfile,
            Message = isIdentical
                ? "This profile already exists with identical configuration."
                : $"A profile named '{profile.Name}' already exists with different configuration."
        };
    }

    /// <summary>
    /// Import the profile to the database
    /// </summary>
    public async Task<LocalLaunchProfile> ImportAsync(
        ImportResult<LocalLaunchProfile> importData,
        ImportOptions options)
    {
        // The profile built by ParseImportDataAsync is never saved directly. Its fields are copied
        // onto an entity that the service creates or loads.
        var profile = importData.Profile;
        var additionalData = importData.AdditionalData as OfflineImportAdditionalData;
        var mods = additionalData?.Mods ?? [];

        _logger.LogInformation(
            "Starting import for profile '{ProfileName}' (IsTemplate: {IsTemplate}, ParentTemplateId: {ParentTemplateId}, Mods: {ModCount})",
            profile.Name, profile.IsTemplate, profile.ParentTemplateId, mods.Count);

        LocalLaunchProfile created;

        // Update mode reuses the same matching rule as CheckForDuplicatesAsync. The caller should
        // set it only after a duplicate was found, because no match throws.
        if (options.UpdateIfExists)
        {
            var allProfiles = await _profileService.GetAllAsync();
            var existing = profile.ParentTemplateId.HasValue
                ? allProfiles.FirstOrDefault(p =>
                    p.ParentTemplateId == profile.ParentTemplateId &&
                    p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase))
                : allProfiles.FirstOrDefault(p =>
                    !p.ParentTemplateId.HasValue &&
                    p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase));

            if (existing == null)
                throw new InvalidOperationException("Profile to update not found");

            // The stored name and ParentTemplateId are kept, so an existing "pvp" stays "pvp" when
            // "PvP" is imported over it.
            existing.DayZVersionType = profile.DayZVersionType;
            existing.IsTemplate = profile.IsTemplate;
            existing.ExtraArgs = profile.ExtraArgs ?? string.Empty;
            existing.IsDiagnostics = profile.IsDiagnostics;
            existing.ProfilePathOverride = profile.ProfilePathOverride;
            
            await _profileService.UpdateAsync(existing);

            // Entity fields are saved before the mod list is replaced, and the replacement
            // overwrites the whole stored mod set for that profile.
            await _profileService.ReplaceModsAsync(existing.Id, mods);

            created = existing;

            // Children are merged only when the updated profile is a template. Stored children
            // whose names are absent from the import are left untouched.
            if (additionalData?.Children != null && additionalData.Children.Any() && created.IsTemplate)
            {
                _logger.LogInformation(
                    "Importing {ChildCount} children for template '{TemplateName}' (update mode)",
                    additionalData.Children.Count, created.Name);

                foreach (var childData in additionalData.Children)
                {
                    _logger.LogDebug("Processing child '{ChildName}'", childData.Name);

                    // Profiles are reloaded on every pass, so a child created earlier in this loop
                    // is visible. Two children with the same name in the data therefore create one
                    // child and then update it.
                    var allChildren = await _profileService.GetAllAsync();
                    var existingChild = allChildren.FirstOrDefault(c =>
                        c.ParentTemplateId == created.Id &&
                        c.Name.Equals(childData.Name, StringComparison.OrdinalIgnoreCase));

                    if (existingChild != null)
                    {
                        _logger.LogDebug("Child '{ChildName}' already exists, updating", childData.Name);
                        var child = existingChild;
                        // An unknown or missing branch text falls back to Retail, the same as for
                        // the parent.
                        child.DayZVersionType = Enum.TryParse<DayZVersionType>(childData.Branch, true, out var childVersionType) ? childVersionType : DayZVersionType.Retail;
                        child.ExtraArgs = childData.ExtraArgs ?? string.Empty;
                        await _profileService.UpdateAsync(child);

                        await _profileService.ReplaceModsAsync(child.Id, childData.Mods);
                    }
                    else
                    {
                        _logger.LogDebug("Creating new child '{ChildName}'", childData.Name);
                        var childVersionType = Enum.TryParse<DayZVersionType>(childData.Branch, true, out var ct) ? ct : DayZVersionType.Retail;
                        // A new child is created by the service first, to get an Id under this
                        // template, and then its branch, arguments and mods are filled in.
                        var child = await _profileService.CreateChildAsync(created.Id, childData.Name);

                        child.DayZVersionType = childVersionType;
                        child.ExtraArgs = childData.ExtraArgs ?? string.Empty;
                        await _profileService.UpdateAsync(child);

                        await _profileService.ReplaceModsAsync(child.Id, childData.Mods);
                    }

                    _logger.LogDebug("Child '{ChildName}' imported with {ModCount} mods", childData.Name, childData.Mods.Count);
                }
            }
        }
        else
        {
            // A profile with a ParentTemplateId is created as a child of that template. The
            // variable named parent holds the newly created child.
            if (profile.ParentTemplateId.HasValue)
            {
                var parent = await _profileService.CreateChildAsync(profile.ParentTemplateId.Value, profile.Name);
                created = parent;

                created.DayZVersionType = profile.DayZVersionType;
                created.ExtraArgs = profile.ExtraArgs ?? string.Empty;
                created.IsDiagnostics = profile.IsDiagnostics;
                await _profileService.UpdateAsync(created);
            }
            else
            {
                _logger.LogDebug("Creating top-level profile '{ProfileName}'", profile.Name);
                // CreateAsync takes only a name, so every other field is copied afterwards and
                // saved by the UpdateAsync call below.
                var createdProfile = await _profileService.CreateAsync(profile.Name);
                created = createdProfile;

                _logger.LogDebug("Profile created with ID {ProfileId}, updating properties", created.Id);
                created.DayZVersionType = profile.DayZVersionType;
                created.IsTemplate = profile.IsTemplate;
                created.ExtraArgs = profile.ExtraArgs ?? string.Empty;
                created.IsDiagnostics = profile.IsDiagnostics;
                created.ProfilePathOverride = profile.ProfilePathOverride;
                created.ParentTemplateId = profile.ParentTemplateId;
                created.UpdatedAt = DateTime.UtcNow;

                // Failures are logged with the inner exception text and then rethrown. The profile
                // created above has already been stored, and nothing here removes it.
                try
                {
                    await _profileService.UpdateAsync(created);
                    _logger.LogDebug("Profile properties updated successfully");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to update profile properties. Inner: {InnerException}", ex.InnerException?.ToString() ?? "None");
                    throw;
                }

                _logger.LogDebug("Adding {ModCount} mods to profile {ProfileId}", mods.Count, created.Id);
            }

            // Runs for both the child and the top-level path, after the entity update, replacing
            // the stored mod list with the parsed one.
            await _profileService.ReplaceModsAsync(created.Id, mods);

            _logger.LogInformation("Successfully imported profile '{ProfileName}' with {ModCount} mods", created.Name, mods.Count);

            // Children attach only to a template. A non-template import that carries children logs
            // a warning and skips them.
            if (additionalData?.Children != null && additionalData.Children.Any())
            {
                _logger.LogInformation(
                    "Found {ChildCount} children to import. Template status: {IsTemplate}",
                    additionalData.Children.Count, created.IsTemplate);

                if (created.IsTemplate)
                {
                    foreach (var childData in additionalData.Children)
                    {
                        _logger.LogDebug(
                            "Importing child '{ChildName}' with {ModCount} mods",
                            childData.Name, childData.Mods.Count);

                        // A failing child stops the loop and propagates. The parent and any
                        // children already created stay stored, because nothing here rolls them
                        // back.
                        try
                        {
                            var childVersionType = Enum.TryParse<DayZVersionType>(childData.Branch, true, out var ct) ? ct : DayZVersionType.Retail;
                            var child = await _profileService.CreateChildAsync(created.Id, childData.Name);

                            child.DayZVersionType = childVersionType;
                            child.ExtraArgs = childData.ExtraArgs ?? string.Empty;
                            await _profileService.UpdateAsync(child);

                            await _profileService.ReplaceModsAsync(child.Id, childData.Mods);

                            _logger.LogInformation(
                                "Successfully imported child '{ChildName}' with {ModCount} mods",
                                childData.Name, childData.Mods.Count);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Failed to import child '{ChildName}'. Inner: {InnerException}", childData.Name, ex.InnerException?.ToString() ?? "None");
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
                // Logs whether Children was null or just empty, to tell a missing array apart from
                // an empty one.
                _logger.LogDebug("No children to import (Children: {HasChildren}, Count: {Count})", 
                    importData.AdditionalData is OfflineImportAdditionalData od && od.Children != null,
                    importData.AdditionalData is OfflineImportAdditionalData od2 ? od2.Children?.Count ?? 0 : 0);
            }
        }

        return created;
    }

    /// <summary>
    /// A standalone empty JSON object, so property lookups return nothing instead of throwing.
    /// </summary>
    private static JsonElement EmptyObject()
    {
        using var doc = JsonDocument.Parse("{}");
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Returns the camelCase value if it is a JSON string, otherwise tries PascalCase. So
    /// {"name":5,"Name":"X"} gives "X", and a non-string under both keys gives null.
    /// </summary>
    internal static string? ReadString(JsonElement element, string camelCase, string pascalCase)
    {
        if (element.TryGetProperty(camelCase,  out var el) && el.ValueKind == JsonValueKind.String) return el.GetString();
        if (element.TryGetProperty(pascalCase, out var el2) && el2.ValueKind == JsonValueKind.String) return el2.GetString();
        return null;
    }

    /// <summary>
    /// Returns the first real JSON boolean among the two spellings. Strings such as "false" are not
    /// converted and give null.
    /// </summary>
    internal static bool? ReadBool(JsonElement element, string camelCase, string pascalCase)
    {
        foreach (var prop in new[] { camelCase, pascalCase })
        {
            if (element.TryGetProperty(prop, out var el) && el.ValueKind is JsonValueKind.True or JsonValueKind.False)
                return el.GetBoolean();
        }
        return null;
    }

    /// <summary>
    /// Same two-key fallback for numbers. GetInt32 throws FormatException for values such as 2.5 or
    /// ones beyond the Int32 range.
    /// </summary>
    internal static int? ReadInt(JsonElement element, string camelCase, string pascalCase)
    {
        if (element.TryGetProperty(camelCase,  out var el) && el.ValueKind == JsonValueKind.Number) return el.GetInt32();
        if (element.TryGetProperty(pascalCase, out var el2) && el2.ValueKind == JsonValueKind.Number) return el2.GetInt32();
        return null;
    }
}
