/*
 * One main slot's hunt as the recorder runs it: the start and end readings taken off the game
 * screen, the clocks and the hunting, resting and unknown seconds HuntLiveTick books, the live EXP
 * read while hunting, and the texts the recorder card shows. ComputeResults turns the two readings
 * into meso, fragment and EXP gains, carrying EXP across one level-up. ToRecord gives the
 * HuntRecord the calendar stores. The replica owns the sessions and changes them on the UI thread.
 */
using System;
using System.Drawing;

namespace HuntMultiView
{
    internal sealed class HuntSlotSession
    {
        /// <summary>
        /// 100% in the thousandths ExpPercentMilli uses.
        /// </summary>
        private const int FullLevelMilli = 100000;

        // Zero-based main slot; records store it one-based.
        public int Slot;
        public string Character = string.Empty;

        /// <summary>
        /// Owned by the session: Reset disposes them, and a replaced reading is disposed by whoever
        /// replaces it.
        /// </summary>
        public HuntReading Start, End;

        // A read of the game screen is in flight; the session is not changed by the user meanwhile.
        public bool Busy;
        public bool Running;
        public bool Saved;
        // The gains were typed in by hand (HuntEditForm) rather than computed.
        public bool Edited;

        public string Status = string.Empty;
        /// <summary>
        /// The last verdict of HuntLiveTick: "사냥 중", "쉬는 중" or "판단 불가"; empty before the first
        /// tick.
        /// </summary>
        public string LiveState = string.Empty;

        /// <summary>
        /// MinValue stands for "not yet" on every clock.
        /// </summary>
        public DateTime StartUtc = DateTime.MinValue;
        public DateTime EndUtc = DateTime.MinValue;
        public DateTime LastTickUtc = DateTime.MinValue;
        public DateTime LastActivityUtc = DateTime.MinValue;
        public DateTime LastEvidenceUtc = DateTime.MinValue;
        public DateTime LastLiveReadUtc = DateTime.MinValue;
        public DateTime LiveExpUtc = DateTime.MinValue;

        public double ActiveSeconds;
        public double IdleSeconds;
        public double UnknownSeconds;

        /// <summary>
        /// EXP area of the start reading in source pixels, and the bright-pixel hash of it last
        /// seen on the replica.
        /// </summary>
        public Rectangle ExpRect;
        public long ExpSignature;
        public bool HasSignature;

        public long? LiveExp;
        public int? LivePercent;

        /// <summary>
        /// Null where a reading lacked the value. ExpGainMilli is in thousandths of a percent.
        /// </summary>
        public long? MesoGain;
        public long? FragmentGain;
        public int? ExpGainMilli;
        public bool LevelChanged;

        /// <summary>
        /// Wall time from the start reading to the end, or to now while the hunt has no end.
        /// </summary>
        public TimeSpan Elapsed
        {
            get
            {
                if (StartUtc == DateTime.MinValue) return TimeSpan.Zero;
                DateTime end = Running || EndUtc == DateTime.MinValue ? DateTime.UtcNow : EndUtc;
                return end - StartUtc;
            }
        }

        // Back to waiting; the slot and the character name stay, and so does a pending read.
        public void Reset()
        {
            if (Start != null) Start.Dispose();
            if (End != null) End.Dispose();
            Start = End = null;
            Running = Saved = Edited = false;
            Status = LiveState = string.Empty;
            StartUtc = EndUtc = LastTickUtc = LastActivityUtc = LastEvidenceUtc = LastLiveReadUtc = LiveExpUtc = DateTime.MinValue;
            ActiveSeconds = IdleSeconds = UnknownSeconds = 0;
            ExpRect = Rectangle.Empty;
            ExpSignature = 0;
            HasSignature = false;
            LiveExp = null;
            LivePercent = null;
            MesoGain = FragmentGain = null;
            ExpGainMilli = null;
            LevelChanged = false;
        }

        /// <summary>
        /// Gains are End minus Start for each value both readings hold. EXP that went down, by
        /// counter or by percentage, means the character levelled up once: the gain is the rest of
        /// the old level plus the new level's share, e.g. 95.000% to 3.500% gives +8.500%.
        /// </summary>
        public void ComputeResults()
        {
            MesoGain = FragmentGain = null;
            ExpGainMilli = null;
            LevelChanged = false;
            if (Start == null || End == null) return;
            if (Start.Meso.HasValue && End.Meso.HasValue) MesoGain = End.Meso.Value - Start.Meso.Value;
            if (Start.Fragments.HasValue && End.Fragments.HasValue) FragmentGain = End.Fragments.Value - Start.Fragments.Value;
            bool counters = Start.ExpCounter.HasValue && End.ExpCounter.HasValue;
            bool percents = Start.ExpPercentMilli.HasValue && End.ExpPercentMilli.HasValue;
            LevelChanged = (counters && End.ExpCounter.Value < Start.ExpCounter.Value)
                || (percents && End.ExpPercentMilli.Value < Start.ExpPercentMilli.Value);
            if (percents)
                ExpGainMilli = End.ExpPercentMilli.Value - Start.ExpPercentMilli.Value + (LevelChanged ? FullLevelMilli : 0);
        }

        /// <summary>
        /// The calendar entry for this hunt, dated by its end in Korean time. Gains that could not
        /// be worked out are stored as 0 (meso, fragments) or left empty (EXP).
        /// </summary>
        public HuntRecord ToRecord()
        {
            DateTime end = EndUtc == DateTime.MinValue ? DateTime.UtcNow : EndUtc;
            DateTime start = StartUtc == DateTime.MinValue ? end : StartUtc;
            return new HuntRecord
            {
                Date = KoreanTime.DateOf(end),
                StartedAt = start.ToString("o"),
                EndedAt = end.ToString("o"),
                Character = Character ?? string.Empty,
                Slot = Slot + 1,
                Meso = MesoGain ?? 0,
                Fragments = FragmentGain ?? 0,
                ExpPercentMilli = ExpGainMilli,
                ExpAmount = ExpAmount(),
                ActiveSeconds = (int)Math.Round(ActiveSeconds),
                DurationSeconds = (int)Math.Max(0, (end - start).TotalSeconds),
                Note = LevelChanged ? "레벨업 포함" : string.Empty,
                Edited = Edited
            };
        }

        /// <summary>
        /// Raw EXP gained. Across a level-up the old level's total comes from the start reading,
        /// whose counter is its percentage of that total; e.g. 900 at 90.000% means a total of
        /// 1000, so an end counter of 50 gives 100 + 50 = 150.
        /// </summary>
        private long? ExpAmount()
        {
            if (Start == null || End == null || !Start.ExpCounter.HasValue || !End.ExpCounter.HasValue) return null;
            long from = Start.ExpCounter.Value, to = End.ExpCounter.Value;
            if (!LevelChanged) return to - from;
            if (!Start.ExpPercentMilli.HasValue || Start.ExpPercentMilli.Value <= 0) return null;
            long total = (long)Math.Round(from * (double)FullLevelMilli / Start.ExpPercentMilli.Value);
            return total - from + to;
        }
    }
}
