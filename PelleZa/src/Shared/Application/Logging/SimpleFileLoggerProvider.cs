/*
 * Writes log entries as single lines to one file and keeps earlier runs as compressed archives.
 * Construction first moves any non-empty existing log aside under a timestamped name and only then
 * opens an append stream. A background task zips the moved file, deletes the plain copy and keeps
 * only the seven newest archives for that log name. Loggers handed out by CreateLogger filter and
 * format each entry, then pass the finished line back to the provider, which serialises writes
 * under one lock and flushes after every line. Dispose closes the stream and turns all later
 * writes into silent no-ops.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace PelleZa.Shared.Application.Logging
{
    /// <summary>
    /// Minimal thread-safe Microsoft.Extensions.Logging provider that appends one line per log entry to
    /// the given file. Logging only — no console output.
    /// </summary>
    public sealed class SimpleFileLoggerProvider : ILoggerProvider
    {
        /// <summary>
        /// The same path is both rotated at startup and appended to afterwards.
        /// </summary>
        private readonly string _filePath;
        /// <summary>
        /// Created on demand by EnsureWriter; it is null before the first open and again after
        /// Dispose.
        /// </summary>
        private StreamWriter _writer;
        /// <summary>
        /// Once set, it is never cleared, so WriteLine drops every later line and repeated Dispose
        /// calls do nothing.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Shared by WriteLine and Dispose so lines from loggers on different threads never
        /// interleave inside the stream.
        /// </summary>
        private readonly object _sync = new object();

        public SimpleFileLoggerProvider(string filePath)
        {
            // A null path is rejected before rotation or directory creation touches the file
            // system.
            _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));

            // Roll the previous log over before opening the writer, so FileShare.Read doesn't block the move.
            RotateLogs(Path.GetDirectoryName(filePath), Path.GetFileName(filePath));

            EnsureWriter();
        }

        public ILogger CreateLogger(string categoryName)
        {
            EnsureWriter();

            // Every logger keeps a reference back to this provider, so all categories share the
            // one stream and lock.
            return new SimpleFileLogger(categoryName, this);
        }

        internal void WriteLine(string line)
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                EnsureWriter();
                _writer.WriteLine(line);
                // AutoFlush is off, so this explicit flush is what puts each line on disk at once,
                // visible to readers of the file.
                _writer.Flush();
            }
        }

        private void EnsureWriter()
        {
            if (_writer != null)
            {
                return;
            }

            var dir = Path.GetDirectoryName(_filePath);
            // A bare file name yields an empty directory, which means the working directory, so
            // nothing needs creating.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // FileShare.Read lets other tools observe the log while we hold it open for writing.
            var stream = new FileStream(_filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
            // UTF8Encoding(false) writes no byte-order mark, so the file holds plain UTF-8 text.
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = false };
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                // The flag is set under the same lock that WriteLine checks, so no line can reach
                // the writer once it is being closed.
                _disposed = true;
                _writer?.Dispose();
                _writer = null;
            }
        }

        /// <summary>
        /// Every failure here is swallowed, so a locked, missing or unmovable log never stops the
        /// provider from being constructed.
        /// </summary>
        private static void RotateLogs(string logDirectory, string logFileName)
        {
            try
            {
                if (string.IsNullOrEmpty(logDirectory)) logDirectory = ".";
                Directory.CreateDirectory(logDirectory);

                var currentLog = Path.Combine(logDirectory, logFileName);
                // An absent or empty log has nothing worth keeping, so it stays in place and new
                // lines are appended to it.
                if (!File.Exists(currentLog) || new FileInfo(currentLog).Length == 0)
                    return;

                var nameWithoutExt = Path.GetFileNameWithoutExtension(logFileName);
                var ext = Path.GetExtension(logFileName);
                // For app.log the result is app-<stamp>.log, with the stamp as
                // year-month-day-hourminutesecond in local time, so names sort in time order.
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd-HHmmss");
                var rotatedName = $"{nameWithoutExt}-{timestamp}{ext}";
                var rotatedPath = Path.Combine(logDirectory, rotatedName);

                // If a file with the rotated name already exists, the move throws and the outer
                // catch leaves the current log in place to be appended to.
                File.Move(currentLog, rotatedPath);

                // Zip + retention is non-critical — don't block startup for it.
                Task.Run(() =>
                {
                    try
                    {
                        // The archive takes the rotated name with .zip in place of the original
                        // extension and holds a single entry under the rotated name.
                        var zipPath = Path.Combine(logDirectory, $"{nameWithoutExt}-{timestamp}.zip");
                        using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                            archive.CreateEntryFromFile(rotatedPath, rotatedName, CompressionLevel.Optimal);

                        // The plain copy is removed only after the archive was written; if zipping
                        // throws, the rotated file stays on disk.
                        File.Delete(rotatedPath);

                        // Only archives of this log name match, and sorting by path puts the
                        // oldest first because the stamp format sorts chronologically.
                        var existingZips = Directory.GetFiles(logDirectory, $"{nameWithoutExt}-*.zip")
                            .OrderBy(f => f)
                            .ToArray();

                        // Keeps the newest seven: with ten archives, Take(3) deletes the three
                        // oldest, and with seven or fewer the count is zero or negative, so Take
                        // yields nothing.
                        foreach (var old in existingZips.Take(existingZips.Length - 7))
                        {
                            // Each delete has its own catch, so one locked archive does not stop
                            // the rest from being pruned.
                            try { File.Delete(old); } catch { }
                        }
                    }
                    catch { }
                });
            }
            catch { }
        }
    }

    /// <summary>
    /// Per-category logger that checks the global level switch, formats a single line and hands it
    /// to its provider; it holds no state beyond the category and provider.
    /// </summary>
    internal sealed class SimpleFileLogger : ILogger
    {
        private readonly string _category;
        private readonly SimpleFileLoggerProvider _provider;

        public SimpleFileLogger(string category, SimpleFileLoggerProvider provider)
        {
            _category = category;
            _provider = provider;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            // Scopes are accepted but ignored; one shared no-op disposable is returned, so nothing
            // is allocated per call.
            return NullScope.Instance;
        }

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            // LogLevel.None is the highest level, so setting the switch to None disables all
            // output, since None itself is excluded here.
            return logLevel != Microsoft.Extensions.Logging.LogLevel.None &&
                   logLevel >= LoggingLevelSwitch.CurrentLevel;
        }

        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // Local time with milliseconds and the UTC offset, so lines from different runs or
            // zones can still be ordered.
            var ts = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz");
            // Without a formatter, the state's ToString is used, and a null state yields an empty
            // message.
            var message = formatter != null
                ? formatter(state, exception)
                : state?.ToString() ?? string.Empty;

            // Exception.ToString includes the stack trace and inner exceptions, so an entry with
            // an exception can span several physical lines.
            var line = exception == null
                ? $"{ts} [{logLevel}] {_category}: {message}"
                : $"{ts} [{logLevel}] {_category}: {message} | EX: {exception}";

            _provider.WriteLine(line);
        }

        private sealed class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new();
            public void Dispose() { }
        }
    }
}
