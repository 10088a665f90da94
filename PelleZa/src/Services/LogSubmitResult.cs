/*
 * The outcome of sending the current log file to the website.
 */
namespace PelleZa.Services;

public enum LogSubmitResult
{
    Success,
    NoLog,
    Failed,
    NotEnabled,
    RateLimited,
}
