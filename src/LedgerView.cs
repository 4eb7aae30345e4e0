/*
 * The summary page's cards. LedgerView shows one period's income: a title, the big total with its
 * caption, then one line per LedgerRow with a colour dot, the label, an optional note and the
 * value right-aligned in the row's colour. LiveList shows the hunts in progress, one line per
 * string[] of slot and character, state, elapsed time and gain. Both only paint what the page put
 * in their fields; the page calls Invalidate after changing them.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace HuntMultiView
{
    internal sealed class LedgerRow
    {
        public readonly string Label;
        public readonly string Value;
        public readonly Color Color;
        /// <summary>Small faint text after the label; null or empty shows nothing.</summary>
        public readonly string Note;

        public LedgerRow(string label, string value, Color color, string note)
        {
            Label = label;
            Value = value;
            Color = color;
            Note = note;
        }
    }

    internal sealed class LedgerView : RoundPanel
    {
        public string Title = string.Empty;
        public long BigValue;
        public string BigLabel = string.Empty;
        public readonly List<LedgerRow> Rows = new List<LedgerRow>();

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int pad = AppTheme.Px(20), x = pad, w = Width - pad * 2, y = pad;
            using (Font fTitle = AppTheme.Font(10f, FontStyle.Bold), fBig = AppTheme.NumberFont(22f, FontStyle.Bold),
                        fUnit = AppTheme.Font(11f), fSmall = AppTheme.Font(8.5f), fLabel = AppTheme.Font(10f),
                        fValue = AppTheme.NumberFont(12f, FontStyle.Bold))
            using (var line = new Pen(AppTheme.Border))
            using (var dot = new SolidBrush(AppTheme.Back))
            {
                const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
                TextRenderer.DrawText(g, Title, fTitle, new Rectangle(x, y, w, AppTheme.Px(22)), AppTheme.Muted, flags);
                y += AppTheme.Px(28);
                string big = HuntFormat.Korean(BigValue);
                Size bigSize = TextRenderer.MeasureText(g, big, fBig, Size.Empty, TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, big, fBig, new Point(x, y), AppTheme.Accent2, TextFormatFlags.NoPrefix);
                // The unit sits on the figure's baseline side, a little lower than its top.
                TextRenderer.DrawText(g, "메소", fUnit, new Point(x + bigSize.Width, y + bigSize.Height - fUnit.Height - AppTheme.Px(6)), AppTheme.Muted, TextFormatFlags.NoPrefix);
                y += bigSize.Height;
                TextRenderer.DrawText(g, BigLabel, fSmall, new Rectangle(x, y, w, AppTheme.Px(20)), AppTheme.Faint, flags);
                y += AppTheme.Px(28);
                g.DrawLine(line, x, y, x + w, y);

                int rowH = AppTheme.Px(40);
                foreach (LedgerRow row in Rows)
                {
                    var r = new Rectangle(x, y, w, rowH);
                    dot.Color = row.Color;
                    int d = AppTheme.Px(8);
                    g.FillEllipse(dot, x, y + (rowH - d) / 2, d, d);
                    var text = new Rectangle(x + AppTheme.Px(16), y, w - AppTheme.Px(16), rowH);
                    Size labelSize = TextRenderer.MeasureText(g, row.Label, fLabel, Size.Empty, TextFormatFlags.NoPrefix);
                    TextRenderer.DrawText(g, row.Label, fLabel, text, AppTheme.Text, TextFormatFlags.VerticalCenter | flags);
                    if (!string.IsNullOrEmpty(row.Note))
                        TextRenderer.DrawText(g, row.Note, fSmall, new Rectangle(text.X + labelSize.Width + AppTheme.Px(4), y, AppTheme.Px(90), rowH),
                            AppTheme.Faint, TextFormatFlags.VerticalCenter | flags);
                    TextRenderer.DrawText(g, row.Value, fValue, r, row.Color, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                    y += rowH;
                    g.DrawLine(line, x, y, x + w, y);
                }
            }
        }
    }

    internal sealed class LiveList : RoundPanel
    {
        /// <summary>진행 중인 사냥마다 [화면·캐릭터, 상태, 경과 시간, 벌이] 한 줄.</summary>
        public readonly List<string[]> Lines = new List<string[]>();

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int pad = AppTheme.Px(16), x = pad, w = Width - pad * 2, y = pad;
            const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
            using (Font fTitle = AppTheme.Font(10f, FontStyle.Bold), fText = AppTheme.Font(9.5f), fNum = AppTheme.NumberFont(10f, FontStyle.Bold))
            using (var line = new Pen(AppTheme.Border))
            {
                TextRenderer.DrawText(g, "진행 중인 사냥", fTitle, new Rectangle(x, y, w, AppTheme.Px(22)), AppTheme.Muted, flags);
                y += AppTheme.Px(26);
                if (Lines.Count == 0)
                {
                    TextRenderer.DrawText(g, "지금 사냥 중인 화면이 없습니다. 사냥 기록 화면에서 [사냥 시작]을 누르면 여기에 나옵니다.", fText,
                        new Rectangle(x, y, w, AppTheme.Px(30)), AppTheme.Faint, flags);
                    return;
                }
                // Columns take 40, 20 and 16 percent of the width; the gain gets the rest.
                int[] at = { x, x + w * 40 / 100, x + w * 60 / 100, x + w * 76 / 100, x + w };
                int rowH = AppTheme.Px(30);
                foreach (string[] cells in Lines)
                {
                    g.DrawLine(line, x, y, x + w, y);
                    for (int i = 0; i < 4 && i < cells.Length; i++)
                    {
                        // The state takes the colours the hunt card uses: resting, hunting, finished,
                        // and faint for any other state text read off the game.
                        Color c = i == 1 ? (cells[1] == "쉬는 중" ? AppTheme.Warning : cells[1] == "사냥 중" ? AppTheme.Positive : cells[1] == "끝남" ? AppTheme.Muted : AppTheme.Faint)
                                : i == 3 ? AppTheme.Sky : AppTheme.Text;
                        TextRenderer.DrawText(g, cells[i], i == 2 ? fNum : fText, new Rectangle(at[i], y, at[i + 1] - at[i] - AppTheme.Px(6), rowH), c, flags);
                    }
                    y += rowH;
                }
            }
        }
    }
}
