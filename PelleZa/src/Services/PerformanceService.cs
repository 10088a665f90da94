/*
 * Helpers that keep a WPF server browser responsive. They set DataGrids up for virtualization and
 * read-only use, push batches of server and mod rows into bound ObservableCollections on the UI
 * dispatcher, and pull data in through a caller-supplied loader. They also defer or queue work
 * onto the UI thread, trim and filter server lists, and hold one metrics object. The dispatcher is
 * captured once in the constructor and used by the batch updates and ExecuteOnUIThreadAsync, and
 * both batch updates share one lock object. RecordUpdate writes the metrics instance that
 * GetPerformanceMetrics hands back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using PelleZa.Data.DTOs;
using PelleZa.Database;

namespace PelleZa.Services
{
    public class PerformanceService
    {
        private readonly ILogger<PerformanceService> _logger;
        private readonly Dispatcher _dispatcher;
        private readonly object _updateLock = new();
        private readonly PerformanceMetrics _metrics = new();

        public PerformanceService(ILogger<PerformanceService> logger)
        {
            _logger = logger;
            // Dispatcher.CurrentDispatcher returns the dispatcher of the constructing thread,
            // creating one if it has none. The service must therefore be constructed on the UI
            // thread for the batch updates and ExecuteOnUIThreadAsync to reach the bound controls.
            _dispatcher = Dispatcher.CurrentDispatcher;
        }

        public void EnableDataGridVirtualization(DataGrid dataGrid)
        {
            // Row and column virtualization make the grid create containers only for visible
            // cells, which keeps large server lists cheap to scroll.
            dataGrid.EnableRowVirtualization = true;
            dataGrid.EnableColumnVirtualization = true;
        }

        /// <summary>
        /// Makes the grid read-only and single-row-select, with sortable and resizable columns.
        /// Because AutoGenerateColumns is off, the grid shows only the columns already defined on
        /// it.
        /// </summary>
        public void OptimizeDataGridPerformance(DataGrid dataGrid)
        {
            dataGrid.CanUserAddRows = false;
            dataGrid.CanUserDeleteRows = false;
            dataGrid.CanUserReorderColumns = false;
            dataGrid.CanUserResizeColumns = true;
            dataGrid.CanUserSortColumns = true;
            dataGrid.AutoGenerateColumns = false;
            dataGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
            dataGrid.GridLinesVisibility = DataGridGridLinesVisibility.None;
            dataGrid.RowHeaderWidth = 0;
            dataGrid.SelectionMode = DataGridSelectionMode.Single;
            dataGrid.SelectionUnit = DataGridSelectionUnit.FullRow;
        }

        /// <summary>
        /// Copies newServers into servers on the UI thread, optionally clearing it first, and each
        /// Add raises its own change notification. Invoke rethrows exceptions from the delegate, so
        /// a failure inside it lands in the catches below and is logged, not passed to the caller.
        /// Items added before the failure stay in the collection.
        /// </summary>
        public void BatchUpdateServers(System.Collections.ObjectModel.ObservableCollection<ServerDisplayDto> servers, IEnumerable<ServerDisplayDto> newServers, bool clearFirst = false)
        {
            {
                try
                {
                    // Invoke is synchronous, so the caller waits until the UI thread has applied
                    // the whole batch; the lock is taken there. An ObservableCollection bound to
                    // a grid must be changed on its owning thread.
                    _dispatcher.Invoke(() =>
                    {
                        lock (_updateLock)
                        {
                            if (clearFirst)
                            {
                                servers.Clear();
                            }

                            foreach (var server in newServers)
                            {
                                servers.Add(server);
                            }
                        }
                    });
                }
                catch (ArgumentNullException ex)
                {
                    // ArgumentNullException derives from ArgumentException, so its catch has to
                    // come first, and the last catch logs anything else.
                    _logger.LogError(ex, "Argument null error during batch server update: {Message}", ex.Message);
                }
                catch (ArgumentException ex)
                {
                    _logger.LogError(ex, "Argument error during batch server update: {Message}", ex.Message);
                }
                catch (ObjectDisposedException ex)
                {
                    _logger.LogError(ex, "Object disposed during batch server update: {Message}", ex.Message);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unexpected error during batch server update: {Message}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Same flow as BatchUpdateServers for mod rows, sharing the same lock, but every exception
        /// is logged under one message.
        /// </summary>
        public void BatchUpdateMods(System.Collections.ObjectModel.ObservableCollection<ModDisplayDto> mods, IEnumerable<ModDisplayDto> newMods, bool clearFirst = false)
        {
            {
                try
                {
                    _dispatcher.Invoke(() =>
                    {
                        lock (_updateLock)
                        {
                            if (clearFirst)
                            {
                                mods.Clear();
                            }

                            foreach (var mod in newMods)
                            {
                                mods.Add(mod);
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error during batch mod update");
                }
            }
        }

        /// <summary>
        /// Calls loadFunction repeatedly and appends each batch until it returns an empty sequence,
        /// and progress receives the running total. Batches of 50, 50 and 20 followed by an empty
        /// one report 50, 100 and 120 and return 120 items. The loop stops only on an empty batch
        /// or an exception; after an exception, the items gathered so far are returned.
        /// </summary>
        public async Task<IEnumerable<ServerDisplayDto>> LoadServersLazyAsync(Func<Task<IEnumerable<ServerDisplayDto>>> loadFunction, int batchSize = 50, IProgress<int> progress = null)
        {
            var allServers = new List<ServerDisplayDto>();
            var offset = 0;
            var totalLoaded = 0;

            try
            {
                while (true)
                {
                    // ToList materializes the batch once, so Any, AddRange and Count don't each
                    // enumerate it again.
                    var servers = (await loadFunction()).ToList();
                    if (!servers.Any())
                        break;

                    allServers.AddRange(servers);
                    totalLoaded += servers.Count;
                    progress?.Report(totalLoaded);

                    // Allow UI to update between batches
                    await Task.Delay(10);

                    offset += batchSize;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during lazy loading");
            }

            return allServers;
        }

        /// <summary>
        /// Runs updateAction once, after delayMs, on the calling thread's dispatcher, because a
        /// DispatcherTimer created without one binds to Dispatcher.CurrentDispatcher. The timer
        /// stops itself before the action runs, so a throwing action is logged but not repeated on
        /// later ticks.
        /// </summary>
        public void DeferUIUpdate(Action updateAction, int delayMs = 100)
        {
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(delayMs)
            };

            timer.Tick += (s, e) =>
            {
                timer.Stop();
                try
                {
                    updateAction();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error during deferred UI update");
                }
            };

            timer.Start();
        }

        /// <summary>
        /// Queues action on the captured dispatcher at Background priority, so it runs after
        /// pending input and rendering work. The returned task completes once the action has run.
        /// </summary>
        public async Task ExecuteOnUIThreadAsync(Action action)
        {
            await _dispatcher.InvokeAsync(action, DispatcherPriority.Background);
        }

        /// <summary>
        /// Generic form that hands back the value func produces on the UI thread.
        /// </summary>
        public async Task<T> ExecuteOnUIThreadAsync<T>(Func<T> func)
        {
            return await _dispatcher.InvokeAsync(func, DispatcherPriority.Background);
        }

        /// <summary>
        /// When servers exceeds maxItems, removes the excess, starting with the non-favorite
        /// servers that have the oldest LastSeen; favorites are never removed. With 1200 items and
        /// maxItems 1000, the 200 oldest non-favorites go. If only 150 non-favorites exist, the
        /// collection ends at 1050.
        /// </summary>
        public void OptimizeMemoryUsage(System.Collections.ObjectModel.ObservableCollection<ServerDisplayDto> servers, int maxItems = 1000)
        {
            if (servers.Count > maxItems)
            {
                _logger.LogWarning("Server collection has {Count} items, optimizing memory", servers.Count);
                // ToList fixes the removal list first, because removing from servers while the
                // Where query is still enumerating it would throw.
                var itemsToRemove = servers
                    .Where(s => !s.IsFavorite)
                    .OrderBy(s => s.LastSeen)
                    .Take(servers.Count - maxItems)
                    .ToList();

                foreach (var item in itemsToRemove)
                {
                    servers.Remove(item);
                }
            }
        }

        /// <summary>
        /// Empties, in place, the Mods collection of each server whose IsOnline is false, skipping
        /// servers whose Mods is null.
        /// </summary>
        public static void ClearUnusedData(System.Collections.ObjectModel.ObservableCollection<ServerDisplayDto> servers)
        {
            // Clear old mod data for offline servers
            foreach (var server in servers.Where(s => !s.IsOnline))
            {
                if (server.Mods != null)
                {
                    server.Mods.Clear();
                }
            }
        }

        public PerformanceMetrics GetPerformanceMetrics()
        {
            // Memory is sampled on each call with GC.GetTotalMemory(false), which does not force a
            // collection. The same shared instance is returned every time, so callers see later
            // RecordUpdate values through it.
            _metrics.MemoryUsage = GC.GetTotalMemory(false);
            return _metrics;
        }

        public void RecordUpdate(int serverCount, int modCount, TimeSpan duration)
        {
            // Overwrites the previous values, so only the latest update is kept, stamped in UTC.
            _metrics.LastUpdate = DateTime.UtcNow;
            _metrics.ServerCount = serverCount;
            _metrics.ModCount = modCount;
            _metrics.UpdateDuration = duration;
        }

        /// <summary>
        /// Returns a deferred query that applies the favorites filter before the text match. A
        /// server passes the text test when its name, IP address or map name contains searchText
        /// ignoring case: searching "de" with favoritesOnly keeps favorites whose name, IP or map
        /// contains "DE" or "de". With neither filter active the input is returned as is. Nothing
        /// is materialized, so each enumeration re-runs the filters over servers.
        /// </summary>
        public static IEnumerable<ServerDisplayDto> FilterServersOptimized(IEnumerable<ServerDisplayDto> servers, string searchText, bool favoritesOnly = false)
        {
            if (string.IsNullOrWhiteSpace(searchText) && !favoritesOnly)
                return servers;

            var filtered = servers.AsEnumerable();

            if (favoritesOnly)
            {
                filtered = filtered.Where(s => s.IsFavorite);
            }

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                var searchLower = searchText.ToUpperInvariant();
                filtered = filtered.Where(s =>
                    s.Name.ToUpperInvariant().Contains(searchLower, StringComparison.OrdinalIgnoreCase) ||
                    s.IpAddress.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                    s.MapName.ToUpperInvariant().Contains(searchLower, StringComparison.OrdinalIgnoreCase));
            }

            return filtered;
        }

        /// <summary>
        /// Mutable snapshot owned by the service and shared with every caller of
        /// GetPerformanceMetrics.
        /// </summary>
        public class PerformanceMetrics
        {
            public DateTime LastUpdate { get; set; }
            public int ServerCount { get; set; }
            public int ModCount { get; set; }
            public TimeSpan UpdateDuration { get; set; }
            public long MemoryUsage { get; set; }
        }
    }
}
