/*
 * Turns a parsed server export into a stored server in three steps that run in order.
 * ParseImportDataAsync builds an unsaved Server profile and a ServerImportAdditionalData holding
 * the connection fields and group name. CheckForDuplicatesAsync looks for a stored server with the
 * same IP address and game port. ImportAsync then either updates that row or adds a new server,
 * and hands the profile and group to ServerImportDetailsApplier for the remaining fields. Both
 * later steps depend on the additional-data object from parsing and do nothing useful without it.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Entities;
using PelleZa.Database;
using PelleZa.Services.Contracts;

namespace PelleZa.Services;

/// <summary>
/// Importer for server profiles.
/// </summary>
public class ServerImporter : IProfileImporter<Server>
{
    private readonly ServerManagementService _serverManagementService;
    private readonly ServerImportExportService _serverImportExportService;
    private readonly IDatabaseContextRunner _databaseRunner;
    private readonly ILogger<ServerImporter> _logger;

    /// <summary>
    /// Equals the type value that CreateServerExportJson writes into every server envelope.
    /// </summary>
    public string ImportType => "Server";

    public ServerImporter(
        ServerManagementService serverManagementService,
        ServerImportExportService serverImportExportService,
        IDatabaseContextRunner databaseRunner,
        ILogger<ServerImporter> logger)
    {
        _serverManagementService = serverManagementService ?? throw new ArgumentNullException(nameof(serverManagementService));
        _serverImportExportService = serverImportExportService ?? throw new ArgumentNullException(nameof(serverImportExportService));
        _databaseRunner = databaseRunner ?? throw new ArgumentNullException(nameof(databaseRunner));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Completes synchronously and saves nothing. ParseServerImportData decodes the JSON, and the
    /// result is split into a Server profile for detail application and an additional-data object
    /// for the duplicate check and the write.
    /// </summary>
    public Task<ImportResult<Server>> ParseImportDataAsync(JsonElement data, string version)
    {
        var serverData = _serverImportExportService.ParseServerImportData(data);

        // Missing optional text becomes an empty string. A blank name falls back to the IP
        // address, so an unnamed entry shows its address. All three timestamps get the same
        // current UTC time.
        var server = new Server
        {
            IpAddress = serverData.IpAddress,
            GamePort = serverData.GamePort,
            QueryPort = serverData.QueryPort,
            Password = serverData.Password ?? string.Empty,
            DayZVersionType = serverData.DayZVersionType,
            Name = !string.IsNullOrWhiteSpace(serverData.Name) ? serverData.Name : serverData.IpAddress,
            WebsiteUrl = serverData.WebsiteUrl ?? string.Empty,
            DiscordInvite = serverData.DiscordInvite ?? string.Empty,
            LastRebootAt = serverData.LastRebootAt,
            RebootIntervalMinutes = serverData.RebootIntervalMinutes,
            RebootBaseTimeLocal = serverData.RebootBaseTimeLocal,
            ShowRebootAsCountdown = serverData.ShowRebootAsCountdown,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            LastQueriedAt = DateTime.UtcNow
        };

        // Password is copied unchanged, so it stays null when the file had none; ImportAsync
        // treats null or empty as "keep the stored password".
        var additionalData = new ServerImportAdditionalData
        {
            IpAddress = serverData.IpAddress,
            GamePort = serverData.GamePort,
            QueryPort = serverData.QueryPort,
            Password = serverData.Password,
            DayZVersionType = serverData.DayZVersionType,
            GroupName = serverData.GroupName
        };

        return Task.FromResult(new ImportResult<Server>
        {
            Profile = server,
            AdditionalData = additionalData,
            SourceVersion = version
        });
    }

    /// <summary>
    /// The duplicate key is IP address plus game port, so two servers at one address with different
    /// game ports do not match.
    /// </summary>
    public async Task<DuplicateCheckResult<Server>> CheckForDuplicatesAsync(Server server, ImportContext context)
    {
        // Without server additional data there is nothing to match on, so the import counts as
        // new.
        if (context.AdditionalData is not ServerImportAdditionalData additionalData)
        {
            return new DuplicateCheckResult<Server> { IsDuplicate = false, IsIdentical = false };
        }

        var existing = await _databaseRunner.ExecuteAsync(async db =>
        {
            // AsNoTracking because the row is only compared and returned, never saved through this
            // context.
            return await db.Servers
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.IpAddress == additionalData.IpAddress && s.GamePort == additionalData.GamePort);
        });

        if (existing == null)
        {
            return new DuplicateCheckResult<Server> { IsDuplicate = false, IsIdentical = false };
        }

        // IP and game port already match through the query, so identity rests on query port and
        // version type. Password, name and links are not compared. For example, the same address
        // and ports with another version type gives a duplicate that is not identical.
        var isIdentical = existing.IpAddress == additionalData.IpAddress
                         && existing.GamePort == additionalData.GamePort
                         && existing.QueryPort == additionalData.QueryPort
                         && existing.DayZVersionType == additionalData.DayZVersionType;

        return new DuplicateCheckResult<Server>
        {
            IsDuplicate = true,
            IsIdentical = isIdentical,
            ExistingProfile = existing,
            Message = isIdentical
                ? "This server already exists with identical configuration."
                : $"A server at '{additionalData.IpAddress}:{additionalData.GamePort}' already exists with different configuration."
        };
    }

    /// <summary>
    /// options.UpdateIfExists picks the path: true updates the server found by IP and game port,
    /// which must exist; false adds a new server. Either way the saved row then receives the
    /// profile's remaining fields and group.
    /// </summary>
    public async Task<Server> ImportAsync(ImportResult<Server> importData, ImportOptions options)
    {
        if (importData.AdditionalData is not ServerImportAdditionalData additionalData)
        {
            throw new InvalidOperationException("Invalid import data");
        }

        _logger.LogInformation("Starting import for server {IpAddress}:{GamePort} (Version: {DayZVersionType})", 
            additionalData.IpAddress, additionalData.GamePort, additionalData.DayZVersionType);

        Server? created;
        if (options.UpdateIfExists)
        {
            var existingServer = await _databaseRunner.ExecuteAsync(async db =>
            {
                return await db.Servers.FirstOrDefaultAsync(s => 
                    s.IpAddress == additionalData.IpAddress && s.GamePort == additionalData.GamePort);
            });
            // The update path expects the earlier duplicate check to have found the row; if the
            // row is gone, the import fails rather than falling back to an add.
            if (existingServer == null)
            {
                throw new InvalidOperationException("Server to update not found");
            }

            // Only connection fields are overwritten here; an empty or missing imported password
            // keeps the stored one.
            existingServer.QueryPort = additionalData.QueryPort;
            existingServer.DayZVersionType = additionalData.DayZVersionType;
            if (!string.IsNullOrEmpty(additionalData.Password))
            {
                existingServer.Password = additionalData.Password;
            }
            existingServer.UpdatedAt = DateTime.UtcNow;

            // Update attaches the loaded entity to the context this call receives and marks it
            // modified, so SaveChangesAsync writes all its columns.
            await _databaseRunner.ExecuteAsync(async db =>
            {
                db.Servers.Update(existingServer);
                await db.SaveChangesAsync();
            });

            created = existingServer;
            _logger.LogInformation("Updated existing server {IpAddress}:{GamePort}", additionalData.IpAddress, additionalData.GamePort);
        }
        else
        {
            // No password is passed here; it is written afterwards, and only when the file carried
            // one.
            created = await _serverManagementService.AddServerAsync(
                additionalData.IpAddress,
                additionalData.GamePort,
                additionalData.QueryPort,
                string.Empty,
                true,
                additionalData.DayZVersionType);

            created = created ?? throw new InvalidOperationException("Failed to add server. It may already exist.");

            // Update password separately if provided
            if (!string.IsNullOrEmpty(additionalData.Password))
            {
                // The password is written to the row found by the new Id and also copied onto the
                // returned instance, so the caller sees the same value.
                await _databaseRunner.ExecuteAsync(async db =>
                {
                    var server = await db.Servers.FirstOrDefaultAsync(s => s.Id == created.Id);
                    if (server != null)
                    {
                        server.Password = additionalData.Password!;
                        server.UpdatedAt = DateTime.UtcNow;
                        await db.SaveChangesAsync();
                    }
                });
                created.Password = additionalData.Password;
            }

            _logger.LogInformation("Successfully imported server {IpAddress}:{GamePort} with ID {ServerId}", 
                additionalData.IpAddress, additionalData.GamePort, created.Id);
        }

        if (created is not null)
        {
            // Runs on both paths after the row has been saved, passing its Id with the imported
            // profile and group name.
            await ApplyImportedDetailsAsync(created, importData.Profile, additionalData.GroupName);
        }

        return created ?? throw new InvalidOperationException("Server import completed without creating a server instance.");
    }

    /// <summary>
    /// A null profile skips detail application; otherwise each call builds a new
    /// ServerImportDetailsApplier from the shared database runner and logger.
    /// </summary>
    private Task ApplyImportedDetailsAsync(Server created, Server? imported, string? groupName)
    {
        if (imported is null)
        {
            return Task.CompletedTask;
        }

        var applier = new ServerImportDetailsApplier(_databaseRunner, _logger);
        return applier.ApplyAsync(created.Id, imported, groupName);
    }
}

/// <summary>
/// Additional data for server imports.
/// </summary>
public class ServerImportAdditionalData
{
    /// <summary>
    /// Together with GamePort, forms the key that both the duplicate check and the update lookup
    /// search on.
    /// </summary>
    public string IpAddress { get; set; } = string.Empty;
    public int GamePort { get; set; }
    public int QueryPort { get; set; }
    public string? Password { get; set; }
    public DayZVersionType DayZVersionType { get; set; }
    /// <summary>
    /// The group name travels only here and reaches the database through ApplyImportedDetailsAsync.
    /// </summary>
    public string? GroupName { get; set; }
}
