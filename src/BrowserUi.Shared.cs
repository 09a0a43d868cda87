/*
 * Shared state and helpers for the browser overlay: a scale factor, style and texture caches, a
 * fixed palette with glass gradients, polygon glyphs, and the lobby list split into friends,
 * public and locked sections. ReadItems appends each of the game's sessions to a reading, built
 * from its on-screen row when RowById has one. NoteChanges compares that reading with _all,
 * stamping per-field change times into _seen and turning vanished rows into ghosts, so it must run
 * before _all is replaced. Arrange then sorts and filters _all into the three sections. The
 * drawing helpers turn the stamps into fades, washes and rings over fixed spans, scaled by _s.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Il2CppKeepsake;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace V2T
{
    // The browser's shared part: scale, paint, palette, glyphs, the lobby list and its changes.
    internal static partial class BrowserUi
    {
        /// <summary>A gradient for the glass bars: top to middle to bottom, the top row lit.</summary>
        internal sealed class Glass
        {
            /// <summary>
            /// Id tells the six gradients below apart, numbered 1 to 6.
            /// </summary>
            public int Id;
            /// <summary>
            /// Each gradient darkens from Top through Mid to Bottom, and Lit is the colour of the
            /// bright top row.
            /// </summary>
            public Color Top, Mid, Bottom, Lit;
            /// <summary>
            /// Alpha of the lit row: 0.35 on the coloured bars, 0.4 on GlassV2T and only 0.06 on
            /// the dark track.
            /// </summary>
            public float LitA;
        }

        /// <summary>A row that just went, closing where it stood in its section.</summary>
        private sealed class Ghost
        {
            /// <summary>
            /// The lobby as last read; NoteChanges drops the ghost as soon as a reading holds this
            /// Id again.
            /// </summary>
            public LobbyInfo L;
            /// <summary>
            /// Time.unscaledTime when the row went; PruneGhosts, GhostFade and GhostSize all work
            /// from now minus At.
            /// </summary>
            public float At;
            /// <summary>
            /// Segment is 0 for friends, 1 for public and 2 for locked; Index is the row's position
            /// in that section when it went.
            /// </summary>
            public int Segment, Index;
        }

        /// <summary>When each part of a lobby last changed, and what it changed from.</summary>
        private sealed class Seen
        {
            /// <summary>
            /// Every stamp starts at -100, so a field that never changed looks at least 100 seconds
            /// old against Time.unscaledTime, and a baseline lobby opens at full size in NewSize.
            /// </summary>
            public float NewAt = -100f, NameAt = -100f, LockAt = -100f, HostAt = -100f, TagAt = -100f, LevelAt = -100f,
                SeatsAt = -100f, FriendAt = -100f, MaxAt = -100f, RegionAt = -100f, ShipAt = -100f, JumpsAt = -100f,
                MissionAt = -100f;
            /// <summary>
            /// SeatsFrom and JumpsFrom keep the counts before the last such change, FriendsNew the
            /// seat bits that last gained a friend, and LitFrom the old threat lit count out of 10.
            /// </summary>
            public int SeatsFrom, FriendsNew, JumpsFrom, LitFrom;
            /// <summary>
            /// The mission colour of the previous reading, taken when the mission or threat last
            /// changed.
            /// </summary>
            public Color MissionFrom;
        }

        // ---- scale, paint and caches ----
        private static float _s = 1f;
        private static float _dim = 1f;
        private static readonly Dictionary<int, GUIStyle> _fills = new(), _lines = new(), _lines2 = new(), _cardRings = new(), _glass = new();
        /// <summary>
        /// Arrays use reference equality as dictionary keys, so each glyph array gets its own entry
        /// even when two hold the same points.
        /// </summary>
        private static readonly Dictionary<float[][], Vector2> _glyphMin = new();
        private static readonly Dictionary<float[][], Texture2D> _icons = new();
        private static readonly Dictionary<string, Texture2D> _chipIcons = new();
        private static readonly Dictionary<int, Texture2D> _fillets = new();
        /// <summary>
        /// Matches any run from &lt; to the next &gt;; replacing matches with an empty string turns
        /// "&lt;b&gt;Ship&lt;/b&gt;" into "Ship".
        /// </summary>
        private static readonly Regex Tags = new Regex("<[^>]*>");

        // ---- palette ----
        private static readonly Color Green = new Color(0.25f, 1f, 0.4f);
        /// <summary>
        /// Each colour is opaque RGB; strength is passed separately as the a or alpha arguments, as
        /// the Round and RoundLine2 calls below do.
        /// </summary>
        private static readonly Color Ink = new Color(0.92f, 0.95f, 0.93f);
        private static readonly Color Grey = new Color(0.55f, 0.6f, 0.58f);
        private static readonly Color Empty = new Color(0.19f, 0.22f, 0.21f);
        private static readonly Color Muted = new Color(0.76f, 0.81f, 0.78f);
        private static readonly Color FriendBlue = new Color(0.35f, 0.7f, 1f);
        private static readonly Color LockGold = new Color(1f, 0.8f, 0.3f);
        private static readonly Color GoneRed = new Color(1f, 0.3f, 0.25f);
        private static readonly Color FailAmber = new Color(1f, 0.72f, 0.15f);
        private static readonly Color YourYellow = new Color(1f, 0.9f, 0.3f);
        private static readonly Color HudRed = new Color(1f, 0.28f, 0.22f);
        private static readonly Color CardInk = new Color(0.04f, 0.055f, 0.07f);
        private static readonly Color CpSub = new Color(0.62f, 0.66f, 0.71f);
        private static readonly Color CpBack = new Color(0.03f, 0.04f, 0.05f);
        private static readonly Color CpFrame = new Color(0.3f, 0.34f, 0.36f);
        private static readonly Color CpFrameHi = new Color(0.5f, 0.55f, 0.58f);
        private static readonly Color CpTrough = new Color(0.08f, 0.1f, 0.11f);
        private static readonly Color CpTroughDeep = new Color(0.04f, 0.05f, 0.06f);
        private static readonly Color CrownGold = new Color(1f, 0.8f, 0.25f);
        private static readonly Color DownRed = new Color(0.9f, 0.2f, 0.2f);
        private static readonly Color GameBlue = new Color(0.35f, 0.6f, 1f);
        private static readonly Color HealthAmber = new Color(1f, 0.72f, 0.15f);
        private static readonly Color HealthGreen = new Color(0.3f, 0.9f, 0.4f);
        private static readonly Color InviteGrey = new Color(0.16f, 0.2f, 0.18f);
        private static readonly Color KeyYellow = new Color(1f, 0.85f, 0.2f);
        private static readonly Color MeterOff = new Color(0.16f, 0.18f, 0.18f);
        private static readonly Color MissionBubble = new Color(0.12f, 0.14f, 0.16f);
        private static readonly Color OwnGreen = new Color(0.2f, 0.7f, 0.35f);
        private static readonly Color ReadyAmber = new Color(1f, 0.7f, 0.15f);
        private static readonly Color StationInk = new Color(0.75f, 0.8f, 0.85f);
        private static readonly Color TileAmber = new Color(1f, 0.72f, 0.2f);
        private static readonly Color TileCream = new Color(1f, 0.94f, 0.8f);
        private static readonly Color ToggleOff = new Color(0.1f, 0.12f, 0.13f);
        private static readonly Color ToggleOffLine = new Color(0.25f, 0.29f, 0.3f);
        private static readonly Color HammerheadRed = new Color(0.95f, 0.35f, 0.3f);
        private static readonly Color CatamaranBlue = new Color(0.3f, 0.6f, 1f);
        private static readonly Color DartGreen = new Color(0.4f, 0.9f, 0.5f);
        private static readonly Color BarOff = new Color(0.2f, 0.23f, 0.22f);

        // ping tiers: close, fine, far, very far
        private static readonly Color[] Tier =
            { Green, new Color(0.8f, 0.9f, 0.3f), new Color(1f, 0.65f, 0.2f), new Color(1f, 0.3f, 0.25f) };
        /// <summary>
        /// Five ship colours, given as 0xRRGGBB values.
        /// </summary>
        private static readonly Color[] ShipPalette =
            { Hex(0xB58CFF), Hex(0xFFB35C), Hex(0x5CE0D2), Hex(0xFF7AB8), Hex(0xC8D45A) };
        // threat 1 to 10
        private static readonly Color[] ThreatScale =
        {
            Hex(0x5FD16B), Hex(0x8ED65A), Hex(0xBFD94E), Hex(0xE8D34A), Hex(0xF2B33D),
            Hex(0xF28E35), Hex(0xEE6A31), Hex(0xE4482F), Hex(0xCC3548), Hex(0xA83A78),
        };

        /// <summary>
        /// The four internal gradients can be used outside this class; GlassTrack and GlassV2T stay
        /// private.
        /// </summary>
        internal static readonly Glass GlassGreen = new Glass { Id = 1, Top = Hex(0x8AF59A), Mid = Hex(0x3CC45A), Bottom = Hex(0x1D7A36), Lit = Color.white, LitA = 0.35f };
        internal static readonly Glass GlassAmber = new Glass { Id = 2, Top = Hex(0xFFD98A), Mid = Hex(0xF0A020), Bottom = Hex(0x9A5C08), Lit = Color.white, LitA = 0.35f };
        internal static readonly Glass GlassRed = new Glass { Id = 3, Top = Hex(0xFF9282), Mid = Hex(0xE8402E), Bottom = Hex(0x8C1C14), Lit = Color.white, LitA = 0.35f };
        internal static readonly Glass GlassBlue = new Glass { Id = 4, Top = Hex(0x9AD8FF), Mid = Hex(0x3C96E6), Bottom = Hex(0x1C5096), Lit = Color.white, LitA = 0.35f };
        /// <summary>
        /// A near-black gradient with a faint lit row, for the empty track.
        /// </summary>
        private static readonly Glass GlassTrack = new Glass { Id = 5, Top = Hex(0x1C2022), Mid = Hex(0x131618), Bottom = Hex(0x0A0C0D), Lit = Color.white, LitA = 0.06f };
        private static readonly Glass GlassV2T = new Glass { Id = 6, Top = Hex(0x9AFFAE), Mid = Hex(0x40E062), Bottom = Hex(0x1E8C38), Lit = Color.white, LitA = 0.4f };

        // ---- glyphs: polygons of x,y pairs in the unit square, y down ----
        // drawn by CommsShape and Inside in code: only the array itself counts
        private static readonly float[][] IcMic = new float[0][], IcMicOff = new float[0][], IcSpk = new float[0][],
            IcSpkOff = new float[0][], IcChat = new float[0][], IcChatOff = new float[0][], IcPersonPlus = new float[0][],
            IcCheck = new float[0][], IcPhonesOff = new float[0][], IcSkull = new float[0][], IcKeyboard = new float[0][],
            IcGlobe = new float[0][], Person = new float[0][], Clock = new float[0][];
        /// <summary>
        /// One seven-point polygon: a base at y 0.78 and three peaks at y 0.28, 0.2 and 0.28, with
        /// valleys at y 0.52.
        /// </summary>
        private static readonly float[][] IcCrown = { new[] { 0.1f, 0.78f, 0.1f, 0.28f, 0.32f, 0.52f, 0.5f, 0.2f, 0.68f, 0.52f, 0.9f, 0.28f, 0.9f, 0.78f } };
        private static readonly float[][] Padlock = { new[] { 0.18f, 0.45f, 0.82f, 0.45f, 0.82f, 0.95f, 0.18f, 0.95f } };   // the body under the shackle
        /// <summary>
        /// A six-point arrow pointing right, with the notch at x 0.55 cutting into its back.
        /// </summary>
        private static readonly float[][] Chevron = { new[] { 0.1f, 0.05f, 0.5f, 0.05f, 0.95f, 0.5f, 0.5f, 0.95f, 0.1f, 0.95f, 0.55f, 0.5f } };
        /// <summary>
        /// Apex at (0.5, 0.15) with the base at y 0.85; TriDown mirrors it with its point at (0.5,
        /// 0.85).
        /// </summary>
        private static readonly float[][] TriUp = { new[] { 0.5f, 0.15f, 0.95f, 0.85f, 0.05f, 0.85f } };
        private static readonly float[][] TriDown = { new[] { 0.05f, 0.15f, 0.95f, 0.15f, 0.5f, 0.85f } };
        /// <summary>
        /// Three polygons: a shaft, an arrowhead below it and an open tray under both.
        /// </summary>
        private static readonly float[][] DownloadGlyph =
        {
            new[] { 0.42f, 0.06f, 0.58f, 0.06f, 0.58f, 0.46f, 0.42f, 0.46f },
            new[] { 0.2f, 0.42f, 0.8f, 0.42f, 0.5f, 0.74f },
            new[] { 0.08f, 0.62f, 0.2f, 0.62f, 0.2f, 0.82f, 0.8f, 0.82f, 0.8f, 0.62f, 0.92f, 0.62f, 0.92f, 0.94f, 0.08f, 0.94f },
        };
        // ship silhouettes, nose to the right, baked 1.5:1
        private static readonly float[][] HammerheadGlyph =
            { new[] { 0.05f, 0.4f, 0.7f, 0.4f, 0.7f, 0.15f, 0.9f, 0.15f, 0.9f, 0.85f, 0.7f, 0.85f, 0.7f, 0.6f, 0.05f, 0.6f } };
        /// <summary>
        /// Two hulls from y 0.15 to 0.35 and from 0.65 to 0.85, joined by a crossbeam between them.
        /// </summary>
        private static readonly float[][] CatamaranGlyph =
        {
            new[] { 0.05f, 0.15f, 0.85f, 0.15f, 0.95f, 0.25f, 0.85f, 0.35f, 0.05f, 0.35f },
            new[] { 0.05f, 0.65f, 0.85f, 0.65f, 0.95f, 0.75f, 0.85f, 0.85f, 0.05f, 0.85f },
            new[] { 0.3f, 0.35f, 0.6f, 0.35f, 0.6f, 0.65f, 0.3f, 0.65f },
        };
        /// <summary>
        /// Four points: the nose at (0.95, 0.5) and a concave back that dips in to x 0.25.
        /// </summary>
        private static readonly float[][] DartGlyph = { new[] { 0.05f, 0.2f, 0.95f, 0.5f, 0.05f, 0.8f, 0.25f, 0.5f } };
        /// <summary>
        /// A hull polygon with its nose at (0.95, 0.5), plus a fin above it and a fin below it.
        /// </summary>
        private static readonly float[][] ShipGlyph =
        {
            new[] { 0.05f, 0.35f, 0.6f, 0.3f, 0.95f, 0.5f, 0.6f, 0.7f, 0.05f, 0.65f },
            new[] { 0.2f, 0.1f, 0.4f, 0.1f, 0.55f, 0.35f, 0.3f, 0.35f },
            new[] { 0.3f, 0.65f, 0.55f, 0.65f, 0.4f, 0.9f, 0.2f, 0.9f },
        };
        /// <summary>
        /// A single flat polygon of three points, not a float[][], so it cannot key the glyph
        /// caches.
        /// </summary>
        private static readonly float[] ChatTail = { 0.2f, 0.66f, 0.42f, 0.66f, 0.18f, 0.9f };
        /// <summary>
        /// Membership is by array reference, so only these four silhouettes, baked 1.5:1, count as
        /// wide.
        /// </summary>
        private static readonly HashSet<float[][]> WideIcons = new() { HammerheadGlyph, CatamaranGlyph, DartGlyph, ShipGlyph };

        // ---- the lobby list ----
        private static List<LobbyInfo> _all = new();
        /// <summary>
        /// Refilled by BrowserModel.Segments in Arrange; NoteChanges reads them to find the section
        /// and index of a row that went.
        /// </summary>
        private static readonly List<LobbyInfo> _friends = new(), _public = new(), _locked = new();
        private static readonly List<ListItem> _items = new();
        /// <summary>
        /// _ghosts is filled by NoteChanges and pruned by PruneGhosts and by lobbies that come
        /// back.
        /// </summary>
        private static readonly List<Ghost> _ghosts = new(), _segGhosts = new();
        /// <summary>
        /// Change records keyed by lobby Id with ordinal comparison; ChangesOpened empties it, and
        /// gone lobbies keep their record.
        /// </summary>
        private static readonly Dictionary<string, Seen> _seen = new(StringComparer.Ordinal);
        private static readonly BrowserFilter Filter = new BrowserFilter();
        private static SortKey _sort = SortKey.Region;     // closest first
        /// <summary>
        /// Passed with _sort to BrowserModel.Segments.
        /// </summary>
        private static bool _desc;
        private static int _measuredVersion = -1;
        private static int _dupesLoggedAt;
        /// <summary>
        /// The game's row for each session Id; ReadItems and FindRow look rows up here.
        /// </summary>
        private static readonly Dictionary<string, GUI_ServerListEntry> RowById = new();
        private static readonly Dictionary<string, string> ShipByGuid = new(), MissionByGuid = new();
        private static readonly Dictionary<string, string> _regionNames = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<int, Color> _threatSeen = new();
        private static readonly List<(Rect r, int kind, int index, string code)> _menuHits = new();

        // ---- timers, flags and small state ----
        private static float _joinAt = -100f, _askedAt, _drawnAt = -100f, _dialogAt = -100f, _storeOpenedAt = -100f;
        private static float _lastResultsAt, _liveEvery = LiveEvery, _liveAskedAt, _glowDownAt = -100f;
        private static bool _menuArmed;
        private static float _menuSeenAt = -1f, _hangarNextAt, _leaveAt, _cardShownAt = -1f, _updateOpenedAt = -100f;
        private static float _hostReadAt = -100f, _hostActAt = -100f, _autoCheckAt = -1f, _listRetryAt = -1f, _listStartedAt, _listDoneAt;
        private static int _draftMin = -1, _draftMax = -1, _draftFriends = -1;
        private static float _readyFlash, _hostingReadAt = -100f, _notchSince = -1f, _sizeTouchedAt = -100f, _typingDrawnAt = -100f;
        private static bool _cpFits;
        private static int _fauxPlayers = FauxMin;
        private static float _alphaA, _alphaB;
        private static string _gapNote = "", _anchorLogged, _seatLogged, _jumpLogged, _missionKey, _cardsLogged, _ownCardLogged;
        private static readonly Dictionary<string, string> _searchLogged = new();
        private static float _cardsDrawnAt = -100f, _meDrawnAt = -100f;
        private static string _meKey, _meRank = "", _meReadyText = "", _meXpText = "";
        private static float _meKeySearchAt, _meLastReadyAt = -100f, _mePromptFlipAt = -100f, _mePromptFlipPrev = -100f,
            _meReadyPendingAt = -1f, _meReadySince = -1f;
        private static readonly List<CrewCard> _cards = new();
        private static readonly List<WalletChip> _chips = new();
        private static readonly Dictionary<string, (float phase, float last)> _phases = new();
        private static readonly Dictionary<string, float> _bleedMax = new(), _reviveStart = new(), _reviveHold = new(),
            _firstSeen = new(), _noV2tAt = new();
        private static readonly HashSet<string> _bleedLogged = new();
        private static readonly Dictionary<string, Color> _gameColours = new();
        private static readonly List<(CanvasGroup g, CanvasGroup outer)> _keepShown = new();
        private static readonly HashSet<int> _cpHeldAtStart = new();
        private static readonly HashSet<LayoutItem> _lSel = new();
        private static readonly Dictionary<LayoutItem, Rect> _lLabelRects = new(), _lResetRects = new();

        /// <summary>Sorts and filters the latest lobbies into the three sections. With keepOrder the
        /// rows already shown stay where they are, and newcomers slot in by the sort.</summary>
        private static void Arrange(bool keepOrder)
        {
            // The shown Ids are taken before Segments refills the three lists in place, since the
            // old order would be lost afterwards.
            var was = keepOrder ? new[] { IdsOf(_friends), IdsOf(_public), IdsOf(_locked) } : null;
            // Fills the friends, public and locked lists from _all, using the current filter, sort
            // key and direction.
            BrowserModel.Segments(_all, Filter, _sort, _desc, _friends, _public, _locked);
            if (!keepOrder) return;
            // Each section is reordered against its own previous Ids, so a row never moves between
            // sections because of the kept order.
            BrowserModel.KeepOrder(_friends, was[0]);
            BrowserModel.KeepOrder(_public, was[1]);
            BrowserModel.KeepOrder(_locked, was[2]);
        }

        private static List<string> IdsOf(List<LobbyInfo> list) => list.ConvertAll(l => l.Id);

        /// <summary>The lobby's change record, or null when none is kept.</summary>
        private static Seen SeenOf(LobbyInfo l)
        {
            // Null for a null lobby, an empty Id, or an Id with no record, as before the baseline
            // is taken or after ChangesOpened.
            return l != null && !string.IsNullOrEmpty(l.Id) && _seen.TryGetValue(l.Id, out Seen s) ? s : null;
        }

        /// <summary>The list opened: what it shows first is the baseline, nothing of it new.</summary>
        private static void ChangesOpened()
        {
            // Clearing _seen and unpriming means the next non-empty reading is stored with default
            // stamps only, so none of it counts as new.
            _seen.Clear();
            _ghosts.Clear();
            _changesPrimed = false;
        }

        /// <summary>Compares a new reading with the one shown: new lobbies, what changed on the
        /// others, and the rows that went, which stay a moment as ghosts.</summary>
        private static void NoteChanges(List<LobbyInfo> list, bool ordered)
        {
            float now = Time.unscaledTime;
            if (!_changesPrimed)
            {
                // An empty first reading does not prime, so a list that arrives empty and then
                // fills does not mark every lobby new.
                if (list.Count == 0) return;
                _changesPrimed = true;
                // Baseline records keep every stamp at -100, and no ghosts are made on this pass.
                foreach (LobbyInfo l in list)
                    if (!string.IsNullOrEmpty(l.Id)) _seen[l.Id] = new Seen();
                return;
            }

            // The shown list indexed by Id; if an Id appears twice, the later lobby wins.
            var was = new Dictionary<string, LobbyInfo>(StringComparer.Ordinal);
            foreach (LobbyInfo l in _all)
                if (!string.IsNullOrEmpty(l.Id)) was[l.Id] = l;
            // Ids in the new reading, used to drop returning ghosts and to find the rows that
            // went.
            var here = new HashSet<string>(StringComparer.Ordinal);
            int added = 0, changed = 0, gone = 0;
            foreach (LobbyInfo l in list)
            {
                if (string.IsNullOrEmpty(l.Id)) continue;
                here.Add(l.Id);
                // An unknown Id is new: NewAt and NameAt are stamped now, plus LockAt for a
                // password lobby. A known Id is compared only if it was in the shown list, so a
                // lobby coming back from gone is neither new nor changed.
                if (!_seen.TryGetValue(l.Id, out Seen s))
                {
                    _seen[l.Id] = s = new Seen { NewAt = now, NameAt = now };
                    if (l.Password) s.LockAt = now;
                    added++;
                }
                else if (was.TryGetValue(l.Id, out LobbyInfo p) && NoteChange(s, p, l, now))
                    changed++;
            }

            // The lobby's Seen record was never removed, so it returns without opening as new.
            _ghosts.RemoveAll(g => here.Contains(g.L.Id));     // back again: no longer gone
            // Each shown lobby missing from the reading becomes a ghost at its place: friends is
            // searched first, then public, then locked.
            foreach (LobbyInfo p in _all)
            {
                if (string.IsNullOrEmpty(p.Id) || here.Contains(p.Id)) continue;
                int seg = 0, at = _friends.IndexOf(p);
                if (at < 0) { seg = 1; at = _public.IndexOf(p); }
                if (at < 0) { seg = 2; at = _locked.IndexOf(p); }
                if (at < 0) continue;                          // filtered out: nothing to close
                _ghosts.Add(new Ghost { L = p, At = now, Segment = seg, Index = at });
                gone++;
            }

            // Only readings with some change are logged, and logging stops once _changeLogs
            // reaches 20.
            if (added + changed + gone > 0 && _changeLogs < 20)
            {
                _changeLogs++;
                // ordered only picks the wording of the message.
                MelonLogger.Msg($"[browser] list changes ({(ordered ? "the game's order" : "its rows")}): "
                    + $"{added} new, {changed} changed, {gone} gone");
            }
        }

        /// <summary>
        /// Stamps now on each field group that differs between the previous reading p and the new
        /// one l, and returns whether any did. The bool |= evaluates both sides, so every Stamp
        /// runs even after one has returned true.
        /// </summary>
        private static bool NoteChange(Seen s, LobbyInfo p, LobbyInfo l, float now)
        {
            bool any = Stamp(p.Name != l.Name, ref s.NameAt, now);
            any |= Stamp(p.Password != l.Password, ref s.LockAt, now);
            // A host change and a friend-name change share the one HostAt stamp.
            any |= Stamp(p.Host != l.Host || p.FriendName != l.FriendName, ref s.HostAt, now);
            any |= Stamp(p.V2T != l.V2T, ref s.TagAt, now);
            any |= Stamp(p.LevelMin != l.LevelMin || p.LevelMax != l.LevelMax || p.OutOfLevel != l.OutOfLevel, ref s.LevelAt, now);
            any |= Stamp(p.MaxPlayers != l.MaxPlayers, ref s.MaxAt, now);
            any |= Stamp(p.RegionCode != l.RegionCode || p.RegionText != l.RegionText, ref s.RegionAt, now);
            any |= Stamp(p.Ship != l.Ship, ref s.ShipAt, now);
            // The old count is kept with the stamp: 3 players going to 4 sets SeatsAt to now and
            // SeatsFrom to 3.
            if (Stamp(p.Players != l.Players, ref s.SeatsAt, now)) { s.SeatsFrom = p.Players; any = true; }
            if (Stamp(p.Jumps != l.Jumps, ref s.JumpsAt, now)) { s.JumpsFrom = p.Jumps; any = true; }
            if (Stamp(p.Threat != l.Threat || p.Mission != l.Mission || p.ThreatR != l.ThreatR
                      || p.ThreatG != l.ThreatG || p.ThreatB != l.ThreatB, ref s.MissionAt, now))
            {
                // Colour and lit count come from the previous reading p, so the drawing can move
                // from the old look to the new one.
                s.MissionFrom = MissionColour(p);
                s.LitFrom = BrowserModel.ThreatLit(p.Threat, 10);
                any = true;
            }
            // Only seats that hold a friend now and did not before: old bits 0b0101 and new 0b0111
            // give 0b0010. A friend leaving gives 0 and stamps nothing, and a new value replaces
            // FriendsNew instead of merging with it.
            int friends = FriendSeats(l) & ~FriendSeats(p);
            if (friends != 0) { s.FriendsNew = friends; s.FriendAt = now; any = true; }
            return any;
        }

        /// <summary>
        /// Moves the stamp only on a change and passes the flag through, so callers can both stamp
        /// and count in one expression.
        /// </summary>
        private static bool Stamp(bool changed, ref float at, float now)
        {
            if (changed) at = now;
            return changed;
        }

        // a bit per taken seat that holds a friend
        private static int FriendSeats(LobbyInfo l)
        {
            // Bit i is set when seat i holds a friend; at most 16 seats are checked, and zero or
            // negative Players gives 0.
            int bits = 0;
            for (int i = 0; i < Math.Min(16, l.Players); i++)
                if (SeatFriend(l, i) != null) bits |= 1 << i;
            return bits;
        }

        /// <summary>1 fading to 0 over length seconds.</summary>
        private static float ChangeFade(float since, float length)
        {
            // A negative since gives 0; otherwise the value is 1 at 0 seconds, 0.5 halfway through
            // length, and 0 from length onwards.
            return since < 0f ? 0f : 1f - Mathf.Clamp01(since / length);
        }

        /// <summary>A wash behind something that changed, fading out over WashTime.</summary>
        private static void ChangeWash(Rect r, Color c, float since, float a)
        {
            // The peak strength is 0.3 × a, so with a = 1 it is 0.15 halfway through WashTime; the
            // corner radius is 5.
            if (since < 0f || since >= WashTime) return;
            Round(r, c, 0.3f * a * ChangeFade(since, WashTime), 5f);
        }

        /// <summary>A ring that leaves the changed shape (of the given corner radius), growing by
        /// grow px as it fades.</summary>
        private static void ChangeRing(Rect r, Color c, float since, float grow, float radius, float a)
        {
            if (since < 0f || since >= ChangePing) return;
            // t runs from 0 to 1 over ChangePing. grown eases out as 1 − (1 − t)²: at t = 0.5 the
            // ring has already covered 0.75 of grow.
            float t = since / ChangePing;
            float grown = grow * (1f - (1f - t) * (1f - t));
            float o = grown * _s;
            // The rect grows by the scaled o on every side while the radius grows by the unscaled
            // grown, so the ring stays concentric with the shape; its alpha falls linearly to 0.
            RoundLine2(new Rect(r.x - o, r.y - o, r.width + o * 2f, r.height + o * 2f), c, a * (1f - t), radius + grown);
        }

        /// <summary>The jumps' head rings in steps when the jumps changed.</summary>
        private static void ChevronRing(float cx, float cy, float since, float a)
        {
            if (since < 0f || since >= ChangePing) return;
            float t = since / ChangePing;
            // The size climbs in whole steps of ChevRes, with floor(t × ChevSteps) steps added to
            // 13 + 2 × ChevPad, then scaled. Dividing by _s gives the radius in the same unscaled
            // units as the other RoundLine2 calls, so the ring is a circle.
            float size = (13f + 2f * ChevPad + Mathf.Floor(t * ChevSteps) * ChevRes) * _s;
            RoundLine2(new Rect(cx - size / 2f, cy - size / 2f, size, size), Green, a * (1f - t), size / 2f / _s);
        }

        /// <summary>Something lost: turns red, then fades to empty.</summary>
        private static Color LostColour(Color c, float since)
        {
            // During RedIn the colour moves from c to GoneRed, reaching halfway at RedIn / 2;
            // after that it moves from GoneRed to Empty over RedOut.
            if (since < RedIn) return Color.Lerp(c, GoneRed, Mathf.Clamp01(since / RedIn));
            return Color.Lerp(GoneRed, Empty, Mathf.Clamp01((since - RedIn) / RedOut));
        }

        /// <summary>A tag like GreenPuck's, in any colour, with its own fill and outline strength.</summary>
        private static void StatusPuck(float x, float cy, string label, Color c, float a, float fillA, float lineA)
        {
            // The height is 22 px scaled and rounded to a whole pixel, and the rect is
            // pixel-aligned; its width comes from GreenPuckWidth.
            float h = Mathf.Round(22f * _s);
            var r = new Rect(Mathf.Round(x), Mathf.Round(cy - h / 2f), GreenPuckWidth(label), h);
            Round(r, c, fillA * a, 7f);
            RoundLine2(r, c, lineA * a, 7f);
            float ty = r.y + h / 2f - 0.6f * _s;
            float tx = r.x + 9 * _s;
            // The label is drawn twice, the copy one pixel to the right at 0.55 strength, which
            // thickens the text.
            TextAt(tx + 1, ty, label, Small, c, 0.55f * a);
            TextAt(tx, ty, label, Small, c, a);
        }

        private static void PruneGhosts(float now)
        {
            // Ghosts older than GoneEnd are dropped, which is the moment GhostSize reaches 0.
            _ghosts.RemoveAll(g => now - g.At >= GoneEnd);
        }

        // a gone row: full height until it closes, at full strength until it fades
        private static float GhostSize(float age)
        {
            // Full height until GoneCloseAt, then a smoothstep down to 0 at GoneEnd.
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - GoneCloseAt) / (GoneEnd - GoneCloseAt)));
        }

        private static float GhostFade(float age)
        {
            // Full strength until GoneFadeAt, then linear down to 0 at GoneCloseAt, so the ghost
            // has faded before it starts to close.
            return 1f - Mathf.Clamp01((age - GoneFadeAt) / (GoneCloseAt - GoneFadeAt));
        }

        // a new row opens over NewOpen
        private static float NewSize(LobbyInfo l, float now)
        {
            Seen s = SeenOf(l);
            // A lobby with no record shows at full size. Otherwise its height smoothsteps from 0
            // at NewAt to 1 after NewOpen, and baseline records at -100 give 1 straight away.
            return s == null ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - s.NewAt) / NewOpen));
        }

        /// <summary>Five bars swept by light, from top down barH px: the search under way.</summary>
        private static void Sweep5(float cx, float top, float barW, float barH, float gap, float t, float a)
        {
            // Sizes are scaled and then rounded to whole pixels. Five bars and four gaps are
            // centred on cx: with w = 6 and g = 4 at _s = 1 they span 46 px, so left = cx − 23.
            float w = Mathf.Round(barW * _s), h = Mathf.Round(barH * _s), g = Mathf.Round(gap * _s);
            float left = Mathf.Round(cx - (5f * w + 4f * g) / 2f);
            float glow = 2f * _s;
            for (int i = 0; i < 5; i++)
            {
                var bar = new Rect(left + i * (w + g), top, w, h);
                float lit = BrowserModel.Sweep(i, t, bars: 5);
                // Every bar gets the empty fill first; a bar lit above 0.01 then gets a glow 2 px
                // scaled wider on each side at 0.16 strength, and its green fill on top.
                Round(bar, Empty, a, 4f);
                if (lit <= 0.01f) continue;
                Round(new Rect(bar.x - glow, bar.y - glow, bar.width + glow * 2f, bar.height + glow * 2f), Green, 0.16f * lit * a, 6f);
                Round(bar, Green, lit * a, 4f);
            }
        }

        // no new search while the list isn't ours to show, a dialog is up, the host's listing
        // check runs its own, or a join waits for its row
        private static bool LivePaused => !Active || ModalUp || _listChecking || _joinWait != null;

        /// <summary>The game's lobbies in the game's order, each from its row when it has one, else
        /// from the session alone. False when there are none to read.</summary>
        private static bool ReadItems(List<LobbyInfo> list, string me, DateTime nowUtc)
        {
            // Appends to list rather than clearing it first. Items that do not cast to EpicSession
            // are skipped, and a null Id is looked up as "".
            try
            {
                var items = _browser.m_Data?.m_Items;
                int count = items?.Count ?? 0;
                for (int i = 0; i < count; i++)
                {
                    var s = items[i]?.TryCast<Il2CppKeepsake.HyperSpace.Online.Epic.Util.EpicSession>();
                    if (s == null) continue;
                    // A row read that gives null falls back to the session's listing.
                    LobbyInfo l = RowById.TryGetValue(s.Id ?? "", out GUI_ServerListEntry row) ? Read(row, me, nowUtc) : null;
                    list.Add(l ?? FromListing(s, me, nowUtc));
                }
            }
            catch (Exception ex)
            {
                // The warning is logged only the first time. Any failure clears the whole list,
                // including lobbies the caller had put in it, and returns false.
                if (!_itemsWarned) { _itemsWarned = true; MelonLogger.Warning("[browser] could not read the game's lobbies: " + ex.Message); }
                list.Clear();
                return false;
            }
            // True only if at least one lobby ended up in the list.
            return list.Count > 0;
        }

        /// <summary>The game's row for a lobby, or null while its list rebuilds.</summary>
        private static GUI_ServerListEntry FindRow(string id)
        {
            // A null id gives null without touching the dictionary.
            return id != null && RowById.TryGetValue(id, out GUI_ServerListEntry row) ? row : null;
        }

        /// <summary>The game's list made invisible and click-through, its canvas's clicks off.</summary>
        private static void Hide()
        {
            // The first call finds the browser's CanvasGroup, adding one when there is none and
            // noting that in _groupAdded, and takes the raycaster from the root canvas.
            if (_group == null)
            {
                GameObject go = _browser.gameObject;
                _group = go.GetComponent<CanvasGroup>();
                _groupAdded = _group == null;
                if (_groupAdded) _group = go.AddComponent<CanvasGroup>();
                Canvas canvas = go.GetComponentInParent<Canvas>();
                _raycaster = canvas != null ? canvas.rootCanvas.GetComponent<GraphicRaycaster>() : null;
            }
            // The raycaster's enabled state is saved only when hiding starts, so later calls do
            // not overwrite it with the off state they set themselves.
            if (!_hiding)
            {
                _hiding = true;
                if (_raycaster != null) _raycasterWasOn = _raycaster.enabled;
            }
            // These are applied on every call, so each call turns the group and raycaster off
            // again even if something else turned them back on.
            _group.alpha = 0f;
            _group.interactable = false;
            _group.blocksRaycasts = false;
            if (_raycaster != null) _raycaster.enabled = false;
        }
    }
}
