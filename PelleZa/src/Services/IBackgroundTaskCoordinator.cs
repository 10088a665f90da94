using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelleZa.Services;

public interface IBackgroundTaskCoordinator
{
    Task StartTaskAsync(string taskName, Func<CancellationToken, Task> task, CancellationToken cancellationToken = default);

    void CancelAllTasks();
}
