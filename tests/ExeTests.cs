/*
 * Starts the built executable under mono as a child process and checks what it writes to standard
 * output or to an image file. Run fails the test on a timeout or a nonzero exit code, using
 * standard error as the message.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace WelvaTia.Tests {
    // Runs the built WelvaTia.exe as a user does: mono WelvaTia.exe ARGS (under stubs/run, for --selftest).
    public class ExeTests {
        static string Run(string args) {
            var psi = new ProcessStartInfo("mono", "\"" + typeof(App).Assembly.Location + "\" " + args) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using (var p = Process.Start(psi)) {
                // Standard output is read to its end before waiting, so a full pipe cannot block
                // the child.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                // The standard error text becomes the assertion message when the exit code is not
                // zero.
                Assert.True(p.ExitCode == 0, p.StandardError.ReadToEnd());
                return output;
            }
        }

        [Fact]
        public void SampleDrawsFourBadgesInLogicColours() {
            string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            Run("--sample " + png);
            using (var bmp = new Bitmap(png)) {
                // Each sampled point is 5 px right of a badge's left edge at mid height, so it
                // lands on background colour rather than on a glyph.
                Assert.Equal(new Size(300, 70), bmp.Size);
                // あ, A, カ at x 10, 76, 142 (52 px wide), then A ⇪ at 208; a point inside each left edge.
                Assert.Equal(Logic.Back("あ", false).ToArgb(), bmp.GetPixel(15, 35).ToArgb());
                Assert.Equal(Logic.Back("A", false).ToArgb(), bmp.GetPixel(81, 35).ToArgb());
                Assert.Equal(Logic.Back("カ", false).ToArgb(), bmp.GetPixel(147, 35).ToArgb());
                Assert.Equal(Logic.Back("A", true).ToArgb(), bmp.GetPixel(213, 35).ToArgb());
            }
            File.Delete(png);
        }

        [Fact]
        public void SelfTestReadsHiraganaKatakanaAndOff() {
            Assert.Equal("on=あ kata=カ off=A", Run("--selftest").Trim());
        }
    }
}
