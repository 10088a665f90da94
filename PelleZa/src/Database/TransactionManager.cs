/*
 * Gives each call its own context and transaction. Disposing an uncommitted transaction rolls it
 * back, so an exception from the work leaves the database as it was.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PelleZa.Data;

namespace PelleZa.Database;

public sealed class TransactionManager : ITransactionManager
{
    private readonly IDbContextFactory<WelvarenDbContext> _contextFactory;

    public TransactionManager(IDbContextFactory<WelvarenDbContext> contextFactory)
    {
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
    }

    public Task ExecuteInTransactionAsync(Func<WelvarenDbContext, Task> operation) =>
        ExecuteInTransactionAsync<bool>(async context =>
        {
            await operation(context).ConfigureAwait(false);
            return true;
        });

    public async Task<T> ExecuteInTransactionAsync<T>(Func<WelvarenDbContext, Task<T>> operation)
    {
        await using var context = await _contextFactory.CreateDbContextAsync().ConfigureAwait(false);
        await using var transaction = await context.Database.BeginTransactionAsync().ConfigureAwait(false);
        var result = await operation(context).ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);
        return result;
    }
}
