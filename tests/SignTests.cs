/*
 * Drives the built app end to end through SignRun. Each test scripts pen strokes and taps in
 * window coordinates, runs the app, then checks the SignStatus written to the settings file, the
 * saved image and the message boxes that were shown. Ink counts the dark, opaque pixels in a
 * rectangle, and AssertStroke uses it to check that a stroke lies inside an expected band. The
 * tests run one at a time because each run picks a display number by looking for the first free
 * lock file.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SignApp.Tests
{
    public class SignTests
    {
        /// <summary>
        /// Pixels inside r that the pen left: opaque and dark.
        /// </summary>
        private static int Ink(Bitmap image, Rectangle r)
        {
            int n = 0;
            // Rectangle is a struct, so the clip changes only this copy, and GetPixel stays inside
            // the image.
            r.Intersect(new Rectangle(Point.Empty, image.Size));
            for (int y = r.Top; y < r.Bottom; y++)
            {
                for (int x = r.Left; x < r.Right; x++)
                {
                    Color c = image.GetPixel(x, y);
                    // A pixel counts when it is at least half opaque and its red channel is below
                    // 200, so transparent or white background adds nothing.
                    if (c.A >= 128 && c.R < 200)
                    {
                        n++;
                    }
                }
            }
            return n;
        }

        /// <summary>
        /// Asserts that the saved image has the given size and ink inside band only, at both of
        /// its ends and across its middle.
        /// </summary>
        private static void AssertStroke(SignRun run, Size size, Rectangle band)
        {
            using (Bitmap image = new Bitmap(run.ImagePath))
            {
                Assert.Equal(size, image.Size);
                // A 30-pixel strip at each end of the band and a one-pixel column at its middle
                // must each hold ink.
                Assert.True(Ink(image, new Rectangle(band.Left, band.Top, 30, band.Height)) > 0);
                Assert.True(Ink(image, new Rectangle(band.Right - 30, band.Top, 30, band.Height)) > 0);
                Assert.True(Ink(image, new Rectangle(band.Left + band.Width / 2, band.Top, 1, band.Height)) > 0);
                // The band's count must equal the whole image's count, so no ink may lie outside
                // the band.
                Assert.Equal(Ink(image, band), Ink(image, new Rectangle(Point.Empty, image.Size)));
            }
        }

        [Fact]
        public void CloseTapWritesStatusZeroAndSavesNoImage()
        {
            using (SignRun run = new SignRun())
            {
                run.Stroke(new Point(100, 150), new Point(700, 150));
                // Button(0) is at (800/3*0 + 133, 350 - 25) = (133, 325), inside the window.
                run.Tap(run.Button(0));
                Assert.True(run.Run());
                Assert.Equal("0", run.Status);
                Assert.False(File.Exists(run.ImagePath));
                // The close path must show no message box.
                Assert.Empty(run.Messages);
            }
        }

        [Fact]
        public void OkTapWritesStatusTwoAndSavesTheScaledStroke()
        {
            using (SignRun run = new SignRun())
            {
                run.Stroke(new Point(100, 150), new Point(700, 150));
                // Button(2) is at (266*2 + 133, 325) = (665, 325).
                run.Tap(run.Button(2));
                Assert.True(run.Run());
                Assert.Equal("2", run.Status);
                // The 800x300 capture above the buttons is scaled to 800x350: y 150 becomes 175.
                AssertStroke(run, new Size(800, 350), new Rectangle(90, 160, 620, 30));
                Assert.Empty(run.Messages);
            }
        }

        [Fact]
        public void EscWritesStatusZeroAndSavesNoImage()
        {
            // Escape is sent over the window from the third second on, and the stroke alone never
            // ends the run.
            using (SignRun run = new SignRun { Key = "Escape" })
            {
                run.Stroke(new Point(100, 150), new Point(700, 150));
                Assert.True(run.Run());
                Assert.Equal("0", run.Status);
                Assert.False(File.Exists(run.ImagePath));
            }
        }

        [Fact]
        public void ClearWipesTheStrokesBeforeIt()
        {
            using (SignRun run = new SignRun())
            {
                // This first stroke would scale to y 70 and falls outside the later band, so the
                // last check in AssertStroke proves that Clear wiped it.
                run.Stroke(new Point(100, 60), new Point(700, 60));
                // Button(1) is at (266 + 133, 325) = (399, 325).
                run.Tap(run.Button(1));
                run.Stroke(new Point(100, 240), new Point(700, 240));
                run.Tap(run.Button(2));
                Assert.True(run.Run());
                // y 240 becomes 280; y 60 (70) holds nothing.
                AssertStroke(run, new Size(800, 350), new Rectangle(90, 265, 620, 30));
            }
        }

        [Theory]
        [InlineData("bmp", new byte[] { 0x42, 0x4D })]
        [InlineData("jpg", new byte[] { 0xFF, 0xD8 })]
        [InlineData("Bmp", new byte[] { 0x89, 0x50, 0x4E, 0x47 })]
        public void SaveFileFormatPicksTheEncoder(string format, byte[] magic)
        {
            using (SignRun run = new SignRun())
            {
                // The image is saved at half size here: 800x300 captured becomes 400x175, so y 150
                // becomes 150 * 175 / 300 = 87.5, which is 87.
                run.Set("SaveFileFormat", format);
                run.Set("SaveImageWidth", "400");
                run.Set("SaveImageHeight", "175");
                run.Stroke(new Point(100, 150), new Point(700, 150));
                run.Tap(run.Button(2));
                Assert.True(run.Run());
                // Only the leading bytes are compared. "Bmp" expects different bytes from "bmp",
                // so the format value is matched with its case.
                Assert.Equal(magic, File.ReadAllBytes(run.ImagePath).Take(magic.Length).ToArray());
                // Black ink on white in BMP and JPEG too: y 150 becomes 87.
                AssertStroke(run, new Size(400, 175), new Rectangle(45, 75, 310, 25));
            }
        }

        [Fact]
        public void SettingsPlaceTheWindowButtonsAndPenWidth()
        {
            // The capture here is 400 - 80 = 320 high, and the image is saved at 600x320, so
            // strokes are not scaled. Button(1) is at (300, 360).
            using (SignRun run = new SignRun { SignLeft = 100, SignTop = 50, SignWidth = 600, SignHeight = 400, ButtonHeight = 80 })
            {
                // A maximum not above the minimum becomes the minimum plus one: full pressure draws 9 wide.
                run.Set("PenWidthMin", "8");
                // A maximum of 3 lies below the minimum of 8.
                run.Set("PenWidthMax", "3");
                run.Set("SaveImageWidth", "600");
                run.Set("SaveImageHeight", "320");
                run.Stroke(new Point(50, 100), new Point(550, 100));
                run.Tap(run.Button(1));
                // A pressure of 2048 equals the maximum written into the pen file's header, which
                // is full pressure.
                run.Stroke(new Point(50, 200), new Point(550, 200), 2048);
                run.Tap(run.Button(2));
                Assert.True(run.Run());
                Assert.Equal("2", run.Status);
                AssertStroke(run, new Size(600, 320), new Rectangle(40, 185, 520, 30));
                using (Bitmap image = new Bitmap(run.ImagePath))
                {
                    // The one-pixel column counts the rows of ink across the line at x 300, so 8
                    // to 10 allows the expected 9 with one pixel of slack.
                    Assert.InRange(Ink(image, new Rectangle(300, 185, 1, 30)), 8, 10);
                }
            }
        }

        /// <summary>
        /// Xvfb lays both screens at the origin, so the rightmost is the first one found.
        /// </summary>
        [Theory]
        [InlineData("left;signotec 10.1", 1)]
        [InlineData("left;right", 0)]
        public void ScreenChoiceTakesTheNamedElseTheRightmostScreen(string names, int screen)
        {
            using (SignRun run = new SignRun { SignLeft = 100, SignTop = 100 })
            {
                // Two Xinerama screens. Screen tells SignRun which one the pen coordinates are
                // mapped onto.
                run.Screens = "+xinerama -screen 0 1280x800x24 -screen 1 1024x768x24";
                run.Screen = screen == 0 ? new Rectangle(0, 0, 1280, 800) : new Rectangle(0, 0, 1024, 768);
                // In the first case the second name picks screen 1. In the second case neither
                // name is picked, so screen 0 is used.
                run.Env["MONITOR_NAMES"] = names;
                run.Stroke(new Point(100, 150), new Point(700, 150));
                run.Tap(run.Button(2));
                Assert.True(run.Run());
                AssertStroke(run, new Size(800, 350), new Rectangle(90, 160, 620, 30));
            }
        }

        [Fact]
        public void PortraitScreenSwapsAndMirrorsTheAxes()
        {
            // On a portrait screen SignRun takes tablet X from y and tablet Y from the mirrored x.
            // For example, (100, 50) is at (100, 500) on screen, giving tablet X = ceil(500 *
            // 10000 / 1280) = 3907 and tablet Y = (800 - 100) * 8000 / 800 = 7000.
            using (SignRun run = new SignRun { SignLeft = 0, SignTop = 450, AxisX = 10000, AxisY = 8000 })
            {
                run.Screens = "-screen 0 800x1280x24";
                run.Screen = new Rectangle(0, 0, 800, 1280);
                run.Stroke(new Point(100, 50), new Point(700, 250));
                run.Tap(run.Button(2));
                Assert.True(run.Run());
                using (Bitmap image = new Bitmap(run.ImagePath))
                {
                    // A diagonal from the top left to the bottom right: y 50 and 250 become 58 and 292.
                    Assert.True(Ink(image, new Rectangle(90, 45, 30, 30)) > 0);
                    Assert.True(Ink(image, new Rectangle(680, 275, 30, 30)) > 0);
                    // The top right and bottom left must be blank, which rules out a diagonal with
                    // a swapped or mirrored direction.
                    Assert.Equal(0, Ink(image, new Rectangle(400, 0, 400, 100)) + Ink(image, new Rectangle(0, 250, 400, 100)));
                }
            }
        }

        [Theory]
        [InlineData("no driver", "加载失败, 126")]
        [InlineData("no export", "函数不存在")]
        [InlineData("no pad", "无设备")]
        [InlineData("pad fails", "无法开启设备")]
        [InlineData("no user32", "无法开启程序")]
        public void StartFailureShowsItsMessageAndEnds(string failure, string message)
        {
            using (SignRun run = new SignRun())
            {
                string driver = Path.Combine(run.Dir, "VIEW_SIGN.dll");
                // Each case breaks one step of startup: the driver file is gone, the driver is
                // replaced by a library without its exports, the pen variable is unset, the pen
                // file sits in a folder that doesn't exist, or the user32 library is gone.
                switch (failure)
                {
                    case "no driver": File.Delete(driver); break;
                    case "no export": File.Copy(Path.Combine(run.Dir, "libuser32.so"), driver, true); break;
                    case "no pad": run.Env["VIEW_SIGN_PEN"] = null; break;
                    case "pad fails": run.Env["VIEW_SIGN_PEN"] = Path.Combine(run.Dir, "missing", "pen.txt"); break;
                    case "no user32": File.Delete(Path.Combine(run.Dir, "libuser32.so")); break;
                }
                Assert.True(run.Run());
                // Exactly one message box, the one for that failure.
                Assert.Equal(new[] { message }, run.Messages);
                // The status stays at the 1 the constructor wrote, because no signature ended.
                Assert.Equal("1", run.Status);
            }
        }

        [Fact]
        public void MissingConfigKeepsDefaultsAndOkSaysSo()
        {
            // A null Config makes Run delete the settings file before the app starts.
            using (SignRun run = new SignRun { Config = null })
            {
                run.Stroke(new Point(100, 150), new Point(700, 150));
                run.Tap(run.Button(2));
                Assert.True(run.Run());
                // The first box reports the settings file that can't be opened, and the second
                // comes from Ok.
                Assert.Equal("签名屏配置文件无法打开!", run.Messages.First());
                Assert.Equal(2, run.Messages.Count);
            }
        }

        [Fact]
        public void MissingStatusNodeCloseSaysSo()
        {
            using (SignRun run = new SignRun())
            {
                // Removes the SignStatus node before the file is written.
                run.Set("SignStatus", null);
                run.Stroke(new Point(100, 150), new Point(700, 150));
                run.Tap(run.Button(0));
                Assert.True(run.Run());
                Assert.Equal(new[] { "签名屏写入状态失败!" }, run.Messages);
                // Status reads null because the node is still missing after the run.
                Assert.Null(run.Status);
                // Close saves no image, even when writing the status failed.
                Assert.False(File.Exists(run.ImagePath));
            }
        }
    }
}
