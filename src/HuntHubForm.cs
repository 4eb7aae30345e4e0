/*
 * One window for the hunt and boss tools: a row of page buttons over the page area. Pages are
 * built once and kept; ShowPage shows one, marks its button and refreshes it. Page numbers follow
 * ShowHuntHub's callers: 0 summary, 1 recorder, 2 calendar, 3 boss planner, with the characters
 * page (4) and the split calculator (5) beside it in the same group. The visible page is refreshed
 * whenever the hunt log or the boss data changes, the pages that read the live sessions also when
 * the host reports a session change, and it ticks about once a second.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace HuntMultiView
{
    internal sealed class HuntHubForm : Form
    {
        private readonly MultiViewForm _host;
        private readonly Control[] _pages;
        private readonly Button[] _buttons;
        /// <summary>
        /// True for the pages built with the host, which read its hunt sessions.
        /// </summary>
        private readonly bool[] _readsSessions = { true, true, false, false, false, false };
        private readonly Timer _tick = new Timer { Interval = 1000 };
        private int _current = -1;

        public HuntHubForm(MultiViewForm host)
        {
            _host = host;
            Text = "사냥 · 보스 · 캐릭터";
            StartPosition = FormStartPosition.CenterScreen;
            // Wide and tall enough for the recorder page's four cards to show whole on a 1600×900 screen.
            ClientSize = new Size(1440, 870);
            MinimumSize = new Size(900, 600);
            AppTheme.StyleForm(this);

            _pages = new Control[] { new HuntSummaryPage(host), new HuntRecorderPage(host), new HuntCalendarPage(), new BossPage(), new CharacterPage(), new SplitPage() };
            string[] names = { "요약", "사냥 기록기", "사냥 캘린더", "보스", "캐릭터", "분배 계산기" };
            var nav = Ui.Row();
            nav.Dock = DockStyle.Top;
            nav.Padding = new Padding(AppTheme.Px(14), AppTheme.Px(10), AppTheme.Px(14), 0);
            _buttons = new Button[names.Length];
            var body = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Back, Padding = new Padding(AppTheme.Px(14)) };
            for (int i = 0; i < _pages.Length; i++)
            {
                int page = i;
                _buttons[i] = Ui.Button(names[i], false, delegate { ShowPage(page); });
                nav.Controls.Add(_buttons[i]);
                _pages[i].Dock = DockStyle.Fill;
                _pages[i].Visible = false;
                body.Controls.Add(_pages[i]);
            }
            Controls.Add(body);
            Controls.Add(nav);

            HuntStore.Changed += OnDataChanged;
            MapleStore.Changed += OnDataChanged;
            _host.HuntSessionsChanged += OnSessionsChanged;
            _tick.Tick += delegate { if (_current >= 0) ((IRefresh)_pages[_current]).Tick(); };
            _tick.Start();
            FormClosed += delegate
            {
                HuntStore.Changed -= OnDataChanged;
                MapleStore.Changed -= OnDataChanged;
                _host.HuntSessionsChanged -= OnSessionsChanged;
                _tick.Dispose();
            };
        }

        public void ShowPage(int page)
        {
            if (page < 0 || page >= _pages.Length) page = 0;
            _current = page;
            for (int i = 0; i < _pages.Length; i++)
            {
                _pages[i].Visible = i == page;
                AppTheme.StyleButton(_buttons[i], i == page);
            }
            ((IRefresh)_pages[page]).RefreshAll();
        }

        private void OnDataChanged()
        {
            // The stores can be saved from another thread's callback; the page is refreshed on
            // this window's thread.
            if (IsDisposed || _current < 0) return;
            if (InvokeRequired) { BeginInvoke((Action)OnDataChanged); return; }
            ((IRefresh)_pages[_current]).RefreshAll();
        }

        private void OnSessionsChanged()
        {
            if (_current >= 0 && _readsSessions[_current]) OnDataChanged();
        }
    }
}
