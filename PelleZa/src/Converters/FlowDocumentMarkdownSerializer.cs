/*
 * Walks a FlowDocument's top-level blocks and turns each one into Markdown. Paragraphs are chosen
 * by their string Tag (hr, codeblock, blockquote, heading) or else written as plain paragraphs.
 * Lists recurse to handle nesting, and tables become pipe tables. Inline content goes through
 * SerializeInlines, which maps runs to escaped text with emphasis markers, images to image
 * syntax and hyperlinks to link syntax, and flattens spans. Code blocks and table cells take a
 * separate plain-text path that skips escaping and styling. Each block returns its own trailing
 * blank line, so Serialize only joins the pieces and trims the end.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace PelleZa.Converters;

/// <summary>
/// Serializes a WPF FlowDocument object tree back into Markdown text.
/// Handles: Paragraph (with tag info), List, Table, Inlines
/// (Run with style metadata, Hyperlink, Image).
/// </summary>
public static class FlowDocumentMarkdownSerializer
{
    /// <summary>Serializes a FlowDocument to Markdown.</summary>
    public static string Serialize(FlowDocument doc)
    {
        var sb = new System.Text.StringBuilder();

        foreach (var block in doc.Blocks)
        {
            var text = SerializeBlock(block);
            // Unhandled block types yield null and contribute nothing.
            if (text is not null)
            {
                sb.Append(text);
            }
        }

        // Removes the separator left by the last block, e.g. "# A\n\n" becomes "# A".
        return sb.ToString().TrimEnd('\r', '\n', ' ');
    }

    private static string? SerializeBlock(Block block)
    {
        if (block is Paragraph paragraph)
        {
            return SerializeParagraph(paragraph);
        }

        if (block is List list)
        {
            return SerializeList(list, depth: 0);
        }

        if (block is Table table)
        {
            return SerializeTable(table);
        }

        return null; // ignore other block types if any
    }

    private static string SerializeParagraph(Paragraph para)
    {
        // Check tags first for block-level overrides
        var tag = para.Tag as string;

        // Horizontal rules and code blocks are checked before inline serialization because neither
        // uses the formatted inline output.
        if (tag == "hr")
        {
            return "---\n\n";
        }

        if (tag == "codeblock")
        {
            // Plain text is used so Markdown characters inside code are neither escaped nor
            // wrapped in emphasis markers.
            var code = ExtractPlainText(para);
            return "```\n" + code + "\n```\n\n";
        }

        var content = SerializeInlines(para.Inlines);

        if (tag == "blockquote")
        {
            // Every line gets its own quote marker, e.g. "a\nb" becomes "> a\n> b". The TrimEnd
            // then drops the last line terminator before the blank-line separator is added.
            var lines = content.Split('\n');
            var sb = new System.Text.StringBuilder();
            foreach (var l in lines)
            {
                sb.Append("> ").AppendLine(l);
            }
            return sb.ToString().TrimEnd() + "\n\n";
        }

        // A tag of "h" plus one digit gives that many hashes, e.g. "h3" becomes "### " followed by
        // the content.
        if (tag is string t && t.Length == 2 && t[0] == 'h' && char.IsDigit(t[1]))
        {
            int level = t[1] - '0';
            return new string('#', level) + " " + content + "\n\n";
        }

        // Regular paragraph
        if (string.IsNullOrWhiteSpace(content))
        {
            // A whitespace-only paragraph produces one newline instead of the usual two.
            return "\n"; // Empty paragraph means an empty line
        }

        // TrimLines strips trailing whitespace from each line before the paragraph separator is
        // added.
        return TrimLines(content) + "\n\n";
    }

    private static string SerializeList(List list, int depth)
    {
        var sb = new System.Text.StringBuilder();
        // Only the Decimal marker style is numbered; every other style is written with "- ".
        var isOrdered = list.MarkerStyle == TextMarkerStyle.Decimal;
        int counter = 1;
        // Two spaces per nesting level, e.g. depth 2 gives four spaces.
        var indent = new string(' ', depth * 2);

        foreach (var item in list.ListItems)
        {
            var itemContent = new System.Text.StringBuilder();

            // Paragraphs within list item
            foreach (var block in item.Blocks)
            {
                if (block is Paragraph p)
                {
                    itemContent.Append(SerializeInlines(p.Inlines));
                }
                else if (block is List nestedList)
                {
                    // A nested list starts on a new line after its parent's text and carries its
                    // own deeper indent.
                    itemContent.AppendLine().Append(SerializeList(nestedList, depth + 1));
                }
            }

            // The counter advances only for ordered lists, giving "1. ", "2. ", "3. " and so on.
            var mark = isOrdered ? $"{counter++}. " : "- ";
            sb.Append(indent).Append(mark).AppendLine(itemContent.ToString().Trim());
        }

        // The extra newline leaves a blank line after the list block.
        return sb.ToString() + "\n";
    }

    private static string SerializeTable(Table table)
    {
        // First pass to gather all cells
        var rows = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
        // Rows from all row groups are flattened, so the first row of the first group becomes the
        // header.
        foreach (var group in table.RowGroups)
        {
            foreach (var row in group.Rows)
            {
                var cols = new System.Collections.Generic.List<string>();
                foreach (var cell in row.Cells)
                {
                    cols.Add(ExtractPlainText(cell).Replace("|", "\\|").Replace("\r\n", " ").Replace("\n", " "));
                }
                rows.Add(cols);
            }
        }

        if (rows.Count == 0) return string.Empty;

        // The first row's cell count sets the separator width, e.g. 3 cells give "| --- | --- |
        // --- |".
        int colCount = rows[0].Count;
        var sb = new System.Text.StringBuilder();

        // Header
        sb.Append("| ").Append(string.Join(" | ", rows[0])).AppendLine(" |");

        // Separator
        var sep = new string[colCount];
        for(int i=0; i<colCount; i++) sep[i] = "---";
        sb.Append("| ").Append(string.Join(" | ", sep)).AppendLine(" |");

        // Rows
        for (int i = 1; i < rows.Count; i++)
        {
            sb.Append("| ").Append(string.Join(" | ", rows[i])).AppendLine(" |");
        }

        return sb.ToString() + "\n";
    }

    private static string SerializeInlines(InlineCollection inlines)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var inline in inlines)
        {
            sb.Append(SerializeInline(inline));
        }
        return sb.ToString();
    }

    private static string SerializeInline(Inline inline)
    {
        if (inline is Run run)
        {
            return SerializeRun(run);
        }
        else if (inline is InlineUIContainer container)
        {
            return SerializeInlineUIContainer(container);
        }
        else if (inline is Hyperlink hyperlink)
        {
            // A link with a target is written as [text](uri). The text stays unescaped, because
            // MarkdownEditorParser reads link text back as it stands.
            if (hyperlink.NavigateUri is not null)
            {
                return $"[{ExtractInlinePlainText(hyperlink)}]({hyperlink.NavigateUri})";
            }
            return SerializeInlines(hyperlink.Inlines);
        }
        else if (inline is LineBreak)
        {
            return "\n";
        }
        else if (inline is Span span)
        {
            return SerializeInlines(span.Inlines);
        }

        return string.Empty;
    }

    private static string SerializeRun(Run run)
    {
        var text = run.Text ?? string.Empty;
        // An empty run returns nothing, so no bare markers such as "****" are produced.
        if (string.IsNullOrEmpty(text)) return string.Empty;

        var tag = run.Tag as string;

        // Text tagged rawmd is already Markdown and is passed through unchanged.
        if (tag == "rawmd")
        {
            // Raw markdown string, do not escape
            return text;
        }

        // Check styles
        bool isBold = run.FontWeight == FontWeights.Bold;
        bool isItalic = run.FontStyle == FontStyles.Italic;
        // Strikethrough is detected by whether the run's decorations contain the first entry of
        // the standard Strikethrough collection.
        bool isStrikethrough = run.TextDecorations != null && run.TextDecorations.Contains(TextDecorations.Strikethrough[0]);
        // A run counts as code if it is tagged "code" or uses the Consolas font family.
        bool isCode = tag == "code" || (run.FontFamily != null && run.FontFamily.Source == "Consolas");

        // Escape markdown formatting characters inside text
        // But only if not a code block
        if (!isCode)
        {
            text = EscapeMarkdown(text);
        }

        if (isCode)
        {
            return "`" + run.Text + "`";
        }

        // Strikethrough is applied first when combined with emphasis; the emphasis wrapper is then
        // chosen in this order: bold and italic together, bold, italic.
        if (isStrikethrough && (isBold || isItalic))
        {
            text = $"~~{text}~~";
        }
        if (isBold && isItalic)
        {
            return $"***{text}***";
        }
        if (isBold)
        {
            return $"**{text}**";
        }
        if (isItalic)
        {
            return $"*{text}*";
        }
        if (isStrikethrough)
        {
            return $"~~{text}~~";
        }

        return text;
    }

    private static string SerializeInlineUIContainer(InlineUIContainer uic)
    {
        if (uic.Child is Image img)
        {
            // Alt text comes from the image's Tag. The URL is filled only when the source is a
            // BitmapImage with a UriSource; otherwise the result is "![alt]()".
            var alt = img.Tag as string ?? string.Empty;
            string? src = null;

            if (img.Source is BitmapImage bmpImg && bmpImg.UriSource is not null)
            {
                src = bmpImg.UriSource.ToString();
            }

            var url = src ?? string.Empty;
            return $"![{alt}]({url})";
        }

        return string.Empty;
    }

    /// <summary>
    /// A TableCell recurses into its blocks, and only Paragraph blocks yield text. Several cell
    /// paragraphs are concatenated with no separator, and the result is trimmed.
    /// </summary>
    private static string ExtractPlainText(TextElement element)
    {
        var sb = new System.Text.StringBuilder();

        if (element is Paragraph p)
        {
            foreach (var inline in p.Inlines)
            {
                sb.Append(ExtractInlinePlainText(inline));
            }
        }
        else if (element is TableCell tc)
        {
            foreach (var block in tc.Blocks)
            {
                sb.Append(ExtractPlainText(block));
            }
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Formatting is ignored. Bold, Italic and Hyperlink derive from Span and are read through
    /// their child inlines. Other inlines, such as images, yield empty text.
    /// </summary>
    private static string ExtractInlinePlainText(Inline inline)
    {
        if (inline is Run run)
        {
            return run.Text ?? string.Empty;
        }
        else if (inline is LineBreak)
        {
            return "\n";
        }
        else if (inline is Span span)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var spanInline in span.Inlines)
            {
                sb.Append(ExtractInlinePlainText(spanInline));
            }
            return sb.ToString();
        }
        return string.Empty;
    }

    /// <summary>
    /// Backslashes are escaped first so the backslashes added for the other characters are not
    /// doubled, e.g. "a*b" becomes "a\*b".
    /// </summary>
    private static string EscapeMarkdown(string text)
    {
        // Escape typical md markers
        return text.Replace("\\", "\\\\")
                   .Replace("*", "\\*")
                   .Replace("_", "\\_")
                   .Replace("`", "\\`")
                   .Replace("[", "\\[")
                   .Replace("]", "\\]");
    }

    private static string TrimLines(string text)
    {
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // TrimEnd also removes a carriage return left over from splitting on '\n'.
            lines[i] = lines[i].TrimEnd();
        }
        return string.Join("\n", lines);
    }
}
