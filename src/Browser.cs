/*
 * Filters, groups and orders lobbies for a browser list, and supplies text and number helpers for
 * its rows and host panel. Segments picks out the lobbies a BrowserFilter keeps, splits them into
 * friend, public and locked lists and sorts each, and Arrange joins them in that order. KeepOrder
 * can then move lobbies back to their positions from the previous refresh. ToggleContinent,
 * KeepGoodPing and MoveEnd change a caller's BrowserFilter in place, and HiddenText and
 * ParseHidden turn its hidden regions into text and back. The level helpers clamp every range into
 * 1..KnownTopLevel, then format, tag, encode and judge it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace V2T
{
    /// <summary>
    /// A lobby falls into exactly one segment, and a friend in the lobby outranks its password, so
    /// a locked lobby with a friend goes to Friends.
    /// </summary>
    internal enum Segment { Friends, Public, Locked }

    internal static class BrowserModel
    {
        /// <summary>
        /// IsRecent uses this as its cutoff in elapsed days, not calendar days.
        /// </summary>
        public const int RecentDays = 30;
        /// <summary>
        /// Top of the threat slider; MoveEnd clamps both handles into 0..ThreatBlocks.
        /// </summary>
        public const int ThreatBlocks = 10;
        /// <summary>
        /// Highest level the range helpers rank; levels above it are read as open-ended or welcome
        /// rather than compared.
        /// </summary>
        public const int KnownTopLevel = 15;
        public static Segment SegmentOf(LobbyInfo l)
        {
            if (l.HasFriend) { return Segment.Friends; }
            return l.Password ? Segment.Locked : Segment.Public;
        }
        /// <summary>
        /// Clears the three lists the caller passes in before filling them, so they can be reused
        /// across refreshes. Friend lobbies are tested with keepFull set, so they stay visible when
        /// full, outside the threat range or in a hidden region.
        /// </summary>
        public static void Segments(IEnumerable<LobbyInfo> all, BrowserFilter f, SortKey key,
                                    bool descending, List<LobbyInfo> friends, List<LobbyInfo> open,
                                    List<LobbyInfo> locked)
        {
            friends.Clear();
            open.Clear();
            locked.Clear();
            foreach (var l in all)
            {
                if (l == null) { continue; }
                switch (SegmentOf(l))
                {
                    case Segment.Friends:
                        if (Keeps(l, f, true)) { friends.Add(l); }
                        break;
                    case Segment.Locked:
                        if (Keeps(l, f, false)) { locked.Add(l); }
                        break;
                    default:
                        if (Keeps(l, f, false)) { open.Add(l); }
                        break;
                }
            }
            // Each list is sorted on its own, so joining them keeps every friend lobby ahead of
            // every public one and every public one ahead of every locked one.
            SortIn(friends, key, descending);
            SortIn(open, key, descending);
            SortIn(locked, key, descending);
        }

        /// <summary>
        /// Returns a new list on each call: friends, then public, then locked.
        /// </summary>
        public static List<LobbyInfo> Arrange(IEnumerable<LobbyInfo> all, BrowserFilter f, SortKey key, bool descending)
        {
            var friends = new List<LobbyInfo>();
            var open = new List<LobbyInfo>();
            var locked = new List<LobbyInfo>();
            Segments(all, f, key, descending, friends, open, locked);
            friends.AddRange(open);
            friends.AddRange(locked);
            return friends;
        }
        /// <summary>
        /// Sorts by group, then by the chosen key, then by ping, then by player count, then by
        /// name. The descending flag flips only the key comparison. Example: sorting on Players
        /// descending, two co-op lobbies with 3 and 5 players compare as -1, which becomes 1, so
        /// the 5-player lobby comes first.
        /// </summary>
        private static void SortIn(List<LobbyInfo> keep, SortKey key, bool descending)
        {
            keep.Sort((a, b) =>
            {
                int c = Group(a).CompareTo(Group(b));            // co-op ahead of others, full or out of level last
                if (c != 0) { return c; }
                c = Compare(a, b, key);
                if (descending) { c = -c; }
                if (c != 0) { return c; }
                c = PingOrder(a).CompareTo(PingOrder(b));        // a lobby that answers first reads as closest
                if (c != 0) { return c; }
                // b is compared with a, so fuller lobbies win this tie whichever way the key is
                // sorted.
                c = b.Players.CompareTo(a.Players);
                if (c != 0) { return c; }
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);   // so a refresh can't shuffle the list
            });
        }
        public static bool DefaultDescending(SortKey key)
        {
            switch (key)
            {
                case SortKey.Players: return true;    // fullest lobbies show first
                case SortKey.Jumps: return true;      // longest runs first
                case SortKey.Threat: return true;     // hardest mission first
                default: return false;
            }
        }
        /// <summary>
        /// A null filter keeps everything. With keepFull set, the not-full, threat range and hidden
        /// region checks are skipped. Password, V2T-only, friends-only, played-with and search
        /// still apply. The search is trimmed and matches if it appears in the name, host, friend
        /// name or region text, ignoring case.
        /// </summary>
        public static bool Keeps(LobbyInfo l, BrowserFilter f, bool keepFull = false)
        {
            if (f == null) { return true; }
            if (f.NotFull && l.Full && !keepFull) { return false; }
            if (f.NoPassword && l.Password) { return false; }
            if (f.V2TOnly && !l.V2T) { return false; }
            if (f.FriendsOnly && !l.HasFriend) { return false; }
            if (f.PlayedWith && !l.PlayedWith.HasValue) { return false; }
            if (!keepFull)
            {
                if (!f.ThreatAll && (l.Threat < f.ThreatMin || l.Threat > f.ThreatMax)) { return false; }
                // A lobby with no region code is never hidden by region.
                if (f.HiddenRegions.Count > 0 && !string.IsNullOrEmpty(l.RegionCode) &&
                    f.HiddenRegions.Contains(l.RegionCode)) { return false; }
            }
            string q = (f.Search ?? "").Trim();
            if (q.Length > 0 && !Contains(l.Name, q) && !Contains(l.Host, q) && !Contains(l.FriendName, q) &&
                !Contains(l.RegionText, q)) { return false; }
            return true;
        }

        private static bool Contains(string s, string q)
        {
            // A null or empty field never matches, so it cannot satisfy a search on its own.
            return !string.IsNullOrEmpty(s) && s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Flattens Continents in menu order into a new list on each call; ParseHidden and
        /// KeepGoodPing take their set of known codes from it.
        /// </summary>
        public static List<string> MenuRegions()
        {
            var all = new List<string>();
            foreach (var c in Continents) { all.AddRange(c.Item2); }
            return all;
        }

        public static string RegionName(string code)
        {
            // The lookup ignores case, but an unknown code comes back with its own casing, and
            // null comes back as an empty string.
            switch ((code ?? "").ToLowerInvariant())
            {
                case "na-east": return "NA East";
                case "na-west": return "NA West";
                case "eu-west": return "EU West";
                case "eu-east": return "EU East";
                case "ee": return "CIS";
                case "me": return "ME";
                case "af": return "Africa";
                case "as-east": return "East Asia";
                case "as-south": return "S. Asia";
                case "as-se": return "SEA";
                case "oce": return "OCE";
                case "sa": return "LATAM";
                default: return code ?? "";
            }
        }

        /// <summary>
        /// Acts as one switch per continent: if none of its codes is hidden, all of them are
        /// hidden; if even one is hidden, all are shown. Example: Europe with only "ee" hidden is
        /// fully shown after one toggle.
        /// </summary>
        public static void ToggleContinent(BrowserFilter f, string[] codes)
        {
            bool noneHidden = true;
            foreach (var c in codes)
            {
                if (f.HiddenRegions.Contains(c)) { noneHidden = false; break; }
            }
            foreach (var c in codes)
            {
                if (noneHidden) { f.HiddenRegions.Add(c); }
                else { f.HiddenRegions.Remove(c); }
            }
        }
        /// <summary>
        /// Calls pingOf once for each menu region. Tiers 0 and 1 (under 120 ms) are shown, while
        /// tiers 2 and 3 and unknown pings (tier -1) are hidden.
        /// </summary>
        public static void KeepGoodPing(BrowserFilter f, Func<string, int> pingOf)
        {
            foreach (var code in MenuRegions())
            {
                int tier = PingTier(pingOf(code));
                if (tier == 0 || tier == 1) { f.HiddenRegions.Remove(code); }
                else { f.HiddenRegions.Add(code); }
            }
        }

        public static string HiddenText(IEnumerable<string> hidden)
        {
            var list = new List<string>(hidden);
            // Sorting makes the saved text the same for the same set, whatever order the regions
            // were hidden in.
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return string.Join(",", list);
        }

        /// <summary>
        /// Trims and lower-cases each comma-separated piece, and drops empty pieces, codes missing
        /// from the menu and repeats; null gives an empty list. Example: " EU-West,xx,eu-west"
        /// gives ["eu-west"].
        /// </summary>
        public static List<string> ParseHidden(string text)
        {
            var known = MenuRegions();
            var keep = new List<string>();
            foreach (var raw in (text ?? "").Split(','))
            {
                string code = raw.Trim().ToLowerInvariant();
                if (code.Length > 0 && known.Contains(code) && !keep.Contains(code)) { keep.Add(code); }
            }
            return keep;
        }

        /// <summary>
        /// Picks which threat handle a click at v moves. Above hi it is always the high handle, and
        /// below lo always the low one. Between them the nearer handle wins, and ties go to the low
        /// one. Example: lo 2, hi 8: v 5 is 3 from each, so low; v 6 is nearer hi, so high.
        /// </summary>
        public static bool GrabsHigh(int lo, int hi, int v)
        {
            return v > hi || (v >= lo && v - lo > hi - v);
        }

        public static void MoveEnd(BrowserFilter f, bool high, int v)
        {
            // After clamping, neither handle can pass the other: the high one stops at ThreatMin
            // and the low one at ThreatMax.
            v = Math.Max(0, Math.Min(ThreatBlocks, v));
            if (high) { f.ThreatMax = Math.Max(v, f.ThreatMin); }
            else { f.ThreatMin = Math.Min(v, f.ThreatMax); }
        }

        /// <summary>
        /// Full or out-of-level lobbies rank 2 even when they are V2T.
        /// </summary>
        public static int Group(LobbyInfo l)
        {
            if (l.Full || l.OutOfLevel) { return 2; }
            return l.V2T ? 0 : 1;
        }

        private static int Compare(LobbyInfo a, LobbyInfo b, SortKey key)
        {
            switch (key)
            {
                case SortKey.Name: return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                case SortKey.Players: return a.Players.CompareTo(b.Players);
                // Ship sorts by kind in ShipKind order and falls back to the name within a kind.
                case SortKey.Region: return PingOrder(a).CompareTo(PingOrder(b));   // ms, unknown last - not the region code
                case SortKey.Ship:
                    int k = KindOf(a.Ship).CompareTo(KindOf(b.Ship));
                    return k != 0 ? k : string.Compare(a.Ship, b.Ship, StringComparison.OrdinalIgnoreCase);
                case SortKey.Jumps: return a.Jumps.CompareTo(b.Jumps);
                case SortKey.Threat: return a.Threat.CompareTo(b.Threat);
                default: return 0;
            }
        }
        /// <summary>
        /// A negative ping means unknown and maps to int.MaxValue, so it sorts after every measured
        /// ping.
        /// </summary>
        private static int PingOrder(LobbyInfo l) { return l.PingMs < 0 ? int.MaxValue : l.PingMs; }
        /// <summary>
        /// Example: 150 ms is not under 60 or 120 but is under 180, so tier 2; a negative ping is
        /// tier -1.
        /// </summary>
        public static int PingTier(int ms)
        {
            if (ms < 0) { return -1; }
            return ms < 60 ? 0 : (ms < 120 ? 1 : (ms < 180 ? 2 : 3));
        }
        /// <summary>
        /// Counts local calendar days, not 24-hour spans, so 23:50 to 00:10 the next day reads
        /// "yesterday"; a future time reads "today". From 14 days on it shows whole weeks, floored:
        /// 20 days gives "2 weeks ago".
        /// </summary>
        public static string Ago(DateTime thenUtc, DateTime nowUtc)
        {
            int days = (int)Math.Floor((nowUtc.ToLocalTime().Date - thenUtc.ToLocalTime().Date).TotalDays);
            if (days <= 0) { return "today"; }
            if (days == 1) { return "yesterday"; }
            if (days < 14) { return days + " days ago"; }
            return (days / 7) + " weeks ago";
        }

        /// <summary>
        /// Uses the same day count as Ago in a short form: 9 days gives "· 9d ago", 15 days gives
        /// "· 2w ago".
        /// </summary>
        public static string FlewTogether(DateTime thenUtc, DateTime nowUtc)
        {
            int days = (int)Math.Floor((nowUtc.ToLocalTime().Date - thenUtc.ToLocalTime().Date).TotalDays);
            if (days <= 0) { return "Flew Together"; }
            return days < 14 ? "Flew Together · " + days + "d ago" : "Flew Together · " + (days / 7) + "w ago";
        }

        /// <summary>
        /// Works on elapsed UTC time, so anything up to 30 days old counts, and so does a time up
        /// to five minutes ahead, since its negative gap also passes the first test.
        /// </summary>
        public static bool IsRecent(DateTime thenUtc, DateTime nowUtc)
        {
            TimeSpan gap = nowUtc - thenUtc;
            return gap <= TimeSpan.FromDays(RecentDays) && thenUtc <= nowUtc.AddMinutes(5);   // a time well in the future doesn't count
        }

        /// <summary>
        /// The checks run in order, so a name containing both "dart" and "catamaran" is a Dart.
        /// </summary>
        public static ShipKind KindOf(string ship)
        {
            string s = (ship ?? "").ToLowerInvariant();
            if (s.Contains("dart")) { return ShipKind.Dart; }
            if (s.Contains("catamaran")) { return ShipKind.Catamaran; }
            if (s.Contains("hammerhead") || s.Contains("hammer head")) { return ShipKind.Hammerhead; }
            return ShipKind.Other;
        }

        /// <summary>
        /// Applies the FNV-1a hash to each UTF-16 character of the trimmed, lower-cased name, so
        /// case and spacing variants get the same colour. The result lies in 0..palette-1, and a
        /// palette of zero or less gives 0.
        /// </summary>
        public static int ShipColour(string ship, int palette)
        {
            if (palette <= 0) { return 0; }
            uint h = 2166136261u;
            string s = (ship ?? "").Trim().ToLowerInvariant();
            for (int i = 0; i < s.Length; i++) { h = (h ^ s[i]) * 16777619u; }
            return (int)(h % (uint)palette);
        }

        /// <summary>
        /// Maps a jump count onto a strip of slots. If the longest run plus one fits, each jump
        /// gets its own slot. Otherwise jumps are scaled into slots-1, rounded half away from zero,
        /// kept at 1 or more once any jump is made, and capped at slots-1. Example: 5 of 20 jumps
        /// on 8 slots is 5*7/20 = 1.75, which rounds to 2.
        /// </summary>
        public static void JumpProgress(int jumps, int longest, int slots, out int done, out int current)
        {
            jumps = Math.Max(0, jumps);
            // Raising longest to at least jumps keeps the scaled value from going past the strip.
            longest = Math.Max(jumps, longest);
            if (slots <= 0) { done = 0; current = -1; return; }
            if (longest + 1 <= slots) { done = jumps; current = jumps; return; }
            done = jumps == 0 ? 0 : Math.Max(1, (int)Math.Round((double)jumps * (slots - 1) / longest, MidpointRounding.AwayFromZero));
            done = Math.Min(done, slots - 1);
            current = done;
        }

        /// <summary>
        /// A threat of zero or less reads "Hangar" whatever the raw name is. A name without the
        /// known prefix and without underscores is returned unchanged. Otherwise each underscore
        /// becomes a single space and a space goes in at each lower-to-upper case change. Example:
        /// "MissionData_Deep_SpaceRun" gives "Deep Space Run".
        /// </summary>
        public static string MissionName(string raw, int threat)
        {
            if (threat <= 0) { return "Hangar"; }
            string s = (raw ?? "").Trim();
            if (s.Length == 0) { return ""; }
            // Dropping the two-character lead leaves the "MissionData_" prefix, which the next
            // step then removes.
            if (s.StartsWith("D_MissionData_", StringComparison.OrdinalIgnoreCase)) { s = s.Substring(2); }
            if (s.StartsWith("MissionData_", StringComparison.OrdinalIgnoreCase)) { s = s.Substring("MissionData_".Length); }
            else if (s.IndexOf('_') < 0) { return s; }
            var b = new System.Text.StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '_')
                {
                    if (b.Length > 0 && b[b.Length - 1] != ' ') { b.Append(' '); }
                    continue;
                }
                if (char.IsUpper(c) && i > 0 && char.IsLower(s[i - 1]) && b.Length > 0 && b[b.Length - 1] != ' ')
                {
                    b.Append(' ');
                }
                b.Append(c);
            }
            return b.ToString().Trim();
        }

        public static int ThreatLit(int threat, int slots)
        {
            // Number of threat slots to light, clamped to 0..slots.
            return Math.Max(0, Math.Min(slots, threat));
        }

        public const int PasswordLimit = 32;
        public const int LobbyNameMax = 54;
        public const int LevelTagMax = 11;
        /// <summary>
        /// Menu order and grouping of region codes; ToggleContinent takes one of these arrays, and
        /// ParseHidden accepts only codes listed here.
        /// </summary>
        public static readonly (string, string[])[] Continents =
        {
            ("Europe", new[] { "eu-west", "eu-east", "ee" }),
            ("North America", new[] { "na-east", "na-west" }),
            ("South America", new[] { "sa" }),
            ("Asia", new[] { "as-east", "as-south", "as-se" }),
            ("Oceania", new[] { "oce" }),
            ("Middle East & Africa", new[] { "me", "af" }),
        };

        /// <summary>
        /// Short location codes for each region, looked up without regard to case; one code can
        /// belong to more than one region.
        /// </summary>
        public static readonly Dictionary<string, string[]> RegionPops = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["na-east"] = new[] { "iad", "atl", "ord" },
            ["na-west"] = new[] { "lax", "sea" },
            ["eu-west"] = new[] { "lhr", "ams", "fra", "par", "mad" },
            ["eu-east"] = new[] { "vie", "waw", "fra" },
            ["ee"] = new[] { "waw", "hel", "sto", "vie" },
            ["me"] = new[] { "dxb" },
            ["af"] = new[] { "jnb" },
            ["as-east"] = new[] { "tyo", "hkg", "seo" },
            ["as-south"] = new[] { "bom", "maa" },
            ["as-se"] = new[] { "sgp", "hkg" },
            ["oce"] = new[] { "syd" },
            ["sa"] = new[] { "gru", "scl", "lim", "eze" },
        };

        public static readonly string[] RegionCodes =
        {
            "na-east", "na-west", "eu-west", "eu-east", "ee", "me", "af",
            "as-east", "as-south", "as-se", "oce", "sa",
        };

        /// <summary>
        /// Brightness of one loading bar at time t, with a wave that sweeps across bars plus trail
        /// positions once per period. A bar is dark before the wave reaches it, fully lit for one
        /// unit, then fades by the square of a linear ramp over trail units. Example: bar 2 at t
        /// 0.5 has pos about 1.04, so fade is about 0.98 and brightness about 0.96.
        /// </summary>
        public static float Sweep(int bar, float t, int bars = 5, float period = 1.15f, float trail = 2f)
        {
            float cycle = t / period;
            float pos = (cycle - (float)Math.Floor(cycle)) * (bars + trail) - bar;
            if (pos < 0f) { return 0f; }
            if (pos < 1f) { return 1f; }
            float fade = 1f - (pos - 1f) / trail;
            return fade <= 0f ? 0f : fade * fade;
        }
        /// <summary>
        /// The main menu wins over the seat, and a guest seat wins over the public flag.
        /// </summary>
        public static HostMode HostModeOf(bool mainMenu, JoinSeat seat, bool isPublic)
        {
            if (mainMenu) { return HostMode.Start; }
            if (seat == JoinSeat.Guest) { return HostMode.Guest; }
            return isPublic ? HostMode.Public : HostMode.Private;
        }

        /// <summary>
        /// Start falls through to the default, "Not started".
        /// </summary>
        public static (string label, string why) HostStatus(HostMode m)
        {
            switch (m)
            {
                case HostMode.Public: return ("Public", "Players can find it in the lobby list");
                case HostMode.Private: return ("Private", "Only people you invite can join - start it to put it in the lobby list");
                case HostMode.Guest: return ("Guest", "Only the host can change this lobby");
                default: return ("Not started", "Start it to put it in the lobby list");
            }
        }

        /// <summary>
        /// A guest gets an empty list. Start and Private show the same label but trigger different
        /// actions, and the primary flag marks the main button.
        /// </summary>
        public static List<(HostAction action, string label, bool primary)> HostActions(HostMode m)
        {
            var list = new List<(HostAction, string, bool)>();
            switch (m)
            {
                case HostMode.Start: list.Add((HostAction.StartLobby, "Start public lobby", true)); break;
                case HostMode.Private: list.Add((HostAction.MakePublic, "Start public lobby", true)); break;
                case HostMode.Public:
                    list.Add((HostAction.UpdateSettings, "Update settings", true));
                    list.Add((HostAction.MakePrivate, "Make private", false));
                    break;
            }
            return list;
        }
        public static string PasswordShown(string pw)
        {
            // Shows at most 16 bullets, so a longer password's length is not shown.
            return string.IsNullOrEmpty(pw) ? "None - anyone can join" : new string('•', Math.Min(pw.Length, 16));
        }

        public static string PasswordButton(string pw)
        {
            return string.IsNullOrEmpty(pw) ? "Set password" : "Change password";
        }
        /// <summary>
        /// Clamps both ends into 1..KnownTopLevel, treats a max of zero or less as no upper limit,
        /// and swaps reversed ends. Examples: (0, 0) gives (1, 15), and (20, 3) gives (3, 15).
        /// </summary>
        public static (int min, int max) LevelRange(int min, int max)
        {
            int lo = Math.Max(1, Math.Min(KnownTopLevel, min));
            int hi = max <= 0 ? KnownTopLevel : Math.Max(1, Math.Min(KnownTopLevel, max));
            return lo <= hi ? (lo, hi) : (hi, lo);
        }
        public static bool LevelAll(int min, int max)
        {
            var (lo, hi) = LevelRange(min, max);
            return lo <= 1 && hi >= KnownTopLevel;
        }
        /// <summary>
        /// Display text uses an en dash, while LevelPlain uses an ASCII hyphen.
        /// </summary>
        public static string LevelText(int min, int max)
        {
            if (LevelAll(min, max)) { return "All welcome"; }
            var (lo, hi) = LevelRange(min, max);
            return lo == hi ? $"{lo}" : $"{lo}–{hi}";
        }
        public static string LevelPlain(int min, int max)
        {
            var (lo, hi) = LevelRange(min, max);
            return lo == hi ? $"{lo}" : $"{lo}-{hi}";
        }
        /// <summary>
        /// Returns nothing for an open range and marks a top-open range with "+". Example: (5, 15)
        /// gives " [Lv 5+]" and (3, 7) gives " [Lv 3-7]"; the leading space separates the tag from
        /// the name.
        /// </summary>
        public static string LevelTag(int min, int max)
        {
            if (LevelAll(min, max)) { return ""; }
            var (lo, hi) = LevelRange(min, max);
            string text = hi >= KnownTopLevel ? (lo + "+") : (lo == hi ? lo.ToString() : lo + "-" + hi);
            return " [Lv " + text + "]";
        }
        /// <summary>
        /// Matches exactly the tag forms LevelTag makes, plus surrounding whitespace, and only at
        /// the end of the name.
        /// </summary>
        private static readonly Regex LevelTagAtEnd =
            new Regex(@"\s*\[Lv \d+(\+|-\d+)?\]\s*$", RegexOptions.CultureInvariant);
        public static string StripLevelTag(string name)
        {
            return LevelTagAtEnd.Replace(name ?? "", "");
        }
        /// <summary>
        /// Replaces any existing tag and cuts the base name so base plus tag fits the limit. A
        /// trailing high surrogate is dropped so a surrogate pair is never split. Example: limit 20
        /// with " [Lv 3-7]" (9 chars) leaves room for 11.
        /// </summary>
        public static string WithLevelTag(string name, string tag, int limit)
        {
            string baseName = StripLevelTag(name ?? "").TrimEnd();
            if (string.IsNullOrEmpty(tag)) { return baseName; }
            int room = Math.Max(0, limit - tag.Length);
            if (baseName.Length > room)
            {
                baseName = baseName.Substring(0, room);
                if (baseName.Length > 0 && char.IsHighSurrogate(baseName[baseName.Length - 1]))
                {
                    baseName = baseName.Substring(0, baseName.Length - 1);
                }
                baseName = baseName.TrimEnd();
            }
            return baseName + tag;
        }
        /// <summary>
        /// Example: (3, 20) clamps to (3, 15) and encodes as "3-15"; an open range is "any".
        /// </summary>
        public static string LevelWire(int min, int max)
        {
            if (LevelAll(min, max)) { return "any"; }
            var (lo, hi) = LevelRange(min, max);
            return lo + "-" + hi;
        }

        /// <summary>
        /// Rejects "any", blanks, anything other than two numbers, min below 1, max below min and
        /// max over 999. On failure min and max stay 0, which LevelAll reads as every level.
        /// </summary>
        public static bool ParseLevelWire(string s, out int min, out int max)
        {
            min = max = 0;
            if (string.IsNullOrWhiteSpace(s)) { return false; }
            string[] parts = s.Trim().Split('-');
            if (parts.Length != 2 || !int.TryParse(parts[0], out int lo) || !int.TryParse(parts[1], out int hi)) { return false; }
            if (lo < 1 || hi < lo || hi > 999) { return false; }
            min = lo; max = hi;
            return true;
        }
        /// <summary>
        /// Checks run in order: an open lobby, a welcomed friend, an unknown level (zero or less),
        /// a level above the known top, and only then the clamped range.
        /// </summary>
        public static LevelVerdict JudgeLevel(int level, int min, int max, bool friend, bool friendsWelcome)
        {
            if (LevelAll(min, max)) { return LevelVerdict.Welcome; }
            if (friend && friendsWelcome) { return LevelVerdict.Welcome; }
            if (level <= 0) { return LevelVerdict.Unknown; }
            if (level > KnownTopLevel) { return LevelVerdict.Welcome; }   // a level we can't rank - welcome rather than a wrong refusal
            var (lo, hi) = LevelRange(min, max);
            return (level >= lo && level <= hi) ? LevelVerdict.Welcome : LevelVerdict.Outside;
        }

        public static string LevelWarning(string name, int level, int min, int max)
        {
            return name + " (level " + level + ") is outside this lobby's levels " + LevelPlain(min, max);
        }
        /// <summary>
        /// Puts lobbies whose Id appeared in the previous list back in their old relative order,
        /// using the first position of a repeated Id. Each other lobby goes right after the nearest
        /// lobby above it in the new sort, or at the front. Example: previous [A, B], sorted [B, C,
        /// A] gives [A, B, C].
        /// </summary>
        public static void KeepOrder(List<LobbyInfo> sorted, IReadOnlyList<string> previous)
        {
            if (sorted == null || previous == null || previous.Count == 0 || sorted.Count < 2) { return; }
            var rank = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < previous.Count; i++)
            {
                if (!string.IsNullOrEmpty(previous[i]) && !rank.ContainsKey(previous[i])) { rank[previous[i]] = i; }
            }
            bool Known(LobbyInfo l) { return !string.IsNullOrEmpty(l.Id) && rank.ContainsKey(l.Id); }
            var known = new List<LobbyInfo>(sorted.Count);
            foreach (var l in sorted) { if (Known(l)) { known.Add(l); } }
            known.Sort((a, b) => rank[a.Id].CompareTo(rank[b.Id]));
            for (int i = 0; i < sorted.Count; i++)
            {
                var l = sorted[i];
                if (Known(l)) { continue; }
                int at = 0;
                for (int p = i - 1; p >= 0; p--)
                {
                    // New lobbies are inserted as the loop goes, so one new lobby can anchor the
                    // next.
                    int q = known.IndexOf(sorted[p]);
                    if (q >= 0) { at = q + 1; break; }
                }
                known.Insert(at, l);
            }
            sorted.Clear();
            sorted.AddRange(known);
        }
        /// <summary>
        /// Example: 150 s gives "2 min ago", and 7300 s is 121 minutes, which gives "2 h ago".
        /// </summary>
        public static string CheckedAgo(float seconds)
        {
            if (seconds < 10f) { return "just now"; }
            if (seconds < 60f) { return ((int)seconds) + " s ago"; }
            int m = (int)(seconds / 60f);
            return m >= 60 ? (m / 60) + " h ago" : m + " min ago";
        }
        /// <summary>
        /// Uses min and max as given, without LevelRange clamping, and writes an en dash between
        /// them.
        /// </summary>
        public static string LevelPuck(int min, int max)
        {
            if (max >= KnownTopLevel) { return $"Lv {min}+"; }
            return min == max ? $"Lv {min}" : $"Lv {min}–{max}";
        }
        /// <summary>
        /// A min of zero or less means no limit, and an unknown level (zero or less) or one above
        /// the known top always fits; otherwise the range is inclusive.
        /// </summary>
        public static bool FitsLobby(int level, int min, int max)
        {
            if (min <= 0 || level <= 0) { return true; }
            if (level > KnownTopLevel) { return true; }
            return level >= min && level <= max;
        }
        /// <summary>
        /// Packs up to four characters, keeping the low byte of each: the first three fill bits
        /// 16-23, 8-15 and 0-7, the fourth fills the top byte, and any further characters are
        /// ignored. Example: "ab" gives 0x616200.
        /// </summary>
        public static uint PopId(string code)
        {
            if (string.IsNullOrEmpty(code)) { return 0u; }
            uint v = ((uint)(byte)code[0]) << 16;
            if (code.Length > 1) { v |= ((uint)(byte)code[1]) << 8; }
            if (code.Length > 2) { v |= (uint)(byte)code[2]; }
            if (code.Length > 3) { v |= ((uint)(byte)code[3]) << 24; }
            return v;
        }
    }
}
