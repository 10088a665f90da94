/*
 * Turns one saved server into shareable JSON in two steps. PrepareExportAsync copies the server's
 * connection, group and reboot settings into a ServerExportRecord and wraps it in ExportData of
 * type "Server" and version "3". GenerateJsonAsync then takes that ExportData back and hands the
 * record to ServerImportExportService for serialization. The calls must come in that order with
 * the same object, because GenerateJsonAsync accepts only a ServerExportRecord payload. Both
 * methods finish synchronously and return completed tasks.
 */
using PelleZa.Data.Entities;
using PelleZa.Services.Contracts;

namespace PelleZa.Services;

public class ServerExporter(
    ServerImportExportService serverImportExportService,
    Microsoft.Extensions.Logging.ILogger<ServerExporter> logger)
    : IProfileExporter<Server>
{
    private readonly ServerImportExportService _serverImportExportService = serverImportExportService ?? throw new ArgumentNullException(nameof(serverImportExportService));
    private readonly Microsoft.Extensions.Logging.ILogger<ServerExporter> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    public string ExportType => "Server";

    /// <summary>
    /// Blank optional texts become null: Password uses IsNullOrEmpty, so a password of spaces is
    /// kept, while the website and invite use IsNullOrWhiteSpace. The group is exported by name
    /// only and is null when the Group navigation is null.
    /// </summary>
    public Task<ExportData> PrepareExportAsync(Server source, ExportOptions? options = null)
    {
        var record = new ServerExportRecord
        {
            Name = source.Name,
            IpAddress = source.IpAddress,
            GamePort = source.GamePort,
            QueryPort = source.QueryPort,
            Password = string.IsNullOrEmpty(source.Password) ? null : source.Password,
            DayZVersionType = source.DayZVersionType,
            WebsiteUrl = string.IsNullOrWhiteSpace(source.WebsiteUrl) ? null : source.WebsiteUrl,
            DiscordInvite = string.IsNullOrWhiteSpace(source.DiscordInvite) ? null : source.DiscordInvite,
            GroupName = source.Group?.GroupName,
            LastRebootAt = source.LastRebootAt,
            RebootIntervalMinutes = source.RebootIntervalMinutes,
            RebootBaseTimeLocal = source.RebootBaseTimeLocal,
            ShowRebootAsCountdown = source.ShowRebootAsCountdown
        };

        var data = new ExportData
        {
            Type = ExportType,
            Version = "3",
            Data = record
        };
        return Task.FromResult(data);
    }

    public Task<string> GenerateJsonAsync(ExportData data)
    {
        // Any other payload type, including a null Data, throws InvalidOperationException.
        if (data.Data is not ServerExportRecord record)
        {
            throw new InvalidOperationException("Invalid export data type");
        }

        var json = _serverImportExportService.CreateServerExportJson(record);
        return Task.FromResult(json);
    }
}

/// <summary>
/// Server export data structure. Exports server configuration only.
/// </summary>
public sealed class ServerExportRecord
{
    public string? Name { get; set; }
    public string IpAddress { get; set; } = string.Empty;
    /// <summary>
    /// The 2302 and 2303 defaults apply only when a record is built or read without ports;
    /// PrepareExportAsync always copies the server's own ports.
    /// </summary>
    public int GamePort { get; set; } = 2302;
    public int QueryPort { get; set; } = 2303;
    public string? Password { get; set; }
    public DayZVersionType DayZVersionType { get; set; }
    public string? WebsiteUrl { get; set; }
    public string? DiscordInvite { get; set; }
    public string? GroupName { get; set; }
    public DateTime? LastRebootAt { get; set; }
    public int? RebootIntervalMinutes { get; set; }
    public string? RebootBaseTimeLocal { get; set; }
    public bool ShowRebootAsCountdown { get; set; }
}

/// <summary>
/// Server export data structure with the version type as text.
/// </summary>
public class ServerExportData
{
    public string IpAddress { get; set; } = string.Empty;
    public int GamePort { get; set; }
    public int QueryPort { get; set; }
    public string? Password { get; set; }
    /// <summary>
    /// Holds the version type as text, defaulting to "Retail", whereas ServerExportRecord uses the
    /// DayZVersionType enum.
    /// </summary>
    public string DayZVersionType { get; set; } = "Retail";
}
