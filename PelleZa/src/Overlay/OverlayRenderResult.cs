/*
 * Carries the output of one template render: the final text, the token names the renderer did not
 * recognise, and the pieces that make up the text.
 */
using System.Collections.Generic;

namespace PelleZa.Overlay;

/// <summary>Result of rendering a template. `Text` is the shipped display string.</summary>
public sealed class OverlayRenderResult
{
    public OverlayRenderResult(string text, IReadOnlyList<string> unknownTokens, IReadOnlyList<OverlaySegment> segments)
    {
        Text = text;
        UnknownTokens = unknownTokens;
        Segments = segments;
    }

    public string Text { get; }
    public IReadOnlyList<string> UnknownTokens { get; }
    public IReadOnlyList<OverlaySegment> Segments { get; }
}
