/*
 * Unix-side helpers for the launcher running under Wine: Windows paths translated to Unix paths
 * with winepath, and mod links made as Unix symbolic links in one shell run through start.exe
 * (Wine has no NTFS junctions).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelleZa.Shared;

public static class WineNative
{
    /// <summary>The Unix path of a Windows path (winepath -u), or null when it cannot be translated.</summary>
    public static string? ToUnix(string windowsPath)
    {
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo
            {
                FileName = "winepath.exe",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                ArgumentList = { "-u", windowsPath },
            });
            if (process is null)
                return null;
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit(5000);
            return output.Length == 0 ? null : output;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Makes each link a Unix symbolic link to its target (an existing link is replaced) and
    /// returns how many links exist afterwards.
    /// </summary>
    public static async Task<int> CreateSymlinksBatchAsync(List<(string Link, string Target)> pairs, CancellationToken cancellationToken)
    {
        var unixArgs = new List<string>();
        foreach (var (link, target) in pairs)
        {
            string? unixLink = ToUnix(link), unixTarget = ToUnix(target);
            if (unixLink is not null && unixTarget is not null)
                unixArgs.AddRange([unixLink, unixTarget]);
        }

        if (unixArgs.Count > 0)
        {
            var psi = new ProcessStartInfo { FileName = "start.exe", UseShellExecute = false, CreateNoWindow = true };
            foreach (string arg in new[] { "/wait", "/unix", "/bin/sh", "-c",
                         "while [ \"$#\" -ge 2 ]; do [ -L \"$1\" ] && rm -f \"$1\"; ln -s \"$2\" \"$1\"; shift 2; done", "sh" })
                psi.ArgumentList.Add(arg);
            foreach (string arg in unixArgs)
                psi.ArgumentList.Add(arg);
            using Process? process = Process.Start(psi);
            if (process is not null)
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }

        return pairs.Count(p => Directory.Exists(p.Link));
    }
}
