/*
 * Runs a piece of database work on a fresh WelvarenDbContext that is disposed when the work ends.
 */
using System;
using System.Threading.Tasks;
using PelleZa.Data;

namespace PelleZa.Database;

public interface IDatabaseContextRunner
{
    Task ExecuteAsync(Func<WelvarenDbContext, Task> operation);

    Task<T> ExecuteAsync<T>(Func<WelvarenDbContext, Task<T>> operation);
}
