/*
 * Binds the Steamworks flat C API so managed code can start Steam, pump callbacks and asynchronous
 * call results, and query or drive Workshop subscriptions, downloads and installs. Each accessor
 * returns an instance pointer that is passed as the self argument of the matching interface
 * functions. An asynchronous call such as SubscribeItem yields a handle that is polled with
 * IsAPICallCompleted and then copied into one of the result structs through GetAPICallResult. All
 * calls need a successful SteamAPI_Init first.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PelleZa.Services
{
    /// <summary>
    /// P/Invoke declarations for steam_api64.dll.
    ///
    /// All exported functions use the extern "C" calling convention via the
    /// steam_api_flat.h flat API. Struct layouts use Pack=8 to match the
    /// Steamworks binary ABI.
    /// </summary>
    public static class SteamworksNative
    {
        /// <summary>
        /// Resolves to steam_api64.dll, which loads only into a 64-bit process; if the library
        /// cannot be found, the first call throws DllNotFoundException.
        /// </summary>
        private const string Dll = "steam_api64";

        // -------------------------------------------------------------------
        // Core lifecycle — steam_api_flat.h entry points
        // -------------------------------------------------------------------

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SteamAPI_Init();

        /// <summary>
        /// Ends the session opened by SteamAPI_Init; interface pointers obtained earlier must not
        /// be used afterwards.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SteamAPI_Shutdown();

        /// <summary>
        /// Dispatches queued callbacks to registered handlers; the ManualDispatch functions below
        /// poll them directly instead.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SteamAPI_RunCallbacks();

        /// <summary>
        /// Supplies the pipe handle that each ManualDispatch function takes as its first argument.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SteamAPI_GetHSteamPipe();

        // -------------------------------------------------------------------
        // Manual frame-based callback dispatch — best for polling without
        // spawning a new thread
        // -------------------------------------------------------------------

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SteamAPI_ManualDispatch_Init();

        /// <summary>
        /// Pump once per poll, before draining callbacks with GetNextCallback.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SteamAPI_ManualDispatch_RunFrame(IntPtr hSteamPipe);

        /// <summary>
        /// Returns false when no callback is pending, so a caller loops until false and routes each
        /// message by its m_iCallback id.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SteamAPI_ManualDispatch_GetNextCallback(
            IntPtr hSteamPipe,
            ref CallbackMsg_t pCallbackMsg);

        /// <summary>
        /// m_pubParam points into memory freed here, so copy the payload first and call this before
        /// fetching the next message.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SteamAPI_ManualDispatch_FreeLastCallback(IntPtr hSteamPipe);

        // -------------------------------------------------------------------
        // SteamUtils — polls async calls like SubscribePublishedFile
        // -------------------------------------------------------------------

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SteamAPI_SteamUtils_v010();

        /// <summary>
        /// Poll until this returns true, then check pbFailed before reading the result with
        /// GetAPICallResult.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SteamAPI_ISteamUtils_IsAPICallCompleted(
            IntPtr utils,
            ulong hSteamAPICall,
            [MarshalAs(UnmanagedType.I1)] out bool pbFailed);

        /// <summary>
        /// pCallback must point to a buffer of cubCallback bytes sized with Marshal.SizeOf of the
        /// result struct. iCallbackExpected must be that struct's k_iCallback, e.g. 1313 for a
        /// subscribe result, or the call fails.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SteamAPI_ISteamUtils_GetAPICallResult(
            IntPtr utils,
            ulong hSteamAPICall,
            IntPtr pCallback,
            int cubCallback,
            int iCallbackExpected,
            [MarshalAs(UnmanagedType.I1)] out bool pbFailed);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SteamAPI_IsSteamRunning();

        // -------------------------------------------------------------------
        // SteamUGC — download / install / subscribe workshop items
        // -------------------------------------------------------------------

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SteamAPI_SteamUGC_v017();

        // -------------------------------------------------------------------
        // SteamUser / SteamApps interface accessors
        // -------------------------------------------------------------------

        [DllImport(Dll, EntryPoint = "SteamAPI_SteamUser_v023", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SteamAPI_SteamUser();

        /// <summary>
        /// The version suffix must exist in the loaded DLL, otherwise the first call throws
        /// EntryPointNotFoundException; the same holds for the other versioned accessors.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SteamAPI_SteamApps_v008();

        // -------------------------------------------------------------------
        // SteamUGC interface methods — called via IntPtr instance pointer
        // -------------------------------------------------------------------

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_SubscribeItem", CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong ISteamUGC_SubscribeItem(IntPtr self, ulong publishedFileId);

        /// <summary>
        /// Returns a call handle, not a result; zero means no request was issued, otherwise read
        /// the outcome with k_iCallback 1315.
        /// </summary>
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_UnsubscribeItem", CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong ISteamUGC_UnsubscribeItem(IntPtr self, ulong publishedFileId);

        /// <summary>
        /// True means the request was accepted, not that the download finished; completion shows up
        /// in GetItemState or GetItemDownloadInfo.
        /// </summary>
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_DownloadItem", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamUGC_DownloadItem(IntPtr self, ulong publishedFileId,
            [MarshalAs(UnmanagedType.I1)] bool highPriority);

        /// <summary>
        /// Cast the result to EItemState and test the flags separately, since several are usually
        /// set together.
        /// </summary>
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_GetItemState", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint ISteamUGC_GetItemState(IntPtr self, ulong publishedFileId);

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_GetNumSubscribedItems", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint ISteamUGC_GetNumSubscribedItems(IntPtr self);

        /// <summary>
        /// Returns how many IDs it wrote, at most maxEntries; for example, GetNumSubscribedItems
        /// gives 3, the caller allocates ulong[3], passes 3, and reads only as many entries as the
        /// return value says.
        /// </summary>
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_GetSubscribedItems", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint ISteamUGC_GetSubscribedItems(
            IntPtr self,
            [Out] ulong[] publishedFileIds,
            uint maxEntries);

        /// <summary>
        /// Returns false while the item is not installed; folder needs a capacity of at least
        /// folderCharCount, e.g. new StringBuilder(1024) with 1024, and sizeOnDisk is in bytes.
        /// </summary>
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_GetItemInstallInfo", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamUGC_GetItemInstallInfo(
            IntPtr self,
            ulong publishedFileId,
            out ulong sizeOnDisk,
            StringBuilder folder,
            uint folderCharCount,
            out uint timeStamp);

        /// <summary>
        /// Percent done is bytesDownloaded * 100 / bytesTotal, e.g. 25,000,000 of 100,000,000 gives
        /// 25; guard against a bytesTotal of 0 before dividing.
        /// </summary>
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_GetItemDownloadInfo", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamUGC_GetItemDownloadInfo(
            IntPtr self,
            ulong publishedFileId,
            out ulong bytesDownloaded,
            out ulong bytesTotal);

        /// <summary>
        /// Passing true pauses Workshop downloads and false resumes them.
        /// </summary>
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUGC_SuspendDownloads", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamUGC_SuspendDownloads(
            IntPtr self,
            [MarshalAs(UnmanagedType.I1)] bool suspend);

        // -------------------------------------------------------------------
        // SteamUser — query local Steam user info
        // -------------------------------------------------------------------

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUser_GetSteamID", CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong ISteamUser_GetSteamID(IntPtr self);

        /// <summary>
        /// Gets an encrypted auth ticket for Steam Web API authentication.
        /// Returns a ticket handle, or 0 on failure.
        /// The ticket data arrives in a GetTicketForWebApiResponse_t callback.
        /// </summary>
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamUser_GetAuthTicketForWebApi", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint ISteamUser_GetAuthTicketForWebApi(
            IntPtr self,
            [MarshalAs(UnmanagedType.LPStr)] string identity);

        // -------------------------------------------------------------------
        // SteamApps — app info
        // -------------------------------------------------------------------

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamApps_GetAppInstallDir", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamApps_GetAppInstallDir(IntPtr self, uint appId,
            StringBuilder folder, uint folderCharCount);

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamApps_BIsAppInstalled", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamApps_BIsAppInstalled(IntPtr self, uint appId);

        /// <summary>
        /// Takes no app ID: it reports the build of the app that Steam was initialized for.
        /// </summary>
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamApps_GetAppBuildId", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ISteamApps_GetAppBuildId(IntPtr self);

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamApps_GetDlcDownloadProgress", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamApps_GetDlcDownloadProgress(IntPtr self, uint appId,
            out ulong punBytesDownloaded, out ulong punBytesTotal);

        /// <summary>
        /// Passing true limits the verification to missing files; false also rechecks files already
        /// present.
        /// </summary>
        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamApps_MarkContentCorrupt", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ISteamApps_MarkContentCorrupt(IntPtr self,
            [MarshalAs(UnmanagedType.I1)] bool bMissingFilesOnly);

        // -------------------------------------------------------------------
        // Callback structs & enums
        // -------------------------------------------------------------------

        /// <summary>
        /// CallbackMsg_t — the frame structure returned by
        /// SteamAPI_ManualDispatch_GetNextCallback. Field order matches
        /// the C++ struct: m_hSteamUser, m_iCallback, m_pubParam, m_cubParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct CallbackMsg_t
        {
            /// <summary>
            /// HSteamUser is a 32-bit handle, so int keeps the first two fields at offsets 0 and 4.
            /// </summary>
            public int m_hSteamUser;
            /// <summary>
            /// Compare this with a result struct's k_iCallback, e.g. 1313, before interpreting
            /// m_pubParam.
            /// </summary>
            public int m_iCallback;
            /// <summary>
            /// Sits at offset 8 on 64-bit and points at m_cubParam payload bytes, which can be read
            /// with Marshal.PtrToStructure until FreeLastCallback.
            /// </summary>
            public IntPtr m_pubParam;
            /// <summary>
            /// With trailing padding the struct marshals to 24 bytes on 64-bit: 4 + 4 + 8 + 4 = 20,
            /// rounded up to 24.
            /// </summary>
            public int m_cubParam;
        }

        /// <summary>
        /// RemoteStorageSubscribePublishedFileResult_t — result of
        /// subscribing to a published file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct RemoteStorageSubscribePublishedFileResult_t
        {
            /// <summary>
            /// Pass this as iCallbackExpected, with Marshal.SizeOf of this struct as cubCallback,
            /// when reading a SubscribeItem result.
            /// </summary>
            public const int k_iCallback = 1313;
            public EResult m_eResult;
            /// <summary>
            /// EResult takes 4 bytes, then Pack=8 pads so this ulong sits at offset 8, making the
            /// struct 16 bytes; without that alignment this field would be misread.
            /// </summary>
            public ulong m_nPublishedFileId;
        }

        /// <summary>
        /// RemoteStorageUnsubscribePublishedFileResult_t — result of
        /// unsubscribing from a published file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct RemoteStorageUnsubscribePublishedFileResult_t
        {
            /// <summary>
            /// Pass this as iCallbackExpected when reading an UnsubscribeItem result.
            /// </summary>
            public const int k_iCallback = 1315;
            public EResult m_eResult;
            public ulong m_nPublishedFileId;
        }

        /// <summary>
        /// GetTicketForWebApiResponse_t — callback result when requesting
        /// an auth ticket for Steam Web API authentication.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct GetTicketForWebApiResponse_t
        {
            /// <summary>
            /// GetAuthTicketForWebApi returns only a handle; the ticket itself arrives in a
            /// callback carrying this id.
            /// </summary>
            public const int k_iCallback = 168;
            public uint m_hAuthTicket;
            public EResult m_eResult;
            /// <summary>
            /// Gives the number of leading bytes of m_rgubTicket that actually hold the ticket.
            /// </summary>
            public int m_cubTicket;
            /// <summary>
            /// Marshalled inline as a fixed array, so the struct occupies 12 + 2560 = 2572 bytes
            /// and must be copied from m_pubParam with Marshal.PtrToStructure.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2560)]
            public byte[] m_rgubTicket;
        }

        /// <summary>
        /// The Flags attribute lets states combine: Subscribed | Installed is 5, and adding
        /// NeedsUpdate gives 13.
        /// </summary>
        [Flags]
        public enum EItemState : uint
        {
            None = 0,
            Subscribed = 1 << 0,
            LegacyItem = 1 << 1,
            Installed = 1 << 2,
            NeedsUpdate = 1 << 3,
            Downloading = 1 << 4,
            DownloadPending = 1 << 5,
            DisabledLocally = 1 << 6,
        }

        /// <summary>
        /// Only a subset of Steamworks result codes is named; the values are explicit, so
        /// declaration order does not matter, and other codes still arrive as unnamed numbers.
        /// </summary>
        public enum EResult
        {
            k_EResultOK = 1,
            k_EResultFail = 2,
            k_EResultNoConnection = 3,
            k_EResultTimeout = 16,
            k_EResultInvalidParam = 8,
            k_EResultFileNotFound = 9,
            k_EResultAccessDenied = 15,
        }
    }
}
