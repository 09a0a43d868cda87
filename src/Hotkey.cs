using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace V2T
{
    /// <summary>
    /// Keys by the names the preferences write them with, as Windows virtual-key codes.
    /// </summary>
    internal static class Hotkey
    {
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        private static readonly Dictionary<string, int> ByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<int, string> NameOf = new Dictionary<int, string>();
        // What each key prints on a US layout, unshifted.
        private static readonly Dictionary<int, string> Prints = new Dictionary<int, string>
        {
            { 0x20, " " }, { 0xBA, ";" }, { 0xBB, "=" }, { 0xBC, "," }, { 0xBD, "-" }, { 0xBE, "." },
            { 0xBF, "/" }, { 0xC0, "`" }, { 0xDB, "[" }, { 0xDC, "\\" }, { 0xDD, "]" }, { 0xDE, "'" },
        };

        static Hotkey()
        {
            void Add(string name, int vk) { ByName[name] = vk; if (!NameOf.ContainsKey(vk)) NameOf[vk] = name; }
            for (char c = 'A'; c <= 'Z'; c++) { Add(c.ToString(), c); Prints[c] = char.ToLowerInvariant(c).ToString(); }
            for (int d = 0; d <= 9; d++) { Add("D" + d, 0x30 + d); Prints[0x30 + d] = d.ToString(); Add("Numpad" + d, 0x60 + d); }
            for (int f = 1; f <= 24; f++) Add("F" + f, 0x6F + f);
            (string, int)[] named =
            {
                ("Backquote", 0xC0), ("Equals", 0xBB), ("Minus", 0xBD), ("Comma", 0xBC), ("Period", 0xBE),
                ("Slash", 0xBF), ("Semicolon", 0xBA), ("Quote", 0xDE), ("LeftBracket", 0xDB),
                ("RightBracket", 0xDD), ("Backslash", 0xDC), ("Mouse3", 0x04), ("Mouse4", 0x05), ("Mouse5", 0x06),
                ("LeftAlt", 0xA4), ("RightAlt", 0xA5), ("LeftControl", 0xA2), ("RightControl", 0xA3),
                ("LeftShift", 0xA0), ("RightShift", 0xA1), ("CapsLock", 0x14), ("Tab", 0x09), ("Space", 0x20),
                ("Insert", 0x2D), ("Home", 0x24), ("End", 0x23), ("PageUp", 0x21), ("PageDown", 0x22),
                ("Delete", 0x2E), ("Backspace", 0x08), ("Escape", 0x1B), ("Enter", 0x0D), ("Left", 0x25),
                ("Up", 0x26), ("Right", 0x27), ("Down", 0x28), ("NumpadMultiply", 0x6A), ("NumpadPlus", 0x6B),
                ("NumpadMinus", 0x6D), ("NumpadPeriod", 0x6E), ("NumpadDivide", 0x6F),
            };
            foreach (var (name, vk) in named) Add(name, vk);
        }

        /// <summary>The virtual-key code for a name ("Backquote", "F8", "D1", "0x7A") or the
        /// character a key prints; 0 when unknown.</summary>
        public static int Resolve(string name)
        {
            string n = (name ?? "").Trim();
            if (n.Length == 0) return 0;
            if (ByName.TryGetValue(n, out int vk)) return vk;
            if (n.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(n.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out vk))
                return vk > 0 && vk < 255 ? vk : 0;
            if (n.Length == 1)
                foreach (var kv in Prints)
                    if (string.Equals(kv.Value, n, StringComparison.OrdinalIgnoreCase)) return kv.Key;
            return 0;
        }

        /// <summary>Whether the key is held now.</summary>
        public static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

        /// <summary>The character the key prints on a US layout, "" when none.</summary>
        public static string Printed(int vk) => Prints.TryGetValue(vk, out string s) ? s : "";

        /// <summary>The name Resolve reads back: a known name, else its code as 0x..; null when
        /// it is no key.</summary>
        public static string NameFor(int vk)
        {
            if (NameOf.TryGetValue(vk, out string name)) return name;
            return vk > 0 && vk < 255 ? "0x" + vk.ToString("X2") : null;
        }

        /// <summary>Whether the foreground window is the game's own.</summary>
        public static bool GameHasFocus()
        {
            IntPtr fg = GetForegroundWindow();
            if (fg == IntPtr.Zero) return false;
            GetWindowThreadProcessId(fg, out uint pid);
            return pid == (uint)Environment.ProcessId;
        }
    }
}
