using Microsoft.Extensions.Logging;
using PelleZa.Data.Entities;
using PelleZa.Services.Contracts;

namespace PelleZa.Services;

/// <summary>
/// Exporter for Server entities.
/// Uses ServerImportExportService for sanitized export (excludes machine-specific configuration).
/// </summary>
public class ServerExporter : IProfileExporter<Server>
{
    private readonly ServerImportExportService _serverImportExportService;
    private readonly ILogger<ServerExporter> _logger;

    public string ExportType => "Server";

    public ServerExporter(
        ServerImportExportService serverImportExportService,
        ILogger<ServerExporter> logger)
    {
        _serverImportExportService = serverImportExportService ?? throw new ArgumentNullException(nameof(serverImportExportService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// options is ignored; only the fields that identify the connection are exported.
    /// </summary>
    public Task<ExportData> PrepareExportAsync(Server source, ExportOptions? options = null)
    {
        // Create export DTO with only connection identifiers (no machine-specific config)
        var exportData = new ServerExportData
        {
            IpAddress = source.IpAddress,
            GamePort = source.GamePort,
            QueryPort = source.QueryPort,
            Password = !string.IsNullOrEmpty(source.Password) ? source.Password : null, // Preserve if present
            DayZVersionType = source.DayZVersionType.ToString()
        };

        return Task.FromResult(new ExportData
        {
            Type = ExportType,
            Version = "1.0",
            Data = exportData
        });
    }

    public Task<string> GenerateJsonAsync(ExportData data)
    {
        // Only ExportData built by PrepareExportAsync (or holding a ServerExportData) is accepted.
        if (data.Data is not ServerExportData serverData)
        {
            throw new InvalidOperationException("Invalid export data type");
        }

        // Convert DayZVersionType string back to enum
        var versionType = Enum.TryParse<Data.Entities.DayZVersionType>(serverData.DayZVersionType, true, out var parsedVersion)
            ? parsedVersion
            : Data.Entities.DayZVersionType.Retail;

        // Use existing method which creates the correct format
        // Password is already in serverData for servers file manager scenarios
        var json = _serverImportExportService.CreateServerExportJson(
            serverData.IpAddress,
            serverData.GamePort,
            serverData.QueryPort,
            serverData.Password,
            versionType);

        return Task.FromResult(json);
    }
}

/// <summary>
/// Export data structure for Server entities.
/// Contains only connection identifiers (no machine-specific configuration).
/// </summary>
public class ServerExportData
{
    public string IpAddress { get; set; } = string.Empty;
    public int GamePort { get; set; }
    public int QueryPort { get; set; }
    public string? Password { get; set; }
    public string DayZVersionType { get; set; } = "Retail";
}
