using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelleZa.Services;

public interface IConcurrencyLimiter
{
    Task<T> ExecuteWithLimitAsync<T>(Func<Task<T>> operation, CancellationToken cancellationToken = default);

    Task ExecuteWithLimitAsync(Func<Task> operation, CancellationToken cancellationToken = default);
}
