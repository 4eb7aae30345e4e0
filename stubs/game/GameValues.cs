/*
 * Stand-in for the game client: the values the stand-in game window shows. They are read from a
 * plain text file of key=value lines (blank lines and lines starting with # are skipped, unknown
 * keys and unreadable values keep their defaults). Changed reports whether the file was written
 * since the last read, so the window can re-read it while running.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace GameStub
{
    sealed class GameValues
    {
        public string Title = "Game Client";
        public Size ClientSize = new Size(1280, 720);
        public int Level = 260;
        public long Exp = 1234567890;
        // Percentage in thousandths, so 12.345% is 12345 and always shows three decimals.
        public int PercentMilli = 12345;
        public long Meso = 1234567890;
        public long Fragments = 37;
        public bool Walking;
        public bool Rune;
        public Point Inventory = new Point(860, 170);

        DateTime _stamp = DateTime.MinValue;
        long _length = -1;

        // True when the file's time or length differs from the last Load; a missing file counts
        // as changed once, so the defaults are shown.
        public bool Changed(string path)
        {
            FileInfo info = new FileInfo(path);
            DateTime stamp = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
            long length = info.Exists ? info.Length : 0;
            return stamp != _stamp || length != _length;
        }

        public static GameValues Load(string path)
        {
            GameValues v = new GameValues();
            if (path == null) return v;
            FileInfo info = new FileInfo(path);
            v._stamp = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
            v._length = info.Exists ? info.Length : 0;
            if (!info.Exists) return v;
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (IOException) { v._length = -1; return v; }
            CultureInfo inv = CultureInfo.InvariantCulture;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line[0] == '#' || eq <= 0) continue;
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string value = line.Substring(eq + 1).Trim();
                long n;
                bool isNumber = long.TryParse(value.Replace(",", string.Empty), NumberStyles.Integer, inv, out n);
                switch (key)
                {
                    case "title": v.Title = value; break;
                    case "width": if (isNumber && n >= 320) v.ClientSize.Width = (int)n; break;
                    case "height": if (isNumber && n >= 240) v.ClientSize.Height = (int)n; break;
                    case "level": if (isNumber) v.Level = (int)n; break;
                    case "exp": if (isNumber) v.Exp = n; break;
                    case "meso": if (isNumber) v.Meso = n; break;
                    case "fragments": if (isNumber) v.Fragments = n; break;
                    case "percent":
                        decimal p;
                        if (decimal.TryParse(value.TrimEnd('%'), NumberStyles.Number, inv, out p))
                            v.PercentMilli = (int)Math.Round(p * 1000m);
                        break;
                    case "walking": v.Walking = Flag(value); break;
                    case "rune": v.Rune = Flag(value); break;
                    case "inventory":
                        string[] xy = value.Split(',');
                        int x, y;
                        if (xy.Length == 2 && int.TryParse(xy[0].Trim(), out x) && int.TryParse(xy[1].Trim(), out y))
                            v.Inventory = new Point(x, y);
                        break;
                }
            }
            return v;
        }

        static bool Flag(string value)
        {
            string s = value.ToLowerInvariant();
            return s == "1" || s == "true" || s == "yes" || s == "on";
        }
    }
}
