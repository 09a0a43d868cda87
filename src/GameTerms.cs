using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;

namespace V2T;

/// <summary>
/// The game's own words, taken from the game itself, so that dictated text is written the way
/// the game writes it.
///
/// The game ships its words in Unity asset bundles
/// (StreamingAssets/aa/StandaloneWindows64/localization-string-tables-*.bundle), one per
/// language. Every phrase is stored with a 64-bit ID, so lookups run by ID and never assume
/// the phrases' positions agree between languages:
///
///   - The voice hint uses the game's own translation of each term in the player's language.
///
///   - Misheard names are snapped to the game's spelling.
/// </summary>
static class GameTerms
{
    /// <summary>A core English word, and how it is spelled officially when it is its own term.</summary>
    private readonly struct Core
    {
        /// <summary>What players say and what Whisper hears.</summary>
        public readonly string Said;

        /// <summary>The term as the game itself names it, or null when the game has no such term.</summary>
        public readonly string Official;

        /// <summary>May a misheard span of the same name be rewritten to this word?</summary>
        public readonly bool Snap;

        public Core(string said, string official, bool snap)
        {
            Said = said; Official = official; Snap = snap;
        }
    }

    /// <summary>How many of these lead a voice hint.</summary>
    public const int HintWords = 12;

    /// <summary>Where messages go.</summary>
    public static Action<string> Log = _ => { };

    /// <summary>Whether every snap is logged.</summary>
    public static Func<bool> Verbose = () => false;

    /// <summary>Whether hints and snapping are on.</summary>
    public static Func<bool> Enabled = () => true;

    /// <summary>
    /// Order matters: the first HintWords entries make up the voice hint, and in snapping an entry
    /// here beats an alias with the same normalised form.
    /// </summary>
    private static readonly Core[] Words =
    {
        new("Materia", "Materia", snap: true),
        new("Gatling", "Gatling Turrets", snap: true),
        new("Med stim", "Med stim", snap: true),
        new("Jammer", null, snap: false),
        new("Railgun", "Lance Railgun", snap: true),
        new("Flak", "Flak Launcher Turrets", snap: false),
        new("Core Life", "Core Life unit", snap: false),
        new("BuddyBot", "BuddyBot", snap: true),
        new("Shield Booster", "Shield Booster", snap: false),
        new("Force Barrier", "Force Barrier", snap: false),
        new("Hammerhead", "Hammerhead", snap: true),
        new("Corsair", "Corsair", snap: true),
        new("Jump drive", "Jump drive", snap: false),
        new("Reactor", "Reactor", snap: false),
        new("Ammo Station", "Ammo Station", snap: false),
        new("Drone Station", "Drone Station", snap: false),
        new("Fire extinguisher", "Fire extinguisher", snap: false),
        new("Cargo Bag", "Cargo Bag", snap: false),
        new("Frag Grenade", "Frag Grenade", snap: false),
        new("Sticky Grenade", "Sticky Grenade", snap: false),
        new("Grenade Launcher", "Grenade Launcher", snap: false),
        new("Missile launcher", "Missile launcher", snap: false),
        new("Shotgun", "Shotgun", snap: false),
        new("Assault rifle", "Assault rifle", snap: false),
        new("Handgun", "Handgun", snap: false),
        new("Scrap", "Scrap", snap: false),
        new("Salvage", "Salvage", snap: false),
        new("Ingots", "Ingots", snap: false),
        new("Artifact", "Artifact", snap: false),
        new("Blueprint", "Blueprint", snap: false),
        new("Fuse", null, snap: false),
        new("EMP", "EMP", snap: false),
        new("Legion", "The Legion", snap: false),
        new("Seeker", "Seeker", snap: false),
        new("Raptor", "Raptor", snap: false),
        new("Spider Tank", "Spider Tank", snap: false),
    };

    /// <summary>Misheard or variant spellings, by their normalised form, and the word they stand for.</summary>
    private static readonly Dictionary<string, string> Aliases =
        new(StringComparer.Ordinal)
        {
            ["medstim"] = "Med stim",
            ["flack"] = "Flak",
            ["material"] = "Materia",
            ["materials"] = "Materia",
            ["materiel"] = "Materia",
            ["buddybot"] = "BuddyBot",
            ["railgun"] = "Railgun",
            ["gatlingcanon"] = "Gatling cannon",
        };

    /// <summary>V2T's language codes mapped to the game's locale codes.</summary>
    private static readonly Dictionary<string, string> Locales =
        new(StringComparer.Ordinal)
        {
            ["en"] = "en",
            ["de"] = "de-de",
            ["fr"] = "fr-fr",
            ["es"] = "es-es",
            ["pl"] = "pl-pl",
            ["pt"] = "pt-br",
            ["ru"] = "ru-ru",
            ["uk"] = "uk-ua",
            ["sv"] = "sv-se",
            ["zh"] = "zh-cn",
            ["ja"] = "ja-jp",
            ["ko"] = "ko-kr",
        };

    /// <summary>Built hints, keyed by language and budget.</summary>
    private static readonly Dictionary<string, string> PromptCache = new();

    /// <summary>A word in dictated text.</summary>
    private static readonly Regex Word = new(@"[\p{L}\p{Nd}][\p{L}\p{Nd}'_\-]*", RegexOptions.Compiled);

    /// <summary>Normalised spoken forms and the spelling they snap to; the first entry per form wins.</summary>
    private static readonly (string Spoken, string Suggest)[] SnapTargets =
        Words.Where(w => w.Snap).Select(w => (Norm(w.Said), w.Said))
            .Concat(Aliases.Select(a => (a.Key, a.Value)))
            .GroupBy(t => t.Item1)
            .Select(g => g.First())
            .ToArray();

    /// <summary>Everything found in one language, keyed by the game's own string ID.</summary>
    private static volatile Dictionary<string, Dictionary<long, string>> _tables;

    /// <summary>English phrase text mapped to its ID, the way every other language is keyed.</summary>
    private static volatile Dictionary<string, long> _englishIds;

    private static int _loading;

    /// <summary>True once the game's own words are loaded.</summary>
    public static bool Ready => _tables != null;

    /// <summary>Read the game's words in the background.</summary>
    public static void LoadAsync(string gameRoot)
    {
        // Only the first call starts a thread; the flag is never reset, so a failed load is not
        // retried through this method.
        if (Interlocked.Exchange(ref _loading, 1) == 1) return;
        new Thread(() =>
        {
            try { Load(gameRoot); }
            catch (Exception e) { Log($"[terms] could not read the game's words: {e.Message}"); }
        })
        { IsBackground = true, Name = "V2T game words", Priority = ThreadPriority.BelowNormal }.Start();
    }

    /// <summary>Read every language bundle the game shipped.</summary>
    public static void Load(string gameRoot)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var dir = Path.Combine(gameRoot, "Jump Space_Data", "StreamingAssets", "aa", "StandaloneWindows64");

        var tables = new Dictionary<string, Dictionary<long, string>>();
        if (Directory.Exists(dir))
            foreach (var file in Directory.GetFiles(dir, "localization-string-tables-*_assets_all.bundle"))
            {
                // The locale code sits between the parentheses: localization-...(de-de)_assets_all.
                var m = Regex.Match(Path.GetFileName(file), @"\(([a-z]{2}(?:-[a-z]{2})?)\)_assets_all\.bundle$");
                // A file without a locale in its name is skipped.
                if (!m.Success) continue;
                try
                {
                    var entries = ReadEntries(UnityFs.ReadData(File.ReadAllBytes(file)));
                    // A bundle with no strings found is not counted as a language.
                    if (entries.Count > 0) tables[m.Groups[1].Value] = entries;
                }
                catch (Exception e) { Log($"[terms] {Path.GetFileName(file)}: {e.Message}"); }
            }

        if (!tables.TryGetValue("en", out var english))
        {
            Log("[terms] the game's English words were not found - voice hints use V2T's own list only");
            // An empty English table still makes Ready true; every Official lookup then returns
            // null and callers keep the English names.
            tables["en"] = new Dictionary<long, string>();
            english = tables["en"];
        }

        // Lookup by English text, the way every caller asks.
        var ids = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var kv in english)
        {
            var key = kv.Value.Trim().ToLowerInvariant();
            // Keys are trimmed and lowercased the way Official looks them up; longer lines are
            // left out, and of two lines with the same text only the first one enumerated keeps
            // its ID.
            if (key.Length > 0 && key.Length <= 48 && !ids.ContainsKey(key))
                ids[key] = kv.Key;
        }
        // The English index is published before the tables, so once Ready is true Official also
        // sees the index.
        _englishIds = ids;
        // Ready turns true here, even when every bundle failed and only the empty English table
        // exists.
        _tables = tables;

        // Hints built from earlier tables are dropped so they are rebuilt from these.
        lock (PromptCache) PromptCache.Clear();

        // How many official names exist in the English table, for the log.
        var hits = Words.Count(w => w.Official != null && ids.ContainsKey(w.Official.ToLowerInvariant()));
        Log($"[terms] read the game's words in {sw.ElapsedMilliseconds} ms: {tables.Count} languages " +
            $"({string.Join(", ", tables.Keys.OrderBy(k => k))}), {english.Count} English lines, " +
            $"{hits} of {Words.Count(w => w.Official != null)} voice words found in the game");
    }

    /// <summary>
    /// Every string in the bundle data that carries an ID: a 32-bit length, that many bytes of
    /// valid UTF-8 without control characters, and a 64-bit ID in the 8 bytes before the length.
    /// </summary>
    internal static Dictionary<long, string> ReadEntries(byte[] b)
    {
        var utf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
        var result = new Dictionary<long, string>();
        // Starts high enough that the ID read at i - 8 stays inside the array; every byte offset
        // is tried because strings are found by shape, not by a parsed layout.
        for (int i = 12; i < b.Length - 8; i++)
        {
            // A 32-bit length followed by that many bytes of UTF-8 text.
            int n = BitConverter.ToInt32(b, i);
            // Lengths outside 1..2000, or running past the end, cannot be one of these strings.
            if (n < 1 || n > 2000 || i + 4 + n > b.Length) continue;

            string s = null;
            try { s = utf8.GetString(b, i + 4, n); }   // throws rather than inventing characters
            catch (ArgumentException) { }             // not UTF-8, so not a real string
            if (s == null || s.Trim().Length == 0 || !Clean(s)) continue;

            long id = BitConverter.ToInt64(b, i - 8);
            // Smaller values are not taken as IDs; the text is dropped and, with no jump, the scan
            // goes on at the next byte.
            if (id > 1000)
            {
                result.TryAdd(id, s);   // TryAdd keeps the first
                // The loop adds one more, so the jump is 4 + n + padding to the next multiple of
                // 4; for n = 5 that is 3 + 5 + 3 here plus 1, 12 bytes in all.
                i += 3 + n + (4 - n % 4) % 4;   // with the loop's own step, past this string and its padding
            }
        }
        return result;
    }

    /// <summary>Bundle strings are ordinary text: visible characters plus line breaks and tabs.</summary>
    private static bool Clean(string s)
    {
        foreach (var c in s)
            if (c < ' ' && c != '\n' && c != '\r' && c != '\t') return false;
        return true;
    }

    /// <summary>
    /// The game's text for this English phrase in one language, or null when the language's
    /// bundle does not contain it - the caller then falls back to English.
    /// </summary>
    public static string Official(string english, string locale)
    {
        var ids = _englishIds;
        var tables = _tables;
        if (ids == null || tables == null || english == null) return null;
        if (!ids.TryGetValue(english.Trim().ToLowerInvariant(), out var id)) return null;
        if (!tables.TryGetValue(locale, out var dict)) return null;
        if (!dict.TryGetValue(id, out var text)) return null;
        text = text.Trim();
        if (text.Length == 0 || text.StartsWith("(TODO", StringComparison.Ordinal)) return null;
        return text;
    }

    /// <summary>Is this one of the game's untiered items, in English or any loaded language?</summary>
    public static bool IsUntiered(string item)
    {
        if (string.IsNullOrWhiteSpace(item)) return false;
        var set = _untiered ?? BuildUntiered();
        // A plural also matches its singular.
        var n = NormItem(item);
        // "frag grenades" also matches "frag grenade".
        return set.Contains(n) || (n.EndsWith("s") && set.Contains(n[..^1]));
    }

    /// <summary>The untiered items' English game names.</summary>
    private static readonly string[] UntieredEnglish =
    {
        "Med stim", "Medical Stimulant", "Superstim", "Frag Grenade", "Sticky Grenade",
        "Fire extinguisher", "Flare", "Hull repair tool", "Small ship repair kit (3-pack)",
        "Damage Amplifier", "Battery", "Fuse", "Radioactive Fuse", "Rad Fuses", "Keycard",
        "Core Life unit", "Ship ammo (4-pack)", "Map chart fragment pod", "Materia Ingot",
        "Crude materia ingots", "Flawed materia ingots", "Pure materia ingots",
        "Flawless materia ingots", "Pristine materia ingot",
        "Crude ingots", "Flawed ingots", "Pure ingots", "Flawless ingots", "Pristine ingots",
        "Salvage", "Scrap", "Basic Scrap", "High-Grade Scrap",
        "Yule Present", "Boombox", "Mop",
    };

    /// <summary>Which kind of item a name stands for.</summary>
    internal enum ItemKind { Other, Stim, Weapon, Part }

    /// <summary>The names that answer to the stim commands.</summary>
    private static readonly string[] StimEnglish =
    {
        "Med stim", "Medical Stimulant", "Superstim",
    };

    /// <summary>The names that answer to the weapon commands.</summary>
    private static readonly string[] WeaponEnglish =
    {
        // Turrets and ship weapons.
        "Assault Turrets", "Gatling Turrets", "Flak Launcher Turrets",
        // Human weapons.
        "Mining Lasers", "Fragment Cannon", "Disruptor Laser", "Reaver Rotary Cannon",
        "Bolt Accelerator", "Lance Railgun", "Missile launcher", "Vulcan Rotary Cannon",
        "Thunderburst Heavy Cannon", "CX-305 Sideclip", "SMG MK2", "SMG MK3", "VSR Halberd",
        "Assault Rifle MK0", "SR.99 Javelin", "Bulldog-SA7", "Ironbelt LMG", "Revolver MK0",
        "Bolt Action Rifle", "MaG-8 Materia Gun", "Mining laser",
        // Deployables and melee.
        "Deployable gun", "Expendable Minigun", "Expendable Railgun", "Expendable RPG",
        "RPG", "Grenade Launcher", "Wrench", "Crowbar", "Heat blade", "Atiran Blackbelt",
    };

    /// <summary>
    /// The names that answer to the part commands: generators, shields, engines, reactors and
    /// modules.
    /// </summary>
    private static readonly string[] PartEnglish =
    {
        "Bio Fission Generator", "Null Tension Generator", "Materia Shift Generator",
        "Skirmisher Shield", "Fortress Shield", "Fighter Shield", "Burst Shield",
        "Drift Phase Engine", "Microplasma Engine", "Nitro Pulse Engine", "Mass Ejector Engine",
        "Split Reactor", "Solid State Reactor", "Materia Scatter Reactor", "Null Wave Reactor",
        "Sector Scanner", "Vector Targeting Module", "Supply Uplink Unit", "Targeting module",
    };

    /// <summary>Every untiered name in each language.</summary>
    private static volatile HashSet<string> _untiered;

    private static HashSet<string> BuildUntiered()
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in UntieredEnglish) set.Add(NormItem(e));
        var tables = _tables;
        if (tables != null)
        {
            foreach (var kv in tables)
                foreach (var e in UntieredEnglish)
                {
                    var name = Official(e, kv.Key);
                    if (name != null) set.Add(NormItem(name));
                }
            // Cached only once the bundles are read, so an early call is retried later.
            _untiered = set;
        }
        return set;
    }

    /// <summary>Leading "2x"/"3×" quantities off, spacing normalised.</summary>
    private static string NormItem(string s)
    {
        // "2x Med stim" and "3 × Scrap" become "med stim" and "scrap"; a bare leading number is
        // removed too.
        s = Regex.Replace(s.ToLowerInvariant().Trim(), @"^\d+\s*[x×]?\s*", "");
        return Regex.Replace(s, @"\s+", " ").Trim();
    }

    /// <summary>Which command set an inventory item answers to.</summary>
    internal static ItemKind KindOf(string item)
    {
        if (string.IsNullOrWhiteSpace(item)) return ItemKind.Other;
        var kinds = _kinds ?? BuildKinds();
        var n = NormItem(item);
        if (kinds.TryGetValue(n, out var kind)) return kind;
        return n.EndsWith("s") && kinds.TryGetValue(n[..^1], out kind) ? kind : ItemKind.Other;
    }

    /// <summary>Every command name in every language, mapped to what it answers. Built on first use.</summary>
    private static volatile Dictionary<string, ItemKind> _kinds;

    private static Dictionary<string, ItemKind> BuildKinds()
    {
        var map = new Dictionary<string, ItemKind>(StringComparer.Ordinal);
        var tables = _tables;
        AddKinds(map, tables, StimEnglish, ItemKind.Stim);
        AddKinds(map, tables, WeaponEnglish, ItemKind.Weapon);
        AddKinds(map, tables, PartEnglish, ItemKind.Part);
        if (tables != null) _kinds = map;   // never the result from null tables: the next call
                                            // must retry once the language bundles are read.
        return map;
    }

    private static void AddKinds(Dictionary<string, ItemKind> map,
        Dictionary<string, Dictionary<long, string>> tables,
        string[] english, ItemKind kind)
    {
        foreach (var e in english) map[NormItem(e)] = kind;
        if (tables == null) return;
        foreach (var locale in tables.Keys)
            foreach (var e in english)
            {
                var name = Official(e, locale);
                if (name != null) map[NormItem(name)] = kind;
            }
    }

    /// <summary>Every template's literal fragments, parsed once per template.</summary>
    private static readonly
        Dictionary<string, List<string[]>> _templateBits =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Is this text the game's own sentence for that template, in English or any loaded
    /// language? A template can have {x} holes: every literal bit must appear.
    /// </summary>
    internal static bool Says(string text, string template)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(template)) return false;
        var low = text.ToLowerInvariant();
        foreach (var bits in TemplateBits(template))
        {
            // A template with no literal fragment of 3 or more characters never matches.
            bool ok = bits.Length > 0;
            foreach (var bit in bits)
                if (!low.Contains(bit)) { ok = false; break; }
            if (ok) return true;
        }
        return false;
    }

    private static List<string[]> TemplateBits(string template)
    {
        lock (_templateBits)
        {
            if (_templateBits.TryGetValue(template, out var cached)) return cached;
            // The English template is always one of the forms, so matching works before the
            // bundles are read.
            var forms = new List<string[]> { Bits(template) };
            var tables = _tables;
            if (tables != null)
                foreach (var locale in tables.Keys)
                {
                    var game = Official(template, locale);
                    if (game != null) forms.Add(Bits(game));
                }
            // Cached only once the bundles are read, so an early call is retried later.
            if (tables != null) _templateBits[template] = forms;
            return forms;
        }
    }

    /// <summary>Literal fragments of a game template, holes cut and edges trimmed.</summary>
    private static string[] Bits(string template)
    {
        var bits = new List<string>();
        foreach (var piece in Regex.Split(template, @"\{[^}]*\}"))
        {
            var bit = piece.Trim().ToLowerInvariant();
            // Fragments under 3 characters are dropped as too common to mean anything.
            if (bit.Length >= 3) bits.Add(bit);
        }
        return bits.ToArray();
    }

    /// <summary>
    /// The literal fragments of the game's found-something sentence in every loaded language.
    /// Built on first use after the bundles are read.
    /// </summary>
    private static volatile string[] _foundBits;

    private static string[] BuildFoundBits()
    {
        var tables = _tables;
        // Not cached here, so the next call tries again after loading.
        if (tables == null) return Array.Empty<string>();
        var bits = new List<string>();
        foreach (var locale in tables.Keys)
        {
            var sentence = Official("found {global.Value}", locale);
            if (sentence == null) continue;
            foreach (var piece in sentence.Split(new[] { "{global.Value}" },
                StringSplitOptions.None))
            {
                var bit = piece.Trim().ToLowerInvariant();
                if (bit.Length >= 3) bits.Add(bit);
            }
        }
        // Cached even when empty, as long as the bundles are read.
        _foundBits = bits.ToArray();
        return _foundBits;
    }

    /// <summary>Does the text say something was found or picked up, in English or any loaded language?</summary>
    public static bool LooksFound(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        var low = text.ToLowerInvariant();
        // The English words are checked first, so this works before any bundle is read.
        if (low.Contains("found") || low.Contains("picked up")) return true;
        foreach (var bit in _foundBits ?? BuildFoundBits())
            if (low.Contains(bit)) return true;
        return false;
    }

    /// <summary>The game locale V2T's language belongs to, or null when there is none.</summary>
    public static string LocaleFor(string lang) =>
        lang != null && Locales.TryGetValue(lang.ToLowerInvariant(), out var locale) ? locale : null;

    /// <summary>
    /// The voice hint: the leading game terms in the language the model writes, comma-separated,
    /// within a character budget. Null when disabled or empty.
    /// </summary>
    public static string Prompt(string lang, bool toEnglish, int maxChars = 0)
    {
        if (!Enabled()) return null;
        // In speak mode (toEnglish) the model writes English, so the hint is English.
        var target = toEnglish ? "en" : lang ?? "en";
        // Non-Latin scripts get a smaller budget.
        if (maxChars <= 0)
            maxChars = target == "ru" || target == "uk" || target == "zh" || target == "ja" || target == "ko"
                ? 160 : 420;

        // Keyed by language and budget, for example "de|420".
        lock (PromptCache) if (PromptCache.TryGetValue(target + "|" + maxChars.ToString(), out var hit)) return hit;
        var locale = LocaleFor(target);
        var sb = new StringBuilder();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A translation that is exactly the same word is offered once.
        for (int i = 0; i < HintWords; i++)
        {
            var w = Words[i];
            var said = w.Said;
            // English, an unknown language and words with no official name keep the spoken English
            // form.
            if (locale != null && locale != "en" && w.Official != null)
                said = Official(w.Official, locale) ?? w.Said;
            // Compared without case, so a translation equal to an earlier word is offered once.
            if (!seen.Add(said)) continue;
            // The 2 counts the ", " separator; the loop stops at the first word that does not fit,
            // and shorter words after it are not tried.
            if (sb.Length + said.Length + 2 > maxChars) break;   // hard cap
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(said);
        }

        var result = sb.Length == 0 ? null : sb + ".";
        // Cached only once the bundles are read, so a hint built without them is rebuilt later.
        if (Ready) lock (PromptCache) PromptCache[target + "|" + maxChars.ToString()] = result;
        return result;
    }

    private static string Norm(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s.ToLowerInvariant())
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// Snap misheard spans to the game's own spelling. Longest spans are tried first so that
    /// a misheard multi-word name is replaced whole rather than word by word.
    /// </summary>
    public static string Snap(string text)
    {
        if (!Enabled() || string.IsNullOrWhiteSpace(text)) return text;
        var tokens = Word.Matches(text).Cast<Match>().ToList();
        if (tokens.Count == 0) return text;

        var sb = new StringBuilder(text);
        int shift = 0;
        for (int i = 0; i < tokens.Count; i++)
        {
            // At most three words, longest first, so a whole multi-word name wins over its parts.
            for (int len = Math.Min(3, tokens.Count - i); len >= 1; len--)
            {
                var start = tokens[i].Index;
                var end = tokens[i + len - 1].Index + tokens[i + len - 1].Length;
                var span = text.Substring(start, end - start);

                var fix = Best(span, len);
                if (fix != null)
                {
                    // An empty result means the span already matches; its words are skipped so a
                    // shorter span inside it is not rewritten.
                    if (fix.Length == 0) { i += len - 1; break; }   // already written as the game writes it
                    sb.Remove(start + shift, span.Length).Insert(start + shift, fix);
                    // Offsets come from the original text, so later spans are moved by how much
                    // earlier fixes grew or shrank: "flack" to "Flak" takes 1 off.
                    shift += fix.Length - span.Length;
                    if (Verbose()) Log($"[terms] \"{span}\" -> \"{fix}\"");
                    i += len - 1;
                    break;
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// The game's word for what was said, "" when it is already written that way, or null when
    /// it is not one of ours.
    /// </summary>
    private static string Best(string candidate, int wordCount)
    {
        var norm = Norm(candidate);
        // Spans with fewer than 4 letters or digits are never snapped.
        if (norm.Length < 4) return null;

        // A bare plural ("scraps" for "scrap") is snapped as its singular and the "s" put back on.
        var forms = new List<(string Text, bool Plural)> { (norm, false) };
        // Only from 5 letters up, so the singular still has the 4 the check above demands.
        if (norm.EndsWith("s") && norm.Length >= 5) forms.Add((norm[..^1], true));

        // Exact terms always win, including those too short to be fuzzy-matched safely.
        foreach (var (form, plural) in forms)
        foreach (var t in SnapTargets)
            if (form == t.Spoken)
            {
                var heard = candidate.Replace('-', ' ').ToLowerInvariant();
                var target = t.Suggest.ToLowerInvariant() + (plural ? "s" : "");
                // Left as written when it differs only in case or hyphens, or is one token that
                // matches with its spaces removed: "Buddy-Bot" stays, while the two tokens "Buddy
                // Bot" become "BuddyBot".
                if (heard == target || (heard.Replace(" ", "") == target
                    && candidate.IndexOf(' ') < 0))
                    return "";
                return t.Suggest + (plural ? "s" : "");
            }

        // Fuzzy matching applies to single words only: multi-word spans are far too likely to be
        // English that merely resembles a term.
        if (wordCount > 1) return null;
        string best = null;
        int bestDist = int.MaxValue;
        foreach (var (form, plural) in forms)
        foreach (var t in SnapTargets)
        {
            // Fuzzy targets must have at least 6 letters and share the first letter, which keeps
            // short terms from drawing in ordinary words.
            if (t.Spoken.Length < 6 || form.Length == 0 || form[0] != t.Spoken[0]) continue;
            var dist = Distance(form, t.Spoken);
            var similarity = 1.0 - (double)dist / Math.Max(form.Length, t.Spoken.Length);
            // Needs at most 2 edits and 80% likeness; "gatlin" against "gatling" is 1 edit over 7
            // letters, about 0.86, while 2 edits need a target of 10 letters or more. On a tie the
            // plural form wins.
            if (dist <= 2 && similarity >= 0.80 && (dist < bestDist || (dist == bestDist && plural)))
            {
                bestDist = dist;
                best = t.Suggest + (plural ? "s" : "");
            }
        }
        return best;
    }

    /// <summary>
    /// Edit distance (insert, delete, substitute, each costing 1), keeping only two rows.
    /// </summary>
    private static int Distance(string a, string b)
    {
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, cur) = (cur, prev);
        }
        return prev[b.Length];
    }

    /// <summary>Reads the data out of a UnityFS asset bundle.</summary>
    internal static class UnityFs
    {
        /// <summary>All data blocks of the bundle, decompressed and joined.</summary>
        public static byte[] ReadData(byte[] f)
        {
            int p = 0;
            var signature = CString(f, ref p);
            if (signature != "UnityFS") throw new InvalidDataException("not a UnityFS bundle: " + signature);
            uint version = BE32(f, ref p);
            CString(f, ref p);
            CString(f, ref p);
            // An 8-byte header field this reader does not use.
            p += 8;
            int compressedInfo = (int)BE32(f, ref p);
            int infoSize = (int)BE32(f, ref p);
            uint flags = BE32(f, ref p);
            // From version 7 the block list starts on a 16-byte boundary.
            if (version >= 7) p = (p + 15) & ~15;

            // The block list sits either right here or at the end of the file.
            bool infoAtEnd = (flags & 0x80) != 0;
            int infoAt = infoAtEnd ? f.Length - compressedInfo : p;
            // The low 6 bits of the flags give the compression kind.
            var info = Unpack(f, infoAt, compressedInfo, infoSize, (int)flags & 0x3F);
            if (!infoAtEnd) p += compressedInfo;
            // With this flag the block data also starts on a 16-byte boundary.
            if ((flags & 0x200) != 0) p = (p + 15) & ~15;

            // The block count follows the first 16 bytes of the block list.
            int q = 16;
            int blocks = (int)BE32(info, ref q);
            var data = new MemoryStream();
            for (int i = 0; i < blocks; i++)
            {
                int size = (int)BE32(info, ref q);
                int compressed = (int)BE32(info, ref q);
                // The block flags are a 16-bit big-endian value.
                int blockFlags = info[q] << 8 | info[q + 1];
                q += 2;
                var block = Unpack(f, p, compressed, size, blockFlags & 0x3F);
                data.Write(block, 0, block.Length);
                // Blocks follow each other directly in the file.
                p += compressed;
            }
            return data.ToArray();
        }

        /// <summary>Stored (0) or LZ4 (2, 3) data.</summary>
        private static byte[] Unpack(byte[] src, int at, int compressed, int size, int kind)
        {
            if (kind == 0)
            {
                var copy = new byte[compressed];
                Buffer.BlockCopy(src, at, copy, 0, compressed);
                return copy;
            }
            // Kinds 2 and 3 are both read as LZ4 data; any other kind throws.
            if (kind != 2 && kind != 3) throw new NotSupportedException("compression " + kind);

            var dst = new byte[size];
            int s = at, end = at + compressed, o = 0;
            while (s < end)
            {
                int token = src[s++];
                int literals = token >> 4;
                if (literals == 15)
                {
                    int more;
                    // A byte of 255 means another length byte follows: 15 + 255 + 3 gives 273
                    // literals.
                    do { more = src[s++]; literals += more; } while (more == 255);
                }
                Buffer.BlockCopy(src, s, dst, o, literals);
                s += literals;
                o += literals;
                // The last sequence holds literals only, with no match after it.
                if (s >= end) break;

                int offset = src[s] | src[s + 1] << 8;
                s += 2;
                int length = token & 15;
                if (length == 15)
                {
                    int more;
                    do { more = src[s++]; length += more; } while (more == 255);
                }
                // A match is always at least 4 bytes long.
                length += 4;
                int from = o - offset;
                // Copied byte by byte because a match may overlap its own output: offset 1 with
                // length 8 repeats the last byte eight times, which a block copy would not do.
                for (int i = 0; i < length; i++) dst[o++] = dst[from++];
            }
            return dst;
        }

        private static uint BE32(byte[] b, ref int p)
        {
            // Header fields are big-endian.
            int v = b[p] << 24 | b[p + 1] << 16 | b[p + 2] << 8 | b[p + 3];
            p += 4;
            return (uint)v;
        }

        private static string CString(byte[] b, ref int p)
        {
            int start = p;
            while (b[p] != 0) p++;
            // The post-increment steps past the zero terminator.
            return Encoding.ASCII.GetString(b, start, p++ - start);
        }
    }
}
