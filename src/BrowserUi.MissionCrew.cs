/*
 * Reads the game's lobby and mission HUD objects to decide where the overlay's crew cards stand
 * and what each one shows. In the hangar, AnchorCards measures the invite card, the crew card and
 * the stats card. In a mission, MissionPass finds the teammate bar, at most one search every 5 s,
 * and has ReadMission rebuild _cards from its visible rows. ReadMission fills each row's card
 * through ReadBleed and ReadRevive, then ReadJumpCharge reads the jump drive. ReadSeat sets _seat,
 * which changes what Shown counts as visible, and ReadGameHud sets GameHudHidden. The bar drawers
 * turn card state into pulsing fills, using Phase for animation that does not jump when its speed
 * changes. Most readers log only when a stored summary string changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Il2Cpp;
using Il2CppKeepsake;
using Il2CppKeepsake.Framework.Networking.Data;
using Il2CppKeepsake.NetworkedTimer;
using Il2CppKeepsake.PlayerGroupBar;
using MelonLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace V2T;

internal static partial class BrowserUi
{
    // Which lobby members have their ready mark on, by name (the member material's IsReady value).
    private static Dictionary<string, bool> ReadyMarks(GameObject crewGo)
    {
        // Names compare case-insensitively, so two rows whose names differ only in case share one
        // entry, and the later row wins.
        var marks = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (crewGo == null) return marks;
        try
        {
            // The true argument lets the search reach inactive children, so a hidden group bar is
            // still read.
            var list = crewGo.GetComponentInChildren<GUI_PlayerGroup>(true)?.m_Members;
            if (list == null) return marks;
            for (int i = 0, n = list.Count; i < n; i++)
            {
                var m = list[i];
                if (m == null) continue;
                // A member with no name label gets an empty name and is skipped on the next line.
                string name = m.m_PlayerName != null ? (m.m_PlayerName.text ?? "").Trim() : "";
                var mat = m.m_MaterialInstance;
                if (name.Length == 0 || mat == null) continue;
                // The material value acts as a 0/1 flag with 0.5 as the cut: 1 reads as ready, 0
                // as not.
                marks[name] = mat.GetFloat(GUI_PlayerGroupMember.IsReady) > 0.5f;
            }
        }
        catch { }
        return marks;
    }

    /// <summary>
    /// Measures the invite, crew and stats cards on screen and picks the cards' anchor. The crew
    /// card wins when it is up and over 20x20 px. Otherwise the invite card is used when it is up
    /// and over 20 wide and 10 tall. Otherwise there is no anchor and the fallback spot is used.
    /// For example, a crew rect of 300x0 with an invite rect of 200x40 anchors to the invite card.
    /// </summary>
    private static void AnchorCards(GUI_LobbyHandler lobby, GameObject crewGo, GameObject inviteGo, bool crewUp, bool inviteUp)
    {
        var inviteRect = inviteGo != null ? ScreenRect(inviteGo.GetComponent<RectTransform>(), inviteGo) : null;
        var crewRect = crewGo != null ? ScreenRect(crewGo.GetComponent<RectTransform>(), crewGo) : null;
        Rect? own = null;
        try
        {
            // The stats card, read from the lobby (m_PlayerStats).
            var st = lobby.m_PlayerStats;
            if (st != null)
                own = ScreenRect(st.GetComponent<RectTransform>(), st.gameObject);
        }
        catch { }
        // The 20 px floor rejects collapsed layouts; when it fails, _hangarStats keeps whatever
        // value it last had.
        _hangarStatsKnown = own.HasValue && own.Value.width > 20f && own.Value.height > 20f;
        if (_hangarStatsKnown) _hangarStats = own.Value;
        _crewTopKnown = crewUp && crewRect.HasValue && crewRect.Value.height > 20f;
        // The crew foot is the rect's yMax, and its known flag is only ever set here, so the foot
        // stays after the crew card goes down.
        if (_crewTopKnown) { _hangarCrewFoot = crewRect.Value.yMax; _hangarCrewFootKnown = true; }
        if (_crewTopKnown) _crewTop = crewRect.Value.y;
        var anchor = crewUp && crewRect.HasValue && crewRect.Value.width > 20f && crewRect.Value.height > 20f ? crewRect
            : inviteUp && inviteRect.HasValue && inviteRect.Value.width > 20f && inviteRect.Value.height > 10f ? inviteRect
            : null;
        _anchorKnown = anchor.HasValue;
        if (anchor.HasValue) _cardsAnchor = anchor.Value;
        // The rects are part of the text, so a moved card logs again and an unchanged layout logs
        // nothing.
        var why = $"hangar HUD: invite {Fmt(inviteRect)} {(inviteUp ? "on" : "off")}, crew {Fmt(crewRect)} {(crewUp ? "on" : "off")}, your card {Fmt(own)}";
        if (why != _anchorLogged)
        {
            _anchorLogged = why;
            MelonLogger.Msg($"[cards] {why}; cards at {(anchor.HasValue ? Fmt(anchor) : "the fallback spot")}");
        }
    }

    // The game's HUD is hiding: gameGUI.LetterBox up or going up is a cutscene's, the GUI
    // toggler's canvas group faded to zero is the HUD going. Cleared when neither reads again.
    internal static bool GameHudHidden { get; private set; }

    /// <summary>
    /// Outside a session the HUD always counts as shown. The letterbox is tested first, so during a
    /// cutscene its reason is reported even when the canvas is also faded. Only changes are logged.
    /// </summary>
    private static void ReadGameHud(bool inSession)
    {
        bool hidden = false;
        string why = "";
        if (inSession)
        {
            try
            {
                var lb = gameGUI.LetterBox;
                // Either height above 1 px counts, so a letterbox still sliding in already hides
                // the overlay.
                if (lb != null && (lb.m_CurrentLetterboxHeight > 1f || lb.m_DesiredLetterboxHeight > 1f))
                {
                    hidden = true;
                    why = "a cutscene (letterbox)";
                }

                // The toggler is cached once found; while it is missing, each call looks it up
                // again.
                if (_toggler == null)
                {
                    var gui = gameGUI.GUI;
                    _toggler = gui != null ? gui.GetComponent<GUI_Toggler>() : null;
                }

                var cg = _toggler != null ? _toggler.m_CanvasGroup : null;
                // An alpha under 0.05 treats an almost finished fade-out as hidden.
                if (!hidden && cg != null && cg.alpha < 0.05f)
                {
                    hidden = true;
                    why = "the game's HUD faded out";
                }
            }
            catch { }
        }

        if (hidden == GameHudHidden) return;
        GameHudHidden = hidden;
        MelonLogger.Msg(hidden ? $"[cards] V2T's overlay hidden: {why}" : "[cards] V2T's overlay back");
    }

    /// <summary>
    /// A seat is detected only in a session and only when the player HUD's own active flag is off.
    /// The pilot HUD is checked before the combat station HUD. _seat is rewritten on every call,
    /// but logging happens only when the seat name changes.
    /// </summary>
    private static void ReadSeat(bool inSession)
    {
        string which = null;
        GameObject hud = null;
        try
        {
            if (inSession)
            {
                var player = gameGUI.PlayerHUD;
                if (player != null && !player.activeSelf)
                {
                    var pilot = gameGUI.PilotHUD;
                    var gunner = gameGUI.CombatStationHUD;
                    if (pilot != null && pilot.activeInHierarchy) { which = "pilot"; hud = pilot; }
                    else if (gunner != null && gunner.activeInHierarchy) { which = "gunner"; hud = gunner; }
                }
            }
        }
        catch { }

        _seat = which != null;
        var note = which ?? "";
        if (note == _seatLogged) return;
        _seatLogged = note;
        MelonLogger.Msg(_seat ? $"[cards] {which} seat: the game's player HUD is off, V2T's cards stay" + HudPieces(which, hud)
            : "[cards] seat left: the game's player HUD is back");
    }

    // Is this object's subtree alive? In a seat the parent canvases can be the disabled ones,
    // so the object's own active flag counts too.
    private static bool Shown(GameObject go)
    {
        if (go == null) return false;
        if (go.activeInHierarchy) return true;
        // For example, an object that is active itself under a disabled canvas is hidden outside a
        // seat but shown in one.
        return _seat && go.activeSelf;
    }

    // What a seat HUD contains, for the log: its first active children and where they sit.
    private static string HudPieces(string which, GameObject hud)
    {
        // Reads at most the first 20 children and leaves a trailing separator. An exception
        // becomes part of the log text, so the seat log line is still written.
        try
        {
            if (hud == null) return "";
            var sb = new StringBuilder($"; {which} HUD pieces: ");
            var t = hud.transform;
            for (int i = 0, n = t.childCount; i < n && i < 20; i++)
            {
                var c = t.GetChild(i);
                if (c == null || !c.gameObject.activeInHierarchy) continue;
                sb.Append(c.name).Append(' ').Append(Fmt(ScreenRect(c.GetComponent<RectTransform>(), c.gameObject))).Append(", ");
            }

            return sb.ToString();
        }
        catch (Exception e)
        {
            return $"; {which} HUD pieces: {e.Message}";
        }
    }

    /// <summary>
    /// Coordinates and size are rounded to whole pixels; a null rect prints as "none".
    /// </summary>
    private static string Fmt(Rect? r)
        => r.HasValue ? $"({r.Value.x:F0},{r.Value.y:F0} {r.Value.width:F0}x{r.Value.height:F0})" : "none";

    // The mission's pass: finds the teammate bar, reads its rows and your own card, and sets
    // where the cards stand.
    private static void MissionPass(float now, NetworkSessionData data, List<(string, string)> members)
    {
        // Being in a mission turns the invite card off every pass, before anything else can return
        // early.
        _mission = true;
        _inviteWanted = false;
        // Finding the bar includes inactive objects and takes the first result, and the 5 s gate
        // keeps this scene-wide search from running every frame. Once found, the bar is kept while
        // it is non-null.
        if (_bar == null && now >= _barSearchAt)
        {
            _barSearchAt = now + 5f;
            var found = UnityEngine.Object.FindObjectsByType<GUI_PlayerGroupBar_Controller>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            _bar = found != null && found.Length > 0 ? found[0] : null;
            LogSearch("teammate bar", found?.Length ?? 0, _bar != null && _bar.gameObject.activeInHierarchy, null);
        }

        var bar = _bar;
        if (bar == null)
        {
            // No bar means no cards this pass; the state is logged so the missing bar shows in the
            // log.
            _cardsWanted = false;
            LogSearch("teammate bar state", 0, false, null);
            return;
        }

        bool shown = false;
        bool lobby = false;
        int rows = 0;
        try
        {
            // In a seat the bar counts as shown even when its canvases are off.
            shown = Shown(bar.gameObject) || _seat;
            lobby = bar.m_IsLobby;
            var slots = bar.m_PlayerSlots;
            for (int i = 0, n = slots != null ? slots.Count : 0; i < n; i++)
            {
                var p = slots[i];
                if (p != null && Shown(p.gameObject)) rows++;
            }
        }
        catch { }
        LogSearch("teammate bar state", 1, shown, $"lobby flag {lobby}, {rows} row(s) showing");

        // The && order matters: the own card is searched for only when the bar shows outside the
        // lobby and the preference is on, and ReadOwn runs only when FindOwnCard reports it
        // visible.
        _ownWanted = shown && !lobby && Prefs.CrewCardsOwn.Value && FindOwnCard(now) && ReadOwn(data);
        // A shown bar with zero teammate rows still continues when your own card is wanted, so a
        // solo player gets just their card.
        if (!shown || (rows == 0 && !_ownWanted))
        {
            _cardsWanted = false;
            _ownWanted = false;
            return;
        }

        ReadMission(bar, data, members);
        ReadJumpCharge();
        // _cards was just rebuilt by ReadMission, so this reflects this pass's rows.
        _cardsWanted = _cards.Count > 0 || _ownWanted;
        _standInA = bar.gameObject;
        _standInB = _ownWanted ? _ownBox : null;
        // When your card's rect is known it overrides the anchor ReadMission took from the rows.
        if (_ownWanted && _ownRectKnown)
        {
            _anchorKnown = true;
            _cardsAnchor = _ownRect;
        }
    }

    // The jump drive charging: a row's "not seated" warning or the ship's own charging flag,
    // held for 3 s over the gaps between reads. Logs who is seated when it changes.
    private static void ReadJumpCharge()
    {
        // A row's "not seated" warning and the ship flag both count; either one alone makes
        // charging true.
        bool charging = false;
        foreach (var c in _cards)
            if (c.NotSeated) charging = true;
        try
        {
            var ship = Il2Cpp.Global.PlayerShipRef;
            var state = ship != null ? ship.m_SpaceShip_StateBlackboardData : null;
            if (state != null && NetB(state.m_IsChargingJumpDrive)) charging = true;
        }
        catch { }

        float now = Time.unscaledTime;
        // The 3 s hold bridges gaps between reads: charging seen at t = 10 s keeps _jumpCharging
        // true until t = 13 s.
        if (charging) _jumpHoldUntil = now + 3f;
        charging = charging || now < _jumpHoldUntil;
        _jumpCharging = charging;

        // The note lists seated names, then unseated ones, and adds you only while your own card
        // is wanted.
        string note = "";
        if (charging)
        {
            var sb = new StringBuilder("jump drive charging - seated: ");
            foreach (var c in _cards)
                if (c.InJumpSeat) sb.Append(c.Name).Append(", ");
            if (_ownWanted && _ownCard.InJumpSeat) sb.Append("you, ");
            sb.Append("not seated: ");
            foreach (var c in _cards)
                if (!c.InJumpSeat) sb.Append(c.Name).Append(", ");
            if (_ownWanted && !_ownCard.InJumpSeat) sb.Append("you, ");
            note = sb.ToString();
        }

        // The note is empty when not charging, so that state is logged once per change too.
        if (note == _jumpLogged) return;
        _jumpLogged = note;
        MelonLogger.Msg("[cards] " + (note.Length > 0 ? note : "jump drive not charging"));
    }

    // A downed player's bleed-out clock: the networked timer's time left, and the longest seen
    // as its full length.
    private static void ReadBleed(PlayerController pc, ref CrewCard card)
    {
        try
        {
            // With no network object the card keeps HasBleed false, and BleedFraction then reports
            // full life.
            var obj = pc != null ? pc.NetworkObject : null;
            if (obj == null) return;
            NetworkedTimerManager.GetRemainingTime(new NetworkObjectReference(obj), out bool running, out float left);
            // A stopped timer leaves the card without a bleed clock.
            if (!running) return;
            // The longest time seen is taken as the full length. A first read of 30 s and a later
            // one of 28 s give max 30, so the bar shows 28/30.
            float max = _bleedMax.TryGetValue(card.Name, out var seen) ? Math.Max(seen, left) : left;
            _bleedMax[card.Name] = max;
            // The 0.05 s floor keeps a zero-length timer from becoming the divisor in
            // BleedFraction.
            card.HasBleed = max > 0.05f;
            card.BleedLeft = left;
            card.BleedMax = max;
            // The read time lets BleedFraction count the clock down between reads.
            card.BleedAt = Time.unscaledTime;
            // The set logs each down once; ReadMission removes the name when the player is no
            // longer downed, so the next down logs again.
            if (_bleedLogged.Add(card.Name))
                MelonLogger.Msg($"[cards] {card.Name} downed: {left:0.0} s to bleed out");
        }
        catch (Exception e)
        {
            // The warning is written once for the whole run, however many reads fail.
            if (!_bleedWarned)
            {
                _bleedWarned = true;
                MelonLogger.Warning("[cards] the bleed-out timer: " + e.Message);
            }
        }
    }

    // A downed player being revived: when the revive started, and how long it is held.
    private static void ReadRevive(PlayerController pc, ref CrewCard card)
    {
        // Clearing the start means the next revive of this player begins from zero instead of a
        // stale time.
        if (!card.Downed || !card.Reviving || card.Defeated)
        {
            _reviveStart.Remove(card.Name);
            return;
        }

        float now = Time.unscaledTime;
        // The first pass that sees the revive stamps its start; later passes reuse it, so the fill
        // grows across frames.
        if (!_reviveStart.TryGetValue(card.Name, out var start))
        {
            start = now;
            _reviveStart[card.Name] = start;
        }
        card.ReviveStart = start;
        card.ReviveTime = ReviveHoldTime(pc, card.Name);
    }

    // The revive's hold time from the player's revive trigger (or the game's default), kept per
    // player; 0 when unreadable.
    private static float ReviveHoldTime(PlayerController pc, string who)
    {
        // Only successful reads are cached, including a cached 0; a missing trigger or an
        // exception returns 0 without caching, so those are tried again on the next call.
        if (_reviveHold.TryGetValue(who, out var hold)) return hold;
        if (pc == null) return 0f;
        try
        {
            var trigger = pc.GetComponentInChildren<ReviveInteractionTrigger>(true);
            if (trigger == null)
            {
                // When the trigger is not under the player, every trigger in the scene is scanned
                // and matched by native object pointer to this player controller.
                var all = UnityEngine.Object.FindObjectsByType<ReviveInteractionTrigger>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                for (int i = 0; all != null && i < all.Length && trigger == null; i++)
                    if (all[i] != null && all[i].m_PlayerController != null && all[i].m_PlayerController.Pointer == pc.Pointer)
                        trigger = all[i];
            }
            if (trigger == null) return 0f;
            hold = trigger.HoldTime;
            if (hold <= 0.05f) hold = Interactable_Hold.DefaultHoldTime;
        }
        catch
        {
            return 0f;
        }

        // Values outside (0.05, 60] s count as unreadable: for example, 90 s becomes 0.
        if (hold <= 0.05f || hold > 60f) hold = 0f;
        _reviveHold[who] = hold;
        MelonLogger.Msg($"[cards] {who}: a revive takes {hold:0.0} s" + (hold == 0f ? " (unreadable - the bleed-out bar stays)" : ""));
        return hold;
    }

    // The revive fill: red turning green from the left over the hold time, a pulsing glow around
    // it and a sheen at its leading edge.
    private static void ReviveBar(Rect bar, CrewCard c, float fade, float k)
    {
        float radius = R(3f, k);
        GlassTrackUnder(bar, fade, radius);
        // The fill fraction is elapsed time over hold time: a revive started 1.5 s ago with a 3 s
        // hold gives t = 0.5, a half-width fill with a colour midway from red to green.
        float t = Mathf.Clamp01((Time.unscaledTime - c.ReviveStart) / c.ReviveTime);
        var glow = Color.Lerp(HudRed, HealthGreen, t);
        float w = Mathf.Round(bar.width * t);
        if (w < 1f) return;
        var fill = new Rect(bar.x, bar.y, w, bar.height);
        // Pulses at 1.5 Hz between 0.4 and 1.0.
        float pulse = 0.7f + 0.3f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f * 1.5f);
        // Two glow rings, drawn outer first, so the inner and brighter overlap sits on top.
        for (int i = 2; i >= 1; i--)
        {
            float m = Mathf.Round(1.5f * i * k);
            Round(new Rect(fill.x - m, fill.y - m, fill.width + 2f * m, fill.height + 2f * m), glow,
                0.14f * pulse * fade, radius + m / _s);
        }

        // The group clips to the fill, so full-width glass bars drawn at its origin show only up
        // to the fill's edge. Green is drawn over red with alpha t.
        GUI.BeginGroup(fill);
        GlassBar(new Rect(0f, 0f, bar.width, bar.height), GlassRed, fade, radius);
        GlassBar(new Rect(0f, 0f, bar.width, bar.height), GlassGreen, t * fade, radius);
        // The sheen is drawn only during repaint and only while filling. It is centred on the fill
        // edge, so the group's clip leaves just its left half visible.
        if (t < 1f && Event.current.type == EventType.Repaint)
        {
            float sw = Mathf.Round(8f * k);
            var old = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.7f * fade);
            GUI.DrawTexture(new Rect(w - sw, 0f, 2f * sw, bar.height), SwooshTex());
            GUI.color = old;
        }
        GUI.EndGroup();
    }

    private static float Heartbeat(string who, float left)
    {
        // A downed player's mark ticks like a heartbeat; the tick quickens as the time runs out.
        float gap = Mathf.Lerp(0.9f, 1.8f, Mathf.Clamp01(left));
        float ph = Phase("beat:" + who, 1f / gap);
        // A main spike at phase 0 and a 0.55-high echo 0.2 later make the double beat.
        return Mathf.Clamp01(BeatSpike(ph) + 0.55f * BeatSpike(ph - 0.2f));
    }

    private static float Phase(string key, float hz)
    {
        float now = Time.unscaledTime;
        // The phase restarts at 0 when the key is new, idle for over 0.5 s, or the clock went
        // back, so a resumed animation does not jump.
        if (!_phases.TryGetValue(key, out var pr) || now - pr.last > 0.5f || now < pr.last)
            pr = (0f, now);
        // Phase advances by elapsed time times frequency, so changing hz between frames keeps the
        // wave continuous, where sin(time * hz) would jump.
        pr.phase = Mathf.Repeat(pr.phase + (now - pr.last) * hz, 1f);
        pr.last = now;
        _phases[key] = pr;
        return pr.phase;
    }

    /// <summary>
    /// Quadratic falloff across one fifth of a cycle: x = 0 gives 1, x = 0.1 gives 0.25, and x =
    /// 0.2 or more gives 0.
    /// </summary>
    private static float BeatSpike(float x)
        => x < 0f || x >= 0.2f ? 0f : (1f - x / 0.2f) * (1f - x / 0.2f);

    private static float BleedFraction(CrewCard c)
    {
        // A card without a bleed clock shows a full bar.
        if (!c.HasBleed) return 1f;
        // While reviving, the clock is held at its last read. Otherwise it counts down from
        // BleedAt: 20 s read 2 s ago with a 30 s max gives 18/30 = 0.6.
        float left = c.Reviving ? c.BleedLeft : c.BleedLeft - (Time.unscaledTime - c.BleedAt);
        return Mathf.Clamp01(left / c.BleedMax);
    }

    // The bleed-out fill: red from the left over the life left, with a red glow that pulses
    // faster as it runs out (steady while a revive is under way).
    private static void BleedBar(Rect bar, CrewCard c, float fade, float k)
    {
        float radius = R(3f, k);
        GlassTrackUnder(bar, fade, radius);
        float left = BleedFraction(c);
        float w = Mathf.Round(bar.width * left);
        if (w < 1f) return;
        var fill = new Rect(bar.x, bar.y, w, bar.height);
        // Pulse frequency rises from 0.8 Hz at full life to 3.0 Hz when empty.
        float hz = 0.8f + 2.2f * (1f - left);
        // A revive in progress holds the glow at a steady 0.6; otherwise it swings between 0.1 and
        // 1.0.
        float pulse = c.Reviving ? 0.6f : 0.55f + 0.45f * Mathf.Sin(Phase("bleed:" + c.Name, hz) * Mathf.PI * 2f);
        for (int i = 3; i >= 1; i--)
        {
            float m = Mathf.Round(1.5f * i * k);
            Round(new Rect(fill.x - m, fill.y - m, fill.width + 2f * m, fill.height + 2f * m), HudRed,
                0.13f * pulse * fade, radius + m / _s);
        }
        // Only the part of the bar from 0 to w, the life left, gets the red glass.
        GlassPiece(bar, 0f, w, GlassRed, fade, radius);
    }

    private static float SeatPulse()
    {
        // Pulses at 1.1 Hz between 0.3 and 1.0.
        return 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f * 1.1f);
    }

    // A red, pulsing glow around a seated player's mark.
    private static void SeatGlow(Rect r, float fade, float k)
    {
        float pulse = SeatPulse();
        for (int i = 3; i >= 1; i--)
        {
            // Three rings spaced by 3 px times scale, each with a larger corner radius, drawn
            // outermost first.
            float m = Mathf.Round(3f * i * k);
            Round(new Rect(r.x - m, r.y - m, r.width + 2f * m, r.height + 2f * m), HudRed,
                0.16f * pulse * fade, R(9f + 3f * i, k));
        }
    }

    // Reads the teammate rows: name, station, level, host (matched against the session owner),
    // vitals, downed and seat state, bleed-out and revive; logs the table once per distinct one.
    private static void ReadMission(GUI_PlayerGroupBar_Controller bar, NetworkSessionData data,
        List<(string, string)> members)
    {
        // Cleared every pass, so a row that disappears drops its card at once.
        _cards.Clear();
        string hostName = null;
        try
        {
            // The host's name comes from matching the session owner's id against the member list;
            // when several match, the last one wins.
            var hostId = data.m_SessionOwnerOnlineUser?.Value?.Id;
            if (hostId != null)
                foreach (var (id, name) in members)
                    if (string.Equals(id, hostId, StringComparison.OrdinalIgnoreCase)) hostName = (name ?? "").Trim();
        }
        catch { }

        var slots = bar.m_PlayerSlots;
        if (slots == null) return;
        int n = slots.Count;
        Rect? box = null;
        for (int i = 0; i < n; i++)
        {
            var p = slots[i];
            if (p == null || !Shown(p.gameObject)) continue;
            string name = p.m_CharacterName != null ? (p.m_CharacterName.text ?? "").Trim() : "";
            if (name.Length == 0) continue;
            // MaxHealth starts at 100 so a row without a health blackboard still has a non-zero
            // divisor.
            var c = new CrewCard { Name = name, MaxHealth = 100f };
            try { c.Station = p.m_Occupation != null ? (p.m_Occupation.text ?? "").Trim() : ""; } catch { }
            PlayerLevels.TryGet(name, out c.Level);
            c.Host = hostName != null && string.Equals(name, hostName, StringComparison.OrdinalIgnoreCase);
            // The id comes from the first member whose trimmed name matches, ignoring case.
            foreach (var (id, nm) in members)
                if (string.Equals((nm ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase))
                { c.Id = id; break; }
            try
            {
                var h = p.m_HealthBlackboard;
                if (h != null)
                {
                    c.Health = RxF(h.m_Health);
                    c.Shield = RxF(h.m_Shield);
                    // The maximum is never below the current value: health 120 with a read max of
                    // 100 gives a max of 120.
                    c.MaxHealth = Math.Max(NetF(h.m_CurrentMaxHealth), c.Health);
                    c.MaxShield = Math.Max(NetF(h.m_CurrentMaxShield), c.Shield);
                    if (c.MaxHealth <= 0) c.MaxHealth = 100f;
                }
            }
            catch { }
            try
            {
                var d = p.m_PlayerBlackboard;
                if (d != null)
                {
                    c.Downed = NetB(d.m_IsDowned);
                    c.Defeated = NetB(d.m_IsDefeated);
                    c.Reviving = NetB(d.m_IsBeingRevived);
                    c.InJumpSeat = NetB(d.m_IsInValidJumpSeat);
                }
            }
            catch { }
            // The game's own "not seated" warning group on this row.
            try
            {
                var g = p.m_NotSeatedWarningGroup;
                c.NotSeated = g != null && g.activeSelf;
            }
            catch { }
            // The bleed clock is read only while downed and not defeated; otherwise its remembered
            // maximum and log mark are dropped, so a later down starts fresh.
            if (c.Downed && !c.Defeated) ReadBleed(p.m_PlayerController?.Value, ref c);
            else { _bleedMax.Remove(name); _bleedLogged.Remove(name); }
            // Called for every row, because ReadRevive clears its own start time when no revive is
            // running.
            ReadRevive(p.m_PlayerController?.Value, ref c);
            _cards.Add(c);
            var r = ScreenRect(p.GetComponent<RectTransform>(), p.gameObject);
            // Rows 10 px wide or less are left out; the rest are merged into one bounding box.
            if (r.HasValue && r.Value.width > 10f)
                box = box.HasValue ? Rect.MinMaxRect(Math.Min(box.Value.xMin, r.Value.xMin), Math.Min(box.Value.yMin, r.Value.yMin),
                    Math.Max(box.Value.xMax, r.Value.xMax), Math.Max(box.Value.yMax, r.Value.yMax)) : r;
        }
        // In a seat, an anchor already read stands; otherwise the rows' box is the anchor.
        if (!_seat || !_anchorKnown) { _anchorKnown = box.HasValue; if (box.HasValue) _cardsAnchor = box.Value; }
        // The key leaves out vitals, so the table logs when names, levels, host or stations
        // change, not on every hit.
        var sb = new StringBuilder("mission: ");
        foreach (var c in _cards) sb.Append(c.Name).Append(" lv").Append(c.Level).Append(c.Host ? " host" : "")
            .Append(" @").Append(c.Station).Append("; ");
        string key = sb.ToString();
        if (key != _missionKey && _cards.Count > 0)
        {
            _missionKey = key;
            var f = _cards[0];
            LogCrew(key + $"(first: health {f.Health:F0}/{f.MaxHealth:F0}, shield {f.Shield:F0}/{f.MaxShield:F0})");
            var anchorWhy = "mission HUD: teammate rows " + Fmt(box);
            // This shares the last-logged anchor text with AnchorCards, so switching between
            // hangar and mission logs the new anchor.
            if (anchorWhy != _anchorLogged) { _anchorLogged = anchorWhy; MelonLogger.Msg($"[cards] {anchorWhy}"); }
        }
    }

    // Your own status card: searched for at most every 5 s while missing; true while it shows.
    private static bool FindOwnCard(float now)
    {
        // The card is searched for again, through PickOwnCard, when either its health part or its
        // box is missing.
        if ((_ownHealth == null || _ownBox == null) && now >= _ownSearchAt)
        {
            _ownSearchAt = now + 5f;
            PickOwnCard();
        }
        return _ownHealth != null && _ownBox != null && Shown(_ownHealth.gameObject);
    }
}
