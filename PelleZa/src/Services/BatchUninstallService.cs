/*
 * Uninstalls a selection of mods in one call, one after another through ModSynchronizationService,
 * and reports the counts (returned, and raised as BatchCompleted).
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PelleZa.Data.DTOs;

namespace PelleZa.Services;

public class BatchUninstallService
{
    private readonly ModSynchronizationService _modSyncService;
    private readonly ILogger<BatchUninstallService> _logger;

    public event EventHandler<BatchUninstallCompletedEventArgs>? BatchCompleted;

    public BatchUninstallService(ModSynchronizationService modSyncService, ILogger<BatchUninstallService> logger)
    {
        _modSyncService = modSyncService ?? throw new ArgumentNullException(nameof(modSyncService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<BatchUninstallResult> BatchUninstallAsync(IReadOnlyList<ModDisplayDto> mods, CancellationToken cancellationToken = default)
    {
        var result = new BatchUninstallResult { BatchId = Guid.NewGuid().ToString("N"), TotalMods = mods.Count };
        var errors = new List<string>();
        foreach (ModDisplayDto mod in mods)
        {
            try
            {
                await _modSyncService.UninstallModAsync(mod.WorkshopId, cancellationToken).ConfigureAwait(false);
                result.CompletedMods++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Batch uninstall: {ModName} ({WorkshopId}) failed", mod.DisplayName, mod.WorkshopId);
                result.FailedMods++;
                errors.Add($"{mod.DisplayName}: {ex.Message}");
            }
        }

        result.IsComplete = true;
        result.IsSuccess = result.FailedMods == 0;
        result.ErrorMessage = errors.Count > 0 ? string.Join("\n", errors) : null;
        BatchCompleted?.Invoke(this, new BatchUninstallCompletedEventArgs(result));
        return result;
    }
}

public class BatchUninstallCompletedEventArgs(BatchUninstallResult result) : EventArgs
{
    public BatchUninstallResult Result { get; } = result;
}
