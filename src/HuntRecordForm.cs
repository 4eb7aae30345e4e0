/*
 * Modal dialog that shows one HuntRecord as text fields. When Save is pressed it validates them
 * and writes the parsed values back into that same record before closing with OK. Nothing is
 * stored here; the caller adds or saves the record after OK, and a cancel or failed validation
 * leaves it unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace HuntMultiView
{
    sealed class HuntRecordForm : Form
    {
        readonly HuntRecord _r;
        readonly TextBox _date, _name, _meso, _frag, _exp, _minutes, _note;
        readonly Label _error;

        public HuntRecordForm(HuntRecord r, bool isNew)
        {
            _r = r;
            Text = isNew ? "사냥 기록 추가" : "사냥 기록 수정";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new System.Drawing.Size(AppTheme.Px(420), AppTheme.Px(560));
            AppTheme.StyleForm(this);

            var body = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                Padding = new Padding(AppTheme.Px(16)),
                WrapContents = false
            };
            // Adds a label and then its input to the top-down panel, so the order of the calls
            // below is the order on screen.
            Func<string, string, TextBox> field = (label, value) =>
            {
                body.Controls.Add(Ui.Text(label, 9f, true, AppTheme.Text));
                var box = Ui.Input(360);
                box.Text = value;
                body.Controls.Add(box);
                return box;
            };
            _date = field("날짜 (yyyy-MM-dd)", r.Date);
            _name = field("캐릭터", r.Character ?? string.Empty);
            _meso = field("메소 (예: 2억 3000만)", HuntFormat.Korean(r.Meso));
            _frag = field("솔 에르다 조각", r.Fragments.ToString());
            // Stored thousandths of a percent are shown with three decimals in invariant form, so
            // 1234 becomes 1.234.
            _exp = field("경험치 (%)", r.ExpPercentMilli.HasValue ? (r.ExpPercentMilli.Value / 1000.0).ToString("0.000", CultureInfo.InvariantCulture) : string.Empty);
            // Seconds become whole minutes by integer division, so 150 seconds shows as 2.
            _minutes = field("사냥 시간 (분)", ((r.ActiveSeconds > 0 ? r.ActiveSeconds : r.DurationSeconds) / 60).ToString());
            _note = field("메모", r.Note ?? string.Empty);
            _error = Ui.Text(string.Empty, 9f, false, AppTheme.Danger);
            body.Controls.Add(_error);

            var buttons = Ui.Row();
            var save = Ui.Button("저장", true, Accept);
            var cancel = Ui.Button("취소", false, () => DialogResult = DialogResult.Cancel);
            buttons.Controls.Add(save);
            buttons.Controls.Add(cancel);
            body.Controls.Add(buttons);

            Controls.Add(body);
            // Enter presses Save and Esc presses Cancel.
            AcceptButton = save;
            CancelButton = cancel;
        }

        /// <summary>
        /// Checks the fields in order and stops at the first bad one with a message in _error,
        /// keeping the dialog open; the record is written only after every check passes. Blank
        /// meso, fragment and minute fields count as 0, and a blank experience field means no
        /// value.
        /// </summary>
        void Accept()
        {
            long meso = 0, fragments = 0;
            double pct = 0;
            int minutes = 0;

            if (KoreanTime.ParseDate(_date.Text.Trim()) == DateTime.MinValue)
            { _error.Text = "날짜를 2026-12-08 처럼 입력해 주세요."; return; }
            // Commas are stripped before parsing meso and fragments, and a percent sign before
            // parsing experience, which is read with a dot as the decimal point.
            if (_meso.Text.Trim().Length > 0 && !HuntReader.ParseMoney(_meso.Text.Replace(",", string.Empty), out meso))
            { _error.Text = "메소 형식을 확인해 주세요."; return; }
            if (_frag.Text.Trim().Length > 0 && !long.TryParse(_frag.Text.Trim().Replace(",", string.Empty), out fragments))
            { _error.Text = "조각 개수를 확인해 주세요."; return; }
            string exp = _exp.Text.Trim().Replace("%", string.Empty);
            if (exp.Length > 0 && !double.TryParse(exp, NumberStyles.Float, CultureInfo.InvariantCulture, out pct)) { _error.Text = "경험치를 확인해 주세요."; return; }
            if (_minutes.Text.Trim().Length > 0 && !int.TryParse(_minutes.Text.Trim(), out minutes))
            { _error.Text = "사냥 시간을 분으로 입력해 주세요."; return; }

            _r.Date = _date.Text.Trim();
            _r.Character = _name.Text.Trim();
            _r.Meso = meso;
            _r.Fragments = fragments;
            // The percent is stored as thousandths rounded by Math.Round, so 2.5 becomes 2500.
            _r.ExpPercentMilli = exp.Length > 0 ? (int?)Math.Round(pct * 1000) : null;
            // An unchanged minute count keeps the seconds it was shown from, so 150 stays 150.
            int shown = _r.ActiveSeconds > 0 ? _r.ActiveSeconds : _r.DurationSeconds;
            _r.ActiveSeconds = minutes == shown / 60 ? shown : minutes * 60;
            // Keeps the total duration at least as long as the active time.
            if (_r.DurationSeconds < _r.ActiveSeconds) _r.DurationSeconds = _r.ActiveSeconds;
            _r.Note = _note.Text.Trim();
            // Setting DialogResult closes the modal dialog and makes ShowDialog return OK.
            DialogResult = DialogResult.OK;
        }
    }
}
