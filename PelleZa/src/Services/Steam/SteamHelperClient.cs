using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using PelleZa.Shared;

namespace PelleZa.Services.Steam;

/// <summary>
/// Talks to the GarsaFen companion process over a local TCP line
/// protocol (one JSON request, one JSON reply per connection).
///
/// Launched through start.exe on Wine, plain on Windows. The helper writes
/// the port it bound to a port file. A port file left by an earlier run is
/// probed with a ping before being trusted.
/// </summary>
public sealed class SteamHelperClient : IDisposable
{
    private const string HelperFileName = "GarsaFen";
    private const string PortFileName = "helper.port";

    private const int PingMissesBeforeRestart = 3;
    private const int PingRetryInterval = 400;

    private readonly ILogger<SteamHelperClient> _logger;

    /// <summary>The single helper implementation, resolved once (the answer
    /// cannot change while the client runs).</summary>
    private static readonly Lazy<string> _helperPath = new(ResolveHelperPath);

    private static string HelperPath => _helperPath.Value;

    private static string ResolveHelperPath()
    {
        string fileName = WineHost.IsWine ? HelperFileName : "GarsaFen.exe";

        // The stable locations are tried first; beside the client is the fallback.
        string candidate = Path.Combine(AppContext.BaseDirectory, fileName);
        foreach (string stable in StableLocations(fileName))
        {
            if (File.Exists(stable))
                return stable;
        }
        return candidate;
    }

    /// <summary>Places the helper is looked for, in order.</summary>
    private static IEnumerable<string> StableLocations(string name)
    {
        string baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string? root = Path.GetDirectoryName(baseDir);
        if (!string.IsNullOrEmpty(root))
            yield return Path.Combine(root, name);
        yield return Path.Combine(baseDir, "helper", name);
        yield return Path.Combine(baseDir, name);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(local))
            yield return Path.Combine(local, "PelleZa", name);
    }

    private int _port;
    private ulong _steamId;
    private bool _freshnessChecked;

    public ulong CachedSteamId => _steamId;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Where the Linux helper is updated from when the client runs on Wine.
    /// </summary>
    private const string HelperSite = "https://downloads.example";
    private const string HelperRemoteName = "GarsaFen-linux-x64";
    private const string HelperDownloadUrl = HelperSite + "/files/" + HelperRemoteName;

    private readonly ChannelConfigService? _channels;

    public SteamHelperClient(ILogger<SteamHelperClient> logger, ChannelConfigService? channels = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _channels = channels;
    }

    /// <summary>True when a helper binary is present.</summary>
    public static bool IsSupported => File.Exists(HelperPath);

    /// <summary>True while a helper port is known.</summary>
    public bool IsConnected => _port != 0;

    /// <summary>
    /// Ensures a helper process is running and connected. Safe to call many
    /// times concurrently; only the first call spawns.
    /// </summary>
    public async Task<bool> EnsureRunningAsync(CancellationToken cancellationToken = default)
    {
        if (!IsSupported)
            return false;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // On Wine the helper is checked for updates once per session,
            // before it is contacted or started.
            if (WineHost.IsWine && !_freshnessChecked)
            {
                _freshnessChecked = true;
                await EnsureHelperUpToDateAsync(cancellationToken).ConfigureAwait(false);
            }

            if (_port != 0)
            {
                // A single missed ping may be a transient stall; only
                // consecutive misses restart the helper.
                for (int probe = 0; probe < PingMissesBeforeRestart; probe++)
                {
                    if (await PingAsync(cancellationToken).ConfigureAwait(false))
                        return true;

                    if (probe < PingMissesBeforeRestart - 1)
                    {
                        _logger.LogDebug("Steam helper did not answer ping {Probe}/3; retrying before restarting it",
                            probe + 1);
                        await Task.Delay(PingRetryInterval, cancellationToken).ConfigureAwait(false);
                    }
                }
                _logger.LogInformation("Steam helper missed 3 consecutive pings; restarting it");
            }

            _port = 0;

            // A helper left running by an earlier launch is adopted when it
            // answers a ping, instead of spawning a second one.
            string existingPortPath = HelperPath + ".helper.port";
            if (File.Exists(existingPortPath) &&
                int.TryParse(SafeRead(existingPortPath), out int existingPort) &&
                existingPort > 0)
            {
                _port = existingPort;
                if (await PingAsync(cancellationToken).ConfigureAwait(false))
                {
                    _logger.LogInformation("Adopted the running Steam helper on 127.0.0.1:{Port}", existingPort);
                    return true;
                }
                _port = 0;
            }

            string windowsPath = HelperPath;
            if (!File.Exists(windowsPath))
            {
                _logger.LogWarning("Steam helper not found beside the client: {Path}", windowsPath);
                return false;
            }

            string portFileWindows = windowsPath + ".helper.port";
            TryDelete(portFileWindows);

            ProcessStartInfo psi;
            if (WineHost.IsWine)
            {
                string? unixPath = ToUnixPath(windowsPath);
                if (string.IsNullOrEmpty(unixPath))
                {
                    _logger.LogWarning("Could not resolve a Unix path for the Steam helper");
                    return false;
                }
                psi = new ProcessStartInfo
                {
                    FileName = "start.exe",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                psi.ArgumentList.Add("/unix");
                psi.ArgumentList.Add(unixPath);
                psi.ArgumentList.Add("--port-file");
                psi.ArgumentList.Add(unixPath + ".helper.port");
            }
            else
            {
                psi = new ProcessStartInfo
                {
                    FileName = windowsPath,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                psi.ArgumentList.Add("--port-file");
                psi.ArgumentList.Add(portFileWindows);
            }
            // The helper writes steam_appid.txt in its own folder; the Steam library reads it from the working folder.
            psi.WorkingDirectory = Path.GetDirectoryName(File.ResolveLinkTarget(windowsPath, true)?.FullName ?? windowsPath);

            using (Process? process = Process.Start(psi))
            {
                if (process is null)
                {
                    _logger.LogWarning("Failed to start the Steam helper");
                    return false;
                }
            }

            for (int attempt = 0; attempt < 30; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (File.Exists(portFileWindows) &&
                    int.TryParse(SafeRead(portFileWindows), out int port) && port > 0)
                {
                    _port = port;
                    if (await PingAsync(cancellationToken).ConfigureAwait(false))
                    {
                        JsonObject? ping = await SendAsync(
                            new JsonObject { ["cmd"] = "ping" }, cancellationToken, connectOnly: true).ConfigureAwait(false);
                        _steamId = ulong.TryParse(ping?["steamId"]?.GetValue<string>(), out var id) ? id : 0;
                        _logger.LogInformation("Steam helper ready on 127.0.0.1:{Port}", port);
                        return true;
                    }
                }
                await Task.Delay(500, cancellationToken).ConfigureAwait(false);
            }

            _logger.LogWarning("Steam helper did not report a port; is Steam running and signed in?");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not start the Steam helper");
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Current Steam-signed-in SteamID64, or 0 without the helper.</summary>
    public async Task<ulong> GetSteamIdAsync(CancellationToken cancellationToken = default)
    {
        JsonObject? reply = await SendAsync(
            new JsonObject { ["cmd"] = "ping" }, cancellationToken).ConfigureAwait(false);
        return reply is not null && ulong.TryParse(reply["steamId"]?.GetValue<string>(), out var id) ? id : 0UL;
    }

    /// <summary>Workshop items the account is subscribed to, or null without an answer.</summary>
    public async Task<HashSet<ulong>?> GetSubscribedAsync(CancellationToken cancellationToken = default)
    {
        JsonObject? reply = await SendAsync(
            new JsonObject { ["cmd"] = "subscribed" }, cancellationToken).ConfigureAwait(false);
        if (reply?["items"] is not JsonArray items)
            return null;

        var subscribed = new HashSet<ulong>();
        foreach (JsonNode? item in items)
        {
            if (ulong.TryParse(item?.GetValue<string>(), out var id))
                subscribed.Add(id);
        }
        return subscribed;
    }

    /// <summary>Ownership and install state of the given DLC apps, or null
    /// without a successful answer.</summary>
    public async Task<IReadOnlyList<(uint AppId, bool Owned, bool Installed)>?> GetDlcStatusAsync(
        IReadOnlyList<uint> appIds, CancellationToken cancellationToken = default)
    {
        var idsArray = new JsonArray();
        foreach (uint appId in appIds)
            idsArray.Add(appId);

        JsonObject? reply = await SendAsync(new JsonObject
        {
            ["cmd"] = "dlc",
            ["appIds"] = idsArray
        }, cancellationToken).ConfigureAwait(false);

        if (reply is null || reply["ok"]?.GetValue<bool>() != true || reply["dlc"] is not JsonArray dlc)
            return null;

        var result = new List<(uint AppId, bool Owned, bool Installed)>();
        foreach (JsonNode? entry in dlc)
        {
            if (entry is null)
                continue;

            result.Add((
                entry["appId"]?.GetValue<uint>() ?? 0,
                entry["owned"]?.GetValue<bool>() ?? false,
                entry["installed"]?.GetValue<bool>() ?? false));
        }
        return result;
    }

    /// <summary>Steam's item state flags for a workshop item, or null without an answer.</summary>
    public async Task<uint?> GetItemStateAsync(ulong workshopId, CancellationToken cancellationToken = default)
    {
        JsonObject? reply = await SendAsync(new JsonObject
        {
            ["cmd"] = "state",
            ["id"] = workshopId
        }, cancellationToken).ConfigureAwait(false);
        return reply?["state"]?.GetValue<uint>();
    }

    /// <summary>Asks a connected helper to exit and forgets its port.</summary>
    public async Task<bool> ShutdownAsync(CancellationToken cancellationToken = default)
    {
        if (_port == 0)
            return true;

        JsonObject? reply = await SendAsync(
            new JsonObject { ["cmd"] = "shutdown" }, cancellationToken, connectOnly: true).ConfigureAwait(false);
        _port = 0;
        _steamId = 0;
        TryDelete(HelperPath + ".helper.port");
        await Task.Delay(500, cancellationToken).ConfigureAwait(false);
        return reply?["ok"]?.GetValue<bool>() ?? true;
    }

    /// <summary>Download state of a workshop item (Downloading, Downloaded,
    /// Total), or null without an answer.</summary>
    public async Task<(bool Downloading, ulong Downloaded, ulong Total)?> GetDownloadInfoAsync(
        ulong workshopId, CancellationToken cancellationToken = default)
    {
        JsonObject? reply = await SendAsync(new JsonObject
        {
            ["cmd"] = "downloadinfo",
            ["id"] = workshopId
        }, cancellationToken).ConfigureAwait(false);

        if (reply is null)
            return null;

        bool downloading = reply["downloading"]?.GetValue<bool>() ?? false;
        ulong downloaded = reply["bytesDownloaded"]?.GetValue<ulong>() ?? 0;
        ulong total = reply["bytesTotal"]?.GetValue<ulong>() ?? 0;
        return (downloading, downloaded, total);
    }

    /// <summary>
    /// Root of the Steam install the helper sees running, translated to a
    /// client path. Null when unknown.
    /// </summary>
    public async Task<string?> GetRunningSteamRootAsync(CancellationToken cancellationToken = default)
    {
        JsonObject? reply = await SendAsync(
            new JsonObject { ["cmd"] = "steamrunning" }, cancellationToken).ConfigureAwait(false);
        string? root = reply?["steamRoot"]?.GetValue<string>();
        return string.IsNullOrEmpty(root) ? null : WineHost.TranslateSteamConfigPath(root);
    }

    /// <summary>
    /// Whether Steam is running, as the helper sees it. Null when there is
    /// no helper.
    /// </summary>
    public async Task<bool?> IsSteamRunningAsync(CancellationToken cancellationToken = default)
    {
        JsonObject? reply = await SendAsync(
            new JsonObject { ["cmd"] = "steamrunning" }, cancellationToken).ConfigureAwait(false);
        return reply?["running"]?.GetValue<bool>();
    }

    /// <summary>
    /// Asks the helper to start the Steam client.
    /// </summary>
    public async Task<bool> StartSteamAsync(CancellationToken cancellationToken = default)
    {
        JsonObject? reply = await SendAsync(
            new JsonObject { ["cmd"] = "startsteam" }, cancellationToken).ConfigureAwait(false);
        return reply?["ok"]?.GetValue<bool>() ?? false;
    }

    /// <summary>Asks the helper to stop the Steam client.</summary>
    public async Task<bool> StopSteamAsync(CancellationToken cancellationToken = default)
    {
        JsonObject? reply = await SendAsync(
            new JsonObject { ["cmd"] = "stopsteam" }, cancellationToken).ConfigureAwait(false);
        return reply?["ok"]?.GetValue<bool>() ?? false;
    }

    /// <summary>Opens a URL through the helper.</summary>
    public async Task<bool> OpenUrlAsync(string url, CancellationToken cancellationToken = default)
    {
        JsonObject? reply = await SendAsync(new JsonObject
        {
            ["cmd"] = "openurl",
            ["url"] = url
        }, cancellationToken).ConfigureAwait(false);
        return reply?["ok"]?.GetValue<bool>() ?? false;
    }

    /// <summary>
    /// Starts DayZ through Steam with the given game arguments.
    /// </summary>
    public async Task<bool> LaunchDayZAsync(string appId, IReadOnlyList<string> args, CancellationToken cancellationToken = default)
    {
        var argsArray = new JsonArray();
        foreach (string a in args)
            argsArray.Add(a);

        JsonObject? reply = await SendAsync(new JsonObject
        {
            ["cmd"] = "launch",
            ["appId"] = appId,
            ["args"] = argsArray
        }, cancellationToken).ConfigureAwait(false);
        return reply?["ok"]?.GetValue<bool>() ?? false;
    }

    /// <summary>
    /// Install location + on-disk size for a workshop item, or null when it
    /// is not installed (or the helper is unavailable).
    /// </summary>
    public async Task<(string Folder, ulong SizeOnDisk)?> GetInstallInfoAsync(
        ulong workshopId, CancellationToken cancellationToken = default)
    {
        JsonObject? reply = await SendAsync(new JsonObject
        {
            ["cmd"] = "installinfo",
            ["id"] = workshopId
        }, cancellationToken).ConfigureAwait(false);

        if (reply is null || reply["installed"]?.GetValue<bool>() != true)
            return null;

        string folder = reply["folder"]?.GetValue<string>() ?? string.Empty;
        if (string.IsNullOrEmpty(folder))
            return null;

        return (folder, reply["sizeOnDisk"]?.GetValue<ulong>() ?? 0);
    }

    /// <summary>Subscribes to a workshop item; Steam keeps it updated.</summary>
    public Task<bool> SubscribeAsync(ulong workshopId, CancellationToken cancellationToken = default)
        => SimpleAsync("subscribe", workshopId, cancellationToken);

    /// <summary>Unsubscribes from a workshop item.</summary>
    public Task<bool> UnsubscribeAsync(ulong workshopId, CancellationToken cancellationToken = default)
        => SimpleAsync("unsubscribe", workshopId, cancellationToken);

    /// <summary>Asks Steam to (re)download a workshop item.</summary>
    public Task<bool> DownloadAsync(ulong workshopId, CancellationToken cancellationToken = default)
        => SimpleAsync("download", workshopId, cancellationToken);

    private async Task<bool> SimpleAsync(string command, ulong id, CancellationToken cancellationToken)
    {
        JsonObject? reply = await SendAsync(new JsonObject
        {
            ["cmd"] = command,
            ["id"] = id
        }, cancellationToken).ConfigureAwait(false);
        return reply?["ok"]?.GetValue<bool>() ?? false;
    }

    /// <summary>True if a helper process is alive on the other end.</summary>
    private async Task<bool> PingAsync(CancellationToken cancellationToken)
    {
        JsonObject? reply = await SendAsync(
            new JsonObject { ["cmd"] = "ping" }, cancellationToken, connectOnly: true).ConfigureAwait(false);
        return reply?["ok"]?.GetValue<bool>() ?? false;
    }

    private async Task<JsonObject?> SendAsync(
        JsonObject request, CancellationToken cancellationToken, bool connectOnly = false)
    {
        // connectOnly never starts the helper; it only talks to a known port.
        if (_port == 0 && !connectOnly)
        {
            if (!await EnsureRunningAsync(cancellationToken).ConfigureAwait(false))
                return null;
        }
        if (_port == 0)
            return null;

        // RequestTimeout bounds this call: a helper that stops answering
        // would otherwise park the caller in ReadLine forever.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linked.CancelAfter(RequestTimeout);
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync("127.0.0.1", _port, linked.Token).ConfigureAwait(false);
            using NetworkStream stream = tcp.GetStream();
            using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            using var reader = new StreamReader(stream, Encoding.UTF8);

            await writer.WriteLineAsync(request.ToJsonString()).ConfigureAwait(false);
            string? line = await reader.ReadLineAsync(linked.Token).ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(line))
                return null;

            JsonObject? response = JsonNode.Parse(line)?.AsObject();
            string? sid = response?["steamId"]?.GetValue<string>();
            if (sid is not null && ulong.TryParse(sid, out var id))
                _steamId = id;

            string? steamRoot = response?["steamRoot"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(steamRoot))
                WellKnownPaths.RunningLinuxSteamRoot = WineHost.TranslateSteamConfigPath(steamRoot);

            // An {ok:false} answer still reaches the caller; it is only logged here.
            if (response?["ok"]?.GetValue<bool>() == false)
                _logger.LogWarning("Steam helper refused '{Cmd}': {Error}",
                    request["cmd"]?.GetValue<string>(), response?["error"]?.GetValue<string>());

            return response;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(
                "Steam helper did not answer '{Cmd}' within {Seconds}s; failing this call",
                request["cmd"]?.GetValue<string>(),
                (int)RequestTimeout.TotalSeconds);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Steam helper call failed");
            _port = 0;
            return null;
        }
    }

    /// <summary>
    /// Keeps the Linux helper binary current when the client runs on Wine.
    /// The file is re-downloaded only on a HEAD ETag mismatch against the
    /// marker written at download time; the download runs as a Unix shell
    /// command through `start.exe`.
    /// </summary>
    private async Task EnsureHelperUpToDateAsync(CancellationToken cancellationToken)
    {
        try
        {
            string helperWindowsPath = HelperPath;
            if (!File.Exists(helperWindowsPath))
                return;

            string? remoteTag = null;
            string helperUrl;
            using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) })
            {
                helperUrl = await ResolveHelperUrlAsync(http, cancellationToken).ConfigureAwait(false);
                using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Head, helperUrl);
                using var resp = await http.SendAsync(req, cancellationToken).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                    remoteTag = resp.Headers.ETag?.Tag?.Trim('"');
            }
            if (string.IsNullOrEmpty(remoteTag))
                return;

            string markerPath = helperWindowsPath + ".etag";
            string? localTag = null;
            try
            {
                if (File.Exists(markerPath))
                    localTag = File.ReadAllText(markerPath).Trim();
            }
            catch
            {
            }

            if (string.Equals(localTag, remoteTag, StringComparison.Ordinal))
                return;

            string? helperUnixPath = ToUnixPath(helperWindowsPath);
            if (string.IsNullOrEmpty(helperUnixPath))
                return;

            _logger.LogInformation(
                "Steam helper out of date (local '{Local}' vs published '{Remote}') - updating",
                localTag ?? "none", remoteTag);

            string script =
                "curl -fsSL -o \"$1.new\" \"$2\" && chmod +x \"$1.new\" && " +
                "mv -f \"$1.new\" \"$1\" && printf '%s' \"$3\" > \"$1.etag\"";

            var psi = new ProcessStartInfo
            {
                FileName = "start.exe",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add("/unix");
            psi.ArgumentList.Add("/bin/sh");
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(script);
            psi.ArgumentList.Add("sh");
            psi.ArgumentList.Add(helperUnixPath);
            psi.ArgumentList.Add(helperUrl);
            psi.ArgumentList.Add(remoteTag);

            _port = 0;
            using (Process.Start(psi))
            {
            }

            for (int attempt = 0; attempt < 120; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    if (File.Exists(markerPath) &&
                        string.Equals(File.ReadAllText(markerPath).Trim(), remoteTag, StringComparison.Ordinal))
                    {
                        if (int.TryParse(SafeRead(helperWindowsPath + ".helper.port"), out int oldPort) && oldPort > 0)
                        {
                            _port = oldPort;
                            await ShutdownAsync(cancellationToken).ConfigureAwait(false);
                        }
                        TryDelete(helperWindowsPath + ".helper.port");
                        _logger.LogInformation("Steam helper updated to {Tag}", remoteTag);
                        return;
                    }
                }
                catch
                {
                }
                await Task.Delay(500, cancellationToken).ConfigureAwait(false);
            }

            _logger.LogWarning(
                "Steam helper update did not finish in time; continuing with the existing helper");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Steam helper freshness check failed; continuing with the existing helper");
        }
    }

    /// <summary>
    /// The helper URL to update from: the default download, or the channel
    /// whose published helper reports the highest release track.
    /// </summary>
    private async Task<string> ResolveHelperUrlAsync(System.Net.Http.HttpClient http, CancellationToken cancellationToken)
    {
        if (_channels is null)
            return HelperDownloadUrl;

        string best = HelperDownloadUrl;
        int bestRank = HelperTrackRank("live");

        foreach (string candidate in UpdateCheckerService.ChannelsToCheck(_channels))
        {
            if (string.IsNullOrEmpty(candidate) || !ChannelConfigService.IsValidToken(candidate, out _))
                continue;

            string url = $"{HelperSite}/channel/{Uri.EscapeDataString(candidate)}/files/{HelperRemoteName}";
            try
            {
                using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Head, url);
                using var resp = await http.SendAsync(req, cancellationToken).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    continue;

                int rank = HelperTrackRank(resp.Headers.TryGetValues("X-Welvaren-Track", out var tracks)
                    ? tracks.FirstOrDefault()
                    : null);
                if (rank > bestRank)
                {
                    best = url;
                    bestRank = rank;
                }
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                _logger.LogDebug(ex, "Channel helper lookup failed; trying the next channel");
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogDebug(ex, "Channel helper lookup timed out; trying the next channel");
            }
        }

        return best;
    }

    /// <summary>Rank of a helper's release track: test 2, beta 1, anything
    /// else 0.</summary>
    internal static int HelperTrackRank(string? track) => track?.Trim().ToLowerInvariant() switch
    {
        "test" => 2,
        "beta" => 1,
        _ => 0,
    };

    private string? ToUnixPath(string windowsPath)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "winepath.exe",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                ArgumentList = { "-u", windowsPath }
            });
            if (process is null)
                return null;

            string? output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit(5000);
            return string.IsNullOrWhiteSpace(output) ? null : output;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "winepath conversion failed");
            return null;
        }
    }

    private static string SafeRead(string path)
    {
        try { return File.ReadAllText(path).Trim(); }
        catch { return string.Empty; }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    public void Dispose() => _gate.Dispose();
}
