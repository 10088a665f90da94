/*
 * Finds and parses Steam's per-game workshop .acf manifest into sets of workshop ids.
 * ReadForContentDirectory derives the manifest path from a content folder and hands it to Read.
 * Read turns a missing or unreadable file into null and otherwise calls Parse. Parse is a line
 * scanner, not a full key-value parser: header lines switch a section state, and only id-shaped
 * lines inside a tracked section are kept.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services.Steam;

public sealed record WorkshopManifest(IReadOnlySet<ulong> Subscribed, IReadOnlySet<ulong> Installed);

/// <summary>
/// Reads Steam's workshop manifest for DayZ - appworkshop_221100.acf.
///
/// Item ids are collected from two sections: WorkshopItemsInstalled and WorkshopItemDetails.
/// WorkshopItemsPendingUpdate is not tracked.
/// </summary>
public sealed class SteamWorkshopManifest
{
    private const int DayZAppId = 221100;

    private readonly ILogger<SteamWorkshopManifest> _logger;

    public SteamWorkshopManifest(ILogger<SteamWorkshopManifest> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns null when the path has fewer than two parent levels. For example, "C:\x" goes to
    /// "C:\" and then to null.
    /// </summary>
    public WorkshopManifest? ReadForContentDirectory(string workshopContentDirectory)
    {
        // content/221100 -> content -> workshop, where the .acf lives
        var steamappsCommon = Path.GetDirectoryName(Path.GetDirectoryName(workshopContentDirectory));
        if (string.IsNullOrEmpty(steamappsCommon))
        {
            return null;
        }

        var acf = Path.Combine(steamappsCommon, $"appworkshop_{DayZAppId}.acf");
        return Read(acf);
    }

    public WorkshopManifest? Read(string acfPath)
    {
        if (!File.Exists(acfPath))
        {
            _logger.LogWarning("Steam workshop manifest not found: {Path}", acfPath);
            return null;
        }

        // Any exception from reading or parsing also yields null, so callers see the same result
        // as for a missing file. Only the log entry differs.
        try
        {
            return Parse(File.ReadAllLines(acfPath));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not read Steam workshop manifest {Path}", acfPath);
            return null;
        }
    }

    /// <summary>
    /// It takes lines rather than a path, so it needs no file on disk.
    /// </summary>
    internal static WorkshopManifest Parse(IEnumerable<string> lines)
    {
        var installed = new HashSet<ulong>();
        var details = new HashSet<ulong>();

        // 0 = elsewhere, 1 = WorkshopItemsInstalled, 2 = WorkshopItemDetails
        var section = 0;

        // Headers are found by substring anywhere in a line, and a section lasts until the next
        // recognised header line. Closing braces do not end it.
        foreach (var line in lines)
        {
            // The header checks come before the section == 0 skip, so they are seen in every
            // state. The continue keeps the header line itself from being tested as an id.
            if (line.Contains("\"WorkshopItemsInstalled\"", StringComparison.Ordinal))
            {
                section = 1;
                continue;
            }

            if (line.Contains("\"WorkshopItemDetails\"", StringComparison.Ordinal))
            {
                section = 2;
                continue;
            }

            // Setting the state to 0 makes every id under this section be ignored.
            if (line.Contains("\"WorkshopItemsPendingUpdate\"", StringComparison.Ordinal))
            {
                section = 0;
                continue;
            }

            if (section == 0)
            {
                continue;
            }

            // The pattern needs exactly two leading tabs and a lone quoted number. Trailing
            // whitespace, such as a stray \r, is allowed. For example, "\t\t\"123456\"" matches,
            // but a key-value line or a three-tab entry nested inside an item does not. TryParse
            // quietly drops digit runs too large for a ulong.
            var match = ItemId.Match(line);
            if (!match.Success || !ulong.TryParse(match.Groups[1].Value, out var id))
            {
                continue;
            }

            // The sets are HashSets, so an id repeated within a section is kept once.
            if (section == 1)
            {
                installed.Add(id);
            }
            else
            {
                details.Add(id);
            }
        }

        // The WorkshopItemDetails ids become Subscribed and the WorkshopItemsInstalled ids become
        // Installed.
        return new WorkshopManifest(details, installed);
    }

    // A workshop id is a quoted number alone on a line at exactly two tabs inside the section object.
    private static readonly Regex ItemId = new(@"^\t\t""(\d+)""\s*$", RegexOptions.Compiled);
}
