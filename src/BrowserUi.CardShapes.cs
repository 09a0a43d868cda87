using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace V2T;

// Crew cards of the pause-menu browser: a level tab, the name line with its status marks, and a
// detail bar over the voice meter.
internal static partial class BrowserUi
{
    // Card outline: a translucent body inset by the ring, the ring itself as a closed nine-slice
    // loop, and the tab block on the left.
    private static void CardShape(Rect r, Color col, float fade, float k, float block)
    {
        // The pad is at least 1 px, so the ring's inset still shows at small scales.
        var pad = Math.Max(1f, Mathf.Round(2f * k));
        var cell = new Rect(r.x + block + pad, r.y + pad, r.width - block - 2f * pad, r.height - 2f * pad);
        Round(cell, MissionBubble, CardBodyAlpha * fade, R(7f, k));
        var body = new Rect(r.x + block, r.y, r.width - block, r.height);

        // The corner radius is capped at half the shorter side less one, and kept at least 1, so
        // opposite corners never meet.
        var rad = R(9f, k);
        var maxR = Math.Min(body.width, body.height) / 2f - 1f;
        rad = (int)Math.Max(1f, Math.Min(Mathf.RoundToInt(rad * _s), Mathf.FloorToInt(maxR)));
        var arm = rad + 1f;
        // The same ring is drawn twice through clips. The first hides a column arm wide on the
        // left; the second shows only that column below the top arm. Neither draws the top-left
        // corner, which is squared off below.
        GUI.BeginGroup(new Rect(body.x + arm, body.y, body.width - arm, body.height));
        NineSlice(new Rect(-arm, 0, body.width, body.height), col, fade, R(9f, k), _cardRings, true, pad);
        GUI.EndGroup();
        GUI.BeginGroup(new Rect(body.x, body.y + arm, arm, body.height - arm));
        NineSlice(new Rect(0, -arm, body.width, body.height), col, fade, R(9f, k), _cardRings, true, pad);
        GUI.EndGroup();

        // Square off the top-left corner where the tab meets the body.
        Fill(new Rect(body.x, body.y, arm, pad), col, fade);
        Fill(new Rect(body.x, body.y + pad, pad, arm - pad), col, fade);

        // The tab block covers the top half of the card: a card 60 px tall gives 30.
        var bottomR = Mathf.Round(r.height / 2f);
        // Textures are drawn only on Repaint.
        if (Event.current.type == EventType.Repaint)
        {
            var nr = Mathf.Max(1, Mathf.RoundToInt(R(7f, k) * _s));
            // The inner fillet's radius stays within half the body cell's shorter side less one.
            nr = Mathf.Max(1, Mathf.Min(nr, Mathf.FloorToInt(Math.Min(cell.width, cell.height) / 2f) - 1));
            var oldNub = GUI.color;
            GUI.color = Paint(col, fade);
            GUI.DrawTexture(new Rect(cell.x, cell.y, nr + 1, nr + 1), Fillet(nr, true, true));
            var rr = Mathf.Max(1, Mathf.RoundToInt(4f * k));
            // A small fillet sits just left of the body, at the foot of the tab.
            GUI.DrawTexture(new Rect(body.x - rr - 1, r.y + bottomR, rr + 1, rr + 1), Fillet(rr, true, false));
            GUI.color = oldNub;
        }
        GUI.BeginGroup(new Rect(r.x, r.y, block, bottomR));
        // The shape is 30k wider than the group, so its right corners are clipped away and only
        // the left ones stay round.
        Round(new Rect(0, 0, block + 30 * k, bottomR), col, fade, R(7f, k));
        GUI.EndGroup();
    }

    // The level number inside the tab, "?" while it is unknown.
    private static void TabLevel(Rect r, int level, float k, float block, float fade)
    {
        var slot = new Rect(r.x, r.y, block, Mathf.Round(r.height / 2f));
        var text = level > 0 ? level.ToString() : "?";
        // The size never drops below 8 px.
        var size = Math.Max(8, Mathf.RoundToInt(14f * k));

        // A soft dark halo from four diagonal taps, then a tighter eight-way outline.
        var o = Math.Max(1f, Mathf.Round(k));
        var sp = 2f * o;
        for (var i = 0; i < 4; i++)
        {
            var dx = (i & 1) == 0 ? -sp : sp;
            var dy = (i & 2) == 0 ? -sp : sp;
            Text(new Rect(slot.x + dx, slot.y + dy, slot.width, slot.height), text, size, CardInk, 0.2f * fade, true, TextAnchor.MiddleCenter);
        }

        // The eight neighbours in turn: i 0 is right, 2 down, 4 left and 6 up, with odd i on the
        // diagonals between.
        for (var i = 0; i < 8; i++)
        {
            var dx = i == 0 || i == 1 || i == 7 ? o : (i == 3 || i == 4 || i == 5 ? -o : 0f);
            var dy = i == 1 || i == 2 || i == 3 ? o : (i == 5 || i == 6 || i == 7 ? -o : 0f);
            Text(new Rect(slot.x + dx, slot.y + dy, slot.width, slot.height), text, size, CardInk, 0.45f * fade, true, TextAnchor.MiddleCenter);
        }

        Text(slot, text, size, Color.white, fade, true, TextAnchor.MiddleCenter);
    }

    private static VoiceHud.Speaker? VoiceOf(CrewCard card, VoiceHud.Speaker[] crew)
    {
        // A card matches on Id when both have one, or on name, and the first match wins. Because
        // && binds before ||, a name match counts even when both IDs are set and differ.
        foreach (var c in crew)
            if (c.Key != null && card.Id != null && string.Equals(c.Key, card.Id, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.Name, card.Name, StringComparison.OrdinalIgnoreCase))
                return c;
        return null;
    }

    // A hover pill on the name line that toggles this player's mute: red "Mute" while audible,
    // green "Unmute" once muted.
    private static void CardMuteButton(Rect r, float end, float cy,
        bool muted, string key, string name, int small, float k, float fade)
    {
        var label = muted ? "Unmute" : "Mute";
        var col = muted ? Green : HudRed;
        var gl = Mathf.Round(13f * k);     // speaker sized to the name line, as the link icons are
        var bh = Mathf.Round(20f * k);
        var w = Mathf.Round(gl + Width(label, small, true) + 16f * k);
        var rr = new Rect(Mathf.Round(end - w),
                          Mathf.Round(cy - bh / 2f),
                          w, bh);
        Round(rr, col, 0.2f * fade, R(6f, k));
        RoundLine2(rr, col, 0.8f * fade, R(6f, k));
        Icon(new Rect(rr.x + 6f * k, Mathf.Round(cy - gl / 2f), gl, gl), muted ? IcSpk : IcSpkOff, col, fade);
        TextAt(rr.x + 6f * k + gl + 4f * k, cy, label, small, col, fade, true);
        // The click zone reaches a little past the pill.
        if (GUI.Button(new Rect(rr.x - 4f * k, rr.y - 4f * k, rr.width + 8f * k, rr.height + 8f * k), GUIContent.none, _invisible))
            PlayerMutes.Toggle(key, name);
    }

    // Red microphone crossed out to hide voice/mic state.
    private static float MicOffMark(float end, float cy, float k, float fade)
    {
        var g = Mathf.Round(14f * k);
        Icon(new Rect(Mathf.Round(end - g), Mathf.Round(cy - g / 2f), g, g), IcMicOff, HudRed, fade);
        // Returns the next free right edge: the icon's width plus a 6k gap.
        return end - g - 6f * k;
    }

    // Red headphones crossed out: this player has their hearing off.
    private static float HearOffMark(float end, float cy, float k, float fade)
    {
        var g = Mathf.Round(14f * k);
        Icon(new Rect(Mathf.Round(end - g), Mathf.Round(cy - g / 2f), g, g), IcPhonesOff, HudRed, fade);
        return end - g - 6f * k;
    }

    // The station text's line, midway between the card top and the name, nudged up by 0.06em.
    private static float StationLine(Rect bub, float barY, int size) =>
        Mathf.Round((bub.y + barY) / 2f - 0.06f * size);

    private static void StationText(float x, float cy, string text, int size, float fade)
    {
        TextAt(x, cy, text, size, StationInk, fade, false);
        TextAt(x + 1f, cy, text, size, StationInk, StationWeight * fade, false); // bold, as the game's role labels are
    }

    // Width of a CardTag pill plus its trailing gap.
    private static float TagW(string text, int small, float k) =>
        Mathf.Round(Width(text, small, true) + 12f * k) + 5f * k;

    // The mute pill's width, reserved on the name line while the pill shows.
    private static float MutePillW(bool muted, int small, float k) =>
        Mathf.Round(Mathf.Round(13f * k) + Width(muted ? "Unmute" : "Mute", small, true) + 16f * k);

    // Shares the room on a line between a name and a station text: both fit when they can,
    // otherwise the name keeps at least 0.62 of the room.
    private static void SplitLine(float room, float wantName, float wantStation,
        out float nameMax, out float stationMax)
    {
        // With no room, both get nothing.
        if (room <= 0f) { nameMax = 0f; stationMax = 0f; return; }
        // When both fit, each gets a pixel of slack over what it asked for.
        if (wantName + wantStation <= room) { nameMax = wantName + 1f; stationMax = wantStation + 1f; return; }
        // Otherwise the station gives way, but the name never gets less than 0.62 of the room
        // unless it needs less. Room 200, name 150 and station 100 give the name 124 and the
        // station 76.
        var nm = Math.Min(wantName, Math.Max(room - wantStation, room * 0.62f));
        nameMax = nm;
        stationMax = Math.Max(0f, room - nm);
    }

    private static float CardTag(float x, float cy, string text, Color c, int small, float k, float fade)
    {
        var w = Mathf.Round(Width(text, small, true) + 12f * k);
        var h = Mathf.Round(16f * k);
        var pill = new Rect(Mathf.Round(x), Mathf.Round(cy - h / 2f), w, h);
        Round(pill, c, 0.15f * fade, R(5f, k));
        RoundLine(pill, c, 0.6f * fade, R(5f, k));
        Text(pill, text, small, c, fade, true, TextAnchor.MiddleCenter);
        return pill.xMax + 5f * k;
    }

    // One card of the crew roster before a mission: name, host crown, READY word and mute marks on
    // the name line, then the volume slider or READY bar, then the voice meter.
    private static void DrawCrewCard(Rect r, CrewCard card, VoiceHud.Speaker[] crew, bool tx,
        float myLevel, float myPeak, int fs, float fade, bool esc, Event e, Func<float, float> norm,
        Func<float, Color> zone)
    {
        // Sizes scale with the font: fs 20 is scale 1.
        var k = fs / 20f;
        var tag = Math.Max(9, Mathf.RoundToInt(15f * k));
        var small = Math.Max(8, Mathf.RoundToInt(11f * k));
        var col = CardColour(card);
        var block = TabW(k);
        CardShape(r, col, fade, k, block);
        TabLevel(r, card.Level, k, block, fade);
        var tr = new Rect(r.x + block + Mathf.Round(2f * k), r.y + Mathf.Round(2f * k),
                                    r.width - block - Mathf.Round(4f * k), r.height - Mathf.Round(4 * k));
        var namY = Mathf.Round(tr.y + 25f * k);

        var v = card.You ? null : VoiceOf(card, crew); // your own detail line is the meters below it
        var live = v is { State: VoiceHud.Link.Live } && !string.IsNullOrEmpty(v.Value.Key);
        var key = live ? v.Value.Key : null;
        var muted = key != null && PlayerMutes.IsMuted(key);
        var pill = esc && key != null && r.Contains(e.mousePosition); // hovering the card shows the mute pill

        var nameY = NameLine(tr, namY);
        var namX = tr.x + Mathf.Round(10f * k);
        var tRight = tr.xMax - Mathf.Round(8f * k);
        var readySize = Math.Max(10, Mathf.RoundToInt(16f * k));
        var gap = 6f * k;
        // marksW must match the marks drawn below (the pill, or the READY word and icons), or the
        // fitted name runs into them. MutePillW repeats CardMuteButton's width for that reason.
        var marksW = (card.Host ? Mathf.Round(15f * k) + gap : 0f)
                 + (pill ? MutePillW(muted, small, k) + gap : ((card.HasReady && card.Ready ? Width("READY", readySize, true) + 8f * k : 0f) + (muted ? Mathf.Round(15f * k) + gap : 0f)
                        + (live && v.Value.MicOff ? Mathf.Round(14f * k) + gap : 0f)
                        + (live && v.Value.Muted ? Mathf.Round(14f * k) + gap : 0f)));
        // The name keeps at least 20k, however many marks there are.
        var nameMax = Math.Max(20f * k, tRight - namX - gap - marksW);
        var namW = TextAt(namX, nameY, Fit(card.Name, tag, true, nameMax), tag, muted ? CpSub : Ink, fade, true);
        var left = namX + namW + 6f * k;
        if (card.Host)
        {
            var cr = Mathf.Round(15f * k);
            Icon(new Rect(Mathf.Round(left), Mathf.Round(nameY - cr / 2f - 1 * k), cr, cr), IcCrown, CrownGold, fade);
            left += cr + 6f * k;
        }

        // The hover pill takes the place of the READY word and the state icons.
        if (pill)
            CardMuteButton(r, tRight, nameY, muted, key, card.Name, small, k, fade);
        else
        {
            // Marks are laid out right to left from tRight: READY, the muted speaker, mic off,
            // then hearing off.
            if (card.HasReady && card.Ready)
            {
                var yw = Width("READY", readySize, true);
                ReadyWord(Mathf.Round(tRight - yw), nameY, yw, readySize, ReadyAge(card), fade);
                tRight -= yw + 8f * k;
            }

            if (muted)
            {
                var sg = Mathf.Round(15f * k);
                Icon(new Rect(Mathf.Round(tRight - sg), Mathf.Round(nameY - sg / 2f), sg, sg), IcSpkOff, HudRed, fade);
                tRight -= sg + 6f * k;
            }

            if (live && v.Value.MicOff)
                tRight = MicOffMark(tRight, nameY, k, fade);
            if (live && v.Value.Muted)
                tRight = HearOffMark(tRight, nameY, k, fade);
        }

        // The detail line: the volume slider while the menu is open for a live link, the READY
        // bar once ready, else an empty track.
        var hmx = tr.x + Mathf.Round(10f * k);
        var hmw = tr.width - Mathf.Round(20f * k);
        var hmy = namY;
        var hb = new Rect(hmx, hmy, hmw, Mathf.Round(8f * k));
        // The slider shows only in the Esc menu, and only for a live link.
        if (esc && key != null)
            VolumeSlider(hb, key, card.Name, muted, small, k, fade, e);
        else if (card.HasReady && card.Ready)
            ReadyBar(hb, ReadyAge(card), fade, k);
        else
            GlassTrackUnder(hb, fade, R(3f, k)); // the dim track every speaker row carries, so an absent bar still reads as one
        var mh = Mathf.Max(2f, Mathf.Round(4f * k));
        var my = Mathf.Round(hb.yMax + 6f * k);
        if (card.You)
        {
            // Your own meter reads zero while tx is false.
            CardMeter(hmx, my, hmw, mh, tx ? norm(myLevel) : 0f, tx ? norm(myPeak) : 0f, fade, zone, k);
            MeterLed(hmx, my, hmw, mh, Green, fade, k);
        }
        else
            CardVoiceLine(hmx, my, hmw, mh, v, live, muted, Detecting(card, v), small, k, fade, norm, zone, card.Name);
    }

    // The READY flourish texture: a horizontal highlight, bright in the centre and transparent at
    // both ends.
    private static Texture2D SwooshTex()
    {
        // The texture is built once and kept.
        if (_swooshTex != null)
            return _swooshTex;
        _swooshTex = NewTex(64, 1);
        var px = new Color32[64];
        for (var x = 0; x < 64; x++)
        {
            // The alpha follows sin², so it is 0 at both ends and near full in the middle (x 31
            // and 32).
            var d = Mathf.Sin(Mathf.PI * x / 63f);
            px[x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(d * d * 255f));
        }

        _swooshTex.SetPixels32(px);
        _swooshTex.Apply(false, false);
        return _swooshTex;
    }

    // READY detail bar: the green fill sweeps in over 0.45 s, then a green ring flashes and a white
    // sheen passes over it until 0.85 s, after which the bar rests full.
    private static void ReadyBar(Rect hb, float age, float fade, float k)
    {
        var rd = R(3f, k);
        // Once the animation is over, the bar is drawn full and still.
        if (age >= 0.85f)
        {
            GlassBar(hb, GlassV2T, fade, rd);
            return;
        }

        // Fill sweeps left→right.
        GlassTrackUnder(hb, fade, rd);
        var sw = Mathf.Clamp01(age / ReadyFillTime);
        // An ease-out cubic: halfway through the fill time, the bar is 87.5% full.
        sw = 1f - (1f - sw) * (1f - sw) * (1f - sw);
        var w0 = Mathf.Round(hb.width * sw);
        // Nothing is drawn while the fill is under a pixel wide.
        if (w0 >= 1f)
        {
            // The full-width bar shows through a growing clip, so its right end isn't squeezed as
            // it fills.
            GUI.BeginGroup(new Rect(hb.x, hb.y, w0, hb.height));
            GlassBar(new Rect(0f, 0f, hb.width, hb.height), GlassV2T, fade, rd);
            if (sw < 1f && Event.current.type == EventType.Repaint)
            {
                var wvx = Mathf.Round(8f * k);
                var pcol = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.8f * fade);
                // The highlight is centred on the leading edge of the fill.
                GUI.DrawTexture(new Rect(w0 - wvx, 0f, 2f * wvx, hb.height), SwooshTex());
                GUI.color = pcol;
            }

            GUI.EndGroup();
        }

        // PULSE: a ring flash around the bar and a slanted white sheen running across it.
        var p = (age - ReadyFillTime) / ReadySwooshTime;
        if (p <= 0f || p >= 1f)
            return;
        // The envelope rises to full at the middle of the pulse and falls back to zero.
        var env = Mathf.Sin(Mathf.PI * p);
        var ov = Mathf.Round(2f * k);
        RoundLine2(new Rect(hb.x - ov, hb.y - ov, hb.width + 2f * ov, hb.height + 2f * ov),
            Green, 0.6f * env * fade, rd + ov);
        // The sheen textures draw only on Repaint; the ring above is drawn on every pass.
        if (Event.current.type != EventType.Repaint)
            return;
        // The sheen travels with an ease-in-out.
        var q = p < 0.5f ? 2f * p * p : 1f - 2f * (1f - p) * (1f - p);
        var sh = Math.Max(14f * k, hb.width * 0.22f);
        var hh = hb.height;
        var lean = 1.2f;
        // At q 0 the sheen lies wholly left of the bar; at q 1 it starts at the bar's right edge.
        var x0 = -sh - lean * hh + (hb.width + sh + lean * hh) * q;
        var cx = x0 + sh / 2f + lean * hh / 2f;
        // The sheen is at full brightness only while its centre is at least 12% of the bar's width
        // from either end, and fades nearer the ends.
        var t = Mathf.Clamp01(Math.Min(cx, hb.width - cx) / (hb.width * 0.12f));
        GUI.BeginGroup(hb);
        var prev = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, 0.9f * t * fade);
        {
            // One DrawTexture per 1px row, each shifted by the lean: every row is an axis-aligned
            // rectangle, so the slanted sheen stays clipped to the bar.
            var sx = SwooshTex();
            var rows = Math.Max(1, Mathf.RoundToInt(hh));
            for (var j = 0; j < rows; j++)
                GUI.DrawTexture(new Rect(Mathf.Round(x0 + (rows - 1 - j) * lean), j, sh, 1), sx);
        }
        GUI.color = prev;
        GUI.EndGroup();
    }

    // The READY word pops in after ReadyPopAt: over 0.3 s it overshoots its size, settles to rest
    // and turns from white to green.
    private static void ReadyWord(float x, float cy, float rw, int size, float age, float fade)
    {
        var p = (age - ReadyPopAt) / ReadyPopTime;
        if (p < 0f)
            return;
        if (p >= 1f)
        {
            TextAt(x, cy, "READY", size, Green, fade, true);
            return;
        }

        var s = p - 1f; // local clock after the pop, −1 .. 0
        // The curve is 0 at the start and 1 at rest, rising above 1 in between: at s −0.5 it is
        // 1.175, a scale of about 1.11.
        var curve = 1f + 3.4f * s * s * s + 2.4f * s * s;
        var scale = 0.35f + 0.65f * curve;
        // The word is fully green from p 0.625, and the alpha below is full from p 0.25.
        var kc = Color.Lerp(Color.white, Green, Mathf.Clamp01(p * 1.6f));
        var prev = GUI.matrix;
        var m = Matrix4x4.identity;
        m.m00 = scale;
        m.m11 = scale;
        // The translation keeps the word's centre (x + rw/2, cy) fixed while it scales.
        m.m03 = (x + rw / 2f) * (1 - scale);
        m.m13 = cy * (1 - scale);
        GUI.matrix = m * prev;
        TextAt(x, cy, "READY", size, kc, fade * Mathf.Clamp01(p * 4f), true);
        // The matrix is restored so later drawing isn't scaled.
        GUI.matrix = prev;
    }

    // A voice link still connecting, or, for a member with no voice entry, the first
    // DetectSeconds after they were first seen.
    private static bool Detecting(CrewCard c, VoiceHud.Speaker? v)
    {
        // A name never seen counts as not detecting.
        if (v is null)
            return _firstSeen.TryGetValue(c.Name, out var t) && Time.unscaledTime - t < DetectSeconds;
        return v.Value.State == VoiceHud.Link.Connecting;
    }

    private static void CardVoiceLine(float mx, float my, float mw, float mh, VoiceHud.Speaker? v, bool live, bool muted,
        bool detecting, int small, float k, float fade, Func<float, float> norm, Func<float, Color> zone, string who)
    {
        // A live or connecting link clears the red flash's start, so the flash plays again the
        // next time V2T stops relaying.
        if (live || detecting) _noV2tAt.Remove(who ?? "");
        if (live)
        {
            // A muted player's meter is dimmed.
            CardMeter(mx, my, mw, mh, norm(v!.Value.Level), norm(v!.Value.Peak), (muted ? 0.35f : 1f) * fade, zone, k);
            MeterLed(mx, my, mw, mh, Green, fade, k);
        }
        else if (detecting)
            CardSweep(mx, my, mw, mh, fade, k);
        else
        {
            // No segment lit and a red LED: V2T is not relaying for this member. The first 1.5 s
            // of that state flash the meter red.
            CardMeter(mx, my, mw, mh, 0f, 0f, fade, zone, k);
            MeterLed(mx, my, mw, mh, HudRed, fade, k);
            var now = Time.unscaledTime;
            // The first frame in this state records its start; a null name shares the empty key.
            if (!_noV2tAt.TryGetValue(who ?? "", out var first))
                _noV2tAt[who ?? ""] = first = now;
            var age = now - first;
            if (age < 1.5f)
                CardFlash(mx, my, mw, mh, Mathf.Sin(Mathf.PI * (age % 0.5f) / 0.5f) * fade, k);
        }
    }

    // The link LED: the first meter segment's slot, tinted with the link colour.
    private static void MeterLed(float x, float y, float w, float h, Color c, float fade, float k)
    {
        var g = Mathf.Max(1, Mathf.Round(2f * k));
        // Ten segments with nine gaps between them: w 100 and g 2 give segments 8.2 wide.
        var sw = (w - g * 9) / 10f;
        var sx = Mathf.Round(x);
        var ex = Mathf.Round(x + sw);
        Fill(new Rect(sx, y, ex - sx, h), c, 0.4f * fade);
    }

    // Every meter segment lit red at alpha `a`.
    private static void CardFlash(float x, float y, float w, float h, float a, float k)
    {
        // Too faint to see, so it is skipped.
        if (a <= 0.01f) return;
        var g = Mathf.Max(1, Mathf.Round(2f * k));
        var sw = (w - g * 9) / 10f;
        for (var i = 0; i < 10; i++)
        {
            var sx = Mathf.Round(x + i * (sw + g));
            var ex = Mathf.Round(x + i * (sw + g) + sw);
            Fill(new Rect(sx, y, ex - sx, h), HudRed, a);
        }
    }

    // A sweep along the meter's segments while the link is being detected: each segment sits dim
    // and lights green as the sweep passes it.
    private static void CardSweep(float x, float y, float w, float h, float a, float k)
    {
        var g = Mathf.Max(1, Mathf.Round(2f * k));
        var sw = (w - g * 9) / 10f;
        var now = Time.unscaledTime;
        for (var i = 0; i < 10; i++)
        {
            var sx = Mathf.Round(x + i * (sw + g));
            var ex = Mathf.Round(x + i * (sw + g) + sw);
            var r = new Rect(sx, y, ex - sx, h);
            // Each segment is drawn dim first, with the sweep's green over it.
            Fill(r, MeterOff, 0.6f * a);
            var on = BrowserModel.Sweep(i, now, 10, 1.6f, 3f);
            if (on > 0.01f) Fill(r, Green, on * a);
        }
    }

    // A card for a member on the mission: the crew card's layout plus the jump-charge, downed and
    // defeated states, a station text on the name line and the health bar as its detail line.
    private static void DrawMissionCard(Rect r, CrewCard card, VoiceHud.Speaker[] crew, bool tx,
        float myLevel, float myPeak, int fs, float fade, bool esc, Event e, Func<float, float> norm,
        Func<float, Color> zone)
    {
        var k = fs / 20f;
        var tag = Math.Max(9, Mathf.RoundToInt(15f * k));
        var small = Math.Max(8, Mathf.RoundToInt(11f * k));
        // While the jump charges, seated members show green and the rest red.
        var col = card.Defeated ? Grey : CardColour(card);
        var charging = _jumpCharging && !card.Defeated && !card.InJumpSeat;
        if (_jumpCharging && !card.Defeated)
            col = card.InJumpSeat ? Green : HudRed;
        // A downed member: bleeding out turns the card red with a heartbeat, a revive blends it
        // from red to green as it progresses.
        var reviving = card.Downed && !card.Defeated && card.Reviving;
        var bleeding = card.Downed && !card.Defeated && !card.Reviving;
        // heal stays 0.5 when ReviveTime is not positive, so the colour rests halfway between red
        // and green.
        float rs = 0, rf = 0, heal = 0.5f;
        if (card.Downed && !card.Defeated)
        {
            charging = false; // the charge window is about seats, not a downed member
            if (bleeding)
            {
                col = DownRed;
                rs = Heartbeat(card.Name, BleedFraction(card));
            }
            else
            {
                if (card.ReviveTime > 0f)
                    heal = Mathf.Clamp01((Time.unscaledTime - card.ReviveStart) / card.ReviveTime);
                col = Color.Lerp(DownRed, HealthGreen, heal);
                // alpha = 0.5 + 0.5·sin(time·2π/3.2)
                rf = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / 3.2f);
            }
        }

        var block = TabW(k);
        var r0 = new Rect(r.x + block, r.y, r.width - block, r.height);
        if (charging)
            SeatGlow(r0, fade, k);

        // Bleeding: three red rings around the card body, beating with the heartbeat.
        if (bleeding)
            for (var i = 3; i >= 1; i--)
            {
                // The outermost ring is drawn first. Offsets are 9k, 6k and 3k, and each step out
                // adds 3 to the radius.
                var o = Mathf.Round(3f * i * k);
                Round(new Rect(r0.x - o, r0.y - o, r0.width + 2 * o, r0.height + 2 * o),
                    DownRed, 0.1f * rs * fade, R(9f + 3f * i, k));
            }

        CardShape(r, col, fade, k, block);
        TabLevel(r, card.Level, k, block, fade);

        var tr = new Rect(r.x + block + Mathf.Round(2f * k), r.y + Mathf.Round(2f * k),
                                    r.width - block - Mathf.Round(4f * k), r.height - Mathf.Round(4 * k));

        // Interior washes for the charging, bleeding and reviving states.
        if (charging)
            Round(tr, HudRed, 0.14f * SeatPulse() * fade, R(7f, k));

        if (bleeding)
            Round(tr, DownRed, (0.08f + 0.34f * rs) * fade, R(7f, k));

        if (reviving)
            Round(tr, HealthGreen, (0.06f + 0.12f * rf) * (0.6f + 0.4f * heal) * fade, R(7f, k));

        var v = card.You ? null : VoiceOf(card, crew);
        var live = v is { State: VoiceHud.Link.Live } && !string.IsNullOrEmpty(v.Value.Key);
        var key = live ? v.Value.Key : null;
        var muted = key != null && PlayerMutes.IsMuted(key);
        var pill = esc && key != null && r.Contains(e.mousePosition);

        var namY = Mathf.Round(tr.y + 25f * k);
        var nameY = NameLine(tr, namY);
        var namX = tr.x + Mathf.Round(10f * k);
        var tRight = tr.xMax - Mathf.Round(8f * k);

        // The name takes the left of the line and the station text the right; SplitLine shares
        // the room between them.
        var stTxt = card.Station ?? "";
        var stPx = Math.Max(9, Mathf.RoundToInt(13f * k));
        var gap = 6f * k;
        // No station text shows while the mute pill is up.
        var stW = pill || stTxt.Length <= 0 ? 0f : Width(stTxt, stPx, false) + 1f;
        // This mirrors the marks drawn below, plus the skull before the name and a 6k gap before
        // the station text.
        var marksW = (card.Host ? Mathf.Round(15f * k) + gap : 0f)
                 + (card.Defeated ? Mathf.Round(15f * k) + 6 * k : 0f)
                 + (pill ? MutePillW(muted, small, k) + gap : ((muted ? Mathf.Round(14f * k) + gap : 0f)
                        + (live && v.Value.MicOff ? Mathf.Round(14f * k) + gap : 0f)
                        + (live && v.Value.Muted ? Mathf.Round(14f * k) + gap : 0f)))
                 + (stW > 0f ? 6f * k : 0f);
        SplitLine(tRight - namX - gap - marksW, Width(card.Name, tag, true), stW, out var namMax, out var stMax);

        // The skull sits before the name and pushes it right.
        if (card.Defeated)
        {
            var sk = Mathf.Round(15f * k);
            Icon(new Rect(Mathf.Round(namX), Mathf.Round(nameY - sk / 2f), sk, sk),
                IcSkull, Ink, 0.9f * fade);
            namX += sk + 6f * k;
        }

        var namW = TextAt(namX, nameY, Fit(card.Name, tag, true, namMax), tag, muted ? CpSub : Ink, fade, true);
        var left = namX + namW + 6f * k;
        if (card.Host)
        {
            var cr = Mathf.Round(15f * k);
            Icon(new Rect(Mathf.Round(left), Mathf.Round(nameY - cr / 2f - 1 * k), cr, cr), IcCrown, CrownGold, fade);
            left += cr + 6f * k;
        }

        if (pill)
            CardMuteButton(r, tRight, nameY, muted, key, card.Name, small, k, fade);
        else
        {
            if (stMax > 0f)
            {
                // SplitLine's pixel of slack and Width's extra pixel are taken back here.
                var fit = Fit(stTxt, stPx, false, stMax - 1f);
                var w = Width(fit, stPx, false) + 1f;
                StationText(tRight - w, StationLine(tr, namY, stPx), fit, stPx, fade);
                tRight -= w + 6f * k;
            }

            if (muted)
            {
                var sg = Mathf.Round(14f * k);
                Icon(new Rect(Mathf.Round(tRight - sg), Mathf.Round(nameY - sg / 2f), sg, sg), IcSpkOff, HudRed, fade);
                tRight -= sg + 6f * k;
            }

            if (live && v.Value.MicOff)
                tRight = MicOffMark(tRight, nameY, k, fade);
            if (live && v.Value.Muted)
                tRight = HearOffMark(tRight, nameY, k, fade);
        }

        var mx = tr.x + Mathf.Round(10f * k);
        var mw = tr.width - Mathf.Round(20f * k);
        var hb = new Rect(mx, namY, mw, Mathf.Round(8f * k));

        // Otherwise the health bar is the detail line.
        if (esc && key != null && !card.You)
            VolumeSlider(hb, key, card.Name, muted, small, k, fade, e);
        else
            HealthBar(hb, card, fade, k);

        var mh = Mathf.Max(2f, Mathf.Round(4f * k));
        var my = Mathf.Round(hb.yMax + 6f * k);
        if (card.You)
        {
            CardMeter(mx, my, mw, mh, tx ? norm(myLevel) : 0f, tx ? norm(myPeak) : 0f, fade, zone, k);
            MeterLed(mx, my, mw, mh, Green, fade, k);
        }
        else
            CardVoiceLine(mx, my, mw, mh, v, live, muted, Detecting(card, v), small, k, fade, norm, zone, card.Name);
    }
}
