/*
 * Draws the control panel's rows with Unity's immediate-mode GUI and keeps the crew cards in step
 * with the game's session. Each row function takes a top y, paints itself at the shared scale _s,
 * handles its own clicks, and returns the y where the next row starts. Key capture is shared
 * state: a key box sets _cpListening and _cpListenFor, and CpListenTick, run on the talk-key row's
 * Repaint, takes the first new key. CrewCardsTick runs at most ten times a second: it reads the
 * session and the lobby HUD, rebuilds _cards, and hides or restores the game's own standing pads.
 * The logging helpers write a line only when its text changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Il2CppKeepsake;
using Il2CppKeepsake.Framework.Networking.Data;
using MelonLoader;
using UnityEngine;

namespace V2T;

internal static partial class BrowserUi
{
    // ---------- the always-open Control Panel ----------

    private static void DrawCpButton(Rect list, Event e)
    {
        // If the panel is switched off or does not fit, a plain edge button is drawn and the
        // method returns, so the preference toggle further down is not reached.
        var r = CpButtonRect(list);
        if (_cpOff || !_cpFits)
        {
            EdgeButton(r, "Control Panel", false, e, true);
            return;
        }
        bool on = CpBeside;
        bool hover = r.Contains(e.mousePosition);
        // The dark base goes down first, so the translucent green fill (0.2, or 0.3 on hover) sits
        // on an opaque backdrop.
        Round(r, new Color(0.02f, 0.03f, 0.035f), 1f, 9f);
        if (on)
        {
            Round(r, Green, hover ? 0.3f : 0.2f, 9f);
            RoundLine2(r, Green, 1f, 9f);
        }
        else
        {
            Round(r, ToggleOff, 1f, 9f);
            RoundLine(r, hover ? Muted : ToggleOffLine, 1f, 9f);
        }
        Text(r, "Control Panel", Body, on ? Green : hover ? Muted : Grey, 1f, true, TextAnchor.MiddleCenter);
        // An invisible button over the painted rect catches the click, so the looks do not depend
        // on any button style.
        if (!GUI.Button(r, GUIContent.none, _invisible)) return;
        bool shown = !Prefs.BrowserControlPanel.Value;
        Prefs.BrowserControlPanel.Value = shown;
        // A failed save is swallowed, so a write error does not break drawing; the new value still
        // holds for this run.
        try { MelonPreferences.Save(); } catch { }
        // Hiding the panel also closes the language list and stops any key capture, so neither is
        // left running without its panel.
        if (!shown) { _cpLangOpen = false; _cpListening = false; }
        MelonLogger.Msg("[browser] Control Panel beside the list -> " + (shown ? "shown" : "hidden"));
    }

    // the panel shrinks to the room it has, logged the first time
    private static void CpFitScale(float room, bool beside)
    {
        // The fit scales _s down so the rows end up about one pixel under the room. Example: need
        // 800, room 600 gives _s times 599/800, logged as 75 %. A room of zero or less is skipped,
        // which keeps the scale from becoming zero or negative.
        float need = CpHeight(beside);
        if (need > room && room > 0f)
        {
            float was = _s;
            _s *= (room - 1f) / need;
            if (!_cpFitLogged)
            {
                // The flag is never cleared here, so the shrink message appears once per run even
                // if the fit happens on every frame.
                _cpFitLogged = true;
                MelonLogger.Msg($"[panel] rows need {need:F0} px, {room:F0} free: drawn at {_s / was:P0}");
            }
        }
    }

    private static float CpHeight(bool beside = false)
    {
        // These constants must match the row builders: CpToggle 40, CpBalance and CpSegments 72,
        // CpGroup 22, CpDevices 76, and the 3 px gap each row returns.
        const float row = 40f, tall = 72f, gap = 3f, group = 22f, devices = 76f;
        // The 48 extra pixels are left out when the panel sits beside the list.
        float h = 14f + (beside ? 0f : 48f);
        // Worked total, not beside, CrewCards on: 62 + 552 + 237 + 151 + 11 = 1013 before scaling.
        // With CrewCards off, a tall row and a gap are added, giving 1088.
        h += group + devices + row * 7f + tall * 2f + gap * 10f;
        h += group + row * 5f + gap * 5f;
        if (!Prefs.CrewCards.Value) h += tall + gap;
        h += group + row * 3f + gap * 3f;
        h += 11f;
        return Mathf.Round(h * _s);
    }

    // a group's title, spaced out a letter at a time. Returns where the group's rows start.
    private static float CpGroup(float x, float y, string title)
    {
        float spacing = 2f * _s;
        float cx = x + 2f * _s;
        // Each letter is drawn on its own and the x advances by its measured width plus 2*_s,
        // which spreads the title out.
        foreach (char ch in title)
        {
            var letter = ch.ToString();
            TextAt(cx, y + 12f * _s, letter, CpTiny, Green, 0.75f, true);
            cx += Width(letter, CpTiny, true) + spacing;
        }
        return y + 22f * _s;
    }

    // one switch, a name with a note underneath and a switch. Returns where the row ends.
    private static float CpToggle(float x, float y, float w, string name, string sub, bool on, Event e, Action<bool> set)
    {
        var row = new Rect(x, y, w, Mathf.Round(40f * _s));
        bool hover = row.Contains(e.mousePosition);
        // Tint strength: on and hovered 0.1, on 0.06, hovered only 0.04, otherwise no fill at all.
        if (on || hover) Round(row, Green, on ? (hover ? 0.1f : 0.06f) : 0.04f, 7f);
        float tx = row.x + 10f * _s;
        TextAt(tx, row.y + 13f * _s, name, Small, on ? Ink : Grey, 1f, true);
        // The note is fitted to the row width minus 70*_s, which leaves room for the switch on the
        // right.
        TextAt(tx, row.y + 29f * _s, Fit(sub, CpTiny, false, w - 70f * _s), CpTiny, CpSub, 1f, false);
        float sw = Mathf.Round(36f * _s);
        float sh = Mathf.Round(20f * _s);
        float puck = Mathf.Round(14f * _s);
        // The track is right-aligned 10*_s in from the row edge and centred on the row vertically.
        var track = new Rect(Mathf.Round(row.xMax - 10f * _s - sw), Mathf.Round(row.center.y - sh / 2f), sw, sh);
        Round(track, on ? Green : ToggleOff, on ? 0.25f : 1f, 10f);
        RoundLine(track, on ? Green : ToggleOffLine, 1f, 10f);
        // The puck sits 3*_s inside the right end when on and inside the left end when off.
        Round(new Rect(Mathf.Round(on ? track.xMax - 3f * _s - puck : track.x + 3f * _s),
            Mathf.Round(track.center.y - puck / 2f), puck, puck), on ? Green : Grey, 1f, 7f);
        // The setter receives the flipped value; storing it is the caller's job. The returned y
        // includes the 3*_s gap that CpHeight counts.
        if (GUI.Button(row, GUIContent.none, _invisible)) set(!on);
        return row.yMax + 3f * _s;
    }

    // switching hearing or talking on while live voice is off turns live voice on, with the other
    // half off, so only the one that was asked for starts
    private static void CpVoiceSwitch(bool on, bool hear)
    {
        // Example: hear=true, on=true, live voice off. Talking is set off, live voice is switched
        // on, then hearing is set on. Turning a half off never touches LiveVoice.
        if (on && !VoiceModule.LiveVoice)
        {
            if (hear) TalkMode.SetTalk(false);
            else TalkMode.SetHear(false);
            VoiceModule.LiveVoice = true;
        }
        if (hear) { TalkMode.SetHear(on); return; }
        TalkMode.SetTalk(on);
    }

    // the game / voice balance, a slider from the middle, a double click sets it back to the middle
    private static float CpBalance(float x, float y, float w, Event e)
    {
        var row = new Rect(x, y, w, Mathf.Round(72f * _s));
        Round(row, Green, 0.06f, 7f);
        float tx = row.x + 10f * _s;
        float bal = GameVoiceBalance.Value;
        TextAt(tx, row.y + 13f * _s, "Game and voice balance", Small, Ink, 1f, true);
        int game = Mathf.RoundToInt(GameVoiceBalance.GameFactor * 100f);
        int voice = Mathf.RoundToInt(GameVoiceBalance.VoiceFactor * 100f);
        // Within 0.001 of the middle the balance counts as centred and the note drops the
        // percentages.
        string sub = Math.Abs(bal) < 0.001f ? "Both at your own levels" : $"Game {game} %    Voices {voice} %";
        TextAt(tx, row.y + 28f * _s, sub, CpTiny, CpSub, 1f, false);
        float ly = row.y + 52f * _s;
        // Both labels get the width of the wider word, so the bar sits symmetrically between Game
        // and Voice.
        float label = Mathf.Round(Math.Max(Width("Game", CpTiny, true), Width("Voice", CpTiny, true)) + 8f * _s);
        TextAt(tx, ly, "Game", CpTiny, GameBlue, 1f, true);
        TextAt(row.xMax - 10f * _s - label + 8f * _s, ly, "Voice", CpTiny, Green, 1f, true);
        var bar = new Rect(Mathf.Round(tx + label), Mathf.Round(ly - 4f * _s),
            Mathf.Round(row.xMax - 10f * _s - label - (tx + label)), Mathf.Round(8f * _s));
        Round(bar, ToggleOff, 1f, 4f);
        RoundLine(bar, ToggleOffLine, 1f, 4f);
        float mid = bar.center.x;
        // The balance maps onto the bar's half-width. Example: bal 0.5 on a 200 px bar puts the
        // knob 50 px right of the middle.
        float at = mid + bal * bar.width / 2f;
        // The coloured fill runs from the middle to the knob only when they are at least 1 px
        // apart. It is green on the voice side and blue on the game side.
        if (Math.Abs(at - mid) >= 1f)
            Round(new Rect(Mathf.Round(Math.Min(mid, at)), bar.y, Mathf.Round(Math.Abs(at - mid)), bar.height),
                bal > 0f ? Green : GameBlue, 0.85f, 4f);
        // The centre tick is at least 1 px wide, even at small scales.
        Fill(new Rect(Mathf.Round(mid - _s), bar.y - Mathf.Round(4f * _s), Math.Max(1f, Mathf.Round(2f * _s)),
            bar.height + Mathf.Round(8f * _s)), Ink, 0.5f);
        float knob = Mathf.Round(16f * _s);
        var puck = new Rect(Mathf.Round(at - knob / 2f), Mathf.Round(bar.center.y - knob / 2f), knob, knob);
        // The hit zone reaches half a knob past each end and 10*_s above and below, so the knob
        // can still be grabbed at either extreme.
        var hit = new Rect(bar.x - knob / 2f, bar.y - 10f * _s, bar.width + knob, bar.height + 20f * _s);
        bool hot = hit.Contains(e.mousePosition) || _balDrag;
        Round(puck, Ink, 1f, 8f);
        RoundLine2(puck, bal > 0.001f ? Green : bal < -0.001f ? GameBlue : Grey, hot ? 1f : 0.7f, 8f);
        // A left press in the zone starts a drag. A double click resets to the middle; otherwise
        // the value is the pointer offset over the half-width, e.g. 50 px right on a 200 px bar
        // gives 0.5.
        if (e.type == EventType.MouseDown && e.button == 0 && hit.Contains(e.mousePosition))
        {
            _balDrag = true;
            CpSetBalance(e.clickCount >= 2 ? 0f : (e.mousePosition.x - mid) / (bar.width / 2f));
            e.Use();
        }
        else if (_balDrag && e.type == EventType.MouseDrag)
        {
            // Once _balDrag is set, drags are followed even outside the hit zone.
            CpSetBalance((e.mousePosition.x - mid) / (bar.width / 2f));
            e.Use();
        }
        else if (_balDrag && e.rawType == EventType.MouseUp)
        {
            // rawType is the unfiltered event type, so the release is caught even where the
            // filtered type would hide it. Saving happens here once, not on every drag step.
            _balDrag = false;
            try { MelonPreferences.Save(); } catch { }
            MelonLogger.Msg($"[panel] game / voice balance -> {GameVoiceBalance.Value:0.00} (game {Mathf.RoundToInt(GameVoiceBalance.GameFactor * 100f)} %, voices {Mathf.RoundToInt(GameVoiceBalance.VoiceFactor * 100f)} %)");
            e.Use();
        }
        return row.yMax + 3f * _s;
    }

    // near the middle snaps to the middle, kept to hundredths
    private static void CpSetBalance(float v)
    {
        // The method does nothing when the balance preference does not exist.
        if (Prefs.GameVoiceBalance == null) return;
        v = Mathf.Clamp(v, -1f, 1f);
        // Values within 0.06 of the middle snap to zero. Example: 0.04 becomes 0, while 0.537 is
        // stored as 0.54.
        if (Math.Abs(v) < 0.06f) v = 0f;
        Prefs.GameVoiceBalance.Value = Mathf.Round(v * 100f) / 100f;
    }

    // a row of options, one chosen. Returns where the row ends
    private static float CpSegments(float x, float y, float w, string name, string sub, string[] options, int chosen, Event e, Action<int> set)
    {
        var row = new Rect(x, y, w, Mathf.Round(72f * _s));
        Round(row, Green, 0.06f, 7f);
        float tx = row.x + 10f * _s;
        TextAt(tx, row.y + 13f * _s, name, Small, Ink, 1f, true);
        TextAt(tx, row.y + 28f * _s, Fit(sub, CpTiny, false, w - 20f * _s), CpTiny, CpSub, 1f, false);
        var strip = new Rect(Mathf.Round(row.x + 8f * _s), Mathf.Round(row.y + 38f * _s),
            Mathf.Round(w - 16f * _s), Mathf.Round(28f * _s));
        Round(strip, ToggleOff, 1f, 7f);
        RoundLine(strip, ToggleOffLine, 1f, 7f);
        float pad = Mathf.Round(2f * _s);
        float gap = 3f * _s;
        // Segment width is the strip width minus both pads and the gaps, split evenly. Example: a
        // 300 px strip with 3 options gives (300 - 4 - 6) / 3 ≈ 96.7 px at scale 1.
        float each = (strip.width - pad * 2f - gap * (options.Length - 1)) / options.Length;
        for (int i = 0; i < options.Length; i++)
        {
            var seg = new Rect(Mathf.Round(strip.x + pad + i * (each + gap)), strip.y + pad, Mathf.Round(each), strip.height - pad * 2f);
            bool picked = i == chosen;
            bool hover = !picked && seg.Contains(e.mousePosition);
            if (picked)
            {
                Round(seg, Green, 0.2f, 6f);
                RoundLine2(seg, Green, 1f, 6f);
            }
            else if (hover) Round(seg, Green, 0.07f, 6f);
            Text(new Rect(seg.x, seg.y - 0.5f * _s, seg.width, seg.height), Fit(options[i], CpTiny, true, seg.width - 4f * _s),
                CpTiny, picked ? Green : hover ? Muted : Grey, 1f, true, TextAnchor.MiddleCenter);
            // The chosen segment gets no button, so set is only called for a different index.
            if (!picked && GUI.Button(seg, GUIContent.none, _invisible)) set(i);
        }
        return row.yMax + 3f * _s;
    }

    /// <summary>
    /// Lets code outside this class see that a key capture is in progress.
    /// </summary>
    internal static bool ListeningForKey => _cpListening;

    private static float CpTalkKey(float x, float y, float w, Event e)
    {
        // Capture advances only through this row's Repaint, and it serves both key rows.
        // _cpListenFor is 0 for the talk key and 1 for the speech-to-text key.
        if (_cpListening && e.type == EventType.Repaint) CpListenTick();
        bool listening = _cpListening && _cpListenFor == 0;
        var row = new Rect(x, y, w, Mathf.Round(40f * _s));
        Round(row, Green, 0.06f, 7f);
        float tx = row.x + 10f * _s;
        TextAt(tx, row.y + 13f * _s, "Talk key", Small, Ink, 1f, true);
        TextAt(tx, row.y + 29f * _s, listening ? "Press a key or a mouse side button" : "Hold it to talk",
            CpTiny, listening ? Green : CpSub, listening ? 0.9f : 1f, false);
        string label = listening ? "Press a key..." : CpKeyLabel(Prefs.PushToTalkKey?.Value);
        // Clicking the box while this row is listening cancels the capture; otherwise it starts
        // listening for the talk key.
        if (CpKeyBox(row, label, listening, e))
        {
            if (listening) _cpListening = false;
            else CpStartListening(0);
        }
        return row.yMax + 3f * _s;
    }

    private static float CpTextToggleKey(float x, float y, float w, Event e)
    {
        bool listening = _cpListening && _cpListenFor == 1;
        var row = new Rect(x, y, w, Mathf.Round(40f * _s));
        Round(row, Green, 0.06f, 7f);
        float tx = row.x + 10f * _s;
        TextAt(tx, row.y + 13f * _s, "Speech to text toggle key", Small, Ink, 1f, true);
        TextAt(tx, row.y + 29f * _s, listening ? "Press a key or a mouse side button" : "Press it: speech to text on / off",
            CpTiny, listening ? Green : CpSub, listening ? 0.9f : 1f, false);
        string label = listening ? "Press a key..." : CpKeyLabel(Prefs.TextToggleKey?.Value);
        if (CpKeyBox(row, label, listening, e))
        {
            if (listening) _cpListening = false;
            else CpStartListening(1);
        }
        return row.yMax + 3f * _s;
    }

    // one of the control panel's own key boxes, at the right of its row. True when clicked
    private static bool CpKeyBox(Rect r, string label, bool listening, Event e)
    {
        // The box is the label width plus 24*_s, but never narrower than 70*_s.
        float bw = Mathf.Round(Math.Max(Width(label, Small, true) + 24f * _s, 70f * _s));
        float bh = Mathf.Round(24f * _s);
        var box = new Rect(Mathf.Round(r.xMax - 10f * _s - bw), Mathf.Round(r.center.y - bh / 2f), bw, bh);
        bool hover = box.Contains(e.mousePosition);
        Round(box, listening ? Green : ToggleOff, listening ? 0.2f : 1f, 7f);
        if (listening) RoundLine2(box, Green, 1f, 7f);
        else RoundLine(box, Green, hover ? 1f : 0.6f, 7f);
        Text(box, label, Small, Green, 1f, true, TextAnchor.MiddleCenter);
        return GUI.Button(box, GUIContent.none, _invisible);
    }

    // a key as the settings write it, shown readable: the printed letter, a digit without its D,
    // else the name with spaces between its words
    private static string CpKeyLabel(string configName)
    {
        // A null setting is treated as an empty name.
        string name = (configName ?? "").Trim();
        int vk = Hotkey.Resolve(name);
        string printed = vk > 0 ? Hotkey.Printed(vk) : "";
        // If the key resolves to a single printed character, that character is shown in upper
        // case.
        if (printed.Length == 1 && !char.IsWhiteSpace(printed[0])) return printed.ToUpperInvariant();
        // A two-character name such as "D5" shows as "5".
        if (name.Length == 2 && name[0] == 'D' && char.IsDigit(name[1])) return name.Substring(1);
        var sb = new StringBuilder();
        // Names starting with 0x are copied without added spaces.
        bool hex = name.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        for (int i = 0; i < name.Length; i++)
        {
            char ch = name[i];
            // A space goes before an upper-case letter that follows a lower-case one, and before a
            // digit that follows a letter. Example: "LeftShift" becomes "Left Shift". The digit
            // rule is skipped when the name starts with F, so "F12" stays whole.
            if (i > 0 && !hex &&
                (char.IsUpper(ch) && char.IsLower(name[i - 1]) ||
                 char.IsDigit(ch) && char.IsLetter(name[i - 1]) && name[0] != 'F'))
                sb.Append(' ');
            sb.Append(ch);
        }
        // An empty name shows as "?".
        return sb.Length > 0 ? sb.ToString() : "?";
    }

    // keys already held when listening starts are not taken until they are let go
    private static void CpStartListening(int which)
    {
        _cpListenFor = which;
        _cpListening = true;
        // Capture closes the language list and drops search focus.
        _cpLangOpen = false;
        _searchFocus = false;
        _cpListenAt = Time.unscaledTime;
        // Every key code from 1 to 254 that is down now is remembered, so keys already held, such
        // as the one used to click here, do not count as the answer.
        _cpHeldAtStart.Clear();
        for (int vk = 1; vk < 255; vk++)
            if (Hotkey.IsDown(vk)) _cpHeldAtStart.Add(vk);
        MelonLogger.Msg("[panel] " + (which == 1 ? "speech-to-text" : "talk") + " key: listening for a key");
    }

    // gives up after 10 s or when the game loses focus; Escape cancels
    private static void CpListenTick()
    {
        // Time is unscaled, so a paused game does not stretch the 10 s limit.
        if (Time.unscaledTime - _cpListenAt > 10f || !Hotkey.GameHasFocus())
        {
            _cpListening = false;
            return;
        }
        for (int vk = 1; vk < 255; vk++)
        {
            // A released key leaves the held set, so pressing it again later counts as a new
            // press.
            if (!Hotkey.IsDown(vk)) { _cpHeldAtStart.Remove(vk); continue; }
            // The first newly pressed key that is not excluded ends the capture, and only one key
            // is handled per tick.
            if (_cpHeldAtStart.Contains(vk) || !CpCapturable(vk)) continue;
            _cpListening = false;
            string what = _cpListenFor == 1 ? "speech-to-text" : "talk";
            // Code 27 cancels the capture without changing the setting, as the comment above
            // states.
            if (vk == 27)
            {
                MelonLogger.Msg("[panel] " + what + " key: cancelled");
                return;
            }
            string keyName = Hotkey.NameFor(vk);
            // The key only counts as set when it has a name, the mod instance exists, and the
            // setter reports success; otherwise a warning logs the code in hex.
            bool set = keyName != null && V2TMod.Instance != null &&
                (_cpListenFor == 1 ? V2TMod.Instance.SetTextToggleKey(keyName) : V2TMod.Instance.SetTalkKey(keyName));
            if (!set) MelonLogger.Warning($"[panel] {what} key: vk 0x{vk:X2} could not be used");
            return;
        }
    }

    // not the left / right mouse buttons, Enter, Shift, Ctrl, Alt, the Windows keys or the menu key
    private static bool CpCapturable(int vk) =>
        vk != 1 && vk != 2 && vk != 13 && vk != 16 && vk != 17 && vk != 18 && vk != 91 && vk != 92 && vk != 93;

    private static float CpLanguage(float x, float y, float w, Event e)
    {
        var row = new Rect(x, y, w, Mathf.Round(40f * _s));
        Round(row, Green, 0.06f, 7f);
        float tx = row.x + 10f * _s;
        TextAt(tx, row.y + 13f * _s, "Language you speak", Small, Ink, 1f, true);
        TextAt(tx, row.y + 29f * _s, Languages.Count + " languages", CpTiny, CpSub, 1f, false);
        string current = Languages.DisplayName(Languages.Current);
        float dw = Mathf.Round(Width(current, Small, true) + 34f * _s);
        float dh = Mathf.Round(24f * _s);
        var drop = new Rect(Mathf.Round(row.xMax - 10f * _s - dw), Mathf.Round(row.center.y - dh / 2f), dw, dh);
        // The drop box rect is kept so DrawLanguageList can line the open list up with it.
        _cpDropRect = drop;
        bool hot = drop.Contains(e.mousePosition) || _cpLangOpen;
        Round(drop, ToggleOff, 1f, 7f);
        RoundLine(drop, Green, hot ? 1f : 0.6f, 7f);
        TextAt(drop.x + 10f * _s, drop.center.y - 0.6f * _s, current, Small, Green, 1f, true);
        float tri = Mathf.Round(9f * _s);
        Icon(new Rect(drop.xMax - 8f * _s - tri, Mathf.Round(drop.center.y - tri / 2f), tri, tri), TriDown, Green, 1f);
        // The drop box only gets a button when there is a choice, and a click toggles the list
        // open or shut.
        if (Languages.HasChoice && GUI.Button(drop, GUIContent.none, _invisible)) _cpLangOpen = !_cpLangOpen;
        return row.yMax + 3f * _s;
    }

    // the open language list, three columns to the left of the panel, level with the drop box
    private static void DrawLanguageList(Rect panel, Event e)
    {
        string[] all = Languages.All;
        // With no languages to show, the list closes instead of drawing an empty box.
        if (all == null || all.Length == 0)
        {
            _cpLangOpen = false;
            return;
        }
        const int cols = 3;
        // The row count is rounded up. Example: 10 languages in 3 columns gives 4 rows.
        int rows = (all.Length + cols - 1) / cols;
        float cw = Mathf.Round(118f * _s);
        float rh = Mathf.Round(22f * _s);
        float pad = Mathf.Round(10f * _s);
        float lw = cw * cols + pad * 2f;
        float lh = rh * rows + pad * 2f;
        // The list is centred on the drop box, then clamped to stay 8*_s inside the top and bottom
        // of the screen.
        float top = Mathf.Clamp(_cpDropRect.center.y - lh / 2f, 8f * _s, Screen.height - lh - 8f * _s);
        // The list is placed to the left of the panel with a 10*_s gap.
        _cpLangRect = new Rect(Mathf.Round(panel.x - 10f * _s - lw), Mathf.Round(top), lw, lh);
        Round(_cpLangRect, Color.black, 0.94f, 10f);
        RoundLine(_cpLangRect, Green, 0.45f, 10f);
        for (int i = 0; i < all.Length; i++)
        {
            // Item i goes to column i % 3 and row i / 3. Example: i = 7 lands in column 1, row 2.
            var cell = new Rect(_cpLangRect.x + pad + i % cols * cw, _cpLangRect.y + pad + i / cols * rh, cw - 4f * _s, rh - 2f * _s);
            // The current language is matched without regard to case.
            bool picked = string.Equals(all[i], Languages.Current, StringComparison.OrdinalIgnoreCase);
            bool hover = cell.Contains(e.mousePosition);
            if (picked) Round(cell, Green, 0.2f, 5f);
            else if (hover) Round(cell, Green, 0.08f, 5f);
            TextAt(cell.x + 8f * _s, cell.center.y - 0.6f * _s, Languages.DisplayName(all[i]), Small, picked ? Green : Ink, 1f, picked);
            if (GUI.Button(cell, GUIContent.none, _invisible))
            {
                // Picking a language hands it to the mod and closes the list.
                V2TMod.Instance?.SelectLanguage(all[i]);
                _cpLangOpen = false;
            }
        }
    }

    // where the microphone and speakers are, beside Mic and Speakers
    private static float CpDevices(float x, float y, float w)
    {
        var box = new Rect(x, y, w, Mathf.Round(76f * _s));
        Round(box, ToggleOff, 1f, 7f);
        RoundLine(box, ToggleOffLine, 1f, 7f);
        float left = box.x + 10f * _s;
        float right = box.xMax - 10f * _s;
        TextAt(left, box.y + 13f * _s, "Audio devices", CpTiny, Green, 0.9f, true);
        // The device names start after the longer of the two labels plus 12*_s, so both lines
        // align.
        float col = Math.Max(Width("Microphone", CpTiny, true), Width("Speakers", CpTiny, true)) + 12f * _s;
        CpDeviceLine(left, box.y + 35f * _s, col, right, "Microphone", V2TMod.Instance?.MicName);
        CpDeviceLine(left, box.y + 57f * _s, col, right, "Speakers", VoicePlayback.OutputName);
        return box.yMax + 3f * _s;
    }

    private static void CpDeviceLine(float x, float cy, float col, float right, string label, string device)
    {
        TextAt(x, cy, label, CpTiny, Grey, 1f, true);
        // A missing or blank device name shows as "not open yet".
        string shown = string.IsNullOrWhiteSpace(device) ? "not open yet" : device.Trim();
        TextAt(x + col, cy, Fit(shown, CpTiny, false, right - x - col), CpTiny, Ink, 0.9f, false);
    }

    // saved switches, only when the value changes
    private static void CpSave(MelonPreferences_Entry<bool> entry, bool value, string what)
    {
        // A missing entry or an unchanged value returns early, so calling this every frame neither
        // saves nor logs.
        if (entry == null || entry.Value == value) return;
        entry.Value = value;
        try { MelonPreferences.Save(); } catch { }
        MelonLogger.Msg("[panel] " + what + " -> " + (value ? "on" : "off"));
    }

    private static void CpSetSpot(int i)
    {
        // The index is clamped to 0–2, cast to a spot, and stored as the enum's name. The current
        // spot is checked through Prefs.Panel.
        var spot = (Prefs.PanelSpot)Mathf.Clamp(i, 0, 2);
        if (Prefs.HudPosition == null || Prefs.Panel == spot) return;
        Prefs.HudPosition.Value = spot.ToString();
        try { MelonPreferences.Save(); } catch { }
        MelonLogger.Msg("[panel] comms panel -> " + spot);
    }

    // ---------- the crew, where the game's own standing pads sit ----------

    internal static bool CrewCardsShown =>
        _cardsWanted && CardsMode && Prefs.ShowHud.Value;

    /// <summary>
    /// Card mode is on when the CrewCards preference is set, or while EscOpen is true and the
    /// layout is not being edited.
    /// </summary>
    private static bool CardsMode => Prefs.CrewCards.Value || EscOpen && !_layoutEdit;

    internal static void CrewCardsTick()
    {
        var now = Time.unscaledTime;
        // The next run is scheduled 0.1 s ahead on unscaled time, so the work runs at most ten
        // times a second.
        if (now < _cardsTickAt) return;
        _cardsTickAt = now + 0.1f;
        try
        {
            var data = ChatBridge.SessionData();
            var members = ChatBridge.SessionMembers();
            var inSession = data != null && members is { Count: > 0 };
            // Outside a session, the per-name tracking is cleared so the next session starts
            // fresh.
            if (!inSession)
            {
                _firstSeen.Clear();
                _readyWas.Clear();
                _readyAt.Clear();
                _noV2tAt.Clear();
                _phases.Clear();
            }
            // The seat and the game HUD are read even outside a session, with the session flag
            // passed along.
            ReadSeat(inSession);
            ReadGameHud(inSession);
            // Any early return still goes through the finally block, so HangarMeTick runs on every
            // tick that gets past the throttle.
            if (!inSession || !CardsMode || !Prefs.ShowHud.Value)
            {
                _cardsWanted = false;
                RestoreGameCrew();
                return;
            }
            // The mission pass runs first, and the lobby pass is tried only if that left
            // _cardsWanted false.
            MissionPass(now, data!, members!);
            if (!_cardsWanted) LobbyPass(now, data!, members!);
            if (_cardsWanted) ReadGameColours(now);
            // first seen is the name entering this list
            foreach (var c in _cards)
                if (!_firstSeen.ContainsKey(c.Name)) _firstSeen[c.Name] = now;
            if (!_cardsWanted) { RestoreGameCrew(); return; }
            // the game's standing pads are hidden only while the cards were drawn in the last half
            // second, or while the game's own HUD is hidden
            if (now - _cardsDrawnAt < 0.5f || GameHudHidden) HideGameCrew(_standInA, _standInB);
            else RestoreGameCrew();
        }
        catch (Exception ex)
        {
            // The warning is given once, but every failing tick still drops the cards and restores
            // the game's crew.
            if (!_cardsWarned) { _cardsWarned = true;
                MelonLogger.Warning("[cards] reading the crew failed: " + ex.Message); }
            _cardsWanted = false;
            RestoreGameCrew();
        }
        finally { try { HangarMeTick(now); } catch { } }  // the player's own, even when no cards show
    }

    // the lobby's own scene
    private static void LobbyPass(float now, NetworkSessionData data,
        List<(string id, string name)> members)
    {
        // The lobby path clears the mission and own-card flags before reading anything.
        _mission = false;
        _ownWanted = false;
        _meKnown = false;
        // While no lobby handler is cached, a scene search that includes inactive objects runs at
        // most every 5 s, and the first result is kept.
        if (_lobby == null && now >= _lobbySearchAt)
        {
            _lobbySearchAt = now + 5f;
            var all = UnityEngine.Object.FindObjectsByType<GUI_LobbyHandler>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            _lobby = all != null && all.Length > 0 ? all[0] : null;
            LogSearch("lobby HUD", all?.Length ?? 0, _lobby != null && _lobby.gameObject.activeInHierarchy);
        }
        var lobby = _lobby;
        if (lobby == null) { _cardsWanted = false; return; }
        var display = lobby.m_CrewDisplay;
        var invite = lobby.m_InvitePrompt;
        var crew = display != null && display.activeInHierarchy;
        var inv = invite != null && invite.activeInHierarchy;
        // Cards are wanted when either the crew display or the invite prompt is showing.
        _cardsWanted = crew || inv;
        _inviteWanted = inv;
        if (!_cardsWanted) return;
        // These two objects are what HideGameCrew hides and RestoreGameCrew brings back.
        _standInA = display; _standInB = invite;
        ReadCrew(data, members, display!);
        AnchorCards(lobby!, display!, invite!, crew, inv);
        ReadHangarMe(lobby!, now);
    }

    // the crew as a card each, in the session's order, the local player left out
    private static void ReadCrew(NetworkSessionData data,
        List<(string id, string name)> members, GameObject crewGo)
    {
        _cards.Clear();
        // The local player is matched by id when the local key is known, and otherwise by display
        // name.
        string own = VoicePeers.LocalKey;
        string ownName = VoiceNames.MyDisplayName(own);
        string host = null;
        // Reading the host id is guarded, so any failure along the chain just leaves no host.
        try { host = data.m_SessionOwnerOnlineUser?.Value?.Id; } catch { }
        var ready = ReadyMarks(crewGo);
        foreach (var m in members)
        {
            string id = m.id, name = (m.name ?? "").Trim();
            if (name.Length == 0) name = "?";
            bool isReady = ready.TryGetValue(name, out var yes) && yes;
            // Ready changes are noted for every member, including the local player.
            NoteReady(name, isReady);
            bool you = own != null ? string.Equals(id, own, StringComparison.OrdinalIgnoreCase)
                                   : string.Equals(name, ownName, StringComparison.OrdinalIgnoreCase);
            PlayerLevels.TryGet(name, out int level);
            bool hasMark = ready.TryGetValue(name, out bool markReady);
            var card = new CrewCard
            {
                Id = id, Name = name, Level = level, You = you,
                Host = host != null && string.Equals(id, host, StringComparison.OrdinalIgnoreCase),
                HasReady = hasMark, Ready = markReady
            };
            // The local player gets no card; their ready mark goes to _meHasReady and _meReady
            // instead.
            if (you) { _meHasReady = hasMark; _meReady = markReady; } else _cards.Add(card);
        }
        // The crew line is rebuilt on every tick, but LogCrew writes it only when the text differs
        // from last time.
        var who = new StringBuilder("hangar: ");
        foreach (var c in _cards) who.Append(c.Name).Append(" lv").Append(c.Level)
            .Append(c.You ? " you" : "").Append(c.Host ? " host" : "")
            .Append(c.HasReady ? (c.Ready ? " ready" : " not-ready") : "").Append("; ");
        LogCrew(who.ToString() + (_inviteWanted ? "(Invite shown)" : ""));
    }

    // whether each name was ready last time, and when it went ready
    private static readonly Dictionary<string, bool> _readyWas = new();
    private static readonly Dictionary<string, float> _readyAt = new();

    private static void NoteReady(string name, bool ready)
    {
        // prior records whether this name has been seen before.
        bool prior = _readyWas.TryGetValue(name, out bool was);
        // Example: a name first seen already ready gets -100, so ReadyAge reports it as long ago
        // rather than just now.
        if (ready && !was) _readyAt[name] = prior ? Time.unscaledTime : -100f;   // already ready when first seen: long ago
        // Going not-ready drops the time, so the next ready starts a fresh age.
        if (!ready) _readyAt.Remove(name);
        _readyWas[name] = ready;
    }

    /// <summary>
    /// A name with no ready time reports an age of 100 s, the same as long ago.
    /// </summary>
    private static float ReadyAge(CrewCard c) => _readyAt.TryGetValue(c.Name, out var t) ? Time.unscaledTime - t : 100f;

    // ---------- logging the game's own crew attempts ----------

    // what the searches find, logged once each time it changes
    private static void LogSearch(string what, int count, bool active, string more = null)
    {
        // The line depends only on the count, whether it is showing, and the extra text, so a
        // repeat search that finds the same thing logs nothing.
        var line = (count == 0 ? "none in the scene" : $"{count} found, {(active ? "showing" : "switched off right now")}") +
            (more == null ? "" : " - " + more);
        // Each search name keeps its own last line, so different searches never mute each other.
        if (_searchLogged.TryGetValue(what, out var prev) && prev == line) return;
        _searchLogged[what] = line;
        MelonLogger.Msg("[cards] the game's " + what + ": " + line);
    }

    // the crew as read, one log line when that line changes
    private static void LogCrew(string line)
    {
        // Only one crew line is kept, so the log shows each change once.
        if (line == _cardsLogged) return;
        _cardsLogged = line;
        MelonLogger.Msg("[cards] crew " + line);
    }
}
