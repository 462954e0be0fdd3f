/*
 * Pure helpers without Windows calls: they map IME open status and conversion bits to a mode
 * string, build the badge label and color, test for fullscreen, place a box near a point inside
 * the work area, and read and write key=value settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace WelvaTia {
    public static class Logic {
        /// <summary>
        /// Must match NativeMethods' IME_CMODE_* values, since Mode decodes the value Read gets
        /// from the IME.
        /// </summary>
        public const int NATIVE = 0x0001, KATAKANA = 0x0002, FULLSHAPE = 0x0008; // 日本語をひらがな・カタカナ・英数で見分ける元

        // open = 日本語入力オンか・conv = 変換モード
        public static string Mode(bool? open, int conv) {
            // A closed IME reads as "A" whatever the bits are.
            if (open == false) return "A";
            bool jpn = (conv & NATIVE) != 0, kata = (conv & KATAKANA) != 0, full = (conv & FULLSHAPE) != 0;
            // The native bit wins even when open status is unknown: 0x0B gives カ, 0x03 gives ｶ,
            // 0x09 gives あ.
            if (jpn) return kata ? (full ? "カ" : "ｶ") : "あ";
            // Unknown status without the native bit gives an empty mode.
            if (open == null) return "";
            return full ? "Ａ" : "A";
        }
        // caps = CapsLock の印も添える
        public static string Label(string mode, bool caps) {
            if (mode == "" && !caps) return "";
            // For example (あ, true) gives "あ ⇪" and ("", true) gives "⇪".
            return mode + (caps ? (mode == "" ? "⇪" : " ⇪") : "");
        }

        // 色：CapsLock中の英字は赤、日本語は橙、ほかは灰
        public static Color Back(string mode, bool caps) {
            if (caps && (mode == "A" || mode == "Ａ" || mode == "")) return Color.FromArgb(220, 60, 50);
            return (mode == "あ" || mode == "カ" || mode == "ｶ") ? Color.FromArgb(245, 158, 11) : Color.FromArgb(90, 90, 96);
        }

        // 全画面（動画・ゲーム）では隠す
        public static bool Fullscreen(Rectangle win, Rectangle monitor) {
            // Edges are inclusive, so a window exactly the monitor's size counts.
            return win.Left <= monitor.Left && win.Top <= monitor.Top && win.Right >= monitor.Right && win.Bottom >= monitor.Bottom;
        }

        // 入力点のそばに。画面からはみ出すなら反対側へ
        public static Point Near(Point p, Size box, Rectangle wa, int gap) {
            int nx = p.X + gap, ny = p.Y + gap;
            // Prefers below-right and flips left or up on overflow; for p.X 1900, a 40 px box and
            // right edge 1920, 1914+40 > 1920, so nx = 1900-14-40 = 1846.
            if (nx + box.Width > wa.Right) nx = p.X - gap - box.Width;
            if (ny + box.Height > wa.Bottom) ny = p.Y - gap - box.Height;
            // The left and top edges are then clamped to the work area.
            return new Point(Math.Max(wa.Left, nx), Math.Max(wa.Top, ny));
        }

        // 設定（key=value）
        public static Dictionary<string, string> ParseIni(string text) {
            var d = new Dictionary<string, string>();
            foreach (var line in (text ?? "").Split('\n')) {
                // Lines without "=" or with an empty key are skipped; a later duplicate
                // overwrites, and Trim drops the \r of CRLF lines.
                int i = line.IndexOf('='); if (i <= 0) continue;
                d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            return d;
        }
        public static string ToIni(Dictionary<string, string> d) {
            // Lines are joined with CRLF in the dictionary's enumeration order.
            return string.Join("\r\n", d.Select(kv => kv.Key + "=" + kv.Value));
        }
    }
}
