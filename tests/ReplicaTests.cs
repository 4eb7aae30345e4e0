using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace HuntMultiView.Tests
{
    // The replica form itself, shown on the test display, with the Windows API stand-in.
    public class ReplicaTests
    {
        public ReplicaTests() { TestHome.Reset(); }

        static void Pump(Func<bool> until)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(5);
            do Application.DoEvents(); while (!until() && DateTime.UtcNow < end);
        }

        [Fact]
        public void StartsWithTheNamedPresetAndSplitsMainFrameAndSidePane()
        {
            new PresetStore().Upsert(new Preset
            {
                Name = "grid", SchemaVersion = 10, X = 40, Y = 40, Width = 1000, Height = 500,
                LayoutMode = LayoutModes.Grid, WindowAspectSizingMode = 2,
                SideEnabledMode = 1, SideOnLeft = 1, SideSplitMilli = 700, Slots = new List<PresetSlot>(),
            });
            using (var form = new MultiViewForm("grid"))
            {
                form.Show();
                Pump(() => form.ClientSize.Width == 1000);
                Rectangle[] rects = form.GetSlotRectsSnapshot();
                Size client = form.ClientSize;
                // Side on the left with 30 % of the width; the main frame's 2×2 grid fills the rest.
                Assert.Equal(client.Width - 700, rects[0].X);
                Assert.Equal(client.Width, rects[1].Right);
                Assert.Equal(rects[0].Bottom, rects[2].Y);
                Assert.Equal(0, rects[4].X);
                Assert.Equal(300, rects[4].Width);

                form.SetSideEnabled(false);
                form.SetLayout(LayoutModes.Dual);
                rects = form.GetSlotRectsSnapshot();
                // A side that was opened leaves a 28 px restore strip on its edge.
                Assert.Equal(28, rects[0].X);
                Assert.Equal(client.Width, rects[1].Right);
                Assert.True(rects[2].IsEmpty && rects[4].IsEmpty);
                form.Close();
            }
        }
    }
}
