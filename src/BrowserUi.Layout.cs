/*
 * Lets the player move, resize and select HUD panels while paused, storing each spot as screen
 * fractions and a scale in MelonLoader preferences. StartLayoutEdit and EndLayoutEdit bracket a
 * session. LayoutEditInput turns each left-button event into one held state: a pending press, a
 * panel drag, a marquee, or a slider drag. LayoutRelease, reached from the mouse-up or from
 * LayoutReleaseGuard, turns that state into a selection change or a saved spot and clears it,
 * while _lSel keeps the selection between events. PlacedAt turns stored fractions back into
 * pixels, and CardsShown pads the crew to the chosen count with preview cards.
 */
using System;
using System.Collections.Generic;
using Il2CppKeepsake;
using MelonLoader;
using UnityEngine;

namespace V2T;

// The HUD layout editor's state and mouse, the preview crew it shows, and where placed panels stand.
internal static partial class BrowserUi
{
    private const string FauxId = "faux:";

    internal static bool LayoutEditing => _layoutEdit;

    // The HUD takes clicks while the Esc menu is up, but not while the layout editor, the lobby list or the host panel has them.
    private static bool HudClickable => EscOpen && !_layoutEdit && !Drawing;

    private static void StartLayoutEdit()
    {
        // The selection starts empty each session, and the pause menu stays hidden until
        // EndLayoutEdit shows it again.
        _layoutEdit = true;
        _lSel.Clear();
        HidePauseMenu(true);
        MelonLogger.Msg("[panel] HUD layout unlocked");
    }

    private static void EndLayoutEdit(string why)
    {
        // Returns at once when not editing, so a second call neither saves nor logs again.
        if (!_layoutEdit) return;
        // Release runs while _layoutEdit is still true, so a drag in progress is finished and
        // saved before the editor shuts.
        LayoutRelease();
        _layoutEdit = false;
        _lSel.Clear();
        HidePauseMenu(false);
        // One save here writes every preference changed during the session and logs why editing
        // ended.
        SaveLayout("HUD layout done (" + why + ")");
    }

    // A panel's own spot from its X/Y preferences (fractions of the screen), kept on screen;
    // null while either is -1, the standard spot.
    internal static Vector2? PlacedAt(MelonPreferences_Entry<float> x, MelonPreferences_Entry<float> y, Vector2 size)
    {
        // -1 on either axis means the standard spot, and a missing entry is treated the same way.
        if (x == null || y == null || x.Value < 0f || y.Value < 0f) return null;
        // Example: x 0.9 on a 1920-pixel screen with a 400-pixel panel gives 1728, clamped to 1520
        // so the right edge stays on screen; Math.Max keeps the bound at 0 when the panel is wider
        // than the screen, pinning it left. Results are rounded to whole pixels.
        return new Vector2(Mathf.Round(Mathf.Clamp(x.Value * Screen.width, 0f, Math.Max(0f, Screen.width - size.x))),
                           Mathf.Round(Mathf.Clamp(y.Value * Screen.height, 0f, Math.Max(0f, Screen.height - size.y))));
    }

    // The movable panels that show now, with their screen rects from the last drawing.
    private static List<(LayoutItem, Rect)> LayoutItems()
    {
        var items = new List<(LayoutItem, Rect)>();
        // The chat box is listed only while its HUD preference is on.
        if (Prefs.ChatHud.Value) items.Add((LayoutItem.Chat, ChatBoxPixels));
        bool cards = CrewCardsShown;
        // Card panels get Rect.zero while crew cards are hidden; the size test below drops any
        // rect under one pixel, so panels not drawn can be neither grabbed nor marquee-selected.
        foreach (var (it, r) in new[] { (LayoutItem.Crew, cards ? _crewTopRect : Rect.zero), (LayoutItem.Own, cards ? _ownBlockRect : Rect.zero),
                                        (LayoutItem.Wallet, cards ? _walletRect : Rect.zero), (LayoutItem.Comms, Hud.CommsRectLast) })
            if (r.width >= 1f && r.height >= 1f) items.Add((it, r));
        return items;
    }

    private static string LayoutName(LayoutItem it) => it switch
    {
        LayoutItem.Chat => "Chat box",
        LayoutItem.Crew => "Crew cards",
        LayoutItem.Own => "Your card",
        LayoutItem.Comms => "Comms panel",
        _ => "Wallet",
    };

    private static MelonPreferences_Entry<float> LayoutX(LayoutItem it) => it switch
    {
        LayoutItem.Chat => Prefs.ChatBoxX, LayoutItem.Crew => Prefs.CrewGridX, LayoutItem.Own => Prefs.OwnCardX,
        LayoutItem.Comms => Prefs.CommsX, LayoutItem.Wallet => Prefs.WalletX, _ => null,
    };

    private static MelonPreferences_Entry<float> LayoutY(LayoutItem it) => it switch
    {
        LayoutItem.Chat => Prefs.ChatBoxY, LayoutItem.Crew => Prefs.CrewGridY, LayoutItem.Own => Prefs.OwnCardY,
        LayoutItem.Comms => Prefs.CommsY, LayoutItem.Wallet => Prefs.WalletY, _ => null,
    };

    private static MelonPreferences_Entry<float> LayoutScale(LayoutItem it) => it switch
    {
        LayoutItem.Crew => Prefs.CrewGridScale, LayoutItem.Own => Prefs.OwnCardScale,
        LayoutItem.Comms => Prefs.CommsScale, LayoutItem.Wallet => Prefs.WalletScale, _ => null,
    };

    /// <summary>
    /// Chat has its own test; other panels count as custom when X is set or their scale is more
    /// than 0.005 away from 1, so 1.004 still reads as standard.
    /// </summary>
    private static bool IsCustom(LayoutItem it) => it == LayoutItem.Chat ? ChatBoxCustom
        : LayoutX(it).Value >= 0f || Math.Abs(Prefs.PanelScale(LayoutScale(it)) - 1f) > 0.005f;

    private static void LayoutReset(LayoutItem it)
    {
        // The chat box also stores width and height, all four going back to -1, and it has no
        // scale entry. Nothing is saved here: callers run SaveLayout.
        if (it == LayoutItem.Chat) { Prefs.ChatBoxX.Value = Prefs.ChatBoxY.Value = Prefs.ChatBoxW.Value = Prefs.ChatBoxH.Value = -1f; return; }
        LayoutX(it).Value = -1f;
        LayoutY(it).Value = -1f;
        LayoutScale(it).Value = 1f;
    }

    // Top-left, top-right, bottom-left, bottom-right: _lCorner 1 to 4.
    private static Vector2[] Corners(Rect r) =>
        new[] { new Vector2(r.x, r.y), new Vector2(r.xMax, r.y), new Vector2(r.x, r.yMax), new Vector2(r.xMax, r.yMax) };

    private static bool Grabs(LayoutItem it, Rect r, Vector2 m)
    {
        if (r.Contains(m)) return true;
        foreach (var p in Corners(r))
            if ((p - m).sqrMagnitude <= 256f * _s * _s) return true;
        return false;
    }

    /// <summary>
    /// Normalises the two drag ends so the rect is valid in any direction: from (300,200) to
    /// (100,50) it spans x 100 to 300 and y 50 to 200.
    /// </summary>
    private static Rect MarqueeRect() =>
        Rect.MinMaxRect(Math.Min(_mFrom.x, _mTo.x), Math.Min(_mFrom.y, _mTo.y), Math.Max(_mFrom.x, _mTo.x), Math.Max(_mFrom.y, _mTo.y));

    // The editor's mouse: Done and the Reset buttons, the sliders on the name plates, then a press on
    // a panel or its plate (a corner resizes it) or on empty ground (a selection rectangle). A press on
    // a panel waits to see whether it is a click, which selects it, or the start of a drag.
    private static void LayoutEditInput(Event e)
    {
        var m = e.mousePosition;
        if (e.type == EventType.MouseDown && e.button == 0)
        {
            // Checks run in a fixed priority: Done, Reset all, each Reset button, the text-size
            // slider, the crew-count slider, then the panels. The first match uses the event and
            // returns.
            if (_lDone.Contains(m)) { EndLayoutEdit("Done"); e.Use(); return; }
            if (_lResetAll.Contains(m))
            {
                // Walks every LayoutItem value from Chat through Wallet in declaration order, so
                // one save covers all the resets.
                for (var it = LayoutItem.Chat; it <= LayoutItem.Wallet; it++) LayoutReset(it);
                SaveLayout("HUD layout: all back to the standard spots");
                e.Use();
                return;
            }
            foreach (var kv in _lResetRects)
                if (kv.Value.Contains(m)) { LayoutReset(kv.Key); SaveLayout(LayoutName(kv.Key) + " back to its standard spot"); e.Use(); return; }
            // The slider also applies on the press, so a plain click jumps to the step under the
            // mouse; _sizeDrag keeps later drags and the release on this slider.
            if (_lTextHit.Contains(m)) { _sizeDrag = true; CpSetTextSize(SizeStepAt(_lTextTrack, Prefs.HudScaleSteps.Length, m.x)); e.Use(); return; }
            if (_fauxHit.Contains(m)) { _fauxDrag = true; SetFaux(m.x); e.Use(); return; }
            var items = LayoutItems();
            var hit = LayoutItem.None;
            bool plate = false;
            float best = float.MaxValue;
            foreach (var (it, r) in items)
                if (_lLabelRects.TryGetValue(it, out var p) && p.Contains(m)) { hit = it; _pendingRect = r; plate = true; }
            if (!plate)
                foreach (var (it, r) in items)
                    if (Grabs(it, r, m) && r.width * r.height < best) { best = r.width * r.height; hit = it; _pendingRect = r; }
            if (hit == LayoutItem.None)
            {
                // A press on empty ground clears the selection and starts a marquee at a single
                // point.
                _lSel.Clear();
                _marquee = true;
                _mFrom = _mTo = m;
                e.Use();
                return;
            }
            _lCorner = 0;
            var pts = Corners(_pendingRect);
            // Corners are checked only for body presses, not plate presses; _lCorner is 1 to 4 for
            // a resize or 0 for a move, and when two corners are in reach the later one wins.
            for (int c = 0; c < 4 && !plate; c++)
                if ((pts[c] - m).sqrMagnitude <= 256f * _s * _s) _lCorner = 1 + c;
            // Nothing moves yet: the press stays pending until the mouse travels far enough to
            // count as a drag.
            _pendingToggle = hit;
            _pendingFrom = m;
            _pendingMove = true;
            e.Use();
        }
        else if (e.type == EventType.MouseDrag)
        {
            if (_sizeDrag) CpSetTextSize(SizeStepAt(_lTextTrack, Prefs.HudScaleSteps.Length, m.x));
            else if (_fauxDrag) SetFaux(m.x);
            else if (_marquee)
            {
                _mTo = m;
                var q = MarqueeRect();
                // The selection is rebuilt on every drag event from the panels whose rects overlap
                // the marquee; the tests are strict, so rects that only touch edges are not
                // picked.
                _lSel.Clear();
                foreach (var (it, r) in LayoutItems())
                    if (r.xMin < q.xMax && q.xMin < r.xMax && r.yMin < q.yMax && q.yMin < r.yMax) _lSel.Add(it);
            }
            else
            {
                // 9 is 3 squared, so a move of more than 3 pixels turns the press into a drag. It
                // snapshots the start point, rect and scale, and every later offset is measured
                // from these.
                if (_pendingMove && (m - _pendingFrom).sqrMagnitude > 9f)
                {
                    _pendingMove = false;
                    _lDrag = _pendingToggle;
                    _lFrom = _pendingFrom;
                    _lRectFrom = _pendingRect;
                    _lScaleFrom = Prefs.PanelScale(LayoutScale(_lDrag));
                }
                if (_lDrag == LayoutItem.Chat) DragChat(m - _lFrom, ShiftHeld());
                else if (_lDrag != LayoutItem.None) DragPanel(m - _lFrom, ShiftHeld());
            }
            e.Use();
        }
        else if (e.rawType == EventType.MouseUp && LayoutHeld)
        {
            // rawType still reports a mouse-up that another control has already used, so a held
            // state still ends here.
            LayoutRelease();
            e.Use();
        }
    }

    /// <summary>
    /// True while any press or drag is in progress; LayoutReleaseGuard checks it before polling the
    /// button.
    /// </summary>
    private static bool LayoutHeld => _pendingMove || _lDrag != LayoutItem.None || _marquee || _sizeDrag || _fauxDrag;

    // A press or drag whose mouse-up went elsewhere ends once the button is found up.
    private static void LayoutReleaseGuard()
    {
        if (!LayoutHeld) return;
        bool down;
        // Virtual key 1 is the left mouse button; if polling throws, the button counts as down, so
        // nothing is released on a failed read.
        try { down = Hotkey.IsDown(1); } catch { down = true; }
        if (!down) LayoutRelease();
    }

    // The mouse let go: a click toggles the panel's selection, a finished drag is saved.
    private static void LayoutRelease()
    {
        // A press that never became a drag is a click: Remove returns false when the panel was not
        // selected, and then it is added, so each click flips it.
        if (_pendingMove && !_lSel.Remove(_pendingToggle)) _lSel.Add(_pendingToggle);
        // The chat box saves through SetChatBox; other panels log their fractions to three places
        // and their scale as a percent, e.g. 0.250,0.100 at 125 %.
        if (_lDrag == LayoutItem.Chat) SetChatBox(ChatBoxPixels, true);
        else if (_lDrag != LayoutItem.None)
            SaveLayout($"{LayoutName(_lDrag)} -> {LayoutX(_lDrag).Value:F3},{LayoutY(_lDrag).Value:F3} at {Prefs.PanelScale(LayoutScale(_lDrag)) * 100f:F0} %");
        if (_sizeDrag) SaveLayout("chat text size -> " + Prefs.UserTextSize + " %");
        _lDrag = LayoutItem.None;
        _lCorner = 0;
        // All held states clear together, so the next press starts from nothing.
        _pendingMove = _marquee = _sizeDrag = _fauxDrag = false;
    }

    private static void SaveLayout(string what)
    {
        // A failed save is ignored and the message is still logged.
        try { MelonPreferences.Save(); } catch { }
        MelonLogger.Msg("[panel] " + what);
    }

    // The crewmates' cards, and in the layout editor preview ones up to the chosen crew count.
    private static List<CrewCard> CardsShown()
    {
        // Outside the editor the live list itself is returned, not a copy.
        if (!_layoutEdit) return _cards;
        var all = new List<CrewCard>(_cards);
        // Preview cards are added until the list holds _fauxPlayers - 1, numbered from 0 whatever
        // the real count. With 2 real cards and _fauxPlayers 5, previews 0 and 1 are added at
        // levels 3 and 7; none are added once the real cards reach the count.
        for (int i = 0; all.Count < _fauxPlayers - 1; i++)
            all.Add(new CrewCard { Id = FauxId + i, Name = ChatFeed.PreviewName(i), Level = 3 + 4 * i,
                                   Health = 100f, MaxHealth = 100f, Shield = 50f, MaxShield = 50f });
        return all;
    }

    internal static VoiceHud.Speaker[] WithFauxVoices(VoiceHud.Speaker[] crew)
    {
        var all = new List<VoiceHud.Speaker>(crew);
        // Same padding rule as CardsShown, so preview voices carry the same names as the preview
        // cards.
        for (int i = 0; all.Count < _fauxPlayers - 1; i++) all.Add(new VoiceHud.Speaker(ChatFeed.PreviewName(i), 0f, 0f, 1f));
        return all.ToArray();
    }

    private static bool FauxColour(CrewCard c, out Color colour)
    {
        colour = Color.white;
        // Only cards whose Id starts with the faux prefix can get a preview colour; a null Id or a
        // real card returns false with white.
        return c.Id != null && c.Id.StartsWith(FauxId, StringComparison.Ordinal) && ChatFeed.TryPreviewColour(c.Name, out colour);
    }

    // The names' colours on the game's own crew rows, every two seconds: the mission's teammate bar,
    // else the hangar's crew list.
    private static void ReadGameColours(float now)
    {
        // The next time is set before the try, so a failing read is also retried only after two
        // seconds.
        if (now < _gameColoursAt) return;
        _gameColoursAt = now + 2f;
        try
        {
            var labels = new List<Il2CppTMPro.TMP_Text>();
            // The mission bar is used while _mission is set and the bar exists; otherwise the
            // hangar's crew group, which is searched including inactive children.
            if (_mission && _bar != null)
            {
                var slots = _bar.m_PlayerSlots;
                for (int i = 0, n = slots != null ? slots.Count : 0; i < n; i++) labels.Add(slots[i]?.m_CharacterName);
            }
            else if (_lobby != null && _lobby.m_CrewDisplay != null)
            {
                var list = _lobby.m_CrewDisplay.GetComponentInChildren<GUI_PlayerGroup>(true)?.m_Members;
                for (int i = 0, n = list != null ? list.Count : 0; i < n; i++) labels.Add(list[i]?.m_PlayerName);
            }
            foreach (var t in labels)
            {
                string name = t != null ? (t.text ?? "").Trim() : "";
                // Names are trimmed and empty ones skipped; a repeated name takes the newest
                // colour, and names that leave the rows keep their last colour.
                if (name.Length > 0) _gameColours[name] = t.color;
            }
        }
        catch { }
    }
}
