/*
 * Table checks for the pure helpers in Logic, covering IME mode letters, labels, colours,
 * full-screen detection, badge placement and the settings-file format.
 */
using System.Collections.Generic;
using System.Drawing;
using Xunit;

namespace WelvaTia.Tests {
    public class LogicTests {
        /// <summary>
        /// With the Windows IME_CMODE values native 1, katakana 2 and full shape 8, 0xB means
        /// full-width katakana, 0x3 half-width katakana and 0x8 alone full-width Latin.
        /// </summary>
        [Theory]
        [InlineData(false, 0x9, "A")]     // IME off wins over any bits
        [InlineData(true, 0x9, "あ")]
        [InlineData(true, 0xB, "カ")]
        [InlineData(true, 0x3, "ｶ")]
        [InlineData(null, 0x1, "あ")]     // open unknown, native bit decides
        [InlineData(null, 0x8, "")]       // open unknown, no native bit: nothing
        [InlineData(true, 0x8, "Ａ")]
        [InlineData(true, 0x0, "A")]
        public void Mode(bool? open, int conv, string want) {
            Assert.Equal(want, Logic.Mode(open, conv));
        }

        /// <summary>
        /// Caps adds ⇪ after a space, or stands alone when there is no mode.
        /// </summary>
        [Theory]
        [InlineData("あ", false, "あ")]
        [InlineData("あ", true, "あ ⇪")]
        [InlineData("", true, "⇪")]
        [InlineData("", false, "")]
        public void Label(string mode, bool caps, string want) {
            Assert.Equal(want, Logic.Label(mode, caps));
        }

        [Fact]
        public void Back() {
            Color red = Color.FromArgb(220, 60, 50), orange = Color.FromArgb(245, 158, 11), grey = Color.FromArgb(90, 90, 96);
            // Caps lock gives red whatever the mode, even when there is no mode; katakana gives
            // orange and plain A gives grey.
            Assert.Equal(red, Logic.Back("A", true));
            Assert.Equal(red, Logic.Back("", true));
            Assert.Equal(orange, Logic.Back("カ", true));
            Assert.Equal(grey, Logic.Back("A", false));
        }

        [Fact]
        public void Fullscreen() {
            var mon = new Rectangle(0, 0, 1920, 1080);
            Assert.True(Logic.Fullscreen(mon, mon));
            // A window that overshoots the monitor by 8 px on every side still counts as full
            // screen, while one 40 px short in height does not.
            Assert.True(Logic.Fullscreen(Rectangle.FromLTRB(-8, -8, 1928, 1088), mon));
            Assert.False(Logic.Fullscreen(Rectangle.FromLTRB(0, 0, 1920, 1040), mon));
        }

        [Fact]
        public void Near() {
            var wa = new Rectangle(0, 0, 1000, 800);
            var box = new Size(60, 36);
            Assert.Equal(new Point(114, 114), Logic.Near(new Point(100, 100), box, wa, 14));
            // Where 994 would pass the right edge, the box flips to the other side of the cursor:
            // 980-14-60=906 and 790-14-36=740.
            Assert.Equal(new Point(906, 740), Logic.Near(new Point(980, 790), box, wa, 14));
            // Flipping to 30-14-990 would still leave the area, so the result is clamped to the
            // top-left corner at 0,0.
            Assert.Equal(new Point(0, 0), Logic.Near(new Point(30, 20), new Size(990, 790), wa, 14));
        }

        [Fact]
        public void ParseIniAndToIni() {
            var d = new Dictionary<string, string> { { "show", "always" }, { "size", "大" }, { "caps", "0" } };
            Assert.Equal(d, Logic.ParseIni(Logic.ToIni(d)));
            // Lines without a key are dropped, keys and values are trimmed, CRLF is handled, and a
            // later duplicate key overrides an earlier one.
            Assert.Equal(new Dictionary<string, string> { { "a", "2" } }, Logic.ParseIni("junk\n=x\na=1\r\n a = 2 \n"));
            Assert.Empty(Logic.ParseIni(null));
        }
    }
}
