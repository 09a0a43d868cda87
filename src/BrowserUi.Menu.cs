/*
 * Runs the lobby browser's menu-side behaviour in a MelonLoader mod: a timed live refresh of the
 * game's server list, the Refresh | Live control with its three-bar timer, a V2T | JS switch
 * between the mod's list and the game's, the bottom-edge hangar and host buttons, a main-menu
 * watcher, the startup card and the amber update tile. The live loop and the bars share one clock:
 * _lastResultsAt, _liveEvery and GlowDown decide both when LiveTick calls RefreshList and how far
 * the bars have filled. _pending, set with every request, blocks a second one from going out.
 * Clicks on invisible GUI buttons route into ManualRefresh, ToggleLive, SetBrowserMode, GoToHangar
 * and OpenHostPanel, which act through the game's own browser, main-menu and pause-menu objects.
 * Exceptions from those objects are caught, and most are logged only once through flags such as
 * _liveWarned and _menuWarned.
 */
using System;
using MelonLoader;
using UnityEngine;

namespace V2T;

internal static partial class BrowserUi
{
    // The live list: while it is on, a new search is started once the last answer has
    // been shown long enough. A search the game never started backs the rhythm off.
    private static void LiveTick(float now)
    {
        // Nothing happens while live is off, while the browser is flagged broken, or while a
        // request is still pending; this is what keeps requests from piling up.
        if (!Prefs.BrowserLive.Value || _broken || _pending)
            return;

        // Here _pending is already clear but _liveAsked is still set. The request gets 5 seconds
        // before it counts as a search the game never ran.
        if (_liveAsked)
        {
            if (now - _liveAskedAt < 5f)
                return;

            _liveAsked = false;
            // The interval doubles on each such miss and is capped at 30 s; for example 8 s
            // becomes 16 s, then 30 s, and then stays at 30 s.
            _liveEvery = Math.Min(30f, _liveEvery * 2f);
            // Backdating by GlowDown skips the fade, so phase in DrawLiveBars restarts at 0 and
            // the next attempt comes one full _liveEvery from now.
            _lastResultsAt = now - GlowDown;
            if (!_liveWarned)
            {
                _liveWarned = true;
                MelonLogger.Msg($"[browser] live: the game started no search - trying again in {_liveEvery:F0} s");
            }
            return;
        }

        // A request is due once GlowDown plus _liveEvery has passed since the last results. For
        // example, results at t=100 with GlowDown 1 and an interval of 9 send the next request at
        // t=110. LivePaused holds it off further.
        if (now - _lastResultsAt < GlowDown + _liveEvery || LivePaused)
            return;

        try
        {
            _browser.RefreshList();
            // The flags are set only after RefreshList returns without throwing, so a failed call
            // leaves nothing marked pending.
            _pending = true;
            _liveAsked = true;
            _liveAskedAt = now;
        }
        catch (Exception ex)
        {
            // On failure the clock restarts from now, so the retry waits a full GlowDown plus
            // _liveEvery, and only the first failure is logged.
            _lastResultsAt = now;
            if (!_liveWarned)
            {
                _liveWarned = true;
                MelonLogger.Warning("[browser] live: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Resets the live state each time the browser opens. The interval goes back to LiveEvery,
    /// _resortNext is set, _everLoaded and _joinWait are cleared, and ChangesOpened runs last.
    /// </summary>
    private static void LiveOpened()
    {
        _resortNext = true;
        _everLoaded = false;
        _liveAsked = false;
        _liveEvery = LiveEvery;
        // Backdated by GlowDown, so the bars start empty with no fade and the first live request
        // comes one interval after opening.
        _lastResultsAt = Time.unscaledTime - GlowDown;
        // A time this far back makes now - _glowDownAt exceed GlowDown, so DrawLiveBars shows no
        // leftover fade.
        _glowDownAt = -100f;
        _joinWait = null;
        ChangesOpened();
    }

    /// <summary>
    /// Called from the Refresh button and ignored while a request is pending. It sets _liveAsked as
    /// well, so with live on, LiveTick applies the same 5-second check to this manual request.
    /// </summary>
    private static void ManualRefresh()
    {
        if (_pending)
            return;

        try
        {
            _browser.RefreshList();
            _pending = true;
            _resortNext = true;
            _liveAsked = true;
            _liveAskedAt = Time.unscaledTime;
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[browser] refresh: " + ex.Message);
        }
    }

    /// <summary>
    /// Flips the live preference and saves it. A failed save is swallowed, so the switch still
    /// takes effect for this session.
    /// </summary>
    private static void ToggleLive()
    {
        var live = !Prefs.BrowserLive.Value;
        Prefs.BrowserLive.Value = live;
        try { MelonPreferences.Save(); } catch { }

        // switched on: the next search goes out right away
        if (live)
            _lastResultsAt = Time.unscaledTime - GlowDown - _liveEvery;

        // The live state is logged on every toggle.
        MelonLogger.Msg("[browser] live list " + (live ? "on" : "off"));
    }

    // Refresh | Live, one outlined group ending at 'right'; returns where the next control
    // to its left ends.
    private static float DrawRefreshGroup(float right, float y, float h, Event e)
    {
        // The group is laid out right to left: the Live segment sits flush against 'right' and
        // Refresh goes to its left. The label reads "Searching..." only when a request is pending
        // with live off, because with live on the bars already show that.
        var live = Prefs.BrowserLive.Value;
        var refreshLabel = _pending && !live ? "Searching..." : "Refresh";
        var refreshW = Mathf.Round(Width(refreshLabel, Small, false) + 24f * _s);
        // The Live segment is as wide as the larger of its text and the three bars, plus 24 scaled
        // units of padding, so turning live on does not change its width.
        var liveW = Mathf.Round(Mathf.Max(Width("Live", Small, false) + 24f * _s, LiveBarsWidth() + 24f * _s));
        var liveRect = new Rect(Mathf.Round(right - liveW), y, liveW, h);
        var refreshRect = new Rect(liveRect.x - refreshW, y, refreshW, h);
        var group = new Rect(refreshRect.x, y, refreshW + liveW, h);

        var mouse = e.mousePosition;
        var overRefresh = refreshRect.Contains(mouse);
        var overLive = liveRect.Contains(mouse);
        // Only the hovered half is filled; PartFill keeps the divider side square.
        if (overRefresh)
            PartFill(refreshRect, false, Green, 0.12f);
        if (overLive)
            PartFill(liveRect, true, Green, 0.12f);

        RoundLine(group, Green, overRefresh || overLive ? 0.9f : 0.5f, 5f);
        // The divider is at least one pixel wide, growing with the scale.
        Fill(new Rect(liveRect.x, y + 1f, Mathf.Max(1f, _s), h - 2f), Green, 0.5f);
        Text(refreshRect, refreshLabel, Small, Green, 1f, false, TextAnchor.MiddleCenter);

        var midY = y + h / 2f;
        if (live)
        {
            DrawLiveBars(liveRect.center.x, midY);
        }
        else
        {
            // Live off shows the word in grey (muted while hovered), with a line of the same
            // colour at midY that reaches 2 scaled units past the text on each side.
            var textW = Width("Live", Small, false);
            var textX = Mathf.Round(liveRect.center.x - textW / 2f);
            var color = overLive ? Muted : Grey;
            TextAt(textX, midY, "Live", Small, color, 1f, false);
            Fill(new Rect(textX - 2f * _s, Mathf.Round(midY + 0.5f * _s), textW + 4f * _s, Mathf.Max(1f, Mathf.Round(1.5f * _s))), color, 1f);
        }

        // Invisible buttons over the two segments take the clicks; everything painted above is
        // visual only.
        if (GUI.Button(refreshRect, GUIContent.none, _invisible))
            ManualRefresh();
        if (GUI.Button(liveRect, GUIContent.none, _invisible))
            ToggleLive();

        // The 8 scaled units become the gap before the next control to the left.
        return group.x - 8f * _s;
    }

    // A hover fill for one half of a rounded group: the rounded shape is drawn past the
    // inner edge and clipped there, so only the outer corners are round.
    private static void PartFill(Rect r, bool rightPart, Color c, float alpha)
    {
        var overhang = 8f * _s;
        GUI.BeginGroup(r);
        // Coordinates inside BeginGroup are relative to r and drawing is clipped to it. The left
        // part overhangs past its right edge and the right part starts at -overhang, which cuts
        // off the rounded inner corners.
        Round(new Rect(rightPart ? -overhang : 0f, 0f, r.width + overhang, r.height), c, alpha, 5f);
        GUI.EndGroup();
    }

    private static float LiveBarsWidth()
    {
        // Each bar width and gap is rounded after scaling, the same way DrawLiveBars places them,
        // so the two stay aligned.
        return 3f * Mathf.Round(LiveBarW * _s) + 2f * Mathf.Round(LiveBarGap * _s);
    }

    // Three bars: all lit while a search runs, fading out once its results are in, then
    // filling one by one towards the next search.
    private static void DrawLiveBars(float cx, float cy)
    {
        var now = Time.unscaledTime;
        var barW = Mathf.Round(LiveBarW * _s);
        var gap = Mathf.Round(LiveBarGap * _s);
        var barH = Mathf.Round(LiveBarH * _s);
        var radius = 3f;
        var glow = 2f * _s;
        var left = Mathf.Round(cx - LiveBarsWidth() / 2f);
        var top = Mathf.Round(cy - barH / 2f);
        // phase counts thirds of the interval since the fade ended, and bar i fills as phase goes
        // from i to i+1. With a 9 s interval, bar 0 fills over seconds 0–3, bar 1 over 3–6 and bar
        // 2 over 6–9. That last moment is when LiveTick sends the next request.
        var phase = (now - _lastResultsAt - GlowDown) / (_liveEvery / 3f);
        // For GlowDown seconds after _glowDownAt, brightness eases smoothly from 1 down to 0; -1
        // means no fade is running.
        var fading = now - _glowDownAt < GlowDown ? Mathf.SmoothStep(1f, 0f, (now - _glowDownAt) / GlowDown) : -1f;

        for (var i = 0; i < 3; i++)
        {
            float lit;
            // The cases take priority in order: a pending request lights all three bars, then the
            // fade applies, then the stepwise fill.
            if (_pending)
                lit = 1f;
            else if (fading >= 0f)
                lit = fading;
            else
                lit = Mathf.Clamp01(phase - i);

            var bar = new Rect(left + i * (barW + gap), top, barW, barH);
            // The empty track is always drawn. The glow and the lit bar are added only above 1%
            // brightness, both scaled by lit.
            Round(bar, Empty, 1f, radius);
            if (lit > 0.01f)
            {
                Round(new Rect(bar.x - glow, bar.y - glow, bar.width + glow * 2f, bar.height + glow * 2f), Green, 0.16f * lit, radius + 2f);
                Round(bar, Green, lit, radius);
            }
        }
    }

    private static Il2Cpp.GUI_MainMenu MenuNow(bool visible = true)
    {
        try
        {
            var menu = Il2Cpp.gameGUI.MainMenu;
            // Returns the menu's GUI_MainMenu component. It returns null when the menu object is
            // missing, when visible is requested but the object is inactive, or when the access
            // throws.
            return menu != null && (!visible || menu.activeInHierarchy) ? menu.GetComponent<Il2Cpp.GUI_MainMenu>() : null;
        }
        catch
        {
            return null;
        }
    }

    // Main-menu activity, checked four times a second: once the game's menu has been up
    // for half a second with nothing else of the game's open, either goes on to the hangar
    // (after leaving a crew) or opens the lobby browser.
    private static void MenuTick()
    {
        var now = Time.unscaledTime;
        if (now < _nextMenuCheck)
            return;
        // The rest runs at most four times a second.
        _nextMenuCheck = now + 0.25f;

        try
        {
            // a lobby screen the game opened itself (from its main menu) is V2T's to draw over too
            if (!Open)
            {
                // When several browser screens exist, the last open one found becomes _browser.
                var screens = UnityEngine.Object.FindObjectsByType<Il2CppKeepsake.GUI_ServerBrowser>(FindObjectsSortMode.None);
                for (int i = 0; i < screens.Length; i++) if (screens[i].IsOpen) _browser = screens[i];
            }

            // The menu is cached from a lookup that does not require visibility, so it stays
            // cached while the menu is hidden.
            var menu = _menuInst;
            if (menu == null)
                menu = _menuInst = MenuNow(false);

            var isMainMenu = false;
            if (menu != null)
            {
                try
                {
                    // Missing blackboard data or a missing flag, as well as a throw, all count as
                    // being on the main menu.
                    isMainMenu = menu.m_MenuBlackboardData?.m_IsMainMenu?.Value ?? true;
                }
                catch
                {
                    isMainMenu = true;
                }
            }

            if (!isMainMenu)
            {
                if (!_menuArmed)
                    _menuArmed = true;
                _menuSeenAt = -1f;
                _menuWaitLogged = null;
                return;
            }

            // Unless armed or a hangar trip is pending, this stops here. _menuArmed is cleared
            // before any action below, so each arrival at the menu acts at most once.
            if (!_menuArmed && !_hangarNext)
                return;

            // isMainMenu can only be true when a menu was found, so menu is not null from here on.
            if (!menu.gameObject.activeInHierarchy)
            {
                _menuSeenAt = -1f;
                return;
            }

            // The first sighting only stamps the time and logs it; later ticks wait until the menu
            // has stayed up for 0.5 s.
            if (_menuSeenAt < 0f)
            {
                _menuSeenAt = now;
                MelonLogger.Msg("[browser] main menu is up" + (_hangarNext ? " - on to your hangar next" : ""));
                return;
            }

            if (now - _menuSeenAt < 0.5f)
                return;

            // If the lobby screen is already open and no hangar trip is pending, there is nothing
            // to do, so the watcher disarms.
            if (Open && !_hangarNext)
            {
                _menuArmed = false;
                return;
            }

            // The first matching reason wins, checked in this order; the watcher keeps waiting
            // while any reason applies.
            var waitingFor = ModalUp ? "a dialog of the game's is up"
                : Open ? "the lobby screen is open"
                : menu.IsOverlayOpen ? "the options are open"
                : menu.m_IsStartingGame ? "the game is starting"
                : null;
            if (waitingFor != null)
            {
                // Each new reason is logged once, and only after the menu has been up for more
                // than 3 s.
                if (_menuWaitLogged != waitingFor && now - _menuSeenAt > 3f)
                {
                    _menuWaitLogged = waitingFor;
                    MelonLogger.Msg("[browser] main menu: waiting - " + waitingFor);
                }
                return;
            }

            _menuArmed = false;

            if (_hangarNext)
            {
                _hangarNext = false;
                // The hangar request is honoured only within 120 s of being made. An older one is
                // dropped, and the normal browser opening goes ahead instead.
                if (now - _hangarNextAt < 120f)
                {
                    MelonLogger.Msg("[browser] left the crew - on from the main menu to your hangar (the game's Enter Hangar)");
                    menu.EnterHangar();
                    return;
                }
            }

            // Opening automatically requires both preferences to be on and the browser not flagged
            // broken.
            if (!Prefs.OpenBrowserAtStart.Value || !Prefs.LobbyBrowser.Value || _broken)
                return;

            // When the game recommends its prologue, the menu is left alone, logged once.
            if (menu.RecommendPrologue)
            {
                if (!_prologueLogged)
                {
                    _prologueLogged = true;
                    MelonLogger.Msg("[browser] the game recommends its tutorial - its main menu stays");
                }
                return;
            }

            menu.OpenServerBrowser();
            MelonLogger.Msg("[browser] main menu: V2T's lobby browser opened (OpenBrowserAtStart)");
        }
        catch (Exception ex)
        {
            if (!_menuWarned)
            {
                _menuWarned = true;
                MelonLogger.Warning("[browser] main menu: " + ex.Message);
            }
        }
    }

    // V2T | JS, the top-right switch: which of the two lists shows.
    private static void DrawModeSwitch()
    {
        // The switch is hidden while the browser is flagged broken or a game dialog is up.
        if (_broken || ModalUp)
            return;

        var e = Event.current;
        // GUI.depth is restored in finally, so a throw while drawing does not leave later GUI at
        // -2100; the exception itself is swallowed.
        var depth = GUI.depth;
        try
        {
            // The scale follows screen height against 1080, clamped to a range: 720 gives 0.667,
            // raised to 0.7, and 4320 gives 4, lowered to 2.2.
            _s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f);
            _mono = false;
            _dim = 1f;
            Styles();
            GUI.depth = -2100;

            var v2t = Prefs.LobbyBrowser.Value;
            var segH = Mathf.Round(30f * _s);
            var pad = Mathf.Round(4f * _s);
            var gap = Mathf.Round(4f * _s);
            var v2tW = Mathf.Round(Width("V2T", Small, true) + 28f * _s);
            var jsW = Mathf.Round(Width("JS", Small, true) + 28f * _s);
            var totalW = pad * 2f + v2tW + gap + jsW;
            // The box is anchored 16 scaled units from the top-right corner.
            var box = new Rect(Mathf.Round(Screen.width - 16f * _s - totalW), Mathf.Round(16f * _s), totalW, segH + pad * 2f);
            Round(box, Color.black, 0.88f, 9f);
            RoundLine(box, Green, 0.45f, 9f);

            var v2tRect = new Rect(box.x + pad, box.y + pad, v2tW, segH);
            var jsRect = new Rect(v2tRect.xMax + gap, v2tRect.y, jsW, segH);
            // A click changes the mode only when it lands on the segment that is not already
            // active.
            if (ModeSegment(v2tRect, "V2T", v2t, e) && !v2t)
                SetBrowserMode(true);
            if (ModeSegment(jsRect, "JS", !v2t, e) && v2t)
                SetBrowserMode(false);
        }
        catch
        {
        }
        finally
        {
            GUI.depth = depth;
        }
    }

    private static bool ModeSegment(Rect r, string label, bool on, Event e)
    {
        // Only the inactive segment reacts to hover. The method returns whether this segment was
        // clicked this event.
        var hover = !on && r.Contains(e.mousePosition);
        if (on)
            Round(r, Green, 0.2f, 6f);
        else if (hover)
            Round(r, Green, 0.07f, 6f);
        Text(r, label, Small, on ? Green : hover ? Muted : Grey, 1f, true, TextAnchor.MiddleCenter);
        return GUI.Button(r, GUIContent.none, _invisible);
    }

    private static void SetBrowserMode(bool v2t)
    {
        // Saves the choice and drops search, region and host focus. Switching to V2T also starts
        // region pings, refreshes friend lobbies, sets _nextSnapshot to 0 and sets _resortNext.
        Prefs.LobbyBrowser.Value = v2t;
        try { MelonPreferences.Save(); } catch { }

        _searchFocus = false;
        _regionsOpen = false;
        _hostFocus = 0;
        if (v2t)
        {
            RegionPing.Start();
            FriendLobbies.Refresh();
            _nextSnapshot = 0f;
            _resortNext = true;
        }
        MelonLogger.Msg("[browser] browser: " + (v2t ? "V2T's" : "the game's own") + " (the V2T | JS switch)");
    }

    // Go to Hangar and Host Game / Manage Session, centred on the panel's bottom edge.
    private static void DrawEdgeButtons(Rect panel, Event e)
    {
        // The host label depends on HostingPublic. Host is disabled aboard someone else's ship,
        // and Go to Hangar is disabled in your own session.
        var hostLabel = HostingPublic ? "Manage Session" : "Host Game";
        var hostDisabled = OnSomeoneElsesShip;
        var hangarDisabled = InOwnSession;
        var h = Mathf.Round(44f * _s);
        var gap = Mathf.Round(12f * _s);
        var hangarW = Mathf.Round(Width("Go to Hangar", Body, true) + 52f * _s);
        var hostW = Mathf.Round(Width(hostLabel, Body, true) + 52f * _s);
        var x = Mathf.Round(panel.center.x - (hangarW + gap + hostW) / 2f);
        // y places the buttons' centres on the panel's bottom edge, so they straddle it.
        var y = Mathf.Round(panel.yMax - h / 2f);

        if (EdgeButton(new Rect(x, y, hangarW, h), "Go to Hangar", false, e, hangarDisabled))
            GoToHangar();
        if (EdgeButton(new Rect(x + hangarW + gap, y, hostW, h), hostLabel, true, e, hostDisabled))
            OpenHostPanel(hostLabel);
    }

    private static void OpenHostPanel(string from)
    {
        try
        {
            _searchFocus = false;
            // Handle_NextTab moves the game's browser to its next tab; the log records whether
            // that landed on the host tab.
            _browser.Handle_NextTab();
            MelonLogger.Msg($"[browser] {from}: your lobby's tab, V2T's host popup: {OnHostTab}");
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[browser] " + from + ": " + ex.Message);
        }
    }

    private static bool EdgeButton(Rect r, string label, bool primary, Event e, bool disabled = false)
    {
        // A disabled button is painted grey and returns false without creating a button, so it can
        // never report a click.
        if (disabled)
        {
            Round(r, ToggleOff, 1f, 9f);
            RoundLine(r, ToggleOffLine, 1f, 9f);
            Text(r, label, Body, Grey, 1f, true, TextAnchor.MiddleCenter);
            return false;
        }

        var hover = r.Contains(e.mousePosition);
        // An opaque dark base goes under the green tint so the panel does not show through; the
        // primary button is tinted more strongly.
        Round(r, new Color(0.02f, 0.03f, 0.035f), 1f, 9f);
        Round(r, Green, primary ? (hover ? 0.3f : 0.2f) : (hover ? 0.16f : 0.06f), 9f);
        RoundLine2(r, Green, primary || hover ? 1f : 0.6f, 9f);
        Text(r, label, Body, Green, 1f, true, TextAnchor.MiddleCenter);
        return GUI.Button(r, GUIContent.none, _invisible);
    }

    // From the main menu: the game's Enter Hangar. In a session: the game's own Esc menu
    // leaves it, with its are-you-sure first.
    private static void GoToHangar()
    {
        try
        {
            // The host state is re-read first, because all three paths below branch on _host.Mode.
            ReadHost(true);

            if (_host.Mode == HostMode.Start)
            {
                var menu = _menuInst != null ? _menuInst : MenuNow(false);
                if (menu == null)
                {
                    MelonLogger.Warning("[browser] Go to Hangar: the main menu was not found");
                    return;
                }
                // The browser is closed before the game enters the hangar from the main menu.
                _browser.Close(true);
                menu.EnterHangar();
                MelonLogger.Msg("[browser] Go to Hangar: the game's Enter Hangar");
                return;
            }

            // A host or solo player already in the hangar only needs the list closed.
            if (_host.Mode != HostMode.Guest && InHangar())
            {
                _browser.Input_CloseServerBrowser();
                MelonLogger.Msg("[browser] Go to Hangar: already in your hangar - the list closed");
                return;
            }

            var pauseMenu = Il2Cpp.gameGUI.PauseMenu;
            if (pauseMenu == null)
            {
                MelonLogger.Warning("[browser] Go to Hangar: the game's Esc menu was not found");
                return;
            }

            // The leave details are recorded before the game's confirmation prompt appears; a
            // guest exits to the main menu, while anyone else returns to the lobby.
            _leaveGuest = _host.Mode == HostMode.Guest;
            _leaveAt = Time.unscaledTime;
            _leaveReq = IntPtr.Zero;
            _browser.Input_CloseServerBrowser();
            // The pause menu is opened first so that its exit or return runs with its
            // confirmation.
            pauseMenu.Open(true);
            if (_leaveGuest)
                pauseMenu.ExitToMainMenu();
            else
                pauseMenu.ReturnToLobby();
            MelonLogger.Msg("[browser] Go to Hangar: the game's " + (_leaveGuest ? "exit (then on to your hangar)" : "return to hangar") + ", its are-you-sure first");
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[browser] Go to Hangar: " + ex.Message);
        }
    }

    // No challenge rating on the session: still in the hangar.
    private static bool InHangar()
    {
        try
        {
            // A missing or zero challenge rating counts as being in the hangar, and so does a
            // throw.
            return (_browser.m_NetworkSessionData?.m_ChallengeRating?.Value ?? 0) <= 0;
        }
        catch
        {
            return true;
        }
    }

    // The startup card: logo, name, version and author, and the Esc hint. It slides up
    // and fades in over its first 0.4 s.
    internal static void DrawStartupCard(float bottom, float alpha)
    {
        // A card that is practically invisible is skipped entirely.
        if (alpha <= 0.001f)
            return;

        _s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f);
        _mono = false;
        _dim = 1f;
        Styles();

        var now = Time.unscaledTime;
        // _cardShownAt is set on the first draw and is not reset here, so the slide-in plays only
        // once.
        if (_cardShownAt < 0f)
            _cardShownAt = now;
        var t = Mathf.Clamp01((now - _cardShownAt) / 0.4f);
        // This is a cubic ease-out: at t=0.5, ease = 1 - 0.125 = 0.875.
        var ease = 1f - (1f - t) * (1f - t) * (1f - t);
        var a = alpha * ease;

        var version = VoiceHud.HintVersion ?? "";
        var author = VoiceHud.HintAuthor ?? "";
        // With both parts present the line reads "version · by author"; with one part it shows
        // that part alone; with neither it is empty and takes no width.
        var sub = version.Length > 0 && author.Length > 0 ? version + "  ·  by " + author : version + author;

        var pad = Mathf.Round(14f * _s);
        var logoSize = Mathf.Round(44f * _s);
        var logoGap = Mathf.Round(14f * _s);
        var keyGap = Mathf.Round(6f * _s);
        var keyH = Mathf.Round(20f * _s);
        var keyW = Mathf.Round(Width("Esc", CpTiny, true) + 14f * _s);
        var titleW = Width("V2T Voice Chat", Body, true) + (sub.Length > 0 ? Mathf.Round(10f * _s) + Width(sub, CpTiny, false) : 0f);
        var hintW = Width("Press", Small, false) + keyGap + keyW + keyGap + Width("to see all options", Small, false);
        // The width is padding, logo and gap, plus the wider of the title line and the hint line,
        // plus padding and 4 more scaled units.
        var cardW = Mathf.Round(pad + logoSize + logoGap + Math.Max(titleW, hintW) + pad + 4f * _s);
        var cardH = Mathf.Round(72f * _s);
        // The card starts 12 scaled units low and rises to 'bottom' as ease reaches 1.
        var slide = Mathf.Round((1f - ease) * 12f * _s);
        var card = new Rect(Mathf.Round(Screen.width / 2f - cardW / 2f), Mathf.Round(bottom - cardH + slide), cardW, cardH);
        Round(card, Color.black, 0.9f * a, 14f);
        RoundLine(card, Green, 0.35f * a, 14f);

        var logoRect = new Rect(card.x + pad, Mathf.Round(card.center.y - logoSize / 2f), logoSize, logoSize);
        var logo = Logo();
        // Without a logo texture, "V2T" text stands in. The texture is drawn only on Repaint, with
        // the alpha applied through GUI.color, which is then restored.
        if (logo == null)
        {
            Text(logoRect, "V2T", Big, Green, a, true, TextAnchor.MiddleCenter);
        }
        else if (Event.current.type == EventType.Repaint)
        {
            var old = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, a);
            GUI.DrawTexture(logoRect, logo);
            GUI.color = old;
        }

        var textX = logoRect.xMax + logoGap;
        var titleY = card.y + Mathf.Round(26f * _s);
        var hintY = card.y + Mathf.Round(49f * _s);
        var nameW = TextAt(textX, titleY, "V2T Voice Chat", Body, Ink, a, true);
        if (sub.Length > 0)
            TextAt(textX + nameW + Mathf.Round(10f * _s), titleY + Mathf.Round(1f * _s), sub, CpTiny, CpSub, a, false);

        // TextAt returns the drawn width, which places the Esc key just after "Press".
        var keyX = textX + TextAt(textX, hintY, "Press", Small, CpSub, a, false) + keyGap;
        var key = new Rect(Mathf.Round(keyX), Mathf.Round(hintY - keyH / 2f), keyW, keyH);
        Round(key, ToggleOff, a, 6f);
        RoundLine(key, Green, 0.6f * a, 6f);
        Text(key, "Esc", CpTiny, Ink, a, true, TextAnchor.MiddleCenter);
        TextAt(key.xMax + keyGap, hintY, "to see all options", Small, CpSub, a, false);
    }

    /// <summary>
    /// The tile shows only for a newer version with a non-empty version string.
    /// </summary>
    private static bool UpdateShown =>
        UpdateCheck.Result == UpdateCheck.State.Newer && !string.IsNullOrEmpty(UpdateCheck.Latest);

    // The amber update tile: a glow, a pass of light every five seconds, the download
    // glyph, and - when tall enough - "Update" and the new version under it.
    private static void DrawUpdateTile(Rect r)
    {
        var e = Event.current;
        var version = "V" + UpdateCheck.Latest;
        var hover = GUI.enabled && r.Contains(e.mousePosition);
        // The rect and hover state are stored for DrawUpdateTip.
        _tileRect = r;
        _tileHover = hover;
        var radius = 11f;

        // Three halo rings are drawn outward; the outermost is faintest, with ring 3 at one times
        // the base alpha and ring 1 at three times.
        for (var ring = 3; ring >= 1; ring--)
        {
            var grow = ring * 3f * _s;
            Round(new Rect(r.x - grow, r.y - grow, r.width + grow * 2f, r.height + grow * 2f), TileAmber, (hover ? 0.07f : 0.045f) * (4 - ring), radius + ring * 3f);
        }

        Round(r, Color.black, 0.9f, radius);
        Round(r, TileAmber, hover ? 0.34f : 0.22f, radius);
        RoundLine2(r, TileAmber, hover ? 1f : 0.85f, radius);
        if (hover)
        {
            var grow = 3f * _s;
            RoundLine2(new Rect(r.x - grow, r.y - grow, r.width + grow * 2f, r.height + grow * 2f), TileAmber, 0.35f, radius + 3f);
        }

        if (e.type == EventType.Repaint)
        {
            // cycle is the fraction of the current SheenEvery period. The sheen runs only after
            // SheenIdle and crosses the tile over 0.38 of the period.
            var cycle = Time.unscaledTime % SheenEvery / SheenEvery;
            if (cycle > SheenIdle)
            {
                var progress = Mathf.SmoothStep(0f, 1f, (cycle - SheenIdle) / 0.38f);
                var sheen = SheenFrame(r, radius, progress);
                if (sheen != null)
                {
                    var old = GUI.color;
                    GUI.color = Paint(Color.white, 1f);
                    GUI.DrawTexture(r, sheen);
                    GUI.color = old;
                }
            }
        }

        // Tiles shorter than 60 scaled units get the glyph alone at 56% of their height; taller
        // ones also get "Update" and the version, with the version shortened to fit.
        if (r.height < 60f * _s)
        {
            var size = Mathf.Round(r.height * 0.56f);
            var glyph = new Rect(Mathf.Round(r.center.x - size / 2f), Mathf.Round(r.center.y - size / 2f), size, size);
            var halo = 2f * _s;
            Icon(new Rect(glyph.x - halo, glyph.y - halo, glyph.width + halo * 2f, glyph.height + halo * 2f), DownloadGlyph, TileAmber, 0.25f);
            Icon(glyph, DownloadGlyph, TileAmber, 1f);
            if (GUI.Button(r, GUIContent.none, _invisible))
                OpenUpdatePage();
            return;
        }

        var iconSize = Mathf.Round(23f * _s);
        var labelH = Mathf.Round(17f * _s);
        var versionH = Mathf.Round(14f * _s);
        var spacing = 2f * _s;
        var contentH = iconSize + spacing + labelH + versionH;
        var top = Mathf.Round(r.center.y - contentH / 2f);
        var icon = new Rect(Mathf.Round(r.center.x - iconSize / 2f), top, iconSize, iconSize);
        var iconHalo = 3f * _s;
        Icon(new Rect(icon.x - iconHalo, icon.y - iconHalo, icon.width + iconHalo * 2f, icon.height + iconHalo * 2f), DownloadGlyph, TileAmber, 0.25f);
        Icon(icon, DownloadGlyph, TileAmber, 1f);
        Text(new Rect(r.x, icon.yMax + spacing, r.width, labelH), "Update", Mathf.RoundToInt(13.5f * _s), TileCream, 1f, true, TextAnchor.MiddleCenter);
        Text(new Rect(r.x, icon.yMax + spacing + labelH, r.width, versionH), Fit(version, Mathf.RoundToInt(10.5f * _s), true, r.width - 8f * _s), Mathf.RoundToInt(10.5f * _s), TileAmber, 1f, true, TextAnchor.MiddleCenter);

        // The first full-size showing is logged once.
        if (!_tileLogged)
        {
            _tileLogged = true;
            MelonLogger.Msg($"[browser] update tile shown in the corner: {version} ({UpdateCheck.Source ?? "?"})");
        }

        if (GUI.Button(r, GUIContent.none, _invisible))
            OpenUpdatePage();
    }

    // One click opens each download page; a second click within 2 s is ignored.
    private static void OpenUpdatePage()
    {
        var now = Time.unscaledTime;
        // Clicks within 2 s of the last accepted click are ignored, so one click opens each page
        // only once.
        if (now - _updateOpenedAt < 2f)
            return;
        _updateOpenedAt = now;
        OpenUrl("https://thunderstore.example/v2t/");
        OpenUrl("https://nexus.example/v2t/");
        OpenUrl("https://chat.example/v2t");
    }

    private static void DrawUpdateTip()
    {
        if (!_tileHover || !UpdateShown)
            return;

        var tip = "V2T V" + UpdateCheck.Latest + " - Update available | Check Nexus Mods or Thunderstore";
        var w = Mathf.Round(Width(tip, Small, false) + 20f * _s);
        var h = Mathf.Round(26f * _s);
        // The tip sits 8 scaled units below the tile, and its x is pulled left so it stays 8 units
        // inside the right edge of the screen.
        var box = new Rect(Mathf.Round(Mathf.Min(_tileRect.x, Screen.width - w - 8f * _s)), Mathf.Round(_tileRect.yMax + 8f * _s), w, h);
        Round(box, new Color(0.047f, 0.063f, 0.071f), 0.97f, 7f);
        RoundLine(box, TileAmber, 0.6f, 7f);
        Text(box, tip, Small, TileCream, 1f, false, TextAnchor.MiddleCenter);
    }

    // The tile's pass of light: a soft slanted white band, masked to the tile's rounded
    // inside, at 'progress' of its way across. The mask is rebuilt only when the size changes.
    private static Texture2D SheenFrame(Rect r, float radius, float progress)
    {
        // The texture size follows the tile, clamped to 8–512 pixels per side. The mask and
        // buffers are rebuilt, and the old texture destroyed, only when that size changes.
        var w = Mathf.Clamp(Mathf.RoundToInt(r.width), 8, 512);
        var h = Mathf.Clamp(Mathf.RoundToInt(r.height), 8, 512);

        if (_sheen == null || _sheenW != w || _sheenH != h)
        {
            if (_sheen != null) UnityEngine.Object.Destroy(_sheen);
            _sheen = NewTex(w, h);
            _sheenW = w;
            _sheenH = h;
            _sheenPx = new Color32[w * h];
            _sheenMask = new float[w * h];

            var outer = Mathf.Max(1f, radius * _s);
            var inset = 2f * _s;
            // The inset of 2 scaled units keeps the band inside the tile's border line.
            var halfW = w / 2f - inset;
            var halfH = h / 2f - inset;
            var inner = Mathf.Max(0.5f, outer - inset);
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    var dx = Mathf.Abs(x + 0.5f - w / 2f) - (halfW - inner);
                    var dy = Mathf.Abs(y + 0.5f - h / 2f) - (halfH - inner);
                    // This is a rounded-rectangle signed distance: negative inside and positive
                    // outside. 0.5 - dist gives full mask half a pixel inside the edge and none
                    // half a pixel outside, a one-pixel antialiased ramp.
                    var dist = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0f) - inner;
                    _sheenMask[y * w + x] = Mathf.Clamp01(0.5f - dist);
                }
            }
        }

        // The band centre travels from 35% of the width left of the tile to 35% right of it.
        var center = Mathf.Lerp(-0.35f, 1.35f, progress);
        for (var y = 0; y < h; y++)
        {
            var v = (y + 0.5f) / h;
            // The band slants, shifted -0.15 of the width at the top row and +0.15 at the bottom
            // row.
            var band = center + (v - 0.5f) * 0.3f;
            for (var x = 0; x < w; x++)
            {
                var index = y * w + x;
                var mask = _sheenMask[index];
                byte alpha = 0;
                if (mask > 0f)
                {
                    // d is distance from the band in units of 0.13 of the width. Brightness falls
                    // off as exp(-d²) and is cut beyond ±3, with a peak alpha of 76.5, or 30% of
                    // 255.
                    var d = ((x + 0.5f) / w - band) / 0.13f;
                    if (d > -3f && d < 3f)
                        alpha = (byte)Mathf.RoundToInt(76.5f * mask * Mathf.Exp(-d * d));
                }
                _sheenPx[index] = new Color32(255, 255, 255, alpha);
            }
        }

        // Pixels are uploaded on every call; Apply(false, false) skips mipmaps and keeps the
        // texture readable.
        _sheen.SetPixels32(_sheenPx);
        _sheen.Apply(false, false);
        return _sheen;
    }
}
