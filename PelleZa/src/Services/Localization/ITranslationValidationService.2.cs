/*
 * Checks that each return a ValidationResult: keys, values, culture codes, JSON text, raw bytes
 * for encoding, and a whole key-to-text dictionary at once.
 */
using System.Collections.Generic;

namespace PelleZa.Services.Localization
{
    public interface ITranslationValidationService
    {
        ValidationResult ValidateTranslationKey(string key);

        ValidationResult ValidateTranslationValue(string value);

        ValidationResult ValidateCultureCode(string culture);

        ValidationResult ValidateJsonStructure(string jsonContent);

        ValidationResult ValidateEncoding(byte[] data);

        ValidationResult ValidateCompleteTranslationSet(Dictionary<string, string> translations);
    }
}
