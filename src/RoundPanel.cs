/*
 * A panel drawn as a rounded card: the corners outside the curve take the parent's background,
 * the inside is filled with the panel's own BackColor and outlined in Edge. Children are laid out
 * inside Padding as usual, so the padding keeps them off the rounded border. Cards that paint
 * their own content (LedgerView, LiveList, SplitResultView) derive from it and draw in OnPaint.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace HuntMultiView
{
    internal class RoundPanel : Panel
    {
        /// <summary>테두리 색. 바꾼 뒤에는 호출한 쪽이 Invalidate 합니다.</summary>
        public Color Edge = AppTheme.Border;

        public RoundPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = AppTheme.Surface;
            Padding = new Padding(AppTheme.Px(16));
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : AppTheme.Back);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = AppTheme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), AppTheme.Px(12)))
            using (var fill = new SolidBrush(BackColor))
            using (var pen = new Pen(Edge))
            {
                g.FillPath(fill, path);
                g.DrawPath(pen, path);
            }
        }
    }
}
