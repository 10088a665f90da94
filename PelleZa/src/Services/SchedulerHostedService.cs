/*
 * Hosted service that, when the host starts it, registers one 30-second recurring timer named
 * "steam-status-refresh" with the TimerService; each tick hands a task of the same name to the
 * background task coordinator without awaiting it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services;

public sealed class SchedulerHostedService : BackgroundService
{
    private readonly ILogger<SchedulerHostedService> _logger;
    private readonly TimerService _timerService;
    private readonly IBackgroundTaskCoordinator _taskCoordinator;

    public SchedulerHostedService(
        ILogger<SchedulerHostedService> logger,
        TimerService timerService,
        IBackgroundTaskCoordinator taskCoordinator)
    {
        _logger = logger;
        _timerService = timerService;
        _taskCoordinator = taskCoordinator;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("SchedulerHostedService starting");

        // Start a periodic timer that fires every 30s.
        _timerService.CreateTimer("steam-status-refresh", TimeSpan.FromSeconds(30), () =>
        {
            // Queue a background task on the coordinator
            _ = _taskCoordinator.StartTaskAsync("steam-status-refresh", async ct =>
            {
                await Task.CompletedTask;
            }, stoppingToken);
        });

        // Returns at once after registering; the periodic work lives in the registered timer, not
        // in this method.
        return Task.CompletedTask;
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("SchedulerHostedService stopping");
        // The base StopAsync cancels stoppingToken, the same token handed to each queued task.
        return base.StopAsync(cancellationToken);
    }
}
