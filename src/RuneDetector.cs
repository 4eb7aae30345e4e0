/*
 * Holds the results of analysing a screen: flags, the player and rune points, and counts of yellow
 * and violet candidates. PixelComponent stores one pixel cluster, meaning its bounding box, pixel
 * count, centre and colour channel sums. From these it derives the cluster's size, fill density,
 * average colour and two weighted purity scores. The bounds are inclusive, which is why Width and
 * Height add one.
 */
using System;
using System.Drawing;

namespace HuntMultiView
{
    sealed class AnalysisResult
    {
        public bool PlayerDetected;
        public bool MovementDetected;
        public bool RuneDetected;
        public bool RuneArrived;
        public PointF? PlayerPoint;
        public PointF? RunePoint;
        public int YellowCandidates;
        public int PurpleCandidates;
    }

    sealed class PixelComponent
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public int Count;
        public float CenterX;
        public float CenterY;
        public long SumR;
        public long SumG;
        public long SumB;

        public int Width { get { return Right - Left + 1; } }
        public int Height { get { return Bottom - Top + 1; } }
        /// <summary>
        /// The share of the bounding box filled, for example 25 pixels in a 10 by 5 box gives 0.5;
        /// Max guards against a zero area.
        /// </summary>
        public float Density { get { return (float)Count / Math.Max(1, Width * Height); } }
        /// <summary>
        /// The channel averages use integer division, and Max keeps an empty cluster from dividing
        /// by zero.
        /// </summary>
        public int AvgR { get { return (int)(SumR / Math.Max(1, Count)); } }
        public int AvgG { get { return (int)(SumG / Math.Max(1, Count)); } }
        public int AvgB { get { return (int)(SumB / Math.Max(1, Count)); } }
        public float YellowPurity
        {
            get
            {
                // Scores bright, low-blue, balanced red and green, for example (220, 200, 40):
                // 0.40*0.851 + 0.40*0.8 + 0.20*0.778 ≈ 0.816.
                int r = AvgR, g = AvgG, b = AvgB;
                int min = Math.Min(r, g);
                if (min <= 0)
                {
                    return 0f;
                }
                float brightness = Math.Min(1f, min / 235f);
                // The margin goes below zero when blue exceeds the smaller of red and green.
                float margin = Math.Min(1f, (float)(min - b) / min);
                float rg = 1f - Math.Min(1f, Math.Abs(r - g) / 90f);
                return brightness * 0.40f + margin * 0.40f + rg * 0.20f;
            }
        }
        public float VioletPurity
        {
            get
            {
                // Scores bright blue over green with red near blue, for example (150, 60, 200):
                // 0.35*0.851 + 0.45*0.7 + 0.20*0.667 ≈ 0.746.
                int r = AvgR, g = AvgG, b = AvgB;
                if (b <= 0)
                {
                    return 0f;
                }
                float brightness = Math.Min(1f, b / 235f);
                float margin = Math.Min(1f, (float)(b - g) / b);
                float rb = 1f - Math.Min(1f, Math.Abs(b - r) / 150f);
                return brightness * 0.35f + margin * 0.45f + rb * 0.20f;
            }
        }
    }
}
