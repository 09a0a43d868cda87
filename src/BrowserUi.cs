/*
 * Draws an IMGUI lobby browser over the game's server list and sends its clicks back into the
 * game's own rows and browser object. Draw runs for every GUI event: a join screen or leave dialog
 * takes over first, otherwise the control panel shows, and when the browser is open DrawScreens
 * picks the join or host panel and draws any modal on top. DrawPanel stacks the join panel from
 * top to bottom (logo, top bar, filters, column header, rows, footer), with the bar, filter and
 * header steps each returning the next free y. Sort, filter and search changes reset _scroll and
 * call Arrange(false), and DrawRows reads the arranged friend, public and locked lists through
 * Items. Shared statics such as _s (the UI scale), _mono and _ghostRow are set by a caller and
 * read by the drawing helpers it calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Il2CppKeepsake;
using Il2CppKeepsake.Modal;
using MelonLoader;
using UnityEngine;

namespace V2T
{
    internal static partial class BrowserUi
    {
        /// <summary>
        /// Drops everything from a '&lt;' up to the next '&gt;' and trims the rest. A '&gt;'
        /// outside a tag is kept, and an unclosed '&lt;' drops the remainder. Example:
        /// "&lt;b&gt;Hi&lt;/b&gt; x" gives "Hi x"; null or "" gives "".
        /// </summary>
        private static string StripTags(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            bool inTag = false;
            foreach (char c in s)
                if (c == '<') inTag = true;
                else if (c == '>' && inTag) inTag = false;
                else if (!inTag) sb.Append(c);
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Ignores your own lobby and debounces clicks. When the lobby's row cannot be found, the
        /// lobby is parked in _joinWait with its time instead of being joined now.
        /// </summary>
        private static void Join(LobbyInfo l)
        {
            if (l == null || l.Mine) return;

            float now = Time.unscaledTime;
            // The 1.5 s window is shared by every lobby: a click at 10.0 s followed by one at 11.2
            // s drops the second, even if it targets another lobby. _joinAt is updated before the
            // row lookup, so a parked join also starts the window.
            if (now - _joinAt < 1.5f) return;
            _joinAt = now;

            GUI_ServerListEntry row = FindRow(l.Id);
            if (row == null)
            {
                _joinWait = l;
                _joinWaitAt = now;
                MelonLogger.Msg("[browser] \"" + l.Name
                    + "\": its row is being rebuilt - joining as soon as it is back");
                return;
            }

            JoinRow(l, row);
        }

        /// <summary>
        /// Records what was asked for before calling row.Join, so the request state describes this
        /// attempt. _askedReq is cleared because no request has been seen for it yet. Exceptions
        /// are logged and not rethrown.
        /// </summary>
        private static void JoinRow(LobbyInfo l, GUI_ServerListEntry row)
        {
            try
            {
                MelonLogger.Msg($"[browser] joining \"{l.Name}\" (host {l.Host}, {l.RegionCode}, "
                    + $"{l.Players}/{l.MaxPlayers})");
                _asked = l;
                _askedAt = Time.unscaledTime;
                _askedReq = IntPtr.Zero;
                row.Join();
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[browser] could not join: " + e.Message);
            }
        }

        /// <summary>
        /// Clicking the active column flips the direction. A new column starts in the model's
        /// default direction. The scroll returns to the top because the order changes.
        /// </summary>
        private static void SortBy(SortKey key)
        {
            if (_sort == key) _desc = !_desc;
            else
            {
                _sort = key;
                _desc = BrowserModel.DefaultDescending(key);
            }
            _scroll = 0f;
            Arrange(false);
        }

        /// <summary>
        /// Order matters: the join screen is exclusive, and a shown leave dialog also ends the
        /// call. The browse button appears only while the preference is on, the browser is closed
        /// and not broken, and no layout edit is running.
        /// </summary>
        public static void Draw()
        {
            if (_join != null)
            {
                DrawJoin();
                return;
            }
            if (DrawLeaveDialog()) return;
            if (Prefs.LobbyBrowser.Value && !_broken && !Open && !_layoutEdit) DrawBrowseButton();
            if (!Open) DrawControlPanel();
            if (!Open) return;
            try
            {
                DrawScreens();
            }
            finally
            {
                // Inside finally, so the mode switch is still drawn when DrawScreens throws from
                // outside its own catch.
                DrawModeSwitch();
            }
        }

        private static void DrawScreens()
        {
            if (!Prefs.LobbyBrowser.Value || _broken) return;

            // The join tab wins when both tabs report true. On neither tab, nothing is drawn.
            bool join = OnJoinTab;
            bool host = !join && OnHostTab;
            if (!join && !host) return;

            ModalRequest dlg = ModalUp ? CurrentRequest : null;
            // With a modal up that cannot be drawn here, the whole screen is skipped rather than
            // drawn without its dialog.
            if (ModalUp && !Drawable(dlg)) return;

            int oldDepth = GUI.depth;
            bool oldEnabled = GUI.enabled;
            try
            {
                if (dlg != null) _searchFocus = false;
                // Disabling GUI while a dialog is up makes the panel's controls ignore input. It
                // is re-enabled before the dialog so the dialog's own buttons still work.
                GUI.enabled = dlg == null;
                if (host) DrawHostPanel(Event.current);
                else DrawPanel(Event.current);
                GUI.enabled = oldEnabled;

                if (dlg != null) DrawDialog(dlg, Event.current, null, false);

                // A successful draw resets the failure count, so only three failures in a row
                // disable the browser.
                _drawFailures = 0;
                // IMGUI calls this several times per frame for layout and input events; only
                // Repaint counts as a frame actually shown.
                if (Event.current.type == EventType.Repaint)
                {
                    _drawnAt = Time.unscaledTime;
                    if (dlg != null) _dialogAt = _drawnAt;
                }
            }
            catch (Exception e)
            {
                // Only the first failure of a run logs the full exception. On the third, _broken
                // turns the browser off for the session and Draw stops showing it.
                if (_drawFailures++ == 0)
                    MelonLogger.Warning("[browser] drawing failed: " + e);
                if (_drawFailures >= 3)
                {
                    _broken = true;
                    MelonLogger.Warning("[browser] V2T's lobby browser is off for this session"
                        + " - the game's own list is back");
                }
            }
            finally
            {
                // Restored in finally so a throwing panel cannot leave later GUI code disabled or
                // at the wrong depth.
                GUI.depth = oldDepth;
                GUI.enabled = oldEnabled;
            }
        }

        private static void DrawPanel(Event e)
        {
            // Scale relative to a 1080-pixel height, clamped: 1440 high gives 1.333, and 720 high
            // gives 0.667, raised to 0.7.
            _s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f);
            // Row-level draw state is reset here because the helpers below read it.
            _mono = false;
            _dim = 1f;
            _hostFocus = 0;
            Styles();
            GUI.depth = -2000;

            // At 1920x1080 (_s = 1), wide = min(1860, 1560) = 1560. narrowW leaves room for the
            // control panel, which fits beside the list only if at least 1100 px remain.
            float wide = Mathf.Min(Screen.width - 60f * _s, 1560f * _s);
            float narrowW = Mathf.Min(wide, Screen.width - 60f * _s - CpWidth - CpGap);
            _cpFits = narrowW >= 1100f * _s;
            bool cpBeside = CpBeside;

            // Input runs before any drawing, so menu, control-panel list and search keys are used
            // up before the widgets below see them.
            MenuInput(e);
            if (cpBeside) CpListInput(e);
            if (_searchFocus && e.type == EventType.KeyDown) SearchKey(e);

            Fill(new Rect(0f, 0f, Screen.width, Screen.height), Color.black, 0.55f);

            float PanelW = cpBeside ? narrowW : wide;
            float PanelH = Mathf.Min(Screen.height - 90f * _s, 940f * _s);
            // The panel is centred together with the side control panel, so the pair stays centred
            // as one group.
            float GroupW = PanelW + (cpBeside ? CpGap + CpWidth : 0f);
            Rect box = new Rect((Screen.width - GroupW) / 2f, (Screen.height - PanelH) / 2f, PanelW, PanelH);
            Round(box, Color.black, 0.9f, 14f);
            RoundLine(box, Green, 0.35f, 14f);

            float inset = 16f * _s;
            float left = box.x + inset;
            float top = box.y + inset;
            float contentW = box.width - inset * 2f;
            float topBarH = 40f * _s;
            float cgap = 10f * _s;
            float filtersH = 28f * _s;
            // The logo square is as tall as the top bar, the gap and the filter row together (78
            // px at _s = 1), so it spans both rows.
            float stripW = topBarH + cgap + filtersH;
            float logoTop = top;

            float stripX = left;
            float stripY = top;
            DrawLogo(new Rect(stripX, stripY, stripW, stripW));
            float innerX = stripX + stripW + 14f * _s;
            float innerW = contentW - stripW - 14f * _s;

            top = DrawTopBar(innerX, top, innerW, e);
            top = DrawFilters(innerX, top + cgap, innerW, e); // the second row: the filters
            // The header starts below whichever is lower, the filter row or the logo square.
            top = Mathf.Max(top, logoTop + stripW);
            top += 12f * _s;

            Cols c = Columns(left, contentW);
            top = DrawHeader(c, top, contentW, e);

            float footerH = 30f * _s;
            Rect list = new Rect(left, top, contentW, box.yMax - inset - footerH - top);
            DrawRows(c, list, e);

            // The footer stops short of the control-panel button so the two do not overlap.
            DrawFooter(left, box.yMax - inset - footerH + 6f * _s,
                       CpButtonRect(box).x - inset - left);

            DrawEdgeButtons(box, e);
            DrawCpButton(box, e);

            if (cpBeside) DrawControlPanelBeside(box, e);

            DrawRegionsMenu(box);
            DrawUpdateTip();
            
            // Runs last: a click already consumed by a button has had its type changed by Use, so
            // it leaves focus as it was. Any other click sets focus by whether it landed in the
            // search box.
            if (e.type == EventType.MouseDown)
                _searchFocus = _searchRect.Contains(e.mousePosition);
        }

        /// <summary>
        /// Edits the search text from one key event. Escape and the two Enter keys drop focus,
        /// Backspace removes the last character, and any other printable character is appended
        /// while the text is under 64 characters.
        /// </summary>
        private static void SearchKey(Event e)
        {
            string before = Filter.Search ?? "";
            string s = before;
            switch (e.keyCode)
            {
                case KeyCode.Escape:
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    _searchFocus = false;
                    break;
                case KeyCode.Backspace:
                    s = s.Length > 0 ? s.Substring(0, s.Length - 1) : s;
                    break;
                default:
                    char ch = e.character;
                    if (ch != '\0' && !char.IsControl(ch) && s.Length < 64) s += ch;
                    break;
            }
            // Every key is consumed while the box has focus, so typing never reaches other
            // controls or the game.
            e.Use();
            // The list is rearranged only when the text actually changed, so Escape or an ignored
            // key cost nothing.
            if (s != before)
            {
                Filter.Search = s;
                _scroll = 0f;
                Arrange(false);
            }
        }

        /// <summary>
        /// Lays the bar out from right to left: Close, then the refresh group, and the search box
        /// takes what is left, but never less than 120 px at _s = 1.
        /// </summary>
        private static float DrawTopBar(float x, float y, float w, Event e)
        {
            float h = 40f * _s;
            float right = x + w;

            right = TopButton(right, y, h, "Close", e, () =>
            {
                // Errors from the game's close call are swallowed so they cannot break the frame.
                try { _browser.Input_CloseServerBrowser(); }
                catch { }
            });

            right = DrawRefreshGroup(right, y, h, e);

            _searchRect = new Rect(x, y, Math.Max(120f * _s, right - x), h);
            Round(_searchRect, new Color(0.07f, 0.09f, 0.11f), 1f, 5f);
            RoundLine(_searchRect, Green, _searchFocus ? 0.8f : 0.3f, 5f);
            Rect inner = new Rect(_searchRect.x + 10f * _s, _searchRect.y,
                                  _searchRect.width - 20f * _s, _searchRect.height);
            string q = Filter.Search ?? "";
            if (q.Length == 0 && !_searchFocus)
            {
                Text(inner, "Search lobby, host or friend...", Body, Grey, 1f, false, TextAnchor.MiddleLeft);
            }
            else
            {
                string shown = q;
                // Leading characters are dropped until the text fits with a 12 px margin, so the
                // end near the caret stays visible.
                while (shown.Length > 0 && Width(shown, Body, false) > inner.width - 12f * _s)
                    shown = shown.Substring(1);
                float end = TextAt(inner.x, inner.center.y, shown, Body, Ink, 1f, false);
                // The caret blinks, showing for the first 0.55 s of each second.
                if (_searchFocus && (Time.unscaledTime % 1f) < 0.55f)
                    Fill(new Rect(inner.x + end + 2f * _s, inner.center.y - 9f * _s,
                                  Mathf.Max(1f, 1.5f * _s), 18f * _s), Ink, 1f);
            }
            return y + h;
        }

        private static void DrawLogo(Rect r)
        {
            // Cleared every draw and reset by whatever draws the update tile, which replaces the
            // logo when shown.
            _tileHover = false;
            if (UpdateShown)
            {
                DrawUpdateTile(r);
                return;
            }
            Texture2D logo = Logo();
            if (logo != null)
            {
                // The texture is drawn only on Repaint. The invisible button below still runs on
                // every event so clicks register.
                if (Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(r, logo);
            }
            else
            {
                Text(r, "V2T", Big, Green, 1f, true, TextAnchor.MiddleCenter);
            }
            if (GUI.enabled && r.Contains(Event.current.mousePosition))
                RoundLine2(r, Green, 0.8f, 11f);
            if (GUI.Button(r, GUIContent.none, _invisible))
                OpenStorePages();
        }

        /// <summary>
        /// Opens three web pages from the logo. A 2-second window stops a double click from opening
        /// them twice.
        /// </summary>
        private static void OpenStorePages()
        {
            float now = Time.unscaledTime;
            if (now - _storeOpenedAt < 2f) return;
            _storeOpenedAt = now;

            OpenUrl("https://store.example/c/jump-space/p/modmaker/V2T/");
            OpenUrl("https://mods.example/jumpspace/mods/39");
            OpenUrl("https://chat.example/invite");
        }

        /// <summary>
        /// Hands the URL to the OS shell first. If that throws, Unity's Application.OpenURL is
        /// tried. If both fail, the warning carries the first error's message.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                MelonLogger.Msg("[browser] V2T logo: opened " + url);
            }
            catch (Exception e)
            {
                try
                {
                    Application.OpenURL(url);
                    MelonLogger.Msg("[browser] V2T logo: opened " + url + " (through Unity)");
                }
                catch
                {
                    MelonLogger.Warning("[browser] V2T logo: could not open " + url + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Sizes the button from its label plus 24 px padding at _s = 1 and right-aligns it at
        /// right. It returns the x for the next button, 8 px further left, so repeated calls stack
        /// leftwards.
        /// </summary>
        private static float TopButton(float right, float y, float h, string label, Event e, Act act)
        {
            float w = Width(label, Small, false) + 24f * _s;
            Rect r = new Rect(right - w, y, w, h);
            bool hover = r.Contains(e.mousePosition);
            if (hover) Round(r, Green, 0.12f, 5f);
            RoundLine(r, Green, hover ? 0.9f : 0.5f, 5f);
            Text(r, label, Small, Green, 1f, false, TextAnchor.MiddleCenter);
            if (GUI.Button(r, GUIContent.none, _invisible)) act();
            return r.x - 8f * _s;
        }

        private static float DrawFilters(float x, float y, float w, Event e)
        {
            float h = 28f * _s;
            float cx = x;
            // Chips run left to right, each returning the x where the next one starts.
            cx = Chip(cx, y, h, "Not full", ref Filter.NotFull, e);
            cx = Chip(cx, y, h, "No password", ref Filter.NoPassword, e);
            cx = Chip(cx, y, h, "V2T Detected", ref Filter.V2TOnly, e);
            cx = Chip(cx, y, h, "Friends only", ref Filter.FriendsOnly, e);
            cx = Chip(cx, y, h, "Flew Together", ref Filter.PlayedWith, e);
            cx = DrawThreatRange(cx + ThreatRangeWidth(), y, h, e) + ThreatRangeWidth() + 8f * _s;
            // The clear button shows only while some filter is active. It also clears search
            // focus, rearranges and saves the filters.
            if (Filter.Any)
            {
                Rect r = new Rect(cx, y, Width("Clear filters", Small, false) + 22f * _s, h);
                bool hover = r.Contains(e.mousePosition);
                if (hover) Round(r, Green, 0.07f, 7f);
                RoundLine(r, Green, hover ? 0.7f : 0.35f, 7f);
                Text(r, "Clear filters", Small, hover ? Green : new Color(0.62f, 0.69f, 0.64f), 1f, false, TextAnchor.MiddleCenter);
                if (GUI.Button(r, GUIContent.none, _invisible))
                {
                    Filter.Clear();
                    _searchFocus = false;
                    _scroll = 0f;
                    Arrange(false);
                    SaveFilters();
                }
            }
            // The regions button is anchored to the row's right edge, whatever width the chips
            // use.
            DrawRegionsButton(x + w, y, h, e);
            return y + h;
        }

        /// <summary>
        /// Toggles the Filter field passed by ref, so the click changes the shared filter directly,
        /// then rearranges from the top. Active chips are filled more strongly and outlined fully.
        /// </summary>
        private static float Chip(float x, float y, float h, string label, ref bool on, Event e)
        {
            float w = Width(label, Small, false) + 22f * _s;
            Rect r = new Rect(x, y, w, h);
            bool hover = r.Contains(e.mousePosition);
            if (on) Round(r, Green, 0.18f, 7f);
            else if (hover) Round(r, Green, 0.07f, 7f);
            RoundLine(r, Green, on ? 1f : 0.35f, 7f);
            Text(r, label, Small, on ? Green : new Color(0.62f, 0.69f, 0.64f), 1f, false, TextAnchor.MiddleCenter);
            if (GUI.Button(r, GUIContent.none, _invisible))
            {
                on = !on;
                _scroll = 0f;
                Arrange(false);
            }
            return x + w + 8f * _s;
        }

        /// <summary>
        /// Columns are placed from the right edge leftward, with k as the gap between them. Players
        /// is held at least 200 px (at _s = 1) from the left so the lobby name column always keeps
        /// room.
        /// </summary>
        private static Cols Columns(float x, float w)
        {
            MeasureNames();
            float gap = 8f * _s;
            float k = 26f * _s;
            Cols c = new Cols();
            c.Lobby = x;
            c.End = x + w;
            c.Region = c.End - 12f * _s - RegionCellWidth - gap;
            c.Jumps = c.Region - k - JumpsCellWidth;
            c.Ship = c.Jumps - k - ShipPuckWidth;
            c.Mission = c.Ship - k - MissionPuckWidth;
            c.Players = Mathf.Max(x + 200f * _s, c.Mission - k - PlayersCellWidth);
            return c;
        }

        private static void MeasureNames()
        {
            // Cached by list version and scale, so widths are remeasured only when the lobby list
            // or the UI scale changes.
            if (_measuredVersion == _listVersion && Math.Abs(_measuredS - _s) < 0.001f) return;
            // A scale change resets the widths, because old measurements were taken at another
            // size.
            if (Math.Abs(_measuredS - _s) >= 0.001f)
            {
                _missionTextW = _shipTextW = _regionTextW = 0f;
                _mostSeats = 0;
            }
            _measuredVersion = _listVersion;
            _measuredS = _s;
            // Sample strings set minimum widths, so an empty or short list still gets readable
            // columns.
            float mw = Width("Artillery support", Small, false), sw = Width("H-5 Hammerhead", Small, false);
            float rw = Width("NA West", Body, false);
            int most = 4;
            foreach (LobbyInfo l in _all)
            {
                if (!string.IsNullOrEmpty(l.Mission)) mw = Math.Max(mw, Width(l.Mission, Small, false));
                if (!string.IsNullOrEmpty(l.Ship)) sw = Math.Max(sw, Width(l.Ship, Small, false));
                if (!string.IsNullOrEmpty(l.RegionText)) rw = Math.Max(rw, Width(l.RegionText, Body, false));
                // Lobbies above 16 seats are left out of the seat count, and at least 4 seats are
                // always kept.
                if (l.MaxPlayers <= 16) most = Math.Max(most, l.MaxPlayers);
            }
            // Widths are capped (220, 200 and 200 px at _s = 1) and only grow between remeasures,
            // so a column does not shrink when a long-named lobby leaves.
            _missionTextW = Math.Max(_missionTextW, Math.Min(mw, 220f * _s));
            _shipTextW = Math.Max(_shipTextW, Math.Min(sw, 200f * _s));
            _regionTextW = Math.Max(_regionTextW, Math.Min(rw, 200f * _s));
            _mostSeats = Math.Max(_mostSeats, most);
        }

        private static float MissionBodyWidth =>
            Mathf.Round(Mathf.Max(100f * _s, _missionTextW + 14f * _s + 2f));

        private static float MissionPuckWidth => Mathf.Round(28f * _s) + MissionBodyWidth;

        private static float ShipPuckWidth => Mathf.Round(Mathf.Max(96f * _s, _shipTextW + 20f * _s + 1f));

        /// <summary>
        /// One 10 px pip per seat: with 8 seats at _s = 1, this is the width of "16/16" plus 8 plus
        /// 80.
        /// </summary>
        private static float PlayersCellWidth =>
            Width("16/16", Body, false) + 8f * _s + _mostSeats * 10f * _s;

        private static float JumpsCellWidth => 96f * _s + 16.5f * _s;

        private static float RegionCellWidth => 24f * _s + 6f * _s + _regionTextW + 2f;

        /// <summary>
        /// Each header cell spans from its own column to the next one, so the click areas match the
        /// row columns.
        /// </summary>
        private static float DrawHeader(Cols c, float y, float w, Event e)
        {
            float h = 30f * _s;
            HeaderCell(c.Lobby, c.Players, y, h, "Lobby", SortKey.Name, e);
            HeaderCell(c.Players, c.Mission, y, h, "Players", SortKey.Players, e);
            HeaderCell(c.Mission, c.Ship, y, h, "Mission", SortKey.Threat, e);
            HeaderCell(c.Ship, c.Jumps, y, h, "Ship", SortKey.Ship, e);
            HeaderCell(c.Jumps, c.Region, y, h, "Jumps", SortKey.Jumps, e);
            HeaderCell(c.Region, c.End, y, h, "Region", SortKey.Region, e);
            Fill(new Rect(c.Lobby, y + h, w, Mathf.Max(1f, _s)), Green, 0.25f);
            return y + h + 2f * _s;
        }

        /// <summary>
        /// Active and hovered headers draw fully opaque. The active one gets an arrow for the sort
        /// direction, and a click goes through SortBy.
        /// </summary>
        private static void HeaderCell(float x0, float x1, float y, float h, string label, SortKey key, Event e)
        {
            Rect cell = new Rect(x0, y, x1 - x0, h);
            bool active = _sort == key;
            bool hover = cell.Contains(e.mousePosition);
            float alpha = active || hover ? 1f : 0.75f;
            Rect text = new Rect(x0 + 8f * _s, y, cell.width, h);
            Text(text, label, Small, Green, alpha, true, TextAnchor.MiddleLeft);
            if (active)
            {
                float tw = Width(label, Small, true);
                float size = 9f * _s;
                Icon(new Rect(text.x + tw + 6f * _s, y + (h - size) / 2f, size, size),
                     _desc ? TriDown : TriUp, Green, 1f);
            }
            if (GUI.Button(cell, GUIContent.none, _invisible)) SortBy(key);
        }

        /// <summary>
        /// Rebuilds _items on every call from the arranged lists, in a fixed segment order: 0
        /// friends, 1 public, 2 locked.
        /// </summary>
        private static List<ListItem> Items()
        {
            _items.Clear();
            float now = Time.unscaledTime;
            PruneGhosts(now);
            AddSegment("Friends", _friends, FriendBlue, 0, now);
            AddSegment("Public", _public, Green, 1, now);
            AddSegment("Password Protected", _locked, LockGold, 2, now);
            return _items;
        }

        /// <summary>
        /// Adds one segment's header and rows, mixing in ghosts (lobbies that have left) at their
        /// old positions. A segment is skipped only when it has neither lobbies nor ghosts.
        /// </summary>
        private static void AddSegment(string title, List<LobbyInfo> lobbies, Color colour, int seg, float now)
        {
            _segGhosts.Clear();
            foreach (Ghost ghost in _ghosts)
                if (ghost.Segment == seg) _segGhosts.Add(ghost);
            if (lobbies.Count == 0 && _segGhosts.Count == 0) return;
            _segGhosts.Sort((x, y) => x.Index.CompareTo(y.Index));

            float size = 1f;
            float fade = 1f;
            // With no live lobbies left, the header takes the size and fade of its most visible
            // ghost, so it collapses together with them.
            if (lobbies.Count == 0)
            {
                size = 0f;
                fade = 0f;
                foreach (Ghost ghost in _segGhosts)
                {
                    size = Math.Max(size, GhostSize(now - ghost.At));
                    fade = Math.Max(fade, GhostFade(now - ghost.At));
                }
            }

            _items.Add(new ListItem { Header = title, Count = lobbies.Count, Colour = colour, Size = size, Fade = fade });

            int i = 0;
            int g = 0;
            foreach (LobbyInfo l in lobbies)
            {
                // Ghosts and live rows both advance i, so each ghost lands at its saved Index.
                // Example: live A, B and a ghost at index 1 give A (i=1), then the ghost (1 <= 1,
                // i=2), then B.
                while (g < _segGhosts.Count && _segGhosts[g].Index <= i)
                {
                    AddGhost(_segGhosts[g++], now);
                    i++;
                }
                _items.Add(new ListItem { Lobby = l, Size = NewSize(l, now), Fade = 1f });
                i++;
            }
            while (g < _segGhosts.Count) AddGhost(_segGhosts[g++], now);
        }

        private static void AddGhost(Ghost g, float now)
        {
            _items.Add(new ListItem { Lobby = g.L, Gone = g, Size = GhostSize(now - g.At),
                                      Fade = GhostFade(now - g.At) });
        }

        private static void DrawRows(Cols c, Rect area, Event e)
        {
            float rowH = 40f * _s;
            float headerH = 34f * _s;
            List<ListItem> items = Items();
            float now = Time.unscaledTime;

            float total = 0f;
            // The total height uses the same rounded, size-scaled heights as the draw loop, so
            // scroll limits match what is drawn.
            foreach (ListItem it in items) total += Mathf.Round((it.Lobby == null ? headerH : rowH) * it.Size);
            float max = Mathf.Max(0f, total - area.height);
            if (e.type == EventType.ScrollWheel && area.Contains(e.mousePosition))
            {
                // Each wheel notch scrolls 0.9 of a row per unit of delta. The clamp below also
                // fixes a scroll left too far after the list shrinks.
                _scroll += e.delta.y * rowH * 0.9f;
                e.Use();
            }
            _scroll = Mathf.Clamp(_scroll, 0f, max);

            if (items.Count == 0)
            {
                // The spinner shows only while a search is pending and no list has ever loaded.
                // After that, an empty view explains whether nothing was found or filters hid
                // everything.
                if (_pending && !_everLoaded)
                {
                    float gap = Mathf.Round(52f * _s);
                    float labelH = 22f * _s;
                    float spinH = 30f * _s;
                    float shiftBy = gap + labelH + spinH / 2f + 6f * _s;
                    float up = Mathf.Round(area.center.y - shiftBy / 2f);
                    Sweep5(area.center.x, up, 18f, 52f, 12f, Time.unscaledTime, 1f);
                    Text(new Rect(area.x, up + gap + labelH, area.width, spinH), "Searching for lobbies...",
                         Body, Ink, 1f, false, TextAnchor.MiddleCenter);
                }
                else
                {
                    string empty = _all.Count == 0 ? "No lobbies found. Try Refresh."
                        : "No lobbies match your filters.";
                    Text(new Rect(area.x, area.y + 30f * _s, area.width, 40f * _s), empty, Body, Grey, 1f, false,
                         TextAnchor.MiddleCenter);
                }
                return;
            }

            // The group clips to the list and gives rows local coordinates; y starts at -_scroll.
            GUI.BeginGroup(area);
            Vector2 mouse = e.mousePosition;
            LobbyInfo pop = null;
            Rect popArea = default(Rect);

            float y = -_scroll;
            for (int i = 0; i < items.Count; i++)
            {
                ListItem it = items[i];
                float to = it.Lobby == null ? headerH : rowH;
                float h = Mathf.Round(to * it.Size);
                float top = y;
                y += h;
                // Rows collapsed below one pixel are skipped but still advance y. Visibility is
                // tested with the full height so rows that are still shrinking are not culled
                // early.
                if (h < 1f) continue;
                if (top + to < 0f || top > area.height) continue;
                // A partly collapsed row is drawn at full layout inside its own clipping group, so
                // it looks cut off rather than squashed.
                bool cut = h < to - 0.5f;
                if (cut) GUI.BeginGroup(new Rect(0f, top, area.width, h));
                float rt = cut ? 0f : top;
                try
                {
                    if (it.Lobby == null)
                    {
                        Color col = it.Colour;
                        float ty = rt + h * 0.55f, f = it.Fade;
                        float tw = TextAt(8f * _s, ty, it.Header, Body, col, f, true);
                        tw += TextAt(8f * _s + tw + 8f * _s, ty, it.Count.ToString(), Small, Grey, f, false) + 8f * _s;
                        Fill(new Rect(8f * _s + tw + 8f * _s, ty, Mathf.Max(0f, area.width - tw - 24f * _s),
                                      Mathf.Max(1f, _s)), col, 0.3f * f);
                        // Even with continue, the finally block below still runs and closes any
                        // clipping group opened for a cut header.
                        continue;
                    }

                    LobbyInfo l = it.Lobby;
                    Rect row = new Rect(0f, rt, area.width, h);
                    // Only live, uncut rows take hover, crew-card and click input, and only while
                    // the regions menu is closed.
                    bool align = it.Gone == null && !cut;
                    bool hover = align && row.Contains(mouse) && !_regionsOpen;
                    float fade = it.Gone != null ? it.Fade : 1f;
                    if (l.Mine) GoldGlow(row, fade);
                    if (it.Gone != null)
                        Glow(row, GoneRed, 0.26f * Mathf.Clamp01((now - it.Gone.At) / GoneRedIn) * fade);
                    else
                    {
                        Seen seen = SeenOf(l);
                        if (seen != null)
                            Glow(row, Green, 0.28f * ChangeFade(now - seen.NewAt, NewGlow));
                    }
                    if (hover) Fill(row, Green, 0.08f);
                    Fill(new Rect(0f, rt + h - 1f, area.width, 1f), Color.white, 0.05f * fade);
                    float cy = rt + h / 2f;
                    _ghostRow = it.Gone != null;
                    DrawLobbyCell(l, 8f * _s, c.Players - c.Lobby - 12f * _s, cy, fade);
                    // Set after the lobby cell and before the other cells, so full or out-of-level
                    // lobbies draw those cells in the mono style.
                    _mono = l.Full || l.OutOfLevel;
                    Rect pr = DrawPlayers(l, c.Players - c.Lobby + 8f * _s, cy, fade);
                    if (align && pr.Contains(mouse)) { pop = l; popArea = pr; }
                    DrawMission(l, c.Mission - c.Lobby + 8f * _s, cy, fade);
                    DrawShip(l, c.Ship - c.Lobby + 8f * _s, c.Jumps - c.Ship - 16f * _s, cy, fade);
                    DrawJumps(l, c.Jumps - c.Lobby + 8f * _s, cy, fade);
                    DrawRegion(l, c.Region - c.Lobby + 8f * _s, c.End - c.Region - 16f * _s, cy, fade);
                    if (align && !_regionsOpen && GUI.Button(row, GUIContent.none, _invisible))
                    {
                        // Clicking your own lobby opens the host panel instead of joining it.
                        if (l.Mine) OpenHostPanel("your lobby's row");
                        else Join(l);
                    }
                }
                finally
                {
                    _mono = false;
                    _ghostRow = false;
                    if (cut) GUI.EndGroup();
                }
            }
            GUI.EndGroup();

            // The crew card is drawn after the group ends, shifted back to screen coordinates, so
            // it is not clipped to the list.
            if (pop != null && !_regionsOpen)
                DrawCrewCard(pop, new Rect(area.x + popArea.x, area.y + popArea.y, popArea.width, popArea.height));

            if (max > 0f)
            {
                // The thumb height is proportional to the visible share, with a 30 px minimum at
                // _s = 1: a 400 high area with 1000 of content gives 160.
                float bh = Mathf.Max(30f * _s, area.height * area.height / total);
                float by = area.y + (area.height - bh) * (_scroll / max);
                Fill(new Rect(area.xMax - 4f * _s, by, 3f * _s, bh), Green, 0.35f);
            }
        }
    }
}
