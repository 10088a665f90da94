/*
 * Analyzes a Theme into a ThemeCompletenessReport and exposes the default color tokens as a
 * read-only set.
 */
using System.Collections.Generic;
using PelleZa.Data.Models;

namespace PelleZa.Services.UI
{
    public interface IThemeCompletenessService
    {
        ThemeCompletenessReport AnalyzeTheme(Theme theme);

        IReadOnlySet<string> GetDefaultColorTokens();
    }
}
