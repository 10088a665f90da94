using System.Collections.Generic;

namespace PelleZa.Services.Localization
{
    /// <summary>
    /// Service for extracting hardcoded strings from XAML and C# files
    /// </summary>
    public interface ITranslationKeyExtractor
    {
        /// <summary>
        /// Extract hardcoded strings from XAML file
        /// </summary>
        /// <param name="xamlContent">XAML file content</param>
        /// <param name="fileName">File name/path for context</param>
        /// <returns>Dictionary of extracted strings with context information</returns>
        Dictionary<string, StringContext> ExtractStringsFromXaml(string xamlContent, string fileName);

        /// <summary>
        /// Extract hardcoded strings from C# file
        /// </summary>
        /// <param name="csharpContent">C# file content</param>
        /// <param name="fileName">File name/path for context</param>
        /// <returns>Dictionary of extracted strings with context information</returns>
        Dictionary<string, StringContext> ExtractStringsFromCSharp(string csharpContent, string fileName);

        /// <summary>
        /// Detect duplicate strings across all extracted strings
        /// </summary>
        /// <param name="allStrings">Dictionary of all extracted strings</param>
        /// <returns>Dictionary of duplicate strings with all their contexts</returns>
        Dictionary<string, List<StringContext>> DetectDuplicates(Dictionary<string, StringContext> allStrings);
    }
}
