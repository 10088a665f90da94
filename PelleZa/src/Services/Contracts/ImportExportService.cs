/*
 * Holds plain data classes for exporting data and importing profiles. These carry the exported
 * payload, the imported profile and its source version, duplicate-check outcomes, and the import
 * choices.
 */
namespace PelleZa.Services.Contracts;

public class ExportOptions
{
}

public class ExportData
{
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// Starts at "1.0" unless it is set.
    /// </summary>
    public string Version { get; set; } = "1.0";
    /// <summary>
    /// Defaults to a bare object, so Data is never null unless it is set to null.
    /// </summary>
    public object Data { get; set; } = new object();
}

public class ImportResult<T>
{
    public T? Profile { get; set; } = default;
    public string SourceVersion { get; set; } = string.Empty;
    public object? AdditionalData { get; set; }
}

public class DuplicateCheckResult<T>
{
    public bool IsDuplicate { get; set; }
    public bool IsIdentical { get; set; }
    public T? ExistingProfile { get; set; }
    public string? Message { get; set; }
}

public class ImportContext
{
    public object? AdditionalData { get; set; }
}

public class ImportOptions
{
    public bool UpdateIfExists { get; set; }
    public bool AddAsNew { get; set; }
}
