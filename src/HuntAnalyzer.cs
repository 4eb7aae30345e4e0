/*
 * Turns a captured minimap crop into per-frame detection results for one watch slot, and
 * separately finds grey bordered frames in a full capture. AnalyzeSlotFrame sends the crop down a
 * player path (AnalyzePlayer) and a rune path (AnalyzeRune). Each path shrinks the crop with
 * PrepareFrame, masks yellow or purple pixels and groups them with FindComponents, then filters
 * the groups by size and shape in ChoosePlayer or RuneCandidates. Movement anchors and rune tracks
 * live in a HuntRuntime that persists between calls, and elapsed times are measured between
 * successive now values, so a long gap or a change in frame size or scale resets that state.
 * SlotCropGeometry keeps crops as ratios and re-projects them onto whatever frame size is live.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace HuntMultiView
{
    // Scans minimap crops for the player marker and rune indicators.
    internal static class HuntEngine
    {
        /// <summary>
        /// PrepareFrame shrinks any crop above this pixel count so its area lands near it; e.g. a
        /// 1000x520 crop (520000 px) gets ratio sqrt(0.5) ≈ 0.707 and is scanned at about 707x368.
        /// </summary>
        private const int MaxAnalysisPixels = 260000;
        /// <summary>
        /// Reference diameters are in prepared-frame pixels at scale 1; MarkerSize and RuneSize
        /// multiply them by the prepared scale and apply a floor.
        /// </summary>
        private const float ReferenceMarkerSize = 4.5f;
        private const float ReferenceRuneSize = 4.2f;

        // Rune indicator confirmation tuning: an indicator must be a persistent
        // pop-up before it counts.
        const double RuneTrackTimeoutMs = 1050;  // a track not seen for this long is dropped
        /// <summary>
        /// All of these are checked in UpdateRuneState together with a 70% hit rate; e.g. with
        /// scans 200 ms apart, 6 frames arrive after about 1000 ms, so the 1300 ms rule is the one
        /// that decides.
        /// </summary>
        const int RuneConfirmFrames = 6;         // seen in at least this many frames...
        const double RuneConfirmMs = 1300;       // ... and for at least this long
        const int RuneMissTolerance = 2;         // tolerates a 1-2 frame flicker
        const double RuneClearMs = 1900;         // rune considered gone after this long out of view
        /// <summary>
        /// Measured from the last reported arrival, not from when the rune cleared, so a rune that
        /// disappears and returns within 8 s stays silent.
        /// </summary>
        const double RuneReArmMs = 8000;         // a second pop-up shortly after = same one (no repeat alert)

        /// <summary>
        /// Floor at 1.5 px keeps the size gates usable on tiny crops; e.g. scale 0.2 gives 0.9,
        /// which becomes 1.5.
        /// </summary>
        private static float MarkerSize(float scale) { float v = ReferenceMarkerSize * scale; return v < 1.5f ? 1.5f : v; }

        // Rune size scales with the minimap the same way markers do. At
        // reference capture size the rune is ~4.2px and the marker ~4.5px.
        private static float RuneSize(float scale) { float v = ReferenceRuneSize * scale; return v < 2.5f ? 2.5f : v; }

        /// <summary>
        /// playerScale and runeScale are passed separately and each path rescales its own copy.
        /// Both paths write into one AnalysisResult. An exception in one path resets only that
        /// path's tracking, so the other path still runs for this frame.
        /// </summary>
        public static AnalysisResult AnalyzeSlotFrame(Bitmap input, SlotState slot, float playerScale, float runeScale, DateTime now)
        {
            AnalysisResult result = new AnalysisResult();
            // A null slot yields an empty result and touches no state.
            if (slot == null) return result;
            if (!slot.AnalysisEnabled)
            {
                // With analysis off, the rune tracks are left untouched, and only the timer and
                // the analysis status change.
                slot.Hunt.PauseTimer();
                slot.Hunt.SuspendAnalysis("OFF");
                return result;
            }

            if (slot.HuntEnabled)
            {
                try
                {
                    // Copied before AnalyzePlayer because the movement threshold is read from the
                    // runtime, not from the slot.
                    slot.Hunt.MovementSensitivity = slot.MovementSensitivity;
                    AnalysisResult playerResult = AnalyzePlayer(input, slot.Hunt, playerScale, now);
                    result.PlayerDetected = playerResult.PlayerDetected;
                    result.MovementDetected = playerResult.MovementDetected;
                    result.PlayerPoint = playerResult.PlayerPoint;
                    result.YellowCandidates = playerResult.YellowCandidates;
                    // ResetTimer is called when the timer is not running as well as on movement,
                    // so a stopped timer is started by the first scanned frame.
                    if (!slot.Hunt.Running || playerResult.MovementDetected)
                        slot.Hunt.ResetTimer();
                }
                catch (Exception)
                {
                    // Dropping tracking means the next frame re-anchors instead of comparing
                    // against a partly updated anchor.
                    slot.Hunt.ResetPlayerTracking();
                    slot.Hunt.AnalysisStatus = "SCAN ERROR";
                }
            }
            else
            {
                slot.Hunt.PauseTimer();
                slot.Hunt.ResetPlayerTracking();
                slot.Hunt.AnalysisStatus = "TIMER OFF";
                slot.Hunt.RegionScale = playerScale;
            }

            if (slot.RuneAlertEnabled)
            {
                try
                {
                    AnalysisResult runeResult = AnalyzeRune(input, slot.Hunt, runeScale, now);
                    result.RuneDetected = runeResult.RuneDetected;
                    result.RuneArrived = runeResult.RuneArrived;
                    result.RunePoint = runeResult.RunePoint;
                    result.PurpleCandidates = runeResult.PurpleCandidates;
                }
                catch (Exception)
                {
                    slot.Hunt.ResetRuneTracking();
                    slot.Hunt.RuneStatus = "SCAN ERROR";
                }
            }
            else
            {
                // Clearing tracks while the alert is off means that re-enabling it never confirms
                // a stale track.
                slot.Hunt.ResetRuneTracking();
                slot.Hunt.RuneStatus = "OFF";
            }

            return result;
        }

        // Dry run: does this crop contain a player marker of plausible size?
        // No runtime is touched. sizeFit is how far the marker's diameter is from
        // the expected one (log-distance; 0 = perfect).
        public static bool ProbePlayerMarker(Bitmap input, float scale, out float sizeFit)
        {
            sizeFit = float.MaxValue;
            if (input == null || input.Width < 4 || input.Height < 4) return false;
            // After this call scale is in prepared-frame pixels, so the later MarkerSize call
            // compares like with like.
            using (Bitmap working = PrepareFrame(input, ref scale))
            {
                List<PixelComponent> groups = FindComponents(working, false, scale);
                PixelComponent chosen = ChoosePlayer(groups, null, scale);
                if (chosen == null) return false;
                // The marker is a solid-ish filled square, so demand some fill and
                // solid yellow.
                if (chosen.YellowPurity < 0.55f || chosen.Density < 0.55f) return false;
                float diameter = (chosen.Width + chosen.Height) / 2.0f;
                // Log ratio, so being twice as large or half as large scores the same; at prepared
                // scale 1 a 9 px marker gives |ln(9/4.5)| ≈ 0.69 and a 4.5 px marker gives 0.
                // Diameters are floored at 0.5 px.
                sizeFit = (float)Math.Abs(Math.Log(Math.Max(0.5f, diameter) / MarkerSize(scale)));
                return true;
            }
        }

        // ---------------------------------------------------------------
        // Minimap frame detection
        // ---------------------------------------------------------------

        // Finds candidate minimap FRAMES: rectangular bordered regions in bright
        // grey. Returns every candidate, largest first, or an empty list when
        // nothing is found, so the caller can reject its own overlay.
        public static List<Rectangle> FindMinimapFrames(Bitmap picture)
        {
            List<Rectangle> candidates = new List<Rectangle>();
            // Inputs below 40x30 or above 4,000,000 pixels return an empty list; 1920x1080
            // (2,073,600) is scanned, while 2560x1600 (4,096,000) is not.
            if (picture == null || picture.Width < 40 || picture.Height < 30) return candidates;
            int w = picture.Width;
            int h = picture.Height;
            if ((long)w * h > 4000000L)
                return candidates;

            byte[] pixels;
            int stride = w * 4;
            // Rows are copied one at a time because BitmapData.Stride can include padding; the
            // copy packs the rows tightly at w*4 bytes.
            BitmapData data = picture.LockBits(new Rectangle(0, 0, w, h),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                pixels = new byte[stride * h];
                for (int y = 0; y < h; y++)
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), pixels, y * stride, stride);
            }
            finally { picture.UnlockBits(data); }

            // Grey value per pixel: the darkest channel when the pixel is
            // low-saturation, otherwise 0.
            byte[] grey = new byte[w * h];
            int pixel = 0;
            int offset = 0;
            while (pixel < grey.Length)
            {
                // Format32bppArgb is laid out in memory as B, G, R, A.
                int b = pixels[offset];
                int g = pixels[offset + 1];
                int r = pixels[offset + 2];
                int mn = Math.Min(r, Math.Min(g, b));
                int mx = Math.Max(r, Math.Max(g, b));
                // Grey = low saturation. 50/255 (~20%) keeps slightly tinted silver
                // walls while still rejecting colored UI.
                grey[pixel] = (mx - mn <= 50) ? (byte)mn : (byte)0;
                pixel++;
                offset += 4;
            }

            // Several brightness levels, so both bright and dimmed frames are found.
            int[] levels = { 175, 150, 125, 105 };
            for (int li = 0; li < levels.Length; li++)
                FramesAtLevel(grey, w, h, levels[li], candidates);

            // Biggest first: the minimap is the largest grey frame on screen.
            candidates.Sort(delegate(Rectangle a, Rectangle b) { return ((long)b.Width * b.Height).CompareTo((long)a.Width * a.Height); });
            return candidates;
        }

        // Convenience wrapper for callers that only want the strongest candidate.
        public static bool FindMinimapFrame(Bitmap picture, out Rectangle frame)
        {
            List<Rectangle> candidates = FindMinimapFrames(picture);
            // Rectangle.Empty is returned alongside false when nothing qualifies.
            frame = candidates.Count > 0 ? candidates[0] : Rectangle.Empty;
            return candidates.Count > 0;
        }

        /// <summary>
        /// Finds horizontal grey stripes at one brightness level, pairs top and bottom stripes into
        /// rectangles, and verifies side walls and a non-grey interior. Results are appended to
        /// found, which is shared across levels. Minimums at 1920x1080: minRun = 134 px, maxStripeH
        /// = 30 rows.
        /// </summary>
        private static void FramesAtLevel(byte[] grey, int w, int h, int level, List<Rectangle> found)
        {
            // A wall stripe must be a real wall: long and thin.
            int minRun = Math.Max(20, w * 7 / 100);
            int maxStripeH = Math.Max(5, h / 36);

            // --- horizontal wall stripes: every maximal run of grey pixels (gaps of
            // <= 2 px across, so noise and anti-aliased corners do not split it)
            // at least minRun wide. A run's height is computed during the scan by
            // merging runs up the rows, so this needs no second pass over the bitmap.
            // Each entry is int[]{ topRow, bottomRow, left, right }.
            List<int[]> stripes = new List<int[]>();
            for (int y = 0; y < h; y++)
            {
                int x = 0;
                int rowOff = y * w;
                while (x < w)
                {
                    if (grey[rowOff + x] < level) { x++; continue; }
                    int runStart = x;
                    int lastGrey = x;
                    int gap = 0;
                    // The run ends after three consecutive non-grey pixels or at the row's end;
                    // lastGrey excludes the trailing gap. E.g. pixels G G . . G . . . gives a run
                    // from 0 to 4.
                    while (x < w && gap <= 2)
                    {
                        if (grey[rowOff + x] >= level) { lastGrey = x; gap = 0; }
                        else gap++;
                        x++;
                    }
                    // x has already moved past the run, so a short run is skipped and is not
                    // rescanned.
                    if (lastGrey - runStart + 1 < minRun) continue;
                    bool joined = false;
                    // Searches from the newest stripe; a run joins a stripe whose bottom row is y
                    // or y-1 and whose left and right ends each lie within 4 px.
                    for (int s = stripes.Count - 1; s >= 0 && !joined; s--)
                    {
                        int[] st = stripes[s];
                        if (st[1] < y - 1)
                        {
                            // Rows are scanned top-down, so older stripes cannot merge.
                            if (st[1] < y - 6) break;
                            continue;
                        }
                        if (Math.Abs(st[2] - runStart) <= 4 && Math.Abs(st[3] - lastGrey) <= 4)
                        {
                            // Joining extends the bottom row and widens the extents, so the stripe
                            // height grows by one row per matching row.
                            st[1] = y;
                            st[2] = Math.Min(st[2], runStart);
                            st[3] = Math.Max(st[3], lastGrey);
                            joined = true;
                        }
                    }
                    if (!joined) stripes.Add(new int[4] { y, y, runStart, lastGrey });
                    // Abandons this level only; rectangles already found at brighter levels stay
                    // in found.
                    if (stripes.Count > 600) return; // hopelessly noisy layer
                }
            }

            // --- pair a top stripe with a bottom stripe of the same x-extent,
            // separated by a plausible frame height of wall and interior
            for (int a = 0; a < stripes.Count; a++)
            {
                int[] top = stripes[a];
                if (top[1] - top[0] >= maxStripeH) continue; // much taller than a wall: junk
                for (int b = 0; b < stripes.Count; b++)
                {
                    int[] bot = stripes[b];
                    if (bot[1] - bot[0] >= maxStripeH) continue;
                    // The bottom stripe must begin below the top stripe's last row, so a stripe is
                    // never paired with itself or with an overlapping stripe.
                    if (bot[0] <= top[1]) continue;
                    int frameW = Math.Max(top[3], bot[3]) - Math.Min(top[2], bot[2]) + 1;
                    // Edge tolerance grows with width; e.g. frameW 500 allows 20 px of mismatch at
                    // each end.
                    int tol = Math.Max(4, frameW / 25);
                    if (Math.Abs(top[2] - bot[2]) > tol || Math.Abs(top[3] - bot[3]) > tol) continue;
                    int left = Math.Min(top[2], bot[2]);
                    int right = Math.Max(top[3], bot[3]);
                    int frameH = bot[1] - top[0] + 1;
                    // Height must lie between max(10, W/9) and 3W; e.g. a 450 px wide frame needs
                    // a height from 50 to 1350 px.
                    if (frameH < Math.Max(10, frameW / 9) || frameH > frameW * 3) continue;

                    // The interior is the rows strictly between the two stripes, so the wall
                    // thickness is excluded.
                    int innerTop = top[1] + 1;
                    int innerBottom = bot[0] - 1;
                    int innerH = innerBottom - innerTop + 1;
                    if (innerH < 6) continue;

                    // --- side walls: a real frame has vertical wall runs at its
                    // inner left/right edges; two unrelated horizontal bars do not.
                    int leftHits = 0, rightHits = 0, innerGrey = 0, innerTotal = 0;
                    for (int row = innerTop; row <= innerBottom; row++)
                    {
                        int rOff = row * w;
                        bool lHit = false, rHit = false;
                        // The left probe covers left-2..left+3 and the right probe covers
                        // right-3..right+2, which tolerates a few pixels of wall misalignment.
                        for (int dx = -2; dx <= 3 && !lHit; dx++)
                        {
                            int px = left + dx;
                            if (px >= 0 && px < w && grey[rOff + px] >= level) lHit = true;
                        }
                        for (int dx = -3; dx <= 2 && !rHit; dx++)
                        {
                            int px = right + dx;
                            if (px >= 0 && px < w && grey[rOff + px] >= level) rHit = true;
                        }
                        if (lHit) leftHits++;
                        if (rHit) rightHits++;
                        // Interior sampling skips 2 rows next to each stripe and 5 px next to each
                        // wall, and samples every second column.
                        if (row >= innerTop + 2 && row <= innerBottom - 2)
                        {
                            for (int px = left + 5; px <= right - 5; px += 2)
                            {
                                innerTotal++;
                                if (grey[rOff + px] >= level) innerGrey++;
                            }
                        }
                    }
                    // Each side needs wall pixels on at least 55% of the interior rows; e.g.
                    // innerH 100 needs 55 hits on both sides.
                    if (leftHits * 100 < innerH * 55 || rightHits * 100 < innerH * 55) continue;
                    // and the interior must not be mostly grey itself
                    if (innerTotal > 0 && innerGrey * 100 > innerTotal * 25) continue;

                    // FromLTRB takes an exclusive right and bottom, so the +1 keeps the last wall
                    // column and row inside the rectangle.
                    Rectangle region = Rectangle.FromLTRB(left, top[0], right + 1, bot[1] + 1);

                    // --- dedupe across brightness levels
                    bool dup = false;
                    for (int i = 0; i < found.Count && !dup; i++)
                    {
                        Rectangle f = found[i];
                        dup = Math.Abs(f.Left - region.Left) <= 4 && Math.Abs(f.Top - region.Top) <= 4
                            && Math.Abs(f.Right - region.Right) <= 4 && Math.Abs(f.Bottom - region.Bottom) <= 4;
                    }
                    // A match within 4 px on all four edges counts as a duplicate, and the list is
                    // capped at 64 rectangles across all levels.
                    if (!dup && found.Count < 64) found.Add(region);
                }
            }
        }

        // Marker detection is size-gated, so yellow text and larger yellow UI
        // elements in the crop cannot qualify.
        public static AnalysisResult AnalyzePlayer(Bitmap input, HuntRuntime runtime, float scale, DateTime now)
        {
            AnalysisResult result = new AnalysisResult();
            if (runtime == null) return result;
            // Too small or missing input clears tracking, so the next valid frame starts with a
            // fresh anchor.
            if (input == null || input.Width < 4 || input.Height < 4)
            {
                runtime.ResetPlayerTracking();
                runtime.AnalysisStatus = "NO FRAME";
                return result;
            }

            using (Bitmap working = PrepareFrame(input, ref scale))
            {
                // Tracking resets when the prepared size changes, when the scale changes by more
                // than 0.001, or when more than 1500 ms have passed since the last scan; MinValue
                // marks that no scan has happened yet.
                if (runtime.PlayerFrameSize != working.Size || Math.Abs(runtime.RegionScale - scale) > 0.001f ||
                    (runtime.LastAnalysisUtc != DateTime.MinValue && (now - runtime.LastAnalysisUtc).TotalMilliseconds > 1500)) runtime.ResetPlayerTracking();
                runtime.PlayerFrameSize = working.Size;
                runtime.RegionScale = scale;

                // If the marker has been unseen for more than 2 s, the old position is dropped and
                // no longer steers ChoosePlayer.
                if (runtime.LastPlayerSeenUtc != DateTime.MinValue && (now - runtime.LastPlayerSeenUtc).TotalMilliseconds > 2000)
                    runtime.ResetPlayerTracking();

                List<PixelComponent> components = FindComponents(working, false, scale);
                result.YellowCandidates = components.Count;

                // Passing the previous point makes ChoosePlayer prefer the candidate nearest the
                // last position over the best-scoring one.
                PixelComponent chosen = ChoosePlayer(components, runtime.PlayerPrevious, scale);
                if (chosen != null)
                {
                    PointF point = new PointF(chosen.CenterX, chosen.CenterY);
                    result.PlayerDetected = true;
                    result.PlayerPoint = point;
                    runtime.PlayerSeen = true;
                    runtime.PlayerMissingFrames = 0;
                    runtime.LastPlayerSeenUtc = now;

                    // Dead-zone radius by sensitivity. Mode 0 uses max(2.5, 2.2·s), mode 2 uses
                    // max(0.65, 0.65·s), and any other value uses max(0.9, 0.95·s). At scale 1
                    // these are 2.5, 0.65 and 0.95 px.
                    float threshold = runtime.MovementSensitivity == 0 ? Math.Max(2.5f, 2.2f * scale) :
                        (runtime.MovementSensitivity == 2 ? Math.Max(0.65f, 0.65f * scale) : Math.Max(0.9f, 0.95f * scale));
                    // A jump of more than 80·scale from the previous point is treated as a fresh
                    // detection and re-anchors without reporting movement.
                    if (!runtime.PlayerAnchor.HasValue || !runtime.PlayerPrevious.HasValue || Distance(runtime.PlayerPrevious.Value, point) > 80 * scale)
                    {
                        runtime.PlayerAnchor = point;
                        runtime.MovementOutsideFrames = 0;
                    }
                    else if (Distance(runtime.PlayerAnchor.Value, point) >= threshold)
                    {
                        // The post-increment records the time of the first frame outside the dead
                        // zone.
                        if (runtime.MovementOutsideFrames++ == 0) runtime.MovementCandidateUtc = now;
                        // Mode 0 confirms at once. Other modes need two consecutive frames outside
                        // and 100 ms since the first one; at 50 ms intervals movement confirms on
                        // the third frame (0, 50, 100 ms).
                        bool stillConfirmed = runtime.MovementSensitivity == 0 ||
                            (runtime.MovementOutsideFrames >= 2 && (now - runtime.MovementCandidateUtc).TotalMilliseconds >= 100);
                        // Movement reports are spaced at least 150 ms apart.
                        if (stillConfirmed && (now - runtime.LastMovementUtc).TotalMilliseconds >= 150)
                        {
                            result.MovementDetected = true;
                            runtime.LastMovementUtc = now;
                            // Re-anchoring at the new point makes the next movement count from
                            // here, so steady walking reports repeatedly.
                            runtime.PlayerAnchor = point;
                            runtime.MovementOutsideFrames = 0;
                        }
                    }
                    else runtime.MovementOutsideFrames = 0;
                    runtime.PlayerPrevious = point;
                }
                else
                {
                    // Anchor and previous point are kept, so a brief dropout resumes against the
                    // same anchor; the 2 s rule above clears them.
                    runtime.PlayerMissingFrames++;
                    runtime.PlayerSeen = false;
                    runtime.MovementOutsideFrames = 0;
                }

                runtime.LastAnalysisUtc = now;
                runtime.AnalysisStatus = result.PlayerDetected ? "TRACKING" : (components.Count > 0 ? "SEARCHING" : "NO MARKER");
            }
            return result;
        }

        // Rune indicators must persist over several frames near their origin
        // before they are reported, and a repeated pop-up shortly after does not
        // raise a second arrival.
        public static AnalysisResult AnalyzeRune(Bitmap input, HuntRuntime runtime, float scale, DateTime now)
        {
            AnalysisResult result = new AnalysisResult();
            if (runtime == null) return result;
            if (input == null || input.Width < 4 || input.Height < 4)
            {
                runtime.ResetRuneTracking();
                runtime.RuneStatus = "NO FRAME";
                return result;
            }

            using (Bitmap working = PrepareFrame(input, ref scale))
            {
                if (runtime.RuneFrameSize != working.Size || Math.Abs(runtime.RuneRegionScale - scale) > 0.001f ||
                    (runtime.LastRuneScanUtc != DateTime.MinValue && (now - runtime.LastRuneScanUtc).TotalMilliseconds > 1500)) runtime.ResetRuneTracking();
                runtime.RuneFrameSize = working.Size;
                runtime.RuneRegionScale = scale;
                UpdateRuneState(FindComponents(working, true, scale), runtime, scale, result, now);
            }
            return result;
        }

        // Large captures are scanned at a bounded resolution so fast intervals do
        // not create large temporary bitmaps on every pass.
        private static Bitmap PrepareFrame(Bitmap input, ref float scale)
        {
            double ratio = Math.Min(1.0, Math.Sqrt((double)MaxAnalysisPixels / ((double)input.Width * input.Height)));
            int w = Math.Max(4, (int)Math.Round(input.Width * ratio));
            int h = Math.Max(4, (int)Math.Round(input.Height * ratio));
            // Scale follows the real width change and is floored at 0.1; e.g. 1000 px wide shrunk
            // to 707 turns scale 1.0 into 0.707.
            scale = Math.Max(0.1f, scale * (float)w / input.Width);
            Bitmap result = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            try
            {
                using (Graphics graphics = Graphics.FromImage(result))
                {
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    graphics.DrawImage(input, new Rectangle(0, 0, w, h), 0, 0, input.Width, input.Height, GraphicsUnit.Pixel);
                }
                return result;
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Matches purple candidates to tracks that persist in the runtime. A track is confirmed
        /// after enough hits over enough time, and an arrival is reported only when a confirmed
        /// rune first appears and the re-arm window has passed.
        /// </summary>
        private static void UpdateRuneState(List<PixelComponent> purple, HuntRuntime runtime, float scale, AnalysisResult result, DateTime now)
        {
            List<PixelComponent> candidates = RuneCandidates(purple, scale);
            result.PurpleCandidates = candidates.Count;
            runtime.LastPurpleCandidates = candidates.Count;

            // At scale 1, a candidate matches a track within 4.5 px, while drift of more than 2.6
            // px from the track's origin restarts the track.
            float tol = Math.Max(3f, ReferenceMarkerSize * scale);
            float jitter = Math.Max(2.2f, 2.6f * scale);
            var tracks = runtime.RuneTracks;

            // drop pop-ups that have not been seen recently
            for (int i = tracks.Count - 1; i >= 0; i--)
                if ((now - tracks[i].LastUtc).TotalMilliseconds > RuneTrackTimeoutMs) tracks.RemoveAt(i);

            const int maxTracks = 24; // preview noise can never grow this without bound
            // claimed is indexed by track position; it fits because tracks never exceed maxTracks.
            bool[] claimed = new bool[maxTracks];
            // Only tracks that existed before this scan are matched; tracks created in this loop
            // cannot absorb another candidate from the same scan.
            int before = tracks.Count;

            // advance every track that is still alive
            for (int i = 0; i < before; i++) tracks[i].Samples++;

            // each purple candidate updates its nearest existing track (or starts one)
            for (int i = 0; i < candidates.Count; i++)
            {
                PointF point = new PointF(candidates[i].CenterX, candidates[i].CenterY);
                int best = -1;
                float bestD = float.MaxValue;
                // Greedy nearest match in candidate order; once a track is claimed, later
                // candidates must use another track or start a new one.
                for (int t = 0; t < before; t++)
                {
                    if (claimed[t]) continue;
                    float d = Distance(tracks[t].Pos, point);
                    if (d < bestD) { bestD = d; best = t; }
                }

                if (best >= 0 && bestD <= tol)
                {
                    RuneTrack track = tracks[best];
                    claimed[best] = true;
                    // MaxDev is measured from Origin, not from the last position, so slow drift
                    // accumulates until it crosses jitter.
                    track.MaxDev = Math.Max(track.MaxDev, Distance(track.Origin, point));
                    if (track.MaxDev > jitter)
                    {
                        // the indicator jumped to a different spot: a brand-new candidate
                        track.Origin = point;
                        track.MaxDev = 0;
                        track.Frames = 0;
                        track.Samples = 1;
                        track.FirstUtc = now;
                        track.Confirmed = false;
                    }
                    track.Pos = point;
                    track.Frames++;
                    track.Missed = 0;
                    track.LastUtc = now;
                }
                else if (tracks.Count < maxTracks)
                {
                    tracks.Add(new RuneTrack { Pos = point, Origin = point, Frames = 1, Samples = 1, FirstUtc = now, LastUtc = now });
                    // Marked as claimed so that a new track is not counted as missed in the pass
                    // below.
                    claimed[tracks.Count - 1] = true;
                }
            }

            // confirm persistent pop-ups, pick the best confirmed one, and forgive
            // brief flicker
            RuneTrack confirmed = null;
            // Iterating backwards keeps the indices that are still unvisited valid after RemoveAt.
            for (int i = tracks.Count - 1; i >= 0; i--)
            {
                RuneTrack track = tracks[i];
                if (!claimed[i])
                {
                    track.Missed++;
                    // A track survives two consecutive missed scans and is removed on the third.
                    if (track.Missed > RuneMissTolerance) tracks.RemoveAt(i);
                    continue;
                }
                // E.g. with hits every 200 ms from t0, the 6th hit at 1000 ms is too early; the
                // 8th hit at 1400 ms has Frames 8 and Samples 8, so the track confirms.
                // Confirmation persists until a jump restarts the track.
                if (!track.Confirmed && track.Frames >= RuneConfirmFrames &&
                    (now - track.FirstUtc).TotalMilliseconds >= RuneConfirmMs &&
                    (float)track.Frames / Math.Max(1, track.Samples) >= 0.7f)
                    track.Confirmed = true;
                // When several tracks are confirmed, the one with the most hits decides RunePoint.
                if (track.Confirmed && (confirmed == null || track.Frames > confirmed.Frames)) confirmed = track;
            }

            if (confirmed != null)
            {
                runtime.RunePoint = confirmed.Pos;
                runtime.RuneLastSeenUtc = now;
                // Arrival fires only on the transition from absent to present, and only if 8000 ms
                // have passed since the last arrival. E.g. an arrival at 0 s, cleared at 3 s and
                // back at 5 s stays silent; back at 9 s it alerts.
                if (!runtime.RunePresent)
                {
                    runtime.RunePresent = true;
                    if (runtime.LastRuneArrivalUtc == DateTime.MinValue ||
                        (now - runtime.LastRuneArrivalUtc).TotalMilliseconds >= RuneReArmMs)
                    {
                        runtime.LastRuneArrivalUtc = now;
                        result.RuneArrived = true;
                    }
                }
            }
            else if (runtime.RunePresent && (now - runtime.RuneLastSeenUtc).TotalMilliseconds >= RuneClearMs)
            {
                runtime.RunePresent = false;
                runtime.RunePoint = null;
            }

            result.RuneDetected = runtime.RunePresent;
            result.RunePoint = runtime.RunePoint;
            runtime.LastRuneScanUtc = now;
            runtime.RuneStatus = runtime.RunePresent ? "LIVE" : (candidates.Count > 0 ? "CONFIRMING" : "NONE");
        }

        private static float Distance(PointF a, PointF b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        // The local player's small yellow square: without the size and shape
        // gates it could blend with yellow text. previous, when present, is in
        // prepared-frame coordinates.
        private static PixelComponent ChoosePlayer(List<PixelComponent> groups, PointF? previous, float scale)
        {
            float size = MarkerSize(scale);
            int minSide = Math.Max(2, (int)Math.Round(0.45f * size));
            int maxSide = Math.Max(5, (int)Math.Round(2.2f * size));
            int minCount = Math.Max(3, (int)Math.Round(0.30f * size * size));
            int maxCount = Math.Max(12, (int)Math.Round(1.8f * size * size));

            List<PixelComponent> filtered = new List<PixelComponent>();
            for (int i = 0; i < groups.Count; i++)
            {
                PixelComponent group = groups[i];
                if (group.Count < minCount || group.Count > maxCount) continue;
                if (group.Width < minSide || group.Height < minSide || group.Width > maxSide || group.Height > maxSide) continue;
                float ratio = (float)group.Width / Math.Max(1, group.Height);
                // Strict shape: a diagonal yellow text stroke can otherwise pass as
                // a tiny square.
                if (ratio < 0.6f || ratio > 1.7f) continue;
                // The marker is a solid block; thin antialiased text glyphs
                // must not qualify.
                if (group.Density < 0.45f) continue;
                filtered.Add(group);
            }
            if (filtered.Count == 0) return null;

            // Tracking prefers the nearest gated candidate within 30·scale, or within 48·scale
            // when its yellow purity is at least 0.45; otherwise the code falls through to fresh
            // scoring.
            if (previous.HasValue)
            {
                PixelComponent nearest = null;
                float nearestDistance = float.MaxValue;
                for (int i = 0; i < filtered.Count; i++)
                {
                    PixelComponent group = filtered[i];
                    float d = Distance(previous.Value, new PointF(group.CenterX, group.CenterY));
                    if (d < nearestDistance) { nearestDistance = d; nearest = group; }
                }
                if (nearest != null && nearestDistance <= 30 * scale) return nearest;

                // Fast movement can exceed the 30px track window; a farther
                // candidate is still accepted when it is solidly yellow.
                if (nearest != null && nearestDistance <= 48 * scale && nearest.YellowPurity >= 0.45f) return nearest;
            }

            // Fresh start: score density, squareness, size and yellow purity.
            PixelComponent result = null;
            float bestScore = float.MinValue;
            // Fresh scoring weights density ×2, purity ×1.6, squareness ×1.1 and size fit ×0.9.
            // E.g. a 5x5 group at size 4.5 has squareScore 1 and sizeScore 1 − 0.5/9 ≈ 0.94.
            for (int i = 0; i < filtered.Count; i++)
            {
                PixelComponent group = filtered[i];
                float squareScore = 1f - Math.Min(1f, (float)Math.Abs(group.Width - group.Height) / Math.Max(group.Width, group.Height));
                float sizeScore = 1f - Math.Min(1f, Math.Abs((group.Width + group.Height) / 2f - size) / Math.Max(1f, 2f * size));
                float score = group.Density * 2f + squareScore * 1.1f + sizeScore * 0.9f + group.YellowPurity * 1.6f;
                if (score > bestScore) { bestScore = score; result = group; }
            }
            return result;
        }

        // Size, shape, density and violet-purity gates; the confirm-then-rearm
        // logic in UpdateRuneState keeps brief purple noise from reading as a rune.
        private static List<PixelComponent> RuneCandidates(List<PixelComponent> groups, float scale)
        {
            float size = RuneSize(scale);
            int minSide = Math.Max(2, (int)Math.Round(0.45f * size));
            int maxSide = Math.Max(7, (int)Math.Round(2.8f * size));
            int minCount = Math.Max(6, (int)Math.Round(0.30f * size * size));
            int maxCount = Math.Max(30, (int)Math.Round(3.2f * size * size));

            List<PixelComponent> filtered = new List<PixelComponent>();
            for (int i = 0; i < groups.Count; i++)
            {
                PixelComponent group = groups[i];
                if (group.Count < minCount || group.Count > maxCount) continue;
                if (group.Width < minSide || group.Height < minSide || group.Width > maxSide || group.Height > maxSide) continue;
                float ratio = (float)group.Width / Math.Max(1, group.Height);
                if (ratio < 0.5f || ratio > 1.85f) continue;
                if (group.Density < 0.16f || group.Density > 0.95f) continue; // gaps break it, blobs are not one
                if (group.VioletPurity < 0.30f) continue;
                filtered.Add(group);
            }
            return filtered;
        }

        // Masks yellow (marker) or purple (rune) pixels, then collects 8-connected
        // components with a flood fill. Components that touch a bitmap edge or are
        // implausibly small/large are dropped immediately.
        private static List<PixelComponent> FindComponents(Bitmap bitmap, bool rune, float scale)
        {
            float size = rune ? RuneSize(scale) : MarkerSize(scale);
            int minCount = 2;
            int maxCount = Math.Max(24, (int)Math.Round(12.0f * size * size));
            int maxSide = Math.Max(8, (int)Math.Round(ReferenceMarkerSize * size));
            int minSide = 1;
            int width = bitmap.Width;
            int height = bitmap.Height;
            int area = width * height;
            byte[] mask = new byte[area];
            int rowStride;
            byte[] raw;
            Rectangle bitmapBounds = new Rectangle(0, 0, width, height);
            BitmapData data = bitmap.LockBits(bitmapBounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                rowStride = width * 4;
                raw = new byte[rowStride * height];
                for (int y = 0; y < height; y++)
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), raw, y * rowStride, rowStride);
            }
            finally { bitmap.UnlockBits(data); }

            for (int y = 0; y < height; y++)
            {
                int src = y * rowStride;
                for (int x = 0; x < width; x++)
                {
                    int off = src + x * 4;
                    int b = raw[off];
                    int g = raw[off + 1];
                    int r = raw[off + 2];
                    int alpha = raw[off + 3];
                    bool on;
                    if (rune)
                    {
                        // Purple requires both red and blue at least 35 above green, blue no more
                        // than 16 below red or 120 above it, and a bright red+blue sum. E.g.
                        // (R,G,B) = (170,60,200) passes every test.
                        on = alpha > 70 && b >= 105 && r >= 70 && (b - g) >= 35 && (r - g) >= 35 &&
                             (b + 16 >= r) && (r + b >= 195) && (b - r <= 120);
                    }
                    else
                    {
                        int rg = Math.Min(r, g);
                        // Yellow requires bright red and green close together, with blue at most
                        // 45% of the weaker of the two. E.g. (230,220,40): rg 220, 40·100 = 4000 ≤
                        // 9900, |r−g| 10, so the pixel is on.
                        on = alpha > 80 && rg >= 160 && b <= 105 && b * 100 <= rg * 45 && Math.Abs(r - g) <= 45;
                    }
                    if (on) mask[y * width + x] = 1;
                }
            }

            // The array is used as a breadth-first queue: head reads from the front and count appends.
            // Each pixel is marked 2 before it is pushed, so at most area entries are ever
            // written.
            int[] queue = new int[area];
            List<PixelComponent> rawGroups = new List<PixelComponent>();
            for (int seed = 0; seed < mask.Length; seed++)
            {
                if (mask[seed] != 1) continue;
                int head = 0;
                int count = 1;
                queue[0] = seed;
                mask[seed] = 2;
                int minX = width, minY = height, maxX = 0, maxY = 0;
                long sumX = 0, sumY = 0;
                long sumR = 0, sumG = 0, sumB = 0;
                while (head < count)
                {
                    int pi = queue[head++];
                    int px = pi % width;
                    int py = pi / width;
                    int pOff = py * rowStride + px * 4;
                    sumB += raw[pOff];
                    sumG += raw[pOff + 1];
                    sumR += raw[pOff + 2];
                    if (px < minX) minX = px;
                    if (py < minY) minY = py;
                    if (px > maxX) maxX = px;
                    if (py > maxY) maxY = py;
                    sumX += px;
                    sumY += py;
                    for (int yy = py - 1; yy <= py + 1; yy++)
                    {
                        if (yy < 0 || yy >= height) continue;
                        for (int xx = px - 1; xx <= px + 1; xx++)
                        {
                            if (xx == px && yy == py) continue;
                            if (xx < 0 || xx >= width) continue;
                            int ndi = yy * width + xx;
                            if (mask[ndi] == 1) { mask[ndi] = 2; queue[count++] = ndi; }
                        }
                    }
                }

                int groupWidth = maxX - minX + 1;
                int groupHeight = maxY - minY + 1;
                // Size gates run after the fill, so every pixel of a rejected blob is already
                // marked visited and never seeds another group.
                if (count < minCount || count > maxCount) continue;
                if (groupWidth > maxSide || groupHeight > maxSide) continue;
                if (groupWidth < minSide || groupHeight < minSide) continue;
                // Groups touching the bitmap edge are dropped because the crop may have cut them.
                if (minX == 0 || minY == 0 || maxX == width - 1 || maxY == height - 1) continue;

                PixelComponent group = new PixelComponent();
                group.Left = minX;
                group.Top = minY;
                group.Right = maxX;
                group.Bottom = maxY;
                group.Count = count;
                // The center is the mean of member pixel coordinates, not the bounding-box middle.
                group.CenterX = (float)((double)sumX / count);
                group.CenterY = (float)((double)sumY / count);
                group.SumR = sumR;
                group.SumG = sumG;
                group.SumB = sumB;
                rawGroups.Add(group);
                // Seeding stops at 128 kept groups; any pixels later in the scan order are left
                // ungrouped.
                if (rawGroups.Count >= 128) break;
            }
            return rawGroups;
        }
    }

    // Pure crop math kept out of the form so it can be used and tested on its own.
    internal static class SlotCropGeometry
    {
        // Converts a crop in source pixels to a ratio of the source. A crop that
        // covers the whole source or is under 8 px on a side yields null.
        internal static RegionSpec Normalize(Rectangle selection, Size source)
        {
            // Clipping to the source first means a selection that extends past the edge is
            // trimmed; e.g. (-10,-10,50,50) on 640x360 becomes (0,0,40,40).
            Rectangle full = new Rectangle(Point.Empty, source);
            Rectangle clipped = Rectangle.Intersect(full, selection);
            // Null stands for no crop: a crop covering the whole source adds nothing, and one
            // under 8 px is too small to keep.
            if (clipped == full || clipped.Width < 8 || clipped.Height < 8) return null;
            return RegionSpec.FromRectangle(clipped, full);
        }

        // Maps a stored ratio onto the live frame size; a missing ratio, an empty
        // result or the whole frame yields no rectangle.
        internal static Rectangle? Resolve(RegionSpec normalized, Size source)
        {
            if (normalized == null || source.Width <= 0 || source.Height <= 0) return null;
            Rectangle full = new Rectangle(Point.Empty, source);
            // A zero-size source returns null before the ratio is applied; a result that rounds to
            // the full frame also returns null.
            Rectangle relative = normalized.ToRectangle(full);
            if (relative.Width < 1 || relative.Height < 1 || relative == full) return null;
            return relative;
        }

        // Re-project the crop from its ratio, so a frame size change never leaves
        // a stale position.
        internal static void Refresh(SlotState slot, Size source)
        {
            if (source.Width <= 0 || source.Height <= 0) return;
            // A pixel crop with no stored ratio is converted once against the current size; after
            // that, only the ratio is used.
            if (slot.NormalizedCrop == null && slot.Crop.HasValue)
                slot.NormalizedCrop = Normalize(slot.Crop.Value, source);
            // Crop is always recomputed from the ratio, so a null ratio clears Crop.
            slot.Crop = Resolve(slot.NormalizedCrop, source);
        }

        // Pointer -> image pixel coordinates. A click outside the displayed image
        // maps to (-1, -1); a drag endpoint is clamped to the image edge instead.
        internal static Point PointerToImage(Point pointer, Rectangle imageBounds, Size image, bool dragEndpoint)
        {
            if (image.Width <= 0 || image.Height <= 0 || imageBounds.Width <= 0 || imageBounds.Height <= 0
                || (!dragEndpoint && !imageBounds.Contains(pointer)))
                return new Point(-1, -1);
            // E.g. bounds (100,50,320,180) showing a 640x360 image: pointer (260,140) maps to
            // (160·2, 90·2) = (320,180).
            double rawX = ((double)pointer.X - imageBounds.X) * image.Width / imageBounds.Width;
            double rawY = ((double)pointer.Y - imageBounds.Y) * image.Height / imageBounds.Height;
            // A click clamps to the last pixel (Width−1), while a drag endpoint may reach Width
            // itself, so a drag can cover the full right and bottom edges.
            return new Point(
                (int)Math.Round(Math.Max(0, Math.Min(image.Width - (dragEndpoint ? 0 : 1), rawX))),
                (int)Math.Round(Math.Max(0, Math.Min(image.Height - (dragEndpoint ? 0 : 1), rawY))));
        }

        // Deep copy so slots never share a RegionSpec instance.
        internal static RegionSpec Copy(RegionSpec region)
        {
            // A null region copies to null.
            return region == null ? null : new RegionSpec { X = region.X, Y = region.Y, Width = region.Width, Height = region.Height };
        }
    }
}
