/*
 * Draws the lobby browser's filter controls, a threat range bar and a Regions button with its
 * drop-down panel, and feeds the browser a list of lobbies read from the game's own server list.
 * Tick runs every frame: it resets state when the game's browser closes and sets up on opening.
 * While open, it calls Snapshot every 0.3 seconds, which reads rows into LobbyInfo, keeps one
 * entry per id and passes the list to Arrange. LateTick hides the game's list while ours has drawn
 * recently or a modal is up. The draw methods record rectangles (_threatTrack, _regionsButton,
 * _regionsMenu, _menuHits) that the input code reads back later, and every filter change resets
 * the scroll, re-arranges and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppKeepsake;
using Il2CppKeepsake.Modal;
using Il2CppKeepsake.HyperSpace.Online.Epic.Util;
using ModalManager = Il2CppKeepsake.Modal.ModalManager;
using Il2CppUniRx;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace V2T
{
    // ----------------------------------------------------------------------
    // The lobby browser, live.
    //
    // Drawn over the game's own join tab while it is open. The lobbies are
    // read from the rows the game's list already holds, and the game's own
    // list is hidden while ours is drawn.
    // ----------------------------------------------------------------------
    internal static partial class BrowserUi
    {
        // ------------------------------------------------- threat range bar
        // the numbered trail rebuilt: one cell per threat level, 0 to 10, in
        // the colour for that rating. Press a cell to move an end of the
        // range there, and drag to keep moving it.
        private static float DrawThreatRange(float right, float y, float h, Event e)
        {
            // range is the top threat level, so the track holds range + 1 cells, 0 to 10; CellAt
            // clamps to the same 10 and ThreatRangeWidth repeats these sizes, so all three must
            // change together.
            int range = 10;
            // Sizes scale with _s and are rounded to whole units: at _s = 1.5 a cell is 18 wide
            // and 21 high, with a gap of 3.
            float cell = Mathf.Round(12f * _s);
            float cellH = Mathf.Round(14f * _s);
            float gap = Mathf.Max(1f, Mathf.Round(2f * _s));
            // At _s = 1 this is 11 cells of 12 plus 10 gaps of 2, a track 152 wide.
            float trackW = (range + 1) * cell + range * gap;

            float label = Width("Threat", Small, false);
            Width("10–10", Small, true);
            float pad = 10f * _s, g = 9f * _s;
            // The total comes from ThreatRangeWidth so the layout and the draw agree, and the bar
            // is set right-aligned against the given right edge.
            float totalW = ThreatRangeWidth();
            float x = Mathf.Round(right - totalW);

            Rect outline = new Rect(Mathf.Round(x), y, totalW, h);
            var m = e.mousePosition;
            // the bar's own outline, in green
            RoundLine(outline, Green, Filter.ThreatAll ? 0.35f : 0.9f, 7f);

            float labelX = outline.x + pad;
            // The label's hit box reaches 4*_s past the text on each side, so a tap just beside
            // the word still counts.
            _threatLabel = new Rect(labelX - 4f * _s, y, label + 8f * _s, h);
            // a filtered bar's label is the button: tapping the word "Threat"
            // puts the whole range back in one tap (it lights up under the
            // mouse only while there is something to put back)
            bool labelHot = !Filter.ThreatAll && _threatLabel.Contains(m);
            Text(new Rect(labelX, y, label + 2f, h), "Threat", Small,
                 labelHot ? Ink : new Color(0.62f, 0.69f, 0.64f), 1f, false,
                 TextAnchor.MiddleLeft);

            float trackX = labelX + label + g;
            // Cells are centred vertically in the bar's height.
            float offY = Mathf.Round(y + (h - cellH) / 2f);
            // The track's hit area reaches one gap past each end cell, so a press just outside the
            // first or last cell still lands; CellAt clamps it onto an end.
            _threatTrack = new Rect(trackX - gap, y, trackW + 2 * gap, h);
            // Kept for CellAt, which runs on drag events using the step from this draw.
            _cellStep = cell + gap;

            for (int i = 0; i <= range; i++)
            {
                Rect c = new Rect(Mathf.Round(trackX + i * (cell + gap)),
                                  offY, cell, cellH);
                // A cell is lit when it lies inside the range: with min 3 and max 6, cells 3 to 6
                // light up in their level colours.
                bool on = i >= Filter.ThreatMin && i <= Filter.ThreatMax;
                Round(c, on ? LevelColour(i) : Empty, 1f, 2f);

                // The ends are framed only when the range is narrowed; with the whole range
                // selected, cells 0 and 10 carry no frame.
                if (!Filter.ThreatAll &&
                    (i == Filter.ThreatMin || i == Filter.ThreatMax))
                {
                    // the range's ends: a frame slightly outside the cell
                    float grab = Mathf.Round(2f * _s);
                    RoundLine2(new Rect(c.x - grab, c.y - grab,
                                        c.width + grab * 2f, c.height + grab * 2f),
                               Ink, 1f, 3f);
                }
            }

            // With min 4 and max 4 this reads "4", with 3 and 6 it reads "3–6", and with the whole
            // range it reads "Any" in grey.
            string rangeText = Filter.ThreatAll ? "Any"
                           : (Filter.ThreatMin == Filter.ThreatMax
                                 ? Filter.ThreatMin.ToString()
                                 : $"{Filter.ThreatMin}–{Filter.ThreatMax}");
            TextAt(trackX + trackW + g, y + h / 2f, rangeText, Small,
                   Filter.ThreatAll ? Grey : Ink, 1f, true);

            // Only the left button acts. The track is tested first, so the label reset applies
            // only to presses off the track.
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                if (_threatTrack.Contains(m))
                {
                    int at = CellAt(m.x, trackX);
                    // GrabsHigh picks which end this press moves; the choice is kept in _dragHigh
                    // for the rest of the drag, so the same end follows the mouse until release.
                    _dragHigh = BrowserModel.GrabsHigh(Filter.ThreatMin, Filter.ThreatMax, at);
                    BrowserModel.MoveEnd(Filter, _dragHigh, at);
                    _threatDrag = true;
                    // The filtered list changes, so the scroll goes back to the top.
                    _scroll = 0;
                    Arrange(false);
                    e.Use();
                }
                else if (labelHot)
                {
                    Filter.ThreatMin = 0;
                    // Restores the full 0 to 10 range; a label tap saves at once, while the track
                    // saves only when a drag ends.
                    Filter.ThreatMax = range;
                    _scroll = 0;
                    Arrange(false);
                    SaveFilters();
                    e.Use();
                }
            }
            else if (e.type == EventType.MouseDrag && _threatDrag)
            {
                int at = CellAt(m.x, trackX);
                // Arrange runs during a drag only when the dragged end actually moved to another
                // cell, not on every drag event.
                int before = _dragHigh ? Filter.ThreatMax : Filter.ThreatMin;
                BrowserModel.MoveEnd(Filter, _dragHigh, at);
                if ((_dragHigh ? Filter.ThreatMax : Filter.ThreatMin) != before)
                    Arrange(false);
                e.Use();
            }
            else if (e.type == EventType.MouseUp && _threatDrag)
            {
                // Filters are saved once on release rather than on each cell the drag passes.
                _threatDrag = false;
                SaveFilters();
                e.Use();
            }
            // The bar's left edge, so the caller can place the next control to its left.
            return outline.x;
        }

        // how wide the threat range bar is, in draw units (rounded, the same
        // way the draw rounds), so the layout can ask for it before it draws
        private static float ThreatRangeWidth()
        {
            int range = 10;
            float cell = Mathf.Round(12f * _s);
            float gap = Mathf.Max(1f, Mathf.Round(2f * _s));
            float trackW = (range + 1) * cell + range * gap;
            float label = Width("Threat", Small, false);
            float valueW = Width("10–10", Small, true);
            float pad = 10f * _s, g = 9f * _s;
            // At _s = 1 this is 10 + label + 9 + 152 + 9 + the width of "10–10" + 10, rounded; the
            // value column is sized for its widest text so the bar's width does not change as the
            // range does.
            return Mathf.Round(pad + label + g + trackW + g + valueW + pad);
        }

        // which threat cell a mouse position is over, clamped to the track:
        // tap, and drag past either end to reach it
        private static int CellAt(float mx, float trackX)
        {
            // Floors the offset from the track's left edge by the cell step and clamps it: with a
            // step of 14, a mouse 40 units past trackX is cell 2, anything left of the track is 0,
            // and anything past the end is 10. Max(1, step) keeps the division off zero before a
            // first draw has set _cellStep.
            return Mathf.Clamp(Mathf.FloorToInt((mx - trackX) / Mathf.Max(1f, _cellStep)), 0,
                               10);
        }

        // -------------------------------------------------- regions button
        // a styled button on the filter bar, in the game's style again
        // (stroke box, rounded end, chevron), showing how the list is being
        // filtered and opening the panel below it. A filtered bar lights up
        // by itself, so a closed panel still says the list is narrower.
        // Returns the button's left edge, so the layout is measured from it.
        private static float DrawRegionsButton(float right, float y, float h, Event e)
        {
            int total = BrowserModel.MenuRegions().Count;
            int hidden = Filter.HiddenRegions.Count;
            // With 20 regions and 5 hidden this reads "Regions: 15 of 20".
            string label = hidden == 0 ? "Regions: All"
                                       : $"Regions: {total - hidden} of {total}";

            float pad = 8f * _s;                   // inside, left of the chevron
            // The text, an 11*_s margin on each side, the chevron's square and 6*_s more, rounded.
            float w = Mathf.Round(Width(label, Small, false) + 11f * 2f * _s + pad + 6f * _s);
            Rect r = new Rect(Mathf.Round(right - w), y, w, h);
            _regionsButton = r;

            // Lit while open or while any region is hidden, so a closed panel still shows that the
            // list is narrowed.
            bool lit = _regionsOpen || hidden > 0;
            bool hot = r.Contains(e.mousePosition);
            if (lit)
                Round(r, Green, _regionsOpen ? 0.22f : 0.14f, 7f);
            else if (hot)
                Round(r, Green, 0.07f, 7f);
            RoundLine(r, Green, lit ? 1f : 0.35f, 7f);

            Color ink = lit ? Green : new Color(0.62f, 0.69f, 0.64f);
            Text(new Rect(r.x + 11f * _s, y, w, h), label, Small, ink, 1f, false,
                 TextAnchor.MiddleLeft);
            // The chevron sits in a pad-sized square just inside the right margin, vertically
            // centred.
            Rect chev = new Rect(r.xMax - 11f * _s - pad, y + (h - pad) / 2f, pad, pad);
            Icon(chev, _regionsOpen ? TriUp : TriDown, ink, 1f);

            // Only toggles. MenuInput leaves presses on this button alone, so this toggle is the
            // only change a press on the button makes.
            if (e.type == EventType.MouseDown && e.button == 0 && hot)
            {
                _regionsOpen = !_regionsOpen;
                e.Use();
            }
            return r.x;
        }

        // escape, or a press outside the panel, closes it
        private static void MenuInput(Event e)
        {
            // Does nothing while the panel is closed; events it uses are marked handled for later
            // handlers.
            if (!_regionsOpen) return;
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                _regionsOpen = false;
                e.Use();
                return;
            }
            // Scrolling over the open panel is swallowed rather than scrolling the lobby list.
            if (e.type == EventType.ScrollWheel && _regionsMenu.Contains(e.mousePosition))
            {
                e.Use();           // the list beneath does not scroll
                return;
            }
            if (e.type != EventType.MouseDown) return;
            Vector2 m = e.mousePosition;
            // A press on the Regions button is left to DrawRegionsButton's toggle, so the panel is
            // not closed here and then reopened there.
            if (_regionsButton.Contains(m)) return;
            if (_regionsMenu.Contains(m))
            {
                // The hit areas come from the last DrawRegionsMenu; the first one that holds the
                // mouse is applied and the break keeps it to one action per press. Presses inside
                // the panel that hit nothing are still used up.
                foreach (var (r, kind, index, code) in _menuHits)
                    if (r.Contains(m))
                    {
                        ApplyMenu(kind, index, code);
                        break;
                    }
                e.Use();
                return;
            }
            // A press anywhere outside both the button and the panel closes the panel and is used
            // up.
            _regionsOpen = false;
            e.Use();
        }

        private static void ApplyMenu(int kind, int index, string code)
        {
            switch (kind)
            {
                case HitRegion:                            // one region
                    // Remove returns false when the code was not hidden, so this one line toggles:
                    // a hidden region is shown, a shown one is hidden.
                    if (!Filter.HiddenRegions.Remove(code)) Filter.HiddenRegions.Add(code);
                    break;
                case HitContinent:                         // a whole continent
                    // index is the group's position in Continents, recorded when the panel was
                    // drawn.
                    BrowserModel.ToggleContinent(Filter, BrowserModel.Continents[index].Item2);
                    break;
                case HitAll: Filter.HiddenRegions.Clear(); break;                           // All
                case HitNone: foreach (string c in BrowserModel.MenuRegions()) Filter.HiddenRegions.Add(c); break; // None
                // Good ping only passes RegionPing.Get as the way to look up each region's ping.
                case HitGoodPing: BrowserModel.KeepGoodPing(Filter, RegionPing.Get); break; // Good ping only
            }
            // Every menu action resets the scroll, re-arranges the list and saves the filters.
            _scroll = 0;
            Arrange(false);
            SaveFilters();
        }

        // -------------------------------------------------------------- draw
        // The panel: every region, grouped by continent, each switchable on
        // its own, with bars for the ping and the lobby count beside it.
        private static void DrawRegionsMenu(Rect panel)
        {
            // Hit areas are rebuilt on every draw so ones from an older layout never match; when
            // closed, the menu rect is emptied so MenuInput's Contains tests fail.
            _menuHits.Clear();
            if (!_regionsOpen) { _regionsMenu = default; return; }

            var groups = BrowserModel.Continents;
            // Lobbies per region code from the current list, ignoring case; lobbies with no region
            // code are not counted.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in _all)
                if (!string.IsNullOrEmpty(l.RegionCode))
                    counts[l.RegionCode] = counts.TryGetValue(l.RegionCode, out int c) ? c + 1 : 1;

            // measure first, so the panel fits its longest name
            float box = Mathf.Round(RegionHeadH * _s);
            float barH = Mathf.Round(14f * _s);
            float pad = 8f * _s;
            float nameW = 0;
            foreach (var (title, codes) in groups)
            {
                // Continent titles are measured bold, less 30*_s, and each region name normal; the
                // widest sets nameW for every column.
                nameW = Mathf.Max(nameW, Width(title, Small, true) - 30f * _s);
                foreach (string c in codes) nameW = Mathf.Max(nameW, Width(RegionLabel(c), Small, false));
            }
            // The count column fits "99" plus 22*_s.
            float countW = 16f * _s + 6f * _s + Width("99", Small, false);
            // One column: a 10*_s margin, the switch, a pad, the longest name, a pad, the count
            // column, a pad and a closing 10*_s margin.
            float innerW = Mathf.Round(10f * _s + box + pad + nameW + pad + countW + pad + 10f * _s);

            float rowH = Mathf.Round(RegionHeadH * _s);
            float headH = Mathf.Round(30f * _s);
            float dotGap = 12f * _s;
            float lineH = 14f * _s;
            float gap = 16f * _s;

            // Groups are laid three to a row and the row count rounds up: 7 continents make 3
            // rows, the last holding one group.
            int cols = 3, rows = (groups.Length + cols - 1) / cols;
            float[] rowHeight = new float[rows];
            // Each row is as tall as its tallest group: the header plus one rowH per region plus
            // 6*_s.
            for (int i = 0; i < groups.Length; i++)
                rowHeight[i / cols] = Mathf.Max(rowHeight[i / cols],
                    headH + groups[i].Item2.Length * rowH + 6f * _s);

            float bottom = Mathf.Round(24f * _s), top = lineH;
            // lineH margins on both sides, three columns and the two gaps between them.
            float panelW = lineH * 2 + cols * innerW + (cols - 1) * gap;
            float panelH = lineH * 2 + bottom;
            // Each row adds its height and a dotGap; the last dotGap, with bottom, leaves the
            // strip where the action buttons are drawn.
            foreach (float h in rowHeight) panelH += h + dotGap;

            // hangs from the Regions button, and stays inside the browser
            float menuX = Mathf.Clamp(_regionsButton.xMax - panelW,
                                      panel.x + 8f * _s, panel.xMax - panelW - 8f * _s);
            Rect r = new Rect(Mathf.Round(menuX),
                              Mathf.Round(_regionsButton.yMax + 6f * _s),
                              Mathf.Round(panelW), Mathf.Round(panelH));
            _regionsMenu = r;

            // A dark shadow offset down and to the right, drawn before the panel so the panel
            // covers most of it.
            Fill(new Rect(r.x + 4f * _s, r.y + 8f * _s, r.width, r.height),
                 Color.black, 0.35f);
            Round(r, new Color(0.02f, 0.04f, 0.05f), 0.99f, 14f);
            RoundLine(r, Green, 0.6f, 14f);

            // Hover uses the current event's mouse position, so highlights follow the mouse on
            // every repaint.
            Vector2 m = Event.current.mousePosition;
            float yy = r.y + top;
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    int gi = row * cols + col;
                    // The last row may be short; the loop stops at the last group.
                    if (gi >= groups.Length) break;
                    var (title, codes) = groups[gi];
                    float gx = r.x + lineH + col * (innerW + gap);
                    Rect groupRect = new Rect(gx, yy, innerW, rowHeight[row]);
                    Round(groupRect, Color.white, 0.035f, 10f);

                    int visible = 0;
                    foreach (string c in codes) if (!Filter.HiddenRegions.Contains(c)) visible++;
                    // The header switch shows on when every region is visible, and its middle
                    // state when only some are.
                    bool all = visible == codes.Length;
                    Rect head = new Rect(groupRect.x, groupRect.y, groupRect.width, headH);
                    if (head.Contains(m)) Round(head, Green, 0.06f, 10f);

                    float hmy = head.y + headH / 2f;
                    Switch(new Rect(groupRect.x + 10f * _s, Mathf.Round(hmy - barH / 2f), box, barH),
                           all, visible > 0 && visible < codes.Length);
                    float tx = groupRect.x + 10f * _s + box + pad;
                    TextAt(tx, hmy, title, Small, Green, 1f, true);
                    string tail = $"{visible}/{codes.Length}";
                    TextAt(groupRect.xMax - 10f * _s - Width(tail, Small, false), hmy, tail, Small, Grey, 1f, false);
                    Fill(new Rect(groupRect.x + 10f * _s, head.yMax - 1f,
                                  groupRect.width - 20f * _s, Mathf.Max(1f, _s)), Green, 0.18f);
                    // The whole header is one hit that toggles the continent by its index.
                    _menuHits.Add((head, HitContinent, gi, null));

                    float ry = head.yMax + 3f * _s;
                    for (int i = 0; i < codes.Length; i++)
                    {
                        string c = codes[i];
                        bool on = !Filter.HiddenRegions.Contains(c);
                        Rect rowr = new Rect(groupRect.x, ry + i * rowH, groupRect.width, rowH);
                        if (rowr.Contains(m))
                            Round(new Rect(rowr.x + 4f * _s, rowr.y + 1f, rowr.width - 8f * _s, rowr.height - 2f),
                                  Green, 0.06f, 6f);
                        float cy = rowr.y + rowH / 2f;
                        Switch(new Rect(groupRect.x + 10f * _s, Mathf.Round(cy - barH / 2f), box, barH), on, false);

                        float nx = groupRect.x + 10f * _s + box + pad;
                        TextAt(nx, cy, Fit(RegionLabel(c), Small, false, nameW), Small, on ? Ink : Grey, 1f, false);

                        // the region's measured ping as four bars in its
                        // tier's colour; empty until one has been measured
                        int tier = BrowserModel.PingTier(RegionPing.Get(c));
                        Color tierColor = tier < 0 ? Grey : Tier[tier];
                        int dots = tier < 0 ? 0 : 4 - tier;
                        float bx = nx + nameW + pad, baseY = cy + 7f * _s;
                        for (int tb = 0; tb < 4; tb++)
                        {
                            // Bars are 5, 8, 11 and 14 units high (times _s), growing left to
                            // right and standing on a shared baseline.
                            float h = (5 + tb * 3) * _s;
                            Fill(new Rect(bx + tb * 6f * _s, baseY - h, 4f * _s, h),
                                 tb < dots ? tierColor : Empty, on ? 1f : 0.45f);
                        }

                        counts.TryGetValue(c, out int count);
                        // A dash when the current list has no lobby in that region.
                        string cnt = count > 0 ? count.ToString() : "–";
                        TextAt(groupRect.xMax - 10f * _s - Width(cnt, Small, false), cy, cnt, Small, Grey, 1f, false);
                        // A row's hit carries its region code, which ApplyMenu toggles.
                        _menuHits.Add((rowr, HitRegion, gi, c));
                    }
                }
                yy += rowHeight[row] + dotGap;
            }

            // the rule, then the one-button actions
            float barY = yy;
            float left = r.x + lineH;
            float btnH = Mathf.Round(24f * _s);
            Fill(new Rect(r.x + lineH, barY - dotGap / 2f,
                          r.width - lineH * 2f, Mathf.Max(1f, _s)), Green, 0.15f);
            // The buttons are chained left to right, each call returning the x where the next
            // starts.
            float bx1 = MenuButton(left, barY, btnH, "All", HitAll, m);
            float bx2 = MenuButton(bx1, barY, btnH, "None", HitNone, m);
            MenuButton(bx2, barY, btnH, "Good ping only", HitGoodPing, m);
        }

        // one of the three controls at the foot of the panel
        private static float MenuButton(float x, float y, float h,
                                        string label, int kind, Vector2 mouse)
        {
            float w = Mathf.Round(Width(label, Small, false) + 20f * _s);
            Rect r = new Rect(x, y, w, h);
            bool hot = r.Contains(mouse);
            if (hot) Round(r, Green, 0.10f, 7f);
            RoundLine(r, Green, hot ? 0.8f : 0.30f, 7f);
            Text(r, label, Small, hot ? Green : new Color(0.62f, 0.69f, 0.64f),
                 1f, false, TextAnchor.MiddleCenter);
            // Index -1: the foot buttons act on the whole filter, and ApplyMenu uses no index for
            // them.
            _menuHits.Add((r, kind, -1, null));
            // The next button starts 8*_s to the right of this one.
            return x + w + 8f * _s;
        }

        // a small switch: green when it's on, the knob in the middle when
        // only some of a whole continent is
        private static void Switch(Rect r, bool on, bool some)
        {
            // Half the height, given unscaled like the other corner radii, so the ends are fully
            // round.
            float pill = r.height / 2f / _s;
            Round(r, on || some ? Green : Empty, on ? 0.35f : (some ? 0.18f : 1f), pill);
            float kn = r.height - 4f * _s;
            // The knob is inset 2*_s: at the right end when on, in the middle when only some are
            // on, at the left when off.
            Round(new Rect(on ? r.xMax - 2f * _s - kn : (some ? r.center.x - kn / 2f : r.x + 2f * _s),
                           r.y + 2f * _s, kn, kn),
                  on ? Green : (some ? new Color(0.25f, 1f, 0.4f, 0.7f) : Grey), 1f, kn / 2f / _s);
        }

        // is a typing field the player is in
        public static bool Typing => _typing || _cpListening;

        private static bool Open
        {
            // Any exception reading the game's browser counts as closed.
            get { try { return _browser != null && _browser.IsOpen; } catch { return false; } }
        }

        // whether the game's lobby tab is the one showing
        private static bool OnJoinTab
        {
            get
            {
                try
                {
                    // Reading the tab can throw; any failure here counts as not on the join tab.
                    var tab = _browser.m_JoinLobbyTab;
                    if (tab == null) return false;
                    var now = _browser.CurrentlySelectedTab;
                    // Compares native pointers, so two managed wrappers of the same game tab count
                    // as equal; with no selected tab, the join tab's own active state decides.
                    if (now != null) return now.Pointer == tab.Pointer;
                    return tab.gameObject != null && tab.gameObject.activeInHierarchy;
                }
                catch { return false; }
            }
        }

        private static bool ModalUp
        {
            get
            {
                // If the modal state cannot be read, no modal is taken to be up.
                try { return ModalManager.ModalVisible; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Our browser is active only when the preference is on, it has not been marked broken, the
        /// game's browser is open and the join tab is showing.
        /// </summary>
        private static bool Active => Prefs.LobbyBrowser.Value && !_broken && Open && OnJoinTab;

        // we drew within the last half second
        private static bool Drawing => Time.unscaledTime - _drawnAt < 0.5f;

        public static void Tick()
        {
            // These two run every frame, even while the game's browser is closed.
            JoinTick();
            MenuTick();

            if (!Open)
            {
                // Runs once per close, tracked by _wasOpen: focus, typing, the open panel and any
                // drag are cleared, so the next opening starts from a clean state.
                if (_wasOpen)
                {
                    _wasOpen = false;
                    _typing = false;
                    _unsubscribed = false;
                    _searchFocus = false;
                    _regionsOpen = false;
                    _threatDrag = false;
                    _hostFocus = 0;
                }
                return;
            }

            if (!_wasOpen)
            {
                // First tick after opening: the scroll resets and a zero _nextSnapshot makes the
                // first snapshot happen on this same tick.
                _wasOpen = true;
                _scroll = 0;
                _nextSnapshot = 0;
                // Pings and friend lobbies are started only when the browser preference is on.
                if (Prefs.LobbyBrowser.Value)
                {
                    RegionPing.Start();
                    FriendLobbies.Refresh();
                }
                // The layout is logged once per run, and _logged keeps it from repeating on later
                // openings.
                if (!_logged) { _logged = true; LogLayout(); }
                LoadFilters();
                // Clearing _appliedSig and the access draft makes nothing carry over from the last
                // opening.
                _appliedSig = null;
                DropAccessDraft();
                LiveOpened();
            }

            // With the browser turned off, only the open and close bookkeeping above runs.
            if (!Prefs.LobbyBrowser.Value) return;

            HostTick();
            RegionPing.Tick();

            float now = Time.unscaledTime;
            if (now >= _nextSnapshot)
            {
                // A snapshot at most every 0.3 seconds of unscaled time, so the list keeps
                // updating when game time is scaled.
                _nextSnapshot = now + 0.3f;
                Snapshot();
            }

            LiveTick(now);
            JoinWaitTick(now);

            // Typing means the search field has focus while our browser is active, or a host field
            // has focus while the host panel is active.
            bool typing = (Active && _searchFocus) || (HostActive && _hostFocus != 0);
            // While typing, the game's own input handling is unsubscribed so keys reach our field;
            // _unsubscribed makes each switch happen once per change. A failed unsubscribe leaves
            // it false, so it is tried again on the next tick.
            if (typing && !_unsubscribed)
            {
                try { _browser.UnsubscribeToInputEvents(); _unsubscribed = true; } catch { }
            }
            else if (!typing && _unsubscribed)
            {
                // The flag is cleared even if resubscribing throws.
                try { _browser.SubscribeToInputEvents(); } catch { }
                _unsubscribed = false;
            }
            _typing = typing;
        }

        public static void LateTick()
        {
            // Hidden while ours is active and has drawn within half a second, or while a modal is
            // up; when neither holds, it is restored only if it was hidden.
            bool hide = (Active || HostActive) && (Drawing || ModalUp);
            try
            {
                if (hide) Hide();
                else if (_hiding) Unhide();
                DialogLateTick();
            }
            catch (Exception ex)
            {
                // Warned once, so a repeating failure does not log every frame.
                if (!_warned)
                {
                    _warned = true;
                    MelonLogger.Warning("[browser] could not hide the game's lobby list: " + ex.Message);
                }
            }
        }

        private static void Unhide()
        {
            _hiding = false;
            // The canvas group gets its alpha, interaction and raycast blocking back, and the
            // raycaster returns to the state saved in _raycasterWasOn.
            if (_group != null) { _group.alpha = 1f; _group.interactable = true; _group.blocksRaycasts = true; }
            if (_raycaster != null) _raycaster.enabled = _raycasterWasOn;
        }

        // ------------------------------------------------------------- reading

        private static void Snapshot()
        {
            var list = new List<LobbyInfo>();
            bool ordered = false;
            try
            {
                // The entries are read through the read-only list and collection interfaces via
                // TryCast; if the list is missing or a cast fails, the count is 0 and no rows are
                // read.
                Il2CppSystem.Collections.Generic.List<GUI_ServerListEntry> entries = _browser.m_EntryList;
                Il2CppSystem.Collections.Generic.IReadOnlyList<GUI_ServerListEntry> view =
                    entries?.TryCast<Il2CppSystem.Collections.Generic.IReadOnlyList<GUI_ServerListEntry>>();
                int count = entries?.TryCast<Il2CppSystem.Collections.Generic.IReadOnlyCollection<GUI_ServerListEntry>>()?.Count ?? 0;
                string me = VoicePeers.LocalKey;
                var now = DateTime.UtcNow;

                var given = new List<LobbyInfo>();
                // RowById is rebuilt on each snapshot, mapping each lobby id to the row it came
                // from.
                RowById.Clear();

                for (int i = 0; i < count; i++)
                {
                    GUI_ServerListEntry entry = view[i];
                    if (entry == null) continue;
                    LobbyInfo li = Read(entry, me, now);
                    if (li == null) continue;
                    given.Add(li);
                    NoteRowLooks(li);
                    if (!string.IsNullOrEmpty(li.Id)) RowById[li.Id] = entry;
                }

                // When ReadItems fills the list itself and returns true, the row lobbies are used
                // only for their looks and row map; otherwise the rows are the list, with the
                // player's own lobby added.
                ordered = ReadItems(list, me, now);
                if (!ordered) { list.AddRange(given); AddOwn(list, me, now); }
            }
            catch (Exception ex)
            {
                if (!_warned) { _warned = true; MelonLogger.Warning("[browser] could not read the lobby list: " + ex.Message); }
            }

            // An empty read soon after V2T asked for a search (within 5 seconds), while lobbies
            // are already known, is skipped, so the old list stays instead of flashing empty.
            if (list.Count == 0 && _pending && _all.Count > 0 && Time.unscaledTime - _liveAskedAt < 5f) return;
            // The first snapshot that gets past the check above counts as the answer to the
            // pending search.
            if (_pending)
            {
                // the answer to the search V2T asked for
                _pending = _liveAsked = false;
                _listSawPending |= _listSearching;
                _everLoaded = true;
                _lastResultsAt = _glowDownAt = Time.unscaledTime;
            }

            // one lobby can be listed twice: keep one row per id, in the
            // first one's place, holding the latest one's data
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            var deduped = new List<LobbyInfo>(list.Count);
            // With ids A, B, A this keeps two rows, A first holding the second A's data, then B;
            // lobbies with an empty id are all kept.
            foreach (var l in list)
            {
                if (string.IsNullOrEmpty(l.Id))
                    deduped.Add(l);
                else if (seen.TryGetValue(l.Id, out int at))
                    deduped[at] = l;
                else
                {
                    seen[l.Id] = deduped.Count;
                    deduped.Add(l);
                }
            }
            // Logged only when the deduplicated count differs from the last one logged, so the
            // same duplicates are not reported every 0.3 seconds.
            if (deduped.Count != list.Count && deduped.Count != _dupesLoggedAt)
            {
                _dupesLoggedAt = deduped.Count;
                MelonLogger.Msg($"[browser] the game's list holds {list.Count - deduped.Count} lobbies twice - shown once");
            }
            list = deduped;

            // NoteChanges sees the new list before _all is replaced, so the old one is still there
            // to compare against.
            NoteChanges(list, ordered);
            _all = list;
            _listVersion++;
            if (!_sampled && list.Count > 0) { _sampled = true; LogSample(); }
            _longestRun = 0;
            foreach (var l in list) _longestRun = Math.Max(_longestRun, l.Jumps);
            // Arrange's argument is true only when the live preference is on and no resort was
            // asked for; _resortNext is cleared after one use.
            Arrange(Prefs.BrowserLive.Value && !_resortNext);
            _resortNext = false;
        }

        // A lobby read from the session alone, as far as a session tells it.
        private static LobbyInfo FromListing(EpicSession s, string me, DateTime nowUtc)
        {
            LobbyInfo li = FromSession(s);
            // With no row to ask, fullness comes from the counts; a MaxPlayers of 0 is never full.
            li.Full = li.MaxPlayers > 0 && li.Players >= li.MaxPlayers;
            li.RegionText = RegionLabel(li.RegionCode);
            string ship = s.CurrentSpaceShipAssetGuid, mission = s.MissionDataAssetGUID;
            // Ship and mission names are known only if a row with the same GUID was read earlier,
            // since Read fills these maps.
            if (!string.IsNullOrEmpty(ship) && ShipByGuid.TryGetValue(ship, out string sn)) li.Ship = sn;
            if (!string.IsNullOrEmpty(mission) && MissionByGuid.TryGetValue(mission, out string mn)) li.MissionRaw = mn;
            li.Mission = BrowserModel.MissionName(li.MissionRaw, li.Threat);
            Finish(li, me, nowUtc);
            return li;
        }

        // The game's own list leaves out the lobby you are in. We read it from
        // the sessions this client already holds, and only when the list has
        // no row for it, so it is never shown twice.
        private static void AddOwn(List<LobbyInfo> list, string me, DateTime nowUtc)
        {
            try
            {
                ReactiveCollection<Il2CppKeepsake.HyperSpace.Online.Util.IOnlineSession> items = _browser.m_Data?.m_Items;
                int count = items?.Count ?? 0;
                string held = null;
                // If the held session id cannot be read it stays null, and only ownership by the
                // account can then mark a session as its own.
                try { held = _browser.m_NetworkSessionData?.m_SessionId?.Value; } catch { }
                for (int i = 0; i < count; i++)
                {
                    EpicSession s = items[i]?.TryCast<EpicSession>();
                    if (s == null) continue;
                    string id = s.Id ?? "", owner = s.OwnerId ?? "";
                    // an own game is one the game holds as the one it is in, or
                    // one the account itself owns
                    bool mine = (!string.IsNullOrEmpty(held) && string.Equals(id, held, StringComparison.OrdinalIgnoreCase))
                             || (!string.IsNullOrEmpty(me) && string.Equals(owner, me, StringComparison.OrdinalIgnoreCase));
                    if (!mine) continue;
                    // Skipped when the list already has a lobby with this id, compared ignoring
                    // case.
                    if (list.Exists(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))) continue;
                    LobbyInfo li = FromListing(s, me, nowUtc);
                    list.Add(li);
                    // Logged once, for the first own lobby added.
                    if (!_ownLogged) { _ownLogged = true; MelonLogger.Msg($"[browser] your own lobby added to the list (the game leaves it out): \"{li.Name}\"{(string.IsNullOrEmpty(li.Ship) ? ", ship not seen on another lobby yet" : "")}"); }
                }
            }
            catch (Exception ex)
            {
                if (!_ownWarned) { _ownWarned = true; MelonLogger.Warning("[browser] could not add your own lobby: " + ex.Message); }
            }
        }

        private static LobbyInfo FromSession(EpicSession s)
        {
            const string marker = "\u200B\u2060\u200B";   // the invisible tag a V2T lobby's name carries
            string raw = s.Name ?? "";
            // Null session fields become empty strings, and the marker sets V2T and is removed
            // from the shown name.
            return new LobbyInfo
            {
                Id = s.Id ?? "",
                V2T = raw.Contains(marker),
                Name = raw.Replace(marker, "").Trim(),
                Host = s.OwnerName ?? "",
                HostId = s.OwnerId ?? "",
                RegionCode = s.Region ?? "",
                Players = s.CurrentMemberCount,
                MaxPlayers = s.MaxMemberCount,
                Jumps = s.NumberOfJumps,
                Threat = s.ChallengeRating,
                Password = s.IsPasswordProtected,
            };
        }

        // one row of the game's list, read into a lobby
        private static LobbyInfo Read(GUI_ServerListEntry row, string me, DateTime nowUtc)
        {
            EpicSession session = row.m_SessionListItem?.TryCast<EpicSession>();
            // Rows with no session behind them return null and are skipped by Snapshot.
            if (session == null) return null;

            LobbyInfo l = FromSession(session);
            l.Row = row;
            // The row's own full flag is preferred; if reading it throws, fullness comes from the
            // counts.
            try { l.Full = row.IsFull; }
            catch { l.Full = l.MaxPlayers > 0 && l.Players >= l.MaxPlayers; }

            try { l.RegionText = StripTags(row.m_RegionName?.text); } catch { }
            // The region's shown name falls back to its code when the row gives none.
            if (string.IsNullOrWhiteSpace(l.RegionText)) l.RegionText = l.RegionCode;
            try { l.Ship = StripTags(row.m_ShipTypeName?.text); } catch { }
            try { l.MissionRaw = StripTags(row.m_ServerStatus?.text); } catch { }
            l.Mission = BrowserModel.MissionName(l.MissionRaw, l.Threat);

            // the threat icon's colour, when it has a visible one
            try
            {
                Material m = row.m_ChallengeRatingIconMaterial;
                if (m != null)
                {
                    Color c = m.GetColor(GUI_ServerListEntry.ThreatColorID);
                    // Kept only when the colour is visible (alpha above 0.05) and not near black
                    // (r + g + b above 0.2); otherwise ThreatR, ThreatG and ThreatB stay unset.
                    if (c.a > 0.05f && (c.r + c.g + c.b) > 0.2f) { l.ThreatR = c.r; l.ThreatG = c.g; l.ThreatB = c.b; }
                }
            }
            catch { }

            try
            {
                string sg = session.CurrentSpaceShipAssetGuid, mg = session.MissionDataAssetGUID;
                // Remembers names by asset GUID, so FromListing can name the ship and mission of a
                // lobby read without a row.
                if (!string.IsNullOrEmpty(sg) && !string.IsNullOrEmpty(l.Ship)) ShipByGuid[sg] = l.Ship;
                if (!string.IsNullOrEmpty(mg) && !string.IsNullOrEmpty(l.MissionRaw)) MissionByGuid[mg] = l.MissionRaw;
            }
            catch { }

            Finish(l, me, nowUtc);
            return l;
        }

        private static void Finish(LobbyInfo l, string me, DateTime nowUtc)
        {
            // a V2T lobby's level range comes from its crew's shared record,
            // and its name loses the level tag
            int cMin, cMax;
            // Only a V2T lobby with a shared crew record gets a level range; its name then drops
            // the level tag.
            if (l.V2T && CrewShare.LevelsFor(l.Id, l.HostId, out cMin, out cMax))
            {
                l.LevelMin = cMin;
                l.LevelMax = cMax;
                l.Name = BrowserModel.StripLevelTag(l.Name).TrimEnd();
            }
            l.Mine = !string.IsNullOrEmpty(me) && string.Equals(l.HostId, me, StringComparison.OrdinalIgnoreCase);
            // Out of level only for others' lobbies with a known range, that is LevelMin above 0.
            l.OutOfLevel = !l.Mine && l.LevelMin > 0 && !BrowserModel.FitsLobby(Prefs.MyLevel.Value, l.LevelMin, l.LevelMax);
            l.FriendName = l.Mine ? null : FriendLobbies.FriendFor(l.HostId);
            // Set only when the host is on record and was seen recently by IsRecent's measure.
            if (!l.Mine && RecentPlayers.TryGet(l.HostId, out var seen, out _) && BrowserModel.IsRecent(seen, nowUtc)) l.PlayedWith = seen;
            l.PingMs = RegionPing.Get(l.RegionCode);
            l.Crew = CrewShare.For(l.Id, l.HostId);
            if (l.Crew != null)
                for (int i = 1; i < l.Crew.Count; i++)
                    if (FriendLobbies.FriendForTail(l.Crew[i].IdTail) != null) { l.FriendInside = true; break; }
        }
    }
}
