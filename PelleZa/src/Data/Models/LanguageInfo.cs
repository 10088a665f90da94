using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PelleZa.Data.Models;

/// <summary>
/// Model class representing information about an available language/culture.
/// </summary>
public class LanguageInfo : INotifyPropertyChanged
{
    private string _code = string.Empty;
    private string _englishName = string.Empty;
    private string _nativeName = string.Empty;
    private CultureInfo? _cultureInfo;

    /// <summary>
    /// Initializes a new instance of the <see cref="LanguageInfo"/> class.
    /// </summary>
    /// <param name="code">The language code (e.g., "en-US").</param>
    /// <param name="englishName">The English name of the language.</param>
    /// <param name="nativeName">The native name of the language.</param>
    /// <param name="cultureInfo">The associated CultureInfo object, if available.</param>
    public LanguageInfo(string code, string englishName, string nativeName, CultureInfo? cultureInfo = null)
    {
        _code = code;
        _englishName = englishName;
        _nativeName = nativeName;
        // CultureInfo may stay null and has no setter, so it is fixed once the object is
        // constructed.
        _cultureInfo = cultureInfo;
    }

    /// <summary>
    /// Gets or sets the language code (e.g., "en-US").
    /// </summary>
    public string Code
    {
        get => _code;
        set
        {
            // String comparison here is ordinal, so the event fires only on a real change. Only
            // this property's name is raised. DisplayText and SearchText are computed on read and
            // get no notification of their own.
            if (_code != value)
            {
                _code = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets the English name of the language.
    /// </summary>
    public string EnglishName
    {
        get => _englishName;
        set
        {
            if (_englishName != value)
            {
                _englishName = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets the native name of the language.
    /// </summary>
    public string NativeName
    {
        get => _nativeName;
        set
        {
            if (_nativeName != value)
            {
                _nativeName = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets the associated CultureInfo object, if available.
    /// </summary>
    public CultureInfo? CultureInfo => _cultureInfo;

    /// <summary>
    /// Gets the display text for the language (native name followed by the English name, separated by a dash).
    /// </summary>
    public string DisplayText => $"{NativeName} - {EnglishName}";

    /// <summary>
    /// Gets the search text combining code, English name, and native name.
    /// Includes language code variants for better search matching.
    /// </summary>
    public string SearchText
    {
        get
        {
            // Code, EnglishName and NativeName must be non-null here, or the calls to
            // ToLowerInvariant, Length and Contains will throw.
            var baseText = $"{Code} {EnglishName} {NativeName}".ToLowerInvariant();
            
            // Add language code variants for better matching
            var variants = GetLanguageVariants(Code, EnglishName, NativeName);
            
            // The variants are joined after the base text and the whole string is lowercased, so a
            // filter compared against a lowercased query matches code, names and variants alike.
            return (baseText + " " + variants).ToLowerInvariant();
        }
    }

    /// <summary>
    /// Gets language code variants for better search matching.
    /// For example, "nl" for Dutch, "de" for German, etc.
    /// </summary>
    private static string GetLanguageVariants(string code, string englishName, string nativeName)
    {
        // The lookup table is rebuilt on every call, and SearchText calls this on every read, so
        // nothing is cached between reads.
        var variants = new List<string>();
        
        // Common language code variants
        var languageVariants = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["nl"] = new List<string> { "dutch", "nederlands", "flemish", "vlaams", "hollands" },
            ["de"] = new List<string> { "german", "deutsch", "allemand" },
            ["fr"] = new List<string> { "french", "français", "francais" },
            ["es"] = new List<string> { "spanish", "español", "espanol", "castellano" },
            ["it"] = new List<string> { "italian", "italiano" },
            ["pt"] = new List<string> { "portuguese", "português", "portugues" },
            ["ru"] = new List<string> { "russian", "русский", "russkiy" },
            ["ja"] = new List<string> { "japanese", "日本語", "nihongo" },
            ["zh"] = new List<string> { "chinese", "中文", "zhongwen", "mandarin", "cantonese" },
            ["ko"] = new List<string> { "korean", "한국어", "hangugeo" },
            ["ar"] = new List<string> { "arabic", "العربية", "alarabia" },
            ["pl"] = new List<string> { "polish", "polski" },
            ["tr"] = new List<string> { "turkish", "türkçe", "turkce" },
            ["sv"] = new List<string> { "swedish", "svenska" },
            ["da"] = new List<string> { "danish", "dansk" },
            ["no"] = new List<string> { "norwegian", "norsk", "bokmål", "bokmal", "nynorsk" },
            ["fi"] = new List<string> { "finnish", "suomi" },
            ["cs"] = new List<string> { "czech", "čeština", "cestina" },
            ["hu"] = new List<string> { "hungarian", "magyar" },
            ["ro"] = new List<string> { "romanian", "română", "romana" },
            ["el"] = new List<string> { "greek", "ελληνικά", "ellinika" },
            ["he"] = new List<string> { "hebrew", "עברית", "ivrit" },
            ["th"] = new List<string> { "thai", "ไทย", "thai" },
            ["vi"] = new List<string> { "vietnamese", "tiếng việt", "tieng viet" },
            ["id"] = new List<string> { "indonesian", "bahasa indonesia", "indonesia" },
            ["ms"] = new List<string> { "malay", "bahasa melayu", "melayu" }
        };
        
        // Extract base language code (first two letters) for matching
        var baseCode = code.Length >= 2 ? code.Substring(0, 2).ToLowerInvariant() : code.ToLowerInvariant();
        
        // Add variants if language code matches
        if (languageVariants.ContainsKey(baseCode))
        {
            variants.AddRange(languageVariants[baseCode]);
        }
        
        // Also check if English name contains any key words
        foreach (var kvp in languageVariants)
        {
            // Each key is matched only as a whole word of the English name, and each first variant
            // anywhere inside it, so "Dutch" pulls in the nl list while "Croatian" does not gain
            // the Romanian variants through "ro".
            if (englishName.Split(new[] { ' ', '(', ')', ',', '-' }, StringSplitOptions.RemoveEmptyEntries)
                    .Any(word => string.Equals(word, kvp.Key, StringComparison.OrdinalIgnoreCase)) ||
                englishName.Contains(kvp.Value[0], StringComparison.OrdinalIgnoreCase))
            {
                variants.AddRange(kvp.Value);
            }
        }
        
        // Distinct drops words added by both the code pass and the name pass, and repeats within
        // one list, such as "thai" in the th entry.
        return string.Join(" ", variants.Distinct());
    }

    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises the <see cref="PropertyChanged"/> event.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // CallerMemberName fills in the calling property's name, so setters can call this without
        // passing arguments.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
