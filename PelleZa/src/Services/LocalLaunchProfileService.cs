/*
 * Stores and edits launch profiles and their ordered mod rows through Entity Framework Core, and
 * converts profiles to and from text. Every public method opens its own short-lived context from
 * the factory, so no tracked state survives between calls and any entity handed back is detached.
 * Templates link to children through ParentTemplateId: children are created from a template,
 * deleted along with it, and lose inherited base mods when ReplaceModsAsync shrinks the template's
 * list. UpdateAsync and GetOrCreateLocalLaunchServerAsync keep a matching server row, marked by
 * the loopback address and game port 0 and named "Local: " plus the profile name.
 * ExportProfileString writes JSON that ImportProfileString reads back, and ImportProfileString
 * also accepts an older pipe-separated form.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;
namespace PelleZa.Services;

/// <summary>
/// Holds only the two injected services. All database work goes through contexts created inside
/// each call.
/// </summary>
public class LocalLaunchProfileService
{
    private readonly ILogger<LocalLaunchProfileService> _logger;
    /// <summary>
    /// Each method creates and disposes its own context from this factory. A method's changes are
    /// saved only by its own SaveChangesAsync calls and are never shared with another call.
    /// </summary>
    private readonly IDbContextFactory<WelvarenDbContext> _contextFactory;

    public LocalLaunchProfileService(ILogger<LocalLaunchProfileService> logger, IDbContextFactory<WelvarenDbContext> contextFactory)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
    }

    /// <summary>
    /// Returns every profile untracked, with its parent template, server and mods loaded, sorted by
    /// name. Children and top-level profiles come back together in one flat list.
    /// </summary>
    public async Task<List<LocalLaunchProfile>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.LocalLaunchProfiles
            .AsNoTracking()
            .Include(p => p.ParentTemplate)
            .Include(p => p.Server)
            .Include(p => p.Mods)
            .OrderBy(p => p.Name)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Loads one profile and its mods by id, or returns null when no row matches. The context is
    /// disposed on return, so edits to the entity must be passed back through UpdateAsync or
    /// ReplaceModsAsync to be saved.
    /// </summary>
    public async Task<LocalLaunchProfile?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.LocalLaunchProfiles
            .Include(p => p.Mods)
            .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);
    }

    /// <summary>
    /// Creates a top-level profile with Retail as its version type and empty extra args. A name
    /// that matches another top-level profile, ignoring case, is rejected. Children are not
    /// checked: with "Alpha" at top level, creating "ALPHA" throws, but a child named "Alpha" does
    /// not block a new top-level "Alpha".
    /// </summary>
    public async Task<LocalLaunchProfile> CreateAsync(string name, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // All top-level rows are loaded and the name test runs in memory with OrdinalIgnoreCase.
        // EF Core does not translate string.Equals with a StringComparison argument to SQL.
        var existing = await db.LocalLaunchProfiles
            .AsNoTracking()
            .Where(p => p.ParentTemplateId == null)
            .ToListAsync(cancellationToken);
        if (existing.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) != null)
        { 
                throw new InvalidOperationException($"A top-level profile named '{name}' already exists.");
            }

        var now = DateTime.UtcNow;
        var profile = new LocalLaunchProfile
        {
            Name = name,
            DayZVersionType = DayZVersionType.Retail,
            IsTemplate = false,
            ExtraArgs = string.Empty,
            CreatedAt = now,
            UpdatedAt = now,
        };

        db.LocalLaunchProfiles.Add(profile);
        await db.SaveChangesAsync(cancellationToken);
        return profile;
    }

    /// <summary>
    /// Copies the editable fields from the caller's profile onto the stored row, matched by Id, and
    /// throws when that row is missing. IsFavourite, LastLaunchedAt and CreatedAt stay as stored,
    /// and mod rows are not touched.
    /// </summary>
    public async Task UpdateAsync(LocalLaunchProfile profile, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        
        var existing = await db.LocalLaunchProfiles.FirstOrDefaultAsync(p => p.Id == profile.Id, cancellationToken);
        if (existing == null)
        {
            throw new InvalidOperationException($"LocalLaunchProfile {profile.Id} not found");
        }

        // The uniqueness check runs only when the name changes by more than letter case, so
        // renaming "alpha" to "Alpha" skips it. The incoming ParentTemplateId sets the scope:
        // siblings under that template, or all top-level profiles when it is null.
        if (!existing.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase))
        {
            if (profile.ParentTemplateId != null)
            {
                var dup = await db.LocalLaunchProfiles.AsNoTracking()
                    .Where(p => p.Id != profile.Id && p.ParentTemplateId == profile.ParentTemplateId)
                    .ToListAsync(cancellationToken);
                if (dup.FirstOrDefault(p => p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase)) != null)
                {
                    throw new InvalidOperationException(
                        $"A child profile named '{profile.Name}' already exists under this template.");
                }
            }
            else
            {
                var dup = await db.LocalLaunchProfiles.AsNoTracking()
                    .Where(p => p.Id != profile.Id && p.ParentTemplateId == null)
                    .ToListAsync(cancellationToken);
                if (dup.FirstOrDefault(p => p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase)) != null)
                {
                    throw new InvalidOperationException(
                        $"A top-level profile named '{profile.Name}' already exists.");
                }
            }
        }

        _logger.LogDebug("UpdateAsync: Updating profile {ProfileId} - Name: '{OldName}' -> '{NewName}', IsTemplate: {OldIsTemplate} -> {NewIsTemplate}, ParentTemplateId: {OldParent} -> {NewParent}",
            existing.Id, existing.Name, profile.Name, existing.IsTemplate, profile.IsTemplate, existing.ParentTemplateId, profile.ParentTemplateId);

        // Child counts are logged before and after the save, so any change to this profile's
        // children during an update shows in the log. When there are no children, both counts are
        // 0 and no warning is logged.
        var childCountBefore = await db.LocalLaunchProfiles.AsNoTracking().CountAsync(p => p.ParentTemplateId == existing.Id, cancellationToken);
        _logger.LogDebug("UpdateAsync: Found {ChildCount} children before update for profile {ProfileId}", childCountBefore, existing.Id);

        existing.Name = profile.Name;
        existing.DayZVersionType = profile.DayZVersionType;
        existing.ServerGroupId = profile.ServerGroupId;
        existing.FixModsBehaviorOverride = profile.FixModsBehaviorOverride;
        existing.AutoLaunchAfterFix = profile.AutoLaunchAfterFix;
        existing.IsTemplate = profile.IsTemplate;
        existing.ParentTemplateId = profile.ParentTemplateId;
        existing.ServerId = profile.ServerId;
        // A null ExtraArgs is stored as an empty string, the same default the creating methods
        // use.
        existing.ExtraArgs = profile.ExtraArgs ?? string.Empty;
        existing.ProfilePathOverride = profile.ProfilePathOverride;
        existing.IsDiagnostics = profile.IsDiagnostics;
        existing.UpdatedAt = DateTime.UtcNow;

        await db.SaveChangesAsync(cancellationToken);
        
        // CountAsync queries the database, so this count reflects what the save just wrote rather
        // than entities tracked in memory.
        var childCountAfter = await db.LocalLaunchProfiles.AsNoTracking().CountAsync(p => p.ParentTemplateId == existing.Id, cancellationToken);
        _logger.LogInformation("UpdateAsync: After save - Found {ChildCount} children for profile {ProfileId} (was {ChildCountBefore})", childCountAfter, existing.Id, childCountBefore);
        if (childCountBefore != childCountAfter)
        {
            _logger.LogWarning("UpdateAsync: WARNING - Children count changed from {Before} to {After} during update of profile {ProfileId}!", childCountBefore, childCountAfter, existing.Id);
        }

        // A linked server is brought in line only if it is a local entry: loopback address and
        // game port 0. An ordinary server linked by id is left unchanged.
        if (profile.ServerId.HasValue)
        {
            var server = await db.Servers.FirstOrDefaultAsync(
                s => s.Id == profile.ServerId.Value,
                cancellationToken);

            if (server != null &&
                server.IpAddress == "127.0.0.1" &&
                server.GamePort == 0)
            {
                {
                    var expectedServerName = $"Local: {profile.Name}";

                    // Each mirrored field is compared so that the second save happens only when
                    // something differs. A null ServerGroupId maps to group 1, here and in
                    // GetOrCreateLocalLaunchServerAsync, so a profile with no group matches a
                    // server in group 1.
                    var needsServerUpdate =
                        server.Name != expectedServerName ||
                        server.DayZVersionType != profile.DayZVersionType ||
                        server.GroupId != (profile.ServerGroupId ?? 1) ||
                        server.FixModsBehaviorOverride != profile.FixModsBehaviorOverride ||
                        server.AutoLaunchAfterFix != profile.AutoLaunchAfterFix;

                    if (needsServerUpdate)
                    {
                        // Only the name, version type, group and fix-mods settings are mirrored.
                        // The server's address, ports and online state stay as they are.
                        server.Name = expectedServerName;
                        server.DayZVersionType = profile.DayZVersionType;
                        server.GroupId = profile.ServerGroupId ?? 1;
                        server.FixModsBehaviorOverride = profile.FixModsBehaviorOverride;
                        server.AutoLaunchAfterFix = profile.AutoLaunchAfterFix;

                        await db.SaveChangesAsync(cancellationToken);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Copies a profile and its mods under a new top-level name, or returns null when the source is
    /// missing. ServerId, ServerGroupId, ProfilePathOverride and the fix-mods settings are not
    /// carried over, and the favourite flag starts cleared.
    /// </summary>
    public async Task<LocalLaunchProfile?> DuplicateAsync(int sourceId, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        
        var source = await db.LocalLaunchProfiles
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == sourceId, cancellationToken);
            
        if (source == null)
        {
            return null;
        }

        // Copying "Alpha" when "Alpha (copy)" and "Alpha (copy) 2" exist tries "Alpha (copy)",
        // then "Alpha (copy) 2", and settles on "Alpha (copy) 3". Only top-level names are
        // checked, ignoring case.
        var baseName = source.Name + " (copy)";
        var name = baseName;

        var existing = await db.LocalLaunchProfiles
            .AsNoTracking()
            .Where(p => p.ParentTemplateId == null)
            .Select(p => p.Name)
            .ToListAsync(cancellationToken);

        var counter = 2;
        while (existing.Any(x => x.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            name = $"{baseName} {counter++}";
        }

        var now = DateTime.UtcNow;
        // IsTemplate survives only when the source is a top-level template, so duplicating a child
        // never yields a template.
        var duplicate = new LocalLaunchProfile
        {
            Name = name,
            DayZVersionType = source.DayZVersionType,
            // A duplicate is always a standalone profile; do not carry parent-template linkage.
            IsTemplate = source.IsTemplate && source.ParentTemplateId == null,
            ParentTemplateId = null,
            ExtraArgs = source.ExtraArgs ?? string.Empty,
            IsDiagnostics = source.IsDiagnostics,
            IsFavourite = false,
            CreatedAt = now,
            UpdatedAt = now,
        };

        db.LocalLaunchProfiles.Add(duplicate);
        // The profile is saved first so that duplicate.Id holds its stored key before the mod rows
        // that reference it are added.
        await db.SaveChangesAsync(cancellationToken);

        // Mods are read by the source id and renumbered from 0 in their existing order. Source
        // sort orders 3, 7 and 9 become 0, 1 and 2 on the copy.
        var mods = await db.LocalLaunchProfileMods
            .AsNoTracking()
            .Where(m => m.LocalLaunchProfileId == sourceId)
            .OrderBy(m => m.SortOrder)
            .ToListAsync(cancellationToken);

        var sortOrder = 0;
        foreach (var mod in mods)
        {
            db.LocalLaunchProfileMods.Add(new LocalLaunchProfileMod
            {
                LocalLaunchProfileId = duplicate.Id,
                WorkshopId = mod.WorkshopId,
                SortOrder = sortOrder++,
                IsBase = mod.IsBase,
                LocalModPath = mod.LocalModPath,
                LocalModDisplayName = mod.LocalModDisplayName
            });
        }

        await db.SaveChangesAsync(cancellationToken);

        return duplicate;
    }

    /// <summary>
    /// Sets or clears the favourite flag. An unknown id is ignored and not reported.
    /// </summary>
    public async Task SetFavouriteAsync(int id, bool favourite, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var p = await db.LocalLaunchProfiles.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (p == null) return;
        p.IsFavourite = favourite;
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Stamps the launch time in UTC and ignores an unknown id. UpdatedAt is left unchanged, so a
    /// launch does not count as an edit.
    /// </summary>
    public async Task SetLastLaunchedAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var p = await db.LocalLaunchProfiles.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (p == null) return;
        p.LastLaunchedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Deletes a profile and every profile whose ParentTemplateId points at it, in one
    /// SaveChangesAsync. A missing id returns without error, so repeated calls are harmless. Only
    /// direct children are searched.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        
        var existing = await db.LocalLaunchProfiles.FirstOrDefaultAsync(p => p.Id == id, cancellationToken);
        if (existing == null)
        {
            return; // Already deleted
        }

        // Check if this is a template with children
        var children = await db.LocalLaunchProfiles
            .Where(p => p.ParentTemplateId == id)
            .ToListAsync(cancellationToken);

        if (children.Any())
        {
            _logger.LogInformation("DeleteAsync: Template '{TemplateName}' (ID: {TemplateId}) has {ChildCount} children, deleting them first",
                existing.Name, existing.Id, children.Count);
        }

        // Delete children FIRST to prevent cascade delete quirks
        // This ensures proper cleanup order
        foreach (var child in children)
        {
            _logger.LogDebug("DeleteAsync: Deleting child profile '{ChildName}' (ID: {ChildId})", child.Name, child.Id);
            // Children are tracked in this same context and marked for removal before the parent.
            // The single save below sends all the deletions together.
            db.LocalLaunchProfiles.Remove(child);
        }

        // Now delete the parent
        db.LocalLaunchProfiles.Remove(existing);
        await db.SaveChangesAsync(cancellationToken);
        
        _logger.LogInformation("DeleteAsync: Deleted profile '{ProfileName}' (ID: {ProfileId}) and {ChildCount} children",
            existing.Name, existing.Id, children.Count);
    }

    /// <summary>
    /// Recovery method to fix orphaned children (children whose parent is missing)
    /// Returns a list of orphaned child profiles that can be re-parented or deleted
    /// </summary>
    public async Task<List<LocalLaunchProfile>> GetOrphanedChildrenAsync(CancellationToken cancellationToken = default)
    {
        // Finds children whose ParentTemplateId names no existing profile, using two untracked
        // queries: first all children, then which of their distinct parent ids still exist. With
        // children pointing at 4, 4 and 9 and only profile 4 present, the one child pointing at 9
        // is returned.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        
        // Get all profiles with a ParentTemplateId
        var allChildren = await db.LocalLaunchProfiles
            .AsNoTracking()
            .Where(p => p.ParentTemplateId != null)
            .ToListAsync(cancellationToken);

        // Get all existing parent IDs
        var allParentIds = allChildren.Select(c => c.ParentTemplateId!.Value).Distinct().ToList();
        // Contains over the id list is translated into the SQL query, so only the referenced ids
        // are fetched, not every profile.
        var existingParents = await db.LocalLaunchProfiles
            .AsNoTracking()
            .Where(p => allParentIds.Contains(p.Id))
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        // Find orphaned children (children whose parent doesn't exist)
        var orphanedChildren = allChildren
            .Where(c => !existingParents.Contains(c.ParentTemplateId!.Value))
            .ToList();

        if (orphanedChildren.Any())
        {
            _logger.LogWarning("GetOrphanedChildrenAsync: Found {Count} orphaned child profiles", orphanedChildren.Count);
        }

        return orphanedChildren;
    }

    /// <summary>
    /// Delete orphaned children (children whose parent template is missing)
    /// </summary>
    public async Task<int> DeleteOrphanedChildrenAsync(CancellationToken cancellationToken = default)
    {
        // The orphans come from another, already disposed context and are untracked, so each is
        // reloaded by id here before removal. Rows that disappeared in the meantime are skipped.
        var orphanedChildren = await GetOrphanedChildrenAsync(cancellationToken);
        
        if (!orphanedChildren.Any())
        {
            return 0;
        }

        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        
        foreach (var child in orphanedChildren)
        {
            _logger.LogInformation("DeleteOrphanedChildrenAsync: Deleting orphaned child profile '{ChildName}' (ID: {ChildId}, ParentTemplateId: {ParentId})",
                child.Name, child.Id, child.ParentTemplateId);
            
            var dbChild = await db.LocalLaunchProfiles.FirstOrDefaultAsync(p => p.Id == child.Id, cancellationToken);
            if (dbChild != null)
            {
                db.LocalLaunchProfiles.Remove(dbChild);
            }
        }

        await db.SaveChangesAsync(cancellationToken);
        
        _logger.LogInformation("DeleteOrphanedChildrenAsync: Deleted {Count} orphaned child profiles", orphanedChildren.Count);
        // The count returned is the number of orphans found, including any skipped because they
        // were already gone.
        return orphanedChildren.Count;
    }

    /// <summary>
    /// Returns a profile's own mod rows in SortOrder, untracked. An unknown id gives an empty list.
    /// Inherited template mods are not merged in; GetParentTemplateModsAsync returns those.
    /// </summary>
    public async Task<List<LocalLaunchProfileMod>> GetModsAsync(int profileId, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.LocalLaunchProfileMods
            .AsNoTracking()
            .Where(m => m.LocalLaunchProfileId == profileId)
            .OrderBy(m => m.SortOrder)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Replaces a profile's whole mod list with the given order, assigning SortOrder 0, 1, 2 and so
    /// on. For a template, it also prunes inherited rows from its children. Removing old rows,
    /// inserting new ones, stamping UpdatedAt and pruning children all go through the one
    /// SaveChangesAsync at the end.
    /// </summary>
    public async Task ReplaceModsAsync(int profileId, IReadOnlyList<(long WorkshopId, bool IsBase, string? LocalModPath, string? LocalModDisplayName)> orderedMods, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        _logger.LogDebug("ReplaceModsAsync: ProfileId={ProfileId}, ModCount={ModCount}", profileId, orderedMods.Count);

        var existing = await db.LocalLaunchProfileMods
            .Where(m => m.LocalLaunchProfileId == profileId)
            .ToListAsync(cancellationToken);

        _logger.LogDebug("Found {ExistingCount} existing mods to remove", existing.Count);

        // Old rows are only marked for removal here. Nothing is deleted until the final save, so a
        // failure there leaves the previous list stored.
        db.LocalLaunchProfileMods.RemoveRange(existing);

        // Deduplicate mods before inserting - workshop mods by ID, local mods by path
        var seenWorkshopIds = new HashSet<long>();
        var seenLocalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var deduplicatedMods = new List<(long WorkshopId, bool IsBase, string? LocalModPath, string? LocalModDisplayName)>();
        
        foreach (var mod in orderedMods)
        {
            // Suppose the input is workshop 100, local "Mods\X", workshop 100 again, local
            // "mods\x", and an entry with no path and id 0. Only 100 and "Mods\X" are kept, stored
            // with SortOrder 0 and 1. A local path takes precedence over any WorkshopId on the
            // same entry, and entries with neither are dropped without a warning.
            if (!string.IsNullOrEmpty(mod.LocalModPath))
            {
                // Local mod - dedupe by path
                if (seenLocalPaths.Add(mod.LocalModPath))
                {
                    deduplicatedMods.Add(mod);
                }
                else
                {
                    _logger.LogWarning("Skipping duplicate local mod path '{Path}' for profile {ProfileId}", 
                        mod.LocalModPath, profileId);
                }
            }
            else if (mod.WorkshopId > 0 && seenWorkshopIds.Add(mod.WorkshopId))
            {
                // Workshop mod - dedupe by ID
                deduplicatedMods.Add(mod);
            }
            else if (mod.WorkshopId > 0)
            {
                _logger.LogWarning("Skipping duplicate workshop ID {WorkshopId} for profile {ProfileId}", 
                    mod.WorkshopId, profileId);
            }
        }

        // The removed count also includes entries dropped for having neither a path nor a positive
        // id, not only true duplicates.
        _logger.LogDebug("After deduplication: {DeduplicatedCount} mods (removed {DuplicateCount} duplicates)", 
            deduplicatedMods.Count, orderedMods.Count - deduplicatedMods.Count);

        var sortOrder = 0;
        foreach (var mod in deduplicatedMods)
        {
            db.LocalLaunchProfileMods.Add(new LocalLaunchProfileMod
            {
                LocalLaunchProfileId = profileId,
                WorkshopId = mod.WorkshopId,
                SortOrder = sortOrder++,
                IsBase = mod.IsBase,
                LocalModPath = mod.LocalModPath,
                LocalModDisplayName = mod.LocalModDisplayName
            });
        }

        // The profile is loaded only to stamp UpdatedAt and read IsTemplate. If profileId is
        // unknown, the mod rows are still saved and no children are pruned.
        var profile = await db.LocalLaunchProfiles
            .FirstOrDefaultAsync(p => p.Id == profileId, cancellationToken);
        if (profile != null)
        {
            profile.UpdatedAt = DateTime.UtcNow;
        }

        // Propagate workshop mutations from a template to all of its children.
        // Parent mod list is the source of truth; if the user removed a workshop mod from the
        // parent, drop the matching row from every child too. Custom (local-path) mods are
        // treated as child additions and are left alone.
        if (profile?.IsTemplate == true)
        {
            // keep holds the template's workshop ids after deduplication. A child row is stale
            // only if it is marked IsBase, has a positive workshop id, and that id is no longer in
            // keep. If the template list goes from 10 and 20 to just 10, a child's base row for 20
            // is removed while its non-base row for 20 stays. Mods newly added to the template are
            // not pushed to children here.
            var keep = deduplicatedMods.Where(m => m.WorkshopId > 0).Select(m => m.WorkshopId).ToHashSet();
            var childIds = await db.LocalLaunchProfiles
                .Where(p => p.ParentTemplateId == profileId)
                .Select(p => p.Id)
                .ToListAsync(cancellationToken);
            if (childIds.Count > 0)
            {
                var stale = await db.LocalLaunchProfileMods
                    .Where(m => childIds.Contains(m.LocalLaunchProfileId) && m.IsBase && m.WorkshopId > 0 && !keep.Contains(m.WorkshopId))
                    .ToListAsync(cancellationToken);
                if (stale.Count > 0)
                {
                    db.LocalLaunchProfileMods.RemoveRange(stale);
                    _logger.LogInformation("Template {TemplateId}: removed {Count} inherited mod row(s) from {Children} child profile(s) that the template no longer has",
                        profileId, stale.Count, childIds.Count);
                }
            }
        }

        // The error log includes the inner exception text, where EF Core save failures carry the
        // database provider's detail. The exception is then rethrown unchanged.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
            _logger.LogDebug("Successfully saved {ModCount} mods for profile {ProfileId}", deduplicatedMods.Count, profileId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save mods for profile {ProfileId}. Inner exception: {InnerException}", 
                profileId, ex.InnerException?.ToString() ?? "None");
            throw;
        }
    }

    /// <summary>
    /// Serializes a profile and the given mods to indented JSON with version "2.0", writing mods in
    /// SortOrder whatever order the list is in. Mode is "template" or "fixed", and a null ExtraArgs
    /// or ProfilePathOverride is written as an empty string. Favourite, diagnostics, group and
    /// fix-mods settings are not written, so they come back at their defaults on import.
    /// </summary>
    public string ExportProfileString(LocalLaunchProfile profile, IReadOnlyList<LocalLaunchProfileMod> mods)
    {
        var payload = new
        {
            version = "2.0",
            name = profile.Name,
            branch = profile.DayZVersionType.ToString(),
            mode = profile.IsTemplate ? "template" : "fixed",
            parentTemplateId = profile.ParentTemplateId,
            serverId = profile.ServerId,
            extraArgs = profile.ExtraArgs ?? string.Empty,
            profilePathOverride = profile.ProfilePathOverride ?? string.Empty,
            mods = mods
                .OrderBy(m => m.SortOrder)
                .Select(m => new
                {
                    workshopId = m.WorkshopId,
                    isBase = m.IsBase,
                    sortOrder = m.SortOrder,
                    localModPath = m.LocalModPath,
                    localModDisplayName = m.LocalModDisplayName
                })
                .ToList()
        };

        return JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Resolves or creates a Server row that corresponds to this local launch profile.
    /// Assigns the profile.ServerId if needed and returns the Server.
    /// </summary>
    public async Task<Server> GetOrCreateLocalLaunchServerAsync(
        int profileId,
        string profileName,
        CancellationToken cancellationToken = default)
    {
        // Resolves the profile's local server in three steps. First it uses the server already
        // linked through ServerId, if it is a local entry that no profile but its own children
        // links to, renamed to "Local: " plus profileName if needed. Failing that,
        // it links a local row that already has that name. Failing both, it creates a new row and
        // links it. If no profile has profileId, a server is still found or created, but nothing
        // is linked.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var profile = await db.LocalLaunchProfiles.FirstOrDefaultAsync(p => p.Id == profileId, cancellationToken);

        if (profile?.ServerId is not null)
        {
            var existing = await db.Servers.FirstOrDefaultAsync(s => s.Id == profile.ServerId.Value, cancellationToken);
            if (existing is not null &&
                existing.IpAddress == "127.0.0.1" &&
                existing.GamePort == 0 &&
                !await db.LocalLaunchProfiles.AnyAsync(p => p.Id != profileId && p.ParentTemplateId != profileId && p.ServerId == existing.Id, cancellationToken))
            {
                // The expected name is built from the profileName argument, not from the stored
                // profile's name, so the caller's value decides the rename.
                var expectedName = $"Local: {profileName}";
                if (existing.Name != expectedName)
                {
                    existing.Name = expectedName;
                    await db.SaveChangesAsync(cancellationToken);
                }

                return existing;
            }
        }

        var serverName = $"Local: {profileName}";
        // The name match also requires the loopback address and game port 0, so an ordinary server
        // that happens to share the name is never reused as a local entry.
        var server = await db.Servers.FirstOrDefaultAsync(
            s => s.Name == serverName && s.IpAddress == "127.0.0.1" && s.GamePort == 0,
            cancellationToken);

        if (server is not null)
        {
            if (profile is not null)
            {
                profile.ServerId = server.Id;
                await db.SaveChangesAsync(cancellationToken);
            }

            return server;
        }

        // Create a fresh local server entry with port 0 to mark it local.
        var now = DateTime.UtcNow;
        // The new row copies the profile's version type and group, using Retail and group 1 when
        // the profile is missing or has no group. LastQueriedAt is set to the creation time.
        server = new Server
        {
            Name = serverName,
            IpAddress = "127.0.0.1",
            GamePort = 0,
            QueryPort = 0,
            DayZVersionType = profile?.DayZVersionType ?? DayZVersionType.Retail,
            IsOnline = false,
            CreatedAt = now,
            UpdatedAt = now,
            LastQueriedAt = now,
            AllowNameOverride = false,
            GroupId = profile?.ServerGroupId ?? 1,
        };

        db.Servers.Add(server);
        // The server is saved before linking so that server.Id holds its stored key when the
        // second save assigns it to profile.ServerId.
        await db.SaveChangesAsync(cancellationToken);

        if (profile is not null)
        {
            profile.ServerId = server.Id;
            await db.SaveChangesAsync(cancellationToken);
        }

        return server;
    }

    /// <summary>
    /// Parses either the JSON form written by ExportProfileString or the older pipe-separated form.
    /// It returns an unsaved profile and an ordered mod list in the tuple shape ReplaceModsAsync
    /// takes. Nothing is written to the database, and ids such as ParentTemplateId and ServerId are
    /// taken exactly as given.
    /// </summary>
    public (LocalLaunchProfile Profile, List<(long WorkshopId, bool IsBase, string? LocalModPath, string? LocalModDisplayName)> Mods) ImportProfileString(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            throw new ArgumentException("Import string is empty");
        }

        // Trimming first keeps leading whitespace from hiding the opening brace or the prefix.
        input = input.Trim();

        if (input.StartsWith("{", StringComparison.Ordinal))
        {
            try
            {
                // Missing keys fall back to defaults: name "Imported Local Profile", branch
                // "Retail", mode "fixed", empty extra args and no profile path. Malformed JSON is
                // rethrown as ArgumentException with the parser's message.
                using var document = JsonDocument.Parse(input);
                var root = document.RootElement;

                var version = root.TryGetProperty("version", out var v)
                    ? v.GetString()
                    : "1.0";
                var name = root.TryGetProperty("name", out var nm)
                    ? nm.GetString() ?? "Imported Local Profile"
                    : "Imported Local Profile";
                var branch = root.TryGetProperty("branch", out var b)
                    ? b.GetString() ?? "Retail"
                    : "Retail";
                var mode = root.TryGetProperty("mode", out var m) 
                    ? m.GetString() ?? "fixed" 
                    : "fixed";
                var isTemplate = mode.Equals("template", StringComparison.OrdinalIgnoreCase);
                var extraArgs = root.TryGetProperty("extraArgs", out var ex)
                    ? ex.GetString() ?? string.Empty
                    : string.Empty;
                var profilePathOverride = root.TryGetProperty("profilePathOverride", out var pp) 
                    ? pp.GetString() 
                    : null;

                // An unrecognised branch name falls back to Retail. Matching ignores case, so
                // "retail" parses the same as "Retail".
                var branchParsed = Enum.TryParse<DayZVersionType>(branch, ignoreCase: true, out var dayZType)
                    ? dayZType
                    : DayZVersionType.Retail;

                var now = DateTime.UtcNow;
                // parentTemplateId and serverId are read only when they are JSON numbers. A null
                // or quoted value leaves them null.
                var profile = new LocalLaunchProfile
                {
                    Name = name,
                    DayZVersionType = branchParsed,
                    IsTemplate = isTemplate,
                    ParentTemplateId = root.TryGetProperty("parentTemplateId", out var pt) && pt.ValueKind == JsonValueKind.Number
                        ? pt.GetInt32()
                        : null,
                    ServerId = root.TryGetProperty("serverId", out var sv) && sv.ValueKind == JsonValueKind.Number
                        ? sv.GetInt32()
                        : null,
                    ExtraArgs = extraArgs,
                    ProfilePathOverride = profilePathOverride,
                    CreatedAt = now,
                    UpdatedAt = now,
                };

                var mods = new List<(long workshopId, bool isBase, string? localModPath, string? localModDisplayName)>();
                if (root.TryGetProperty("mods", out var modsElement) && modsElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var modElement in modsElement.EnumerateArray())
                    {
                        var localModPath = modElement.TryGetProperty("localModPath", out var lp) ? lp.GetString() : null;
                        var localModDisplayName = modElement.TryGetProperty("localModDisplayName", out var ld) ? ld.GetString() : null;

                        // An entry with a non-empty localModPath becomes a local mod with
                        // WorkshopId 0, whatever its workshopId says. Any other entry needs a
                        // positive integer workshopId and loses its display name, and entries with
                        // neither are skipped. Mods keep their array order; the JSON sortOrder is
                        // not read.
                        if (!string.IsNullOrEmpty(localModPath))
                        {
                            // New local mod - use path instead of WorkshopId
                            var isBaseLocal = modElement.TryGetProperty("isBase", out var ibl) && ibl.GetBoolean();
                            mods.Add((0L, isBaseLocal, localModPath, localModDisplayName));
                        }
                        else if (modElement.TryGetProperty("workshopId", out var wid) && wid.TryGetInt64(out var wsid) && wsid > 0)
                        {
                            // Regular workshop mod
                            var isBaseMod = modElement.TryGetProperty("isBase", out var ib) && ib.GetBoolean();
                            mods.Add((wsid, isBaseMod, null, null));
                        }
                    }
                }

                return (profile, mods);
            }
            catch (JsonException ex)
            {
                throw new ArgumentException("Invalid JSON format: " + ex.Message, ex);
            }
        }

        // Input that does not start with "{" must start with the legacy prefix, checked ignoring
        // case; anything else is refused.
        if (!input.StartsWith("welvaren:local:v1|", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Unsupported import format");
        }

        // Splits the input into key=value segments, skipping the prefix segment and any segment
        // with no key before '='. Values are URI-unescaped only after splitting, so a literal '|'
        // inside a value must arrive escaped as %7C. A repeated key keeps its last value.
        var parts = input.Split('|', StringSplitOptions.RemoveEmptyEntries);
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in parts.Skip(1))
        {
            var idx = part.IndexOf('=');
            if (idx <= 0) continue;
            var key = part.Substring(0, idx);
            var value = part.Substring(idx + 1);
            map[key] = Uri.UnescapeDataString(value);
        }

        // For example, the prefix followed by "|name=My%20Pack|mode=template|base=1,2|extra=3"
        // gives a Retail template named "My Pack" with base mods 1 and 2, then extra mod 3. The
        // keys args and profile fill ExtraArgs and ProfilePathOverride, and a blank name falls
        // back to "Imported Local Profile".
        var nameLegacy = map.TryGetValue("name", out var rawName) && !string.IsNullOrWhiteSpace(rawName) ? rawName : "Imported Local Profile";
        var branchLegacy = map.TryGetValue("branch", out var rawBranch) ? rawBranch : "Retail";
        var isTemplateLegacy = map.TryGetValue("mode", out var rawMode) && rawMode.Equals("template", StringComparison.OrdinalIgnoreCase);
        var extraArgsLegacy = map.TryGetValue("args", out var rawArgs) ? rawArgs : string.Empty;
        var profilePathOverrideLegacy = map.TryGetValue("profile", out var rawProfile) ? rawProfile : string.Empty;

        var legacyDayZType = Enum.TryParse<DayZVersionType>(branchLegacy, ignoreCase: true, out var legacyParsedType)
            ? legacyParsedType
            : DayZVersionType.Retail;

        var legacyNow = DateTime.UtcNow;
        var legacyProfile = new LocalLaunchProfile
        {
            Name = nameLegacy,
            DayZVersionType = legacyDayZType,
            IsTemplate = isTemplateLegacy,
            ExtraArgs = extraArgsLegacy,
            ProfilePathOverride = string.IsNullOrWhiteSpace(profilePathOverrideLegacy) ? null : profilePathOverrideLegacy,
            CreatedAt = legacyNow,
            UpdatedAt = legacyNow,
        };

        var legacyMods = new List<(long workshopId, bool isBase, string? localModPath, string? localModDisplayName)>();
        // Base ids are added before extra ids, so a legacy import always lists base mods first.
        // Non-numeric or non-positive ids are dropped without error.
        if (map.TryGetValue("base", out var baseRaw))
        {
            foreach (var idRaw in baseRaw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                if (long.TryParse(idRaw, out var id) && id > 0)
                {
                    legacyMods.Add((id, true, null, null));
                }
            }
        }

        if (map.TryGetValue("extra", out var extraRaw))
        {
            foreach (var idRaw in extraRaw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                if (long.TryParse(idRaw, out var id) && id > 0)
                {
                    legacyMods.Add((id, false, null, null));
                }
            }
        }

        return (legacyProfile, legacyMods);
    }

    /// <summary>
    /// Create a child profile from a template
    /// </summary>
    public async Task<LocalLaunchProfile> CreateChildAsync(int templateId, string name, CancellationToken cancellationToken = default)
    {
        // Creates a child under a template after checking that the template exists, is marked
        // IsTemplate, and has no child of that name, ignoring case. The child takes the template's
        // version type and ServerId but starts with empty args and no mod rows of its own. The
        // template's mods are available through GetParentTemplateModsAsync.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var template = await db.LocalLaunchProfiles
            .FirstOrDefaultAsync(p => p.Id == templateId, cancellationToken);

        if (template == null)
        {
            throw new InvalidOperationException($"Template with ID {templateId} not found");
        }

        if (!template.IsTemplate)
        {
            throw new InvalidOperationException($"Profile {templateId} is not a template");
        }

        // Check for duplicate child names within the template
        var existingChildren = await db.LocalLaunchProfiles
            .AsNoTracking()
            .Where(p => p.ParentTemplateId == templateId)
            .ToListAsync(cancellationToken);

        var duplicate = existingChildren.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        if (duplicate != null)
        {
            throw new InvalidOperationException($"A child profile named '{name}' already exists under template '{template.Name}'.");
        }

        var now = DateTime.UtcNow;
        var child = new LocalLaunchProfile
        {
            Name = name,
            DayZVersionType = template.DayZVersionType,
            IsTemplate = false,
            ParentTemplateId = templateId,
            ServerId = template.ServerId,
            ExtraArgs = string.Empty,
            ProfilePathOverride = null,
            CreatedAt = now,
            UpdatedAt = now,
        };

        db.LocalLaunchProfiles.Add(child);
        await db.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Created child profile '{ChildName}' from template '{TemplateName}' (ID: {TemplateId})",
            name, template.Name, templateId);

        return child;
    }

    /// <summary>
    /// Get all child profiles for a template
    /// </summary>
    public async Task<List<LocalLaunchProfile>> GetChildrenAsync(int templateId, CancellationToken cancellationToken = default)
    {
        // Returns direct children only, untracked and sorted by name. An unknown or non-template
        // id gives an empty list.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        return await db.LocalLaunchProfiles
            .AsNoTracking()
            .Where(p => p.ParentTemplateId == templateId)
            .OrderBy(p => p.Name)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Get the mods from the parent template for a child profile.
    /// These are inherited and should not be removable by the child.
    /// </summary>
    public async Task<List<LocalLaunchProfileMod>> GetParentTemplateModsAsync(int childId, CancellationToken cancellationToken = default)
    {
        // Returns the mod rows of the child's parent template, or an empty list when the child is
        // missing or has no parent. The lookup is passed to GetModsAsync, which opens its own
        // context after this one has read the parent id.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var child = await db.LocalLaunchProfiles
            .AsNoTracking()
            .Include(p => p.ParentTemplate)
            .FirstOrDefaultAsync(p => p.Id == childId, cancellationToken);

        if (child?.ParentTemplateId == null)
        {
            return new List<LocalLaunchProfileMod>();
        }

        return await GetModsAsync(child.ParentTemplateId.Value, cancellationToken);
    }
}
