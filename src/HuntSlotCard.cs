/*
 * Builds one hunt card per screen, plus a small stat strip and a dialog for correcting results by
 * hand. HuntSlotCard holds no session of its own: each button passes its slot index to the host,
 * and UpdateView reads that slot's session from the host on every call. UpdateView fills a
 * before/now/after table, the result band, the captured images and the button states, writing only
 * what has changed. The edit dialog parses money, fragment and experience text and hands back
 * nullable values. The card then writes those values into the session, marks it edited and
 * unsaved, and stops it if it was still running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;

namespace HuntMultiView
{
    /// <summary>사냥 슬롯 카드. 수치 표, 사냥 시간, 세 캡처, 수익.</summary>
    sealed class HuntSlotCard : RoundPanel
    {
        /// <summary>
        /// Every action and every piece of session data goes through the host by slot index, so the
        /// card never caches a session.
        /// </summary>
        readonly MultiViewForm _host;
        /// <summary>
        /// Zero-based index: it is shown to the user as slot + 1 and passed to HuntStore as slot +
        /// 1.
        /// </summary>
        readonly int _slot;
        readonly ComboBox _name;
        readonly Label _status;
        readonly Label _clock;
        readonly Label _state;
        /// <summary>
        /// Indexed [row, column]: rows are meso, fragments and experience; columns are before, now
        /// and after the hunt.
        /// </summary>
        readonly Label[,] _cells = new Label[3, 3];
        readonly GainStrip _gain;
        readonly Button _start, _end, _reread, _reset, _edit, _copy, _save;
        readonly PictureBox _picMeso, _picFrag, _picExp;
        readonly TableLayoutPanel _middle;
        /// <summary>
        /// The reading whose crops are on screen now. UpdateView compares it by reference so that
        /// images are rebuilt only when the Start or End reading object changes.
        /// </summary>
        HuntReading _shown;

        public HuntSlotCard(MultiViewForm host, int slot)
        {
            _host = host;
            _slot = slot;
            Margin = new Padding(AppTheme.Px(6));
            Padding = new Padding(AppTheme.Px(16), AppTheme.Px(12), AppTheme.Px(16), AppTheme.Px(10));

            var outer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7,
                BackColor = AppTheme.Surface,
            };
            // Every row sizes to its content, except two that are overridden below.
            for (int i = 0; i < 7; i++) outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Row 3 (the value table and crops) gets a fixed scaled height of 118, and row 6 takes
            // the leftover space so the content stays packed at the top.
            outer.RowStyles[3] = new RowStyle(SizeType.Absolute, AppTheme.Px(118));
            outer.RowStyles[6] = new RowStyle(SizeType.Percent, 100f);

            // 헤더: 화면 번호, 캐릭터 이름, 상태, 사냥 시간
            var head = Ui.Row();
            head.WrapContents = false;
            var tag = Ui.Text("화면 " + (slot + 1), 10, true, AppTheme.Muted);
            tag.Margin = new Padding(0, AppTheme.Px(8), AppTheme.Px(6), 0);
            head.Controls.Add(tag);
            _name = Ui.Combo(160, true);
            // The name is committed on leaving the box, on picking an item, or on Enter.
            // CommitName ignores unchanged text, so several triggers in a row do no harm.
            _name.Leave += delegate { CommitName(); };
            _name.SelectedIndexChanged += delegate { CommitName(); };
            _name.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // SuppressKeyPress stops the Return key from going any further into the combo box
                // once the name is committed.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; CommitName(); }
            };
            head.Controls.Add(_name);
            _state = Ui.Text(string.Empty, 9.5f, true, AppTheme.Faint);
            _state.Margin = new Padding(AppTheme.Px(10), AppTheme.Px(8), 0, 0);
            head.Controls.Add(_state);
            _clock = Ui.Figure(string.Empty, 12f, AppTheme.Text);
            _clock.Margin = new Padding(AppTheme.Px(6), AppTheme.Px(6), 0, 0);
            head.Controls.Add(_clock);
            outer.Controls.Add(head, 0, 0);

            // 버튼 줄
            var buttons = Ui.Row();
            buttons.Margin = new Padding(0, AppTheme.Px(4), 0, 0);
            _start = Ui.Button("사냥 시작", true, delegate { _host.StartHunt(_slot); });
            _end = Ui.Button("사냥 종료", true, delegate { _host.EndHunt(_slot); });
            _reread = Ui.Button("시작 수치 다시 읽기", false, delegate { _host.RereadHuntStart(_slot); });
            _reset = Ui.Button("초기화", false, delegate { _host.ResetHunt(_slot); });
            buttons.Controls.AddRange(new Control[] { _start, _end, _reread, _reset });
            outer.Controls.Add(buttons, 0, 1);
            _status = Ui.Text(string.Empty, 9, false, AppTheme.Faint);
            _status.MaximumSize = new Size(AppTheme.Px(560), 0);
            outer.Controls.Add(_status, 0, 2);

            // 수치표 + 캡처: 표는 자리를 차지하고, 캡처는 있을 때만 자리를 내준다.
            var stats = new TableLayoutPanel
            {
                ColumnCount = 4, RowCount = 4, BackColor = AppTheme.Surface,
                Margin = new Padding(0, AppTheme.Px(4), 0, 0), Padding = new Padding(0),
            };
            for (int i = 0; i < 4; i++) stats.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int i = 0; i < 4; i++) stats.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The first header is blank because column 0 holds the row labels.
            string[] heads = { string.Empty, "사냥 전", "지금", "사냥 후" };
            for (int i = 0; i < 4; i++)
            {
                var h = Ui.Text(heads[i], 8.5f, false, AppTheme.Faint);
                h.Margin = new Padding(0, 0, AppTheme.Px(14), AppTheme.Px(2));
                // The headers give the value columns their minimum widths, the live "now" column
                // a narrower one (70 against 96). On a value cell the minimum would be where Mono
                // wraps its text, which breaks a ten-digit meso in two.
                if (i > 0) h.MinimumSize = new Size(AppTheme.Px(i == 2 ? 70 : 96), 0);
                stats.Controls.Add(h, i, 0);
            }
            string[] labels = { "보유 메소", "솔 에르다 조각", "경험치" };
            Color[] accents = { AppTheme.Accent, AppTheme.Purple, AppTheme.Sky };
            for (int r = 0; r < 3; r++)
            {
                var l = Ui.Text(labels[r], 9f, false, AppTheme.Muted);
                l.Margin = new Padding(0, AppTheme.Px(5), AppTheme.Px(14), AppTheme.Px(5));
                stats.Controls.Add(l, 0, r + 1);
                for (int c = 0; c < 3; c++)
                {
                    // Column 1 is the live "now" column: it uses the row's accent color.
                    var cell = Ui.Figure("-", 10.5f, c == 1 ? accents[r] : AppTheme.Text);
                    cell.Margin = new Padding(0, AppTheme.Px(4), AppTheme.Px(14), AppTheme.Px(4));
                    _cells[r, c] = cell;
                    stats.Controls.Add(cell, c + 1, r + 1);
                }
            }
            var middle = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                Margin = Padding.Empty, BackColor = AppTheme.Surface,
            };
            _middle = middle;
            middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The crop column starts at width 0, so the table gets the full width until UpdateView
            // widens it when some crop is visible.
            middle.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0f));
            middle.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            stats.Dock = DockStyle.Fill;
            middle.Controls.Add(stats, 0, 0);
            var cropsBox = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Margin = new Padding(AppTheme.Px(6), AppTheme.Px(6), 0, 0),
                BackColor = AppTheme.Surface,
            };
            // The three boxes have different scaled sizes to fit the regions they show; all start
            // hidden.
            _picMeso = Pic(200, 30);
            _picFrag = Pic(42, 42);
            _picExp = Pic(200, 26);
            var tip = new ToolTip();
            tip.SetToolTip(_picMeso, "읽은 메소 칸"); tip.SetToolTip(_picFrag, "솔 에르다 조각으로 찾은 칸");
            tip.SetToolTip(_picExp, "읽은 경험치");
            // In the top-down flow the order is meso, experience, then fragments.
            cropsBox.Controls.AddRange(new Control[] { _picMeso, _picExp, _picFrag });
            middle.Controls.Add(cropsBox, 1, 0);
            outer.Controls.Add(middle, 0, 3);

            // 수익 띠
            _gain = new GainStrip
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, AppTheme.Px(6), 0, AppTheme.Px(4)),
            };
            outer.Controls.Add(_gain, 0, 4);

            // 하단 버튼
            var bottom = Ui.Row();
            _edit = Ui.Button("직접 고치기", false, EditResult);
            _copy = Ui.Button("결과 이미지 복사", false, CopyImage);
            // The view is refreshed only when the host reports that the record was saved.
            _save = Ui.Button("캘린더에 기록", true, delegate { if (_host.SaveHuntRecord(_slot)) UpdateView(); });
            bottom.Controls.AddRange(new Control[] { _edit, _copy, _save });
            outer.Controls.Add(bottom, 0, 5);

            Controls.Add(outer);
            // This runs last because it needs _name and the host's slot name to fill the combo
            // box.
            RefreshNames();
        }

        /// <summary>
        /// Gives the box its own copy of the bitmap, so the image no longer depends on the
        /// reading's bitmap. The old image is disposed only after the new one is assigned, so the
        /// box never holds a disposed image. A null source, or a copy that fails, leaves the box
        /// empty and hidden.
        /// </summary>
        static void SetPicture(PictureBox box, Bitmap source)
        {
            var old = box.Image;
            Bitmap copy = null;
            try { if (source != null) copy = new Bitmap(source); } catch { copy = null; }
            box.Image = copy;
            box.Visible = copy != null;
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// Pictures start hidden and become visible only when SetPicture assigns an image.
        /// </summary>
        static PictureBox Pic(int w, int h)
        {
            return new PictureBox
            {
                Width = AppTheme.Px(w), Height = AppTheme.Px(h),
                SizeMode = PictureBoxSizeMode.Zoom, BackColor = AppTheme.Back,
                Margin = new Padding(0, 0, 0, AppTheme.Px(6)), Visible = false,
            };
        }

        /// <summary>
        /// Merges names from MapleStore characters and then HuntStore characters, skipping
        /// duplicates. The current slot name is put first if it is not already there, so the box
        /// can always show it.
        /// </summary>
        public void RefreshNames()
        {
            string current = _host.HuntSlotName(_slot);
            var names = new List<string>();
            foreach (var ch in MapleStore.Data.Characters) if (!names.Contains(ch.Name)) names.Add(ch.Name);
            foreach (string n in HuntStore.Characters()) if (!names.Contains(n)) names.Add(n);
            if (!names.Contains(current)) names.Insert(0, current);
            // 입력 중에는 목록을 다시 채우지 않습니다.
            if (_name.Focused) return;
            _name.BeginUpdate();
            _name.Items.Clear();
            foreach (string n in names) _name.Items.Add(n);
            _name.EndUpdate();
            // Text is set after refilling, because clearing the items can change what the box
            // displays.
            _name.Text = current;
        }

        /// <summary>
        /// Ignores empty or unchanged text. Otherwise it stores the name for the one-based slot in
        /// HuntStore and also renames the live session, if there is one.
        /// </summary>
        void CommitName()
        {
            string value = (_name.Text ?? string.Empty).Trim();
            if (value.Length == 0 || value == _host.HuntSlotName(_slot)) return;
            HuntStore.SetSlotCharacter(_slot + 1, value);  // 슬롯 번호는 1부터 셉니다.
            var s = _host.GetHuntSession(_slot);
            if (s != null) s.Character = value;
        }

        static string MesoText(long? v) { return v.HasValue ? HuntFormat.Korean(v.Value) : "-"; }
        static string FragText(long? v) { return v.HasValue ? v.Value.ToString("#,0") + "개" : "-"; }

        /// <summary>
        /// When a percent exists the raw counter is not shown, so a reading with both shows only
        /// the percent.
        /// </summary>
        static string ExpText(long? counter, int? pct)
        {
            // 퍼센트가 있으면 %만 보이고, 없으면 카운터를 보입니다.
            if (!pct.HasValue) return counter.HasValue ? counter.Value.ToString("#,0") : "-";
            return HuntFormat.Percent(pct.Value);
        }

        /// <summary>
        /// Writes only when the text differs, so the frequent UpdateView calls leave unchanged
        /// labels alone.
        /// </summary>
        static void Set(Label l, string text) { if (l.Text != text) l.Text = text; }

        /// <summary>표와 수익, 버튼 상태를 최신으로 맞춥니다.</summary>
        public void UpdateView()
        {
            // With no session for this slot the method returns at once, and the card keeps
            // whatever it showed before.
            var s = _host.GetHuntSession(_slot);
            if (s == null) return;
            var st = s.Start;
            var en = s.End;

            // 수치표는 셀 하나를 같은 글이 머무는 동안엔 건드리지 않습니다.
            Set(_cells[0, 0], st != null ? MesoText(st.Meso) : "-");
            Set(_cells[1, 0], st != null ? FragText(st.Fragments) : "-");
            Set(_cells[2, 0], st != null ? ExpText(st.ExpCounter, st.ExpPercentMilli) : "-");
            // The "now" column never shows meso or fragments; only experience gets a live value.
            Set(_cells[0, 1], "-");
            Set(_cells[1, 1], "-");
            // 사냥 중에는 지금 값이 계속 들어오고, 종료하면 끝값으로 바뀝니다.
            Set(_cells[2, 1], s.Running ? ExpText(s.LiveExp, s.LivePercent) : "-");
            Set(_cells[0, 2], en != null ? MesoText(en.Meso) : "-");
            Set(_cells[1, 2], en != null ? FragText(en.Fragments) : "-");
            Set(_cells[2, 2], en != null ? ExpText(en.ExpCounter, en.ExpPercentMilli) : "-");

            string stateText; Color stateColor;
            // State precedence: busy reading, then running, then finished (an end reading or an
            // edited result), then waiting.
            if (s.Busy) { stateText = "읽는 중"; stateColor = AppTheme.Accent2; }
            else if (s.Running)
            {
                // 캡처한 상태창이 있으면 그것을 따릅니다.
                stateText = s.LiveState.Length > 0 ? s.LiveState : "사냥 중";
                // A captured state text other than the resting and hunting texts is drawn in the
                // faint color.
                stateColor = stateText == "쉬는 중" ? AppTheme.Warning : stateText == "사냥 중" ? AppTheme.Positive : AppTheme.Faint;
            }
            else if (s.End != null || s.Edited) { stateText = s.Saved ? "기록함" : "끝남"; stateColor = AppTheme.Muted; }
            else { stateText = "대기"; stateColor = AppTheme.Faint; }
            Set(_state, "● " + stateText);
            if (_state.ForeColor != stateColor) _state.ForeColor = stateColor;
            // StartUtc equal to DateTime.MinValue means no hunt has started, so the clock stays
            // blank.
            Set(_clock, s.StartUtc != DateTime.MinValue ? HuntFormat.Duration(s.Elapsed) : string.Empty);

            // 사냥을 시작했으면 사냥 시간과 쉰 시간을 상태 앞에 붙입니다.
            string autoText = s.Status;
            // For example, 1,800 active seconds and 300 idle seconds put both durations in front
            // of the session's own status text.
            if (s.StartUtc != DateTime.MinValue)
                autoText = "사냥 " + HuntFormat.Duration(TimeSpan.FromSeconds(s.ActiveSeconds))
                    + "   쉼 " + HuntFormat.Duration(TimeSpan.FromSeconds(s.IdleSeconds))
                    + "   " + s.Status;
            Set(_status, autoText);

            // A result is shown once the hunt has an end reading or was edited by hand, even if
            // the end reading never came.
            bool showResult = s.End != null || s.Edited;
            if (showResult)
            {
                // A gain the reader could not work out is shown as a prompt to check it, not as
                // zero.
                string meso = s.MesoGain.HasValue ? HuntFormat.Signed(s.MesoGain.Value) : "확인 필요";
                string frag = s.FragmentGain.HasValue ? (s.FragmentGain.Value >= 0 ? "+" : string.Empty) + s.FragmentGain.Value.ToString("#,0") + "개" : "확인 필요";
                string exp = s.ExpGainMilli.HasValue ? "+" + HuntFormat.Percent(s.ExpGainMilli.Value) : "확인 필요";
                _gain.Values = new[] { meso, frag, exp };
                // 시간당 수익은 1분 넘게 사냥했을 때만 보입니다.
                _gain.Notes = new[]
                {
                    s.MesoGain.HasValue && s.ActiveSeconds > 60 ? "시간당 " + Ui.Short((long)(s.MesoGain.Value / (s.ActiveSeconds / 3600.0))) : string.Empty,
                    string.Empty,
                    s.LevelChanged ? "레벨업 포함" : string.Empty,
                };
            }
            else
            {
                // 사냥 중에는 지금 읽고 있는 경험치로 '벌이'를 보여 줍니다. 끝나면 끝값 기준으로 바뀝니다.
                bool liveRate = s.Running && s.Start != null && s.Start.ExpPercentMilli.HasValue
                                && s.LivePercent.HasValue && s.LiveExp.HasValue
                                && s.Start.ExpCounter.HasValue && s.LiveExp.Value >= s.Start.ExpCounter.Value;
                if (liveRate)
                {
                    // Percent values are in thousandths of a percent. For example, a start of
                    // 12345 and a live value of 13845 give 1500, which is 1.5 percent.
                    int gained = s.LivePercent.Value - s.Start.ExpPercentMilli.Value;
                    _gain.Values = new[] { "-", "-", "+" + HuntFormat.Percent(gained) };
                    _gain.Notes = new[]
                    {
                        "사냥 종료 때 계산", "사냥 종료 때 계산",
                        s.ActiveSeconds > 60 ? "시간당 +" + HuntFormat.Percent((int)(gained * 3600.0 / s.ActiveSeconds)) : string.Empty,
                    };
                }
                else
                {
                    // With Values null the strip shows Message instead. The message is empty when
                    // the hunt is not running.
                    _gain.Values = null;
                    _gain.Message = s.Running ? "사냥이 끝나면 [사냥 종료]를 누르세요. 얻은 메소, 조각, 경험치가 여기에 나옵니다." : string.Empty;
                }
            }
            // The strip's properties are plain assignments, so the repaint is requested here.
            _gain.Invalidate();

            // 캡처는 보여 줄 것이 달라질 때에만 새로 만듭니다.
            var reading = en ?? st;
            if (!ReferenceEquals(reading, _shown))
            {
                _shown = reading;
                SetPicture(_picMeso, reading != null ? reading.MesoCrop : null);
                SetPicture(_picFrag, reading != null ? reading.FragmentCrop : null);
                SetPicture(_picExp, reading != null ? reading.ExpCrop : null);
                // The crop column is 214 scaled pixels wide if any crop is visible and 0
                // otherwise. The 0.5 tolerance avoids resetting the style when the width has not
                // really changed.
                float w = _picMeso.Visible || _picFrag.Visible || _picExp.Visible ? AppTheme.Px(214) : 0;
                if (Math.Abs(_middle.ColumnStyles[1].Width - w) > 0.5f) _middle.ColumnStyles[1].Width = w;
            }

            // Starting and ending need a capture source on the host's slot; re-reading the start
            // values only needs a running hunt.
            bool source = _host.GetSlots()[_slot].HasSource;
            _start.Enabled = !s.Busy && source;
            _start.Text = s.Running ? "다시 시작" : "사냥 시작";
            _end.Enabled = !s.Busy && s.Running && source;
            _reread.Enabled = !s.Busy && s.Running;
            _reset.Enabled = !s.Busy && (s.Start != null || s.End != null);
            _edit.Enabled = !s.Busy && (s.End != null || s.Start != null);
            _copy.Enabled = s.End != null || s.Edited;
            // A result can be recorded only once it is finished or edited, not yet saved, and the
            // hunt is no longer running.
            _save.Enabled = (s.End != null || s.Edited) && !s.Saved && !s.Running;
            _save.Text = s.Saved ? "기록함" : "캘린더에 기록";

            // A running card gets a tinted border; Invalidate runs only when the color actually
            // changes.
            var want = s.Running ? Color.FromArgb(120, 100, 60) : AppTheme.Border;
            if (Edge != want) { Edge = want; Invalidate(); }
        }

        /// <summary>
        /// Opens the dialog seeded with the current gains. On OK it overwrites all three gains
        /// (blank fields become null) and marks the session edited. A hunt still running is stopped
        /// with EndUtc set to now, and Saved is cleared so the corrected result can be recorded
        /// again.
        /// </summary>
        void EditResult()
        {
            var s = _host.GetHuntSession(_slot);
            if (s == null) return;
            using (var form = new HuntEditForm(s.MesoGain, s.FragmentGain, s.ExpGainMilli))
            {
                // The dialog copies the owner's TopMost setting so it is not hidden behind a
                // topmost main window.
                form.TopMost = FindForm() != null && FindForm().TopMost;
                if (form.ShowDialog(FindForm()) != DialogResult.OK) return;
                s.MesoGain = form.Meso;
                s.FragmentGain = form.Fragments;
                s.ExpGainMilli = form.ExpMilli;
                s.Edited = true;
                if (s.Running) { s.Running = false; s.EndUtc = DateTime.UtcNow; }
                s.Saved = false;
                s.Status = "직접 고친 결과입니다. 캘린더에 기록할 수 있습니다.";
            }
            UpdateView();
        }

        /// <summary>
        /// Builds four label/value pairs (meso, fragments, experience, active time) and renders
        /// them into a result card with the character name and the hunt's time range. The card goes
        /// on the clipboard and is kept until the next copy.
        /// </summary>
        void CopyImage()
        {
            var s = _host.GetHuntSession(_slot);
            if (s == null) return;
            var pairs = new List<KeyValuePair<string, string>>();
            pairs.Add(new KeyValuePair<string, string>("메소", s.MesoGain.HasValue ? HuntFormat.Signed(s.MesoGain.Value) + " 메소" : "-"));
            pairs.Add(new KeyValuePair<string, string>("솔 에르다 조각", s.FragmentGain.HasValue ? (s.FragmentGain.Value >= 0 ? "+" : string.Empty) + s.FragmentGain.Value.ToString("#,0") + "개" : "-"));
            pairs.Add(new KeyValuePair<string, string>("경험치", s.ExpGainMilli.HasValue ? "+" + HuntFormat.Percent(s.ExpGainMilli.Value) : "-"));
            pairs.Add(new KeyValuePair<string, string>("사냥 시간", HuntFormat.Duration(TimeSpan.FromSeconds(s.ActiveSeconds))));
            // An EndUtc of DateTime.MinValue means the hunt has no end time yet, so the range
            // closes at the current time.
            var end = s.EndUtc == DateTime.MinValue ? DateTime.UtcNow : s.EndUtc;
            var bmp = Ui.ResultCard(s.Character + " 사냥 결과",
                KoreanTime.FromUtc(s.StartUtc).ToString("yyyy.MM.dd HH:mm") + " ~ " + KoreanTime.FromUtc(end).ToString("HH:mm"),
                pairs);
            // A clipboard failure is reported in the status line instead of being thrown, and
            // UpdateView shows either message.
            try { Ui.CopyImage(bmp); s.Status = "결과 이미지를 복사했습니다. Ctrl+V로 붙여 넣으세요."; }
            catch { s.Status = "클립보드에 복사하지 못했습니다."; }
            UpdateView();
        }
    }

    /// <summary>여러 수치를 이름과 지금 값으로 칸을 나눠 보여 준다.</summary>
    sealed class StatStrip : Control
    {
        /// <summary>
        /// Items and Colors are parallel lists: the entry at index i is drawn in Colors[i].
        /// </summary>
        public readonly List<KeyValuePair<string, string>> Items = new List<KeyValuePair<string, string>>();
        public readonly List<Color> Colors = new List<Color>();
        public StatStrip()
        {
            // Painted entirely in OnPaint with double buffering, and repainted whenever it is
            // resized.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = AppTheme.Px(70);
        }

        /// <summary>이름·값·빛깔을 세 개씩 번갈아 건네받는다.</summary>
        public void Set(params object[] labelValueColor)
        {
            // Reads the arguments in triples of label string, value string and Color; an
            // incomplete trailing triple is ignored. With 7 arguments the loop takes i = 0 and 3
            // and skips the 7th. A wrong type in a slot throws InvalidCastException from the cast.
            Items.Clear();
            Colors.Clear();
            for (int i = 0; i + 2 < labelValueColor.Length; i += 3)
            {
                Items.Add(new KeyValuePair<string, string>((string)labelValueColor[i], (string)labelValueColor[i + 1]));
                Colors.Add((Color)labelValueColor[i + 2]);
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the parent's background lets the rounded corners blend into the
            // surrounding panel.
            g.Clear(Parent != null ? Parent.BackColor : AppTheme.Back);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = AppTheme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), AppTheme.Px(10)))
            using (var brush = new SolidBrush(AppTheme.Surface))
            using (var pen = new Pen(AppTheme.Border))
            {
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }
            if (Items.Count == 0) return;
            // The width minus 20 scaled pixels of padding on each side is split evenly among the
            // items. At width 500 with three items each column is (500 - 40) / 3 = 153.
            int pad = AppTheme.Px(20), col = (Width - pad * 2) / Items.Count;
            using (Font head = AppTheme.Font(8.5f, FontStyle.Regular), num = AppTheme.NumberFont(14f, FontStyle.Regular))
            using (var div = new Pen(AppTheme.Border))
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    int x = pad + i * col;
                    // Each column after the first gets a vertical divider 12 scaled pixels to the
                    // left of its text.
                    if (i > 0) g.DrawLine(div, x - AppTheme.Px(12), AppTheme.Px(14), x - AppTheme.Px(12), Height - AppTheme.Px(14));
                    TextRenderer.DrawText(g, Items[i].Key, head, new Point(x, AppTheme.Px(12)), AppTheme.Muted,
                        TextFormatFlags.NoPrefix);
                    // The value is clipped to the column width minus 16 and ends with an ellipsis
                    // when too long.
                    TextRenderer.DrawText(g, Items[i].Value, num, new Rectangle(x, AppTheme.Px(30), col - AppTheme.Px(16), AppTheme.Px(30)), Colors[i],
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }
            }
        }
    }

    /// <summary>수익을 직접 고치는 창.</summary>
    sealed class HuntEditForm : Form
    {
        /// <summary>
        /// Input boxes for meso, fragments and experience; _readable shows the parsed meso and
        /// _error the first input problem.
        /// </summary>
        readonly TextBox _meso, _frag, _exp;
        readonly Label _readable, _error;
        /// <summary>
        /// Results read by the caller after OK; null means the field was left blank.
        /// </summary>
        public long? Meso;
        public long? Fragments;
        public int? ExpMilli;

        public HuntEditForm(long? meso, long? frag, int? exp)
        {
            Text = "사냥 결과 직접 고치기";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(AppTheme.Px(440), AppTheme.Px(400));
            AppTheme.StyleForm(this);
            var body = new FlowLayoutPanel
            { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(AppTheme.Px(16)), WrapContents = false };
            body.Controls.Add(Ui.Text("사냥 메소 수익 (예: 2억 3000만 또는 230000000)", 9, true, AppTheme.Text));
            _meso = Ui.Input(380);
            // The meso box is seeded in the same grouped form the card displays.
            _meso.Text = meso.HasValue ? HuntFormat.Korean(meso.Value) : string.Empty;
            _readable = Ui.Text(string.Empty, 9, false, AppTheme.Accent2);
            // Live readout of the parsed meso under the box; it is blank while the text cannot be
            // parsed.
            _meso.TextChanged += delegate { long mv; _readable.Text = HuntReader.ParseMoney(_meso.Text, out mv) ? HuntFormat.Meso(mv) : string.Empty; };
            body.Controls.Add(_meso);
            body.Controls.Add(_readable);
            var quick = Ui.Row();
            foreach (long amount in new long[] { 10000000L, 100000000L, 1000000000L })
            {
                // Each quick button adds its own amount (10,000,000, 100,000,000 or 1,000,000,000)
                // to the currently parsed meso and writes the total back as text.
                quick.Controls.Add(Ui.Button("+" + HuntFormat.Korean(amount), false, delegate
                {
                    long cur; HuntReader.ParseMoney(_meso.Text, out cur);
                    _meso.Text = HuntFormat.Korean(cur + amount);
                }));
            }
            body.Controls.Add(quick);
            body.Controls.Add(Ui.Text("획득 조각 개수", 9, true, AppTheme.Text));
            _frag = Ui.Input(160);
            _frag.Text = frag.HasValue ? frag.Value.ToString() : string.Empty;
            body.Controls.Add(_frag);
            body.Controls.Add(Ui.Text("획득 경험치 (%)", 9, true, AppTheme.Text));
            _exp = Ui.Input(160);
            // Experience is stored in thousandths of a percent and shown with three decimals in
            // invariant culture, so 12345 becomes 12.345.
            _exp.Text = exp.HasValue ? (exp.Value / 1000.0).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            body.Controls.Add(_exp);
            _error = Ui.Text(string.Empty, 9, false, AppTheme.Danger);
            body.Controls.Add(_error);
            var buttons = Ui.Row();
            var ok = Ui.Button("저장", true, Accept);
            var cancel = Ui.Button("취소", false, delegate { DialogResult = DialogResult.Cancel; });
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            body.Controls.Add(buttons);
            Controls.Add(body);
            AcceptButton = ok;
            CancelButton = cancel;

            // The meso text was set before its TextChanged handler was attached, so the first
            // readout is filled here by hand.
            _readable.Text = meso.HasValue ? HuntFormat.Meso(meso.Value) : string.Empty;
        }

        /// <summary>
        /// Strips commas from meso and fragments and a percent sign from experience. The first
        /// field that fails to parse shows an error and keeps the dialog open. Blank fields become
        /// null, and the experience percent becomes rounded thousandths, so 12.3456 gives 12346.
        /// </summary>
        void Accept()
        {
            long meso = 0, frag = 0;
            double exp = 0;
            string ms = _meso.Text.Trim();
            string fs = _frag.Text.Trim().Replace(",", string.Empty);
            string es = _exp.Text.Trim().Replace("%", string.Empty);
            if (ms.Length > 0 && !HuntReader.ParseMoney(ms.Replace(",", string.Empty), out meso))
            { _error.Text = "메소는 숫자나 '2억 3000만'처럼 입력해 주세요."; return; }
            // long.TryParse uses integer style, so commas would fail; they were removed earlier.
            if (fs.Length > 0 && !long.TryParse(fs, out frag)) { _error.Text = "조각은 숫자로 입력해 주세요."; return; }
            if (es.Length > 0 && !double.TryParse(es, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out exp))
            { _error.Text = "경험치는 12.345 처럼 입력해 주세요."; return; }
            Meso = ms.Length > 0 ? (long?)meso : null;
            Fragments = fs.Length > 0 ? (long?)frag : null;
            ExpMilli = es.Length > 0 ? (int?)Math.Round(exp * 1000.0) : null;
            // Setting DialogResult closes the modal dialog, so the caller reads the fields only
            // after all three parsed.
            DialogResult = DialogResult.OK;
        }
    }
}
