/*
 * Declares the native Steam client library calls needed to start and stop the API, drain
 * callbacks, reach the versioned Workshop, user, utils and apps interfaces, and read back the
 * structs those calls produce. Every accessor and interface call depends on SteamAPI_Init having
 * returned true. The pointer an accessor returns is passed back as the self argument of that
 * interface's methods. Asynchronous calls return a call handle that is polled with the utils
 * functions, and the finished result is copied into the matching struct below using its
 * k_iCallback id.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PelleZa.Services
{
    /// <summary>
    /// P/Invoke declarations for Steamworks API via steam_api64.dll
    /// Includes steam_api.h functions and CSteamUGC Workshop API
    /// Chapter 4: Minimal Workshop API surface for item management
    /// </summary>
    public static class SteamworksNative
    {
        /// <summary>
        /// DllImport resolves this name to steam_api64.dll on Windows; if the library cannot be
        /// loaded, the failure surfaces as DllNotFoundException at the first call, not when the
        /// class loads.
        /// </summary>
        private const string Dll = "steam_api64";

        /// <summary>
        /// The native bool is one byte, hence the I1 marshaling; the default four-byte BOOL
        /// marshaling could read unrelated bytes. A false result means no other call here may be
        /// made.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SteamAPI_Init();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SteamAPI_Shutdown();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SteamAPI_RunCallbacks();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint SteamAPI_GetHSteamPipe();

        /// <summary>
        /// Must run once, after SteamAPI_Init and before the first RunFrame or GetNextCallback on
        /// the pipe.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SteamAPI_ManualDispatch_Init();

        /// <summary>
        /// Each pump cycle calls this for the pipe first, then drains the queue with
        /// GetNextCallback.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SteamAPI_ManualDispatch_RunFrame(nint hSteamPipe);

        /// <summary>
        /// Returns true and fills the message in place while callbacks are queued, and false once
        /// the queue is empty, so a pump loops until false.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SteamAPI_ManualDispatch_GetNextCallback(
            nint hSteamPipe,
            ref CallbackMsg_t pCallbackMsg);

        /// <summary>
        /// Call once for each true result from GetNextCallback, after copying out any data at
        /// m_pubParam and before asking for the next callback.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SteamAPI_ManualDispatch_FreeLastCallback(nint hSteamPipe);

        // ISteamUtils accessors
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint SteamAPI_SteamUtils_v010();

        // IsAPICallCompleted is spelled differently: SteamAPI_ISteamUtils_* not SteamAPI_SteamUtils_*
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SteamAPI_ISteamUtils_IsAPICallCompleted(
            nint utils, ulong hSteamAPICall,
            [MarshalAs(UnmanagedType.I1)] out bool pbFailed);

        // Takes byte* pointer — pass IntPtr.Zero for null callback buffer
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SteamAPI_ISteamUtils_GetAPICallResult(
            nint utils, ulong hSteamAPICall, nint pCallback,
            int cubCallback, int iCallbackExpected,
            [MarshalAs(UnmanagedType.I1)] out bool pbFailed);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SteamAPI_IsSteamRunning();

        // ISteamUGC accessor
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint SteamAPI_SteamUGC_v017();

        // ISteamUser accessor (for auth ticket)
        [DllImport(Dll, EntryPoint = "SteamAPI_SteamUser_v023", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint SteamAPI_SteamUser();

        // ISteamApps accessor (for local game detection)
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint SteamAPI_SteamApps_v008();

        // ISteamUGC methods
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_SubscribeItem", CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong ISteamUGC_SubscribeItem(nint self, ulong publishedFileId);

        /// <summary>
        /// Returns a call handle, not the outcome; a handle of 0 means the call was never started,
        /// and the result arrives as RemoteStorageUnsubscribePublishedFileResult_t.
        /// </summary>
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_UnsubscribeItem", CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong ISteamUGC_UnsubscribeItem(nint self, ulong publishedFileId);

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_DownloadItem", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamUGC_DownloadItem(
            nint self, ulong publishedFileId,
            [MarshalAs(UnmanagedType.I1)] bool highPriority);

        /// <summary>
        /// Cast the result to EItemState and test bits; for example 13 is Subscribed (1) plus
        /// Installed (4) plus NeedsUpdate (8).
        /// </summary>
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_GetItemState", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint ISteamUGC_GetItemState(nint self, ulong publishedFileId);

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_GetNumSubscribedItems", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint ISteamUGC_GetNumSubscribedItems(nint self);

        /// <summary>
        /// Size the array with GetNumSubscribedItems; with 3 subscriptions, pass a ulong[3] and 3.
        /// The return value is the number actually written, which can differ if the list changed
        /// between the two calls.
        /// </summary>
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_GetSubscribedItems", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint ISteamUGC_GetSubscribedItems(
            nint self,
            [Out] ulong[] publishedFileIds,
            uint maxEntries);

        /// <summary>
        /// Returns false when the item is not installed. The builder's capacity must be at least
        /// folderCharCount, because the native side writes a path up to that length into it.
        /// </summary>
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_GetItemInstallInfo", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamUGC_GetItemInstallInfo(
            nint self, ulong publishedFileId,
            out ulong sizeOnDisk,
            StringBuilder folder, uint folderCharCount,
            out uint timeStamp);

        /// <summary>
        /// Percent done is bytesDownloaded * 100 / bytesTotal, so 5,000,000 of 20,000,000 gives 25.
        /// bytesTotal can be 0 before the download starts and needs checking before the division.
        /// </summary>
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_GetItemDownloadInfo", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamUGC_GetItemDownloadInfo(
            nint self, ulong publishedFileId,
            out ulong bytesDownloaded,
            out ulong bytesTotal);

        /// <summary>
        /// Suspend or resume Steam's own workshop downloads.
        /// </summary>
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_SuspendDownloads", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamUGC_SuspendDownloads(
            nint self,
            [MarshalAs(UnmanagedType.I1)] bool suspend);

        // ISteamUser methods
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUser_GetSteamID", CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong ISteamUser_GetSteamID(nint self);

        /// <summary>
        /// Returns a ticket handle at once. The ticket bytes arrive later in a
        /// GetTicketForWebApiResponse_t callback, which is matched to this request by that handle.
        /// </summary>
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUser_GetAuthTicketForWebApi", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint ISteamUser_GetAuthTicketForWebApi(
            nint self,
            [MarshalAs(UnmanagedType.LPStr)] string identity);

        // ISteamApps methods
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamApps_GetAppInstallDir", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamApps_GetAppInstallDir(
            nint self, uint appId,
            StringBuilder folder, uint folderCharCount);

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamApps_BIsAppInstalled", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamApps_BIsAppInstalled(nint self, uint appId);

        // ISteamApps::BIsSubscribedApp — does this account own the app (for a DLC id)
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamApps_BIsSubscribedApp", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamApps_BIsSubscribedApp(nint self, uint appId);

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamApps_BIsDlcInstalled", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamApps_BIsDlcInstalled(nint self, uint appId);

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamApps_GetAppBuildId", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ISteamApps_GetAppBuildId(nint self);

        // ISteamApps::GetDlcDownloadProgress — download progress of a specific DLC
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamApps_GetDlcDownloadProgress", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamApps_GetDlcDownloadProgress(
            nint self, uint appId, out ulong punBytesDownloaded, out ulong punBytesTotal);

        // ISteamApps::MarkContentCorrupt — make Steam validate (all files, or only
        // missing ones) and redownload what fails.
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamApps_MarkContentCorrupt", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamApps_MarkContentCorrupt(
            nint self, [MarshalAs(UnmanagedType.I1)] bool bMissingFilesOnly);

        // Callback structures
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct CallbackMsg_t
        {
            public int m_hSteamUser;
            public int m_iCallback;
            /// <summary>
            /// Valid only until FreeLastCallback; copy the data out first, for example with
            /// Marshal.PtrToStructure into the struct whose k_iCallback equals m_iCallback.
            /// </summary>
            public nint m_pubParam;
            public int m_cubParam;
        }

        /// <summary>
        /// With Pack = 8, the 4-byte EResult sits at offset 0 and the ulong is aligned to offset 8,
        /// giving 16 bytes. That size is the cubCallback passed to GetAPICallResult.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct RemoteStorageSubscribePublishedFileResult_t
        {
            /// <summary>
            /// Passed as iCallbackExpected, so GetAPICallResult rejects a completed call whose
            /// result is of another type.
            /// </summary>
            public const int k_iCallback = 1313;
            public EResult m_eResult;
            public ulong m_nPublishedFileId;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct RemoteStorageUnsubscribePublishedFileResult_t
        {
            public const int k_iCallback = 1315;
            public EResult m_eResult;
            public ulong m_nPublishedFileId;
        }

        /// <summary>
        /// The header is 12 bytes and the fixed array 2560, for 2572 in all; no field needs 8-byte
        /// alignment, so there is no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct GetTicketForWebApiResponse_t
        {
            public const int k_iCallback = 168;
            public uint m_hAuthTicket;
            public EResult m_eResult;
            /// <summary>
            /// Only the first m_cubTicket bytes of m_rgubTicket hold ticket data.
            /// </summary>
            public int m_cubTicket;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2560)]
            public byte[] m_rgubTicket;
        }

        // EResult enum
        public enum EResult : int
        {
            /// <summary>
            /// Values follow Steam's numbering, so gaps such as 4 are codes not named here. Casting
            /// such a code still yields an EResult, which only a switch's default branch will
            /// catch.
            /// </summary>
            k_EResultOK = 1,
            k_EResultFail = 2,
            k_EResultNoConnection = 3,
            k_EResultTimeout = 16,
            k_EResultInvalidParam = 8,
            k_EResultFileNotFound = 9,
            k_EResultAccessDenied = 15,
        }

        // EItemState flags
        [Flags]
        public enum EItemState : uint
        {
            /// <summary>
            /// Members are single bits that combine, so test with a bitwise AND, not equality: 5
            /// (Subscribed | Installed) does not equal Installed.
            /// </summary>
            None = 0,
            Subscribed = 1 << 0,
            LegacyItem = 1 << 1,
            Installed = 1 << 2,
            NeedsUpdate = 1 << 3,
            Downloading = 1 << 4,
            DownloadPending = 1 << 5,
            DisabledLocally = 1 << 6,
        }
    }
}
