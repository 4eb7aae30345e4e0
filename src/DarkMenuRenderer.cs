/*
 * Paints the context, tray and slot menus in the dark palette: surface background, a thin border,
 * a raised fill under the hovered item, faint text for disabled lines and an accent tick for
 * checked items. Submenus get the same renderer and font as their menu.
 */
using System.Drawing;
using System.Windows.Forms;

namespace HuntMultiView
{
    internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (var b = new SolidBrush(AppTheme.Surface)) e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using (var p = new Pen(AppTheme.Border))
                e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            using (var b = new SolidBrush(AppTheme.Surface)) e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // An item is always drawn before its submenu opens, so the submenu is handed over
            // here; Windows Forms does this itself, Mono leaves submenus with the default look.
            var parent = e.Item as ToolStripMenuItem;
            if (parent != null && parent.HasDropDownItems && parent.DropDown.Renderer != this)
            {
                parent.DropDown.Renderer = this;
                parent.DropDown.Font = e.ToolStrip.Font;
            }
            // Disabled lines (status text) never light up under the pointer.
            bool hot = e.Item.Selected && e.Item.Enabled;
            using (var b = new SolidBrush(hot ? AppTheme.Surface3 : AppTheme.Surface))
                e.Graphics.FillRectangle(b, 2, 0, e.Item.Width - 4, e.Item.Height);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = !e.Item.Enabled ? AppTheme.Faint : e.Item.Selected ? AppTheme.Accent2 : AppTheme.Text;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            int y = e.Item.Height / 2;
            using (var p = new Pen(AppTheme.Border)) e.Graphics.DrawLine(p, 8, y, e.Item.Width - 8, y);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            AppTheme.Tick(e.Graphics, e.ImageRectangle, AppTheme.Accent);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = e.Item != null && !e.Item.Enabled ? AppTheme.Faint : AppTheme.Muted;
            base.OnRenderArrow(e);
        }
    }
}
