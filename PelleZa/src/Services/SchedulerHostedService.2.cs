/*
 * Registers a recurring "steam-status-refresh" timer when the host starts, with a 30-second
 * interval. Each tick hands a task to the background task coordinator, and that task currently
 * only awaits a completed task. ExecuteAsync returns at once, leaving the timer registration in
 * place.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services;

/// <summary>
/// Hosted service for running scheduled background tasks
/// </summary>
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

        _timerService.CreateTimer("steam-status-refresh", TimeSpan.FromSeconds(30), () =>
        {
            // The coordinator's returned task is discarded, so the timer callback does not wait
            // for it. The host's stoppingToken is passed along so the coordinator can see
            // shutdown.
            _ = _taskCoordinator.StartTaskAsync("steam-status-refresh",
                async ct =>
                {
                    await Task.CompletedTask;
                },
                stoppingToken);
        });

        return Task.CompletedTask;
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("SchedulerHostedService stopping");
        return base.StopAsync(cancellationToken);
    }
}
