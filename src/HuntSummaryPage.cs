/*
 * Shows this week's and this month's income in two ledger panels, a strip of live hunting sessions
 * and a table per character. RefreshAll builds one set of names from the stored characters, the
 * plan keys and this month's hunt records. For each name it adds up boss income from
 * MapleStore.BossIncome and hunt totals from the HuntStore.Between records, fills both ledgers,
 * rebuilds the table and then calls Tick. Tick asks the host for the four screen sessions and
 * repaints the live list only when its text has changed. GainStrip is a separate custom-drawn
 * control that shows three values side by side, each with a label and an optional note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace HuntMultiView
{
    /// <summary>
    /// 이번 주와 이번 달을 표로 나누어 모은 화면.
    /// </summary>
    internal sealed class HuntSummaryPage : Panel, IRefresh
    {
        /// <summary>
        /// Kept only so that Tick can read the four sessions.
        /// </summary>
        private readonly MultiViewForm _host;
        private readonly LedgerView _week;
        private readonly LedgerView _month;
        private readonly LiveList _live;
        private readonly ListView _table;

        public HuntSummaryPage(MultiViewForm host)
        {
            _host = host;
            BackColor = AppTheme.Back;

            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, BackColor = AppTheme.Back
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // The ledger and live rows have fixed heights, and the table row takes whatever height
            // is left.
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, AppTheme.Px(330)));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, AppTheme.Px(196)));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            _week = new LedgerView { Dock = DockStyle.Fill, Margin = new Padding(0, 0, AppTheme.Px(8), AppTheme.Px(14)) };
            _month = new LedgerView { Dock = DockStyle.Fill, Margin = new Padding(AppTheme.Px(8), 0, 0, AppTheme.Px(14)) };
            grid.Controls.Add(_week, 0, 0);
            grid.Controls.Add(_month, 1, 0);

            _live = new LiveList { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, AppTheme.Px(14)) };
            grid.Controls.Add(_live, 0, 1);
            grid.SetColumnSpan(_live, 2);

            var box = Ui.Card();
            box.Dock = DockStyle.Fill;
            box.Margin = new Padding(0);
            _table = Ui.List();
            _table.Dock = DockStyle.Fill;
            Ui.Column(_table, "캐릭터", 170, false);
            Ui.Column(_table, "이번 주 보스", 130, true);
            Ui.Column(_table, "이번 주 사냥", 130, true);
            Ui.Column(_table, "조각", 80, true);
            Ui.Column(_table, "경험치", 100, true);
            Ui.Column(_table, "이번 달 사냥", 130, true);
            Ui.Column(_table, "월간 보스", 120, true);
            var tableTitle = Ui.Text("캐릭터별", 10f, true, AppTheme.Muted);
            tableTitle.Dock = DockStyle.Top;
            tableTitle.Padding = new Padding(0, 0, 0, AppTheme.Px(6));
            box.Controls.Add(_table);
            box.Controls.Add(tableTitle);
            grid.Controls.Add(box, 0, 2);
            grid.SetColumnSpan(box, 2);

            Controls.Add(grid);
        }

        /// <summary>
        /// The large figure is boss plus huntMeso, so boss 1,000 and meso 500 show 1,500, while the
        /// fragments and experience rows are shown separately. The hunt count appears as the note
        /// on the meso row.
        /// </summary>
        private static void Fill(LedgerView v, string title, long boss, long huntMeso,
                                 long frags, int exp, int hunts)
        {
            v.Title = title;
            v.BigValue = boss + huntMeso;
            v.BigLabel = "보스 결정석과 사냥 메소를 더한 수익";
            v.Rows.Clear();
            v.Rows.Add(new LedgerRow("보스 결정석", HuntFormat.Korean(boss), AppTheme.Accent, null));
            v.Rows.Add(new LedgerRow("사냥 메소", HuntFormat.Korean(huntMeso), AppTheme.Accent2, hunts + "회 사냥"));
            v.Rows.Add(new LedgerRow("솔 에르다 조각", frags.ToString("#,0") + "개", AppTheme.Purple, null));
            v.Rows.Add(new LedgerRow("사냥 경험치", "+" + HuntFormat.Percent(exp), AppTheme.Sky, null));
            v.Invalidate();
        }

        public void RefreshAll()
        {
            var now = KoreanTime.Now;
            var weekStart = KoreanTime.WeekStart(now);
            // The DateTime constructor gives midnight on the 1st of the current month.
            var monthStart = new DateTime(now.Year, now.Month, 1);
            string weekKey = KoreanTime.WeekKey(now);
            string monthKey = KoreanTime.MonthKey(now);

            var weekHunts = HuntStore.Between(weekStart, weekStart.AddDays(7)).ToList();
            var monthHunts = HuntStore.Between(monthStart, monthStart.AddMonths(1)).ToList();

            // The HashSet removes names that occur in more than one of the three sources, so no
            // character is counted twice.
            var names = new HashSet<string>(MapleStore.Data.Characters.Select(c => c.Name));
            foreach (string k in MapleStore.Data.Plans.Keys) names.Add(k);
            foreach (var r in monthHunts) names.Add(r.Character);

            long weekBoss = 0;
            long monthBoss = 0;
            foreach (string who in names)
            {
                // monthBoss holds only the monthly-key income; the weekly income for the month is
                // added in the loop below.
                weekBoss += MapleStore.BossIncome(weekKey, who, false);
                monthBoss += MapleStore.BossIncome(monthKey, who, true);
            }
            // 이번 달 주간 보스는 이 달 안에서 시작한 주차만 센다.
            long monthWeeklyAll = 0;
            // The loop starts at the week start that covers the 1st, which can fall before the
            // month begins, and it stops once it reaches the next month. That earlier week is
            // skipped. For example, if that week began two days before the 1st, counting starts at
            // the next week start inside the month.
            for (DateTime w = KoreanTime.WeekStart(monthStart); w < monthStart.AddMonths(1); w = w.AddDays(7))
            {
                if (w < monthStart) continue;
                foreach (string who in names) monthWeeklyAll += MapleStore.BossIncome(KoreanTime.WeekKey(w), who, false);
            }

            Fill(_week, "이번 주  " + weekStart.ToString("M월 d일") + " 목요일부터",
                weekBoss,
                weekHunts.Sum(r => r.Meso),
                weekHunts.Sum(r => r.Fragments),
                weekHunts.Sum(r => r.ExpPercentMilli ?? 0),
                weekHunts.Count);
            // The month's boss figure is the sum of every weekly key that starts inside the month
            // plus the monthly-key income.
            Fill(_month, "이번 달  " + now.ToString("yyyy년 M월"),
                monthWeeklyAll + monthBoss,
                monthHunts.Sum(r => r.Meso),
                monthHunts.Sum(r => r.Fragments),
                monthHunts.Sum(r => r.ExpPercentMilli ?? 0),
                monthHunts.Count);

            // BeginUpdate and EndUpdate stop the list from redrawing on every row while it is
            // cleared and refilled.
            _table.BeginUpdate();
            _table.Items.Clear();
            foreach (string who in names.OrderBy(x => x))
            {
                var w = weekHunts.Where(r => r.Character == who).ToList();
                var m = monthHunts.Where(r => r.Character == who).ToList();
                var item = new ListViewItem(who);
                // The cells follow the column headers: the fragment and experience columns hold
                // this week's figures only.
                item.SubItems.Add(HuntFormat.Korean(MapleStore.BossIncome(weekKey, who, false)));
                item.SubItems.Add(HuntFormat.Korean(w.Sum(r => r.Meso)));
                item.SubItems.Add(w.Sum(r => r.Fragments).ToString("#,0"));
                item.SubItems.Add(HuntFormat.Percent(w.Sum(r => r.ExpPercentMilli ?? 0)));
                item.SubItems.Add(HuntFormat.Korean(m.Sum(r => r.Meso)));
                item.SubItems.Add(HuntFormat.Korean(MapleStore.BossIncome(monthKey, who, true)));
                _table.Items.Add(item);
            }
            _table.EndUpdate();
            // Tick runs after the table so the live strip also reflects the new data.
            Tick();
        }

        public void Tick()
        {
            var lines = new List<string[]>();
            for (int i = 0; i < 4; i++)
            {
                var session = _host.GetHuntSession(i);
                // A slot is left out when the host has no session for it, or when the session is
                // not running and has no start record.
                if (session == null || (!session.Running && session.Start == null)) continue;
                string gain = string.Empty;
                // A gain is shown only when all four experience values are present and the live
                // counter has not dropped below the start counter. Otherwise the cell stays empty.
                // For example, start 12345 and live 13000 pass 655 to HuntFormat.Percent.
                if (session.Start != null && session.Start.ExpPercentMilli.HasValue && session.LivePercent.HasValue
                    && session.LiveExp.HasValue && session.Start.ExpCounter.HasValue
                    && session.LiveExp.Value >= session.Start.ExpCounter.Value)
                    gain = "경험치 +" + HuntFormat.Percent(session.LivePercent.Value - session.Start.ExpPercentMilli.Value);
                lines.Add(new[]
                {
                    "화면 " + (i + 1) + "   " + session.Character,
                    session.Running ? (session.LiveState.Length > 0 ? session.LiveState : "사냥 중") : "끝남",
                    HuntFormat.Duration(session.Elapsed),
                    gain
                });
            }
            // Rows are compared as joined strings, so an unchanged Tick skips Invalidate and the
            // list does not flicker.
            bool same = lines.Count == _live.Lines.Count;
            for (int i = 0; same && i < lines.Count; i++)
                same = string.Join("|", lines[i]) == string.Join("|", _live.Lines[i]);
            if (same) return;
            _live.Lines.Clear();
            _live.Lines.AddRange(lines);
            _live.Invalidate();
        }
    }

    /// <summary>
    /// 사냥 수익 세 개를 나란히 그린다.
    /// </summary>
    internal sealed class GainStrip : Control
    {
        /// <summary>
        /// When Values is null the strip draws Message instead. When it is set, it must hold at
        /// least three entries, and a null entry is drawn as "-".
        /// </summary>
        public string[] Values;
        public string[] Notes = new string[3];
        public string Message = string.Empty;

        public GainStrip()
        {
            // The control paints everything itself and uses double buffering, and it repaints on
            // every resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = AppTheme.Px(56);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // The strip is cleared to the parent's background so it blends in, falling back to the
            // surface colour when it has no parent.
            g.Clear(Parent != null ? Parent.BackColor : AppTheme.Surface);
            if (Values == null)
            {
                using (var f = AppTheme.Font(9f))
                    TextRenderer.DrawText(g, Message, f, new Rectangle(0, 0, Width, Height),
                        AppTheme.Faint, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter
                        | TextFormatFlags.WordBreak);
                return;
            }
            string[] labels = { "메소", "솔 에르다 조각", "경험치" };
            Color[] colors = { AppTheme.Accent2, AppTheme.PurpleBright, AppTheme.Sky };
            // Each column is a third of the width; a width of 300 places columns at 0, 100 and
            // 200, each value box 94 wide.
            int w = Width / 3;
            using (var fLabel = AppTheme.Font(8.5f))
            using (var fValue = AppTheme.NumberFont(14f))
                for (int i = 0; i < 3; i++)
                {
                    // The label is measured so that its note can start two pixels after the
                    // label's end within the same column.
                    var size = TextRenderer.MeasureText(g, labels[i], fLabel, new Size(int.MaxValue, int.MaxValue),
                        TextFormatFlags.NoPrefix);
                    TextRenderer.DrawText(g, labels[i], fLabel, new Point(i * w, 2), AppTheme.Muted,
                        TextFormatFlags.NoPrefix);
                    if (Notes != null && i < Notes.Length && !string.IsNullOrEmpty(Notes[i]))
                        TextRenderer.DrawText(g, Notes[i], fLabel,
                            new Rectangle(i * w + size.Width + 2, 2, w - size.Width - 6, size.Height),
                            AppTheme.Faint, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                    // Values start AppTheme.Px(18) down, below the labels, and are cut off with an
                    // ellipsis when they are too long.
                    TextRenderer.DrawText(g, Values[i] ?? "-", fValue,
                        new Rectangle(i * w, AppTheme.Px(18), w - 6, Height - AppTheme.Px(18)),
                        colors[i], TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }
        }
    }
}
