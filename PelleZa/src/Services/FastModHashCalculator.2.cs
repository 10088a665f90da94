using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PelleZa.Services;

/// <summary>
/// Calculates a fast fingerprint for a mod directory based on folder structure and file sizes.
/// It doesn't read file contents.
/// </summary>
public static class FastModHashCalculator
{
    /// <summary>
    /// Synchronously calculates a SHA256 fingerprint of the mod directory structure and file sizes
    /// </summary>
    public static string CalculateFastHash(string modDirectory)
    {
        // Returns an uppercase hex SHA-256 string of 64 characters. The same layout and sizes
        // always give the same value, so content edits that keep every file size are not detected.
        if (string.IsNullOrWhiteSpace(modDirectory))
            throw new ArgumentException("Argument is null or whitespace", nameof(modDirectory));
        if (!Directory.Exists(modDirectory))
            throw new DirectoryNotFoundException($"Directory {modDirectory} was not found.");

        try
        {
            var items = new List<string>();

            // Collect all directories
            var directories = Directory.GetDirectories(modDirectory, "*", SearchOption.AllDirectories);
            foreach (var directory in directories)
            {
                var relativePath = Path.GetRelativePath(modDirectory, directory);
                // The "D:" and "F:" prefixes keep a directory and a file with the same relative
                // path from producing the same entry.
                items.Add($"D:{relativePath}");
            }

            // Collect all files with their sizes (no content reading)
            var files = Directory.GetFiles(modDirectory, "*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                // A file that vanishes or cannot be read between listing and FileInfo is left out
                // of the fingerprint instead of failing the whole hash.
                try
                {
                    var fileInfo = new FileInfo(file);
                    var relativePath = Path.GetRelativePath(modDirectory, file);
                    // Example entry: "F:addons\a.pbo|1024"; paths are relative, so moving the mod
                    // folder leaves the hash unchanged.
                    items.Add($"F:{relativePath}|{fileInfo.Length}");
                }
                catch
                {
                    // Skip files that can't be accessed
                    continue;
                }
            }

            // Sort for consistency (case-insensitive)
            items.Sort(StringComparer.OrdinalIgnoreCase);

            // Generate SHA256 hash from the collected information
            using var sha256 = SHA256.Create();
            // The entries are sorted first so enumeration order does not matter; because the sort
            // ignores case, paths that differ only in case can land in either order.
            var fingerprintString = string.Join('\n', items);
            var fingerprintBytes = Encoding.UTF8.GetBytes(fingerprintString);
            var hashBytes = sha256.ComputeHash(fingerprintBytes);
            
            return Convert.ToHexString(hashBytes);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Every failure is wrapped in InvalidOperationException, so callers need to catch only
            // that type; ArgumentException and DirectoryNotFoundException from the checks above
            // are thrown before the try and pass through unwrapped.
            throw new InvalidOperationException($"Access denied calculating fast hash for {modDirectory}: {ex.Message}", ex);
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException($"IO error calculating fast hash for {modDirectory}: {ex.Message}", ex);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Unexpected error calculating fast hash for {modDirectory}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Asynchronously calculates a SHA256 fingerprint of the mod directory structure and file sizes
    /// </summary>
    public static async Task<string> CalculateFastHashAsync(string modDirectory, CancellationToken cancellationToken = default)
    {
        // The token only cancels the task before it starts; a hash that is already running
        // finishes.
        return await Task.Run(() => CalculateFastHash(modDirectory), cancellationToken);
    }
}
