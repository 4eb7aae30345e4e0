/*
 * Allocates a fixed-size 32-bit drawing surface for an overlay and pushes it to a layered window.
 * The constructor first tries a native DIB section selected into a memory DC, and wraps its pixel
 * memory in a premultiplied Bitmap so that drawing through Image writes straight into native
 * memory. If any step fails, the partly built handles are released and a managed bitmap is used
 * instead. Present uploads directly from that DC, and after the first rejected upload it switches
 * for good to LayeredWindowPresenter.Apply, which copies the bitmap on every call.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace HuntMultiView
{
    // Owns a 32bpp premultiplied bitmap, backed by a GDI DIB section selected
    // into a memory device context when one can be created, so it can be
    // uploaded directly to a layered window. Falls back to a managed bitmap.
    internal sealed class HudSurface : IDisposable
    {
        private IntPtr _dc;
        private IntPtr _dib;
        private IntPtr _previous;
        private bool _compatibilityUpload;

        internal HudSurface(Size size)
        {
            if (size.Width <= 0 || size.Height <= 0)
                throw new ArgumentOutOfRangeException("size");

            try
            {
                // TryCreate can return false or throw partway through, which leaves some of the
                // native handles set in fields.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT &&
                    TryCreate(size))
                {
                    return;
                }
            }
            catch (ExternalException) { }
            catch (ArgumentException) { }
            catch (OutOfMemoryException) { }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
            finally
            {
                // This finally block also runs after the successful return. Image is set only as
                // the last step of TryCreate, so a null Image means failure, and the partial DC
                // and DIB are freed before the fallback is built.
                if (Image == null)
                    ReleaseDib();
            }

            // _dc stays zero here, so Present always takes the copying path for this surface.
            Image = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
        }

        internal Bitmap Image
        {
            get;
            private set;
        }

        private bool TryCreate(Size size)
        {
            // Width 800 gives 3200 bytes per row, and 4-byte pixels need no row padding. A width
            // large enough to overflow throws OverflowException, which is not in the constructor's
            // catch list.
            int stride = checked(size.Width * 4);
            NativeMethods.BitmapInfoHeader header =
                new NativeMethods.BitmapInfoHeader();
            header.Size = (uint)Marshal.SizeOf(typeof(NativeMethods.BitmapInfoHeader));
            header.Width = size.Width;
            header.Height = -size.Height; // Negative height: top-down rows.
            header.Planes = 1;
            header.BitCount = 32;

            // Each early false leaves the handles created so far in the fields, so that the
            // constructor's finally can release them.
            _dc = NativeMethods.CreateCompatibleDC(IntPtr.Zero);
            if (_dc == IntPtr.Zero)
                return false;

            IntPtr bits;
            _dib = NativeMethods.CreateDIBSection(_dc, ref header,
                NativeMethods.DIB_RGB_COLORS, out bits, IntPtr.Zero, 0);
            if (_dib == IntPtr.Zero || bits == IntPtr.Zero)
                return false;

            // Upload reads the pixels from the DC, so the DIB must be selected into it. The old
            // object is kept so ReleaseDib can put it back.
            _previous = NativeMethods.SelectObject(_dc, _dib);
            if (_previous == IntPtr.Zero || _previous == NativeMethods.HGDI_ERROR)
                return false;

            // The Bitmap uses the DIB memory rather than a copy of it, so that memory must outlive
            // Image.
            Image = new Bitmap(
                size.Width,
                size.Height,
                stride,
                PixelFormat.Format32bppPArgb,
                bits);
            return true;
        }

        internal bool Present(IntPtr handle, Point location)
        {
            if (Image == null || handle == IntPtr.Zero)
                return false;

            if (_dc != IntPtr.Zero && !_compatibilityUpload)
            {
                if (LayeredWindowPresenter.Upload(handle, location, Image.Size,
                    IntPtr.Zero, _dc))
                {
                    return true;
                }

                // The direct upload failed; use the copying path from now on.
                _compatibilityUpload = true;
            }

            // The copying path makes a new GDI bitmap on every call.
            return LayeredWindowPresenter.Apply(handle, location, Image);
        }

        private void ReleaseDib()
        {
            // The original object is reselected before deletion so that the DIB is not deleted
            // while it is still selected.
            if (_dc != IntPtr.Zero && _previous != IntPtr.Zero &&
                _previous != NativeMethods.HGDI_ERROR)
            {
                NativeMethods.SelectObject(_dc, _previous);
            }
            if (_dc != IntPtr.Zero) NativeMethods.DeleteDC(_dc);
            if (_dib != IntPtr.Zero) NativeMethods.DeleteObject(_dib);
            // Zeroing the fields makes repeated calls, such as Dispose after the constructor's
            // cleanup, do nothing.
            _dc = _dib = _previous = IntPtr.Zero;
        }

        public void Dispose()
        {
            // The bitmap goes first because it points into DIB memory that ReleaseDib frees.
            if (Image != null)
            {
                Image.Dispose();
                Image = null;
            }
            ReleaseDib();
        }
    }
}
