/*
 * The EF Core context over the SQLite database (welvaren.db). New files get their tables from this
 * model (EnsureCreated); older files are brought up to it by SchemaUpgrader, so the table, key and
 * index names here follow the upgrader's DDL. Strings that the code stores as null, and that the
 * DDL declares NULL, are optional columns here too.
 */
using Microsoft.EntityFrameworkCore;
using PelleZa.Data.Entities;

namespace PelleZa.Data;

public class WelvarenDbContext : DbContext
{
    /// <summary>
    /// The SQLite provider and file come only from the injected options; the context sets no
    /// connection of its own.
    /// </summary>
    public WelvarenDbContext(DbContextOptions<WelvarenDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// These properties keep no field: each read calls Set&lt;T&gt;() on this context. Entity types
    /// such as PlayerName or InstalledMod become part of the model because they are listed here.
    /// </summary>
    public DbSet<Server> Servers => Set<Server>();
    public DbSet<ServerGroup> ServerGroups => Set<ServerGroup>();
    public DbSet<ServerMod> ServerMods => Set<ServerMod>();
    public DbSet<ServerRule> ServerRules => Set<ServerRule>();
    public DbSet<Settings> Settings => Set<Settings>();
    public DbSet<SteamAccount> SteamAccounts => Set<SteamAccount>();
    public DbSet<SteamAccountProfile> SteamAccountProfiles => Set<SteamAccountProfile>();
    public DbSet<ServerProfileOverride> ServerProfileOverrides => Set<ServerProfileOverride>();
    public DbSet<ServerGroupProfileOverride> ServerGroupProfileOverrides => Set<ServerGroupProfileOverride>();
    public DbSet<ServerModHashException> ServerModHashExceptions => Set<ServerModHashException>();
    public DbSet<PlayerName> PlayerNames => Set<PlayerName>();
    public DbSet<InstalledMod> InstalledMods => Set<InstalledMod>();
    public DbSet<ModBackup> ModBackups => Set<ModBackup>();
    public DbSet<LocalLaunchProfile> LocalLaunchProfiles => Set<LocalLaunchProfile>();
    public DbSet<LocalLaunchProfileMod> LocalLaunchProfileMods => Set<LocalLaunchProfileMod>();
    public DbSet<DiscoveredServer> DiscoveredServers => Set<DiscoveredServer>();
    public DbSet<DiscoveredServerMod> DiscoveredServerMods => Set<DiscoveredServerMod>();
    public DbSet<AppMeta> AppMeta => Set<AppMeta>();

    /// <summary>
    /// These rules add what the entity attributes can't express: delete behaviour, composite and
    /// filtered indexes, and the exact index names the upgrader uses.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Server>(b =>
        {
            // When GroupId is left at 0, EF leaves it out of the INSERT and the database supplies
            // 1, which matches the property initializer.
            b.Property(s => s.GroupId).HasDefaultValue(1);
            // Restrict: a group that still has servers can't be deleted, so its servers must be
            // moved elsewhere first.
            b.HasOne(s => s.Group).WithMany(g => g.Servers).HasForeignKey(s => s.GroupId).OnDelete(DeleteBehavior.Restrict);
            b.HasIndex(s => s.GroupId);
            // Not unique: it speeds lookups by full address, but two saved rows may share the same
            // IP and ports.
            b.HasIndex(s => new { s.IpAddress, s.GamePort, s.QueryPort });
            b.HasIndex(s => s.DiscoveredServerId);
        });

        // Creating a group, or renaming one, to a name already in use fails on save.
        modelBuilder.Entity<ServerGroup>().HasIndex(g => g.GroupName).IsUnique();

        modelBuilder.Entity<ServerMod>(b =>
        {
            // Deleting a server removes its mod list, and its rules below, in the same delete.
            b.HasOne(m => m.Server).WithMany(s => s.ServerMods).HasForeignKey(m => m.ServerId).OnDelete(DeleteBehavior.Cascade);
            b.HasIndex(m => m.ServerId);
            b.HasIndex(m => m.WorkshopId);
        });

        modelBuilder.Entity<ServerRule>(b =>
        {
            b.HasOne(r => r.Server).WithMany(s => s.ServerRules).HasForeignKey(r => r.ServerId).OnDelete(DeleteBehavior.Cascade);
            b.HasIndex(r => new { r.ServerId, r.Key });
        });

        modelBuilder.Entity<Settings>(b =>
        {
            // SQLite treats NULLs as distinct in unique indexes, so a single unique
            // (SteamAccountId, Key) index would allow duplicate global keys. This filtered index
            // covers global rows and the next one covers per-account rows. Example: two global
            // rows with the same key fail, while accounts 3 and 5 can each hold one.
            b.HasIndex(s => s.Key).IsUnique().HasFilter("SteamAccountId IS NULL").HasDatabaseName("UX_Settings_Key_Global");
            b.HasIndex(s => new { s.SteamAccountId, s.Key }).IsUnique().HasFilter("SteamAccountId IS NOT NULL").HasDatabaseName("UX_Settings_SteamAccountId_Key");
        });

        modelBuilder.Entity<SteamAccount>(b =>
        {
            // Each Steam ID is stored once; the IsActive index below is not unique and does not
            // limit how many rows are active.
            b.HasIndex(a => a.SteamId).IsUnique();
            b.HasIndex(a => a.IsActive);
        });

        modelBuilder.Entity<SteamAccountProfile>(b =>
        {
            b.HasOne(p => p.SteamAccount).WithMany(a => a.SteamAccountProfiles).HasForeignKey(p => p.SteamAccountId).OnDelete(DeleteBehavior.Cascade);
            // This makes the relationship one-to-one in practice, although it is mapped with
            // WithMany.
            b.HasIndex(p => p.SteamAccountId).IsUnique();
        });

        modelBuilder.Entity<ServerProfileOverride>(b =>
        {
            // Deleting the account or the server removes its overrides; the empty WithMany() means
            // neither side has a collection of them.
            b.HasOne(o => o.SteamAccount).WithMany().HasForeignKey(o => o.SteamAccountId).OnDelete(DeleteBehavior.Cascade);
            b.HasOne(o => o.Server).WithMany().HasForeignKey(o => o.ServerId).OnDelete(DeleteBehavior.Cascade);
            b.HasOne(o => o.PlayerName).WithMany(p => p.ServerProfileOverrides).HasForeignKey(o => o.PlayerNameId).OnDelete(DeleteBehavior.Restrict);
            b.HasOne(o => o.ServerGroup).WithMany().HasForeignKey(o => o.ServerGroupId).OnDelete(DeleteBehavior.SetNull);
            b.HasIndex(o => new { o.SteamAccountId, o.ServerId }).IsUnique();
        });

        modelBuilder.Entity<ServerGroupProfileOverride>(b =>
        {
            // Unlike ServerProfileOverride, whose group link is set to null, deleting a group
            // removes its group-wide overrides.
            b.HasOne(o => o.SteamAccount).WithMany().HasForeignKey(o => o.SteamAccountId).OnDelete(DeleteBehavior.Cascade);
            b.HasOne(o => o.ServerGroup).WithMany().HasForeignKey(o => o.ServerGroupId).OnDelete(DeleteBehavior.Cascade);
            // One override per account and group; a second insert for the same pair fails on save.
            b.HasIndex(o => new { o.SteamAccountId, o.ServerGroupId }).IsUnique();
        });

        modelBuilder.Entity<ServerModHashException>(b =>
        {
            // HasOne<Server>() has no navigation: the exception carries only ServerId, and
            // deleting the server removes its exceptions.
            b.HasOne<Server>().WithMany().HasForeignKey(e => e.ServerId).OnDelete(DeleteBehavior.Cascade);
            b.HasIndex(e => new { e.ServerId, e.WorkshopId, e.ServerReportedHash }).HasDatabaseName("IX_ServerModHashExceptions_Server_Workshop_ReportedHash");
            b.HasIndex(e => new { e.ServerId, e.WorkshopId, e.IsActive }).HasDatabaseName("IX_ServerModHashExceptions_Server_Workshop_Active");
            b.HasIndex(e => e.WorkshopId).HasDatabaseName("IX_ServerModHashExceptions_WorkshopId");
            b.HasIndex(e => e.IsActive).HasDatabaseName("IX_ServerModHashExceptions_IsActive");
            // Only active rows must be distinct per server, mod and reported hash. Example: two
            // rows with IsActive = 1 for the same triple fail, while one active row and any number
            // of inactive ones with the same values can coexist.
            b.HasIndex(e => new { e.ServerId, e.WorkshopId, e.ServerReportedHash, e.IsActive }).IsUnique().HasFilter("IsActive = 1")
                .HasDatabaseName("UX_ServerModHashExceptions_Server_Workshop_ReportedHash_Active");
        });

        modelBuilder.Entity<PlayerName>().HasIndex(p => p.Name).IsUnique();

        modelBuilder.Entity<InstalledMod>(b =>
        {
            // The Workshop ID itself is the key and is never generated, so the caller must set it,
            // and adding a mod that is already stored conflicts on save.
            b.HasKey(m => m.WorkshopId);
            b.Property(m => m.WorkshopId).ValueGeneratedNever();
            // The Steam metadata columns are nullable and length-limited; SQLite itself does not
            // enforce these lengths.
            b.Property(m => m.SteamName).IsRequired(false).HasMaxLength(128);
            b.Property(m => m.SteamAuthor).IsRequired(false).HasMaxLength(64);
            b.Property(m => m.SteamDescription).IsRequired(false).HasMaxLength(2048);
            b.Property(m => m.SteamVersion).IsRequired(false).HasMaxLength(32);
            b.Property(m => m.InstallationPath).IsRequired(false).HasMaxLength(260);
            b.HasIndex(m => m.DayZVersion);
            b.HasIndex(m => m.HasUpdate);
            b.HasIndex(m => m.IsManagedByUs);
            b.HasIndex(m => new { m.DayZVersion, m.IsManagedByUs });
            b.HasIndex(m => new { m.IsManagedByUs, m.HasUpdate });
        });

        modelBuilder.Entity<ModBackup>(b =>
        {
            b.Property(m => m.BackupPath).HasMaxLength(260);
            b.Property(m => m.OriginalPath).HasMaxLength(260);
            b.HasIndex(m => m.CreatedAt);
            b.HasIndex(m => m.ModHash);
            b.HasIndex(m => m.WorkshopId);
            // At most one backup per mod and hash, so saving a second backup of the same content
            // fails on save.
            b.HasIndex(m => new { m.WorkshopId, m.ModHash }).IsUnique();
        });

        modelBuilder.Entity<LocalLaunchProfile>(b =>
        {
            // Deleting a template, server or group keeps the dependent launch profiles and only
            // clears the link.
            b.HasOne(p => p.ParentTemplate).WithMany().HasForeignKey(p => p.ParentTemplateId).OnDelete(DeleteBehavior.SetNull);
            b.HasOne(p => p.Server).WithMany().HasForeignKey(p => p.ServerId).OnDelete(DeleteBehavior.SetNull);
            b.HasOne(p => p.ServerGroup).WithMany().HasForeignKey(p => p.ServerGroupId).OnDelete(DeleteBehavior.SetNull);
            b.HasIndex(p => p.ParentTemplateId);
            b.HasIndex(p => p.ServerId);
            b.HasIndex(p => p.ServerGroupId);
        });

        modelBuilder.Entity<LocalLaunchProfileMod>(b =>
        {
            // A profile's mod entries are deleted together with the profile.
            b.HasOne(m => m.LocalLaunchProfile).WithMany(p => p.Mods).HasForeignKey(m => m.LocalLaunchProfileId).OnDelete(DeleteBehavior.Cascade);
            b.HasIndex(m => new { m.LocalLaunchProfileId, m.SortOrder }).HasDatabaseName("IX_LocalLaunchProfileMods_Profile_SortOrder");
            // Uniqueness applies only where WorkshopId > 0: a profile can hold several entries
            // with WorkshopId 0 or below, but each positive Workshop ID only once.
            b.HasIndex(m => new { m.LocalLaunchProfileId, m.WorkshopId }).IsUnique().HasFilter("WorkshopId > 0")
                .HasDatabaseName("UX_LocalLaunchProfileMods_Profile_Workshop");
        });

        modelBuilder.Entity<DiscoveredServer>(b =>
        {
            // Ids are assigned by the code before saving, never generated by the database.
            b.Property(s => s.Id).ValueGeneratedNever();
            b.Property(s => s.AboutText).IsRequired(false);
            b.Property(s => s.WebsiteUrl).IsRequired(false);
            b.Property(s => s.DiscordInvite).IsRequired(false);
            b.Property(s => s.ServerGroup).IsRequired(false);
            b.Property(s => s.CountryCode).IsRequired(false);
            b.Property(s => s.OwnerSteamId).IsRequired(false);
            // One row per IP and port, so a second row for the same address fails on save.
            b.HasIndex(s => new { s.ServerIp, s.ServerPort }).IsUnique();
            b.HasIndex(s => s.IsVerified);
            b.HasIndex(s => s.ServerType);
            b.HasIndex(s => s.Language);
            b.HasIndex(s => s.ServerGroup);
            b.HasIndex(s => s.ClientGroup);
            b.HasIndex(s => s.MapName);
            b.HasIndex(s => s.LastSyncedAt);
            b.HasIndex(s => s.UpdatedDate);
            b.HasIndex(s => s.FriendlyName);
        });

        modelBuilder.Entity<DiscoveredServerMod>(b =>
        {
            // A discovered server's mod list is removed with it; the two indexes below serve
            // reading mods in load order and finding servers by Workshop ID.
            b.HasOne(m => m.DiscoveredServer).WithMany().HasForeignKey(m => m.DiscoveredServerId).OnDelete(DeleteBehavior.Cascade);
            b.HasIndex(m => new { m.DiscoveredServerId, m.LoadOrder }).HasDatabaseName("IX_DiscoveredServerMods_Server_LoadOrder");
            b.HasIndex(m => m.WorkshopId).HasDatabaseName("IX_DiscoveredServerMods_WorkshopId");
        });
    }
}
