/*
 * Builds the hunt-recording screen: a wrapping options row, a help line and a two-by-two grid of
 * four slot cards, each card given the host form and its own index. Every option except the
 * screenshot toggle writes straight into HuntStore.Data.Settings and then calls HuntStore.Save, so
 * a change is stored the moment it is made. RefreshAll reloads each card's names and then calls
 * Tick, which asks every card to update its view.
 */
using System.Windows.Forms;

namespace HuntMultiView
{
    /// <summary>
    /// 사냥 화면 네 칸.
    /// </summary>
    internal sealed class HuntRecorderPage : Panel, IRefresh
    {
        /// <summary>
        /// Always exactly four cards; index i is also the number passed to the card's constructor.
        /// </summary>
        private readonly HuntSlotCard[] _cards = new HuntSlotCard[4];

        public HuntRecorderPage(MultiViewForm host)
        {
            BackColor = AppTheme.Back;
            var settings = HuntStore.Data.Settings;
            var options = Ui.Row();
            options.Dock = DockStyle.Top;
            options.WrapContents = true;
            options.Padding = new Padding(0, 0, 0, AppTheme.Px(6));
            var liveExp = Ui.Check("실시간 경험치 읽기", settings.LiveExp);
            var liveEvery = Ui.Number(5, 120, settings.LiveExpSeconds, 56);
            var idle = Ui.Number(5, 300, settings.IdleSeconds, 56);
            var saveShots = Ui.Check("읽은 화면 저장", HuntDiagnostics.Enabled);
            liveExp.CheckedChanged += delegate { settings.LiveExp = liveExp.Checked; HuntStore.Save(); };
            liveEvery.ValueChanged += delegate { settings.LiveExpSeconds = (int)liveEvery.Value; HuntStore.Save(); };
            idle.ValueChanged += delegate { settings.IdleSeconds = (int)idle.Value; HuntStore.Save(); };
            // This toggle only flips HuntDiagnostics.Enabled and never calls HuntStore.Save,
            // unlike the three handlers above.
            saveShots.CheckedChanged += delegate { HuntDiagnostics.Enabled = saveShots.Checked; };
            options.Controls.Add(liveExp);
            options.Controls.Add(liveEvery);
            options.Controls.Add(Ui.Text("초마다", 9f, false, AppTheme.Muted));
            options.Controls.Add(Ui.Text("      쉬는 중으로 볼 시간", 9f, false, AppTheme.Muted));
            options.Controls.Add(idle);
            options.Controls.Add(Ui.Text("초", 9f, false, AppTheme.Muted));
            options.Controls.Add(Ui.Text("     ", 9f, false, AppTheme.Muted));
            options.Controls.Add(saveShots);
            options.Controls.Add(Ui.Button("저장 폴더 열기", false, delegate
            {
                // Any failure to start Explorer is caught and ignored, so the button then does
                // nothing.
                try { System.Diagnostics.Process.Start("explorer.exe", HuntDiagnostics.Folder); }
                catch { }
            }));
            options.Controls.Add(Ui.Button("익힌 숫자 지우기", false, delegate
            {
                // GlyphBook.Forget runs only when the user answers Yes.
                if (MessageBox.Show(this, "판독기가 익힌 숫자 모양을 모두 지울까요? 다음 판독부터 다시 익힙니다.",
                        "HuntMultiView", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    GlyphBook.Forget();
            }));
            var help = Ui.Text("게임에서 인벤토리의 기타 탭을 열고 화면 맨 아래 경험치가 보이게 둔 뒤 [사냥 시작]과 [사냥 종료]를 누르세요."
                + " 읽는 순간 그 화면 위에 게임 창이 실제 크기로 잠깐 나타났다 사라집니다.", 9f, false, AppTheme.Faint);
            help.Dock = DockStyle.Top;
            help.AutoSize = false;
            help.Height = AppTheme.Px(30);

            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = AppTheme.Back
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            for (int i = 0; i < 4; i++)
            {
                _cards[i] = new HuntSlotCard(host, i) { Dock = DockStyle.Fill };
                // Column is i % 2 and row is i / 2, so card 2 lands in column 0 of row 1.
                grid.Controls.Add(_cards[i], i % 2, i / 2);
            }
            // Docked controls added later claim their edge first, so options takes the very top,
            // help sits below it, and the grid fills what is left.
            Controls.Add(grid);
            Controls.Add(help);
            Controls.Add(options);
        }

        public void RefreshAll()
        {
            foreach (var card in _cards) card.RefreshNames();
            // Names are refreshed before the views are updated.
            Tick();
        }

        public void Tick()
        {
            foreach (var card in _cards) card.UpdateView();
        }
    }
}
