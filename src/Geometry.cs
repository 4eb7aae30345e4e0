/*
 * Maps between source pixels of a captured window and the screen rectangle it is drawn into.
 * render is the on-screen rect and source is the part of the capture shown there, so one source
 * pixel spans render.Width/source.Width screen pixels across. On top of this mapping the class
 * derives the minimap band and how much of it is visible, checks frame plausibility and converts
 * display selections. It also fits or crops images to a ratio and keeps windows on a screen. Most
 * methods return Rectangle.Empty or their input unchanged on zero or negative sizes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HuntMultiView {
    // Pure geometry helpers — no state, no WinForms side effects (only screen
    // enumeration in ClampToScreens).
    internal static class Geometry {
        // The analysis region inside the on-screen `render` rect: the manual
        // region when one is set, otherwise the shaped band of the full client.
        public static Rectangle AnalysisRegion(Rectangle render, Rectangle source, Size full, RegionSpec manual) {
            if (render.Width < 8 || render.Height < 8) return Rectangle.Empty;
            if (manual != null) {
                // With a manual region, only the render rect is passed on; source and full sizes
                // play no part.
                return manual.ToRectangle(render);
            }
            if (source.Width <= 0 || source.Height <= 0 || full.Width <= 0 || full.Height <= 0) return Rectangle.Empty;
            return AnalysisRegion(render, source, new Rectangle(Point.Empty, full), false);
        }
        // game = rectangle of the target window in source pixels.
        public static Rectangle AnalysisRegion(Rectangle render, Rectangle source, Rectangle game, bool loose) {
            if (render.Width < 8 || render.Height < 8) return Rectangle.Empty;
            return Rectangle.Intersect(render, AnalysisBand(render, source, game, loose));
        }
        // Fraction of the shaped minimap band visible on screen (unclipped =
        // 1.0).
        public static double AnalysisBandVisible(Rectangle render, Rectangle source,
                                                 Rectangle game, bool loose) {
            if (render.Width < 8 || render.Height < 8) return 0;
            Rectangle band = AnalysisBand(render, source, game, loose);
            if (band.Width <= 0 || band.Height <= 0) return 0;
            Rectangle visible = Rectangle.Intersect(render, band);
            if (visible.Width <= 0 || visible.Height <= 0) return 0;
            // Example: a 100x50 band of which 60x50 lies inside render gives 3000/5000 = 0.6.
            return (double)visible.Width * visible.Height
                 / ((double)band.Width * band.Height);
        }
        // A minimap frame must sit near the top-left of the game area and
        // have a plausible size relative to it.
        public static bool MinimapFramePlausible(Rectangle frame, Rectangle render, Rectangle source,
                                                 Rectangle game, bool loose) {
            if (frame.Width <= 0 || frame.Height <= 0 || source.Width <= 0 || source.Height <= 0 ||
                game.Width <= 0 || game.Height <= 0 || render.Width <= 0 || render.Height <= 0) {
                return false;
            }
            double rx = (double)render.Width / source.Width;
            double ry = (double)render.Height / source.Height;
            double gw = game.Width * rx;
            double gh = game.Height * ry;
            if (gw < 40 || gh < 30) return false;  // too small to house a minimap
            // relLeft and relTop give the frame's top-left as a fraction of the game area's
            // on-screen size, measured from where the game origin lands on screen. With scale 1,
            // everything at the origin and a game 1000 wide, a frame at x=20 gives 0.02, inside
            // the strict limit of 0.03.
            double relLeft = (frame.Left - (render.X + (game.X - source.X) * rx)) / gw;
            double relTop = (frame.Top - (render.Y + (game.Y - source.Y) * ry)) / gh;
            double relW = frame.Width / gw;
            double relH = frame.Height / gh;
            if (relLeft < -0.006 || relLeft > (loose ? 0.06 : 0.03)) return false;
            if (relTop < 0.04 || relTop > (loose ? 0.20 : 0.14)) return false;
            return relW >= 0.05 && relW <= 0.36 && relH >= 0.035 && relH <= 0.40;
        }
        // The shaped minimap band in screen pixels, derived from the game
        // rectangle in source pixels.
        static Rectangle AnalysisBand(Rectangle render, Rectangle source, Rectangle game, bool loose) {
            if (source.Width <= 0 || source.Height <= 0 || game.Width <= 0 || game.Height <= 0) return Rectangle.Empty;
            double rx = (double)render.Width / source.Width;
            double ry = (double)render.Height / source.Height;
            // The band runs from 8 screen pixels right of the game's left edge to the inset
            // fraction of its width plus 8, and between the top and bottom fractions of its
            // height. In strict mode, with a 1000x600 game at the source origin and render equal
            // to source, that gives left 8, top 33, right 213, bottom 126.
            double inset = loose ? 0.245 : 0.205;
            double top = loose ? 0.035 : 0.055;
            double bottom = loose ? 0.27 : 0.21;
            return Rectangle.FromLTRB(
                render.X + (int)Math.Round((game.X - source.X) * rx) + 8,
                render.Y + (int)Math.Round((game.Y + game.Height * top - source.Y) * ry),
                render.X + (int)Math.Round((game.X + game.Width * inset - source.X) * rx) + 8,
                render.Y + (int)Math.Round((game.Y + game.Height * bottom - source.Y) * ry));
        }
        // Analysis scale, clamped at 0.1 so a degenerate layout cannot
        // divide by about zero.
        public static float AnalysisScale(Rectangle render, Rectangle source, Size full, bool rune) {
            if (source.Width <= 0) return 1f;
            // Example: render width 800, full width 1600, source width 1600, rune false: 800 ×
            // 1600 / 1600 × 0.15 / 150 = 0.8.
            return Math.Max(0.1f, (float)(render.Width * full.Width) / source.Width
                * (rune ? 0.205f : 0.15f) / 150f);
        }
        // Ratio of the horizontal to the vertical render scale.
        public static float AnalysisYCorrection(Rectangle render, Rectangle source) {
            if (render.Height <= 0 || source.Width <= 0 || source.Height <= 0) return 1f;
            // Equals 1 when both axes are scaled alike; render 800x400 over source 1600x1000 gives
            // 0.5 / 0.4 = 1.25.
            return ((float)render.Width / source.Width) / ((float)render.Height / source.Height);
        }
        // Selection in a displayed image → source pixels, clamped to the
        // source. Floor/ceiling so the selected area never shrinks.
        public static Rectangle DisplaySelectionToSource(Rectangle selection, Size image, Rectangle source) {
            if (image.Width <= 0 || image.Height <= 0 || source.Width <= 0 || source.Height <= 0) return Rectangle.Empty;
            Rectangle s = Rectangle.Intersect(new Rectangle(Point.Empty, image), selection);
            if (s.Width <= 0 || s.Height <= 0) return Rectangle.Empty;
            // Example: a 300x300 image over a 400x400 source at the origin maps selection edges 10
            // and 110 to floor(13.3) = 13 and ceil(146.7) = 147.
            return Rectangle.Intersect(source, Rectangle.FromLTRB(
                source.X + (int)Math.Floor((double)(s.Left * source.Width) / image.Width),
                source.Y + (int)Math.Floor((double)(s.Top * source.Height) / image.Height),
                source.X + (int)Math.Ceiling((double)(s.Right * source.Width) / image.Width),
                source.Y + (int)Math.Ceiling((double)(s.Bottom * source.Height) / image.Height)));
        }
        public static Rectangle Fit(Rectangle bounds, Size source) {
            if (source.Width <= 0 || source.Height <= 0 || bounds.Width <= 0 || bounds.Height <= 0) {
                return bounds;
            }
            // The smaller scale factor keeps the whole source inside bounds, and the result is
            // centered; bounds 800x600 with a 1920x1080 source give scale 0.4167, size 800x450 and
            // a top offset of 75.
            double scale = Math.Min(
                (double)bounds.Width / source.Width,
                (double)bounds.Height / source.Height);
            int width = (int)Math.Round(source.Width * scale);
            int height = (int)Math.Round(source.Height * scale);
            if (width < 1) width = 1;
            if (height < 1) height = 1;
            if (width > bounds.Width) width = bounds.Width;
            if (height > bounds.Height) height = bounds.Height;
            return new Rectangle(
                bounds.X + (bounds.Width - width) / 2,
                bounds.Y + (bounds.Height - height) / 2,
                width,
                height);
        }
        // Center-crop the source to the target's ratio, no stretching.
        // Degenerate inputs return the whole source.
        public static Rectangle Cover(Rectangle source, Size target) {
            if (source.Width <= 0 || source.Height <= 0 ||
                target.Width <= 0 || target.Height <= 0) {
                return source;
            }
            double targetRatio = (double)target.Width / target.Height;
            double sourceRatio = (double)source.Width / source.Height;
            // Nearly equal ratios return the source unchanged instead of cropping a rounding-sized
            // sliver.
            if (Math.Abs(sourceRatio - targetRatio) < 0.0005) return source;
            if (sourceRatio > targetRatio) {
                // Example: a 1920x1080 source for a 4:3 target gives cropWidth round(1080 × 1.333)
                // = 1440, offset (1920 − 1440) / 2 = 240.
                int cropWidth = (int)Math.Round(source.Height * targetRatio);
                if (cropWidth < 1) cropWidth = 1;
                if (cropWidth > source.Width) cropWidth = source.Width;
                return new Rectangle(
                    source.X + (source.Width - cropWidth) / 2,
                    source.Y,
                    cropWidth,
                    source.Height);
            }
            int cropHeight = (int)Math.Round(source.Width / targetRatio);
            if (cropHeight < 1) cropHeight = 1;
            if (cropHeight > source.Height) cropHeight = source.Height;
            return new Rectangle(
                source.X,
                source.Y + (source.Height - cropHeight) / 2,
                source.Width,
                cropHeight);
        }
        public static Rectangle ClampToScreens(Rectangle bounds, Size minimum) {
            if (bounds.Width < minimum.Width) bounds.Width = minimum.Width;
            if (bounds.Height < minimum.Height) bounds.Height = minimum.Height;
            Screen target = null;
            long best = 0;
            // Picks the screen whose working area overlaps bounds the most; when nothing overlaps,
            // best stays 0 and the primary screen is used.
            foreach (Screen s in Screen.AllScreens) {
                Rectangle i = Rectangle.Intersect(s.WorkingArea, bounds);
                long area = Math.Max(0, i.Width) * (long)Math.Max(0, i.Height);
                if (area > best) {
                    best = area;
                    target = s;
                }
            }
            Screen work = target ?? Screen.PrimaryScreen;
            Rectangle workingArea = work.WorkingArea;
            if (bounds.Width > workingArea.Width) bounds.Width = workingArea.Width;
            if (bounds.Height > workingArea.Height) bounds.Height = workingArea.Height;
            // If less than a 200x120 area is visible, or the whole window when it is smaller, the
            // window is centered on the chosen screen instead of being nudged; an 800x600 window
            // needs 24000 visible pixels.
            long minArea = Math.Min(bounds.Width, 200L) * Math.Min(bounds.Height, 120L);
            if (best < minArea) {
                bounds.X = workingArea.X + (workingArea.Width - bounds.Width) / 2;
                bounds.Y = workingArea.Y + (workingArea.Height - bounds.Height) / 2;
                return bounds;
            }
            // Right and bottom are pulled in first and left and top after; since the size is
            // already capped to the working area, the window ends fully inside it.
            if (bounds.Right > workingArea.Right) bounds.X = workingArea.Right - bounds.Width;
            if (bounds.Bottom > workingArea.Bottom) bounds.Y = workingArea.Bottom - bounds.Height;
            if (bounds.X < workingArea.X) bounds.X = workingArea.X;
            if (bounds.Y < workingArea.Y) bounds.Y = workingArea.Y;
            return bounds;
        }
    }
}
