/*
 * Checks the list's busy-time bookkeeping, CardRenderer's duration text, Theme's text drawing and
 * measuring, and UiButton's painting and font handling. Pixel checks paint onto small bitmaps and
 * scan them for bright ink. Tests that change the shared Theme.Scale set it to 1 and put the old
 * value back at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VediCom.Tests
{
    /// <summary>Rules of the painted list and of Theme's text that the cards rest on.</summary>
    public class ViewTests
    {
        /// <summary>
        /// Builds a port status with one usage per process id, so calling it with no ids gives a
        /// port that nobody holds.
        /// </summary>
        private static PortStatus Busy(string name, params int[] pids)
        {
            PortStatus status = new PortStatus { Info = new PortInfo { PortName = name } };
            foreach (int pid in pids) status.Usages.Add(new PortUsage { ProcessId = pid });
            return status;
        }

        [Fact]
        public void BusyTimeRestartsOnlyWhenTheHoldersChange()
        {
            using (PortListView list = new PortListView())
            {
                // The dictionary is read again after each SetPorts call, so the test relies on the
                // list updating this same instance.
                Dictionary<string, DateTime> since = StandIns.Get<Dictionary<string, DateTime>>(list, "_busySince");
                list.SetPorts(new List<PortStatus> { Busy("COM3", 40, 812) });
                DateTime first = since["COM3"];
                // The pause lets the clock move forward, so that a restarted time can compare
                // strictly later at the check below.
                Thread.Sleep(30);
                // Lower-case name and swapped ids: the assertion requires the key to match
                // regardless of case and the holder order to be ignored.
                list.SetPorts(new List<PortStatus> { Busy("com3", 812, 40) });
                Assert.Equal(first, since["COM3"]);
                // One holder fewer counts as a change, so the start time is reset.
                list.SetPorts(new List<PortStatus> { Busy("COM3", 40) });
                Assert.True(since["COM3"] > first);
                // With no holders left, the entry is removed instead of kept.
                list.SetPorts(new List<PortStatus> { Busy("COM3") });
                Assert.Empty(since);
            }

            // The private static formatter is called through reflection: 59.9 s gives "da 59 s",
            // so seconds are cut off, not rounded; 3725 s is 1 h 2 min 5 s and shows as "da 1 h 2
            // min".
            MethodInfo format = typeof(CardRenderer).GetMethod("FormatDuration", BindingFlags.Static | BindingFlags.NonPublic);
            Func<double, object> text = seconds => format.Invoke(null, new object[] { TimeSpan.FromSeconds(seconds) });
            Assert.Equal(new object[] { "da meno di 1 s", "da 59 s", "da 2 min", "da 1 h 2 min" },
                         new[] { text(0.5), text(59.9), text(150), text(3725) });
        }

        [Fact]
        public void TextIsCentredVerticallyAndEmptyTextDrawsNothing()
        {
            float scale = Theme.Scale;
            Theme.Scale = 1f;
            using (Bitmap bitmap = new Bitmap(200, 60))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Font font = Theme.FontUi(8f, FontStyle.Bold))
            {
                // A black background makes any drawn pixel show up as ink.
                g.Clear(Color.Black);
                Rectangle pill = new Rectangle(10, 10, 180, 40);
                Theme.DrawText(g, null, font, Color.White, pill);
                Theme.DrawText(g, "", font, Color.White, pill, TextFormatFlags.HorizontalCenter);
                Assert.Equal(0, Theme.MeasureText(g, null, font));
                // InkTop returns -1 when no row has ink, so null and empty text must leave the
                // bitmap untouched.
                Assert.Equal(-1, InkTop(bitmap));

                Theme.DrawText(g, "LIVE & PAUSA", font, Color.White, pill, TextFormatFlags.HorizontalCenter);
                int top = InkTop(bitmap), bottom = InkBottom(bitmap);
                // The pill's middle is at y = 10 + 40 / 2 = 30, so the middle of the ink must lie
                // between 27 and 33.
                Assert.InRange((top + bottom) / 2f, pill.Y + pill.Height / 2f - 3f, pill.Y + pill.Height / 2f + 3f);
                Assert.True(Theme.MeasureText(g, "LIVE & PAUSA", font) > Theme.MeasureText(g, "LIVE", font));
            }
            Theme.Scale = scale;
        }

        [Fact]
        public void ButtonDrawsTheTextAfterTheGlyphAndDisposesOnlyItsOwnFont()
        {
            float scale = Theme.Scale;
            Theme.Scale = 1f;
            using (UiButton button = new UiButton { Text = "Aggiorna ora", StyleKind = UiButton.Style.Primary, Size = new Size(240, 36) })
            {
                Func<int> inkWidth = () =>
                {
                    using (Bitmap bitmap = new Bitmap(240, 36))
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        StandIns.Call(button, "OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, 240, 36)));
                        int left = -1, right = -1;
                        // The scan skips a 3-pixel margin on every side, leaving out pixels at the
                        // button's edge.
                        for (int x = 3; x < 237; x++)
                            for (int y = 3; y < 33; y++)
                                if (bitmap.GetPixel(x, y).R > 150) { if (left < 0) left = x; right = x; }
                        // This is the distance between the leftmost and rightmost bright columns,
                        // not a count of bright pixels.
                        return right - left;
                    }
                };
                int alone = inkWidth();
                button.Glyph = "#";
                // The glyph must add more than 8 pixels of width, so it is drawn beside the text
                // and not on top of it.
                Assert.True(inkWidth() > alone + 8);

                // A font set on the button stays usable by its other users once replaced.
                using (Font shared = Theme.FontUi(9f))
                using (Font other = Theme.FontUi(10f))
                {
                    button.Font = shared;
                    button.Font = other;
                    Assert.True(shared.GetHeight() > 0f);
                }
            }
            Theme.Scale = scale;
        }

        private static bool Ink(Bitmap bitmap, int y)
        {
            // A row counts as ink when any pixel's green value is above 100, which white text on
            // black meets.
            for (int x = 0; x < bitmap.Width; x++) if (bitmap.GetPixel(x, y).G > 100) return true;
            return false;
        }

        private static int InkTop(Bitmap bitmap)
        {
            for (int y = 0; y < bitmap.Height; y++) if (Ink(bitmap, y)) return y;
            return -1;
        }

        private static int InkBottom(Bitmap bitmap)
        {
            for (int y = bitmap.Height - 1; y >= 0; y--) if (Ink(bitmap, y)) return y;
            return -1;
        }
    }
}
