using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PelleZa.Shared.Application.Security;

/// <summary>
/// Persists a client-local install identifier in a secure folder under LocalAppData.
/// </summary>
public sealed class ClientInstallIdProvider
{
    private static string GetSecureDirectory()
    {
        var secureDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MineVo", "PelleZa", "secure");
        try
        {
            _ = Directory.CreateDirectory(secureDir);
        }
        catch
        {
            // ignore directory creation failures
        }
        return secureDir;
    }

    private static string GetInstallIdFilePath() => Path.Combine(GetSecureDirectory(), "client.installid");

    /// <summary>
    /// Returns the stable GUID for this machine/profile, creating and persisting one on first use.
    /// </summary>
    public string GetOrCreateInstallId()
    {
        try
        {
            var path = GetInstallIdFilePath();
            if (File.Exists(path))
            {
                // Content is trimmed and must parse as a GUID; otherwise a new one is generated
                // and overwrites the file.
                var existing = (File.ReadAllText(path) ?? string.Empty).Trim();
                if (Guid.TryParse(existing, out _))
                {
                    return existing;
                }
            }
        }
        catch
        {
            // ignore read failures
        }

        // On read or write failure a fresh GUID is returned each call, so the id is stable only
        // when the file persists.
        var generated = Guid.NewGuid().ToString();
        try
        {
            File.WriteAllText(GetInstallIdFilePath(), generated);
        }
        catch
        {
            // ignore write failures
        }

        return generated;
    }

    /// <summary>
    /// SHA-256 of the UTF-8 install id string, as lowercase hex.
    /// </summary>
    public string GetInstallIdHashHex()
    {
        var plain = GetOrCreateInstallId();
        // Example: the same stored GUID always yields the same 64-character lowercase hex string;
        // the hash changes whenever a new id is generated.
        using var sha = SHA256.Create();
        byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(plain));
        return Convert.ToHexString(h).ToLowerInvariant();
    }
}
