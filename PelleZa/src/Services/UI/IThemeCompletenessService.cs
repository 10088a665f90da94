/*
 * Produces a completeness report for a theme and lists the default color tokens.
 */
using System.Collections.Generic;
using PelleZa.Data.Models;

namespace PelleZa.Services.UI;

public interface IThemeCompletenessService
{
    ThemeCompletenessReport AnalyzeTheme(Theme theme);
    IReadOnlySet<string> GetDefaultColorTokens();
}
