/*
 * Checks translation keys, values, culture codes, raw file bytes and imported JSON against fixed
 * limits and patterns, returning a ValidationResult instead of throwing. Each single-item check
 * returns the first rule it breaks, in a fixed order. ValidateCompleteTranslationSet runs the key
 * and value checks over a whole dictionary and gathers every failure into one message. The JSON
 * check requires the "metadata" and "translations" shape that TranslationExportFormat serializes.
 * The compiled regexes are static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelleZa.Services.Localization;

/// <summary>
/// Validates translation files and content integrity
/// </summary>
public class TranslationValidationService : ITranslationValidationService
{
    private readonly ILogger<TranslationValidationService> _logger;
    /// <summary>
    /// Limits count UTF-16 characters as reported by string.Length.
    /// </summary>
    private const int MaxKeyLength = 256;
    private const int MaxValueLength = 2048;
    private const int MaxCultureLength = 16;

    // Regex patterns for validation
    private static readonly Regex KeyPattern = new(@"^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.Compiled);
    /// <summary>
    /// Covers C0 control characters except tab, line feed and carriage return, plus DEL and the C1
    /// range, so multi-line values remain valid.
    /// </summary>
    private static readonly Regex DangerousUnicodePattern = new(@"[\u0000-\u0008\u000B\u000C\u000E-\u001F\u007F-\u009F]", RegexOptions.Compiled);
    /// <summary>
    /// Singleline lets "." span line breaks, so a script block split over lines is caught; the lazy
    /// quantifier stops at the first closing tag.
    /// </summary>
    private static readonly Regex ScriptTagPattern = new(@"<script[^>]*>.*?</script>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Matches "on" anywhere, followed by one or more word characters and "=", case-insensitively.
    /// So "onclick=" is rejected, and so is ordinary text such as "Conditional =".
    /// </summary>
    private static readonly Regex EventHandlerPattern = new(@"on\w+\s*=", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public TranslationValidationService(ILogger<TranslationValidationService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Validates that a translation key meets format requirements
    /// </summary>
    public ValidationResult ValidateTranslationKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return ValidationResult.Failure("Translation key cannot be null or empty");

        if (key.Length > MaxKeyLength)
            return ValidationResult.Failure($"Translation key exceeds maximum length of {MaxKeyLength} characters");

        // Example: "Main_Title" passes, while "1Title", "_Title" and "Main-Title" fail.
        if (!KeyPattern.IsMatch(key))
            return ValidationResult.Failure($"Translation key '{key}' contains invalid characters. Keys must start with a letter and contain only letters, numbers, and underscores");

        return ValidationResult.Success();
    }

    /// <summary>
    /// Validates that a translation value doesn't contain dangerous content
    /// </summary>
    public ValidationResult ValidateTranslationValue(string value)
    {
        if (value == null)
            return ValidationResult.Failure("Translation value cannot be null");

        if (value.Length > MaxValueLength)
            return ValidationResult.Failure($"Translation value exceeds maximum length of {MaxValueLength} characters");

        if (DangerousUnicodePattern.IsMatch(value))
            return ValidationResult.Failure("Translation value contains dangerous control characters or Unicode sequences");

        if (value.Contains('\0'))
            return ValidationResult.Failure("Translation value contains null bytes");

        if (ScriptTagPattern.IsMatch(value))
            return ValidationResult.Failure("Translation value contains script tags (XSS prevention)");

        if (EventHandlerPattern.IsMatch(value))
            return ValidationResult.Failure("Translation value contains event handlers (XSS prevention)");

        // Rejects a value once any single character repeats 100 times in a row.
        if (ContainsRepeatedCharacter(value, 100))
            return ValidationResult.Failure("Translation value contains suspiciously long repeated character sequences");

        return ValidationResult.Success();
    }

    /// <summary>
    /// Validates that a culture code is valid
    /// </summary>
    public ValidationResult ValidateCultureCode(string culture)
    {
        if (string.IsNullOrWhiteSpace(culture))
            return ValidationResult.Failure("Culture code cannot be null or empty");

        if (culture.Length > MaxCultureLength)
            return ValidationResult.Failure($"Culture code exceeds maximum length of {MaxCultureLength} characters");

        // Basic CultureInfo validation pattern
        var cultureRegex = new Regex(@"^[a-z]{2}(-[A-Z]{2})?$|^custom-[a-z0-9-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        if (!cultureRegex.IsMatch(culture))
            return ValidationResult.Failure($"Culture code '{culture}' has invalid format. Use standard format (e.g., 'en-GB') or custom format (e.g., 'custom-xyz')");

        return ValidationResult.Success();
    }

    /// <summary>
    /// Validates JSON structure integrity
    /// </summary>
    public ValidationResult ValidateJsonStructure(string jsonContent)
    {
        if (string.IsNullOrWhiteSpace(jsonContent))
            return ValidationResult.Failure("JSON content cannot be null or empty");

        try
        {
            // Parse failures surface as JsonException and are reported without logging. A root
            // that is not an object, such as an array, makes TryGetProperty throw
            // InvalidOperationException, which lands in the general catch below and is logged.
            using var document = JsonDocument.Parse(jsonContent);
            
            // Check for required structure
            if (!document.RootElement.TryGetProperty("metadata", out var metadata))
                return ValidationResult.Failure("JSON is missing required 'metadata' property");

            if (!document.RootElement.TryGetProperty("translations", out var translations))
                return ValidationResult.Failure("JSON is missing required 'translations' property");

            // Validate metadata structure
            if (!metadata.TryGetProperty("culture", out _))
                return ValidationResult.Failure("Metadata is missing required 'culture' property");

            // Validate translations structure
            if (translations.ValueKind != JsonValueKind.Object)
                return ValidationResult.Failure("Translations must be an object");

            return ValidationResult.Success();
        }
        catch (JsonException ex)
        {
            return ValidationResult.Failure($"Invalid JSON format: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error validating JSON structure");
            return ValidationResult.Failure($"Error validating JSON: {ex.Message}");
        }
    }

    /// <summary>
    /// Validates encoding and character safety
    /// </summary>
    public ValidationResult ValidateEncoding(byte[] data)
    {
        try
        {
            // Check for valid UTF-8
            var text = new System.Text.UTF8Encoding(false, true).GetString(data);
            
            // Check for BOM
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            {
                _logger.LogDebug("JSON file contains UTF-8 BOM");
            }

            return ValidationResult.Success();
        }
        catch (System.Text.DecoderFallbackException ex)
        {
            return ValidationResult.Failure($"Invalid UTF-8 encoding: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error validating encoding");
            return ValidationResult.Failure($"Error validating encoding: {ex.Message}");
        }
    }

    /// <summary>
    /// Validates complete translation set
    /// </summary>
    public ValidationResult ValidateCompleteTranslationSet(Dictionary<string, string> translations)
    {
        // A null or empty dictionary fails outright rather than passing vacuously.
        if (translations == null || translations.Count == 0)
            return ValidationResult.Failure("Translation set cannot be empty");

        var errors = new List<string>();

        // Every entry is checked without stopping at the first error, so a bad key and a bad value
        // on one entry add two lines.
        foreach (var kvp in translations)
        {
            var keyValidation = ValidateTranslationKey(kvp.Key);
            if (!keyValidation.IsValid)
                errors.Add($"Key '{kvp.Key}': {keyValidation.ErrorMessage}");

            var valueValidation = ValidateTranslationValue(kvp.Value);
            if (!valueValidation.IsValid)
                errors.Add($"Value for key '{kvp.Key}': {valueValidation.ErrorMessage}");
        }

        if (errors.Count > 0)
        {
            // Example: two failing entries give "Validation failed:" followed by two
            // newline-separated lines, each prefixed with its key.
            return ValidationResult.Failure($"Validation failed:\n{string.Join("\n", errors)}");
        }

        return ValidationResult.Success();
    }

    private bool ContainsRepeatedCharacter(string value, int threshold)
    {
        // Strings shorter than the threshold cannot hold a run that long, so the scan is skipped.
        if (value.Length < threshold)
            return false;

        // Starts as null so the first character always begins a new run with count 1. Example with
        // threshold 100: 100 identical characters reach a count of 100 on the last one and return
        // true, while 99 followed by a different character reset the count to 1.
        char? lastChar = null;
        int repeatCount = 0;

        foreach (var c in value)
        {
            if (c == lastChar)
            {
                repeatCount++;
                if (repeatCount >= threshold)
                    return true;
            }
            else
            {
                lastChar = c;
                repeatCount = 1;
            }
        }

        return false;
    }
}

/// <summary>
/// Represents the result of a validation operation
/// </summary>
public class ValidationResult
{
    public bool IsValid { get; }
    public string? ErrorMessage { get; }

    /// <summary>
    /// Success results carry a null ErrorMessage; only Failure sets one.
    /// </summary>
    private ValidationResult(bool isValid, string? errorMessage = null)
    {
        IsValid = isValid;
        ErrorMessage = errorMessage;
    }

    public static ValidationResult Success() => new(true);
    public static ValidationResult Failure(string errorMessage) => new(false, errorMessage);
}
