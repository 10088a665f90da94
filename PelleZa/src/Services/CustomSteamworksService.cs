/*
 * The launcher's one door to Steam. On Windows it holds its own Steamworks session through
 * SteamworksNative (steam_api64, manual callback dispatch, call results polled through ISteamUtils).
 * On Linux and under Wine every call goes as one command to the GarsaFen helper through
 * SteamHelperClient, which holds the Steamworks session on the Linux side. Item state, install info,
 * subscriptions and DLC ownership are read the same way on both paths and mapped to the shapes the
 * callers use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using PelleZa.Data.DTOs;
using PelleZa.Services.Contracts;
using PelleZa.Services.Dlc;
using PelleZa.Services.Steam;
using PelleZa.Shared;
using static PelleZa.Services.SteamworksNative;

namespace PelleZa.Services;

/// <summary>
/// Steam Workshop, account and app access for the launcher (registered as <see cref="IWorkshopService"/>).
/// </summary>
public sealed class CustomSteamworksService : IWorkshopService, IDisposable
{
    private const uint DayZAppId = 221100;
    private static readonly TimeSpan CallResultTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(30);

    private readonly ILogger<CustomSteamworksService> _logger;
    private readonly SteamHelperClient _helper;
    private readonly SemaphoreSlim _initGate = new(1, 1);
    private nint _pipe, _ugc, _user, _apps, _utils;
    private ulong _steamId;
    private int _suspended;

    public CustomSteamworksService(ILogger<CustomSteamworksService> logger, SteamHelperClient helper)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _helper = helper ?? throw new ArgumentNullException(nameof(helper));
    }

    /// <summary>Native Steamworks is used on Windows; on Linux and under Wine the GarsaFen helper carries each call.</summary>
    private static bool UseHelper => !OperatingSystem.IsWindows() || WineHost.IsWine;

    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Starts the session: on Windows SteamAPI_Init for DayZ's app id, else the helper with Steam
    /// running. False while Steam is not available or a session is suspended.
    /// </summary>
    public async Task<bool> InitializeAsync()
    {
        if (IsInitialized)
            return true;
        if (Volatile.Read(ref _suspended) > 0)
            return false;

        await _initGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (IsInitialized)
                return true;

            if (UseHelper)
            {
                if (!await _helper.EnsureRunningAsync().ConfigureAwait(false) ||
                    await _helper.IsSteamRunningAsync().ConfigureAwait(false) != true)
                    return false;
                _steamId = await _helper.GetSteamIdAsync().ConfigureAwait(false);
            }
            else
            {
                // SteamAPI_Init reads the app id from the environment when there is no steam_appid.txt.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SteamAppId")))
                    Environment.SetEnvironmentVariable("SteamAppId", DayZAppId.ToString());
                if (!SteamAPI_Init())
                {
                    _logger.LogWarning("SteamAPI_Init failed; is Steam running and signed in?");
                    return false;
                }
                SteamAPI_ManualDispatch_Init();
                _pipe = SteamAPI_GetHSteamPipe();
                _ugc = SteamAPI_SteamUGC_v017();
                _user = SteamAPI_SteamUser();
                _apps = SteamAPI_SteamApps_v008();
                _utils = SteamAPI_SteamUtils_v010();
                _steamId = _user != 0 ? ISteamUser_GetSteamID(_user) : 0;
            }

            IsInitialized = _steamId != 0;
            _logger.LogInformation("Steam {State} (SteamID {SteamId}, {Path})",
                IsInitialized ? "initialized" : "not signed in", _steamId, UseHelper ? "helper" : "native");
            return IsInitialized;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Steam initialization failed");
            return false;
        }
        finally
        {
            _initGate.Release();
        }
    }

    /// <summary>Ends the session; the helper process itself is stopped by the application.</summary>
    public void Shutdown()
    {
        if (IsInitialized && !UseHelper)
            SteamAPI_Shutdown();
        _pipe = _ugc = _user = _apps = _utils = 0;
        IsInitialized = false;
    }

    /// <summary>
    /// Releases the launcher's own Steam session while Steam works on something else (an app
    /// update); the session is started again when the returned handle is disposed.
    /// </summary>
    public IDisposable SuspendSession(string reason)
    {
        _logger.LogInformation("Suspending the Steam session: {Reason}", reason);
        bool wasInitialized = IsInitialized;
        Interlocked.Increment(ref _suspended);
        Shutdown();
        return new Resume(this, wasInitialized);
    }

    private sealed class Resume(CustomSteamworksService owner, bool reinitialize) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            if (Interlocked.Decrement(ref owner._suspended) == 0 && reinitialize)
                _ = owner.InitializeAsync();
        }
    }

    public ulong GetCurrentUserSteamID64()
    {
        if (UseHelper)
            return _helper.CachedSteamId != 0 ? _helper.CachedSteamId : _steamId;
        return IsInitialized && _user != 0 ? ISteamUser_GetSteamID(_user) : 0;
    }

    /// <summary>SteamID64 of the account Steam reports active in the registry, or null.</summary>
    public ulong? GetActiveSteamIdFromRegistry()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess");
            // ActiveUser holds the 32-bit account id; 0 while nobody is signed in.
            if (key?.GetValue("ActiveUser") is int accountId && accountId != 0)
                return 76561197960265728UL + (uint)accountId;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read the active Steam user from the registry");
        }
        return null;
    }

    /// <summary>The ISteamApps interface of the native session; zero on the helper path.</summary>
    public IntPtr GetAppsInterface() => _apps;

    public Task<string?> GetAppInstallDirectoryAsync(uint appId)
    {
        if (UseHelper || !IsInitialized || _apps == 0)
            return Task.FromResult<string?>(null);
        var folder = new StringBuilder(1024);
        return Task.FromResult<string?>(ISteamApps_GetAppInstallDir(_apps, appId, folder, (uint)folder.Capacity)
            ? folder.ToString()
            : null);
    }

    /// <summary>Hands a steam:// URL to the Steam client.</summary>
    public async Task<bool> OpenSteamUrlAsync(string url)
    {
        if (UseHelper)
            return await _helper.OpenUrlAsync(url).ConfigureAwait(false);
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not open {Url}", url);
            return false;
        }
    }

    public async Task<string?> GetWorkshopItemInstallDirectoryAsync(ulong workshopId)
        => (await GetInstallInfoAsync(workshopId).ConfigureAwait(false))?.Folder;

    /// <summary>The signed-in account's subscriptions; null when Steam cannot be read.</summary>
    public async Task<IReadOnlyCollection<ulong>?> GetSubscribedWorkshopIdsAsync()
    {
        if (!await InitializeAsync().ConfigureAwait(false))
            return null;
        if (UseHelper)
            return await _helper.GetSubscribedAsync().ConfigureAwait(false);

        var ids = new ulong[ISteamUGC_GetNumSubscribedItems(_ugc)];
        uint filled = ids.Length == 0 ? 0 : ISteamUGC_GetSubscribedItems(_ugc, ids, (uint)ids.Length);
        return ids.Take((int)filled).ToList();
    }

    /// <summary>Subscribed/installed as Steam sees it; null when Steam cannot be read.</summary>
    public async Task<ModItemState?> GetModItemStateAsync(ulong workshopId)
    {
        EItemState? state = await GetItemStateAsync(workshopId).ConfigureAwait(false);
        return state is { } s
            ? new ModItemState((s & EItemState.Subscribed) != 0, (s & EItemState.Installed) != 0)
            : null;
    }

    /// <summary>Unsubscribes and waits for Steam's answer; true only for EResult OK.</summary>
    public async Task<bool> IssueUnsubscribeAsync(ulong workshopId)
        => (await UnsubscribeFromWorkshopItemWithCallbackAsync(workshopId).ConfigureAwait(false)).Success;

    /// <summary>Drains the native callback queue (the helper pumps its own).</summary>
    public void PumpCallbacks()
    {
        if (UseHelper || !IsInitialized)
            return;
        SteamAPI_ManualDispatch_RunFrame(_pipe);
        var message = new CallbackMsg_t();
        while (SteamAPI_ManualDispatch_GetNextCallback(_pipe, ref message))
            SteamAPI_ManualDispatch_FreeLastCallback(_pipe);
    }

    /// <summary>Ownership and install state of DLC apps for the signed-in account.</summary>
    public async Task<IReadOnlyList<DlcStatus>> GetDlcStatusAsync(IReadOnlyList<uint> appIds, CancellationToken cancellationToken)
    {
        if (!await InitializeAsync().ConfigureAwait(false))
            return [];

        IEnumerable<(uint AppId, bool Owned, bool Installed)>? states = UseHelper
            ? await _helper.GetDlcStatusAsync(appIds, cancellationToken).ConfigureAwait(false)
            : _apps == 0
                ? null
                : appIds.Select(id => (id, ISteamApps_BIsSubscribedApp(_apps, id), ISteamApps_BIsDlcInstalled(_apps, id))).ToList();

        return states?.Select(s => new DlcStatus(s.AppId,
                !s.Owned ? DlcOwnership.NotOwned : s.Installed ? DlcOwnership.Installed : DlcOwnership.OwnedNotInstalled))
            .ToList() ?? [];
    }

    // ---- IWorkshopService ------------------------------------------------------------------

    /// <summary>
    /// Asks Steam to download the (subscribed) item at high priority and reports its progress
    /// until Steam has it installed and idle.
    /// </summary>
    public async Task<WorkshopDownloadResult> DownloadWorkshopItemAsync(ulong workshopId, string itemName,
        IProgress<WorkshopDownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var started = DateTime.UtcNow;
        var result = new WorkshopDownloadResult { WorkshopId = workshopId, ItemName = itemName };

        void Report(string status, ulong done, ulong total, bool complete, bool success, string? error = null)
        {
            double seconds = (DateTime.UtcNow - started).TotalSeconds;
            progress?.Report(new WorkshopDownloadProgress
            {
                WorkshopId = workshopId,
                ItemName = itemName,
                Phase = complete ? "Complete" : "Downloading",
                Status = status,
                DownloadedBytes = done,
                TotalBytes = total,
                ProgressPercentage = complete && success ? 100 : total > 0 ? done * 100.0 / total : 0,
                BytesPerSecond = seconds > 0 ? (long)(done / seconds) : 0,
                IsComplete = complete,
                IsSuccess = success,
                ErrorMessage = error,
            });
        }

        if (!await InitializeAsync().ConfigureAwait(false))
        {
            result.ErrorMessage = "Steam is not running or not signed in.";
            Report(result.ErrorMessage, 0, 0, true, false, result.ErrorMessage);
            return result;
        }

        bool requested = UseHelper
            ? await _helper.DownloadAsync(workshopId, cancellationToken).ConfigureAwait(false)
            : ISteamUGC_DownloadItem(_ugc, workshopId, highPriority: true);
        if (!requested)
        {
            result.ErrorMessage = "Steam refused the download request.";
            Report(result.ErrorMessage, 0, 0, true, false, result.ErrorMessage);
            return result;
        }

        ulong downloaded = 0, total = 0;
        while (DateTime.UtcNow - started < DownloadTimeout)
        {
            PumpCallbacks();
            (bool downloading, downloaded, total) = await GetDownloadInfoAsync(workshopId, cancellationToken).ConfigureAwait(false);
            EItemState? state = await GetItemStateAsync(workshopId).ConfigureAwait(false);
            bool busy = downloading || Has(state, EItemState.Downloading | EItemState.DownloadPending);
            if (!busy && Has(state, EItemState.Installed))
                break;
            Report($"Downloading {itemName}...", downloaded, total, false, false);
            await Task.Delay(500, cancellationToken).ConfigureAwait(false);
        }

        var install = await GetInstallInfoAsync(workshopId).ConfigureAwait(false);
        result.DownloadTime = DateTime.UtcNow - started;
        result.Success = install is not null;
        result.InstalledPath = result.DownloadPath = install?.Folder ?? string.Empty;
        result.ContentSize = (long)(install?.Size ?? total);
        result.ErrorMessage = result.Success ? null : "Steam did not report the item as installed.";
        result.Details = result.Success ? $"Installed to {result.InstalledPath}" : null;
        Report(result.Success ? "Download complete" : result.ErrorMessage!, total, total, true, result.Success, result.ErrorMessage);
        return result;
    }

    /// <summary>Subscribes (where needed) and downloads each item in turn, reporting the batch.</summary>
    public async Task<BatchDownloadProgress> DownloadMultipleWorkshopItemsAsync(ulong[] workshopIds, string[] itemNames,
        IProgress<BatchDownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var batch = new BatchDownloadProgress { TotalItems = workshopIds.Length, IsSuccess = true };
        for (int i = 0; i < workshopIds.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string name = i < itemNames.Length ? itemNames[i] : $"Workshop Item {workshopIds[i]}";
            batch.CurrentItem = name;
            batch.Status = $"Downloading {name} ({i + 1}/{workshopIds.Length})";
            batch.UpdateProgressPercentage();
            progress?.Report(batch);

            if (!await IsWorkshopItemSubscribedAsync(workshopIds[i]).ConfigureAwait(false))
                await SubscribeToWorkshopItemAsync(workshopIds[i]).ConfigureAwait(false);

            var itemProgress = new Progress<WorkshopDownloadProgress>(p =>
            {
                batch.CurrentItemProgress = p;
                batch.UpdateProgressPercentage();
                progress?.Report(batch);
            });
            var item = await DownloadWorkshopItemAsync(workshopIds[i], name, itemProgress, cancellationToken).ConfigureAwait(false);
            if (!item.Success)
            {
                batch.IsSuccess = false;
                batch.ErrorMessage = $"{name}: {item.ErrorMessage}";
            }
            batch.CompletedItems = i + 1;
        }

        batch.IsComplete = true;
        batch.CurrentItemProgress = null;
        batch.Status = batch.IsSuccess ? "All downloads complete" : "Some downloads failed";
        batch.UpdateProgressPercentage();
        progress?.Report(batch);
        return batch;
    }

    /// <summary>What Steam knows of an installed item (its size); Steam has no title for it here.</summary>
    public async Task<SteamModInfo?> GetWorkshopItemInfoAsync(ulong workshopId)
    {
        var install = await GetInstallInfoAsync(workshopId).ConfigureAwait(false);
        return install is null ? null : new SteamModInfo { Name = $"Workshop Item {workshopId}", FileSize = install.Value.Size };
    }

    public async Task<bool> IsWorkshopItemInstalledAsync(ulong workshopId)
        => Has(await GetItemStateAsync(workshopId).ConfigureAwait(false), EItemState.Installed);

    public async Task<bool> IsWorkshopItemSubscribedAsync(ulong workshopId)
        => Has(await GetItemStateAsync(workshopId).ConfigureAwait(false), EItemState.Subscribed);

    public async Task<bool> IsWorkshopItemBusyAsync(ulong workshopId)
        => Has(await GetItemStateAsync(workshopId).ConfigureAwait(false), EItemState.Downloading | EItemState.DownloadPending);

    /// <summary>Unknown for an item Steam does not track (neither subscribed nor installed) or cannot read.</summary>
    public async Task<WorkshopItemUpdateState> GetWorkshopItemUpdateStateAsync(ulong workshopId)
    {
        EItemState? state = await GetItemStateAsync(workshopId).ConfigureAwait(false);
        if (state is not { } s || (s & (EItemState.Subscribed | EItemState.Installed)) == 0)
            return WorkshopItemUpdateState.Unknown;
        return (s & EItemState.NeedsUpdate) != 0 ? WorkshopItemUpdateState.NeedsUpdate : WorkshopItemUpdateState.UpToDate;
    }

    public async Task<bool> SubscribeToWorkshopItemAsync(ulong workshopId)
    {
        if (!await InitializeAsync().ConfigureAwait(false))
            return false;
        if (UseHelper)
            return await _helper.SubscribeAsync(workshopId).ConfigureAwait(false);

        var (completed, result) = await WaitForCallResultAsync<RemoteStorageSubscribePublishedFileResult_t>(
            ISteamUGC_SubscribeItem(_ugc, workshopId), RemoteStorageSubscribePublishedFileResult_t.k_iCallback).ConfigureAwait(false);
        return completed && result.m_eResult == EResult.k_EResultOK;
    }

    public async Task<bool> UnsubscribeFromWorkshopItemAsync(ulong workshopId)
        => (await UnsubscribeFromWorkshopItemWithCallbackAsync(workshopId).ConfigureAwait(false)).Success;

    /// <summary>Unsubscribes and waits until Steam confirms it (the call result, or the helper's item state).</summary>
    public async Task<UnsubscriptionResult> UnsubscribeFromWorkshopItemWithCallbackAsync(ulong workshopId)
    {
        var result = new UnsubscriptionResult { SteamResult = EResult.k_EResultFail };
        EItemState? state = await GetItemStateAsync(workshopId).ConfigureAwait(false);
        if (state is null)
        {
            result.SteamResult = EResult.k_EResultNoConnection;
            result.ErrorMessage = "Steam is not running or not signed in.";
            return result;
        }
        if ((state.Value & EItemState.Subscribed) == 0)
        {
            result.Success = result.WasNotSubscribed = true;
            result.SteamResult = EResult.k_EResultOK;
            return result;
        }

        if (UseHelper)
        {
            if (await _helper.UnsubscribeAsync(workshopId).ConfigureAwait(false))
            {
                var deadline = DateTime.UtcNow + CallResultTimeout;
                while (DateTime.UtcNow < deadline && await IsWorkshopItemSubscribedAsync(workshopId).ConfigureAwait(false))
                    await Task.Delay(250).ConfigureAwait(false);
                result.SteamResult = await IsWorkshopItemSubscribedAsync(workshopId).ConfigureAwait(false)
                    ? EResult.k_EResultTimeout
                    : EResult.k_EResultOK;
            }
        }
        else
        {
            var (completed, answer) = await WaitForCallResultAsync<RemoteStorageUnsubscribePublishedFileResult_t>(
                ISteamUGC_UnsubscribeItem(_ugc, workshopId), RemoteStorageUnsubscribePublishedFileResult_t.k_iCallback).ConfigureAwait(false);
            result.SteamResult = completed ? answer.m_eResult : EResult.k_EResultTimeout;
        }

        result.Success = result.SteamResult == EResult.k_EResultOK;
        if (!result.Success)
            result.ErrorMessage = $"Steam did not confirm the unsubscribe ({result.SteamResult}).";
        return result;
    }

    // ---- shared reads ----------------------------------------------------------------------

    private static bool Has(EItemState? state, EItemState flags) => state is { } s && (s & flags) != 0;

    private async Task<EItemState?> GetItemStateAsync(ulong workshopId)
    {
        if (!await InitializeAsync().ConfigureAwait(false))
            return null;
        if (UseHelper)
            return (EItemState?)await _helper.GetItemStateAsync(workshopId).ConfigureAwait(false);
        return (EItemState)ISteamUGC_GetItemState(_ugc, workshopId);
    }

    private async Task<(string Folder, ulong Size)?> GetInstallInfoAsync(ulong workshopId)
    {
        if (!await InitializeAsync().ConfigureAwait(false))
            return null;
        if (UseHelper)
        {
            // The helper reports the folder as the Linux side sees it.
            var info = await _helper.GetInstallInfoAsync(workshopId).ConfigureAwait(false);
            return info is { } i ? (WineHost.TranslateSteamConfigPath(i.Folder), i.SizeOnDisk) : null;
        }

        var folder = new StringBuilder(1024);
        return ISteamUGC_GetItemInstallInfo(_ugc, workshopId, out ulong size, folder, (uint)folder.Capacity, out _)
            ? (folder.ToString(), size)
            : null;
    }

    private async Task<(bool Downloading, ulong Downloaded, ulong Total)> GetDownloadInfoAsync(ulong workshopId, CancellationToken cancellationToken)
    {
        if (UseHelper)
            return await _helper.GetDownloadInfoAsync(workshopId, cancellationToken).ConfigureAwait(false) ?? (false, 0, 0);
        bool downloading = ISteamUGC_GetItemDownloadInfo(_ugc, workshopId, out ulong done, out ulong total);
        return (downloading, done, total);
    }

    /// <summary>Pumps callbacks until the call completes, then copies its result struct out.</summary>
    private async Task<(bool Completed, T Result)> WaitForCallResultAsync<T>(ulong call, int callbackId) where T : struct
    {
        if (call == 0)
            return (false, default);
        var deadline = DateTime.UtcNow + CallResultTimeout;
        while (DateTime.UtcNow < deadline)
        {
            PumpCallbacks();
            if (SteamAPI_ISteamUtils_IsAPICallCompleted(_utils, call, out bool failed))
            {
                if (failed)
                    return (false, default);
                int size = Marshal.SizeOf<T>();
                nint buffer = Marshal.AllocHGlobal(size);
                try
                {
                    return SteamAPI_ISteamUtils_GetAPICallResult(_utils, call, buffer, size, callbackId, out failed) && !failed
                        ? (true, Marshal.PtrToStructure<T>(buffer))
                        : (false, default);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            await Task.Delay(100).ConfigureAwait(false);
        }
        return (false, default);
    }

    public void Dispose()
    {
        Shutdown();
        _initGate.Dispose();
    }
}
