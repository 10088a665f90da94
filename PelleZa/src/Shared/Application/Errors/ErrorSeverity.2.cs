/*
 * Severity levels with explicit values 0 to 3, rising from Low to Critical.
 */
namespace PelleZa.Shared.Application.Errors
{
    public enum ErrorSeverity
    {
        Low = 0,
        Medium = 1,
        High = 2,
        Critical = 3,
    }
}
