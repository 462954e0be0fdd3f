/*
 * Shows a small rounded badge with the current input mode of the foreground window near the caret
 * or mouse pointer, and keeps a tray icon with a settings menu. Keyboard key releases and
 * foreground-window changes restart a 90 ms one-shot timer whose tick calls Check. Check reads the
 * IME state through Read and Logic, updates the tray tooltip and decides whether ShowBadge places
 * the badge. In flash mode a 1.3 s timer hides the badge again, while in always mode a mouse hook
 * keeps it beside the pointer. Settings are key=value pairs loaded once in the constructor and
 * rewritten on every Set, and Main also offers a self-test and a sample-image mode before the
 * single-instance run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WelvaTia {
    // ふきだし（角丸・言葉＋aA）
    class Badge : Form {
        /// <summary>
        /// Text drawn centered on the badge; while it is empty ShowBadge returns without showing
        /// anything.
        /// </summary>
        public string Label = "";
        /// <summary>
        /// Fill color, set from Logic.Back.
        /// </summary>
        public Color Col = Color.Gray;
        public Badge() {
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
            StartPosition = FormStartPosition.Manual;
            // 角まる窓：透けるウラ色で外側を抜く（ずんぐりした長方形を防ぐ）
            BackColor = Color.Magenta; TransparencyKey = Color.Magenta;
            // Double buffering avoids flicker when the mouse hook moves the badge and Invalidate
            // repaints it.
            DoubleBuffered = true;
        }
        /// <summary>
        /// Returning true lets Show display the badge without taking focus from the window being
        /// typed into, whose IME state is what gets read.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Any failure of this call is ignored; the badge still works without it.
            try { NativeMethods.SetWindowDisplayAffinity(Handle, 0x11); } catch { } // 窓がキャプチャに写らない
        }
        protected override CreateParams CreateParams { get {
            CreateParams cp = base.CreateParams;
            cp.ExStyle |= 0x080800A8; // WS_EX_TOOLWINDOW|NOACTIVATE|LAYERED|TRANSPARENT|TOPMOST
            return cp;
        } }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            // Smoothing stays off so the fill edge has no blended pixels; only exact magenta is
            // keyed out, so blended corner pixels would remain visible.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // One pixel less on each side keeps the right and bottom arcs inside the client area.
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            // The corner radius is a third of the height; for a 36 px badge d is 12, so each arc
            // is 24 px across.
            int d = Height / 3;
            using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
                path.AddArc(r.X, r.Y, d * 2, d * 2, 180, 90);
                path.AddArc(r.Right - d * 2, r.Y, d * 2, d * 2, 270, 90);
                path.AddArc(r.Right - d * 2, r.Bottom - d * 2, d * 2, d * 2, 0, 90);
                path.AddArc(r.X, r.Bottom - d * 2, d * 2, d * 2, 90, 90);
                path.CloseFigure();
                using (var b = new SolidBrush(Col)) g.FillPath(b, path);
            }
            // The font is 45% of the height in pixels, so text scales with the size setting: 36 px
            // gives about 16 px text.
            using (var f = new Font("Yu Gothic UI", Height * 0.45f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                g.DrawString(Label, f, Brushes.White, new RectangleF(0, 0, Width, Height), sf);
            }
        }
    }

    /// <summary>
    /// Hidden main form that owns the tray icon, hooks, timers and badge; SetVisibleCore keeps it
    /// from ever showing.
    /// </summary>
    class App : Form {
        static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolsavikTools");
        static readonly string IniPath = Path.Combine(Dir, "ime-indicator.ini");
        /// <summary>
        /// Any value other than "always", including a missing key, means flash mode.
        /// </summary>
        bool Always { get { return Get("show") == "always"; } } // 初期は「切り替えた時だけ出す」
        /// <summary>
        /// A missing key reads as an empty string, which callers treat as the default: medium size,
        /// caps on, fullscreen hiding on.
        /// </summary>
        string Get(string k) { string v; return ini.TryGetValue(k, out v) ? v : ""; }
        /// <summary>
        /// The in-memory value changes first and the whole file is then rewritten; write errors are
        /// swallowed, so the change still holds for this run.
        /// </summary>
        void Set(string k, string v) { ini[k] = v; try {
            Directory.CreateDirectory(Dir); File.WriteAllText(IniPath, Logic.ToIni(ini));
        } catch { } }
        readonly NotifyIcon tray = new NotifyIcon();
        readonly Badge badge = new Badge();
        /// <summary>
        /// check debounces: each trigger restarts it and its tick stops it, so a burst of key
        /// releases gives one read 90 ms after the last. hide sets how long the badge stays up in
        /// flash mode.
        /// </summary>
        readonly Timer check = new Timer { Interval = 90 }, hide = new Timer { Interval = 1300 };
        IntPtr kbHook, msHook;
        /// <summary>
        /// The delegates are kept in fields so the garbage collector cannot reclaim them while
        /// native hooks still call them.
        /// </summary>
        NativeMethods.HookProc kbProc, msProc;
        NativeMethods.WinEventProc fgProc;
        Dictionary<string, string> ini = new Dictionary<string, string>();
        /// <summary>
        /// The label last judged; Check compares against it to detect a switch, and clearing it
        /// forces the next Check to show the badge.
        /// </summary>
        string last = "";

        public App() {
            ShowInTaskbar = false; FormBorderStyle = FormBorderStyle.FixedToolWindow;
            // Opacity 0 and no taskbar button keep the form unseen.
            Opacity = 0; Text = "ネコあA";
            // Any read or parse error also leaves the settings empty.
            try { ini = Logic.ParseIni(File.ReadAllText(IniPath)); } catch { } // 初回（ファイルなし）は空
            tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            tray.Text = "ネコあA"; tray.Visible = true;
            var menu = new ContextMenuStrip();
            var flash = new ToolStripMenuItem("切り替えた時だけ出す") { Checked = !Always };
            var always = new ToolStripMenuItem("いつもマウスの横に出す") { Checked = Always };
            // Flash and always act as a radio pair. Switching to flash hides the badge at once.
            flash.Click += (s, e) => { Set("show", "flash"); flash.Checked = true; always.Checked = false; Hooks(); badge.Hide(); };
            // Clearing last makes Check treat the current mode as a switch and show the badge
            // immediately, and Hooks adds the mouse hook if it is missing.
            always.Click += (s, e) => { Set("show", "always"); flash.Checked = false; always.Checked = true; Hooks(); last = ""; Check(); };
            var size = new ToolStripMenuItem("大きさ");
            foreach (var sz in new[] { "小", "中", "大" }) {
                // An unset size counts as medium, matching Px's 36 px default.
                var it = new ToolStripMenuItem(sz) { Checked = (Get("size") == "" ? "中" : Get("size")) == sz };
                // Only the clicked size stays checked, and the badge is redrawn at the new size if
                // a label exists.
                it.Click += (s, e) => { Set("size", sz); foreach (ToolStripMenuItem z in size.DropDownItems) z.Checked = z == it; ShowBadge(true); };
                size.DropDownItems.Add(it);
            }
            // CapsLock and fullscreen options are on unless the stored value is exactly "0".
            var caps = new ToolStripMenuItem("CapsLock も出す") { Checked = Get("caps") != "0" };
            caps.Click += (s, e) => { caps.Checked = !caps.Checked; Set("caps", caps.Checked ? "1" : "0"); };
            var full = new ToolStripMenuItem("全画面（ゲーム・動画）では出さない") { Checked = Get("full") != "0" };
            full.Click += (s, e) => { full.Checked = !full.Checked; Set("full", full.Checked ? "1" : "0"); };
            // The check mark reflects whether the startup shortcut exists, not the settings file.
            var start = new ToolStripMenuItem("Windows の起動時に動かす") { Checked = File.Exists(StartupLnk()) };
            // SetStartup returns the state actually reached, so a failed change leaves the mark
            // correct.
            start.Click += (s, e) => { start.Checked = SetStartup(!start.Checked); };
            menu.Items.AddRange(new ToolStripItem[] { flash, always, size, caps, full, new ToolStripSeparator(), start,
                new ToolStripMenuItem("終わる", null, (s, e) => { tray.Visible = false; Application.Exit(); }) });
            tray.ContextMenuStrip = menu;
            // Stopping first makes the timer fire once per restart.
            check.Tick += (s, e) => { check.Stop(); Check(); };
            // If always mode was turned on in the meantime, the badge stays.
            hide.Tick += (s, e) => { hide.Stop(); if (!Always) badge.Hide(); };
        }

        /// <summary>
        /// Badge height in pixels: 26 for small, 52 for large, 36 for anything else.
        /// </summary>
        int Px() { string z = Get("size"); return z == "小" ? 26 : (z == "大" ? 52 : 36); } // 見えやすさ重視

        /// <summary>
        /// Guards the one-time startup so later visibility requests only keep the form hidden.
        /// </summary>
        bool ready;
        protected override void SetVisibleCore(bool value) {
            // Always passes false, so Application.Run cannot show this form; the handle is still
            // created because BeginInvoke below needs it.
            base.SetVisibleCore(false);
            if (!IsHandleCreated) CreateHandle();
            if (ready) return;
            ready = true;
            // TestMode skips the hooks and the first check.
            if (TestMode) return;
            Hooks();
            // A foreground switch restarts the debounce timer, so the new window is read 90 ms
            // later.
            fgProc = (h, ev, hwnd, o, c, th, t) => { check.Stop(); check.Start(); };
            // Zero process and thread ids make the hook receive foreground switches from every
            // process.
            NativeMethods.SetWinEventHook(NativeMethods.EVENT_SYSTEM_FOREGROUND, NativeMethods.EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, fgProc, 0, 0, 0);
            // Runs once the message loop starts: a first check, then a collection and a
            // working-set trim to shrink the idle footprint, with failures ignored.
            BeginInvoke(new Action(() => { Check(); try { GC.Collect(); NativeMethods.SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); } catch { } }));
        }

        /// <summary>
        /// Reads the IME of the focused control in the foreground window's thread and returns a
        /// Logic.Mode string, or an empty string when there is no foreground window or no IME
        /// window; CapsLock comes back separately through caps.
        /// </summary>
        public static string Read(out bool caps) {
            caps = Control.IsKeyLocked(Keys.Capital);
            IntPtr fg = NativeMethods.GetForegroundWindow(); if (fg == IntPtr.Zero) return "";
            var gti = new NativeMethods.GUITHREADINFO { cbSize = Marshal.SizeOf(typeof(NativeMethods.GUITHREADINFO)) };
            uint tid = NativeMethods.GetWindowThreadProcessId(fg, IntPtr.Zero);
            // Falls back to the foreground window when thread info fails or no control has focus.
            IntPtr focus = NativeMethods.GetGUIThreadInfo(tid, ref gti) && gti.hwndFocus != IntPtr.Zero ? gti.hwndFocus : fg;
            IntPtr imeWnd = NativeMethods.ImmGetDefaultIMEWnd(focus); if (imeWnd == IntPtr.Zero) return "";
            IntPtr r; IntPtr cs;
            bool? open = null; int conv = 0;
            // Each query waits at most 100 ms. On failure open stays null and conv stays 0, which
            // Mode maps to an empty string.
            if (NativeMethods.SendMessageTimeout(imeWnd, NativeMethods.WM_IME_CONTROL, new IntPtr(NativeMethods.IMC_GETOPENSTATUS), IntPtr.Zero, 2, 100, out r) != IntPtr.Zero) open = r != IntPtr.Zero;
            if (NativeMethods.SendMessageTimeout(imeWnd, NativeMethods.WM_IME_CONTROL, new IntPtr(NativeMethods.IMC_GETCONVERSIONMODE), IntPtr.Zero, 2, 100, out cs) != IntPtr.Zero) conv = cs.ToInt32();
            return Logic.Mode(open, conv);
        }

        /// <summary>
        /// Called after each debounced trigger and when always mode is switched on.
        /// </summary>
        void Check() {
            bool caps;
            string m = Read(out caps);
            // CapsLock joins the label only while the caps setting is not "0".
            string label = Logic.Label(m, caps && Get("caps") != "0");
            // The tooltip is updated on every check and shows a dash when there is no label.
            tray.Text = "ネコあA（" + (label == "" ? "－" : label) + "）";
            // In flash mode an unchanged label does nothing, so repeated key releases don't show
            // the badge again.
            if (label == last && !Always) return;
            bool switched = label != last;
            last = label;
            // No mode and no CapsLock hides the badge in both modes.
            if (label == "") { badge.Hide(); return; }
            badge.Label = label;
            badge.Col = Logic.Back(m, caps);
            // Always mode repositions the badge on every check; flash mode only on a change.
            if (switched || Always) ShowBadge(false);
        }

        void ShowBadge(bool force) {
            if (badge.Label == "") return;
            IntPtr fg = NativeMethods.GetForegroundWindow();
            NativeMethods.RECT wr;
            // With the full option on, a foreground window covering its whole monitor hides the
            // badge instead.
            if (Get("full") != "0" && NativeMethods.GetWindowRect(fg, out wr) &&
                Logic.Fullscreen(Rectangle.FromLTRB(wr.Left, wr.Top, wr.Right, wr.Bottom), Screen.FromHandle(fg).Bounds)) { badge.Hide(); return; }
            // Width grows with label length: at 36 px, a one-character label gives max(36, 22+18)
            // = 40 and a three-character one gives max(36, 66+18) = 84.
            int px = Px(), w = Math.Max(px, (int)(px * 0.62 * badge.Label.Length + px * 0.5));
            Point anchor = Cursor.Position;
            if (!Always) { // 切り替え時だけ：入力点があれば入力点の横
                var gti = new NativeMethods.GUITHREADINFO { cbSize = Marshal.SizeOf(typeof(NativeMethods.GUITHREADINFO)) };
                if (NativeMethods.GetGUIThreadInfo(NativeMethods.GetWindowThreadProcessId(fg, IntPtr.Zero), ref gti) && gti.hwndCaret != IntPtr.Zero) {
                    // The caret's bottom-left corner, in the caret window's client coordinates,
                    // converted to screen coordinates.
                    var p = new NativeMethods.POINT { X = gti.rcCaret.Left, Y = gti.rcCaret.Bottom };
                    NativeMethods.ClientToScreen(gti.hwndCaret, ref p); anchor = new Point(p.X, p.Y);
                }
            }
            // Uses the work area of the monitor under the anchor, 14 px away from it.
            Point pt = Logic.Near(anchor, new Size(w, px), Screen.FromPoint(anchor).WorkingArea, 14);
            badge.Bounds = new Rectangle(pt, new Size(w, px));
            // Show is only called when hidden; otherwise the badge is just moved and repainted.
            if (!badge.Visible) badge.Show();
            badge.Invalidate();
            // Each showing restarts the hide timer.
            if (!Always) { hide.Stop(); hide.Start(); }
        }

        /// <summary>
        /// Installs each global low-level hook at most once; called at startup and on every mode
        /// change.
        /// </summary>
        void Hooks() {
            if (kbHook == IntPtr.Zero) {
                // Only key releases restart the debounce timer; every event is passed on through
                // CallNextHookEx.
                kbProc = (code, w, l) => { if (code >= 0 && (w.ToInt32() == NativeMethods.WM_KEYUP || w.ToInt32() == NativeMethods.WM_SYSKEYUP)) { check.Stop(); check.Start(); }
                    return NativeMethods.CallNextHookEx(kbHook, code, w, l); };
                kbHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, kbProc, NativeMethods.GetModuleHandle(null), 0);
            }
            // The mouse hook is installed only for always mode and is never removed on leaving it;
            // outside always mode, or while the badge is hidden, it does nothing.
            if (Always && msHook == IntPtr.Zero) {
                // Moves the visible badge beside the pointer on each mouse move in always mode.
                msProc = (code, w, l) => { if (code >= 0 && w.ToInt32() == NativeMethods.WM_MOUSEMOVE && Always && badge.Visible) {
                        Point mp = Cursor.Position; badge.Location = Logic.Near(mp, badge.Size, Screen.FromPoint(mp).WorkingArea, 14); }
                    return NativeMethods.CallNextHookEx(msHook, code, w, l); };
                msHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, msProc, NativeMethods.GetModuleHandle(null), 0);
            }
        }

        static string StartupLnk() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "ネコあA.lnk"); }
        /// <summary>
        /// Deletes or creates the startup shortcut through the WScript.Shell COM object by late
        /// binding. It returns whether the shortcut is there afterwards, and on any exception it
        /// reports whether the file exists.
        /// </summary>
        bool SetStartup(bool on) {
            try {
                if (!on) { File.Delete(StartupLnk()); return false; }
                Type shell = Type.GetTypeFromProgID("WScript.Shell");
                object sh = Activator.CreateInstance(shell);
                object lnk = shell.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { StartupLnk() });
                lnk.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { Application.ExecutablePath });
                lnk.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, lnk, null);
                return true;
            } catch { return File.Exists(StartupLnk()); }
        }

        public static bool TestMode;
        /// <summary>
        /// Opens a form with an IME-enabled text box, sets the IME on, to katakana and off, and
        /// prints what Read reports for each on one console line before closing.
        /// </summary>
        static void SelfTest() {
            var f = new Form { Text = "WelvaTiaSelfTest", Width = 300, Height = 120 };
            var tb = new TextBox { Dock = DockStyle.Top, ImeMode = ImeMode.On };
            f.Controls.Add(tb);
            f.Shown += (s, e) => {
                // DoEvents lets activation and IME changes be processed before Read queries the
                // foreground window.
                f.Activate(); tb.Focus(); Application.DoEvents();
                var sb = new System.Text.StringBuilder();
                IntPtr imc = NativeMethods.ImmGetContext(tb.Handle);
                NativeMethods.ImmSetOpenStatus(imc, true);
                // Native plus full-shape, which Mode maps to hiragana.
                NativeMethods.ImmSetConversionStatus(imc, NativeMethods.IME_CMODE_NATIVE | NativeMethods.IME_CMODE_FULLSHAPE, 0);
                Application.DoEvents(); bool caps;
                sb.Append("on=" + Read(out caps));
                // Adding the katakana bit, which Mode maps to full-width katakana.
                NativeMethods.ImmSetConversionStatus(imc, NativeMethods.IME_CMODE_NATIVE | NativeMethods.IME_CMODE_KATAKANA | NativeMethods.IME_CMODE_FULLSHAPE, 0);
                Application.DoEvents(); sb.Append(" kata=" + Read(out caps));
                // A closed IME, which Mode maps to "A".
                NativeMethods.ImmSetOpenStatus(imc, false);
                Application.DoEvents(); sb.Append(" off=" + Read(out caps));
                NativeMethods.ImmReleaseContext(tb.Handle, imc);
                Console.WriteLine(sb.ToString()); f.Close();
            };
            Application.Run(f);
        }

        [STAThread]
        static void Main(string[] args) {
            // DPI awareness is set before any window exists; failure is ignored.
            try { NativeMethods.SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
            Application.EnableVisualStyles();
            // The self-test runs before and without the single-instance mutex.
            if (Array.Exists(args, a => a == "--selftest")) { SelfTest(); return; }
            if (args.Length == 2 && args[0] == "--sample") { // 見本を作る：4つを横に並べて書き出す
                var bmp = new Bitmap(300, 70);
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.White);
                int x = 10;
                foreach (var one in new[] { new { label = "あ", mode = "あ", caps = false }, new { label = "A", mode = "A", caps = false },
                    new { label = "カ", mode = "カ", caps = false }, new { label = "A ⇪", mode = "A", caps = true } }) {
                    // Labels longer than one character get a 74 px wide badge.
                    var b = new Badge { Label = one.label, Col = Logic.Back(one.mode, one.caps), Size = new Size(one.label.Length > 1 ? 74 : 52, 52) };
                    var shot = new Bitmap(b.Width, b.Height); b.DrawToBitmap(shot, new Rectangle(0, 0, b.Width, b.Height));
                    // The magenta corners become transparent so the white background shows
                    // through.
                    using (var g = Graphics.FromImage(bmp)) { shot.MakeTransparent(Color.Magenta); g.DrawImage(shot, x, 9); }
                    // 14 px between badges.
                    x += b.Width + 14;
                }
                bmp.Save(args[1]); return;
            }
            bool created;
            // A named mutex allows one instance; a second launch shows a message and exits. The
            // using block holds the mutex while Application.Run lasts.
            using (var once = new System.Threading.Mutex(true, "WelvaTiaIndicator", out created)) {
                if (!created) { MessageBox.Show("ネコあA はもう動いています（タスクトレイのネコ）", "ネコあA"); return; }
                Application.Run(new App());
            }
        }
    }
}
