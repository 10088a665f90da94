/*
 * Runs the offline-profile and maintenance jobs against an OfflineMachine, with files and folders
 * laid out by the tests. The tests cover five things. A template with a child is exported to a
 * .zmb and imported back as a new profile. A child gets its own local server. Load order affects
 * whether an import is identical. A maintenance scan sorts logs, dumps and caches into targets.
 * Workshop folders no account subscribes to are found as orphans, and an account whose
 * subscriptions were never read blocks deleting them.
 */
using Microsoft.EntityFrameworkCore;
using PelleZa.Data.Entities;
using PelleZa.Services;
using PelleZa.Services.Contracts;
using PelleZa.Services.Steam;
using Xunit;

namespace Tests.PelleZa.Offline;

/// <summary>
/// The offline-profile and maintenance jobs on a temp database and folders laid out here.
/// </summary>
public sealed class OfflineJobsTests
{
    /// <summary>
    /// A local mod path stored in mod tuples and compared after import. Nothing is written at this
    /// location.
    /// </summary>
    private const string LocalMod = @"D:\Mods\@Local";

    /// <summary>
    /// Creates the parent folders, then writes a zero-filled file of the given size, four bytes by
    /// default. Scan totals then have known sizes.
    /// </summary>
    private static void Write(string path, int bytes = 4)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }

    [Fact]
    public async Task A_template_with_a_child_goes_out_to_a_zmb_and_comes_back_as_a_new_profile()
    {
        using var m = new OfflineMachine();
        var profiles = m.Get<LocalLaunchProfileService>();
        var template = await profiles.CreateAsync("Base");
        template.IsTemplate = true;
        template.ExtraArgs = "-nosplash";
        await profiles.UpdateAsync(template);
        // Each tuple is workshop id, IsBase flag, local path and local display name, as the later
        // assertions read them back. The local mod uses workshop id 0.
        await profiles.ReplaceModsAsync(template.Id, [(101, false, null, null), (102, false, null, null), (0, false, LocalMod, "Local")]);
        var child = await profiles.CreateChildAsync(template.Id, "PvP");
        // On the child, mod 101 is flagged IsBase and 301 is its own addition.
        await profiles.ReplaceModsAsync(child.Id, [(101, true, null, null), (301, false, null, null)]);
        // Reordering in the panel saves the whole list in its new order.
        await profiles.ReplaceModsAsync(template.Id, [(0, false, LocalMod, "Local"), (102, false, null, null), (101, false, null, null)]);

        var exporter = m.Get<OfflineProfileExporter>();
        var files = m.Get<ProfileImportExportService>();
        // Only the child listed in SelectedChildren goes into the export.
        var export = await exporter.PrepareExportAsync((await profiles.GetByIdAsync(template.Id))!,
            new OfflineExportOptions { SelectedChildren = [child.Id] });
        var zmb = Path.Combine(m.Root, "exports", "Base.zmb");
        // The JSON is formatted before saving into an exports subfolder of the machine root.
        await files.SaveToFileAsync(zmb, files.FormatJson(await exporter.GenerateJsonAsync(export)));

        var (type, version, data) = files.ParseExportFile(await files.LoadFromFileAsync(zmb));
        Assert.Equal(("Offline", OfflineProfileExporter.ExportFormatVersion), (type, version));
        var importer = m.Get<OfflineProfileImporter>();
        var parsed = await importer.ParseImportDataAsync(data, version);
        // The source template still exists with the same mods and order, so the parsed profile is
        // a duplicate and identical.
        var duplicate = await importer.CheckForDuplicatesAsync(parsed.Profile!, new ImportContext { AdditionalData = parsed.AdditionalData });
        Assert.True(duplicate.IsDuplicate && duplicate.IsIdentical);

        // "Add as new" under a free name, as the panel does after the preview.
        parsed.Profile!.Name = "Base (1)";
        // AddAsNew together with the new name keeps the import from replacing the original.
        var imported = await importer.ImportAsync(parsed, new ImportOptions { AddAsNew = true });

        Assert.NotEqual(template.Id, imported.Id);
        Assert.True(imported.IsTemplate);
        Assert.Equal("-nosplash", imported.ExtraArgs);
        // Mods come back in the reordered sequence, with the local mod's path and display name
        // intact.
        Assert.Equal([(0L, LocalMod, "Local"), (102L, null, null), (101L, null, null)],
            (await profiles.GetModsAsync(imported.Id)).Select(x => (x.WorkshopId, x.LocalModPath, x.LocalModDisplayName)));
        var importedChild = Assert.Single(await profiles.GetChildrenAsync(imported.Id));
        Assert.Equal("PvP", importedChild.Name);
        Assert.Equal([(101L, true), (301L, false)], (await profiles.GetModsAsync(importedChild.Id)).Select(x => (x.WorkshopId, x.IsBase)));
        // The original template still has one child, so the imported child was attached only to
        // the new profile.
        Assert.Single(await profiles.GetChildrenAsync(template.Id));
    }

    [Fact]
    public async Task A_child_gets_its_own_local_server_and_leaves_the_one_it_inherited_from_its_template()
    {
        using var m = new OfflineMachine();
        var profiles = m.Get<LocalLaunchProfileService>();
        var template = await profiles.CreateAsync("Base");
        template.IsTemplate = true;
        await profiles.UpdateAsync(template);
        var templateServer = await profiles.GetOrCreateLocalLaunchServerAsync(template.Id, "Base");
        var child = await profiles.CreateChildAsync(template.Id, "PvP");

        // Asking for the child's server must create a separate one rather than return the
        // template's.
        var childServer = await profiles.GetOrCreateLocalLaunchServerAsync(child.Id, "PvP");

        Assert.NotEqual(templateServer.Id, childServer.Id);
        // The template's server keeps its "Local: Base" name, so creating the child's server did
        // not rename or reuse it.
        Assert.Equal("Local: Base", await m.Db(db => db.Servers.Where(s => s.Id == templateServer.Id).Select(s => s.Name).SingleAsync()));
    }

    [Fact]
    public async Task An_import_with_the_same_mods_in_another_load_order_is_not_identical()
    {
        using var m = new OfflineMachine();
        var profiles = m.Get<LocalLaunchProfileService>();
        var stored = await profiles.CreateAsync("Base");
        await profiles.ReplaceModsAsync(stored.Id, [(101, false, null, null), (102, false, null, null)]);

        var duplicate = await m.Get<OfflineProfileImporter>().CheckForDuplicatesAsync(stored,
            new ImportContext { AdditionalData = new OfflineImportAdditionalData { Mods = [(102, false, null, null), (101, false, null, null)] } });
        Assert.True(duplicate.IsDuplicate && !duplicate.IsIdentical);
    }

    [Fact]
    public void Maintenance_scan_finds_logs_dumps_and_caches_and_cleaning_removes_only_the_selected_target()
    {
        using var m = new OfflineMachine();
        var profilesRoot = Path.Combine(m.Root, "Profiles");
        var install = Path.Combine(m.Root, "DayZ");
        // The files are: two log/dump files, a 10-byte shader cache file, and a config file that
        // must survive. The install folder gets a script log and an executable.
        Write(Path.Combine(profilesRoot, "Default", "DayZ_x64.rpt"));
        Write(Path.Combine(profilesRoot, "Default", "crash_2024.mdmp"));
        Write(Path.Combine(profilesRoot, "Default", "shadercache", "a.bin"), 10);
        Write(Path.Combine(profilesRoot, "Default", "DayZ.cfg"));
        Write(Path.Combine(install, "logs", "script.log"));
        Write(Path.Combine(install, "DayZ_x64.exe"));

        var maintenance = m.Get<MaintenanceService>();
        // The second argument is passed as an empty string. Each target is scanned once, and the
        // results are keyed by the target's Name.
        var results = maintenance.BuildTargets(profilesRoot, "", [install]).ToDictionary(t => t.Name, maintenance.Scan);

        var logs = results["Welvaren Profiles (logs/dumps)"];
        Assert.Equal(["DayZ_x64.rpt", "crash_2024.mdmp"], logs.Files.Select(Path.GetFileName));
        var caches = results["Welvaren Profiles (cache repair)"];
        // The cache target counts one entry of 10 bytes, the shader cache. The entry recorded is
        // the folder, as a later assertion checks with Directory.Exists.
        Assert.Equal((1, 10L), (caches.FileCount, caches.TotalBytes));
        Assert.Equal(["script.log"], results["DayZ Install (DayZ) crash/log artifacts"].Files.Select(Path.GetFileName));

        // Cleanup returns the number of deleted entries and any error messages, and acts only on
        // the target passed in.
        var (deleted, errors) = maintenance.Cleanup(logs);

        Assert.Equal(2, deleted);
        Assert.Empty(errors);
        Assert.All(logs.Files, f => Assert.False(File.Exists(f)));
        // Cleaning the logs target leaves the cache folder, the config file and the install's
        // script log in place.
        Assert.True(Directory.Exists(caches.Files[0]));
        Assert.True(File.Exists(Path.Combine(profilesRoot, "Default", "DayZ.cfg")));
        Assert.True(File.Exists(Path.Combine(install, "logs", "script.log")));
    }

    [Fact]
    public async Task Workshop_orphans_are_the_folders_no_account_subscribes_to_and_an_unread_account_blocks_deleting()
    {
        using var m = new OfflineMachine();
        // 221100 is the workshop content folder for this game's app id. Folders 101–103 hold files
        // of 4, 20 and 30 bytes, and "downloads" is not a workshop item.
        var content = Path.Combine(m.Root, "steamapps", "workshop", "content", "221100");
        Write(Path.Combine(content, "101", "meta.cpp"));
        Write(Path.Combine(content, "102", "meta.cpp"), 20);
        Write(Path.Combine(content, "103", "meta.cpp"), 30);
        Directory.CreateDirectory(Path.Combine(content, "downloads"));
        await m.Db(async db =>
        {
            db.InstalledMods.Add(new InstalledMod { WorkshopId = 101, SteamName = "Trader", InstallationPath = Path.Combine(content, "101"), LastRefreshed = DateTime.UtcNow });
            var account = new SteamAccount { SteamId = 76561190000000001, DisplayName = "one" };
            db.SteamAccounts.Add(account);
            await db.SaveChangesAsync();
            // Account one subscribes only to 101, which is also recorded as installed, so 101 is
            // not an orphan.
            await db.Database.ExecuteSqlRawAsync("INSERT INTO SteamAccountSubscriptions (SteamAccountId, WorkshopId) VALUES ({0}, 101);", account.Id);
            // SubscriptionsSeenAt is set, as an ISO 8601 round-trip string, on every account that
            // exists so far. The returned row count only satisfies Db's result type.
            return await db.Database.ExecuteSqlRawAsync("UPDATE SteamAccounts SET SubscriptionsSeenAt = {0};", DateTime.UtcNow.ToString("O"));
        });
        var cleanup = m.Get<WorkshopCleanupService>();

        var report = await cleanup.AnalyseAsync();

        // The orphans are 102 and 103, reported 103 first. The downloads folder is not reported.
        Assert.Equal([103UL, 102UL], report.Orphans.Select(o => o.WorkshopId));
        Assert.True(report.CanCleanSafely);

        // An account whose subscriptions were never read may still want any of them.
        await m.Db(async db =>
        {
            // Account two gets no SubscriptionsSeenAt, so its subscriptions count as never read.
            db.SteamAccounts.Add(new SteamAccount { SteamId = 76561190000000002, DisplayName = "two" });
            return await db.SaveChangesAsync();
        });
        var blocked = await cleanup.AnalyseAsync();
        Assert.Equal(["two"], blocked.AccountsNeverSeen.Select(a => a.DisplayName));
        // A report that lists accounts never seen makes DeleteOrphansAsync throw instead of
        // deleting.
        await Assert.ThrowsAsync<InvalidOperationException>(() => cleanup.DeleteOrphansAsync(blocked));

        // The earlier report, taken before account two existed, still deletes its two orphans.
        // Only 101 and downloads remain.
        Assert.Equal(2, await cleanup.DeleteOrphansAsync(report));
        Assert.Equal(["101", "downloads"], Directory.GetDirectories(content).Select(Path.GetFileName).Order());
    }
}
