/*
 * Holds channel tokens in a JSON file under local application data and returns them with a null
 * default entry first. ReadTokens loads the file once into the _tokens cache, and all later reads
 * and adds use that cache, so changes made to the file from outside go unseen. Adding trims,
 * validates and de-duplicates a token, then WriteTokens saves the whole list and refreshes the
 * cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services;

/// <summary>
/// Single source of truth for channel tokens.
/// Reads from a client-local file. Always includes a null
/// base token (no -channel arg) for the default account.
/// </summary>
public class ChannelConfigService
{
    private const string ChannelsFileName = "channels.json";
    private const int MaxTokenLength = 128;

    // Alphanumeric, underscore, dash, dot. No spaces, no slashes, no shell metachars.
    private static readonly Regex TokenPattern = new(@"^[A-Za-z0-9._-]+$", RegexOptions.Compiled);

    private readonly string _channelsFilePath;
    private readonly ILogger<ChannelConfigService> _logger;
    private List<string>? _tokens;

    public ChannelConfigService(ILogger<ChannelConfigService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MineVo", "PelleZa");
        _channelsFilePath = Path.Combine(baseDir, ChannelsFileName);
    }

    /// <summary>
    /// Token list with null (no -channel arg) at index 0 for the default account,
    /// followed by configured channel tokens.
    /// </summary>
    public IReadOnlyList<string?> GetChannelTokens()
    {
        var configured = ReadTokens();
        var list = new List<string?>();
        // Index 0 is always null, so callers can run the default account without a channel
        // argument; configured tokens follow in file order.
        list.Add(null);
        foreach (var t in configured)
        {
            // Blank entries from a hand-edited file are skipped and the others trimmed, so ["a", "
            // ", " b "] yields [null, "a", "b"].
            if (!string.IsNullOrWhiteSpace(t))
            {
                list.Add(t.Trim());
            }
        }
        return list;
    }

    /// <summary>
    /// Add a token to the local channels file. Validates format. No-op if already present
    /// or invalid.
    /// </summary>
    public void AddChannelToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        var trimmed = token.Trim();
        if (!IsValidToken(trimmed, out _))
        {
            _logger.LogWarning("Rejected invalid channel token");
            return;
        }

        var current = new List<string>(ReadTokens());
        // The comparison is case-sensitive, so "Main" and "main" are kept as separate tokens.
        if (current.Contains(trimmed))
        {
            _logger.LogDebug("Channel token already present");
            return;
        }

        current.Add(trimmed);
        WriteTokens(current);
        _logger.LogInformation("Added channel token (list now has {Count} tokens)", current.Count);
    }

    internal static bool IsValidToken(string token, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(token))
        {
            error = "Token is empty";
            return false;
        }
        // Checks run in order, so an overlong token reports its length even if it also has bad
        // characters; "chan.1" passes, and "a b" fails the pattern.
        if (token.Length > MaxTokenLength)
        {
            error = "Token too long";
            return false;
        }
        if (!TokenPattern.IsMatch(token))
        {
            error = "Token contains invalid characters";
            return false;
        }
        return true;
    }

    private List<string> ReadTokens()
    {
        if (_tokens != null)
        {
            return _tokens;
        }

        try
        {
            // A missing file, a JSON null document or a missing ChannelTokens array all yield an
            // empty list.
            if (File.Exists(_channelsFilePath))
            {
                var json = File.ReadAllText(_channelsFilePath);
                var parsed = JsonSerializer.Deserialize<ChannelsFileFormat>(json);
                _tokens = parsed?.ChannelTokens?.ToList() ?? new List<string>();
            }
            else
            {
                _tokens = new List<string>();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read channels file, using empty list");
            _tokens = new List<string>();
        }

        return _tokens;
    }

    private void WriteTokens(List<string> tokens)
    {
        try
        {
            var directory = Path.GetDirectoryName(_channelsFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                // Creates the application data folder on first save; CreateDirectory does nothing
                // if the folder already exists.
                Directory.CreateDirectory(directory);
            }

            var format = new ChannelsFileFormat { ChannelTokens = tokens };
            var opts = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(format, opts);
            File.WriteAllText(_channelsFilePath, json);
            // The cache is refreshed only after the file write succeeds, and it holds a copy, so
            // the caller's list is not shared.
            _tokens = new List<string>(tokens);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write channels file");
            // Rethrows after logging, so the caller of AddChannelToken sees the failure instead of
            // a silent no-op.
            throw;
        }
    }

    /// <summary>
    /// Shape of channels.json: an object with a single ChannelTokens string array.
    /// </summary>
    private class ChannelsFileFormat
    {
        public List<string> ChannelTokens { get; set; } = new();
    }
}
