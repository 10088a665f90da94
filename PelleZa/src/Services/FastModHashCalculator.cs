/*
 * Fingerprints a folder without reading file contents. It collects one line per subfolder and one
 * line per file with its size, all relative to the root, then sorts them and hashes the joined
 * text with SHA-256 into an uppercase hex string. Adding, removing, renaming or resizing an entry
 * changes the result, while an edit that keeps a file's size does not. Hidden, system,
 * reparse-point and inaccessible entries are left out of both passes, and the async variant runs
 * the same work on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelleZa.Services
{
public static class FastModHashCalculator
{
    // Recurses without following reparse points and skips hidden, system and inaccessible entries.
    internal static readonly EnumerationOptions RecurseSkipSymlinks = new()
    {
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
        IgnoreInaccessible = true,
    };

    /// <summary>
    /// Fast hash calculation for mods using directory structure and file sizes
    /// Creates a deterministic hash based on relative paths and file sizes (not content)
    /// This avoids reading actual file data while still providing consistent hashes
    /// </summary>
    /// <param name="modDirectory">The mod directory to analyze</param>
    /// <returns>SHA256 hash string based on directory structure and file sizes</returns>
    /// <exception cref="ArgumentException">Thrown when modDirectory is null or empty</exception>
    /// <exception cref="DirectoryNotFoundException">Thrown when the mod directory doesn't exist</exception>
    /// <exception cref="InvalidOperationException">Thrown when enumerating or hashing the directory fails</exception>
    public static string CalculateFastHash(string modDirectory)
    {
        // Argument checks sit outside the try, so these two exceptions reach the caller unwrapped.
        if (string.IsNullOrWhiteSpace(modDirectory))
            throw new ArgumentException("Argument is null or whitespace", nameof(modDirectory));

        // Directory.Exists also returns false for a path the caller lacks permission to see, which
        // is then reported as not found.
        if (!Directory.Exists(modDirectory))
            throw new DirectoryNotFoundException($"Directory {modDirectory} was not found.");

        try
        {
            var pathsAndSizes = new List<string>();

            var modDir = new DirectoryInfo(modDirectory);

            // Folders are listed so that empty subfolders still affect the hash.
            foreach (var directory in modDir.EnumerateDirectories("*", RecurseSkipSymlinks))
            {
                var relativePath = Path.GetRelativePath(modDirectory, directory.FullName);
                // The D: and F: prefixes keep a folder and a file at the same relative path from
                // producing the same line.
                pathsAndSizes.Add($"D:{relativePath}");
            }

            foreach (var file in modDir.EnumerateFiles("*", RecurseSkipSymlinks))
            {
                // Reading Length can fail if the file disappears after it was listed; such a file
                // is simply left out.
                try
                {
                    var relativePath = Path.GetRelativePath(modDirectory, file.FullName);
                    // Example: a 2048-byte file at addons\a.pbo under the root becomes
                    // F:addons\a.pbo|2048, using the platform's path separator.
                    pathsAndSizes.Add($"F:{relativePath}|{file.Length}");
                }
                catch
                {
                    // Skip files we can't access metadata for
                }
            }

            // Sort for deterministic results
            pathsAndSizes.Sort(StringComparer.OrdinalIgnoreCase);

            // Create hash from sorted paths and sizes
            using var sha256 = SHA256.Create();
            // Sorting makes the result independent of enumeration order; case is ignored only for
            // ordering, so a rename that changes only case still changes the joined text.
            var combined = string.Join("\n", pathsAndSizes);
            var combinedBytes = Encoding.UTF8.GetBytes(combined);
            var hashBytes = sha256.ComputeHash(combinedBytes);
            // The 32 hash bytes become 64 uppercase hex characters.
            return Convert.ToHexString(hashBytes);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Every failure inside the walk comes back as InvalidOperationException with the
            // original exception as InnerException.
            throw new InvalidOperationException($"Access denied calculating fast hash for {modDirectory}: {ex.Message}", ex);
        }
        catch (IOException ex)
        {
            // A folder removed mid-walk throws DirectoryNotFoundException, which is an
            // IOException, so it ends up here rather than reaching the caller as not found.
            throw new InvalidOperationException($"IO error calculating fast hash for {modDirectory}: {ex.Message}", ex);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Unexpected error calculating fast hash for {modDirectory}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Async version of CalculateFastHash for cases where async processing is needed
    /// This runs the synchronous operation on the thread pool
    /// </summary>
    /// <param name="modDirectory">The mod directory to analyze</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>SHA256 hash string based on directory structure and file sizes</returns>
    /// <exception cref="ArgumentException">Thrown when modDirectory is null or empty</exception>
    /// <exception cref="DirectoryNotFoundException">Thrown when the mod directory doesn't exist</exception>
    /// <exception cref="InvalidOperationException">Thrown when enumerating or hashing the directory fails</exception>
    public static async Task<string> CalculateFastHashAsync(string modDirectory, CancellationToken cancellationToken = default)
    {
        // The token is checked only before the work starts; once the walk is running it is not
        // interrupted. Exceptions surface through await unwrapped.
        return await Task.Run(() => CalculateFastHash(modDirectory), cancellationToken);
    }
}
}
