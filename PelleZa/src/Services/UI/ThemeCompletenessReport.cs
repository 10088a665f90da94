/*
 * Holds the result of comparing a theme's colour tokens with the default theme's, plus a derived
 * completion percentage.
 */
using System.Collections.Generic;

namespace PelleZa.Services.UI;

/// <summary>
/// Reports on a theme's completeness compared to the default theme: which needed color tokens
/// it defines, which it's missing, and any extras it defines that nothing uses.
/// </summary>
public class ThemeCompletenessReport
{
    public bool IsComplete { get; set; }
    public List<string> MissingTokens { get; set; } = new();
    public List<string> ExtraTokens { get; set; } = new();
    public int TotalTokens { get; set; }
    public int ProvidedTokens { get; set; }
    /// <summary>
    /// With 45 tokens provided out of 60, this gives 45 / 60 * 100 = 75; a total of zero returns 0
    /// instead of dividing by zero.
    /// </summary>
    public double CompletionPercentage => TotalTokens > 0 ? (double)ProvidedTokens / TotalTokens * 100 : 0;
}
