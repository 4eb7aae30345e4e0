/*
 * A rectangle kept as fractions of a basis rectangle, so a crop or region survives a change of the
 * window or view size. X and Y are measured from the basis origin; all four are in basis widths
 * and heights. Stored in presets and side profiles through JavaScriptSerializer.
 */
using System;
using System.Drawing;

namespace HuntMultiView
{
    internal sealed class RegionSpec
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        public static RegionSpec FromRectangle(Rectangle rect, Rectangle basis)
        {
            double w = Math.Max(1, basis.Width), h = Math.Max(1, basis.Height);
            return new RegionSpec
            {
                X = (rect.X - basis.X) / w,
                Y = (rect.Y - basis.Y) / h,
                Width = rect.Width / w,
                Height = rect.Height / h
            };
        }

        // Edges are rounded, not the size, so neighbouring regions keep meeting exactly.
        public Rectangle ToRectangle(Rectangle basis)
        {
            return Rectangle.FromLTRB(
                basis.X + (int)Math.Round(X * basis.Width),
                basis.Y + (int)Math.Round(Y * basis.Height),
                basis.X + (int)Math.Round((X + Width) * basis.Width),
                basis.Y + (int)Math.Round((Y + Height) * basis.Height));
        }
    }
}
