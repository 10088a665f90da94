/*
 * Keeps WPF windows inside the working area of the monitor they sit on. Attach hooks a window's
 * placement events and the system display and preference events, and each of them runs
 * ClampToWorkingArea, which reads bounds from GetWorkingArea. GetWorkingArea asks Win32 for the
 * nearest monitor's work rectangle and converts it from pixels to device-independent units.
 * Attached windows are tracked in a weak table, so a window is not hooked twice and is not kept
 * alive by the table. Handlers come off when the window closes or when the returned object is
 * disposed, whichever happens first.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace PelleZa.Services.UI;

public sealed class WindowPlacementService
{
    private readonly ILogger<WindowPlacementService> _logger;

    public WindowPlacementService(ILogger<WindowPlacementService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns a handle whose Dispose removes every handler added here. A second Attach on the same
    /// window adds nothing and returns a handle that does nothing.
    /// </summary>
    public IDisposable Attach(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        // Avoid double-attach
        if (_attachedWindows.TryGetValue(window, out _))
        {
            return new DelegateDisposable(() => { });
        }

        _attachedWindows.Add(window, new object());

        // Every event below routes through this one local function, so all of them clamp with
        // resizing allowed.
        void ClampNow()
        {
            ClampToWorkingArea(window, resizeIfNeeded: true);
        }

        EventHandler onSourceInitialized = (_, __) => ClampNow();
        RoutedEventHandler onLoaded = (_, __) => ClampNow();
        EventHandler onLocationChanged = (_, __) => ClampNow();
        SizeChangedEventHandler onSizeChanged = (_, __) => ClampNow();
        EventHandler onStateChanged = (_, __) => ClampNow();

        // Declared before it is assigned, because the lambda must refer to itself to unsubscribe
        // from Closed.
        EventHandler? onClosed = null;

        EventHandler onDisplaySettingsChanged = (_, __) => ClampNow();
        UserPreferenceChangedEventHandler onUserPreferenceChanged = (_, __) => ClampNow();

        window.SourceInitialized += onSourceInitialized;
        window.Loaded += onLoaded;
        window.LocationChanged += onLocationChanged;
        window.SizeChanged += onSizeChanged;
        window.StateChanged += onStateChanged;

        // SystemEvents events are static and hold their handlers, and the handlers capture the
        // window. They must be removed on close, or the window stays referenced for the life of
        // the process.
        SystemEvents.DisplaySettingsChanged += onDisplaySettingsChanged;
        SystemEvents.UserPreferenceChanged += onUserPreferenceChanged;

        onClosed = (_, __) =>
        {
            try
            {
                // Remove on ConditionalWeakTable returns false for a missing key, so running this
                // handler a second time, via Dispose after Closed, is harmless.
                _attachedWindows.Remove(window);
            }
            catch
            {
                // ignore
            }

            try
            {
                window.SourceInitialized -= onSourceInitialized;
                window.Loaded -= onLoaded;
                window.LocationChanged -= onLocationChanged;
                window.SizeChanged -= onSizeChanged;
                window.StateChanged -= onStateChanged;
                window.Closed -= onClosed;

                SystemEvents.DisplaySettingsChanged -= onDisplaySettingsChanged;
                SystemEvents.UserPreferenceChanged -= onUserPreferenceChanged;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to detach WindowPlacementService handlers cleanly");
            }
        };

        window.Closed += onClosed;

        // Disposing runs the same teardown as closing. DelegateDisposable makes sure it runs at
        // most once through this handle.
        return new DelegateDisposable(() => onClosed.Invoke(window, EventArgs.Empty));
    }

    /// <summary>
    /// Falls back to SystemParameters.WorkArea if no monitor is found, if the monitor query fails,
    /// or on any exception.
    /// </summary>
    public Rect GetWorkingArea(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        try
        {
            var interop = new WindowInteropHelper(window);
            var hwnd = interop.Handle;

            if (hwnd == IntPtr.Zero)
            {
                // Before SourceInitialized the window has no HWND yet. EnsureHandle creates it so
                // the monitor lookup has something to query.
                hwnd = new WindowInteropHelper(window).EnsureHandle();
            }

            // The nearest-monitor flag makes a window lying off every screen still map to a
            // monitor.
            var hMonitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (hMonitor == IntPtr.Zero)
            {
                // Fallback to system working area
                return SystemParameters.WorkArea;
            }

            var mi = new MONITORINFO();
            // GetMonitorInfo needs cbSize set to the struct size before the call.
            mi.cbSize = Marshal.SizeOf<MONITORINFO>();
            if (!GetMonitorInfo(hMonitor, ref mi))
            {
                return SystemParameters.WorkArea;
            }

            // Convert physical rect to DIPs
            var dpi = VisualTreeHelper.GetDpi(window);
            var scaleX = dpi.DpiScaleX;
            var scaleY = dpi.DpiScaleY;

            // rcWork is in physical pixels and WPF positions use DIPs. At 150% scaling, a work
            // area 2880 pixels wide becomes 2880 / 1.5 = 1920 DIPs.
            var left = mi.rcWork.Left / scaleX;
            var top = mi.rcWork.Top / scaleY;
            var right = mi.rcWork.Right / scaleX;
            var bottom = mi.rcWork.Bottom / scaleY;

            return new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to compute per-monitor working area; falling back to SystemParameters.WorkArea");
            return SystemParameters.WorkArea;
        }
    }

    /// <summary>
    /// Caps MaxWidth and MaxHeight, optionally shrinks Width and Height, then moves Left and Top so
    /// the window fits. Failures are logged and ignored.
    /// </summary>
    public void ClampToWorkingArea(Window window, bool resizeIfNeeded)
    {
        ArgumentNullException.ThrowIfNull(window);

        try
        {
            // Only clamp windows in the normal state.
            if (window.WindowState != WindowState.Normal)
            {
                return;
            }

            var workArea = GetWorkingArea(window);

            // If the saved size is larger than the current work area, constrain.
            if (workArea.Width <= 0 || workArea.Height <= 0)
            {
                return;
            }

            // Apply MaxWidth/MaxHeight so resizing respects screen bounds.
            window.MaxWidth = workArea.Width;
            // Setting the maxima lets WPF itself stop the user from dragging the window larger
            // than the area.
            window.MaxHeight = workArea.Height;

            // If configured size is too large, shrink to fit.
            if (resizeIfNeeded)
            {
                if (!double.IsNaN(window.Width) && window.Width > workArea.Width)
                {
                    window.Width = workArea.Width;
                }

                if (!double.IsNaN(window.Height) && window.Height > workArea.Height)
                {
                    window.Height = workArea.Height;
                }
            }

            // Clamp position so the window stays within bounds.
            var w = !double.IsNaN(window.Width) && window.Width > 0 ? window.Width : window.ActualWidth;
            var h = !double.IsNaN(window.Height) && window.Height > 0 ? window.Height : window.ActualHeight;

            // A Width or Height of NaN means auto-sized, so the rendered size is used instead. If
            // the window has not been laid out yet, that size can be 0, and clamping is skipped.
            if (w <= 0 || h <= 0)
            {
                return;
            }

            var maxLeft = workArea.Right - w;
            var maxTop = workArea.Bottom - h;

            // Min before Max means the left/top edge wins when the window is wider than the area:
            // a 2000-wide window in a 0..1920 area gets Left = max(min(L,-80), 0) = 0.
            var newLeft = Math.Max(Math.Min(window.Left, maxLeft), workArea.Left);
            var newTop = Math.Max(Math.Min(window.Top, maxTop), workArea.Top);

            // Setting Left or Top raises LocationChanged, which calls this method again. Writing
            // only when the shift exceeds half a unit lets that re-entry find nothing to change
            // and stop.
            if (Math.Abs(newLeft - window.Left) > 0.5)
            {
                window.Left = newLeft;
            }

            if (Math.Abs(newTop - window.Top) > 0.5)
            {
                window.Top = newTop;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to clamp window to working area");
        }
    }

    private sealed class DelegateDisposable : IDisposable
    {
        private readonly Action _dispose;
        /// <summary>
        /// Makes Dispose idempotent, so the action runs once no matter how often Dispose is called.
        /// </summary>
        private bool _disposed;

        public DelegateDisposable(Action dispose)
        {
            _dispose = dispose;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _dispose();
        }
    }

    private const uint MONITOR_DEFAULTTONEAREST = 2;

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Keys are held weakly, so an attached window that is never closed can still be collected. The
    /// value is only a marker of presence.
    /// </summary>
    private readonly ConditionalWeakTable<Window, object> _attachedWindows = new();
}
