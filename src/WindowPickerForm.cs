/*
 * Dialog that lists the windows returned by WindowEnumerator so the user can choose a source. The
 * list fills when the dialog is shown and again on Refresh. A double-click, the Connect button or
 * Enter all go through AcceptSelection, which stores the row's WindowInfo in Selected and closes
 * with OK. Cancel or Esc closes with Selected still null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HuntMultiView
{
    internal sealed class WindowPickerForm : Form
    {
        /// <summary>
        /// Handle passed to WindowEnumerator.GetWindows on every load.
        /// </summary>
        private readonly IntPtr _exclude;
        private readonly ListView _list = new ListView();
        private readonly Button _ok = new Button();
        private readonly Button _refresh = new Button();

        public WindowPickerForm(IntPtr exclude)
        {
            _exclude = exclude;
            Text = "창 연결";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(820, 500);
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;

            AppTheme.StyleForm(this);
            var header = new Label { Text = "SOURCE WINDOW", Dock = DockStyle.Top, Height = 40,
                Padding = new Padding(12, 12, 0, 0), Font = AppTheme.Font(10, FontStyle.Bold), ForeColor = AppTheme.Accent };
            _list.View = View.Details;
            _list.FullRowSelect = true;
            // Keeps the chosen row highlighted while the buttons have focus.
            _list.HideSelection = false;
            _list.Dock = DockStyle.Fill;
            _list.BackColor = AppTheme.Surface; _list.ForeColor = AppTheme.Text;
            _list.BorderStyle = BorderStyle.None; _list.Font = AppTheme.Font(9f, FontStyle.Regular);
            _list.Columns.Add("창 제목", 410);
            _list.Columns.Add("프로세스", 145);
            _list.Columns.Add("PID", 70);
            _list.Columns.Add("클래스", 150);
            _list.DoubleClick += delegate { AcceptSelection(); };

            var panel = new FlowLayoutPanel();
            panel.Dock = DockStyle.Bottom;
            panel.Height = 54;
            panel.FlowDirection = FlowDirection.RightToLeft;
            panel.Padding = new Padding(8);
            panel.BackColor = AppTheme.Surface2;

            _ok.Text = "연결";
            _ok.Width = 96;
            AppTheme.StyleButton(_ok, true);
            _ok.Click += delegate { AcceptSelection(); };
            _refresh.Text = "새로고침";
            _refresh.Width = 96;
            AppTheme.StyleButton(_refresh, false);
            _refresh.Click += delegate { LoadWindows(); };
            var cancel = new Button();
            cancel.Text = "취소";
            cancel.Width = 96;
            cancel.DialogResult = DialogResult.Cancel;
            AppTheme.StyleButton(cancel, false);

            // With right-to-left flow, the first control added sits rightmost, so the buttons read
            // Refresh, Cancel, Connect from left to right.
            panel.Controls.Add(_ok);
            panel.Controls.Add(cancel);
            panel.Controls.Add(_refresh);
            Controls.Add(_list);
            Controls.Add(panel);
            Controls.Add(header);
            // Enter goes through the same path as the Connect button.
            AcceptButton = _ok;
            CancelButton = cancel;

            Shown += delegate { LoadWindows(); };
        }

        public WindowInfo Selected { get; private set; }

        private void LoadWindows()
        {
            // BeginUpdate and EndUpdate suppress repaints during the refill. Clear also drops any
            // earlier selection.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var window in WindowEnumerator.GetWindows(_exclude))
            {
                var item = new ListViewItem(window.Title);
                item.SubItems.Add(window.ProcessName);
                item.SubItems.Add(window.ProcessId.ToString());
                item.SubItems.Add(window.ClassName);
                // The Tag carries the WindowInfo so that AcceptSelection can recover it.
                item.Tag = window;
                _list.Items.Add(item);
            }
            _list.EndUpdate();
        }

        private void AcceptSelection()
        {
            // With no row selected, the dialog stays open.
            if (_list.SelectedItems.Count == 0) return;
            // A Tag that is not a WindowInfo leaves the dialog open.
            Selected = _list.SelectedItems[0].Tag as WindowInfo;
            if (Selected == null) return;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
