/*
 * Tests Ui and AppTheme helpers: the short Korean money text, how ResultCard grows with rows and
 * long values, the split page's result image staying on the clipboard, and a button restyled from
 * primary to plain.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace HuntMultiView.Tests
{
    public class ViewKitTests
    {
        [Fact]
        public void ShortMoneyCutsToOneUnitWithoutRoundingUp()
        {
            // Keeps one decimal of the largest unit and truncates. For example, 1,534,000,000 is
            // 15.34억, shown as "15.3억", and 199,990,000 is 1.9999억, shown as "1.9억" and not "2억".
            Assert.Equal("15.3억", Ui.Short(1534000000));
            Assert.Equal("1.9억", Ui.Short(199990000));
            // A whole number of units drops the ".0".
            Assert.Equal("1억", Ui.Short(100000000));
            Assert.Equal("1.2조", Ui.Short(1250000000000));
            // Below 1억 the value shows in 만 and is still truncated: 9999.9999만 becomes "9999만".
            Assert.Equal("9999만", Ui.Short(99999999));
            Assert.Equal("-3500만", Ui.Short(-35000000));
            // Below 10,000 the number shows in full with a thousands separator.
            Assert.Equal("9,999", Ui.Short(9999));
        }

        [Fact]
        public void ResultCardGrowsRowByRowAndFitsItsWidestValue()
        {
            var rows = Enumerable.Range(1, 4).Select(i => new KeyValuePair<string, string>("메소 " + i, "+" + i + "억")).ToList();
            string longValue = "+1234조 5678억 9012만 3456 메소 " + new string('9', 30);
            using (var one = Ui.ResultCard("결과", "2026.05.14", rows.Take(1).ToList()))
            using (var two = Ui.ResultCard("결과", "2026.05.14", rows.Take(2).ToList()))
            using (var four = Ui.ResultCard("결과", "2026.05.14", rows))
            using (var wide = Ui.ResultCard("결과", "2026.05.14", new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("메소", longValue) }))
            {
                Assert.True(two.Height > one.Height);
                // Each added row costs the same height, so going from two rows to four adds twice
                // what going from one to two did.
                Assert.Equal(2 * (two.Height - one.Height), four.Height - two.Height);
                Assert.Equal(one.Width, four.Width);
                // A very long value widens the card instead of wrapping, so its height matches the
                // one-row card.
                Assert.Equal(one.Height, wide.Height);
                using (var f = AppTheme.NumberFont(12f, System.Drawing.FontStyle.Bold))
                    Assert.True(wide.Width > AppTheme.TextWidth(longValue, f) + AppTheme.Px(48));
            }
        }

        [Fact]
        public void SplitResultImageStaysOnTheClipboardUntilTheNextCopy()
        {
            using (var page = new SplitPage())
            using (var form = new System.Windows.Forms.Form())
            {
                form.Controls.Add(page);
                form.Show();
                // Gives the first text box a meso amount so the result image has content to copy.
                ReplicaTests.All(page).OfType<System.Windows.Forms.TextBox>().First().Text = "1530000000";
                var copy = ReplicaTests.All(page).OfType<System.Windows.Forms.Button>().Single(b => b.Text == "결과 이미지 복사");
                // Each of the two copies must still be readable by another process through
                // ClipboardImageBytes.
                for (int i = 0; i < 2; i++)
                {
                    copy.PerformClick();
                    Assert.True(ReplicaTests.ClipboardImageBytes() > 1000);
                }
            }
        }

        [Fact]
        public void ButtonStyledPrimaryThenPlainStaysPlainWhenReenabled()
        {
            using (var button = new System.Windows.Forms.Button())
            {
                AppTheme.StyleButton(button, true);
                Assert.Equal(AppTheme.Accent, button.BackColor);
                // After a primary style, restyling as plain and toggling Enabled must leave the
                // Surface color, not bring back Accent.
                AppTheme.StyleButton(button, false);
                button.Enabled = false;
                button.Enabled = true;
                Assert.Equal(AppTheme.Surface, button.BackColor);
            }
        }
    }
}
