/*
 * Writes, checks and deletes the Windows shell registration that makes the running executable the
 * opener of .zmb files, under either the current user's or the machine's Software\Classes hive.
 * Register first writes the extension key, whose default value names the file type key. It then
 * writes that file type key with its icon and shell\open\command, re-checks both hives with
 * IsRegistered, and notifies the shell. Unregister deletes both keys from the chosen hive and, for
 * per-user removal, also from the merged classes root. The executable and icon paths are read from
 * the current process on each call.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace PelleZa.Services;

/// <summary>
/// Service for managing .zmb file association registration.
/// Registers the application to handle .zmb files.
/// </summary>
public class FileAssociationService
{
    private readonly ILogger<FileAssociationService> _logger;
    /// <summary>
    /// Key name under Classes; its default value names the file type key that holds the icon and
    /// open command.
    /// </summary>
    private const string FileExtension = ".zmb";
    /// <summary>
    /// Name of the file type key that Register creates and points the extension at; IsRegistered
    /// also accepts three other names here.
    /// </summary>
    private const string FileTypeName = "Welvaren.1.0";
    private const string FileTypeDescription = "Welvaren";

    /// <summary>
    /// Shell change notification, used only by RefreshShell after registry edits so Explorer
    /// re-reads associations and icons.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    public FileAssociationService(ILogger<FileAssociationService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Gets the full path to the current executable
    /// </summary>
    public string GetExecutablePath()
    {
        try
        {
            // Tries the main module's file name, then the process path, then the application's
            // base directory, taking the first that is not null.
            var exePath = Process.GetCurrentProcess().MainModule?.FileName 
                         ?? System.Environment.ProcessPath 
                         ?? AppContext.BaseDirectory;
            
            if (string.IsNullOrEmpty(exePath) || Directory.Exists(exePath))
            {
                throw new InvalidOperationException("Could not determine executable path");
            }

            // Normalised to an absolute path, since the result is written into the registry's
            // command and icon values.
            return Path.GetFullPath(exePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting executable path");
            // Rethrows after logging, so callers such as Register fall into their own catch and
            // return false.
            throw;
        }
    }

    /// <summary>
    /// Gets the path to the Welvaren.ico file for use as the file type icon
    /// Falls back to the executable path if icon is not found
    /// </summary>
    public string GetIconPath()
    {
        try
        {
            // Looks for the icon beside the executable first, then one directory up; if neither
            // exists, the executable path is returned instead.
            var exeDir = Path.GetDirectoryName(GetExecutablePath()) ?? string.Empty;
            var iconPath = Path.Combine(exeDir, "Welvaren.ico");
            
            if (!File.Exists(iconPath))
            {
                // Try parent directory
                var parentDir = Directory.GetParent(exeDir)?.FullName;
                if (parentDir != null)
                {
                    var parentIconPath = Path.Combine(parentDir, "Welvaren.ico");
                    if (File.Exists(parentIconPath))
                    {
                        return parentIconPath;
                    }
                }
            }
            
            return File.Exists(iconPath) ? iconPath : GetExecutablePath();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error getting icon path, using executable path");
            // Any failure falls back to the executable itself as the icon source;
            // GetExecutablePath can throw again here, and that exception reaches the caller.
            return GetExecutablePath();
        }
    }

    /// <summary>
    /// Checks if the .zmb file extension is currently registered to this application
    /// </summary>
    /// <returns>True if registered to this application, false otherwise</returns>
    public bool IsRegistered()
    {
        // True if either hive holds a complete registration; the per-user check also consults the
        // merged classes root, so it may already see a machine-wide entry.
        return IsRegistered(false) || IsRegistered(true);
    }

    /// <summary>
    /// Checks if the .zmb file extension is registered in HKLM or HKCU
    /// </summary>
    /// <param name="machineWide">True to check HKLM, false to check HKCU</param>
    /// <returns>True if registered to this application, false otherwise</returns>
    public bool IsRegistered(bool machineWide)
    {
        try
        {
            // Reads the extension's default value and requires it to be one of four accepted type
            // names. Then requires that type's shell\open\command default value to be non-empty;
            // any missing key or read error gives false.
            var baseKey = machineWide ? Registry.LocalMachine : Registry.CurrentUser;
            // The two paths differ only in letter case; registry key names are case-insensitive.
            var classesPath = machineWide ? @"SOFTWARE\Classes" : @"Software\Classes";
            RegistryKey? extensionKey = null;
            
            // Open failures here are swallowed so the classes-root fallback below still gets a
            // chance.
            try
            {
                using (var classesKey = baseKey.OpenSubKey(classesPath, false))
                {
                    extensionKey = classesKey?.OpenSubKey(FileExtension);
                }
            }
            catch
            {
            }
            
            // Also check HKEY_CLASSES_ROOT if not machine-wide
            if (extensionKey == null && !machineWide)
            {
                // For the per-user check, the merged classes root view is consulted when the user
                // hive has no extension key.
                extensionKey = Registry.ClassesRoot.OpenSubKey(FileExtension);
            }
            
            if (extensionKey == null)
            {
                return false;
            }

            using (extensionKey)
            {
                var fileType = extensionKey.GetValue("") as string;
                // Only one of the four accepted names passes; a value naming another program's
                // type, or no default value at all, returns false.
                if (fileType != FileTypeName && fileType != FileTypeDescription && 
                    fileType != "WelvarenProfile" && fileType != "WelvarenProfile.1.0")
                {
                    return false;
                }

                // Verify file type key exists
                var fileTypeKeyName = fileType ?? FileTypeName;
                RegistryKey? fileTypeKey = null;
                try
                {
                    using (var classesKey = baseKey.OpenSubKey(classesPath, false))
                    {
                        // The command key is looked up under whichever accepted name the extension
                        // points to, not only the name Register writes.
                        fileTypeKey = classesKey?.OpenSubKey($@"{fileTypeKeyName}\shell\open\command");
                    }
                }
                catch
                {
                }
                
                if (fileTypeKey == null && !machineWide)
                {
                    fileTypeKey = Registry.ClassesRoot.OpenSubKey($@"{fileTypeKeyName}\shell\open\command");
                }
                
                if (fileTypeKey == null)
                {
                    return false;
                }

                using (fileTypeKey)
                {
                    var command = fileTypeKey.GetValue("") as string;
                    // Only the presence of a command is checked; its executable path is not
                    // compared with the current one.
                    return !string.IsNullOrEmpty(command);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking file association registration");
            return false;
        }
    }

    /// <summary>
    /// Registers the .zmb file extension (per-user HKCU).
    /// </summary>
    public bool Register()
    {
        return Register(machineWide: false);
    }

    /// <summary>
    /// Registers the .zmb file extension
    /// </summary>
    /// <param name="machineWide">True to register in HKLM (requires admin), false for HKCU (per-user)</param>
    /// <returns>True if successful, false otherwise</returns>
    public bool Register(bool machineWide)
    {
        try
        {
            var baseKey = machineWide ? Registry.LocalMachine : Registry.CurrentUser;
            var classesPath = machineWide ? @"SOFTWARE\Classes" : @"Software\Classes";

            _logger.LogInformation("Registering .zmb file association ({Registry})", 
                machineWide ? "HKLM" : "HKCU");

            // Get executable path
            var exePath = GetExecutablePath();
            var iconPath = GetIconPath();

            // Create file extension key
            RegistryKey? classesKey = null;
            RegistryKey? extensionKey = null;
            
            try
            {
                // Opened writable, and created if it cannot be opened, so the extension key always
                // has a parent to go under.
                classesKey = baseKey.OpenSubKey(classesPath, true);
                if (classesKey == null)
                {
                    classesKey = baseKey.CreateSubKey(classesPath, true);
                }
                
                if (classesKey == null)
                {
                    _logger.LogError("Failed to create/open {Registry}\\{Path}", 
                        machineWide ? "HKLM" : "HKCU", classesPath);
                    return false;
                }
                
                // CreateSubKey also opens an existing key, so registering again overwrites the
                // values in place.
                extensionKey = classesKey.CreateSubKey(FileExtension, true);
                
                if (extensionKey == null)
                {
                    _logger.LogError("Failed to create registry key for extension");
                    return false;
                }
                
                // This default value links the extension to the file type key written in the
                // second phase; the two must match for IsRegistered to reach the command.
                extensionKey.SetValue("", FileTypeName);
                extensionKey.SetValue("Content Type", "application/json");
                extensionKey.SetValue("PerceivedType", "document");

                // Set icon for extension
                using (var iconKey = extensionKey.CreateSubKey("DefaultIcon"))
                {
                    // The ",0" suffix selects the first icon resource in the given file.
                    iconKey?.SetValue("", $"{iconPath},0");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception when creating extension key");
                return false;
            }
            finally
            {
                // Runs on every path out of the block, including the early returns, so both
                // handles are released.
                extensionKey?.Dispose();
                classesKey?.Dispose();
            }

            // Create file type key
            RegistryKey? classesKey2 = null;
            RegistryKey? fileTypeKey = null;
            
            try
            {
                // Same open-or-create step as the first phase, on a fresh handle, because the
                // first one was disposed in its finally.
                classesKey2 = baseKey.OpenSubKey(classesPath, true);
                if (classesKey2 == null)
                {
                    classesKey2 = baseKey.CreateSubKey(classesPath, true);
                }
                
                if (classesKey2 == null)
                {
                    _logger.LogError("Failed to create/open {Registry}\\{Path} for file type", 
                        machineWide ? "HKLM" : "HKCU", classesPath);
                    return false;
                }
                
                fileTypeKey = classesKey2.CreateSubKey(FileTypeName, true);
                
                if (fileTypeKey == null)
                {
                    _logger.LogError("Failed to create registry key for file type");
                    return false;
                }
                
                // The default and FriendlyTypeName values both hold the description text shown for
                // the type.
                fileTypeKey.SetValue("", FileTypeDescription);
                fileTypeKey.SetValue("FriendlyTypeName", FileTypeDescription);

                // Set icon for file type
                using (var iconKey = fileTypeKey.CreateSubKey("DefaultIcon"))
                {
                    iconKey?.SetValue("", $"{iconPath},0");
                }

                // Create shell\open\command key
                using (var shellKey = fileTypeKey.CreateSubKey("shell"))
                {
                    if (shellKey == null)
                    {
                        _logger.LogError("Failed to create shell subkey");
                        return false;
                    }
                    
                    // Setting the shell key's default to "open" makes that verb the default action
                    // when a file is opened from the shell.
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
                            
                            // Command to open Welvaren with the .zmb file
                            string? entryAssemblyPath = System.Reflection.Assembly.GetEntryAssembly()?.Location;
                            bool hostedByRuntime = string.Equals(Path.GetFileNameWithoutExtension(exePath), "dotnet", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrEmpty(entryAssemblyPath);
                            var command = hostedByRuntime
                                ? $"\"{exePath}\" \"{entryAssemblyPath}\" \"%1\""
                                : $"\"{exePath}\" \"%1\"";
                            commandKey.SetValue("", command);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception when creating file type key");
                return false;
            }
            finally
            {
                fileTypeKey?.Dispose();
                classesKey2?.Dispose();
            }

            // Verify registration
            if (!IsRegistered())
            {
                _logger.LogWarning("Registration verification failed - keys may not have been written correctly");
            }

            // Refresh shell
            RefreshShell();

            _logger.LogInformation("File association registered successfully ({Registry})", 
                machineWide ? "HKLM" : "HKCU");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error registering file association");
            return false;
        }
    }

    /// <summary>
    /// Unregisters the .zmb file extension (per-user HKCU).
    /// </summary>
    public bool Unregister()
    {
        return Unregister(machineWide: false);
    }

    /// <summary>
    /// Unregisters the .zmb file extension
    /// </summary>
    /// <param name="machineWide">True to unregister from HKLM, false for HKCU (per-user)</param>
    /// <returns>True if successful, false otherwise</returns>
    public bool Unregister(bool machineWide)
    {
        try
        {
            var baseKey = machineWide ? Registry.LocalMachine : Registry.CurrentUser;
            var classesPath = machineWide ? @"SOFTWARE\Classes" : @"Software\Classes";

            _logger.LogInformation("Unregistering .zmb file association ({Registry})", 
                machineWide ? "HKLM" : "HKCU");

            // Delete extension key
            try
            {
                // With false as the second argument, a missing key is skipped rather than treated
                // as an error, so unregistering twice succeeds.
                using (var classesKey = baseKey.OpenSubKey(classesPath, true))
                {
                    if (classesKey != null)
                    {
                        classesKey.DeleteSubKeyTree(FileExtension, false);
                    }
                }
            }
            catch (ArgumentException)
            {
                // Key doesn't exist - that's fine
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied returns false at once, before the file type key is attempted.
                _logger.LogWarning("Access denied when unregistering file association. Admin privileges may be required.");
                return false;
            }
            catch (System.Security.SecurityException)
            {
                _logger.LogWarning("Access denied when unregistering file association. Admin privileges may be required.");
                return false;
            }
            catch (Exception ex)
            {
                // Other errors are only logged, and the method goes on to delete the file type
                // key.
                _logger.LogWarning(ex, "Error deleting extension key from {Registry}", 
                    machineWide ? "HKLM" : "HKCU");
            }

            // Delete file type key
            try
            {
                using (var classesKey = baseKey.OpenSubKey(classesPath, true))
                {
                    if (classesKey != null)
                    {
                        classesKey.DeleteSubKeyTree(FileTypeName, false);
                    }
                }
            }
            catch (ArgumentException)
            {
                // Key doesn't exist - that's fine
            }
            catch (UnauthorizedAccessException)
            {
                _logger.LogWarning("Access denied when unregistering file association. Admin privileges may be required.");
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error deleting file type key from {Registry}", 
                    machineWide ? "HKLM" : "HKCU");
            }

            // Also delete from HKEY_CLASSES_ROOT if accessible (only for HKCU)
            if (!machineWide)
            {
                // For per-user removal, the merged classes root is cleared too, since
                // IsRegistered(false) falls back to it; errors here are logged at debug level
                // only.
                try
                {
                    Registry.ClassesRoot.DeleteSubKeyTree(FileExtension, false);
                }
                catch (ArgumentException)
                {
                    // Key doesn't exist - that's fine
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Error deleting extension key from HKCR (may not exist)");
                }

                try
                {
                    Registry.ClassesRoot.DeleteSubKeyTree(FileTypeName, false);
                }
                catch (ArgumentException)
                {
                    // Key doesn't exist - that's fine
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Error deleting file type key from HKCR (may not exist)");
                }
            }

            // Refresh shell
            RefreshShell();

            // Reached even when the deletions above only logged warnings; only access denial or an
            // outer exception gives false.
            _logger.LogInformation("File association unregistered successfully");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error unregistering file association");
            return false;
        }
    }

    /// <summary>
    /// Refreshes the Windows shell to update file association icons
    /// </summary>
    private void RefreshShell()
    {
        try
        {
            // Notify the shell of association changes
            const uint SHCNE_ASSOCCHANGED = 0x08000000;
            const uint SHCNF_FLUSH = 0x1000;

            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);
        }
        catch (Exception ex)
        {
            // A failed notification is only logged, since the registry changes are already made by
            // this point.
            _logger.LogWarning(ex, "Error refreshing shell");
        }
    }
}
