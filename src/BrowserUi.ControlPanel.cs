using System;
using UnityEngine;
using MelonLoader;
namespace V2T;
using static V2TMod;

/// <summary>The V2T Control Panel: a card beside the Esc menu, on the right, and beside the lobby list.</summary>
internal static partial class BrowserUi
{
    /// <summary>Compact type for the panel's small print: 11 px at 1080.</summary>
    private static int CpTiny => Mathf.RoundToInt(11 * _s);

    // The panel is one drawing for two layouts: the standalone column beside the Esc menu, and the same
    // card beside the lobby list.

    private static void DrawControlPanel()
    {
        // Set after three drawing failures in a row; from then on the panel stays off for the rest
        // of the session.
        if (_cpOff) return;
        // No Esc menu, or a modal is asking something: the panel goes.
        if (!EscMenu || ModalUp) { _cpLangOpen = false; _cpListening = false; _notchSince = -1f; EndLayoutEdit("the Esc menu closed"); return; }
        Event e = Event.current;
        int savedDepth = GUI.depth;
        try
        {
            // The base scale comes from screen height: 1440 gives 1.33, and 720 would give 0.67 so
            // it is held at 0.7.
            _s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f);
            _mono = false;
            _dim = 1f;
            Styles();
            // Drawn above the game's own menus, so the panel stays bright.
            GUI.depth = -2000;
            _tileHover = false;
            float w = CpWidth;
            // This must run before CpHeight. It may shrink _s so the card fits the screen height
            // less 16 px, and the height below is then taken at the shrunk scale.
            CpFitScale(Screen.height - 16 * _s, false);
            float h = CpHeight(false);
            // The card sits 24 px in from the right edge and is centred vertically, but never
            // closer than 8 px to the top.
            Rect r = new Rect(Mathf.Round(Screen.width - w - 24 * _s),
                Mathf.Round(Mathf.Max(8 * _s, (Screen.height - h) / 2f)), w, h);
            // A press outside the open language list and its button closes the list.
            if (_cpLangOpen && e.type == EventType.MouseDown
                && !_cpLangRect.Contains(e.mousePosition) && !_cpDropRect.Contains(e.mousePosition)) _cpLangOpen = false;
            // The layout notch, at the menu's scale.
            if (!_layoutEdit && Hud.InSession)
            {
                // The notch uses the full menu scale rather than the panel's fitted one, so the
                // shrunk _s is set aside and put back for the card.
                float savedScale = _s;
                _s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f);
                DrawLayoutNotch(e);
                _s = savedScale;
            }
            else _notchSince = -1f;
            if (_layoutEdit)
            {
                // The layout editor works at full scale and replaces the card for this frame.
                _s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f);
                LayoutEditInput(e);
                LayoutEditDraw(e);
                // Any frame that gets through resets the count, so only failures in a row turn the
                // panel off.
                _cpFailures = 0;
                return;
            }
            CpDraw(r, e, false);
            DrawUpdateTip();
            // Logged once per session, with the first frame's rect.
            if (!_cpLogged)
            {
                _cpLogged = true;
                MelonLogger.Msg($"[panel] V2T Control Panel shown beside the Esc menu ({r.width:F0} x {r.height:F0} at {r.x:F0},{r.y:F0})");
            }
            _cpFailures = 0;
        }
        catch (Exception ex) { if (_cpFailures++ == 0) MelonLogger.Warning("[panel] drawing failed: " + ex); if (_cpFailures >= 3) { _cpOff = true; MelonLogger.Warning("[panel] the Control Panel is off for this session"); } }
        finally { GUI.depth = savedDepth; _s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f); }
    }

    /// <summary>The panel's flat-card body. The scale is the caller's settled _s on both paths.</summary>
    private static void CpDraw(Rect panel, Event e, bool beside)
    {
        float w = panel.width;
        float ins = Mathf.Round(14f * _s);
        // Card background and outline; the rows below start one inset in from each edge.
        Round(panel, Color.black, 0.9f, 12);
        RoundLine(panel, Green, 0.35f, 12);

        float ix = panel.x + ins;
        float iw = w - ins * 2f;
        float y = panel.y + ins;

        // Brand row: the logo, which opens the store pages, and the title; while an update is shown its
        // tile takes the logo's place. Beside the list there is no brand row.
        if (!beside)
        {
            // The brand row is 40 px plus an 8 px gap, which is the 48 px CpHeight adds when the
            // panel is not beside the list.
            float mark = Mathf.Round(40 * _s);
            Rect logoRect = new Rect(ix, y, mark, mark);
            if (UpdateShown) DrawUpdateTile(logoRect);
            else
            {
                Texture2D logo = Logo();
                // The texture is drawn only on Repaint; other events still reach the button below.
                if (logo != null) { if (e.type == EventType.Repaint) GUI.DrawTexture(logoRect, logo); }
                else Text(logoRect, "V2T", Small, Green, 1, true, TextAnchor.MiddleCenter);
                if (logoRect.Contains(e.mousePosition)) RoundLine2(logoRect, Green, 0.8f, 8);
                // An invisible button over the logo makes the whole square clickable.
                if (GUI.Button(logoRect, GUIContent.none, _invisible)) OpenStorePages();
            }
            TextAt(logoRect.xMax + 12 * _s, logoRect.center.y - 0.6f * _s, "Control Panel", Body, Green, 1f, true);
            y += mark + 8 * _s;
        }

        y = CpGroup(ix, y, "VOICE");
        y = CpDevices(ix, y, iw);
        // Hearing and talking read as on only while live voice is on as well.
        bool live = VoiceModule.LiveVoice;
        y = CpToggle(ix, y, iw, "Hear crewmates", "Play the voices of V2T crewmates", live && TalkMode.ReceiveEnabled,
            e, v => CpVoiceSwitch(v, true));
        y = CpBalance(ix, y, iw, e);
        y = CpToggle(ix, y, iw, "Talk to crewmates", "Your talk key sends your voice", live && TalkMode.VoiceEnabled,
            e, v => CpVoiceSwitch(v, false));
        y = CpToggle(ix, y, iw, "Speech to text", "What you say also goes to chat", TalkMode.TextEnabled, e, TalkMode.SetText);

        y = CpTalkKey(ix, y, iw, e);          // The rebind rows
        y = CpTextToggleKey(ix, y, iw, e);
        y = CpSegments(ix, y, iw, "How you talk", "Hold the key, or just speak", new[] { "Push to talk", "Voice activated" }, InputMode.Current, e, InputMode.Set);
        y = CpLanguage(ix, y, iw, e);
        y = CpToggle(ix, y, iw, "Translate to English", "Your words reach the chat in English", Prefs.TranslateToEnglish.Value, e, v =>
        {
            CpSave(Prefs.TranslateToEnglish, v, "translate to English");
        });

        y = CpGroup(ix, y, "CHAT");
        y = CpToggle(ix, y, iw, "V2T chat panel", "Press T for history and crew colours", Prefs.ChatHud.Value, e, v =>
        {
            CpSave(Prefs.ChatHud, v, "V2T chat panel");
        });
        y = CpToggle(ix, y, iw, "Game messages in chat", "Loot, downs and revives in the panel", Prefs.ChatEventLines.Value, e, v => CpSave(Prefs.ChatEventLines, v, "game messages in chat"));
        y = CpToggle(ix, y, iw, "Comms panel", "Who has V2T and who is talking", Prefs.ShowHud.Value, e, v =>
        {
            CpSave(Prefs.ShowHud, v, "comms panel");
        });
        y = CpToggle(ix, y, iw, "V2T crew cards", "Off: the game's own crew and health bars", Prefs.CrewCards.Value, e,
            v => CpSave(Prefs.CrewCards, v, "V2T crew cards"));
        // This row is the extra tall row plus gap that CpHeight adds when crew cards are off.
        if (!Prefs.CrewCards.Value)
            // With the crew cards off, the comms panel can be placed.
            y = CpSegments(ix, y, iw, "Comms panel position", "Where it sits on screen", new[] { "Top left", "Bottom centre", "Top centre" }, (int)Prefs.Panel, e, CpSetSpot);
        MelonPreferences_Entry<bool> card = VoiceModule.StartupCardPref;
        if (card != null) y = CpToggle(ix, y, iw, "Press Esc reminder", "The card at the start of each session", card.Value, e, v =>
        {
            CpSave(card, v, "Press Esc reminder");
            if (!v) VoiceHud.DismissHint();
        });

        y = CpGroup(ix, y, "LOBBIES");
        y = CpToggle(ix, y, iw, "V2T lobby browser", "Instead of the game's list", Prefs.LobbyBrowser.Value, e, v =>
        {
            SetBrowserMode(v);
        });
        y = CpToggle(ix, y, iw, "Open at the main menu", "The list is up when the game starts", Prefs.OpenBrowserAtStart.Value, e, v =>
        {
            CpSave(Prefs.OpenBrowserAtStart, v, "open at the main menu");
        });
        y = CpToggle(ix, y, iw, "Show my crew", "V2T players see who is in your lobby", Prefs.ShareCrew.Value, e, v =>
        {
            CpSave(Prefs.ShareCrew, v, "show my crew");
        });

        // Drawn last so it paints over the rows. It sits left of the card, so the card's height
        // stays the same.
        if (_cpLangOpen) DrawLanguageList(panel, e);    // the dropdown never grows the flat card
    }

    /// <summary>The panel's width: 360 px at 1080.</summary>
    private static float CpWidth => Mathf.Round(360 * _s);

    private static float CpGap => Mathf.Round(16 * _s);

    /// <summary>
    /// The panel shows beside the list only when the preference is on, the panel is not switched
    /// off and it fits.
    /// </summary>
    private static bool CpBeside => Prefs.BrowserControlPanel != null && Prefs.BrowserControlPanel.Value && !_cpOff && _cpFits;

    /// <summary>The panel beside the lobby list, one CpGap right of it. The browser's own _s is saved and
    /// put back, so the panel does not leak its own scale into the list's painting after.</summary>
    private static void DrawControlPanelBeside(Rect list, Event e)
    {
        if (_cpOff) return;
        // A modal closes the language list and stops key capture, but the card is still drawn.
        if (ModalUp) { _cpLangOpen = false; _cpListening = false; }
        float saved = _s;
        try
        {
            // The list's own top; the height is the list's, at least what the panel needs and at most
            // the room below.
            float below = Screen.height - list.y - 8 * _s;
            // The height is set after the fit, since CpHeight is read at the shrunk scale.
            Rect panel = new Rect(Mathf.Round(list.xMax + CpGap), list.y, CpWidth, 0);
            CpFitScale(below, true);
            // The height is at least the panel's need or the list's height, but the room below
            // wins. A 600 px list, a need of 965 px and 800 px below gives 800.
            panel.height = Mathf.Round(Math.Min(Math.Max(list.height, CpHeight(true)), below));
            CpDraw(panel, e, true);
            if (!_cpBesideLogged)
            { _cpBesideLogged = true;
                MelonLogger.Msg($"[panel] Control Panel beside the lobby list ({panel.width:F0} x {panel.height:F0} at {panel.x:F0},{panel.y:F0}; list {list.width:F0} wide)");
            }
            _cpFailures = 0;
        }
        catch (Exception ex)
        {
            if (_cpFailures++ == 0) MelonLogger.Warning("[panel] drawing failed beside the list: " + ex);
            if (_cpFailures >= 3) { _cpOff = true; MelonLogger.Warning("[panel] the Control Panel is off for this session"); }
        }
        finally
        {
            // The browser's scale comes back whether drawing succeeded or threw.
            _s = saved;
        }
    }

    /// <summary>Input for the open language list: Escape closes it, the wheel over it is eaten, and a
    /// press outside its button picks the language under it or closes the list.</summary>
    private static void CpListInput(Event e)
    {
        if (!_cpLangOpen) return;
        Vector2 m = e.mousePosition;
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { _cpLangOpen = false; e.Use(); return; }
        if (e.type == EventType.ScrollWheel && _cpLangRect.Contains(m)) { e.Use(); return; }
        // Presses on the drop box are left to its own button, which toggles the list; closing the
        // list here would reopen it on the same press.
        if (e.type != EventType.MouseDown || _cpDropRect.Contains(m)) return;   // the button handles its own presses
        if (_cpLangRect.Contains(m))
        {
            int hit = CpLangAt(m);
            string[] codes = Languages.All;
            // Gaps between cells and cells past the last language land here: the press is eaten
            // and the list stays open.
            if (hit < 0 || codes == null || hit >= codes.Length) { e.Use(); return; }   // between rows: the list stays open
            V2TMod.Instance?.SelectLanguage(codes[hit]);
        }
        // A press outside the list closes it and is eaten, so it does not reach the rows
        // underneath.
        _cpLangOpen = false;
        e.Use();
    }

    /// <summary>The list index under a mouse position, -1 between its rows.</summary>
    private static int CpLangAt(Vector2 m)
    {
        // This is the same grid as DrawLanguageList: 118 px columns, 22 px rows, 10 px padding,
        // and each cell 4 px narrower and 2 px shorter than its slot.
        float cw = Mathf.Round(118 * _s); float rh = Mathf.Round(22 * _s); float gap = Mathf.Round(10 * _s);
        float relX = m.x - _cpLangRect.x - gap, relY = m.y - _cpLangRect.y - gap;
        if (relX < 0 || relY < 0) return -1;
        int col = (int)(relX / cw), row = (int)(relY / rh);
        // At scale 1, 115 px into the grid is column 0 but past its 114 px cell, so it returns -1.
        // Rows past the end give indexes the caller checks.
        if (col >= 3 || relX - col * cw > cw - 4 * _s || relY - row * rh > rh - 2 * _s) return -1;
        return row * 3 + col;
    }

    /// <summary>The Control Panel button's rect for the lobby list.</summary>
    private static Rect CpButtonRect(Rect list)
    {
        // The button straddles the list's bottom edge, half above and half below.
        float h = Mathf.Round(44 * _s);
        float w = Mathf.Round(Width("Control Panel", Body, true) + 52 * _s);
        // Near the list's right edge, centred on its bottom.
        return new Rect(Mathf.Round(list.xMax - 24 * _s - w), Mathf.Round(list.yMax - h / 2f), w, h);
    }
}
