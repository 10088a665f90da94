/*
 * Starts the game executable with a quoted argument line and the store app id, waits briefly to
 * catch an immediate exit, and finds running game processes and the server they were told to join.
 * A launch writes steam_appid.txt, sets the app id environment variables and warns about an
 * always-run-as-administrator flag. On the elevation-required error it retries through the Windows
 * elevation prompt, and every failure leaves LaunchProcessAsync as a DayZLaunchException. Process
 * lookups list DayZ_x64 by name and keep only live entries. They read command lines through WMI
 * queries on Win32_Process, either to match an address or profile path or to pull out a -connect
 * target. Every Process object fetched is disposed before its method returns.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PelleZa.Shared;

namespace PelleZa.Services.Launcher;

/// <summary>
/// Holds no state but the logger; each method opens and disposes its own process and WMI handles.
/// </summary>
public class DayZProcessService
{
    private readonly ILogger<DayZProcessService> _logger;

    // Win32 error ELEVATION_REQUIRED ("The requested operation requires elevation"), returned by
    // CreateProcess when the image is marked to always run as administrator.
    private const int ElevationRequired = 740;

    public DayZProcessService(ILogger<DayZProcessService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task LaunchProcessAsync(string dayZPath, IReadOnlyList<string> arguments, DayZVersionType versionType, CancellationToken cancellationToken)
    {
        StringBuilder argBuilder = new();
        foreach (string argument in arguments)
        {
            if (argument.Contains(' '))
            {
                argBuilder.Append($"\"{argument}\"");
            }
            else
            {
                argBuilder.Append(argument);
            }

            argBuilder.Append(' ');
        }

        _logger.LogInformation("Launching DayZ process: {DayZPath} {Arguments}", dayZPath, argBuilder.ToString());

        // Counts the path, one separating space and the built arguments including the trailing
        // space; an over-long line is only logged and the launch still goes ahead.
        int commandLineLength = dayZPath.Length + 1 + argBuilder.Length;
        if (commandLineLength > 8192)
        {
            _logger.LogError("DayZ command line is {Length} characters, past DayZ's 8192-character limit. Mods at the end of -mod= will be dropped.", commandLineLength);
        }

        try
        {
            // Version types without a known id map to 0, which skips both the steam_appid.txt
            // write and the environment variables.
            int steamAppId = versionType switch
            {
                DayZVersionType.Retail => 221100,
                DayZVersionType.Experimental => 1024020,
                _ => 0,
            };

            // Written before either start path runs, so the file is already in place for the
            // elevated retry, which cannot carry environment variables.
            EnsureSteamAppIdFile(dayZPath, steamAppId);
            // UseShellExecute must stay false for EnvironmentVariables to reach the child process;
            // the working directory is the executable's own folder.
            ProcessStartInfo startInfo = new()
            {
                FileName = dayZPath,
                Arguments = argBuilder.ToString(),
                UseShellExecute = false,
                CreateNoWindow = false,
                WorkingDirectory = Path.GetDirectoryName(dayZPath),
            };
            if (steamAppId != 0)
            {
                startInfo.EnvironmentVariables["SteamAppId"] = steamAppId.ToString();
                startInfo.EnvironmentVariables["SteamGameId"] = steamAppId.ToString();
            }

            // The "always run as administrator" flag is the likeliest reason the direct start fails
            // with ELEVATION_REQUIRED, so warn about it up front.
            WarnIfDayZMarkedRunAsAdmin(dayZPath);

            Process process;
            try
            {
                process = Process.Start(startInfo);
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ElevationRequired)
            {
                // DayZ's exe demands elevation, so a normal start fails outright. Retry through
                // Windows' elevation prompt.
                _logger.LogWarning("DayZ is marked to always run as administrator, so it cannot be started normally. Retrying with elevation - Windows will prompt.");
                // A Win32Exception thrown by this retry, such as the cancelled prompt, is not
                // caught by the filter above and falls to the outer Win32Exception handler, which
                // describes its code.
                process = StartElevated(dayZPath, argBuilder.ToString());
            }

            // A null from either start path is turned into a launch failure here.
            if (process == null)
            {
                throw new DayZLaunchException("Failed to start DayZ process");
            }

            // Disposing only releases this handle; the game process keeps running after the method
            // returns.
            using (process)
            {
                // Wait up to 300ms for DayZ to either stabilise or exit with an error.
                const int WaitDurationMs = 300;
                const int PollIntervalMs = 50;
                int waited = 0;
                // Polls every 50 ms for at most 6 rounds; a process that exits inside that window
                // is treated as a failed start, and its exit code is reported.
                while (waited < WaitDurationMs && !process.HasExited)
                {
                    await Task.Delay(PollIntervalMs, cancellationToken);
                    waited += PollIntervalMs;
                }

                if (process.HasExited)
                {
                    throw new DayZLaunchException($"DayZ process exited immediately with code: {process.ExitCode}");
                }
            }
        }
        catch (DayZLaunchException)
        {
            // Rethrown unchanged so the more general handlers below do not wrap the launcher's own
            // failures a second time.
            throw;
        }
        catch (Win32Exception win32Ex)
        {
            // Process.Start throws this when the executable cannot be started at all (missing file,
            // access denied, blocked by antivirus). Surface the Windows reason rather than a bare
            // "Error starting DayZ".
            string reason = DescribeStartFailure(win32Ex.NativeErrorCode);
            _logger.LogError(win32Ex, "Failed to launch DayZ: {Reason} (Win32 error {Code}). Executable: {DayZPath}. Working directory: {WorkingDirectory}",
                reason, win32Ex.NativeErrorCode, dayZPath, Path.GetDirectoryName(dayZPath));
            // The message carries the readable reason and the numeric code, so code 5 gives
            // "Failed to launch DayZ: Windows denied access ... (Windows error 5)".
            throw new DayZLaunchException($"Failed to launch DayZ: {reason} (Windows error {win32Ex.NativeErrorCode})", win32Ex);
        }
        catch (Exception ex)
        {
            // Anything else, including a cancelled wait, is logged and wrapped with its own
            // message.
            _logger.LogError(ex, "Failed to launch DayZ process: {DayZPath}", dayZPath);
            throw new DayZLaunchException("Failed to launch DayZ: " + ex.Message, ex);
        }
    }

    /// <summary>Returns process ids of any live DayZ_x64 processes.</summary>
    public IReadOnlyList<int> GetRunningDayZProcessIds()
    {
        Process[] processes = [];
        try
        {
            // An enumeration failure is logged and reported as an empty list, never null.
            processes = Process.GetProcessesByName("DayZ_x64");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to enumerate DayZ process ids");
            return [];
        }

        try
        {
            // Process.GetProcessesByName can still list processes that have already exited while
            // something else holds a handle to them, so only live entries count as running.
            List<int> ids = [];
            List<int> exitedIds = [];
            foreach (Process process in processes)
            {
                if (IsLiveProcess(process))
                {
                    ids.Add(process.Id);
                }
                else
                {
                    // Exited ids are kept only for the log line below.
                    exitedIds.Add(process.Id);
                }
            }

            if (exitedIds.Count > 0)
            {
                _logger.LogInformation("Ignoring {Count} exited DayZ process entries still held open by something else: {Pids}", exitedIds.Count, string.Join(", ", exitedIds));
            }

            return ids;
        }
        finally
        {
            // Every returned Process holds a handle, so all of them are disposed, live or not, and
            // a failing Dispose is swallowed so one bad entry does not stop the rest.
            foreach (Process process in processes)
            {
                try
                {
                    process.Dispose();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// A process is "live" only when Windows still reports it as not-exited.
    /// </summary>
    private static bool IsLiveProcess(Process p)
    {
        // HasExited can throw when the process cannot be opened; any such failure counts as not
        // live, so that entry is left out of the running list.
        try
        {
            return !p.HasExited;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Warns when the DayZ executable still carries the "always run as administrator" flag, and where
    /// to clear it. Best-effort: a failure here is ignored.
    /// </summary>
    private void WarnIfDayZMarkedRunAsAdmin(string dayZPath)
    {
        // Runs before the first start attempt, so the hint is already in the log when the direct
        // start then fails with the elevation error.
        try
        {
            // isUserScope only picks "this user" or "all users" for the wording of the warning.
            if (!WindowsElevation.HasRunAsAdminFlag(dayZPath, out bool isUserScope))
            {
                return;
            }

            _logger.LogWarning(
                "DayZ is set to always run as administrator ({Scope}). DayZ does not need this: it forces a UAC " +
                "prompt every launch and stops normal launchers starting it. Untick 'Run this program as an " +
                "administrator' in {Path} Properties, Compatibility tab.",
                isUserScope ? "this user" : "all users",
                dayZPath);
        }
        catch
        {
            // A warning that cannot run is still better than a failed launch.
        }
    }

    /// <summary>
    /// Launches DayZ through Windows' UAC prompt (<c>ShellExecute</c> with the <c>runas</c> verb).
    /// UseShellExecute is required for the verb, so no environment variables are set here.
    /// </summary>
    private static Process? StartElevated(string dayZPath, string arguments)
    {
        // With UseShellExecute and the runas verb, Windows shows the elevation prompt; cancelling
        // it throws a Win32Exception that LaunchProcessAsync turns into the cancelled-prompt
        // message.
        return Process.Start(new ProcessStartInfo
        {
            FileName = dayZPath,
            Arguments = arguments,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(dayZPath),
            Verb = "runas",
        });
    }

    /// <summary>
    /// Turns a Win32 error code from a failed process start into something a user can act on.
    /// Only codes that give an actionable cause are listed; everything else gets a generic message
    /// rather than the raw string from <see cref="Win32Exception.Message"/>.
    /// </summary>
    private static string DescribeStartFailure(int nativeErrorCode)
    {
        // Codes 2 and 3 share the not-found message; 740 only arrives here when the elevated retry
        // itself fails with it, because the first 740 is caught for the retry.
        return nativeErrorCode switch
        {
            2 or 3 => "the DayZ executable could not be found - verify the DayZ install path in Welvaren",
            5 => "Windows denied access to the DayZ executable - antivirus or permissions are blocking it",
            ElevationRequired => "DayZ is set to always run as administrator and the elevation prompt could not be shown - untick 'Run this program as an administrator' in the DayZ executable's Properties, Compatibility tab",
            1223 => "the Windows elevation prompt was cancelled",
            206 => "the launch command line was too long for Windows",
            _ => "Windows refused to start the DayZ process",
        };
    }

    /// <summary>Returns true when any DayZ_x64 process is active - presumed connected once there is one.</summary>
    public bool IsDayZProcessActive(string ipPort, string profilePath)
    {
        // Returns false only when no DayZ_x64 process is listed or listing them throws. Once one
        // exists, the result is true whether or not the command-line search matches ipPort or
        // profilePath, and any failure in that search is ignored.
        Process[] processes;
        try
        {
            processes = Process.GetProcessesByName("DayZ_x64");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to enumerate DayZ processes");
            return false;
        }

        try
        {
            if (processes.Length == 0)
            {
                return false;
            }

            try
            {
                if (TryFindDayZProcessByCommandLine(ipPort, profilePath))
                {
                    return true;
                }
            }
            catch
            {
                // ignore - treat as still-connected
            }

            return true;
        }
        finally
        {
            // Releases every fetched handle, as GetRunningDayZProcessIds does.
            foreach (Process process in processes)
            {
                try
                {
                    process.Dispose();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>Inspect the active DayZ process's command line for an existing <c>-connect=</c>.</summary>
    public (bool anyProcess, string? connectedTo) FindRunningDayZConnection()
    {
        // The live-process check runs first, so a missing game returns (false, null) without a WMI
        // query; the query below takes a separate snapshot and can see a different set of
        // processes.
        IReadOnlyList<int> pids = GetRunningDayZProcessIds();
        if (pids.Count == 0)
        {
            return (false, null);
        }

        _logger.LogInformation("Existing DayZ client detected: PID(s) {Pids}", string.Join(", ", pids));

        try
        {
            using ManagementObjectSearcher searcher = new("SELECT Name, CommandLine FROM Win32_Process WHERE Name='DayZ_x64.exe'");
            using ManagementObjectCollection collection = searcher.Get();
            // Returns the first process whose command line yields a -connect target; with several
            // clients, whichever WMI enumerates first wins.
            foreach (ManagementObject mo in collection)
            {
                using (mo)
                {
                    // A null CommandLine is read as empty and yields no target.
                    string cmdLine = mo["CommandLine"] as string ?? string.Empty;
                    string? target = TryParseConnect(cmdLine);
                    if (!string.IsNullOrWhiteSpace(target))
                    {
                        return (true, target);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query running DayZ process");
        }

        // A client exists but no target was found or the query failed, so callers get true with a
        // null address.
        return (true, null);
    }

    private static bool TryFindDayZProcessByCommandLine(string ipPort, string profilePath)
    {
        // Matches by case-insensitive substring anywhere in the command line, not only in the
        // -connect value; a blank value is skipped, and when both are blank the method returns
        // false without querying.
        if (string.IsNullOrWhiteSpace(ipPort) && string.IsNullOrWhiteSpace(profilePath))
        {
            return false;
        }

        try
        {
            using ManagementObjectSearcher searcher = new("SELECT Name, CommandLine FROM Win32_Process WHERE Name='DayZ_x64.exe'");
            using ManagementObjectCollection results = searcher.Get();
            foreach (ManagementObject mo in results)
            {
                using (mo)
                {
                    string cmdLine = mo["CommandLine"] as string ?? string.Empty;
                    if (!string.IsNullOrEmpty(ipPort) &&
                        cmdLine.IndexOf(ipPort, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }

                    if (!string.IsNullOrEmpty(profilePath) &&
                        cmdLine.IndexOf(profilePath, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
        }
        catch
        {
            // Quiet - the caller treats a miss as "still connected".
        }

        return false;
    }

    /// <summary>
    /// For example, "-connect=host:2302 -port=2302" gives "host:2302", and "-connect host:2302"
    /// gives the same; the value stops at the first space, tab, line break or double quote.
    /// </summary>
    private static string? TryParseConnect(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return null;
        }

        Match match = ConnectRegex.Match(commandLine);
        if (!match.Success)
        {
            return null;
        }

        string target = match.Groups["target"].Value.Trim();
        return string.IsNullOrWhiteSpace(target) ? null : target;
    }

    /// <summary>
    /// Writes steam_appid.txt next to DayZ so Steam attributes the session to the correct app.
    /// Best-effort - a failure here must never block the launch itself.
    /// </summary>
    private void EnsureSteamAppIdFile(string dayZPath, int steamAppId)
    {
        // 0 means the version type had no known app id, so nothing is written.
        if (steamAppId == 0)
        {
            return;
        }

        try
        {
            string? dir = Path.GetDirectoryName(dayZPath);
            if (string.IsNullOrEmpty(dir))
            {
                return;
            }

            string appIdFile = Path.Combine(dir, "steam_appid.txt");
            string desired = steamAppId.ToString();

            // Compares the trimmed file contents, so surrounding whitespace or a trailing newline
            // does not force a rewrite; a read failure drops to the catch and skips the write.
            bool needsWrite = !File.Exists(appIdFile)
                || !string.Equals(File.ReadAllText(appIdFile).Trim(), desired, StringComparison.OrdinalIgnoreCase);

            if (needsWrite)
            {
                File.WriteAllText(appIdFile, desired);
                _logger.LogDebug("Wrote steam_appid.txt to {Path} with AppId {AppId}", appIdFile, steamAppId);
            }
        }
        catch (Exception ex)
        {
            // Logged at debug level only, because the launch continues without the file.
            _logger.LogDebug(ex, "Could not update steam_appid.txt for {DayZPath}", dayZPath);
        }
    }

    /// <summary>
    /// Accepts "=" or whitespace after -connect, case-insensitively; at least one non-space,
    /// non-quote character must follow, so an empty or quote-led value gives no match.
    /// </summary>
    private static readonly Regex ConnectRegex = new(
        @"-connect(?:=|\s+)(?<target>[^ \t\r\n""]+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
