/*
 * Builds the boss-drop split form and recomputes the split each time an input changes. Price text,
 * fee, party size and mode buttons all call Compute, which parses and validates the inputs.
 * Compute passes the price, fee and per-member ratios to PartySplit.Compute, and Show caches the
 * result and redraws the view. BuildRatios re-creates the custom percentage inputs whenever the
 * party size or mode changes. CopyImage renders only the last cached result, so it does nothing
 * until Compute has produced a valid split.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace HuntMultiView
{
    /// <summary>경매장 판매 금액을 받는 파티장과 파티원이 얼마씩 받는지 계산한다.</summary>
    internal sealed class SplitPage : Panel, IRefresh
    {
        private readonly TextBox _price;
        private readonly Label _readable;
        private readonly Label _error;
        private readonly SplitResultView _view;
        private readonly NumericUpDown _fee;
        private readonly Button _equal, _custom;
        private readonly Button _fee5, _fee3;
        private readonly FlowLayoutPanel _ratios;
        private readonly List<Button> _countButtons = new List<Button>();
        private readonly List<NumericUpDown> _ratioInputs = new List<NumericUpDown>();
        /// <summary>
        /// Starts at 2 to match the first party-size button, which is 2명.
        /// </summary>
        private int _count = 2;
        private bool _isCustom;
        /// <summary>
        /// Null whenever the inputs are empty or invalid, which makes CopyImage a no-op.
        /// </summary>
        private List<SplitShare> _last;
        private long _lastNet, _lastPrice;

        public SplitPage()
        {
            BackColor = AppTheme.Back;

            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Back,
            };
            // The input card gets a fixed, DPI-scaled width and the result view takes the
            // remaining width.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, AppTheme.Px(440)));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var card = Ui.Card();
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(0, 0, AppTheme.Px(14), 0);

            var form = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, BackColor = AppTheme.Surface,
            };
            Func<string, Label> heading = text => { var l = Ui.Text(text, 9.5f, true, AppTheme.Muted); l.Margin = new Padding(0, AppTheme.Px(14), 0, AppTheme.Px(4)); return l; };

            form.Controls.Add(heading("경매장 판매 금액"));
            _price = Ui.Input(300);
            _price.Font = AppTheme.NumberFont(13);
            // Every text change recomputes, including changes made by the quick-add and clear
            // buttons below, since they set Text.
            _price.TextChanged += (s, e) => Compute();
            form.Controls.Add(_price);
            _readable = Ui.Text("예: 15억 3000만 또는 1530000000", 9f, false, AppTheme.Faint);
            form.Controls.Add(_readable);

            var amount = Ui.Row();
            // Quick-add buttons for 100 million, 1 billion and 10 billion meso.
            foreach (var add in new long[] { 100000000, 1000000000L, 10000000000L })
            {
                amount.Controls.Add(Ui.Button("+" + HuntFormat.Korean(add), false, () =>
                {
                    long cur;
                    // Commas are removed first because the field may hold formatted text. The
                    // parsed amount plus the increment is written back in Korean units, which
                    // fires TextChanged.
                    HuntReader.ParseMoney(_price.Text.Replace(",", ""), out cur);
                    _price.Text = HuntFormat.Korean(cur + add);
                }));
            }
            amount.Controls.Add(Ui.Button("지우기", false, () => _price.Text = ""));
            form.Controls.Add(amount);

            form.Controls.Add(heading("경매장 수수료"));
            var feeRow = Ui.Row();
            // The initial fee comes from the stored setting. ValueChanged is attached afterwards,
            // so construction does not recompute or write the setting back.
            _fee = Ui.Number(0, 50, MapleStore.Data.SplitFeePercent, 64);
            // Every fee change is saved, truncated to an int, before recomputing.
            _fee.ValueChanged += (s, e) => { MapleStore.Data.SplitFeePercent = (int)_fee.Value; Compute(); };
            _fee5 = Ui.Button("5%", false, () => _fee.Value = 5);
            _fee3 = Ui.Button("3%", false, () => _fee.Value = 3);
            feeRow.Controls.Add(_fee5);
            feeRow.Controls.Add(_fee3);
            feeRow.Controls.Add(_fee);
            feeRow.Controls.Add(Ui.Text("%", 9f, false, AppTheme.Muted));
            form.Controls.Add(feeRow);

            form.Controls.Add(heading("파티 인원"));
            var countRow = Ui.Row();
            for (int i = 2; i <= 6; i++)
            {
                var n = i;
                // Each button captures its own copy n. Capturing the loop variable i directly
                // would leave every lambda reading its final value.
                var b = Ui.Button(n + "명", false, () => { _count = n; BuildRatios(); Compute(); });
                _countButtons.Add(b);
                countRow.Controls.Add(b);
            }
            form.Controls.Add(countRow);

            form.Controls.Add(heading("나누는 방식"));
            var modeRow = Ui.Row();
            _equal = Ui.Button("똑같이 나누기", false, () => { _isCustom = false; BuildRatios(); Compute(); });
            _custom = Ui.Button("비율 정해서 나누기", false, () => { _isCustom = true; BuildRatios(); Compute(); });
            modeRow.Controls.Add(_equal);
            modeRow.Controls.Add(_custom);
            form.Controls.Add(modeRow);

            _ratios = Ui.Row();
            _ratios.MaximumSize = new Size(AppTheme.Px(400), 0);
            form.Controls.Add(_ratios);

            _error = Ui.Text("", 9f, false, AppTheme.Danger);
            form.Controls.Add(_error);

            var note = Ui.Text("파티장이 경매장에서 팔고, 파티원 몫도 경매장으로 넘긴다고 보고 계산합니다. 받는 사람도 수수료를 내므로 분배금은 실제 몫보다 조금 큽니다.", 8.5f, false, AppTheme.Faint);
            note.MaximumSize = new Size(AppTheme.Px(390), 0);
            note.Margin = new Padding(0, AppTheme.Px(16), 0, 0);
            form.Controls.Add(note);

            card.Controls.Add(form);
            table.Controls.Add(card, 0, 0);

            var right = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Back, Margin = Padding.Empty };
            _view = new SplitResultView { Dock = DockStyle.Fill };
            var toolbar = Ui.Row();
            toolbar.Dock = DockStyle.Bottom;
            toolbar.Padding = new Padding(0, AppTheme.Px(10), 0, 0);
            toolbar.Controls.Add(Ui.Button("결과 이미지 복사", true, CopyImage));
            // WinForms docks controls in reverse order of the collection, so the toolbar added
            // later claims the bottom strip and the fill view takes the rest.
            right.Controls.Add(_view);
            right.Controls.Add(toolbar);

            table.Controls.Add(right, 1, 0);
            Controls.Add(table);

            // Only sets the button highlights here. The first Compute happens on an input change
            // or through RefreshAll.
            BuildRatios();
        }

        private void BuildRatios()
        {
            // Matches by button text, so with _count 3 only the "3명" button is selected.
            foreach (var b in _countButtons) Ui.Select(b, b.Text == _count + "명");
            Ui.Select(_equal, !_isCustom);
            Ui.Select(_custom, _isCustom);

            // Disposing each old label and input frees its handle and takes it out of the row.
            for (int i = _ratios.Controls.Count - 1; i >= 0; i--) _ratios.Controls[i].Dispose();
            _ratios.Controls.Clear();
            _ratioInputs.Clear();
            // Equal mode has no inputs, so the ratio row stays empty.
            if (!_isCustom) return;

            // The last member takes the rounding remainder so the defaults sum to exactly 100.
            // With 3 members that is 33.33, 33.33 and 33.34; with 6 it is five 16.67s and a last
            // 16.65.
            decimal each = Math.Round(100m / _count, 2);
            for (int i = 0; i < _count; i++)
            {
                var label = Ui.Text(i == 0 ? "파티장" : "파티원 " + i, 9f, false, AppTheme.Muted);
                label.MinimumSize = new Size(AppTheme.Px(64), 0);
                _ratios.Controls.Add(label);

                var num = new NumericUpDown
                {
                    Minimum = 0, Maximum = 100, DecimalPlaces = 2, Increment = 1,
                    Width = AppTheme.Px(76), Value = i == _count - 1 ? 100 - each * (_count - 1) : each,
                    BackColor = AppTheme.Surface3, ForeColor = AppTheme.Text, BorderStyle = BorderStyle.FixedSingle,
                };
                num.ValueChanged += (s, e) => Compute();
                _ratioInputs.Add(num);
                _ratios.Controls.Add(num);
                var pct = Ui.Text("%", 9f, false, AppTheme.Muted);
                _ratios.Controls.Add(pct);
                // A break after every odd index lays the inputs out two members per line.
                _ratios.SetFlowBreak(pct, i % 2 == 1);
            }
        }

        private void Compute()
        {
            _error.Text = "";
            // The 5% or 3% preset is highlighted only when the fee equals it exactly; a fee of 4
            // highlights neither.
            foreach (var b in new[] { _fee5, _fee3 }) Ui.Select(b, b.Text == _fee.Value + "%");

            long price;
            string text = _price.Text.Replace(",", "").Trim();
            // An empty field is not an error. It restores the example hint and clears the result.
            if (text.Length == 0)
            {
                _readable.Text = "예: 15억 3000만 또는 1530000000";
                Show(null, 0, 0);
                return;
            }
            if (!HuntReader.ParseMoney(text, out price) || price <= 0)
            {
                _readable.Text = "";
                _error.Text = "금액은 숫자나 '15억 3000만'처럼 넣어 주세요.";
                Show(null, 0, 0);
                return;
            }
            _readable.Text = HuntFormat.Meso(price);

            double[] ratios;
            if (_isCustom)
            {
                ratios = _ratioInputs.Select(n => (double)n.Value).ToArray();
                // The 0.01 tolerance absorbs rounding after the decimals are converted to double.
                // A total such as 99.99 is still rejected.
                if (Math.Abs(ratios.Sum() - 100) > 0.01)
                {
                    // The message reports the current total, for example 90.5%, so the user knows
                    // how far off it is.
                    _error.Text = "비율의 합을 100%로 맞춰 주세요. 지금은 " + ratios.Sum().ToString("0.##") + "%입니다.";
                    Show(null, 0, 0);
                    return;
                }
            }
            else
            {
                // Equal mode passes a weight of 1.0 per member instead of percentages summing to
                // 100.
                ratios = Enumerable.Repeat(1.0, _count).ToArray();
            }

            long net;
            var shares = PartySplit.Compute(price, (double)_fee.Value, ratios, out net);
            Show(shares, price, net);
        }

        /// <summary>
        /// Also stores the values CopyImage needs. Passing null shares with zeros clears the view
        /// and disables copying.
        /// </summary>
        private void Show(List<SplitShare> shares, long price, long net)
        {
            _last = shares;
            _lastNet = net;
            _lastPrice = price;
            _view.Shares = shares;
            _view.Price = price;
            _view.Net = net;
            // The mode caption reflects the current count, mode and fee, and CopyImage reuses it
            // as the image subtitle.
            _view.Mode = _count + "명, " + (_isCustom ? "비율대로" : "똑같이") + ", 수수료 " + _fee.Value + "%";
            _view.Invalidate();
        }

        private void CopyImage()
        {
            if (_last == null) return;
            var rows = new List<KeyValuePair<string, string>>();
            rows.Add(new KeyValuePair<string, string>("수수료를 뗀 판매 대금", HuntFormat.Korean(_lastNet)));
            foreach (var s in _last)
            {
                // The leader row shows the Received amount and every other member shows Payout.
                // This follows the note that recipients also pay the fee on what they are sent.
                rows.Add(new KeyValuePair<string, string>(s.Name == "파티장" ? "파티장 몫" : s.Name + " 분배금",
                    HuntFormat.Korean(s.Name == "파티장" ? s.Received : s.Payout)));
            }
            var bmp = Ui.ResultCard("보스 분배", "판매 금액 " + HuntFormat.Korean(_lastPrice) + " 메소, " + _view.Mode, rows);
            // Clipboard access can throw, for example when another process holds the
            // clipboard, so a failure shows a message instead of crashing.
            try
            {
                Ui.CopyImage(bmp);
                _error.Text = "";
                // The success message is shown in the readable-amount label, and the next
                // Compute replaces it.
                _readable.Text = "이미지를 복사했습니다. Ctrl+V로 붙여 넣으세요.";
            }
            catch
            {
                _error.Text = "클립보드에 복사하지 못했습니다.";
            }
        }

        /// <summary>
        /// Recomputes from the current inputs. Tick has no periodic work for this page.
        /// </summary>
        public void RefreshAll() { Compute(); }
        public void Tick() { }
    }
}
