/*
 * Shows which bosses each character plans to fight in a chosen week, which of them are cleared,
 * and the crystal income that adds up to, and lets the user change all of it. BossPage keeps the
 * viewed week in _week and turns it into a week key and a month key that every clear lookup and
 * edit uses. RefreshAll rebuilds the name list, the overview table and the totals strip, then
 * calls ShowCharacter for the selected name. Check changes and the bulk buttons edit the clear
 * lists MapleStore returns and save at once. BossPlanForm is a modal dialog that rewrites one
 * character's plan and price overrides, which EditPlan saves only on OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Linq;

namespace HuntMultiView
{
    /// <summary>
    /// Implements IRefresh with RefreshAll as the full redraw; Tick does nothing here.
    /// </summary>
    internal sealed class BossPage : Panel, IRefresh
    {
        private readonly Label _period;
        private readonly Label _charHead;
        private readonly StatStrip _total;
        private readonly ListBox _chars;
        private readonly ListView _bosses;
        private readonly ListView _overview;
        /// <summary>
        /// True while lists are being filled from code, so the selection and check handlers don't
        /// treat those changes as user input and write clears back.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Start of the week being viewed; the arrow buttons move it by whole weeks and "이번 주"
        /// resets it to the start of the current week.
        /// </summary>
        private DateTime _week = KoreanTime.WeekStart(KoreanTime.Now);

        public BossPage()
        {
            BackColor = AppTheme.Back;

            FlowLayoutPanel week = Ui.Row();
            week.Dock = DockStyle.Top;
            week.WrapContents = false;
            week.Controls.Add(Ui.Button("◀", false, () => { _week = _week.AddDays(-7); RefreshAll(); }));
            _period = Ui.Figure(string.Empty, 13f, AppTheme.Text);
            _period.Margin = new Padding(AppTheme.Px(8), AppTheme.Px(6), AppTheme.Px(8), 0);
            week.Controls.Add(_period);
            week.Controls.Add(Ui.Button("▶", false, () => { _week = _week.AddDays(7); RefreshAll(); }));
            week.Controls.Add(Ui.Button("이번 주", false, () => { _week = KoreanTime.WeekStart(KoreanTime.Now); RefreshAll(); }));

            _total = new StatStrip { Dock = DockStyle.Top };

            SplitContainer split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Back,
                SplitterWidth = 6,
                FixedPanel = FixedPanel.Panel1
            };
            split.Panel1.BackColor = AppTheme.Back;
            split.Panel2.BackColor = AppTheme.Back;

            _chars = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Surface,
                ForeColor = AppTheme.Text,
                BorderStyle = BorderStyle.None,
                Font = AppTheme.Font(10.5f, FontStyle.Regular),
                IntegralHeight = false,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = AppTheme.Px(34)
            };
            // Draws each name itself: the selected row gets a darker fill, a thin accent bar on
            // its left edge inset 6 pixels top and bottom, and accent-coloured text; text is inset
            // 12 pixels and cut with an ellipsis.
            _chars.DrawItem += (sender, e) =>
            {
                // DrawItem can be raised with index -1 when the list is empty, and there is
                // nothing to draw then.
                if (e.Index < 0) return;
                bool selected = (e.State & DrawItemState.Selected) != 0;
                using (SolidBrush brush = new SolidBrush(selected ? Color.FromArgb(44, 40, 31) : AppTheme.Surface))
                    e.Graphics.FillRectangle(brush, e.Bounds);
                if (selected)
                    using (SolidBrush accent = new SolidBrush(AppTheme.Accent))
                        e.Graphics.FillRectangle(accent, e.Bounds.Left, e.Bounds.Top + 6, 3, e.Bounds.Height - 12);
                TextRenderer.DrawText(e.Graphics, System.Convert.ToString(_chars.Items[e.Index]), _chars.Font,
                    Rectangle.Inflate(e.Bounds, -12, 0),
                    selected ? AppTheme.Accent2 : AppTheme.Text,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            };
            // Skipped during RefreshAll, which sets the index itself and calls ShowCharacter once
            // at its end.
            _chars.SelectedIndexChanged += (a, b) => { if (!_loading) ShowCharacter(); };

            FlowLayoutPanel manage = Ui.Row();
            manage.Dock = DockStyle.Bottom;
            manage.Controls.Add(Ui.Button("캐릭터 직접 추가", false, AddCharacterByHand));

            Label names = Ui.Text("캐릭터", 10f, true, AppTheme.Muted);
            names.Dock = DockStyle.Top;
            names.Padding = new Padding(AppTheme.Px(4), 0, 0, AppTheme.Px(6));
            // Docking is laid out from the last added control back to the first, so the title
            // takes the top, the button row the bottom, and the list fills what is left.
            split.Panel1.Controls.Add(_chars);
            split.Panel1.Controls.Add(manage);
            split.Panel1.Controls.Add(names);

            _charHead = Ui.Text(string.Empty, 11f, true, AppTheme.Text);
            _charHead.Dock = DockStyle.Top;
            _charHead.Padding = new Padding(AppTheme.Px(4), 0, 0, AppTheme.Px(8));

            _bosses = Ui.List();
            _bosses.Dock = DockStyle.Fill;
            _bosses.CheckBoxes = true;
            Ui.Column(_bosses, "클리어", 80, false);
            Ui.Column(_bosses, "보스", 210, false);
            Ui.Column(_bosses, "주기", 70, false);
            Ui.Column(_bosses, "인원", 60, true);
            Ui.Column(_bosses, "결정석", 120, true);
            Ui.Column(_bosses, "내 몫", 120, true);
            _bosses.ItemChecked += BossChecked;
            FlowLayoutPanel bossActions = Ui.Row();
            bossActions.Dock = DockStyle.Bottom;
            bossActions.Controls.Add(Ui.Button("보스 등록 · 편집", true, EditPlan));
            bossActions.Controls.Add(Ui.Button("모두 클리어", false, () => SetAll(true)));
            bossActions.Controls.Add(Ui.Button("클리어 초기화", false, () => SetAll(false)));

            _overview = Ui.List();
            _overview.Dock = DockStyle.Bottom;
            _overview.Height = AppTheme.Px(200);
            Ui.Column(_overview, "캐릭터", 180, false);
            Ui.Column(_overview, "주간 클리어", 110, true);
            Ui.Column(_overview, "주간 보스 수익", 150, true);
            Ui.Column(_overview, "월간 보스 수익", 150, true);

            // Same rule here: _charHead sits at the very top, the overview table at the bottom
            // below the button row, and the boss list fills the middle.
            split.Panel2.Controls.Add(_bosses);
            split.Panel2.Controls.Add(bossActions);
            split.Panel2.Controls.Add(_overview);
            split.Panel2.Controls.Add(_charHead);

            // Added first so it fills the space left by the strips added after it: the week row
            // ends up on top, then a gap, the totals strip and another gap.
            Controls.Add(split);

            Panel gap = new Panel { Dock = DockStyle.Top, Height = AppTheme.Px(12), BackColor = AppTheme.Back };
            Controls.Add(gap);
            Controls.Add(_total);
            Panel gap2 = new Panel { Dock = DockStyle.Top, Height = AppTheme.Px(10), BackColor = AppTheme.Back };
            Controls.Add(gap2);
            Controls.Add(week);

            HandleCreated += (a, b) =>
            {
                // The splitter position can only be set once the control has a size; if the value
                // is out of range the exception is ignored and the default stays.
                try { split.SplitterDistance = AppTheme.Px(220); }
                catch { }
            };
        }

        private string WeekKey { get { return KoreanTime.WeekKey(_week); } }
        /// <summary>
        /// Month of the viewed week: while the week's last day is still after now, the current
        /// moment's month is used; for weeks fully in the past it is the month of the week's first
        /// day, so a past week spanning two months counts toward the month it starts in.
        /// </summary>
        private string MonthKey { get { return KoreanTime.MonthKey(_week.AddDays(6) > KoreanTime.Now ? KoreanTime.Now : _week); } }
        /// <summary>
        /// Null when nothing is selected, which every action below checks first.
        /// </summary>
        private string Selected { get { return _chars.SelectedItem as string; } }

        /// <summary>
        /// Characters with Main set come first, then other stored characters, then names that exist
        /// only as plan keys; each name appears once even if stored twice.
        /// </summary>
        private List<string> Names()
        {
            List<string> names = new List<string>();
            foreach (MapleCharacter c in MapleStore.Data.Characters.OrderByDescending(x => x.Main))
                if (!names.Contains(c.Name)) names.Add(c.Name);
            foreach (string name in MapleStore.Data.Plans.Keys)
                if (!names.Contains(name)) names.Add(name);
            return names;
        }

        public void RefreshAll()
        {
            // Sets _loading so clearing and refilling the list does not run ShowCharacter per
            // change; the previous selection is kept if the name still exists, otherwise the first
            // row is chosen.
            _loading = true;
            string keep = Selected;
            _chars.BeginUpdate();
            _chars.Items.Clear();
            foreach (string name in Names()) _chars.Items.Add(name);
            _chars.EndUpdate();
            if (_chars.Items.Count > 0)
                _chars.SelectedIndex = keep != null && _chars.Items.Contains(keep) ? _chars.Items.IndexOf(keep) : 0;
            _loading = false;

            // Shows the week's first day with the year and its seventh day without it, as
            // yyyy.MM.dd ~ MM.dd.
            _period.Text = _week.ToString("yyyy.MM.dd") + " ~ " + _week.AddDays(6).ToString("MM.dd");

            // Totals over all names: weekly income uses the week key with the flag false, monthly
            // income the month key with the flag true.
            long week = 0, month = 0;
            _overview.BeginUpdate();
            _overview.Items.Clear();
            foreach (string name in Names())
            {
                long w = MapleStore.BossIncome(WeekKey, name, false);
                long mm = MapleStore.BossIncome(MonthKey, name, true);
                week += w;
                month += mm;
                // Counts only stored clear keys that resolve to a weekly boss, so monthly clears
                // and keys missing from the catalog are left out; the figure after the slash is
                // the number of weekly bosses in the plan.
                int cleared = MapleStore.ClearsIfAny(WeekKey, name).Count(k =>
                {
                    BossDef d = BossCatalog.Find(k);
                    return d != null && !d.Monthly;
                });
                ListViewItem item = new ListViewItem(name);
                item.SubItems.Add(cleared + " / " + MapleStore.PlanIfAny(name).Count(p =>
                {
                    BossDef d = BossCatalog.Find(p.Boss);
                    return d != null && !d.Monthly;
                }));
                item.SubItems.Add(HuntFormat.Korean(w));
                item.SubItems.Add(HuntFormat.Korean(mm));
                _overview.Items.Add(item);
            }
            _overview.EndUpdate();

            // Sums the same weekly cleared and planned counts over all characters for the totals
            // strip.
            int totalCleared = 0, totalPlan = 0;
            foreach (string name in Names())
            {
                totalCleared += MapleStore.ClearsIfAny(WeekKey, name).Count(k =>
                {
                    BossDef d = BossCatalog.Find(k);
                    return d != null && !d.Monthly;
                });
                totalPlan += MapleStore.PlanIfAny(name).Count(p =>
                {
                    BossDef d = BossCatalog.Find(p.Boss);
                    return d != null && !d.Monthly;
                });
            }
            _total.Set(
                "이번 주 보스 수익", HuntFormat.Korean(week), AppTheme.Accent2,
                "이번 달 월간 보스", HuntFormat.Korean(month), AppTheme.Accent2,
                "주간 보스 클리어", totalCleared + " / " + totalPlan, AppTheme.Text,
                "캐릭터", Names().Count + "명", AppTheme.Text);

            // Fills the boss list for the selection made above.
            ShowCharacter();
        }

        public void Tick() { }

        private void ShowCharacter()
        {
            string name = Selected;
            // Guards the ItemChecked handler while rows are added with Checked already set, which
            // would otherwise write clears back.
            _loading = true;
            _bosses.BeginUpdate();
            _bosses.Items.Clear();
            if (name == null)
            {
                _charHead.Text = "캐릭터 탭에서 캐릭터를 추가하거나 [캐릭터 직접 추가]를 누르세요.";
                _bosses.EndUpdate();
                _loading = false;
                return;
            }
            List<string> weekly = MapleStore.ClearsIfAny(WeekKey, name);
            List<string> monthly = MapleStore.ClearsIfAny(MonthKey, name);
            int clearedWeekly = 0;
            // Plan entries are shown most expensive first; entries whose boss key is not in the
            // catalog rank as 0 and are then skipped.
            foreach (BossPlanEntry plan in MapleStore.PlanIfAny(name).OrderByDescending(p =>
            {
                BossDef d = BossCatalog.Find(p.Boss);
                return d == null ? 0 : MapleStore.PriceOf(d);
            }))
            {
                BossDef def = BossCatalog.Find(plan.Boss);
                if (def == null) continue;
                // Monthly bosses are looked up in the month's clear list, weekly ones in the
                // week's.
                bool cleared = (def.Monthly ? monthly : weekly).Contains(def.Key);
                if (cleared && !def.Monthly) clearedWeekly++;

                ListViewItem item = new ListViewItem(string.Empty);
                item.SubItems.Add(def.Label);
                item.SubItems.Add(def.Monthly ? "월간" : "주간");
                item.SubItems.Add(plan.Party + "인");
                item.SubItems.Add(HuntFormat.Korean(MapleStore.PriceOf(def)));
                // A party size of 0 or less counts as 1; otherwise the price is split evenly, so a
                // 6-person clear shows one sixth of the crystal price.
                item.SubItems.Add(HuntFormat.Korean(MapleStore.PriceOf(def) / Math.Max(1, plan.Party)));
                item.Checked = cleared;
                // The BossDef on Tag is how BossChecked finds which boss a toggled row means.
                item.Tag = def;
                _bosses.Items.Add(item);
            }
            _bosses.EndUpdate();
            int weeklyTotal = MapleStore.PlanIfAny(name).Count(p =>
            {
                BossDef d = BossCatalog.Find(p.Boss);
                return d != null && !d.Monthly;
            });
            // The warning appears once more than WeeklyLimitPerCharacter weekly bosses are planned,
            // the per-character sale limit the message states.
            string warn = weeklyTotal > BossCatalog.WeeklyLimitPerCharacter
                ? "     주간 결정석은 캐릭터당 " + BossCatalog.WeeklyLimitPerCharacter + "개까지 팔 수 있습니다"
                : string.Empty;
            _charHead.Text = name + "     주간 " + clearedWeekly + " / " + weeklyTotal +
                "     이번 주 " + HuntFormat.Meso(MapleStore.BossIncome(WeekKey, name, false)) + warn;
            _loading = false;
        }

        private void BossChecked(object sender, ItemCheckedEventArgs e)
        {
            // Ignores toggles made while the list is being filled, and rows without a boss.
            if (_loading || Selected == null) return;
            BossDef def = e.Item.Tag as BossDef;
            if (def == null) return;
            // Edits the stored clear list for the period that fits the boss, the month's list for
            // monthly bosses; removing first and adding back only when checked keeps a key from
            // being listed twice.
            List<string> clears = MapleStore.ClearsFor(def.Monthly ? MonthKey : WeekKey, Selected);
            clears.Remove(def.Key);
            if (e.Item.Checked) clears.Add(def.Key);
            MapleStore.Save();
        }

        /// <summary>
        /// Marks or unmarks every boss in the selected character's plan, each in its own week or
        /// month list, with the same remove-then-add step so nothing is duplicated.
        /// </summary>
        private void SetAll(bool cleared)
        {
            string name = Selected;
            if (name == null) return;
            List<string> weekly = MapleStore.ClearsFor(WeekKey, name);
            List<string> monthly = MapleStore.ClearsFor(MonthKey, name);
            foreach (BossPlanEntry plan in MapleStore.Plan(name))
            {
                BossDef def = BossCatalog.Find(plan.Boss);
                if (def == null) continue;
                List<string> target = def.Monthly ? monthly : weekly;
                target.Remove(def.Key);
                if (cleared) target.Add(def.Key);
            }
            MapleStore.Save();
        }

        private void AddCharacterByHand()
        {
            string name = TextPrompt.Show(FindForm(), "캐릭터 직접 추가", "캐릭터 이름 (넥슨 API 없이 보스만 기록)", string.Empty);
            // A blank or empty answer adds nothing; otherwise the trimmed name is passed to Plan
            // and the store is saved.
            if (string.IsNullOrWhiteSpace(name)) return;
            MapleStore.Plan(name.Trim());
            MapleStore.Save();
        }

        private void EditPlan()
        {
            string name = Selected;
            // With no character selected, editing falls back to adding one by hand.
            if (name == null) { AddCharacterByHand(); return; }
            using (BossPlanForm form = new BossPlanForm(name))
            {
                // Keeps the dialog above the page's form when that form is pinned on top.
                form.TopMost = FindForm() != null && FindForm().TopMost;
                // Only an OK result saves; Accept has already written the plan and price changes
                // into MapleStore.Data.
                if (form.ShowDialog(FindForm()) == DialogResult.OK) MapleStore.Save();
            }
        }
    }

    // 보스를 체크하고 파티 인원을 고르는 창.
    internal sealed class BossPlanForm : Form
    {
        /// <summary>
        /// Name whose plan is rewritten on save.
        /// </summary>
        private readonly string _character;
        /// <summary>
        /// Columns by index: 0 register checkbox, 1 boss label, 2 party combo, 3 price text; Accept
        /// reads cells by these indices.
        /// </summary>
        private readonly DataGridView _grid;

        public BossPlanForm(string character)
        {
            _character = character;
            Text = character + " · 보스 등록";
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(AppTheme.Px(640), AppTheme.Px(640));
            AppTheme.StyleForm(this);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                BackgroundColor = AppTheme.Surface,
                BorderStyle = BorderStyle.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EnableHeadersVisualStyles = false,
                GridColor = AppTheme.Border
            };
            _grid.DefaultCellStyle.BackColor = AppTheme.Surface;
            _grid.DefaultCellStyle.ForeColor = AppTheme.Text;
            _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(48, 43, 32);
            _grid.DefaultCellStyle.SelectionForeColor = AppTheme.Accent2;
            _grid.RowTemplate.Height = AppTheme.Px(30);
            _grid.ColumnHeadersHeight = AppTheme.Px(32);
            _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = AppTheme.Surface2;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = AppTheme.Muted;
            _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "등록", FillWeight = 14 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "보스", ReadOnly = true, FillWeight = 46 });
            DataGridViewComboBoxColumn party = new DataGridViewComboBoxColumn { HeaderText = "인원", FillWeight = 16, FlatStyle = FlatStyle.Flat };
            // Party sizes offered are 1 to 6, held as strings so they match the string values each
            // row is given.
            for (int i = 1; i <= 6; i++) party.Items.Add(i.ToString());
            _grid.Columns.Add(party);
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "결정석 가격 (메소)", FillWeight = 30 });

            List<BossPlanEntry> existing = MapleStore.Plan(character);
            // Weekly bosses are listed before monthly ones, each group by catalog price from
            // highest; bosses already in the plan start checked with the saved party, others
            // unchecked with party 1, and the price column shows the effective price with thousand
            // separators.
            foreach (BossDef def in BossCatalog.All.OrderBy(x => x.Monthly).ThenByDescending(x => x.Price))
            {
                BossPlanEntry entry = existing.FirstOrDefault(p => p.Boss == def.Key);
                int row = _grid.Rows.Add(entry != null, def.Label + (def.Monthly ? " (월간)" : string.Empty),
                    (entry != null ? entry.Party : 1).ToString(), MapleStore.PriceOf(def).ToString("#,0"));
                // Tag links the row back to its BossDef for Accept.
                _grid.Rows[row].Tag = def;
            }
            _grid.CurrentCellDirtyStateChanged += (a, b) =>
            {
                // Commits checkbox and combo edits as soon as they change instead of when the cell
                // loses focus.
                if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // Suppresses the grid's error dialog, for example when a stored party size is not
            // among the combo's items.
            _grid.DataError += (s, a) => { a.ThrowException = false; };

            Label hint = Ui.Text("잡는 보스와 난이도를 체크하고 파티 인원을 고르세요. 가격은 패치 때 바뀌면 직접 고칠 수 있습니다. 주간 결정석은 캐릭터당 " + BossCatalog.WeeklyLimitPerCharacter + "개까지 팔 수 있습니다.", 9f, false, AppTheme.Muted);
            hint.Dock = DockStyle.Top;
            hint.AutoSize = false;
            hint.Height = AppTheme.Px(44);
            hint.Padding = new Padding(8, 4, 8, 0);

            FlowLayoutPanel buttons = Ui.Row();
            buttons.Dock = DockStyle.Bottom;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            Button ok = Ui.Button("저장", true, Accept);
            Button cancel = Ui.Button("취소", false, () => DialogResult = DialogResult.Cancel);
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);

            Controls.Add(_grid);
            Controls.Add(buttons);
            Controls.Add(hint);
            // Escape and the cancel button close with Cancel, so Accept never runs and EditPlan
            // saves nothing.
            CancelButton = cancel;
        }

        private void Accept()
        {
            // Ends any edit still open so the cell values read below are current.
            _grid.EndEdit();
            List<BossPlanEntry> result = new List<BossPlanEntry>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                BossDef def = row.Tag as BossDef;
                if (def == null) continue;
                long price;
                // Commas are stripped so text typed with thousand separators reaches ParseMoney as
                // digits only; a valid positive price that differs from the catalog default is
                // stored as an override, and a price equal to the default removes the override.
                string raw = System.Convert.ToString(row.Cells[3].Value ?? string.Empty).Replace(",", string.Empty).Trim();
                if (HuntReader.ParseMoney(raw, out price) && price > 0 && price != def.Price)
                    MapleStore.Data.PriceOverrides[def.Key] = price;
                else if (price == def.Price)
                    MapleStore.Data.PriceOverrides.Remove(def.Key);

                // Price changes above apply to every row, checked or not; only checked rows go
                // into the plan.
                if (!(row.Cells[0].Value is bool) || !(bool)row.Cells[0].Value) continue;
                int party;
                // Unparsable party text leaves 0, which the clamp turns into 1; values above 6
                // become 6.
                int.TryParse(System.Convert.ToString(row.Cells[2].Value), out party);
                result.Add(new BossPlanEntry { Boss = def.Key, Party = Math.Max(1, Math.Min(6, party)) });
            }
            // Replaces the character's whole plan, so unchecked bosses drop out of it.
            MapleStore.Data.Plans[_character] = result;
            // Setting DialogResult closes the modal dialog and returns OK to EditPlan.
            DialogResult = DialogResult.OK;
        }
    }
}
