/*
 * Drives the tray program inside the test process by writing its settings file, building App
 * objects and reaching their private tray icon and badge through reflection. IME state is set
 * through the Imm calls and input events are injected with StubInput, then the WinForms queue is
 * pumped so the app can react before the assertions. Every App a test creates is kept in a list so
 * Dispose can hide its icon and close its windows. The fixture's static constructor points
 * XDG_DATA_HOME at a fresh temporary directory shared by all tests in the class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WelvaTia.Tests {
    // The tray program in this process, on the Windows stand-in of stubs/ (run through stubs/run).
    public class AppTests : IDisposable {
        // The stand-in's one call that is not Windows': delivers an input event to the hooks.
        [DllImport("user32.dll")] static extern bool StubInput(uint what);

        /// <summary>
        /// A new Guid per run gives each run its own data directory, so an earlier run's settings
        /// are never read back.
        /// </summary>
        static readonly string Data = Path.Combine(Path.GetTempPath(), "welvatia-" + Guid.NewGuid());
        static readonly string Ini = Path.Combine(Data, "SolsavikTools", "ime-indicator.ini");
        readonly List<App> apps = new List<App>();

        /// <summary>
        /// Set once before any App exists, so the settings file the tests write under Data is the
        /// one the app reads and saves.
        /// </summary>
        static AppTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data); }
        /// <summary>
        /// xUnit builds a new instance for each test, so clearing this here stops the full-screen
        /// test's value from reaching later tests.
        /// </summary>
        public AppTests() { Environment.SetEnvironmentVariable("WIN32_FOREGROUND", null); }

        public void Dispose() {
            // The icon is hidden before closing so no tray icon outlives the test.
            foreach (var app in apps) { Field<NotifyIcon>(app, "tray").Visible = false; Field<Badge>(app, "badge").Close(); app.Close(); }
        }

        static T Field<T>(App app, string name) {
            // A mistyped name makes GetField return null, and the test then fails with a
            // NullReferenceException rather than a clear message.
            return (T)typeof(App).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
        }

        static void Pump(int ms) {
            var sw = Stopwatch.StartNew();
            // Runs at least once, then keeps dispatching messages and timers until ms have passed,
            // so timer-driven hiding and repositioning can happen.
            do { Application.DoEvents(); Thread.Sleep(10); } while (sw.ElapsedMilliseconds < ms);
        }

        static void Ime(bool open, int conv) {
            // Handle 1 is the window whose context the tests read and change; the context is
            // released after use.
            IntPtr imc = NativeMethods.ImmGetContext(new IntPtr(1));
            NativeMethods.ImmSetOpenStatus(imc, open);
            NativeMethods.ImmSetConversionStatus(imc, conv, 0);
            NativeMethods.ImmReleaseContext(new IntPtr(1), imc);
        }

        /// <summary>
        /// Builds the App without showing it, so nothing is shown and no message loop runs until a
        /// test asks.
        /// </summary>
        App New(string ini) {
            Directory.CreateDirectory(Path.GetDirectoryName(Ini));
            File.WriteAllText(Ini, ini);
            var app = new App();
            apps.Add(app);
            return app;
        }

        // Writes the settings, then starts the App as Main does: shown once, hooks in, first Check.
        App Start(string ini) {
            var app = New(ini);
            app.Show();
            Pump(200);
            return app;
        }

        static ToolStripMenuItem Item(ToolStripItemCollection items, string text) {
            return items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
        }

        [Fact]
        public void SwitchingShowsTheNewModeThenHides() {
            bool caps;
            Ime(false, 0);
            var app = Start("show=flash");
            var badge = Field<Badge>(app, "badge");
            Assert.True(badge.Visible);
            // With the IME off the first label is whatever App.Read reports, with caps display
            // off.
            Assert.Equal(Logic.Label(App.Read(out caps), false), badge.Label);

            Ime(true, NativeMethods.IME_CMODE_NATIVE | NativeMethods.IME_CMODE_FULLSHAPE);
            // A key-up makes the app check the IME again and show the new mode.
            Assert.True(StubInput(NativeMethods.WM_KEYUP));
            Pump(200);
            Assert.Equal("あ", badge.Label);
            Assert.Equal(Color.FromArgb(245, 158, 11), badge.Col);
            Assert.Equal("ネコあA（あ）", Field<NotifyIcon>(app, "tray").Text);

            Ime(true, NativeMethods.IME_CMODE_NATIVE | NativeMethods.IME_CMODE_KATAKANA | NativeMethods.IME_CMODE_FULLSHAPE);
            // A foreground change also triggers a check; the badge is still visible 200 ms after
            // the switch.
            Assert.True(StubInput(NativeMethods.EVENT_SYSTEM_FOREGROUND));
            Pump(200);
            Assert.Equal("カ", badge.Label);
            Assert.True(badge.Visible);
            // By about 1600 ms after the switch the flash badge has hidden again.
            Pump(1400);
            Assert.False(badge.Visible);
        }

        [Fact]
        public void AlwaysModeFollowsTheMouse() {
            Ime(false, 0);
            var app = Start("show=always");
            var badge = Field<Badge>(app, "badge");
            Cursor.Position = new Point(300, 200);
            Assert.True(StubInput(NativeMethods.WM_MOUSEMOVE));
            // In always mode the badge stays up well past the flash time.
            Pump(1400);
            Assert.True(badge.Visible);
            Point mp = Cursor.Position;
            // Offset 14 to the cursor, clamped to the working area of the cursor's screen.
            Assert.Equal(Logic.Near(mp, badge.Size, Screen.FromPoint(mp).WorkingArea, 14), badge.Location);

            // Back in flash mode, the mouse no longer moves a badge shown on a switch.
            Item(Field<NotifyIcon>(app, "tray").ContextMenuStrip.Items, "切り替えた時だけ出す").PerformClick();
            Ime(true, NativeMethods.IME_CMODE_NATIVE | NativeMethods.IME_CMODE_FULLSHAPE);
            Assert.True(StubInput(NativeMethods.WM_KEYUP));
            Pump(200);
            Assert.True(badge.Visible);
            Point shown = badge.Location;
            Cursor.Position = new Point(600, 400);
            Assert.True(StubInput(NativeMethods.WM_MOUSEMOVE));
            // The badge shown on a switch stays where it appeared even after the mouse moves.
            Pump(100);
            Assert.Equal(shown, badge.Location);
        }

        [Fact]
        public void FullScreenWindowHidesTheBadgeUnlessFullIsOff() {
            Ime(true, NativeMethods.IME_CMODE_NATIVE);
            Rectangle s = Screen.PrimaryScreen.Bounds;
            // Left, top, right and bottom of the primary screen, so the foreground window reads as
            // covering it completely.
            Environment.SetEnvironmentVariable("WIN32_FOREGROUND", s.Left + " " + s.Top + " " + s.Right + " " + s.Bottom);
            // The default settings hide the badge over a full-screen window; full=0 keeps it
            // showing.
            Assert.False(Field<Badge>(Start(""), "badge").Visible);
            Assert.True(Field<Badge>(Start("full=0"), "badge").Visible);
        }

        [Fact]
        public void MenuSettingsAreSavedAndReadAtTheNextStart() {
            var app = Start("");
            var menu = Field<NotifyIcon>(app, "tray").ContextMenuStrip;
            Item(Item(menu.Items, "大きさ").DropDownItems, "大").PerformClick();
            Item(menu.Items, "CapsLock も出す").PerformClick();
            // Clicking a menu item writes the file at once, without any restart or explicit save.
            var ini = Logic.ParseIni(File.ReadAllText(Ini));
            Assert.Equal("大", ini["size"]);
            Assert.Equal("0", ini["caps"]);
            // The large size gives a 52 px high badge.
            Assert.Equal(52, Field<Badge>(app, "badge").Height);

            // The constructor alone, without Show, is enough to load the saved settings into the
            // menu check marks.
            var next = new App();
            apps.Add(next);
            menu = Field<NotifyIcon>(next, "tray").ContextMenuStrip;
            var sizes = Item(menu.Items, "大きさ").DropDownItems;
            Assert.True(Item(sizes, "大").Checked);
            Assert.False(Item(sizes, "中").Checked);
            Assert.False(Item(menu.Items, "CapsLock も出す").Checked);
        }

        [Fact]
        public void QuitEndsTheMessageLoop() {
            var app = New("");
            var tray = Field<NotifyIcon>(app, "tray");
            // HandleCreated fires once Application.Run shows the form; BeginInvoke defers the
            // click until the message loop is running.
            app.HandleCreated += (s, e) => app.BeginInvoke(new Action(() => Item(tray.ContextMenuStrip.Items, "終わる").PerformClick()));
            // Run returns only when the quit item ends the loop, and the icon is hidden by then.
            Application.Run(app);
            Assert.False(tray.Visible);
        }
    }
}
