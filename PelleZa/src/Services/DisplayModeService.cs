/*
 * Lists the resolutions the connected display reports through the Win32 EnumDisplaySettings call,
 * reduced to distinct width and height pairs of at least 800x600 and sorted largest first.
 * GetOfferable narrows that list to a fixed table of game resolutions and to the aspect ratio of
 * the mode now in use, and it always keeps the current mode. NearestAvailable maps a saved
 * resolution onto a list when the exact size is gone. Every call asks Windows again; nothing is
 * cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services
{
    /// <summary>
    /// Record equality compares Width and Height, which lets the HashSet drop duplicate modes and
    /// lets Contains match against the supported table.
    /// </summary>
    public sealed record DisplayMode(int Width, int Height)
    {
        /// <summary>
        /// Multiplied as long so large sizes cannot overflow int.
        /// </summary>
        public long Pixels => (long)Width * Height;
        public override string ToString() => $"{Width} x {Height}";
    }

    /// <summary>
    /// Display resolutions from the Windows display mode table (EnumDisplaySettings).
    /// </summary>
    public sealed class DisplayModeService
    {
        // Resolutions DayZ supports.
        private static readonly DisplayMode[] DayZSupported =
        [
            new(800, 600),
            new(1024, 768),
            new(1280, 720),
            new(1280, 1024),
            new(1366, 768),
            new(1440, 900),
            new(1600, 900),
            new(1920, 1080),
            new(2560, 1080),
            new(2560, 1440),
            new(3440, 1440),
            new(3840, 2160),
            new(3840, 720),
            new(5760, 1080),
        ];
        private readonly ILogger<DisplayModeService> _logger;

        public DisplayModeService(ILogger<DisplayModeService> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// The mode Windows currently drives the connected panel at, or null when EnumDisplaySettings
        /// cannot report it.
        /// </summary>
        public DisplayMode? GetCurrent()
        {
            // dmSize must be set before the call so Windows knows which DEVMODE layout it is
            // given.
            var dev = new DEVMODE { dmSize = (ushort)Marshal.SizeOf<DEVMODE>() };
            // ENUM_CURRENT_SETTINGS asks for the mode in use rather than an entry from the mode
            // list; a null device name means the current display device.
            if (!EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref dev))
            {
                _logger.LogWarning("EnumDisplaySettings could not report the current display mode");
                return null;
            }
            return new DisplayMode((int)dev.dmPelsWidth, (int)dev.dmPelsHeight);
        }

        /// <summary>
        /// Distinct resolutions the connected display accepts, largest first. Colour depth,
        /// refresh rate and orientation are ignored, so 1920x1080 at 60Hz and 144Hz counts once.
        /// </summary>
        public IReadOnlyList<DisplayMode> GetAvailable()
        {
            var distinct = new HashSet<DisplayMode>();
            var dev = new DEVMODE { dmSize = (ushort)Marshal.SizeOf<DEVMODE>() };

            // Mode indices run from 0 until Windows returns false past the last one.
            for (var modeNum = 0; EnumDisplaySettings(null, modeNum, ref dev); modeNum++)
            {
                // Example: 640x480 fails the 800x600 minimum and is dropped, while 1920x1080 at
                // 60Hz and at 144Hz both pass and collapse into one entry.
                if (dev.dmPelsWidth >= MinimumPlayable.Width && dev.dmPelsHeight >= MinimumPlayable.Height)
                {
                    distinct.Add(new DisplayMode((int)dev.dmPelsWidth, (int)dev.dmPelsHeight));
                }
                // A fresh DEVMODE with dmSize set is passed on every call rather than reusing the
                // one Windows filled in.
                dev = new DEVMODE { dmSize = (ushort)Marshal.SizeOf<DEVMODE>() };
            }

            // Ties in pixel count go to the wider mode.
            var modes = distinct.OrderByDescending(m => m.Pixels).ThenByDescending(m => m.Width).ToList();
            _logger.LogInformation("Display offers {Count} distinct resolutions, largest {Largest}",
                modes.Count, modes.FirstOrDefault());
            return modes;
        }

        /// <summary>
        /// Resolutions worth offering in a picker: the panel's mode list narrowed to what DayZ
        /// supports and to the panel's own aspect ratio. The current mode is always kept even
        /// when the filters would remove it.
        /// </summary>
        public IReadOnlyList<DisplayMode> GetOfferable()
        {
            var current = GetCurrent();
            var available = GetAvailable();

            // Without a current mode there is no ratio to match, so the unfiltered list is
            // returned; an empty list also comes back as is.
            if (current is null || available.Count == 0)
            {
                return available;
            }

            // Example: a 2560x1440 panel gives 1.7778; 1366x768 (1.7786) differs by 0.0008 and
            // stays, while 1440x900 (1.6) and 1280x1024 (1.25) are dropped.
            var targetRatio = (double)current.Width / current.Height;
            var offerable = available
                .Where(m => DayZSupported.Contains(m))
                .Where(m => Math.Abs((double)m.Width / m.Height - targetRatio) < AspectTolerance)
                .ToList();

            // Keeps the current mode selectable even when it is missing from the game table or
            // smaller than the minimum.
            if (!offerable.Contains(current))
            {
                offerable.Add(current);
            }

            // Sorted again because an appended current mode sits at the end; unlike GetAvailable
            // there is no width tiebreak.
            offerable = offerable.OrderByDescending(m => (long)m.Width * m.Height).ToList();

            _logger.LogInformation(
                "Offering {Count} of {Total} display modes: supported by DayZ and matching {Ratio:F2}:1",
                offerable.Count, available.Count, targetRatio);
            return offerable;
        }

        /// <summary>
        /// Enumerates every display mode again on each call.
        /// </summary>
        public bool IsAvailable(int width, int height) =>
            GetAvailable().Any(m => m.Width == width && m.Height == height);

        /// <summary>
        /// When a player's saved resolution is no longer offered (they moved panels), hand back
        /// the largest offered mode that fits inside it; when none fits, the smallest offered mode.
        /// </summary>
        public static DisplayMode? NearestAvailable(IReadOnlyList<DisplayMode> modes, int width, int height)
        {
            // Null or empty input yields null.
            if (modes is null || modes.Count == 0)
            {
                return null;
            }
            var exact = modes.FirstOrDefault(m => m.Width == width && m.Height == height);
            if (exact is not null)
            {
                return exact;
            }
            // Example: with 1920x1080, 1600x900 and 1280x720 and a saved 1700x1000, only 1600x900
            // and 1280x720 fit, and 1600x900 wins. A saved 1024x600 fits none, so the smallest,
            // 1280x720, is returned. First cannot throw because the list is non-empty.
            return modes.Where(m => m.Width <= width && m.Height <= height)
                        .OrderByDescending(m => m.Pixels)
                        .FirstOrDefault()
                   ?? modes.OrderBy(m => m.Pixels).First();
        }

        /// <summary>
        /// Matches against every available mode, not the narrowed offerable list.
        /// </summary>
        public DisplayMode? NearestAvailable(int width, int height) =>
            NearestAvailable(GetAvailable(), width, height);

        // --- EnumDisplaySettings (user32) ------------------------------------

        private const int ENUM_CURRENT_SETTINGS = -1;

        /// <summary>
        /// Modes smaller than 800x600 are not offered.
        /// </summary>
        private static readonly DisplayMode MinimumPlayable = new(800, 600);

        /// <summary>
        /// Largest difference in width/height ratio for a mode to count as the panel's aspect ratio.
        /// </summary>
        private const double AspectTolerance = 0.02;

        /// <summary>
        /// CharSet.Unicode binds the wide-character EnumDisplaySettingsW, which returns false when
        /// the mode index is past the end or the call fails.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);

        // CharSet.Unicode binds the wide-character DEVMODE; all fields below are needed for its full size.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            /// <summary>
            /// Lengths are in characters; with Unicode marshalling each name field takes 64 bytes
            /// of the struct.
            /// </summary>
            private const int CCHDEVICENAME = 32;
            private const int CCHFORMNAME = 32;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string dmDeviceName;
            public ushort dmSpecVersion;
            public ushort dmDriverVersion;
            public ushort dmSize;
            public ushort dmDriverExtra;
            public uint dmFields;
            /// <summary>
            /// dmPositionX through dmDisplayFixedOutput are the display side of a native union
            /// shared with printer fields, and together they fill the same 16 bytes.
            /// </summary>
            public int dmPositionX;
            public int dmPositionY;
            public uint dmDisplayOrientation;
            public uint dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
            public string dmFormName;
            public ushort dmLogPixels;
            public uint dmBitsPerPel;
            /// <summary>
            /// The only fields read back: the mode's width and height in pixels.
            /// </summary>
            public uint dmPelsWidth;
            public uint dmPelsHeight;
            public uint dmDisplayFlags;
            public uint dmDisplayFrequency;
            public uint dmICMMethod;
            public uint dmICMIntent;
            public uint dmMediaType;
            public uint dmDitherType;
            public uint dmReserved1;
            public uint dmReserved2;
            public uint dmPanningWidth;
            public uint dmPanningHeight;
        }
    }
}
