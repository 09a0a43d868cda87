using System;
using System.Linq;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using Il2CppOptions = Il2CppGameGUI.Options;
using Il2CppModalButton = Il2CppKeepsake.Modal.ModalButton;
using Il2CppModalRequest = Il2CppKeepsake.Modal.ModalRequest;
using Il2CppInput = Il2CppKeepsake.HyperSpace.NewInputSystem.InputManager;

namespace V2T
{
    // Moving things around: drags that snap to the grid and the centre lines, a scale that
    // grows from whichever corner holds still, and a Done button at the bottom.
    internal static partial class BrowserUi
    {
        // Chat box: a free rectangle. It is dragged from its middle, or resized from any of its
        // four corners with the far edges held still; it stays on screen and above the input field.
        private static void DragChat(UnityEngine.Vector2 d, bool snap)
        {
            // _lRectFrom is the box as it stood when the drag began, so d must be the whole offset
            // since then, not a per-frame step.
            var r = _lRectFrom;
            float x = r.x, y = r.y, right = r.xMax, bottom = r.yMax;
            // Corner 0 moves every edge; 1 moves left and top, 2 right and top, 3 left and bottom,
            // and anything else right and bottom. The edges not named stay where they were.
            switch (_lCorner)
            {
                case 0: x += d.x; right += d.x; y += d.y; bottom += d.y; break;
                case 1: x += d.x; y += d.y; break;
                case 2: right += d.x; y += d.y; break;
                case 3: x += d.x; bottom += d.y; break;
                default: right += d.x; bottom += d.y; break;
            }
            // Minimums, in multiples of the chat's font size.
            int size = Hud.ChatFontSize;
            // With a font size of 20 the box can't shrink below 240 x 120 pixels.
            float minW = size * 12f, minH = size * 6f;
            // growW means the left edge is the one moving, and growH the top edge; the
            // minimum-size fix below pushes back only the moving edge.
            bool growW = _lCorner == 1 || _lCorner == 3, growH = _lCorner == 1 || _lCorner == 2;
            // A whole-box move snaps as one piece: whichever of its two edges lands nearer a line,
            // while the size stays exactly as it was.
            if (snap && _lCorner == 0)
            {
                float mw = right - x, mh = bottom - y;
                x = SnapEdges(x, mw, true);
                y = SnapEdges(y, mh, false);
                right = x + mw; bottom = y + mh;
            }
            else if (snap)
            {
                // A resize snaps only the edges the pointer carries, so the held edges never jump.
                if (growW) x = SnapLine(x, true); else right = SnapLine(right, true);
                if (growH) y = SnapLine(y, false); else bottom = SnapLine(bottom, false);
            }
            // A move clamps the position and keeps the size, so the box slides along the screen
            // edge instead of being squeezed.
            if (_lCorner == 0)
            {
                float mw = right - x, mh = bottom - y;
                x = Mathf.Clamp(x, 0f, Math.Max(0f, Screen.width - mw));
                // The lowest allowed top is the foot of the room left above the input field, less
                // the box height.
                y = Mathf.Clamp(y, 0f, Math.Max(0f, FieldRoomFoot() - mh));
                right = x + mw; bottom = y + mh;
            }
            else
            {
                // A resize clips each edge to the screen and to the field's room, and only then
                // restores the minimum, so the minimum wins over the clip.
                x = Math.Max(0f, x); y = Math.Max(0f, y);
                right = Math.Min(Screen.width, right); bottom = Math.Min(FieldRoomFoot(), bottom);
                if (right - x < minW)
                {
                    if (growW) x = right - minW; else right = x + minW;
                }
                if (bottom - y < minH)
                {
                    if (growH) y = bottom - minH; else bottom = y + minH;
                }
            }
            // Edges are rounded to whole pixels and not saved here; during a drag only the values
            // change.
            SetChatBox(Rect.MinMaxRect(Mathf.Round(x), Mathf.Round(y), Mathf.Round(right), Mathf.Round(bottom)), false);
        }

        // Resizing holds one corner still. The opposite one stays, on-screen, and the new scale
        // is whatever puts the grabbed corner down where the pointer is — when not snapping, the
        // scale comes out a round percentage.
        private static void DragPanel(Vector2 d, bool snap)
        {
            var entry = LayoutX(_lDrag);
            var entryY = LayoutY(_lDrag);
            var entryScale = LayoutScale(_lDrag);
            // Any of the three settings missing means the item has no layout entries, and the drag
            // does nothing.
            if (entry == null || entryY == null || entryScale == null) return;
            var r = _lRectFrom;
            if (_lCorner == 0)                                       // middle: move the whole thing
            {
                float nx = r.x + d.x, ny = r.y + d.y;
                if (snap) { nx = SnapEdges(nx, r.width, true); ny = SnapEdges(ny, r.height, false); }
                // Position is stored as a fraction of the screen, taken from the left or top edge
                // after clamping it on-screen.
                entry.Value = Mathf.Clamp(nx, 0f, Math.Max(0f, Screen.width - r.width)) / Screen.width;
                entryY.Value = Mathf.Clamp(ny, 0f, Math.Max(0f, Screen.height - r.height)) / Screen.height;
                return;
            }
            bool rightSide = _lCorner == 1 || _lCorner == 3;         // the two that stay put
            bool bottomSide = _lCorner == 1 || _lCorner == 2;
            // anchor is the held corner; away runs from it to the grabbed one, with signs pointing
            // outward.
            var anchor = new Vector2(rightSide ? r.xMax : r.x, bottomSide ? r.yMax : r.y);
            var away = new Vector2(rightSide ? -r.width : r.width, bottomSide ? -r.height : r.height);
            // The pointer's signed projection onto the away-diagonal: growing the box out this
            // way multiplies that distance from the other corner, factor = proj / diagonal².
            float factor = Vector2.Dot(away + d, away) / Math.Max(1f, away.sqrMagnitude);
            if (snap)
            {
                // The grabbed corner, carried along the box's diagonal, snaps to the nearer grid
                // line across or down, and the scale follows it.
                float cx = anchor.x + away.x * factor, cy = anchor.y + away.y * factor;
                // The grabbed corner, carried along the diagonal, is snapped on each axis; the
                // axis that needs the shorter jump sets the factor.
                float sx = SnapLine(cx, true), sy = SnapLine(cy, false);
                // An axis under a pixel wide is skipped, since dividing by it would blow the
                // factor up.
                if (Math.Abs(away.x) >= 1f && (Math.Abs(sx - cx) <= Math.Abs(sy - cy) || Math.Abs(away.y) < 1f)) factor = (sx - anchor.x) / away.x;
                else if (Math.Abs(away.y) >= 1f) factor = (sy - anchor.y) / away.y;
            }
            // The new scale stays between 0.6 and 1.8, whatever the pointer does.
            float ns = Mathf.Clamp(_lScaleFrom * factor, 0.6f, 1.8f);
            if (!snap)
            {
                ns = Mathf.Round(ns * 100f) / 100f;          // a percentage you can read
            }
            // The factor is worked back from the clamped, rounded scale so the box placed below
            // matches the scale stored. The 0.01 floor keeps a zero start scale from dividing by
            // zero.
            factor = ns / Math.Max(0.01f, _lScaleFrom);      // and the factor that comes out
            float w = r.width * factor, h = r.height * factor;
            entryScale.Value = ns;
            // A right-hand anchor puts the box's left edge at anchor.x − w; the box is then
            // clamped on-screen, so on a screen edge the held corner can shift.
            entry.Value = Mathf.Clamp(rightSide ? anchor.x - w : anchor.x, 0f, Math.Max(0f, Screen.width - w)) / Screen.width;
            entryY.Value = Mathf.Clamp(bottomSide ? anchor.y - h : anchor.y, 0f, Math.Max(0f, Screen.height - h)) / Screen.height;
        }

        // The grid: a twenty-fourth of the screen height, at least 24 pixels, laid out from the
        // two centre lines.
        private static float GridStep => Math.Max(24f, Mathf.Round(Screen.height / 24f));
        private static float SnapLine(float v, bool x)
        {
            float half = Mathf.Round((x ? Screen.width : Screen.height) / 2f);
            float g = GridStep;
            // Lines run out from the centre. At 1920 wide the centre is 960; with a 1080 height
            // the step is 45, so 1000 snaps to 1005.
            return half + Mathf.Round((v - half) / g) * g;
        }

        // An edge or a point snaps wherever it is cheaper; for a lump of size that means the
        // near edge or the far one, whichever is closer to a line.
        private static float SnapEdges(float lo, float size, bool x)
        {
            // a snaps the near edge; b snaps the far edge and steps back by the size. On a tie the
            // near edge wins.
            float a = SnapLine(lo, x), b = SnapLine(lo + size, x) - size;
            return Math.Abs(a - lo) <= Math.Abs(b - lo) ? a : b;
        }

        private static bool ShiftHeld()
        {
            // If the key check throws, snapping counts as off.
            try { return Hotkey.IsDown(16); } catch { return false; }
        }

        // The crew slider: nine segments across, starting at two players.
        private static void SetFaux(float mx)
        {
            // f is the pointer's place along the track as last laid out, 0 at the left end and 1
            // at the right; the Max guards a zero-width track.
            float f = (mx - _fauxTrack.x) / Math.Max(1f, _fauxTrack.width);
            // Nine segments give ten counts from FauxMin. With f = 0.3 that is FauxMin + 3; a
            // pointer past either end is clamped.
            _fauxPlayers = Mathf.Clamp(FauxMin + Mathf.RoundToInt(f * 9f), FauxMin, FauxMax);
        }

        // The one bar, bottom centre: Reset all, then Done.
        private static void LayoutToolbar()
        {
            float h = Mathf.Round(30 * _s), gap = Mathf.Round(8 * _s), pad = Mathf.Round(10 * _s);
            float w1 = Mathf.Round(Width("Reset all", Small, true) + 28 * _s);
            float w2 = Mathf.Round(Width("Done", Small, true) + 40 * _s);
            float total = pad + w1 + gap + w2 + pad, barH = h + pad * 2;
            _lBar = new Rect(Mathf.Round((Screen.width - total) / 2f), Mathf.Round(Screen.height - barH - 24 * _s), Mathf.Round(total), Mathf.Round(barH));
            _lResetAll = new Rect(_lBar.x + pad, _lBar.y + pad, w1, h);
            _lDone = new Rect(_lResetAll.xMax + gap, _lResetAll.y, w2, h);
        }

        // Visitor counts to preview: the label on the left, then the slider — nine segments,
        // a point per player, the bar up to the current count, a hand on it to drag — and the
        // count after it.
        private static void LayoutPlayers(Rect area, Vector2 m)
        {
            float cy = area.center.y;
            float gap = Mathf.Round(6 * _s);
            float labelW = Width("Players", CpTiny, true);
            float countW = Width("10", CpTiny, true);
            TextAt(area.x, cy, "Players", CpTiny, Ink, 1f, true);
            // The track takes what the label, the count and two gaps leave; the count's room is
            // measured on "10" so the track doesn't shift as the number changes.
            var track = new Rect(Mathf.Round(area.x + labelW + gap), Mathf.Round(cy - 3 * _s), Mathf.Round(area.width - labelW - gap * 2 - countW), Mathf.Round(6 * _s));
            Round(track, ToggleOff, 1f, 3f);
            RoundLine(track, ToggleOffLine, 1f, 3f);
            int count = 9;
            // count must stay 9 to match the nine segments SetFaux maps the pointer onto.
            float at = track.x + track.width * (_fauxPlayers - FauxMin) / count;
            if (at - track.x >= 1f) Round(new Rect(track.x, track.y, Mathf.Round(at - track.x), track.height), Green, 0.85f, 3f);
            float tick = Math.Max(2f, Mathf.Round(3 * _s));
            // i runs 0 to 9 inclusive: ten ticks, one per player count, lit up to the current one.
            for (int i = 0; i <= count; i++)
            {
                float px = track.x + track.width * i / count;
                bool on = FauxMin + i <= _fauxPlayers;
                Round(new Rect(Mathf.Round(px - tick / 2f), Mathf.Round(track.center.y - tick / 2f), tick, tick), on ? Ink : Grey, on ? 0.5f : 0.8f, 2f);
            }
            float hand = Mathf.Round(13 * _s);
            var knob = new Rect(Mathf.Round(at - hand / 2f), Mathf.Round(track.center.y - hand / 2f), hand, hand);
            var grabArea = new Rect(track.x - 8 * _s, area.y, track.width + 16 * _s, area.height);
            bool held = _fauxDrag || grabArea.Contains(m);
            Round(knob, Ink, 1f, 7f);
            RoundLine2(knob, Green, held ? 1f : 0.7f, 7f);
            TextAt(track.xMax + gap, cy, _fauxPlayers.ToString(), CpTiny, Green, 1f, true);
            // The track and its hit area are kept from this pass; SetFaux and the input handling
            // read them before the next one.
            _fauxTrack = track; _fauxHit = grabArea;
        }

        // The layout edit: the frames, the corners to grab, the name plates, and the Reset ticks.
        private static void LayoutEditDraw(Event e)
        {
            if (!_layoutEdit) return;
            // The toolbar is laid out first so its rectangles are current for this event's hit
            // tests.
            LayoutToolbar();                 // lays out the toolbar
            var m = e.mousePosition;
            LayoutReleaseGuard();
            var items = LayoutItems();       // sorted below: the bigger painted first, the smaller on top
            // Hit areas are cleared every pass and rebuilt by the label plates drawn below, so a
            // plate that isn't drawn leaves no clickable area.
            _lResetRects.Clear();
            _lLabelRects.Clear();
            _lTextHit = Rect.zero;
            _fauxHit = Rect.zero;
            // The grid is painted only on Repaint, under everything else.
            if (e.type == EventType.Repaint) DrawLayoutGrid(ShiftHeld());
            // Which one the pointer is on: the smaller of the two, so a bigger panel behind a
            // smaller one doesn't decide it — but only if the pointer is over it (the tightest
            // fit must accept it, not the chat's wide rectangle everywhere); an engaged drag
            // keeps deciding itself once the pointer slips off while it holds.
            var drag = _lDrag;
            if (drag == LayoutItem.None)
            {
                float bestArea = float.MaxValue;
                foreach (var it in items)
                {
                    var r0 = it.Item2;
                    // The strict less-than keeps the first of two items with equal areas.
                    if (Grabs(it.Item1, r0, m) && r0.width * r0.height < bestArea) { bestArea = r0.width * r0.height; drag = it.Item1; }
                }
            }
            // Largest first, so smaller frames paint over bigger ones; this sort runs after the
            // hover pick, which doesn't depend on order.
            items.Sort((a, b) => (b.Item2.width * b.Item2.height).CompareTo(a.Item2.width * a.Item2.height));
            foreach (var item in items)
            {
                var it = item.Item1; var r = item.Item2;
                bool active = it == drag || _lSel.Contains(it);
                Round(r, Green, active ? 0.09f : 0.05f, 6f);
                RoundLine2(r, Green, active ? 1f : 0.6f, 6f);
                // The chat's space: the rectangle under the box where the input field sits,
                // growing with the box.
                if (it == LayoutItem.Chat)
                {
                    var field = new Rect(r.x, Mathf.Round(r.yMax + Hud.ChatFieldGap), r.width, Mathf.Round(FieldHeight()));
                    Round(field, CpTroughDeep, 0.7f, 4f);
                    RoundLine(field, CpFrame, 0.55f, 4f);
                    TextAt(field.x + 10 * _s, field.center.y, "Chat input", CpTiny, CpSub, 1f, false);
                }
                // The grab corners: round marks, held ones drawn bigger.
                var pts = Corners(r);
                for (int c = 0; c < 4; c++)
                {
                    // A corner counts as held while it is being dragged, or, with no drag going,
                    // while the pointer is within 16·_s pixels of it (256·_s² squared).
                    bool held = (_lDrag == it && _lCorner == 1 + c) || (_lDrag == LayoutItem.None && (pts[c] - m).sqrMagnitude <= 256f * _s * _s);
                    float cs = Mathf.Round((held ? 18 : 14f) * _s);
                    var cr = new Rect(Mathf.Round(pts[c].x - cs / 2f), Mathf.Round(pts[c].y - cs / 2f), cs, cs);
                    Round(cr, Ink, 1f, cs / 2f / _s); // a full round, the same on every corner
                    RoundLine2(cr, Green, 1f, cs / 2f / _s);
                }
                LayoutLabel(it, r, m);
            }
            if (_marquee) // a rectangle in progress: the frames it reaches draw their selected face
            {
                var mr = MarqueeRect();
                if (mr.width >= 1f && mr.height >= 1f)
                {
                    Fill(mr, Green, 0.08f);
                    RoundLine(mr, Green, 0.85f, 2f);
                }
            }
            // The editing toolbar: Reset all, Done.
            Round(_lBar, CpBack, 0.85f, 10f);
            RoundLine(_lBar, CpFrame, 0.45f, 10f);
            bool ha = _lResetAll.Contains(m), hd = _lDone.Contains(m);
            Round(_lResetAll, CpTrough, 1f, 7f);
            RoundLine(_lResetAll, ha ? Muted : CpFrameHi, 1f, 7f);
            Text(_lResetAll, "Reset all", Small, Ink, 1f, true, TextAnchor.MiddleCenter);
            Round(_lDone, Green, hd ? 1f : 0.88f, 7f);
            Text(_lDone, "Done", Small, Ink, 1f, true, TextAnchor.MiddleCenter);
        }

        private static void LayoutLabel(LayoutItem it, Rect r, Vector2 m)
        {
            string name = LayoutName(it);
            string size = it == LayoutItem.Chat ? $"{r.width:F0} x {r.height:F0}"
                        : $"{Prefs.PanelScale(LayoutScale(it)) * 100f:F0} %";
            bool canReset = IsCustom(it);
            // The selected chat grows a text-size block beside the plate, and the crew panel
            // a slider for its visitor count.
            bool chatBlock = it == LayoutItem.Chat && (_lSel.Contains(LayoutItem.Chat) || _lDrag == LayoutItem.Chat || _sizeDrag);
            bool crewBlock = (it == LayoutItem.Crew || it == LayoutItem.Comms) && (_lSel.Contains(it) || _lDrag == it || _fauxDrag);
            float h = Mathf.Round((chatBlock || crewBlock ? 30 : 24) * _s), gap = Mathf.Round(8 * _s), pad = Mathf.Round(8 * _s);
            float nameW = Width(name, CpTiny, true), sizeW = Width(size, CpTiny, false);
            float resetW = canReset ? Mathf.Round(Width("Reset", CpTiny, true) + 16 * _s) : 0f;
            float blockW = chatBlock ? Mathf.Round(210 * _s) : (crewBlock ? Mathf.Round(200 * _s) : 0f);
            float w = Mathf.Round(pad + nameW + gap + sizeW + (blockW > 0 ? gap * 2 + blockW : 0f) + (canReset ? gap + resetW : 0f) + pad);
            // The plate sits above the frame; if that would rise within 4·_s of the top, it moves
            // just inside the frame's top instead.
            float ly = r.y - h - 6 * _s; if (ly < 4 * _s) ly = r.y + 6 * _s;
            // It is kept 4·_s from both side edges; when the plate is wider than the screen, the
            // left margin wins.
            float lx = Mathf.Clamp(r.x, 4 * _s, Math.Max(4 * _s, Screen.width - w - 4 * _s));
            var plate = new Rect(Mathf.Round(lx), Mathf.Round(ly), w, h);
            // The plate's rectangle is recorded every pass, even when it shows no Reset button.
            _lLabelRects[it] = plate;
            Round(plate, Color.black, 0.85f, 7f);
            RoundLine(plate, Green, 0.5f, 7f);
            float x = plate.x + pad;
            TextAt(x, plate.center.y, name, CpTiny, Green, 1f, true);
            TextAt(x + nameW + gap, plate.center.y, size, CpTiny, CpSub, 1f, false);
            if (chatBlock)
            {
                // The chat text size: a small A, the slider, a big A, and the percentage.
                LayoutTextSize(new Rect(Mathf.Round(x + nameW + gap + sizeW + gap * 2), plate.y, blockW, plate.height), m);
            }
            if (crewBlock)
            {
                LayoutPlayers(new Rect(Mathf.Round(x + nameW + gap + sizeW + gap * 2), plate.y, blockW, plate.height), m);
            }
            if (!canReset) return;
            // Reset sits flush right in the plate, inset by half the padding, and is only
            // registered as clickable when the item has something to reset.
            var reset = new Rect(Mathf.Round(plate.xMax - pad / 2f - resetW), Mathf.Round(plate.y + 3 * _s), resetW, Mathf.Round(h - 6 * _s));
            bool rh = reset.Contains(m);
            Round(reset, ToggleOff, 1f, 5f);
            RoundLine(reset, rh ? Muted : ToggleOffLine, 1f, 5f);
            Text(reset, "Reset", CpTiny, Ink, 1f, true, TextAnchor.MiddleCenter);
            _lResetRects[it] = reset;
        }

        // The size slider: a small A on the left, a big A on the right, the track between
        // them with the steps as ticks, the bar up to the current one, a hand on it.
        private static void LayoutTextSize(Rect area, Vector2 m)
        {
            float cy = area.center.y; float gap = Mathf.Round(6 * _s);
            int step = Prefs.UserTextSize;
            string pct = step.ToString() + " %";
            // The percentage's room is measured on a fixed sample, so the track length doesn't
            // change as the value does.
            float smallW = Width("A", CpTiny, true), bigW = Width("A", Small, true), pctW = Width("130 %", CpTiny, true);
            TextAt(area.x, cy, "A", CpTiny, Ink, 1f, true);
            float trackL = area.x + smallW + gap;
            float trackR = area.xMax - pctW - gap - bigW - gap;
            TextAt(trackR + gap, cy, "A", Small, Ink, 1f, true);
            TextAt(area.xMax - pctW, cy, pct, CpTiny, Green, 1f, true);
            var track = new Rect(Mathf.Round(trackL), Mathf.Round(cy - 3 * _s), Mathf.Round(trackR - trackL), Mathf.Round(6 * _s));
            int n = Prefs.HudScaleSteps.Length; int cur = Prefs.HudScaleIndex;
            Round(track, ToggleOff, 1f, 3f);
            RoundLine(track, ToggleOffLine, 1f, 3f);
            // Steps spread from end to end: the first at the left edge of the track, the last at
            // the right.
            float at = track.x + track.width * cur / (n - 1f);
            if (at - track.x >= 1f) Round(new Rect(track.x, track.y, Mathf.Round(at - track.x), track.height), Green, 0.85f, 3f);
            float tick = Math.Max(2f, Mathf.Round(3 * _s));
            for (int i = 0; i < n; i++)
            {
                float px = track.x + track.width * i / (n - 1f);
                Round(new Rect(Mathf.Round(px - tick / 2f), Mathf.Round(track.center.y - tick / 2f), tick, tick), i <= cur ? Ink : Grey, i <= cur ? 0.5f : 0.8f, 2f);
            }
            float hand = Mathf.Round(13 * _s);
            var knob = new Rect(Mathf.Round(at - hand / 2f), Mathf.Round(track.center.y - hand / 2f), hand, hand);
            var grabArea = new Rect(track.x - 8 * _s, area.y, track.width + 16 * _s, area.height);
            bool held = _sizeDrag || grabArea.Contains(m);
            Round(knob, Ink, 1f, 7f);
            RoundLine2(knob, Green, held ? 1f : 0.7f, 7f);
            _lTextTrack = track;
            // The hit area is the track plus 8·_s either side and the full plate height, so the
            // ends stay easy to grab.
            _lTextHit = new Rect(track.x - 8 * _s, area.y, track.width + 16 * _s, area.height);
        }

        // A full-screen grid: faint lines every snap step and the two midlines brighter, in
        // green. While snapping, the lines are drawn stronger.
        private static void DrawLayoutGrid(bool snapping)
        {
            float g = GridStep;
            float tick = snapping ? 0.1f : 0.045f;          // the snap lines: a quiet pale wash
            float midX = Mathf.Round(Screen.width / 2f), midY = Mathf.Round(Screen.height / 2f);
            // Starting at midX % g puts a line exactly on the centre. At 1920 wide with a step of
            // 45: 15, 60, … 960.
            for (float x = midX % g; x < Screen.width; x += g)
            {
                bool onMid = Math.Abs(x - midX) <= 0.5f;
                // The faint pass skips the midlines, which are drawn after in green.
                if (!onMid) Fill(new Rect(Mathf.Round(x), 0, 1, Screen.height), Color.white, tick);
            }
            for (float y = midY % g; y < Screen.height; y += g)
            {
                bool onMid = Math.Abs(y - midY) <= 0.5f;
                if (!onMid) Fill(new Rect(0, Mathf.Round(y), Screen.width, 1), Color.white, tick);
            }
            float w = Math.Max(1f, Mathf.Round(1.5f * _s));
            // The midline is centred on the pixel column by taking half its width off, rounded
            // down.
            Fill(new Rect(midX - Mathf.Floor(w / 2f), 0, w, Screen.height), Green, 0.28f);
            Fill(new Rect(0, midY - Mathf.Floor(w / 2f), Screen.width, w), Green, 0.28f);
        }

        // The HUD-layout notch: a dark tab with filleted corners at its foot, a glyph of four
        // boxes at its left and its label after it. It rises into view from the bottom centre
        // edge over about a fifth of a second; once it's fully up, clicking it opens the editor.
        private static void DrawLayoutNotch(Event e)
        {
            float now = Time.unscaledTime;
            // A negative _notchSince means the rise hasn't started; the first draw starts its
            // clock.
            if (_notchSince < 0f) _notchSince = now;
            float t = Mathf.Clamp01((now - _notchSince) / 0.22f);     // an ease-out rise
            // A cubic ease-out: at t = 0.5 the notch is already 87.5% up.
            float rise = 1f - (1 - t) * (1 - t) * (1 - t);
            float reveal = Mathf.Round(38 * _s);                      // how far it hides below the edge
            float tab = 14f;
            float pill = Mathf.Round(14 * _s), gap = Mathf.Round(9 * _s);
            float contentW = Mathf.Round(pill + gap + Width("HUD layout", Small, true) + 56 * _s);
            float x = Mathf.Round((Screen.width - contentW) / 2f);
            // baseY runs from the screen's bottom edge up to reveal pixels above it.
            float baseY = Mathf.Round(Screen.height - reveal * rise);
            // The extra tab height pushes the notch's lower corners below the screen edge, so its
            // foot meets the edge square.
            var bounds = new Rect(x, baseY, contentW, reveal + Mathf.Round(tab * _s));
            int pad = Math.Max(2, Mathf.RoundToInt(8 * _s));
            // The click area spans the fillets on both sides but only the visible height.
            var click = new Rect(x - pad - 1f, baseY, contentW + 2 * (pad + 1f), reveal);
            // Hover and clicks are ignored until the rise is complete.
            bool under = t >= 1f && click.Contains(e.mousePosition);
            Round(bounds, Color.black, 0.92f, tab);
            if (under) Round(bounds, Green, 0.2f, tab); // the whole notch lights together on hover
            // The fillet textures are drawn only on Repaint, and only once the notch shows more
            // than two pixels; the tint is restored afterwards.
            if (e.type == EventType.Repaint && baseY < Screen.height - 2f)
            {
                var prev = GUI.color;                 // the fillets on either side of the foot
                float shelfY = baseY + reveal - pad - 1f;
                var lL = new Rect(x - pad - 1f, shelfY, pad + 1f, pad + 1f);
                var lR = new Rect(x + contentW, shelfY, pad + 1f, pad + 1f);
                GUI.color = Paint(Color.black, 0.92f);
                GUI.DrawTexture(lL, Fillet(pad, false, false));
                GUI.DrawTexture(lR, Fillet(pad, false, true));
                if (under) { GUI.color = Paint(Green, 0.2f); GUI.DrawTexture(lL, Fillet(pad, false, false)); GUI.DrawTexture(lR, Fillet(pad, false, true)); }
                GUI.color = prev;
            }
            // The glyph at the notch's left edge — four small boxes.
            float pillX = x + Mathf.Round(28 * _s);
            float pillY = baseY + reveal / 2f;
            float dot = Mathf.Round(pill / 2f - 1 * _s), st = dot + 2 * _s;
            var ink = under ? Green : Ink;
            for (int i = 0; i < 4; i++)
                Round(new Rect(Mathf.Round(pillX + (i % 2) * st), Mathf.Round(pillY - pill / 2f + (i / 2) * st), dot, dot), ink, 0.9f, 1.5f);
            TextAt(pillX + pill + gap, pillY, "HUD layout", Small, ink, 1f, true);
            if (t >= 1f && GUI.Button(click, GUIContent.none, _invisible)) StartLayoutEdit();
        }

        // The chat shows its preview while the layout is unlocked, or in a session with the Esc
        // menu open while the text size is dragged or was touched in the last three seconds.
        internal static bool ChatPreviewing =>
            _layoutEdit || (Hud.InSession && EscOpen && (_sizeDrag || Time.unscaledTime - _sizeTouchedAt < 3f));

        private static int SizeStepAt(Rect track, int steps, float mx)
        {
            // With 5 steps and the pointer 120 px into a 200 px track: 0.6 · 4 = 2.4, so step 2;
            // the result is clamped to 0…steps−1.
            return Mathf.Clamp(Mathf.RoundToInt((mx - track.x) / Math.Max(1f, track.width) * (steps - 1)), 0, steps - 1);
        }

        private static void CpSetTextSize(int step)
        {
            // With no text-size setting, nothing changes and no time is stamped.
            if (Prefs.HudScale == null) return;
            Prefs.HudScale.Value = Prefs.HudScaleSteps[Mathf.Clamp(step, 0, Prefs.HudScaleSteps.Length - 1)];
            // This stamp keeps ChatPreviewing true for three seconds after the change.
            _sizeTouchedAt = Time.unscaledTime;
        }

        // A chat box of its own: a stored size and a position that isn't negative.
        internal static bool ChatBoxCustom =>
            Prefs.ChatBoxW != null && Prefs.ChatBoxW.Value > 0.02f && Prefs.ChatBoxH.Value > 0.02f
            && Prefs.ChatBoxX.Value >= 0f && Prefs.ChatBoxY.Value >= 0f;

        // The standard box: lined up with the game's input field where it can be found.
        internal static Rect ChatBoxStandard()
        {
            float scale = Prefs.ResolutionScale;
            float x = ChatBridge.TryHomeFieldRect(out var home) ? home.x : 57f * scale;
            float w = Math.Min(704f * scale, Math.Max(0f, Screen.width - x));
            return new Rect(Mathf.Round(x), Mathf.Round(630f * scale), Mathf.Round(w), Mathf.Round(443f * scale));
        }

        internal static Rect ChatBoxPixels
        {
            get
            {
                // Without usable stored values the standard box is used.
                if (!ChatBoxCustom) return ChatBoxStandard();
                float w = Mathf.Clamp01(Prefs.ChatBoxW.Value) * Screen.width;
                float h = Mathf.Clamp01(Prefs.ChatBoxH.Value) * Screen.height;
                // Stored fractions are clamped, so a box saved at another resolution still lands
                // on-screen.
                float x = Mathf.Clamp(Prefs.ChatBoxX.Value * Screen.width, 0f, Math.Max(0f, Screen.width - w));
                float y = Mathf.Clamp(Prefs.ChatBoxY.Value * Screen.height, 0f, Math.Max(0f, Screen.height - h));
                return new Rect(Mathf.Round(x), Mathf.Round(y), Mathf.Round(w), Mathf.Round(h));
            }
        }

        // Stored as fractions of the screen, so the box follows a resolution change.
        private static void SetChatBox(Rect r, bool save)
        {
            // Fractions of the current screen; ChatBoxPixels multiplies them back.
            Prefs.ChatBoxX.Value = r.x / Screen.width;
            Prefs.ChatBoxY.Value = r.y / Screen.height;
            Prefs.ChatBoxW.Value = r.width / Screen.width;
            Prefs.ChatBoxH.Value = r.height / Screen.height;
            if (!save) return;
            // A failed save is ignored; the values stay set for this run.
            try { MelonPreferences.Save(); } catch { }
            MelonLogger.Msg($"[panel] chat box -> {r.x:F0},{r.y:F0} {r.width:F0} x {r.height:F0} (of {Screen.width} x {Screen.height})");
        }

        // The lowest the box may reach: the input field and its gap still fit beneath it.
        private static float FieldRoomFoot()
        {
            // 4 pixels are kept clear below the input field.
            return Screen.height - FieldHeight() - Hud.ChatFieldGap - 4f;
        }

        private static float FieldHeight()
        {
            // Without the game's field, its height is taken as 40 px at a 1440 height, scaled: 30
            // px at 1080.
            if (!ChatBridge.TryHomeFieldRect(out var home)) return Mathf.Round(40f * Screen.height / 1440f);
            return home.height;
        }

        // The input field sits under the chat box in a session with the chat HUD on, and goes
        // back to its own place otherwise.
        internal static void ChatFieldLate()
        {
            if (Hud.InSession && Prefs.ChatHud.Value)
            {
                ChatBridge.PlaceInputField(ChatBoxPixels, Hud.ChatFieldGap);
                return;
            }
            // A null rectangle hands the field back to its own place.
            ChatBridge.PlaceInputField(null, 0f);
        }

        // While the layout is unlocked the Esc menu fades out and lets clicks through; it comes
        // back as it was afterwards.
        private static void HidePauseMenu(bool hide)
        {
            try
            {
                // _pmHidden stops a second hide from taking the zeroed values as the ones to
                // restore.
                if (hide && !_pmHidden)
                {
                    var menu = EscMenu;
                    if (menu == null) return;
                    var go = menu.gameObject;
                    // An existing CanvasGroup is reused, and its settings are saved so they come
                    // back exactly as they were.
                    _pmGroup = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
                    _pmAlpha = _pmGroup.alpha;
                    _pmRaycasts = _pmGroup.blocksRaycasts;
                    _pmInteractable = _pmGroup.interactable;
                    _pmGroup.alpha = 0f;
                    _pmGroup.blocksRaycasts = false;
                    _pmGroup.interactable = false;
                    _pmHidden = true;
                    MelonLogger.Msg("[panel] the Esc menu steps aside while the HUD layout is unlocked (\"" + go.name + "\")");
                }
                else if (!hide && _pmHidden)
                {
                    // The group is left on the menu; only its three values are put back.
                    _pmHidden = false;
                    if (_pmGroup != null)
                    {
                        _pmGroup.alpha = _pmAlpha;
                        _pmGroup.blocksRaycasts = _pmRaycasts;
                        _pmGroup.interactable = _pmInteractable;
                    }
                    _pmGroup = null;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[panel] the Esc menu could not step aside: " + ex.Message);
                // After a failure nothing counts as hidden, so the next call tries again.
                _pmHidden = false;
            }
        }

        // A recent two-button question where the first button is pressed and the second one is
        // the cancel key: that press is the "yes".
        private static bool IsJoinYes(int count, int index, Il2CppModalButton pressed, Il2CppModalButton next)
        {
            // A question counts only for 120 seconds after it was asked.
            if (_asked == null || Time.unscaledTime - _askedAt > 120f) return false;
            // Only a two-button question with the first button pressed can be the yes.
            if (count != 2 || index != 0 || pressed == null || next == null) return false;
            const Il2CppInput.InputKeys cancelKey = (Il2CppInput.InputKeys)41;
            try
            {
                // Reading the input keys can throw; that counts as not a yes.
                return pressed.m_InputKey != cancelKey && next.m_InputKey == cancelKey;
            }
            catch { return false; }
        }

        private static void StartJoin(LobbyInfo l, Il2CppModalRequest ask)
        {
            // With no lobby or no question, nothing is started.
            if (l == null || ask == null) return;
            StartFollow(l, ask.Pointer, "Joining");
        }
    }
}
