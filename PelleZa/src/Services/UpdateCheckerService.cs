/*
 * Checks an update server for newer builds across one or more release channels, remembers the best
 * result, and can install it. CheckForUpdateAsync sends one version request per channel token. It
 * records an entry for each channel that answers and keeps the highest version above the running
 * one, together with that channel's token. GetChangelogAsync sends the same token and caches the
 * text. DownloadAndScheduleUpdateAsync reads the stored VersionResponse: Squirrel packages run
 * Update.exe and relaunch from the newest app-* folder, falling back to a downloaded Setup.exe,
 * while other packages download an installer, check its SHA-256, copy it under local app data and
 * start it with ShellExecuteEx. A successful check must come first, because every download and
 * open action returns false while no newer version has been stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Models;
using PelleZa.Shared;
using PelleZa.Shared.Application.Security;

namespace PelleZa.Services;

/// <summary>
/// One instance keeps the result of the last check in the mutable fields below; every public action
/// except the check reads those fields rather than asking the server again.
/// </summary>
public class UpdateCheckerService
{
    // ShellExecuteEx constants
    private const uint SEE_MASK_NOCLOSEPROCESS = 0x00000040;
    /// <summary>
    /// NOCLOSEPROCESS makes ShellExecuteEx return the new process handle in hProcess, and NOASYNC
    /// makes the call finish the launch before it returns.
    /// </summary>
    private const uint SEE_MASK_NOASYNC = 0x00000100;
    private const uint SEE_MASK_FLAG_NO_UI = 0x00000400;
    /// <summary>
    /// Passed as nShow so the installer window is shown normally.
    /// </summary>
    private const int SW_SHOW = 5;

    /// <summary>
    /// The constructor uses the v2 base only when the configured ApiBaseUrl equals it, ignoring
    /// case and surrounding spaces or trailing slashes; otherwise it uses the configured value, or
    /// this v1 default when none is set.
    /// </summary>
    private const string DefaultV1Base = "https://app-site.example";
    private const string DefaultV2Base = "https://api.app-site.example";
    /// <summary>
    /// These paths are appended to whichever base the constructor chose.
    /// </summary>
    private const string V1VersionPath = "/api/v2/app/version";
    private const string V1ChangelogPath = "/api/v2/app/changelog";
    private const string V2VersionPath = "/api/v2/app/version";
    private const string V2ChangelogPath = "/api/v2/app/changelog";
    // Website download page
    private const string WebsiteDownloadPage = "https://app-site.example/download";
    /// <summary>
    /// Name of the optional file that ReadLegacyChannelToken looks for in two folders.
    /// </summary>
    private const string ChannelFileName = "channel.zmb";

    // --- ShellExecuteEx for detached launch ---
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct SHELLEXECUTEINFO {
        /// <summary>
        /// Must hold the marshalled size of this struct, which the launch code sets from
        /// Marshal.SizeOf; ShellExecuteEx uses it to recognise the layout.
        /// </summary>
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd;
        /// <summary>
        /// With CharSet.Auto these strings marshal as UTF-16 on Windows, matching the wide entry
        /// point the import binds to.
        /// </summary>
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpVerb;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpFile;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpParameters;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpDirectory;
        public int nShow;
        public IntPtr hInstApp;
        /// <summary>
        /// Fields follow the native order exactly; removing or reordering any of them, even unused
        /// ones such as lpIDList, would shift hProcess and break the call.
        /// </summary>
        public IntPtr lpIDList;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpClass;
        public IntPtr hkeyClass;
        public uint dwHotKey;
        public IntPtr hIcon;
        /// <summary>
        /// Filled by ShellExecuteEx only when SEE_MASK_NOCLOSEPROCESS is set; the caller then owns
        /// the handle and must release it with CloseHandle.
        /// </summary>
        public IntPtr hProcess;
    }

    /// <summary>
    /// SetLastError = true makes the runtime keep the Win32 error, so Marshal.GetLastWin32Error can
    /// read the real code after a false return.
    /// </summary>
    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

    /// <summary>
    /// Used only to turn the handle from ShellExecuteEx into a process ID for logging.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetProcessId(IntPtr hProcess);

    /// <summary>
    /// Releases the process handle only; the installer keeps running.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr hObject);
    // --- end ShellExecuteEx P/Invoke ---

    private static string TrackToDisplay(string track)
    {
        // A null or empty track maps to Release. Matching trims and lowercases first, so " BETA "
        // gives Beta, and any other value, such as "nightly", also falls back to Release.
        if (string.IsNullOrEmpty(track)) return "Release";
        return track.Trim().ToLowerInvariant() switch
        {
            "test" => "Test",
            "beta" => "Beta",
            _ => "Release"
        };
    }

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly SettingsService _settingsService;
    private readonly ChannelConfigService _channelConfigService;
    /// <summary>
    /// Supplies the hashed install id that is sent as the iid query parameter.
    /// </summary>
    private readonly ClientInstallIdProvider _installIdProvider;
    private readonly ILogger<UpdateCheckerService> _logger;
    /// <summary>
    /// Both URLs are fixed in the constructor from the UpdateCheck configuration section; later
    /// configuration changes are not picked up.
    /// </summary>
    private readonly string _versionApiUrl;
    private readonly string _changelogApiUrl;
    /// <summary>
    /// True only when the configured base equals the v2 default. It makes OpenDownloadPage use the
    /// fixed website page and turns on the v2 Setup.exe URLs.
    /// </summary>
    private readonly bool _useV2Api;

    /// <summary>
    /// The best newer version from the last check, or null when none was found; the open and
    /// download actions all read it.
    /// </summary>
    private VersionResponse? _latestVersionInfo;
    private string? _changelog;
    /// <summary>
    /// Token of the channel that supplied _latestVersionInfo, or null for the request sent without
    /// a token; the changelog request sends it so the text matches that channel.
    /// </summary>
    private string? _changelogChannelToken;
    /// <summary>
    /// One entry per channel that answered with a version during the last check, in query order;
    /// disabled or failed checks reset it to empty.
    /// </summary>
    private List<ChannelVersionInfo> _channelVersions = new();
    private bool _isUpdateAvailable;

    public UpdateCheckerService(
        IHttpClientFactory httpClientFactory,
        SettingsService settingsService,
        ChannelConfigService channelConfigService,
        ClientInstallIdProvider installIdProvider,
        IConfiguration configuration,
        ILogger<UpdateCheckerService> logger)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _channelConfigService = channelConfigService ?? throw new ArgumentNullException(nameof(channelConfigService));
        _installIdProvider = installIdProvider ?? throw new ArgumentNullException(nameof(installIdProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // configuration may be null; the section and key then resolve to null, the value becomes
        // empty, and the v1 default base is used.
        var baseUrlSection = configuration?.GetSection("UpdateCheck");
        // Trimming spaces and trailing slashes lets a value written with a final '/' compare equal
        // to the base constant and keeps the paths from gaining a double slash.
        var configuredApiBaseUrl = (baseUrlSection?["ApiBaseUrl"] ?? "").Trim().TrimEnd('/');
        _useV2Api = configuredApiBaseUrl.Equals(DefaultV2Base, StringComparison.OrdinalIgnoreCase);
        // For example, an empty ApiBaseUrl gives the v1 default, a custom host is used as given,
        // and the v2 default in any letter case switches to v2 and uses the constant's own casing.
        var baseUrlValue = _useV2Api
            ? DefaultV2Base
            : (string.IsNullOrEmpty(configuredApiBaseUrl) ? DefaultV1Base : configuredApiBaseUrl);
        _versionApiUrl = baseUrlValue + (_useV2Api ? V2VersionPath : V1VersionPath);
        _changelogApiUrl = baseUrlValue + (_useV2Api ? V2ChangelogPath : V1ChangelogPath);
    }

    /// <summary>
    /// Reads an optional channel token from channel.zmb in the local app data folder or the app folder.
    /// </summary>
    private static string? ReadLegacyChannelToken()
    {
        // The local app data file is tried first and the one in the app's base directory second;
        // the first valid token wins.
        var legacyDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MineVo", "PelleZa");
        foreach (var path in new[] { Path.Combine(legacyDir, ChannelFileName), Path.Combine(AppContext.BaseDirectory ?? "", ChannelFileName) })
        {
            try
            {
                if (!File.Exists(path)) continue;
                var fi = new FileInfo(path);
                // Files over 64 KiB are skipped without being read.
                if (fi.Length > 65536) continue;
                // Only the first line counts. For example, "abc\r\ndef" splits on both \n and \r
                // into "abc", "" and "def", so "abc" is taken.
                var line = File.ReadAllText(path).Trim().Split('\n', '\r').FirstOrDefault()?.Trim();
                // The token must pass ChannelConfigService.IsValidToken; the trimmed line itself
                // is returned.
                if (!string.IsNullOrEmpty(line) && ChannelConfigService.IsValidToken(line, out var t)) return line;
            }
            catch { /* ignore */ }
        }
        return null;
    }

    private IReadOnlyList<string?> GetChannelsToCheck() => ChannelsToCheck(_channelConfigService);

    /// <summary>
    /// Channels to query, in fallback order. Uses the stored channel tokens when there are several;
    /// otherwise a channel.zmb token, when present, is checked after a request without token.
    /// </summary>
    internal static IReadOnlyList<string?> ChannelsToCheck(ChannelConfigService channelConfigService)
    {
        // Two or more stored tokens, such as [A, B], are returned unchanged. With zero or one
        // stored token, a legacy token L gives [null, L] and drops any single stored token; with
        // no L the stored list, which may be empty, is returned.
        var stored = channelConfigService.GetChannelTokens();
        if (stored.Count > 1) return stored;
        var legacy = ReadLegacyChannelToken();
        return !string.IsNullOrEmpty(legacy) ? [null, legacy] : stored;
    }

    public bool IsUpdateAvailable => _isUpdateAvailable;
    public VersionResponse? LatestVersionInfo => _latestVersionInfo;
    public string? Changelog => _changelog;
    /// <summary>
    /// Per-channel results of the last check, for display; may list channels that are not newer
    /// than the running version.
    /// </summary>
    public IReadOnlyList<ChannelVersionInfo> ChannelVersions => _channelVersions;

    /// <summary>
    /// Checks for available updates from the API
    /// </summary>
    public async Task<bool> CheckForUpdateAsync(int? steamAccountId = null)
    {
        try
        {
            // Check if update checking is enabled
            var checkForUpdates = await _settingsService.GetOrCreateSettingAsync(
                "CheckForUpdates",
                "true",
                "Enable automatic update checking",
                steamAccountId);

            // Only text that bool.TryParse reads as true, in any letter case, enables the check.
            // Any other value returns false and empties the channel list so no old per-channel
            // results are shown.
            if (!bool.TryParse(checkForUpdates, out bool shouldCheck) || !shouldCheck)
            {
                _logger.LogDebug("Update checking is disabled");
                _channelVersions = [];
                return false;
            }

            _logger.LogDebug("Checking for updates (all channels)...");

            // Get current version
            var currentVersion = GetCurrentVersion();

            // Append telemetry as query params:
            //   iid — hashed install id, v — client version, platform — win or wine.
            var versionUrl = _versionApiUrl;
            try
            {
                var q = new List<string>();
                // An empty install id simply leaves out iid; any exception while building these
                // parameters is logged at debug and the bare URL is used.
                var iid = _installIdProvider.GetInstallIdHashHex();
                if (!string.IsNullOrEmpty(iid)) q.Add("iid=" + Uri.EscapeDataString(iid));
                if (currentVersion != null) q.Add("v=" + Uri.EscapeDataString(currentVersion.ToString(3)));
                q.Add("platform=" + (WineHost.IsWine ? "wine" : "win"));
                // q always holds the platform entry, so a query is always appended:
                // "?iid=..&v=1.5.5&platform=win", or joined with '&' when the base URL already has
                // a '?'.
                if (q.Count > 0) versionUrl += (_versionApiUrl.Contains('?') ? "&" : "?") + string.Join("&", q);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Could not build update-check telemetry parameters"); }
            // An empty list means no request is made, and the check reports no update.
            var channelsToTry = GetChannelsToCheck();
            var channelVersions = new List<ChannelVersionInfo>();
            VersionResponse? bestUpdate = null;
            string? bestUpdateToken = null;
            // Starting from the running version means only a strictly newer channel can become
            // bestUpdate. Among newer ones the highest wins, and on a tie the earlier channel in
            // the list is kept because the test is a strict '>'.
            Version? bestParsed = currentVersion;

            foreach (var channelToken in channelsToTry)
            {
                try
                {
                    // A new client per channel keeps one channel's token header from being sent
                    // with the next request.
                    var httpClient = _httpClientFactory.CreateClient();
                    httpClient.Timeout = TimeSpan.FromSeconds(30);
                    httpClient.DefaultRequestHeaders.Add("User-Agent", "PelleZa/1.0");
                    httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                    if (!string.IsNullOrEmpty(channelToken))
                        httpClient.DefaultRequestHeaders.Add("X-Welvaren-Channel-Token", channelToken);
                    var response = await httpClient.GetAsync(versionUrl);
                    response.EnsureSuccessStatusCode();
                    var content = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var versionInfo = JsonSerializer.Deserialize<VersionResponse>(content, options);
                    // A null body or one without a version skips this channel without adding an
                    // entry.
                    if (versionInfo == null || string.IsNullOrEmpty(versionInfo.Version))
                        continue;

                    var trackDisplay = TrackToDisplay(versionInfo.Track);
                    Version? chParsed = ParseVersion(versionInfo.Version);
                    // A version string that does not parse is still listed, with
                    // IsNewerThanCurrent false.
                    bool isNewer = chParsed != null && chParsed > currentVersion;
                    channelVersions.Add(new ChannelVersionInfo
                    {
                        TrackDisplay = trackDisplay,
                        Version = versionInfo.Version,
                        VersionResponse = versionInfo,
                        IsNewerThanCurrent = isNewer
                    });
                    if (chParsed != null && chParsed > bestParsed!)
                    {
                        bestParsed = chParsed;
                        bestUpdate = versionInfo;
                        bestUpdateToken = channelToken;
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one channel, including a non-success status from
                    // EnsureSuccessStatusCode, is logged at debug and the loop moves on, so the
                    // outer HttpRequestException catch is not reached from inside the loop.
                    _logger.LogDebug(ex, "Could not fetch version for channel");
                }
            }

            // The previous check's state is replaced as a whole. The changelog cache is dropped
            // because the winning channel, and so its changelog, may have changed.
            _channelVersions = channelVersions;
            _latestVersionInfo = bestUpdate;
            _changelogChannelToken = bestUpdateToken;
            _changelog = null; // Reset changelog cache

            // A channel that answered with the same or an older version leaves this false.
            _isUpdateAvailable = bestUpdate != null;
            if (_isUpdateAvailable)
            {
                _logger.LogInformation("Update available: {Version} on {Track}",
                    bestUpdate!.Version, TrackToDisplay(bestUpdate.Track));
            }
            else
            {
                _logger.LogDebug("No update available. Current: {Current}", currentVersion);
            }

            return _isUpdateAvailable;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Network error while checking for updates");
            _channelVersions = [];
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking for updates");
            _channelVersions = [];
            return false;
        }
    }

    /// <summary>
    /// Gets the changelog from the API
    /// </summary>
    public async Task<string?> GetChangelogAsync()
    {
        // Cached after the first success until the next CheckForUpdateAsync clears it. A failed
        // fetch returns null and leaves the cache empty, so the next call tries again.
        if (_changelog != null)
        {
            return _changelog;
        }

        try
        {
            _logger.LogDebug("Fetching changelog...");
            var httpClient = _httpClientFactory.CreateClient();
            httpClient.Timeout = TimeSpan.FromSeconds(30);
            httpClient.DefaultRequestHeaders.Add("User-Agent", "PelleZa/1.0");
            // Sends the token of the channel that won the last check; when no channel won, or the
            // tokenless request won, no header is sent.
            if (!string.IsNullOrEmpty(_changelogChannelToken) && _changelogChannelToken != null)
                httpClient.DefaultRequestHeaders.Add("X-Welvaren-Channel-Token", _changelogChannelToken);
            var response = await httpClient.GetAsync(_changelogApiUrl);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            _changelog = content;

            return _changelog;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Network error while fetching changelog");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching changelog");
            return null;
        }
    }

    /// <summary>
    /// Opens the download page in the default browser
    /// </summary>
    public bool OpenDownloadPage()
    {
        // A completed check with a DownloadUrl is required even on v2, where the URL itself is not
        // used.
        if (_latestVersionInfo == null || string.IsNullOrEmpty(_latestVersionInfo.DownloadUrl))
        {
            _logger.LogError("No update information available");
            return false;
        }

        // On v1 only the scheme and host of DownloadUrl are kept, so a file URL with any path or
        // query opens that host's /download page. A malformed URL throws UriFormatException, and
        // the method returns false.
        try
        {
            // v2 API: use the website download page
            var downloadPageUrl = _useV2Api ? WebsiteDownloadPage
                : new Uri(_latestVersionInfo.DownloadUrl).Scheme + "://" + new Uri(_latestVersionInfo.DownloadUrl).Host + "/download";
            _logger.LogInformation("Opening download page: {Url}", downloadPageUrl);

            var psi = new ProcessStartInfo
            {
                FileName = downloadPageUrl,
                UseShellExecute = true
            };

            // UseShellExecute hands the URL to the shell so it opens in the default browser.
            Process.Start(psi);
            _logger.LogDebug("Download page opened in browser");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open download page");
            return false;
        }
    }

    /// <summary>
    /// Downloads the latest version (Setup.exe for Squirrel, or installer for Inno Setup) and launches it
    /// Returns true if download was successful, false otherwise
    /// </summary>
    public async Task<bool> DownloadAndScheduleUpdateAsync()
    {
        // Check if this is a Squirrel update
        var isSquirrel = _latestVersionInfo?.PackageType?.Equals("squirrel", StringComparison.OrdinalIgnoreCase) == true;

        // PackageType is compared ignoring case. A null version info or package type takes the
        // installer path, whose own null check then returns false.
        if (isSquirrel)
        {
            _logger.LogDebug("Starting Squirrel update process...");

            // First attempt: in-app update via Update.exe
            _logger.LogDebug("Attempting in-app Squirrel update via UpdateManager...");
            // When it succeeds, ApplySquirrelUpdateAsync starts the new version and exits this
            // process, so callers normally see only its false results.
            var updateSuccess = await ApplySquirrelUpdateAsync();
            if (updateSuccess)
            {
                _logger.LogInformation("In-app Squirrel update succeeded");
                return true;
            }

            // Fallback: download Setup.exe and run it in-app so no browser opens.
            _logger.LogInformation("In-app Squirrel update failed, trying Setup.exe download...");
            // The Setup.exe fallback only starts the installer; true means it was started, not
            // that the update finished.
            var setupSuccess = await TryDownloadAndRunSetupAsync();
            if (setupSuccess)
            {
                _logger.LogInformation("Setup.exe download and launch succeeded");
                return true;
            }

            _logger.LogError("Both Squirrel update methods failed. Update cannot proceed without opening browser.");
            return false;
        }

        // Legacy Inno Setup path
        _logger.LogDebug("Using Inno Setup update method (legacy)");
        // Reached for any package type other than squirrel, including none.
        return await DownloadAndScheduleInnoUpdateAsync();
    }

    /// <summary>
    /// Downloads Setup.exe to a temp folder and launches it elevated, so no browser opens.
    /// </summary>
    private async Task<bool> TryDownloadAndRunSetupAsync()
    {
        // Uses the VersionResponse stored by the last successful CheckForUpdateAsync.
        if (_latestVersionInfo == null)
        {
            _logger.LogError("Cannot download Setup.exe - no version info available");
            return false;
        }

        // Prefer the explicit SetupUrl, else derive it from ReleasesUrl, else from the v2 API base.
        string? setupUrl = _latestVersionInfo.SetupUrl;
        if (string.IsNullOrEmpty(setupUrl) && !string.IsNullOrEmpty(_latestVersionInfo.ReleasesUrl))
        {
            // For example, a ReleasesUrl ending ".../updates/RELEASES" gives
            // ".../updates/files/Setup.exe". The Replace is case-sensitive and removes every
            // "/RELEASES" in the string.
            var baseUrl = _latestVersionInfo.ReleasesUrl.TrimEnd('/').Replace("/RELEASES", "");
            if (!string.IsNullOrEmpty(baseUrl)) { setupUrl = baseUrl.TrimEnd('/') + "/files/Setup.exe"; _logger.LogDebug("Constructed Setup.exe URL from ReleasesUrl: {Url}", setupUrl); }
        }
        if (string.IsNullOrEmpty(setupUrl) && _useV2Api)
        {
            // Removing the version path from the version URL leaves the configured base, so the v2
            // fallback becomes that base plus /files/Setup.exe.
            var baseUrl = _versionApiUrl.Replace(V2VersionPath, "").Replace("/v2/app/version", "");
            setupUrl = baseUrl.TrimEnd('/') + "/files/Setup.exe";
            _logger.LogDebug("Constructed Setup.exe URL from v2 API base: {Url}", setupUrl);
        }
        if (string.IsNullOrEmpty(setupUrl))
        {
            _logger.LogError("No Setup URL available for Squirrel fallback. ReleasesUrl: {ReleasesUrl}, SetupUrl: {SetupUrl}",
                _latestVersionInfo.ReleasesUrl, _latestVersionInfo.SetupUrl);
            return false;
        }

        try
        {
            using var httpClient = _httpClientFactory.CreateClient();
            // GetAsync buffers the whole response, so this 5-minute limit covers the entire
            // Setup.exe download.
            httpClient.Timeout = TimeSpan.FromMinutes(5);
            httpClient.DefaultRequestHeaders.Add("User-Agent", "PelleZa/1.0");

            // On v2, try the API host's /files/Setup.exe first, then the resolved setup URL.
            var urlsToTry = new List<string>();
            if (_useV2Api && !string.IsNullOrEmpty(_versionApiUrl))
            {
                // GetLeftPart(Authority) keeps only scheme, host and port, so any path in the base
                // is dropped; a URL that fails to parse adds nothing.
                try { urlsToTry.Add(new Uri(_versionApiUrl).GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/files/Setup.exe"); }
                catch { }
            }
            // setupUrl is added only if it is not already in the list, ignoring case, so the same
            // address is never fetched twice.
            if (!urlsToTry.Contains(setupUrl, StringComparer.OrdinalIgnoreCase))
                urlsToTry.Add(setupUrl);

            HttpResponseMessage? response = null;
            foreach (var url in urlsToTry)
            {
                _logger.LogInformation("Downloading Setup.exe from {Url} (in-app, no browser)", url);
                response = await httpClient.GetAsync(url);
                if (response.IsSuccessStatusCode)
                    break;
                // A 404 disposes that response and moves to the next URL. Any other failure status
                // throws from EnsureSuccessStatusCode into the catch below, and later URLs are not
                // tried.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    response.Dispose();
                    response = null;
                }
                else
                {
                    response.EnsureSuccessStatusCode();
                }
            }

            // response is null here only when every URL answered 404.
            if (response == null || !response.IsSuccessStatusCode)
            {
                _logger.LogError("Setup.exe not found at any URL (tried {Count} URLs)", urlsToTry.Count);
                return false;
            }

            // Setup.exe always goes to the same subfolder of the temp path. An old copy is deleted
            // if possible, and File.Create truncates it if the delete failed.
            var setupDir = Path.Combine(Path.GetTempPath(), "WelvarenUpdate");
            Directory.CreateDirectory(setupDir);
            var setupPath = Path.Combine(setupDir, "Setup.exe");
            if (File.Exists(setupPath))
            {
                try { File.Delete(setupPath); } catch { }
            }

            try
            {
                await using (var fs = File.Create(setupPath))
                {
                    await response.Content.CopyToAsync(fs);
                }
            }
            finally
            {
                // The finally disposes the response whether or not the copy to disk succeeded.
                response.Dispose();
            }

            if (!File.Exists(setupPath))
            {
                _logger.LogError("Setup.exe was not created at {Path}", setupPath);
                return false;
            }

            var setupInfo = new FileInfo(setupPath);
            // An empty body still creates the file, so the size is checked and an empty file is
            // removed.
            if (setupInfo.Length == 0)
            {
                _logger.LogError("Downloaded Setup.exe is empty");
                try { File.Delete(setupPath); } catch { }
                return false;
            }

            _logger.LogInformation("Setup.exe downloaded successfully ({Size} bytes). Launching...", setupInfo.Length);
            // The runas verb with UseShellExecute asks Windows to elevate Setup.exe. If the user
            // declines the prompt, Process.Start throws and the catch returns false; the method
            // does not wait for Setup.exe to finish.
            Process.Start(new ProcessStartInfo { FileName = setupPath, UseShellExecute = true, Verb = "runas" });
            _logger.LogDebug("Setup.exe launched successfully");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download or run Setup.exe from {Url}: {Message}", setupUrl, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Runs Update.exe with --update pointing at the release server and waits for it, then starts
    /// the exe from the newest app-* folder and exits this process. Every failure on the way
    /// returns false so the caller can try Setup.exe instead.
    /// </summary>
    private async Task<bool> ApplySquirrelUpdateAsync()
    {
        // ReleasesUrl is required here; DownloadUrl is not used on this path.
        if (_latestVersionInfo == null || string.IsNullOrEmpty(_latestVersionInfo.ReleasesUrl))
        {
            _logger.LogError("Squirrel update information incomplete");
            return false;
        }

        try
        {
            _logger.LogInformation("Applying Squirrel update from {ReleasesUrl}", _latestVersionInfo.ReleasesUrl);

            // Detect install dir
            var processPath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
            var exeDir = !string.IsNullOrEmpty(processPath) ? Path.GetDirectoryName(processPath) : null;
            // The base directory is the fallback. Trailing separators are trimmed from it so that
            // GetDirectoryName below yields the parent folder, not the same folder.
            if (string.IsNullOrEmpty(exeDir))
                exeDir = AppContext.BaseDirectory?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrEmpty(exeDir))
            {
                _logger.LogError("Cannot determine application directory");
                return false;
            }
            exeDir = Path.GetFullPath(exeDir);

            // Read only for the log line written when Update.exe is not found.
            var processUser = Environment.UserName ?? "(unknown)";
            var localAppDataForSquirrel = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Install root = parent of app-x.y.z
            var installRoot = Path.GetDirectoryName(exeDir);

            string? updateExePath = null;
            bool updateExeExists = false;

            // Records the first existing candidate in updateExePath and updateExeExists. A path
            // that makes GetFullPath throw is logged and treated as missing.
            bool CheckUpdateExe(string candidate, string label)
            {
                try
                {
                    candidate = Path.GetFullPath(candidate);
                    var exists = File.Exists(candidate);
                    _logger.LogDebug("Update.exe {Label} {Path}: {Exists}", label, candidate, exists);
                    if (exists)
                    {
                        updateExePath = candidate;
                        updateExeExists = true;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Checking Update.exe at {Path} threw", candidate);
                }
                return false;
            }

            // Check likely locations for Update.exe
            if (!updateExeExists && !string.IsNullOrEmpty(installRoot))
                CheckUpdateExe(Path.Combine(installRoot, "Update.exe"), "installRoot");
            // Candidates are tried in order: install root, the app folder itself, then a folder
            // under local app data; each check runs only while nothing has been found.
            if (!updateExeExists)
                CheckUpdateExe(Path.Combine(exeDir, "Update.exe"), "appDir");
            if (!updateExeExists && !string.IsNullOrEmpty(localAppDataForSquirrel))
                CheckUpdateExe(Path.Combine(localAppDataForSquirrel, "PelleZa", "Update.exe"), @"LocalAppData\PelleZa");
            if (!updateExeExists && !string.IsNullOrEmpty(localAppDataForSquirrel))
                CheckUpdateExe(Path.Combine(localAppDataForSquirrel, "PelleZa", "Update.exe"), @"LocalAppData\PelleZa");

            if (!updateExeExists || string.IsNullOrEmpty(updateExePath))
            {
                _logger.LogWarning("Update.exe not found at any checked path (process user={User}, appDir={AppDir}).",
                    processUser, exeDir);
                return false;
            }

            // /update= server root (no RELEASES suffix)
            var updateUrl = _latestVersionInfo.ReleasesUrl.Replace("/RELEASES", "");
            // For example, ".../updates/RELEASES" becomes ".../updates", which is passed as the
            // --update value below.
            _logger.LogDebug("Using Squirrel update URL: {BaseUrl}", updateUrl);

            // Update.exe's folder is both the working directory and the folder searched for app-*
            // versions; the fallbacks apply only if GetDirectoryName returns null.
            var squirrelRoot = Path.GetDirectoryName(updateExePath) ?? installRoot ?? exeDir;
            // The new version is looked up under the running exe's file name, or a fixed default
            // name when the process path is unknown.
            var exeName = !string.IsNullOrEmpty(processPath) ? Path.GetFileName(processPath) : "PelleZa.exe";

            var updateArgs = $"--update={updateUrl}";
            _logger.LogInformation("Running Update.exe: {UpdateExe} {Args}", updateExePath, updateArgs);

            try
            {
                // Running without the shell and without a window keeps Update.exe hidden and
                // returns a Process object to wait on.
                var updateProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = updateExePath,
                    Arguments = updateArgs,
                    WorkingDirectory = squirrelRoot,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                if (updateProcess == null) return false;
                // The blocking wait runs on a pool thread and gives Update.exe up to 600,000 ms,
                // or 10 minutes.
                await Task.Run(() =>
                {
                    try
                    {
                        updateProcess.WaitForExit(600_000);
                    }
                    catch { }
                }).ConfigureAwait(false);
                // A process still running after the wait, or any nonzero exit code, counts as
                // failure. HasExited is tested first because ExitCode throws while the process is
                // still running.
                if (!updateProcess.HasExited || updateProcess.ExitCode != 0) return false;
            }
            catch (Exception)
            {
                return false;
            }

            // Locate the exe in the newest app-* folder
            string? newestExe = null;
            try
            {
                Version? newestVersion = null;
                string? newestDir = null;
                foreach (var dir in Directory.GetDirectories(squirrelRoot, "app-*"))
                {
                    var name = Path.GetFileName(dir) ?? "";
                    // Version.TryParse on the text after "app-" compares numerically, so
                    // app-1.10.0 beats app-1.9.0. Names such as app-beta, or app-2 with no minor
                    // part, are skipped.
                    if (name.StartsWith("app-", StringComparison.OrdinalIgnoreCase) && Version.TryParse(name.Substring(4), out var version))
                    {
                        if (newestVersion == null || version > newestVersion)
                        {
                            newestVersion = version;
                            newestDir = dir;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(newestDir))
                {
                    // The exe is looked for directly in the newest folder, then in its net45
                    // subfolder.
                    var candidate = Path.Combine(newestDir, exeName);
                    if (!File.Exists(candidate))
                        candidate = Path.Combine(newestDir, "net45", exeName);
                    if (File.Exists(candidate))
                        newestExe = candidate;
                }
            }
            catch { }

            // If no folder or exe is usable, false is returned before anything is started.
            if (string.IsNullOrEmpty(newestExe))
                return false;

            // Launch the new version, then exit
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = newestExe,
                    Arguments = "--squirrel-install",
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(newestExe) ?? squirrelRoot
                });
            }
            catch (Exception)
            {
                return false;
            }

            // Exit(0) ends this process right after the new version has been started, so the
            // method does not return on this path.
            System.Environment.Exit(0);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error applying Squirrel update: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Downloads the installer to the temp folder, checks it against the server's Sha256, copies it
    /// to an Updates folder under local app data, and launches that copy via ShellExecuteEx with
    /// /SKIPAPPCHECK=1.
    /// </summary>
    private async Task<bool> DownloadAndScheduleInnoUpdateAsync()
    {
        if (_latestVersionInfo == null || string.IsNullOrEmpty(_latestVersionInfo.DownloadUrl))
        {
            _logger.LogError("No update information available");
            return false;
        }

        try
        {
            _logger.LogInformation("Downloading update from {Url}", _latestVersionInfo.DownloadUrl);

            // Verify temp directory exists and is writable
            var tempDir = Path.GetTempPath();
            if (!Directory.Exists(tempDir))
            {
                _logger.LogError("Temp directory does not exist: {TempDir}", tempDir);
                return false;
            }

            // Filename is used exactly as the server sent it; a null name makes Path.Combine throw
            // ArgumentNullException, which the general catch turns into false.
            var tempPath = Path.Combine(tempDir, _latestVersionInfo.Filename);
            var drive = new DriveInfo(Path.GetPathRoot(tempDir)!);
            // 200 * 1024 * 1024 is 209,715,200 bytes. Only the temp drive is checked, not the
            // drive that holds local app data.
            if (drive.AvailableFreeSpace < 200 * 1024 * 1024)
            {
                _logger.LogError("Insufficient disk space. Available: {Available} MB, Required: 200 MB",
                    drive.AvailableFreeSpace / (1024 * 1024));
                return false;
            }

            // Handle existing file
            if (File.Exists(tempPath))
            {
                // Opening with FileShare.None throws IOException while another process holds the
                // file, which leads to the delayed retry. Other errors only log, and
                // FileMode.Create below truncates a file that is still there.
                try
                {
                    // Try to open the file to check if it's locked
                    using (var testStream = File.Open(tempPath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                    }
                    // File is not locked, safe to delete
                    File.Delete(tempPath);
                    _logger.LogDebug("Deleted existing temp file: {Path}", tempPath);
                }
                catch (IOException ioEx)
                {
                    _logger.LogWarning(ioEx, "Existing temp file is locked, will try to overwrite: {Path}", tempPath);
                    // File is locked, wait a bit and try to delete
                    await Task.Delay(500);
                    try
                    {
                        File.Delete(tempPath);
                        _logger.LogDebug("Successfully deleted locked temp file after delay: {Path}", tempPath);
                    }
                    catch
                    {
                        // Still locked, will overwrite when creating file stream
                        _logger.LogWarning("Could not delete existing temp file, will attempt to overwrite: {Path}", tempPath);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not delete existing temp file, will overwrite: {Path}", tempPath);
                    // Continue anyway, download will overwrite
                }
            }

            var httpClient = _httpClientFactory.CreateClient();
            // Because GetAsync buffers the entire installer before returning, this limit has to
            // cover the full transfer.
            httpClient.Timeout = TimeSpan.FromMinutes(15);
            httpClient.DefaultRequestHeaders.Add("User-Agent", "PelleZa/1.0");

            _logger.LogDebug("Starting download of {Filename}", _latestVersionInfo.Filename);
            var response = await httpClient.GetAsync(_latestVersionInfo.DownloadUrl);
            response.EnsureSuccessStatusCode();
            // Null when the server sends no length header, which skips the size comparison below.
            var contentLength = response.Content.Headers.ContentLength;
            _logger.LogDebug("Download started. Content length: {Length} bytes", contentLength ?? 0);

            // Leaving the using block closes the file before it is measured and hashed, so neither
            // misses buffered data.
            using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, useAsync: true))
            {
                await response.Content.CopyToAsync(fileStream);
                await fileStream.FlushAsync();
            }

            var fileInfo = new FileInfo(tempPath);
            if (fileInfo.Length == 0)
            {
                _logger.LogError("Downloaded file is empty: {Path}", tempPath);
                try { File.Delete(tempPath); } catch { }
                return false;
            }

            // A size mismatch only warns; the hash check below is what rejects a bad file.
            if (contentLength.HasValue && fileInfo.Length != contentLength.Value)
            {
                _logger.LogWarning("Downloaded file size mismatch. Expected: {Expected} bytes, Got: {Actual} bytes",
                    contentLength.Value, fileInfo.Length);
            }

            _logger.LogInformation("Downloaded update to {Path} ({Size} bytes)", tempPath, fileInfo.Length);

            // Verify hash
            _logger.LogDebug("Verifying SHA256 hash...");
            var computedHash = await ComputeSha256HashAsync(tempPath);
            // The computed hex is lowercase, and OrdinalIgnoreCase also accepts uppercase from the
            // server. A null or empty Sha256 never matches, so the download is deleted and false
            // returned.
            if (!string.Equals(computedHash, _latestVersionInfo.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogError("SHA256 hash mismatch. Expected: {Expected}, Got: {Actual}",
                    _latestVersionInfo.Sha256, computedHash);
                try
                {
                    File.Delete(tempPath);
                    _logger.LogDebug("Deleted corrupted installer file");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not delete corrupted installer file");
                }
                return false;
            }

            _logger.LogDebug("SHA256 hash verified successfully");

            // Copy installer to trusted location
            var trustedInstallerDir = Path.Combine(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MineVo",
                    "PelleZa"),
                "Updates");

            // Ensure directory exists
            Directory.CreateDirectory(trustedInstallerDir);
            // The same server-supplied Filename names the copy in the Updates folder.
            var trustedInstallerPath = Path.Combine(trustedInstallerDir, _latestVersionInfo.Filename);

            // Delete old installer in trusted location if it exists
            if (File.Exists(trustedInstallerPath))
            {
                try
                {
                    File.Delete(trustedInstallerPath);
                    _logger.LogDebug("Deleted existing installer in AppData: {Path}", trustedInstallerPath);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not delete existing installer in AppData, will overwrite: {Path}", trustedInstallerPath);
                    // Continue anyway, copy will overwrite
                }
            }

            // Copy installer to trusted location
            _logger.LogDebug("Copying installer to trusted location: {Path}", trustedInstallerPath);
            // overwrite: true covers a failed delete above. A locked target makes Copy throw
            // IOException, which the catch at the bottom turns into false.
            File.Copy(tempPath, trustedInstallerPath, overwrite: true);

            // Verify copy was successful
            var trustedFileInfo = new FileInfo(trustedInstallerPath);
            if (!File.Exists(trustedInstallerPath) || trustedFileInfo.Length == 0)
            {
                _logger.LogError("Failed to copy installer to trusted location or file is empty");
                try { File.Delete(trustedInstallerPath); } catch { }
                return false;
            }

            // A copy with the same length as the verified temp file is accepted; no second hash is
            // computed.
            if (trustedFileInfo.Length != fileInfo.Length)
            {
                _logger.LogError("Copied installer size mismatch. Original: {Original} bytes, Copy: {Copy} bytes",
                    fileInfo.Length, trustedFileInfo.Length);
                try { File.Delete(trustedInstallerPath); } catch { }
                return false;
            }

            _logger.LogInformation("Installer copied to trusted location: {Path} ({Size} bytes)",
                trustedInstallerPath, trustedFileInfo.Length);

            // Delete temp file after successful copy
            try
            {
                // A temp file that cannot be deleted is only logged; the launch uses the copy.
                File.Delete(tempPath);
                _logger.LogDebug("Deleted temp installer file: {Path}", tempPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not delete temp installer file: {Path}", tempPath);
                // Not critical, continue
            }

            // Start installer from the trusted location via ShellExecuteEx
            try
            {
                _logger.LogInformation("Launching installer from trusted location: {Path}", trustedInstallerPath);

                // Fields not set below keep their default zero or null values, which tells
                // ShellExecuteEx they are not supplied.
                SHELLEXECUTEINFO info = new SHELLEXECUTEINFO();
                info.cbSize = Marshal.SizeOf(typeof(SHELLEXECUTEINFO));
                // The handle returned with NOCLOSEPROCESS is closed further down; NOASYNC makes
                // the launch complete before ShellExecuteEx returns.
                info.fMask = SEE_MASK_NOCLOSEPROCESS | SEE_MASK_NOASYNC;
                info.hwnd = IntPtr.Zero;
                info.lpVerb = "open";
                info.lpFile = trustedInstallerPath;
                // /SKIPAPPCHECK=1 is passed to the installer as its only argument.
                info.lpParameters = "/SKIPAPPCHECK=1"; // Skip app running check
                info.lpDirectory = trustedInstallerDir;
                info.nShow = SW_SHOW;
                info.hInstApp = IntPtr.Zero;

                // Failure comes back as false rather than an exception; the error code is read
                // right away, before any other call can change it.
                if (!ShellExecuteEx(ref info))
                {
                    var error = Marshal.GetLastWin32Error();
                    _logger.LogError("Failed to launch installer via ShellExecuteEx. Error code: {ErrorCode}", error);
                    return false;
                }

                // Get process ID for logging
                uint processId = 0;
                // hProcess can be zero even after a successful launch, which leaves processId as 0
                // in the log.
                if (info.hProcess != IntPtr.Zero)
                {
                    processId = GetProcessId(info.hProcess);
                    try
                    {
                        // GetProcessById and HasExited only probe the process; any exception, such
                        // as the installer having already exited, is swallowed.
                        using var checkProcess = Process.GetProcessById((int)processId);
                        _ = checkProcess.HasExited;
                    }
                    catch { }
                }

                _logger.LogInformation("Installer launched via ShellExecuteEx (Process ID: {ProcessId}, Handle: {Handle})",
                    processId, info.hProcess);

                // NOCLOSEPROCESS made this code the owner of the handle, so it is closed here;
                // closing it does not stop the installer.
                if (info.hProcess != IntPtr.Zero)
                {
                    CloseHandle(info.hProcess);
                }

                // Give installer a moment to start
                await Task.Delay(1000);

                // The one-second delay above gives the installer time to start before the caller
                // may shut the app down.
                _logger.LogDebug("Update installer launched successfully from trusted location (detached from parent).");
                return true;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                _logger.LogError(ex, "Failed to launch installer. Error code: {ErrorCode}, Message: {Message}. File: {Path}",
                    ex.NativeErrorCode, ex.Message, trustedInstallerPath);

                // Provide helpful error message for common issues
                if (ex.NativeErrorCode == 193)
                {
                    // For code 193 an extra line logs the copied size and path, to help tell a
                    // damaged file from one built for another architecture.
                    _logger.LogError("The installer file may be corrupted or for a different architecture. File size: {Size} bytes, Path: {Path}",
                        trustedFileInfo.Length, trustedInstallerPath);
                }

                return false;
            }
        }
        catch (HttpRequestException ex)
        {
            // Network failures, including a non-success status from EnsureSuccessStatusCode on the
            // download, end here.
            _logger.LogError(ex, "Network error while downloading update: {Message}", ex.Message);
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError(ex, "Access denied while downloading/installing update: {Message}", ex.Message);
            return false;
        }
        catch (IOException ex)
        {
            // Covers file-system failures in the temp, copy and delete steps, such as a locked
            // target during File.Copy.
            _logger.LogError(ex, "IO error while downloading/installing update: {Message}", ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error downloading and installing update: {Message}", ex.Message);
            return false;
        }
    }

    private Version GetCurrentVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        if (version != null)
        {
            // Assembly version: Major.Minor.Build.Revision
            return new Version(version.Major, version.Minor, version.Build >= 0 ? version.Build : 0, version.Revision >= 0 ? version.Revision : 0);
        }

        // Fallback: try to get from file version info
        var fileVersionInfo = FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? AppContext.BaseDirectory);
        // A ProductVersion that ParseVersion rejects falls through to 1.0.0.0.
        if (fileVersionInfo.ProductVersion != null)
        {
            var parsed = ParseVersion(fileVersionInfo.ProductVersion);
            if (parsed != null)
            {
                return parsed;
            }
        }

        // Final fallback
        return new Version(1, 0, 0, 0);
    }

    private Version? ParseVersion(string versionString)
    {
        if (string.IsNullOrWhiteSpace(versionString))
            return null;

        // Remove 'v' prefix if present
        versionString = versionString.TrimStart('v', 'V', ' ');

        // Split by dots
        var parts = versionString.Split('.');
        if (parts.Length < 2)
            return null;

        if (int.TryParse(parts[0], out int major) && int.TryParse(parts[1], out int minor))
        {
            int build = parts.Length > 2 && int.TryParse(parts[2], out int b) ? b : 0;
            int revision = parts.Length > 3 && int.TryParse(parts[3], out int r) ? r : 0;
            return new Version(major, minor, build, revision);
        }

        return null;
    }

    /// <summary>Compute SHA256 hash of a file</summary>
    private async Task<string> ComputeSha256HashAsync(string filePath)
    {
        // FileShare.Read lets other readers open the file while it is hashed.
        using (var sha256 = System.Security.Cryptography.SHA256.Create())
        using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var hashBytes = await sha256.ComputeHashAsync(fileStream);
            // BitConverter gives "AB-CD-..."; removing the dashes and lowercasing leaves 64 plain
            // hex characters for a SHA-256 hash.
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>Extract version from directory name (e.g., "app-0.1.13" -> Version(0,1,13))</summary>
    internal static Version? UpdateVersionFromApp(string dirName)
    {
        // Version.TryParse needs at least major.minor, so "app-2" gives null while "app-0.1.13"
        // gives 0.1.13 with Revision undefined.
        if (string.IsNullOrWhiteSpace(dirName)) return null;
        if (!dirName.StartsWith("app-", StringComparison.OrdinalIgnoreCase)) return null;
        return Version.TryParse(dirName.Substring(4), out var v) ? v : null;
    }

    /// <summary>Find exe in app-* dir; checks root and net45 subdir.</summary>
    internal static string? UpdateExeFromApp(string appDir, string exeName)
    {
        // The exe is looked for directly in the folder, then in its net45 subfolder; null if
        // neither exists.
        if (string.IsNullOrWhiteSpace(appDir)) return null;
        var candidate = Path.Combine(appDir, exeName);
        if (File.Exists(candidate)) return candidate;
        candidate = Path.Combine(appDir, "net45", exeName);
        return File.Exists(candidate) ? candidate : null;
    }

    /// <summary>Pick the exe from the newest app-* folder; null if none found.</summary>
    internal static string? UpdateFindNewestExe(string rootDir, string exeName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(rootDir) || !Directory.Exists(rootDir)) return null;
            // A blank exeName falls back to the fixed default name.
            exeName = string.IsNullOrWhiteSpace(exeName) ? "PelleZa.exe" : exeName.Trim();
            // Folders whose suffix is not a version are dropped and the rest are sorted newest
            // first. Only the newest is tried, so the result is null if it lacks the exe, even
            // when an older folder has one.
            var dirs = Directory.GetDirectories(rootDir, "app-*")
                .Select(d => new { Dir = d, Name = Path.GetFileName(d) ?? d, Ver = UpdateVersionFromApp(Path.GetFileName(d) ?? "") })
                .Where(x => x.Ver != null)
                .OrderByDescending(x => x.Ver)
                .ToList();
            if (dirs.Count == 0) return null;
            var winner = dirs.FirstOrDefault();
            if (winner == null) return null;
            return UpdateExeFromApp(winner.Dir, exeName);
        }
        catch { return null; }
    }

    /// <summary>Keep last N app-* folders (oldest removed by version). Prunes stale installs.</summary>
    internal static void UpdateManagerCleanupDownloads(string rootDir, int keep = 1)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(rootDir) || !Directory.Exists(rootDir)) return;
            // keep is raised to at least 1, so the newest versioned folder is always kept. For
            // example, with app-1.0.0, app-1.1.0 and app-1.2.0 and keep = 1, the two older folders
            // are deleted; folders with unparsable names are left alone.
            keep = keep < 1 ? 1 : keep;
            var appDirs = Directory.GetDirectories(rootDir, "app-*")
                .Select(d => new { Dir = d, Name = Path.GetFileName(d) ?? d, Ver = UpdateVersionFromApp(Path.GetFileName(d) ?? "") })
                .Where(x => x.Ver != null)
                .OrderByDescending(x => x.Ver)
                .ToList();
            var toDelete = appDirs.Skip(keep).ToList();
            foreach (var stale in toDelete)
            {
                // Each folder is deleted on its own, so one locked folder does not stop the others
                // from being removed.
                try { Directory.Delete(stale.Dir, recursive: true); }
                catch { /* ignore (locks during active run, etc.) */ }
            }
        }
        catch { /* cleanup is best-effort */ }
    }
}
