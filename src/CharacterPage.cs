/*
 * Keeps the Open API key and the characters it fills: a key row, a row to add a character by name,
 * the character list with refresh, remove and main-character actions, and the selected
 * character's daily EXP history. Every call to the Open API runs on the thread pool and comes
 * back through BeginInvoke; while one runs, the action buttons are disabled and the status line
 * says what is happening or shows NexonApi's message when it fails. Changes are written through
 * MapleStore, so the boss planner and the summary list the same characters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace HuntMultiView
{
    internal sealed class CharacterPage : Panel, IRefresh
    {
        private readonly TextBox _key;
        private readonly TextBox _name;
        private readonly Label _status;
        private readonly ListView _list;
        private readonly ListView _history;
        private readonly NumericUpDown _days;
        private readonly List<Button> _actions = new List<Button>();
        /// <summary>
        /// True while RefreshAll refills the list, so reselecting the same character keeps its
        /// history on screen.
        /// </summary>
        private bool _loading;

        public CharacterPage()
        {
            BackColor = AppTheme.Back;

            FlowLayoutPanel keyRow = Ui.Row();
            keyRow.Dock = DockStyle.Top;
            keyRow.Controls.Add(Ui.Text("Open API 키", 9.5f, true, AppTheme.Muted));
            _key = Ui.Input(420);
            keyRow.Controls.Add(_key);
            keyRow.Controls.Add(Ui.Button("키 저장", true, delegate
            {
                MapleStore.Data.ApiKey = _key.Text.Trim();
                MapleStore.Save();
                _status.Text = "API 키를 저장했습니다.";
            }));

            FlowLayoutPanel addRow = Ui.Row();
            addRow.Dock = DockStyle.Top;
            addRow.Controls.Add(Ui.Text("캐릭터 이름", 9.5f, true, AppTheme.Muted));
            _name = Ui.Input(220);
            _name.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; AddCharacter(); } };
            addRow.Controls.Add(_name);
            addRow.Controls.Add(Action("캐릭터 추가", true, AddCharacter));
            addRow.Controls.Add(Action("모두 갱신", false, delegate { RefreshCharacters(MapleStore.Data.Characters.ToList()); }));

            _status = Ui.Text(string.Empty, 9f, false, AppTheme.Faint);
            _status.Dock = DockStyle.Top;
            _status.AutoSize = false;
            _status.Height = AppTheme.Px(26);

            _list = Ui.List();
            _list.Dock = DockStyle.Fill;
            Ui.Column(_list, "캐릭터", 150, false);
            Ui.Column(_list, "월드", 90, false);
            Ui.Column(_list, "직업", 120, false);
            Ui.Column(_list, "레벨", 60, true);
            Ui.Column(_list, "경험치", 80, true);
            Ui.Column(_list, "전투력", 120, true);
            Ui.Column(_list, "길드", 110, false);
            Ui.Column(_list, "갱신", 130, false);
            _list.SelectedIndexChanged += delegate { if (!_loading) _history.Items.Clear(); };

            FlowLayoutPanel listActions = Ui.Row();
            listActions.Dock = DockStyle.Bottom;
            listActions.Controls.Add(Action("선택 갱신", false, delegate { MapleCharacter c = Selected; if (c != null) RefreshCharacters(new List<MapleCharacter> { c }); }));
            listActions.Controls.Add(Action("본캐로 지정", false, MarkMain));
            listActions.Controls.Add(Action("삭제", false, RemoveSelected));
            listActions.Controls.Add(Ui.Text("   기록", 9.5f, true, AppTheme.Muted));
            _days = Ui.Number(1, 30, 7, 56);
            listActions.Controls.Add(_days);
            listActions.Controls.Add(Ui.Text("일", 9f, false, AppTheme.Muted));
            listActions.Controls.Add(Action("경험치 기록 보기", false, ShowHistory));

            _history = Ui.List();
            _history.Dock = DockStyle.Bottom;
            _history.Height = AppTheme.Px(220);
            Ui.Column(_history, "날짜", 120, false);
            Ui.Column(_history, "레벨", 70, true);
            Ui.Column(_history, "경험치", 100, true);

            // Docked controls are laid out from the last added back to the first: the key row on
            // top, then the add row and the status line; the history at the bottom under the list
            // actions, and the character list filling the middle.
            Controls.Add(_list);
            Controls.Add(listActions);
            Controls.Add(_history);
            Controls.Add(_status);
            Controls.Add(addRow);
            Controls.Add(keyRow);
        }

        private Button Action(string text, bool primary, Action onClick)
        {
            Button b = Ui.Button(text, primary, onClick);
            _actions.Add(b);
            return b;
        }

        private MapleCharacter Selected
        {
            get { return _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as MapleCharacter : null; }
        }

        public void RefreshAll()
        {
            if (!_key.Focused) _key.Text = MapleStore.Data.ApiKey;
            MapleCharacter selected = Selected;
            _loading = true;
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (MapleCharacter c in MapleStore.Data.Characters.OrderByDescending(x => x.Main))
            {
                var item = new ListViewItem((c.Main ? "★ " : string.Empty) + c.Name) { Tag = c };
                item.SubItems.Add(c.World);
                item.SubItems.Add(c.Class);
                item.SubItems.Add(c.Level > 0 ? c.Level.ToString() : string.Empty);
                item.SubItems.Add(string.IsNullOrEmpty(c.ExpRate) ? string.Empty : c.ExpRate + "%");
                long power;
                item.SubItems.Add(long.TryParse(c.CombatPower, out power) ? HuntFormat.Korean(power) : c.CombatPower);
                item.SubItems.Add(c.Guild);
                item.SubItems.Add(c.UpdatedAt);
                _list.Items.Add(item);
                if (c == selected) item.Selected = true;
            }
            _list.EndUpdate();
            _loading = false;
        }

        public void Tick() { }

        /// <summary>
        /// Runs work on the thread pool with the actions disabled, then hands its result or the
        /// NexonException message back on the UI thread.
        /// </summary>
        private void Run<T>(string busyText, Func<T> work, Action<T> done)
        {
            foreach (Button b in _actions) b.Enabled = false;
            _status.ForeColor = AppTheme.Faint;
            _status.Text = busyText;
            ThreadPool.QueueUserWorkItem(delegate
            {
                T result = default(T);
                string error = null;
                try { result = work(); }
                catch (NexonException ex) { error = ex.Message; }
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        foreach (Button b in _actions) b.Enabled = true;
                        _status.ForeColor = error == null ? AppTheme.Faint : AppTheme.Danger;
                        _status.Text = error ?? string.Empty;
                        if (error == null) done(result);
                    });
                }
                catch (InvalidOperationException) { }
            });
        }

        private void AddCharacter()
        {
            string name = _name.Text.Trim();
            if (name.Length == 0) return;
            string key = MapleStore.Data.ApiKey;
            var c = new MapleCharacter { Name = name };
            Run("캐릭터를 찾는 중…", delegate { NexonApi.Refresh(key, c); return c; }, delegate(MapleCharacter added)
            {
                // The same character added twice (by another spelling of its name) replaces the
                // entry it already has.
                MapleStore.Data.Characters.RemoveAll(x => x.Ocid == added.Ocid);
                MapleStore.Data.Characters.Add(added);
                MapleStore.Save();
                _name.Clear();
                _status.Text = added.Name + " 캐릭터를 추가했습니다.";
            });
        }

        private void RefreshCharacters(List<MapleCharacter> characters)
        {
            if (characters.Count == 0) return;
            string key = MapleStore.Data.ApiKey;
            Run("캐릭터 정보를 갱신하는 중…", delegate
            {
                // One failing character does not stop the others; the last message is reported.
                string failure = null;
                foreach (MapleCharacter c in characters)
                {
                    try { NexonApi.Refresh(key, c); }
                    catch (NexonException ex) { failure = c.Name + ": " + ex.Message; }
                }
                return failure;
            }, delegate(string failure)
            {
                MapleStore.Save();
                if (failure != null) { _status.ForeColor = AppTheme.Danger; _status.Text = failure; }
                else _status.Text = "갱신했습니다.";
            });
        }

        private void MarkMain()
        {
            MapleCharacter c = Selected;
            if (c == null) return;
            bool main = !c.Main;
            foreach (MapleCharacter other in MapleStore.Data.Characters) other.Main = false;
            c.Main = main;
            MapleStore.Save();
        }

        private void RemoveSelected()
        {
            MapleCharacter c = Selected;
            if (c == null) return;
            if (MessageBox.Show(this, c.Name + " 캐릭터를 목록에서 뺄까요?", "캐릭터 삭제",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            MapleStore.Data.Characters.Remove(c);
            MapleStore.Save();
        }

        private void ShowHistory()
        {
            MapleCharacter c = Selected;
            if (c == null) { _status.Text = "기록을 볼 캐릭터를 고르세요."; return; }
            string key = MapleStore.Data.ApiKey;
            int days = (int)_days.Value;
            Run("경험치 기록을 불러오는 중…", delegate { return NexonApi.ExpHistory(key, c, days); }, delegate(List<ExpPoint> points)
            {
                _history.BeginUpdate();
                _history.Items.Clear();
                // Newest first; days the API could not answer are simply missing.
                for (int i = points.Count - 1; i >= 0; i--)
                {
                    var item = new ListViewItem(points[i].Date);
                    item.SubItems.Add(points[i].Level.ToString());
                    item.SubItems.Add(points[i].Rate.ToString("0.000") + "%");
                    _history.Items.Add(item);
                }
                _history.EndUpdate();
                _status.Text = c.Name + " · " + points.Count + "일 기록";
            });
        }
    }
}
