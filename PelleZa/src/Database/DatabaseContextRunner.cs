/*
 * Takes a context from the pooled factory for each call, so callers on any thread never share one.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PelleZa.Data;

namespace PelleZa.Database;

public sealed class DatabaseContextRunner : IDatabaseContextRunner
{
    private readonly IDbContextFactory<WelvarenDbContext> _contextFactory;

    public DatabaseContextRunner(IDbContextFactory<WelvarenDbContext> contextFactory)
    {
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
    }

    public async Task ExecuteAsync(Func<WelvarenDbContext, Task> operation)
    {
        // The operation is awaited inside the using scope, so the context is disposed only after
        // its task finishes, whether it succeeds or throws.
        await using var context = await _contextFactory.CreateDbContextAsync().ConfigureAwait(false);
        await operation(context).ConfigureAwait(false);
    }

    public async Task<T> ExecuteAsync<T>(Func<WelvarenDbContext, Task<T>> operation)
    {
        // Return fully loaded results: a deferred query returned as T would run later against the
        // disposed context.
        await using var context = await _contextFactory.CreateDbContextAsync().ConfigureAwait(false);
        return await operation(context).ConfigureAwait(false);
    }
}
