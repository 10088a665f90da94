/*
 * Seeds a new database with two server groups, twenty-five application settings and three servers,
 * and gives Servers.GroupId a database default of 1, so a server inserted without a group lands in
 * the seeded group with Id 1. Up sets the column default first, inserts the groups before the
 * servers that reference them, and inserts the settings in between. Down deletes the same rows by
 * primary key, removes group 2 only after the servers that use it, and then drops the default.
 * BuildTargetModel describes every entity, index and relation as they stand after Up. It repeats
 * the seed rows through HasData with literals identical to those in Up, so the model and the
 * stored rows agree.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PelleZa.Data;

#nullable disable

namespace PelleZa.Data.Migrations
{
    /// <summary>
    /// DbContext ties this migration to WelvarenDbContext, so the migration tools apply it only for
    /// that context. The Migration id places it among that context's migrations by string order.
    /// That id is the value written to the migrations history table once Up completes, so renaming
    /// it makes EF Core treat the migration as not yet applied.
    /// </summary>
    [DbContext(typeof(WelvarenDbContext))]
    [Migration("20250927204344_AddSeededData")]
    public class AddSeededData : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Makes GroupId default to 1 in the database and keeps it a non-null INTEGER.
            // oldClrType and oldType describe the column before the change, which lets the
            // provider see what differs. Existing rows keep their GroupId, because a default
            // applies only to later inserts that leave the column out. Those inserts get 1, the Id
            // of the Default group seeded just below.
            migrationBuilder.AlterColumn<int>(
                name: "GroupId",
                table: "Servers",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1,
                oldClrType: typeof(int),
                oldType: "INTEGER");

            // Inserts the groups with explicit Ids 1 and 2. They must exist before the Servers
            // insert further down, because every seeded server sets GroupId 2 and the model makes
            // GroupId a required foreign key to ServerGroups. The insert fails if either Id is
            // already taken, or if either GroupName already exists, since GroupName has a unique
            // index. AddTicks counts 100-nanosecond units, so AddTicks(5502) moves the instant
            // 0.5502 ms past the millisecond field. The same full literal must reappear wherever
            // this instant is used.
            migrationBuilder.InsertData(
                table: "ServerGroups",
                columns: new[] { "Id", "CreatedAt", "GroupName", "UpdatedAt" },
                values: new object[,]
                {
                    { 1, new DateTime(2025, 9, 27, 20, 43, 43, 647, DateTimeKind.Utc).AddTicks(5502), "Default", new DateTime(2025, 9, 27, 20, 43, 43, 647, DateTimeKind.Utc).AddTicks(5502) },
                    { 2, new DateTime(2025, 9, 27, 20, 43, 43, 647, DateTimeKind.Utc).AddTicks(5502), "Pine Ridge", new DateTime(2025, 9, 27, 20, 43, 43, 647, DateTimeKind.Utc).AddTicks(5502) }
                });

            // Inserts settings with Ids 1 to 25. Every Value is text that readers have to parse:
            // booleans are the strings true or false, and numbers are decimal text. For example,
            // RefreshIntervalSeconds is 30 seconds and ModBackupRetentionHours is 24 hours. Unset
            // paths hold an empty string rather than null, because Value is required in the model.
            // Key has a unique index, so the insert fails if any of these keys already exists.
            migrationBuilder.InsertData(
                table: "Settings",
                columns: new[] { "Id", "CreatedAt", "Description", "Key", "UpdatedAt", "Value" },
                values: new object[,]
                {
                    { 1, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Default player name for DayZ", "PlayerName", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Welvaren" },
                    { 2, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Whether to use enhanced profile system", "UseEnhancedProfiles", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "true" },
                    { 3, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Default DayZ profile path", "DefaultProfilePath", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "" },
                    { 4, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Enhanced profile system path", "EnhancedProfilePath", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "" },
                    { 5, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Enable automatic server refresh", "AutoRefreshEnabled", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "true" },
                    { 6, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Server refresh interval in seconds", "RefreshIntervalSeconds", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "30" },
                    { 7, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Start application minimized", "StartMinimized", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "false" },
                    { 8, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Minimize to system tray", "MinimizeToTray", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "true" },
                    { 9, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Show desktop notifications", "ShowNotifications", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "true" },
                    { 10, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Logging level", "LogLevel", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Information" },
                    { 11, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Application data directory", "DataDirectory", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "" },
                    { 12, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Enable mod backup system", "EnableModBackups", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "true" },
                    { 13, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Mod backup retention in hours", "ModBackupRetentionHours", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "24" },
                    { 14, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Enable junction management", "EnableJunctionManagement", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "true" },
                    { 15, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Enable Steam integration", "EnableSteamIntegration", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "true" },
                    { 16, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Steam executable path", "SteamPath", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "" },
                    { 17, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "DayZ executable path", "DayZPath", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "" },
                    { 18, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Enable automatic mod download", "EnableAutoModDownload", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "false" },
                    { 19, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Enable detailed logging", "EnableDetailedLogging", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "false" },
                    { 20, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Use light theme", "UseLightMode", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "false" },
                    { 21, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Window width", "WindowWidth", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "1200" },
                    { 22, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Window height", "WindowHeight", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "700" },
                    { 23, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Window maximized state", "WindowMaximized", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "false" },
                    { 24, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Server list panel width", "ServerListWidth", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "600" },
                    { 25, new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "Details panel width", "DetailsPanelWidth", new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353), "400" }
                });

            // Inserts three servers, all in group 2, with one shared IP address; they differ only
            // in Name, GamePort and QueryPort. Game ports 2302, 2402 and 2502 step by 100, while
            // query ports 27016, 27017 and 27018 step by 1. The columns array fixes the position
            // of every value in each row, so adding or moving a column means editing every row at
            // the same position. Live data is filled with zeros, false and empty strings, and the
            // nullable FavoriteOrder and LastPlayed are null. 0L, 0f and (byte)0 carry the exact
            // CLR type of their properties.
            migrationBuilder.InsertData(
                table: "Servers",
                columns: new[] { "Id", "AllowNameOverride", "CreatedAt", "Environment", "External", "FavoriteOrder", "FlePatching", "Game", "GameId", "GamePort", "GroupId", "HasBattleEye", "IpAddress", "IsFavorite", "IsOnline", "IsPassworded", "Keywords", "LastModsUpdate", "LastPlayed", "LastQueriedAt", "Map", "MapName", "MaxPlayers", "Modded", "Name", "NeedDlc", "NightTimeAcceleration", "Password", "Ping", "PingMs", "PlayerCount", "Players", "PrivateHive", "QueryPort", "ServerTime", "ServerVersion", "Shard", "SteamId", "ThirdPerson", "TimeAcceleration", "UpdatedAt", "VacSecured", "Visibility", "Whitelist" },
                values: new object[,]
                {
                    { 1, true, new DateTime(2025, 9, 27, 20, 43, 43, 655, DateTimeKind.Utc).AddTicks(526), "l", false, null, false, "DayZ", 0L, 2302, 2, false, "203.0.113.10", false, false, false, "", new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), null, new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), "", "", 0, false, "Pine Ridge Server 1", false, 0f, "", 0, 0, 0, 0, false, 27016, "", "", "", 0L, false, 0f, new DateTime(2025, 9, 27, 20, 43, 43, 655, DateTimeKind.Utc).AddTicks(526), false, (byte)0, false },
                    { 2, true, new DateTime(2025, 9, 27, 20, 43, 43, 655, DateTimeKind.Utc).AddTicks(526), "l", false, null, false, "DayZ", 0L, 2402, 2, false, "203.0.113.10", false, false, false, "", new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), null, new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), "", "", 0, false, "Pine Ridge Server 2", false, 0f, "", 0, 0, 0, 0, false, 27017, "", "", "", 0L, false, 0f, new DateTime(2025, 9, 27, 20, 43, 43, 655, DateTimeKind.Utc).AddTicks(526), false, (byte)0, false },
                    { 3, true, new DateTime(2025, 9, 27, 20, 43, 43, 655, DateTimeKind.Utc).AddTicks(526), "l", false, null, false, "DayZ", 0L, 2502, 2, false, "203.0.113.10", false, false, false, "", new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), null, new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), "", "", 0, false, "Pine Ridge Server 3", false, 0f, "", 0, 0, 0, 0, false, 27018, "", "", "", 0L, false, 0f, new DateTime(2025, 9, 27, 20, 43, 43, 655, DateTimeKind.Utc).AddTicks(526), false, (byte)0, false }
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes the Default group first. This succeeds only while no Servers row references
            // group 1, because the Server-to-group relation is Restrict. Any server that took the
            // GroupId default of 1 after Up blocks this delete when foreign keys are enforced.
            migrationBuilder.DeleteData(
                table: "ServerGroups",
                keyColumn: "Id",
                keyValue: 1);

            // Deletes the seeded servers by Id, ahead of group 2 at the end, since they reference
            // it. In the model, Server cascades to ServerMods, ServerModRequirement,
            // ServerProfileOverrides and ServerRules, so rows added against these servers after Up
            // go with them.
            migrationBuilder.DeleteData(
                table: "Servers",
                keyColumn: "Id",
                keyValue: 1);

            // The row is matched by Id alone; name and ports are not checked, so whichever server
            // holds Id 2 at this point is removed.
            migrationBuilder.DeleteData(
                table: "Servers",
                keyColumn: "Id",
                keyValue: 2);

            // After this, no seeded row references group 2, which clears the way for its delete
            // near the end.
            migrationBuilder.DeleteData(
                table: "Servers",
                keyColumn: "Id",
                keyValue: 3);

            // Settings are removed one call per Id, 1 to 25, matching the inserts in Up; Id 1 is
            // the PlayerName key. Rows are matched only by Id, so a setting whose Value the user
            // changed is still deleted, and settings added later under other Ids stay.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 1);

            // Id 2 is UseEnhancedProfiles, seeded as true.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 2);

            // Id 3 is DefaultProfilePath, seeded as an empty string.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 3);

            // Id 4 is EnhancedProfilePath, seeded as an empty string.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 4);

            // Id 5 is AutoRefreshEnabled, seeded as true.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 5);

            // Id 6 is RefreshIntervalSeconds, seeded as 30.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 6);

            // Id 7 is StartMinimized, seeded as false.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 7);

            // Id 8 is MinimizeToTray, seeded as true.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 8);

            // Id 9 is ShowNotifications, seeded as true.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 9);

            // Id 10 is LogLevel, seeded as the text Information.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 10);

            // Id 11 is DataDirectory, seeded as an empty string.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 11);

            // Id 12 is EnableModBackups, seeded as true.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 12);

            // Id 13 is ModBackupRetentionHours, seeded as 24.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 13);

            // Id 14 is EnableJunctionManagement, seeded as true.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 14);

            // Id 15 is EnableSteamIntegration, seeded as true.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 15);

            // Id 16 is SteamPath, seeded as an empty string.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 16);

            // Id 17 is DayZPath, seeded as an empty string.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 17);

            // Id 18 is EnableAutoModDownload, seeded as false.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 18);

            // Id 19 is EnableDetailedLogging, seeded as false.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 19);

            // Id 20 is UseLightMode, seeded as false.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 20);

            // Id 21 is WindowWidth, seeded as 1200.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 21);

            // Id 22 is WindowHeight, seeded as 700.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 22);

            // Id 23 is WindowMaximized, seeded as false.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 23);

            // Id 24 is ServerListWidth, seeded as 600.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 24);

            // Id 25 is DetailsPanelWidth, seeded as 400, the last of the settings seeded by Up.
            migrationBuilder.DeleteData(
                table: "Settings",
                keyColumn: "Id",
                keyValue: 25);

            // Group 2 goes last because all three seeded servers pointed at it through the
            // Restrict relation. Deleting it earlier, or while servers added after Up still use
            // it, is rejected when foreign keys are enforced. Its ServerGroupProfileOverrides rows
            // cascade with it in the model.
            migrationBuilder.DeleteData(
                table: "ServerGroups",
                keyColumn: "Id",
                keyValue: 2);

            // Drops the database default from GroupId and leaves a plain non-null INTEGER;
            // oldDefaultValue records the 1 set by Up. After this, an insert that omits GroupId
            // gets no value from the database and fails the NOT NULL rule.
            migrationBuilder.AlterColumn<int>(
                name: "GroupId",
                table: "Servers",
                type: "INTEGER",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "INTEGER",
                oldDefaultValue: 1);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Stores the EF Core product version as a model annotation; it does not change any
            // table or row.
            modelBuilder.HasAnnotation("ProductVersion", "9.0.9");

            // Installed mods are keyed by the long WorkshopId itself, with no ValueGeneratedOnAdd.
            // The application must supply the key, and two rows for the same workshop item cannot
            // coexist. The key is the only uniqueness rule here; the other indexes serve
            // filtering.
            modelBuilder.Entity("PelleZa.Data.Entities.InstalledMod", b =>
                {
                    b.Property<long>("WorkshopId")
                        .HasColumnType("INTEGER")
                        .HasComment("Steam Workshop ID (natural key)");

                    b.Property<int>("DayZVersion")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("DirectoryLastWriteTime")
                        .HasColumnType("TEXT");

                    b.Property<bool>("HasUpdate")
                        .HasColumnType("INTEGER");

                    // Nullable, so a row can exist with no install time, while the non-nullable
                    // LastRefreshed always holds a value.
                    b.Property<DateTime?>("InstallDate")
                        .HasColumnType("TEXT")
                        .HasComment("When we actually installed this mod (not when discovered)");

                    // Has no IsRequired, so null is stored when the path is unknown; the length
                    // limit applies only when a value is set.
                    b.Property<string>("InstallationPath")
                        .HasMaxLength(260)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDownloading")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsManagedByUs")
                        .HasColumnType("INTEGER")
                        .HasComment("True if we installed/managed this mod, false if just discovered");

                    b.Property<DateTime>("LastRefreshed")
                        .HasColumnType("TEXT")
                        .HasComment("When we last refreshed our local data about this mod");

                    b.Property<long>("LocalFileSize")
                        .HasColumnType("INTEGER");

                    // The uint ModHash is stored as INTEGER. ModBackups.ModHash,
                    // ServerMods.ModHash and ServerModRequirement.RequiredModHash use the same CLR
                    // type, so their values compare without conversion.
                    b.Property<uint>("ModHash")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SteamAuthor")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("SteamDescription")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<long>("SteamFileSize")
                        .HasColumnType("INTEGER");

                    // Nullable, unlike LastRefreshed, so a mod with no known remote update time
                    // stores null here.
                    b.Property<DateTime?>("SteamLastUpdated")
                        .HasColumnType("TEXT")
                        .HasComment("When Steam last updated this mod");

                    b.Property<string>("SteamName")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("SteamVersion")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.HasKey("WorkshopId");

                    b.HasIndex("DayZVersion");

                    b.HasIndex("HasUpdate");

                    b.HasIndex("IsManagedByUs");

                    // This composite index leads with DayZVersion, so it serves lookups on
                    // DayZVersion alone or on both columns. The next index leads with
                    // IsManagedByUs and serves lookups that pair it with HasUpdate.
                    b.HasIndex("DayZVersion", "IsManagedByUs");

                    b.HasIndex("IsManagedByUs", "HasUpdate");

                    b.ToTable("InstalledMods");
                });

            // Backup rows get generated integer Ids and refer to mods by WorkshopId and ModHash.
            // No foreign key relation is configured for this entity, so a backup row can outlive
            // its InstalledMods row.
            modelBuilder.Entity("PelleZa.Data.Entities.ModBackup", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("BackupPath")
                        .IsRequired()
                        .HasMaxLength(260)
                        .HasColumnType("TEXT");

                    b.Property<long>("BackupSize")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    // The database default and the CLR default for bool are both false, so leaving
                    // IsActive unset or setting it to false both store false.
                    b.Property<bool>("IsActive")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<uint>("ModHash")
                        .HasColumnType("INTEGER");

                    // The database supplies true when an insert leaves MoveOperation out.
                    b.Property<bool>("MoveOperation")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<string>("OriginalPath")
                        .IsRequired()
                        .HasMaxLength(260)
                        .HasColumnType("TEXT");

                    b.Property<long>("WorkshopId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("CreatedAt");

                    b.HasIndex("ModHash");

                    b.HasIndex("WorkshopId");

                    // Allows at most one backup per pair of WorkshopId and ModHash; a second
                    // backup with the same pair fails on save, while a new ModHash for the same
                    // WorkshopId is accepted. The single-column indexes above serve lookups on
                    // each column alone.
                    b.HasIndex("WorkshopId", "ModHash")
                        .IsUnique();

                    b.ToTable("ModBackups");
                });

            // Player names are unique by Name and required, up to 64 characters.
            // ServerProfileOverrides refer to them through a Restrict relation further down, so a
            // name still in use cannot be deleted.
            modelBuilder.Entity("PelleZa.Data.Entities.PlayerName", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique();

                    b.ToTable("PlayerNames");
                });

            // Servers have generated Ids, a required GroupId with a database default, and many
            // required string columns. The seed rows fill those strings with empty strings because
            // null is not accepted.
            modelBuilder.Entity("PelleZa.Data.Entities.Server", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AllowNameOverride")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Environment")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("External")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("FavoriteOrder")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("FlePatching")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Game")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("GameId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("GamePort")
                        .HasColumnType("INTEGER");

                    // Mirrors the AlterColumn in Up. EF Core leaves GroupId out of an insert while
                    // it still holds the CLR default 0, and the database then stores 1. A GroupId
                    // set explicitly, such as the 2 in the seed rows, is sent as is.
                    b.Property<int>("GroupId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    b.Property<bool>("HasBattleEye")
                        .HasColumnType("INTEGER");

                    b.Property<string>("IpAddress")
                        .IsRequired()
                        .HasMaxLength(45)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsFavorite")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsOnline")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsPassworded")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Keywords")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Non-nullable, so a server that was never updated still needs a value; the
                    // seed rows use DateTime(1, 1, 1).
                    b.Property<DateTime>("LastModsUpdate")
                        .HasColumnType("TEXT");

                    // Nullable, unlike LastModsUpdate and LastQueriedAt, so a server never played
                    // stores null here.
                    b.Property<DateTime?>("LastPlayed")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("LastQueriedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Map")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("MapName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("MaxPlayers")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Modded")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("NeedDlc")
                        .HasColumnType("INTEGER");

                    b.Property<float>("NightTimeAcceleration")
                        .HasColumnType("REAL");

                    b.Property<string>("Password")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Ping")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PingMs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PlayerCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Players")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("PrivateHive")
                        .HasColumnType("INTEGER");

                    b.Property<int>("QueryPort")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ServerTime")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ServerVersion")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Shard")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("SteamId")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ThirdPerson")
                        .HasColumnType("INTEGER");

                    b.Property<float>("TimeAcceleration")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("VacSecured")
                        .HasColumnType("INTEGER");

                    // A byte property stored as INTEGER. Seed rows write (byte)0 so the seed value
                    // has the same type as the property.
                    b.Property<byte>("Visibility")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Whitelist")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Indexes the foreign key behind the Group relation, which is the column
                    // checked when a group is deleted under Restrict.
                    b.HasIndex("GroupId");

                    // Not unique, so two Servers rows may share IP address, game port and query
                    // port. The seeded servers differ by port, so each of their triples is
                    // distinct.
                    b.HasIndex("IpAddress", "GamePort", "QueryPort");

                    b.ToTable("Servers");

                    // Repeats the three server rows from Up with the same literals, so this model
                    // matches what Up writes. LastModsUpdate and LastQueriedAt use DateTime(1, 1,
                    // 1), which equals DateTime.MinValue, because both properties are
                    // non-nullable. LastPlayed and FavoriteOrder are left out of the anonymous
                    // objects, so they stay null, as in Up.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            AllowNameOverride = true,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 655, DateTimeKind.Utc).AddTicks(526),
                            Environment = "l",
                            External = false,
                            FlePatching = false,
                            Game = "DayZ",
                            GameId = 0L,
                            GamePort = 2302,
                            GroupId = 2,
                            HasBattleEye = false,
                            IpAddress = "203.0.113.10",
                            IsFavorite = false,
                            IsOnline = false,
                            IsPassworded = false,
                            Keywords = "",
                            LastModsUpdate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            LastQueriedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Map = "",
                            MapName = "",
                            MaxPlayers = 0,
                            Modded = false,
                            Name = "Pine Ridge Server 1",
                            NeedDlc = false,
                            NightTimeAcceleration = 0f,
                            Password = "",
                            Ping = 0,
                            PingMs = 0,
                            PlayerCount = 0,
                            Players = 0,
                            PrivateHive = false,
                            QueryPort = 27016,
                            ServerTime = "",
                            ServerVersion = "",
                            Shard = "",
                            SteamId = 0L,
                            ThirdPerson = false,
                            TimeAcceleration = 0f,
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 655, DateTimeKind.Utc).AddTicks(526),
                            VacSecured = false,
                            Visibility = (byte)0,
                            Whitelist = false
                        },
                        new
                        {
                            Id = 2,
                            AllowNameOverride = true,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 655, DateTimeKind.Utc).AddTicks(526),
                            Environment = "l",
                            External = false,
                            FlePatching = false,
                            Game = "DayZ",
                            GameId = 0L,
                            GamePort = 2402,
                            GroupId = 2,
                            HasBattleEye = false,
                            IpAddress = "203.0.113.10",
                            IsFavorite = false,
                            IsOnline = false,
                            IsPassworded = false,
                            Keywords = "",
                            LastModsUpdate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            LastQueriedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Map = "",
                            MapName = "",
                            MaxPlayers = 0,
                            Modded = false,
                            Name = "Pine Ridge Server 2",
                            NeedDlc = false,
                            NightTimeAcceleration = 0f,
                            Password = "",
                            Ping = 0,
                            PingMs = 0,
                            PlayerCount = 0,
                            Players = 0,
                            PrivateHive = false,
                            QueryPort = 27017,
                            ServerTime = "",
                            ServerVersion = "",
                            Shard = "",
                            SteamId = 0L,
                            ThirdPerson = false,
                            TimeAcceleration = 0f,
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 655, DateTimeKind.Utc).AddTicks(526),
                            VacSecured = false,
                            Visibility = (byte)0,
                            Whitelist = false
                        },
                        new
                        {
                            Id = 3,
                            AllowNameOverride = true,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 655, DateTimeKind.Utc).AddTicks(526),
                            Environment = "l",
                            External = false,
                            FlePatching = false,
                            Game = "DayZ",
                            GameId = 0L,
                            GamePort = 2502,
                            GroupId = 2,
                            HasBattleEye = false,
                            IpAddress = "203.0.113.10",
                            IsFavorite = false,
                            IsOnline = false,
                            IsPassworded = false,
                            Keywords = "",
                            LastModsUpdate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            LastQueriedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Map = "",
                            MapName = "",
                            MaxPlayers = 0,
                            Modded = false,
                            Name = "Pine Ridge Server 3",
                            NeedDlc = false,
                            NightTimeAcceleration = 0f,
                            Password = "",
                            Ping = 0,
                            PingMs = 0,
                            PlayerCount = 0,
                            Players = 0,
                            PrivateHive = false,
                            QueryPort = 27018,
                            ServerTime = "",
                            ServerVersion = "",
                            Shard = "",
                            SteamId = 0L,
                            ThirdPerson = false,
                            TimeAcceleration = 0f,
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 655, DateTimeKind.Utc).AddTicks(526),
                            VacSecured = false,
                            Visibility = (byte)0,
                            Whitelist = false
                        });
                });

            // Groups are unique by GroupName, up to 128 characters. Adding another group with the
            // name of a seeded one fails. Id 1 is the row the GroupId default in Servers points
            // to.
            modelBuilder.Entity("PelleZa.Data.Entities.ServerGroup", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("GroupName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("GroupName")
                        .IsUnique();

                    b.ToTable("ServerGroups");

                    // Same two rows and the same shared CreatedAt and UpdatedAt literal as the
                    // ServerGroups insert in Up.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 647, DateTimeKind.Utc).AddTicks(5502),
                            GroupName = "Default",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 647, DateTimeKind.Utc).AddTicks(5502)
                        },
                        new
                        {
                            Id = 2,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 647, DateTimeKind.Utc).AddTicks(5502),
                            GroupName = "Pine Ridge",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 647, DateTimeKind.Utc).AddTicks(5502)
                        });
                });

            // Group-level overrides per account. The unique index on SteamAccountId and
            // ServerGroupId allows one row per account per group. ProfilePathOverride and
            // UsernameOverride may each be null. ProfileTarget here has no database default,
            // unlike ServerProfileOverride, so the value held in code is always written.
            modelBuilder.Entity("PelleZa.Data.Entities.ServerGroupProfileOverride", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProfilePathOverride")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<int>("ProfileTarget")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ServerGroupId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SteamAccountId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("UsernameOverride")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ServerGroupId");

                    b.HasIndex("SteamAccountId");

                    b.HasIndex("SteamAccountId", "ServerGroupId")
                        .IsUnique();

                    b.ToTable("ServerGroupProfileOverrides");
                });

            // Mods listed for a server, tied to Servers by ServerId with cascade delete. No unique
            // index covers ServerId with WorkshopId, so the database accepts the same workshop
            // item twice for one server.
            modelBuilder.Entity("PelleZa.Data.Entities.ServerMod", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    // Hash is a required text column kept apart from the uint ModHash below;
                    // nothing in the model links the two.
                    b.Property<string>("Hash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDependency")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Metadata")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<uint>("ModHash")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<int>("ServerId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.Property<long>("WorkshopId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ServerId");

                    b.HasIndex("WorkshopId");

                    b.ToTable("ServerMods");
                });

            // Mod requirements per server, stored in a table named ServerModRequirement, which raw
            // SQL must use exactly as written. The relation to Server has no inverse collection,
            // so requirements are reached from this side or by ServerId.
            modelBuilder.Entity("PelleZa.Data.Entities.ServerModRequirement", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ModName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<uint>("RequiredModHash")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ServerId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.Property<long>("WorkshopId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("RequiredModHash");

                    b.HasIndex("ServerId");

                    b.HasIndex("WorkshopId");

                    b.ToTable("ServerModRequirement");
                });

            // Server-level overrides per account. The unique index on SteamAccountId and ServerId
            // allows one row per account per server. PlayerNameId and ServerGroupId are nullable,
            // so an override can exist without a player name or a group.
            modelBuilder.Entity("PelleZa.Data.Entities.ServerProfileOverride", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<int?>("PlayerNameId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProfilePathOverride")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    // The database default 0 equals the CLR default for int, so an unset
                    // ProfileTarget and an explicit 0 both store 0; any other value is sent as
                    // set.
                    b.Property<int>("ProfileTarget")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<int?>("ServerGroupId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ServerId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SteamAccountId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("UsernameOverride")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("PlayerNameId");

                    b.HasIndex("ServerGroupId");

                    b.HasIndex("ServerId");

                    b.HasIndex("SteamAccountId");

                    b.HasIndex("SteamAccountId", "ServerId")
                        .IsUnique();

                    b.ToTable("ServerProfileOverrides");
                });

            // Key and value rules per server. The index on ServerId and Key is not unique, so the
            // same Key may appear more than once for one server. Because ServerId leads the index,
            // it serves both all rules of a server and one key of a server.
            modelBuilder.Entity("PelleZa.Data.Entities.ServerRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<int>("ServerId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ServerId", "Key");

                    b.ToTable("ServerRules");
                });

            // Key is unique and required. Description and Value are required, with 256 and 512
            // character limits, so an unset value has to be stored as an empty string, as the seed
            // rows do.
            modelBuilder.Entity("PelleZa.Data.Entities.Settings", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Key")
                        .IsUnique();

                    b.ToTable("Settings");

                    // The rows match the Settings insert in Up value for value, including the
                    // single CreatedAt and UpdatedAt literal shared by all of them.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Default player name for DayZ",
                            Key = "PlayerName",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "Welvaren"
                        },
                        new
                        {
                            Id = 2,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Whether to use enhanced profile system",
                            Key = "UseEnhancedProfiles",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "true"
                        },
                        new
                        {
                            Id = 3,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Default DayZ profile path",
                            Key = "DefaultProfilePath",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = ""
                        },
                        new
                        {
                            Id = 4,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Enhanced profile system path",
                            Key = "EnhancedProfilePath",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = ""
                        },
                        new
                        {
                            Id = 5,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Enable automatic server refresh",
                            Key = "AutoRefreshEnabled",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "true"
                        },
                        new
                        {
                            Id = 6,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Server refresh interval in seconds",
                            Key = "RefreshIntervalSeconds",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "30"
                        },
                        new
                        {
                            Id = 7,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Start application minimized",
                            Key = "StartMinimized",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "false"
                        },
                        new
                        {
                            Id = 8,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Minimize to system tray",
                            Key = "MinimizeToTray",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "true"
                        },
                        new
                        {
                            Id = 9,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Show desktop notifications",
                            Key = "ShowNotifications",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "true"
                        },
                        new
                        {
                            Id = 10,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Logging level",
                            Key = "LogLevel",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "Information"
                        },
                        new
                        {
                            Id = 11,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Application data directory",
                            Key = "DataDirectory",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = ""
                        },
                        new
                        {
                            Id = 12,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Enable mod backup system",
                            Key = "EnableModBackups",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "true"
                        },
                        new
                        {
                            Id = 13,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Mod backup retention in hours",
                            Key = "ModBackupRetentionHours",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "24"
                        },
                        new
                        {
                            Id = 14,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Enable junction management",
                            Key = "EnableJunctionManagement",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "true"
                        },
                        new
                        {
                            Id = 15,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Enable Steam integration",
                            Key = "EnableSteamIntegration",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "true"
                        },
                        new
                        {
                            Id = 16,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Steam executable path",
                            Key = "SteamPath",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = ""
                        },
                        new
                        {
                            Id = 17,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "DayZ executable path",
                            Key = "DayZPath",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = ""
                        },
                        new
                        {
                            Id = 18,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Enable automatic mod download",
                            Key = "EnableAutoModDownload",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "false"
                        },
                        new
                        {
                            Id = 19,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Enable detailed logging",
                            Key = "EnableDetailedLogging",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "false"
                        },
                        new
                        {
                            Id = 20,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Use light theme",
                            Key = "UseLightMode",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "false"
                        },
                        new
                        {
                            Id = 21,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Window width",
                            Key = "WindowWidth",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "1200"
                        },
                        new
                        {
                            Id = 22,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Window height",
                            Key = "WindowHeight",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "700"
                        },
                        new
                        {
                            Id = 23,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Window maximized state",
                            Key = "WindowMaximized",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "false"
                        },
                        new
                        {
                            Id = 24,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Server list panel width",
                            Key = "ServerListWidth",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "600"
                        },
                        new
                        {
                            Id = 25,
                            CreatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Description = "Details panel width",
                            Key = "DetailsPanelWidth",
                            UpdatedAt = new DateTime(2025, 9, 27, 20, 43, 43, 657, DateTimeKind.Utc).AddTicks(5353),
                            Value = "400"
                        });
                });

            // Accounts are unique by the ulong SteamId. IsActive has its own index, but no rule in
            // the model limits how many accounts are active at once.
            modelBuilder.Entity("PelleZa.Data.Entities.SteamAccount", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<ulong>("SteamId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("IsActive");

                    b.HasIndex("SteamId")
                        .IsUnique();

                    b.ToTable("SteamAccounts");
                });

            // The unique index on SteamAccountId caps each account at one profile, even though
            // SteamAccount exposes SteamAccountProfiles as a collection. DefaultProfilePath and
            // DefaultUsername are required, and the database supplies true for UseEnhancedProfiles
            // when an insert leaves it out.
            modelBuilder.Entity("PelleZa.Data.Entities.SteamAccountProfile", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultProfilePath")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultUsername")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<int>("SteamAccountId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("UseEnhancedProfiles")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.HasKey("Id");

                    b.HasIndex("SteamAccountId")
                        .IsUnique();

                    b.ToTable("SteamAccountProfiles");
                });

            // Server is named again only to add its relation; EF Core merges this into the Server
            // configuration above rather than defining a second entity.
            modelBuilder.Entity("PelleZa.Data.Entities.Server", b =>
                {
                    // Each server requires a group, and Restrict on delete stops a ServerGroup
                    // from being deleted while any server references it. This is why Down removes
                    // group 2 only after the seeded servers.
                    b.HasOne("PelleZa.Data.Entities.ServerGroup", "Group")
                        .WithMany("Servers")
                        .HasForeignKey("GroupId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Group");
                });

            modelBuilder.Entity("PelleZa.Data.Entities.ServerGroupProfileOverride", b =>
                {
                    // Group-level overrides point at a ServerGroup with no inverse collection, and
                    // deleting the group deletes them. The group delete itself is still blocked
                    // while servers reference the group.
                    b.HasOne("PelleZa.Data.Entities.ServerGroup", "ServerGroup")
                        .WithMany()
                        .HasForeignKey("ServerGroupId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a SteamAccount deletes its group-level overrides;
                    // SteamAccount.ServerGroupProfileOverrides is the inverse collection.
                    b.HasOne("PelleZa.Data.Entities.SteamAccount", "SteamAccount")
                        .WithMany("ServerGroupProfileOverrides")
                        .HasForeignKey("SteamAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("ServerGroup");

                    b.Navigation("SteamAccount");
                });

            modelBuilder.Entity("PelleZa.Data.Entities.ServerMod", b =>
                {
                    // Deleting a server deletes its ServerMods rows, reached from the server
                    // through Server.ServerMods.
                    b.HasOne("PelleZa.Data.Entities.Server", "Server")
                        .WithMany("ServerMods")
                        .HasForeignKey("ServerId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Server");
                });

            modelBuilder.Entity("PelleZa.Data.Entities.ServerModRequirement", b =>
                {
                    // Deleting a server deletes its requirement rows, even though Server has no
                    // collection that lists them.
                    b.HasOne("PelleZa.Data.Entities.Server", "Server")
                        .WithMany()
                        .HasForeignKey("ServerId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Server");
                });

            modelBuilder.Entity("PelleZa.Data.Entities.ServerProfileOverride", b =>
                {
                    // The PlayerName link is optional and Restrict on delete. A PlayerName
                    // referenced by any override cannot be deleted until that override clears
                    // PlayerNameId or is removed.
                    b.HasOne("PelleZa.Data.Entities.PlayerName", "PlayerName")
                        .WithMany("ServerProfileOverrides")
                        .HasForeignKey("PlayerNameId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Optional link with no navigation on this side and no OnDelete, so EF Core's
                    // default for optional relations applies: ClientSetNull. With it, tracked
                    // overrides get a null ServerGroupId when their group is deleted, but the
                    // database has no delete action of its own.
                    b.HasOne("PelleZa.Data.Entities.ServerGroup", null)
                        .WithMany("GroupProfileOverrides")
                        .HasForeignKey("ServerGroupId");

                    // Deleting a server deletes its profile overrides; Server has no collection
                    // for them.
                    b.HasOne("PelleZa.Data.Entities.Server", "Server")
                        .WithMany()
                        .HasForeignKey("ServerId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a SteamAccount deletes its server-level overrides through
                    // SteamAccount.ServerProfileOverrides.
                    b.HasOne("PelleZa.Data.Entities.SteamAccount", "SteamAccount")
                        .WithMany("ServerProfileOverrides")
                        .HasForeignKey("SteamAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("PlayerName");

                    b.Navigation("Server");

                    b.Navigation("SteamAccount");
                });

            modelBuilder.Entity("PelleZa.Data.Entities.ServerRule", b =>
                {
                    b.HasOne("PelleZa.Data.Entities.Server", "Server")
                        .WithMany("ServerRules")
                        .HasForeignKey("ServerId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Server");
                });

            modelBuilder.Entity("PelleZa.Data.Entities.SteamAccountProfile", b =>
                {
                    b.HasOne("PelleZa.Data.Entities.SteamAccount", "SteamAccount")
                        .WithMany("SteamAccountProfiles")
                        .HasForeignKey("SteamAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("SteamAccount");
                });

            // The blocks from here on only name the inverse collections of relations configured
            // above; they add no columns, keys or indexes.
            modelBuilder.Entity("PelleZa.Data.Entities.PlayerName", b =>
                {
                    b.Navigation("ServerProfileOverrides");
                });

            modelBuilder.Entity("PelleZa.Data.Entities.Server", b =>
                {
                    // ServerMods and ServerRules are the only collections on Server.
                    // ServerModRequirement and ServerProfileOverrides rows have none and are found
                    // by ServerId.
                    b.Navigation("ServerMods");

                    b.Navigation("ServerRules");
                });

            modelBuilder.Entity("PelleZa.Data.Entities.ServerGroup", b =>
                {
                    // GroupProfileOverrides collects ServerProfileOverrides rows through their
                    // nullable ServerGroupId, not ServerGroupProfileOverrides rows. Those have no
                    // collection on the group.
                    b.Navigation("GroupProfileOverrides");

                    b.Navigation("Servers");
                });

            modelBuilder.Entity("PelleZa.Data.Entities.SteamAccount", b =>
                {
                    // These three collections are all deleted with their account by cascade, and
                    // SteamAccountProfiles holds at most one row because of its unique index.
                    b.Navigation("ServerGroupProfileOverrides");

                    b.Navigation("ServerProfileOverrides");

                    b.Navigation("SteamAccountProfiles");
                });
#pragma warning restore 612, 618
        }
    }
}
