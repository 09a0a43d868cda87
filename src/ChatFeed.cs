/*
 * Collects the game's session log lines into a bounded, lock-guarded list of Line records and
 * hides the game's own copies while the mod's feed is on screen. A Harmony postfix on each log
 * label's Initialize passes the entry to Add. Add strips the markup into plain text and builds a
 * rich copy with tier labels and tinted stretches. Tick compares Active, which depends on
 * MarkDrawn being called, with _suppressing; it cuts the chat type's lifetime on the way in and
 * gives it back, along with every hushed type, on the way out. Join, leave, roster and update
 * notes go straight into the list, and PreviewLines builds a fixed sample.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using Il2CppKeepsake;
using MelonLoader;
using UnityEngine;

namespace V2T;

// The game has a chat box and puts event lines in the same log.
internal static class ChatFeed
{
    // "We are drawing" is decided here from the moment one of our own lines
    // was drawn, not by asking whether the game's box is visible.
    private static readonly object Lock = new();
    /// <summary>
    /// Oldest first, newest at the end; read and written only under Lock, and trimmed after every
    /// add to at least 20 lines or the ChatHistory pref.
    /// </summary>
    private static readonly List<Line> Lines = new();
    /// <summary>
    /// Negative infinity keeps HudAlive false until the first MarkDrawn.
    /// </summary>
    private static float _drawnAt = float.NegativeInfinity;
    /// <summary>
    /// Seconds after the last MarkDrawn that the feed still counts as on screen.
    /// </summary>
    private const float HudGrace = 2f;
    /// <summary>
    /// Lifetime given to hidden log types; Tick and Hush treat any lifetime at or below 0.04 as
    /// already cut, so this value never gets saved as an original.
    /// </summary>
    private const float Hidden = 0.02f;
    /// <summary>
    /// The chat type's lifetime from before it was cut, written back by Tick and Restore.
    /// </summary>
    private static float _origLifeTime;
    private static bool _suppressing;
    /// <summary>
    /// Makes sure a failure in HookLabel is warned about only once.
    /// </summary>
    private static bool _warnedCapture;
    /// <summary>
    /// Caps the verbose raw dump of event lines at the first 10.
    /// </summary>
    private static int _rawLogged;

    /// <summary>
    /// Set by HookChatOpen from the game's chat box.
    /// </summary>
    public static bool ChatOpen { get; private set; }
    /// <summary>
    /// How many lines the view is scrolled back from the newest; 0 means at the bottom.
    /// </summary>
    public static int Scroll { get; private set; }

    /// <summary>
    /// Unscaled time, so pausing or slowing the game doesn't end the grace period early or stretch
    /// it.
    /// </summary>
    public static void MarkDrawn() => _drawnAt = Time.unscaledTime;
    private static bool HudAlive => Time.unscaledTime - _drawnAt < HudGrace;

    // Whether the feed is on screen right now.
    public static bool Active => Prefs.ChatHud.Value && HudAlive;
    public static bool Suppressing => _suppressing;

    /// <summary>
    /// Clamps to the range 0 to Count-1; with 5 lines, Scroll 3 and +4 gives min(4, 7) = 4, and an
    /// empty list always gives 0.
    /// </summary>
    public static void Scrolled(int lines)
        => Scroll = Math.Min(Math.Max(0, Count - 1), Math.Max(0, Scroll + lines));

    public static int Count { get { lock (Lock) return Lines.Count; } }
    /// <summary>
    /// Returns a copy, so callers can walk it without holding Lock while Add keeps appending.
    /// </summary>
    public static Line[] Snapshot() { lock (Lock) return Lines.ToArray(); }
    internal readonly struct Line
    {
        // True for a line that came from the game's log rather than from
        // a person.
        public readonly bool Event;
        // The same line with its colour markup, for rich-text drawing. Null
        // where there is nothing to add.
        public readonly string Rich;
        /// <summary>
        /// Urgent, Fatal and Saved are set by Add from the downed, defeated and revive text checks.
        /// </summary>
        public readonly bool Urgent;
        public readonly bool Fatal;
        public readonly bool Saved;
        /// <summary>
        /// The trimmed player name on join and leave lines.
        /// </summary>
        public readonly string Badge;
        public readonly string Name;            // who said it, or null for a system line
        public readonly string Body;
        public readonly string Clock;
        public readonly Color NameColor;
        /// <summary>
        /// Unscaled time of capture; Recent relies on it never decreasing along the list.
        /// </summary>
        public readonly float At;
        /// <summary>
        /// Player names on a lobby roster line.
        /// </summary>
        public readonly string[] Roster;
        public Line(string name, string body, string clock, Color nameColor, float at,
                    bool evt = false, string rich = null, bool urgent = false, bool fatal = false, bool saved = false, string badge = null, string[] roster = null)
        { Name = name; Body = body; Clock = clock; NameColor = nameColor; At = at; Event = evt;
          Rich = rich; Urgent = urgent; Fatal = fatal; Saved = saved; Badge = badge; Roster = roster; }

        public string Text => Name == null ? Body : Name + ": " + Body;
    }

    // --------------------------------------------------------------- previews

    // Stand-in names and fixed colours, so the preview looks the same every
    // time it's opened and isn't mistaken for something that's live.
    internal static readonly Color[] PreviewPalette =
    {
        new(0.43f, 0.80f, 0.65f),   // green
        new(0.92f, 0.56f, 0.40f),   // orange
        new(0.72f, 0.45f, 0.80f),   // purple
        new(0.95f, 0.80f, 0.35f),   // gold
        new(0.45f, 0.70f, 0.95f),   // blue
        new(0.90f, 0.45f, 0.55f),   // rose
        new(0.60f, 0.85f, 0.40f),   // lime
        new(0.95f, 0.65f, 0.30f),   // amber
        new(0.55f, 0.60f, 0.95f),   // periwinkle
        new(0.40f, 0.85f, 0.85f),   // teal
    };
    /// <summary>
    /// Zero-based: PreviewName(0) is "Player 1".
    /// </summary>
    internal static string PreviewName(int i) => "Player " + (i + 1);

    /// <summary>
    /// Reverses PreviewName: "Player 3" gives PreviewPalette[2]; "Player 0", "Player 11" or a name
    /// without that prefix returns false with white.
    /// </summary>
    internal static bool TryPreviewColour(string name, out Color colour)
    {
        colour = Color.white;
        if (name == null || !name.StartsWith("Player ", StringComparison.Ordinal)) return false;
        // 7 is the length of "Player ", so only the number is parsed.
        if (!int.TryParse(name.Substring(7), out int number) || number < 1 || number > PreviewPalette.Length)
            return false;
        colour = PreviewPalette[number - 1];
        return true;
    }

    public static Line[] PreviewLines()
    {
        string me = null;
        // Any failure while reading the local name leaves me null, and the line below falls back
        // to "You".
        try { me = VoiceNames.MyDisplayName(VoicePeers.LocalKey); }
        catch { }
        if (string.IsNullOrWhiteSpace(me)) me = "You";

        float now = Time.unscaledTime;
        string clock = DateTime.Now.ToString("HH:mm:ss");
        var mine = new Color(0.25f, 1f, 0.4f);
        return new[]
        {
            new Line(PreviewName(0), "Anyone need some med-stims?", clock, PreviewPalette[0], now),
            new Line(me, "Yes please!", clock, mine, now),
            PreviewFound(1, "Med stim", "80E6B2", clock, now),
            PreviewEvent(2, " added 25 materia to ship", Connective, clock, now),
            new Line(PreviewName(2), "Jump drive is charging, get to your seats", clock, PreviewPalette[2], now),
            PreviewFound(3, "Flak Launcher Turrets", "33CCFF", clock, now),
            new Line(PreviewName(1), "Corvette coming in on the left side, watch out!", clock, PreviewPalette[1], now),
            PreviewEvent(2, " was revived", Relief, clock, now, true),
            PreviewEvent(1, " loaded ship with ammo", Connective, clock, now),
            PreviewFound(0, "Lance Railgun", "F28CFF", clock, now),
            PreviewFound(3, "Null Tension Generator", "FF7359", clock, now),
            new Line(PreviewName(0), "Got them. Nice flying!", clock, PreviewPalette[0], now),
        };
    }

    /// <summary>
    /// Wraps the item in its tier colour so WithTierLabel appends the label, for example "33CCFF"
    /// gives " [Refined]".
    /// </summary>
    private static Line PreviewFound(int who, string item, string tierHex, string clock, float now)
        => PreviewEvent(who, " found <color=#" + tierHex + ">" + item + "</color>", Connective, clock, now);

    /// <summary>
    /// Builds an event line the way Add does: the player name tinted with that player's preview
    /// colour, the rest with the event colour, and a plain body for text use.
    /// </summary>
    private static Line PreviewEvent(int who, string rest, Color colour, string clock, float now, bool saved = false)
    {
        string name = PreviewName(who);
        string labelled = WithTierLabel(name + rest);
        string rich = Tinted(labelled, colour, name.Length, PreviewPalette[who]);
        return new Line(null, Plain(labelled), clock, colour, now, true, rich, false, false, saved);
    }

    /// <summary>
    /// Walks back from the newest line and stops at the first one older than the cutoff or once max
    /// lines are found, then reverses so the result is oldest first; with max 3 and five recent
    /// lines it returns the last three.
    /// </summary>
    public static Line[] Recent(float seconds, int max)
    {
        float since = Time.unscaledTime - seconds;
        var found = new List<Line>();
        lock (Lock)
        {
            for (int i = Lines.Count - 1; i >= 0 && found.Count < max; i--)
            {
                if (Lines[i].At < since) break;
                found.Add(Lines[i]);
            }
        }
        found.Reverse();
        return found.ToArray();
    }

    public static void NoteUpdate(string version)
    {
        // A blank version adds nothing.
        if (string.IsNullOrWhiteSpace(version)) return;
        lock (Lock)
        {
            Lines.Add(new Line(null, "V2T V" + version + " - Update available | Check Nexus Mods or Thunderstore",
                DateTime.Now.ToString("HH:mm:ss"), UpdateAmber, Time.unscaledTime, true));
            // The floor of 20 holds even if the pref is lower: ChatHistory 5 keeps 20 lines, and
            // ChatHistory 100 with 101 lines drops the oldest one.
            int keep = Math.Max(20, Prefs.ChatHistory.Value);
            if (Lines.Count > keep) Lines.RemoveRange(0, Lines.Count - keep);
        }
    }

    /// <summary>
    /// An empty or null list adds nothing; the count appears in the body only when more than one
    /// name is given.
    /// </summary>
    public static void NoteRoster(List<string> names)
    {
        if (names == null || names.Count == 0) return;
        string clock = DateTime.Now.ToString("HH:mm:ss");
        lock (Lock)
        {
            Lines.Add(new Line(null, names.Count == 1 ? "In this lobby" : $"In this lobby ({names.Count})",
                clock, EventDefault, Time.unscaledTime, true, roster: names.ToArray()));
            int keep = Math.Max(20, Prefs.ChatHistory.Value);
            if (Lines.Count > keep) Lines.RemoveRange(0, Lines.Count - keep);
        }
    }

    /// <summary>
    /// A blank name adds nothing; the trimmed name is both the text and the Badge.
    /// </summary>
    public static void NoteJoin(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        string who = name.Trim();
        lock (Lock)
        {
            Lines.Add(new Line(null, who + " joined the game", DateTime.Now.ToString("HH:mm:ss"),
                EventDefault, Time.unscaledTime, true, badge: who));
            int keep = Math.Max(20, Prefs.ChatHistory.Value);
            if (Lines.Count > keep) Lines.RemoveRange(0, Lines.Count - keep);
        }
    }

    public static void NoteLeave(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        string who = name.Trim();
        lock (Lock)
        {
            Lines.Add(new Line(null, who + " left the game", DateTime.Now.ToString("HH:mm:ss"),
                EventDefault, Time.unscaledTime, true, badge: who));
            int keep = Math.Max(20, Prefs.ChatHistory.Value);
            if (Lines.Count > keep) Lines.RemoveRange(0, Lines.Count - keep);
        }
    }

    /// <summary>
    /// Also puts the view back at the newest line, since the old offset would point past an empty
    /// list.
    /// </summary>
    public static void Forget()
    {
        lock (Lock) Lines.Clear();
        Scroll = 0;
    }

    /// <summary>
    /// A colon at index 0, or past index 32, or no ": " at all, means no speaker: "Bob: hi" gives
    /// ("Bob", "hi"), while a long sentence containing ": " stays whole.
    /// </summary>
    private static (string name, string body) SplitSpeaker(string text)
    {
        int colon = text.IndexOf(": ", StringComparison.Ordinal);
        if (colon <= 0 || colon > 32) return (null, text);
        return (text.Substring(0, colon).Trim(), text.Substring(colon + 2).Trim());
    }

    /// <summary>
    /// Case-insensitive substring, so "revived" and "Revive" both match.
    /// </summary>
    public static bool Revived(string text)
        => text != null && text.IndexOf("revive", StringComparison.OrdinalIgnoreCase) >= 0;

    public static bool Defeated(string text)
        => text != null && text.IndexOf("defeated", StringComparison.OrdinalIgnoreCase) >= 0;

    public static bool Downed(string text)
        => text != null && (text.IndexOf("incapacitat", StringComparison.OrdinalIgnoreCase) >= 0
                            || text.IndexOf("downed", StringComparison.OrdinalIgnoreCase) >= 0);

    // An update is nobody on the lobby's roster to speak for, so it carries
    // its own colour rather than leaving the feed to guess one. Amber: not
    // one of the game's four item tiers, so it can't be read as a find.
    private static readonly Color UpdateAmber = new(1f, 0.72f, 0.15f);

    // Colours the game's own messages rather than painting them all one colour.
    private static readonly Color Alarm = new(1f, 0.28f, 0.22f);
    private static readonly Color Relief = new(0.30f, 1f, 0.45f);
    private static readonly Color Down = new(1f, 0.42f, 0.13f);
    private static readonly Color Connective = new(0.95f, 0.96f, 0.99f);
    private static readonly Color EventDefault = new(0.25f, 1f, 0.4f, 0.75f);

    /// <summary>
    /// Order matters: revive text wins, then a type name containing Death or Information, then
    /// downed and defeated text, then the type's own colour if visible, else EventDefault.
    /// </summary>
    private static Color EventColour(string text, GameSessionLogEntryType type)
    {
        if (text != null && text.IndexOf("revive", StringComparison.OrdinalIgnoreCase) >= 0) return Relief;
        try
        {
            // Reading the type's name is wrapped in a try because it goes through the game object;
            // a failure falls through to the text checks.
            string kind = type == null ? null : type.name;
            if (kind != null)
            {
                if (kind.IndexOf("Death", StringComparison.OrdinalIgnoreCase) >= 0) return Alarm;
                if (kind.IndexOf("Information", StringComparison.OrdinalIgnoreCase) >= 0) return Connective;
            }
        }
        catch { }
        if (Downed(text)) return Down;
        if (text != null && text.IndexOf("defeated", StringComparison.OrdinalIgnoreCase) >= 0) return Alarm;
        try
        {
            if (type != null)
            {
                Color c = type.m_Color;
                // Needs alpha above 0.05 and r+g+b above 0.25; (0.1, 0.1, 0.02) sums to 0.22 and
                // falls to EventDefault, and an accepted colour is made fully opaque.
                if (c.a > 0.05f && c.r + c.g + c.b > 0.25f) return new Color(c.r, c.g, c.b);
            }
        }
        catch { }
        return EventDefault;
    }

    /// <summary>
    /// Lines with no text once markup is stripped are dropped; chat lines are split into speaker
    /// and body, while event lines keep the whole text as body.
    /// </summary>
    private static void Add(string raw, bool evt = false, GameSessionLogEntryType type = null)
    {
        if (evt && Prefs.Verbose.Value && _rawLogged < 10)
        {
            _rawLogged++;
            MelonLogger.Msg("[chat] raw: " + Squash(raw ?? "<null>"));
        }
        string plain = Plain(raw);
        if (string.IsNullOrWhiteSpace(plain)) return;

        string name = null, body = plain;
        if (!evt) (name, body) = SplitSpeaker(plain);
        string clock = DateTime.Now.ToString("HH:mm:ss");
        // Chat colour comes from PlayerLevels when the speaker is known there, otherwise from the
        // first colour tag in the raw text, otherwise Fallback.
        Color colour = evt ? EventColour(plain, type)
            : name != null && PlayerLevels.TryColour(name, out Color known) ? known
            : NameColorOf(raw);
        // Only a line from the local player that carried its own colour tag teaches PlayerLevels
        // that colour.
        if (!evt && name != null && NameColorTag.IsMatch(raw ?? "") && IsMyName(name))
            PlayerLevels.RememberOwn(name, colour);

        string rich = null;
        if (evt)
        {
            // The rich copy keeps color, b and i tags, gains a tier label and tints the leading
            // name with its known player colour, or white when it is the local player.
            string shown = WithTierLabel(Renderable(raw));
            if (PlayerLevels.LeadingName(shown, out int leadLen, out Color leadColour))
                rich = Tinted(shown, colour, leadLen, leadColour);
            else if (LeadingMe(shown, out int myLen))
                rich = Tinted(shown, colour, myLen, Color.white);
            else
                rich = Tinted(shown, colour);
        }

        lock (Lock)
        {
            Lines.Add(new Line(name, body, clock, colour, Time.unscaledTime, evt, rich,
                evt && Downed(plain), evt && Defeated(plain), evt && Revived(plain)));
            int keep = Math.Max(20, Prefs.ChatHistory.Value);
            if (Lines.Count > keep) Lines.RemoveRange(0, Lines.Count - keep);
        }
        // While scrolled back, one more step keeps the view on the same lines as the new one lands
        // at the end.
        if (Scroll > 0) Scroll++;
    }

    // Keepsake's item colours by hex - what it writes into chat. The match
    // accepts a trailing alpha byte too.
    private static readonly Regex ItemColourTag = new("<color=#([0-9A-Fa-f]{6})(?:[0-9A-Fa-f]{2})?>", RegexOptions.Compiled);
    /// <summary>
    /// Hex to tier label pairs, compared case-insensitively by TierName.
    /// </summary>
    private static readonly string[][] ItemTiers =
    {
        new[] {"80E6B2", "Standard"}, new[] {"33CCFF", "Refined"},
        new[] {"F28CFF", "Advanced"}, new[] {"FF7359", "Superior"},
    };

    // An item colour that belongs to no known tier is left exactly as the
    // game wrote it, and remembered so it's warned about once, not on every line.
    private static readonly HashSet<string> UnmappedColours =
        new(StringComparer.OrdinalIgnoreCase);

    private static string TierName(string hex)
    {
        foreach (var tier in ItemTiers)
            if (string.Equals(tier[0], hex, StringComparison.OrdinalIgnoreCase)) return tier[1];
        return null;
    }

    /// <summary>
    /// Only the last item colour tag is labelled; it is left as it is if there is no closing tag or
    /// GameTerms says the item has no tier, for example "&lt;color=#33CCFF&gt;Flak&lt;/color&gt;"
    /// becomes "&lt;color=#33CCFF&gt;Flak&lt;/color&gt;
    /// &lt;color=#33CCFF&gt;[Refined]&lt;/color&gt;".
    /// </summary>
    private static string WithTierLabel(string rich)
    {
        if (string.IsNullOrEmpty(rich)) return rich;
        var tags = ItemColourTag.Matches(rich);
        if (tags.Count == 0) return rich;
        var last = tags[tags.Count - 1];
        int open = last.Index + last.Length;
        int close = rich.IndexOf("</color>", open, StringComparison.OrdinalIgnoreCase);
        if (close < 0) return rich;
        if (GameTerms.IsUntiered(Plain(rich.Substring(open, close - open)))) return rich;

        // Upper-cased so the warned-once set and the label tag agree; any alpha byte is left out
        // of the label's tag.
        string hex = last.Groups[1].Value.ToUpperInvariant();
        string tierName = TierName(hex);
        if (tierName == null)
        {
            if (UnmappedColours.Add(hex))
                MelonLogger.Msg("[chat] item colour #" + hex + " belongs to no known tier: " + Squash(rich));
            return rich;
        }
        int after = close + "</color>".Length;
        return rich.Substring(0, after) + " <color=#" + hex + ">[" + tierName + "]</color>" + rich.Substring(after);
    }

    // Text arrives raw, so markup is stripped and whitespace runs collapsed.
    private static readonly Regex Tags = new("<[^>]{0,64}>", RegexOptions.Compiled);
    /// <summary>
    /// Two or more spaces, tabs or line breaks become one space.
    /// </summary>
    private static readonly Regex Runs = new("[ \t\r\n]{2,}", RegexOptions.Compiled);
    /// <summary>
    /// Non-breaking and other wide or thin Unicode spaces become plain spaces.
    /// </summary>
    private static readonly Regex OddSpace = new("[\u00A0\u2000-\u200A\u202F\u205F\u3000]", RegexOptions.Compiled);
    // Zero-width characters a person couldn't have typed, shed first so the
    // run check can see past them.
    private static readonly Regex Invisible =
        new("[\u200B-\u200D\uFEFF]", RegexOptions.Compiled);

    // Markup the renderer understands.
    private static readonly Regex KeepableTag =
        new(@"^</?(color(=[^>]*)?|b|i)>$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Non-greedy, so each match ends at the nearest closing tag.
    /// </summary>
    private static readonly Regex ColorRun =
        new(@"<color[^>]*>.*?</color>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Unlike ItemColourTag, the hash is optional here.
    /// </summary>
    private static readonly Regex NameColorTag = new(@"<color=#?([0-9a-fA-F]{6})(?:[0-9a-fA-F]{2})?>", RegexOptions.Compiled);
    private static readonly Color Fallback = new(0.25f, 1f, 0.4f);

    private static string Squash(string s)
    {
        if (s == null) return null;
        s = Invisible.Replace(s, "");
        s = OddSpace.Replace(s, " ");
        return Runs.Replace(s, " ").Trim();
    }

    /// <summary>
    /// Removes every tag up to 64 characters long; a '&lt;' with no '&gt;' within that span stays
    /// as text.
    /// </summary>
    private static string Plain(string s) => s == null ? null : Squash(Tags.Replace(s, ""));

    /// <summary>
    /// Copies the text between tags, keeps only the tags KeepableTag accepts, drops the rest, then
    /// squashes whitespace.
    /// </summary>
    private static string Renderable(string s)
    {
        if (s == null) return null;
        var sb = new StringBuilder();
        int pos = 0;
        foreach (Match tag in Tags.Matches(s))
        {
            sb.Append(s, pos, tag.Index - pos);
            if (KeepableTag.IsMatch(tag.Value)) sb.Append(tag.Value);
            pos = tag.Index + tag.Length;
        }
        sb.Append(s, pos, s.Length - pos);
        return Squash(sb.ToString());
    }

    /// <summary>
    /// Channels are clamped then truncated, so 0.5 gives 127, written "7F".
    /// </summary>
    private static string Hex(Color c)
        => $"{(int)(Mathf.Clamp01(c.r) * 255f):X2}{(int)(Mathf.Clamp01(c.g) * 255f):X2}{(int)(Mathf.Clamp01(c.b) * 255f):X2}";

    /// <summary>
    /// Every stretch outside an existing colour run is wrapped in the fallback colour, and an
    /// optional leading span of leadLen characters gets the lead colour; a run that starts inside
    /// that span is skipped, for example with lead 3 "Bob found
    /// &lt;color=#33CCFF&gt;Gun&lt;/color&gt;" gives Bob in lead, " found " in fallback, then the
    /// run unchanged.
    /// </summary>
    private static string Tinted(string rich, Color fallback, int leadLen = 0, Color lead = default)
    {
        if (string.IsNullOrEmpty(rich)) return rich;
        string fallbackHex = Hex(fallback);
        var sb = new StringBuilder();
        int pos = 0;
        if (leadLen > 0 && leadLen <= rich.Length)
        {
            sb.Append("<color=#").Append(Hex(lead)).Append('>').Append(rich, 0, leadLen).Append("</color>");
            pos = leadLen;
        }
        foreach (Match run in ColorRun.Matches(rich))
        {
            if (run.Index < pos) continue;
            if (run.Index > pos)
                sb.Append("<color=#").Append(fallbackHex).Append('>').Append(rich, pos, run.Index - pos).Append("</color>");
            sb.Append(run.Value);
            pos = run.Index + run.Length;
        }
        if (pos < rich.Length)
            sb.Append("<color=#").Append(fallbackHex).Append('>').Append(rich, pos, rich.Length - pos).Append("</color>");
        return sb.ToString();
    }

    /// <summary>
    /// A case-insensitive prefix match that must end at a non-letter, non-digit, so "Sam" matches
    /// "Sam found" but not "Samuel found".
    /// </summary>
    private static bool LeadingMe(string text, out int length)
    {
        length = 0;
        string me = null;
        try { me = VoiceNames.MyDisplayName(VoicePeers.LocalKey); }
        catch { }
        if (string.IsNullOrWhiteSpace(me) || string.IsNullOrEmpty(text)) return false;
        me = me.Trim();
        if (text.Length < me.Length || string.Compare(text, 0, me, 0, me.Length, StringComparison.OrdinalIgnoreCase) != 0)
            return false;
        if (text.Length > me.Length && char.IsLetterOrDigit(text[me.Length])) return false;
        length = me.Length;
        return true;
    }

    private static bool IsMyName(string name)
    {
        // Any failure reading the local name counts as not mine.
        try { return string.Equals(name.Trim(), VoiceNames.MyDisplayName(VoicePeers.LocalKey), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// Parses the six hex digits of the first colour tag and ignores any alpha, so "FF8000" gives
    /// (1, 0.502, 0); no tag or a parse failure gives Fallback.
    /// </summary>
    private static Color NameColorOf(string raw)
    {
        try
        {
            var m = NameColorTag.Match(raw ?? "");
            if (!m.Success) return Fallback;
            string hex = m.Groups[1].Value;
            return new Color(Convert.ToInt32(hex.Substring(0, 2), 16) / 255f,
                             Convert.ToInt32(hex.Substring(2, 2), 16) / 255f,
                             Convert.ToInt32(hex.Substring(4, 2), 16) / 255f);
        }
        catch { return Fallback; }
    }

    // Other log types whose lifetime was cut, with the lifetime to give back.
    private static readonly Dictionary<nint, float> Hushed = new();
    /// <summary>
    /// Type names already announced in verbose logging, so each is logged once.
    /// </summary>
    private static readonly HashSet<string> SeenTypes = new();

    /// <summary>
    /// Three cases: turning on cuts the chat lifetime and saves the old one, turning off restores
    /// it and every hushed type, and while on, a lifetime the game has raised above 0.04 is saved
    /// again and cut again.
    /// </summary>
    public static void Tick()
    {
        try
        {
            var log = ChatEntryType();
            if (log == null) return;
            // With event lines switched off, types hushed earlier are handed back even while the
            // feed stays on.
            if (!Prefs.ChatEventLines.Value && Hushed.Count > 0) UnhushAll();   // the game's event lines are its own again
            bool active = Active;
            if (active && !_suppressing)
            {
                _origLifeTime = log.m_LifeTime;
                log.m_LifeTime = Hidden;
                _suppressing = true;
                MelonLogger.Msg($"[chat] V2T is drawing the chat now (game line lifetime {_origLifeTime:0.#}s -> hidden)");
            }
            else if (!active && _suppressing)
            {
                log.m_LifeTime = _origLifeTime;
                UnhushAll();
                _suppressing = false;
                MelonLogger.Msg("[chat] the game's own chat and log lines are back");
            }
            else if (active && _suppressing && log.m_LifeTime > 0.04f)
            {
                _origLifeTime = log.m_LifeTime;
                log.m_LifeTime = Hidden;
            }
        }
        catch (Exception e)
        {
            if (Prefs.Verbose.Value)
                MelonLogger.Warning("[chat] lifetime upkeep: " + e.Message);
        }
    }

    public static void Restore()
    {
        // Give the game's own chat its lines back. Idempotent.
        try
        {
            // Nothing was cut, so nothing is written back.
            if (!_suppressing) return;
            var log = ChatEntryType();
            if (log != null) log.m_LifeTime = _origLifeTime;
            UnhushAll();
            _suppressing = false;
        }
        catch { }
    }

    /// <summary>
    /// Null when there is no manager, and then Tick, Restore and IsChat do nothing.
    /// </summary>
    private static GameSessionLogEntryType ChatEntryType()
    {
        var mgr = ChatBridge.Manager;
        if (mgr == null) return null;
        var t = mgr.m_LogEntryType;
        return t == null ? null : t;
    }

    // Typed chat always; the game's other log lines when that's switched on.
    private static bool Absorbs(GameSessionLogEntryType t)
    {
        // Null types are never absorbed; chat always is, other types only with the ChatEventLines
        // pref.
        if (t == null) return false;
        if (IsChat(t)) return true;
        return Prefs.ChatEventLines.Value;
    }

    // Cuts the lifetime of a non-chat log type so the game's own copy of its
    // lines goes, remembering the old lifetime for UnhushAll.
    private static void Hush(GameSessionLogEntryType t)
    {
        try
        {
            // The chat type is managed by Tick; a type already saved keeps its first lifetime, and
            // one at or below 0.04 is treated as already cut and not saved.
            if (t == null || IsChat(t)) return;
            var key = t.Pointer;
            if (Hushed.ContainsKey(key)) return;

            float was = t.m_LifeTime;
            if (was <= 0.04f) return;
            Hushed[key] = was;
            t.m_LifeTime = Hidden;

            if (Prefs.Verbose.Value)
                if (SeenTypes.Add(t.name ?? "?"))
                    MelonLogger.Msg($"[chat] taking over the game's \"{t.name}\" log lines");
        }
        catch { }
    }

    /// <summary>
    /// Rebuilds a wrapper from each saved pointer; a failure on one type is swallowed so the rest
    /// are still restored, and the map is cleared after.
    /// </summary>
    private static void UnhushAll()
    {
        foreach (var kv in Hushed)
        {
            try
            {
                var t = new GameSessionLogEntryType(kv.Key);
                if (t != null) t.m_LifeTime = kv.Value;
            }
            catch { }
        }
        Hushed.Clear();
    }

    // Compared by native pointer, since two IL2CPP wrappers of the same object
    // aren't the same .NET instance.
    private static bool IsChat(GameSessionLogEntryType t)
    {
        if (t == null) return false;
        var chat = ChatEntryType();
        return chat != null && t.Pointer == chat.Pointer;
    }

    /// <summary>
    /// Runs after the game sets up a label for a log entry: chat entries go in as chat, others as
    /// events, and while suppressing the label is made invisible at once and its type is hushed.
    /// </summary>
    [HarmonyPatch(typeof(GameSessionLogEntryGUILabel), "Initialize")]
    private static class HookLabel
    {
        private static void Postfix(GameSessionLogEntryGUILabel __instance, GameSessionLogEntry entry)
        {
            try
            {
                // With the feed pref off nothing is captured, so the list only holds lines seen
                // while it was on.
                if (!Prefs.ChatHud.Value) return;
                var type = entry.m_LogentryType;
                if (!Absorbs(type)) return;
                bool chat = IsChat(type);
                Add(entry.m_LogText, !chat, type);
                if (_suppressing) Hush(type);
                if (_suppressing) __instance.SetAlpha(0f);
            }
            catch (Exception e)
            {
                if (!_warnedCapture)
                {
                    _warnedCapture = true;
                    MelonLogger.Warning("[chat] could not read a chat line: " + e.Message);
                }
            }
        }
    }

    /// <summary>
    /// While suppressing, any attempt to give an absorbed label a visible alpha is turned into 0,
    /// so the game's fades can't bring the hidden copy back.
    /// </summary>
    [HarmonyPatch(typeof(GameSessionLogEntryGUILabel), "SetAlpha")]
    private static class HookAlpha
    {
        private static void Prefix(GameSessionLogEntryGUILabel __instance, ref float alpha)
        {
            try
            {
                if (!_suppressing || alpha <= 0f) return;
                if (Absorbs(__instance.Entry.m_LogentryType)) alpha = 0f;
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(TextChatGUI), "SetChatEnabled")]
    private static class HookChatOpen
    {
        /// <summary>
        /// Opening the chat box jumps the view back to the newest line.
        /// </summary>
        private static void Postfix(bool active)
        {
            ChatOpen = active;
            if (active) Scroll = 0;
        }
    }
}
