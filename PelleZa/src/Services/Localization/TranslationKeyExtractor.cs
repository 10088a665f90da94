/*
 * Scans XAML and C# source text with regular expressions for human-readable strings and turns each
 * one into a key of the form Component_Context_NormalizedText. Both extract methods follow the
 * same path. They match candidate literals and drop ones that look like bindings, identifiers,
 * paths or URLs. They then infer a context word from up to 200 characters on either side, build a
 * key, and record the first occurrence per key with its line number. DetectDuplicates takes merged
 * results and decides whether repeated text shares one key or keeps separate ones. Generated keys
 * are cached in an instance-level map that persists across every call on the same extractor.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelleZa.Services.Localization;

/// <summary>
/// Extracts and analyzes translation keys from XAML and C# files
/// </summary>
public class TranslationKeyExtractor : ITranslationKeyExtractor
{
    private readonly ILogger<TranslationKeyExtractor> _logger;
    private readonly Dictionary<string, List<StringContext>> _stringContexts = new();
    /// <summary>
    /// Maps each generated base key to itself. It is shared by all extraction and
    /// duplicate-detection calls, so it only grows for the lifetime of the instance.
    /// </summary>
    private readonly Dictionary<string, string> _keyMapping = new();

    public TranslationKeyExtractor(ILogger<TranslationKeyExtractor> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Extracts translation strings from XAML content
    /// </summary>
    public Dictionary<string, StringContext> ExtractStringsFromXaml(string xamlContent, string fileName)
    {
        var result = new Dictionary<string, StringContext>();

        try
        {
            // Find Content, Header, Text, Title, ToolTip attributes
            var pattern = @"(?:Content|Header|Text|Title|ToolTip|Label)\s*=\s*[""']([^""']+)[""']";
            // The opening and closing quote may be either kind, and values containing any quote
            // character are not captured. IgnoreCase also admits lowercase attribute names such as
            // "text".
            var matches = Regex.Matches(xamlContent, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);

            foreach (Match match in matches)
            {
                var text = match.Groups[1].Value;
                if (string.IsNullOrWhiteSpace(text) || IsResourceReference(text))
                    continue;

                var context = DetermineContext(fileName, match.Index, xamlContent);
                var key = GenerateKey(text, context);

                // When two attributes in one file produce the same key, only the earliest is kept
                // and later ones are dropped.
                if (!result.ContainsKey(key))
                {
                    result[key] = new StringContext
                    {
                        OriginalText = text,
                        Component = context.Component,
                        Context = context.Context,
                        FileName = fileName,
                        LineNumber = GetLineNumber(xamlContent, match.Index)
                    };
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to extract strings from XAML file: {FileName}", fileName);
        }

        return result;
    }

    /// <summary>
    /// Extracts translation strings from C# content
    /// </summary>
    public Dictionary<string, StringContext> ExtractStringsFromCSharp(string csharpContent, string fileName)
    {
        var result = new Dictionary<string, StringContext>();

        try
        {
            // Find string literals in MessageBox.Show, debug output, and UI text
            var pattern = @"(?<!//.*?)(?<!\/\*.*?\*\/)[""']([^""']{3,})[""']";
            // Matches any quoted run of three or more non-quote characters, single-quoted runs
            // included. The negative lookbehinds reject a quote preceded by "//" on the same line,
            // since "." does not cross line breaks.
            var matches = Regex.Matches(csharpContent, pattern, RegexOptions.Multiline);

            foreach (Match match in matches)
            {
                var text = match.Groups[1].Value;
                // IsNullOrWhiteSpace runs first, which guarantees IsCodeIdentifier can read
                // value[0]. Any text containing a colon, slash or backslash is skipped by
                // IsPathOrUrl, so "Error: file not found" is never extracted.
                if (string.IsNullOrWhiteSpace(text) || IsResourceReference(text) || IsCodeIdentifier(text) || IsPathOrUrl(text))
                    continue;

                var context = DetermineContext(fileName, match.Index, csharpContent);
                var key = GenerateKey(text, context);

                if (!result.ContainsKey(key))
                {
                    result[key] = new StringContext
                    {
                        OriginalText = text,
                        Component = context.Component,
                        Context = context.Context,
                        FileName = fileName,
                        LineNumber = GetLineNumber(csharpContent, match.Index)
                    };
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to extract strings from C# file: {FileName}", fileName);
        }

        return result;
    }

    /// <summary>
    /// Detects duplicate strings and groups them by context
    /// </summary>
    public Dictionary<string, List<StringContext>> DetectDuplicates(Dictionary<string, StringContext> allStrings)
    {
        var duplicates = new Dictionary<string, List<StringContext>>();
        // Grouping ignores case, so "Save" and "SAVE" count as the same text. Only groups with two
        // or more entries are examined, so strings seen once never appear in the result.
        var grouped = allStrings.Values.GroupBy(s => s.OriginalText, StringComparer.OrdinalIgnoreCase)
                                      .Where(g => g.Count() > 1);

        foreach (var group in grouped)
        {
            var contexts = group.ToList();
            var firstContext = contexts[0];

            // Check if all occurrences have same or similar context
            var isSameComponent = contexts.All(c => c.Component == firstContext.Component);
            // Contexts count as similar when they are equal or when one is a prefix of the other;
            // an empty Context is a prefix of every context.
            var isSimilarContext = contexts.All(c => 
                c.Context == firstContext.Context ||
                c.Context.StartsWith(firstContext.Context) ||
                firstContext.Context.StartsWith(c.Context));

            // Example: "OK" found twice in MainWindow, both times with context Button, yields one
            // entry "MainWindow_Button_Ok" listing both occurrences. If one were Button and the
            // other Common, each would get its own key.
            if (isSameComponent && isSimilarContext)
            {
                var key = GenerateKey(firstContext.OriginalText, firstContext);
                duplicates[key] = contexts;
            }
            else
            {
                // Different contexts - split into separate keys
                foreach (var context in contexts)
                {
                    // Entries that share component and context regenerate the same key through the
                    // cache and are appended to one list, so a split group can still merge
                    // partially.
                    var key = GenerateKey(context.OriginalText, context);
                    if (!duplicates.ContainsKey(key))
                    {
                        duplicates[key] = new List<StringContext> { context };
                    }
                    else
                    {
                        duplicates[key].Add(context);
                    }
                }
            }
        }

        return duplicates;
    }

    private (string Component, string Context) DetermineContext(string fileName, int position, string content)
    {
        var component = Path.GetFileNameWithoutExtension(fileName);
        // Takes up to 200 characters before the match: at position 50 this is Substring(0, 50),
        // and at position 500 it is Substring(300, 200). The after window starts at the match
        // itself, so the matched attribute name also counts.
        var beforeText = content.Substring(Math.Max(0, position - 200), Math.Min(200, position));
        var afterText = content.Substring(position, Math.Min(200, content.Length - position));

        // Determine context based on surrounding code
        var context = "Common";
        // Checks run in a fixed priority and the first hit wins, so a window containing both
        // "Button" and "Error" is classified as Button. Comparisons are case-sensitive substring
        // tests, so "LabelText" counts as Label.
        if (beforeText.Contains("Button") || afterText.Contains("Button"))
            context = "Button";
        else if (beforeText.Contains("Label") || afterText.Contains("Label"))
            context = "Label";
        else if (beforeText.Contains("Dialog") || afterText.Contains("Dialog"))
            context = "Dialog";
        else if (beforeText.Contains("Menu") || afterText.Contains("Menu"))
            context = "Menu";
        else if (beforeText.Contains("ToolTip") || afterText.Contains("ToolTip"))
            context = "ToolTip";
        else if (beforeText.Contains("Title") || afterText.Contains("Title"))
            context = "Title";
        else if (beforeText.Contains("Message") || afterText.Contains("Message"))
            context = "Message";
        else if (beforeText.Contains("Error") || afterText.Contains("Error"))
            context = "Error";

        return (component, context);
    }

    private string GenerateKey(string text, StringContext context)
    {
        // Example: text "Save file!" in MainWindow.xaml with context Button gives
        // "MainWindow_Button_SaveFile".
        var baseKey = $"{context.Component}_{context.Context}_{NormalizeKey(text)}";
        
        // Ensure uniqueness
        if (_keyMapping.TryGetValue(baseKey, out var existingKey))
            return existingKey;

        _keyMapping[baseKey] = baseKey;
        return baseKey;
    }

    private string GenerateKey(string text, (string Component, string Context) context)
    {
        // Wraps the tuple in a temporary StringContext so that both overloads share the one cache.
        return GenerateKey(text, new StringContext
        {
            Component = context.Component,
            Context = context.Context,
            OriginalText = text
        });
    }

    private string NormalizeKey(string text)
    {
        // Remove special characters and normalize to PascalCase
        var cleaned = Regex.Replace(text, @"[^a-zA-Z0-9\s]", string.Empty);
        // Only spaces split words, so tabs or newlines remain inside a word. Example: "hello
        // WORLD" becomes "HelloWorld".
        var words = cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var normalized = string.Join("", words.Select(w => char.ToUpperInvariant(w[0]) + (w.Length > 1 ? w.Substring(1).ToLowerInvariant() : string.Empty)));

        // Limit key length
        if (normalized.Length > 50)
            normalized = normalized.Substring(0, 50);

        return normalized;
    }

    private bool IsResourceReference(string value)
    {
        // A leading "{" catches XAML markup extensions such as bindings; any text containing
        // "Resource" anywhere is also skipped.
        return value.StartsWith("{") || value.StartsWith("$") || value.Contains("Resource");
    }

    private bool IsCodeIdentifier(string value)
    {
        // Likely a variable name or method name
        return value.Length < 20 && !value.Contains(" ") && (char.IsUpper(value[0]) || char.IsLower(value[0])) &&
               value.All(c => char.IsLetterOrDigit(c) || c == '_');
    }

    private bool IsPathOrUrl(string value)
    {
        return value.Contains("\\") || value.Contains("/") || value.StartsWith("http") || value.Contains(":");
    }

    private int GetLineNumber(string content, int position)
    {
        return content.Substring(0, position).Split('\n').Length;
    }
}

public class StringContext
{
    public string OriginalText { get; set; } = string.Empty;
    public string Component { get; set; } = string.Empty;
    public string Context { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public int LineNumber { get; set; }
}
