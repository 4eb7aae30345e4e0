/*
 * Shows one month of hunting records as a clickable day grid beside a list of the selected day's
 * records, with weekly and monthly totals above. HuntCalendarPage keeps the viewed month, the
 * selected date and the character filter. RefreshAll rebuilds everything from HuntStore whenever
 * any of these changes. CalendarGrid only paints what SetMonth hands it and reports clicks back
 * through DayClicked as a date string. Adding, editing and deleting go through HuntRecordForm or a
 * confirmation box, then HuntStore.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace HuntMultiView
{
    sealed class HuntCalendarPage : Panel, IRefresh
    {
        /// <summary>
        /// Always the first day of a month, because it starts at day 1 and is only moved by
        /// AddMonths or reset to day 1. That lets it and AddMonths(1) serve as the month's bounds
        /// for HuntStore.Between.
        /// </summary>
        DateTime _month = new DateTime(KoreanTime.Now.Year, KoreanTime.Now.Month, 1);
        /// <summary>
        /// The selected day as a string, compared by equality with HuntRecord.Date; grid clicks set
        /// it in yyyy-MM-dd form.
        /// </summary>
        string _selected = KoreanTime.Today;
        readonly Label _title, _dayTitle;
        readonly StatStrip _summary;
        readonly ComboBox _filter;
        readonly CalendarGrid _grid;
        readonly ListView _list;

        public HuntCalendarPage()
        {
            BackColor = AppTheme.Back;

            var toolbar = Ui.Row();
            toolbar.Dock = DockStyle.Top;
            toolbar.WrapContents = false;
            toolbar.Controls.Add(Ui.Button("◀ 이전 달", false, () => { _month = _month.AddMonths(-1); RefreshAll(); }));
            _title = Ui.Figure(string.Empty, 15f, AppTheme.Text);
            _title.Margin = new Padding(AppTheme.Px(8), AppTheme.Px(4), AppTheme.Px(8), 0);
            toolbar.Controls.Add(_title);
            toolbar.Controls.Add(Ui.Button("다음 달 ▶", false, () => { _month = _month.AddMonths(1); RefreshAll(); }));
            // Jumps back to the current month and selects today, even when another month is being
            // viewed.
            toolbar.Controls.Add(Ui.Button("오늘", false, () =>
            {
                var n = KoreanTime.Now;
                _month = new DateTime(n.Year, n.Month, 1);
                _selected = KoreanTime.Today;
                RefreshAll();
            }));
            toolbar.Controls.Add(Ui.Text("   캐릭터", 9f, false, AppTheme.Muted));
            _filter = Ui.Combo(170, false);
            toolbar.Controls.Add(_filter);

            _summary = new StatStrip { Dock = DockStyle.Top };
            var gapTop = new Panel { Dock = DockStyle.Top, Height = AppTheme.Px(12), BackColor = AppTheme.Back };

            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                BackColor = AppTheme.Back,
                SplitterWidth = 6
            };
            split.Panel1.BackColor = AppTheme.Back;
            split.Panel2.BackColor = AppTheme.Back;

            _grid = new CalendarGrid { Dock = DockStyle.Fill };
            _grid.DayClicked += d =>
            {
                _selected = d;
                RefreshAll();
            };
            split.Panel1.Controls.Add(_grid);

            _dayTitle = Ui.Text(string.Empty, 11f, true, AppTheme.Text);
            _dayTitle.Dock = DockStyle.Top;
            _dayTitle.Padding = new Padding(AppTheme.Px(4), 0, 0, AppTheme.Px(8));

            _list = Ui.List();
            _list.Dock = DockStyle.Fill;
            Ui.Column(_list, "시간", 56, false);
            Ui.Column(_list, "캐릭터", 78, false);
            Ui.Column(_list, "메소", 92, true);
            Ui.Column(_list, "조각", 48, true);
            Ui.Column(_list, "경험치", 70, true);
            Ui.Column(_list, "사냥", 64, true);
            Ui.Column(_list, "메모", 40, false);
            _list.DoubleClick += (a, b) => EditSelected();

            var rowButtons = Ui.Row();
            rowButtons.Dock = DockStyle.Bottom;
            rowButtons.Controls.Add(Ui.Button("기록 추가", true, () => AddManual()));
            rowButtons.Controls.Add(Ui.Button("수정", false, () => EditSelected()));
            rowButtons.Controls.Add(Ui.Button("삭제", false, () => DeleteSelected()));

            // The list is added before the buttons and title so that, as the Fill control, it only
            // takes the space the other two leave.
            split.Panel2.Controls.Add(_list);
            split.Panel2.Controls.Add(rowButtons);
            split.Panel2.Controls.Add(_dayTitle);

            // Docked controls are laid out from the last added to the first. The toolbar takes the
            // top edge first, then the spacer, summary and gap stack below it, and the split,
            // added first, fills what remains; reordering these calls reorders the page.
            Controls.Add(split);
            Controls.Add(gapTop);
            Controls.Add(_summary);
            Controls.Add(new Panel { Dock = DockStyle.Top, Height = AppTheme.Px(10), BackColor = AppTheme.Back });
            Controls.Add(toolbar);

            HandleCreated += (a, b) =>
            {
                // Setting SplitterDistance throws when the value falls outside what the current
                // width and panel minimums allow, so a failure is ignored and the default position
                // stays; 0.58 gives the calendar a little over half the width.
                try { split.SplitterDistance = (int)(split.Width * 0.58); } catch { }
            };
        }

        /// <summary>
        /// Null means no character filter: index 0 is the all-characters entry and -1 means nothing
        /// is selected.
        /// </summary>
        string Filter { get { return _filter.SelectedIndex > 0 ? _filter.SelectedItem as string : null; } }

        /// <summary>
        /// Rebuilds the filter list, totals, grid, day title and record list from HuntStore in that
        /// order; navigation, day clicks and filter changes all call it.
        /// </summary>
        public void RefreshAll()
        {
            // Detached while the items are rebuilt, because setting SelectedIndex below would
            // otherwise call RefreshAll again from inside itself. It is reattached at the end, so
            // filter changes only refresh once a first RefreshAll has run.
            _filter.SelectedIndexChanged -= FilterChanged;
            var keep = Filter;
            var names = HuntStore.Characters().ToList();
            _filter.BeginUpdate();
            _filter.Items.Clear();
            _filter.Items.Add("전체");
            foreach (var name in names) _filter.Items.Add(name);
            // Restores the previous choice by name; a character that is no longer listed gives -1
            // and falls back to the all entry.
            int at = keep == null ? 0 : _filter.Items.IndexOf(keep);
            _filter.SelectedIndex = at < 0 ? 0 : at;
            _filter.EndUpdate();

            _title.Text = _month.ToString("yyyy.MM");
            var f = Filter;
            var month = HuntStore.Between(_month, _month.AddMonths(1), f).ToList();
            // Weekly totals always cover the current week from KoreanTime.WeekStart, whichever
            // month is on screen; the monthly totals follow _month.
            var week = KoreanTime.WeekStart(KoreanTime.Now);
            var weekRecords = HuntStore.Between(week, week.AddDays(7), f).ToList();

            // ExpPercentMilli counts thousandths of a percent, and records without a value add 0.
            // Monthly time sums ActiveSeconds only.
            _summary.Set(
                "이번 주 사냥 메소", HuntFormat.Korean(weekRecords.Sum(r => r.Meso)), AppTheme.Accent2,
                "이번 주 조각", weekRecords.Sum(r => r.Fragments).ToString("#,0") + "개", AppTheme.PurpleBright,
                "이번 주 경험치", "+" + HuntFormat.Percent(weekRecords.Sum(r => r.ExpPercentMilli ?? 0)), AppTheme.Sky,
                _month.ToString("M월") + " 사냥 메소", HuntFormat.Korean(month.Sum(r => r.Meso)), AppTheme.Accent2,
                _month.ToString("M월") + " 사냥 시간", HuntFormat.Duration(TimeSpan.FromSeconds(month.Sum(r => r.ActiveSeconds))), AppTheme.Text);

            _grid.SetMonth(_month, month, _selected);

            // Ordered by the EndedAt text, not a parsed time.
            var day = month.Where(r => r.Date == _selected).OrderBy(r => r.EndedAt).ToList();
            // After moving to another month the selected date can lie outside it, so that day's
            // records are fetched on their own instead of being taken from the month list.
            if (KoreanTime.ParseDate(_selected).Month != _month.Month || KoreanTime.ParseDate(_selected).Year != _month.Year)
                day = HuntStore.Between(KoreanTime.ParseDate(_selected), KoreanTime.ParseDate(_selected).AddDays(1), f).ToList();
            var when = KoreanTime.ParseDate(_selected);
            // A date that KoreanTime.ParseDate cannot read comes back as DateTime.MinValue and is
            // shown as the raw string.
            _dayTitle.Text = (when == DateTime.MinValue ? _selected : when.ToString("M월 d일 dddd", new CultureInfo("ko-KR")))
                + (day.Count > 0 ? "   기록 " + day.Count + "개, 메소 " + HuntFormat.Korean(day.Sum(r => r.Meso)) : "   기록 없음");

            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var r in day)
            {
                DateTime ended;
                // A timestamp that fails to parse leaves ended at DateTime.MinValue, which the
                // next line shows as a dash.
                DateTime.TryParse(r.EndedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out ended);
                var item = new ListViewItem(ended == DateTime.MinValue ? "-" : KoreanTime.FromUtc(ended).ToString("HH:mm"));
                item.SubItems.Add(r.Character);
                item.SubItems.Add(HuntFormat.Korean(r.Meso));
                item.SubItems.Add(r.Fragments.ToString("#,0"));
                item.SubItems.Add(r.ExpPercentMilli.HasValue ? "+" + HuntFormat.Percent(r.ExpPercentMilli.Value) : "-");
                // Active time is shown when positive, otherwise the full duration, the same choice
                // HuntRecordForm makes for its minutes field.
                item.SubItems.Add(HuntFormat.Duration(TimeSpan.FromSeconds(r.ActiveSeconds > 0 ? r.ActiveSeconds : r.DurationSeconds)));
                item.SubItems.Add((r.Edited ? "직접 고침 " : string.Empty) + (r.Note ?? string.Empty));
                // The record itself rides on the item, so Selected hands the same object to edit
                // and delete.
                item.Tag = r;
                _list.Items.Add(item);
            }
            _list.EndUpdate();
            _filter.SelectedIndexChanged += FilterChanged;
        }

        void FilterChanged(object sender, EventArgs e) { RefreshAll(); }
        /// <summary>
        /// Does nothing; the page only changes through RefreshAll.
        /// </summary>
        public void Tick() { }

        HuntRecord Selected
        {
            get { return _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as HuntRecord : null; }
        }

        /// <summary>
        /// Builds a blank record for the selected day, pre-filled with the filtered character, and
        /// passes it to HuntStore only if the dialog ends with OK; on cancel the object is dropped.
        /// </summary>
        void AddManual()
        {
            // Start and end are both the current UTC time in round-trip form, which is the format
            // RefreshAll parses back with RoundtripKind.
            var r = new HuntRecord
            {
                Date = _selected,
                Character = Filter ?? string.Empty,
                Slot = 0,
                Edited = true,
                StartedAt = DateTime.UtcNow.ToString("o"),
                EndedAt = DateTime.UtcNow.ToString("o")
            };
            using (var form = new HuntRecordForm(r, true))
            {
                // Mirrors the owner's TopMost so the dialog does not open behind a top-most main
                // window.
                form.TopMost = FindForm() != null && FindForm().TopMost;
                if (form.ShowDialog(FindForm()) == DialogResult.OK) HuntStore.Add(r);
            }
        }

        /// <summary>
        /// HuntRecordForm writes into the record in place only after every field validates, so a
        /// cancel leaves it untouched. On OK the record is marked Edited and the whole store is
        /// saved.
        /// </summary>
        void EditSelected()
        {
            var r = Selected;
            if (r == null) return;
            using (var form = new HuntRecordForm(r, false))
            {
                form.TopMost = FindForm() != null && FindForm().TopMost;
                if (form.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    r.Edited = true;
                    HuntStore.Save();
                }
            }
        }

        /// <summary>
        /// Asks for confirmation naming the record's date and character, then removes it from
        /// HuntStore by Id. Nothing is removed on No or when no row is selected.
        /// </summary>
        void DeleteSelected()
        {
            var r = Selected;
            if (r == null) return;
            if (MessageBox.Show(FindForm(), r.Date + " " + r.Character + " 기록을 삭제할까요?", "사냥 캘린더",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                HuntStore.Remove(r.Id);
        }
    }

    /// <summary>
    /// Paints a six-row, seven-column month grid starting on Sunday, showing each day's summed
    /// meso, fragments and experience, and turns clicks on a day cell into DayClicked events.
    /// </summary>
    sealed class CalendarGrid : Control
    {
        DateTime _month;
        List<HuntRecord> _records = new List<HuntRecord>();
        string _selected;

        public CalendarGrid()
        {
            // All drawing happens in OnPaint, double-buffered, and repeats on every resize because
            // cell sizes depend on the control size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = AppTheme.Back;
            Cursor = Cursors.Hand;
        }

        public event Action<string> DayClicked;

        /// <summary>
        /// Stores the data for the next paint and only invalidates. OnPaint matches records against
        /// this month's dates, so records for other days are never drawn.
        /// </summary>
        public void SetMonth(DateTime month, List<HuntRecord> records, string selected)
        {
            _month = month;
            _records = records;
            _selected = selected;
            Invalidate();
        }

        /// <summary>
        /// Maps a row-major cell index, seven per row, to its rectangle and reports the header
        /// height. The gap is added to the available size before dividing, so only the space
        /// between cells is lost. With Width 702 and a gap of 6, cw = (702 - 2 + 6) / 7 = 100, and
        /// cells are 94 wide starting at x = 1, 101, ..., 601. Max(1, ...) keeps sizes positive
        /// when the control is tiny.
        /// </summary>
        Rectangle Cell(int index, out int headerH)
        {
            headerH = AppTheme.Px(26);
            int gap = AppTheme.Px(6);
            int cw = Math.Max(1, (Width - 2 + gap) / 7);
            int ch = Math.Max(1, (Height - headerH - 2 + gap) / 6);
            return new Rectangle(1 + (index % 7) * cw, headerH + (index / 7) * ch, cw - gap, ch - gap);
        }

        /// <summary>
        /// Weekday of the 1st with Sunday as 0, so day d sits at index Offset + d - 1. A month
        /// starting on Wednesday puts the 1st at index 3 and the 31st at 33 (row 4, column 5). The
        /// largest possible index, 6 + 30 = 36, still fits in six rows.
        /// </summary>
        int Offset { get { return (int)_month.DayOfWeek; } }

        /// <summary>
        /// Hit-tests every day of the month and raises DayClicked with a yyyy-MM-dd date for the
        /// first cell containing the point; clicks in gaps, on the header or on blank cells before
        /// the 1st do nothing.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int days = DateTime.DaysInMonth(_month.Year, _month.Month);
            for (int day = 1; day <= days; day++)
            {
                int h;
                if (Cell(Offset + day - 1, out h).Contains(e.Location))
                {
                    var handler = DayClicked;
                    if (handler != null) handler(new DateTime(_month.Year, _month.Month, day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    return;
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(AppTheme.Back);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Until SetMonth has run, _month is MinValue and only the background is drawn.
            if (_month == DateTime.MinValue) return;

            string today = KoreanTime.Today;
            string[] names = { "일", "월", "화", "수", "목", "금", "토" };
            using (var small = AppTheme.Font(8.5f, FontStyle.Regular))
            using (var num = AppTheme.NumberFont(11f, FontStyle.Regular)) using (var sub = AppTheme.NumberFont(9f, FontStyle.Regular))
            {
                int headerH;
                // Header labels reuse the first row's cell X positions but are drawn above
                // headerH; column 0 is Sunday and gets the danger color, as do Sunday day numbers
                // below.
                for (int i = 0; i < 7; i++)
                {
                    var cell = Cell(i, out headerH);
                    TextRenderer.DrawText(g, names[i], small, new Point(cell.X + AppTheme.Px(8), AppTheme.Px(4)),
                        i == 0 ? AppTheme.Danger : AppTheme.Muted, TextFormatFlags.NoPrefix);
                }

                int days = DateTime.DaysInMonth(_month.Year, _month.Month);
                for (int day = 1; day <= days; day++)
                {
                    var r = Cell(Offset + day - 1, out headerH);
                    string date = new DateTime(_month.Year, _month.Month, day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // Matches records by exact date string, the same yyyy-MM-dd form the click
                    // handler produces.
                    var list = _records.Where(x => x.Date == date).ToList();
                    bool selected = date == _selected;
                    // The selected day gets a fixed dark fill plus an accent border, and days with
                    // records get a different surface than empty ones.
                    var fill = selected ? Color.FromArgb(44, 40, 31) : list.Count > 0 ? AppTheme.Surface2 : AppTheme.Surface;
                    using (var path = AppTheme.Round(r, AppTheme.Px(8)))
                    {
                        using (var b = new SolidBrush(fill)) g.FillPath(b, path);
                        if (selected) using (var p = new Pen(AppTheme.Accent, 1.5f)) g.DrawPath(p, path);
                    }

                    int dow = (Offset + day - 1) % 7;
                    TextRenderer.DrawText(g, day.ToString(), num, new Point(r.X + AppTheme.Px(8), r.Y + AppTheme.Px(6)),
                        dow == 0 ? AppTheme.Danger : AppTheme.Text, TextFormatFlags.NoPrefix);
                    // A small accent dot marks today's cell.
                    if (date == today)
                    {
                        using (var b = new SolidBrush(AppTheme.Accent))
                            g.FillEllipse(b, r.Right - AppTheme.Px(14), r.Y + AppTheme.Px(10), AppTheme.Px(6), AppTheme.Px(6));
                    }
                    if (list.Count == 0) continue;

                    long meso = list.Sum(x => x.Meso), frag = list.Sum(x => x.Fragments);
                    int exp = list.Sum(x => x.ExpPercentMilli ?? 0);
                    int lineH = AppTheme.Px(17);
                    // Places the three stat lines so they end just above the cell bottom, but
                    // never higher than Px(26) below the cell top, where the day number sits.
                    int y = r.Bottom - AppTheme.Px(6) - lineH * 3;
                    if (y < r.Y + AppTheme.Px(26)) y = r.Y + AppTheme.Px(26);
                    // Each call draws one line and moves down by lineH, skipping any line that
                    // would cross the cell bottom, so short cells show fewer lines. An empty
                    // string still uses its slot, which keeps meso, fragments and experience on
                    // fixed rows.
                    Action<string, Color> line = (text, color) =>
                    {
                        if (y + lineH > r.Bottom - 2) return;
                        TextRenderer.DrawText(g, text, sub,
                            new Rectangle(r.X + AppTheme.Px(8), y, r.Width - AppTheme.Px(12), lineH),
                            color, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                        y += lineH;
                    };
                    line(meso == 0 ? string.Empty : Ui.Short(meso), AppTheme.Accent2);
                    line(frag == 0 ? string.Empty : "조각 " + frag.ToString("#,0"), AppTheme.PurpleBright);
                    line(exp == 0 ? string.Empty : "+" + HuntFormat.Percent(exp), AppTheme.Sky);
                }
            }
        }
    }
}
