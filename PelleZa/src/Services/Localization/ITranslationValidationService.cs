using System.Collections.Generic;

namespace PelleZa.Services.Localization
{
    /// <summary>
    /// Service for validating translation files and content
    /// Provides comprehensive validation for security, encoding, and structure
    /// </summary>
    public interface ITranslationValidationService
    {
        /// <summary>
        /// Validate a translation key format
        /// </summary>
        /// <param name="key">Translation key to validate</param>
        /// <returns>Validation result</returns>
        ValidationResult ValidateTranslationKey(string key);

        /// <summary>
        /// Validate a translation value
        /// </summary>
        /// <param name="value">Translation value to validate</param>
        /// <returns>Validation result</returns>
        ValidationResult ValidateTranslationValue(string value);

        /// <summary>
        /// Validate a culture code format
        /// </summary>
        /// <param name="culture">Culture code to validate</param>
        /// <returns>Validation result</returns>
        ValidationResult ValidateCultureCode(string culture);

        /// <summary>
        /// Validate JSON structure and syntax
        /// </summary>
        /// <param name="jsonContent">JSON string to validate</param>
        /// <returns>Validation result</returns>
        ValidationResult ValidateJsonStructure(string jsonContent);

        /// <summary>
        /// Validate file encoding is UTF-8
        /// </summary>
        /// <param name="data">File data to validate</param>
        /// <returns>Validation result</returns>
        ValidationResult ValidateEncoding(byte[] data);

        /// <summary>
        /// Complete validation of a translation set
        /// </summary>
        /// <param name="translations">Dictionary of translations to validate</param>
        /// <returns>Validation result</returns>
        ValidationResult ValidateCompleteTranslationSet(Dictionary<string, string> translations);
    }
}
