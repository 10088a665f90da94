/*
 * Registers, checks and removes a Windows URL scheme handler in the registry so that links using
 * the ProtocolName scheme launch the running executable with the URL as its argument. It works
 * either per-user (the current user's Classes key) or machine-wide (the local machine's Classes
 * key), with the parameterless overloads defaulting to per-user. Register and Unregister both
 * finish by sending a shell change notification so Explorer picks up the change. Register resolves
 * the executable and icon paths first, writes the key tree, then verifies it through IsRegistered.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace PelleZa.Services;

public class UrlProtocolHandlerService
{
    private readonly ILogger<UrlProtocolHandlerService> _logger;
    /// <summary>
    /// Used as the registry key name under Classes, so changing it changes both the scheme handled
    /// and the keys that Unregister deletes.
    /// </summary>
    private const string ProtocolName = "zmb";

    public UrlProtocolHandlerService(ILogger<UrlProtocolHandlerService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The native call has no return value, so RefreshShell can only detect failures that surface
    /// as managed exceptions.
    /// </summary>
    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1, nint dwItem2);

    private const string ProtocolDescription = "Welvaren Server";

    public string GetExecutablePath()
    {
        try
        {
            // MainModule can be null, in which case the executing assembly's location is used
            // instead.
            string? exePath = Process.GetCurrentProcess().MainModule?.FileName
                ?? Assembly.GetExecutingAssembly().Location;
            
            if (string.IsNullOrEmpty(exePath))
            {
                throw new InvalidOperationException("Could not determine executable path");
            }

            return Path.GetFullPath(exePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting executable path");
            // Rethrows after logging, so callers such as Register see the failure and report false
            // through their own catch.
            throw;
        }
    }
    /// <summary>
    /// Looks for the icon beside the executable, then one directory up. For example, with the
    /// executable in C:\app\bin it tries C:\app\bin first, then C:\app. If neither exists, it still
    /// returns the first path.
    /// </summary>
    public string GetIconPath()
    {
        try
        {
            string? exeDir = Path.GetDirectoryName(GetExecutablePath()) ?? string.Empty;
            string iconPath = Path.Combine(exeDir, "Welvaren.ico");
            
            if (File.Exists(iconPath))
            {
                return iconPath;
            }

            string? rootDir = Directory.GetParent(exeDir)?.FullName;
            if (rootDir != null)
            {
                string altIconPath = Path.Combine(rootDir, "Welvaren.ico");
                if (File.Exists(altIconPath))
                {
                    return altIconPath;
                }
            }

            return iconPath;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error getting icon path, using executable path");
            // On any error it falls back to the executable path, which the ",0" suffix written by
            // Register treats as the file holding icon index 0.
            return GetExecutablePath();
        }
    }

    public bool IsRegistered()
    {
        // Checks per-user first, then machine-wide, so either hive alone counts as registered.
        return IsRegistered(false) || IsRegistered(true);
    }

    public bool IsRegistered(bool machineWide)
    {
        try
        {
            var root = machineWide ? Registry.LocalMachine : Registry.CurrentUser;
            var classesPath = machineWide ? @"SOFTWARE\Classes" : @"Software\Classes";

            RegistryKey? key = null;
            // Open failures are swallowed so that the per-user check can still fall back to the
            // merged ClassesRoot view below.
            try
            {
                using var classesKey = root.OpenSubKey(classesPath, false);
                key = classesKey?.OpenSubKey(ProtocolName);
            }
            catch { }
            
            if (!machineWide)
                key ??= Registry.ClassesRoot.OpenSubKey(ProtocolName);
            
            if (key == null) return false;

            using (key)
            {
                var urlProtocol = key.GetValue("URL Protocol");
                // Only the presence of the value matters; Register writes it as an empty string,
                // and GetValue returns that rather than null.
                if (urlProtocol == null) return false;

                // The command key is looked up independently of the protocol key. For the per-user
                // case it may come from ClassesRoot even when the protocol key came from the
                // user's Classes key.
                RegistryKey? commandKey = null;
                try
                {
                    using var classesKey = root.OpenSubKey(classesPath, false);
                    commandKey = classesKey?.OpenSubKey($@"{ProtocolName}\shell\open\command");
                }
                catch { }
                
                if (!machineWide)
                    commandKey ??= Registry.ClassesRoot.OpenSubKey($@"{ProtocolName}\shell\open\command");
                
                if (commandKey == null) return false;

                using (commandKey)
                {
                    var command = commandKey.GetValue("") as string;
                    // An empty or missing default command value means the scheme exists but cannot
                    // launch anything, so it is reported as unregistered.
                    return !string.IsNullOrEmpty(command);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking URL protocol handler registration");
            return false;
        }
    }

    public bool Register()
    {
        return Register(machineWide: false);
    }

    public bool Register(bool machineWide)
    {
        try
        {
            var root = machineWide ? Registry.LocalMachine : Registry.CurrentUser;
            var classesPath = machineWide ? @"SOFTWARE\Classes" : @"Software\Classes";
            
            _logger.LogInformation("Registering zmb:// URL protocol handler ({Registry})", machineWide ? "HKLM" : "HKCU");

            var exePath = GetExecutablePath();
            var iconPath = GetIconPath();

            // Do not pre-delete; CreateSubKey keeps existing and ensures presence

            try
            {
                // Create the main classes key first
                using var classesKey = root.OpenSubKey(classesPath, writable: true) ?? root.CreateSubKey(classesPath, writable: true);
                if (classesKey == null)
                {
                    _logger.LogError("Failed to create/open {Registry}\\{Path}", machineWide ? "HKLM" : "HKCU", classesPath);
                    return false;
                }

                using var protocolKey = classesKey.CreateSubKey(ProtocolName, writable: true);
                if (protocolKey == null)
                {
                    _logger.LogError("Failed to create registry key for protocol");
                    return false;
                }
                
                protocolKey.SetValue("", "URL:Welvaren Server");
                // The empty "URL Protocol" value is what marks this class as a URL scheme rather
                // than a file type.
                protocolKey.SetValue("URL Protocol", "");

                // DefaultIcon
                using var defaultIconKey = protocolKey.CreateSubKey("DefaultIcon");
                if (defaultIconKey != null)
                {
                    defaultIconKey.SetValue("", $"{iconPath},0");
                }

                // shell\open\command - use registry API for proper escaping
                // Pass the URL as %1 - the app will receive it as args[0]
                using var shellKey = protocolKey.CreateSubKey("shell");
                if (shellKey == null)
                {
                    _logger.LogError("Failed to create shell subkey");
                    return false;
                }
                
                // Sets "open" as the default verb under shell.
                shellKey.SetValue("", "open");
                using var openKey = shellKey.CreateSubKey("open");
                if (openKey == null)
                {
                    _logger.LogError("Failed to create shell\\open subkey");
                    return false;
                }

                openKey.SetValue("", "Open with Welvaren");

                using var commandKey = openKey.CreateSubKey("command");
                if (commandKey == null)
                {
                    _logger.LogError("Failed to create shell\\open\\command subkey");
                    return false;
                }

                // Quote executable path and pass %1 to receive the URL as args[0]
                var commandValue = $"\"{exePath}\" \"%1\"";
                commandKey.SetValue("", commandValue);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception when creating protocol key");
                return false;
            }

            // Verify registration succeeded
            if (!IsRegistered())
            {
                _logger.LogWarning("Registration verification failed - keys may not have been written correctly");
                // Continue anyway as keys were created
            }

            // Runs only after the keys are written, so the shell re-reads the new association.
            RefreshShell();

            _logger.LogInformation("URL protocol handler registered successfully ({Registry})", machineWide ? "HKLM" : "HKCU");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error registering URL protocol handler");
            return false;
        }
    }
    
    public bool Unregister()
    {
        return Unregister(machineWide: false);
    }

    public bool Unregister(bool machineWide)
    {
        try
        {
            var root = machineWide ? Registry.LocalMachine : Registry.CurrentUser;
            var classesPath = machineWide ? @"SOFTWARE\Classes" : @"Software\Classes";
            
            _logger.LogInformation("Unregistering zmb:// URL protocol handler ({Registry})", machineWide ? "HKLM" : "HKCU");

            try
            {
                using var classesKey = root.OpenSubKey(classesPath, writable: true);
                // With throwOnMissingSubKey false, a missing key is not an error.
                // ArgumentException is still caught below as the missing-key case.
                classesKey?.DeleteSubKeyTree(ProtocolName, throwOnMissingSubKey: false);
            }
            catch (ArgumentException)
            {
                // Key doesn't exist, that's fine
            }
            catch (Exception denied) when (denied is UnauthorizedAccessException || denied is System.Security.SecurityException)
            {
                _logger.LogWarning("Access denied when unregistering protocol handler. Admin privileges may be required.");
                // Access denied is the only deletion failure that returns false. Other errors are
                // logged and the cleanup continues.
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error deleting protocol key from {Registry}", machineWide ? "HKLM" : "HKCU");
                // Continue to try other location
            }

            // If unregister at HKCU, also touch HKCR so legacy associations are cleaned
            if (!machineWide)
            {
                // Runs only for per-user removal, to clear an entry that is still visible through
                // the merged ClassesRoot view.
                try
                {
                    // Deleting through HKCR acts on the merged view. It is skipped while an HKLM
                    // copy exists, so a per-user unregister never removes the machine-wide entry.
                    using var machineKey = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Classes\{ProtocolName}");
                    // Checking for a machine-wide copy first matters because deleting through
                    // ClassesRoot while one exists could remove that copy instead.
                    if (machineKey == null)
                        Registry.ClassesRoot.DeleteSubKeyTree(ProtocolName, throwOnMissingSubKey: false);
                }
                catch (ArgumentException)
                {
                    // Key doesn't exist, that's fine
                }
                catch (Exception cr)
                {
                    _logger.LogDebug(cr, "Error deleting protocol key from HKCR (may not exist)");
                }
            }

            RefreshShell();

            _logger.LogInformation("URL protocol handler unregistered successfully");
            // Returns true even when a deletion attempt above logged a warning, so true here does
            // not confirm that the keys are gone.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error unregistering URL protocol handler");
            return false;
        }
    }

    /// <summary>
    /// Exceptions are logged and swallowed, so a failed notification never turns a successful
    /// register or unregister into a failure.
    /// </summary>
    private void RefreshShell()
    {
        try
        {
            SHChangeNotify(0x08000000, 0x1000, nint.Zero, nint.Zero);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error refreshing shell");
        }
    }
}
