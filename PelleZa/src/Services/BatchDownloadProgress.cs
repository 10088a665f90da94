using System.Linq;
using System;
using PelleZa.Data.DTOs;

namespace PelleZa.Services
{
    /// <summary>
    /// Represents progress information for a batch download operation.
    /// </summary>
    public class BatchDownloadProgress
    {
        public int TotalItems { get; set; }
        public int CompletedItems { get; set; }
        public string? CurrentItem { get; set; }
        public WorkshopDownloadProgress? CurrentItemProgress { get; set; }
        public string? Status { get; set; }
        public bool IsComplete { get; set; }
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Read-only from outside; it changes only when UpdateProgressPercentage is called, not
        /// when the other properties are set.
        /// </summary>
        public double OverallProgressPercentage { get; private set; }

        /// <summary>
        /// Computes overall progress combining completed items and current item progress.
        /// This ensures the overall progress bar reflects both completed items and progress within the current item.
        /// </summary>
        public void UpdateProgressPercentage()
        {
            try
            {
                // Also covers an empty batch, so the division below never divides by zero.
                if (TotalItems <= 0)
                {
                    OverallProgressPercentage = 0;
                    return;
                }

                // Start with completed items contribution
                double weightedProgress = CompletedItems;

                // Add contribution from current item being processed
                if (CurrentItemProgress != null && CurrentItemProgress.TotalBytes > 0)
                {
                    // Normalize to 0.0-1.0 fraction
                    var itemFraction = Math.Max(0.0, Math.Min(1.0, CurrentItemProgress.ProgressPercentage / 100.0));
                    // Example: 3 of 10 items done and the current item at 50% gives 3.5 / 10 =
                    // 35%.
                    weightedProgress += itemFraction;
                }

                // Convert to percentage and clamp
                double overallPercentage = (weightedProgress / TotalItems) * 100.0;
                // Clamped because CompletedItems may exceed TotalItems or be negative; a per-item
                // fraction is already clamped to 0..1.
                overallPercentage = Math.Max(0.0, Math.Min(100.0, overallPercentage));

                OverallProgressPercentage = overallPercentage;
            }
            catch
            {
                // Defensive: on any error, avoid throwing from progress updates
                OverallProgressPercentage = 0;
            }
        }
    }
}
