/*
 * The database monitoring service as its callers hold it: registered per scope and disposed when
 * the app exits.
 */
using System;

namespace PelleZa.Services;

public interface IDatabaseMonitoringService : IDisposable
{
}
