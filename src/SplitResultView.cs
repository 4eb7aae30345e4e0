/*
 * The split page's result card. It draws the caption from Mode, the sale price and what is left
 * after the fee, then one line per share: the leader's line shows what the leader keeps, every
 * other line the amount to send that member (fee included) with what they receive under it. With
 * Shares null it only shows how to start; SplitPage sets the fields and calls Invalidate.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace HuntMultiView
{
    internal sealed class SplitResultView : RoundPanel
    {
        public List<SplitShare> Shares;
        public long Price;
        public long Net;
        /// <summary>인원, 나누는 방식, 수수료를 적은 한 줄. 결과 이미지의 부제로도 쓰입니다.</summary>
        public string Mode = string.Empty;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int pad = AppTheme.Px(24), x = pad, w = Width - pad * 2, y = pad;
            const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
            using (Font fTitle = AppTheme.Font(13f, FontStyle.Bold), fText = AppTheme.Font(9.5f), fSmall = AppTheme.Font(8.5f),
                        fBig = AppTheme.NumberFont(18f, FontStyle.Bold), fValue = AppTheme.NumberFont(13f, FontStyle.Bold))
            using (var line = new Pen(AppTheme.Border))
            {
                TextRenderer.DrawText(g, "분배 결과", fTitle, new Rectangle(x, y, w, AppTheme.Px(30)), AppTheme.Text, flags);
                y += AppTheme.Px(32);
                if (Shares == null)
                {
                    TextRenderer.DrawText(g, "판매 금액을 넣으면 파티원마다 보낼 금액과 받는 금액이 여기에 나옵니다.", fText,
                        new Rectangle(x, y, w, AppTheme.Px(48)), AppTheme.Faint, flags | TextFormatFlags.WordBreak);
                    return;
                }
                TextRenderer.DrawText(g, Mode, fText, new Rectangle(x, y, w, AppTheme.Px(22)), AppTheme.Muted, flags);
                y += AppTheme.Px(34);

                // Price and net side by side, each a small caption over a big figure.
                int half = w / 2;
                TextRenderer.DrawText(g, "판매 금액", fSmall, new Rectangle(x, y, half, AppTheme.Px(20)), AppTheme.Muted, flags);
                TextRenderer.DrawText(g, "수수료를 뗀 판매 대금", fSmall, new Rectangle(x + half, y, w - half, AppTheme.Px(20)), AppTheme.Muted, flags);
                y += AppTheme.Px(20);
                TextRenderer.DrawText(g, HuntFormat.Korean(Price), fBig, new Rectangle(x, y, half - AppTheme.Px(8), AppTheme.Px(36)), AppTheme.Text, flags);
                TextRenderer.DrawText(g, HuntFormat.Korean(Net), fBig, new Rectangle(x + half, y, w - half, AppTheme.Px(36)), AppTheme.Accent2, flags);
                y += AppTheme.Px(50);

                int rowH = AppTheme.Px(54);
                foreach (SplitShare s in Shares)
                {
                    g.DrawLine(line, x, y, x + w, y);
                    bool leader = s.Name == "파티장";
                    var top = new Rectangle(x, y + AppTheme.Px(6), w, AppTheme.Px(28));
                    TextRenderer.DrawText(g, s.Name, fText, top, leader ? AppTheme.Accent2 : AppTheme.Text, TextFormatFlags.VerticalCenter | flags);
                    TextRenderer.DrawText(g, HuntFormat.Meso(leader ? s.Received : s.Payout), fValue, top, leader ? AppTheme.Accent2 : AppTheme.Text,
                        TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                    string under = leader ? "파티장 몫 (판매 대금에서 분배금을 보낸 나머지)" : "보낼 금액 · 받는 사람은 수수료를 떼고 " + HuntFormat.Meso(s.Received) + " 받음";
                    TextRenderer.DrawText(g, under, fSmall, new Rectangle(x, y + AppTheme.Px(32), w, AppTheme.Px(18)), AppTheme.Faint, TextFormatFlags.Right | flags);
                    y += rowH;
                }
                g.DrawLine(line, x, y, x + w, y);
            }
        }
    }
}
