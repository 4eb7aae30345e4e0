/*
 * Covers the ledger side: party payout splits after a fee, boss income from plans, clears and
 * price overrides, HuntStore record storage, filtering, write failures and settings repair, the
 * calendar page, Korean week and month keys, and HuntFormat's unit, percent and duration text.
 * TestHome.Reset runs before each test, and again mid-test so a rewritten data file is loaded
 * fresh.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace HuntMultiView.Tests
{
    public class LedgerTests
    {
        public LedgerTests() { TestHome.Reset(); }

        [Fact]
        public void SplitSendsEachMemberTheirShareAfterFee()
        {
            long net;
            // A 5% fee leaves 950000. With equal weights the payouts are 462821 and 487179, and
            // the second arrives as 462820 because 487179 x 0.95 = 462820.05, within one of the
            // first share; the payouts add up to net.
            var shares = PartySplit.Compute(1000000, 5, new double[] { 1, 1 }, out net);
            Assert.Equal(950000, net);
            Assert.Equal(new long[] { 462821, 487179 }, shares.Select(s => s.Payout).ToArray());
            Assert.Equal(462820, shares[1].Received);
            Assert.Equal(net, shares.Sum(s => s.Payout));

            // No weights give no shares, and a fee of 150 still leaves a single payout of 10.
            Assert.Empty(PartySplit.Compute(1000, 5, new double[0], out net));
            Assert.Equal(10, PartySplit.Compute(1000, 150, new double[] { 1 }, out net).Single().Payout);
        }

        [Fact]
        public void BossIncomeCountsOnlyClearedPlannedBossesOfThePeriodKind()
        {
            // Plan entries carry party sizes 2, 9, 0 and 1; each boss key is a name and a
            // difficulty joined by a bar.
            MapleStore.Plan("A").Add(new BossPlanEntry { Boss = "스우|hard", Party = 2 });
            MapleStore.Plan("A").Add(new BossPlanEntry { Boss = "루시드|hard", Party = 9 });
            MapleStore.Plan("A").Add(new BossPlanEntry { Boss = "검은 마법사|hard", Party = 0 });
            MapleStore.Plan("A").Add(new BossPlanEntry { Boss = "없는 보스|hard", Party = 1 });
            MapleStore.ClearsFor("W2026-12-10", "A").AddRange(new[] { "스우|hard", "루시드|hard", "없는 보스|hard" });
            MapleStore.ClearsFor("M2026-12", "A").Add("검은 마법사|hard");

            // Only the week's cleared weekly bosses count. The 9-member entry divides by 6, the
            // unknown boss adds nothing, and the monthly boss counts only under the month key with
            // the monthly flag, where its party of 0 yields the full price.
            Assert.Equal(48900000 / 2 + 59700000 / 6, MapleStore.BossIncome("W2026-12-10", "A", false));
            Assert.Equal(465000000, MapleStore.BossIncome("M2026-12", "A", true));
            // A week with no clears earns 0.
            Assert.Equal(0, MapleStore.BossIncome("W2026-12-03", "A", false));

            // An override replaces the table price, but an override of 0 is ignored and the table
            // price stays.
            MapleStore.Data.PriceOverrides["스우|hard"] = 60000000;
            MapleStore.Data.PriceOverrides["루시드|hard"] = 0;
            Assert.Equal(60000000 / 2 + 59700000 / 6, MapleStore.BossIncome("W2026-12-10", "A", false));

            // Saving the plan when the data file can't be written reports the failure.
            Directory.CreateDirectory(Path.Combine(TestHome.AppFolder, "maple_data.json.tmp"));
            Assert.ThrowsAny<Exception>(() => MapleStore.Save());
        }

        [Fact]
        public void HuntStoreAddsFiltersByPeriodAndRepairsSettings()
        {
            int changes = 0;
            // Counts Changed events: each Add raises one, including the record with an unparsable
            // date.
            Action count = () => changes++;
            HuntStore.Changed += count;
            try
            {
                HuntStore.Add(new HuntRecord { Date = "2026-12-01", Character = "Alpha", Meso = 10 });
                HuntStore.Add(new HuntRecord { Date = "2026-12-07", Character = "beta", Meso = 20 });
                HuntStore.Add(new HuntRecord { Date = "2026-12-08", Character = "Alpha", Meso = 30 });
                HuntStore.Add(new HuntRecord { Date = "bad", Character = "Alpha", Meso = 40 });
            }
            finally { HuntStore.Changed -= count; }
            Assert.Equal(4, changes);
            // Every record receives a 32-character Id.
            Assert.All(HuntStore.Data.Records, r => Assert.Equal(32, r.Id.Length));

            DateTime from = new DateTime(2026, 12, 1), to = new DateTime(2026, 12, 8);
            // The range keeps the start day and drops both the end day and the bad date, and the
            // character filter ignores case.
            Assert.Equal(new long[] { 10, 20 }, HuntStore.Between(from, to, null).Select(r => r.Meso).ToArray());
            Assert.Equal(new long[] { 20 }, HuntStore.Between(from, to, "BETA").Select(r => r.Meso).ToArray());
            // Characters lists each name once.
            Assert.Equal(new[] { "Alpha", "beta" }, HuntStore.Characters().ToArray());

            HuntStore.Remove(HuntStore.Data.Records[0].Id);
            Assert.Equal(3, HuntStore.Data.Records.Count);

            // A write that fails (a folder stands where the temporary file goes) reaches the
            // caller, and listeners are not told of a change the disk never got.
            Directory.CreateDirectory(Path.Combine(TestHome.AppFolder, "hunt_records.json.tmp"));
            HuntStore.Changed += count;
            try { Assert.ThrowsAny<Exception>(() => HuntStore.Add(new HuntRecord { Date = "2026-12-09" })); }
            finally { HuntStore.Changed -= count; }
            Assert.Equal(4, changes);

            TestHome.Reset();
            // Null records become an empty list, LiveExpSeconds 2 and IdleSeconds 0 are replaced
            // by 15 and 20, and a null slot map makes SlotCharacter return the given fallback.
            File.WriteAllText(Path.Combine(TestHome.AppFolder, "hunt_records.json"),
                "{\"Records\":null,\"Settings\":{\"LiveExpSeconds\":2,\"IdleSeconds\":0,\"SlotCharacters\":null}}");
            Assert.Empty(HuntStore.Data.Records);
            Assert.Equal(15, HuntStore.Data.Settings.LiveExpSeconds);
            Assert.Equal(20, HuntStore.Data.Settings.IdleSeconds);
            Assert.Equal("Main", HuntStore.SlotCharacter(1, "Main"));
        }

        [Fact]
        public void CalendarListsTheSelectedDayInTheSameMonthAYearAway()
        {
            DateTime today = KoreanTime.ParseDate(KoreanTime.Today);
            HuntStore.Add(new HuntRecord { Date = KoreanTime.Today, Character = "Alpha", Meso = 10 });
            // Adds records for today and for the same day a year earlier.
            HuntStore.Add(new HuntRecord { Date = today.AddYears(-1).ToString("yyyy-MM-dd"), Character = "Alpha", Meso = 20 });
            using (var page = new HuntCalendarPage())
            using (var form = new System.Windows.Forms.Form())
            {
                form.Controls.Add(page);
                form.Show();
                page.RefreshAll();
                var list = ReplicaTests.All(page).OfType<System.Windows.Forms.ListView>().Single();
                Assert.Equal(HuntFormat.Korean(10), list.Items.Cast<System.Windows.Forms.ListViewItem>().Single().SubItems[2].Text);
                var back = ReplicaTests.All(page).OfType<System.Windows.Forms.Button>().Single(b => b.Text == "◀ 이전 달");
                // Twelve clicks on the previous-month button move the view back a year.
                for (int i = 0; i < 12; i++) back.PerformClick();
                // Today stays selected: its record is listed, not the one of the month on screen.
                Assert.Equal(HuntFormat.Korean(10), list.Items.Cast<System.Windows.Forms.ListViewItem>().Single().SubItems[2].Text);
            }
        }

        [Fact]
        public void WeeksStartOnThursdayInKoreanTime()
        {
            // Weeks are keyed by their Thursday: a Thursday and the late Wednesday six days later
            // share a key, while the Wednesday before belongs to the week before.
            Assert.Equal("W2026-12-10", KoreanTime.WeekKey(new DateTime(2026, 12, 10)));
            Assert.Equal("W2026-12-10", KoreanTime.WeekKey(new DateTime(2026, 12, 16, 23, 0, 0)));
            Assert.Equal("W2026-12-03", KoreanTime.WeekKey(new DateTime(2026, 12, 9)));
            Assert.Equal("M2026-12", KoreanTime.MonthKey(new DateTime(2026, 12, 31)));
            // DateOf converts UTC to Korean time, nine hours ahead, so 15:00 UTC falls on the next
            // day; ParseDate returns MinValue for slashed text.
            Assert.Equal("2026-12-16", KoreanTime.DateOf(new DateTime(2026, 12, 15, 15, 0, 0, DateTimeKind.Utc)));
            Assert.Equal(DateTime.MinValue, KoreanTime.ParseDate("2026/12/01"));
        }

        [Fact]
        public void FormatsKoreanUnitsPercentAndDurations()
        {
            // Units are groups of four digits with empty groups left out and the sign in front.
            // Signed adds a plus, Percent shows milli-percent with three decimals, and Duration
            // lets hours pass 24 and shows negative spans as zero.
            Assert.Equal("12억 5만", HuntFormat.Korean(1200050000));
            Assert.Equal("-1조 3", HuntFormat.Korean(-1000000000003));
            Assert.Equal("0", HuntFormat.Korean(0));
            Assert.Equal("+2만 1", HuntFormat.Signed(20001));
            Assert.Equal("12.345%", HuntFormat.Percent(12345));
            Assert.Equal("0.050%", HuntFormat.Percent(50));
            Assert.Equal("26:05:00", HuntFormat.Duration(TimeSpan.FromMinutes(26 * 60 + 5)));
            Assert.Equal("0:00:00", HuntFormat.Duration(TimeSpan.FromSeconds(-3)));
        }
    }
}
