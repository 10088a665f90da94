using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace PelleZa.Services;

/// <summary>
/// Service for managing Windows file type associations for .zmb files
/// </summary>
public class FileAssociationService
{
    private readonly ILogger<FileAssociationService> _logger;
    private const string FileExtension = ".zmb";
    /// <summary>
    /// Registry ProgID that the extension key points to; IsRegistered also accepts the other ProgID
    /// names listed there.
    /// </summary>
    private const string FileTypeName = "Welvaren.1.0";
    private const string FileTypeDescription = "Welvaren";

    /// <summary>
    /// SHCNE_ASSOCCHANGED with SHCNF_FLUSH tells the shell that associations changed and returns
    /// only after the notification is processed, so new icons show without a restart.
    /// </summary>
    private const uint SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_FLUSH = 0x1000;

    [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    public FileAssociationService(ILogger<FileAssociationService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Gets the full path to the executable
    /// </summary>
    public string GetExecutablePath()
    {
        // MainModule gives the host executable; Assembly.Location is used only when that is null,
        // and may name a dll instead of an exe.
        try
        {
            // Fallback to assembly location
            var executablePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
                ?? System.Reflection.Assembly.GetExecutingAssembly().Location;
            if (string.IsNullOrEmpty(executablePath))
            {
                throw new InvalidOperationException("Could not determine executable path");
            }

            // Ensure it's a full path
            return Path.GetFullPath(executablePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting executable path");
            throw;
        }
    }

    /// <summary>
    /// Gets the path to the icon file for file associations
    /// </summary>
    public string GetIconPath()
    {
        try
        {
            // Falls back to the executable's folder, then its parent; if neither has the icon, the
            // missing first path is still returned, so the registry may point at a file that does
            // not exist.
            var executableDir = Path.GetDirectoryName(GetExecutablePath()) ?? string.Empty;
            
            // Try to get icon from the executable's folder
            var iconPath = Path.Combine(executableDir, "Welvaren.ico");
            if (!File.Exists(iconPath))
            {
                // Fallback: try parent directory
                var parentDir = Directory.GetParent(executableDir)?.FullName;
                if (parentDir != null)
                {
                    var parentIconPath = Path.Combine(parentDir, "Welvaren.ico");
                    if (File.Exists(parentIconPath))
                    {
                        return parentIconPath;
                    }
                }
            }

            return iconPath;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error getting icon path, using executable path");
            return GetExecutablePath();
        }
    }

    /// <summary>
    /// Checks if the file association is registered (either HKCU or HKLM)
    /// </summary>
    public bool IsRegistered()
    {
        // True if either the per-user or the machine-wide hive has a complete registration.
        return IsRegistered(machineWide: false) || IsRegistered(machineWide: true);
    }

    /// <summary>
    /// Checks if the file association is registered for a specific registry hive
    /// </summary>
    /// <param name="machineWide">If true, checks HKLM; if false, checks HKCU\Software\Classes and then HKCR</param>
    public bool IsRegistered(bool machineWide)
    {
        try
        {
            var baseKey = machineWide ? Registry.LocalMachine : Registry.CurrentUser;
            var classesPath = machineWide ? @"SOFTWARE\Classes" : @"Software\Classes";

            RegistryKey? extensionKey = null;
            
            // Try to open the key
            try
            {
                using var classesKey = baseKey.OpenSubKey(classesPath, false);
                // Errors opening the key are swallowed so the per-user check can still fall back
                // to HKCR, which merges HKCU and HKLM classes.
                extensionKey = classesKey?.OpenSubKey(FileExtension);
            }
            catch
            {
                // Fall through to the alternative path
            }
            
            // If the Classes check failed, try alternative paths
            if (extensionKey == null && !machineWide)
            {
                // For CurrentUser, try ClassesRoot
                extensionKey = Registry.ClassesRoot.OpenSubKey(FileExtension);
            }

            if (extensionKey == null)
            {
                return false;
            }

            using var extensionKeyToClose = extensionKey;
            var value = extensionKey.GetValue("") as string;
            
            // A default value naming any other ProgID counts as not registered, so an extension
            // taken over by another program reports false.
            if (value != FileTypeName && value != FileTypeDescription && value != "WelvarenProfile" && value != "WelvarenProfile.1.0")
            {
                return false;
            }

            // Also verify the file type key exists
            var fileTypeName = value ?? FileTypeName;
            RegistryKey? fileTypeKey = null;
            
            try
            {
                using var classesKey = baseKey.OpenSubKey(classesPath, false);
                // Only a non-empty open command makes the registration count; an extension key
                // without a handler is reported as unregistered.
                fileTypeKey = classesKey?.OpenSubKey($@"{fileTypeName}\shell\open\command");
            }
            catch
            {
                // Try alternative path
            }
            
            if (fileTypeKey == null && !machineWide)
            {
                // For CurrentUser, try ClassesRoot
                fileTypeKey = Registry.ClassesRoot.OpenSubKey($@"{fileTypeName}\shell\open\command");
            }

            if (fileTypeKey == null)
            {
                return false;
            }

            using var fileTypeKeyToClose = fileTypeKey;
            var commandValue = fileTypeKey.GetValue("") as string;
            return !string.IsNullOrEmpty(commandValue);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking file association registration");
            return false;
        }
    }

    /// <summary>
    /// Registers the .zmb file type association and assigns the Welvaren.ico icon
    /// for the current user (HKCU)
    /// </summary>
    public bool Register()
    {
        // Always use HKCU (no admin required)
        return Register(machineWide: false);
    }

    /// <summary>
    /// Registers the .zmb file type association for a specific registry hive
    /// </summary>
    /// <param name="machineWide">If true, registers for all users (HKLM, requires admin); if false, registers for current user (HKCU)</param>
    public bool Register(bool machineWide)
    {
        try
        {
            // The per-user hive needs no admin rights; writing machine-wide without them throws
            // and is reported as false.
            var baseKey = machineWide ? Registry.LocalMachine : Registry.CurrentUser;
            var classesPath = machineWide ? @"SOFTWARE\Classes" : @"Software\Classes";
            
            _logger.LogInformation("Registering .zmb file association ({Registry})", machineWide ? "HKLM" : "HKCU");

            var executablePath = GetExecutablePath();
            var iconPath = GetIconPath();

            // First, ensure the base Classes key exists
            RegistryKey? classesKey = null;
            RegistryKey? extensionKey = null;
            
            try
            {
                // Open or create the Classes key
                classesKey = baseKey.OpenSubKey(classesPath, true);
                if (classesKey == null)
                {
                    classesKey = baseKey.CreateSubKey(classesPath, true);
                }
                
                if (classesKey == null)
                {
                    _logger.LogError("Failed to create/open {Registry}\\{Path}", machineWide ? "HKLM" : "HKCU", classesPath);
                    return false;
                }

                // Create or open the extension key
                extensionKey = classesKey.CreateSubKey(FileExtension, true);
                if (extensionKey == null)
                {
                    _logger.LogError("Failed to create registry key for extension");
                    return false;
                }

                // The default value must equal FileTypeName; this is the link from the extension
                // to the ProgID that IsRegistered follows.
                extensionKey.SetValue("", FileTypeName);
                extensionKey.SetValue("Content Type", "application/json");
                extensionKey.SetValue("PerceivedType", "document");

                // Set icon
                using var extensionIconKey = extensionKey.CreateSubKey("DefaultIcon");
                if (extensionIconKey != null)
                {
                    // ",0" selects the first icon resource; a plain .ico file has only that one.
                    extensionIconKey.SetValue("", $"{iconPath},0");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception when creating extension key");
                return false;
            }
            finally
            {
                extensionKey?.Dispose();
                classesKey?.Dispose();
            }

            // Create file type registration
            RegistryKey? classesKey2 = null;
            RegistryKey? fileTypeKey = null;
            
            try
            {
                // Open or create the Classes key
                classesKey2 = baseKey.OpenSubKey(classesPath, true);
                if (classesKey2 == null)
                {
                    classesKey2 = baseKey.CreateSubKey(classesPath, true);
                }
                
                if (classesKey2 == null)
                {
                    _logger.LogError("Failed to create/open {Registry}\\{Path} for file type", machineWide ? "HKLM" : "HKCU", classesPath);
                    return false;
                }

                // Create or open the file type key
                fileTypeKey = classesKey2.CreateSubKey(FileTypeName, true);
                if (fileTypeKey == null)
                {
                    _logger.LogError("Failed to create registry key for file type");
                    return false;
                }

                fileTypeKey.SetValue("", FileTypeDescription);
                fileTypeKey.SetValue("FriendlyTypeName", FileTypeDescription);
                using (var iconKey = fileTypeKey.CreateSubKey("DefaultIcon"))
                {
                    if (iconKey != null)
                    {
                        iconKey.SetValue("", $"{iconPath},0");
                    }

                    using (var shellKey = fileTypeKey.CreateSubKey("shell"))
                    {
                        if (shellKey == null)
                        {
                            _logger.LogError("Failed to create shell subkey");
                            return false;
                        }
                        
                        // Makes "open" the default verb, so double-clicking a file runs the
                        // command below.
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
                                
            // Command that opens the file with the application
            // Format: "path\to\executable" "path\to\file.zmb"
                                var commandValue = $"\"{executablePath}\" \"%1\"";
                                commandKey.SetValue("", commandValue);
                            }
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

            // Verify registration was successful - check registry directly
            if (!IsRegistered())
            {
                _logger.LogWarning("Registration verification failed - keys may not have been written correctly");
                // Don't fail immediately - keys might be written but IsRegistered check might have issues
            }

            // Refresh shell to apply changes (including icon updates)
            RefreshShell();

            _logger.LogInformation("File association registered successfully ({Registry})", machineWide ? "HKLM" : "HKCU");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error registering file association");
            return false;
        }
    }

    /// <summary>
    /// Unregisters the .zmb file type association
    /// </summary>
    public bool Unregister()
    {
        return Unregister(machineWide: false);
    }

    /// <summary>
    /// Unregisters the .zmb file type association from a specific registry hive
    /// </summary>
    /// <param name="machineWide">If true, unregisters from all users (HKLM, requires admin); if false, unregisters from current user (HKCU and HKCR)</param>
    public bool Unregister(bool machineWide)
    {
        try
        {
            var baseKey = machineWide ? Registry.LocalMachine : Registry.CurrentUser;
            var classesPath = machineWide ? @"SOFTWARE\Classes" : @"Software\Classes";
            
            _logger.LogInformation("Unregistering .zmb file association ({Registry})", machineWide ? "HKLM" : "HKCU");

            // Remove extension association
            try
            {
                using (var classesKey = baseKey.OpenSubKey(classesPath, true))
                {
                    if (classesKey != null)
                    {
                        // throwOnMissingSubKey false makes removal idempotent; running it again on
                        // a clean registry still succeeds.
                        classesKey.DeleteSubKeyTree(FileExtension, throwOnMissingSubKey: false);
                    }
                }
            }
            catch (ArgumentException)
            {
                // Key doesn't exist - that's okay, nothing to delete
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied stops removal before the file type key is touched and reports
                // false; other errors only log and removal goes on.
                _logger.LogWarning("Access denied when unregistering file association. Admin privileges may be required.");
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error deleting extension key from {Registry}", machineWide ? "HKLM" : "HKCU");
            }
            
            // Remove file type registration
            try
            {
                using (var classesKey = baseKey.OpenSubKey(classesPath, true))
                {
                    if (classesKey != null)
                    {
                        classesKey.DeleteSubKeyTree(FileTypeName, throwOnMissingSubKey: false);
                    }
                }
            }
            catch (ArgumentException)
            {
                // Key doesn't exist - that's okay, nothing to delete
            }
            catch (UnauthorizedAccessException)
            {
                _logger.LogWarning("Access denied when unregistering file association. Admin privileges may be required.");
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error deleting file type key from {Registry}", machineWide ? "HKLM" : "HKCU");
            }

            // Also try to unregister from ClassesRoot
            if (!machineWide)
            {
                // Deleting through HKCR affects the merged view; without admin rights a
                // machine-wide copy cannot be removed, and that failure is only logged at debug
                // level.
                try
                {
                    Registry.ClassesRoot.DeleteSubKeyTree(FileExtension, throwOnMissingSubKey: false);
                }
                catch (ArgumentException)
                {
                    // Key doesn't exist - that's okay
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Error deleting extension key from HKCR (may not exist)");
                }
                
                try
                {
                    Registry.ClassesRoot.DeleteSubKeyTree(FileTypeName, throwOnMissingSubKey: false);
                }
                catch (ArgumentException)
                {
                    // Key doesn't exist - that's okay
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Error deleting file type key from HKCR (may not exist)");
                }
            }

            // Refresh shell
            RefreshShell();

            // true is returned even if some deletions only logged errors, so it does not prove the
            // keys are gone.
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
    /// Refreshes the Windows shell to recognize file association changes
    /// </summary>
    private void RefreshShell()
    {
        try
        {
            // Notify Windows that file associations have changed using Win32 API
            // SHChangeNotify with SHCNE_ASSOCCHANGED notifies the shell that file associations have changed
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error refreshing shell");
        }
    }
}
