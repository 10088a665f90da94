using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Data.Enums;

namespace PelleZa.Services;

public class LocalLaunchProfileService
{
    private readonly ILogger<LocalLaunchProfileService> _logger;
    /// <summary>
    /// Every method creates a context here and disposes it with await using, so entities handed
    /// back to callers are detached and later edits to them are not saved unless passed to
    /// UpdateAsync.
    /// </summary>
    private readonly IDbContextFactory<WelvarenDbContext> _contextFactory;

    public LocalLaunchProfileService(ILogger<LocalLaunchProfileService> logger, IDbContextFactory<WelvarenDbContext> contextFactory)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
    }

    /// <summary>
    /// Read-only list of every profile, sorted by name, with ParentTemplate and Server loaded; Mods
    /// are not loaded here, GetByIdAsync or GetModsAsync supply them.
    /// </summary>
    public async Task<List<LocalLaunchProfile>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.LocalLaunchProfiles
            .AsNoTracking()
            .Include(p => p.ParentTemplate)
            .Include(p => p.Server)
            .OrderBy(p => p.Name)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null for an unknown id. Mods are loaded with the profile, but the context is
    /// disposed on return, so the result is effectively a detached snapshot.
    /// </summary>
    public async Task<LocalLaunchProfile?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.LocalLaunchProfiles
            .Include(p => p.Mods)
            .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);
    }

    /// <summary>
    /// Creates a top-level, non-template profile. The name is lowercased on both sides of the
    /// query, so "Vanilla" and "VANILLA" collide; a null name throws NullReferenceException at
    /// ToLower before any query runs.
    /// </summary>
    public async Task<LocalLaunchProfile> CreateAsync(string name, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Only check for duplicates among top-level profiles (ParentTemplateId == null)
        // Child profiles can share names with their parent template
        var nameLower = name.ToLower();
        var duplicate = await db.LocalLaunchProfiles
            .AsNoTracking()
            .FirstOrDefaultAsync(
                p => p.ParentTemplateId == null &&
                     p.Name.ToLower() == nameLower,
                cancellationToken);

        if (duplicate is not null)
        {
            throw new InvalidOperationException($"A top-level profile named '{name}' already exists.");
        }

        var now = DateTime.UtcNow;
        // New profiles start as Retail with empty ExtraArgs and no parent or server; CreatedAt and
        // UpdatedAt share one timestamp so they compare equal.
        var profile = new LocalLaunchProfile
        {
            Name = name,
            DayZVersionType = DayZVersionType.Retail,
            IsTemplate = false,
            ExtraArgs = string.Empty,
            CreatedAt = now,
            UpdatedAt = now
        };

        db.LocalLaunchProfiles.Add(profile);
        // SaveChangesAsync writes the database-generated key back into profile.Id, so the returned
        // entity can be passed straight to ReplaceModsAsync or GetOrCreateLocalLaunchServerAsync.
        await db.SaveChangesAsync(cancellationToken);

        return profile;
    }

    /// <summary>
    /// Loads the stored row by profile.Id and copies a fixed set of fields from the passed-in
    /// entity onto it; CreatedAt and Mods are never touched here. Throws InvalidOperationException
    /// when the id is not in the database.
    /// </summary>
    public async Task UpdateAsync(LocalLaunchProfile profile, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var existing = await db.LocalLaunchProfiles.FirstOrDefaultAsync(p => p.Id == profile.Id, cancellationToken);
        if (existing == null)
        {
            throw new InvalidOperationException($"LocalLaunchProfile {profile.Id} not found");
        }

        // The uniqueness check runs only when the name changes in more than letter case, so
        // "Alpha" to "ALPHA" saves without a query, and moving a profile to another parent without
        // renaming it skips the check.
        if (!existing.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase))
        {
            var profileNameLower = profile.Name.ToLower();
            // The scope is chosen from the incoming ParentTemplateId, not the stored one, and both
            // queries exclude the profile's own Id so it cannot collide with itself.
            if (profile.ParentTemplateId.HasValue)
            {
                var childDuplicate = await db.LocalLaunchProfiles
                    .AsNoTracking()
                    .FirstOrDefaultAsync(
                        p => p.Id != profile.Id &&
                             p.ParentTemplateId == profile.ParentTemplateId &&
                             p.Name.ToLower() == profileNameLower,
                        cancellationToken);

                if (childDuplicate is not null)
                {
                    throw new InvalidOperationException($"A child profile named '{profile.Name}' already exists under this template.");
                }
            }
            else
            {
                var topLevelDuplicate = await db.LocalLaunchProfiles
                    .AsNoTracking()
                    .FirstOrDefaultAsync(
                        p => p.Id != profile.Id &&
                             p.ParentTemplateId == null &&
                             p.Name.ToLower() == profileNameLower,
                        cancellationToken);

                if (topLevelDuplicate is not null)
                {
                    throw new InvalidOperationException($"A top-level profile named '{profile.Name}' already exists.");
                }
            }
        }

        // Log what we're about to update
        _logger.LogDebug("UpdateAsync: Updating profile {ProfileId} - Name: '{OldName}' -> '{NewName}', IsTemplate: {OldIsTemplate} -> {NewIsTemplate}, ParentTemplateId: {OldParent} -> {NewParent}",
            existing.Id, existing.Name, profile.Name, existing.IsTemplate, profile.IsTemplate, existing.ParentTemplateId, profile.ParentTemplateId);

        // Counts direct children of this profile before the save; the figure is used only to
        // compare against the count after the save and log a warning.
        var childrenCountBefore = await db.LocalLaunchProfiles
            .AsNoTracking()
            .Where(p => p.ParentTemplateId == existing.Id)
            .CountAsync(cancellationToken);
        
        // Debug-level log of the child count taken just before the field copy below.
        _logger.LogDebug("UpdateAsync: Found {ChildCount} children before update for profile {ProfileId}",
            childrenCountBefore, existing.Id);

        // ExtraArgs is normalised to an empty string when null; every other field, including
        // ServerId and ParentTemplateId, is overwritten as given, so passing null clears the
        // stored link.
        existing.Name = profile.Name;
        existing.DayZVersionType = profile.DayZVersionType;
        existing.ServerGroupId = profile.ServerGroupId;
        existing.FixModsBehaviorOverride = profile.FixModsBehaviorOverride;
        existing.AutoLaunchAfterFix = profile.AutoLaunchAfterFix;
        existing.IsTemplate = profile.IsTemplate;
        existing.ParentTemplateId = profile.ParentTemplateId;
        existing.ServerId = profile.ServerId;
        existing.ExtraArgs = profile.ExtraArgs ?? string.Empty;
        existing.ProfilePathOverride = profile.ProfilePathOverride;
        existing.UpdatedAt = DateTime.UtcNow;

        // The profile is committed here, before the server sync below; if the later sync fails,
        // the profile change stays saved.
        await db.SaveChangesAsync(cancellationToken);
        
        // Log what happened after save
        var childrenCountAfter = await db.LocalLaunchProfiles
            .AsNoTracking()
            .Where(p => p.ParentTemplateId == existing.Id)
            .CountAsync(cancellationToken);
        
        _logger.LogInformation("UpdateAsync: After save - Found {ChildCount} children for profile {ProfileId} (was {ChildCountBefore})",
            childrenCountAfter, existing.Id, childrenCountBefore);

        // A changed child count only produces a warning; nothing is rolled back.
        if (childrenCountBefore != childrenCountAfter)
        {
            _logger.LogWarning("UpdateAsync: WARNING - Children count changed from {Before} to {After} during update of profile {ProfileId}!",
                childrenCountBefore, childrenCountAfter, existing.Id);
        }

        if (profile.ServerId.HasValue)
        {
            var linkedServer = await db.Servers.FirstOrDefaultAsync(s => s.Id == profile.ServerId.Value, cancellationToken);
            if (linkedServer is not null &&
                linkedServer.IpAddress == "127.0.0.1" &&
                linkedServer.GamePort == 0)
            {
                var expectedServerName = $"Local: {profile.Name}";
                // The second save happens only when at least one synced field differs, so an
                // unchanged profile costs no extra write. When a child shares its template's
                // ServerId, updating the child renames that shared server after the child.
                if (linkedServer.Name != expectedServerName ||
                    linkedServer.DayZVersionType != profile.DayZVersionType ||
                    linkedServer.GroupId != (profile.ServerGroupId ?? 1) ||
                    linkedServer.FixModsBehaviorOverride != profile.FixModsBehaviorOverride ||
                    linkedServer.AutoLaunchAfterFix != profile.AutoLaunchAfterFix)
                {
                    linkedServer.Name = expectedServerName;
                    linkedServer.DayZVersionType = profile.DayZVersionType;
                    linkedServer.GroupId = profile.ServerGroupId ?? 1;
                    linkedServer.FixModsBehaviorOverride = profile.FixModsBehaviorOverride;
                    linkedServer.AutoLaunchAfterFix = profile.AutoLaunchAfterFix;
                    await db.SaveChangesAsync(cancellationToken);
                }
            }
        }
    }

    /// <summary>
    /// Deleting an unknown id is a silent no-op. Only direct children are loaded and removed, and
    /// the linked server row is left in place.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var existing = await db.LocalLaunchProfiles.FirstOrDefaultAsync(p => p.Id == id, cancellationToken);
        if (existing is null)
        {
            return;
        }

        // If this is a template, explicitly delete all children first
        // This prevents orphaned children if cascade delete fails
        var children = await db.LocalLaunchProfiles
            .Where(p => p.ParentTemplateId == id)
            .ToListAsync(cancellationToken);

        // Children are only marked for removal inside the loop; the parent is marked after them
        // and all rows go in the single SaveChangesAsync below.
        if (children.Any())
        {
            _logger.LogInformation("DeleteAsync: Template '{TemplateName}' (ID: {TemplateId}) has {ChildCount} children, deleting them first",
                existing.Name, existing.Id, children.Count);

            foreach (var child in children)
            {
                _logger.LogDebug("DeleteAsync: Deleting child profile '{ChildName}' (ID: {ChildId})",
                    child.Name, child.Id);
                db.LocalLaunchProfiles.Remove(child);
            }
        }

        // Now delete the parent
        db.LocalLaunchProfiles.Remove(existing);
        await db.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("DeleteAsync: Deleted profile '{ProfileName}' (ID: {ProfileId}) and {ChildCount} children",
            existing.Name, existing.Id, children.Count);
    }

    /// <summary>
    /// Gets all orphaned children (ParentTemplateId points to non-existent template)
    /// </summary>
    public async Task<List<LocalLaunchProfile>> GetOrphanedChildrenAsync(CancellationToken cancellationToken = default)
    {
        // Works in two queries: load every profile that has a ParentTemplateId, then ask which of
        // those parent ids still exist, and compare in memory. Example: children pointing at 3, 3
        // and 7 where only 3 exists return just the child of 7.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var allChildren = await db.LocalLaunchProfiles
            .AsNoTracking()
            .Where(p => p.ParentTemplateId != null)
            .ToListAsync(cancellationToken);

        // The null-forgiving operator is sound because the query above keeps only rows with a
        // ParentTemplateId; Distinct keeps the IN list short when many children share a parent.
        var allParentIds = allChildren.Select(c => c.ParentTemplateId!.Value).Distinct().ToList();
        var existingParents = await db.LocalLaunchProfiles
            .AsNoTracking()
            .Where(p => allParentIds.Contains(p.Id))
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        var orphaned = allChildren
            .Where(c => !existingParents.Contains(c.ParentTemplateId!.Value))
            .ToList();

        if (orphaned.Any())
        {
            _logger.LogWarning("GetOrphanedChildrenAsync: Found {Count} orphaned child profiles", orphaned.Count);
        }

        return orphaned;
    }

    /// <summary>
    /// Deletes all orphaned children (children whose parent templates no longer exist)
    /// </summary>
    public async Task<int> DeleteOrphanedChildrenAsync(CancellationToken cancellationToken = default)
    {
        // The orphans come back as no-tracking entities from a context that is already disposed,
        // so each one is reloaded by Id in this new context before it can be removed.
        var orphaned = await GetOrphanedChildrenAsync(cancellationToken);

        if (!orphaned.Any())
        {
            return 0;
        }

        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Any orphan that no longer exists when reloaded is simply skipped, yet it is still
        // counted in the value returned at the end.
        foreach (var child in orphaned)
        {
            _logger.LogInformation("DeleteOrphanedChildrenAsync: Deleting orphaned child profile '{ChildName}' (ID: {ChildId}, ParentTemplateId: {ParentId})",
                child.Name, child.Id, child.ParentTemplateId);

            var profile = await db.LocalLaunchProfiles.FirstOrDefaultAsync(p => p.Id == child.Id, cancellationToken);
            if (profile != null)
            {
                db.LocalLaunchProfiles.Remove(profile);
            }
        }

        await db.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("DeleteOrphanedChildrenAsync: Deleted {Count} orphaned child profiles", orphaned.Count);

        return orphaned.Count;
    }

    /// <summary>
    /// Returns the profile's mod rows ordered by SortOrder, or an empty list when the profile has
    /// none or does not exist.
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
    /// Replaces the whole mod list: existing rows are marked for deletion and the new rows added,
    /// all committed by one SaveChangesAsync. List position becomes SortOrder 0..n-1, and the
    /// profile's existence is not checked; only its UpdatedAt bump depends on it.
    /// </summary>
    public async Task ReplaceModsAsync(int profileId, IReadOnlyList<(long WorkshopId, bool IsBase)> orderedMods, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        _logger.LogDebug("ReplaceModsAsync: ProfileId={ProfileId}, ModCount={ModCount}", profileId, orderedMods.Count);

        var existing = await db.LocalLaunchProfileMods
            .Where(m => m.LocalLaunchProfileId == profileId)
            .ToListAsync(cancellationToken);

        _logger.LogDebug("Found {ExistingCount} existing mods to remove", existing.Count);
        // RemoveRange only marks the rows; nothing is deleted until the save at the end of the
        // method.
        db.LocalLaunchProfileMods.RemoveRange(existing);

        var seenIds = new HashSet<long>();
        var deduplicatedMods = new List<(long WorkshopId, bool IsBase)>();
        foreach (var (workshopId, isBase) in orderedMods)
        {
            // The first occurrence of a workshop id wins and ids of zero or below are dropped
            // without a warning. Example: (10,true),(20,false),(10,false),(0,false) keeps
            // (10,true) and (20,false), warns once for 10, and the debug log below reports 2
            // removed because it counts the dropped 0 too.
            if (workshopId > 0 && seenIds.Add(workshopId))
            {
                deduplicatedMods.Add((workshopId, isBase));
            }
            else if (workshopId > 0)
            {
                _logger.LogWarning("Skipping duplicate workshop ID {WorkshopId} for profile {ProfileId}", workshopId, profileId);
            }
        }

        _logger.LogDebug("After deduplication: {DeduplicatedCount} mods (removed {DuplicateCount} duplicates)",
            deduplicatedMods.Count, orderedMods.Count - deduplicatedMods.Count);

        // SortOrder is assigned after deduplication, so it stays gap-free whatever was skipped.
        var sortOrder = 0;
        foreach (var (workshopId, isBase) in deduplicatedMods)
        {
            db.LocalLaunchProfileMods.Add(new LocalLaunchProfileMod
            {
                LocalLaunchProfileId = profileId,
                WorkshopId = workshopId,
                SortOrder = sortOrder++,
                IsBase = isBase
            });
        }

        var profile = await db.LocalLaunchProfiles.FirstOrDefaultAsync(p => p.Id == profileId, cancellationToken);
        if (profile != null)
        {
            profile.UpdatedAt = DateTime.UtcNow;
        }

        // Failures are logged with the inner exception text, which usually carries the database
        // error, and then rethrown unchanged to the caller.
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
    /// Builds JSON with version "2.0"; property names stay lowercase as written because no naming
    /// policy is set. Branch is the enum name, mode is "template" or "fixed", null ExtraArgs and
    /// ProfilePathOverride become empty strings, and ParentTemplateId and ServerId are written as
    /// raw ids or null.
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
                .Select(m => new { workshopId = m.WorkshopId, isBase = m.IsBase, sortOrder = m.SortOrder })
                .ToList()
        };

        return JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Gets or creates a linked server for a local launch profile.
    /// The server is pinned to 127.0.0.1 with game port 0.
    /// </summary>
    public async Task<Server> GetOrCreateLocalLaunchServerAsync(int profileId, string profileName, CancellationToken cancellationToken = default)
    {
        // The profile may be missing; then a server is still found or created, but nothing gets
        // linked to it.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var profile = await db.LocalLaunchProfiles.FirstOrDefaultAsync(p => p.Id == profileId, cancellationToken);
        
        // If profile already has a linked server, return it
        if (profile?.ServerId != null)
        {
            // The linked server is returned whatever its address or port; only its name is brought
            // in line with profileName here, other fields are synced by UpdateAsync.
            var existingServer = await db.Servers.FirstOrDefaultAsync(s => s.Id == profile.ServerId.Value, cancellationToken);
            if (existingServer != null)
            {
                // Update server name if profile name changed
                var expectedName = $"Local: {profileName}";
                if (existingServer.Name != expectedName)
                {
                    existingServer.Name = expectedName;
                    await db.SaveChangesAsync(cancellationToken);
                }
                return existingServer;
            }
        }

        // Reuse a pinned server with the same name if one exists
        var serverName = $"Local: {profileName}";
        // Falls back to an unlinked pinned server whose name matches exactly, so a server created
        // by an earlier call that never got linked is reused rather than duplicated.
        var matchingServer = await db.Servers.FirstOrDefaultAsync(
            s => s.Name == serverName && s.IpAddress == "127.0.0.1" && s.GamePort == 0,
            cancellationToken);
        if (matchingServer != null)
        {
            if (profile != null)
            {
                profile.ServerId = matchingServer.Id;
                await db.SaveChangesAsync(cancellationToken);
            }
            return matchingServer;
        }

        // Create a new pinned server for this profile
        var now = DateTime.UtcNow;
        // Version type and group come from the profile when it exists, otherwise Retail and group
        // 1; IsOnline is false and LastQueriedAt is set to now.
        var server = new Server
        {
            Name = serverName,
            IpAddress = "127.0.0.1",
            GamePort = 0,
            QueryPort = 0, // No query port for local
            DayZVersionType = profile?.DayZVersionType ?? DayZVersionType.Retail,
            GroupId = profile?.ServerGroupId ?? 1, // Use profile's group or the default group
            IsOnline = false,
            CreatedAt = now,
            UpdatedAt = now,
            LastQueriedAt = now,
            AllowNameOverride = false
        };

        db.Servers.Add(server);
        // The server is saved first so the database assigns its Id; the profile is then linked in
        // a second save. If that second save fails, the server stays unlinked and the name lookup
        // above finds it next time.
        await db.SaveChangesAsync(cancellationToken);

        // Link the profile to this server
        if (profile != null)
        {
            profile.ServerId = server.Id;
            await db.SaveChangesAsync(cancellationToken);
        }

        return server;
    }

    /// <summary>
    /// Parses either JSON, detected by a leading "{", or the "welvaren:local:v1|" text form. The
    /// result is never saved. The caller gets an unsaved profile and an ordered mod list for
    /// ReplaceModsAsync.
    /// </summary>
    public (LocalLaunchProfile Profile, List<(long WorkshopId, bool IsBase)> Mods) ImportProfileString(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            throw new ArgumentException("Import string is empty");
        }

        // Trimming first lets input with leading whitespace still be recognised as JSON by its
        // "{".
        input = input.Trim();

        if (input.StartsWith("{", StringComparison.Ordinal))
        {
            try
            {
                using var document = JsonDocument.Parse(input);
                var root = document.RootElement;
                // The version property is read and discarded, so any version value, or none, is
                // accepted.
                _ = root.TryGetProperty("version", out var _);

                // Each missing or null property falls back to a default. A property of the wrong
                // JSON kind makes GetString throw InvalidOperationException, which the catch below
                // does not turn into ArgumentException.
                var name = root.TryGetProperty("name", out var n) ? n.GetString() ?? "Imported Local Profile" : "Imported Local Profile";
                var branch = root.TryGetProperty("branch", out var b) ? b.GetString() ?? "Retail" : "Retail";
                var modeValue = root.TryGetProperty("mode", out var m) ? m.GetString() ?? "fixed" : "fixed";
                // Only "template", in any letter case, makes a template; every other mode value
                // means a fixed profile.
                var isTemplate = modeValue.Equals("template", StringComparison.OrdinalIgnoreCase);
                var extraArgs = root.TryGetProperty("extraArgs", out var a) ? a.GetString() ?? string.Empty : string.Empty;
                // Unlike the text form, an empty string here is kept as an empty
                // ProfilePathOverride rather than turned into null.
                var profilePathOverride = root.TryGetProperty("profilePathOverride", out var p) ? p.GetString() : null;

                // The branch name is matched case-insensitively against the enum; an unknown name
                // becomes Retail.
                var dayzVersionType = Enum.TryParse<DayZVersionType>(branch, true, out var parsedBranch) ? parsedBranch : DayZVersionType.Retail;
                var now = DateTime.UtcNow;

                var profile = new LocalLaunchProfile
                {
                    Name = name ?? "Imported Local Profile",
                    DayZVersionType = dayzVersionType,
                    IsTemplate = isTemplate,
                    ParentTemplateId = root.TryGetProperty("parentTemplateId", out var pt) && pt.ValueKind == JsonValueKind.Number ? pt.GetInt32() : null,
                    ServerId = root.TryGetProperty("serverId", out var sid) && sid.ValueKind == JsonValueKind.Number ? sid.GetInt32() : null,
                    ExtraArgs = extraArgs,
                    ProfilePathOverride = profilePathOverride,
                    CreatedAt = now,
                    UpdatedAt = now
                };

                var mods = new List<(long WorkshopId, bool IsBase)>();
                if (root.TryGetProperty("mods", out var modsElement) && modsElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var mod in modsElement.EnumerateArray())
                    {
                        // Mods with no workshopId, a value that does not fit Int64, or an id of
                        // zero or below are skipped. Array order is kept, any sortOrder property
                        // is ignored, and duplicates are left for ReplaceModsAsync to remove.
                        if (!mod.TryGetProperty("workshopId", out var wsid) || !wsid.TryGetInt64(out var workshopId) || workshopId <= 0)
                        {
                            continue;
                        }

                        // isBase counts only when it is the JSON literal true; a string "true"
                        // reads as false.
                        var isBase = mod.TryGetProperty("isBase", out var isBaseProp) && isBaseProp.ValueKind == JsonValueKind.True;
                        mods.Add((workshopId, isBase));
                    }
                }

                return (profile, mods);
            }
            catch (JsonException ex)
            {
                // JSON syntax errors are rethrown as ArgumentException, matching the other
                // rejection paths in this method.
                throw new ArgumentException($"Invalid JSON format: {ex.Message}", ex);
            }
        }

        // The header prefix is matched ignoring case.
        if (!input.StartsWith("welvaren:local:v1|", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Unsupported import format");
        }

        // Empty segments are dropped. Skip(1) discards the "welvaren:local:v1" header.
        var parts = input.Split('|', StringSplitOptions.RemoveEmptyEntries);
        // Keys are case-insensitive and a repeated key overwrites the earlier one. Values are
        // percent-decoded, so a literal "|" must arrive encoded. Example:
        // "welvaren:local:v1|name=My%20Server|base=1,2|extra=3" gives the name "My Server" and
        // mods (1,true),(2,true),(3,false).
        var body = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var part in parts.Skip(1))
        {
            var idx = part.IndexOf('=');
            // A segment with no "=" or with an empty key is ignored; splitting at the first "="
            // lets values themselves contain "=".
            if (idx <= 0)
            {
                continue;
            }

            var key = part[..idx];
            var value = part[(idx + 1)..];
            body[key] = Uri.UnescapeDataString(value);
        }

        // A missing or blank name falls back to the same default the JSON path uses.
        var name2 = body.TryGetValue("name", out var name3) && !string.IsNullOrWhiteSpace(name3)
            ? name3
            : "Imported Local Profile";

        var branch2 = body.TryGetValue("branch", out var branch3)
            ? branch3
            : "Retail";

        // An absent mode key means a fixed profile.
        var isTemplate2 = body.TryGetValue("mode", out var mode2) && mode2.Equals("template", StringComparison.OrdinalIgnoreCase);

        var extraArgs2 = body.TryGetValue("args", out var args)
            ? args
            : string.Empty;

        // The text form uses the keys "args" and "profile"; a blank profile path becomes null when
        // the entity is built below.
        var profilePathOverride2 = body.TryGetValue("profile", out var profilePathValue)
            ? profilePathValue
            : string.Empty;

        var dayzVersionType2 = Enum.TryParse<DayZVersionType>(branch2, true, out var parsedBranch2)
            ? parsedBranch2
            : DayZVersionType.Retail;
        var now2 = DateTime.UtcNow;

        // The text form carries no parent or server id, so neither is set on the imported profile.
        var profile2 = new LocalLaunchProfile
        {
            Name = name2,
            DayZVersionType = dayzVersionType2,
            IsTemplate = isTemplate2,
            ExtraArgs = extraArgs2,
            ProfilePathOverride = string.IsNullOrWhiteSpace(profilePathOverride2) ? null : profilePathOverride2,
            CreatedAt = now2,
            UpdatedAt = now2
        };

        // All base mods are added before all extra mods, whatever order they had in the source.
        // Tokens that are not positive integers are skipped, and duplicates are kept for
        // ReplaceModsAsync to drop.
        var mods2 = new List<(long WorkshopId, bool IsBase)>();

        if (body.TryGetValue("base", out var baseModsRaw))
        {
            foreach (var baseId in baseModsRaw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (long.TryParse(baseId, out var wsid) && wsid > 0)
                {
                    mods2.Add((wsid, true));
                }
            }
        }

        if (body.TryGetValue("extra", out var extraModsRaw))
        {
            foreach (var extraId in extraModsRaw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (long.TryParse(extraId, out var wsid) && wsid > 0)
                {
                    mods2.Add((wsid, false));
                }
            }
        }

        return (profile2, mods2);
    }

    /// <summary>
    /// Creates a child profile from a template.
    /// </summary>
    public async Task<LocalLaunchProfile> CreateChildAsync(int templateId, string name, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Get the template
        var template = await db.LocalLaunchProfiles
            .FirstOrDefaultAsync(p => p.Id == templateId, cancellationToken);

        if (template is null)
        {
            throw new InvalidOperationException($"Template with ID {templateId} not found");
        }

        if (!template.IsTemplate)
        {
            throw new InvalidOperationException($"Profile {templateId} is not a template");
        }

        // Check for duplicate name amongst children of this template
        var nameLower = name.ToLower();
        var duplicate = await db.LocalLaunchProfiles
            .AsNoTracking()
            .FirstOrDefaultAsync(
                p => p.ParentTemplateId == templateId &&
                     p.Name.ToLower() == nameLower,
                cancellationToken);

        if (duplicate is not null)
        {
            throw new InvalidOperationException($"A child profile named '{name}' already exists under template '{template.Name}'.");
        }

        // Create the child profile
        var now = DateTime.UtcNow;
        // The child copies the template's version type and ServerId only; group, fix-mods settings
        // and mods are not copied, so the mod list has to be filled separately through
        // ReplaceModsAsync.
        var child = new LocalLaunchProfile
        {
            Name = name,
            DayZVersionType = template.DayZVersionType,
            IsTemplate = false,
            ParentTemplateId = templateId,
            ServerId = template.ServerId, // Inherit server assignment
            ExtraArgs = string.Empty, // Children have their own args field
            ProfilePathOverride = null, // Cannot override profile path
            CreatedAt = now,
            UpdatedAt = now
        };

        db.LocalLaunchProfiles.Add(child);
        // SaveChangesAsync fills child.Id before the entity is returned to the caller.
        await db.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Created child profile '{ChildName}' from template '{TemplateName}' (ID: {TemplateId})",
            name, template.Name, templateId);

        return child;
    }

    /// <summary>
    /// Gets all child profiles of a template.
    /// </summary>
    public async Task<List<LocalLaunchProfile>> GetChildrenAsync(int templateId, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        return await db.LocalLaunchProfiles
            .AsNoTracking()
            .Where(p => p.ParentTemplateId == templateId)
            .OrderBy(p => p.Name)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Gets mods from the parent template of a child profile.
    /// Used for "Update from Parent Template" functionality.
    /// </summary>
    public async Task<List<LocalLaunchProfileMod>> GetParentTemplateModsAsync(int childId, CancellationToken cancellationToken = default)
    {
        // ParentTemplate is loaded, but only ParentTemplateId is used to choose the mods.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // First get the child to find its parent
        var child = await db.LocalLaunchProfiles
            .AsNoTracking()
            .Include(p => p.ParentTemplate)
            .FirstOrDefaultAsync(p => p.Id == childId, cancellationToken);

        // A missing child or a top-level profile yields an empty list.
        if (child?.ParentTemplateId == null)
        {
            return new List<LocalLaunchProfileMod>();
        }

        // Delegates to GetModsAsync, which opens its own context, so the rows are ordered by
        // SortOrder and the parent's existence is not checked.
        return await GetModsAsync(child.ParentTemplateId.Value, cancellationToken);
    }
}
