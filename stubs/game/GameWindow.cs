/*
 * Stand-in for the game client: a plain titled window whose client area draws what the program
 * reads off the real game. Top left, a minimap in a grey bordered frame with the yellow player
 * marker (walking along a platform while "walking" is set) and a purple rune marker while "rune"
 * is set; at the bottom the dark EXP strip; the inventory open on its etc tab with the Sol Erda
 * fragment, its count and the meso amount; over the client a light hand drawn where the mouse is,
 * as the game draws its cursor. The values file named on the command line is polled and re-read.
 * Its top-level window carries a window class of its own, as a game's window does.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GameStub
{
    sealed class GameWindow : Form
    {
        // Hand outline in cells of the program's 15x19 hand sprites; (0,0) is the finger tip.
        static readonly float[] HandShape = { 0, 0, 3, 0, 3, 2, 4, 2, 4, 4, 5, 4, 6, 6, 7, 5, 11, 5, 11, 6, 14, 6, 15, 8,
            15, 17, 13, 17, 12, 19, 10, 19, 9, 17.5f, 7, 16.5f, 5, 15.5f, 3, 15, 2, 13, 2, 10, 4, 8.5f, 4, 7, 2, 5, 0, 4 };
        const float HandHeight = 24f;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        readonly string _path;
        readonly Timer _timer = new Timer();
        readonly Font _ui = new Font("Noto Sans CJK KR", 9f);
        readonly Font _uiBold = new Font("Noto Sans CJK KR", 9f, FontStyle.Bold);
        readonly Font _small = new Font("DejaVu Sans", 8f, FontStyle.Bold);
        GameValues _values;
        // Player position along the walked platform (0..1) and the walking direction.
        float _walk = 0.3f;
        int _direction = 1;
        Point? _pointer;

        GameWindow(string path)
        {
            _path = path;
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(20, 20);
            Apply(GameValues.Load(path));
            _timer.Interval = 100;
            _timer.Tick += delegate { Tick(); };
            _timer.Start();
        }

        // A game's window has a window class of its own. Mono's windows carry no WM_CLASS, so the
        // stand-in gives its top-level window (the parent of Mono's client window, which is the
        // form's handle) one, which GetClassName in stubs/win32 reports.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IntPtr display = XOpenDisplay(IntPtr.Zero), root, top, children;
            int count;
            XQueryTree(display, Handle, out root, out top, out children, out count);
            XFree(children);
            ClassHint hint = new ClassHint { Name = "GameClient", Class = "GameClient" };
            XSetClassHint(display, top, ref hint);
            XCloseDisplay(display);
        }

        [StructLayout(LayoutKind.Sequential)]
        struct ClassHint { public string Name, Class; }
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern int XSetClassHint(IntPtr display, IntPtr window, ref ClassHint hint);
        [DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11.so.6")] static extern int XFree(IntPtr data);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

        void Apply(GameValues values)
        {
            _values = values;
            Text = values.Title;
            if (ClientSize != values.ClientSize) ClientSize = values.ClientSize;
            Invalidate();
        }

        void Tick()
        {
            if (_path != null && _values.Changed(_path)) Apply(GameValues.Load(_path));
            if (!_values.Walking) return;
            // A few pixels per tick, turning at either end of the platform.
            _walk += _direction * Math.Max(2f, ClientSize.Width / 640f) / (Minimap().Width * 0.8f);
            if (_walk > 1f) { _walk = 1f; _direction = -1; }
            if (_walk < 0f) { _walk = 0f; _direction = 1; }
            Invalidate();
        }

        // The minimap frame: near the top left, sized from the client.
        Rectangle Minimap()
        {
            Size c = ClientSize;
            return new Rectangle((int)Math.Round(c.Width * 0.005), (int)Math.Round(c.Height * 0.06),
                (int)Math.Round(c.Width * 0.17), (int)Math.Round(c.Height * 0.16));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_pointer.HasValue) Cursor.Hide();
            InvalidatePointer();
            _pointer = e.Location;
            InvalidatePointer();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_pointer.HasValue) Cursor.Show();
            InvalidatePointer();
            _pointer = null;
        }

        void InvalidatePointer()
        {
            if (_pointer.HasValue) Invalidate(new Rectangle(_pointer.Value.X - 3, _pointer.Value.Y - 3, 30, 34));
        }

        static void Fill(Graphics g, Color c, Rectangle r) { using (SolidBrush b = new SolidBrush(c)) g.FillRectangle(b, r); }
        static void Oval(Graphics g, Color c, Rectangle r) { using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, r); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.None;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            Size c = ClientSize;
            int strip = Math.Max(20, c.Height / 32);

            // Scene: sky, ground and a plain character at the minimap marker's place.
            Rectangle sky = new Rectangle(0, 0, c.Width, c.Height - strip);
            using (LinearGradientBrush b = new LinearGradientBrush(sky, Color.FromArgb(48, 92, 170), Color.FromArgb(100, 150, 205), 90f))
                g.FillRectangle(b, sky);
            int ground = c.Height - strip - c.Height / 6, x = (int)(c.Width * (0.1f + 0.8f * _walk));
            Fill(g, Color.FromArgb(86, 130, 52), new Rectangle(0, ground, c.Width, 10));
            Fill(g, Color.FromArgb(112, 84, 50), new Rectangle(0, ground + 10, c.Width, c.Height / 6 - 10));
            Fill(g, Color.FromArgb(180, 60, 50), new Rectangle(x - 10, ground - 34, 20, 34));
            Oval(g, Color.FromArgb(240, 200, 160), new Rectangle(x - 11, ground - 56, 22, 22));

            DrawMinimap(g);
            DrawInventory(g);

            // EXP strip: level at the left, "EXP counter [percent]" in the middle.
            Rectangle bar = new Rectangle(0, c.Height - strip, c.Width, strip);
            Fill(g, Color.FromArgb(18, 18, 22), bar);
            int milli = _values.PercentMilli;
            string exp = "EXP " + _values.Exp.ToString(Inv) + " [" + (milli / 1000).ToString(Inv) + "." + Math.Abs(milli % 1000).ToString("000", Inv) + "%]";
            using (StringFormat f = new StringFormat { LineAlignment = StringAlignment.Center })
            using (SolidBrush light = new SolidBrush(Color.FromArgb(238, 238, 238)))
            {
                g.DrawString("Lv." + _values.Level.ToString(Inv), _uiBold, Brushes.Gold, new RectangleF(8, bar.Y, 120, bar.Height), f);
                f.Alignment = StringAlignment.Center;
                g.DrawString(exp, _uiBold, light, bar, f);
            }
            if (_pointer.HasValue) DrawHand(g, _pointer.Value);
        }

        void DrawMinimap(Graphics g)
        {
            Rectangle frame = Minimap();
            int wall = Math.Max(3, ClientSize.Width / 320);
            Fill(g, Color.FromArgb(30, 30, 34), Rectangle.Inflate(frame, 1, 1));
            Fill(g, Color.FromArgb(196, 198, 204), frame);
            Rectangle inner = Rectangle.Inflate(frame, -wall, -wall);
            Fill(g, Color.FromArgb(22, 28, 42), inner);

            // Platforms as fractions of the interior: { height, from, to }; the last one is walked.
            float[][] platforms = { new[] { 0.42f, 0.08f, 0.5f }, new[] { 0.62f, 0.45f, 0.92f }, new[] { 0.84f, 0.04f, 0.96f } };
            using (Pen p = new Pen(Color.FromArgb(176, 150, 100), 2f))
                foreach (float[] f in platforms)
                    g.DrawLine(p, inner.X + inner.Width * f[1], inner.Y + inner.Height * f[0], inner.X + inner.Width * f[2], inner.Y + inner.Height * f[0]);

            // The rune: a purple round marker with a pale centre on the middle platform.
            if (_values.Rune)
            {
                int d = Math.Max(8, (int)Math.Round(ClientSize.Width * 0.0075));
                int rx = inner.X + (int)(inner.Width * 0.72f), ry = inner.Y + (int)(inner.Height * 0.62f) - d - 2;
                Oval(g, Color.FromArgb(168, 62, 222), new Rectangle(rx, ry, d, d));
                Fill(g, Color.FromArgb(236, 214, 250), new Rectangle(rx + d / 2 - 1, ry + d / 2 - 1, 2, 2));
            }

            // The player: a small solid yellow square with a dark rim on the lowest platform.
            int m = Math.Max(5, (int)Math.Round(ClientSize.Width * 0.0056));
            float[] w = platforms[2];
            int px = inner.X + (int)(inner.Width * (w[1] + 0.04f + (w[2] - w[1] - 0.08f) * _walk)) - m / 2;
            int py = inner.Y + (int)(inner.Height * w[0]) - m - 2;
            Fill(g, Color.FromArgb(40, 30, 10), new Rectangle(px - 1, py - 1, m + 2, m + 2));
            Fill(g, Color.FromArgb(255, 226, 36), new Rectangle(px, py, m, m));
        }

        // The inventory window on its etc tab: tab row, item grid with counts, meso line.
        void DrawInventory(Graphics g)
        {
            const int slot = 36, step = 40, cols = 4, rows = 6;
            Point o = _values.Inventory;
            Rectangle win = new Rectangle(o.X, o.Y, 12 + cols * step, 90 + rows * step);
            Fill(g, Color.FromArgb(38, 40, 48), Rectangle.Inflate(win, 2, 2));
            Fill(g, Color.FromArgb(222, 222, 224), win);
            Fill(g, Color.FromArgb(70, 76, 92), new Rectangle(win.X, win.Y, win.Width, 20));
            g.DrawString("아이템", _uiBold, Brushes.White, win.X + 6, win.Y + 1);

            string[] tabs = { "장비", "소비", "설치", "기타", "캐시" };
            int tabW = (win.Width - 8) / tabs.Length;
            using (StringFormat f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(70, 70, 78)))
            using (Pen accent = new Pen(Color.FromArgb(230, 140, 30), 2f))
                for (int i = 0; i < tabs.Length; i++)
                {
                    bool selected = tabs[i] == "기타";
                    Rectangle tab = new Rectangle(win.X + 4 + i * tabW, win.Y + 24, tabW - 2, 20);
                    Fill(g, selected ? Color.White : Color.FromArgb(168, 170, 178), tab);
                    if (selected) g.DrawRectangle(accent, tab.X + 1, tab.Y + 1, tab.Width - 2, tab.Height - 2);
                    g.DrawString(tabs[i], selected ? _uiBold : _ui, selected ? Brushes.Black : dim, tab, f);
                }

            Rectangle[] cells = new Rectangle[cols * rows];
            using (Pen edge = new Pen(Color.FromArgb(140, 142, 156)))
                for (int i = 0; i < cells.Length; i++)
                {
                    cells[i] = new Rectangle(win.X + 8 + i % cols * step, win.Y + 50 + i / cols * step, slot, slot);
                    Fill(g, Color.FromArgb(196, 198, 206), cells[i]);
                    g.DrawRectangle(edge, cells[i].X, cells[i].Y, slot - 1, slot - 1);
                }

            // Sol Erda fragment: a violet crystal shard with a lighter facet, the only item of that hue.
            if (_values.Fragments > 0)
            {
                int cx = cells[0].X, cy = cells[0].Y;
                PointF[] shard = { new PointF(cx + 19, cy + 2), new PointF(cx + 28, cy + 12), new PointF(cx + 22, cy + 28), new PointF(cx + 12, cy + 15) };
                PointF[] facet = { new PointF(cx + 19, cy + 5), new PointF(cx + 23, cy + 13), new PointF(cx + 20, cy + 21), new PointF(cx + 16, cy + 15) };
                using (SolidBrush b = new SolidBrush(Color.FromArgb(134, 58, 214))) g.FillPolygon(b, shard);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(196, 156, 250))) g.FillPolygon(b, facet);
                using (Pen p = new Pen(Color.FromArgb(74, 28, 134))) g.DrawPolygon(p, shard);
                DrawCount(g, cells[0], _values.Fragments);
            }
            // Other etc items: round icons of clearly different hues.
            Color[] hues = { Color.FromArgb(214, 48, 44), Color.FromArgb(58, 176, 66), Color.FromArgb(236, 142, 36), Color.FromArgb(40, 186, 198) };
            int[] at = { 1, 2, 5, 6 }, counts = { 124, 53, 8, 15 };
            for (int i = 0; i < at.Length; i++)
            {
                Oval(g, hues[i], new Rectangle(cells[at[i]].X + 7, cells[at[i]].Y + 5, 22, 22));
                Oval(g, Color.FromArgb(90, 255, 255, 255), new Rectangle(cells[at[i]].X + 11, cells[at[i]].Y + 8, 8, 7));
                DrawCount(g, cells[at[i]], counts[i]);
            }

            // Meso line: a gold coin, then the amount with thousands separators.
            int lineY = win.Y + 56 + rows * step;
            Oval(g, Color.FromArgb(150, 100, 10), new Rectangle(win.X + 8, lineY + 1, 18, 18));
            Oval(g, Color.FromArgb(250, 200, 40), new Rectangle(win.X + 10, lineY + 3, 14, 14));
            Rectangle field = new Rectangle(win.X + 32, lineY, win.Width - 40, 20);
            Fill(g, Color.White, field);
            using (Pen p = new Pen(Color.FromArgb(120, 122, 132))) g.DrawRectangle(p, field.X, field.Y, field.Width - 1, field.Height - 1);
            using (StringFormat f = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
                g.DrawString(_values.Meso.ToString("#,0", Inv), _uiBold, Brushes.Black, new RectangleF(field.X, field.Y, field.Width - 4, field.Height), f);
        }

        // Item count: small white digits with a dark rim at the slot's lower left.
        void DrawCount(Graphics g, Rectangle cell, long count)
        {
            string text = count.ToString(Inv);
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (dx != 0 || dy != 0) g.DrawString(text, _small, Brushes.Black, cell.X + 1 + dx, cell.Bottom - 15 + dy);
            g.DrawString(text, _small, Brushes.White, cell.X + 1, cell.Bottom - 15);
        }

        // The game's pointer: a light hand about 24 pixels tall, white on the finger shading to
        // pale blue on the right, with a dark rim; the finger tip is at the pointer position.
        void DrawHand(Graphics g, Point tip)
        {
            float s = HandHeight / 19f;
            PointF[] shape = new PointF[HandShape.Length / 2];
            for (int i = 0; i < shape.Length; i++) shape[i] = new PointF(tip.X + HandShape[2 * i] * s, tip.Y + HandShape[2 * i + 1] * s);
            using (SolidBrush dark = new SolidBrush(Color.FromArgb(44, 40, 30)))
                foreach (Size d in new[] { new Size(-1, 0), new Size(1, 0), new Size(0, -1), new Size(0, 1) })
                    g.FillPolygon(dark, Array.ConvertAll(shape, p => p + d));
            using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(tip.X, tip.Y, 15 * s, 19 * s), Color.White, Color.White, 0f))
            {
                b.InterpolationColors = new ColorBlend
                {
                    Colors = new[] { Color.FromArgb(236, 248, 246), Color.FromArgb(246, 254, 254), Color.FromArgb(214, 238, 238), Color.FromArgb(176, 210, 216), Color.FromArgb(160, 188, 206) },
                    Positions = new[] { 0f, 0.4f, 0.6f, 0.78f, 1f }
                };
                g.FillPolygon(b, shape);
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new GameWindow(args.Length > 0 ? args[0] : null));
        }
    }
}
