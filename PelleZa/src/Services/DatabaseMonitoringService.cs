/*
 * Holds nothing yet that needs releasing; App disposes it on exit with the other services.
 */
namespace PelleZa.Services;

public sealed class DatabaseMonitoringService : IDatabaseMonitoringService
{
    public void Dispose()
    {
    }
}
