/*
 * Describes a source window's geometry as reported by a DWM thumbnail and the Win32 window and
 * client rectangles, and turns a selection in client coordinates into DWM thumbnail properties.
 * Read queries the three sizes. FromSizes picks either the client area or the whole window and
 * asks DetectScale for a pixel-density ratio. Properties maps the selection into texture pixels
 * through ToTexture. SelectionOnPreview scales a source selection into the pixel space of a
 * preview image.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace HuntMultiView
{
    internal struct SideSourceFrame
    {
        /// <summary>
        /// Size from DwmQueryThumbnailSourceSize, or Empty when there was no thumbnail or the query
        /// failed.
        /// </summary>
        internal Size TextureSize;
        /// <summary>
        /// Always anchored at the origin; a zero width or height means no usable size was read.
        /// </summary>
        internal Rectangle Client;
        /// <summary>
        /// Texture pixels per client pixel; 1.0 unless DetectScale found a distinct ratio.
        /// </summary>
        internal double Scale;
        internal bool WholeWindow;

        internal bool IsValid { get { return Client.Width > 0 && Client.Height > 0; } }
        internal Size Size { get { return Client.Size; } }

        /// <summary>
        /// Clips the selection to the frame and then scales it by Scale. Example: with Scale 1.5,
        /// selection (10,20,100,50) has LTRB 10,20,110,70, which becomes 15,30,165,105, a texture
        /// rectangle 150 × 75.
        /// </summary>
        internal Rectangle ToTexture(Rectangle selection)
        {
            Rectangle intersection = Rectangle.Intersect(
                new Rectangle(Point.Empty, Size), selection);
            if (intersection.Width <= 0 || intersection.Height <= 0) return Rectangle.Empty;
            double ratio = Scale > 0 ? Scale : 1.0;
            if (Math.Abs(ratio - 1.0) < 0.000001) return intersection;
            Rectangle texture = Rectangle.FromLTRB(
                (int)Math.Round(intersection.Left * ratio), (int)Math.Round(intersection.Top * ratio),
                (int)Math.Round(intersection.Right * ratio), (int)Math.Round(intersection.Bottom * ratio));
            // Rounding at small ratios can collapse an edge, so the result keeps at least one
            // pixel on each axis.
            if (texture.Width < 1) texture.Width = 1;
            if (texture.Height < 1) texture.Height = 1;
            return texture;
        }

        /// <summary>
        /// Compares the client rectangle, the whole-window mode and the scale; TextureSize is not
        /// compared.
        /// </summary>
        internal bool SameGeometry(SideSourceFrame other)
        {
            return Client == other.Client && WholeWindow == other.WholeWindow &&
                Math.Abs(Scale - other.Scale) < 0.000001;
        }
    }

    internal static class SideSourceGeometry
    {
        internal const int FillHeight = 3;

        /// <summary>
        /// Bits for dwFlags that tell DWM which fields of the properties structure to apply.
        /// </summary>
        private const uint DwmTnpRectDestination = 0x1;
        private const uint DwmTnpRectSource = 0x2;
        private const uint DwmTnpOpacity = 0x4;
        private const uint DwmTnpVisible = 0x8;
        private const uint DwmTnpSourceClientAreaOnly = 0x10;

        /// <summary>
        /// Each query that fails leaves its size Empty. A minimized window yields no client size,
        /// so FromSizes falls back to whole-window mode.
        /// </summary>
        internal static SideSourceFrame Read(IntPtr window, IntPtr thumbnail)
        {
            NativeMethods.PSIZE sourceSize;
            Size texture = Size.Empty;
            if (thumbnail != IntPtr.Zero &&
                NativeMethods.DwmQueryThumbnailSourceSize(thumbnail, out sourceSize) == 0)
                texture = new Size(sourceSize.x, sourceSize.y);

            NativeMethods.RECT windowRect;
            Size windowSize = Size.Empty;
            if (NativeMethods.GetWindowRect(window, out windowRect))
                windowSize = new Size(windowRect.Right - windowRect.Left, windowRect.Bottom - windowRect.Top);

            NativeMethods.RECT clientRect;
            Size client = Size.Empty;
            if (!NativeMethods.IsIconic(window) && NativeMethods.GetClientRect(window, out clientRect))
                client = new Size(clientRect.Right - clientRect.Left, clientRect.Bottom - clientRect.Top);
            return FromSizes(texture, windowSize, client);
        }

        /// <summary>
        /// Stable DWM thumbnails expose a client-area source and may have higher
        /// pixel density than GetClientRect on a scaled display.
        /// </summary>
        internal static SideSourceFrame FromSizes(Size texture, Size window, Size client)
        {
            // The client size wins whenever it is non-empty. Otherwise the frame switches to
            // whole-window mode and uses the texture size, then the window size, and stays invalid
            // if both are empty.
            var frame = new SideSourceFrame { TextureSize = texture, Scale = 1.0 };
            if (client.Width > 0 && client.Height > 0)
            {
                frame.Client = new Rectangle(Point.Empty, client);
                frame.Scale = DetectScale(texture, window);
                return frame;
            }
            frame.WholeWindow = true;
            if (texture.Width > 0 && texture.Height > 0)
                frame.Client = new Rectangle(Point.Empty, texture);
            else if (window.Width > 0 && window.Height > 0)
                frame.Client = new Rectangle(Point.Empty, window);
            return frame;
        }

        /// <summary>
        /// Rejects the ratio when the axes disagree by more than 4%, when it lies within 0.06 of 1,
        /// or when it falls outside 0.2–5. Example: texture 2880×1620 over window 1920×1080 gives
        /// sx = sy = 1.5, so the result is 1.5. Texture 1940×1100 over 1920×1080 gives a ratio of
        /// about 1.014, so the result is 1.0.
        /// </summary>
        internal static double DetectScale(Size texture, Size window)
        {
            if (texture.Width <= 0 || texture.Height <= 0 || window.Width <= 0 || window.Height <= 0)
                return 1.0;
            double sx = texture.Width / (double)window.Width;
            double sy = texture.Height / (double)window.Height;
            if (Math.Abs(sx - sy) > 0.04 * Math.Max(sx, sy)) return 1.0;
            double ratio = (sx + sy) / 2.0;
            return (Math.Abs(ratio - 1.0) < 0.06 || ratio < 0.2 || ratio > 5.0) ? 1.0 : ratio;
        }

        /// <summary>
        /// Full-height fill for the side pane: the frame is scaled to the destination height. A
        /// result wider than the destination keeps the destination and trims the frame's sides
        /// equally; a narrower one is centred horizontally and shows the whole frame.
        /// </summary>
        internal static void FitHeight(Rectangle destination, Rectangle frame, out Rectangle render, out Rectangle source)
        {
            render = destination; source = frame;
            if (frame.Width <= 0 || frame.Height <= 0 || destination.Width <= 0 || destination.Height <= 0) return;
            double scale = destination.Height / (double)frame.Height;
            int width = (int)Math.Round(frame.Width * scale);
            if (width <= destination.Width)
            {
                render = new Rectangle(destination.X + (destination.Width - width) / 2, destination.Y, Math.Max(1, width), destination.Height);
                return;
            }
            int visible = Math.Max(1, Math.Min(frame.Width, (int)Math.Round(destination.Width / scale)));
            source = new Rectangle(frame.X + (frame.Width - visible) / 2, frame.Y, visible, frame.Height);
        }

        internal static NativeMethods.DWM_THUMBNAIL_PROPERTIES Properties(
            SideSourceFrame frame, Rectangle selectedSource, Rectangle destination)
        {
            // The selection is in client coordinates; ToTexture returns Empty when it misses the
            // frame.
            Rectangle source = frame.ToTexture(selectedSource);
            // fVisible hides the thumbnail whenever the frame, the mapped source or the
            // destination is empty. fSourceClientAreaOnly is false in whole-window mode.
            return new NativeMethods.DWM_THUMBNAIL_PROPERTIES
            {
                dwFlags = DwmTnpSourceClientAreaOnly |
                    DwmTnpRectSource | DwmTnpRectDestination |
                    DwmTnpOpacity | DwmTnpVisible,
                rcSource = NativeMethods.RECT.FromRectangle(source),
                rcDestination = NativeMethods.RECT.FromRectangle(destination),
                fSourceClientAreaOnly = !frame.WholeWindow,
                fVisible = frame.IsValid && source.Width > 0 && source.Height > 0 &&
                    destination.Width > 0 && destination.Height > 0,
                opacity = 255
            };
        }

        /// <summary>
        /// Example: a 1920×1080 source shown in a 960×540 preview maps selection LTRB
        /// 100,50,500,350 to 50,25,250,175. The selection is clipped to the source first.
        /// </summary>
        internal static Rectangle SelectionOnPreview(Rectangle selected, Size source, Size preview)
        {
            if (source.Width <= 0 || source.Height <= 0 || preview.Width <= 0 || preview.Height <= 0)
                return Rectangle.Empty;
            selected = Rectangle.Intersect(new Rectangle(Point.Empty, source), selected);
            return Rectangle.FromLTRB(
                (int)Math.Round(selected.Left * preview.Width / (double)source.Width),
                (int)Math.Round(selected.Top * preview.Height / (double)source.Height),
                (int)Math.Round(selected.Right * preview.Width / (double)source.Width),
                (int)Math.Round(selected.Bottom * preview.Height / (double)source.Height));
        }
    }
}
