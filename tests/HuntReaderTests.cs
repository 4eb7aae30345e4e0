/*
 * Draws full 1280x720 game-style frames and runs HuntReader over them. Read must locate the
 * inventory window, confirm its highlighted tab, find the fragment icon and read meso, the
 * fragment count and the EXP line, while ReadExpStrip reads the EXP line from a narrow crop. Other
 * tests cover blank frames, reading from learned glyphs once OCR can no longer be found on PATH,
 * Combine's majority vote over partial readings, ParseMoney's Korean unit grammar and the files
 * HuntDiagnostics writes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using Xunit;

namespace HuntMultiView.Tests
{
    // Reads frames drawn like the game's screen through the OCR stand-in (stubs/winrt on MONO_PATH,
    // tesseract installed).
    public class HuntReaderTests
    {
        public HuntReaderTests() { TestHome.Reset(); }

        static SolidBrush Fill(int r, int g, int b) { return new SolidBrush(Color.FromArgb(r, g, b)); }

        // Sky, the dark EXP strip at the bottom, and the inventory window at inv, open on its etc tab
        // with the Sol Erda fragment in its first slot, a red item beside it and the meso line.
        static Bitmap GameFrame(Point inv, string exp, long meso, long fragments)
        {
            // The bottom 22 rows hold the EXP strip, which is why later asserts expect ExpRect at
            // y 698 or below.
            var bmp = new Bitmap(1280, 720, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var ui = new Font("Noto Sans CJK KR", 9f, FontStyle.Bold))
            using (var small = new Font("Noto Sans CJK KR", 7f, FontStyle.Bold))
            using (var plain = new Font("Noto Sans CJK KR", 9f))
            using (var centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                g.Clear(Color.FromArgb(70, 120, 190));
                g.FillRectangle(Fill(18, 18, 22), 0, 698, 1280, 22);
                g.DrawString("Lv.260", ui, Brushes.Gold, 8, 701);
                g.DrawString("EXP " + exp, ui, Fill(238, 238, 238), new RectangleF(0, 698, 1280, 22), centre);
                // The window is 172x330 with a dark two-pixel border and a 20 px title bar; the
                // tests rebuild this rectangle to check that the found rects lie inside it.
                var win = new Rectangle(inv.X, inv.Y, 172, 330);
                g.FillRectangle(Fill(38, 40, 48), Rectangle.Inflate(win, 2, 2));
                g.FillRectangle(Fill(222, 222, 224), win);
                g.FillRectangle(Fill(70, 76, 92), win.X, win.Y, win.Width, 20);
                g.DrawString("아이템", ui, Brushes.White, win.X + 6, win.Y + 1);
                string[] tabs = { "장비", "소비", "설치", "기타", "캐시" };
                for (int i = 0; i < tabs.Length; i++)
                {
                    var tab = new Rectangle(win.X + 4 + i * 33, win.Y + 24, 31, 20);
                    // Tab index 3 is drawn white with black text and is the one Read must confirm;
                    // the other tabs are grey.
                    g.FillRectangle(i == 3 ? Brushes.White : Fill(168, 170, 178), tab);
                    g.DrawString(tabs[i], ui, i == 3 ? Brushes.Black : Fill(70, 70, 78), tab, centre);
                }
                // Cell k sits in a 4-column grid with a 40 px pitch, starting 8 px in and 50 px
                // down, so cell 0 is (x+8, y+50, 36, 36), the rectangle the fragment asserts
                // check.
                Func<int, Rectangle> cell = k => new Rectangle(win.X + 8 + k % 4 * 40, win.Y + 50 + k / 4 * 40, 36, 36);
                for (int k = 0; k < 24; k++)
                {
                    g.FillRectangle(Fill(196, 198, 206), cell(k));
                    g.DrawRectangle(new Pen(Color.FromArgb(140, 142, 156)), cell(k).X, cell(k).Y, 35, 35);
                }
                int x = cell(0).X, y = cell(0).Y;
                // Two nested purple polygons form the fragment icon in cell 0, and cell 1 gets a
                // red disc with a fixed count of 124 as a neighbouring item.
                g.FillPolygon(Fill(134, 58, 214), new[] { new Point(x + 18, y + 3), new Point(x + 27, y + 14), new Point(x + 20, y + 31), new Point(x + 10, y + 18) });
                g.FillPolygon(Fill(196, 156, 250), new[] { new Point(x + 18, y + 6), new Point(x + 22, y + 15), new Point(x + 18, y + 24), new Point(x + 14, y + 17) });
                g.FillEllipse(Fill(214, 48, 44), cell(1).X + 7, cell(1).Y + 5, 22, 22);
                var counts = new[] { Tuple.Create(cell(0), fragments), Tuple.Create(cell(1), 124L) };
                foreach (var c in counts)
                {
                    // Each count is drawn in black at the eight offsets around its position and
                    // then in white on top, which gives an outlined number. d == 4 is the centre
                    // offset and is left to the white pass.
                    for (int d = 0; d < 9; d++)
                        if (d != 4) g.DrawString(c.Item2.ToString(), small, Brushes.Black, c.Item1.X + d % 3, c.Item1.Bottom - 14 + d / 3);
                    g.DrawString(c.Item2.ToString(), small, Brushes.White, c.Item1.X + 1, c.Item1.Bottom - 13);
                }
                g.FillEllipse(Fill(150, 100, 10), win.X + 8, win.Y + 297, 18, 18);
                g.FillEllipse(Fill(250, 200, 40), win.X + 10, win.Y + 299, 14, 14);
                var field = new Rectangle(win.X + 32, win.Y + 296, 132, 20);
                g.FillRectangle(Brushes.White, field);
                g.DrawRectangle(new Pen(Color.FromArgb(120, 122, 132)), field.X, field.Y, field.Width - 1, field.Height - 1);
                // Switching the centred format to Far alignment right-aligns the meso, written
                // with thousands separators, in a field 4 px narrower than the box.
                centre.Alignment = StringAlignment.Far;
                g.DrawString(meso.ToString("#,0"), plain, Brushes.Black, new RectangleF(field.X, field.Y, field.Width - 4, field.Height), centre);
            }
            return bmp;
        }

        [Theory]
        [InlineData(860, 170, "1234567890 [12.345%]", 1234567890L, 12345, 1234567890L, 37L)]
        [InlineData(200, 120, "98765432 [7.031%]", 98765432L, 7031, 48213907L, 1482L)]
        public void ReadsMesoFragmentsAndExpWhereverTheWindowIs(int x, int y, string exp, long counter, int milli, long meso, long fragments)
        {
            using (Bitmap frame = GameFrame(new Point(x, y), exp, meso, fragments))
            using (HuntReading r = HuntReader.Read(new PixelFrame(frame), true))
            {
                Assert.Equal(string.Empty, r.Note);
                Assert.True(r.InventoryFound && r.EtcTabConfirmed && r.FragmentIconFound);
                Assert.Equal(meso, r.Meso);
                Assert.Equal(fragments, r.Fragments);
                Assert.Equal(counter, r.ExpCounter);
                Assert.Equal(milli, r.ExpPercentMilli);
                var window = new Rectangle(x, y, 172, 330);
                // MesoRect must lie in the window's bottom band below y+290, FragmentRect must
                // touch cell 0, and ExpRect must sit in the strip and be wider than 60 px.
                Assert.True(window.Contains(r.MesoRect) && r.MesoRect.Y > y + 290);
                Assert.True(r.FragmentRect.IntersectsWith(new Rectangle(x + 8, y + 50, 36, 36)) && window.Contains(r.FragmentRect));
                Assert.True(r.ExpRect.Y >= 698 && r.ExpRect.Width > 60);
                Assert.NotNull(r.MesoCrop); Assert.NotNull(r.FragmentCrop); Assert.NotNull(r.ExpCrop);
                // The glyph-learning text matches the OCR text, with one learned run per
                // character.
                Assert.Equal(r.MesoText, r.MesoLearnText);
                Assert.Equal(r.MesoText.Length, r.MesoLearn.Count);

                // The live read gets only a strip around the EXP rectangle, as ReadLiveExp cuts it.
                var p = new HuntReading();
                // Inflating by 70 px sideways and 4 px vertically leaves margin around the text,
                // and the strip alone must yield the same counter and percent.
                using (Bitmap strip = new PixelFrame(frame).Crop(Rectangle.Inflate(r.ExpRect, 70, 4), 1))
                    HuntReader.ReadExpStrip(new PixelFrame(strip), p);
                Assert.Equal(counter, p.ExpCounter);
                Assert.Equal(milli, p.ExpPercentMilli);
            }
        }

        [Fact]
        public void BlankFrameGivesNullsAndANote()
        {
            // An all-black and an all-white frame must both produce no values and a note naming
            // both the missing inventory window and the EXP line.
            foreach (Color c in new[] { Color.Black, Color.White })
                using (var blank = new Bitmap(800, 600))
                {
                    using (Graphics g = Graphics.FromImage(blank)) g.Clear(c);
                    HuntReading r = HuntReader.Read(new PixelFrame(blank), true);
                    Assert.False(r.HasAny || r.InventoryFound || r.ExpPercentMilli.HasValue);
                    Assert.Contains("아이템 창을 찾지 못했습니다", r.Note);
                    Assert.Contains("경험치", r.Note);
                }
        }

        [Fact]
        public void LearnedGlyphsReadTheLineWhenOcrIsGone()
        {
            using (Bitmap frame = GameFrame(new Point(500, 200), "3141592653 [99.999%]", 1234567890L, 260L))
            {
                // Three successful OCR reads of the same frame record its glyphs; GlyphBook needs
                // three agreeing votes before it names a shape.
                for (int i = 0; i < 3; i++)
                    using (HuntReading r = HuntReader.Read(new PixelFrame(frame), true))
                        Assert.True(r.Meso.HasValue && r.Fragments.HasValue && r.ExpCounter.HasValue, r.Note);
                // Pointing PATH at the test folder hides the OCR program, so the next read has
                // only learned glyphs. The finally block restores the old PATH even when an assert
                // fails.
                string path = Environment.GetEnvironmentVariable("PATH");
                Environment.SetEnvironmentVariable("PATH", TestHome.Folder);
                try
                {
                    using (HuntReading r = HuntReader.Read(new PixelFrame(frame), true))
                    {
                        Assert.Equal(1234567890L, r.Meso);
                        Assert.Equal(260L, r.Fragments);
                        Assert.Equal(3141592653L, r.ExpCounter);
                        Assert.Equal(99999, r.ExpPercentMilli);
                        Assert.Equal("3141592653 [99.999%]", r.ExpText);
                    }
                    // RecognizeDigits returning null confirms that the values above were read
                    // without OCR.
                    Assert.Null(WinOcr.RecognizeDigits(frame));
                }
                finally { Environment.SetEnvironmentVariable("PATH", path); }
            }
        }

        /// <summary>
        /// Builds a partial reading whose MesoRect x equals the meso value, so a test can tell
        /// which part's rectangle won; a crop exists only when meso was read.
        /// </summary>
        static HuntReading Part(long? meso, long? frags, long? exp, int? milli, bool inventory)
        {
            return new HuntReading
            {
                Meso = meso, MesoText = meso.ToString(), MesoCrop = meso.HasValue ? new Bitmap(2, 2) : null,
                MesoRect = meso.HasValue ? new Rectangle((int)meso.Value, 0, 5, 5) : Rectangle.Empty,
                Fragments = frags, ExpCounter = exp, ExpPercentMilli = milli, InventoryFound = inventory,
                ExpRect = new Rectangle(1, 2, 3, 4)
            };
        }

        [Fact]
        public void CombineTakesWhatMostFramesAgreeOnAndTheLaterOnATie()
        {
            var parts = new List<HuntReading> {
                Part(100, 5, 10, 500, false), Part(200, null, 10, 600, true), Part(200, null, 11, 600, false) };
            // parts[2] is the last of the two readings that agree on 200, so its crop is expected
            // to win.
            Bitmap agreed = parts[2].MesoCrop;
            HuntReading r = HuntReader.Combine(parts);
            Assert.Equal(200L, r.Meso);
            // Combine moves the winning crop into the result and clears it on the source part,
            // which leaves the bitmap with a single owner.
            Assert.Same(agreed, r.MesoCrop);
            Assert.Null(parts[2].MesoCrop);
            Assert.Equal(new Rectangle(200, 0, 5, 5), r.MesoRect);
            // Nulls do not vote: only the first part read fragments, so its 5 stands.
            Assert.Equal(5L, r.Fragments);
            // The counter and its percentage count as one pair: all three pairs differ, so the last.
            Assert.Equal(11L, r.ExpCounter);
            Assert.Equal(600, r.ExpPercentMilli);
            // InventoryFound is set because one part found the window, and ExpRect carries over
            // from the parts.
            Assert.True(r.InventoryFound);
            Assert.Equal(new Rectangle(1, 2, 3, 4), r.ExpRect);
            // The note leaves out meso, which was read, but reports the tab, which no part
            // confirmed.
            Assert.DoesNotContain("메소", r.Note);
            Assert.Contains("기타 탭", r.Note);
        }

        [Fact]
        public void ParseMoneyReadsWhatKoreanWritesAndRefusesTheRest()
        {
            // Every value, including both long extremes and negatives, must survive formatting
            // with HuntFormat.Korean and parsing back.
            foreach (long v in new[] { 0L, 7L, 10000L, 230000000L, 1200050000L, 1234567890123L, -230000000L, long.MaxValue, long.MinValue })
            {
                long back;
                Assert.True(HuntReader.ParseMoney(HuntFormat.Korean(v), out back), HuntFormat.Korean(v));
                Assert.Equal(v, back);
            }
            long n;
            // Comma grouping and surrounding spaces are also accepted.
            Assert.True(HuntReader.ParseMoney("1,234,567", out n)); Assert.Equal(1234567L, n);
            Assert.True(HuntReader.ParseMoney(" 2억3000만 ", out n)); Assert.Equal(230000000L, n);
            // Rejected inputs are empty or blank text, a bare sign or unit, letters, a repeated or
            // out-of-order unit, decimals, trailing words and values beyond the long range; each
            // failure leaves n at 0.
            foreach (string bad in new[] { "", "  ", "-", "abc", "12a", "만", "3억억", "3000만 2억", "1.5억", "2억 메소", "9223372036854775808", "99999999조" })
            {
                Assert.False(HuntReader.ParseMoney(bad, out n), bad);
                Assert.Equal(0L, n);
            }
        }

        [Fact]
        public void DiagnosticsKeepTheFrameAndTheReadingSideBySide()
        {
            using (var frame = new Bitmap(40, 30))
            {
                var reading = new HuntReading { Meso = 1234, Note = "기타 탭을 확인하지 못했습니다" };
                // Slot index 2 is saved under the one-based name ending -3, as one PNG of the
                // frame and one text file.
                HuntDiagnostics.Save(2, frame, reading);
                string[] files = Directory.GetFiles(HuntDiagnostics.Folder, "*-3.*");
                Assert.Equal(2, files.Length);
                string text = File.ReadAllText(Array.Find(files, f => f.EndsWith(".txt")));
                // The text file holds both the reading's Describe output and its note, and the
                // image keeps the frame's 40 px width.
                Assert.Contains(reading.Describe(), text);
                Assert.Contains(reading.Note, text);
                using (var saved = new Bitmap(Array.Find(files, f => f.EndsWith(".png")))) Assert.Equal(40, saved.Width);
            }
        }
    }
}
