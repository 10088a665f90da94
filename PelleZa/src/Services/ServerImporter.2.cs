/*
 * Turns the data section of a server export into a stored server record. ParseImportDataAsync
 * decodes the fields through ServerImportExportService and returns an unsaved Server together with
 * a ServerImportAdditionalData holding the same values. CheckForDuplicatesAsync and ImportAsync
 * read only that additional data. A server is matched by IP address and game port. ImportAsync
 * either updates the matching row or adds a new server through ServerManagementService and then
 * writes the password in a second database call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Database;
using PelleZa.Services.Contracts;

namespace PelleZa.Services;

/// <summary>
/// Importer for Server profiles.
/// </summary>
public class ServerImporter : IProfileImporter<Server>
{
    private readonly ServerManagementService _serverManagementService;
    private readonly ServerImportExportService _serverImportExportService;
    /// <summary>
    /// Every lookup and save in this class is a separate ExecuteAsync call on this runner, each
    /// given its own delegate.
    /// </summary>
    private readonly IDatabaseContextRunner _databaseRunner;
    private readonly ILogger<ServerImporter> _logger;

    /// <summary>
    /// Matches the "Server" type string that CreateServerExportJson writes, so export files of this
    /// kind are routed here.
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
    /// Runs synchronously and returns a completed task. Missing fields have already been defaulted
    /// by ParseServerImportData: empty IP, game port 2302, query port 2303, Retail version. Any
    /// password has already been Base64-decoded.
    /// </summary>
    public Task<ImportResult<Server>> ParseImportDataAsync(JsonElement data, string version)
    {
        var (ipAddress, gamePort, queryPort, password, dayZVersionType) = _serverImportExportService.ParseServerImportData(data);

        // Create a temporary Server object for the importer
        var server = new Server
        {
            IpAddress = ipAddress,
            GamePort = gamePort,
            QueryPort = queryPort,
            Password = password ?? string.Empty,
            DayZVersionType = dayZVersionType,
            Name = ipAddress, // Temporary - will be updated on connect
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            LastQueriedAt = DateTime.UtcNow
        };

        // AdditionalData keeps a missing password as null, while Profile.Password uses an empty
        // string; the later import steps use the null form to decide whether a password is
        // written.
        return Task.FromResult(new ImportResult<Server>
        {
            Profile = server,
            AdditionalData = new ServerImportAdditionalData
            {
                IpAddress = ipAddress,
                GamePort = gamePort,
                QueryPort = queryPort,
                Password = password,
                DayZVersionType = dayZVersionType
            },
            SourceVersion = version
        });
    }

    public async Task<DuplicateCheckResult<Server>> CheckForDuplicatesAsync(
        Server server,
        ImportContext context)
    {
        // Without the server-specific data there is no IP and port to match, so the import is
        // reported as new.
        if (context.AdditionalData is not ServerImportAdditionalData additionalData)
        {
            return new DuplicateCheckResult<Server>
            {
                IsDuplicate = false,
                IsIdentical = false
            };
        }

        // The row is only read and returned to the caller, so it is loaded without change
        // tracking. Only IP and game port form the match key.
        var existingServer = await _databaseRunner.ExecuteAsync<Server?>(async db =>
        {
            return await db.Servers.AsNoTracking()
                .FirstOrDefaultAsync(s => 
                    s.IpAddress == additionalData.IpAddress && 
                    s.GamePort == additionalData.GamePort);
        });

        if (existingServer == null)
        {
            return new DuplicateCheckResult<Server>
            {
                IsDuplicate = false,
                IsIdentical = false
            };
        }

        var isIdentical = 
            existingServer.IpAddress == additionalData.IpAddress &&
            existingServer.GamePort == additionalData.GamePort &&
            existingServer.QueryPort == additionalData.QueryPort &&
            existingServer.DayZVersionType == additionalData.DayZVersionType;

        return new DuplicateCheckResult<Server>
        {
            IsDuplicate = true,
            IsIdentical = isIdentical,
            ExistingProfile = existingServer,
            Message = isIdentical
                ? "This server already exists with identical configuration."
                : $"A server at '{additionalData.IpAddress}:{additionalData.GamePort}' already exists with different configuration."
        };
    }

    public async Task<Server> ImportAsync(
        ImportResult<Server> importData,
        ImportOptions options)
    {
        // The as-cast yields null for any other additional-data type, which the next check turns
        // into an exception.
        var additionalData = importData.AdditionalData as ServerImportAdditionalData;

        if (additionalData == null)
        {
            throw new InvalidOperationException("Invalid import data");
        }

        _logger.LogInformation("Starting import for server {IpAddress}:{GamePort} (Version: {DayZVersionType})",
            additionalData.IpAddress, additionalData.GamePort, additionalData.DayZVersionType);

        // If updateIfExists is true, update the existing server instead of creating a new one
        Server? createdServer;
        // Update path: the row is loaded with tracking and its fields are changed in place; no new
        // server is created.
        if (options.UpdateIfExists)
        {
            var existingServer = await _databaseRunner.ExecuteAsync<Server?>(async db =>
            {
                return await db.Servers
                    .FirstOrDefaultAsync(s => 
                        s.IpAddress == additionalData.IpAddress && 
                        s.GamePort == additionalData.GamePort);
            });

            // An update was requested, but no row has this IP and game port.
            if (existingServer == null)
            {
                throw new InvalidOperationException("Server to update not found");
            }

            // Update server properties
            existingServer.QueryPort = additionalData.QueryPort;
            existingServer.DayZVersionType = additionalData.DayZVersionType;
            // An import without a password keeps the stored password instead of clearing it.
            if (!string.IsNullOrEmpty(additionalData.Password))
            {
                existingServer.Password = additionalData.Password;
            }
            existingServer.UpdatedAt = DateTime.UtcNow;

            // Update in database
            await _databaseRunner.ExecuteAsync(async db =>
            {
                // Update marks the loaded entity as modified in this call's context, so
                // SaveChangesAsync writes its changed fields.
                db.Servers.Update(existingServer);
                await db.SaveChangesAsync();
            });

            createdServer = existingServer;
            _logger.LogInformation("Updated existing server {IpAddress}:{GamePort}",
                additionalData.IpAddress, additionalData.GamePort);
        }
        else
        {
            // Add the server to the management service
            createdServer = await _serverManagementService.AddServerAsync(
                additionalData.IpAddress,
                additionalData.GamePort,
                additionalData.QueryPort,
                string.Empty, // Name will be queried on connect
                onlyUpdatePinnedPlayers: true,
                additionalData.DayZVersionType);

            // A null result from AddServerAsync is treated as a failed add.
            if (createdServer == null)
            {
                throw new InvalidOperationException("Failed to add server. It may already exist.");
            }

            // If password is provided, we need to set it (it's stored in Server.Password entity property)
            if (!string.IsNullOrEmpty(additionalData.Password))
            {
                // AddServerAsync takes no password, so the new row is looked up again by its Id
                // and the password is saved separately.
                await _databaseRunner.ExecuteAsync(async db =>
                {
                    var serverEntity = await db.Servers
                        .FirstOrDefaultAsync(s => s.Id == createdServer.Id);
                    if (serverEntity != null)
                    {
                        serverEntity.Password = additionalData.Password;
                        serverEntity.UpdatedAt = DateTime.UtcNow;
                        await db.SaveChangesAsync();
                    }
                });
                // Keep the returned instance in sync with the stored password
                createdServer.Password = additionalData.Password;
            }

            _logger.LogInformation("Successfully imported server {IpAddress}:{GamePort} with ID {ServerId}",
                additionalData.IpAddress, additionalData.GamePort, createdServer.Id);
        }

        // The update branch sets createdServer from a non-null row, and the add branch throws on
        // null.
        return createdServer ?? throw new InvalidOperationException("Server import completed without creating a server instance.");
    }
}

/// <summary>
/// Additional data for server imports.
/// </summary>
public class ServerImportAdditionalData
{
    public string IpAddress { get; set; } = string.Empty;
    public int GamePort { get; set; }
    public int QueryPort { get; set; }
    /// <summary>
    /// Null means the export carried no password: an update then leaves the stored password
    /// unchanged, and a new server gets none written.
    /// </summary>
    public string? Password { get; set; }
    public DayZVersionType DayZVersionType { get; set; }
}
