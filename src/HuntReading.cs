/*
 * Holds one hunting snapshot and formats its numbers in Korean units. HuntReading carries the
 * recognised texts, parsed values, screen rectangles, cropped images and the glyph runs with their
 * read text kept for later learning. It owns the three crop bitmaps and releases them in Dispose.
 * HuntFormat turns amounts into 조/억/만 groups, signed values, percentages held in thousandths and
 * hour:minute:second durations.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace HuntMultiView
{
    internal sealed class HuntReading : IDisposable
    {
        public string MesoText = string.Empty;
        public string ExpText = string.Empty;
        public string FragmentText = string.Empty;
        /// <summary>
        /// Null means the value was not read; HasAny is true as soon as any of the three was read.
        /// </summary>
        public long? Meso, Fragments, ExpCounter;
        /// <summary>
        /// Experience percentage in thousandths; for example, 12345 is shown as "12.345%" by
        /// HuntFormat.Percent.
        /// </summary>
        public int? ExpPercentMilli;
        public string Note = string.Empty;
        public bool InventoryFound, FragmentIconFound;
        // 아이템 창에서 기타 탭을 실제로 찾았는지.
        public bool EtcTabConfirmed;
        public Rectangle ExpRect, MesoRect, FragmentRect;
        public Bitmap ExpCrop, MesoCrop, FragmentCrop;
        // 인식 때 자른 글자줄과 읽은 글자. 나중에 바로잡을 때 배우도록 남겨 둔다.
        internal List<GlyphRun> ExpLearn, MesoLearn, FragLearn;
        internal string ExpLearnText, MesoLearnText, FragLearnText;
        public DateTime AtUtc = DateTime.UtcNow;
        public bool HasAny { get { return Meso.HasValue || Fragments.HasValue || ExpCounter.HasValue; } }
        /// <summary>
        /// The fields are set to null after disposing, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (ExpCrop != null) ExpCrop.Dispose();
            if (MesoCrop != null) MesoCrop.Dispose();
            if (FragmentCrop != null) FragmentCrop.Dispose();
            ExpCrop = MesoCrop = FragmentCrop = null;
        }
        /// <summary>
        /// Joins the three values with " · ", shows "-" for any value not read, and adds the
        /// bracketed percentage only when it is present.
        /// </summary>
        public string Describe()
        {
            var parts = new List<string>();
            parts.Add("메소 " + (Meso.HasValue ? HuntFormat.Meso(Meso.Value) : "-"));
            parts.Add("조각 " + (Fragments.HasValue ? Fragments.Value.ToString("#,0") + "개" : "-"));
            parts.Add("경험치 " + (ExpCounter.HasValue ? ExpCounter.Value.ToString("#,0") : "-") + (ExpPercentMilli.HasValue ? " [" + HuntFormat.Percent(ExpPercentMilli.Value) + "]" : string.Empty));
            return string.Join(" · ", parts.ToArray());
        }
    }

    internal static class HuntFormat
    {
        /// <summary>
        /// Splits the absolute value into groups of four decimal digits: 조, 억, 만 and the remainder,
        /// skipping zero groups. For example, 1200050000 gives eok=12, man=5 and rest=0, so "12억
        /// 5만".
        /// </summary>
        public static string Korean(long value)
        {
            bool neg = value < 0;
            ulong v = (ulong)(neg ? -value : value);
            if (v == 0) return "0";
            var parts = new List<string>();
            ulong jo = v / 1000000000000UL, eok = (v / 100000000UL) % 10000UL, man = (v / 10000UL) % 10000UL, rest = v % 10000UL;
            if (jo > 0) parts.Add(jo.ToString() + "조");
            if (eok > 0) parts.Add(eok.ToString() + "억");
            if (man > 0) parts.Add(man.ToString() + "만");
            if (rest > 0) parts.Add(rest.ToString());
            return (neg ? "-" : string.Empty) + string.Join(" ", parts.ToArray());
        }
        public static string Meso(long value) { return Korean(value) + " 메소"; }
        public static string Signed(long value) { return (value > 0 ? "+" : string.Empty) + Korean(value); }
        public static string Percent(int milli) { return (milli / 1000).ToString() + "." + Math.Abs(milli % 1000).ToString("000") + "%"; }
        /// <summary>
        /// A negative span shows as 0:00:00; hours do not wrap at a day, so 26 hours 5 minutes
        /// shows as 26:05:00.
        /// </summary>
        public static string Duration(TimeSpan t) { if (t < TimeSpan.Zero) t = TimeSpan.Zero; return ((int)t.TotalHours).ToString() + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00"); }
    }

}
