/*
 * Runs one update pass: find an installed copy that has an Update.exe, ask the version endpoint
 * for the newest release once per channel token, compare it with the highest app-<version> folder,
 * then start Update.exe with the release base URL and relay its percent output. Most failures are
 * folded into an UpdateOutcome instead of being thrown. Cancellation during the version check
 * propagates to the caller. The class keeps no state between calls; each run builds its own
 * HttpClient and process. Install discovery and the relaunch lookup share the same folder-naming
 * rule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace QuasaNex;

/// <summary>
/// Checks the version server and downloads + applies the newest build.
/// </summary>
public sealed class UpdaterService
{
    // UpdateCheck__ApiBaseUrl is the launcher's UpdateCheck:ApiBaseUrl setting as an environment variable.
    private readonly string _versionApiUrl =
        (Environment.GetEnvironmentVariable("UpdateCheck__ApiBaseUrl") is { Length: > 0 } baseUrl ? baseUrl.TrimEnd('/') : "https://api.welvaren.example") + "/api/v2/app/version";
    private const string ChannelTokenHeader = "X-Welvaren-Channel-Token";
    private const string DownloadPageUrl = "https://welvaren.example/download";

    /// <summary>
    /// A null Percent means progress is unknown, and the window then shows an indeterminate bar.
    /// </summary>
    public sealed record UpdateProgress(string Status, int? Percent = null);

    /// <summary>
    /// Success with AlreadyCurrent means no update ran; Success alone means Update.exe exited with
    /// 0. On failure, ErrorMessage and DownloadPageUrl drive the failure view.
    /// </summary>
    public sealed class UpdateOutcome
    {
        public bool Success { get; init; }
        public bool AlreadyCurrent { get; init; }
        public string? TargetVersion { get; init; }
        public string TrackDisplay { get; init; } = "Release";
        public string? ClientExePath { get; init; }
        public string? ErrorMessage { get; init; }
        public string? DownloadPageUrl { get; init; }
    }

    /// <summary>
    /// Finds the install, checks the version server across tokens, downloads + applies the
    /// newest build, and reports progress via <paramref name="progress"/>.
    /// </summary>
    public async Task<UpdateOutcome> RunAsync(IProgress<UpdateProgress> progress, System.Threading.CancellationToken cancellationToken)
    {
        progress.Report(new UpdateProgress("Checking for updates…"));

        // All four values are null when no candidate folder has Update.exe; installedVersion alone
        // is null when the root has no parseable app-* folder, which forces an update attempt.
        var (installRoot, updateExePath, clientExePath, installedVersion) = LocateInstall();
        if (updateExePath == null)
            return Fail("Could not find the Welvaren installation to update. Please reinstall from the website.");

        // Null here means no token got a usable answer, not that the server reported no release.
        var release = await GetBestReleaseAsync(cancellationToken).ConfigureAwait(false);
        if (release == null)
            return Fail("Couldn't reach the update server. Check your internet connection and try again.");

        var (targetVersion, releasesUrl, track) = release.Value;
        var trackDisplay = TrackToDisplay(track);

        // The comparison uses System.Version ordering, so 1.2.10 is newer than 1.2.9. If either
        // side is unknown, the check is skipped. The installed version is the one reported, and it
        // may be higher than the server's.
        if (installedVersion is not null && targetVersion is not null && targetVersion <= installedVersion)
        {
            progress.Report(new UpdateProgress("You're already on the latest version."));
            return new UpdateOutcome
            {
                Success = true,
                AlreadyCurrent = true,
                TargetVersion = installedVersion.ToString(),
                TrackDisplay = trackDisplay,
                ClientExePath = clientExePath,
            };
        }

        if (string.IsNullOrEmpty(releasesUrl))
            return Fail("The update server didn't provide a download location for this release.");

        // Percent 0 switches the bar from animated to determinate before the update tool starts.
        progress.Report(new UpdateProgress(targetVersion is not null ? $"Updating to {targetVersion} ({trackDisplay})…" : "Updating…", 0));

        // Strips the RELEASES file name and any trailing slash so the tool gets the feed folder,
        // e.g. .../feed/RELEASES becomes .../feed; Replace removes every occurrence, not just a
        // trailing one.
        var baseUrl = releasesUrl.Replace("/RELEASES", "", StringComparison.OrdinalIgnoreCase).TrimEnd('/');
        var exitOk = await RunSquirrelUpdateAsync(updateExePath, baseUrl, installRoot, progress, cancellationToken).ConfigureAwait(false);
        if (!exitOk)
        {
            return new UpdateOutcome
            {
                Success = false,
                TrackDisplay = trackDisplay,
                ErrorMessage = "The update couldn't be applied automatically. You can download the latest installer from the website instead.",
                DownloadPageUrl = DownloadPageUrl,
            };
        }

        // A successful update normally adds a newer app-* folder, so the exe is looked up again;
        // the path found before the update is the fallback.
        var relaunchPath = FindNewestClientExe(installRoot) ?? clientExePath;
        progress.Report(new UpdateProgress("Update complete.", 100));
        return new UpdateOutcome
        {
            Success = true,
            TargetVersion = targetVersion?.ToString() ?? "the latest version",
            TrackDisplay = trackDisplay,
            ClientExePath = relaunchPath,
        };
    }

    /// <summary>
    /// Failures that happen before a track is known keep the default Release label.
    /// </summary>
    private static UpdateOutcome Fail(string message) => new()
    {
        Success = false,
        ErrorMessage = message,
        DownloadPageUrl = DownloadPageUrl,
    };

    // ---------------------------------------------------------------------
    // Version check (tries each saved channel token against the server)
    // ---------------------------------------------------------------------

    private async Task<(Version? Version, string? ReleasesUrl, string? Track)?> GetBestReleaseAsync(System.Threading.CancellationToken ct)
    {
        // The list always begins with a null entry, so one request without a token is made even
        // when none are saved.
        var tokens = ReadChannelTokens();
        // One client serves every token attempt in this call and is disposed at the end; the
        // timeout applies to each request.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.Add("User-Agent", "QuasaNex/1.0");

        Version? bestVersion = null;
        string? bestReleasesUrl = null;
        string? bestTrack = null;
        // Set when any token returns a non-empty version string, even one that does not parse;
        // this alone separates a reachable server from an unreachable one.
        var anySucceeded = false;

        foreach (var token in tokens)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, _versionApiUrl);
                // The leading null entry sends the request without the channel header.
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Add(ChannelTokenHeader, token);

                using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    continue;

                var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var parsed = JsonSerializer.Deserialize<VersionResponse>(json);
                if (parsed == null || string.IsNullOrEmpty(parsed.Version))
                    continue;

                anySucceeded = true;
                // An unparseable version counts as reached but never becomes best; if every answer
                // is like that, all tuple fields stay null and RunAsync fails on the missing
                // download location.
                if (Version.TryParse(parsed.Version, out var v))
                {
                    // Strictly greater keeps the earlier token on ties, e.g. two tokens both
                    // returning 2.1.0 use the first one's releases URL and track.
                    if (bestVersion == null || v > bestVersion)
                    {
                        bestVersion = v;
                        bestReleasesUrl = parsed.ReleasesUrl;
                        bestTrack = parsed.Track;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The caller's cancellation is rethrown, so the remaining tokens are not tried;
                // HttpClient's own timeout falls through to the next token.
                throw;
            }
            catch
            {
                // Try the next token.
            }
        }

        if (!anySucceeded)
            return null;

        return (bestVersion, bestReleasesUrl, bestTrack);
    }

    private sealed class VersionResponse
    {
        /// <summary>
        /// A response without a version keeps the empty default, which the loop treats as no
        /// answer.
        /// </summary>
        [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
        [JsonPropertyName("releases_url")] public string? ReleasesUrl { get; set; }
        [JsonPropertyName("track")] public string? Track { get; set; }
    }

    private sealed class ChannelsFileFormat
    {
        /// <summary>
        /// Bound to the ChannelTokens key of channels.json; System.Text.Json matches property names
        /// case-sensitively by default.
        /// </summary>
        public List<string> ChannelTokens { get; set; } = new();
    }

    /// <summary>
    /// Trims the token and appends it only if it is non-empty and not already present. The ordinal
    /// comparison keeps tokens that differ only in case. Keeping first-seen order decides ties in
    /// GetBestReleaseAsync.
    /// </summary>
    internal static void AddToken(List<string> list, string? token)
    {
        var t = token?.Trim();
        if (!string.IsNullOrEmpty(t) && !list.Contains(t))
            list.Add(t);
    }

    /// <summary>Tokens to try, in priority order. Empty token first.</summary>
    private static IReadOnlyList<string?> ReadChannelTokens()
    {
        // Sources in priority order: the null entry, then channels.json, then channel.zmb in the
        // app data folder, then channel.zmb beside the updater; each source is read on its own, so
        // a bad file skips only that source.
        var list = new List<string?> { null };
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MineVo", "PelleZa");

        // channels.json
        try
        {
            var channelsFile = Path.Combine(appData, "channels.json");
            if (File.Exists(channelsFile))
            {
                var json = File.ReadAllText(channelsFile);
                var parsed = JsonSerializer.Deserialize<ChannelsFileFormat>(json);
                if (parsed?.ChannelTokens != null)
                    foreach (var t in parsed.ChannelTokens)
                        AddToken(list!, t);
            }
        }
        catch
        {
        }

        // channel.zmb
        foreach (var path in new[]
        {
            Path.Combine(appData, "channel.zmb"),
            Path.Combine(AppContext.BaseDirectory, "channel.zmb"),
        })
        {
            try
            {
                if (!File.Exists(path))
                    continue;
                // Each line is one token; blank lines are dropped by AddToken.
                foreach (var line in File.ReadAllLines(path))
                    AddToken(list!, line);
            }
            catch
            {
            }
        }

        return list;
    }

    // ---------------------------------------------------------------------
    // Install location + version detection
    // ---------------------------------------------------------------------

    private static (string? InstallRoot, string? UpdateExePath, string? ClientExePath, Version? InstalledVersion) LocateInstall()
    {
        // Trailing separators are removed so GetDirectoryName returns the real parent instead of
        // the same folder.
        var exeDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        var candidates = new List<string>();
        // Update.exe may sit in the folder above the updater.
        var parent = Path.GetDirectoryName(exeDir);
        if (!string.IsNullOrEmpty(parent))
            candidates.Add(parent);

        candidates.Add(exeDir);

        if (!string.IsNullOrEmpty(localAppData))
        {
            candidates.Add(Path.Combine(localAppData, "PelleZa"));
            candidates.Add(Path.Combine(localAppData, "Welvaren Client"));
        }

        // Candidates are tried in order, and the first folder with Update.exe wins even if it has
        // no client exe or version folder.
        foreach (var dir in candidates)
        {
            try
            {
                var updatePath = Path.Combine(dir, "Update.exe");
                if (!File.Exists(updatePath))
                    continue;

                var clientExe = FindNewestClientExe(dir);
                return (dir, updatePath, clientExe, NewestInstalledVersion(dir));
            }
            catch
            {
            }
        }

        return (null, null, null, null);
    }

    private static Version? NewestInstalledVersion(string installRoot)
    {
        Version? best = null;
        try
        {
            // A name like app-1.4.2 yields 1.4.2; names whose tail is not a version, like app-old,
            // are skipped.
            foreach (var dir in Directory.GetDirectories(installRoot, "app-*"))
            {
                var folder = Path.GetFileName(dir);
                // Squirrel app folders are named "app-<version>".
                if (folder.Length <= 4 || !Version.TryParse(folder[4..], out var v))
                    continue;
                if (best == null || v > best)
                    best = v;
            }
        }
        catch
        {
        }

        return best;
    }

    private static string? FindNewestClientExe(string installRoot)
    {
        try
        {
            // Picks the app-* folder with the highest parsed version, so app-1.10.0 beats
            // app-1.9.5. Only that folder is searched, so a missing exe there returns null even if
            // an older folder has one.
            var best = Directory.GetDirectories(installRoot, "app-*")
                .Select(d => new { Dir = d, Ver = ParseDirVersion(Path.GetFileName(d)) })
                .Where(x => x.Ver != null)
                .OrderByDescending(x => x.Ver)
                .Select(x => x.Dir)
                .FirstOrDefault();

            if (best == null)
                return null;

            // Looks for the exe directly in the folder first, then under net45.
            foreach (var candidate in new[]
            {
                Path.Combine(best, "PelleZa.exe"),
                Path.Combine(best, "net45", "PelleZa.exe"),
            })
            {
                if (File.Exists(candidate))
                    return candidate;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Drops the four-character prefix and parses the rest; short or non-version names give null.
    /// </summary>
    internal static Version? ParseDirVersion(string dirName)
    {
        if (dirName.Length <= 4 || !Version.TryParse(dirName[4..], out var v))
            return null;
        return v;
    }

    // ---------------------------------------------------------------------
    // Squirrel update runner
    // ---------------------------------------------------------------------

    private static async Task<bool> RunSquirrelUpdateAsync(
        string updateExePath,
        string baseUrl,
        string workingDir,
        IProgress<UpdateProgress> progress,
        System.Threading.CancellationToken ct)
    {
        try
        {
            // ArgumentList passes the flag as one argument, so the URL needs no manual quoting.
            // Both streams are redirected and read asynchronously, and stderr is only drained,
            // never shown.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = updateExePath,
                ArgumentList = { "--update=" + baseUrl },
                WorkingDirectory = workingDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            using var process = new System.Diagnostics.Process { StartInfo = psi, EnableRaisingEvents = true };

            // Squirrel may print progress lines; surface them to the user.
            process.OutputDataReceived += (_, e) =>
            {
                // Only lines that are a whole number from 0 to 100 become progress reports; any
                // other output is ignored.
                if (string.IsNullOrWhiteSpace(e.Data))
                    return;
                if (int.TryParse(e.Data.Trim(), out var pct) && pct >= 0 && pct <= 100)
                    progress.Report(new UpdateProgress("Downloading update…", pct));
            };

            if (!process.Start())
                return false;

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // The registration kills the whole process tree on cancellation, since
            // WaitForExitAsync only stops waiting. The registration is disposed once the wait
            // ends.
            using (ct.Register(() =>
            {
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            }))
            {
                // A cancelled wait throws here, and the catch below turns it into a false result
                // instead of propagating.
                await process.WaitForExitAsync(ct).ConfigureAwait(false);
            }

            // Exit code 0 is the only success signal; progress output does not affect the result.
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Case and surrounding spaces are ignored, so " BETA " shows as Beta; null and unknown tracks
    /// show as Release.
    /// </summary>
    private static string TrackToDisplay(string? track) => (track ?? "").Trim().ToLowerInvariant() switch
    {
        "test" => "Test",
        "beta" => "Beta",
        _ => "Release",
    };
}
