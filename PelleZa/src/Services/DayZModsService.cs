using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services;

/// <summary>
/// Reads mod IDs from a server's rules dictionary.
/// </summary>
public class DayZModsService
{
    private readonly ILogger<DayZModsService> _logger;
    private const string DayZGameDataRule = "sv_servergamedata";

    public DayZModsService(ILogger<DayZModsService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Parses mod IDs from server Rules data.
    /// </summary>
    public List<long> ParseModsFromRules(Dictionary<string, string> rules)
    {
        if (!rules.TryGetValue(DayZGameDataRule, out var gameData) || string.IsNullOrEmpty(gameData))
        {
            _logger.LogInformation("Server rules do not contain the '{RuleName}' key. No mods to parse.", DayZGameDataRule);
            return new List<long>();
        }

        try
        {
            // Extract all sequences of digits from the gamedata string.
            // This is a robust way to find all mod IDs in formats like "1@1234,5678;2@9012".
            var modIdMatches = Regex.Split(gameData, @"\D+");
            
            // Parse the matches, filter out invalid entries (like empty strings or small numbers),
            // and ensure we only have unique IDs.
            // Small numbers such as version prefixes like "1@" are filtered out
            var modIds = modIdMatches
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(long.Parse)
                .Where(id => id > 100000)
                .Distinct()
                .ToList();

            _logger.LogInformation("Parsed {ModCount} potential mod IDs from server rules.", modIds.Count);
            return modIds;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse mod data from rule string: {GameData}", gameData);
            return new List<long>();
        }
    }

}
