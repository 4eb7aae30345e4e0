/*
 * Checks glyph segmentation and the per-font glyph vote book. Masks built from '#' rows are split
 * into column runs grouped into words and keyed by shape, and the book names a shape only after
 * enough agreeing votes. Each test starts from TestHome.Reset, because xUnit builds a new instance
 * per test, so learned votes never carry over between tests.
 */
using System.Collections.Generic;
using Xunit;

namespace HuntMultiView.Tests
{
    public class GlyphTests
    {
        public GlyphTests() { TestHome.Reset(); }

        /// <summary>
        /// Builds a mask as wide as the first row and as tall as the row count; '#' marks ink and
        /// any other character is blank.
        /// </summary>
        static GlyphMask Mask(params string[] rows)
        {
            var m = new GlyphMask(rows[0].Length, rows.Length);
            for (int y = 0; y < rows.Length; y++)
                for (int x = 0; x < rows[y].Length; x++) m[x, y] = rows[y][x] == '#';
            return m;
        }

        [Fact]
        public void RunsSplitColumnsIntoGlyphsAndWords()
        {
            GlyphMask line = Mask("#.##....#", "#..#....#");
            // Blank columns separate runs: x=0 is one run, x=2..3 a run of width 2, x=8 a third.
            // The four blank columns before x=8 open word 1 under the 3 passed, while the single
            // blank column after x=0 does not.
            List<GlyphRun> runs = line.Runs(3);
            Assert.Equal(3, runs.Count);
            Assert.Equal(new[] { 0, 2, 8 }, runs.ConvertAll(r => r.X).ToArray());
            Assert.Equal(new[] { 0, 0, 1 }, runs.ConvertAll(r => r.Word).ToArray());
            Assert.Equal(2, runs[1].Width);
            Assert.Equal("3x2:b0", Mask("#.#", "#..").Key());
            // Keys start with width x height, and two same-size masks with different ink must get
            // different keys.
            Assert.NotEqual(Mask("#.", "#.").Key(), Mask("#.", ".#").Key());
        }

        [Fact]
        public void BookTrustsAShapeOnlyWithThreeVotesAndThreeTimesTheRunnerUp()
        {
            GlyphMask eight = Mask("##", "##", "#.");
            var one = new List<GlyphRun> { new GlyphRun { Mask = eight } };
            GlyphBook.Learn("f", one, "8");
            GlyphBook.Learn("f", one, "8");
            // Two votes are not enough, and the third for 8 makes the lookup succeed only for font
            // "f".
            Assert.Null(GlyphBook.Lookup("f", eight));
            GlyphBook.Learn("f", one, "8");
            Assert.Equal("8", GlyphBook.Lookup("f", eight));
            Assert.Null(GlyphBook.Lookup("other", eight));
            GlyphBook.Learn("f", one, "3");
            GlyphBook.Learn("f", one, "3");
            // Two votes for 3 against three for 8 block the lookup; three more for 8 give 6
            // against 2, which meets the three-times lead.
            Assert.Null(GlyphBook.Lookup("f", eight));
            GlyphBook.Learn("f", one, "8");
            GlyphBook.Learn("f", one, "8");
            GlyphBook.Learn("f", one, "8");
            Assert.Equal("8", GlyphBook.Lookup("f", eight));

            GlyphBook.Learn("f", one, "12");
            Assert.Equal("8", GlyphBook.Lookup("f", eight));
            var line = new List<GlyphRun> { new GlyphRun { Mask = eight }, new GlyphRun { Mask = eight, Word = 1 } };
            // Runs in word 1 follow a space, and one unknown shape makes the whole line null.
            Assert.Equal("8 8", GlyphBook.Read("f", line));
            line.Add(new GlyphRun { Mask = Mask("#") });
            Assert.Null(GlyphBook.Read("f", line));
        }
    }
}
