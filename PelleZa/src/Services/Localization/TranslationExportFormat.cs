/*
 * Defines the JSON shape used to export a culture's translations, and the immutable result objects
 * returned by export and import operations. TranslationExportFormat serializes to a root object
 * with "metadata" and "translations" properties. These are the same two names that the validation
 * service's JSON structure check requires. ExportResult and ImportResult can only be built through
 * their static factories, so each result is either a success carrying counts or a failure carrying
 * a message.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using PelleZa.Data.Models;

namespace PelleZa.Services.Localization;

public class TranslationExportFormat
{
    [JsonPropertyName("metadata")]
    public TranslationMetadata Metadata { get; set; } = null!;

    [JsonPropertyName("translations")]
    public Dictionary<string, string> Translations { get; set; } = new();
}

public class ExportResult
{
    public bool Success { get; }
    public string? FilePath { get; }
    public int TranslationCount { get; }
    public string? ErrorMessage { get; }

    /// <summary>
    /// Private so that callers must go through CreateSuccess or CreateFailure; the default
    /// arguments leave unused fields null or zero.
    /// </summary>
    private ExportResult(bool success, string? filePath = null, int translationCount = 0, string? errorMessage = null)
    {
        Success = success;
        FilePath = filePath;
        TranslationCount = translationCount;
        ErrorMessage = errorMessage;
    }

    public static ExportResult CreateSuccess(string filePath, int translationCount)
    {
        return new ExportResult(true, filePath, translationCount);
    }

    public static ExportResult CreateFailure(string errorMessage)
    {
        return new ExportResult(false, null, 0, errorMessage);
    }
}

public class ImportResult
{
    public bool Success { get; }
    public string? Culture { get; }
    public int ImportedCount { get; }
    public int UpdatedCount { get; }
    public int SkippedCount { get; }
    public string? ErrorMessage { get; }

    private ImportResult(bool success, string? culture = null, int importedCount = 0, int updatedCount = 0,
        int skippedCount = 0, string? errorMessage = null)
    {
        Success = success;
        Culture = culture;
        ImportedCount = importedCount;
        UpdatedCount = updatedCount;
        SkippedCount = skippedCount;
        ErrorMessage = errorMessage;
    }

    public static ImportResult CreateSuccess(string culture, int importedCount, int updatedCount, int skippedCount)
    {
        return new ImportResult(true, culture, importedCount, updatedCount, skippedCount);
    }

    /// <summary>
    /// A failure reports no culture and zero imported, updated and skipped counts, so callers
    /// should read ErrorMessage rather than the counts.
    /// </summary>
    public static ImportResult CreateFailure(string errorMessage)
    {
        return new ImportResult(false, null, 0, 0, 0, errorMessage);
    }
}
