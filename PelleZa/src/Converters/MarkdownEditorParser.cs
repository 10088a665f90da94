/*
 * Converts markdown text into WPF FlowDocument blocks by scanning the input line by line. Parse
 * walks the split lines with one shared index and tests each trimmed line in a fixed order: rule,
 * heading, quote, fence, unordered list, ordered list, table, then paragraph. Each block branch
 * consumes all of its lines before the loop moves on. Block text passes through
 * ProcessInlineMarkdown, which turns emphasis, code, links and images into Run and
 * InlineUIContainer elements (and http links into Hyperlinks outside the editor). Rules, headers,
 * quotes, code blocks, inline code and raw image fallbacks carry string Tags so the resulting
 * elements can be recognised later.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelleZa.Converters;

/// <summary>
/// Parser that turns markdown into FlowDocument blocks for editor use.
/// Inline code runs and raw fallbacks are tagged so they can be identified later.
/// </summary>
internal class MarkdownEditorParser
{
    /// <summary>
    /// Both arrays are indexed by header level minus one: level 1 gets size 24 and top margin 12,
    /// and level 6 gets size 12 and top margin 3.
    /// </summary>
    private static readonly int[] _headerSizes = [24, 20, 18, 16, 14, 12];
    private static readonly int[] _headerMargins = [12, 10, 8, 6, 4, 3];
    private readonly string _markdown;
    private readonly List<string> _lines;

    /// <summary>
    /// False when the document is only shown (server info, help): links then become Hyperlinks the
    /// host window opens through Hyperlink.RequestNavigate.
    /// </summary>
    private readonly bool _forEditor;

    public MarkdownEditorParser(string markdown, bool forEditor = true)
    {
        _markdown = markdown;
        _forEditor = forEditor;
        // "\r\n" is listed first, so a Windows line ending splits once instead of producing an
        // extra empty line. Empty entries are kept because blank lines become empty paragraphs.
        _lines = new List<string>(markdown.Split(["\r\n", "\r", "\n"], System.StringSplitOptions.None));
    }

    public void Parse(FlowDocument document)
    {
        // The index i is shared by all branches. Each block branch advances it past the lines it
        // consumed and then uses continue, so only the paragraph path reaches the single increment
        // at the bottom.
        int i = 0;
        while (i < _lines.Count)
        {
            string line = _lines[i];
            string trimmed = line.Trim();

            // Tested first so that a line of three or more -, * or _ becomes a rule. Otherwise it
            // would fall through to a paragraph whose inline parser reads "***" as emphasis
            // markers.
            if (IsHorizontalRule(trimmed))
            {
                document.Blocks.Add(CreateHorizontalRule());
                i++;
                continue;
            }

            int headerLevel = GetHeaderLevel(trimmed);
            if (headerLevel > 0)
            {
                // The Substring skips the hashes plus the required space. For example, "## Title"
                // has level 2, so the text starts at index 3 and yields "Title".
                string headerText = trimmed.Substring(headerLevel + 1).Trim();
                document.Blocks.Add(CreateHeader(headerLevel, ProcessInlineMarkdown(headerText)));
                i++;
                continue;
            }

            if (trimmed.StartsWith(">"))
            {
                List<string> blockquoteLines = [];
                // Consecutive lines starting with > are gathered into one quote. A leading ">>" is
                // stripped as two characters, so deeper quote lines end up in the same paragraph.
                while (i < _lines.Count && _lines[i].Trim().StartsWith(">"))
                {
                    string bqLine = _lines[i].Trim();
                    if (bqLine.StartsWith(">>"))
                        blockquoteLines.Add(bqLine[2..].TrimStart());
                    else
                        blockquoteLines.Add(bqLine[1..].TrimStart());
                    i++;
                }
                document.Blocks.Add(CreateBlockquote(blockquoteLines));
                continue;
            }

            if (trimmed.StartsWith("```"))
            {
                List<string> codeLines = [];
                i++;
                // Lines inside the fence are kept untrimmed so their indentation survives. The
                // loop stops at the next line starting with ```, and a fence with no closing line
                // consumes the rest of the input.
                while (i < _lines.Count && !_lines[i].Trim().StartsWith("```"))
                {
                    codeLines.Add(_lines[i]);
                    i++;
                }
                // The closing fence is skipped only when one was found, so the index never moves
                // past the end.
                if (i < _lines.Count) i++;
                document.Blocks.Add(CreateCodeBlock(string.Join("\n", codeLines)));
                continue;
            }

            if (IsUnorderedListItem(trimmed))
            {
                List<EditorListItem> listItems = [];
                // Once a list starts with -, * or +, any following ordered items join the same
                // list. Mixed markers therefore produce one List whose marker style depends only
                // on its first item.
                while (i < _lines.Count && (IsUnorderedListItem(_lines[i].Trim()) || IsOrderedListItem(_lines[i].Trim())))
                {
                    string listLine = _lines[i];
                    // Indent is measured on the raw line, before leading whitespace is removed.
                    int indentLevel = GetIndentLevel(listLine);
                    string trimmedLine = listLine.TrimStart(' ', '\t');

                    if (trimmedLine.StartsWith("- ") || trimmedLine.StartsWith("* ") || trimmedLine.StartsWith("+ "))
                        listItems.Add(new EditorListItem { Text = ProcessInlineMarkdown(trimmedLine[2..].TrimStart()), Indent = indentLevel });
                    else if (IsOrderedListItem(trimmedLine))
                    {
                        // Group 1 captures the item text after the number, dot and whitespace; for
                        // example, "2.  Buy milk" gives "Buy milk".
                        Match m = Regex.Match(trimmedLine, @"^\d+\.\s+(.+)");
                        if (m.Success)
                            listItems.Add(new EditorListItem { Text = ProcessInlineMarkdown(m.Groups[1].Value), IsOrdered = true, Indent = indentLevel });
                    }
                    i++;
                }
                document.Blocks.Add(CreateList(listItems));
                continue;
            }

            // Reached only when the line is not an unordered item. Unlike the branch above, this
            // loop stops at the first unordered line, which then starts a new list.
            if (IsOrderedListItem(trimmed))
            {
                List<EditorListItem> listItems = [];
                while (i < _lines.Count && IsOrderedListItem(_lines[i].Trim()))
                {
                    string listLine = _lines[i];
                    int indentLevel = GetIndentLevel(listLine);
                    Match m = Regex.Match(listLine.Trim(), @"^\d+\.\s+(.+)");
                    if (m.Success)
                        listItems.Add(new EditorListItem { Text = ProcessInlineMarkdown(m.Groups[1].Value), IsOrdered = true, Indent = indentLevel });
                    i++;
                }
                document.Blocks.Add(CreateList(listItems));
                continue;
            }

            // A table is one header row, an optional alignment row directly after it, and then
            // every following line that starts and ends with a pipe.
            if (IsTableRow(trimmed))
            {
                List<List<string>> tableRows = [];
                List<TextAlignment> alignments = [];
                tableRows.Add(ParseTableRow(trimmed));
                i++;
                // Only the line right after the header is checked for alignment. A pipe row there
                // that contains - or = anywhere is read as alignment rather than data.
                if (i < _lines.Count && IsTableAlignmentRow(_lines[i].Trim()))
                {
                    alignments = ParseTableAlignment(_lines[i].Trim());
                    i++;
                }
                while (i < _lines.Count && IsTableRow(_lines[i].Trim()))
                {
                    tableRows.Add(ParseTableRow(_lines[i].Trim()));
                    i++;
                }
                document.Blocks.Add(CreateTable(tableRows, alignments));
                continue;
            }

            // Each non-blank line becomes its own paragraph, so consecutive text lines are not
            // joined. A blank line adds an empty paragraph, which keeps a visible gap.
            if (!string.IsNullOrWhiteSpace(line))
            {
                var paragraph = new Paragraph();
                // The untrimmed line is used here, so any leading spaces stay in the text.
                foreach (var inline in ProcessInlineMarkdown(line))
                    paragraph.Inlines.Add(inline);
                document.Blocks.Add(paragraph);
            }
            else
                document.Blocks.Add(new Paragraph());

            i++;
        }
    }

    private Paragraph CreateHorizontalRule()
    {
        // The rule is an empty paragraph whose 1-pixel top border draws the line.
        var p = new Paragraph { Tag = "hr" };
        p.BorderBrush = new SolidColorBrush(Color.FromRgb(100, 100, 100));
        p.BorderThickness = new Thickness(0, 1, 0, 0);
        p.Margin = new Thickness(0, 10, 0, 10);
        return p;
    }

    private Paragraph CreateHeader(int level, List<Inline> inlines)
    {
        // Clamped to the last array index so that any level above 6 reuses the smallest size.
        int sizeIndex = System.Math.Min(level - 1, _headerSizes.Length - 1);
        var paragraph = new Paragraph { Tag = $"h{level}" };
        foreach (var inline in inlines) paragraph.Inlines.Add(inline);
        paragraph.FontSize = _headerSizes[sizeIndex];
        paragraph.FontWeight = FontWeights.Bold;
        // The bottom margin is half the top margin, using integer division: level 3 gives top 8
        // and bottom 4, and level 6 gives 3 and 1.
        paragraph.Margin = new Thickness(0, _headerMargins[sizeIndex], 0, _headerMargins[sizeIndex] / 2);
        return paragraph;
    }

    private Paragraph CreateBlockquote(List<string> lines)
    {
        var paragraph = new Paragraph { Tag = "blockquote" };
        // Quote lines are joined with spaces into one paragraph, so line breaks inside a quote are
        // not kept.
        string content = string.Join(" ", lines);
        var inlines = ProcessInlineMarkdown(content);
        foreach (var inline in inlines) paragraph.Inlines.Add(inline);
        paragraph.Margin = new Thickness(20, 5, 0, 5);
        paragraph.Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200));
        paragraph.BorderBrush = new SolidColorBrush(Color.FromRgb(100, 100, 100));
        paragraph.BorderThickness = new Thickness(3, 0, 0, 0);
        paragraph.Padding = new Thickness(10, 0, 0, 0);
        return paragraph;
    }

    private Paragraph CreateCodeBlock(string code)
    {
        var paragraph = new Paragraph { Tag = "codeblock" };
        // The code is one Run with "\n" separators and no inline processing, so markup characters
        // in the block appear literally.
        var run = new Run(code)
        {
            FontFamily = new FontFamily("Consolas"),
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
            Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200))
        };
        paragraph.Inlines.Add(run);
        paragraph.Margin = new Thickness(0, 5, 0, 5);
        paragraph.Background = new SolidColorBrush(Color.FromRgb(30, 30, 30));
        paragraph.Padding = new Thickness(10, 10, 10, 10);
        return paragraph;
    }

    private System.Windows.Documents.List CreateList(List<EditorListItem> items)
    {
        var list = new System.Windows.Documents.List();
        var levels = new Stack<(System.Windows.Documents.List Owner, int Indent)>();
        levels.Push((list, items.Count > 0 ? items[0].Indent : 0));
        foreach (var item in items)
        {
            while (levels.Count > 1 && item.Indent < levels.Peek().Indent)
                levels.Pop();
            if (item.Indent > levels.Peek().Indent && levels.Peek().Owner.ListItems.LastListItem != null)
            {
                var subList = new System.Windows.Documents.List { MarkerStyle = item.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc };
                levels.Peek().Owner.ListItems.LastListItem.Blocks.Add(subList);
                levels.Push((subList, item.Indent));
            }
            var listItem = new ListItem();
            var paragraph = new Paragraph();
            foreach (var inline in item.Text)
                paragraph.Inlines.Add(inline);
            listItem.Blocks.Add(paragraph);
            levels.Peek().Owner.ListItems.Add(listItem);
        }
        // The marker style is chosen from the first item only, and an empty list gets Disc.
        if (items.Count > 0 && items[0].IsOrdered)
            list.MarkerStyle = TextMarkerStyle.Decimal;
        else
            list.MarkerStyle = TextMarkerStyle.Disc;
        list.Margin = new Thickness(20, 2, 0, 2);
        return list;
    }

    private Table CreateTable(List<List<string>> rows, List<TextAlignment> alignments)
    {
        var table = new Table { CellSpacing = 5, Margin = new Thickness(0, 5, 0, 5) };
        if (rows.Count == 0) return table;
        // The header row sets the column count. Extra cells in body rows are ignored, and missing
        // ones become empty cells at the check below.
        int columnCount = rows[0].Count;

        for (int i = 0; i < columnCount; i++)
            table.Columns.Add(new TableColumn());

        // Header row group
        var headerRowGroup = new TableRowGroup();
        var headerRow = new TableRow();
        for (int col = 0; col < columnCount; col++)
        {
            // Header cells use a plain Run, so inline markup is not processed there, unlike in
            // body cells.
            var para = new Paragraph(new Run(rows[0][col]));
            para.FontWeight = FontWeights.Bold;
            var cell = new TableCell(para);
            // Columns beyond the end of the alignment row keep the default alignment.
            if (col < alignments.Count)
                cell.TextAlignment = alignments[col];
            headerRow.Cells.Add(cell);
        }
        headerRowGroup.Rows.Add(headerRow);
        table.RowGroups.Add(headerRowGroup);

        // Body row group
        var bodyRowGroup = new TableRowGroup();
        for (int rowIdx = 1; rowIdx < rows.Count; rowIdx++)
        {
            var row = new TableRow();
            for (int col = 0; col < columnCount; col++)
            {
                string cellText = col < rows[rowIdx].Count ? rows[rowIdx][col] : string.Empty;
                var para = new Paragraph();
                var inlines = ProcessInlineMarkdown(cellText);
                foreach (var inline in inlines)
                    para.Inlines.Add(inline);
                var cell = new TableCell(para);
                if (col < alignments.Count)
                    cell.TextAlignment = alignments[col];
                row.Cells.Add(cell);
            }
            bodyRowGroup.Rows.Add(row);
        }
        table.RowGroups.Add(bodyRowGroup);
        return table;
    }

    /// <summary>
    /// Scans the text once. Plain characters go into buf, which is flushed as a Run before each
    /// formatted element, so the output keeps the original order. At each position the markers are
    /// tried in a fixed order: escape, image, *** then ** then ~~, single * or _, backtick, then
    /// link.
    /// </summary>
    private List<Inline> ProcessInlineMarkdown(string text)
    {
        var inlines = new List<Inline>();
        var buf = new System.Text.StringBuilder();

        // This local function is shared by every branch. It must run before a formatted inline is
        // added so that pending plain text comes first.
        void FlushBuf()
        {
            if (buf.Length > 0)
            {
                inlines.Add(new Run(buf.ToString()));
                buf.Clear();
            }
        }

        int i = 0;
        while (i < text.Length)
        {
            // Check for backslash-escaped character
            if (i < text.Length - 1 && text[i] == '\\')
            {
                char next = text[i + 1];
                // Only these punctuation characters are unescaped. A backslash before any other
                // character, or at the very end of the text, is kept as a literal backslash.
                if (@"\*_#[]()`.!~".Contains(next))
                {
                    buf.Append(next);
                    i += 2;
                    continue;
                }
            }

            // Image: ![alt](path)
            if (i < text.Length - 1 && text[i] == '!' && text[i + 1] == '[')
            {
                int altEnd = text.IndexOf(']', i + 2);
                // altEnd is -1 when there is no closing bracket, which fails this test. An empty
                // alt text such as "![](x)" still passes because altEnd then equals i + 2.
                if (altEnd >= i + 2)
                {
                    string alt = text.Substring(i + 2, altEnd - i - 2);
                    int urlStart = altEnd + 1;
                    // The parenthesis must directly follow the bracket. Otherwise the ! is
                    // appended as plain text by the default path, and the [ is then tried as a
                    // link.
                    if (urlStart < text.Length && text[urlStart] == '(')
                    {
                        int urlEnd = text.IndexOf(')', urlStart);
                        if (urlEnd > urlStart)
                        {
                            FlushBuf();
                            string url = text.Substring(urlStart + 1, urlEnd - urlStart - 1);
                            try
                            {
                                // RelativeOrAbsolute accepts both file paths and URLs. Any
                                // exception while building the URI or initialising the bitmap goes
                                // to the catch block.
                                var uri = new Uri(url, UriKind.RelativeOrAbsolute);
                                var bitmap = new BitmapImage();
                                bitmap.BeginInit();
                                bitmap.UriSource = uri;
                                // OnLoad caches the whole image in memory at load time, so later
                                // rendering does not go back to the source.
                                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                bitmap.EndInit();
                                var img = new System.Windows.Controls.Image
                                {
                                    Source = bitmap,
                                    Tag = alt,
                                    MaxWidth = 600,
                                    MaxHeight = 400,
                                    Stretch = Stretch.Uniform
                                };
                                inlines.Add(new InlineUIContainer(img));
                            }
                            catch
                            {
                                // On failure the original markup is shown as a tinted italic Run
                                // tagged "rawmd", so the image text stays visible and can be told
                                // apart from normal text.
                                inlines.Add(new Run($"![{alt}]({url})") { Foreground = new SolidColorBrush(Color.FromRgb(150, 150, 200)), Tag = "rawmd", FontStyle = FontStyles.Italic });
                            }
                            i = urlEnd + 1;
                            continue;
                        }
                    }
                }
            }

            // Bold + Italic
            if (i < text.Length - 2 && text[i] == '*' && text[i + 1] == '*' && text[i + 2] == '*')
            {
                FlushBuf();
                i += 3;
                int end = text.IndexOf("***", i);
                // If no closing marker follows, or the content is empty, the opening marker is
                // still consumed. Scanning then resumes right after it, so those marker characters
                // do not appear in the output.
                if (end > i)
                {
                    var run = new Run(text.Substring(i, end - i)) { FontWeight = FontWeights.Bold, FontStyle = FontStyles.Italic };
                    inlines.Add(run);
                    i = end + 3;
                }
                continue;
            }
            // Bold
            if (i < text.Length - 1 && text[i] == '*' && text[i + 1] == '*')
            {
                FlushBuf();
                i += 2;
                int end = text.IndexOf("**", i);
                if (end > i)
                {
                    var run = new Run(text.Substring(i, end - i)) { FontWeight = FontWeights.Bold };
                    inlines.Add(run);
                    i = end + 2;
                }
                continue;
            }
            // Strikethrough
            if (i < text.Length - 1 && text[i] == '~' && text[i + 1] == '~')
            {
                FlushBuf();
                i += 2;
                int end = text.IndexOf("~~", i);
                if (end > i)
                {
                    var run = new Run(text.Substring(i, end - i)) { TextDecorations = TextDecorations.Strikethrough };
                    inlines.Add(run);
                    i = end + 2;
                }
                continue;
            }
            // Single italic (*text* or _text_)
            if (i < text.Length && (text[i] == '*' || text[i] == '_'))
            {
                char mark = text[i];
                int end = text.IndexOf(mark.ToString(), i + 1);
                // end must lie beyond i + 1. An empty pair such as "__", or a mark with no
                // partner, is therefore appended as a plain character instead of being dropped.
                if (end > i + 1)
                {
                    FlushBuf();
                    var run = new Run(text.Substring(i + 1, end - i - 1)) { FontStyle = FontStyles.Italic };
                    inlines.Add(run);
                    i = end + 1;
                    continue;
                }
                buf.Append(text[i]);
                i++;
                continue;
            }
            // Inline code
            if (i < text.Length && text[i] == '`')
            {
                FlushBuf();
                i++;
                // As with bold, an unclosed or empty backtick pair is consumed and scanning
                // continues with plain text. The "code" Tag marks the Run as inline code.
                int end = text.IndexOf('`', i);
                if (end > i)
                {
                    var run = new Run(text.Substring(i, end - i))
                    {
                        FontFamily = new FontFamily("Consolas"),
                        Background = new SolidColorBrush(Color.FromRgb(45, 45, 48)),
                        Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                        Tag = "code"
                    };
                    inlines.Add(run);
                    i = end + 1;
                }
                continue;
            }
            // Link: [text](url)
            if (i < text.Length && text[i] == '[')
            {
                // When a link matches, it becomes a Run of its unprocessed text; for example,
                // "[docs](a.md)" yields the Run "docs". Outside the editor an http(s) URL makes it
                // a Hyperlink to that URL.
                int linkTextEnd = text.IndexOf(']', i);
                if (linkTextEnd > i)
                {
                    string linkText = text.Substring(i + 1, linkTextEnd - i - 1);
                    int linkUrlStart = linkTextEnd + 1;
                    if (linkUrlStart < text.Length && text[linkUrlStart] == '(')
                    {
                        int linkUrlEnd = text.IndexOf(')', linkUrlStart);
                        if (linkUrlEnd > linkUrlStart)
                        {
                            FlushBuf();
                            string linkUrl = text.Substring(linkUrlStart + 1, linkUrlEnd - linkUrlStart - 1);
                            if (!_forEditor && Uri.TryCreate(linkUrl, UriKind.Absolute, out var linkUri)
                                && (linkUri.Scheme == Uri.UriSchemeHttps || linkUri.Scheme == Uri.UriSchemeHttp))
                                inlines.Add(new Hyperlink(new Run(linkText)) { NavigateUri = linkUri });
                            else
                                inlines.Add(new Run(linkText));
                            i = linkUrlEnd + 1;
                            continue;
                        }
                    }
                }
            }

            // Default: regular character
            buf.Append(text[i]);
            i++;
        }

        FlushBuf();
        return inlines;
    }

    /// <summary>
    /// "---", "***" and "___" match, but "- - -" does not, because spaces are not allowed between
    /// the characters.
    /// </summary>
    private static bool IsHorizontalRule(string line) => Regex.IsMatch(line.Trim(), @"^[-*_]{3,}$");
    /// <summary>
    /// Each prefix requires a space after the hashes. So "#tag" and "####### x" return 0, and those
    /// lines are treated as paragraphs.
    /// </summary>
    private static int GetHeaderLevel(string line)
    {
        if (line.StartsWith("###### ")) return 6;
        if (line.StartsWith("##### ")) return 5;
        if (line.StartsWith("#### ")) return 4;
        if (line.StartsWith("### ")) return 3;
        if (line.StartsWith("## ")) return 2;
        if (line.StartsWith("# ")) return 1;
        return 0;
    }
    /// <summary>
    /// The marker must be followed by a space, so "-x" and "**bold**" are not taken as list items.
    /// </summary>
    private static bool IsUnorderedListItem(string line) => line.TrimStart().StartsWith("- ") || line.TrimStart().StartsWith("* ") || line.TrimStart().StartsWith("+ ");
    /// <summary>
    /// Matches digits, a dot and at least one whitespace character, as in "10. item"; "1.5" does
    /// not match.
    /// </summary>
    private static bool IsOrderedListItem(string line) => Regex.IsMatch(line.Trim(), @"^\d+\.\s+");
    /// <summary>
    /// A space counts 1 and a tab counts 4 before halving, so "\t- x" gives level 2 and three
    /// spaces give level 1.
    /// </summary>
    private static int GetIndentLevel(string line)
    {
        int indent = 0;
        foreach (char c in line)
        {
            if (c == ' ')
                indent++;
            else if (c == '\t')
                indent += 4;
            else
                break;
        }
        return indent / 2; // 2 spaces per indent level
    }
    /// <summary>
    /// Pipes are required at both ends of the trimmed line, so "a | b" without outer pipes becomes
    /// a paragraph.
    /// </summary>
    private static bool IsTableRow(string line) => line.Contains("|") && line.Trim().StartsWith("|") && line.Trim().EndsWith("|");
    private static bool IsTableAlignmentRow(string line) => IsTableRow(line) && (line.Contains("-") || line.Contains("="));
    private static List<string> ParseTableRow(string line)
    {
        var cells = new List<string>();
        var parts = Regex.Split(line, @"(?<!\\)\|");
        // The first and last split parts are the empty text outside the outer pipes and are
        // skipped; for example, "| a | b |" gives "a" and "b".
        for (int i = 1; i < parts.Length - 1; i++)
            cells.Add(parts[i].Trim().Replace("\\|", "|"));
        return cells;
    }
    private static List<TextAlignment> ParseTableAlignment(string line)
    {
        var alignments = new List<TextAlignment>();
        var parts = line.Split('|');
        for (int i = 1; i < parts.Length - 1; i++)
        {
            string part = parts[i].Trim();
            // ":---:" gives Center and "---:" gives Right, while both ":---" and "---" fall
            // through to Left.
            if (part.StartsWith(":") && part.EndsWith(":"))
                alignments.Add(TextAlignment.Center);
            else if (part.EndsWith(":"))
                alignments.Add(TextAlignment.Right);
            else
                alignments.Add(TextAlignment.Left);
        }
        return alignments;
    }
}

/// <summary>
/// Holds one list line's inline content, along with its ordered flag and the indent level from
/// GetIndentLevel.
/// </summary>
internal class EditorListItem
{
    public List<Inline> Text { get; set; } = [];
    public bool IsOrdered { get; set; }
    public int Indent { get; set; }
}
