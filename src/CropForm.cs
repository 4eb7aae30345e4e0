/*
 * Dialog for typing a crop rectangle in source pixels. The spinners start from the current
 * rectangle clamped into the source bounds, and the Whole Area button fills in the full source.
 * Apply shrinks the width and height to what fits from the chosen origin and returns the result in
 * SelectedRegion with OK. Cancel or Esc leaves SelectedRegion empty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HuntMultiView
{
    internal sealed class CropForm : Form
    {
        /// <summary>
        /// Bounds used both for the spinner ranges and for the final clip in ApplyAndClose.
        /// </summary>
        private readonly Size _sourceSize;
        private readonly NumericUpDown _x = new NumericUpDown();
        private readonly NumericUpDown _y = new NumericUpDown();
        private readonly NumericUpDown _w = new NumericUpDown();
        private readonly NumericUpDown _h = new NumericUpDown();

        public CropForm(Rectangle current, Size sourceSize)
        {
            _sourceSize = sourceSize;
            Text = "복제 화면 크롭";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ClientSize = new Size(360, 250);
            MaximizeBox = false;
            MinimizeBox = false;
            AppTheme.StyleForm(this);

            var header = new Label { Text = "SOURCE CROP", Dock = DockStyle.Top, Height = 38,
                Padding = new Padding(14, 10, 0, 0), Font = AppTheme.Font(10, FontStyle.Bold),
                ForeColor = AppTheme.Accent };
            var grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Top;
            grid.Padding = new Padding(14, 6, 14, 8);
            grid.RowCount = 4;
            grid.ColumnCount = 2;
            grid.Height = 170;
            grid.BackColor = AppTheme.Surface;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));

            // X and Y stop one pixel short of the edge so that at least one column and row remain.
            // Math.Max(0, ...) keeps the range valid for an empty source.
            SetupNumeric(_x, current.X, 0, Math.Max(0, sourceSize.Width - 1));
            SetupNumeric(_y, current.Y, 0, Math.Max(0, sourceSize.Height - 1));
            // Width and height start at 1, so a zero-size crop can't be typed.
            SetupNumeric(_w, current.Width, 1, sourceSize.Width);
            SetupNumeric(_h, current.Height, 1, sourceSize.Height);

            AddRow(grid, 0, "X", _x);
            AddRow(grid, 1, "Y", _y);
            AddRow(grid, 2, "너비", _w);
            AddRow(grid, 3, "높이", _h);

            var panel = new FlowLayoutPanel();
            panel.Dock = DockStyle.Bottom;
            panel.Height = 54;
            panel.Padding = new Padding(8);
            panel.FlowDirection = FlowDirection.RightToLeft;
            panel.BackColor = AppTheme.Surface2;

            var ok = new Button();
            ok.Text = "적용";
            ok.Width = 84;
            AppTheme.StyleButton(ok, true);
            var cancel = new Button();
            cancel.Text = "취소";
            cancel.Width = 84;
            cancel.DialogResult = DialogResult.Cancel;
            AppTheme.StyleButton(cancel, false);
            var whole = new Button();
            whole.Text = "전체 영역";
            whole.Width = 92;
            AppTheme.StyleButton(whole, false);
            // Sets the full source through the spinner maxima set above, which stay at least 1 for
            // an empty source.
            whole.Click += delegate {
                _x.Value = 0;
                _y.Value = 0;
                _w.Value = _w.Maximum;
                _h.Value = _h.Maximum;
            };
            ok.Click += delegate { ApplyAndClose(); };
            // With right-to-left flow, the buttons read Whole Area, Cancel, Apply from left to
            // right.
            panel.Controls.Add(ok);
            panel.Controls.Add(cancel);
            panel.Controls.Add(whole);

            Controls.Add(grid);
            Controls.Add(panel);
            Controls.Add(header);
            // Enter applies and Esc cancels.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public Rectangle SelectedRegion { get; private set; }

        private static void SetupNumeric(NumericUpDown n, int value, int min, int max)
        {
            n.Minimum = min;
            // Keeps Maximum at least Minimum; for example, a source width of 0 gives a width range
            // of 1..1.
            n.Maximum = Math.Max(min, max);
            // The value is clamped before assignment because NumericUpDown rejects values outside
            // its range.
            n.Value = Math.Max(min, Math.Min(value, max));
            n.Dock = DockStyle.Fill;
            n.BackColor = AppTheme.Surface3; n.ForeColor = AppTheme.Text;
            n.BorderStyle = BorderStyle.FixedSingle;
        }

        private static void AddRow(TableLayoutPanel grid, int row, string label, Control c)
        {
            var l = new Label();
            l.Text = label;
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.Dock = DockStyle.Fill;
            l.ForeColor = AppTheme.Muted;
            grid.Controls.Add(l, 0, row);
            grid.Controls.Add(c, 1, row);
        }

        private void ApplyAndClose()
        {
            int x = (int)_x.Value;
            int y = (int)_y.Value;
            int w = (int)_w.Value;
            int h = (int)_h.Value;
            // X and width are checked independently by their spinners, so the width is cut here to
            // fit. Example: source width 1920, X 1800 and width 400 give width 120. The lower
            // bound keeps at least 1 pixel.
            w = Math.Max(1, Math.Min(w, _sourceSize.Width - x));
            h = Math.Max(1, Math.Min(h, _sourceSize.Height - y));
            // The result always starts inside the source and has a width and height of at least 1.
            SelectedRegion = new Rectangle(x, y, w, h);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
