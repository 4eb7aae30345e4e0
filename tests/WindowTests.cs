/*
 * Tests window matching and resolving, the preset store's keeping of normalized crops, the
 * geometry of the side source texture, and the mapping of source pixels onto tiles, using
 * hand-built WindowInfo lists, sizes and rectangles. The constructor resets TestHome, so
 * PresetStore starts from an empty folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace HuntMultiView.Tests
{
    public class WindowTests
    {
        public WindowTests() { TestHome.Reset(); }

        /// <summary>
        /// Builds a window with class "Game", process "game" and pid 10 unless told otherwise.
        /// </summary>
        static WindowInfo Win(int handle, string title, int pid = 10, string cls = "Game", string process = "game")
        {
            return new WindowInfo { Handle = new IntPtr(handle), Title = title, ClassName = cls, ProcessName = process, ProcessId = pid };
        }

        [Fact]
        public void MatchStrictnessLevels()
        {
            // "GAME" still matches the process "game", so process names compare ignoring case.
            // Title and class are case-sensitive in the next asserts.
            var m = new WindowMatch { Title = "Game", ClassName = "Game", ProcessName = "GAME" };
            Assert.True(m.Matches(Win(1, "Game")));
            Assert.False(m.Matches(Win(1, "game")));
            Assert.True(m.MatchesIgnoringTitle(Win(1, "Other")));
            Assert.False(m.MatchesIgnoringTitle(Win(1, "Game", cls: "game")));
            Assert.True(new WindowMatch().Matches(Win(1, "x")));
            // A null and an empty process name count as equal, while different titles fail.
            Assert.True(WindowMatch.BasicMatches(Win(1, "A", process: null), Win(2, "A", process: "")));
            Assert.False(WindowMatch.BasicMatches(Win(1, "A"), Win(2, "B")));
            Assert.Equal("Game #1", m.Describe());
        }

        [Fact]
        public void ResolverPicksLookAlikesByOrdinalThenTitleThenDistance()
        {
            // The "Else" window has another class, so only three windows are candidates.
            var all = new List<WindowInfo> { Win(30, "B", pid: 2), Win(20, "A", pid: 1), Win(10, "C", pid: 1), Win(40, "Else", cls: "Other") };
            // Candidates order by process id, then handle: 10(C), 20(A), 30(B).
            Assert.Equal(2, WindowResolver.ComputeOrdinal(all[0], all));

            var saved = WindowMatch.FromWindow(all[1], 1);
            Assert.Equal(20, WindowResolver.Resolve(saved, all, null).Handle.ToInt32());
            saved.Ordinal = 0;
            // With ordinal 0 the title still wins, and 20 is returned rather than the window at
            // position 0.
            Assert.Equal(20, WindowResolver.Resolve(saved, all, null).Handle.ToInt32());
            // The titled window is taken: the free window at the saved ordinal comes next.
            Assert.Equal(10, WindowResolver.Resolve(saved, all, new HashSet<IntPtr> { new IntPtr(20) }).Handle.ToInt32());
            // Ordinal 2, neither title fits, 30 taken: nearest free candidate wins, earlier on ties.
            var gone = new WindowMatch { Title = "Z", ClassName = "Game", ProcessName = "game", Ordinal = 2 };
            // Candidates in order are 10, 20 and 30, and 30 is taken. From ordinal 2, window 20 at
            // position 1 is one step away and window 10 is two, so 20 wins.
            Assert.Equal(20, WindowResolver.Resolve(gone, all, new HashSet<IntPtr> { new IntPtr(30) }).Handle.ToInt32());
            // No window has the class "None", so nothing resolves.
            Assert.Null(WindowResolver.Resolve(new WindowMatch { ClassName = "None" }, all, null));
        }

        [Fact]
        public void PresetKeepsRegionSpecCropsThroughTheStore()
        {
            var store = new PresetStore();
            Rectangle source = new Rectangle(0, 0, 1366, 768);
            // The crop is stored relative to a 1366×768 source.
            RegionSpec crop = RegionSpec.FromRectangle(new Rectangle(10, 20, 300, 200), source);
            var preset = new Preset
            {
                Name = "Hunt",
                Slots = new List<PresetSlot> { new PresetSlot { Match = new WindowMatch { Title = "Game" }, NormalizedCrop = crop } },
                SideVideoProfile = new SideMediaProfile { Crop = RegionSpec.FromRectangle(new Rectangle(5, 5, 50, 50), new Rectangle(0, 0, 100, 100)) },
            };
            store.Upsert(preset);
            // "hunt" replaces "Hunt", because names compare ignoring case, and the new spelling
            // stays in first place.
            store.Upsert(new Preset { Name = "hunt", Slots = preset.Slots, SideVideoProfile = preset.SideVideoProfile });
            store.Upsert(new Preset { Name = "Other" });

            List<Preset> loaded = store.LoadAll();
            Assert.Equal(new[] { "hunt", "Other" }, loaded.Select(p => p.Name).ToArray());
            Assert.Equal(new Rectangle(10, 20, 300, 200), loaded[0].Slots[0].NormalizedCrop.ToRectangle(source));
            // A normalized crop scales with its source: doubling the source to 2732×1536 doubles
            // every side of the rectangle.
            Assert.Equal(new Rectangle(20, 40, 600, 400), loaded[0].Slots[0].NormalizedCrop.ToRectangle(new Rectangle(0, 0, 2732, 1536)));
            // The side crop (5,5,50,50) of a 100×100 source maps into a source at x 100 as
            // (105,5,50,50).
            Assert.Equal(new Rectangle(105, 5, 50, 50), loaded[0].SideVideoProfile.Crop.ToRectangle(new Rectangle(100, 0, 100, 100)));

            // Deleting also ignores case.
            store.Delete("HUNT");
            Assert.Equal(new[] { "Other" }, store.LoadAll().Select(p => p.Name).ToArray());

            // A file that can't be read is left as it is rather than replaced by the new preset.
            System.IO.File.WriteAllText(store.PathName, "[{\"Name\":\"Other\"");
            Assert.ThrowsAny<Exception>(() => store.Upsert(new Preset { Name = "New" }));
            Assert.ThrowsAny<Exception>(() => store.Delete("Other"));
            Assert.Equal("[{\"Name\":\"Other\"", System.IO.File.ReadAllText(store.PathName));
        }

        [Fact]
        public void SideSourceFramePrefersClientAndDetectsDensity()
        {
            // The texture is 2880 wide against a 1920 window, so Scale is 1.5. Because there is a
            // client size, the client area is used rather than the whole window. For example,
            // (10,20,100,50) becomes (15,30,150,75), and a rectangle off the texture becomes
            // Empty.
            SideSourceFrame f = SideSourceGeometry.FromSizes(new Size(2880, 1620), new Size(1920, 1080), new Size(1900, 1000));
            Assert.False(f.WholeWindow);
            Assert.Equal(1.5, f.Scale, 6);
            Assert.Equal(new Rectangle(15, 30, 150, 75), f.ToTexture(new Rectangle(10, 20, 100, 50)));
            Assert.Equal(Rectangle.Empty, f.ToTexture(new Rectangle(5000, 0, 10, 10)));

            // A 20 px size mismatch and a change in width alone both give a scale of 1.0.
            Assert.Equal(1.0, SideSourceGeometry.DetectScale(new Size(1940, 1100), new Size(1920, 1080)));
            Assert.Equal(1.0, SideSourceGeometry.DetectScale(new Size(3000, 1080), new Size(1920, 1080)));

            // With no client size, the whole window is used and the frame takes the texture's
            // 800×600 size.
            SideSourceFrame minimized = SideSourceGeometry.FromSizes(new Size(800, 600), new Size(820, 640), Size.Empty);
            Assert.True(minimized.WholeWindow);
            Assert.Equal(new Size(800, 600), minimized.Size);
            Assert.False(SideSourceGeometry.FromSizes(Size.Empty, Size.Empty, Size.Empty).IsValid);

            Rectangle render, trimmed;
            // The render area has width/height 0.6, so the square source is trimmed to 600 wide
            // and centred at x 200. In the second call the source is narrower (0.1), so the render
            // shrinks to 50 wide and is centred at x 125.
            SideSourceGeometry.FitHeight(new Rectangle(10, 40, 300, 500), new Rectangle(0, 0, 1000, 1000), out render, out trimmed);
            Assert.Equal(new Rectangle(10, 40, 300, 500), render);
            Assert.Equal(new Rectangle(200, 0, 600, 1000), trimmed);
            SideSourceGeometry.FitHeight(new Rectangle(0, 40, 300, 500), new Rectangle(0, 0, 100, 1000), out render, out trimmed);
            Assert.Equal(new Rectangle(125, 40, 50, 500), render);
            Assert.Equal(new Rectangle(0, 0, 100, 1000), trimmed);

            // An empty destination makes the side view invisible but keeps it client-area only.
            var p = SideSourceGeometry.Properties(f, new Rectangle(0, 0, 10, 10), Rectangle.Empty);
            Assert.False(p.fVisible);
            Assert.True(p.fSourceClientAreaOnly);
        }

        [Fact]
        public void GeometryMapsSourcePixelsOntoTiles()
        {
            Rectangle render = new Rectangle(0, 0, 1000, 600), source = new Rectangle(0, 0, 1000, 600);
            // With no manual region, a default region is taken for a 1000×600 render of an
            // equal-sized source.
            Assert.Equal(Rectangle.FromLTRB(8, 33, 213, 126), Geometry.AnalysisRegion(render, source, source.Size, null));
            var manual = RegionSpec.FromRectangle(new Rectangle(100, 50, 200, 100), new Rectangle(0, 0, 1000, 600));
            // The manual region is 100,50,200,100 of 1000×600, and the render at 100,50 is half
            // scale, giving 150,75,100,50.
            Assert.Equal(new Rectangle(150, 75, 100, 50), Geometry.AnalysisRegion(new Rectangle(100, 50, 500, 300), source, source.Size, manual));
            // Fit letterboxes: 1920×1080 in 800 wide is 450 high, centred at y 75. Cover crops: a
            // 4:3 shape in 1080 high is 1440 wide, centred at x 240.
            Assert.Equal(new Rectangle(0, 75, 800, 450), Geometry.Fit(new Rectangle(0, 0, 800, 600), new Size(1920, 1080)));
            Assert.Equal(new Rectangle(240, 0, 1440, 1080), Geometry.Cover(new Rectangle(0, 0, 1920, 1080), new Size(4, 3)));
            // The display is 300 to a 400 source, so 10 and 110 scale to 13.3 and 146.7, giving 13
            // and 147, and the bottom 300 becomes 400.
            Assert.Equal(Rectangle.FromLTRB(13, 0, 147, 400), Geometry.DisplaySelectionToSource(Rectangle.FromLTRB(10, 0, 110, 300), new Size(300, 300), new Rectangle(0, 0, 400, 400)));
            Assert.True(Geometry.MinimapFramePlausible(new Rectangle(20, 40, 200, 120), render, source, source, false));
            Assert.False(Geometry.MinimapFramePlausible(new Rectangle(400, 40, 200, 120), render, source, source, false));
            // The x scale is 2 and the y scale 2.5, so the y correction is 2.5/2 = 1.25.
            Assert.Equal(1.25f, Geometry.AnalysisYCorrection(new Rectangle(0, 0, 800, 400), new Rectangle(0, 0, 1600, 1000)));
        }
    }
}
