/*
 * Pulls strings out of XAML or C# source text into dictionaries of StringContext.
 */
using System.Collections.Generic;

namespace PelleZa.Services.Localization
{
    public interface ITranslationKeyExtractor
    {
        Dictionary<string, StringContext> ExtractStringsFromXaml(string xamlContent, string fileName);

        Dictionary<string, StringContext> ExtractStringsFromCSharp(string csharpContent, string fileName);

        /// <summary>
        /// Takes such a dictionary and returns StringContext lists grouped under a string key.
        /// </summary>
        Dictionary<string, List<StringContext>> DetectDuplicates(Dictionary<string, StringContext> allStrings);
    }
}
