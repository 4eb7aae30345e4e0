/*
 * Finds the minimap analysis region for one slot's view, deciding whether the game area is the
 * whole captured client or the user's crop inside it. ProbeDue rate-limits probing and resets the
 * cached auto state when crop, source size or render geometry change. Probe then captures bands
 * through the caller's Capture delegate, votes on the basis and scouts for a minimap frame. Region
 * and Basis read the result back, trusting a cached value only while the Auto* keys on SlotState
 * still equal the current geometry.
 */
using System.Drawing;

namespace HuntMultiView {
    internal static class AutoMinimap {
        public delegate Bitmap Capture(Rectangle clientRect, bool searchPicture);

        public static Rectangle UserCrop(SlotState s) {
            if (s == null || !s.Crop.HasValue || s.SourceSize.Width <= 0 ||
                s.SourceSize.Height <= 0) {
                return Rectangle.Empty;
            }
            Rectangle c = Rectangle.Intersect(s.Crop.Value,
                new Rectangle(Point.Empty, s.SourceSize));
            if (c.Width <= 0 || c.Height <= 0) return Rectangle.Empty;
            // A crop covering at least 97% of both sides counts as none; on a 1920x1080 source a
            // 1880x1060 crop is dropped, since 1880 ≥ 1862.4 and 1060 ≥ 1047.6.
            if (c.Width >= s.SourceSize.Width * 0.97 &&
                c.Height >= s.SourceSize.Height * 0.97) {
                return Rectangle.Empty;
            }
            return c;
        }
        public static bool CropLooksLikeGame(Rectangle crop) {
            // Needs at least 160x120 and a width-to-height ratio from 1.2 to 1.95; 1600x900 (1.78)
            // passes, 1000x1000 (1.0) fails.
            if (crop.Width < 160 || crop.Height < 120) return false;
            double ratio = (double)crop.Width / crop.Height;
            return ratio >= 1.2 && ratio <= 1.95;
        }
        public static Rectangle GameRect(SlotState s, int basis) {
            return basis == 2 ? UserCrop(s) : new Rectangle(Point.Empty, s.SourceSize);
        }
        public static Size GameSize(SlotState s) {
            if (s.AutoRegionBasis == 2) {
                Rectangle c = UserCrop(s);
                if (!c.IsEmpty) return c.Size;
            }
            return s.SourceSize;
        }
        /// <summary>
        /// With no crop the answer is always 1. A voted basis is reused only while the crop and
        /// source size it was voted under are unchanged. Otherwise the result is 1 when at least
        /// half of the full-client band is on screen, and 0 (no region) when not.
        /// </summary>
        public static int Basis(SlotState s) {
            Rectangle userCrop = UserCrop(s);
            if (userCrop.IsEmpty) return 1;
            if (s.AutoRegionBasis != 0 && s.AutoKeyCrop == userCrop &&
                s.AutoKeySource == s.SourceSize) {
                return s.AutoRegionBasis;
            }
            Rectangle full = new Rectangle(Point.Empty, s.SourceSize);
            return Geometry.AnalysisBandVisible(s.RenderRect, s.RenderSourceRect, full, false)
                   >= 0.5 ? 1 : 0;
        }
        public static Rectangle Region(SlotState s) {
            // A confirmed frame, grown by 3 pixels on each side and clipped to the render rect, is
            // used only while every geometry key still matches.
            if (!s.AutoFrame.IsEmpty && s.AutoKeyRender == s.RenderRect &&
                s.AutoKeyRenderSource == s.RenderSourceRect &&
                s.AutoKeySource == s.SourceSize && s.AutoKeyCrop == UserCrop(s)) {
                return Rectangle.Intersect(s.RenderRect, Rectangle.Inflate(s.AutoFrame, 3, 3));
            }
            int basis = Basis(s);
            if (basis == 0) return Rectangle.Empty;
            return Geometry.AnalysisRegion(s.RenderRect, s.RenderSourceRect,
                                           GameRect(s, basis), basis == 2);
        }
        // Rate limit plus geometry change tracking.
        public static bool ProbeDue(SlotState s, int tick) {
            Rectangle crop = UserCrop(s);
            if (s.AutoKeyCrop != crop || s.AutoKeySource != s.SourceSize ||
                s.AutoKeyRender != s.RenderRect || s.AutoKeyRenderSource != s.RenderSourceRect) {
                // followCrop holds when only the render geometry moved, so the basis and its votes
                // survive the reset; a change of crop or source size discards them too.
                bool followCrop = s.AutoKeyCrop == crop && s.AutoKeySource == s.SourceSize;
                int basis = s.AutoRegionBasis;
                int votesFull = s.AutoVotesFull, votesCrop = s.AutoVotesCrop;
                s.ResetAutoRegion();
                if (followCrop) {
                    s.AutoRegionBasis = basis; s.AutoVotesFull = votesFull; s.AutoVotesCrop = votesCrop;
                }
                s.AutoKeyCrop = crop; s.AutoKeySource = s.SourceSize;
                s.AutoKeyRender = s.RenderRect; s.AutoKeyRenderSource = s.RenderSourceRect;
            }
            bool manual = s.ManualAnalysisRegion != null;
            if (manual && crop.IsEmpty) return false;
            bool settleCrop = (crop.IsEmpty || s.AutoRegionBasis != 0) && (manual || !s.AutoFrame.IsEmpty);
            // Probes run at most once every 350 ticks, relaxed to 2500 once settled: no crop or a
            // nonzero basis, plus either a manual region or a confirmed frame.
            if (s.AutoProbeTick != 0 && tick - s.AutoProbeTick < (settleCrop ? 2500 : 350)) return false;
            // Zero marks "never probed", so a tick of 0 is stored as 1.
            s.AutoProbeTick = tick == 0 ? 1 : tick;
            return true;
        }
        // Returns true when the persisted state changed (caller serializes layout).
        public static bool Probe(SlotState s, bool manual, Rectangle manualBand, Capture capture) {
            if (s == null || capture == null || s.RenderRect.Width < 8 || s.RenderRect.Height < 8) return false;
            Rectangle crop = UserCrop(s);
            Rectangle full = new Rectangle(Point.Empty, s.SourceSize);
            bool changed = false;
            // First vote on the basis: the full client or the user crop.
            if (!crop.IsEmpty) {
                float fitFull, fitNormalized = float.MaxValue;
                bool fullHit = ProbeBasis(s, full, false, manual, manualBand, capture, out fitFull);
                bool normalizedHit = false;
                if (CropLooksLikeGame(crop)) {
                    normalizedHit = ProbeBasis(s, crop, true, manual, manualBand, capture,
                                               out fitNormalized);
                }
                // The crop wins when it found a marker and either the full client found none or
                // the crop's fit exceeds the full fit by at most 0.1; fitFull 0.30 and
                // fitNormalized 0.38 still vote 2. Choice 0 is cast when neither found one.
                int choice = normalizedHit && (!fullHit || fitNormalized <= fitFull + 0.1f) ? 2 :
                             (fullHit ? 1 : 0);
                if (s.VoteAutoBasis(choice)) changed = true;
            }
            if (manual) return changed;
            // Frame scout: validates candidate frames against both bases.
            Rectangle half = new Rectangle(s.RenderRect.X, s.RenderRect.Y,
                s.RenderRect.Width * 55 / 100, s.RenderRect.Height * 60 / 100);
            if (half.Width < 60 || half.Height < 40) return changed;
            Rectangle confirmedFrame = Rectangle.Empty;
            using (Bitmap picture = capture(half, true)) {
                if (picture == null) return changed;
                var frames = HuntEngine.FindMinimapFrames(picture);
                for (int i = 0; i < frames.Count && confirmedFrame.IsEmpty; i++) {
                    // Frames are found in bitmap coordinates and shifted into render coordinates
                    // before the plausibility checks.
                    Rectangle frame = frames[i]; frame.Offset(half.Location);
                    bool fullPlausible = Geometry.MinimapFramePlausible(frame, s.RenderRect,
                        s.RenderSourceRect, full, false);
                    bool normalizedPlausible = !crop.IsEmpty && CropLooksLikeGame(crop) &&
                        Geometry.MinimapFramePlausible(frame, s.RenderRect,
                            s.RenderSourceRect, crop, true);
                    if (!fullPlausible && !normalizedPlausible) continue;
                    confirmedFrame = frame;
                    // A frame plausible under exactly one basis votes for that basis; when both
                    // bases agree it casts no vote.
                    if (!crop.IsEmpty && fullPlausible != normalizedPlausible &&
                        s.VoteAutoBasis(normalizedPlausible ? 2 : 1)) {
                        changed = true;
                    }
                }
            }
            if (s.NoteAutoFrame(confirmedFrame)) changed = true;
            return changed;
        }
        // Tries the player-marker match in the band of a basis. Returns true
        // only when a marker is found.
        static bool ProbeBasis(SlotState s, Rectangle game, bool loose, bool manual,
                               Rectangle manualBand, Capture capture, out float fit) {
            // fit stays float.MaxValue on every early exit, so an unprobed basis never wins the
            // fit comparison.
            fit = float.MaxValue;
            Rectangle band;
            if (manual) band = manualBand;
            else {
                // A band mostly off screen cannot confirm its basis.
                if (Geometry.AnalysisBandVisible(s.RenderRect, s.RenderSourceRect, game, loose)
                    < 0.5) return false;
                band = Geometry.AnalysisRegion(s.RenderRect, s.RenderSourceRect, game, loose);
            }
            if (band.Width < 8 || band.Height < 8) return false;
            using (Bitmap picture = capture(band, false)) {
                if (picture == null) return false;
                using (Bitmap norm = MultiViewForm.NormalizeAnalysisFrame(picture, s)) {
                    return HuntEngine.ProbePlayerMarker(norm,
                        Geometry.AnalysisScale(s.RenderRect, s.RenderSourceRect, game.Size, false), out fit);
                }
            }
        }
    }
}
