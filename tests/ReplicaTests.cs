using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace HuntMultiView.Tests
{
    // The replica form itself, shown on the test display, with the Windows API stand-in.
    public class ReplicaTests
    {
        public ReplicaTests()
        {
            TestHome.Reset();
            // Labels measure their text as the program's Main sets them to.
            Application.SetCompatibleTextRenderingDefault(false);
        }

        internal static void Pump(Func<bool> until)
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

        internal static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k))); }

        // How many bytes another program (xclip) gets when it asks the clipboard for the image; the
        // program converts the image while this loop pumps its events.
        internal static long ClipboardImageBytes()
        {
            var xclip = Process.Start(new ProcessStartInfo("xclip", "-o -selection clipboard -t BITMAP") { UseShellExecute = false, RedirectStandardOutput = true });
            var output = new MemoryStream();
            Task reading = xclip.StandardOutput.BaseStream.CopyToAsync(output);
            Pump(() => xclip.HasExited);
            reading.Wait(5000);
            return output.Length;
        }

        [Fact]
        public void HubShowsTheWholeRecorderCardAndItsCopiedImageStaysOnTheClipboard()
        {
            using (var form = new MultiViewForm(null))
            {
                form.Show();
                HuntSlotSession s = form.GetHuntSession(0);
                s.Start = new HuntReading { Meso = 1234567890, Fragments = 37, ExpPercentMilli = 12345, MesoCrop = new Bitmap(200, 30) };
                s.End = new HuntReading { Meso = 1284567890, Fragments = 49, ExpPercentMilli = 13123 };
                s.StartUtc = DateTime.UtcNow.AddMinutes(-30);
                s.EndUtc = DateTime.UtcNow;
                s.ComputeResults();
                form.ShowHuntHub(1);
                Pump(() => false);
                Control hub = Application.OpenForms.OfType<HuntHubForm>().Single();
                Label meso = All(hub).OfType<Label>().Single(l => l.Text == "12억 3456만 7890");
                Control card = meso;
                while (!(card is HuntSlotCard)) card = card.Parent;
                // The meso stays on one line, so the EXP row keeps its place in the value table.
                Label exp = All(card).OfType<Label>().Single(l => l.Text == "13.123%");
                Assert.Equal(All(card).OfType<Label>().Single(l => l.Text == "37개").Height, meso.Height);
                Assert.True(exp.Bottom <= exp.Parent.Height);
                Button copy = All(card).OfType<Button>().Single(b => b.Text == "결과 이미지 복사");
                Control outer = copy.Parent.Parent;
                // The bottom buttons' row lies inside the card.
                Assert.True(copy.Parent.Bottom <= outer.Height && outer.Bottom <= card.ClientSize.Height);
                for (int i = 0; i < 2; i++)
                {
                    copy.PerformClick();
                    Assert.True(ClipboardImageBytes() > 1000);
                }
                form.Close();
            }
        }
    }
}
