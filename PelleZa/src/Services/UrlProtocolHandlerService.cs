/*
 * Manages the registry entries that make Windows hand links of a custom scheme to this executable,
 * in either the per-user or the machine-wide classes hive. Register resolves the executable and
 * icon paths, writes the scheme key with its icon and shell open command, re-checks the result
 * through IsRegistered, and then notifies the shell. Unregister deletes the same key tree and
 * notifies the shell as well. IsRegistered counts the scheme as present only when both the URL
 * Protocol marker value and a non-empty open command exist. The parameterless Register and
 * Unregister act on the per-user hive, while the parameterless IsRegistered accepts either hive.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace PelleZa.Services
{
    public class UrlProtocolHandlerService
    {
        /// <summary>
        /// Every failure path logs through this logger; most public methods turn exceptions into a
        /// false result, but GetExecutablePath rethrows.
        /// </summary>
        private readonly ILogger<UrlProtocolHandlerService> _logger;
        /// <summary>
        /// Used as the scheme key name directly under the classes key; the launch command lives at
        /// ProtocolName\shell\open\command.
        /// </summary>
        private const string ProtocolName = "zmb";
        /// <summary>
        /// Becomes the scheme key's default value, with a URL: prefix added.
        /// </summary>
        private const string ProtocolDescription = "Welvaren Server";

        /// <summary>
        /// Shell notification entry point, called only by RefreshShell after registry changes.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        public UrlProtocolHandlerService(ILogger<UrlProtocolHandlerService> logger)
        {
            // A null logger fails at construction, so later logging calls never need a null check.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Gets the executable path (works for both .exe and .dll hosts)
        /// </summary>
        public string GetExecutablePath()
        {
            try
            {
                // The main module's file name is tried first, then the runtime's process path;
                // AppContext.BaseDirectory is the last fallback and names a folder, not a file.
                string? exePath = Process.GetCurrentProcess().MainModule?.FileName 
                    ?? Environment.ProcessPath
                    ?? AppContext.BaseDirectory;

                if (string.IsNullOrEmpty(exePath) || Directory.Exists(exePath))
                {
                    throw new InvalidOperationException("Could not determine executable path");
                }

                // GetFullPath turns a relative result into an absolute one, which matters because
                // the path is written into the registry command.
                return Path.GetFullPath(exePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting executable path");
                // Callers receive the exception; Register catches it in its outer handler and
                // returns false.
                throw;
            }
        }

        /// <summary>
        /// Gets the icon path for the URL protocol handler
        /// </summary>
        public string GetIconPath()
        {
            try
            {
                string exeDir = Path.GetDirectoryName(GetExecutablePath()) ?? string.Empty;
                // When the directory is empty, Path.Combine yields just the icon file name.
                string iconPath = Path.Combine(exeDir, "Welvaren.ico");
                
                // Also check root directory if running from subdirectory
                if (!File.Exists(iconPath))
                {
                    // For example, with the executable at C:\App\bin\app.exe, the icon is looked
                    // for first in C:\App\bin and then in C:\App.
                    string? rootDir = Directory.GetParent(exeDir)?.FullName;
                    if (rootDir != null)
                    {
                        string rootIconPath = Path.Combine(rootDir, "Welvaren.ico");
                        if (File.Exists(rootIconPath))
                        {
                            return rootIconPath;
                        }
                    }
                }
                
                // If neither place holds the file, the executable-folder path is still returned,
                // so the registered icon entry can point at a missing file.
                return iconPath;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error getting icon path, using executable path");
                // Falls back to the executable's own icon; if the earlier error came from
                // GetExecutablePath, this call throws again and the exception leaves the method.
                return GetExecutablePath();
            }
        }

        /// <summary>
        /// Checks if the URL protocol handler is registered (checks both HKCU and HKLM)
        /// </summary>
        public bool IsRegistered()
        {
            // The machine-wide hive is checked only when the per-user check returns false.
            return IsRegistered(false) || IsRegistered(true);
        }

        /// <summary>
        /// Checks if the URL protocol handler is registered in a specific hive
        /// </summary>
        public bool IsRegistered(bool machineWide)
        {
            try
            {
                var baseKey = machineWide ? Registry.LocalMachine : Registry.CurrentUser;
                // Registry key names are case-insensitive, so the differing capitalisation of the
                // Software key makes no difference.
                string basePath = machineWide ? @"SOFTWARE\Classes" : @"Software\Classes";

                RegistryKey? protocolKey = null;
                // Errors while opening the keys, such as denied access, are swallowed so the
                // lookup can go on.
                try
                {
                    using (var classesKey = baseKey.OpenSubKey(basePath, false))
                    {
                        // The subkey keeps its own handle, so it stays usable after the parent
                        // classesKey is disposed.
                        protocolKey = classesKey?.OpenSubKey(ProtocolName);
                    }
                }
                catch
                {
                    // Fall through to the HKCR lookup below
                }

                // For the user hive, also look at the merged HKCR view
                if (protocolKey == null && !machineWide)
                {
                    // HKCR is the merged view of per-user and machine-wide classes, so this
                    // fallback can also find a machine-wide entry and make the per-user check
                    // report true.
                    protocolKey = Registry.ClassesRoot.OpenSubKey(ProtocolName);
                }

                if (protocolKey == null) return false;

                // Only the presence of the URL Protocol value is tested; the empty string that
                // Register writes counts as present, because GetValue returns it rather than null.
                using (protocolKey)
                {
                    // Check if URL Protocol value exists
                    if (protocolKey.GetValue("URL Protocol") == null) return false;

                    // Check if command key exists
                    RegistryKey? commandKey = null;
                    try
                    {
                        using (var classesKey = baseKey.OpenSubKey(basePath, false))
                        {
                            // The command key is found with the same hive-first, HKCR-second order
                            // instead of being opened below protocolKey.
                            commandKey = classesKey?.OpenSubKey($@"{ProtocolName}\shell\open\command");
                        }
                    }
                    catch
                    {
                        // Fall through to the HKCR lookup below
                    }

                    if (commandKey == null && !machineWide)
                    {
                        commandKey = Registry.ClassesRoot.OpenSubKey($@"{ProtocolName}\shell\open\command");
                    }

                    // A missing command key means a link would have nothing to launch, so it
                    // reports false.
                    if (commandKey == null) return false;

                    using (commandKey)
                    {
                        var commandValue = commandKey.GetValue("") as string;
                        // GetValue("") reads the key's default value; a non-string value makes the
                        // as cast yield null, and the check then fails.
                        return !string.IsNullOrEmpty(commandValue);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking URL protocol handler registration");
                // Any unexpected error is reported as not registered.
                return false;
            }
        }

        /// <summary>
        /// Registers the zmb:// URL protocol handler in the Windows Registry
        /// </summary>
        public bool Register()
        {
            return Register(false);
        }

        /// <summary>
        /// Registers the zmb:// URL protocol handler in a specific hive
        /// </summary>
        public bool Register(bool machineWide)
        {
            try
            {
                var baseKey = machineWide ? Registry.LocalMachine : Registry.CurrentUser;
                string basePath = machineWide ? @"SOFTWARE\Classes" : @"Software\Classes";

                _logger.LogInformation("Registering zmb:// URL protocol handler ({Registry})", machineWide ? "HKLM" : "HKCU");

                // Both paths are resolved before any key is touched, so a failure here leaves the
                // registry unchanged and reaches the outer handler.
                string executablePath = GetExecutablePath();
                string iconPath = GetIconPath();

                try
                {
                    // The key is first opened for writing, and CreateSubKey is the fallback for a
                    // missing classes key; lacking rights to the machine-wide hive throws here and
                    // ends in the inner catch.
                    using var baseRegKey = baseKey.OpenSubKey(basePath, true) 
                        ?? baseKey.CreateSubKey(basePath, true);

                    if (baseRegKey == null) 
                    {
                        _logger.LogError("Failed to create/open {Registry}\\{Path}", machineWide ? "HKLM" : "HKCU", basePath);
                        return false;
                    }

                    // CreateSubKey opens the scheme key when it already exists, so registering
                    // again overwrites the values below in place.
                    using var protocolKey = baseRegKey.CreateSubKey(ProtocolName, true);
                    if (protocolKey == null) 
                    {
                        _logger.LogError("Failed to create registry key for protocol");
                        return false;
                    }

                    // Set protocol description
                    protocolKey.SetValue("", $"URL:{ProtocolDescription}");
                    // The empty URL Protocol value is the marker that makes the shell treat the
                    // key as a link scheme, and IsRegistered tests for it.
                    protocolKey.SetValue("URL Protocol", "");

                    // Set default icon
                    using (var iconKey = protocolKey.CreateSubKey("DefaultIcon"))
                    {
                        // The ,0 suffix selects the first icon in the file; a null DefaultIcon key
                        // only skips the icon, and registration continues.
                        iconKey?.SetValue("", $"{iconPath},0");

                        // Set command
                        using (var shellKey = protocolKey.CreateSubKey("shell"))
                        {
                            if (shellKey == null) 
                            {
                                _logger.LogError("Failed to create shell subkey");
                                return false;
                            }
                            
                            // Makes open the default verb, so activating a link runs the command
                            // under shell\open.
                            shellKey.SetValue("", "open");
                            using (var openKey = shellKey.CreateSubKey("open"))
                            {
                                if (openKey == null) 
                                {
                                    _logger.LogError("Failed to create shell\\open subkey");
                                    return false;
                                }
                                
                                openKey.SetValue("", "Open with Welvaren");
                                using (var commandKey = openKey.CreateSubKey("command"))
                                {
                                    if (commandKey == null) 
                                    {
                                        _logger.LogError("Failed to create shell\\open\\command subkey");
                                        return false;
                                    }
                                    
                                    // For example, an executable at C:\Program Files\App\app.exe
                                    // gives "C:\Program Files\App\app.exe" "%1"; the quotes keep
                                    // the path with spaces and the link each as one argument, and
                                    // the shell puts the link in place of %1.
                                    string? entryAssemblyPath = System.Reflection.Assembly.GetEntryAssembly()?.Location;
                                    bool hostedByRuntime = string.Equals(Path.GetFileNameWithoutExtension(executablePath), "dotnet", StringComparison.OrdinalIgnoreCase)
                                        && !string.IsNullOrEmpty(entryAssemblyPath);
                                    string commandValue = hostedByRuntime
                                        ? $"\"{executablePath}\" \"{entryAssemblyPath}\" \"%1\""
                                        : $"\"{executablePath}\" \"%1\"";
                                    commandKey.SetValue("", commandValue);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception when creating protocol key");
                    // Returning here skips the shell refresh; keys written before the failure stay
                    // in place.
                    return false;
                }

                // Final verification
                if (!IsRegistered())
                {
                   // Verification uses IsRegistered(), which checks both hives, and a failure is
                   // only logged; the method still returns true.
                   _logger.LogWarning("Registration verification failed - keys may not have been written correctly");
                }

                // Reached only when the write block finished without returning early or throwing.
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

        /// <summary>
        /// Unregisters the zmb:// URL protocol handler from the Windows Registry
        /// </summary>
        public bool Unregister()
        {
            // This overload touches only the per-user hive and the HKCR view.
            return Unregister(false);
        }

        /// <summary>
        /// Unregisters the zmb:// URL protocol handler from a specific hive
        /// </summary>
        public bool Unregister(bool machineWide)
        {
            try
            {
                var baseKey = machineWide ? Registry.LocalMachine : Registry.CurrentUser;
                string basePath = machineWide ? @"SOFTWARE\Classes" : @"Software\Classes";

                _logger.LogInformation("Unregistering zmb:// URL protocol handler ({Registry})", machineWide ? "HKLM" : "HKCU");

                // Delete the protocol key
                try
                {
                    using (var baseRegKey = baseKey.OpenSubKey(basePath, true))
                    {
                        // Passing false makes a missing scheme key a no-op, and a missing classes
                        // key leaves baseRegKey null, so nothing is deleted.
                        baseRegKey?.DeleteSubKeyTree(ProtocolName, false);
                    }
                }
                catch (ArgumentException)
                {
                    // Key doesn't exist, ignore
                }
                catch (UnauthorizedAccessException)
                {
                    // Denied access returns false before the HKCR cleanup and the shell refresh
                    // run.
                    _logger.LogWarning("Access denied when unregistering protocol handler. Admin privileges may be required.");
                    return false;
                }
                catch (System.Security.SecurityException)
                {
                    _logger.LogWarning("Access denied when unregistering protocol handler. Admin privileges may be required.");
                    return false;
                }
                catch (Exception ex)
                {
                    // Other deletion errors are only logged, and the method still goes on to
                    // report success.
                    _logger.LogWarning(ex, "Error deleting protocol key from {Registry}", machineWide ? "HKLM" : "HKCU");
                }

                if (!machineWide)
                {
                    // Also try to delete the key from HKCR. It is skipped while an HKLM copy
                    // exists, so a per-user unregister never removes the machine-wide entry.
                    try 
                    {
                       using var machineKey = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Classes\{ProtocolName}");
                       if (machineKey == null)
                           Registry.ClassesRoot.DeleteSubKeyTree(ProtocolName, false);
                    }
                    catch (ArgumentException) { }
                    catch (Exception ex)
                    {
                        // Errors here are logged at debug level and never change the result.
                        _logger.LogDebug(ex, "Error deleting protocol key from HKCR (may not exist)");
                    }
                }

                // The shell is notified even when nothing was deleted.
                RefreshShell();

                _logger.LogInformation("URL protocol handler unregistered successfully");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error unregistering URL protocol handler");
                return false;
            }
        }

        /// <summary>
        /// Refreshes Windows shell so protocol handler changes take effect
        /// </summary>
        private void RefreshShell()
        {
            try
            {
                // Both item pointers are zero because the notification names no specific item; a
                // failure is only logged, so no Register or Unregister result depends on it.
                SHChangeNotify(0x08000000, 0x0000 | 0x1000, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error refreshing shell");
            }
        }
    }
}
