/*
 * Runs a loopback TCP server that reads one JSON request per line and answers each with one
 * compact JSON line. It relays workshop, add-on and auth requests to the Steamworks native
 * library, and it starts or stops the Steam client and the game through child processes. Main pins
 * the app id, installs a DllImport resolver that finds libsteam_api.so among native and Flatpak
 * Steam installs, then hands off to Serve. Each connection runs on its own task: status queries
 * are answered from /proc scans and vdf files, while Steamworks commands serialize on one lock and
 * bring the session up lazily. Timers release the session after idle time and end the process when
 * the client stops polling. A launch gate, mirrored to a marker file, keeps Steamworks released
 * while the game starts.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PelleZa.Services;

namespace GarsaFen;

/// <summary>
/// Services the launcher's Steam requests without booting the GUI:
/// subscribe, download, installed-state, locate — the whole UGC operation
/// group — over a loopback socket, one JSON line each way.
///
/// The Steamworks session is only held while a command needs it, then
/// released so Steam no longer sees a running helper as a second game.
/// </summary>
static class Program
{
    /// <summary>
    /// Default app id, used when --appid is absent or cannot be parsed, when a launch request names
    /// no app, and as the starting value of _appId.
    /// </summary>
    const uint DayZAppId = 221100;
    /// <summary>
    /// Library name the SteamworksNative DllImports use. ResolveSteamApi intercepts only this name
    /// and maps it to steam_api64 on Windows or to a libsteam_api.so file on Linux.
    /// </summary>
    const string WindowsLibraryName = "steam_api64";
    const string DayZExecutable = "DayZ_x64.exe";

    // Shared across connection tasks: the quick status commands are answered
    // without it, but every command that touches Steamworks serializes on it;
    // each blocks at most CommandLockTimeout so it can never park a connection
    // forever.
    static readonly object _steamLock = new();
    /// <summary>
    /// The longest time a Steamworks command waits for _steamLock before it is answered with a busy
    /// error; the quick status commands never wait on the lock.
    /// </summary>
    static readonly TimeSpan CommandLockTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Seconds without Steamworks use before the idle timer calls ReleaseSession. --idle-seconds
    /// overrides it with any positive integer; zero, negative or unparsable values keep 60.
    /// </summary>
    static int _idleSeconds = 60;
    /// <summary>
    /// Launch gate deadline in UTC ticks, shared across threads through Volatile reads and writes.
    /// Zero means no gate is known in memory, which sends LaunchGateUntil to the marker file.
    /// </summary>
    static long _launchGateUntilTicks;
    static DateTime _lastActivity = DateTime.UtcNow;
    /// <summary>
    /// How long CloseLaunchGate keeps Steamworks released: a gate closed at time T expires at T
    /// plus two minutes unless the game process shows up first.
    /// </summary>
    static readonly TimeSpan LaunchGate = TimeSpan.FromMinutes(2);
    // When this process last touched Steamworks. An idle helper releases the
    // session, so Steam considers it absent instead of observing a game.
    static DateTime _lastSteamworksUse = DateTime.UtcNow;
    // $HOME as the account actually has it. The helper itself can re-point
    // HOME at the Flatpak Steam tree (so the embedded SDK finds its
    // steamclient.so); every child we start must get the real one back.
    static readonly string RealHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// <summary>
    /// App id that Steamworks is initialised for; Main overwrites it with the requested id, and
    /// Handle always passes this value to TryInitSteamworks.
    /// </summary>
    static uint _appId = DayZAppId;
    /// <summary>
    /// Interface pointers from the versioned accessor exports. _ugc also serves as the session
    /// flag: nonzero means Steamworks is up, and every path that ends the session zeroes it so the
    /// next command initialises again.
    /// </summary>
    static nint _ugc;
    static nint _user;
    static nint _apps;
    /// <summary>
    /// Handle of the loaded Steam API library. ResolveSteamApi sets it once, and it is kept across
    /// sessions so that initialising again skips the file search.
    /// </summary>
    static nint _library;
    /// <summary>
    /// Account id read from ISteamUser when the session comes up; it is zero without a user
    /// interface or after release.
    /// </summary>
    static ulong _steamId;
    /// <summary>
    /// Written once a second by the presence thread and read by request handlers on other threads;
    /// volatile so readers see the latest scan.
    /// </summary>
    static volatile bool _steamRunningCache;
    static volatile bool _flatpakInUseCache;
    /// <summary>
    /// Kept in static fields so the periodic timers stay referenced for the life of the process
    /// instead of becoming eligible for collection.
    /// </summary>
    static Timer? _idleTimer;
    static Timer? _silenceTimer;

    /// <summary>
    /// Marker file that keeps the launch gate across helper restarts: while it
    /// holds a future time, Steamworks stays released for the starting game.
    /// </summary>
    static string GateMarkerPath =>
        Path.Combine(AppContext.BaseDirectory, "GarsaFen.launch-gate");

    /// <summary>
    /// Returns the gate deadline in ticks, or zero for none. The in-memory value wins; when it is
    /// zero the marker file is read, so a helper restarted during a launch inherits the gate and
    /// caches it for later calls. A missing file, an unreadable file or text that is not an integer
    /// all count as no gate.
    /// </summary>
    static long LaunchGateUntil()
    {
        long gate = Volatile.Read(ref _launchGateUntilTicks);
        if (gate != 0)
        {
            return gate;
        }

        try
        {
            if (File.Exists(GateMarkerPath) &&
                long.TryParse(File.ReadAllText(GateMarkerPath).Trim(), out long fromDisk))
            {
                Volatile.Write(ref _launchGateUntilTicks, fromDisk);
                return fromDisk;
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("[helper] could not read the launch gate: " + error.Message);
        }

        return 0;
    }

    /// <summary>
    /// Drops the gate both in memory and on disk; a failed delete is ignored.
    /// </summary>
    static void ClearLaunchGate()
    {
        Volatile.Write(ref _launchGateUntilTicks, 0);
        try
        {
            if (File.Exists(GateMarkerPath))
            {
                File.Delete(GateMarkerPath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sets the deadline to now plus LaunchGate. The memory write comes first, so this process
    /// honours the gate even when the marker file cannot be written; only a restarted helper would
    /// then miss it.
    /// </summary>
    static void CloseLaunchGate()
    {
        long until = (DateTime.UtcNow + LaunchGate).Ticks;
        Volatile.Write(ref _launchGateUntilTicks, until);
        try
        {
            File.WriteAllText(GateMarkerPath, until.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("[helper] could not record the launch gate: " + error.Message);
        }
    }

    /// <summary>
    /// Resolves an interface accessor by trying the versioned exports
    /// (baseName_vNNN) from newest down to oldest, then the unversioned name.
    /// </summary>
    static nint GetAccessor(string baseName, int newest, int oldest)
    {
        // Example: baseName SteamAPI_SteamUGC with newest 30 and oldest 14 probes
        // SteamAPI_SteamUGC_v030, then _v029 and so on down to _v014, with D3 padding 14 to 014,
        // and finally the bare name. The first export found is called at once, and the interface
        // pointer it returns is the result.
        for (int version = newest; version >= oldest; version--)
        {
            string export = $"{baseName}_v{version:D3}";
            if (NativeLibrary.TryGetExport(_library, export, out nint slot))
            {
                Console.Error.WriteLine("[helper] using " + export);
                return Marshal.GetDelegateForFunctionPointer<AccessorDelegate>(slot)();
            }
        }

        if (NativeLibrary.TryGetExport(_library, baseName, out nint direct))
        {
            Console.Error.WriteLine("[helper] using " + baseName);
            return Marshal.GetDelegateForFunctionPointer<AccessorDelegate>(direct)();
        }

        // Reached only when neither a versioned nor a bare export exists; TryInitSteamworks
        // catches this and reports the interface as unusable.
        throw new EntryPointNotFoundException("no usable export for " + baseName);
    }

    /// <summary>
    /// Lazily bring up Steamworks the first time a request needs it, rather than
    /// at startup. Returns false when Steam is not running or signed in yet, or
    /// no usable interface exists; the caller answers with an error and retries
    /// on the next request.
    /// </summary>
    static bool TryInitSteamworks(uint appId)
    {
        // A live interface pointer means the session is already up, so repeat calls cost nothing
        // and the app id is not changed mid-session.
        if (_ugc != nint.Zero) return true;

        _appId = appId;

        // The loaded library is a precondition for the export lookups below; without it the helper
        // still serves the process-based Steam controls.
        if (!TryLoadSteamApi())
        {
            return false;
        }

        if (!NativeLibrary.TryGetExport(_library, "SteamAPI_InitSafe", out nint initSafe))
        {
            Console.Error.WriteLine("[helper] libsteam_api.so exports no SteamAPI_InitSafe");
            return false;
        }

        // InitSafe is looked up as an export and invoked through a delegate rather than a
        // DllImport, so a library that lacks it yields a logged false instead of an exception.
        bool ok = Marshal.GetDelegateForFunctionPointer<InitSafeDelegate>(initSafe)();
        if (!ok)
        {
            Console.Error.WriteLine("[helper] Steam is not running or not signed in; serving Steam controls only");
            return false;
        }

        try
        {
            // GetAccessor probes SteamUGC down to v014 and SteamUser down to
            // v019. A missing export throws EntryPointNotFound; the caller
            // degrades the same way it does when Steam is simply not running.
            _ugc = GetAccessor("SteamAPI_SteamUGC", 30, 14);
            // Both assignments share one try. If this one throws after _ugc was set, the catch
            // zeroes _ugc, so the session counts as up only when both UGC and User resolved.
            _user = GetAccessor("SteamAPI_SteamUser", 30, 19);
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("[helper] no usable Steamworks interface: " + error.Message);
            ReleaseSession();
            return false;
        }

        // An accessor can return a null pointer without throwing; that also leaves the session
        // down.
        if (_ugc == nint.Zero)
        {
            Console.Error.WriteLine("[helper] no usable SteamUGC interface; serving Steam controls only");
            ReleaseSession();
            return false;
        }

        try
        {
            // SteamApps is optional: without it only the dlc command fails, and that command
            // checks _apps itself.
            _apps = GetAccessor("SteamAPI_SteamApps", 30, 8);
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("[helper] no usable SteamApps interface: " + error.Message);
            _apps = nint.Zero;
        }

        // Read once per session; ReleaseSession resets it to zero.
        _steamId = _user != nint.Zero ? SteamworksNative.ISteamUser_GetSteamID(_user) : 0;
        Console.Error.WriteLine($"[helper] Steamworks up as app {appId}, steamId {_steamId}");
        return true;
    }

    /// <summary>
    /// The account Steam currently has logged in, read without a Steamworks
    /// session so the launcher's steamrunning probe never touches any Steam API.
    ///
    /// loginusers.vdf has no logged-in marker, and RememberPassword persists
    /// across logouts, so the file alone cannot say who is signed in. The account
    /// Steam last logged into is registry.vdf's AutoLoginUser. Its SteamID comes
    /// from a loginusers.vdf entry carrying that name. A name with no matching
    /// entry still answers, so the SteamID may come back 0.
    /// </summary>
    static (ulong SteamId, string? AccountName) ReadSignedInAccount()
    {
        // Any failure below, from file access to parsing, ends in the catch and returns (0, null),
        // the same answer as no signed-in account.
        try
        {
            string registry = Path.Combine(RealHome, ".steam", "registry.vdf");
            string flatpak = Path.Combine(RealHome, ".var", "app", "com.valvesoftware.Steam",
                ".steam", "registry.vdf");
            // The order of the two registry candidates follows the cached Flatpak flag, so the
            // Steam actually in use is read first; FirstOrDefault picks the first file that
            // exists.
            string? registryFile = (_flatpakInUseCache ? new[] { flatpak, registry }
                : new[] { registry, flatpak })
                .FirstOrDefault(File.Exists);
            if (registryFile == null)
            {
                return (0, null);
            }

            // Captures the quoted value after the AutoLoginUser key; an empty or whitespace-only
            // value is treated as nobody signed in.
            Match match = Regex.Match(
                File.ReadAllText(registryFile), "\"AutoLoginUser\"\\s+\"([^\"]*)\"");
            if (!match.Success || string.IsNullOrWhiteSpace(match.Groups[1].Value))
            {
                return (0, null);
            }

            string account = match.Groups[1].Value;
            foreach (string root in SteamRoots())
            {
                string users = Path.Combine(root, "config", "loginusers.vdf");
                if (!File.Exists(users))
                {
                    continue;
                }

                // Each match is one loginusers entry: group 1 is a numeric id starting with 7656
                // and group 2 is the body between the braces. The body pattern stops at the first
                // closing brace, so it spans an entry only when that block holds no nested braces.
                foreach (Match entry in Regex.Matches(File.ReadAllText(users),
                    "\"(7656\\d+)\"\\s*\\{([^}]*)\\}"))
                {
                    // The account name is regex-escaped, so characters such as dots or plus signs
                    // match literally instead of acting as pattern syntax.
                    bool named = Regex.IsMatch(entry.Groups[2].Value,
                        "\"AccountName\"\\s+\"" + Regex.Escape(account) + "\"");
                    if (named && ulong.TryParse(entry.Groups[1].Value, out ulong id))
                    {
                        return (id, account);
                    }
                }
            }

            // The name was found but no loginusers file under any Steam root lists it, so the id
            // comes back 0 while the name is still returned.
            return (0, account);
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("[helper] could not read the signed-in account: " + error.Message);
        }

        return (0, null);
    }

    /// <summary>
    /// True while a launch is pending and Steamworks must stay released. Handle checks it only
    /// after the process-only commands, so only Steamworks commands are refused during a launch.
    /// </summary>
    static bool LaunchGateHolds()
    {
        long gate = LaunchGateUntil();
        // Zero from both memory and the marker file means no launch is pending.
        if (gate == 0)
        {
            return false;
        }

        // Once DayZ is up its own game client owns its Steamworks session;
        // drop the gate.
        if (IsDayZRunning())
        {
            Console.Error.WriteLine("[helper] DayZ is running; Steamworks may be claimed again");
            ClearLaunchGate();
            return false;
        }

        // A launch that aborts (Steam not running, not installed…) must not
        // wedge the library forever — the gate expires.
        if (DateTime.UtcNow.Ticks >= gate)
        {
            Console.Error.WriteLine($"[helper] DayZ did not start within {LaunchGate.TotalSeconds:F0}s; " +
                "claiming Steamworks again");
            ClearLaunchGate();
            return false;
        }

        // The gate is set, the game has not been seen yet and the deadline has not passed.
        return true;
    }

    /// <summary>
    /// Scans /proc for a live DayZ_x64.exe. Matches the process name in its
    /// comm or an argument in /proc/&lt;pid&gt;/cmdline, which also names the
    /// exe's full path.
    /// </summary>
    static bool IsDayZRunning()
    {
        try
        {
            // Each numeric /proc entry is a process id; all other entries are skipped.
            foreach (string directory in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(directory), out _))
                {
                    continue;
                }

                // A process can exit or deny access between listing and reading; such errors are
                // swallowed per process so the scan goes on.
                try
                {
                    if (File.ReadAllText(Path.Combine(directory, "comm")).Trim() == DayZExecutable)
                    {
                        return true;
                    }

                    // cmdline holds the NUL-separated arguments, so a substring search finds the
                    // executable name anywhere in the full path or arguments.
                    if (File.ReadAllText(Path.Combine(directory, "cmdline"))
                        .Contains(DayZExecutable, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
        }
        catch (Exception error)
        {
            // If /proc cannot be listed at all, the error is logged and the game is reported as
            // not running.
            Console.Error.WriteLine("[helper] could not look for DayZ: " + error.Message);
        }

        return false;
    }

    static void ReleaseSession()
    {
        // Shutting down the API releases the running-app status, so Steam no
        // longer thinks a game process is attached. The native library itself
        // stays loaded for the next session.
        try
        {
            // Shutdown is attempted even when no session is up. Any exception, including one from
            // a library that fails to resolve, is ignored so that the pointer reset below always
            // runs.
            SteamworksNative.SteamAPI_Shutdown();
        }
        catch
        {
        }

        // Zeroing _ugc is what marks the session as ended: the idle timer then skips its work, and
        // the next Steamworks command goes back through TryInitSteamworks.
        _ugc = nint.Zero;
        _user = nint.Zero;
        _apps = nint.Zero;
        _steamId = 0;
    }

    /// <summary>
    /// Appends the helper's own trace lines to a log file. The launcher starts
    /// this process detached, so stderr would otherwise go nowhere. If the file
    /// cannot be opened the helper logs exactly as before.
    /// </summary>
    static void RedirectStderrToFile()
    {
        // dup2 is used only on Linux; on other systems stderr is left as it is.
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        // One mebibyte, 1048576 bytes. Example: a log of 1048577 bytes is opened with Create and
        // truncated, while a log of exactly 1048576 bytes is still appended to.
        const long maxLogBytes = 1024 * 1024;
        string logPath = Path.Combine(AppContext.BaseDirectory, "GarsaFen.log");
        try
        {
            // Past the size limit the log starts over; otherwise it grows.
            FileMode mode = File.Exists(logPath) && new FileInfo(logPath).Length > maxLogBytes
                ? FileMode.Create
                : FileMode.Append;

            var stream = new FileStream(logPath, mode,
                FileAccess.Write, FileShare.ReadWrite);
            // dup2 makes descriptor 2 a copy of the log file's descriptor, so native code that
            // writes to stderr lands in the log as well. On failure nothing has been changed and
            // the helper keeps its inherited stderr.
            if (dup2((int)stream.SafeFileHandle.DangerousGetHandle(), 2) < 0)
            {
                return;
            }

            // Console.Error is rebuilt over the new descriptor 2. AutoFlush makes each line reach
            // the file immediately.
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            Console.Error.WriteLine($"[helper] --- started {DateTime.Now:yyyy-MM-dd HH:mm:ss} pid {Environment.ProcessId} ---");
        }
        catch
        {
            // No log file, no Console.Error touched: stderr keeps pointing
            // where the launcher left it.
        }
    }

    /// <summary>
    /// libc's dup2, called only by RedirectStderrToFile on Linux.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    static extern int dup2(int oldfd, int newfd);

    /// <summary>
    /// libc's setenv, so that the process environment the native Steam library reads also sees the
    /// re-pointed HOME.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// The exit code comes from Fail, which returns 1 when setup or the accept loop throws;
    /// otherwise the process ends through Environment.Exit in the timers or the connection handler.
    /// </summary>
    static int Main(string[] args)
    {
        // Before anything else can print.
        RedirectStderrToFile();

        // A missing or non-numeric --appid falls back to the default id.
        uint appId = uint.TryParse(ArgValue(args, "--appid"), out uint parsedAppId) ? parsedAppId : DayZAppId;
        // Without --port-file the port is written to a file beside the executable.
        string? portFile = ArgValue(args, "--port-file") ?? Path.Combine(AppContext.BaseDirectory, "GarsaFen.helper.port");
        // The Steamworks session this helper holds is released after this much
        // idle so it looks closed to Steam.
        if (ArgValue(args, "--idle-seconds") is { } idleArg && int.TryParse(idleArg, out int parsedIdle) && parsedIdle > 0)
        {
            _idleSeconds = parsedIdle;
        }

        // Load libsteam_api.so from the installed Steam on Linux. On Windows
        // the native library resolves from next to the helper exe.
        NativeLibrary.SetDllImportResolver(typeof(SteamworksNative).Assembly, ResolveSteamApi);

        try
        {
            // Pin the helper to one app per process and let the env vars follow
            // that app.
            ClaimAppId(appId);
            // Preload the native library; Steamworks itself is initialised
            // lazily by the first request that needs it.
            TryLoadSteamApi();
            // Stores the id for the lazy TryInitSteamworks call in Handle, which always passes
            // _appId.
            _appId = appId;

            return Serve(portFile);
        }
        catch (Exception error)
        {
            // Setup errors, such as a listener that cannot bind or a port file that cannot be
            // written, go to stdout as an error JSON line.
            return Fail(error.Message);
        }
        finally
        {
            // Runs whenever Main returns, normally or through the catch; exceptions from a library
            // that never loaded are swallowed.
            try { SteamworksNative.SteamAPI_Shutdown(); } catch { }
        }
    }

    /// <summary>
    /// Steam decides which app a client is shown as playing from the process's
    /// SteamAppId. An inherited environment may name another game, so pin the
    /// app id down explicitly and write steam_appid.txt beside the executable:
    /// the file survives an environment the launcher could not control.
    /// </summary>
    static void ClaimAppId(uint appId)
    {
        // Both variables get the same decimal id, formatted with the invariant culture so the
        // digits never depend on locale settings.
        Environment.SetEnvironmentVariable("SteamAppId", appId.ToString(CultureInfo.InvariantCulture));
        Environment.SetEnvironmentVariable("SteamGameId", appId.ToString(CultureInfo.InvariantCulture));

        // Under Flatpak Steam the embedded SDK has to find the sandbox's
        // steamclient.so; see PointHomeAtFlatpakSteam.
        PointHomeAtFlatpakSteam();

        string directory = AppContext.BaseDirectory;
        try
        {
            // The file holds the id followed by a newline. A failed write, for example in a
            // read-only install directory, is logged and only the environment variables remain.
            File.WriteAllText(Path.Combine(directory, "steam_appid.txt"), appId + "\n");
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("[helper] could not write steam_appid.txt: " + error.Message);
        }
    }

    /// <summary>
    /// Registered in Main as the DllImport resolver for SteamworksNative's assembly and also called
    /// directly by TryLoadSteamApi, so both routes end up with the one handle cached in _library.
    /// </summary>
    static IntPtr ResolveSteamApi(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning zero for any other name hands the lookup back to the runtime's default
        // probing.
        if (!string.Equals(libraryName, WindowsLibraryName, StringComparison.OrdinalIgnoreCase))
        {
            return nint.Zero;
        }

        if (_library != nint.Zero)
        {
            return _library;
        }

        if (!OperatingSystem.IsLinux())
        {
            // On Windows the launcher deploys steam_api64.dll next to the helper.
            if (NativeLibrary.TryLoad(WindowsLibraryName, assembly, searchPath, out nint handle))
            {
                _library = handle;
                return handle;
            }

            // The exception reaches TryLoadSteamApi, which reports failure instead of stopping the
            // helper.
            throw new DllNotFoundException("steam_api64.dll not found beside the helper");
        }

        // Prefer a copy from an installed Steam, native or Flatpak.
        foreach (string candidate in SteamApiCandidates().Distinct(StringComparer.Ordinal))
        {
            // Candidates come in SteamRoots order, each root giving its steamrt64 copy before its
            // linux64 copy; Distinct drops repeated path strings so the same file is not tried
            // twice.
            if (File.Exists(candidate) &&
                NativeLibrary.TryLoad(candidate, out nint handle))
            {
                Console.Error.WriteLine("[helper] loaded " + candidate);
                _library = handle;
                return handle;
            }

            // A candidate that exists but fails to load is logged, and the search moves on to the
            // next one.
            if (File.Exists(candidate))
            {
                Console.Error.WriteLine("[helper] " + candidate + " exists but would not load");
            }
        }

        // No Steam install exposes libsteam_api.so: fall back to the copy
        // embedded in the helper's own assembly, if there is one.
        string? extracted = ExtractBundledSteamApi();
        if (extracted != null &&
            NativeLibrary.TryLoad(extracted, out nint bundled))
        {
            Console.Error.WriteLine("[helper] no Steam install provides libsteam_api.so; loaded the bundled " + extracted);
            _library = bundled;
            return bundled;
        }

        // Reached only when neither an installed Steam nor the bundled resource yields a library
        // that loads.
        throw new DllNotFoundException(
            "libsteam_api.so not found in any native or Flatpak Steam, and the bundled copy would not load.");
    }

    /// <summary>
    /// The helper's own resource copy of libsteam_api.so, written out when the
    /// file on disk is missing or differs in size, so the loader has a file to
    /// open. It is written to a temporary name first: an interrupted extraction
    /// must not be loaded.
    /// </summary>
    static string? ExtractBundledSteamApi()
    {
        try
        {
            using Stream? resource =
                typeof(Program).Assembly.GetManifestResourceStream("libsteam_api.so");
            // An assembly built without the embedded resource has no fallback copy.
            if (resource == null)
            {
                return null;
            }

            string target = Path.Combine(AppContext.BaseDirectory, "steamworks", "libsteam_api.so");
            // Only the size is compared, so a file on disk with the same length as the resource is
            // not rewritten.
            if (!File.Exists(target) || new FileInfo(target).Length != resource.Length)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Writing to the .new name and then moving it over the target means the target
                // path never holds a partial copy; a leftover .new file from an interrupted run is
                // overwritten by File.Create.
                string temp = target + ".new";
                using (FileStream output = File.Create(temp))
                {
                    resource.CopyTo(output);
                }

                File.Move(temp, target, overwrite: true);
            }

            // The existing file is reused when its size already matches the resource.
            return target;
        }
        catch (Exception error)
        {
            // Any failure yields null, and ResolveSteamApi then throws DllNotFoundException.
            Console.Error.WriteLine("[helper] could not extract the bundled libsteam_api.so: " + error.Message);
            return null;
        }
    }

    /// <summary>
    /// Loads the Steam API library through the same resolver the DllImports use,
    /// so both share one handle.
    /// </summary>
    static bool TryLoadSteamApi()
    {
        // Once a handle is cached, the resolver is not run again.
        if (_library != nint.Zero) return true;
        try
        {
            _library = ResolveSteamApi(WindowsLibraryName,
                typeof(SteamworksNative).Assembly, null);
            return _library != nint.Zero;
        }
        catch (DllNotFoundException error)
        {
            // Only DllNotFoundException is caught here. Its message describes the failed search,
            // and the helper keeps running without Steamworks.
            Console.Error.WriteLine("[helper] " + error.Message + " Serving Steam controls only.");
            return false;
        }
    }

    /// <summary>
    /// Where a Steam installation's root directory might be. The locations
    /// canonicalise to the same place on a native install; they differ under
    /// Flatpak, whose ~/.steam/root symlink lives inside the sandbox home —
    /// which must be probed by absolute path.
    /// </summary>
    static IEnumerable<string> SteamRoots()
    {
        // STEAM_ROOT, when set, is probed first.
        string? configured = Environment.GetEnvironmentVariable("STEAM_ROOT");
        string home = RealHome;
        string flatpak = Path.Combine(home, ".var", "app", "com.valvesoftware.Steam");
        // The list order is the probing order: the configured root, the running client's root, the
        // two ~/.steam/root links, then fixed native and Flatpak locations. Null and blank entries
        // are dropped below, but duplicates are kept.
        List<string?> roots =
        [
            configured,
            RunningSteamRoot(),
            FollowSteamRootLink(home),
            FollowSteamRootLink(flatpak),
            Path.Combine(home, ".local", "share", "Steam"),
            Path.Combine(home, ".steam", "steam"),
            Path.Combine(home, ".steam", "root"),
            Path.Combine(home, ".steam", "debian-installation"),
            // Flatpak layouts: the sandbox home carries Steam's XDG dirs as
            // ~/.local/share and ~/data.
            Path.Combine(flatpak, ".local", "share", "Steam"),
            Path.Combine(flatpak, "data", "Steam"),
        ];

        foreach (var root in roots)
        {
            if (!string.IsNullOrWhiteSpace(root))
            {
                yield return root!;
            }
        }
    }

    /// <summary>
    /// Yields two library paths per root, steamrt64 before linux64, lazily; ResolveSteamApi stops
    /// at the first one that loads.
    /// </summary>
    static IEnumerable<string> SteamApiCandidates()
    {
        foreach (string root in SteamRoots())
        {
            yield return Path.Combine(root, "steamrt64", "libsteam_api.so");
            yield return Path.Combine(root, "linux64", "libsteam_api.so");
        }
    }

    /// <summary>
    /// Under Flatpak Steam the embedded Steamworks SDK has to find the
    /// sandbox's steamclient.so. Re-point HOME at the Flatpak Steam home for
    /// this process, but only when that directory really holds
    /// .steam/sdk64/steamclient.so.
    /// </summary>
    static void PointHomeAtFlatpakSteam()
    {
        // HOME is changed only for Flatpak Steam.
        if (!IsFlatpakSteam())
        {
            return;
        }

        // Built from RealHome, which the static initializer captured before Main ran, so it names
        // the account's real home even though this method re-points HOME.
        string flatpaksteam = Path.Combine(RealHome, ".var", "app", "com.valvesoftware.Steam");
        string native = Path.Combine(flatpaksteam, ".steam", "sdk64", "steamclient.so");
        // Without the sandbox's steamclient.so a re-pointed HOME would lead nowhere, so HOME stays
        // as it is.
        if (!File.Exists(native))
        {
            Console.Error.WriteLine("[helper] Flatpak Steam detected but " + native + " is missing; leaving HOME alone");
            return;
        }

        // setenv for the native side as well as the managed one: Environment's
        // HOME write is not guaranteed to reach the embedded SDK's getenv.
        if (setenv("HOME", flatpaksteam, 1) != 0)
        {
            Console.Error.WriteLine("[helper] setenv(HOME) failed; the SDK may still load a native steamclient.so");
        }

        // Keeps the managed view in step with the native one, so code in this process that reads
        // HOME through Environment sees the same value.
        Environment.SetEnvironmentVariable("HOME", flatpaksteam);
        Console.Error.WriteLine("[helper] Flatpak Steam: HOME -> " + flatpaksteam +
            " so the SDK finds its steamclient.so");
    }

    /// <summary>
    /// Whether the Steam in use is the Flatpak one. Used to choose the launch
    /// command — a flatpak install cannot be launched as a plain `steam` binary.
    /// </summary>
    static bool IsFlatpakSteam()
    {
        // Without a Flatpak Steam directory under the real home, Steam is always treated as
        // native.
        if (!Directory.Exists(Path.Combine(RealHome, ".var", "app", "com.valvesoftware.Steam")))
        {
            return false;
        }

        // The running Steam client is authoritative: on a host with both a
        // native and a Flatpak Steam, commands must go to the one that runs.
        string? running = RunningSteamExecutable();
        // A running executable under the home's Flatpak app tree, or any path containing
        // /flatpak/, counts as Flatpak; any other running path counts as native.
        if (running != null)
        {
            return running.Contains("/.var/app/com.valvesoftware.Steam/", StringComparison.Ordinal) ||
                running.Contains("/flatpak/", StringComparison.Ordinal);
        }

        // No client running (a cold launch): a system binary is what `steam`
        // would start.
        return !File.Exists("/usr/bin/steam") && !File.Exists("/usr/local/bin/steam");
    }

    /// <summary>
    /// Follows the ~/.steam/root link under the given home and returns its
    /// target when that holds a steamapps directory.
    /// </summary>
    static string? FollowSteamRootLink(string home)
    {
        // Any filesystem error, such as a dangling link, yields null.
        try
        {
            string link = Path.Combine(home, ".steam", "root");
            // Directory.Exists follows links, so a link pointing at a missing directory stops
            // here.
            if (!Directory.Exists(link))
            {
                return null;
            }

            var info = new DirectoryInfo(link);
            // When the path is not a link, both link lookups give null and the path itself is
            // used, so a plain directory at ~/.steam/root also qualifies.
            string? target = info.LinkTarget ?? info.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? link;
            // Only a directory that holds steamapps counts as a Steam root.
            return Directory.Exists(Path.Combine(target, "steamapps")) ? target : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The running Steam install's root directory: the ~/.steam/root link of
    /// the home the executable belongs to, or else the parent of the directory
    /// holding the executable, when either contains steamapps.
    /// </summary>
    static string? RunningSteamRoot()
    {
        string? executable = RunningSteamExecutable();
        // No Steam process is running, so there is no root to report.
        if (string.IsNullOrEmpty(executable))
        {
            return null;
        }

        // Under Flatpak the executable's path names the sandbox home whose
        // .steam/root link is the one to follow.
        string flatpakContent = "/.var/app/com.valvesoftware.Steam/";
        // When the Flatpak segment occurs, the slice keeps everything up to, but not including,
        // that segment's trailing slash, which is the sandbox home. The link checked is then that
        // home's .steam/root; otherwise RealHome's link is used.
        int flatpak = executable.IndexOf(flatpakContent, StringComparison.Ordinal);
        string link = Path.Combine(
            flatpak >= 0 ? executable[..(flatpak + flatpakContent.Length - 1)] : RealHome,
            ".steam", "root");
        try
        {
            // The stored link target is preferred; ResolveLinkTarget is asked only when that is
            // null. A path that is not a link gives null from both and falls through to the path
            // walk below.
            string? resolved = new DirectoryInfo(link).LinkTarget
                ?? new DirectoryInfo(link).ResolveLinkTarget(returnFinalTarget: true)?.FullName;
            if (!string.IsNullOrEmpty(resolved) && Directory.Exists(Path.Combine(resolved, "steamapps")))
            {
                return resolved;
            }
        }
        catch (Exception error)
        {
            // A broken ~/.steam link is not fatal; the path walk below answers
            // for it.
            Console.Error.WriteLine("[helper] could not follow " + link + ": " + error.Message);
        }

        // Fallback to the executable's grandparent directory. Example: /opt/x/Steam/linux64/steam
        // gives /opt/x/Steam, which is accepted only if it holds steamapps.
        string? linux64 = Path.GetDirectoryName(executable);
        string? candidate = linux64 == null ? null : Path.GetDirectoryName(linux64);
        return candidate != null && Directory.Exists(Path.Combine(candidate, "steamapps")) ? candidate : null;
    }

    /// <summary>
    /// The Steam client process's own executable path — whichever install is
    /// actually running.
    /// </summary>
    static string? RunningSteamExecutable()
    {
        try
        {
            // Same /proc walk as IsSteamRunning: the first process whose comm is exactly steam
            // decides, and its exe link gives the binary's path.
            foreach (string directory in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(directory), out _))
                {
                    continue;
                }

                try
                {
                    if (File.ReadAllText(Path.Combine(directory, "comm")).Trim() != "steam")
                    {
                        continue;
                    }

                    var exe = new FileInfo(Path.Combine(directory, "exe"));
                    string? target = exe.LinkTarget ?? exe.ResolveLinkTarget(returnFinalTarget: true)?.FullName;
                    // Returns at the first process named steam, even when its link resolves to
                    // null; only an exception while reading moves the scan on to later processes.
                    return target;
                }
                catch
                {
                }
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("[helper] could not resolve the running Steam: " + error.Message);
        }

        return null;
    }

    /// <summary>
    /// Matches the flag case-insensitively and returns the next element. Example: ["--APPID", "42"]
    /// gives "42" for --appid. A flag in the last position has no value and yields null, as does a
    /// missing flag, and the first occurrence wins.
    /// </summary>
    static string? ArgValue(string[] args, string name)
    {
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }

        return null;
    }

    /// <summary>
    /// Returns true at once when a steam process already exists, so a second client is never
    /// started.
    /// </summary>
    static bool StartSteam(bool waitForReady = true)
    {
        if (IsSteamRunning())
        {
            return true;
        }

        // Flatpak Steam must be launched as `flatpak run com.valvesoftware.Steam`.
        bool flatpak = IsFlatpakSteam();
        (string File, string[] Args)[] candidates = flatpak
            ? [("flatpak", ["run", "com.valvesoftware.Steam"])]
            : [("steam", []), ("xdg-open", ["steam://open/main"])];
        foreach ((string file, string[] startArgs) in candidates)
        {
            if (!Run(file, startArgs, wait: false))
            {
                continue;
            }

            // With waitForReady false, the first command that starts counts as success even if the
            // client never appears; the startsteam request uses this form.
            if (!waitForReady)
            {
                return true;
            }

            // Polls the process table up to 120 times at 500 ms, about one minute per candidate,
            // before moving on to the next command.
            for (int i = 0; i < 120; i++)
            {
                if (IsSteamRunning())
                {
                    return true;
                }

                Thread.Sleep(500);
            }

            // Trust the process table, not the started command.
            Console.Error.WriteLine("[helper] " + file + " returned but Steam did not appear");
        }

        // Every candidate either failed to start or never produced a steam process.
        return false;
    }

    /// <summary>
    /// A client that is already stopped counts as success.
    /// </summary>
    static bool StopSteam()
    {
        if (!IsSteamRunning())
        {
            return true;
        }

        // A native client takes -shutdown on its own command line; Flatpak
        // Steam gets the same argument through `flatpak run`.
        string file = "steam";
        string[] args = ["-shutdown"];
        if (IsFlatpakSteam())
        {
            file = "flatpak";
            args = ["run", "com.valvesoftware.Steam", "-shutdown"];
        }

        // Waits up to 15 seconds for the shutdown command itself to exit, then polls separately
        // for the client to vanish.
        Run(file, args, wait: true);
        // Up to 60 polls at 500 ms, roughly 30 seconds.
        for (int i = 0; i < 60; i++)
        {
            if (!IsSteamRunning())
            {
                return true;
            }

            Thread.Sleep(500);
        }

        Console.Error.WriteLine("[helper] Steam did not exit after -shutdown");
        return false;
    }

    /// <summary>
    /// Starts a program with an argument array so nothing is re-tokenised, and
    /// optionally waits a bounded time for it to exit.
    /// </summary>
    static bool Run(string file, string[] args, bool wait)
    {
        // Returns true once the process has started, whatever its exit code turns out to be. Any
        // exception, for example a program missing from PATH, is logged and gives false.
        try
        {
            var psi = new ProcessStartInfo { FileName = file, UseShellExecute = false };
            foreach (string arg in args)
            {
                psi.ArgumentList.Add(arg);
            }

            // These variables mark THIS helper as a Steamworks game process.
            // ProcessStartInfo copies the helper's whole environment, so any
            // child would inherit them. Children resolve their target from
            // actual arguments, never from these.
            foreach (string key in new[] { "SteamAppId", "SteamGameId", "SteamOverlayGameId", "SteamClientLaunch" })
            {
                // Remove does nothing for a key that is absent.
                psi.Environment.Remove(key);
            }

            // The helper's environment may carry a re-pointed HOME for the
            // embedded SDK; children must see the account's real home.
            RestoreRealHome(psi);

            // With UseShellExecute false the file is started directly rather than through the
            // shell, and ArgumentList passes each element as one argument.
            using var process = Process.Start(psi);
            if (process == null)
            {
                return false;
            }

            if (wait)
            {
                // The result is ignored: a child still running after 15 seconds is left running,
                // and the call still reports success.
                process.WaitForExit(15000);
            }

            Console.Error.WriteLine("[helper] ran " + file + " " + string.Join(' ', args));
            return true;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("[helper] " + file + " failed: " + error.Message);
            return false;
        }
    }

    /// <summary>
    /// Sets HOME only in the start info's environment; the helper's own HOME stays as it was set.
    /// </summary>
    static void RestoreRealHome(ProcessStartInfo psi)
    {
        psi.Environment["HOME"] = RealHome;
    }

    /// <summary>
    /// Opens a URL through xdg-open, falling back to steam, passing it as a
    /// single argument so it is never re-tokenised.
    /// </summary>
    static bool OpenUrl(string url)
    {
        // Tries xdg-open first, then steam, with the URL as the only argument; the first one that
        // starts a process wins, and nothing waits for it to finish.
        foreach ((string file, string arg) in new[] { ("xdg-open", url), ("steam", url) })
        {
            try
            {
                var psi = new ProcessStartInfo { FileName = file, UseShellExecute = false };
                psi.ArgumentList.Add(arg);
                foreach (string key in new[] { "SteamAppId", "SteamGameId", "SteamOverlayGameId", "SteamClientLaunch" })
                {
                    psi.Environment.Remove(key);
                }

                RestoreRealHome(psi);

                using var process = Process.Start(psi);
                if (process != null)
                {
                    Console.Error.WriteLine("[helper] opened " + url + " via " + file);
                    return true;
                }
            }
            catch (Exception error)
            {
                Console.Error.WriteLine($"[helper] {file} could not open {url}: {error.Message}");
            }
        }

        return false;
    }

    /// <summary>
    /// Compact output with no indentation, so every response fits on the single line the protocol
    /// expects.
    /// </summary>
    static string Json(JsonObject value)
    {
        return value.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>
    /// Writes the error both to the log and as an ok=false JSON line on stdout, and returns 1 for
    /// Main to use as the exit code.
    /// </summary>
    static int Fail(string message)
    {
        Console.Error.WriteLine("[helper] " + message);
        Console.Out.WriteLine(Json(new JsonObject { ["ok"] = false, ["error"] = message }));
        return 1;
    }

    /// <summary>
    /// One request per line, one JSON object per response line. The helper
    /// exits when a client sends "shutdown" or stops polling altogether.
    /// </summary>
    static int Serve(string? portFile)
    {
        // Port 0 lets the OS assign a free port, and binding to loopback keeps the listener off
        // other interfaces.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;

        if (!string.IsNullOrWhiteSpace(portFile))
        {
            // The port file is overwritten on every start, so a reader always sees this process's
            // port.
            string? portDirectory = Path.GetDirectoryName(portFile!);
            if (!string.IsNullOrEmpty(portDirectory))
            {
                Directory.CreateDirectory(portDirectory);
            }

            File.WriteAllText(portFile!, port.ToString(CultureInfo.InvariantCulture));
        }

        // The port goes to stdout for launchers that read the child pipe; the port file
        // covers the detached start, where stdout is gone.
        Console.Out.WriteLine(port.ToString(CultureInfo.InvariantCulture));
        // Flush pushes the port out at once, since a launcher reading the pipe waits for that
        // line.
        Console.Out.Flush();
        Console.Error.WriteLine($"[helper] listening on 127.0.0.1:{port}; releases the Steam session after {_idleSeconds}s idle, exits when the client stops polling");

        // Release the Steamworks session while nothing is using it, so Steam
        // stops seeing DayZ as running.
        _idleTimer = new Timer(_ =>
        {
            // A command holding the lock is using Steamworks; try again on the next tick.
            if (!Monitor.TryEnter(_steamLock))
            {
                return;
            }

            try
            {
                // No session is up, so there is nothing to release.
                if (_ugc == nint.Zero)
                {
                    return;
                }

                // Example: with the default 60 seconds and a check every 5 seconds, a session last
                // used at T is released at the first tick at or after T+60, so by about T+65 at the
                // latest.
                TimeSpan idle = DateTime.UtcNow - _lastSteamworksUse;
                if (idle.TotalSeconds < _idleSeconds)
                {
                    return;
                }

                Console.Error.WriteLine($"[helper] no Steamworks use for {_idleSeconds}s; " +
                    "releasing the session so Steam stops seeing DayZ as running");
                ReleaseSession();
            }
            finally
            {
                Monitor.Exit(_steamLock);
            }
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        // Starts the presence thread that fills the cached Steam and Flatpak flags read by
        // ReadSignedInAccount and the quick status path.
        StartSteamPresenceRefresher();

        // Exit cleanly once the launcher stops polling, so no stale helper is
        // left behind.
        _silenceTimer = new Timer(_ =>
        {
            // Any non-blank request line refreshes _lastActivity, which starts at process start,
            // so a client must send something at least every 15 seconds. Because the check runs
            // every 5 seconds, the helper exits 15 to 20 seconds after the last request, or after
            // startup if no client ever sends one.
            if ((DateTime.UtcNow - _lastActivity).TotalSeconds < 15)
            {
                return;
            }

            Console.Error.WriteLine($"[helper] client silent for {15}s (gone/crashed/killed); exiting");
            // Releases Steamworks and deletes the port file before exiting, so no stale port is
            // left for the launcher to find.
            ReleaseSession();
            try
            {
                if (!string.IsNullOrWhiteSpace(portFile))
                {
                    File.Delete(portFile!);
                }
            }
            catch
            {
            }

            Environment.Exit(0);
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));

        while (true)
        {
            // Blocks until the next client connects; an exception here leaves Serve and reaches
            // Main's catch.
            var client = listener.AcceptTcpClient();
            // One task per connection, not the whole server: a single client
            // that opens a socket and stops sending must not block the accept
            // loop.
            _ = Task.Run(() => ServeConnection(client));
        }
    }

    static void ServeConnection(TcpClient client)
    {
        try
        {
            // The nested usings close the writer, reader, stream and socket when the client
            // disconnects or the loop ends.
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true })
            {
                string? line;
                // ReadLine returns null when the client closes its side, which ends this
                // connection only.
                while ((line = reader.ReadLine()) != null)
                {
                    // Blank lines neither count as activity nor get a reply.
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    // Marks the client as alive for the silence timer before the request is
                    // handled.
                    _lastActivity = DateTime.UtcNow;
                    string response;
                    bool stop;
                    try
                    {
                        // Handled before ANY Steamworks use — see IsShutdownCommand.
                        if (IsShutdownCommand(line))
                        {
                            writer.WriteLine(Json(new JsonObject { ["ok"] = true }));
                            // The reply is flushed before Environment.Exit so the client still
                            // receives ok=true.
                            try { writer.Flush(); } catch { }
                            Console.Error.WriteLine("[helper] shutdown requested; exiting");
                            Environment.Exit(0);
                        }

                        // Steam's status must be answerable while another
                        // command holds the Steamworks lock.
                        string? instant = TryHandleWithoutSteamworks(line);
                        // A non-null reply means the command was a quick status query, and it is
                        // written without touching the lock.
                        if (instant != null)
                        {
                            writer.WriteLine(instant);
                            continue;
                        }

                        // Commands that touch Steamworks are serialized. A
                        // lock-held timeout gets a typed "busy" response instead
                        // of a socket that never answers.
                        if (!Monitor.TryEnter(_steamLock, CommandLockTimeout))
                        {
                            writer.WriteLine(Json(new JsonObject
                            {
                                ["ok"] = false,
                                ["error"] = "helper busy",
                                ["busy"] = true,
                            }));
                            continue;
                        }

                        try
                        {
                            // Handle runs under the lock, and the finally releases the lock even
                            // when Handle throws, so one failing command cannot block the others.
                            response = Handle(line, out stop);
                        }
                        finally
                        {
                            Monitor.Exit(_steamLock);
                        }

                        writer.WriteLine(response);
                    }
                    catch (Exception error)
                    {
                        // Malformed JSON, wrong value types or native errors become an ok=false
                        // reply on the same connection, and the connection keeps reading.
                        writer.WriteLine(Json(new JsonObject { ["ok"] = false, ["error"] = error.Message }));
                        continue;
                    }

                    // stop is set by the shutdown command and by a successful launch; by this
                    // point the reply has already been written.
                    if (stop)
                    {
                        try { writer.Flush(); } catch { }
                        // Release before exit so Steam clears the running state.
                        ReleaseSession();
                        Environment.Exit(0);
                    }
                }
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("[helper] connection ended: " + error.Message);
        }
    }

    /// <summary>
    /// A valid "shutdown" request. Any parse or type error (GetValue&lt;string&gt;
    /// throws on a non-string "cmd") simply means "not a shutdown".
    /// </summary>
    static bool IsShutdownCommand(string line)
    {
        try
        {
            // Example: {"cmd":"shutdown"} gives true, while {"cmd":1}, an array or invalid JSON
            // all end in the catch and give false.
            return JsonNode.Parse(line)?.AsObject()?["cmd"]?.GetValue<string>() == "shutdown";
        }
        catch
        {
            return false;
        }
    }

    static string Handle(string line, out bool stop)
    {
        stop = false;
        // JSON that parses to null or to something other than an object throws here, and
        // ServeConnection turns the exception into an error reply.
        JsonObject request = JsonNode.Parse(line)?.AsObject() ?? throw new InvalidOperationException("malformed request");
        // A missing cmd becomes the empty string and falls through to the unknown-command reply; a
        // cmd that is not a string throws.
        string command = request["cmd"]?.GetValue<string>() ?? "";
        // id must be a JSON number that fits a ulong. A missing id means 0, while a string or
        // negative value throws.
        ulong id = request["id"]?.GetValue<ulong>() ?? 0UL;

        // A session whose Steam has gone away is dead; drop it so the next
        // command can start a fresh one.
        if (_ugc != nint.Zero && !IsSteamRunning())
        {
            // This check runs before any command is dispatched, status commands included, so a
            // session left over from a Steam client that has exited is dropped first.
            Console.Error.WriteLine("[helper] Steam has gone; dropping the session");
            ReleaseSession();
        }

        switch (command)
        {
            // Returns the same fields as the quick-path ping, but steamRunning comes from a fresh
            // /proc scan.
            case "ping":
            {
                (ulong account, string? name) = ReadSignedInAccount();
                return Json(new JsonObject
                {
                    ["ok"] = true,
                    ["steamId"] = account.ToString(),
                    ["accountName"] = name,
                    ["steamRunning"] = IsSteamRunning(),
                    ["steamworksReady"] = _ugc != nint.Zero,
                    ["steamRoot"] = RunningSteamRoot(),
                });
            }
            // The account is read only while Steam runs; otherwise the reply carries zero and
            // null.
            case "steamrunning":
            {
                // Steam running + which account is logged in, read from
                // registry.vdf, NOT by initing Steamworks.
                bool running = IsSteamRunning();
                (ulong account, string? name) = running
                    ? ReadSignedInAccount()
                    : (0UL, (string?)null);
                return Json(new JsonObject
                {
                    ["ok"] = true,
                    ["running"] = running,
                    ["steamId"] = account.ToString(),
                    ["accountName"] = name,
                    ["steamRoot"] = RunningSteamRoot(),
                });
            }
            case "startsteam":
                // Does not wait for the client to appear; ok only means a start command was
                // launched or Steam was already running.
                return Json(new JsonObject { ["ok"] = StartSteam(waitForReady: false) });
            case "stopsteam":
                return Json(new JsonObject { ["ok"] = StopSteam() });
            // stop makes ServeConnection flush the reply, release the session and exit.
            case "shutdown":
                stop = true;
                return Json(new JsonObject { ["ok"] = true });
            // The order matters: the session is released, the gate is closed, then the client is
            // started if needed and the game is requested. The marker file keeps the gate for a
            // helper restarted by the launcher.
            case "launch":
            {
                // Release this helper's Steamworks connection BEFORE starting
                // the game, so the game does not compete with it.
                ReleaseSession();

                // Close the gate before the game process is spawned, so no
                // other command re-claims Steamworks while it starts.
                CloseLaunchGate();

                // appId must be a JSON string; missing or blank means the default id. A JSON
                // number here makes GetValue throw, and the whole request fails.
                string? appId = request["appId"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(appId))
                {
                    appId = DayZAppId.ToString();
                }

                // Launch options are forwarded verbatim, each as its own argv
                // element.
                List<string> launchArgs = [];
                if (request["args"] is JsonArray array)
                {
                    foreach (JsonNode? argument in array)
                    {
                        // Empty strings and null entries are skipped; an element that is not a
                        // string throws and fails the request.
                        if (argument?.GetValue<string>() is { Length: > 0 } value)
                        {
                            launchArgs.Add(value);
                        }
                    }
                }

                // Here StartSteam waits up to about a minute per start command for the client
                // process to appear.
                if (!IsSteamRunning() && !StartSteam())
                {
                    ClearLaunchGate();
                    return Json(new JsonObject { ["ok"] = false, ["error"] = "Steam is not running and could not be started" });
                }

                // -applaunch through the Steam binary in use: `flatpak run`
                // for Flatpak Steam, plain `steam` otherwise.
                List<string> steamArgs = [];
                string steamFile;
                if (IsFlatpakSteam())
                {
                    steamFile = "flatpak";
                    steamArgs.Add("run");
                    steamArgs.Add("com.valvesoftware.Steam");
                }
                else
                {
                    steamFile = "steam";
                }

                // Example: appId "42" with args ["-a", "b"] on native Steam runs steam -applaunch
                // 42 -- -a b; on Flatpak the same arguments follow flatpak run and the app name.
                steamArgs.Add("-applaunch");
                steamArgs.Add(appId);
                steamArgs.Add("--");
                steamArgs.AddRange(launchArgs);

                // Run does not wait, so success means the Steam command started, not that the game
                // did.
                bool ok = Run(steamFile, steamArgs.ToArray(), wait: false);

                // Exit once the game is away (after the reply has been sent);
                // a failed start reopens the gate and keeps the helper.
                if (ok)
                {
                    stop = true;
                }
                else
                {
                    // Reopens the gate at once, so Steamworks commands work again while the helper
                    // stays up.
                    ClearLaunchGate();
                }

                return Json(new JsonObject { ["ok"] = ok, ["appId"] = appId });
            }
        }

        // While DayZ is starting, Steamworks stays released.
        if (LaunchGateHolds())
        {
            // The refusal carries launching=true and the cached Steam state, so the client can
            // tell a pending launch from a missing Steam.
            return Json(new JsonObject
            {
                ["ok"] = false,
                ["error"] = "DayZ is launching; Steamworks stays released until it is up",
                ["launching"] = true,
                ["steamRunning"] = SteamRunningCached(),
            });
        }

        // Lazy initialisation happens only when a Steam process exists; a failed attempt leaves
        // _ugc zero and is retried on the next command.
        if (_ugc == nint.Zero && IsSteamRunning())
        {
            TryInitSteamworks(_appId);
        }

        // Stamped even when initialisation failed, so the idle release is measured from this
        // moment.
        _lastSteamworksUse = DateTime.UtcNow;
        // Reached when Steam is absent or initialisation failed.
        if (_ugc == nint.Zero)
        {
            return Json(new JsonObject
            {
                ["ok"] = false,
                ["error"] = "Steam is not running or not signed in",
                ["steamRunning"] = IsSteamRunning(),
            });
        }

        // Settle any queued native Steam state before the requested call.
        SteamworksNative.SteamAPI_RunCallbacks();

        switch (command)
        {
            // The result of SubscribeItem is not read, so ok=true only says the call was made.
            case "subscribe":
                SteamworksNative.ISteamUGC_SubscribeItem(_ugc, id);
                return Json(new JsonObject { ["ok"] = true });
            case "unsubscribe":
                SteamworksNative.ISteamUGC_UnsubscribeItem(_ugc, id);
                return Json(new JsonObject { ["ok"] = true });
            case "download":
            {
                // Requests high priority; ok is the boolean the library returned for starting the
                // download.
                bool started = SteamworksNative.ISteamUGC_DownloadItem(_ugc, id, highPriority: true);
                return Json(new JsonObject { ["ok"] = started });
            }
            case "state":
            {
                // The raw state value is passed on unchanged for the client to interpret.
                uint state = SteamworksNative.ISteamUGC_GetItemState(_ugc, id);
                return Json(new JsonObject { ["ok"] = true, ["state"] = state });
            }
            case "subscribed":
            {
                // The array is sized from the reported count, and only the first filled ids are
                // copied, so a smaller fill never exposes zeroed slots. A count of zero skips the
                // second native call. Ids are sent as strings so that JSON readers using doubles
                // keep all 64 bits.
                uint count = SteamworksNative.ISteamUGC_GetNumSubscribedItems(_ugc);
                var ids = new ulong[count];
                uint filled = count == 0
                    ? 0
                    : SteamworksNative.ISteamUGC_GetSubscribedItems(_ugc, ids, count);
                var items = new JsonArray();
                for (int i = 0; i < filled; i++)
                {
                    items.Add(ids[i].ToString());
                }

                return Json(new JsonObject { ["ok"] = true, ["items"] = items });
            }
            case "installinfo":
            {
                // The 1024-character capacity is the buffer length passed to the native call. The
                // folder is reported only when the item is installed and is an empty string
                // otherwise.
                var folder = new StringBuilder(1024);
                bool installed = SteamworksNative.ISteamUGC_GetItemInstallInfo(_ugc, id,
                    out ulong size, folder, (uint)folder.Capacity, out uint timestamp);
                return Json(new JsonObject
                {
                    ["ok"] = true,
                    ["installed"] = installed,
                    ["folder"] = installed ? folder.ToString() : "",
                    ["sizeOnDisk"] = size,
                    ["timestamp"] = timestamp,
                });
            }
            case "downloadinfo":
            {
                // downloading is the library's boolean result, and both byte counts are passed
                // through as reported.
                bool downloading = SteamworksNative.ISteamUGC_GetItemDownloadInfo(_ugc, id,
                    out ulong downloaded, out ulong total);
                return Json(new JsonObject
                {
                    ["ok"] = true,
                    ["downloading"] = downloading,
                    ["bytesDownloaded"] = downloaded,
                    ["bytesTotal"] = total,
                });
            }
            case "dlc":
            {
                // Ownership and installation for a batch of app ids, from the
                // client's own local state, in one round trip.
                if (_apps == nint.Zero)
                {
                    return Json(new JsonObject { ["ok"] = false, ["error"] = "no SteamApps interface" });
                }

                var dlc = new JsonArray();
                // A missing appIds field yields an empty list. Each entry must be a JSON number
                // that fits a uint, or GetValue throws and the request fails; null and zero
                // entries are skipped.
                JsonArray? wanted = request["appIds"]?.AsArray();
                foreach (JsonNode? node in wanted ?? new JsonArray())
                {
                    uint appOwnId = node == null ? 0 : node.GetValue<uint>();
                    if (appOwnId == 0)
                    {
                        continue;
                    }

                    dlc.Add(new JsonObject
                    {
                        ["appId"] = appOwnId,
                        ["owned"] = SteamworksNative.ISteamApps_BIsSubscribedApp(_apps, appOwnId),
                        ["installed"] = SteamworksNative.ISteamApps_BIsDlcInstalled(_apps, appOwnId),
                    });
                }

                return Json(new JsonObject { ["ok"] = true, ["dlc"] = dlc });
            }
            case "authticket":
            {
                // The user pointer is checked here before use.
                if (_user == nint.Zero)
                {
                    return Json(new JsonObject { ["ok"] = false, ["error"] = "no SteamUser interface" });
                }

                // A missing identity becomes the empty string; a zero handle from the library
                // means failure and gives ok=false.
                string identity = request["identity"]?.GetValue<string>() ?? string.Empty;
                uint handle = SteamworksNative.ISteamUser_GetAuthTicketForWebApi(_user, identity);
                return Json(new JsonObject { ["ok"] = handle != 0, ["handle"] = handle });
            }
            case "openurl":
            {
                // Only steam:// resources, and always via an argument array.
                string url = request["url"]?.GetValue<string>() ?? "";
                if (!url.StartsWith("steam://", StringComparison.Ordinal))
                {
                    return Json(new JsonObject { ["ok"] = false, ["error"] = "only steam:// urls are accepted" });
                }

                return Json(new JsonObject { ["ok"] = OpenUrl(url) });
            }
            default:
                // Unknown names, including the empty name from a request without cmd, get an error
                // that echoes the command.
                return Json(new JsonObject { ["ok"] = false, ["error"] = "unknown command '" + command + "'" });
        }
    }

    /// <summary>
    /// Requests answerable without Steamworks or a handshake — from the same
    /// values the full handlers read, without initing Steamworks or taking the
    /// command lock. null = the normal (slower) path handles it.
    /// </summary>
    static string? TryHandleWithoutSteamworks(string line)
    {
        // Returning null on a parse error lets Handle produce the error reply on the normal path.
        string command;
        try
        {
            command = JsonNode.Parse(line)?.AsObject()?["cmd"]?.GetValue<string>() ?? "";
        }
        catch
        {
            return null;
        }

        switch (command)
        {
            // Uses the cached presence flag and reports launching from the in-memory gate only; a
            // gate known only from the marker file shows as false until LaunchGateUntil caches it.
            case "ping":
            {
                (ulong account, string? name) = ReadSignedInAccount();
                return Json(new JsonObject
                {
                    ["ok"] = true,
                    ["steamId"] = account.ToString(),
                    ["accountName"] = name,
                    ["steamRunning"] = SteamRunningCached(),
                    ["steamworksReady"] = _ugc != nint.Zero,
                    ["launching"] = Volatile.Read(ref _launchGateUntilTicks) != 0,
                    ["steamRoot"] = RunningSteamRoot(),
                });
            }
            // Same shape as the full steamrunning reply, but running comes from the cache, which
            // is at most about a second old.
            case "steamrunning":
            {
                bool running = SteamRunningCached();
                (ulong account, string? name) = running
                    ? ReadSignedInAccount()
                    : (0UL, (string?)null);
                return Json(new JsonObject
                {
                    ["ok"] = true,
                    ["running"] = running,
                    ["steamId"] = account.ToString(),
                    ["accountName"] = name,
                    ["steamRoot"] = RunningSteamRoot(),
                });
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// A fresh scan for any process whose comm is exactly steam. Unreadable entries are skipped,
    /// and a failure to list /proc counts as not running.
    /// </summary>
    static bool IsSteamRunning()
    {
        try
        {
            foreach (string directory in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(directory), out _))
                {
                    continue;
                }

                try
                {
                    if (File.ReadAllText(Path.Combine(directory, "comm")).Trim() == "steam")
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("[helper] could not inspect processes: " + error.Message);
        }

        return false;
    }

    /// <summary>
    /// Cached, non-authoritative Steam-process presence for status and context
    /// selection. Returns the last scan instantly so a slow /proc scan cannot
    /// stall a request handler: the background refresher re-reads Steam every
    /// second, a DayZ launch still uses a fresh scan, and authoritative checks
    /// keep scanning directly.
    /// </summary>
    static void StartSteamPresenceRefresher()
    {
        // Filled synchronously before the thread starts, so the first quick reply after startup
        // already has a value.
        _steamRunningCache = IsSteamRunning();
        _flatpakInUseCache = IsFlatpakSteam();
        // A background thread never keeps the process alive. An exception in one pass is
        // swallowed, and the next pass runs a second later.
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    _steamRunningCache = IsSteamRunning();
                    _flatpakInUseCache = IsFlatpakSteam();
                }
                catch
                {
                }

                Thread.Sleep(1000);
            }
        }) { IsBackground = true, Name = "Steam presence" }.Start();
    }

    /// <summary>
    /// Reads the volatile flag the presence thread wrote last; between scans it can lag the real
    /// process table by about a second plus the scan time.
    /// </summary>
    static bool SteamRunningCached() => _steamRunningCache;

    /// <summary>
    /// Signature of the versioned accessor exports: no arguments, returns an interface pointer.
    /// </summary>
    delegate nint AccessorDelegate();

    // SteamAPI_InitSafe: () -> bool.
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool InitSafeDelegate();
}
