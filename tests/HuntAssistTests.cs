/*
 * Exercises the minimap assist. HuntEngine.AnalyzeSlotFrame reads a drawn minimap for the yellow
 * player square and purple rune diamond and drives the slot's countdown, movement and rune-arrival
 * state, with each test passing explicit timestamps to control timing. The other tests check
 * minimap frame search on a full screen, crop ratios in SlotCropGeometry, session gains and
 * records through HuntStore, and the layout, timer-corner and auto-region voting rules on
 * SlotState. Every test first calls TestHome.Reset so stored records do not leak between tests.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using Xunit;

namespace HuntMultiView.Tests
{
    public class HuntAssistTests
    {
        public HuntAssistTests() { TestHome.Reset(); }

        static readonly Color Yellow = Color.FromArgb(240, 220, 30), Purple = Color.FromArgb(170, 60, 200);

        // A minimap crop as the replica hands it to HuntEngine: dark map, grey ledges, the 5x5
        // player square and optionally a 7x7 purple rune diamond.
        static Bitmap Minimap(Point player, Point? rune = null)
        {
            // The player point is the square's top-left corner and the rune point is the diamond's
            // centre, so a rune needs 3 px of margin from every edge.
            var b = new Bitmap(160, 120, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b))
            {
                g.Clear(Color.FromArgb(35, 45, 70));
                g.FillRectangle(Brushes.Gray, 10, 90, 140, 3);
            }
            for (int y = 0; y < 5; y++) for (int x = 0; x < 5; x++) b.SetPixel(player.X + x, player.Y + y, Yellow);
            if (rune.HasValue)
                for (int y = -3; y <= 3; y++) for (int x = -3; x <= 3; x++)
                    if (Math.Abs(x) + Math.Abs(y) <= 3) b.SetPixel(rune.Value.X + x, rune.Value.Y + y, Purple);
            return b;
        }

        static AnalysisResult Scan(SlotState slot, Bitmap frame, DateTime now)
        {
            // Each call disposes the frame, so every scan needs a freshly drawn minimap; both
            // scale factors are passed as 1.
            using (frame) return HuntEngine.AnalyzeSlotFrame(frame, slot, 1f, 1f, now);
        }

        [Fact]
        public void StillPlayerLetsTimerRunDownAndMovementRestartsIt()
        {
            // Scanning a separate slot leaves the measured slot unscanned.
            Scan(new SlotState(0), Minimap(new Point(60, 80)), DateTime.UtcNow); // warms the JIT up
            var slot = new SlotState(0);
            Assert.False(slot.Hunt.Running);
            // The first sighting of a still player starts the countdown at 60 seconds.
            Scan(slot, Minimap(new Point(60, 80)), DateTime.UtcNow);
            Assert.True(slot.Hunt.Running);
            Assert.Equal("TRACKING", slot.Hunt.AnalysisStatus);
            Assert.Equal(60, slot.Hunt.RemainingSeconds);

            // After 1.1 s without movement the countdown reads 59.
            Thread.Sleep(1100);
            var still = Scan(slot, Minimap(new Point(60, 80)), DateTime.UtcNow);
            Assert.True(still.PlayerDetected && !still.MovementDetected);
            Assert.Equal(59, slot.Hunt.RemainingSeconds);

            // Sensitivity 1 confirms movement on the second frame outside the dead zone, 100 ms on.
            DateTime t = DateTime.UtcNow;
            // A 4 px shift is only a candidate. The same position 120 ms later confirms it, sets
            // the countdown back to 60 and stamps LastMovementUtc with the confirming frame's time
            // rather than the first frame's.
            Assert.False(Scan(slot, Minimap(new Point(64, 80)), t).MovementDetected);
            Assert.True(Scan(slot, Minimap(new Point(64, 80)), t.AddMilliseconds(120)).MovementDetected);
            Assert.Equal(60, slot.Hunt.RemainingSeconds);
            Assert.True(slot.Hunt.PlayerSeen);
            Assert.Equal(t.AddMilliseconds(120), slot.Hunt.LastMovementUtc);

            // Timer off: paused where it was, the player path stops, the rune path still scans.
            slot.SetTimerEnabled(false);
            // With the timer off and no rune drawn, the rune path reports NONE rather than OFF.
            Scan(slot, Minimap(new Point(64, 80)), t.AddMilliseconds(370));
            Assert.False(slot.Hunt.Running);
            Assert.Equal("TIMER OFF", slot.Hunt.AnalysisStatus);
            Assert.Equal("NONE", slot.Hunt.RuneStatus);
            // A reset while the timer is disabled leaves it stopped.
            slot.ResetEnabledTimer();
            Assert.False(slot.Hunt.Running);
            slot.SetRuneEnabled(false);
            // With both paths disabled, both statuses read OFF.
            Scan(slot, Minimap(new Point(64, 80)), t.AddMilliseconds(620));
            Assert.Equal("OFF", slot.Hunt.AnalysisStatus);
            Assert.Equal("OFF", slot.Hunt.RuneStatus);
        }

        [Fact]
        public void RuneMarkerArrivesOnceUntilTrackingIsReset()
        {
            var slot = new SlotState(0);
            // Disabling the timer leaves only the rune path running.
            slot.SetTimerEnabled(false);
            DateTime t0 = DateTime.UtcNow;
            // at(ms, rune) scans one frame ms after t0 with the player fixed, drawing the rune at
            // (100,40) only when asked.
            Func<int, bool, AnalysisResult> at = (ms, rune) =>
                Scan(slot, Minimap(new Point(30, 80), rune ? new Point(100, 40) : (Point?)null), t0.AddMilliseconds(ms));

            // The analysis timer's 250 ms cadence: confirmed after 1.3 s, then it stays silent.
            var arrivals = Enumerable.Range(0, 16).Where(i => at(i * 250, true).RuneArrived).ToList();
            // Only index 6, the 1500 ms frame, reports the arrival. It is the first tick at least
            // 1.3 s after the rune first showed at 0 ms, and later frames with the rune still
            // present stay silent.
            Assert.Equal(new[] { 6 }, arrivals);
            Assert.Equal("LIVE", slot.Hunt.RuneStatus);

            // Gone for 2.5 s and back 5.5 s after the alert: the same pop-up, no second alert.
            for (int ms = 4000; ms <= 6500; ms += 250) at(ms, false);
            // Eleven frames without the rune clear RunePresent and set the status to NONE.
            Assert.False(slot.Hunt.RunePresent);
            Assert.Equal("NONE", slot.Hunt.RuneStatus);
            // Indices 27 to 34 cover 6750 to 8500 ms; the rune is present again but no arrival
            // fires.
            Assert.DoesNotContain(Enumerable.Range(27, 8), i => at(i * 250, true).RuneArrived);
            Assert.True(slot.Hunt.RunePresent);

            // A full reset (new window, detection reset) re-arms the alert.
            slot.Hunt.ResetTracking();
            // Indices 35 to 42 cover 8750 to 10750 ms, long enough for a fresh 1.3 s confirmation,
            // and exactly one arrival must fire.
            Assert.Single(Enumerable.Range(35, 8), i => at(i * 250, true).RuneArrived);
        }

        [Fact]
        public void FindsTheGreyMinimapFrameInAScreen()
        {
            using (var screen = new Bitmap(800, 450, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(screen))
                using (var wall = new SolidBrush(Color.FromArgb(200, 200, 200)))
                {
                    g.Clear(Color.FromArgb(15, 15, 20));
                    g.FillRectangle(new SolidBrush(Color.FromArgb(30, 40, 60)), 20, 20, 240, 140);
                    // A 240x140 panel gets 3 px walls of grey 200 on all four sides; the found
                    // frame is the outer edge of those walls.
                    g.FillRectangle(wall, 20, 20, 240, 3); g.FillRectangle(wall, 20, 157, 240, 3);
                    g.FillRectangle(wall, 20, 20, 3, 140); g.FillRectangle(wall, 257, 20, 3, 140);
                    // A long grey bar without side walls is not a frame.
                    g.FillRectangle(wall, 300, 300, 400, 3); g.FillRectangle(wall, 300, 400, 400, 3);
                }
                Rectangle frame;
                Assert.True(HuntEngine.FindMinimapFrame(screen, out frame));
                Assert.Equal(new Rectangle(20, 20, 240, 140), frame);
                // The two wall-less bars must not add a second frame.
                Assert.Single(HuntEngine.FindMinimapFrames(screen));
            }
        }

        [Fact]
        public void CropRatiosRoundTripAndFollowTheSourceSize()
        {
            var source = new Size(1280, 720);
            // Normalize stores the rectangle as fractions of the source, so on a 1920-wide source
            // 100/1280 and 640/1280 become 150 and 960.
            RegionSpec ratio = SlotCropGeometry.Normalize(new Rectangle(100, 50, 640, 360), source);
            Assert.Equal(new Rectangle(100, 50, 640, 360), SlotCropGeometry.Resolve(ratio, source));
            Assert.Equal(new Rectangle(150, 75, 960, 540), SlotCropGeometry.Resolve(ratio, new Size(1920, 1080)));
            // A crop covering the whole source and a 7 px wide crop both give null instead of a
            // ratio.
            Assert.Null(SlotCropGeometry.Normalize(new Rectangle(Point.Empty, source), source));
            Assert.Null(SlotCropGeometry.Normalize(new Rectangle(5, 5, 7, 100), source));
            // Parts outside the source are clipped: (-10,-10,50,50) keeps only 0..40 on each axis.
            Assert.Equal(new Rectangle(0, 0, 40, 40), SlotCropGeometry.Resolve(
                SlotCropGeometry.Normalize(new Rectangle(-10, -10, 50, 50), source), source));

            // A pixel crop from an old preset gets its ratio once, then follows resizes.
            var slot = new SlotState(1) { Crop = new Rectangle(100, 50, 640, 360) };
            // The first Refresh derives the ratio from the pixel crop, and the second scales it to
            // half for the 640x360 source.
            SlotCropGeometry.Refresh(slot, source);
            SlotCropGeometry.Refresh(slot, new Size(640, 360));
            Assert.Equal(new Rectangle(50, 25, 320, 180), slot.Crop);
            // Copy returns a new RegionSpec instance rather than the slot's own.
            Assert.NotSame(slot.NormalizedCrop, SlotCropGeometry.Copy(slot.NormalizedCrop));

            var bounds = new Rectangle(100, 50, 320, 180);
            // The bounds show the 640x360 image at half size, so pointer (260,140) lies 160,90
            // into the bounds and maps to 320,180.
            Assert.Equal(new Point(320, 180), SlotCropGeometry.PointerToImage(new Point(260, 140), bounds, new Size(640, 360), false));
            // (500,140) is right of the bounds, which end at x 420. Unclamped it gives (-1,-1);
            // clamped it pins x to the image width 640 and keeps y 180.
            Assert.Equal(new Point(-1, -1), SlotCropGeometry.PointerToImage(new Point(500, 140), bounds, new Size(640, 360), false));
            Assert.Equal(new Point(640, 180), SlotCropGeometry.PointerToImage(new Point(500, 140), bounds, new Size(640, 360), true));
        }

        static HuntReading Reading(long? meso, long? frags, long? exp, int? pct)
        {
            return new HuntReading { Meso = meso, Fragments = frags, ExpCounter = exp, ExpPercentMilli = pct };
        }

        [Fact]
        public void SessionResultsCarryExpAcrossALevelUpIntoTheCalendar()
        {
            DateTime start = new DateTime(2026, 12, 10, 3, 30, 0, DateTimeKind.Utc);
            // Slot 1 gains a level: meso goes from 1,000,000 to 3,500,000, fragments from 10 to
            // 14, and EXP from 90.000% to 5.000%.
            var s = new HuntSlotSession { Slot = 1, Character = "토끼", Start = Reading(1000000, 10, 900, 90000),
                End = Reading(3500000, 14, 50, 5000), StartUtc = start, EndUtc = start.AddMinutes(40), ActiveSeconds = 1800.6 };
            s.ComputeResults();
            Assert.Equal(2500000, s.MesoGain);
            Assert.Equal(4, s.FragmentGain);
            // Across the level the percent gain is 100000 - 90000 + 5000 = 15000 milli.
            Assert.Equal(15000, s.ExpGainMilli);
            Assert.True(s.LevelChanged);
            Assert.Equal(TimeSpan.FromMinutes(40), s.Elapsed);

            HuntStore.Add(s.ToRecord());
            HuntRecord r = HuntStore.Between(new DateTime(2026, 12, 10), new DateTime(2026, 12, 11), "토끼").Single();
            // The record numbers slots from one, rounds 1800.6 active seconds up to 1801, stores
            // the 40-minute span as 2400 seconds and turns the 900-to-50 counter into an ExpAmount
            // of 150.
            Assert.Equal(2, r.Slot);
            Assert.Equal(new long[] { 2500000, 4, 150, 1801, 2400 }, new long[] { r.Meso, r.Fragments, r.ExpAmount.Value, r.ActiveSeconds, r.DurationSeconds });
            Assert.Equal(15000, r.ExpPercentMilli);
            Assert.Equal("레벨업 포함", r.Note);
            Assert.Equal(start, DateTime.Parse(r.StartedAt, null, System.Globalization.DateTimeStyles.RoundtripKind));

            // Same level, meso unread, EXP only as a counter.
            s.Start = Reading(null, 10, 900, null);
            s.End = Reading(5000, 10, 1400, null);
            s.ComputeResults();
            // Without a start meso the gain is null and the record stores 0. Without percents
            // there is no percent gain and no level change, and the counter alone gives 1400 - 900
            // = 500.
            Assert.Null(s.MesoGain);
            Assert.Null(s.ExpGainMilli);
            Assert.False(s.LevelChanged);
            r = s.ToRecord();
            Assert.Equal(0, r.Meso);
            Assert.Equal(500, r.ExpAmount);
            Assert.Equal(string.Empty, r.Note);

            // Reset clears the readings and the timing but keeps the character name.
            s.Reset();
            Assert.Null(s.Start);
            Assert.Equal(TimeSpan.Zero, s.Elapsed);
            Assert.Equal("토끼", s.Character);
        }

        [Fact]
        public void LayoutCodesTimerCornersAndAutoRegionVotes()
        {
            // Codes 1, 2 and 4 show that many slots; 14 and the invalid 7 both show 4.
            Assert.Equal(new[] { 1, 2, 4, 4 }, new[] { 1, 2, 4, 14 }.Select(LayoutModes.VisibleSlots).ToArray());
            Assert.True(new[] { 1, 2, 4, 14 }.All(LayoutModes.IsValid));
            Assert.False(LayoutModes.IsValid(3) || LayoutModes.IsValid(0));
            Assert.Equal(4, LayoutModes.VisibleSlots(7));

            // Next cycles the four corners 0 to 3, and out-of-range 9 goes back to 0.
            Assert.Equal(new[] { 1, 2, 3, 0, 0 }, new[] { 0, 1, 2, 3, 9 }.Select(TimerPositions.Next).ToArray());
            Assert.False(TimerPositions.IsValid(4) || TimerPositions.IsValid(-1));
            Assert.Equal("오른쪽 아래", TimerPositions.Label(2));
            // Label still returns a corner name for the out-of-range 7.
            Assert.Equal("오른쪽 위", TimerPositions.Label(7));

            var slot = new SlotState(0);
            // With no override the slot uses the fill passed in, and an override of 0 replaces it.
            Assert.Equal(2, slot.EffectiveFill(2));
            slot.FillModeOverride = 0;
            Assert.Equal(0, slot.EffectiveFill(2));
            // The slot at index 4 starts with analysis off.
            Assert.False(new SlotState(4).AnalysisEnabled);

            // A basis needs two votes and a lead; a lone contrary vote does not flip it.
            Assert.False(slot.VoteAutoBasis(2));
            Assert.True(slot.VoteAutoBasis(2));
            Assert.Equal(2, slot.AutoRegionBasis);
            // After basis 2 is set, a vote for 1 and a vote for 0 each fail, and the second vote
            // for 1 then switches the basis.
            Assert.False(slot.VoteAutoBasis(1) || slot.VoteAutoBasis(0));
            Assert.True(slot.VoteAutoBasis(1));
            Assert.Equal(1, slot.AutoRegionBasis);

            // A confirmed frame survives one empty probe, not two; small jitter is no change.
            var frame = new Rectangle(10, 10, 200, 120);
            Assert.True(slot.NoteAutoFrame(frame));
            // A one-pixel change in x, y and height counts as the same frame.
            Assert.False(slot.NoteAutoFrame(new Rectangle(11, 9, 200, 121)));
            Assert.False(slot.NoteAutoFrame(Rectangle.Empty));
            Assert.True(slot.NoteAutoFrame(Rectangle.Empty));
            Assert.True(slot.AutoFrame.IsEmpty);
            slot.ResetAutoRegion();
            // ResetAutoRegion zeroes the basis and both vote counters.
            Assert.Equal(0, slot.AutoRegionBasis + slot.AutoVotesFull + slot.AutoVotesCrop);
        }
    }
}
