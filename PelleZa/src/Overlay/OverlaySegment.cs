/*
 * Holds one rendered piece of template output: its text plus the token name that produced it,
 * which lets callers tell token output from literal text.
 */
namespace PelleZa.Overlay;

/// <summary>One rendered piece of a template. A `{token}`'s segment carries its name.</summary>
public readonly struct OverlaySegment
{
    public OverlaySegment(string text, string? token)
    {
        Text = text;
        Token = token;
    }

    public string Text { get; }
    /// <summary>The token name when this segment was produced by a `{token}`; null for literals and groups.</summary>
    public string? Token { get; }
}
