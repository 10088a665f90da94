/*
 * Fills an overlay template with token values in two passes. ParseSequence turns the text into a
 * tree of literal, token and group nodes, and RenderNodes walks that tree into a list of segments,
 * each tagged with the token that produced it or with null for literal text. A braced identifier
 * such as {ping} is a token; any other braced content is a group that renders only when every
 * token inside it, at any depth, is known and usable, so "{Ping: {ping} ms}" vanishes whole when
 * ping has no value. DropEmptyLines then removes blank lines, and Render returns the joined text,
 * the unknown names in first-seen order and the segments.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PelleZa.Overlay;

public sealed class OverlayTemplateRenderer
{
    /// <summary>
    /// Used when the caller passes null, so every lookup below can treat the dictionary as present
    /// and simply find nothing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, OverlayTokenValue> EmptyValues = new Dictionary<string, OverlayTokenValue>();

    public OverlayRenderResult Render(string template, IReadOnlyDictionary<string, OverlayTokenValue> tokenValues)
    {
        // An empty template yields empty text and empty lists without any parsing.
        if (string.IsNullOrEmpty(template))
        {
            return new OverlayRenderResult(string.Empty, Array.Empty<string>(), Array.Empty<OverlaySegment>());
        }

        tokenValues ??= EmptyValues;

        // pos is shared by reference through the recursive parse, and at top level a stray '}'
        // never stops parsing, so the whole string is consumed.
        var pos = 0;
        var nodes = ParseSequence(template, ref pos, atTop: true);

        var unknown = new List<string>();
        var segments = new List<OverlaySegment>();
        RenderNodes(nodes, tokenValues, segments, unknown);

        var droppedLines = DropEmptyLines(segments);

        var flat = new StringBuilder();
        foreach (var segment in droppedLines)
        {
            flat.Append(segment.Text);
        }

        return new OverlayRenderResult(flat.ToString(), unknown, droppedLines);
    }

    /// <summary>
    /// Reads from i until the end of s or, below top level, until the '}' that closes the current
    /// group, leaving i on that brace for the caller to consume. '{{' is always a literal '{', but
    /// '}}' and a lone '}' are literals only at top level, because inside a group the first '}'
    /// ends it. Consecutive characters gather in one literal node, which is flushed before each
    /// nested group.
    /// </summary>
    private static List<Node> ParseSequence(string s, ref int i, bool atTop)
    {
        var nodes = new List<Node>();
        var literal = new StringBuilder();

        void FlushLiteral()
        {
            if (literal.Length > 0)
            {
                nodes.Add(new LiteralNode(literal.ToString()));
                literal.Clear();
            }
        }

        while (i < s.Length)
        {
            var c = s[i];

            if (c == '{')
            {
                if (i + 1 < s.Length && s[i + 1] == '{')
                {
                    literal.Append('{');
                    i += 2;
                    continue;
                }

                FlushLiteral();

                i++;

                // The recursion returns with i on the closing '}' or at the end of s, so an
                // unclosed '{' still becomes a group holding the rest of the template.
                var inner = ParseSequence(s, ref i, atTop: false);
                if (i < s.Length && s[i] == '}')
                {
                    i++;
                }

                nodes.Add(MakeBraceNode(inner));
                continue;
            }

            if (c == '}')
            {
                if (!atTop)
                {
                    break;
                }

                if (i + 1 < s.Length && s[i + 1] == '}')
                {
                    literal.Append('}');
                    i += 2;
                    continue;
                }

                literal.Append('}');
                i++;
                continue;
            }

            literal.Append(c);
            i++;
        }

        FlushLiteral();
        return nodes;
    }

    /// <summary>
    /// Example: {map} parses to one literal "map" and becomes a token. {map } and {Map: {map}}
    /// become groups, and {} becomes an empty group that renders nothing.
    /// </summary>
    private static Node MakeBraceNode(List<Node> inner)
    {
        if (inner.Count == 1 && inner[0] is LiteralNode lit && IsIdentifier(lit.Text))
        {
            return new TokenNode(lit.Text);
        }

        return new GroupNode(inner);
    }

    /// <summary>
    /// A name must start with a letter and continue with letters, digits or underscores.
    /// "localtime12" qualifies, while "12h" or "dn-count" do not and render as groups of plain
    /// text.
    /// </summary>
    private static bool IsIdentifier(string text)
    {
        if (string.IsNullOrEmpty(text) || !char.IsLetter(text[0]))
        {
            return false;
        }

        for (var i = 1; i < text.Length; i++)
        {
            var ch = text[i];
            if (!char.IsLetterOrDigit(ch) && ch != '_')
            {
                return false;
            }
        }

        return true;
    }

    private static void RenderNodes(
        List<Node> nodes,
        IReadOnlyDictionary<string, OverlayTokenValue> values,
        List<OverlaySegment> segments,
        List<string> unknown)
    {
        foreach (var node in nodes)
        {
            switch (node)
            {
                case LiteralNode lit:
                    AppendSegment(segments, lit.Text, token: null);
                    break;

                case TokenNode token:
                    RenderToken(token, values, segments, unknown);
                    break;

                // A group that fails the check adds no text, but its unknown names are still
                // collected so the caller can report typos inside conditional parts.
                case GroupNode group:
                    if (GroupIsUsable(group, values, unknown))
                    {
                        RenderNodes(group.Children, values, segments, unknown);
                    }
                    else
                    {
                        CollectUnknownTokens(group.Children, unknown);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Unknown names are recorded and print nothing. A known token prints only when a value is
    /// supplied, is of the Value kind and is usable; a Flag token such as modupdate never prints
    /// text and only gates the group around it.
    /// </summary>
    private static void RenderToken(
        TokenNode token,
        IReadOnlyDictionary<string, OverlayTokenValue> values,
        List<OverlaySegment> segments,
        List<string> unknown)
    {
        if (!OverlayTokens.IsKnown(token.Name))
        {
            AddUnknown(unknown, token.Name);
            return;
        }

        if (!values.TryGetValue(token.Name, out var value))
        {
            return;
        }

        if (value.Kind != OverlayTokenKind.Value || !value.Usable)
        {
            return;
        }

        AppendSegment(segments, value.Text, token.Name);
    }

    /// <summary>
    /// Empty text adds nothing. A literal that directly follows another literal is merged into it,
    /// while token segments stay separate so each keeps its token name. Example: literal "a",
    /// literal "b", then token ping gives two segments: "ab" and ping's text.
    /// </summary>
    private static void AppendSegment(List<OverlaySegment> segments, string text, string? token)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        if (token is null && segments.Count > 0)
        {
            var last = segments[segments.Count - 1];
            if (last.Token is null)
            {
                segments[segments.Count - 1] = new OverlaySegment(last.Text + text, token: null);
                return;
            }
        }

        segments.Add(new OverlaySegment(text, token));
    }

    private static bool GroupIsUsable(GroupNode group, IReadOnlyDictionary<string, OverlayTokenValue> values, List<string> unknown)
    {
        return AllTokensUsable(group.Children, values);
    }

    /// <summary>
    /// Nested groups are checked too, so a group is usable only if every token in it and in all its
    /// sub-groups is known and usable. A group with no tokens is always usable and prints its
    /// literal text.
    /// </summary>
    private static bool AllTokensUsable(List<Node> nodes, IReadOnlyDictionary<string, OverlayTokenValue> values)
    {
        foreach (var node in nodes)
        {
            switch (node)
            {
                case TokenNode token:
                    if (!TokenIsUsable(token, values))
                    {
                        return false;
                    }
                    break;

                case GroupNode nested:
                    if (!AllTokensUsable(nested.Children, values))
                    {
                        return false;
                    }
                    break;
            }
        }

        return true;
    }

    private static bool TokenIsUsable(TokenNode token, IReadOnlyDictionary<string, OverlayTokenValue> values)
    {
        if (!OverlayTokens.IsKnown(token.Name))
        {
            return false;
        }

        // Unlike RenderToken, this does not check the kind, so a Flag whose condition is true
        // makes its group usable and a false Flag hides it.
        return values.TryGetValue(token.Name, out var value) && value.Usable;
    }

    private static void CollectUnknownTokens(List<Node> nodes, List<string> unknown)
    {
        foreach (var node in nodes)
        {
            switch (node)
            {
                case TokenNode token:
                    if (!OverlayTokens.IsKnown(token.Name))
                    {
                        AddUnknown(unknown, token.Name);
                    }
                    break;

                case GroupNode nested:
                    CollectUnknownTokens(nested.Children, unknown);
                    break;
            }
        }
    }

    /// <summary>
    /// The linear duplicate check keeps each name once, in the order it was first met.
    /// </summary>
    private static void AddUnknown(List<string> unknown, string name)
    {
        if (!unknown.Contains(name))
        {
            unknown.Add(name);
        }
    }

    /// <summary>
    /// Splits the segments into lines, keeps only lines with at least one non-whitespace character,
    /// and joins the kept lines with new "\n" literal segments. Example: "A\n\n  \nB\n" splits into
    /// "A", "", "  ", "B", "" and results in "A", "\n", "B", so blank and trailing lines disappear.
    /// Each piece of a split segment keeps that segment's token name.
    /// </summary>
    private static IReadOnlyList<OverlaySegment> DropEmptyLines(List<OverlaySegment> segments)
    {
        var hasNewline = false;
        foreach (var segment in segments)
        {
            if (segment.Text.IndexOf('\n') >= 0 || segment.Text.IndexOf('\r') >= 0)
            {
                hasNewline = true;
                break;
            }
        }

        // Without any line break the segments are returned unchanged, even when they are all
        // whitespace.
        if (!hasNewline)
        {
            return segments;
        }

        var lines = new List<List<OverlaySegment>>
        {
            new List<OverlaySegment>(),
        };

        foreach (var segment in segments)
        {
            // \r\n is normalised first so Windows line endings do not leave a '\r' at the end of
            // each piece.
            var parts = segment.Text.Replace("\r\n", "\n").Split('\n');
            for (var p = 0; p < parts.Length; p++)
            {
                // Every part after the first starts a new line before empty parts are skipped, so
                // consecutive breaks still produce empty lines that are later dropped.
                if (p > 0)
                {
                    lines.Add(new List<OverlaySegment>());
                }

                if (parts[p].Length == 0)
                {
                    continue;
                }

                lines[lines.Count - 1].Add(new OverlaySegment(parts[p], segment.Token));
            }
        }

        var result = new List<OverlaySegment>();
        var first = true;
        foreach (var line in lines)
        {
            var blank = true;
            foreach (var segment in line)
            {
                if (!string.IsNullOrWhiteSpace(segment.Text))
                {
                    blank = false;
                    break;
                }
            }

            if (blank)
            {
                continue;
            }

            if (!first)
            {
                result.Add(new OverlaySegment("\n", token: null));
            }

            first = false;
            result.AddRange(line);
        }

        return result;
    }

    /// <summary>
    /// Parse tree nodes; a GroupNode's Children can hold further groups to any depth.
    /// </summary>
    private abstract class Node
    {
        protected Node()
        {
        }
    }

    private sealed class LiteralNode : Node
    {
        public LiteralNode(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    private sealed class TokenNode : Node
    {
        public TokenNode(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    private sealed class GroupNode : Node
    {
        public GroupNode(List<Node> children)
        {
            Children = children;
        }

        public List<Node> Children { get; }
    }
}
