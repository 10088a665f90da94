/*
 * Holds the per-mod launch entry and the rules for the player's imported launch options. The raw
 * line is split into arguments with double-quote grouping, and flags the launcher sets itself are
 * removed. The remaining arguments with spaces are re-quoted, and everything left is joined and
 * capped at MaxLength. QuoteIfNeeded restores the quotes that Tokenize strips, so the joined
 * result splits back into the same arguments.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;

namespace PelleZa.Services.Launcher;

/// <summary>
/// A workshop mod, or a local one when LocalModPath is set; the optional fields default to null.
/// </summary>
public record LaunchModEntry(
    long WorkshopId,
    string? LocalModPath = null,
    string? DisplayName = null)
{
    /// <summary>
    /// An empty string counts the same as null, so such an entry is not local.
    /// </summary>
    public bool IsLocal => !string.IsNullOrEmpty(LocalModPath);
}

/// <summary>
/// Parsing and safety rules for the player's saved DayZ launch options.
/// </summary>
public static class LaunchArguments
{
    /// <summary>Longest argument string kept from an import.</summary>
    public const int MaxLength = 2048;

    /// <summary>Flags the launcher builds itself. A second pasted copy would corrupt the command line.</summary>
    private static readonly HashSet<string> LauncherOwned = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "-connect", "-port", "-password", "-mod", "-profiles", "-name", "-exe",
        "-config", "-cfg", "-init", "-server", "-bepath", "-dologs", "-adminlog", "-netlog",
    };

    /// <summary>
    /// Splits a raw argument line into its individual arguments, honouring double quotes so a quoted
    /// path with spaces - the usual way people write <c>-mod="C:\Program Files\..."</c> - stays as
    /// one argument instead of being split apart.
    /// </summary>
    public static IReadOnlyList<string> Tokenize(string? raw)
    {
        List<string> tokens = [];
        if (string.IsNullOrWhiteSpace(raw))
        {
            return tokens;
        }

        StringBuilder current = new();
        bool inQuotes = false;
        // Quotes toggle grouping and are themselves dropped, so -mod="C:\A B" -window gives
        // [-mod=C:\A B, -window]. An unclosed quote keeps everything after it in one argument, and
        // an empty quote pair adds nothing.
        foreach (char c in raw!)
        {
            if (c == '"')
            {
                inQuotes = !inQuotes;
                continue;
            }

            // Any whitespace outside quotes, including tabs and line breaks, ends the current
            // argument; runs of whitespace leave no empty arguments.
            if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (current.Length > 0)
                {
                    tokens.Add(current.ToString());
                }

                current.Clear();
                continue;
            }

            current.Append(c);
        }

        // The last argument has no whitespace after it, so it is added here.
        if (current.Length > 0)
        {
            tokens.Add(current.ToString());
        }

        return tokens;
    }

    /// <summary>
    /// Makes an imported argument string safe to launch with: launcher-owned flags are dropped, and
    /// the result is cut to <see cref="MaxLength"/>.
    /// </summary>
    public static string SanitiseImported(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        StringBuilder result = new();
        // Filter on the leading flag, so a launcher-owned flag typed with or without its value
        // (a bare "-connect" as well as "-connect=...") is dropped.
        foreach (string token in Tokenize(raw).Where(t => !IsLauncherOwned(t)).Select(QuoteIfNeeded))
        {
            // Adds tokens in order while the joined length stays at most MaxLength, counting one
            // separating space for all but the first. The loop stops at the first token that would
            // pass the limit, so shorter tokens after it are dropped too: with 2040 characters
            // kept, an 8-character token needs 2040 + 1 + 8 = 2049 and ends the loop.
            int separatorCost = result.Length > 0 ? 1 : 0;
            if (result.Length + separatorCost + token.Length > MaxLength)
            {
                break;
            }

            if (result.Length > 0)
            {
                result.Append(' ');
            }

            result.Append(token);
        }

        return result.ToString();
    }

    public static bool IsLauncherOwned(string token)
    {
        // Compares only the text before the first "=", exactly and case-insensitively: -MOD=@A and
        // a bare -mod are owned, -modded is not.
        int equal = token.IndexOf('=');
        string flag = equal >= 0 ? token[..equal] : token;
        return LauncherOwned.Contains(flag);
    }

    // Re-wraps a token that has a space inside it, so the joined string still tokenises into the
    // same single argument after Tokenize stripped its quotes.
    private static string QuoteIfNeeded(string token)
    {
        // Only a space triggers re-quoting; any quotes the token had were already removed by
        // Tokenize.
        return token.Contains(' ') ? $"\"{token}\"" : token;
    }
}
