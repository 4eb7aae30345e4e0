/*
 * Declares the Windows API calls the program makes: window enumeration and geometry from
 * user32.dll, desktop composition thumbnails from dwmapi.dll, and the memory DCs and DIB sections
 * behind layered windows from gdi32.dll, with the structures and constants those calls take.
 * IsCloaked and TryGetDpi wrap the two queries that callers treat as plain answers.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace HuntMultiView
{
    internal static class NativeMethods
    {
        internal delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Index for the extended window style in GetWindowLong and SetWindowLong; OR-ing
        /// WS_EX_TRANSPARENT into that value on a layered window lets mouse input fall through to
        /// whatever lies beneath.
        /// </summary>
        internal const int GWL_EXSTYLE = -20;
        internal const int WS_EX_TRANSPARENT = 0x20;
        /// <summary>
        /// With GetWindow, returns the window just above the given one in z-order, so walking it
        /// repeatedly reaches every window stacked on top.
        /// </summary>
        internal const uint GW_HWNDPREV = 3;
        /// <summary>
        /// WM_SIZING arrives repeatedly while an edge is dragged, and WM_ENTERSIZEMOVE once when
        /// the move or resize loop begins.
        /// </summary>
        internal const int WM_SIZING = 0x0214;
        internal const int WM_ENTERSIZEMOVE = 0x0231;
        /// <summary>
        /// DwmUpdateThumbnailProperties only applies the fields whose flag is set in dwFlags, so
        /// this bit must be set for fVisible to take effect.
        /// </summary>
        internal const uint DWM_TNP_VISIBLE = 0x8;
        internal const int DWMWA_CLOAKED = 14;
        internal const uint DIB_RGB_COLORS = 0;
        /// <summary>
        /// ULW_ALPHA makes UpdateLayeredWindow use the BLENDFUNCTION; with AC_SRC_ALPHA the alpha
        /// is per pixel and the bitmap's colours must already be premultiplied by it.
        /// </summary>
        internal const int ULW_ALPHA = 2;
        internal const byte AC_SRC_OVER = 0;
        internal const byte AC_SRC_ALPHA = 1;
        /// <summary>
        /// SelectObject's failure value for regions; other object types report failure as a zero
        /// handle.
        /// </summary>
        internal static readonly IntPtr HGDI_ERROR = new IntPtr(-1);

        /// <summary>
        /// Holds edges, not a size: width is Right - Left. FromRectangle copies edges directly
        /// because Rectangle.Right and Bottom are exclusive like RECT's, e.g. (10, 20, 100 × 50)
        /// becomes 10, 20, 110, 70.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct RECT
        {
            public int Left, Top, Right, Bottom;
            internal static RECT FromRectangle(Rectangle r)
            {
                return new RECT { Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom };
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct POINT
        {
            public int x, y;
            public POINT(int x, int y) { this.x = x; this.y = y; }
        }

        /// <summary>
        /// Mirrors the native SIZE, so x is the width and y the height; it is used both as
        /// UpdateLayeredWindow's size and as the thumbnail source size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct PSIZE
        {
            public int x, y;
        }

        /// <summary>
        /// Field order and sizes must match the native layout; the two bools are marshalled as
        /// 4-byte BOOLs, and a wrong layout would shift every field after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DWM_THUMBNAIL_PROPERTIES
        {
            public uint dwFlags;
            public RECT rcDestination;
            public RECT rcSource;
            public byte opacity;
            [MarshalAs(UnmanagedType.Bool)] public bool fVisible;
            [MarshalAs(UnmanagedType.Bool)] public bool fSourceClientAreaOnly;
        }

        /// <summary>
        /// Size must be set to the structure's own byte size before use; a negative Height asks for
        /// a top-down bitmap whose first row is the top of the image.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct BitmapInfoHeader
        {
            public uint Size;
            public int Width, Height;
            public ushort Planes, BitCount;
            public uint Compression, SizeImage;
            public int XPelsPerMeter, YPelsPerMeter;
            public uint ClrUsed, ClrImportant;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct BLENDFUNCTION
        {
            public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        /// <summary>
        /// maxCount includes the terminating null, so a buffer sized from GetWindowTextLength needs
        /// one extra character or the last letter is cut off.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

        /// <summary>
        /// The return value is the thread id; the process id comes back through the out parameter.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool IsZoomed(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetClientRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ClientToScreen(IntPtr hWnd, ref POINT point);

        [DllImport("user32.dll")]
        internal static extern IntPtr WindowFromPoint(POINT point);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetWindow(IntPtr hWnd, uint command);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ShowWindowAsync(IntPtr hWnd, int command);

        [DllImport("user32.dll")]
        internal static extern int GetWindowLong(IntPtr hWnd, int index);

        [DllImport("user32.dll")]
        internal static extern int SetWindowLong(IntPtr hWnd, int index, int value);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

        /// <summary>
        /// Bound lazily, so on a system without this export the failure surfaces as
        /// EntryPointNotFoundException at the first call, not at load; callers go through TryGetDpi
        /// instead.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hWnd);

        /// <summary>
        /// Every DC from GetDC must be handed back with ReleaseDC on the same window handle.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern int ReleaseDC(IntPtr hWnd, IntPtr dc);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool UpdateLayeredWindow(IntPtr hWnd, IntPtr screenDc, ref POINT destination,
            ref PSIZE size, IntPtr sourceDc, ref POINT source, int colorKey, ref BLENDFUNCTION blend, int flags);

        /// <summary>
        /// A memory DC from here is freed with DeleteDC, after the previous object returned by
        /// SelectObject has been selected back in.
        /// </summary>
        [DllImport("gdi32.dll")]
        internal static extern IntPtr CreateCompatibleDC(IntPtr dc);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DeleteDC(IntPtr dc);

        /// <summary>
        /// bits receives a pointer to the pixel memory, which belongs to the returned bitmap and
        /// becomes invalid once DeleteObject frees it.
        /// </summary>
        [DllImport("gdi32.dll")]
        internal static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfoHeader header, uint usage,
            out IntPtr bits, IntPtr section, uint offset);

        [DllImport("gdi32.dll")]
        internal static extern IntPtr SelectObject(IntPtr dc, IntPtr gdiObject);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DeleteObject(IntPtr gdiObject);

        /// <summary>
        /// Returns an HRESULT, 0 on success; each registered thumbnail must be released with
        /// DwmUnregisterThumbnail.
        /// </summary>
        [DllImport("dwmapi.dll")]
        internal static extern int DwmRegisterThumbnail(IntPtr destination, IntPtr source, out IntPtr thumbnail);

        [DllImport("dwmapi.dll")]
        internal static extern int DwmUnregisterThumbnail(IntPtr thumbnail);

        [DllImport("dwmapi.dll")]
        internal static extern int DwmUpdateThumbnailProperties(IntPtr thumbnail, ref DWM_THUMBNAIL_PROPERTIES properties);

        [DllImport("dwmapi.dll")]
        internal static extern int DwmQueryThumbnailSourceSize(IntPtr thumbnail, out PSIZE size);

        [DllImport("dwmapi.dll")]
        internal static extern int DwmIsCompositionEnabled([MarshalAs(UnmanagedType.Bool)] out bool enabled);

        /// <summary>
        /// Blocks until the compositor has presented its next frame.
        /// </summary>
        [DllImport("dwmapi.dll")]
        internal static extern int DwmFlush();

        /// <summary>
        /// size is the byte count of the out value, here sizeof(int).
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hWnd, int attribute, out int value, int size);

        // Cloaked windows (other virtual desktops, suspended store apps) count as visible but show
        // nothing; a failed query means not cloaked.
        internal static bool IsCloaked(IntPtr hWnd)
        {
            int cloaked;
            // Both conditions must hold: a non-zero HRESULT returns false without reading cloaked,
            // and a zero value, meaning not cloaked, also returns false.
            return DwmGetWindowAttribute(hWnd, DWMWA_CLOAKED, out cloaked, sizeof(int)) == 0 && cloaked != 0;
        }

        // GetDpiForWindow exists from Windows 10 1607; before that, or for a bad handle, 96.
        internal static int TryGetDpi(IntPtr hWnd)
        {
            try
            {
                uint dpi = GetDpiForWindow(hWnd);
                // A zero answer is mapped to 96, the 100% baseline; at 150% scaling the call gives
                // 144, passed through unchanged.
                return dpi > 0 ? (int)dpi : 96;
            }
            catch (EntryPointNotFoundException) { return 96; }
        }
    }
}
