/*
 * Finds Markdown help topics under the application's Resources/Help folder, trying the current
 * culture's folder first, then its two-letter language folder, then English. GetTopics turns each
 * numbered file into a HelpTopic with an order, id and title. GetTopicBody later reads the full
 * text from that topic's stored path. Both methods catch every failure, log it and return an empty
 * result rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using Microsoft.Extensions.Logging;
using PelleZa.Services.Localization;

namespace PelleZa.Services.Help
{
    /// <summary>
    /// One topic; FilePath points at the file from the chosen culture's folder, and Order comes
    /// from the numeric file-name prefix.
    /// </summary>
    public class HelpTopic
    {
        public required string Id { get; init; }
        public required string Title { get; init; }
        public required string FilePath { get; init; }
        public int Order { get; init; }
    }

    public class HelpContentService : IHelpContentService
    {
        private readonly ILocalizationService _localizationService;
        private readonly ILogger<HelpContentService> _logger;

        public HelpContentService(ILocalizationService localizationService, ILogger<HelpContentService> logger)
        {
            _localizationService = localizationService;
            _logger = logger;
        }

        private static string HelpRoot => Path.Combine(AppContext.BaseDirectory, "Resources", "Help");

        public IReadOnlyList<HelpTopic> GetTopics()
        {
            try
            {
                CultureInfo culture = _localizationService.CurrentCulture;

                // For culture de-DE this yields de-DE, then de, then en; empty names and repeats
                // are dropped, and folders that don't exist are skipped.
                IEnumerable<string> cultureDirectories = new[] { culture.Name, culture.TwoLetterISOLanguageName, "en" }
                    .Where(folder => !string.IsNullOrEmpty(folder))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(folder => Path.Combine(HelpRoot, folder))
                    .Where(Directory.Exists);

                var topics = new Dictionary<string, HelpTopic>(StringComparer.OrdinalIgnoreCase);

                foreach (string cultureDirectory in cultureDirectories)
                {
                    foreach (string file in Directory.EnumerateFiles(cultureDirectory, "*.md"))
                    {
                        string fileName = Path.GetFileNameWithoutExtension(file);
                        int dashIndex = fileName.IndexOf('-');
                        // Names must be a number, a dash and an id, so 02-getting-started gives
                        // order 2 and id getting-started; names with no dash, a leading dash or a
                        // non-numeric prefix are ignored.
                        if (dashIndex <= 0 || !int.TryParse(fileName.AsSpan(0, dashIndex), out int order))
                        {
                            continue;
                        }

                        string id = fileName[(dashIndex + 1)..];
                        // Folders are walked most specific first, so the localized topic is kept
                        // and any English file with the same id is skipped.
                        if (topics.ContainsKey(id))
                        {
                            continue;
                        }

                        topics[id] = new HelpTopic
                        {
                            Id = id,
                            Title = ReadTitle(file) ?? id,
                            FilePath = file,
                            Order = order
                        };
                    }
                }

                // Ties in Order are broken by id, ignoring case.
                return topics.Values.OrderBy(t => t.Order).ThenBy(t => t.Id, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception ex)
            {
                // Any exception, including one from reading a single title, returns no topics at
                // all.
                _logger.LogError(ex, "Failed to enumerate help topics under {Root}", HelpRoot);
                return Array.Empty<HelpTopic>();
            }
        }

        public string GetTopicBody(HelpTopic topic)
        {
            try
            {
                return File.ReadAllText(topic.FilePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read help topic {Id} from {Path}", topic.Id, topic.FilePath);
                return string.Empty;
            }
        }

        /// <summary>
        /// Skips leading blank lines, then returns the text after a top-level heading, or null if
        /// the first non-blank line isn't one.
        /// </summary>
        private static string? ReadTitle(string file)
        {
            foreach (string line in File.ReadLines(file))
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("# ", StringComparison.Ordinal))
                {
                    return trimmed[2..].Trim();
                }

                if (trimmed.Length > 0)
                {
                    // Stop scanning once a non-heading line appears; topics with no top heading fall back to their id.
                    break;
                }
            }

            return null;
        }
    }
}
