/*
 * Runs a piece of database work inside one transaction: committed when it returns, rolled back
 * when it throws.
 */
using System;
using System.Threading.Tasks;
using PelleZa.Data;

namespace PelleZa.Database;

public interface ITransactionManager
{
    Task ExecuteInTransactionAsync(Func<WelvarenDbContext, Task> operation);

    Task<T> ExecuteInTransactionAsync<T>(Func<WelvarenDbContext, Task<T>> operation);
}
