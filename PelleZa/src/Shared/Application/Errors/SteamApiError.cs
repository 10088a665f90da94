using System.Net;

namespace PelleZa.Shared.Application.Errors;

/// <summary>
/// Error that occurs during Steam API operations.
/// </summary>
public record SteamApiError : Error
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SteamApiError"/> class.
    /// </summary>
    /// <param name="endpoint">The API endpoint.</param>
    /// <param name="message">The error message.</param>
    /// <param name="statusCode">The HTTP status code.</param>
    /// <param name="workshopId">The Workshop ID, if applicable.</param>
    /// <param name="severity">The severity level.</param>
    public SteamApiError(
        string endpoint,
        string message,
        HttpStatusCode? statusCode = null,
        ulong? workshopId = null,
        ErrorSeverity severity = ErrorSeverity.Medium)
        : base("STEAM_API_ERROR", message, severity)
    {
        // A null endpoint throws before any property or context entry is set, so no half-built
        // error is ever returned.
        Endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        StatusCode = statusCode;
        WorkshopId = workshopId;

        // Endpoint always goes into the context, while status code and workshop ID are added only
        // when supplied, so the context never holds null entries.
        Context["Endpoint"] = endpoint;
        if (statusCode.HasValue)
        {
            // Stored as an int, so a 429 status appears as the number 429 rather than the name
            // TooManyRequests.
            Context["StatusCode"] = (int)statusCode.Value;
        }
        if (workshopId.HasValue)
        {
            Context["WorkshopId"] = workshopId.Value;
        }
    }

    /// <summary>
    /// Gets the HTTP status code.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }

    /// <summary>
    /// Gets the Workshop ID, if applicable.
    /// </summary>
    public ulong? WorkshopId { get; }

    /// <summary>
    /// Gets the API endpoint.
    /// </summary>
    public string Endpoint { get; }

    /// <summary>
    /// Creates a rate limit error.
    /// </summary>
    /// <param name="endpoint">The endpoint.</param>
    /// <param name="retryAfter">The retry after duration.</param>
    /// <returns>A new <see cref="SteamApiError"/> instance.</returns>
    public static SteamApiError RateLimited(string endpoint, TimeSpan retryAfter)
    {
        var error = new SteamApiError(
            endpoint,
            "Steam API rate limit exceeded",
            HttpStatusCode.TooManyRequests,
            severity: ErrorSeverity.Medium);
        // The return value is ignored, so this relies on WithContext adding to this same
        // instance's context; the delay is recorded in seconds, e.g. two minutes becomes 120.
        error.WithContext("RetryAfter", retryAfter.TotalSeconds);
        return error;
    }

    /// <summary>
    /// Creates a not found error.
    /// </summary>
    /// <param name="workshopId">The Workshop ID.</param>
    /// <returns>A new <see cref="SteamApiError"/> instance.</returns>
    public static SteamApiError WorkshopNotFound(ulong workshopId)
    {
        // Low severity and a fixed endpoint name, because a missing item is an expected lookup
        // result rather than a fault of the service.
        return new SteamApiError(
            "PublishedFileDetails",
            $"Workshop item {workshopId} not found",
            workshopId: workshopId,
            severity: ErrorSeverity.Low);
    }

    /// <summary>
    /// Creates a network error.
    /// </summary>
    /// <param name="endpoint">The endpoint.</param>
    /// <param name="innerException">The inner exception.</param>
    /// <returns>A new <see cref="SteamApiError"/> instance.</returns>
    public static SteamApiError NetworkError(string endpoint, Exception innerException)
    {
        var error = new SteamApiError(
            endpoint,
            $"Network error accessing Steam API: {innerException.Message}",
            severity: ErrorSeverity.High);
        // Only the exception's type name is kept in the context, not the exception itself; its
        // message is already part of the error message.
        error.WithContext("InnerException", innerException.GetType().Name);
        return error;
    }
}
