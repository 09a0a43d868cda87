/*
 * Adds two buttons to the game's pause menu with IMGUI, places them in the vertical gap of the
 * menu's button column, and sends clicks into the game's own lobby screen. DrawBrowseButton runs
 * each GUI frame. It reads the open menu through EscMenu and re-measures the gap with MenuGap and
 * ScreenRect at most every half second. ReadEscSeat, refreshed at most four times a second, tells
 * it whether the player is hosting a public session or sitting on someone else's ship. Clicks
 * reach BrowseFromMenu or HostFromMenu, which open the game's lobby screen and store it in the
 * shared _browser field. The rest loads and saves the browser filters as preferences, and looks up
 * region labels and threat colours from caches that NoteRowLooks fills as rows are drawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;


namespace V2T
{
    /// <summary>The game's public-session room browser, rebuilt in one window.</summary>
    internal static partial class BrowserUi {
        /// <summary>The game's pause menu while it is open, else null.</summary>
        private static Il2CppGameGUI.Options.GUI_PauseMenu EscMenu
        {
            get
            {
                // Any exception while reaching the pause menu counts as no menu. Callers therefore
                // only ever get an open menu or null.
                try
                {
                    var m = Il2Cpp.gameGUI.PauseMenu;
                    return m != null && m.IsOpen ? m : null;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Latches the first drawing failure, so the log gets one warning instead of one per frame.
        /// </summary>
        static bool _escWarned;
        /// <summary>
        /// Latches the one-time placement message in DrawBrowseButton.
        /// </summary>
        static bool _escLogged;

        // The seat and mode under the Esc menu, read at most four times a second
        static bool _hostingPublic, _escGuest, _escHost;

        /// <summary>
        /// Two buttons side by side in the gap of the Esc menu's column: "Browse
        /// lobbies" first, then "Host Game", or "Manage Session" while hosting a
        /// public session. On someone else's ship the second one is greyed out
        /// and does nothing.
        /// </summary>
        static float? _gapCache;      // the run's measured height, in Unity pixels
        /// <summary>
        /// Compared against Time.unscaledTime, so the half-second re-measure keeps its pace even
        /// when the time scale is zero.
        /// </summary>
        static float _gapNext;                        // when to look for it again
        /// <summary>
        /// Uses Event.current and GUI.Button, so it only works inside an OnGUI pass. Every early
        /// exit or failure leaves the game's menu untouched and draws nothing extra.
        /// </summary>
        private static void DrawBrowseButton() {
            var pm = EscMenu;
            // No buttons while the menu is closed or while ModalUp is set.
            if (pm == null || ModalUp) {
                return;
            }
            Event e = Event.current;
            // Saved so the finally block can put the depth back. Lower GUI.depth values draw on
            // top, so -2000 keeps these buttons above other OnGUI layers for this call only.
            int outerDepth = GUI.depth;
            try {
                // Scale against a 1080-pixel-tall screen, clamped to 1..2.2. At 1440 it is 1.333,
                // at 720 it stays 1, so small screens never shrink the buttons, and at 4320 it
                // stops at 2.2.
                _s = Mathf.Clamp(Screen.height / 1080f, 1f, 2.2f);
                _mono = false;
                _dim = 1f;
                Styles();
                GUI.depth = -2000;

                var hostLabel = HostingPublic ? "Manage Session" : "Host Game";
                // At _s = 1.333: h = round(53.3) = 53 and pad = round(16) = 16. Each width is the
                // bold label's width plus 44*_s, which is 22 scaled pixels either side.
                float h = Mathf.Round(40 * _s), pad = Mathf.Round(12 * _s);
                float w1 = Mathf.Round(Width("Browse lobbies", Body, bold: true) + 44 * _s);
                float w2 = Mathf.Round(Width(hostLabel, Body, bold: true) + 44 * _s);
                // The gap is re-measured at most every 0.5 s. Between checks the cached result,
                // which may be null, is reused.
                if (Time.unscaledTime >= _gapNext) {
                    _gapCache = MenuGap(pm);
                    _gapNext = Time.unscaledTime + 0.5f;
                }
                var gapMid = _gapCache;
                // With no measured gap the row is centred at 58.8% of the screen height, for
                // example 635 on a 1080 screen.
                float run = gapMid ?? Screen.height * 0.588f;
                // Centres the pair as one block. On a 1920-wide screen with w1 200, pad 12 and w2
                // 160: x = (1920 - 372) / 2 = 774.
                float x = (Screen.width - (w1 + pad + w2)) / 2f;
                // The row is centred vertically on run. IMGUI Y counts from the top, the same
                // convention ScreenRect returns.
                var r1 = new Rect(Mathf.Round(x), Mathf.Round(run - h / 2), w1, h);
                bool hot1 = r1.Contains(e.mousePosition);
                // Three layers through Round and RoundLine2. Hovering raises the green fill from
                // 0.1 to 0.2 and the outline from 0.55 to 1.3.
                Round(r1, Color.black, 0.88f);
                Round(r1, Green, hot1 ? 0.2f : 0.1f);
                RoundLine2(r1, Green, hot1 ? 1.3f : 0.55f);
                // Left edge that centres the label's measured width inside the button.
                float l1 = r1.x + (w1 - Width("Browse lobbies", Body, bold: true)) / 2;
                // Each label is drawn twice: 1 px to the right at 0.55, then in place at 1. Both
                // are lifted 0.6*_s above the centre line.
                TextAt(l1 + 1f, r1.center.y - 0.6f * _s, "Browse lobbies", Body, Green, 0.55f, bold: true);
                TextAt(l1, r1.center.y - 0.6f * _s, "Browse lobbies", Body, Green, 1f, bold: true);
                // An invisible button laid over the drawing catches the click without painting
                // over it.
                if (GUI.Button(r1, GUIContent.none, _invisible)) {
                    BrowseFromMenu(pm);
                }

                // Same top and height as the first button, pad pixels to its right.
                var r2 = new Rect(r1.xMax + pad, r1.y, w2, h);
                float l2 = r2.x + (w2 - Width(hostLabel, Body, bold: true)) / 2;
                // On someone else's ship no GUI.Button is created at all. The grey drawing is all
                // there is, so clicks fall through.
                if (OnSomeoneElsesShip) {
                    Round(r2, ToggleOff);
                    RoundLine(r2, ToggleOffLine);
                    TextAt(l2 + 1f, r2.center.y - 0.6f * _s, hostLabel, Body, Grey, 0.55f, bold: true);
                    TextAt(l2, r2.center.y - 0.6f * _s, hostLabel, Body, Grey, 1f, bold: true);
                } else {
                    bool hot2 = r2.Contains(e.mousePosition);
                    Round(r2, Color.black, 0.88f);
                    Round(r2, Green, hot2 ? 0.2f : 0.1f);
                    RoundLine2(r2, Green, hot2 ? 1.3f : 0.55f);
                    TextAt(l2 + 1f, r2.center.y - 0.6f * _s, hostLabel, Body, Green, 0.55f, bold: true);
                    TextAt(l2, r2.center.y - 0.6f * _s, hostLabel, Body, Green, 1f, bold: true);
                    if (GUI.Button(r2, GUIContent.none, _invisible)) {
                        HostFromMenu(pm);
                    }
                }
                // One log line per run records where the row first landed and whether it used the
                // measured gap or the fallback.
                if (!_escLogged) {
                    _escLogged = true;
                    MelonLogger.Msg(
                        $"[browser] Esc menu: \"Browse lobbies\" at {r1}, \"{hostLabel}\" beside it " +
                        $"({(gapMid != null ? "in the measured gap" : "at the fallback height")}; {_gapNote})");
                }
            } catch (Exception ex) {
                // Only the first failure is logged. Later failures still abandon that frame's
                // drawing, silently.
                if (!_escWarned) {
                    _escWarned = true;
                    MelonLogger.Warning("[browser] could not draw Browse lobbies: " + ex.Message);
                }
            } finally {
                // Runs even after an exception, so a failed draw never leaves GUI.depth at -2000
                // for later OnGUI code.
                GUI.depth = outerDepth;
            }
        }

        /// <summary>Host Game or Manage Session, straight from the Esc menu's row.</summary>
        static void HostFromMenu(Il2CppGameGUI.Options.GUI_PauseMenu pm) {
            // Checks for the lobby screen before opening anything. When the menu has none, it
            // warns and leaves the menu as it was.
            try {
                var screen = pm.m_ServerBrowser;
                if (screen == null) {
                    MelonLogger.Warning("[browser] Host Game: the Esc menu has no lobby screen");
                    return;
                }
                // The same call the game's own button makes
                pm.OpenServerBrowser();
                // Stored in the shared field so the rest of the browser works on the screen that
                // was just opened.
                _browser = screen;
                MelonLogger.Msg($"[browser] {(HostingPublic ? "Manage Session" : "Host Game")} from the Esc menu: " +
                    $"V2T's host popup: {OnHostTab}");
            } catch (Exception ex) {
                MelonLogger.Warning("[browser] Host Game failed: " + ex.Message);
            }
        }

        /// <summary>Mode and seat under the Esc menu, whoever else has the lobby screen open.</summary>
        static bool HostingPublic { get { ReadEscSeat(); return _hostingPublic; } }
        /// <summary>
        /// Each of these three getters calls ReadEscSeat first, so reading all of them in one frame
        /// costs at most one refresh.
        /// </summary>
        static bool OnSomeoneElsesShip { get { ReadEscSeat(); return _escGuest; } }
        /// <summary>The host's own lobby.</summary>
        static bool InOwnSession { get { ReadEscSeat(); return _escHost; } }

        /// <summary>
        /// Refreshes the three seat flags from ChatBridge and the network session data. It does
        /// nothing if the last refresh was under 0.25 s ago.
        /// </summary>
        static void ReadEscSeat() {
            float now = Time.unscaledTime;
            // Within a quarter second of the last read, the cached flags stand as they are.
            if (now - _hostingReadAt < 0.25f) {
                return;
            }
            _hostingReadAt = now;
            // Cleared before the try, so a throw inside it leaves the player counted as neither
            // host nor guest, and not hosting publicly.
            _hostingPublic = false;
            _escGuest = false;
            _escHost = false;
            try {
                var seat = ChatBridge.Seat();
                // Any missing link in the chain makes the session count as not public.
                bool pub = ChatBridge.Manager?.m_NetworkSessionData?.m_IsSessionPublic?.Value ?? false;
                _escGuest = seat == JoinSeat.Guest;
                _escHost = seat == JoinSeat.Host;
                // Public hosting needs both the Host seat and HostModeOf answering Public. Any
                // seat other than Guest or Host leaves every flag false.
                _hostingPublic = seat == JoinSeat.Host
                    && BrowserModel.HostModeOf(false, seat, pub) == HostMode.Public;
            } catch { /* no manager yet */ }
        }

        /// <summary>
        /// The game's pause buttons are one vertical layout group, so where the
        /// run lands is a property of the column rather than a constant: Host Lobby
        /// and Browse Lobbies alone leave the gap near the middle, and Quit to Title
        /// fills the bottom, squeezing the gap and any button placed in it down
        /// towards Abort. Measuring at open did not hold either, because before the
        /// column is laid out everything is stacked at the top. So the gap is found
        /// again (0.5 s), but only a column with two real buttons is measured, and
        /// while it is still packed together no gap is wide enough and the fallback
        /// height is used.
        /// </summary>
        static float? MenuGap(Il2CppGameGUI.Options.GUI_PauseMenu pm) {
            // Collects the screen rects of the menu's active buttons and sorts them top to bottom.
            // It then finds the widest vertical space between a row and everything above it whose
            // midpoint lies in the middle band of the screen. The result is that midpoint, or null
            // when no space wider than 20 px exists. _gapNote records what happened for the log.
            try {
                // Passing false leaves out inactive children, so hidden buttons never count.
                var all = pm.gameObject.GetComponentsInChildren<Selectable>(false);
                // Fewer than two selectables cannot have a gap between them.
                if (all == null || all.Length < 2) {
                    _gapNote = "no buttons found";
                    return null;
                }
                var rows = new List<(float top, float bottom)>();
                for (int i = 0; i < all.Length; i++) {
                    var s = all[i];
                    if (s == null || !s.gameObject.activeInHierarchy) {
                        continue;
                    }
                    var r = ScreenRect(s.GetComponent<RectTransform>(), s.gameObject);
                    // Keeps rects taller than 4 px and shorter than a fifth of the screen, which
                    // is 216 px at 1080. Anything else is skipped.
                    if (r == null || r.Value.height <= 4f || r.Value.height >= Screen.height * 0.2f) {
                        continue;                 // a panel or an empty rect, not a button
                    }
                    rows.Add((r.Value.yMin, r.Value.yMax));
                }
                // Sorted by top edge. Y counts from the top here, so this is top-to-bottom order.
                rows.Sort((p, q) => p.top.CompareTo(q.top));
                float best = 0f, mid = 0f, bottom = float.MinValue;
                foreach (var (top, bot) in rows) {
                    // The gap is measured from the lowest bottom seen so far. Overlapping rows
                    // give a negative value, which can never beat best since best starts at 0.
                    if (bottom > float.MinValue && top - bottom > best) {
                        float m = (bottom + top) / 2f;
                        // Only gaps whose midpoint lies between 30% and 80% of the height count,
                        // which is 324 to 864 px on a 1080 screen.
                        if (m > Screen.height * 0.3f && m < Screen.height * 0.8f) {
                            best = top - bottom;
                            mid = m;
                        }
                    }
                    // A running maximum, so a tall earlier row still bounds the next gap even if a
                    // shorter row follows it.
                    bottom = Math.Max(bottom, bot);
                }
                _gapNote = $"{rows.Count} buttons, widest gap {best:F0} px";
                // Example at 1080: rows (300,340), (350,390), (500,540) give gaps 10 and 110. The
                // 110 gap has midpoint 445, so 445 is returned. A column still packed together
                // never passes 20 px and yields null.
                return best > 20f ? mid : null;
            } catch (Exception ex) {
                _gapNote = "measuring failed: " + ex.Message;
                return null;
            }
        }

        /// <summary>A RectTransform's bounds in screen pixels, Y from the top.</summary>
        static Rect? ScreenRect(RectTransform rt, GameObject go) {
            // No RectTransform means there is nothing to measure.
            if (rt == null) {
                return null;
            }
            var canvas = go.GetComponentInParent<Canvas>();
            var corners = new Il2CppStructArray<Vector3>(4);
            rt.GetWorldCorners(corners);
            // For an overlay canvas the world corners are already screen pixels. Otherwise they
            // are projected through the canvas camera, and raw corners are used if that camera is
            // absent.
            var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            // Taking min and max over all four corners gives an axis-aligned box even when the
            // rect is rotated or scaled.
            float l = float.MaxValue, rgt = float.MinValue, b = float.MaxValue, t = float.MinValue;
            for (int i = 0; i < 4; i++) {
                var p = cam != null ? (Vector3)RectTransformUtility.WorldToScreenPoint(cam, corners[i]) : corners[i];
                l = Math.Min(l, p.x);
                rgt = Math.Max(rgt, p.x);
                b = Math.Min(b, p.y);
                t = Math.Max(t, p.y);
            }
            // Unity screen Y counts from the bottom, IMGUI from the top. Corners at t=700 and
            // b=660 on a 1080 screen give y = 380 and height 40.
            return new Rect(l, Screen.height - t, rgt - l, t - b);
        }

        /// <summary>The Esc menu's strip, in the game's GUI units (Y from the top).</summary>
        static Rect? MenuPanelRect(Il2CppGameGUI.Options.GUI_PauseMenu pm) {
            // Uses the same corner projection as ScreenRect, applied to the menu's parent object.
            // It returns null when that object is inactive or lacks a RectTransform, when the box
            // is under 20 px in either direction, or when anything throws.
            try {
                var parent = pm.m_MenuParent;
                if (parent == null || !parent.activeInHierarchy) {
                    return null;
                }
                var rt = parent.GetComponent<RectTransform>();
                if (rt == null) {
                    return null;
                }
                // Its own corners in screen space, then into the game's units
                var canvas = parent.GetComponentInParent<Canvas>();
                var corners = new Il2CppStructArray<Vector3>(4);
                rt.GetWorldCorners(corners);
                var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera
                    : null;
                float l = float.MaxValue, r = float.MinValue, b = float.MaxValue, t = float.MinValue;
                for (int i = 0; i < 4; i++) {
                    var p = cam != null ? (Vector3)RectTransformUtility.WorldToScreenPoint(cam, corners[i]) : corners[i];
                    l = Math.Min(l, p.x);
                    r = Math.Max(r, p.x);
                    b = Math.Min(b, p.y);
                    t = Math.Max(t, p.y);
                }
                if (r - l < 20f || t - b < 20f) {
                    return null;
                }
                return new Rect(l, Screen.height - t, r - l, t - b);
            } catch {
                return null;
            }
        }

        /// <summary>"Browse lobbies" off the pause menu: open the game's lobby screen, then its list.</summary>
        static void BrowseFromMenu(Il2CppGameGUI.Options.GUI_PauseMenu pm) {
            // Opens the game's lobby screen the same way HostFromMenu does, then asks ShowListTab
            // to bring up the list.
            try {
                var screen = pm.m_ServerBrowser;
                if (screen == null) {
                    MelonLogger.Warning("[browser] Browse lobbies: the Esc menu has no lobby screen");
                    return;
                }
                // The game's own way in: makes the screen visible and open
                pm.OpenServerBrowser();
                // Stored before the tab check, so _browser is set even when the list tab cannot be
                // shown.
                _browser = screen;
                bool hidden;
                // The out value only shapes the log line. A false return stops here with the
                // screen already open.
                if (!ShowListTab(screen, out hidden)) {
                    MelonLogger.Warning("[browser] Browse lobbies: the lobby screen has no list tab");
                    return;
                }
                MelonLogger.Msg($"[browser] Browse lobbies from the Esc menu: list tab {(hidden ? "was there" : "was hidden, shown")}, " +
                    $"now on the list: {OnJoinTab}");
            } catch (Exception ex) {
                MelonLogger.Warning("[browser] Browse lobbies failed: " + ex.Message);
            }
        }

        /// <summary>Threat range and the hidden regions, the way they were left.</summary>
        static void LoadFilters() {
            // Runs once per session. The flag is set before the try, so a failed read is not
            // retried.
            if (_filtersLoaded) {
                return;
            }
            _filtersLoaded = true;
            try {
                // Each saved bound is clamped to 0..ThreatBlocks, so a saved -2 becomes 0.
                int min = Math.Max(0, Math.Min(BrowserModel.ThreatBlocks, Prefs.BrowserThreatMin.Value));
                int max = Math.Max(0, Math.Min(BrowserModel.ThreatBlocks, Prefs.BrowserThreatMax.Value));
                // The bounds are reordered, so a saved min 7 and max 3 load as 3..7.
                Filter.ThreatMin = Math.Min(min, max);
                Filter.ThreatMax = Math.Max(min, max);
                // Cleared first, so the set matches the saved text exactly rather than adding to
                // earlier contents.
                Filter.HiddenRegions.Clear();
                foreach (var r in BrowserModel.ParseHidden(Prefs.BrowserHiddenRegions.Value)) {
                    Filter.HiddenRegions.Add(r);
                }
            } catch (Exception ex) {
                MelonLogger.Warning("[browser] could not read the saved filters: " + ex.Message);
            }
        }

        /// <summary>Writes the filters back and saves the preferences.</summary>
        static void SaveFilters() {
            // Writes all three preferences and saves the file. Any failure is swallowed, and the
            // in-memory filters stay as they are.
            try {
                Prefs.BrowserThreatMin.Value = Filter.ThreatMin;
                Prefs.BrowserThreatMax.Value = Filter.ThreatMax;
                Prefs.BrowserHiddenRegions.Value = BrowserModel.HiddenText(Filter.HiddenRegions);
                MelonPreferences.Save();
            } catch { /* best effort */ }
        }

        /// <summary>The game's own name for a region code, else the fallback table.</summary>
        static string RegionLabel(string code) {
            // Names come from _regionNames, which NoteRowLooks fills. A missing or blank entry
            // falls back to BrowserModel's table.
            if (!_regionNames.TryGetValue(code, out var name) || string.IsNullOrWhiteSpace(name)) {
                return BrowserModel.RegionName(code);
            }
            return name;
        }

        /// <summary>A level's threat colour: the game's, else the fallback scale.</summary>
        static Color LevelColour(int v) {
            // Level 0 or below is always green.
            if (v <= 0) {
                return Green;
            }
            // A colour the game showed for this level wins. Otherwise level 1 maps to
            // ThreatScale[0], and levels past the table reuse its last entry.
            return _threatSeen.TryGetValue(v, out var c)
                ? c
                : ThreatScale[Mathf.Clamp(v - 1, 0, ThreatScale.Length - 1)];
        }

        /// <summary>
        /// State shared across the partial class. _filtersLoaded is the once-only latch used by
        /// LoadFilters.
        /// </summary>
        static bool _filtersLoaded;
        static bool _threatDrag;
        static bool _dragHigh;
        static bool _regionsOpen;
        static Rect _threatTrack;
        static Rect _threatLabel;
        static Rect _regionsButton;
        static Rect _regionsMenu;
        static float _cellStep;
        const int HitRegion = 0;
        const int HitContinent = 1;
        const int HitAll = 2;
        const int HitNone = 3;
        const int HitGoodPing = 4;
        /// <summary>
        /// Set by BrowseFromMenu and HostFromMenu to the lobby screen they opened.
        /// </summary>
        static Il2CppKeepsake.GUI_ServerBrowser _browser;
        static bool _pending;
        static bool _wasOpen;
        static bool _logged;
        static bool _warned;
        static bool _sampled;
        static int _longestRun;
        static float _nextSnapshot;
        static float _scroll;
        static bool _searchFocus;
        static int _drawFailures;
        static bool _broken;
        static bool _typing;
        static bool _unsubscribed;
        static CanvasGroup _group;
        static bool _groupAdded;
        static bool _hiding;
        static GraphicRaycaster _raycaster;
        static bool _raycasterWasOn;
        static bool _ownLogged;
        static bool _ownWarned;
        static GUIStyle _label;
        static GUIStyle _invisible;
        static int _labelSize;
        static Rect _searchRect;
        static int _listVersion;
        static float _measuredS;
        static float _missionTextW;
        static float _shipTextW;
        static float _regionTextW;
        static int _mostSeats;
        const string YourLobby = "Your Lobby";
        static Il2CppKeepsake.Modal.GUI_Modal _modalView;
        static CanvasGroup _modalGroup;
        static bool _modalHidden;
        static bool _warnedDialog;
        static float _nextFocus;
        static float _shownAt;
        static nint _shownReq;
        static nint _pressedReq;
        static nint _queuedReq;
        static Il2CppKeepsake.Modal.ModalButton _queuedButton;
        static bool _queuedJoin;
        static string _queuedLabel;
        static string _loggedDialog;
        static GUIStyle _wrap;
        static bool _mono;
        static Texture2D _logo;
        static bool _logoFailed;
        static Texture2D _glowRamp;
        static bool _cpLangOpen;
        static bool _cpWarned;
        static bool _cpLogged;
        static bool _cpOff;
        static int _cpFailures;
        static Rect _cpLangRect;
        static Rect _cpDropRect;
        static bool _cpListening;
        static float _cpListenAt;
        static bool _cpBesideLogged;
        static bool _cpFitLogged;
        static bool _balDrag;
        static int _cpListenFor;
        static Il2CppKeepsake.GUI_LobbyHandler _lobby;
        static Il2CppKeepsake.PlayerGroupBar.GUI_PlayerGroupBar_Controller _bar;
        static float _lobbySearchAt;
        static float _barSearchAt;
        static float _cardsTickAt;
        static bool _cardsWanted;
        static bool _inviteWanted;
        static bool _mission;
        static bool _anchorKnown;
        static bool _crewHidden;
        static bool _cardsWarned;
        static Rect _cardsAnchor;
        static GameObject _standInA;
        static GameObject _standInB;
        static GameObject _hiddenA;
        static GameObject _hiddenB;
        static CanvasGroup _groupA;
        static CanvasGroup _groupB;
        static Il2CppKeepsake.GUI_PlayerStatusBar_Health _ownHealth;
        static Il2CppKeepsake.PlayerStatusBar.GUI_PlayerStatusBar_LocationText _ownLoc;
        static Il2CppKeepsake.PlayerStatusBar.GUI_PlayerStatusBar_Name _ownName;
        static GameObject _ownBox;
        static float _ownSearchAt;
        static bool _ownWanted;
        static bool _ownRectKnown;
        static CrewCard _ownCard;
        static Rect _ownRect;
        static bool _crewTopKnown;
        static float _crewTop;
        const float DetectSeconds = 20f;
        const float ReadyFillTime = 0.45f;
        const float ReadySwooshTime = 0.4f;
        const float ReadyPopTime = 0.3f;
        const float ReadyPopAt = 0.77f;
        static Il2CppKeepsake.GUI_Toggler _toggler;
        static bool _seat;
        static float _gameColoursAt;
        static bool _jumpCharging;
        static float _jumpHoldUntil;
        static bool _bleedWarned;
        static Rect _crewTopRect;
        static Rect _hangarStats;
        static bool _hangarStatsKnown;
        static bool _hangarCrewFootKnown;
        static float _hangarCrewFoot;
        const float CardBodyAlpha = 0.42f;
        const float StationWeight = 0.4f;
        static Texture2D _swooshTex;
        static string _volDragKey;
        static bool _meKnown;
        static bool _mePrompt;
        static bool _meReady;
        static bool _meHasReady;
        static bool _meMissionPicked;
        static bool _meKeyLogged;
        static bool _mePickedLogged;
        static bool _meReadyWarned;
        static bool _meCardReady;
        static bool _meCardReadyKnown;
        static int _meLevel;
        static float _meXpFrac;
        static GameObject _meGo;
        static Il2CppKeepsake.GUI_PlayerWallet _wallet;
        static float _walletSearchAt;
        static Rect _walletRect;
        static string _homeSaved;
        static bool _meWarned;
        static bool _walletWarned;
        static string _meLogged;
        static string _walletLogged;
        static CanvasGroup _groupMe;
        static CanvasGroup _groupWallet;
        static float _alphaMe;
        static float _alphaWallet;
        static bool _meHidden;
        const float PopTime = 0.4f;
        const float PingEvery = 1.6f;
        const float PingTime = 0.9f;
        const float BounceTime = 0.3f;
        static bool _readyWasUp;
        static float _readyShownAt;
        static HostView _host;
        static bool _hostLogged;
        static bool _hostWarned;
        static bool _hostActWarned;
        static string[] _regionWire;
        static string _appliedSig;
        const int ListTries = 3;
        static bool _listChecking;
        static bool _listSearching;
        static bool _listSawPending;
        static int _listTry;
        static int _listResult;
        static int _listCount;
        static string _listSession;
        const int FocusNone = 0;
        const int FocusName = 1;
        const int FocusPassword = 2;
        static int _hostFocus;
        static Rect _nameBox;
        static Rect _passBox;
        static bool _warnedWrite;
        static bool _levelDrag;
        static bool _levelDragHigh;
        const float RegionHeadH = 26f;
        const float RegionPuckH = 28f;
        const float RegionPuckGap = 5f;
        const float RegionBoxPad = 8f;
        const int RegionsPerRow = 2;
        static bool _layoutEdit;
        static LayoutItem _lDrag;
        static int _lCorner;
        static Vector2 _lFrom;
        static Rect _lRectFrom;
        static float _lScaleFrom;
        static Rect _lResetAll;
        static Rect _lDone;
        static Rect _lBar;
        static bool _marquee;
        static Vector2 _mFrom;
        static Vector2 _mTo;
        static LayoutItem _pendingToggle;
        static Vector2 _pendingFrom;
        static Rect _pendingRect;
        static bool _pendingMove;
        static Rect _lTextTrack;
        static Rect _lTextHit;
        static Rect _ownBlockRect;
        const int FauxMin = 2;
        const int FauxMax = 11;
        static bool _fauxDrag;
        static Rect _fauxTrack;
        static Rect _fauxHit;
        static bool _sizeDrag;
        static CanvasGroup _pmGroup;
        static float _pmAlpha;
        static bool _pmRaycasts;
        static bool _pmInteractable;
        static bool _pmHidden;
        const float FadeOut = 0.35f;
        static JoinAttempt _join;
        static LobbyInfo _asked;
        static nint _askedReq;
        static Il2CppKeepsake.HyperSpace.System.LoadingScreen.Presentation.LoadingScreenPresentationBehaviour _loadingView;
        static float _nextLoadingLook;
        static Il2CppTMPro.TMP_Text _hiddenText;
        static CanvasGroup _hiddenCancel;
        static bool _joinWarned;
        static nint _loggedFail;
        const float ChangePing = 1.45f;
        const float WashTime = 2.25f;
        const float SeatIn = 0.28f;
        const float RedIn = 0.43f;
        const float RedOut = 1.18f;
        const float MissionIn = 0.45f;
        const float BlockStep = 0.095f;
        const float BlockIn = 0.225f;
        const float BlockOut = 0.7f;
        const float MissionWindow = 1.6500001f;
        const float NewOpen = 0.4f;
        const float NewGlow = 3.1f;
        const float GoneRedIn = 0.225f;
        const float GoneFadeAt = 1.25f;
        const float GoneCloseAt = 2.05f;
        const float GoneEnd = 2.4f;
        static bool _changesPrimed;
        static bool _ghostRow;
        static int _changeLogs;
        const int ChevSteps = 9;
        const float ChevPad = 2f;
        const float ChevRes = 3f;
        const float LiveEvery = 5f;
        const float GlowDown = 0.8f;
        static bool _liveAsked;
        static bool _resortNext;
        static bool _everLoaded;
        static bool _liveWarned;
        static bool _itemsWarned;
        static LobbyInfo _joinWait;
        static float _joinWaitAt;
        const float LiveBarW = 5f;
        const float LiveBarH = 14f;
        const float LiveBarGap = 4f;
        static bool _menuWarned;
        static bool _prologueLogged;
        static float _nextMenuCheck;
        static bool _hangarNext;
        static nint _leaveReq;
        static bool _leaveGuest;
        static Il2Cpp.GUI_MainMenu _menuInst;
        static string _menuWaitLogged;
        const float SheenEvery = 5f;
        const float SheenIdle = 0.62f;
        static Texture2D _sheen;
        static Rect _tileRect;
        static bool _tileHover;
        static bool _tileLogged;
        static int _sheenW;
        static int _sheenH;
        static float[] _sheenMask;
        static Color32[] _sheenPx;

        /// <summary>The game's region names and threat colour, for the row about to draw.</summary>
        static void NoteRowLooks(LobbyInfo l) {
            // Region text is kept only when it is present and differs from the code, ignoring
            // case. A row that just repeats its code does not override the fallback name.
            if (!string.IsNullOrEmpty(l.RegionCode) && !string.IsNullOrWhiteSpace(l.RegionText)
                && !string.Equals(l.RegionText, l.RegionCode, StringComparison.OrdinalIgnoreCase)) {
                _regionNames[l.RegionCode] = l.RegionText;
            }
            // A negative red component marks a row with no colour. Otherwise the latest colour
            // seen for the level replaces any earlier one.
            if (l.ThreatR >= 0f && l.Threat > 0) {
                _threatSeen[l.Threat] = new Color(l.ThreatR, l.ThreatG, l.ThreatB);
            }
        }
    }
}
