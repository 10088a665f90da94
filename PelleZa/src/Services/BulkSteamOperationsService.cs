/*
 * Progress and completion of bulk Steam operations on a mod selection, as the Mods tab listens
 * for them.
 */
using System;
using System.Collections.Generic;

namespace PelleZa.Services;

public class BulkSteamOperationsService
{
    public event EventHandler<BulkOperationProgressEventArgs>? ProgressChanged;
    public event EventHandler<BulkOperationCompletedEventArgs>? OperationCompleted;
}

public class BulkOperationProgress
{
    public string CurrentOperation { get; set; } = string.Empty;
    public int TotalItems { get; set; }
    public int CompletedItems { get; set; }
    public int SuccessfulItems { get; set; }
    public int FailedItems { get; set; }
    public double Percentage => TotalItems > 0 ? CompletedItems * 100.0 / TotalItems : 0;
}

public class BulkOperationResult
{
    public List<long> SuccessfulItems { get; } = [];
    public List<long> FailedItems { get; } = [];
    public TimeSpan Duration { get; set; }
}

public class BulkOperationProgressEventArgs(BulkOperationProgress progress) : EventArgs
{
    public BulkOperationProgress Progress { get; } = progress;
}

public class BulkOperationCompletedEventArgs(BulkOperationResult result) : EventArgs
{
    public BulkOperationResult Result { get; } = result;
}
