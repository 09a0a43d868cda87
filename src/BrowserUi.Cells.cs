using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppKeepsake.Modal;

namespace V2T
{
    /// <summary>The multiplayer browser's window: draws BrowserModel's rows and handles clicks.</summary>
    internal static partial class BrowserUi
    {
        private static void DrawLobbyCell(LobbyInfo l, float x, float w,
                                          float cy, float a)
        {
            float right = x + w;
            float gap = 7 * _s;
            bool hasFriend = l.FriendName != null;
            string host = hasFriend ? l.FriendName : l.Host;
            // 17 px at scale: the 13 px person icon plus 4 px of space.
            float hostIcon = hasFriend ? 13 * _s + 4 * _s : 0f;

            // The host gets at most 200 px at scale, or 35% of the cell; at w 400 and `_s` 1 that
            // is 140.
            if (!string.IsNullOrEmpty(host))
                host = Fit(host, Small, hasFriend,
                           Mathf.Min(200 * _s, w * 0.35f));
            string flewT = l.PlayedWith.HasValue
                ? BrowserModel.FlewTogether(l.PlayedWith.Value, DateTime.UtcNow) : null;
            float padW   = l.Password ? 16 * _s : 0f;
            float hostW  = string.IsNullOrEmpty(host)
                ? 0f : hostIcon + Width(host, Small, hasFriend) + gap;
            float flewW  = flewT == null ? 0f : GreenPuckWidth(flewT) + gap;
            float v2tW   = l.V2T ? GreenPuckWidth("V2T") + gap : 0f;
            // "Your lobby" leads the tags, then the others.
            float mineW  = l.Mine ? GreenPuckWidth(YourLobby) + gap : 0f;
            string levelT = l.LevelMin > 0
                ? BrowserModel.LevelPuck(l.LevelMin, l.LevelMax) : null;
            float levelW  = levelT == null ? 0f : GreenPuckWidth(levelT) + gap;

            // This is what is left for the name once the padlock, host and every tag are reserved.
            // The widths must match what the right-to-left drawing below subtracts.
            float nameMax = right - x - padW - hostW - flewW - v2tW - levelW - mineW;
            // When the name would get under 90 px at scale, tags are dropped in this order. A
            // friend host is never dropped.
            if (nameMax < 90 * _s && flewW > 0)            // shed "flew" first,
            {
                nameMax += flewW;  flewW = 0f;  flewT = null;
            }
            if (nameMax < 90 * _s && hostW > 0 && !hasFriend)   // then the host.
            {
                nameMax += hostW;  hostW = 0f;  host = null;
            }
            // The name always gets at least 40 px at scale, even when less is left.
            string name = Fit(string.IsNullOrEmpty(l.Name) ? "(no name)" : l.Name,
                              Body, false, Mathf.Max(40 * _s, nameMax));

            // New since launch: the name washes out and the lock-mark rings gold.
            var seen = SeenOf(l);
            float t = Time.unscaledTime;
            if (seen != null)
            {
                var r = new Rect(x - 4 * _s, cy - 12 * _s,
                                 Width(name, Body, false) + 8 * _s, 24 * _s);
                ChangeWash(r, Ink, t - seen.NameAt, a);
                // The gold wash on the name is only for lobbies without a padlock; a locked lobby
                // rings its padlock instead.
                if (!l.Password) ChangeWash(r, LockGold, t - seen.LockAt, a);
            }
            x += TextAt(x, cy, name, Body, Ink, a);

            if (l.Password)
            {
                // A padlock right after the name, ringing gold once on appearing.
                float p = 12 * _s;
                var br = new Rect(x + 5 * _s, cy - p * 0.5f - 1 * _s, p, p);
                Icon(br, Padlock, LockGold, a);
                if (seen != null) ChangeRing(br, LockGold, t - seen.LockAt, 8f, 3f, 1f);
                x += padW;
            }

            float end = right;
            // From here on, each item takes its width off `end`, draws there, then takes the gap,
            // in the same order the widths were reserved.
            if (!string.IsNullOrEmpty(host) && hostW > 0)
            {
                end -= Width(host, Small, hasFriend);
                if (seen != null)
                    ChangeWash(new Rect(end - 4 * _s, cy - 11 * _s,
                                        Width(host, Small, hasFriend) + 8 * _s,
                                        22 * _s),
                               hasFriend ? FriendBlue : Ink, t - seen.HostAt, a);
                TextAt(end, cy, host, Small, hasFriend ? FriendBlue : Grey, a, hasFriend);
                if (hasFriend)
                {
                    float fs = 13 * _s;
                    end -= hostIcon;
                    Icon(new Rect(end, cy - fs / 2, fs, fs), Person, FriendBlue, a);
                }
                end -= gap;
            }
            // Tags from the right: "Your lobby", then the rest.
            if (l.Mine)
            {
                end -= GreenPuckWidth(YourLobby);
                StatusPuck(end, cy, YourLobby, YourYellow, a, 0.22f, 0.75f);
                end -= gap;
            }
            if (flewT != null)
            {
                end -= GreenPuckWidth(flewT);
                GreenPuck(end, cy, flewT, a);
                end -= gap;
            }
            if (l.V2T)
            {
                end -= GreenPuckWidth("V2T");
                GreenPuck(end, cy, "V2T", a);
                if (seen != null)
                    ChangeRing(PuckRect(end, cy, "V2T"), Green, t - seen.TagAt,
                               10f, 7f, 1f);
                end -= gap;
            }
            if (levelT != null)
            {
                // The level range, amber when out of range.
                float lw = GreenPuckWidth(levelT);
                // This is the leftmost tag, so no gap is taken after it.
                StatusPuck(end - lw, cy, levelT,
                           l.OutOfLevel ? FailAmber : Green, a, 0.14f, 0.4f);
                if (seen != null)
                    ChangeRing(PuckRect(end - lw, cy, levelT),
                               l.OutOfLevel ? FailAmber : Green, t - seen.LevelAt,
                               10f, 7f, 1f);
            }
        }

        /// <summary>How wide a GreenPuck tag reads.</summary>
        private static float GreenPuckWidth(string label)
        {
            // There are 9 px at scale on each side, plus 1 px for the offset copy of the label. A
            // 30 px label at `_s` 1 gives 49 px, rounded to whole pixels.
            return Mathf.Round(9f * _s + Width(label, Small) + 1f + 9f * _s);
        }

        /// <summary>The on-screen puck GreenPuck(x, cy, label, ...) draws.</summary>
        private static Rect PuckRect(float x, float cy, string label)
        {
            // This must stay the same as the rect GreenPuck builds, or the rings drift off the
            // pucks.
            float h = Mathf.Round(22f * _s);
            return new Rect(Mathf.Round(x), Mathf.Round(cy - h / 2f),
                            GreenPuckWidth(label), h);
        }

        /// <summary>A small green tag; returns its width.</summary>
        private static float GreenPuck(float x, float cy, string label, float a)
        {
            float h = Mathf.Round(22f * _s), w = GreenPuckWidth(label);
            // Whole pixels, so the edges land on the pixel grid.
            var r = new Rect(Mathf.Round(x), Mathf.Round(cy - h / 2f), w, h);
            Round(r, Green, 0.14f * a, 7f);
            // The outline, stronger than the fill.
            RoundLine2(r, Green, 0.4f * a, 7f);

            // The label sits a little high so it centres optically.
            float ty = r.y + h / 2f - 0.6f * _s;
            float tx = r.x + 9 * _s;
            // A faint copy one pixel right thickens the label; the +1 in GreenPuckWidth makes room
            // for it.
            TextAt(tx + 1, ty, label, Small, Green, 0.55f * a);
            TextAt(tx, ty, label, Small, Green, a);
            return w;
        }

        private static Rect DrawPlayers(LobbyInfo l, float x, float cy, float a)
        {
            // Negative counts draw as 0. A count above max lights every seat but still reads, say,
            // "18/16".
            int max = Math.Max(0, l.MaxPlayers);
            int count = Math.Max(0, l.Players);
            string count_text = count + "/" + max;                // e.g. "7/16"
            // Every row reserves the width of "16/16", so the seat blocks line up down the list.
            float cw = Width("16/16", Body);  // a fixed width
            float left = x;

            // A headcount the player opened the window to is carried over: drawn
            // already there, then the new count breathes back to full brightness.
            var seen = SeenOf(l);
            float t = Time.unscaledTime;
            float since = seen != null ? t - seen.SeatsAt : -1f;
            // The previous count is shown only within WashTime of the change. Outside it shown
            // equals count, and nothing animates.
            int shown = (seen != null && since >= 0f && since < WashTime)
                      ? seen.SeatsFrom : count;
            if (shown != count)
                ChangeWash(new Rect(x - 5 * _s, cy - 11 * _s,
                                    Width(count_text, Body) + 10 * _s,
                                    22 * _s),
                           count > shown ? Ink : GoneRed, since, a);

            TextAt(x, cy, count_text, Body, Ink, a);
            x += cw + 8 * _s;                     // a wider gap, for clearer groups

            float block_left = x;
            // Squares are drawn only for caps of 1 to 16. Otherwise only the count is drawn.
            if (max > 0 && max <= 16)
            {
                // A solid square per seat — full brightness when taken, dim when
                // empty — with a larger gap between them.
                float w = 7 * _s, h = 13 * _s, gap = 3 * _s;
                for (int i = 0; i < max; i++)
                {
                    var r = new Rect(x + i * (w + gap), cy - h / 2, w, h);
                    bool taken = i < count;
                    bool friend = taken && SeatFriend(l, i) != null;
                    if (friend)
                    {
                        float gapB = 2.5f * _s, grow = 5 * _s;   // three layers: lit,
                        Round(new Rect(r.x - grow, r.y - grow,    // then the outline,
                                       r.width + grow * 2, r.height + grow * 2),
                              FriendBlue, 0.12f * a, 5f);         // then the fill
                        Round(new Rect(r.x - gapB, r.y - gapB,
                                       r.width + gapB * 2, r.height + gapB * 2),
                              FriendBlue, 0.28f * a, 4f);
                    }
                    var col = taken ? (friend ? FriendBlue : Ink) : Empty;
                    // Seats from the old count up to the new one appeared, and seats from the new
                    // count up to the old one left. With shown 5 and count 7, seats 5 and 6
                    // appear.
                    bool appeared = taken && i >= shown;
                    bool left_off = !taken && i < shown;
                    if (appeared)                              // someone new joined:
                        col = Color.Lerp(Empty, col,           // grow in and settle
                                         Mathf.Clamp01(since / SeatIn));
                    else if (left_off)                        // someone left
                        col = LostColour(Ink, since);
                    Round(r, col, a, 2f);
                    if (appeared)                        // ... while the square swells
                        ChangeRing(r, friend ? FriendBlue : Ink, since, 9f, 2f, 1f);
                    else if (left_off)                    // ... a red wash expands,
                        ChangeRing(r, GoneRed, since, 7f, 2f, 0.8f);   // then fades
                    // Just joined a friend's lobby: their seat rings blue once.
                    if (seen != null && friend && !appeared
                        && (seen.FriendsNew & (1 << i)) != 0)
                        ChangeRing(r, FriendBlue, t - seen.FriendAt, 9f, 2f, 1f);
                }
                // The cap ring below leaves off the gap after the last square.
                x = block_left + max * (w + gap);

                // ... and a big lit ring if the cap itself is new (a 15->16 bump).
                if (seen != null)
                    ChangeRing(new Rect(block_left - 2 * _s, cy - h / 2 - 2 * _s,
                                        x - block_left - gap + 4 * _s, h + 4 * _s),
                               Ink, t - seen.MaxAt, 8f, 4f, 1f);
            }

            return new Rect(left - 4 * _s, cy - 15 * _s,
                            x - left + 8 * _s, 30 * _s);
        }

        /// <summary>The friend in the given seat, or null.</summary>
        private static string SeatFriend(LobbyInfo l, int seat)
        {
            if (l.Crew != null)
                return seat < l.Crew.Count
                    ? FriendLobbies.FriendForTail(l.Crew[seat].IdTail) : null;
            // Without a crew list, only seat 0 can be a friend, named by FriendName.
            return seat == 0 ? l.FriendName : null;
        }

        /// <summary>A pop-out card for the lobby under the pointer: the headcount
        /// and every known player's level, the host marked.</summary>
        private static void DrawCrewCard(LobbyInfo l, Rect seats)
        {
            var rows = new List<(int Level, string Name, bool Friend, bool Host)>();
            if (l.Crew != null)
                foreach (CrewMember m in l.Crew)
                {
                    string pal = FriendLobbies.FriendForTail(m.IdTail);
                    rows.Add((m.Level, pal ?? m.Name, pal != null, m.Host));
                }
            else
            {
                int hl = 0;
                // Without a crew list there is one host row. A level of 0 or less shows as "?".
                if (!string.IsNullOrEmpty(l.Host))
                    PlayerLevels.TryGet(l.Host, out hl);
                rows.Add((hl,
                    l.FriendName ?? (string.IsNullOrEmpty(l.Host) ? "?" : l.Host),
                    l.FriendName != null, true));
            }

            string head = $"In this lobby ({l.Players}/{l.MaxPlayers})";
            float pad = 12 * _s, rowh = 26 * _s;
            float chipW = 30 * _s, chipH = 19 * _s, fri = 13 * _s;
            float w = Width(head, Small, true);
            foreach (var rr in rows)
                w = Math.Max(w, chipW + 8 * _s
                    + (rr.Friend ? fri + 4 * _s : 0f)
                    + Width(rr.Name, Body, rr.Friend)
                    + (rr.Host ? 8 * _s + Width("host", Small, false) : 0f));
            // The card is capped at 40% of the screen width; longer names are cut below.
            w = Math.Min(w + pad * 2, Screen.width * 0.4f);
            float h = pad * 2 + rowh * (rows.Count + 1);
            // The card sits right of the seats, but is pulled left to stay 8 px at scale inside
            // the screen.
            float x = Mathf.Min(seats.xMax + 10 * _s, Screen.width - w - 8 * _s);
            float y = Mathf.Clamp(seats.y - 6 * _s, 8 * _s, Screen.height - h - 8 * _s);

            var panel = new Rect(x, y, w, h);
            Round(panel, new Color(0.03f, 0.05f, 0.06f), 0.97f, 7f);
            RoundLine(panel, Green, 0.55f, 7f);

            float lx = x + pad, cy = y + pad + rowh * 0.5f;
            TextAt(lx, cy, head, Small, Green, 1f, true);
            cy += rowh;
            foreach (var row in rows)
            {
                var chip = new Rect(lx, cy - chipH / 2, chipW, chipH);
                bool known = row.Level > 0;
                var rc = known ? PlayerLevels.RankColor(row.Level) : Grey;
                Round(chip, rc, 0.22f, 5f);
                RoundLine(chip, rc, 0.9f, 5f);
                Text(chip, known ? row.Level.ToString() : "?", Small, rc, 1f,
                     true, TextAnchor.MiddleCenter);
                float tx = lx + chipW + 8 * _s;
                if (row.Friend)
                {
                    Icon(new Rect(tx, cy - fri / 2, fri, fri), Person, FriendBlue, 1f);
                    tx += fri + 4 * _s;
                }
                string nm = Fit(row.Name, Body, row.Friend,
                                x + w - pad - tx
                                - (row.Host ? Width("host", Small) + 8 * _s : 0f));
                tx += TextAt(tx, cy, nm, Body, row.Friend ? FriendBlue : Ink,
                             1f, row.Friend);
                if (row.Host)
                    TextAt(tx + 8 * _s, cy, "host", Small, Grey, 1f);
                cy += rowh;
            }
        }

        /// <summary>The lobby's ping as four bars, then its region.</summary>
        private static void DrawRegion(LobbyInfo l,
                                       float x, float w, float cy, float a)
        {
            int t = BrowserModel.PingTier(l.PingMs);
            var col = t < 0 ? Grey : Tier[t];

            float bw = 4 * _s, bg = 2 * _s;
            float baseY = cy + 7 * _s;               // bottoms aligned, not centred
            // Tiers 0 to 3 run from close to very far, and light 4 - t bars, so far (2) lights
            // two. A negative tier means unknown: grey, with none lit.
            int lit = t < 0 ? 0 : 4 - t;
            for (int i = 0; i < 4; i++)
            {
                // Bar heights are 5, 8, 11 and 14 px at scale, all standing on baseY.
                float bh = (5f + i * 3f) * _s;
                Fill(new Rect(x + i * (bw + bg), baseY - bh, bw, bh),
                     i < lit ? col : Empty, a);
            }

            float tx = x + 4 * (bw + bg) + 6 * _s;
            string s = Fit(string.IsNullOrEmpty(l.RegionText)
                           ? "?" : l.RegionText, Body, false, x + w - tx);
            // A region that changed washes behind its text.
            var seen = SeenOf(l);
            if (seen != null)
                ChangeWash(new Rect(tx - 4 * _s, cy - 11 * _s,
                                    Width(s, Body, false) + 8 * _s,
                                    22 * _s),
                           col, Time.unscaledTime - seen.RegionAt, a);
            TextAt(tx, cy, s, Body, col, a);
        }

        private static void DrawShip(LobbyInfo l,
                                     float x, float w, float cy, float a)
        {
            if (string.IsNullOrEmpty(l.Ship)) return;

            var shape = BrowserModel.KindOf(l.Ship) switch
            {
                ShipKind.Hammerhead => HammerheadGlyph,
                ShipKind.Catamaran  => CatamaranGlyph,
                ShipKind.Dart       => DartGlyph,
                _                   => ShipGlyph,
            };
            Color col;
            if (BrowserModel.KindOf(l.Ship) == ShipKind.Hammerhead)
                col = HammerheadRed;
            else if (BrowserModel.KindOf(l.Ship) == ShipKind.Catamaran)
                col = CatamaranBlue;
            else if (BrowserModel.KindOf(l.Ship) == ShipKind.Dart)
                col = DartGreen;
            else
                col = ShipPalette[BrowserModel.ShipColour(l.Ship, ShipPalette.Length)];

            float h = Mathf.Round(34 * _s);
            float bw = Mathf.Round(Mathf.Min(w, ShipPuckWidth));
            var r = new Rect(Mathf.Round(x), Mathf.Round(cy - h / 2), bw, h);
            Round(r, col, 0.13f * a, 7f);                        // the ship's own hull colour

            // The clip outline centres on its own vertices: shift it into the puck.
            Vector2 mn = GlyphMin(shape);
            float gs = 51 * _s;
            float iconPad = 4 * _s;                   // where the icon starts

            GUI.BeginGroup(r);                       // the hull, clipped to the puck
            // Subtracting the glyph's min puts its top-left point at iconPad. The x scale is 1.5
            // times the height, so min.x is scaled by the same 1.5. Inside the group, coordinates
            // are relative to r and drawing is clipped to it.
            Icon(new Rect(iconPad - mn.x * gs * 1.5f, iconPad - mn.y * gs,
                          gs * 1.5f, gs), shape, col, 0.24f * a);
            GUI.EndGroup();

            string label = Fit(l.Ship, Small, false,
                               bw - 20 * _s - 1f);
            var tc = Color.Lerp(col, Color.white, 0.45f);    // readable, still the hull colour
            TextAt(r.x + 10 * _s + 1, cy, label, Small, tc, 0.55f * a);
            TextAt(r.x + 10 * _s, cy, label, Small, tc, a);

            // First time this ship is seen this session: a bigger hull outline.
            var seen = SeenOf(l);
            if (seen != null)
                ChangeRing(r, col, Time.unscaledTime - seen.ShipAt, 12f, 7f, 1f);
        }

        /// <summary>The smallest x and y of a glyph's points, cached per glyph.</summary>
        private static Vector2 GlyphMin(float[][] shape)
        {
            // The cache is keyed by the array reference. Changing a glyph's points after first use
            // leaves its old minimum.
            if (_glyphMin.TryGetValue(shape, out var cached)) return cached;
            // The mins start at 1, so a glyph whose points all lie above 1 reports 1.
            float mx = 1f, my = 1f;
            foreach (var p in shape)
                if (p != null)
                    for (int i = 0; i + 1 < p.Length; i += 2)
                    {
                        mx = Math.Min(mx, p[i]);
                        my = Math.Min(my, p[i + 1]);
                    }
            var m = new Vector2(mx, my);
            _glyphMin[shape] = m;
            return m;
        }

        /// <summary>Twelve chevrons for the lobby's progress: lit up to its
        /// jumps, the head breathing and ringing.</summary>
        private static void DrawJumps(LobbyInfo l,
                                      float x, float cy, float a)
        {
            int dots, head;
            BrowserModel.JumpProgress(l.Jumps, _longestRun, 12,
                                      out dots, out head);
            float w   = 8 * _s, h = 13 * _s;   // bigger, and a wider gap
            float gap = 1.5f * _s;
            // 2.5132742 is 2π / 2.5, so beat runs 0 to 1 to 0 once every 2.5 s.
            float beat = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.5132742f); // ~2.5s
            const int shown = 12;

            var seen = SeenOf(l);
            float since = seen != null ? Time.unscaledTime - seen.JumpsAt : -1f;
            int litTo = dots;           // how far green reached before the climb
            // Inside the window, litTo is how far the earlier jump count reached. Chevrons from
            // dots up to litTo were lit before and now fade. When the count went up, that range is
            // empty.
            if (since >= 0f && since < 1.6099999f)
            {
                int hi; BrowserModel.JumpProgress(seen.JumpsFrom, _longestRun, shown, out litTo, out hi);
            }
            for (int i = 0; i < shown; i++)
            {
                var r = new Rect(x + i * (w + gap), cy - h / 2, w, h);
                if (i == head)                                   // the head breathes
                    Icon(r, Chevron, Green, a * (0.45f + 0.55f * beat));
                else if (i >= dots && i < litTo)                 // newly changed
                    Icon(r, Chevron, LostColour(Green, since), a);
                else
                    Icon(r, Chevron, i < dots ? Green : Empty, a);
            }
            // A head outside 0..11 means there is no head, and no ring is drawn.
            if (head >= 0 && head < shown)          // the head's ring
                ChevronRing(x + head * (w + gap) + w / 2, cy, since, a);
        }

        private static void DrawMission(LobbyInfo l,
                                        float x, float cy, float a)
        {
            int blocks = 10;
            int lit = BrowserModel.ThreatLit(l.Threat, blocks);
            Color col = MissionColour(l);

            var seen = SeenOf(l);
            float since = seen != null ? Time.unscaledTime - seen.MissionAt : -1f;
            bool changing = since >= 0f && since < MissionWindow;
            Color missionCol = col;
            // Only the drawn colour crossfades from MissionFrom. missionCol keeps the final colour
            // for the ring below.
            if (changing && since < MissionIn)           // the number crossfades colour
                col = Color.Lerp(seen.MissionFrom, col, since / MissionIn);
            // Whole pixels throughout, so fills and outlines stay crisp.
            float h = Mathf.Round(34 * _s);
            float badgeW = Mathf.Round(28 * _s);   // the threat number's cap
            float bodyW = MissionBodyWidth;         // the mission's grey speech panel
            float bord = Mathf.Max(1f, Mathf.Round(2f * _s));
            float x0 = Mathf.Round(x), cy0 = Mathf.Round(cy - h / 2f);

            // The whole thing tints with the threat colour; unlit blocks stay dim.
            Round(new Rect(x0, cy0, badgeW + bodyW, h), col, a, 7f);
            // A negative threat shows as 0.
            Text(new Rect(x0, cy0, badgeW, h), Math.Max(0, l.Threat).ToString(),
                 Body, new Color(0.04f, 0.055f, 0.07f), a,
                 true, TextAnchor.MiddleCenter);

            var bub = new Rect(x0 + badgeW, cy0 + bord,           // just inside the rim
                               bodyW - bord, h - 2 * bord);
            Round(bub, MissionBubble, a, 5f);
            float px = Mathf.Round(6 * _s);
            float trackW = bub.width - px * 2f;
            float edgeLine = Mathf.Max(1f, Mathf.Round(2f * _s));
            float barH = Mathf.Max(2f, Mathf.Round(5f * _s));
            float barY = cy0 + Mathf.Round(21f * _s);
            string title = l.Mission ?? "";
            if (title.Length > 0)
            {
                string fitted = Fit(title, Small, false, trackW - 1f);
                float td = cy0 + Mathf.Round(11.9f * _s);
                TextAt(bub.x + px + 1, td, fitted, Small, Ink, 0.55f * a);
                TextAt(bub.x + px, td, fitted, Small, Ink, a);
            }
            else
                barY = Mathf.Round(bub.y + (bub.height - barH) / 2f);  // no title: centred

            // The blocks share the track so that the last one ends exactly at its edge. With
            // trackW 100 and edgeLine 2, bw is 10.2 and each block is 8.2 wide with 2 px gaps. The
            // last block's right edge is px + 102 - 2 = px + 100.
            float bw = (trackW + edgeLine) / blocks;
            for (int i = 0; i < blocks; i++)
            {
                float bx = Mathf.Round(bub.x + px + i * bw);
                float r = Mathf.Round(bub.x + px + (i + 1) * bw - edgeLine);
                float f = i < lit ? 1f : 0f;
                // New blocks start in turn: block i waits `(i - LitFrom) * BlockStep` after the
                // change, then fills over BlockIn.
                if (changing && i < lit && i >= seen.LitFrom)     // new blocks fill in turn
                    f = Mathf.Clamp01((since - (i - seen.LitFrom) * BlockStep) / BlockIn);
                else if (changing && i >= lit && i < seen.LitFrom)    // lost blocks fade
                    f = 1f - Mathf.Clamp01(since / BlockOut);
                Round(new Rect(bx, barY, r - bx, barH),
                      f >= 0.999f ? col : Color.Lerp(Empty, col, f), a, 1f);
            }
            // A change rings the whole badge.
            if (changing)
                ChangeRing(new Rect(x0, cy0, badgeW + bodyW, h),
                           missionCol, since, 12f, 7f, 1f);
        }

        /// <summary>A lobby's threat colour: green at none, the mission's own
        /// colour when known, else the threat scale.</summary>
        private static Color MissionColour(LobbyInfo l)
        {
            // No threat is always green, even when a quest colour is known. A negative ThreatR
            // means no quest colour.
            if (l.Threat <= 0) return Green;
            if (l.ThreatR >= 0f)            // the mission's actual quest colour
                return new Color(l.ThreatR, l.ThreatG, l.ThreatB);
            int lit = BrowserModel.ThreatLit(l.Threat, 10);
            // lit - 1 is clamped, so 0 lit blocks use the first scale colour and overflow uses the
            // last.
            return ThreatScale[Mathf.Clamp(lit - 1, 0, ThreatScale.Length - 1)];
        }

        /// <summary>The summary line and the ping legend.</summary>
        private static void DrawFooter(float x, float y, float w)
        {
            // Lobbies in the three lists on screen; a lower count than _all adds "N shown".
            int shown = _friends.Count + _public.Count + _locked.Count;  // what's on screen
            string summary = $"{_all.Count} lobbies"
                + (shown != _all.Count ? $", {shown} shown" : "")
                + "  ·  click a lobby to join  ·  click a column to sort";
            TextAt(x, y + 10 * _s, summary, Small, Grey, 1f);

            // From the right edge: very far down to close.
            float right = x + w, cy = y + 10 * _s;
            // Entries chain right to left. Each returns the right edge for the next one, and Tier
            // needs at least four colours.
            right = Legend(right, cy, "very far", Tier[3]);
            right = Legend(right, cy, "far",      Tier[2]);
            right = Legend(right, cy, "fine",     Tier[1]);
            Legend(right, cy, "close", Tier[0]);
        }

        /// <summary>Draws one ping legend entry ending at right; returns the left edge.</summary>
        private static float Legend(float right, float cy, string label, Color c)
        {
            float tw = Width(label, Small);
            float dot = 9 * _s;
            float tx = right - tw;
            TextAt(tx, cy, label, Small, c, 1f);
            Fill(new Rect(tx - dot - 5 * _s, cy - dot / 2, dot, dot), c, 1f);
            // The dot sits 5 px left of the label, leaving 15 px at scale before the next entry.
            return tx - dot - 20 * _s;
        }

        // ---- The game's dialogs ----

        /// <summary>The modal on screen, or null.</summary>
        private static Il2CppKeepsake.Modal.ModalRequest CurrentRequest
        {
            get
            {
                try
                {
                    // Any failure reading the game's modal state counts as no modal.
                    return Il2CppKeepsake.Modal.ModalManager.ModalVisible
                        ? Il2CppKeepsake.Modal.ModalManager.CurrentModal : null;
                }
                catch { return null; }
            }
        }

        /// <summary>Whether a dialog is a plain prompt: one with no content prefabs.</summary>
        private static bool Drawable(Il2CppKeepsake.Modal.ModalRequest r)
        {
            // A cast that fails returns null: treat that as no prefabs.
            if ((object)r == null) return false;
            try
            {
                var p = r.m_ContentPrefabs?.TryCast<
                    Il2CppSystem.Collections.Generic.IReadOnlyCollection<
                        UnityEngine.GameObject>>();
                // Comparing as object checks the reference itself. A missing or empty prefab list
                // makes a plain prompt, and any failure makes it not drawable.
                return (object)p == null || p.Count == 0;
            }
            catch { return false; }
        }

        private static GUI_Modal ModalView()
        {
            // A found view is kept; the search runs again only while none is held. With an
            // unsorted search, any one of several views may be taken.
            if (_modalView != null) return _modalView;
            try
            {
                var all = UnityEngine.Object.FindObjectsByType<GUI_Modal>(
                    FindObjectsSortMode.None);
                if (all != null && all.Length > 0) _modalView = all[0];
            }
            catch { }
            return _modalView;
        }

        // While one of this window's dialogs is up, the game's own view is made
        // invisible and click-through and its input field kept focused;
        // afterwards it is shown again.
        private static void DialogLateTick()
        {
            float t = Time.unscaledTime;
            // The view stays hidden only while _dialogAt is under half a second old. Once it stops
            // being refreshed, the else branch shows the view again.
            if (ModalUp && t - _dialogAt < 0.5f)
            {
                GUI_Modal g = ModalView();
                if (g == null) return;
                // The CanvasGroup is added once and fetched again only if it was lost.
                if (_modalGroup == null || _modalGroup.gameObject == null)
                {
                    var go = g.gameObject;
                    _modalGroup = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
                }
                _modalGroup.alpha          = 0f;          // hidden and click-through,
                _modalGroup.blocksRaycasts = false;       // but the view stays
                // It stays interactable so its input field can still take focus and keys, while
                // blocksRaycasts off lets clicks pass through.
                _modalGroup.interactable   = true;          // active
                _modalHidden = true;
                var req = CurrentRequest;
                if (req != null && req.m_HasInputField && t >= _nextFocus)
                {
                    // Focus is retried at most every 0.2 s.
                    _nextFocus = t + 0.2f;
                    var input = g.m_InputField;
                    if (input != null && !input.isFocused)
                        input.ActivateInputField();
                }
            }
            else if (_modalHidden)
            {
                // _modalHidden makes the restore run once, not every frame.
                _modalHidden = false;
                if (_modalGroup != null)
                {
                    _modalGroup.alpha          = 1f;
                    _modalGroup.blocksRaycasts = true;
                    _modalGroup.interactable   = true;
                }
            }
        }

        /// <summary>One of this window's dialogs pressed: the native path does
        /// cleanup and hides it, and a join goes off right behind.</summary>
        private static void DialogPressed(Il2CppKeepsake.Modal.ModalRequest req,
                                           string title, string label,
                                           string how, bool joining)
        {
            LeavePressed(req, label);
            _pressedReq = req.Pointer;
            // StartJoin must read _asked before it is cleared on the next line.
            if (joining) StartJoin(_asked, req);
            _asked = null;
            MelonLoader.MelonLogger.Msg("[browser] dialog \"" + title
                                   + "\": " + label + " (" + how + ")");
        }
        // ---- Drawing primitives ----

        private static void Styles()
        {
            if (_label == null)
            {
                _label = new GUIStyle
                {
                    wordWrap = false, richText = false,
                    clipping = TextClipping.Clip,
                };
                // White text lets GUI.color alone set the colour.
                _label.normal.textColor = Color.white;   // colour comes from GUI.color
                _invisible = new GUIStyle();             // the click regions' style
            }
            if (_labelSize != Body)
                _labelSize = Body;
        }

        // Every size scales with the window.
        private static int Body => Mathf.RoundToInt(16f * _s);
        private static int Small => Mathf.RoundToInt(13f * _s);
        private static int Big => Mathf.RoundToInt(20f * _s);

        private static GUIStyle Sized(int size, bool bold, TextAnchor align)
        {
            // One style is changed on every call, so a returned style holds its settings only
            // until the next Sized or Width call.
            _label.fontSize  = size;             // one shared style, so
            _label.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            _label.alignment = align;            // each caller sets its own
            return _label;
        }

        private static float Width(string text, int size, bool bold = false)
        {
            return Sized(size, bold, TextAnchor.MiddleLeft)
                .CalcSize(new GUIContent(text)).x;
        }

        /// <summary>Draws text in the given box. `a` fades it out: 1 is opaque.</summary>
        private static void Text(Rect r, string text, int size, Color c, float a,
                                 bool bold = false, TextAnchor align = TextAnchor.UpperLeft)
        {
            // GUI.color is put back, so later IMGUI calls are not tinted.
            var keep = GUI.color;
            GUI.color = Paint(c, a);
            GUI.Label(r, text, Sized(size, bold, align));
            GUI.color = keep;
        }

        /// <summary>Draws text left-aligned at x, vertically centred on cy, in
        /// a label its own width. Returns the text's width.</summary>
        private static float TextAt(float x, float cy, string text,
                                    int size, Color c, float a,
                                    bool bold = false)
        {
            float w = Width(text, size, bold);
            // The label is 1.5 times the font size tall and 2 px wider than the text, so clipping
            // does not cut the last glyph.
            float h = size * 1.5f;
            Text(new Rect(x, cy - h / 2, w + 2, h), text, size, c, a, bold,
                 TextAnchor.MiddleLeft);
            return w;
        }

        /// <summary>Cuts text to fit max pixels, with an ellipsis.</summary>
        private static string Fit(string text, int size, bool bold, float max)
        {
            // Null comes back as "", so callers can always measure and draw the result.
            if (string.IsNullOrEmpty(text) || Width(text, size, bold) <= max)
                return text ?? "";

            // Widest prefix that still fits, by binary search.
            int lo = 0, hi = text.Length;
            while (lo < hi)
            {
                // The midpoint rounds up, so `lo = mid` always moves forward; with `(lo + hi) / 2`
                // the search would stop moving once `hi == lo + 1`. Throughout, a prefix of length
                // `lo` (with its ellipsis) fits, so `lo` ends as the longest such prefix, provided
                // the width only grows with length.
                int mid = (lo + hi + 1) / 2;
                if (Width(text.Substring(0, mid).TrimEnd() + "...", size, bold) <= max)
                    lo = mid;
                else
                    hi = mid - 1;
            }
            // When not even one character fits, plain "..." comes back, even if it is wider than
            // max.
            return lo > 0 ? text.Substring(0, lo).TrimEnd() + "..." : "...";
        }

        /// <summary>Dims the colour, greys it out in mono mode, then fades it
        /// by alpha.</summary>
        private static Color Paint(Color c, float a)
        {
            // Dimming scales RGB and keeps alpha.
            if (_dim < 1f)
                c = new Color(c.r * _dim, c.g * _dim, c.b * _dim, c.a);
            if (!_mono)
                return new Color(c.r, c.g, c.b, c.a * a);
            // Mono uses the 0.299 / 0.587 / 0.114 luminance weights, darkened by 0.7; pure green
            // becomes a grey of about 0.41.
            float lum = (c.r * 0.299f + c.g * 0.587f + c.b * 0.114f) * 0.7f;
            return new Color(lum, lum, lum, c.a * a);
        }

        private static void Fill(Rect r, Color c, float a)
        {
            var keep = GUI.color;
            GUI.color = Paint(c, a);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = keep;
        }

        /// <summary>A fill with rounded corners that reaches its rectangle's edges.</summary>
        internal static void Round(Rect r, Color c, float a = 1f, float radius = 9f)
        {
            NineSlice(r, c, a, radius, _fills, false);
        }

        /// <summary>An outline with the same corners as Round's fills.</summary>
        internal static void RoundLine(Rect r, Color c, float a = 1f, float radius = 9f)
        {
            NineSlice(r, c, a, radius, _lines, true);
        }

        /// <summary>An outline like RoundLine's, with a ring two pixels thick
        /// at scale.</summary>
        internal static void RoundLine2(Rect r, Color c, float a = 1f, float radius = 9f)
        {
            NineSlice(r, c, a, radius, _lines2, true, ring: 2f * _s);
        }

        private static void NineSlice(Rect r, Color c, float a, float radius,
                                      Dictionary<int, GUIStyle> cache, bool outline,
                                      float ring = 0f)
        {
            // Nothing is built or painted outside Repaint, so layout and input passes leave
            // GUI.color and the cache alone.
            if (Event.current.type != EventType.Repaint) return;   // only when painting
            int rad = Mathf.Max(1, Mathf.RoundToInt(radius * _s));
            // The radius is at most half the shorter side minus one, and never below 1. A 22 px
            // puck with radius 7 at `_s` 1 keeps 7. A 6 px-high rect gets floor(3) - 1 = 2, and
            // anything 3 px or less gets 1.
            rad = Mathf.Max(1, Mathf.Min(rad, Mathf.FloorToInt(Mathf.Min(r.width, r.height) / 2) - 1));
            // The cache is keyed by radius only, so one dictionary holds one kind of corner (fill,
            // line or thick line). A texture Unity has since destroyed compares equal to null and
            // is rebuilt.
            if (!cache.TryGetValue(rad, out var skin)
                || skin.normal.background == null)
            {
                // The texture side is `rad * 2 + 4`, and the borders are `rad + 1` on each side,
                // so only a 2 px middle stretches. At rad 7 that is an 18 px texture with 8 px
                // borders.
                var tex = RoundTexture(rad * 2 + 4, rad,
                                       outline ? Mathf.Max(1, ring > 0 ? ring : _s) : 0f);
                skin = new GUIStyle { border = new RectOffset(rad + 1, rad + 1,
                                                              rad + 1, rad + 1) };
                skin.normal.background = tex;
                cache[rad] = skin;
            }
            var keep = GUI.color;
            GUI.color = Paint(c, a);
            skin.Draw(r, false, false, false, false);
            GUI.color = keep;
        }
    }
}
