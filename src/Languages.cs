/*
 * Turns the comma-separated language preference into the code in use and the codes a menu offers,
 * and writes a chosen code back. Every public getter goes through Read, which caches its parse in
 * static fields. Select rewrites the preference itself, so the next getter call picks up the new
 * first code.
 */
using System;
using System.Linq;
using MelonLoader;

namespace V2T
{
    /// <summary>
    /// The languages you speak, from Prefs.Languages: its first code is the one in use. One code
    /// there offers every language below; several ("en,nl,de") offer only those.
    /// </summary>
    internal static class Languages
    {
        /// <summary>
        /// Order here sets menu order; codes missing from this table still work but show as their
        /// raw code.
        /// </summary>
        private static readonly (string Code, string Name)[] Known =
        {
            ("en", "English"), ("de", "German"), ("fr", "French"), ("es", "Spanish"), ("it", "Italian"),
            ("pt", "Portuguese"), ("nl", "Dutch"), ("pl", "Polish"), ("ru", "Russian"), ("sv", "Swedish"),
            ("tr", "Turkish"), ("uk", "Ukrainian"), ("ja", "Japanese"), ("ko", "Korean"), ("zh", "Chinese"),
            ("ar", "Arabic"), ("cs", "Czech"), ("da", "Danish"), ("fi", "Finnish"), ("el", "Greek"),
            ("he", "Hebrew"), ("hi", "Hindi"), ("hu", "Hungarian"), ("id", "Indonesian"), ("no", "Norwegian"),
            ("ro", "Romanian"), ("sk", "Slovak"), ("th", "Thai"), ("vi", "Vietnamese"), ("ms", "Malay"),
            ("bg", "Bulgarian"), ("hr", "Croatian"), ("ca", "Catalan"), ("lt", "Lithuanian"), ("lv", "Latvian"),
            ("sl", "Slovenian"), ("et", "Estonian"), ("sr", "Serbian"), ("fa", "Persian"), ("tl", "Tagalog"),
            ("af", "Afrikaans"), ("auto", "Auto-detect"),
        };

        private static string _read;
        private static string _current = "en";
        private static string[] _all;

        private static string[] Listed(string pref)
        {
            // Codes are trimmed and lowercased, and empties and repeats are dropped, so " en,
            // NL,,en" gives en, nl; a list left empty falls back to en.
            var codes = (pref ?? "").Split(',').Select(c => c.Trim().ToLowerInvariant()).Where(c => c.Length > 0).Distinct().ToArray();
            return codes.Length > 0 ? codes : new[] { "en" };
        }

        private static void Read()
        {
            string pref = Prefs.Languages?.Value ?? "en";
            // Once a first parse exists, nothing is reparsed while the preference string stays the
            // same.
            if (pref == _read && _all != null) return;
            _read = pref;
            string[] listed = Listed(pref);
            _current = listed[0];
            // With several codes, they are sorted by their place in Known, and unknown ones go
            // last in their listed order, so "xx,de,en" gives en, de, xx. With one code, the menu
            // offers the whole table.
            _all = listed.Length > 1
                ? listed.OrderBy(c => { int i = Array.FindIndex(Known, k => k.Code == c); return i < 0 ? int.MaxValue : i; }).ToArray()
                : Known.Select(k => k.Code).ToArray();
        }

        public static string[] All { get { Read(); return _all; } }
        public static int Count => All.Length;
        public static bool HasChoice => Count > 1;
        public static string Current { get { Read(); return _current; } }
        /// <summary>
        /// This is -1 when a single unknown code such as "xx" is set, since All is then the whole
        /// table.
        /// </summary>
        public static int Index => Array.IndexOf(All, Current);
        public static string Tag => Current.ToUpperInvariant();
        public static string[] MenuRows() => All.Select(DisplayName).ToArray();

        public static string DisplayName(string code)
        {
            foreach (var k in Known)
                if (string.Equals(k.Code, code, StringComparison.OrdinalIgnoreCase)) return k.Name;
            return code ?? "";
        }

        /// <summary>Speak in this language from now on, and keep it: it becomes the first code of
        /// Prefs.Languages, the rest of a list staying as it was.</summary>
        public static void Select(string code)
        {
            code = (code ?? "").Trim().ToLowerInvariant();
            if (code.Length == 0) return;
            string[] listed = Listed(Prefs.Languages.Value);
            // With "en,nl,de", choosing "de" gives "de,en,nl"; a single code is simply replaced,
            // which keeps the full menu.
            Prefs.Languages.Value = listed.Length > 1
                ? string.Join(",", new[] { code }.Concat(listed.Where(c => c != code)))
                : code;
            try { MelonPreferences.Save(); } catch { }
        }
    }
}
