/*
 * Builds the control window for a MultiViewForm host: four slot rows show each slot's source
 * window, mirroring detail and hunt timer, and a footer switches layouts, side view, labels and
 * presets, and opens view options. Every button and menu action calls into the host first and then
 * RefreshStatus, which reads a fresh slot snapshot and rewrites labels, colors and highlights,
 * assigning each only when it changed. Column widths are measured once in the constructor from the
 * text and reused to size the form, the footer and every slot row, so SlotRow must run only after
 * _slotWidths is filled. One shared context menu is cleared and refilled each time a slot menu or
 * the view menu opens.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace HuntMultiView
{
    internal sealed class ControlCenterForm : Form
    {
        /// <summary>
        /// Fixes the number of slot rows and the size of every per-slot array; RefreshStatus
        /// indexes the host snapshot up to this count, so the snapshot must hold at least this many
        /// entries.
        /// </summary>
        private const int MainSlots = 4;
        /// <summary>
        /// Layout modes sent to the host, in footer button order; each is paired by index with
        /// layoutLabels and _layoutButtons, and _layoutButtons is sized by MainSlots, so adding a
        /// mode here also needs that array to grow.
        /// </summary>
        private static readonly int[] Layouts =
            { LayoutModes.Single, LayoutModes.Dual, LayoutModes.Grid, LayoutModes.HorizontalRow };
        private readonly MultiViewForm _host;
        private readonly Label _connections;
        private readonly Button _side;
        private readonly Button _labels;
        private readonly Label[] _names = new Label[MainSlots];
        private readonly Label[] _details = new Label[MainSlots];
        private readonly Label[] _huntStates = new Label[MainSlots];
        private readonly Panel[] _stripes = new Panel[MainSlots];
        private readonly Button[] _layoutButtons = new Button[MainSlots];
        /// <summary>
        /// Times the last RefreshStatus so RefreshStatusIfDue can limit refreshes to one per 250
        /// ms; while it is not running, no refresh has happened yet.
        /// </summary>
        private readonly Stopwatch _lastRefresh = new Stopwatch();
        /// <summary>
        /// One menu shared by the slot and view menus; it is refilled on each open and disposed in
        /// Dispose.
        /// </summary>
        private readonly ContextMenuStrip _options = new ContextMenuStrip();
        /// <summary>
        /// One width per footer column, ten in all; the zero at index 5 marks the single
        /// percent-sized spacer that absorbs the spare width.
        /// </summary>
        private readonly float[] _footerWidths;
        /// <summary>
        /// One width per slot row column, six in all; the zero at index 2 gives the source column
        /// whatever width is left.
        /// </summary>
        private readonly float[] _slotWidths;

        public ControlCenterForm(MultiViewForm host)
        {
            _host = host;
            Text = "Hunt MultiView · 컨트롤 센터";
            Name = "ControlCenter";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;

            // The fonts exist only for measuring and are disposed at the end of this block; the
            // widths are plain floats, so they remain valid afterward.
            using (var body = AppTheme.Font(9F, FontStyle.Regular))
            using (var button = AppTheme.Font(9F, FontStyle.Bold))
            using (var header = AppTheme.Font(9.5F, FontStyle.Bold))
            {
                // Room added around each button's measured text; every width takes the larger of a
                // scaled minimum and text plus padding, so longer text or a larger font widens a
                // column instead of clipping it.
                int pad = AppTheme.Px(30);
                _footerWidths = new[]
                {
                    Math.Max(AppTheme.Px(38), AppTheme.TextWidth("배치", body) + AppTheme.Px(8)),
                    Math.Max(AppTheme.Px(40), AppTheme.TextWidth("1", button) + pad),
                    Math.Max(AppTheme.Px(40), AppTheme.TextWidth("2", button) + pad),
                    Math.Max(AppTheme.Px(48), AppTheme.TextWidth("2×2", button) + pad),
                    Math.Max(AppTheme.Px(48), AppTheme.TextWidth("1×4", button) + pad),
                    0,
                    Math.Max(AppTheme.Px(90), AppTheme.TextWidth("SIDE VIEW", button) + pad),
                    Math.Max(AppTheme.Px(92), AppTheme.TextWidth("슬롯 라벨", button) + pad),
                    Math.Max(AppTheme.Px(98), AppTheme.TextWidth("프리셋 저장", button) + pad),
                    Math.Max(AppTheme.Px(72), AppTheme.TextWidth("보기 ▾", button) + pad)
                };
                _slotWidths = new[]
                {
                    AppTheme.Px(3),
                    Math.Max(AppTheme.Px(73), AppTheme.TextWidth("슬롯 4", header) + AppTheme.Px(22)),
                    0,
                    Math.Max(AppTheme.Px(110), AppTheme.TextWidth("사냥 중 00:00:00", button) + AppTheme.Px(14)),
                    Math.Max(AppTheme.Px(86), AppTheme.TextWidth("창 연결", button) + pad),
                    Math.Max(AppTheme.Px(70), AppTheme.TextWidth("설정 ▾", button) + pad)
                };
            }
            // The client width must fit either the whole footer plus Px(24), or the fixed slot
            // columns plus Px(170) for the source column, whichever is larger, then Px(44) more;
            // with those three at 24, 170 and 44, a footer total of 700 and a slot total of 400
            // give max(724, 570) + 44 = 768, so the form opens at Px(812) wide unless required
            // exceeds it.
            float footerContent = 0;
            float fixedWidth = 0;
            foreach (float width in _footerWidths) footerContent += width;
            foreach (float width in _slotWidths) fixedWidth += width;
            int required = (int)Math.Max(footerContent + AppTheme.Px(24), fixedWidth + AppTheme.Px(170)) + AppTheme.Px(44);
            ClientSize = new Size(Math.Max(AppTheme.Px(812), required), AppTheme.Px(486));
            // MinimumSize is an outer size, so the frame border on both sides and a few more
            // pixels are added to the client requirement.
            MinimumSize = new Size(Math.Max(AppTheme.Px(664), required) + SystemInformation.FrameBorderSize.Width * 2 + AppTheme.Px(8), AppTheme.Px(416));
            KeyPreview = true;
            AppTheme.StyleForm(this);
            DoubleBuffered = true;
            // KeyPreview lets the form see Escape or F2 before the focused button does;
            // SuppressKeyPress keeps the key from reaching that control after the form closes.
            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.F2)
                {
                    e.SuppressKeyPress = true;
                    Close();
                }
            };
            // The check margin is on and the image margin off, so the Checked state that AddOption
            // sets appears as a tick.
            _options.ShowImageMargin = false;
            _options.ShowCheckMargin = true;
            _options.Renderer = new DarkMenuRenderer();
            _options.BackColor = AppTheme.Surface;
            _options.ForeColor = AppTheme.Text;

            // Three rows: a fixed header, the slot rows taking all remaining height, and a fixed
            // footer.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(AppTheme.Px(18), AppTheme.Px(12), AppTheme.Px(18), AppTheme.Px(12)), Margin = Padding.Empty, BackColor = AppTheme.Back };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, AppTheme.Px(52)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, AppTheme.Px(46)));
            Controls.Add(root);

            var topLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, AppTheme.Px(170)));
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            var title = NewText("복제 화면", 16F, FontStyle.Bold, AppTheme.Text);
            _connections = NewText(string.Empty, 10F, FontStyle.Bold, AppTheme.Accent2);
            _connections.Name = "SourceCount";
            _connections.TextAlign = ContentAlignment.MiddleRight;
            // Opens the host's hunt hub with argument 1; unlike most buttons, it does not refresh
            // the panel afterward.
            var hub = NewButton("사냥 · 보스  F3", delegate { _host.ShowHuntHub(1); });
            hub.Name = "HuntHub"; AppTheme.StyleButton(hub, true); hub.Dock = DockStyle.Fill; hub.Margin = new Padding(3, 8, 3, 8);
            topLayout.Controls.Add(title, 0, 0);
            topLayout.Controls.Add(hub, 1, 0);
            topLayout.Controls.Add(_connections, 2, 0);
            root.Controls.Add(topLayout, 0, 0);

            var slots = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = MainSlots, Margin = Padding.Empty };
            slots.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int slot = 0; slot < MainSlots; slot++)
            {
                // Each slot row gets an equal percentage share of the middle area.
                slots.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / MainSlots));
                slots.Controls.Add(SlotRow(slot), 0, slot);
            }
            root.Controls.Add(slots, 0, 1);

            var footer = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 10, Margin = Padding.Empty };
            // Columns follow _footerWidths in order, so the indexes used below (0 for the caption,
            // 1 to 4 for layouts, 6 to 9 for the other buttons) must match that array, with 5 left
            // as the stretching spacer.
            foreach (float width in _footerWidths)
                footer.ColumnStyles.Add(width == 0 ? new ColumnStyle(SizeType.Percent, 100F) : new ColumnStyle(SizeType.Absolute, width));
            footer.Controls.Add(NewText("배치", 9F, FontStyle.Regular, AppTheme.Muted), 0, 0);
            string[] layoutLabels = { "1", "2", "2×2", "1×4" };
            for (int index = 0; index < Layouts.Length; index++)
            {
                // Copying the mode into a local for each iteration gives each delegate its own
                // value; the same value names the button, such as Layout14.
                int mode = Layouts[index];
                var button = NewButton(layoutLabels[index], delegate { _host.SetLayout(mode); RefreshStatus(); });
                button.Name = "Layout" + mode;
                button.AccessibleName = "화면 배치 " + layoutLabels[index];
                _layoutButtons[index] = button;
                footer.Controls.Add(button, index + 1, 0);
            }
            _side = NewButton("SIDE VIEW", delegate { _host.ToggleSideView(); RefreshStatus(); });
            _side.Name = "SideView";
            _labels = NewButton("슬롯 라벨", delegate { _host.ToggleSourceLabels(); RefreshStatus(); });
            _labels.Name = "SlotLabels";
            // The host method is passed directly, so saving a preset does not trigger
            // RefreshStatus.
            var preset = NewButton("프리셋 저장", _host.SaveCurrentPreset);
            // Passing null attaches no handler in NewButton; the click is wired afterward because
            // the handler needs the button itself as the menu anchor.
            var more = NewButton("보기 ▾", null);
            more.Click += delegate { ShowViewOptions(more); };
            footer.Controls.Add(_side, 6, 0);
            footer.Controls.Add(_labels, 7, 0);
            footer.Controls.Add(preset, 8, 0);
            footer.Controls.Add(more, 9, 0);
            root.Controls.Add(footer, 0, 2);
            // The first refresh waits for Shown because RefreshStatus returns early until the
            // window handle exists.
            Shown += delegate { RefreshStatus(); };
        }

        /// <summary>
        /// Every label gets its own font from AppTheme.Font; UseMnemonic is off so an ampersand in
        /// a window title shows literally, and AutoEllipsis trims text that overflows.
        /// </summary>
        private static Label NewText(string text, float size, FontStyle style, Color color)
        {
            return new Label { Text = text, Font = AppTheme.Font(size, style), ForeColor = color, Dock = DockStyle.Fill, Margin = Padding.Empty, AutoEllipsis = true, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft };
        }

        /// <summary>
        /// The action is wrapped in a Click handler only when it is not null.
        /// </summary>
        private static Button NewButton(string text, Action click)
        {
            var button = new Button { Text = text, Dock = DockStyle.Fill, Margin = new Padding(3, 5, 3, 5) };
            AppTheme.StyleButton(button, false);
            if (click != null) button.Click += delegate { click(); };
            return button;
        }

        /// <summary>
        /// Builds one slot row from _slotWidths and stores its live controls in the per-slot arrays
        /// at this index, where RefreshStatus later updates them.
        /// </summary>
        private Control SlotRow(int slot)
        {
            var row = new TableLayoutPanel { Name = "SlotRow" + slot, Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 6, BackColor = AppTheme.Surface, Padding = new Padding(0, 0, 8, 0), Margin = new Padding(0, 2, 0, 5) };
            foreach (float width in _slotWidths)
                row.ColumnStyles.Add(width == 0 ? new ColumnStyle(SizeType.Percent, 100F) : new ColumnStyle(SizeType.Absolute, width));

            // A narrow bar in column 0 that RefreshStatus recolors to show whether the slot has a
            // linked source.
            _stripes[slot] = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = AppTheme.Border };
            row.Controls.Add(_stripes[slot], 0, 0);
            var label = NewText("슬롯 " + (slot + 1), 9.5F, FontStyle.Bold, AppTheme.Muted);
            label.Margin = new Padding(11, 0, 0, 0);
            row.Controls.Add(label, 1, 0);

            var source = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(1, 5, 8, 5) };
            source.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            source.RowStyles.Add(new RowStyle(SizeType.Percent, 54F));
            source.RowStyles.Add(new RowStyle(SizeType.Percent, 46F));
            _names[slot] = NewText("연결할 창을 선택하세요", 10.5F, FontStyle.Bold, AppTheme.Text);
            _names[slot].Name = "Source" + slot;
            _names[slot].TextAlign = ContentAlignment.BottomLeft;
            _details[slot] = NewText("연결 대기", 8.5F, FontStyle.Regular, AppTheme.Muted);
            _details[slot].Name = "Details" + slot;
            _details[slot].TextAlign = ContentAlignment.TopLeft;
            source.Controls.Add(_names[slot], 0, 0);
            source.Controls.Add(_details[slot], 0, 1);
            row.Controls.Add(source, 2, 0);

            _huntStates[slot] = NewText("사냥 대기", 9F, FontStyle.Bold, AppTheme.Muted);
            _huntStates[slot].Name = "HuntState" + slot;
            _huntStates[slot].TextAlign = ContentAlignment.MiddleCenter;
            row.Controls.Add(_huntStates[slot], 3, 0);

            // The delegates capture the slot parameter, so each row's buttons always act on their
            // own slot.
            var choose = NewButton("창 연결", delegate { _host.SelectWindowForSlot(slot); RefreshStatus(); });
            var settings = NewButton("설정 ▾", null);
            settings.Name = "Settings" + slot;
            settings.AccessibleName = "슬롯 " + (slot + 1) + " 설정";
            settings.Click += delegate { ShowSlotOptions(settings, slot); };
            // Undocking and anchoring only left and right lets both buttons fill the column width
            // while keeping a fixed Px(32) height, centered vertically in the cell.
            foreach (Button button in new[] { choose, settings })
            {
                button.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                button.Dock = DockStyle.None;
                button.Margin = new Padding(3, 0, 3, 0);
                button.Height = AppTheme.Px(32);
            }
            row.Controls.Add(choose, 4, 0);
            row.Controls.Add(settings, 5, 0);
            return row;
        }

        /// <summary>
        /// Items are removed from the front and disposed one at a time, so the entries built for
        /// the previous menu are released rather than just detached.
        /// </summary>
        private void ClearOptions()
        {
            while (_options.Items.Count > 0)
            {
                ToolStripItem item = _options.Items[0];
                _options.Items.RemoveAt(0);
                item.Dispose();
            }
        }

        /// <summary>
        /// Every option runs its action and then RefreshStatus, so the panel reflects the change as
        /// soon as the menu closes.
        /// </summary>
        private void AddOption(string text, bool selected, Action action)
        {
            var item = new ToolStripMenuItem(text) { Checked = selected };
            item.Click += delegate { action(); RefreshStatus(); };
            _options.Items.Add(item);
        }

        private void ShowSlotOptions(Control anchor, int slot)
        {
            ClearOptions();
            // The state is read once, when the menu opens; each toggle sends the negation of that
            // captured value, so a click sets the opposite of what the menu showed.
            SlotState state = _host.GetSlots()[slot];
            AddOption("손 색상 선택…", state.CursorColorEnabled, delegate { _host.ChooseCursorColor(slot); });
            AddOption("타이머 사용", state.HuntEnabled, delegate { _host.SetHuntEnabled(slot, !state.HuntEnabled); });
            AddOption("룬 알림", state.RuneAlertEnabled, delegate { _host.SetRuneAlertEnabled(slot, !state.RuneAlertEnabled); });
            // A manual region takes precedence; otherwise an AutoRegionBasis of 2 selects the
            // cropped-window wording, and any other value selects the plain automatic label.
            string region = state.ManualAnalysisRegion != null ? "수동" : state.AutoRegionBasis == 2 ? "자동(크롭한 창 기준)" : "자동";
            AddOption("미니맵 영역 · " + region + "…", false, delegate { _host.EditAnalysisRegion(slot); });
            AddOption("타이머 위치 변경 · " + TimerPositions.Label(state.TimerPosition), false, delegate { _host.CycleTimerPosition(slot); });
            _options.Items.Add(new ToolStripSeparator());
            // Remaining seconds use at least two digits, so 7 shows as 07; when the timer is off,
            // the off text replaces the count, and the status line below is disabled so it only
            // displays information.
            string timer = state.HuntEnabled ? state.Hunt.RemainingSeconds.ToString("00") + "초" : "꺼짐";
            _options.Items.Add(new ToolStripMenuItem("타이머 " + timer + "  ·  " + state.Hunt.AnalysisStatus + "  ·  룬 " + state.Hunt.RuneStatus) { Enabled = false });
            // The menu opens directly below the anchor's bottom-left corner.
            _options.Show(anchor, new Point(0, anchor.Height));
        }

        private void ShowViewOptions(Control anchor)
        {
            ClearOptions();
            // The lock item's tick comes from the host's LayoutLocked value at the moment the menu
            // opens.
            AddOption("위치·크기 잠금", _host.LayoutLocked, _host.ToggleLayoutLock);
            AddOption("배치 비율 초기화", false, _host.ResetRatios);
            _options.Items.Add(new ToolStripSeparator());
            AddOption("전체 기본값 복원", false, _host.ResetAllDefaults);
            _options.Show(anchor, new Point(0, anchor.Height));
        }

        /// <summary>
        /// Compares before assigning, so a refresh that finds the same text does not repaint the
        /// label.
        /// </summary>
        private static void SetText(Label label, string value)
        {
            if (label.Text != value) label.Text = value;
        }

        /// <summary>
        /// A selected button gets the Surface3 background, Accent border and Accent2 text; each
        /// property is written only when it differs, for the same repaint reason as SetText.
        /// </summary>
        private static void Highlight(Button button, bool selected)
        {
            Color background = selected ? AppTheme.Surface3 : AppTheme.Surface;
            Color border = selected ? AppTheme.Accent : AppTheme.Border;
            Color foreground = selected ? AppTheme.Accent2 : AppTheme.Text;
            if (button.BackColor != background) button.BackColor = background;
            if (button.FlatAppearance.BorderColor != border) button.FlatAppearance.BorderColor = border;
            if (button.ForeColor != foreground) button.ForeColor = foreground;
        }

        /// <summary>
        /// For frequent callers: a refresh runs if none has happened yet or at least 250 ms have
        /// passed; a call 100 ms after the last refresh is skipped, and one at 260 ms runs.
        /// </summary>
        internal void RefreshStatusIfDue()
        {
            if (!_lastRefresh.IsRunning || _lastRefresh.ElapsedMilliseconds >= 250)
                RefreshStatus();
        }

        public void RefreshStatus()
        {
            // Returns silently when the form is disposed or has no handle, so the host can call
            // this at any time, including before the form is shown or after it closes.
            if (IsDisposed || !IsHandleCreated) return;
            // Restarting before the work means the throttle measures from the start of this
            // refresh.
            _lastRefresh.Restart();
            SlotState[] slots = _host.GetSlots();
            int connected = 0;
            for (int index = 0; index < MainSlots; index++)
            {
                var state = slots[index];
                bool hasSource = state.HasSource;
                string detail;
                // Detail is chosen in priority order: no source (a remaining Match means waiting
                // to reconnect), hidden by the current layout, source minimized, thumbnail not
                // ready or an empty render rectangle, otherwise mirroring with its size, as in 640
                // × 360; Source.Handle is read only after HasSource is known to be true.
                if (!hasSource) detail = state.Match != null ? "재연결 대기" : "연결 대기";
                else if (!_host.IsSlotVisible(index)) detail = "현재 배치에서 숨김";
                else if (NativeMethods.IsIconic(state.Source.Handle)) detail = "원본 창 최소화";
                else if (!state.ThumbnailReady || state.RenderRect.Width <= 0 || state.RenderRect.Height <= 0) detail = "복제 준비 중";
                else detail = "복제 중  ·  " + state.RenderRect.Width + " × " + state.RenderRect.Height;
                if (hasSource) connected++;

                // The display name shows while a source or a Match exists; otherwise the
                // placeholder appears.
                SetText(_names[index], hasSource || state.Match != null ? state.DisplayName : "원본 미연결");
                SetText(_details[index], detail);
                // The session may be null, and then the slot shows as waiting.
                var session = _host.GetHuntSession(index);
                bool running = session != null && session.Running;
                SetText(_huntStates[index], running ? "사냥 중 " + HuntFormat.Duration(session.Elapsed) : "사냥 대기");
                Color huntStateColor = running ? AppTheme.Accent2 : AppTheme.Muted;
                if (_huntStates[index].ForeColor != huntStateColor) _huntStates[index].ForeColor = huntStateColor;
                Color stripe = hasSource ? AppTheme.Accent : AppTheme.Border;
                if (_stripes[index].BackColor != stripe) _stripes[index].BackColor = stripe;
            }
            // The count includes only slots with a source, not those that only keep a Match.
            SetText(_connections, "연결된 원본    " + connected + " / " + MainSlots);
            // Only the button whose mode equals the host's LayoutMode is highlighted; if the mode
            // is not in Layouts, none is.
            for (int index = 0; index < Layouts.Length; index++)
                Highlight(_layoutButtons[index], _host.LayoutMode == Layouts[index]);
            Highlight(_side, _host.SideEnabled);
            Highlight(_labels, _host.ShowSlotLabels);
        }

        /// <summary>
        /// The shared menu is never added to Controls, so it is not disposed with the form's
        /// children and must be disposed here on the disposing path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) _options.Dispose();
            base.Dispose(disposing);
        }
    }
}
