/*
 * Translation lookup addressed by component, context and key; text can be registered with its
 * context, and GetDuplicateStrings returns string lists grouped under a string key.
 */
using System.Collections.Generic;

namespace PelleZa.Services.Localization
{
    public interface ITranslationService
    {
        string GetTranslationKey(string component, string context, string key);

        string GetTranslation(string component, string context, string key);

        string GetTranslation(string component, string context, string key, params object[] args);

        void RegisterStringContext(string text, string component, string context);

        Dictionary<string, List<string>> GetDuplicateStrings();
    }
}
