namespace PelleZa.Shared.Application.Errors;

/// <summary>
/// Error that occurs during mod operations (download, update, validation).
/// </summary>
public record ModError : Error
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ModError"/> class.
    /// </summary>
    /// <param name="operation">The operation that failed.</param>
    /// <param name="workshopId">The Workshop ID of the mod.</param>
    /// <param name="modName">The name of the mod.</param>
    /// <param name="message">The error message.</param>
    /// <param name="severity">The severity level.</param>
    public ModError(
        ModOperation operation,
        ulong workshopId,
        string modName,
        string message,
        ErrorSeverity severity = ErrorSeverity.Medium)
        : base("MOD_ERROR", message, severity)
    {
        Operation = operation;
        WorkshopId = workshopId;
        // The mod name is required; a null name throws here, before any context entry is written.
        ModName = modName ?? throw new ArgumentNullException(nameof(modName));

        // All three values are always written to the context, since none of them is optional for a
        // mod error.
        Context["Operation"] = operation.ToString();
        // The workshop ID is stored as the raw ulong.
        Context["WorkshopId"] = workshopId;
        Context["ModName"] = modName;
    }

    /// <summary>
    /// Gets the Workshop ID.
    /// </summary>
    public ulong WorkshopId { get; }

    /// <summary>
    /// Gets the name of the mod.
    /// </summary>
    public string ModName { get; }

    /// <summary>
    /// Gets the operation that failed.
    /// </summary>
    public ModOperation Operation { get; }

    /// <summary>
    /// Creates a download failed error.
    /// </summary>
    /// <param name="workshopId">The Workshop ID.</param>
    /// <param name="modName">The mod name.</param>
    /// <param name="reason">The failure reason.</param>
    /// <returns>A new <see cref="ModError"/> instance.</returns>
    public static ModError DownloadFailed(ulong workshopId, string modName, string reason)
    {
        // Download, update and validation failures all use Medium severity and differ only in the
        // operation and the message prefix.
        return new ModError(
            ModOperation.Download,
            workshopId,
            modName,
            $"Failed to download mod: {reason}",
            ErrorSeverity.Medium);
    }

    /// <summary>
    /// Creates an update failed error.
    /// </summary>
    /// <param name="workshopId">The Workshop ID.</param>
    /// <param name="modName">The mod name.</param>
    /// <param name="reason">The failure reason.</param>
    /// <returns>A new <see cref="ModError"/> instance.</returns>
    public static ModError UpdateFailed(ulong workshopId, string modName, string reason)
    {
        return new ModError(
            ModOperation.Update,
            workshopId,
            modName,
            $"Failed to update mod: {reason}",
            ErrorSeverity.Medium);
    }

    /// <summary>
    /// Creates a validation failed error.
    /// </summary>
    /// <param name="workshopId">The Workshop ID.</param>
    /// <param name="modName">The mod name.</param>
    /// <param name="reason">The failure reason.</param>
    /// <returns>A new <see cref="ModError"/> instance.</returns>
    public static ModError ValidationFailed(ulong workshopId, string modName, string reason)
    {
        // This validation failure carries the MOD_ERROR code rather than VALIDATION_ERROR, because
        // it is reported as a failed mod operation.
        return new ModError(
            ModOperation.Validate,
            workshopId,
            modName,
            $"Mod validation failed: {reason}",
            ErrorSeverity.Medium);
    }
}
