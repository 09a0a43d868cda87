/*
 * Holds the mod's MelonLoader preference entries as static fields and derives display and layout
 * values from them. Load creates the "V2T" category and every entry with its default and
 * description, and it is the only code here that assigns these fields, so they are null before it
 * runs. The derived members (key names, panel spot, text and panel scales) read the entries
 * through null checks and fall back to built-in defaults, so they can be called before Load. Code
 * that reads an entry's Value directly needs Load first. NextPanel is the one member that writes a
 * value back and saves it.
 */
using System;
using MelonLoader;
using NAudio.Wave;
using UnityEngine;

namespace V2T
{
    /// <summary>
    /// Every member is static, so the process has one shared set of preferences. The entry fields
    /// are public for direct .Value reads, while the scale constants and helper properties are
    /// internal.
    /// </summary>
    static class Prefs
    {
        /// <summary>
        /// The key entries hold text, not key codes: either a name such as "Backquote" or the
        /// character the key prints. They are turned into a code through Hotkey.Resolve only when a
        /// name is displayed, in KeyName.
        /// </summary>
        public static MelonPreferences_Entry<string> PushToTalkKey, TextToggleKey;
        public static MelonPreferences_Entry<bool> SuppressKeyFromGame, MarkMyLobby;
        public static MelonPreferences_Entry<string> ModelEnglish, ModelMultilingual;
        public static MelonPreferences_Entry<string> Languages;
        public static MelonPreferences_Entry<bool> TranslateToEnglish;
        /// <summary>
        /// These are milliseconds, with defaults 100, 300 and 150 set in Load. Per their
        /// descriptions, PreRollMs and TailMs widen the captured audio before the press and after
        /// the release.
        /// </summary>
        public static MelonPreferences_Entry<int> MinHoldMs, PreRollMs, TailMs;
        /// <summary>
        /// MaxRecordSeconds is in seconds, with default 20. Threads is a CPU thread count, with
        /// default 6. MaxMessageLength defaults to 240.
        /// </summary>
        public static MelonPreferences_Entry<int> MaxRecordSeconds, Threads, MaxMessageLength;
        public static MelonPreferences_Entry<bool> RequireGameFocus, Verbose, LogHitches, CheckForUpdates;
        public static MelonPreferences_Entry<bool> LobbyBrowser, ShareCrew;
        public static MelonPreferences_Entry<string> BrowserHiddenRegions;
        /// <summary>
        /// The defaults set the full ranges: threat 0 to 10, where 10 means no upper limit, and
        /// host level 1 to 15, where 1 and 15 mean no limit at that end.
        /// </summary>
        public static MelonPreferences_Entry<int> BrowserThreatMin, BrowserThreatMax, HostLevelMin, HostLevelMax;
        public static MelonPreferences_Entry<bool> HostFriendsWelcome, OpenBrowserAtStart;
        /// <summary>
        /// The default 0 stands for "not seen yet", as its description in Load says.
        /// </summary>
        public static MelonPreferences_Entry<int> MyLevel;
        public static MelonPreferences_Entry<bool> BrowserLive, BrowserControlPanel;
        public static MelonPreferences_Entry<bool> CrewCards;
        /// <summary>
        /// These are pixel heights on a 1440 px high screen. Your own card defaults to 86 and your
        /// crewmates' cards to 64. Their descriptions allow 30 to 200.
        /// </summary>
        public static MelonPreferences_Entry<int> CrewCardHeight, CrewCardTeamHeight;
        /// <summary>
        /// Runs from -1 (the game end) through 0 (the middle, the default) to 1 (the voice end).
        /// </summary>
        public static MelonPreferences_Entry<float> GameVoiceBalance;
        public static MelonPreferences_Entry<int> HudScale; // the chat text size percentage (HudScaleSteps)
        // The HUD layout: everything V2T draws can be moved and resized in the game
        // (Esc > V2T Control Panel > HUD layout > Unlock). -1 = the standard spot.
        public static MelonPreferences_Entry<float> ChatBoxX, ChatBoxY, ChatBoxW, ChatBoxH;
        /// <summary>
        /// X and Y are screen fractions, with -1 for the standard spot. Scale is a size multiplier
        /// that PanelScale treats as 1 when it is null or at most 0, and otherwise clamps to 0.6 to
        /// 1.8. For example, -1 gives 1, 0.3 gives 0.6 and 2.5 gives 1.8.
        /// </summary>
        public static MelonPreferences_Entry<float> CrewGridX, CrewGridY, CrewGridScale;   // the crewmates' cards
        public static MelonPreferences_Entry<float> OwnCardX, OwnCardY, OwnCardScale;      // your card and its buttons
        public static MelonPreferences_Entry<float> CommsX, CommsY, CommsScale;            // the old comms panel (crew cards off)
        public static MelonPreferences_Entry<float> WalletX, WalletY, WalletScale;         // the hangar currency row
        public static MelonPreferences_Entry<bool> HangarCard;                             // in the hangar: V2T's own card and currency row
        public static MelonPreferences_Entry<string> MissionCardHome;                      // where the game puts your card in a mission

        // HUD layout: everything V2T draws on screen can be moved and made bigger/smaller.
        internal const float PanelScaleMin = 0.6f, PanelScaleMax = 1.8f;
        /// <summary>
        /// This value has three roles: the HudScale entry's default, the fallback when HudScale is
        /// null, and, through its index 3 in HudScaleSteps, the starting choice in HudScaleIndex.
        /// It must therefore stay one of the HudScaleSteps values.
        /// </summary>
        internal const int HudScaleDefault = 100;
        /// <summary>The cards/panel scale, clamped the same way the HUD layout screen clamps it.</summary>
        internal static float PanelScale(MelonPreferences_Entry<float> e)
            => (e == null || e.Value <= 0) ? 1f : Math.Min(PanelScaleMax, Math.Max(PanelScaleMin, e.Value));

        // The chat text size: 70-130 %, set under Control Panel > HUD layout > Text size.
        // V2T draws its chat text at this percent of the screen-height scale, default 100.
        internal static readonly int[] HudScaleSteps = { 70, 80, 90, 100, 115, 130 };
        /// <summary>Index of HudScale in HudScaleSteps (nearest when it fell off the list).</summary>
        internal static int HudScaleIndex
        {
            // Picks the step nearest the stored percentage, so a value edited by hand that is not
            // on the list still maps to one of the six sizes.
            get
            {
                // A null entry, as before Load, counts as the default 100.
                int v = HudScale?.Value ?? HudScaleDefault;
                // Starting from the default's index rather than 0 means a value equally far from
                // 100 and a neighbour resolves to 100. For 95, both 90 and 100 are 5 away, and
                // only a strictly smaller distance replaces best, so index 3 stays.
                int best = Array.IndexOf(HudScaleSteps, HudScaleDefault);
                for (int i = 0; i < HudScaleSteps.Length; i++)
                    if (Math.Abs(HudScaleSteps[i] - v) < Math.Abs(HudScaleSteps[best] - v)) best = i;
                // The result is always a valid index into HudScaleSteps, which UserTextSize relies
                // on when it indexes the array directly.
                return best;
            }
        }
        /// <summary>The screen-height scale: a 1080p screen 0.75, 1440 p 1.0, 4K 1.5 (clamped).</summary>
        internal static float ResolutionScale
        {
            // Height is measured against 1440 px: 1080 gives 0.75 and 2160 gives 1.5. The clamp
            // keeps the result between 0.5 and 2.5, so a 600 px window (0.42) still draws at 0.5.
            // ChatScaleFactor multiplies this by the text size: 1080p at 115 % gives 0.75 × 115 /
            // 100 = 0.8625, while HudScaleFactor uses it unchanged.
            get { float r = Screen.height / 1440f; return r < 0.5f ? 0.5f : (r > 2.5f ? 2.5f : r); }
        }
        /// <summary>The chat text size percentage, one of HudScaleSteps.</summary>
        internal static int UserTextSize => HudScaleSteps[HudScaleIndex];

        /// <summary>The size factor every one of V2T's drawn texts is made at (on top of the
        /// 1440 px coordinates they are laid out in)...</summary>
        internal static float HudScaleFactor => ResolutionScale;
        /// <summary>...and the chat's: the screen-height scale times the Text size percentage.
        /// Cards, panels and the input bar stay at the screen scale.</summary>
        internal static float ChatScaleFactor => ResolutionScale * UserTextSize / 100f;
        public static MelonPreferences_Entry<bool> CrewCardsOwn, ShowHud;
        /// <summary>
        /// These are percentages of screen width and height (defaults 1.7 and 51), not the
        /// fractions the HUD layout fields above use.
        /// </summary>
        public static MelonPreferences_Entry<float> HudX, HudY;
        /// <summary>
        /// Pixels on a 1440 px high screen, default 20. Per its description, on a 1080 px screen
        /// that comes out at 20 × 0.75 = 15 px before the text size is applied.
        /// </summary>
        public static MelonPreferences_Entry<int> HudFontSize;
        public static MelonPreferences_Entry<bool> ChatHud, HideWithGameMenus;
        /// <summary>
        /// The percentage of the overlay still drawn while a game menu is open. 100 means no
        /// fading, and the default is 25.
        /// </summary>
        public static MelonPreferences_Entry<int> MenuFadePercent;
        public static MelonPreferences_Entry<bool> ChatEventLines;
        public static MelonPreferences_Entry<bool> NameHints, SnapNames, GameWords;
        /// <summary>
        /// ChatSecondsOnScreen is how many seconds a line stays up (default 30). ChatHistory is how
        /// many lines are kept (default 200).
        /// </summary>
        public static MelonPreferences_Entry<int> ChatSecondsOnScreen, ChatHistory;
        /// <summary>
        /// Stored as free text rather than as the enum; Panel parses it leniently on every read.
        /// </summary>
        public static MelonPreferences_Entry<string> HudPosition;
        /// <summary>
        /// Seconds an error stays on screen, default 4.
        /// </summary>
        public static MelonPreferences_Entry<int> HudHoldSeconds;
        public static MelonPreferences_Entry<bool> LivePreview;

        /// <summary>
        /// Set by Load; the category every entry below is created in.
        /// </summary>
        static MelonPreferences_Category _cat;

        /// <summary>
        /// Where the comms panel sits. TopLeft keeps it under the game's own ship-status box.
        /// This only moves V2T's panel - the game's own comms panel is anchored by layout groups
        /// and is not moved.
        /// </summary>
        public enum PanelSpot { TopLeft, BottomCentre, TopCentre }

        /// <summary>
        /// The keys as the game shows them: the character the key prints, where Hotkey knows
        /// one for it; otherwise the name as it is written in the preferences.
        /// </summary>
        public static string TalkKeyName => KeyName(PushToTalkKey?.Value ?? "Backquote");
        /// <summary>
        /// Both key names fall back to the same defaults Load gives the entries, so the shown key
        /// matches a fresh install even before Load runs.
        /// </summary>
        public static string TextToggleKeyName => KeyName(TextToggleKey?.Value ?? "Equals");

        /// <summary>
        /// Turns a stored key into the text to show. If Hotkey.Resolve returns a code above 0 and
        /// Hotkey.Printed gives a non-empty string for it, that string is shown. A code of 0 or
        /// less, or an empty printed string, leaves the stored text as it is, so an unresolved
        /// entry still shows what the user wrote.
        /// </summary>
        static string KeyName(string k)
        {
            int vk = Hotkey.Resolve(k);
            string punct = vk > 0 ? Hotkey.Printed(vk) : "";
            return punct.Length > 0 ? punct : k;
        }

        /// <summary>Where the panel is now.</summary>
        public static PanelSpot Panel
        {
            // Reads HudPosition on each access, so a change from NextPanel or the preferences file
            // shows up on the next read.
            get
            {
                // Trimming and lower-casing make " BottomCenter " and "bottomcentre" compare
                // equal, and a null entry or value becomes an empty string.
                string v = (HudPosition?.Value ?? "").Trim().ToLowerInvariant();
                // Accepts the British and American spellings and a short form. Anything
                // unrecognised, including an empty value, gives TopLeft, which is also Load's
                // default.
                return v == "bottomcentre" || v == "bottomcenter" || v == "bottom" ? PanelSpot.BottomCentre
                     : (v == "topcentre" || v == "topcenter" || v == "top") ? PanelSpot.TopCentre
                     : PanelSpot.TopLeft;
            }
        }

        /// <summary>Step to the next spot and remember it. Used by the Esc menu's V2T Control Panel.</summary>
        public static PanelSpot NextPanel()
        {
            // Cycles TopLeft, then BottomCentre, then TopCentre, then back to TopLeft. An
            // unrecognised stored value reads as TopLeft, so the first press moves to
            // BottomCentre.
            PanelSpot next = Panel == PanelSpot.TopLeft ? PanelSpot.BottomCentre
                          : Panel == PanelSpot.BottomCentre ? PanelSpot.TopCentre
                          : PanelSpot.TopLeft;
            // Stores the enum name, for example "TopCentre", which Panel lower-cases back to
            // "topcentre", so the round trip holds. If the entry is null, nothing is stored and
            // Panel keeps returning TopLeft, although the caller still receives next.
            if (HudPosition != null) HudPosition.Value = next.ToString();
            // Saves at once so the choice survives a restart. Any exception from saving is
            // swallowed, which leaves the new value in memory only.
            try { MelonPreferences.Save(); } catch { }
            return next;
        }

        /// <summary>
        /// What the game shows for a helper combination: the talk key as it is shown, a plus,
        /// then the other key. For example: [ ` ] + [ ctrl ].
        /// </summary>
        public static string Combo(string n) => "[ " + TalkKeyName + " ] + [ " + n + " ]";

        /// <summary>
        /// Must run before any code reads an entry's Value directly, since it assigns every public
        /// entry field. The default passed to each CreateEntry becomes that entry's value when the
        /// preferences file has none stored.
        /// </summary>
        public static void Load()
        {
            // "V2T" is the identifier the entries are stored under; the second argument is the
            // category's display name.
            _cat = MelonPreferences.CreateCategory("V2T", "V2T - Voice to Text");

            // Stored as text so that either a key name or a printed character works. The same
            // "Backquote" is the fallback TalkKeyName uses when the entry is null.
            PushToTalkKey = _cat.CreateEntry("PushToTalkKey", "Backquote",
                "Push-to-talk key. The default, Backquote, means the key to the LEFT OF 1 (under " +
                "Esc) whatever your keyboard prints on it: ` on US/UK, º on Spanish, ^ on German, " +
                "² on French, \\ on Italian, § on Nordic layouts. It is unbound in Jump Space, which " +
                "is why it is the default. To use another key, write either the character it prints " +
                "(for example: , or . or º) or one of these names: F1-F24, A-Z, D0-D9, Numpad0-9, " +
                "Mouse4, Mouse5, LeftAlt, RightAlt, LeftControl, RightControl, LeftShift, " +
                "RightShift, CapsLock, Tab, Space, Insert, Home, End, PageUp, PageDown, Delete.");

            MarkMyLobby = _cat.CreateEntry("MarkMyLobby", true,
                "When you host, add three invisible characters to the lobby name so that players " +
                "running V2T see a green V2T tag on your lobby and find it near the top of their " +
                "server browser. Nothing is visible to players without the mod, and your name is " +
                "unchanged everywhere else. Set to false to host without the tag.");

            // The default "Equals" matches the fallback in TextToggleKeyName.
            TextToggleKey = _cat.CreateEntry("TextToggleKey", "Equals",
                "Speech to text toggle key: press it to turn speech to text on or off - your " +
                "talk key then sends voice only, or voice and chat text. It never turns voice off " +
                "or mutes your mic. The default, Equals, means the key LEFT OF BACKSPACE whatever " +
                "your keyboard prints on it; it is unbound in Jump Space. Names as for " +
                "PushToTalkKey. Set it in the Control Panel: click the key box and press a key.");

            SuppressKeyFromGame = _cat.CreateEntry("SuppressKeyFromGame", false,
                "Swallow the key so the game never sees it, using a low-level keyboard hook. " +
                "Only needed if you pick a key Jump Space already uses. The key still types " +
                "normally while a text field is focused.");

            ModelEnglish = _cat.CreateEntry("ModelEnglish", "ggml-small.en-q5_1.bin",
                "English-only model in Mods/V2T/, used whenever the selected language is 'en'. The " +
                ".en models are both faster and more accurate at English than a multilingual " +
                "model of the same size, which is why English gets its own slot. ~1.7s.");

            ModelMultilingual = _cat.CreateEntry("ModelMultilingual", "ggml-small-q5_1.bin",
                "Multilingual model in Mods/V2T/, used only when a non-English language is " +
                "selected or in 'auto' mode. Loaded on demand - if you never leave English it is " +
                "never read off disk. Leave blank to disable non-English entirely. ~700ms.");

            // Holds a comma-separated list of codes. Per the description, the first is the
            // starting language and the list limits the in-game choices.
            Languages = _cat.CreateEntry("Languages", "en",
                "The language you start on. Pick another in game in the Esc menu's V2T Control " +
                "Panel; by default its list offers all 42. List several here, e.g. \"en,nl,de\", " +
                "and the list holds only those. Each message is transcribed in " +
                "exactly ONE language. Codes: en de fr es it pt nl pl ru sv " +
                "tr uk ja ko zh and more. Anything but 'en' needs the multilingual model (see " +
                "ModelMultilingual).");

            TranslateToEnglish = _cat.CreateEntry("TranslateToEnglish", false,
                "Translate what you say into English before sending it to chat, so a mixed-language " +
                "crew can read each other. Needs a multilingual model. Slightly slower and less " +
                "literal than transcribing.");

            MinHoldMs = _cat.CreateEntry("MinHoldMs", 100,
                "Ignore presses shorter than this (accidental taps). Low values are fine because " +
                "PreRollMs already captures audio from before the press.");

            PreRollMs = _cat.CreateEntry("PreRollMs", 300,
                "Include this much audio from BEFORE the key was pressed. Fixes short words like " +
                "'yes' getting clipped because people start speaking as they press. Raise to " +
                "400-500 if the start is still being cut off.");

            TailMs = _cat.CreateEntry("TailMs", 150,
                "Keep capturing for this long AFTER the key is released, so the end of the word " +
                "is not cut off. Adds directly to response time.");

            MaxRecordSeconds = _cat.CreateEntry("MaxRecordSeconds", 20,
                "Hard cap on a single utterance; recording stops automatically.");

            // Default 6. Per the description, values above this compete with the game for CPU.
            Threads = _cat.CreateEntry("Threads", 6,
                "Whisper CPU threads. 6 is a good ceiling on a 12-core; higher starves the game.");

            MaxMessageLength = _cat.CreateEntry("MaxMessageLength", 240,
                "Transcripts longer than this are truncated before sending.");

            RequireGameFocus = _cat.CreateEntry("RequireGameFocus", true,
                "Only trigger while Jump Space is the foreground window. Strongly recommended - " +
                "without it the hotkey fires while you type in other applications.");

            ShowHud = _cat.CreateEntry("ShowHud", true,
                "Show V2T on screen: the comms panel, what you say over the chat input field, and the selectors.");

            // 1.7 is a percentage of the width, not a fraction like the HUD layout values.
            HudX = _cat.CreateEntry("HudX", 1.7f,
                "Where the language picker opens, percent of screen width from the left.");

            HudY = _cat.CreateEntry("HudY", 51f,
                "Where the language picker opens, percent of screen height from the top. " +
                "Default sits just below the game's chat log.");

            HudFontSize = _cat.CreateEntry("HudFontSize", 20,
                "Font size of V2T's in-game text, in pixels on a 1440 px high screen. V2T scales it " +
                "with your screen's height (1080p: 75 %, 4K: 150 %), and the Control Panel's Text " +
                "size on top of that.");

            HudPosition = _cat.CreateEntry("HudPosition", "TopLeft",
                "Where the comms panel sits: TopLeft (under the game's ship status), " +
                "BottomCentre or TopCentre. Change it in game in the Esc menu's V2T Control Panel.");

            HudHoldSeconds = _cat.CreateEntry("HudHoldSeconds", 4,
                "How long an error stays on screen. Successful messages clear immediately, since they are already in the chat log.");

            LivePreview = _cat.CreateEntry("LivePreview", true,
                "Show a rough transcript WHILE you are still speaking. Only runs on utterances " +
                "longer than about a second, so it does not slow down short ones. Costs some CPU " +
                "and can add ~200ms to longer messages.");

            NameHints = _cat.CreateEntry("NameHints", true,
                "Tell the speech model who is in your lobby, so crew names are recognised instead " +
                "of being turned into whatever English they sound like. The list follows the lobby " +
                "and costs nothing.");

            SnapNames = _cat.CreateEntry("SnapNames", true,
                "Also correct near misses of crew names after transcribing, for names the model " +
                "cannot spell at all. Deliberately cautious; set Verbose to true to see every " +
                "correction it makes in the log.");

            GameWords = _cat.CreateEntry("GameWords", true,
                "Teach the speech model Jump Space's own words - Materia, Gatling, Med stim, " +
                "Jammer and more - read from the game's own translations when it starts, in the " +
                "language you speak (English for languages the game is not translated into). " +
                "Near misses like \"gattling\" or \"material\" are put right after transcribing. " +
                "Costs about 0.1 s per message.");

            HideWithGameMenus = _cat.CreateEntry("HideWithGameMenus", true,
                "Fade the whole overlay back while a game menu, modal or cutscene is open - the " +
                "constructor and the assembler, for instance - so it stops competing with what " +
                "you opened without disappearing.");

            MenuFadePercent = _cat.CreateEntry("MenuFadePercent", 25,
                "How strongly the overlay is still drawn while a game menu is open, as a " +
                "percentage. 100 is no fading at all.");

            ChatHud = _cat.CreateEntry("ChatHud", true,
                "Let V2T draw the chat. Lines stay up for ChatSecondsOnScreen instead of the " +
                "game's few seconds, and opening the chat box shows the history, which the mouse " +
                "wheel scrolls. Set to false for the game's own chat display.");

            ChatEventLines = _cat.CreateEntry("ChatEventLines", true,
                "Also take the game's own log lines - who sent what to the ship, and the like - " +
                "into the V2T chat, and hide the originals. They used to draw behind the chat " +
                "panel. Set to false to leave them where the game puts them.");

            ChatSecondsOnScreen = _cat.CreateEntry("ChatSecondsOnScreen", 30,
                "How long a chat line stays on screen with ChatHud on. Only you see this; it " +
                "changes nothing for players without V2T.");

            ChatHistory = _cat.CreateEntry("ChatHistory", 200,
                "How many chat lines are kept for scrolling back. Cleared when you leave a session.");

            LobbyBrowser = _cat.CreateEntry("LobbyBrowser", true,
                "Replace the game's lobby list with V2T's: click a lobby to join, click a column " +
                "to sort, filter by full, password, V2T, friends or players you have played with, " +
                "and see regions coloured by how far away they are. Set to false to use the " +
                "game's own list (for example with a controller).");

            // Per its description, this only takes effect with MarkMyLobby on.
            ShareCrew = _cat.CreateEntry("ShareCrew", true,
                "When you host, let players with V2T see who is in your lobby - names and " +
                "levels - by hovering the seats in their server browser. Only works with " +
                "MarkMyLobby on. Set to false to share the lobby but not the names in it.");

            // A comma-separated list of region names. The empty default hides no region.
            BrowserHiddenRegions = _cat.CreateEntry("BrowserHiddenRegions", "",
                "The V2T lobby browser's Regions menu: the regions switched off, comma separated " +
                "(for example \"as-east,oce\"). Empty shows every region. Set in the browser.");

            BrowserThreatMin = _cat.CreateEntry("BrowserThreatMin", 0,
                "The V2T lobby browser's Threat range, lowest level shown (0 = still in the " +
                "hangar). Set in the browser.");
            BrowserThreatMax = _cat.CreateEntry("BrowserThreatMax", 10,
                "The V2T lobby browser's Threat range, highest level shown (10 = no upper limit). " +
                "Set in the browser.");

            HostLevelMin = _cat.CreateEntry("HostLevelMin", 1,
                "When you host: the lowest player level that may stay in your lobby. Someone below " +
                "it is told in the chat and removed once they have loaded in. 1 = no lower limit. " +
                "Set in V2T's Your lobby panel.");
            // 15 is both the default and the no-limit value. Per the description, players above 15
            // are always let in.
            HostLevelMax = _cat.CreateEntry("HostLevelMax", 15,
                "When you host: the highest player level that may stay in your lobby. " +
                "15 (the game's top level) = no upper limit; anyone " +
                "above 15 is always let in, as that means a game " +
                "update V2T does not know yet.");
            HostFriendsWelcome = _cat.CreateEntry("HostFriendsWelcome", true,
                "When you host with a level range: your Steam friends may always stay, whatever " +
                "their level.");

            // Per the description, this needs LobbyBrowser on and is skipped while the game
            // recommends its tutorial.
            OpenBrowserAtStart = _cat.CreateEntry("OpenBrowserAtStart", true,
                "Open V2T's lobby browser as soon as the game reaches its main menu. Not while the " +
                "game recommends its tutorial (then the main menu shows as usual). Needs " +
                "LobbyBrowser on.");

            BrowserLive = _cat.CreateEntry("BrowserLive", true,
                "V2T's lobby list updates itself every 5 seconds while it is open (the Live switch " +
                "beside Refresh): lobbies stay in place while their players, jumps and missions " +
                "change. Set in the browser.");
            BrowserControlPanel = _cat.CreateEntry("BrowserControlPanel", true,
                "Show V2T's Control Panel beside the lobby list (the Control Panel button at the " +
                "bottom right of the list switches it). On a narrow screen the list gives up some " +
                "width for it.");

            CrewCards = _cat.CreateEntry("CrewCards", true,
                "Show the crew as V2T cards at the bottom left in place of the game's crew list: in " +
                "the hangar with level, name, voice meter and the game's ready mark; in a mission " +
                "your teammates with their station, one health and shield bar and a voice meter. " +
                "false = the game's lists, and V2T's comms panel where it was. Switched in the " +
                "Control Panel (V2T crew cards).");
            // A height of 72 (an earlier default) scaled the cards' text below readable.
            CrewCardHeight = _cat.CreateEntry("CrewCardHeight", 86,
                "Height of your own crew card, in pixels on a 1440 px high screen (everything on it " +
                "scales with it, your buttons too; V2T scales it with your screen's height and Text " +
                "size). 30 to 200.");
            // Runs after CreateEntry has read any stored value, so only an exact 72 is raised. A
            // chosen 71 or 73 is kept.
            if (CrewCardHeight.Value == 72) CrewCardHeight.Value = 86; // old default: readable text, no resetting a choice
            // Uses the same 30 to 200 range as CrewCardHeight; no value is migrated for this
            // entry.
            CrewCardTeamHeight = _cat.CreateEntry("CrewCardTeamHeight", 64,
                "Height of your crewmates' cards, in pixels on a 1440 px high screen (scaled like " +
                "your own). 30 to 200.");
            GameVoiceBalance = _cat.CreateEntry("GameVoiceBalance", 0f,
                "The game / voice balance (Control Panel): -1 = the Game end (crewmates' voices at 10 %), " +
                "0 = the middle (both at your own levels), 1 = the Voice end (the game at 10 %). " +
                "Your game volume setting itself is never changed.");
            // The default comes from HudScaleDefault. Values not on HudScaleSteps are tolerated
            // and snapped by HudScaleIndex: 108 is 8 from 100 and 7 from 115, so 115 is used.
            HudScale = _cat.CreateEntry("HudScale", HudScaleDefault,
                "The size of V2T's chat text, in percent: 70, 80, 90, 100 (the standard), 115 or " +
                "130 (Text size, on the chat box's label in the HUD layout). V2T already scales it " +
                "with the screen's height. The chat box and V2T's chat input bar only; the cards " +
                "and panels are sized in the HUD layout.");

            // The HUD layout: -1 = the standard spot, otherwise a fraction of the screen.
            ChatBoxX = _cat.CreateEntry("ChatBoxX", -1f,
                "Where V2T's chat box sits when you placed it (the Control Panel's HUD layout > Unlock, in a game): its left edge, as a fraction of the screen width. " +
                "-1 = V2T's standard spot: on the left in line with the game's chat field, under the crew cards (the default).");
            ChatBoxY = _cat.CreateEntry("ChatBoxY", -1f,
                "The placed chat box's top edge, as a fraction of the screen height. -1 = the default.");
            ChatBoxW = _cat.CreateEntry("ChatBoxW", -1f,
                "The placed chat box's width, as a fraction of the screen width. -1 = the default.");
            ChatBoxH = _cat.CreateEntry("ChatBoxH", -1f,
                "The placed chat box's height, as a fraction of the screen height. -1 = the default.");
            CrewGridX = _cat.CreateEntry("CrewGridX", -1f,
                "Where your crewmates' cards sit when you moved them (the Control Panel's HUD layout > Unlock, in a game): their left edge, as a fraction of the screen width. " +
                "-1 = top left (the default).");
            CrewGridY = _cat.CreateEntry("CrewGridY", -1f,
                "The crewmates' cards' top edge, as a fraction of the screen height. -1 = the default.");
            // The default is 1 rather than -1, because the scale entries are multipliers, not
            // positions. PanelScale would map -1 or 0 to 1 anyway.
            CrewGridScale = _cat.CreateEntry("CrewGridScale", 1f,
                "The crewmates' cards' own size (HUD layout), 0.6 to 1.8, on top of Text size. 1 = the default.");
            OwnCardX = _cat.CreateEntry("OwnCardX", -1f,
                "Where your own card and its buttons sit when you moved them (HUD layout): their left edge, as a fraction of the screen width. " +
                "-1 = where the game's own card is (the default).");
            OwnCardY = _cat.CreateEntry("OwnCardY", -1f,
                "Your card and buttons' top edge, as a fraction of the screen height. -1 = the default.");
            OwnCardScale = _cat.CreateEntry("OwnCardScale", 1f,
                "Your card and buttons' own size (HUD layout), 0.6 to 1.8, on top of Text size. 1 = the default.");
            CommsX = _cat.CreateEntry("CommsX", -1f,
                "Where the old comms panel sits (crew cards off) when you moved it (HUD layout): its left edge, as a fraction of the screen width. " +
                "-1 = at the Comms panel position (the default).");
            CommsY = _cat.CreateEntry("CommsY", -1f,
                "The old comms panel's top edge, as a fraction of the screen height. -1 = the default.");
            CommsScale = _cat.CreateEntry("CommsScale", 1f,
                "The old comms panel's own size (HUD layout), 0.6 to 1.8, on top of Text size. 1 = the default.");
            HangarCard = _cat.CreateEntry("HangarCard", true,
                "In the hangar (with the V2T crew cards on), V2T draws your own card - level, " +
                "rank, XP, ready, your voice meter - and your currencies instead of the game's, " +
                "so the HUD layout can move and resize them. false = the game's own card and " +
                "currency row.");
            MissionCardHome = _cat.CreateEntry("MissionCardHome", "",
                "Where the game puts your card in a mission, learned by V2T there (its left edge " +
                "and its foot, as fractions of the screen): V2T's card for you in the hangar stands " +
                "in the same place. Empty = not seen yet (the hangar card then stands where the " +
                "game's hangar card is).");
            // Follows the other layout positions: -1 means the standard spot just above your card,
            // otherwise the value is a fraction of the screen width.
            WalletX = _cat.CreateEntry("WalletX", -1f,
                "Where V2T's currency row sits in the hangar when you moved it (HUD layout): its left edge, as a fraction of the screen width. " +
                "-1 = just above your card (the default).");
            WalletY = _cat.CreateEntry("WalletY", -1f,
                "The currency row's top edge, as a fraction of the screen height. -1 = the default.");
            WalletScale = _cat.CreateEntry("WalletScale", 1f,
                "The currency row's own size (HUD layout), 0.6 to 1.8, on top of Text size. 1 = the default.");
            CrewCardsOwn = _cat.CreateEntry("CrewCardsOwn", true,
                "In a mission, V2T's card for you replaces the game's own card at the bottom left (your level, " +
                "health and shield, where you are, your voice). The game's stamina and status effects stay.");

            // The default 0 is what the lobby browser's description treats as "not seen yet"; no
            // greying out applies until a real level is stored.
            MyLevel = _cat.CreateEntry("MyLevel", 0,
                "Your player level as V2T last saw it in a lobby, to grey out lobbies whose level " +
                "range you are outside of. Kept up to date by V2T; 0 = not seen yet.");

            CheckForUpdates = _cat.CreateEntry("CheckForUpdates", true,
                "Once at game start, ask Thunderstore (or Nexus, if Thunderstore does not answer) which V2T " +
                "version is the newest. When there is a newer one, the chat says so at the top, above the " +
                "lobby list, in every lobby you join. Set to false to never check.");

            Verbose = _cat.CreateEntry("Verbose", false,
                "Log every gate rejection. Useful when nothing appears in chat.");

            // Off by default, and per its description it costs nothing while false.
            LogHitches = _cat.CreateEntry("LogHitches", false,
                "Write a line to the log whenever the game freezes for a moment, saying " +
                "how long V2T itself was busy in that frame and whether speech recognition " +
                "was running, plus a summary every minute. For tracking down stutters. " +
                "Costs nothing while false.");
        }
    }
}
