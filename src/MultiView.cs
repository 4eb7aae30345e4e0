/*
 * Finds a light, hand-shaped blob in a captured frame and builds a tinted copy of it, which a
 * layered overlay form shows over the host window. Pixels pass a color test, are grouped into
 * connected blobs made of horizontal runs, filtered by size and density, and scored against small
 * reference sprites; the highest score wins. The overlay form asks to be left out of screen
 * capture. When that request fails, or captured frames still contain its pixels, it marks itself
 * to be hidden. Separately, the layout and sizing code turns source sizes into a width-to-height
 * rule for the window, and clamps, drags and moves window rectangles so they keep that rule.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace HuntMultiView
{
    /// <summary>
    /// Result of one detection: Bounds is in frame pixels, Confidence is the score from Score, and
    /// Mask holds one flag per pixel of Bounds in row-major order.
    /// </summary>
    sealed class HandCursorMatch
    {
        public Rectangle Bounds;
        public double Confidence;
        public bool[] Mask;

        /// <summary>
        /// Builds an ARGB bitmap the size of Bounds. Pixels outside the mask keep the new bitmap's
        /// zeroed, transparent value. frame must cover Bounds, or GetPixel throws.
        /// </summary>
        public Bitmap Tint(Bitmap frame, Color color)
        {
            Bitmap result = new Bitmap(Bounds.Width, Bounds.Height, PixelFormat.Format32bppArgb);
            for (int y = 0; y < Bounds.Height; y++) for (int x = 0; x < Bounds.Width; x++)
            {
                if (!Mask[y * Bounds.Width + x]) continue;
                Color original = frame.GetPixel(Bounds.X + x, Bounds.Y + y);
                // The channel sum divided by 735, capped at 1. For example, (200,220,230) sums to
                // 650, giving 0.884, so a pure red tint gives R = 225; sums of 735 or more give
                // the full tint color.
                double brightness = Math.Min(1.0, (original.R + original.G + original.B) / 735.0);
                // Alpha is always 255, and CursorCaptureGuard.ReadsBack compares only fully opaque
                // pixels, so every masked pixel takes part in that check.
                result.SetPixel(x, y, Color.FromArgb(255,
                    (int)(color.R * brightness), (int)(color.G * brightness),
                    (int)(color.B * brightness)));
            }
            return result;
        }
    }

    static class HandCursorDetector
    {
        /// <summary>
        /// Each thread keeps its own scratch buffers. ThreadStatic fields ignore initializers after
        /// the first thread, so Find creates the buffers lazily.
        /// </summary>
        [ThreadStatic] static ScanBuffers _cachedBuffers;
        /// <summary>
        /// Frames above this pixel count get throwaway buffers, so the cached arrays never grow
        /// past this size.
        /// </summary>
        const int MaxCachedPixels = 3840 * 2160;

        /// <summary>
        /// Arguments are in R, G, B order. It accepts only bright pixels whose channels stay close
        /// together, with blue and green not far below red. (140,170,200) passes; (200,170,160)
        /// fails because green is more than 15 below red.
        /// </summary>
        static bool IsHandPixel(int r, int g, int b)
        {
            return r >= 130 && g >= 155 && b >= 160 && b >= r - 15 && g >= r - 15 &&
                b - r <= 100 && g - b <= 30 && Math.Max(r, Math.Max(g, b)) -
                Math.Min(r, Math.Min(g, b)) <= 90;
        }

        /// <summary>
        /// Returns null for frames under 4x6 or when no blob passes every filter. expectedHeight
        /// defaults to height/30; a 1080-row frame gives 36, so blob heights from 19.8 to 72 are
        /// accepted.
        /// </summary>
        public static HandCursorMatch Find(Bitmap frame, double expectedHeight = 0)
        {
            if (frame == null || frame.Width < 4 || frame.Height < 6) return null;
            // checked makes huge frames throw OverflowException instead of wrapping into a small
            // buffer size.
            int width = frame.Width, height = frame.Height, count = checked(width * height);
            if (expectedHeight <= 0) expectedHeight = height / 30.0;
            ScanBuffers scan = count <= MaxCachedPixels ?
                _cachedBuffers ?? (_cachedBuffers = new ScanBuffers()) : new ScanBuffers();
            // Reserve may replace both arrays, so they are read only after it returns.
            scan.Reserve(count);
            byte[] pixels = scan.Pixels; byte[] eligible = scan.Eligible;
            int rowBytes = checked(width * 4);
            // 32bppRgb is read as is and every other format is converted to 32bppArgb, so the
            // buffer always holds 4 bytes per pixel in B, G, R, A order.
            BitmapData data = frame.LockBits(new Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly,
                frame.PixelFormat == PixelFormat.Format32bppRgb ?
                    PixelFormat.Format32bppRgb : PixelFormat.Format32bppArgb);
            try
            {
                // When rows are unpadded the whole image is copied at once; otherwise each row is
                // copied on its own, dropping the stride padding so the index math below can
                // assume width*4 bytes per row.
                if (data.Stride == rowBytes)
                    Marshal.Copy(data.Scan0, pixels, 0, checked(count * 4));
                else for (int y = 0; y < height; y++)
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride),
                        pixels, y * rowBytes, rowBytes);
            }
            finally { frame.UnlockBits(data); }
            // The buffer is B, G, R, so offset+2 is red. The buffers can be larger than count, but
            // only the first count entries are written and read.
            for (int index = 0, offset = 0; index < count; index++, offset += 4)
                eligible[index] = IsHandPixel(pixels[offset + 2], pixels[offset + 1], pixels[offset]) ? (byte)1 : (byte)0;
            HandCursorMatch bestMatch = null;
            // Each still-eligible pixel seeds one blob. Claiming clears flags, so a pixel joins at
            // most one blob and later seeds skip it.
            for (int start = 0; start < count; start++)
            {
                if (eligible[start] == 0) continue;
                // The scan is row-major and any connected pixel above would already have claimed
                // this one, so the seed row is the blob's top edge. Only the bottom and
                // the left and right edges need to grow.
                int top = start / width, bottom = top, left = start - top * width, right = left;
                int pixelCount = 0, runCount = 0;
                // Runs works as a queue: the loop reads entries while ClaimAdjacent keeps
                // appending. A run joins a blob only by overlapping a run's columns on the row
                // just above or below.
                scan.ClaimRun(left, top, width, ref runCount);
                for (int r = 0; r < runCount; r++)
                {
                    PixelRun current = scan.Runs[r];
                    pixelCount += current.Right - current.Left + 1;
                    left = Math.Min(left, current.Left);
                    right = Math.Max(right, current.Right);
                    bottom = Math.Max(bottom, current.Y);
                    if (current.Y > 0) scan.ClaimAdjacent(current, current.Y - 1, width, ref runCount);
                    if (current.Y + 1 < height) scan.ClaimAdjacent(current, current.Y + 1, width, ref runCount);
                }
                // Worked case: a blob 20 wide and 24 tall with 240 pixels has density 0.5 and
                // width/height 0.83, so it passes if 24 lies within 0.55–2.0 of expectedHeight.
                int candidateWidth = right - left + 1;
                int candidateHeight = bottom - top + 1;
                double density = (double)pixelCount / (candidateWidth * candidateHeight);
                if (pixelCount < 20 || candidateWidth < 5 || candidateHeight < 7 ||
                    candidateWidth > 96 || candidateHeight > 112 ||
                    candidateHeight < expectedHeight * 0.55 || candidateHeight > expectedHeight * 2.0 ||
                    (double)candidateWidth / candidateHeight < 0.4 ||
                    (double)candidateWidth / candidateHeight > 1.8 ||
                    density < 0.35 || density > 0.8) continue;
                // CandidateMask is reused across blobs, so only the first mapSize cells are
                // cleared or reallocated.
                int mapSize = candidateWidth * candidateHeight;
                if (scan.CandidateMask.Length < mapSize) scan.CandidateMask = new bool[mapSize];
                else Array.Clear(scan.CandidateMask, 0, mapSize);
                for (int i = 0; i < runCount; i++)
                {
                    PixelRun current = scan.Runs[i];
                    // row already subtracts left, so row + x lands at the cell for frame
                    // column x. With the top at row 10, left 50 and width 20, a run on row 12
                    // gives row = 40 − 50 = −10, and x = 50 maps to cell 40.
                    int row = (current.Y - top) * candidateWidth - left;
                    for (int x = current.Left; x <= current.Right; x++)
                        scan.CandidateMask[row + x] = true;
                }
                Rectangle bounds = new Rectangle(left, top, candidateWidth, candidateHeight);
                double confidence = Score(pixels, width, bounds, scan.CandidateMask);
                // Blobs 12 pixels tall or less pass at a lower score.
                double threshold = candidateHeight <= 12 ? 0.7 : 0.75;
                // A later blob must beat the best score strictly, so on ties the first blob found
                // in scan order is kept.
                if (confidence < threshold || bestMatch != null &&
                    (confidence <= bestMatch.Confidence))
                    continue;
                // The mask is copied because CandidateMask is overwritten by the next blob.
                bool[] maskCopy = new bool[mapSize];
                Array.Copy(scan.CandidateMask, maskCopy, mapSize);
                bestMatch = new HandCursorMatch { Bounds = bounds, Confidence = confidence, Mask = maskCopy };
            }
            return bestMatch;
        }

        /// <summary>
        /// Compares the blob with each reference at the reference's own resolution. Coverage is
        /// overlap over union of the two masks; meanChange is the mean channel difference on the
        /// overlap. Returns the best coverage − meanChange/400 among references that pass, or 0 if
        /// none do.
        /// </summary>
        static double Score(byte[] pixels, int width, Rectangle bounds, bool[] mask)
        {
            double best = 0;
            foreach (Reference reference in References)
            {
                int overlap = 0, union = 0, difference = 0;
                for (int y = 0; y < reference.Height; y++) for (int x = 0; x < reference.Width; x++)
                {
                    // Nearest-neighbour sampling at cell centres: a 30-wide blob against a 15-wide
                    // reference maps x = 0 to column (0.5·30/15) = 1.
                    int sourceX = Math.Min(bounds.Width - 1,
                        (int)((x + 0.5) * bounds.Width / reference.Width));
                    int sourceY = Math.Min(bounds.Height - 1,
                        (int)((y + 0.5) * bounds.Height / reference.Height));
                    int offset = y * reference.Width + x;
                    bool sampleMatches = mask[sourceY * bounds.Width + sourceX];
                    bool referenceMatches = reference.Mask[offset];
                    if (sampleMatches || referenceMatches) union++;
                    if (!sampleMatches || !referenceMatches) continue;
                    overlap++;
                    // The frame buffer is B, G, R while reference Rgb is R, G, B, hence the
                    // swapped offsets.
                    int source = ((bounds.Y + sourceY) * width + bounds.X + sourceX) * 4;
                    difference += Math.Abs(pixels[source + 2] - reference.Rgb[offset * 3]);
                    difference += Math.Abs(pixels[source + 1] - reference.Rgb[offset * 3 + 1]);
                    difference += Math.Abs(pixels[source] - reference.Rgb[offset * 3 + 2]);
                }
                if (overlap == 0 || union == 0) continue;
                double coverage = (double)overlap / union;
                double meanChange = difference / (3.0 * overlap);
                double coverageThreshold = bounds.Height <= 12 ? 0.74 : 0.79;
                if (coverage < coverageThreshold || meanChange > 32) continue;
                // For example, coverage 0.9 and meanChange 20 score 0.85; meanChange above 32
                // rejects the reference outright.
                best = Math.Max(best, coverage - meanChange / 400.0);
            }
            return best;
        }

        /// <summary>
        /// Rgb holds Width·Height·3 bytes in R, G, B order, and Mask comes from the same
        /// IsHandPixel rule, so reference and blob masks are built alike.
        /// </summary>
        sealed class Reference
        {
            public int Width, Height;
            public byte[] Rgb;
            public bool[] Mask;

            public Reference(int width, int height, string pixels)
            {
                Width = width; Height = height;
                Rgb = Convert.FromBase64String(pixels);
                Mask = new bool[width * height];
                for (int i = 0; i < Mask.Length; i++)
                    Mask[i] = IsHandPixel(Rgb[i * 3], Rgb[i * 3 + 1], Rgb[i * 3 + 2]);
            }
        }

        static readonly Reference[] References = new[] {
            new Reference(15, 19, "ucCw4enevcKxVlg2aFsrcVcja1ciYlggY1khZlwkZ14mZ14mZ14mY1siYVkg6/Xy8vv86PPyanRoWUssdVYnbVcjY1ghZFojZl0lZ14lZFsjY1oiYFcfX1Ud5O7r8/v98Pr9x9XUVFdGWVEqX1cjXVcgYFkjY1wlZFsjYVggYFcfXFMbXFEZsLyx8Pr79Pz/5vb3iJeQSk41VVMqVFIjU1IjVlQjWVMhXVUgXFMeXFMdXlMceYJp3+3q8f3+8v//2uzphpWLRUs2OD0mPUgyPUYwPkMnTEwmUE0lVVAjYlomWVwzlaCQ3O3q8v7+8/7+2ernhZqUkKmiwdzZxNvZoLSxRlNOO0c+PkU2S0wucmwyYWE+lqKV3u7t8v7/7/7+2/Pyz+7s2vf22fP0yuXnq8XKpLzDip2iSVROfnMsc2o0WFk+jpyY4PHz8v//7v/94vr42fLzzefnwuDhsNDXpMPPn7jGc4OJeHAkbGklUFQ0VmZjuczR8Pz89v/96vv42fHwy+PhudfWosLNmrvNn7rNo7XBaWcdVFclmqaR0OTiy9/j7vr6+P/97v353vTxz+fku9nZpcXQnLzPobzQqb3LXFwaR0syxdDJ7v386/j59/3++v/+8v/94ff00+vowN7erc3Xnr3PobzQq7/PUVQYQ0k2ydPR9f//+f///P//+///8///4/j31OzrweDfrdDXnb3Nn7vOq8DOU1gUR1Aru8y98P78+//+/vz+/vz/8///4/j61e3uwuLir9PZnL/LnbzMpsDOT1cIS1cUi6J+4ffx9v7+/fv//fv/8f3/4/j62O/wyebnvN3gr9HZpMXRnb7LTFcKT14VXW9Fu9HE5vr38P3+8Pv+5/n84PT43PDy2vHy1e/xyOTqs9Pbm77JUmMWUGQZS1QhU1xDf5OEw97W1e7t2vD13O/05PX36vz94ff50envrsrTkK67TmQZUGYbV2AhS04dPksjRVk+d4x7oLCtxM/T5fT15/r60OPqqbvJkqS1ipurTGIcTmQZSl4SS1wSQFQNM0gGNEYTPUQthIWDxNLNvdbSo7TEkZ6zj5apio2aUWwbT2kWSWQRRV8ORl4RR2AVP1wbQ1kxX2NWhY6Jj6OkjqGviZikZG1tTlFI"),
            new Reference(16, 19, "k5yPsb27iZOGUlQzZmMtb2oscGwmcXAhdHUieHoffH4fgIIig4Qig4QkgIMngIQm4/Ht7/z93u/tS1pLU1cpb3Anc3MfeXkee30gfoAgf4EhgIAkgoAngn8ogH8of34n7Pr29v/+8P7+nK+pSVMza28ld3ghe3wgfH0ffHwfe3whfXojf3omgXspgXwpg34r1eLb9P/99f//3+7sZnRjYGUudXUod3coeHcpencsfHgugnovhXsvh3wvh30wiH8xname7v359f788Pv5vc/HZ3BXXmAzTk0kSEYjS0YlWFArfnU/hXg7hnk5iXw3iHwzWmNDvc3D7vz59/797vv4wdDKYG1hdYV9na2noqqnf4R+PD0vOjYkSUQne3Q9hXwzVlolbHZfx9bQ8v389/797vv5x9zbxuHh3Pb33vX2xtvdkKOoiZugdYGBTVA5dXE3aGclXV0wZ25cyNXV8Pv69v7+7/7+4fv42fb00e3txuPltNPaqMjSobzIZG9zVFIwb2smbGYvRkYsW2ZlzdnZ+f3+9/7/5/v51vHux+PjuNfaosTPmr7NnL3Oj5+wWldQcGoqXFkrhIt3tsjFxdLS9vj5+v7/6/z82vLwyuPjttTXnL3KmbvNnrvOpLfLXF9jamIrYGFKzNjS6Pn25e/v+/v8+///7v784PXz0OblvdncpMTQm7zMpb3PprnMWWNmamEvYmRR2OPe9/78+v38/v7+/f/+8/784vbz1OvqwN7grM7XmbzKo7zNqL3PXGdpamIvY2VR1uPd9v76/f/8///9/v/+9v/84/f01ezrwd7frc/Xmr7KoLzMpb7PXGhrbmUuW1s9sL617v/69f/8+//+/P//9P/95Pf12O3sxN7fstPYo8bQn77Mn7zLWmltdGstWVYocHlk2u7p6/z79v7/9P//6v394PX12+3u0+nqyufrv97mr83ZnrrKdYePdm0tbWUsWVcwkpyMvs3I5fT05/n74fj63fLz4PP04/n53fj7z+vyttDcnLPCjp2qeW0ueG4vdW00SkUhR0c1gIuBscK+xNjZ0OTm6vn77P//2PP1t9PamLG+iJ2thZKfem0ueG4teG4uem0zcWM0UE4oU1dAZG9jobGw4PL02u/zrcfQjKaxiZ6uhpemanNzeW0uem4ufG8vfnAwfnAyenEzaGErWFUsamxarbq8r8TNk6q1h52peYmTZG5pXF48"),
            new Reference(15, 19, "laCMwsvBlJ+RRlYyUmQsWmgrX2gpYGclY2gpaG0xbHA3ams0YWEqUlUjQksf4O7p8/786PHsYW9eRFQtXmkyZGstZ28tbXM2anA3aG01YWIvVVckR04dQE4m5vPy9P7+9P78tcG8RVM9WGM2aW83ZG4xYW8xXGkuWWYuUl0qRFAcQVEfRlcrydTR9P7++P//5vDvc4B1U19BYmxCXGw4UmYzUGMwTWErSVoqP1EdSVwoUWEtkJqR7fj39///9fz8y9XQbnttRlU/Ok0wMkgrMUcmM0ghPU8pR1UsUF0uU2EuWWBEtsG58vz69///8fv6zNrVYHNrbIJ3oLirnbape5OFKUAxITAeMDwhS1o0V10uYm1SuMW77/n49P/+7/780ubhyuPc2vXw2fXyx+TjlrOzjaSle42IQlFAXmgwUV81VmZUssC76vf28P797P773/j01fTyze7uxufos9XZp8bNobe8aXd1YGwwVmY5NUYzWGljx9TT8fz88P/84Pj00u/ux+jovN/ipMfQmb3FnbjBk6GrYGkrTlw3fIuAu8vKx9bS6/bz8//86fr23PPuy+jnutzhnr/JmbrDnrvEp7bDXGEkV2FGzNjU6/n64vHv8fr39/798/z75/Xx1errwt7jqcbOn7zFo7zEqrnBYGEmXWVN2eTg9P/+9P7+9/7++f//9P396fX12+3ux9/jsczRobzEo7zDqLi/Z2YuYWVM2OLa8//79//++///+v//9f7+6vf33O3vyN/is87Tor3GobvEo7i+cXAzYWJAq7el7fzz9//6/f/9+///9f396vf23u7vzuLmvNXcrMbSpL/MnbfBd3czZGItbXNS1OPS7fz19f35+Pz88vz76ff14O/v2evwz+buxd7otc/eornLdHYrdXIuXl8nf4dnsL+t2erf5PXv4/Xx4fPv4/Tz5/j73/T5z+jwt9Hfma/CbnMjdnYrd3cyWlwnUVg0doVvpbmrv9PJzuPb5fj26v3/2u/zuNLYmLO+h56uYm8eZm4hbHAleHo2bnE3UlgoTlczXGpTlqme1Oro1evvrsTKj6eviaGrhZmiXnMhXnAhZXAid3oxfX83fH45a28zV2E0W2xTnLGqr8fLlquyipykdoSIZG1j"),
            new Reference(15, 19, "rMLB1/HxhpmWN0QZN0YHMD8HLT0HLTwGLjwGLjwGLjwGLjwGLjwGLjwGLjwF6vz89///3PX1UmBVLDcJNEMHM0QHM0QGM0QGM0QGNEQGNEQGNEQGNEQGNEUF8v///v//7f39nbOyKy8jIiIKIyQLIyMKIyMKIyMKIyMKIyMKIyMKIyMKIyMJ0efn+v///f//yNvbZGdZZFEncVoncVkmcVkmcVkmclomc1sndFsndFwndFwnl6mp7vv7/f//7/39tcvKX2BTTDkbRjkhSD0nST0mSTofTzcVUTcTUjgTVjoUXGFWu9LR8P//+///7v39utPSW2RgfZKWn7i4obOydYOBODo0MTArMywkMyAKYFkrXGRUwt/f8P///P//7/7+1fT0zvDw2/r63Pj4yeDjqcnOocDJg5WgSko0cmkxXVcoVl1Qt9DQ7/z8/v//8P//3/z83PHxzufnxeListPZqMrUnLrKZ3B1cmkxaGEtR0g0bX5/0ePl/f7++///4vn53O7uwODgs9XZn8HPmbvMnLrLi5mkaGEtWFg8lKiltNLUzeHl+/39+///4vv73PHxwODgsNLYm73NmrvMobvMna29WFMmZHBo5v7+6fz85vj4/f7+/f//6///3vT0zubmuNnco8XRnLzMqbvMnrHBWFImZHBo7/7+/f//+v//////////8///3/X12u3tvt7fqcvUnLzMqbvMnrTEWVImYm5m5/39+///////////////8///3/X12u3tvt7fqcvUnLzMpLvMnbTEZ2AsU1U+p7+/6///+///////////8///3/X12u3tv9/ftNXaq8zUnr3NlbDAcmoxTUghcHp21vHx7P7++v//+P//5v7+3fT03O7u1Ozs0urqw+Dhrc/Wl7fHcmsxa2UuVlQzfIeBsMXE3PLy4fj43fX23fDw5vPz5fv73fb20+nqq8rTlbHCcmsxc2sxbmYvWVUtVldBYGhmn7a9tM/Zzefr9v398f39yefsrMLMkai4ip6vcmsxc2oxc2sxc2owbmQtY1koLC0jOEdOqcLI4fz8z+zwm7XEiZytiJqrhJuqcmsxc2oxc2sxc2owdWsvd2svcWUsV08lXmpnpcTKmbfFi6GxhpurcYiSVmFc")     };

        sealed class ScanBuffers
        {
            internal byte[] Pixels;
            internal byte[] Eligible;
            internal bool[] CandidateMask = new bool[0];
            internal PixelRun[] Runs = new PixelRun[64];

            /// <summary>
            /// Arrays are kept if large enough. Otherwise cached buffers grow to 1.5 times their
            /// size, capped at MaxCachedPixels but never below count: 1,000,000 needing 1,200,000
            /// becomes 1,500,000. Old contents are dropped, and Find refills them.
            /// </summary>
            internal void Reserve(int count)
            {
                if (Eligible != null && Eligible.Length >= count) return;
                int reserved = count;
                if (Eligible != null && count <= MaxCachedPixels)
                    reserved = Math.Max(count,
                        Math.Min(MaxCachedPixels, Eligible.Length + Eligible.Length / 2));
                Pixels = new byte[checked(reserved * 4)];
                Eligible = new byte[reserved];
            }

            /// <summary>
            /// Widens the run left and right along row y while pixels stay eligible, clears those
            /// flags so no blob claims them twice, and appends the run, doubling Runs when full.
            /// Returns the right end so callers can skip past it.
            /// </summary>
            internal int ClaimRun(int x, int y, int width, ref int count)
            {
                int row = y * width, left = x, right = x;
                while (left > 0 && Eligible[row + left - 1] != 0) left--;
                while (right + 1 < width && Eligible[row + right + 1] != 0) right++;
                for (int x2 = left; x2 <= right; x2++) Eligible[row + x2] = 0;
                if (count == Runs.Length) Array.Resize(ref Runs, Runs.Length * 2);
                Runs[count++] = new PixelRun { Left = left, Right = right, Y = y };
                return right;
            }

            /// <summary>
            /// Every eligible pixel under the run's span starts a full run, which may reach beyond
            /// the span. x then jumps to that run's right end, and the loop's x++ continues after
            /// it.
            /// </summary>
            internal void ClaimAdjacent(PixelRun run, int y, int width, ref int count)
            {
                int row = y * width;
                for (int x = run.Left; x <= run.Right; x++) if (Eligible[row + x] != 0)
                    x = ClaimRun(x, y, width, ref count);
            }
        }

        /// <summary>
        /// Left and Right are inclusive columns on row Y.
        /// </summary>
        struct PixelRun { internal int Left, Right, Y; }
    }

    // Capture tools can sample the native screen through an overlay even when its
    // capture exemption succeeds. Detect the returned tint or black cursor and hide
    // the temporary overlay; never feed the borrowed cursor back into the player.
    static class CursorCaptureGuard
    {
        /// <summary>
        /// Reads overlay pixels and the frame at the same position; origin and bounds must be in
        /// the same coordinate space. Returns true when at least 5 opaque pixels fall inside the
        /// frame and more than 80% of them either match the tint (channel differences summing under
        /// 8) or are nearly black; 41 of 50 qualifies, 40 does not.
        /// </summary>
        public static bool ReadsBack(Bitmap frame, Point origin,
            Rectangle bounds, Bitmap image)
        {
            if (frame == null || image == null) return false;
            // Rectangles that don't overlap can't read back, so the per-pixel loop is skipped.
            if (!new Rectangle(origin, frame.Size)
                .IntersectsWith(new Rectangle(bounds.Location, image.Size))) return false;
            int tint = 0, black = 0, valid = 0;
            for (int y = 0; y < image.Height; y++) for (int x = 0; x < image.Width; x++)
            {
                Color source = image.GetPixel(x, y);
                if (source.A != 255) continue;
                int frameX = bounds.X + x - origin.X, frameY = bounds.Y + y - origin.Y;
                if (frameX < 0 || frameY < 0 || frameX >= frame.Width || frameY >= frame.Height)
                    continue;
                Color returned = frame.GetPixel(frameX, frameY);
                valid++;
                if (Math.Abs(returned.R - source.R) + Math.Abs(returned.G - source.G) +
                    Math.Abs(returned.B - source.B) < 8) tint++;
                if (returned.R < 8 && returned.G < 8 && returned.B < 8) black++;
            }
            return valid >= 5 && (tint > valid * 0.8 || black > valid * 0.8);
        }
    }

    sealed class CursorTintForm : Form
    {
        Bitmap _image;
        /// <summary>
        /// True only when the capture exclusion request succeeded and recording is not allowed.
        /// </summary>
        public bool CaptureExcluded;
        /// <summary>
        /// Set whenever exclusion is not in effect, or after UseCaptureFallback, to flag the
        /// overlay for hiding during capture.
        /// </summary>
        public bool ForceHideForCapture;

        /// <summary>
        /// A 1x1 borderless, taskbar-free window with manual placement;
        /// LayeredWindowPresenter.Apply supplies its real position and image.
        /// </summary>
        public CursorTintForm()
        {
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual; Size = new Size(1, 1);
        }
        public Rectangle ClientBounds { get; private set; }
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get { CreateParams p = base.CreateParams;
                // CreateParams is read when the handle is created, so these extended style bits
                // are set from the window's first moment on.
                p.ExStyle |= 0x8000000 | 0x80000 | 0x80 | 0x20; return p; }
        }

        /// <summary>
        /// SetWindowDisplayAffinity needs a window handle, so the option is applied here and
        /// ApplyCaptureOption returns early before a handle exists.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyCaptureOption();
        }

        public void ApplyCaptureOption()
        {
            if (!IsHandleCreated) return;
            // Any exception from the native call counts as no exclusion, so the form falls back to
            // being hidden instead of failing.
            try { CaptureExcluded = NativeMethods.SetWindowDisplayAffinity(
                Handle, CaptureOptions.AllowRecording ? 0u : 0x11u) &&
                    !CaptureOptions.AllowRecording; }
            catch { CaptureExcluded = false; }
            ForceHideForCapture = !CaptureExcluded;
        }

        /// <summary>
        /// Matches the host's TopMost, shows the form owned by the host, and applies the image at
        /// the host-client bounds converted to screen coordinates. It then owns image: the previous
        /// image is disposed only after the new one is applied, and callers must not dispose image.
        /// </summary>
        public void Present(MultiViewForm host, Rectangle bounds, Bitmap image)
        {
            if (TopMost != host.TopMost) TopMost = host.TopMost;
            if (!Visible) Show(host);
            LayeredWindowPresenter.Apply(Handle,
                host.PointToScreen(bounds.Location), image);
            if (_image != null) _image.Dispose();
            _image = image; ClientBounds = bounds;
        }

        /// <summary>
        /// Re-applies the last image at its stored client position after the form was hidden; it
        /// does nothing before the first Present or after disposal.
        /// </summary>
        public void Restore(MultiViewForm host)
        {
            if (_image == null || IsDisposed) return;
            if (!Visible) Show(host);
            LayeredWindowPresenter.Apply(Handle,
                host.PointToScreen(ClientBounds.Location), _image);
        }

        /// <summary>
        /// A hidden overlay can't appear in a capture, so the pixel comparison runs only while it
        /// is visible.
        /// </summary>
        public bool ReadsBack(Bitmap frame, Point captureOrigin)
        {
            return Visible && CursorCaptureGuard.ReadsBack(frame, captureOrigin,
                ClientBounds, _image);
        }

        /// <summary>
        /// Clears the display affinity and flags the form for hiding, so it is kept out of later
        /// captures by hiding it rather than by exclusion; errors from the native call are ignored.
        /// </summary>
        public void UseCaptureFallback()
        {
            ForceHideForCapture = true;
            try { NativeMethods.SetWindowDisplayAffinity(Handle, 0); }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _image != null) { _image.Dispose(); _image = null; }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Derives the window rule width ≈ Ratio·height + WidthOffset from the source sizes, the layout
    /// mode and the side-area options, and splits the main pane into per-source rectangles.
    /// </summary>
    sealed class SourceAspectLayout
    {
        readonly int _mode;
        readonly bool _sideEnabled;
        readonly int _tabWidth;
        readonly double _mainFraction;
        internal readonly double MainRatio;
        internal readonly double Ratio;
        internal readonly double WidthOffset;
        internal readonly bool FitSide;
        readonly double[] _aspects = new double[4];

        internal SourceAspectLayout(int mode, Size[] sources, bool sideEnabled,
            bool sideFit, int toolbarHeight, double mainFraction, int collapsedTabWidth,
            bool fixedSideWidth = false)
        {
            _mode = mode;
            _sideEnabled = sideEnabled;
            // Keeps the main area between 12% and 88% of the width, so Ratio =
            // MainRatio/_mainFraction stays finite.
            _mainFraction = Math.Max(0.12, Math.Min(0.88, mainFraction));
            // The collapsed tab adds width only when the side area is off.
            _tabWidth = sideEnabled ? 0 : Math.Max(0, collapsedTabWidth);
            int shown = LayoutModes.VisibleSlots(mode);
            double total = 0; int count = 0;
            // Averages the valid ratios of the visible slots to fill unknown slots; with none
            // valid, 16:9 is used.
            for (int i = 0; i < shown; i++)
            {
                double ratio = SourceRatio(sources, i);
                if (ratio > 0) { total += ratio; count++; }
            }
            total = count > 0 ? total / count : 16.0 / 9.0;
            // All four slots get a value even in modes that show fewer, so later sums never hit a
            // zero or unknown ratio.
            for (int i = 0; i < 4; i++)
            {
                double ratio = SourceRatio(sources, i);
                _aspects[i] = ratio > 0 ? ratio : total;
            }
            double topRow = _aspects[0] + _aspects[1];
            double bottomRow = _aspects[2] + _aspects[3];
            // Mode 1 uses one view, mode 2 two side by side, mode 14 four side by side; other
            // modes use a 2x2 grid whose rows share width W. Grid height is W/(a0+a1) + W/(a2+a3);
            // four 16:9 sources give pairs of 3.556 and a MainRatio of 1.778.
            if (mode == LayoutModes.Single) MainRatio = _aspects[0];
            else if (mode == LayoutModes.Dual) MainRatio = topRow;
            else if (mode == LayoutModes.HorizontalRow) MainRatio = topRow + bottomRow;
            else MainRatio = 1.0 / (1.0 / topRow + 1.0 / bottomRow);
            // Slot 4 is the side source; 0 means its size is unknown.
            double desiredSideRatio = SourceRatio(sources, 4);
            FitSide = sideEnabled && sideFit && !fixedSideWidth && desiredSideRatio > 0;
            if (FitSide)
            {
                // This gives width = MainRatio·h + sideRatio·(h − toolbarHeight); main 1.778, side
                // 0.5, toolbar 40 and h = 600 give 1066.7 + 280 ≈ 1347.
                Ratio = MainRatio + desiredSideRatio;
                WidthOffset = -desiredSideRatio * Math.Max(0, toolbarHeight);
            }
            else if (sideEnabled)
            {
                // The main area gets a fixed share of the width, so a 1.778 main ratio at fraction
                // 0.75 needs a window ratio of 2.37.
                Ratio = MainRatio / _mainFraction;
            }
            else
            {
                Ratio = MainRatio;
                WidthOffset = _tabWidth;
            }
        }

        /// <summary>
        /// Half a pixel allows for rounding the ideal width to whole pixels: with Ratio 1.778 and
        /// no offset, a height of 600 matches widths of 1066 and 1067.
        /// </summary>
        internal bool Matches(Size size)
        {
            return Math.Abs(size.Width - (Ratio * size.Height + WidthOffset)) <= 0.501;
        }

        /// <summary>
        /// Returns 0 for missing entries, indexes past the array and empty sizes; callers treat 0
        /// as unknown.
        /// </summary>
        static double SourceRatio(Size[] sources, int index)
        {
            if (sources == null || index >= sources.Length) return 0;
            Size s = sources[index];
            return s.Width > 0 && s.Height > 0 ? (double)s.Width / s.Height : 0;
        }

        /// <summary>
        /// Rectangles for slots a mode doesn't use stay Empty.
        /// </summary>
        internal void FillMainRects(Rectangle pane, Rectangle[] result)
        {
            for (int i = 0; i < 4; i++) result[i] = Rectangle.Empty;
            if (_mode == LayoutModes.Single) { result[0] = pane; return; }
            if (_mode == LayoutModes.Dual || _mode == LayoutModes.HorizontalRow)
            {
                int count = _mode == LayoutModes.Dual ? 2 : 4;
                double total = 0;
                for (int i = 0; i < count; i++) total += _aspects[i];
                double done = 0; int x = pane.Left;
                // Each edge is rounded from the running total, so rounding errors don't build up;
                // the last view always ends exactly at pane.Right.
                for (int i = 0; i < count; i++)
                {
                    done += _aspects[i];
                    int right = i == count - 1 ? pane.Right :
                        pane.Left + (int)Math.Round(pane.Width * done / total);
                    result[i] = Rectangle.FromLTRB(x, pane.Top, right, pane.Bottom);
                    x = right;
                }
                return;
            }
            double topRowAspect = _aspects[0] + _aspects[1];
            double bottomRowAspect = _aspects[2] + _aspects[3];
            // Rows share the pane width, so row heights vary as 1/(row aspect sum). The top row's
            // share therefore equals the bottom pair's sum over all four.
            int rowDivide = pane.Top + (int)Math.Round(pane.Height * bottomRowAspect /
                (topRowAspect + bottomRowAspect));
            // Each row is divided on its own, so the vertical dividers of the two rows need not
            // line up.
            int topDivide = pane.Left + (int)Math.Round(pane.Width * _aspects[0] / topRowAspect);
            int bottomDivide = pane.Left + (int)Math.Round(pane.Width * _aspects[2] / bottomRowAspect);
            result[0] = Rectangle.FromLTRB(pane.Left, pane.Top, topDivide, rowDivide);
            result[1] = Rectangle.FromLTRB(topDivide, pane.Top, pane.Right, rowDivide);
            result[2] = Rectangle.FromLTRB(pane.Left, rowDivide, bottomDivide, pane.Bottom);
            result[3] = Rectangle.FromLTRB(bottomDivide, rowDivide, pane.Right, pane.Bottom);
        }
    }

    static class AspectSizing
    {
        /// <summary>
        /// Inverts width = ratio·height + offset and lets FromHeight do the clamping.
        /// </summary>
        internal static Size FromWidth(double width, double ratio, double offset, Size minimum, Size maximum)
        {
            return FromHeight((width - offset) / ratio, ratio, offset, minimum, maximum);
        }

        /// <summary>
        /// Clamps height to the range allowed by both the minimum and maximum sizes, then derives
        /// the width from the rule. At ratio 2, offset 0, maximum 1000x800, a height of 600 becomes
        /// 500 and the size 1000x500.
        /// </summary>
        internal static Size FromHeight(double height, double ratio, double offset,
            Size minimum, Size maximum)
        {
            double lowHeight = Math.Max(1, Math.Max(minimum.Height,
                (minimum.Width - offset) / ratio));
            double high = Math.Max(1, Math.Min((double)Math.Max(1, maximum.Height),
                (Math.Max(1, maximum.Width) - offset) / ratio));
            // The small epsilons keep values like 499.9999996 from flooring to 499.
            int ceiling = Math.Max(1, (int)Math.Floor(high + 1e-6));
            // If the minimum exceeds the maximum, low is capped at ceiling, so the maximum wins.
            int low = Math.Min(ceiling, Math.Max(1, (int)Math.Ceiling(lowHeight - 1e-6)));
            int resolvedHeight = (int)Math.Round(Math.Max(low, Math.Min(ceiling, height)));
            return new Size(Math.Max(1, (int)Math.Round(ratio * resolvedHeight + offset)), resolvedHeight);
        }

        /// <summary>
        /// Edges 1 and 2 drive size from width, edges 3 and 6 from height, and the rest blend both.
        /// Edges 1, 4 and 7 keep the right side fixed, and edges 3, 4 and 5 keep the bottom fixed.
        /// </summary>
        internal static Rectangle Drag(Rectangle proposed, int edge, double ratio,
            double offset, Size minimum, Size maximum)
        {
            Size s;
            if (edge == 1 || edge == 2) s = FromWidth(proposed.Width, ratio, offset, minimum, maximum);
            else if (edge == 3 || edge == 6) s = FromHeight(proposed.Height, ratio, offset, minimum, maximum);
            else
            {
                // Projects the proposed size onto the line width = ratio·height + offset to find
                // the nearest height. At ratio 2 and offset 0, a 1000x300 proposal gives
                // (2000+300)/5 = 460, so the result is 920x460.
                double projected = (ratio * (proposed.Width - offset) + proposed.Height) / (ratio * ratio + 1.0);
                s = FromHeight(projected, ratio, offset, minimum, maximum);
            }
            bool left = edge == 1 || edge == 4 || edge == 7;
            bool top = edge == 3 || edge == 4 || edge == 5;
            int x = left ? proposed.Right - s.Width : proposed.Left;
            int y = top ? proposed.Bottom - s.Height : proposed.Top;
            // Dragging a single side centers the other dimension on the proposed rectangle, so the
            // window grows or shrinks evenly.
            if (edge == 1 || edge == 2) y += (proposed.Height - s.Height) / 2;
            if (edge == 3 || edge == 6) x += (proposed.Width - s.Width) / 2;
            return new Rectangle(x, y, s.Width, s.Height);
        }

        /// <summary>
        /// Keeps the pointer at the same fractional spot in the resized window: a pointer 25%
        /// across a 400-wide window stays 25% across at 800 wide, so the window's left edge lands
        /// 200 to its left.
        /// </summary>
        internal static Rectangle AroundPointer(Rectangle before, Size size,
            Point pointer, Rectangle work)
        {
            double fx = Math.Max(0, Math.Min(1, (double)(pointer.X - before.Left) /
                Math.Max(1, before.Width)));
            double fy = Math.Max(0, Math.Min(1, (double)(pointer.Y - before.Top) /
                Math.Max(1, before.Height)));
            return KeepOnScreen(new Rectangle(pointer.X - (int)Math.Round(fx * size.Width),
                pointer.Y - (int)Math.Round(fy * size.Height), size.Width,
                size.Height), work);
        }

        internal static Rectangle KeepOnScreen(Rectangle bounds, Rectangle work)
        {
            // Min is applied before Max, so a window larger than the work area is pinned to the
            // work area's left and top edges.
            bounds.X = Math.Max(work.Left, Math.Min(work.Right - bounds.Width, bounds.X));
            bounds.Y = Math.Max(work.Top, Math.Min(work.Bottom - bounds.Height, bounds.Y));
            return bounds;
        }


    }
}
