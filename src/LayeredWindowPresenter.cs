/*
 * Wraps UpdateLayeredWindow for HudSurface's two upload paths. Upload sends whatever bitmap is
 * selected in a memory DC, moving the window to location and blending by per-pixel alpha. Apply
 * builds such a DC for any Bitmap: it makes a temporary GDI copy, selects it and calls Upload. Its
 * finally block then undoes each step in reverse order and skips any step that never happened.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace HuntMultiView
{
    internal static class LayeredWindowPresenter
    {
        // Uploads the premultiplied 32-bit bitmap already selected into
        // memoryDc to the layered window.
        internal static bool Upload(IntPtr handle, Point location, Size dimensions,
            IntPtr screenDc, IntPtr memoryDc)
        {
            NativeMethods.POINT destination = new NativeMethods.POINT(
                location.X, location.Y);
            // Reading starts at the bitmap's top-left corner, and the size passed is the full
            // bitmap, so the window takes the bitmap's dimensions.
            NativeMethods.POINT source = new NativeMethods.POINT(0, 0);
            NativeMethods.PSIZE size = new NativeMethods.PSIZE
            {
                x = dimensions.Width,
                y = dimensions.Height
            };
            // A constant alpha of 255 leaves each pixel's own alpha unscaled. AC_SRC_ALPHA expects
            // premultiplied colour values.
            NativeMethods.BLENDFUNCTION blend = new NativeMethods.BLENDFUNCTION
            {
                BlendOp = NativeMethods.AC_SRC_OVER,
                SourceConstantAlpha = 255,
                AlphaFormat = NativeMethods.AC_SRC_ALPHA
            };

            // The color key argument 0 is ignored under ULW_ALPHA. A false result is what makes
            // HudSurface.Present switch to Apply.
            return NativeMethods.UpdateLayeredWindow(
                handle, screenDc, ref destination, ref size, memoryDc,
                ref source, 0, ref blend, NativeMethods.ULW_ALPHA);
        }

        internal static bool Apply(IntPtr handle, Point location, Bitmap bitmap)
        {
            if (handle == IntPtr.Zero || bitmap == null)
                return false;

            // All handles start at zero so the finally block can tell which ones were acquired.
            IntPtr screenDc = IntPtr.Zero;
            IntPtr memoryDc = IntPtr.Zero;
            IntPtr imageHandle = IntPtr.Zero;
            IntPtr previous = IntPtr.Zero;

            try
            {
                screenDc = NativeMethods.GetDC(IntPtr.Zero);
                memoryDc = NativeMethods.CreateCompatibleDC(screenDc);
                if (memoryDc == IntPtr.Zero)
                    return false;

                // Fully transparent background for the GDI copy of the bitmap.
                imageHandle = bitmap.GetHbitmap(Color.FromArgb(0));
                if (imageHandle == IntPtr.Zero)
                    return false;

                // Upload reads from whatever bitmap is selected in memoryDc, so the copy must be
                // selected before the call.
                previous = NativeMethods.SelectObject(memoryDc, imageHandle);
                if (previous == IntPtr.Zero ||
                    previous == NativeMethods.HGDI_ERROR)
                {
                    return false;
                }

                return Upload(handle, location, bitmap.Size, screenDc, memoryDc);
            }
            finally
            {
                // Cleanup runs in reverse order of acquisition, with the copy deselected before
                // the DC and the copy are deleted.
                if (previous != IntPtr.Zero && previous != NativeMethods.HGDI_ERROR)
                    NativeMethods.SelectObject(memoryDc, previous);
                if (memoryDc != IntPtr.Zero)
                    NativeMethods.DeleteDC(memoryDc);
                if (imageHandle != IntPtr.Zero)
                    NativeMethods.DeleteObject(imageHandle);
                if (screenDc != IntPtr.Zero)
                    NativeMethods.ReleaseDC(IntPtr.Zero, screenDc);
            }
        }
    }
}
