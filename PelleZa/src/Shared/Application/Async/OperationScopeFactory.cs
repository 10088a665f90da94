using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace PelleZa.Shared.Application.Async;

/// <summary>
/// Process-wide registry; scopes created through Create are never added to it, so CancelAllScopes
/// does not reach them.
/// </summary>
public static class OperationScopeFactory
{
    private static readonly ConcurrentDictionary<string, OperationScope> _activeScopes = new();

    public static OperationScope Create(ILogger logger, string operationName, string? correlationId = null)
    {
        return new OperationScope(logger, operationName, correlationId);
    }

    public static OperationScope GetOrCreateScope(
        string scopeName,
        ILogger logger,
        string operationName,
        string? correlationId = null)
    {
        // An existing scope under scopeName is returned as is; the logger, operationName and
        // correlationId passed here are then ignored.
        return _activeScopes.GetOrAdd(scopeName, _ => new OperationScope(logger, operationName, correlationId));
    }

    public static void CancelAllScopes()
    {
        foreach (var key in _activeScopes.Keys)
        {
            if (_activeScopes.TryRemove(key, out var scope))
            {
                scope.Cancel();
            }
        }
        // Each scope is removed as it is cancelled, so a later GetOrCreateScope with the same name builds a fresh
        // scope instead of reusing a cancelled one.
    }
}
