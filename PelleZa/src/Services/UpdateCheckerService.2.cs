/*
 * Checks a remote version endpoint against the running assembly's version, fetches a changelog,
 * and can open a download page or download, verify and launch an installer. CheckForUpdateAsync
 * must run first, because it stores the response that OpenDownloadPage and
 * DownloadAndScheduleUpdateAsync read; without it both return false straight away. The download
 * path writes to the temp folder, checks the file's SHA256 against the response, copies it into a
 * per-user Updates folder and starts it through ShellExecuteEx. Every public method logs its
 * failures and returns false or null instead of throwing, so callers only need to check the
 * result.
 */
using PelleZa.Data.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services
{
    /// <summary>
    /// Holds the latest check result in instance fields, so one instance has to be shared between
    /// the check and any later download or open call; the class uses no locking.
    /// </summary>
    public class UpdateCheckerService
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly SettingsService _settingsService;
        private readonly ILogger<UpdateCheckerService> _logger;
        /// <summary>
        /// Assigned from each deserialized response before it is validated; a response with an
        /// empty Version still replaces the previous value.
        /// </summary>
        private VersionResponse _latestVersionInfo;
        /// <summary>
        /// Null until a changelog fetch succeeds, then returned by every later GetChangelogAsync
        /// call without going back to the network.
        /// </summary>
        private string _changelog;
        /// <summary>
        /// Only written once both versions have been parsed; early returns leave the value from the
        /// previous check in place.
        /// </summary>
        private bool _isUpdateAvailable;
        private const string VersionApiUrl = "https://updates.example/api/app/version";
        private const string ChangelogApiUrl = "https://updates.example/api/app/changelog";

        public UpdateCheckerService(
            IHttpClientFactory httpClientFactory, 
            SettingsService settingsService,
            ILogger<UpdateCheckerService> logger)
        {
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Gets whether an update is available
        /// </summary>
        public bool IsUpdateAvailable => _isUpdateAvailable;

        /// <summary>
        /// Gets the latest version info
        /// </summary>
        public VersionResponse LatestVersionInfo => _latestVersionInfo;

        /// <summary>
        /// Gets the changelog content
        /// </summary>
        public string Changelog => _changelog;

        /// <summary>
        /// Checks for updates by fetching version info from the API
        /// </summary>
        public async Task<bool> CheckForUpdateAsync(int? steamAccountId = null)
        {
            // Every failure path ends in false, including network errors, bad JSON and settings
            // failures, so false means either no update or no answer.
            try
            {
                // Check if update checking is enabled
                var updateCheckEnabled = await _settingsService.GetOrCreateSettingAsync(
                    "CheckForUpdates", "true", 
                    "Enable automatic update checking", 
                    steamAccountId);

                // bool.TryParse ignores case, so "True" or "FALSE" parse; any other stored text
                // counts as disabled, and so does "false".
                if (!bool.TryParse(updateCheckEnabled, out bool enabled) || !enabled)
                {
                    _logger.LogDebug("Update checking is disabled");
                    return false;
                }

                _logger.LogInformation("Checking for updates...");

                // Each call builds a new client from the factory and sets its own timeout and
                // headers on it.
                var httpClient = _httpClientFactory.CreateClient();
                httpClient.Timeout = TimeSpan.FromSeconds(30);
                httpClient.DefaultRequestHeaders.Add("User-Agent", "PelleZa/1.0");
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

                _logger.LogDebug("Attempting to connect to: {Url}", VersionApiUrl);

                var response = await httpClient.GetAsync(VersionApiUrl);
                // A non-2xx status throws HttpRequestException here, which the first catch logs as
                // a warning before returning false.
                response.EnsureSuccessStatusCode();

                var jsonContent = await response.Content.ReadAsStringAsync();
                // Case-insensitive matching lets JSON keys such as "version" or "downloadUrl" bind
                // to the model's properties.
                _latestVersionInfo = JsonSerializer.Deserialize<VersionResponse>(jsonContent, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (_latestVersionInfo == null || string.IsNullOrEmpty(_latestVersionInfo.Version))
                {
                    _logger.LogWarning("Invalid version response from API");
                    return false;
                }

                // Compare versions
                var currentVersion = GetCurrentVersion();
                // ParseVersion returns null for text it cannot read, and that case is handled
                // below rather than being compared.
                var latestVersion = ParseVersion(_latestVersionInfo.Version);

                _logger.LogInformation("Version comparison - Current: {CurrentVersion} ({CurrentString}), Latest from API: {LatestVersionString}, Parsed Latest: {LatestVersion}", 
                    currentVersion, currentVersion.ToString(), _latestVersionInfo.Version, latestVersion?.ToString() ?? "null");

                if (latestVersion == null)
                {
                    _logger.LogWarning("Failed to parse latest version: {Version}", _latestVersionInfo.Version);
                    return false;
                }

                _isUpdateAvailable = latestVersion > currentVersion;

                if (_isUpdateAvailable)
                {
                    _logger.LogInformation("Update available: Current={CurrentVersion}, Latest={LatestVersion}", 
                        currentVersion, latestVersion);
                }
                else
                {
                    _logger.LogInformation("No update available. Current={CurrentVersion}, Latest={LatestVersion}, Comparison result: {IsGreater}", 
                        currentVersion, latestVersion, latestVersion > currentVersion);
                }

                return _isUpdateAvailable;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "Network error while checking for updates");
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking for updates");
                return false;
            }
        }

        /// <summary>
        /// Gets the changelog content
        /// </summary>
        public async Task<string> GetChangelogAsync()
        {
            // Only a successful fetch fills the cache, so after a failure the next call tries the
            // network again.
            if (_changelog != null)
            {
                return _changelog;
            }

            try
            {
                _logger.LogInformation("Fetching changelog...");

                var httpClient = _httpClientFactory.CreateClient();
                httpClient.Timeout = TimeSpan.FromSeconds(30);
                httpClient.DefaultRequestHeaders.Add("User-Agent", "PelleZa/1.0");

                var response = await httpClient.GetAsync(ChangelogApiUrl);
                response.EnsureSuccessStatusCode();

                // The body is kept as raw text with no parsing, so whatever format the server
                // sends is what callers receive.
                _changelog = await response.Content.ReadAsStringAsync();
                return _changelog;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "Network error while fetching changelog");
                // Null is not cached, so callers must handle a null result and may simply call
                // again later.
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching changelog");
                return null;
            }
        }

        /// <summary>
        /// Opens the download page in the default browser
        /// </summary>
        public bool OpenDownloadPage()
        {
            // Needs a successful CheckForUpdateAsync first; without it there is no URL to build
            // the page address from.
            if (_latestVersionInfo == null || string.IsNullOrEmpty(_latestVersionInfo.DownloadUrl))
            {
                _logger.LogError("No update information available");
                return false;
            }

            try
            {
                var uri = new Uri(_latestVersionInfo.DownloadUrl);
                var downloadPageUrl = $"{uri.Scheme}://{uri.Host}/download";

                _logger.LogInformation("Opening download page: {Url}", downloadPageUrl);

                // UseShellExecute lets the operating system open the URL in the default handler;
                // without it Process.Start would try to run the URL as an executable and throw.
                Process.Start(new ProcessStartInfo
                {
                    FileName = downloadPageUrl,
                    UseShellExecute = true
                });

                _logger.LogInformation("Download page opened in browser");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to open download page");
                return false;
            }
        }

        /// <summary>
        /// Downloads the update and launches its installer
        /// </summary>
        public async Task<bool> DownloadAndScheduleUpdateAsync()
        {
            // The same precondition as OpenDownloadPage applies: CheckForUpdateAsync must have
            // stored a response that has a DownloadUrl.
            if (_latestVersionInfo == null || string.IsNullOrEmpty(_latestVersionInfo.DownloadUrl))
            {
                _logger.LogError("No update information available");
                return false;
            }

            try
            {
                _logger.LogInformation("Downloading update from {Url}", _latestVersionInfo.DownloadUrl);

                // Get temp directory path and validate it exists
                var tempDir = Path.GetTempPath();
                if (!Directory.Exists(tempDir))
                {
                    _logger.LogError("Temp directory does not exist: {TempDir}", tempDir);
                    return false;
                }

                // The file name comes straight from the version response and is reused below for
                // the copy in the Updates folder.
                var tempPath = Path.Combine(tempDir, _latestVersionInfo.Filename);

                // Check available disk space (need at least 200MB for installer + overhead)
                var driveInfo = new DriveInfo(Path.GetPathRoot(tempDir));
                // 200 * 1024 * 1024 is 209,715,200 bytes; the product still fits in an int, and
                // the check runs against the drive that holds the temp folder.
                if (driveInfo.AvailableFreeSpace < 200 * 1024 * 1024)
                {
                    _logger.LogError("Insufficient disk space. Available: {Available} MB, Required: 200 MB", 
                        driveInfo.AvailableFreeSpace / (1024 * 1024));
                    return false;
                }

                // Try to delete existing file if it exists (may fail if locked, but we'll overwrite anyway)
                if (File.Exists(tempPath))
                {
                    // Opening with FileShare.None throws IOException when another process still
                    // holds the file, which sends the code to the delayed retry below instead of
                    // to the delete.
                    try
                    {
                        // Try to delete first
                        using var testStream = File.Open(tempPath, FileMode.Open, FileAccess.Read, FileShare.None);
                        testStream.Close();
                        File.Delete(tempPath);
                        _logger.LogInformation("Deleted existing temp file: {Path}", tempPath);
                    }
                    catch (IOException ioEx)
                    {
                        // File is locked, but we'll overwrite it anyway
                        _logger.LogWarning(ioEx, "Existing temp file is locked, will try to overwrite: {Path}", tempPath);
                        
                        // Wait a bit and try to delete again
                        await Task.Delay(500);
                        // A second failure is only logged, because FileMode.Create further down
                        // truncates the file if it can open it at all.
                        try
                        {
                            File.Delete(tempPath);
                            _logger.LogInformation("Successfully deleted locked temp file after delay: {Path}", tempPath);
                        }
                        catch
                        {
                            _logger.LogWarning("Could not delete existing temp file, will attempt to overwrite: {Path}", tempPath);
                        }
                    }
                    catch (Exception deleteEx)
                    {
                        // Other errors, such as access denied, are also only logged; if the file
                        // really cannot be written, the FileStream below throws and the outer
                        // catches handle it.
                        _logger.LogWarning(deleteEx, "Could not delete existing temp file, will overwrite: {Path}", tempPath);
                    }
                }

                // Create HTTP client for download
                var httpClient = _httpClientFactory.CreateClient();
                // GetAsync waits for the whole body to be read into memory by default, so this
                // timeout has to cover the entire download and not just the headers.
                httpClient.Timeout = TimeSpan.FromMinutes(15); // Much longer timeout for large files
                httpClient.DefaultRequestHeaders.Add("User-Agent", "PelleZa/1.0");

                _logger.LogInformation("Starting download of {Filename}", _latestVersionInfo.Filename);

                // Any failure from here on, network or HTTP status, reaches the
                // HttpRequestException catch at the end of the method and returns false.
                var response = await httpClient.GetAsync(_latestVersionInfo.DownloadUrl);
                response.EnsureSuccessStatusCode();

                // Null when the server sends no Content-Length header; the log line then shows 0
                // and the size comparison below is skipped.
                var contentLength = response.Content.Headers.ContentLength;
                _logger.LogInformation("Download started. Content length: {Length} bytes", contentLength ?? 0);

                // FileMode.Create replaces any leftover file, and the using block closes the
                // stream before FileInfo and the hash read the file again.
                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, useAsync: true))
                {
                    await response.Content.CopyToAsync(fileStream);
                    await fileStream.FlushAsync();
                }

                // FileInfo is created after the stream is disposed, so Length reflects the bytes
                // actually written to disk.
                var fileInfo = new FileInfo(tempPath);
                
                // Validate file was downloaded
                if (fileInfo.Length == 0)
                {
                    _logger.LogError("Downloaded file is empty: {Path}", tempPath);
                    try { File.Delete(tempPath); } catch { }
                    return false;
                }

                // Validate file size matches expected (if Content-Length was provided)
                if (contentLength.HasValue && fileInfo.Length != contentLength.Value)
                {
                    _logger.LogWarning("Downloaded file size mismatch. Expected: {Expected} bytes, Got: {Actual} bytes", 
                        contentLength.Value, fileInfo.Length);
                }

                _logger.LogInformation("Downloaded update to {Path} ({Size} bytes)", tempPath, fileInfo.Length);

                // Verify SHA256 hash
                _logger.LogInformation("Verifying SHA256 hash...");
                // The hash is computed from the file on disk, not from the HTTP stream, so it
                // covers exactly what was written.
                var computedHash = await ComputeSha256HashAsync(tempPath);
                // The comparison ignores case, so an uppercase hex digest from the server also
                // matches; a null or missing Sha256 in the response never matches and ends the
                // method with false.
                if (!string.Equals(computedHash, _latestVersionInfo.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogError("SHA256 hash mismatch. Expected: {Expected}, Got: {Actual}", 
                        _latestVersionInfo.Sha256, computedHash);
                    
                    // Delete the corrupted file
                    try
                    {
                        File.Delete(tempPath);
                        _logger.LogInformation("Deleted corrupted installer file");
                    }
                    catch (Exception deleteEx)
                    {
                        _logger.LogWarning(deleteEx, "Could not delete corrupted installer file");
                    }
                    
                    return false;
                }

                _logger.LogInformation("SHA256 hash verified successfully");

                // Copy installer to a trusted location (AppData\Local\MineVo\PelleZa\Updates\)
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Resolves to a per-user folder under LocalApplicationData; CreateDirectory below
                // does nothing if the folder already exists.
                var appFolder = Path.Combine(localAppData, "MineVo", "PelleZa");
                var updatesFolder = Path.Combine(appFolder, "Updates");
                
                // Ensure the updates folder exists
                Directory.CreateDirectory(updatesFolder);
                
                // Uses the same file name as the temp copy, so a second update with the same name
                // replaces the earlier installer.
                var trustedInstallerPath = Path.Combine(updatesFolder, _latestVersionInfo.Filename);
                
                // If file already exists in trusted location, try to delete it first
                if (File.Exists(trustedInstallerPath))
                {
                    try
                    {
                        File.Delete(trustedInstallerPath);
                        _logger.LogInformation("Deleted existing installer in AppData: {Path}", trustedInstallerPath);
                    }
                    catch (Exception deleteEx)
                    {
                        _logger.LogWarning(deleteEx, "Could not delete existing installer in AppData, will overwrite: {Path}", trustedInstallerPath);
                    }
                }
                
                _logger.LogInformation("Copying installer to trusted location: {Path}", trustedInstallerPath);
                // overwrite: true still replaces the target even when the delete above failed,
                // unless the target is locked, in which case IOException goes to the outer catch.
                File.Copy(tempPath, trustedInstallerPath, overwrite: true);
                
                // Verify the copy was successful
                var trustedFileInfo = new FileInfo(trustedInstallerPath);
                // A copy that is missing or empty is removed and reported as failure, so an empty
                // file is never launched.
                if (!File.Exists(trustedInstallerPath) || trustedFileInfo.Length == 0)
                {
                    _logger.LogError("Failed to copy installer to trusted location or file is empty");
                    try { File.Delete(trustedInstallerPath); } catch { }
                    return false;
                }
                
                // Compares with the temp file's length, which the hash already confirmed, so an
                // equal length is taken to mean a complete copy.
                if (trustedFileInfo.Length != fileInfo.Length)
                {
                    _logger.LogError("Copied installer size mismatch. Original: {Original} bytes, Copy: {Copy} bytes", 
                        fileInfo.Length, trustedFileInfo.Length);
                    try { File.Delete(trustedInstallerPath); } catch { }
                    return false;
                }
                
                _logger.LogInformation("Installer copied to trusted location: {Path} ({Size} bytes)", 
                    trustedInstallerPath, trustedFileInfo.Length);

                // Delete the temp file (we're using the trusted location now)
                try
                {
                    // From here on only the copy in the Updates folder is used, so failing to
                    // delete the temp file is only logged.
                    File.Delete(tempPath);
                    _logger.LogDebug("Deleted temp installer file: {Path}", tempPath);
                }
                catch (Exception deleteEx)
                {
                    _logger.LogWarning(deleteEx, "Could not delete temp installer file: {Path}", tempPath);
                    // Continue anyway - the trusted copy is what we'll use
                }

                // Launch the installer
                try
                {
                    // The installer runs with the Updates folder as its working directory, and the
                    // launch follows the successful hash and copy checks above.
                    _logger.LogInformation("Launching installer from trusted location: {Path}", trustedInstallerPath);
                    
                    // Use ShellExecuteEx to start the installer as a separate process
                    // The /SKIPAPPCHECK=1 parameter is passed to the installer
                    var sei = new SHELLEXECUTEINFO
                    {
                        cbSize = Marshal.SizeOf(typeof(SHELLEXECUTEINFO)),
                        fMask = SEE_MASK_NOCLOSEPROCESS | SEE_MASK_NOASYNC, // Get process handle and wait for the launch to finish
                        hwnd = IntPtr.Zero,
                        lpVerb = "open",
                        lpFile = trustedInstallerPath, // Use trusted location
                        lpParameters = "/SKIPAPPCHECK=1",
                        lpDirectory = updatesFolder, // Use the trusted folder as working directory
                        nShow = SW_SHOW, // Show the window
                        hInstApp = IntPtr.Zero
                    };

                    // Because the import sets SetLastError, GetLastWin32Error returns the code
                    // ShellExecuteEx left, as long as no other native call runs in between.
                    if (!ShellExecuteEx(ref sei))
                    {
                        var errorCode = Marshal.GetLastWin32Error();
                        _logger.LogError("Failed to launch installer via ShellExecuteEx. Error code: {ErrorCode}", errorCode);
                        return false;
                    }

                    // Store the process ID of the launched installer
                    uint processId = 0;
                    // The shell can report success without giving a process handle, so a zero
                    // handle is allowed and the process ID simply stays 0 in the log.
                    if (sei.hProcess != IntPtr.Zero)
                    {
                        // Use Windows API to get the process ID from the handle
                        processId = GetProcessId(sei.hProcess);
                        
                        try
                        {
                            // Check that the process exists
                            using var checkProcess = Process.GetProcessById((int)processId);
                            // Reading HasExited only checks whether the ID resolves to a process;
                            // an exception from this check, or from GetProcessById, is ignored
                            // because the ID is used only for logging.
                            _ = checkProcess.HasExited;
                        }
                        catch (Exception)
                        {
                            // Process might have already exited or handle is invalid - that's fine
                        }
                    }

                    // The handle is logged before it is closed below, so the logged value is still
                    // the live handle.
                    _logger.LogInformation("Installer launched via ShellExecuteEx (Process ID: {ProcessId}, Handle: {Handle})", 
                        processId, sei.hProcess);

                    if (sei.hProcess != IntPtr.Zero)
                    {
                        // With SEE_MASK_NOCLOSEPROCESS the caller owns this handle, so it is
                        // closed here; the installer keeps running after the handle is closed.
                        CloseHandle(sei.hProcess);
                    }
                    
                    // Give the installer a moment to start before we might shut down
                    await Task.Delay(1000);
                    
                    // True means the installer process was started, not that the update was
                    // installed.
                    _logger.LogInformation("Update installer launched successfully from trusted location (detached from parent).");
                    return true;
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // Logs the native code together with the installer path, so the log shows
                    // which file the launch failed on.
                    _logger.LogError(ex, "Failed to launch installer. Error code: {ErrorCode}, Message: {Message}. File: {Path}", 
                        ex.NativeErrorCode, ex.Message, trustedInstallerPath);
                    
                    // Check if it's an access denied or file corruption error
                    if (ex.NativeErrorCode == 193) // ERROR_BAD_EXE_FORMAT
                    {
                        _logger.LogError("The installer file may be corrupted or for a different architecture. File size: {Size} bytes, Path: {Path}", 
                            trustedFileInfo.Length, trustedInstallerPath);
                    }
                    
                    return false;
                }
            }
            catch (HttpRequestException ex)
            {
                // Network and HTTP status failures from the download end up here and return false
                // like every other failure in the method.
                _logger.LogError(ex, "Network error while downloading update: {Message}", ex.Message);
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogError(ex, "Access denied while downloading/installing update: {Message}", ex.Message);
                return false;
            }
            catch (IOException ex)
            {
                _logger.LogError(ex, "IO error while downloading/installing update: {Message}", ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading and installing update: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gets the current running version
        /// </summary>
        private Version GetCurrentVersion()
        {
            // The executing assembly is this class's own assembly, so its version is the one
            // compared against the remote version.
            var assembly = Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version;
            
            if (version != null)
            {
                // Ensure we only use 4 components (Major.Minor.Build.Revision)
                return new Version(version.Major, version.Minor, version.Build >= 0 ? version.Build : 0, version.Revision >= 0 ? version.Revision : 0);
            }

            // Fallback to file version
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            // Reached only when the assembly has no version; the product version text then goes
            // through the same parser as the remote version.
            if (fileVersionInfo.ProductVersion != null)
            {
                var parsedVersion = ParseVersion(fileVersionInfo.ProductVersion);
                if (parsedVersion != null)
                {
                    return parsedVersion;
                }
            }

            // Final fallback
            return new Version(1, 0, 0, 0);
        }

        /// <summary>
        /// Parses a version string like "1.5.5" into a Version object
        /// </summary>
        private Version ParseVersion(string versionString)
        {
            // Null, empty or whitespace-only input returns null, which the callers treat as "could
            // not parse".
            if (string.IsNullOrWhiteSpace(versionString))
            {
                return null;
            }

            // Remove 'v', 'V' or leading space prefix if present
            versionString = versionString.TrimStart('v', 'V', ' ');

            // Handle formats like "1.5.5" or "1.5.5.0"
            var parts = versionString.Split('.');
            // Fewer than two parts fails, so "2" returns null while "2.0" gives 2.0.0.0.
            if (parts.Length < 2)
            {
                return null;
            }

            // Major and minor are required, build and revision default to 0
            if (!int.TryParse(parts[0], out var major) || !int.TryParse(parts[1], out var minor))
            {
                return null;
            }

            var build = parts.Length > 2 && int.TryParse(parts[2], out var buildVal) ? buildVal : 0;
            var revision = parts.Length > 3 && int.TryParse(parts[3], out var revVal) ? revVal : 0;

            // A negative number that parsed, such as "-1.2", makes the Version constructor throw,
            // and the callers' catch blocks handle that.
            return new Version(major, minor, build, revision);
        }

        /// <summary>
        /// Computes SHA256 hash of a file
        /// </summary>
        private async Task<string> ComputeSha256HashAsync(string filePath)
        {
            // FileShare.Read lets other readers open the file while it is hashed, but blocks
            // writers until the stream is disposed.
            using var sha256 = SHA256.Create();
            using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hashBytes = await sha256.ComputeHashAsync(fileStream);
            // BitConverter gives dash-separated pairs such as "AB-CD"; removing the dashes and
            // lowercasing turns the 32-byte digest into 64 lowercase hex characters.
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }

        // Windows API constants
        private const uint SEE_MASK_NOCLOSEPROCESS = 0x00000040;
        /// <summary>
        /// Combined with NOCLOSEPROCESS in the launch call, so ShellExecuteEx finishes the launch
        /// before it returns and fills hProcess.
        /// </summary>
        private const uint SEE_MASK_NOASYNC = 0x00000100;
        private const uint SEE_MASK_FLAG_NO_UI = 0x00000400;
        /// <summary>
        /// Passed as nShow so the installer window is shown normally.
        /// </summary>
        private const int SW_SHOW = 5;

        // SHELLEXECUTEINFO structure for ShellExecuteEx
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHELLEXECUTEINFO
        {
            /// <summary>
            /// Must be set to the marshalled size of this struct before the call, which the launch
            /// code does with Marshal.SizeOf.
            /// </summary>
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            /// <summary>
            /// CharSet.Auto makes these strings marshal as UTF-16 on Windows, matching the
            /// wide-character entry point that CharSet.Auto selects for ShellExecuteEx.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpVerb;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpParameters;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpDirectory;
            public int nShow;
            public IntPtr hInstApp;
            public IntPtr lpIDList;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpClass;
            public IntPtr hkeyClass;
            public uint dwHotKey;
            public IntPtr hIcon;
            /// <summary>
            /// Filled in by ShellExecuteEx on return, and only when SEE_MASK_NOCLOSEPROCESS is set
            /// and a process was started; the struct is passed by ref so the value comes back.
            /// </summary>
            public IntPtr hProcess;
        }

        // Use ShellExecuteEx to start the installer process
        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);
        
        /// <summary>
        /// Turns the handle from ShellExecuteEx into a numeric process ID, and returns 0 if the
        /// handle is not valid.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetProcessId(IntPtr hProcess);

        /// <summary>
        /// Releases the process handle returned in hProcess; the launch code calls it only when
        /// that handle is non-zero.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
    }
}
