/*
 * Follows a join the game has started and draws, with IMGUI, V2T's join card, the game's dialogs
 * restyled, the Go to Hangar question and the host tab's Your lobby panel. StartFollow records a
 * JoinAttempt; each frame JoinTick first hands the game any dialog press DrawDialog queued, then
 * steps the attempt's JoinWatch with loading-screen, dialog, cancel and seat signals until it
 * reports Done. While loading, the game's own loading text and cancel are hidden and taken over by
 * the card. The host panel writes typed names, passwords and regions straight into the game's
 * browser, keeps level and friend edits as drafts, and compares settings signatures to decide when
 * an update is offered.
 */
using System;
using Il2CppKeepsake;
using Il2CppKeepsake.Modal;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace V2T
{
    // Joining a lobby, the game's dialogs drawn in V2T's style, Go to Hangar's are-you-sure,
    // and the Your lobby panel on the host tab.
    internal static partial class BrowserUi
    {
        /// <summary>The join in progress: the lobby, the game's request that started it, and its watcher.</summary>
        private sealed class JoinAttempt
        {
            /// <summary>
            /// The lobby being joined, as it was listed.
            /// </summary>
            public LobbyInfo L;
            /// <summary>
            /// Pointer to the dialog that started the join. JoinTick and DrawJoin never count it as
            /// a new dialog from the game.
            /// </summary>
            public nint Request;
            /// <summary>
            /// The verb shown before the lobby name on the card while the join runs.
            /// </summary>
            public string What;
            public JoinWatch Watch;
            /// <summary>
            /// Set when the card's Cancel reached the game's cancel button. The watch is told, and
            /// the attempt is dropped once the watch is done.
            /// </summary>
            public bool Cancelled;
        }

        private static void StartFollow(LobbyInfo l, IntPtr request, string what)
        {
            // Replaces any earlier attempt and any join still waiting for its row. The watch
            // starts at the current unscaled time.
            _join = new JoinAttempt { L = l, Request = request, What = what, Watch = new JoinWatch(Time.unscaledTime) };
            _joinWait = null;
            MelonLogger.Msg($"[browser] {what} \"{l.Name}\": following the game's join");
        }

        // A join queued while its row was being rebuilt goes off once the row is back.
        private static void JoinWaitTick(float now)
        {
            if (_joinWait == null) return;
            LobbyInfo l = _joinWait;
            // The join is retried once a frame. If no row for the lobby's id appears within 10 s
            // of _joinWaitAt, the wait is dropped and nothing is joined.
            if (now - _joinWaitAt > 10f)
            {
                _joinWait = null;
                MelonLogger.Msg("[browser] \"" + l.Name + "\": its row did not come back - not joined");
                return;
            }
            GUI_ServerListEntry row = FindRow(l.Id);
            if (row == null) return;
            _joinWait = null;
            JoinRow(l, row);
        }

        // Every frame: a dialog press queued by a draw goes to the game, then the join in
        // progress is stepped until it ends.
        private static void JoinTick()
        {
            float now = Time.unscaledTime;
            // The queued press goes first, so a dialog answered in last frame's draw has reached
            // the game before the watch looks for dialogs.
            if (_queuedReq != IntPtr.Zero) PressQueued(now);
            JoinAttempt j = _join;
            // With no attempt, or one already Done, only the queued press is handled. A Done
            // attempt stays so its card can show the result until OK.
            if (j == null || j.Watch.Phase == JoinPhase.Done) return;
            try
            {
                bool loading = LoadingUp(now);
                HideLoading(loading);
                ModalRequest dlg = ModalUp ? CurrentRequest : null;
                // A dialog counts only when it is neither the join's own request nor one V2T has
                // just pressed, so V2T's own answers do not look like the game ending the join.
                bool dialog = dlg != null && dlg.Pointer != j.Request && dlg.Pointer != _pressedReq;
                // Each dialog is logged once, keyed by its pointer.
                if (dialog && _loggedFail != dlg.Pointer)
                {
                    _loggedFail = dlg.Pointer;
                    MelonLogger.Msg($"[browser] join \"{j.L.Name}\": the game says \"{StripTags(dlg.m_Title)}\": {StripTags(dlg.m_Message)}");
                }
                // The watch gets the time, the loading state, the dialog flag, the cancel and
                // ChatBridge.Seat(). Until it reports Done, the frame ends here.
                if (j.Watch.Step(now, loading, dialog, j.Cancelled, ChatBridge.Seat()) != JoinPhase.Done) return;
                // The loading screen gets its text and cancel back as soon as the join ends.
                HideLoading(false);
                // The outcome is logged with the seconds since the watch started. A failure the
                // game did not explain keeps the attempt, so the card shows it until its OK is
                // pressed.
                MelonLogger.Msg($"[browser] join \"{j.L.Name}\": {j.Watch.Outcome} ({now - j.Watch.Since:F1} s)");
                // Joined, or the reason was already on screen: nothing more to show.
                if (j.Watch.Joined || j.Watch.GameSaidWhy || j.Cancelled) _join = null;
            }
            catch (Exception ex)
            {
                // Only the first failure is warned about and later ones are silent. The next frame
                // steps the join again.
                if (!_joinWarned)
                {
                    _joinWarned = true;
                    MelonLogger.Warning("[browser] following the join: " + ex.Message);
                }
            }
        }

        private static void PressQueued(float now)
        {
            nint q = _queuedReq;
            // Cleared before anything else, so a press is handed over at most once, even when it
            // ends up dropped.
            _queuedReq = IntPtr.Zero;
            ModalRequest req = CurrentRequest;
            // The press is dropped when the dialog on screen is no longer the one it was drawn on.
            if (req == null || req.Pointer != q) return;
            var buttons = req.m_Buttons;
            // A guest's yes to leaving goes on from the main menu to the hangar.
            if (q == _leaveReq && _leaveGuest && buttons.Count == 2 && buttons[0].Pointer == _queuedButton.Pointer)
            {
                _hangarNext = true;
                _hangarNextAt = now;
            }
            // The press is credited to V2T's button, with its shown label and whether it was a
            // join's yes.
            DialogPressed(req, StripTags(req.m_Title), _queuedLabel, "V2T's button", _queuedJoin);
        }

        private static bool LoadingUp(float now)
        {
            // While no loading screen has been found, the scene is searched at most every half
            // second, inactive objects included. The first one found is kept, and from then on
            // "loading" means it is active in the hierarchy.
            if (_loadingView == null && now >= _nextLoadingLook)
            {
                _nextLoadingLook = now + 0.5f;
                var all = UnityEngine.Object.FindObjectsByType<
                    Il2CppKeepsake.HyperSpace.System.LoadingScreen.Presentation.LoadingScreenPresentationBehaviour>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None);
                if (all != null && all.Length > 0) _loadingView = all[0];
            }
            return _loadingView != null && _loadingView.gameObject.activeInHierarchy;
        }

        // While V2T's join card is up, the loading screen's text and cancel button step aside:
        // the card shows the text and carries the cancel.
        private static void HideLoading(bool hide)
        {
            // Runs only while nothing is hidden, so the first hide captures the objects and
            // repeated calls leave them alone. Callers pass true only when LoadingUp found the
            // view, so _loadingView is set here.
            if (hide && _hiddenText == null && _hiddenCancel == null)
            {
                GameObject go = _loadingView.gameObject;
                Button cancel = go.GetComponentInChildren<Button>(false);
                if (cancel != null)
                {
                    // The cancel is made invisible and unclickable through a CanvasGroup. It stays
                    // active and interactable, so PressGameButton can still press it for the card.
                    _hiddenCancel = cancel.GetComponent<CanvasGroup>() ?? cancel.gameObject.AddComponent<CanvasGroup>();
                    _hiddenCancel.alpha = 0f;
                    _hiddenCancel.blocksRaycasts = false;
                }
                // The text taken is the first active TMP_Text that is not inside a button, so the
                // cancel's own label is never the one hidden.
                var texts = go.GetComponentsInChildren<TMP_Text>(false);
                for (int i = 0; texts != null && i < texts.Length; i++)
                    if (texts[i] != null && texts[i].GetComponentInParent<Button>() == null)
                    {
                        _hiddenText = texts[i];
                        _hiddenText.enabled = false;
                        break;
                    }
            }
            else if (!hide && (_hiddenText != null || _hiddenCancel != null))
            {
                // Each restore is tried on its own and failures are ignored. The references are
                // dropped either way, so the next hide captures afresh.
                try { if (_hiddenText != null) _hiddenText.enabled = true; } catch { }
                try { if (_hiddenCancel != null) { _hiddenCancel.alpha = 1f; _hiddenCancel.blocksRaycasts = true; } } catch { }
                _hiddenText = null;
                _hiddenCancel = null;
            }
        }

        // The join card: the lobby, then the game's progress or why it ended; a dialog of the
        // game's comes up over it.
        private static void DrawJoin()
        {
            JoinAttempt j = _join;
            Event e = Event.current;
            int depth = GUI.depth;
            bool oldEnabled = GUI.enabled;
            try
            {
                // The scale is screen height over 1080, clamped to 0.7–2.2: 720 lines give 0.7
                // rather than 0.67, and 2160 give 2.
                _s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f);
                _mono = false;
                _dim = 1f;
                Styles();
                // A depth of -2000 draws the card over the other GUI.
                GUI.depth = -2000;
                float now = Time.unscaledTime;
                ModalRequest dlg = ModalUp ? CurrentRequest : null;
                // asking is true when the game shows a drawable dialog other than the join's own
                // request or the one V2T just pressed. The card's controls are then off and the
                // dialog is drawn on top.
                bool asking = dlg != null && dlg.Pointer != j.Request && dlg.Pointer != _pressedReq && Drawable(dlg);
                bool done = j.Watch.Phase == JoinPhase.Done;
                // Done and Failed both count as failed for the look: an amber accent, and a line
                // saying why in place of the spinner.
                bool failed = done || j.Watch.Phase == JoinPhase.Failed;
                GUI.enabled = !asking;

                Fill(new Rect(0f, 0f, Screen.width, Screen.height), Color.black, 0.55f);
                // At 1080 lines the card is 560 by 200, centred at x 680, y 440 on a 1920-wide
                // screen. On narrow screens it keeps 20 scaled pixels of margin on each side.
                float w = Mathf.Round(Mathf.Min(560f * _s, Screen.width - 40f * _s)), h = Mathf.Round(200f * _s);
                var box = new Rect(Mathf.Round((Screen.width - w) / 2f), Mathf.Round((Screen.height - h) / 2f), w, h);
                Color accent = failed ? FailAmber : Green;
                Round(box, Color.black, 0.9f, 14f);
                RoundLine(box, accent, 0.35f, 14f);

                float pad = Mathf.Round(22f * _s), x = box.x + pad, iw = w - pad * 2f;
                string name = string.IsNullOrEmpty(j.L.Name) ? "(no name)" : j.L.Name;
                TextAt(x, box.y + pad + 10f * _s, Fit((failed ? "Could not join " : j.What + " ") + name, Body, true, iw),
                       Body, accent, 1f, true);
                string sub = $"{j.L.Host}  ·  {RegionLabel(j.L.RegionCode)}  ·  {j.L.Players}/{j.L.MaxPlayers}";
                TextAt(x, box.y + pad + 36f * _s, Fit(sub, Small, false, iw), Small, Grey, 1f);

                float cy = box.y + Mathf.Round(104f * _s);
                if (!failed)
                {
                    Sweep5(x + 32f * _s, cy - 13f * _s, 8f, 26f, 6f, now, 1f);
                    // The game's own loading text is shown while it is hidden. Otherwise, a
                    // SeenLoading below zero means no loading screen has appeared yet.
                    string status = _hiddenText != null ? StripTags(_hiddenText.text)
                        : j.Watch.SeenLoading < 0f ? "Waiting for the game..." : "Loading the lobby...";
                    TextAt(x + 80f * _s, cy, Fit(status, Body, false, iw - 80f * _s), Body, Ink, 1f);
                }
                else
                {
                    // SilentFailure takes precedence over the outcome text. While Failed but not
                    // yet Done, the line is empty.
                    string why = j.Watch.SilentFailure ? "The game stopped the join without saying why"
                        : done ? "The join ended: " + j.Watch.Outcome : "";
                    TextAt(x, cy, Fit(why, Body, false, iw), Body, Ink, 1f);
                }

                float bh = Mathf.Round(44f * _s);
                // Once Done, OK clears the attempt. Before that, Cancel is drawn only while the
                // join is running and the game's cancel was captured, and it counts only when the
                // game's button took the press. While Failed but not yet Done, no button is drawn.
                string label = done ? "OK" : "Cancel";
                float bw = Mathf.Round(Width(label, Body, true) + 52f * _s);
                var br = new Rect(box.xMax - pad - bw, box.yMax - pad - bh, bw, bh);
                if (done)
                {
                    if (EdgeButton(br, label, true, e)) _join = null;
                }
                else if (!failed && _hiddenCancel != null && EdgeButton(br, label, false, e)
                         && PressGameButton(_hiddenCancel.gameObject))
                {
                    j.Cancelled = true;
                    MelonLogger.Msg($"[browser] join \"{j.L.Name}\": cancelled (the game's cancel)");
                }

                // GUI is enabled again before the dialog is drawn, so its buttons work while the
                // card's are off. The finally block restores enabled and depth even on an
                // exception.
                GUI.enabled = oldEnabled;
                if (asking) DrawDialog(dlg, e, "Could not join " + name, true);
            }
            finally
            {
                GUI.enabled = oldEnabled;
                GUI.depth = depth;
            }
        }

        // One of the game's dialogs in V2T's look: its title (or the given one), its text, the
        // field it types into, and its buttons. A press is queued and goes to the game from
        // JoinTick; with answerOnly no press starts a join.
        private static void DrawDialog(ModalRequest req, Event e, string title, bool answerOnly)
        {
            float now = Time.unscaledTime;
            // A new dialog pointer restarts the fade-in clock. When a join was asked and no dialog
            // has been recorded for it yet, this dialog becomes the asked one.
            if (req.Pointer != _shownReq)
            {
                _shownReq = req.Pointer;
                _shownAt = now;
                if (_asked != null && _askedReq == IntPtr.Zero) _askedReq = req.Pointer;
            }
            string head = title ?? StripTags(req.m_Title);
            string body = StripTags(req.m_Message);
            var buttons = req.m_Buttons;
            int n = buttons != null ? buttons.Count : 0;
            if (_loggedDialog != head + "\u0001" + body)
            {
                _loggedDialog = head + "\u0001" + body;
                MelonLogger.Msg($"[browser] dialog \"{head}\": {body} ({n} buttons, drawn by V2T)");
            }
            // The wrapping style is created once, and its font size is set on every draw because
            // Body follows the scale.
            if (_wrap == null)
            {
                _wrap = new GUIStyle { wordWrap = true, richText = false };
                _wrap.normal.textColor = Color.white;
            }
            _wrap.fontSize = Body;

            float w = Mathf.Round(Mathf.Min(560f * _s, Screen.width - 40f * _s)), pad = Mathf.Round(22f * _s);
            float bodyH = body.Length > 0 ? Mathf.Ceil(_wrap.CalcHeight(new GUIContent(body), w - pad * 2f)) : 0f;
            float fieldH = req.m_HasInputField ? Mathf.Round(40f * _s) : 0f;
            float bh = Mathf.Round(44f * _s), gap = Mathf.Round(14f * _s);
            // Height is padding, a 30-pixel title line, the wrapped body, a gap, the field plus
            // another gap when there is one, the buttons and padding. At scale 1 without a field,
            // that is 132 pixels plus the body's height.
            float h = Mathf.Round(pad + 30f * _s + bodyH + gap + (fieldH > 0f ? fieldH + gap : 0f) + bh + pad);
            var box = new Rect(Mathf.Round((Screen.width - w) / 2f), Mathf.Round((Screen.height - h) / 2f), w, h);

            // The backdrop fades in over 0.2 s from when the dialog was first drawn: at 0.1 s its
            // alpha is 0.225.
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), Color.black, 0.45f * Mathf.Clamp01((now - _shownAt) / 0.2f));
            Round(box, new Color(0.03f, 0.05f, 0.06f), 0.98f, 12f);
            RoundLine2(box, Green, 0.8f, 12f);
            float x = box.x + pad, y = box.y + pad;
            TextAt(x, y + 12f * _s, Fit(head, Body, true, w - pad * 2f), Body, Green, 1f, true);
            y += 30f * _s;
            if (bodyH > 0f)
            {
                var keep = GUI.color;
                GUI.color = Paint(Ink, 1f);
                GUI.Label(new Rect(x, y, w - pad * 2f, bodyH), body, _wrap);
                GUI.color = keep;
            }
            y += bodyH + gap;

            if (fieldH > 0f)
            {
                // The game's own field keeps the focus (DialogLateTick); its text shows here, hidden.
                string typed = "";
                try { typed = ModalView()?.m_InputField?.text ?? ""; } catch { }
                var f = new Rect(x, y, w - pad * 2f, fieldH);
                Round(f, new Color(0.07f, 0.09f, 0.11f), 1f, 5f);
                RoundLine(f, Green, 0.8f, 5f);
                // One bullet per typed character, up to 32. The cursor after them shows for 0.55
                // of every second.
                float end = TextAt(f.x + 10f * _s, f.center.y, new string('•', Math.Min(typed.Length, 32)), Body, Ink, 1f);
                if (now % 1f < 0.55f)
                    Fill(new Rect(f.x + 10f * _s + end + 2f * _s, f.center.y - 9f * _s, Mathf.Max(1f, 1.5f * _s), 18f * _s), Ink, 1f);
                y += fieldH + gap;
            }

            float total = 0f;
            // Buttons are right-aligned. Each label's width plus 52 scaled pixels, and 12 between
            // buttons, are summed first to find where the row starts. The first button is drawn as
            // primary.
            for (int i = 0; i < n; i++) total += Mathf.Round(Width(StripTags(buttons[i]?.m_Label), Body, true) + 52f * _s) + (i > 0 ? 12f * _s : 0f);
            float bx = box.xMax - pad - total;
            // live becomes false once this dialog has a press queued or sent, and is passed to
            // EdgeButton as off, so a dialog gets at most one press.
            bool live = req.Pointer != _pressedReq && req.Pointer != _queuedReq;
            for (int i = 0; i < n; i++)
            {
                ModalButton b = buttons[i];
                string label = StripTags(b?.m_Label);
                float bw = Mathf.Round(Width(label, Body, true) + 52f * _s);
                if (EdgeButton(new Rect(Mathf.Round(bx), y, bw, bh), label, i == 0, e, !live))
                {
                    _queuedReq = req.Pointer;
                    _queuedButton = b;
                    _queuedLabel = label;
                    // A press is only recorded here; JoinTick sends it. It counts as the yes to a
                    // join only when answerOnly is false, the dialog is the asked one, and
                    // IsJoinYes accepts the button together with the one after it.
                    _queuedJoin = !answerOnly && req.Pointer == _askedReq && IsJoinYes(n, i, b, i + 1 < n ? buttons[i + 1] : null);
                }
                bx += bw + 12f * _s;
            }
            // Each Repaint stamps the time this dialog was last drawn.
            if (e.type == EventType.Repaint) _dialogAt = now;
        }

        // Presses the game's own button with that label in its dialog view.
        private static void LeavePressed(ModalRequest req, string label)
        {
            GUI_Modal view = ModalView();
            // Only active buttons are searched. Each one's first text, inactive included, is
            // compared after tag stripping, and the first button PressGameButton accepts is
            // pressed. When none matches, a warning is logged the first time only.
            var all = view != null ? view.gameObject.GetComponentsInChildren<Button>(false) : null;
            for (int i = 0; all != null && i < all.Length; i++)
            {
                TMP_Text t = all[i] != null ? all[i].GetComponentInChildren<TMP_Text>(true) : null;
                if (t != null && StripTags(t.text) == label && PressGameButton(all[i].gameObject)) return;
            }
            if (!_warnedDialog)
            {
                _warnedDialog = true;
                MelonLogger.Warning($"[browser] dialog: the game's \"{label}\" button was not found");
            }
        }

        // Go to Hangar's are-you-sure: the game's own question after its leave, in V2T's look.
        // True while it is drawn.
        private static bool DrawLeaveDialog()
        {
            // A _leaveAt above zero means a leave is waiting for its question.
            if (_leaveAt <= 0f) return false;
            float now = Time.unscaledTime;
            ModalRequest req = ModalUp ? CurrentRequest : null;
            // The dialog shown is pinned the first time it is seen. The wait ends, and nothing is
            // drawn, once that dialog is gone or another has replaced it, or after 5 s with none
            // drawable.
            if (req == null || (_leaveReq != IntPtr.Zero && req.Pointer != _leaveReq) || !Drawable(req))
            {
                if (_leaveReq != IntPtr.Zero || now - _leaveAt > 5f) _leaveAt = -1f;   // answered, or none came
                return false;
            }
            _leaveReq = req.Pointer;
            int depth = GUI.depth;
            try
            {
                _s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f);
                _mono = false;
                _dim = 1f;
                Styles();
                GUI.depth = -2000;
                // Drawn with the title Go to Hangar and answerOnly set, so none of its presses
                // starts a join. JoinTick sends the press itself.
                DrawDialog(req, Event.current, "Go to Hangar", true);
            }
            finally
            {
                GUI.depth = depth;
            }
            return true;
        }

        // Clicks one of the game's buttons as the player would; false when it cannot be clicked.
        private static bool PressGameButton(GameObject button)
        {
            // Inactive or non-interactable buttons are refused. The onClick listeners are invoked
            // directly, with no pointer event.
            if (button == null || !button.activeInHierarchy) return false;
            Button b = button.GetComponent<Button>();
            if (b == null || !b.interactable) return false;
            b.onClick.Invoke();
            return true;
        }

        // The lobby screen's list tab, through the game's own tab switching.
        private static bool ShowListTab(GUI_ServerBrowser screen, out bool wasShown)
        {
            wasShown = false;
            GUI_ServerBrowserTab tab = screen.m_JoinLobbyTab;
            if (tab == null) return false;
            // Tabs change through the game's next-tab handler, up to three times. wasShown is true
            // only when the list tab was already showing at the first look: from the host tab, one
            // switch reaches it and wasShown is false. After the third switch the tab is not
            // checked again and the result is false.
            for (int i = 0; i < 3; i++)
            {
                GUI_ServerBrowserTab now = screen.CurrentlySelectedTab;
                if (now != null && now.Pointer == tab.Pointer)
                {
                    wasShown = i == 0;
                    return true;
                }
                screen.Handle_NextTab();
            }
            return false;
        }

        // ---- Your lobby: the host tab ----

        private static void DrawHostPanel(Event e)
        {
            _s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f);
            _mono = false;
            _dim = 1f;
            Styles();
            GUI.depth = -2000;
            // The host view is read fresh on every draw. The applied settings signature is taken
            // on the first draw after it was cleared, and compared later to enable Update
            // settings.
            ReadHost();
            HostView v = _host;
            bool guest = v.Mode == HostMode.Guest;
            if (_appliedSig == null) _appliedSig = SettingsSig(v);
            if (!_hostLogged)
            {
                _hostLogged = true;
                MelonLogger.Msg($"[host] V2T's Your lobby panel: {v.Mode}, \"{v.Name}\"");
            }
            // Keys go to a field only while one has the focus. They are handled before drawing, so
            // the fields show the new text in this same draw.
            if (_hostFocus != FocusNone && e.type == EventType.KeyDown) HostKey(e);

            Fill(new Rect(0f, 0f, Screen.width, Screen.height), Color.black, 0.55f);
            // The panel is at most 760 by 560 scaled pixels and keeps at least 30 scaled pixels
            // from each screen edge.
            float w = Mathf.Round(Mathf.Min(Screen.width - 60f * _s, 760f * _s));
            float h = Mathf.Round(Mathf.Min(Screen.height - 60f * _s, 560f * _s));
            var box = new Rect(Mathf.Round((Screen.width - w) / 2f), Mathf.Round((Screen.height - h) / 2f), w, h);
            Round(box, Color.black, 0.9f, 14f);
            RoundLine(box, Green, 0.35f, 14f);
            float pad = Mathf.Round(20f * _s), x = box.x + pad, iw = w - pad * 2f, y = box.y + pad;
            float now = Time.unscaledTime;

            // TopButton returns the left edge of what it drew, so Lobby list sits to the left of
            // Close. Failures inside the game's handlers are ignored.
            float right = TopButton(box.xMax - pad, y, 36f * _s, "Close", e, () =>
            {
                try { _browser.Input_CloseServerBrowser(); }
                catch { }
            });
            TopButton(right, y, 36f * _s, "Lobby list", e, () =>
            {
                try { ShowListTab(_browser, out _); }
                catch { }
            });
            var (status, why) = BrowserModel.HostStatus(v.Mode);
            float tw = TextAt(x, y + 18f * _s, "Your lobby", Body, Green, 1f, true);
            StatusPuck(x + tw + 12f * _s, y + 18f * _s, status,
                       v.Mode == HostMode.Public ? Green : guest ? Grey : YourYellow, 1f, 0.14f, 0.4f);
            TextAt(x, y + 48f * _s, Fit(why, Small, false, iw), Small, Grey, 1f);
            y += 74f * _s;

            bool oldEnabled = GUI.enabled;
            // A guest sees the settings greyed out: GUI.enabled is off for the fields, regions,
            // levels and friends toggle, and restored afterwards.
            if (guest) GUI.enabled = false;
            y = HostField(x, y, iw, "Lobby name", FocusName, v.Name);
            y = HostField(x, y, iw, "Password", FocusPassword, v.Password);
            y = HostRegions(x, y, iw, v, e);
            y = HostLevels(x, y, iw, e);
            // The toggle writes a draft, 1 or 0, which the lobby's next action applies.
            CpToggle(x, y, iw, "Steam friends always have access", "Your friends may stay whatever their level",
                     CurFriends, e, on => _draftFriends = on ? 1 : 0);
            GUI.enabled = oldEnabled;

            float bh = Mathf.Round(44f * _s), by = box.yMax - pad - bh;
            if (v.Mode == HostMode.Public)
            {
                // The listing check: is your lobby among the ones Epic returns?
                string sid = null;
                try { sid = _browser.m_NetworkSessionData?.m_SessionId?.Value; }
                catch { }
                string ago = BrowserModel.CheckedAgo(now - _listDoneAt);
                // A result counts only when it is non-zero and belongs to the current session id,
                // so a check of an earlier lobby reads as not checked. Result 1 means found, 2
                // means not found, and anything else means the search did not run.
                bool known = _listResult != 0 && _listSession == sid;
                string text = _listChecking ? $"Checking the lobby list... try {_listTry} of {ListTries}"
                    : !known ? "Not checked yet"
                    : _listResult == 1 ? $"Listed: found among {_listCount} lobbies, {ago}"
                    : _listResult == 2 ? $"Not listed: not among the {_listCount} lobbies Epic returned, {ago}"
                    : "The lobby search did not run, " + ago;
                Color col = _listChecking || !known ? Grey : _listResult == 1 ? Green : FailAmber;
                float ly = by - 44f * _s;
                float left = TopButton(box.xMax - pad, ly, 30f * _s, "Check listing", e, () => StartListingCheck("your check"));
                TextAt(x, ly + 15f * _s, "Listing", Small, Grey, 1f, true);
                TextAt(x + 130f * _s, ly + 15f * _s, Fit(text, Small, false, left - x - 140f * _s), Small, col, 1f);
            }

            bool changed = SettingsSig(v) != _appliedSig;
            float bx = x;
            foreach (var (act, label, primary) in BrowserModel.HostActions(v.Mode))
            {
                float bw = Mathf.Round(Width(label, Body, true) + 52f * _s);
                // Update settings stays off until the settings signature differs from the applied
                // one. Any action clears the applied signature, so it is taken again on the next
                // draw.
                bool off = act == HostAction.UpdateSettings && !changed;
                if (EdgeButton(new Rect(bx, by, bw, bh), label, primary, e, off))
                {
                    HostDo(act, label);
                    _appliedSig = null;
                }
                bx += bw + 12f * _s;
            }

            // A mouse press sets the focus: into the name or password box HostField recorded
            // during this draw, otherwise to none, and always to none for a guest. A press on a
            // button therefore leaves no field focused.
            if (e.type == EventType.MouseDown)
                _hostFocus = guest ? FocusNone : _nameBox.Contains(e.mousePosition) ? FocusName
                    : _passBox.Contains(e.mousePosition) ? FocusPassword : FocusNone;
        }

        // A labelled field showing the game's lobby name or password; a press puts the typing in it.
        private static float HostField(float x, float y, float w, string name, int focus, string value)
        {
            // The label column is 130 scaled pixels wide. The box's rect is kept for
            // DrawHostPanel's focus hit test.
            float labelW = 130f * _s, h = Mathf.Round(36f * _s);
            bool pw = focus == FocusPassword, on = _hostFocus == focus;
            value = value ?? "";
            TextAt(x, y + h / 2f, name, Small, Grey, 1f, true);
            var r = new Rect(x + labelW, y, w - labelW, h);
            if (pw) _passBox = r;
            else _nameBox = r;
            Round(r, new Color(0.07f, 0.09f, 0.11f), 1f, 5f);
            RoundLine(r, Green, on ? 0.8f : 0.3f, 5f);
            float room = r.width - 20f * _s;
            // An unfocused password box shows the password as PasswordShown formats it, with a
            // PasswordButton label at its right that takes room from the text. A focused one shows
            // one bullet per character instead. An empty unfocused password is drawn grey.
            if (pw && !on)
            {
                string b = BrowserModel.PasswordButton(value);
                float bw = Width(b, Small, false) + 18f * _s;
                var br = new Rect(r.xMax - bw - 4f * _s, r.y + 4f * _s, bw, r.height - 8f * _s);
                RoundLine(br, Green, 0.5f, 5f);
                Text(br, b, Small, Green, 1f, false, TextAnchor.MiddleCenter);
                room -= bw + 8f * _s;
            }
            string shown = !pw ? value : on ? new string('•', value.Length) : BrowserModel.PasswordShown(value);
            float end = TextAt(r.x + 10f * _s, r.center.y, Fit(shown, Body, false, room), Body,
                               pw && !on && value.Length == 0 ? Grey : Ink, 1f);
            // The cursor sits at the end of the text and is visible for 0.55 of every second.
            if (on && Time.unscaledTime % 1f < 0.55f)
                Fill(new Rect(r.x + 10f * _s + end + 2f * _s, r.center.y - 9f * _s, Mathf.Max(1f, 1.5f * _s), 18f * _s), Ink, 1f);
            return y + h + 10f * _s;
        }

        // Typing goes straight into the game's own lobby fields.
        private static void HostKey(Event e)
        {
            bool pw = _hostFocus == FocusPassword;
            try
            {
                // The game's own input fields hold the text, and the one with the focus is
                // written.
                TMP_InputField field = pw ? _browser.m_LobbyPasswordText : _browser.m_LobbyNameText;
                string before = field.text ?? "";
                string s = before;
                switch (e.keyCode)
                {
                    // Escape and both Enter keys end typing without changing the text.
                    case KeyCode.Escape:
                    case KeyCode.Return:
                    case KeyCode.KeypadEnter:
                        _hostFocus = FocusNone;
                        break;
                    case KeyCode.Backspace:
                        if (s.Length > 0) s = s.Substring(0, s.Length - 1);
                        break;
                    default:
                        char ch = e.character;
                        // Printable characters are appended up to PasswordLimit or LobbyNameMax.
                        // At the limit the key is still consumed.
                        if (ch != '\0' && !char.IsControl(ch) && s.Length < (pw ? BrowserModel.PasswordLimit : BrowserModel.LobbyNameMax))
                            s += ch;
                        break;
                }
                // Every key is consumed, so no other GUI sees it while a field has the focus. The
                // game's field is written, and the host view re-read, only when the text changed.
                e.Use();
                if (s == before) return;
                field.text = s;
                ReadHost(true);
            }
            catch (Exception ex)
            {
                // Write failures here and in SetRegion share one warning, logged the first time
                // only.
                if (!_warnedWrite)
                {
                    _warnedWrite = true;
                    MelonLogger.Warning("[host] could not write to the game's lobby settings: " + ex.Message);
                }
            }
        }

        // Auto, then every region, as chips; a press sets the game's region.
        private static float HostRegions(float x, float y, float w, HostView v, Event e)
        {
            float labelW = 130f * _s, h = Mathf.Round(RegionPuckH * _s);
            TextAt(x, y + h / 2f, "Region", Small, Grey, 1f, true);
            // current is null while Auto is on, so no region chip shows as on then.
            string current = v.Auto ? null : RegionCode(v.Region);
            var codes = BrowserModel.MenuRegions();
            // A null code stands for Auto and comes first.
            codes.Insert(0, null);
            float cx = x + labelW, cy = y;
            foreach (string code in codes)
            {
                string label = code == null ? "Auto" : RegionLabel(code);
                // A chip that would cross the right edge (its label plus 22 scaled pixels) starts
                // a new row under the label column.
                if (cx + Width(label, Small, false) + 22f * _s > x + w)
                {
                    cx = x + labelW;
                    cy += h + 6f * _s;
                }
                bool on = code == null ? v.Auto : !v.Auto && string.Equals(code, current, StringComparison.OrdinalIgnoreCase);
                bool was = on;
                cx = Chip(cx, cy, h, label, ref on, e);
                // Only a chip that has just turned on sets the region, so pressing the chip that
                // is already on changes nothing.
                if (on && !was) SetRegion(code);
            }
            return cy + h + 10f * _s;
        }

        private static void SetRegion(string code)
        {
            try
            {
                // The Auto toggle follows the choice. Choosing Auto leaves the game's current
                // region as it was, while a code sets it through RegionValue.
                if (_browser.m_LobbyRegionAuto != null) _browser.m_LobbyRegionAuto.isOn = code == null;
                if (code != null)
                    Il2Cpp.GameSettings.Get.CurrentRegion = (Il2CppKeepsake.HyperSpace.Online.Data.Region)RegionValue(code);
                ReadHost(true);
                MelonLogger.Msg("[host] region: " + (code ?? "auto"));
            }
            catch (Exception ex)
            {
                if (!_warnedWrite)
                {
                    _warnedWrite = true;
                    MelonLogger.Warning("[host] could not write to the game's lobby settings: " + ex.Message);
                }
            }
        }

        // The levels that may stay, one cell per level: press a cell to move the nearer end
        // there, and drag to keep moving it. Saved with the lobby's next action.
        private static float HostLevels(float x, float y, float w, Event e)
        {
            int top = BrowserModel.KnownTopLevel;
            // lo and hi come from BrowserModel.LevelRange applied to the current minimum and
            // maximum.
            var (lo, hi) = BrowserModel.LevelRange(CurLevelMin, CurLevelMax);
            float labelW = 130f * _s, h = Mathf.Round(RegionPuckH * _s);
            float cell = Mathf.Round(20f * _s), gap = Mathf.Max(1f, Mathf.Round(3f * _s)), cellH = Mathf.Round(14f * _s);
            float tx = x + labelW;
            TextAt(x, y + h / 2f, "Levels", Small, Grey, 1f, true);
            // The track has one cell per level with gaps between. At scale 1 cells are 20 pixels
            // with 3-pixel gaps, so 10 levels take 227 pixels.
            var track = new Rect(tx, y, top * cell + (top - 1) * gap, h);
            for (int i = 1; i <= top; i++)
                Round(new Rect(Mathf.Round(tx + (i - 1) * (cell + gap)), Mathf.Round(y + (h - cellH) / 2f), cell, cellH),
                      i >= lo && i <= hi ? PlayerLevels.RankColor(i) : Empty, 1f, 2f);
            TextAt(track.xMax + 12f * _s, y + h / 2f, BrowserModel.LevelText(lo, hi), Small, Ink, 1f, true);

            Vector2 m = e.mousePosition;
            // The pointer's cell, clamped to 1..top: 50 pixels into the track at scale 1 gives
            // floor(50/23)+1 = 3. Left of the track it is 1, right of it top.
            int at = Mathf.Clamp(Mathf.FloorToInt((m.x - tx) / (cell + gap)) + 1, 1, top);
            // A left press on the track, only while enabled, starts a drag and uses GrabsHigh to
            // pick the end. Drag events then move that end even off the track, and the release
            // ends the drag. Each of these events is consumed.
            if (GUI.enabled && e.type == EventType.MouseDown && e.button == 0 && track.Contains(m))
            {
                _levelDrag = true;
                _levelDragHigh = BrowserModel.GrabsHigh(lo, hi, at);
                MoveLevel(at);
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && _levelDrag)
            {
                MoveLevel(at);
                e.Use();
            }
            else if (e.type == EventType.MouseUp && _levelDrag)
            {
                _levelDrag = false;
                e.Use();
            }
            return y + h + 10f * _s;
        }

        private static void MoveLevel(int at)
        {
            // The high end never goes below the current minimum, and the low end never above the
            // current maximum: with a range of 3 to 7, dragging the low end to 9 sets it to 7.
            if (_levelDragHigh) _draftMax = Math.Max(at, CurLevelMin);
            else _draftMin = Math.Min(at, CurLevelMax);
        }
    }
}
