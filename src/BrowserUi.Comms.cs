using System;
using UnityEngine;
namespace V2T;
using static V2TMod;

internal static partial class BrowserUi
{
    /// <summary>Status header: the COMMS label, the mic, speaker and text tiles anchored at the right edge,
    /// and how many of the crew have V2T. Muted comms render in red, and the mic tile says its mode.</summary>
    // Shared painting for the comms controls: on the voice HUD glass (COMMS) and, bare, on the browser's list.

    private static void CommsHeader(float x, float right, float hc, int fs, float fade, bool esc, Event e, bool bare = false)
    {
        // The type never goes below 8.
        int tiny = Math.Max(8, Mathf.RoundToInt(fs * 0.6f));
        bool live = VoiceModule.LiveVoice;
        if (!bare)
        {   // On the HUD glass, the COMMS label letter by letter.
            float cx = x;
            // Drawn one letter at a time with 0.12·fs of extra spacing between letters.
            foreach (char ch in "COMMS")
            {
                string s = ch.ToString();
                TextAt(cx, hc, s, tiny, Green, 0.8f * fade, true);
                cx += Width(s, tiny, true) + fs * 0.12f;
            }
        }
        float btn = Mathf.Round(fs * 1.3f);
        float edge = Mathf.Round(fs * 0.3f);
        bool talk = live && TalkMode.VoiceEnabled, listen = live && TalkMode.ReceiveEnabled, text = TalkMode.TextEnabled;
        // The tile says OFF while the mic is off, otherwise whether the level or a held key triggers it.
        string word = !talk ? "OFF" : InputMode.IsVoiceActivated ? "VA" : "PTT";
        // The width comes from the wider of PTT and OFF, so the tile keeps its width as the mode
        // word changes.
        float tw = Mathf.Round(btn + Math.Max(Width("PTT", tiny, true), Width("OFF", tiny, true)) + fs * 0.25f);

        Rect spk;
        Rect io;
        Rect micR;
        if (bare)
        {   // Left to right from x.
            micR = new Rect(Mathf.Round(x), Mathf.Round(hc - btn / 2f), tw, btn);
            spk = new Rect(micR.xMax + edge, micR.y, btn, btn);
            io = new Rect(spk.xMax + edge, micR.y, btn, btn);
        }
        else
        {   // Right to left from the right edge.
            io = new Rect(Mathf.Round(right - btn), Mathf.Round(hc - btn / 2f), btn, btn);
            spk = new Rect(io.x - edge - btn, io.y, btn, btn);
            micR = new Rect(spk.x - edge - tw, io.y, tw, btn);
        }

        // Here the mic has no red state: off is grey whether or not voice is live.
        if (CommsTile(micR, talk ? IcMic : IcMicOff, word, talk ? 0 : 2, fs, fade, esc, e, bare))
            CommsMicCycle(talk);
        // Red (state 1) only when voice is live but receiving is switched off. With no live voice
        // the tile is grey.
        if (CommsTile(spk, listen ? IcSpk : IcSpkOff, null, listen ? 0 : (live ? 1 : 2), fs, fade, esc, e, bare))
            CpVoiceSwitch(!listen, true);
        if (CommsTile(io, text ? IcChat : IcChatOff, null, text ? 0 : 2, fs, fade, esc, e, bare))
            TalkMode.SetText(!text);
        if (bare) return;

        // Crew with V2T, counting yourself, out of everyone in the session
        int others = VoicePeers.RemoteCount, chatting = Math.Min(VoiceNames.ModdedCount, others) + 1;
        string count = chatting + "/" + (others + 1);

        // Right-aligned to end 0.45·fs short of the mic tile.
        TextAt(micR.x - fs * 0.45f - Width(count, tiny, true), hc, count, tiny, Green, fade, true);
    }

    /// <summary>The same three controls as COMMS with their states named, on the browser's own list;
    /// returns the right edge of the set.</summary>
    private static float CommsButtons(float x, float hc, int fs, float fade, bool esc, Event e, float fill = 0f)
    {
        bool live = VoiceModule.LiveVoice;
        bool talk = live && TalkMode.VoiceEnabled, listen = live && TalkMode.ReceiveEnabled, text = TalkMode.TextEnabled;
        string heldKey = !talk ? "Mic off"
            : InputMode.IsVoiceActivated ? "Voice activated"
            : "Push to talk";
        string listenKey = listen ? "Voice on"
            : (live ? "Muted" : "Voice off");
        string textKey = text ? "Speech to text" : "Text off";
        int tiny = Math.Max(8, Mathf.RoundToInt(fs * 0.55f));
        float btn = Mathf.Round(fs * 1.3f);
        float edge = Mathf.Round(fs * 0.3f);
        // The widest of each tile's states, so toggling talk or listen never reshapes the tile and walks
        // the neighbours along.
        float pad = btn + fs * 0.4f;
        float tw = Mathf.Round(pad + Math.Max(Width("Voice activated", tiny, true), Math.Max(Width("Push to talk", tiny, true), Width("Mic off", tiny, true))));
        float sw = Mathf.Round(pad + Math.Max(Width("Voice on", tiny, true), Math.Max(Width("Muted", tiny, true), Width("Voice off", tiny, true))));
        float iw = Mathf.Round(pad + Math.Max(Width("Speech to text", tiny, true), Width("Text off", tiny, true)));
        float hy = Mathf.Round(hc - btn / 2f);
        // With a width to fill, the type steps down until the three tiles fit, and then they share what
        // is left over in proportion to their widths.
        bool stretch = fill > 0f;
        if (stretch)
        {
            for (; ; )
            {
                int tin = Math.Max(8, Mathf.RoundToInt(fs * 0.55f));
                float iconSize = Mathf.Round(fs * 0.62f);
                float inset = Mathf.Round((btn - iconSize) / 2f);
                // The icon, the icon-to-label gap and one inset on each side, matching where
                // CommsTile puts the icon and label.
                float pad2 = iconSize + fs * 0.15f + 2f * inset;
                tw = Mathf.Round(pad2 + Math.Max(Width("Voice activated", tin, true), Math.Max(Width("Push to talk", tin, true), Width("Mic off", tin, true))));
                sw = Mathf.Round(pad2 + Math.Max(Width("Voice on", tin, true), Math.Max(Width("Muted", tin, true), Width("Voice off", tin, true))));
                iw = Mathf.Round(pad2 + Math.Max(Width("Speech to text", tin, true), Width("Text off", tin, true)));
                // btn and edge stay at the size passed in; only the type and icon shrink. The loop
                // always ends, because fs drops by one each pass and the floor of 8 breaks it.
                if (tw + sw + iw + 2 * edge <= fill || fs <= 8) break;
                fs--;
            }
            // The spare width is never negative. If the tiles still overflow at size 8, give is 0
            // and they keep their natural widths. For example, with fill 300, edge 6 and sum 240,
            // give is 48, and a 100 px mic tile grows to 100 + 48·100/240 = 120.
            float sum = tw + sw + iw, give = Math.Max(0f, fill - 2 * edge - sum);
            tw = Mathf.Round(tw + give * tw / sum);
            sw = Mathf.Round(sw + give * sw / sum);
            // The chat tile takes whatever is left, so rounding never leaves the set a pixel off x
            // + fill. When the type cannot shrink enough, this is the tile that narrows.
            iw = Mathf.Round(fill - 2 * edge - tw - sw);
        }
        Rect micRect = new Rect(Mathf.Round(x), hy, tw, btn);
        Rect spkRect = new Rect(micRect.xMax + edge, hy, sw, btn);
        Rect chatRect = new Rect(spkRect.xMax + edge, hy, iw, btn);
        // Filled tiles are wider than their content, so the icon and label are centred rather than
        // pinned left.
        bool centreTile = fill > 0f;
        if (CommsTile(micRect, talk ? IcMic : IcMicOff, heldKey, talk ? 0 : (live ? 1 : 2), fs, fade, esc, e, true, centreTile))
            CommsMicCycle(talk);
        if (CommsTile(spkRect, listen ? IcSpk : IcSpkOff, listenKey, listen ? 0 : (live ? 1 : 2), fs, fade, esc, e, true, centreTile))
            CpVoiceSwitch(!listen, true);
        if (CommsTile(chatRect, text ? IcChat : IcChatOff, textKey, text ? 0 : 2, fs, fade, esc, e, true, centreTile))
            TalkMode.SetText(!text);
        return chatRect.xMax;
    }

    private static void CommsMicCycle(bool talk)
    {
        // Each click steps from off to mode 0, then to mode 1, then back to off. Leaving mode 1
        // switches voice off before resetting to mode 0, so the next press starts at mode 0 again.
        if (!talk) { InputMode.Set(0); CpVoiceSwitch(true, false); }
        else if (!InputMode.IsVoiceActivated) InputMode.Set(1);
        else { CpVoiceSwitch(false, false); InputMode.Set(0); }
    }

    private static float R(float px, float k) => px * k / _s;   // Radius and stroke, which track the screen scale, from the size they were drawn at.

    /// <summary>One tile: a rounded fill and outline in the state's hue (green on, red muted, grey off),
    /// the icon and an optional label in the same hue. True when the tile was clicked.</summary>
    private static bool CommsTile(Rect r, float[][] icon, string label, int state, int fs, float fade, bool esc, Event e,
        bool glass = false, bool centre = false)
    {
        // The sizes are relative to type size 20, so at fs 20 the corner radius is R(7, 1).
        float sc = fs / 20f;
        bool hover = esc && r.Contains(e.mousePosition);
        // 0 is green, 1 is red and anything else is grey. Only state 2 takes the dimmer "off" fill
        // and outline.
        Color stroke = state == 1 ? HudRed : state == 0 ? Green : Grey;
        if (state == 2)
        {
            if (glass) Round(r, Color.black, (hover ? 0.4f : 0.28f) * fade, R(7f, sc)); else Round(r, ToggleOff, fade, R(7f, sc));
            RoundLine(r, hover ? Muted : ToggleOffLine, fade, R(7f, sc));
        }
        else
        {
            Round(r, stroke, (hover ? 0.26f : state == 0 ? 0.14f : 0.16f) * fade, R(7f, sc));
            RoundLine2(r, stroke, (hover ? 0.85f : state == 0 ? 0.4f : 0.55f) * fade, R(7f, sc));
        }
        float ish = Mathf.Round(fs * 0.62f);
        float x = label == null ? r.center.x - ish / 2f
            : r.x + (r.height - ish) / 2f;   // inside a tile its own height, not the line
        // Centred, the icon and the label sit together in the middle of the tile.
        if (label != null && centre)
            x = r.center.x - (ish + fs * 0.15f + Width(label, Math.Max(8, Mathf.RoundToInt(fs * 0.55f)), true)) / 2f;
        Icon(new Rect(Mathf.Round(x), Mathf.Round(r.center.y - ish / 2f), ish, ish), icon, stroke, fade);
        if (label != null) TextAt(x + ish + fs * 0.15f, r.center.y, label, Math.Max(8, Mathf.RoundToInt(fs * 0.55f)), stroke, fade, true);

        // The invisible button is laid over the finished painting to take the click. Without esc,
        // tiles never report a click and never show hover.
        return esc && GUI.Button(r, GUIContent.none, _invisible);
    }

    /// <summary>A rounded puck with the same language as the rest of the HUD: a single-pixel box, an
    /// optional icon and the text, red while its state is 1 and grey otherwise.</summary>
    private static void CommsPuck(float right, float cy, string text, float[][] icon, int state, int fs, float a, float k)
    {
        int sm = Math.Max(8, Mathf.RoundToInt(fs * 0.6f));   // the status type's floor, as CommsHeader's tiny
        float ish = icon != null ? Mathf.Round(fs * 0.62f) : 0f;
        float w = Mathf.Round(Width(text, sm, true) + fs * 0.8f + (icon != null ? ish + fs * 0.25f : 0f));
        float h = Mathf.Round(fs * 1.15f);
        Rect r = new Rect(Mathf.Round(right - w), Mathf.Round(cy - h / 2f), w, h);
        Color ink = state == 1 ? HudRed : Grey;
        if (state == 1) { Round(r, HudRed, 0.16f * a, R(7f, k)); RoundLine2(r, HudRed, 0.55f * a, R(7f, k)); }
        else { Round(r, ToggleOff, a, R(7f, k)); RoundLine(r, ToggleOffLine, a, R(7f, k)); }
        float x = r.x + fs * 0.4f;
        if (icon != null)
        {
            Icon(new Rect(Mathf.Round(x), Mathf.Round(cy - ish / 2f), ish, ish), icon, ink, a);
            x += ish + fs * 0.25f;
        }
        TextAt(x, cy, text, sm, ink, a, true);
    }

    // Sixteen bars ending at the right edge, lit up to the level, plus the bar that holds the peak.
    private static void CommsMeter(float right, float cy, int fs, float level, float peak, float a, Func<float, Color> zone)
    {
        float wh = Mathf.Max(3f, Mathf.Round(fs * 0.35f));
        float bh = Mathf.Round(fs * 0.6f);
        float gap = Mathf.Max(1f, Mathf.Round(fs * 0.1f));
        // Sixteen bars and fifteen gaps. At fs 20 that is 16·7 + 15·2 = 142 px, ending at right.
        float left = Mathf.Round(right - (16f * wh + 15f * gap));
        float top = Mathf.Round(cy - bh / 2f);
        // The peak lights bar round(peak·16) − 1. For example, peak 0.5 holds bar 7, and a peak
        // under 1/32 gives −1, so no bar is held. The clamp keeps a peak above 1 on the last bar.
        int peakBar = Mathf.Clamp(Mathf.RoundToInt(peak * 16f) - 1, -1, 15);
        for (int i = 0; i < 16; i++)
        {
            // A bar lights once the level reaches its centre. A level of 0.5 lights bars 0–7,
            // since bar 8's centre is 0.53.
            float frac = (i + 0.5f) / 16f;
            bool lit = frac <= level || (i == peakBar && peak > 0.002f);
            Fill(new Rect(left + i * (wh + gap), top, wh, bh), lit ? zone(frac) : MeterOff, a);
        }
    }

    /// <summary>True when the icon is one drawn here; then @hit is true when (u,v) lies on its glyph.</summary>
    private static bool CommsShape(float[][] s, float u, float v, out bool hit)
    {
        hit = false;
        // A person with a plus.
        if (s == IcPersonPlus)
        {
            // 0.0256 is 0.16², so the head has radius 0.16.
            hit = Math.Pow(u - 0.36f, 2) + Math.Pow(v - 0.3f, 2) <= 0.0256f                        // head
                || v <= 0.92f && (Math.Pow((u - 0.36f) / 0.3f, 2) + Math.Pow((v - 0.92f) / 0.32f, 2) <= 1f)   // shoulders, cut flat
                || Math.Abs(u - 0.8f) <= 0.05f && Math.Abs(v - 0.45f) <= 0.17f                   // plus, upright
                || Math.Abs(v - 0.45f) <= 0.05f && Math.Abs(u - 0.8f) <= 0.17f;                  // plus, crossbar
            return true;
        }

        // A skull: dome and jaw, with two eye sockets, a nasal cavity and gaps between the teeth cut out.
        if (s == IcSkull)
        {
            float dx = u - 0.36f, dy = v - 0.46f, ex = u - 0.64f, ey = v - 0.46f;
            // 0.1296 is 0.36², the dome's radius.
            bool skull = Math.Pow(u - 0.5f, 2) + Math.Pow(v - 0.42f, 2) <= 0.1296f
                      || RoundRectAt(u, v, 0.3f, 0.56f, 0.7f, 0.9f, 0.07f);                 // jaw
            // 0.01 is 0.1², so each socket has radius 0.1 centred 0.14 either side of the middle.
            bool cut = dx * dx + dy * dy <= 0.01f || ex * ex + ey * ey <= 0.01f                      // eye sockets
                    || v >= 0.58f && v <= 0.7f && Math.Abs(u - 0.5f) <= (v - 0.58f) * 0.45f     // nasal cavity
                    || v >= 0.78f && (Math.Abs(u - 0.43f) <= 0.025f || Math.Abs(u - 0.57f) <= 0.025f);   // tooth gaps
            hit = skull && !cut;
            return true;
        }

        // Headphones struck by a diagonal.
        if (s == IcPhonesOff)
        {
            float slash = SegDist(u, v, 0.12f, 0.1f, 0.9f, 0.88f);
            if (slash <= 0.06f) { hit = true; return true; }                                       // the bar
            // Between 0.06 and 0.12 from the slash, the function reports no hit before testing the
            // glyph. This cuts a clear gap around the bar.
            if (slash <= 0.12f) return true;                                                       // ...its cut
            // Only the ring's upper part, down to v 0.56, forms the band.
            hit = v <= 0.56f && RingAt(u, v, 0.5f, 0.54f, 0.3f, 0.38f)                             // band
                    || RoundRectAt(u, v, 0.1f, 0.5f, 0.3f, 0.86f, 0.07f)
                    || RoundRectAt(u, v, 0.7f, 0.5f, 0.9f, 0.86f, 0.07f);    // cups
            return true;
        }

        // Check mark: a two-stroke polyline.
        if (s == IcCheck)
        {
            hit = SegDist(u, v, 0.16f, 0.52f, 0.42f, 0.78f) <= 0.09f
               || SegDist(u, v, 0.42f, 0.78f, 0.86f, 0.24f) <= 0.09f;
            return true;
        }

        // A keyboard: rounded-rect outline, two rows of keys and a space bar.
        if (s == IcKeyboard)
        {
            bool body = RoundRectAt(u, v, 0.04f, 0.22f, 0.96f, 0.78f, 0.1f) && !RoundRectAt(u, v, 0.12f, 0.3f, 0.88f, 0.7f, 0.05f);   // the outline, around a hollow window
            bool keys = false;
            for (int k = 0; k < 5 && !keys; k++)
            {
                float kx = 0.2f + k * 0.15f;
                keys = Math.Abs(u - kx) <= 0.045f && (Math.Abs(v - 0.4f) <= 0.04f || Math.Abs(v - 0.52f) <= 0.04f);
            }
            bool space = Math.Abs(u - 0.5f) <= 0.22f && Math.Abs(v - 0.63f) <= 0.035f;
            hit = body || keys || space;
            return true;
        }

        // A globe: an outer ring, an elliptical meridian and an equator bar.
        if (s == IcGlobe)
        {
            float gx = u - 0.5f, gy = v - 0.5f, gr2 = gx * gx + gy * gy;
            bool outer = gr2 <= 0.42f * 0.42f && gr2 >= 0.34f * 0.34f;                             // the outline
            float mx = gx / 0.18f, my = gy / 0.4f;
            // The stroke is the space between an outer 0.18×0.4 ellipse and an inner 0.11×0.34
            // one.
            bool meridian = mx * mx + my * my <= 1f && Math.Pow(gx / 0.11f, 2) + Math.Pow(gy / 0.34f, 2) >= 1f;  // the ellipse's stroke
            bool equator = gr2 <= 0.36f * 0.36f && Math.Abs(gy) <= 0.07f / 2f;                      // equator
            hit = outer || meridian || equator;
            return true;
        }

        bool monitor = s == IcMic || s == IcMicOff || s == IcSpk || s == IcSpkOff || s == IcChat || s == IcChatOff;
        // False means the icon is not drawn by this function. @hit stays false.
        if (!monitor) return false;

        // Switched off: a diagonal bar with a clear cut around it crosses the glyph.
        if (s == IcMicOff || s == IcChatOff)
        {
            float slash = SegDist(u, v, 0.12f, 0.1f, 0.9f, 0.88f);
            if (slash <= 0.06f) { hit = true; return true; }                                       // the bar
            // As with the headphones: the gap band returns before the glyph test, so it overrides
            // the mic or chat shape.
            if (slash <= 0.12f) return true;                                                       // ...and its cut
        }

        if (s == IcMic || s == IcMicOff)
        {
            // A microphone: head, the arc around it, the stem and the foot.
            hit = SegDist(u, v, 0.5f, 0.22f, 0.5f, 0.44f) <= 0.15f
               || v >= 0.46f && RingAt(u, v, 0.5f, 0.46f, 0.25f, 0.32f)
               || Math.Abs(u - 0.5f) <= 0.04f && v >= 0.76f && v <= 0.9f
               || Math.Abs(u - 0.5f) <= 0.18f && v >= 0.86f && v <= 0.93f;
        }
        else if (s == IcSpk || s == IcSpkOff)
        {
            // A speaker cone, with sound rings when on and an X when off.
            hit = (u >= 0.08f && u <= 0.3f && v >= 0.36f && v <= 0.64f)
               || (u >= 0.28f && u <= 0.52f && Math.Abs(v - 0.5f) <= 0.14f + (u - 0.28f) * 0.9f);
            // Only ring arcs to the right of u 0.6, inside a cone opening at 1.25 per unit from u
            // 0.52, are kept, so the waves face right.
            if (!hit && s == IcSpk)
                hit = u >= 0.6f && Math.Abs(v - 0.5f) <= (u - 0.52f) * 1.25f && (RingAt(u, v, 0.52f, 0.5f, 0.15f, 0.22f) || RingAt(u, v, 0.52f, 0.5f, 0.3f, 0.37f));

            if (!hit && s == IcSpkOff)
                hit = SegDist(u, v, 0.64f, 0.36f, 0.92f, 0.64f) <= 0.05f || SegDist(u, v, 0.64f, 0.64f, 0.92f, 0.36f) <= 0.05f;
        }
        else
        {
            // A chat balloon with a tail, and two lines cut out of it.
            bool balloon = RoundRectAt(u, v, 0.08f, 0.12f, 0.92f, 0.7f, 0.12f) || InPolygon(ChatTail, u, v);
            bool bars = v >= 0.3f && v <= 0.37f && u >= 0.24f && u <= 0.76f
                     || v >= 0.45f && v <= 0.52f && u >= 0.24f && u <= 0.6f;
            hit = balloon && !bars;
        }
        return true;
    }

    /// <summary>The icons CommsShape draws.</summary>
    private static bool IsCommsIcon(float[][] s)
    { return s == IcMic || s == IcMicOff || s == IcSpk || s == IcSpkOff || s == IcChat || s == IcChatOff
          || s == IcCrown || s == IcPersonPlus || s == IcCheck || s == IcPhonesOff || s == IcSkull || s == IcKeyboard || s == IcGlobe; }

    private static float SegDist(float u, float v, float ax, float ay, float bx, float by)
    {
        // Clamping t to 0–1 measures to the segment itself, so strokes end at their endpoints
        // instead of running on as lines.
        float dx = bx - ax, dy = by - ay, t = Mathf.Clamp01(((u - ax) * dx + (v - ay) * dy) / (dx * dx + dy * dy));
        float ex = ax + t * dx - u, ey = ay + t * dy - v;
        return Mathf.Sqrt(ex * ex + ey * ey);
    }
    private static bool RingAt(float u, float v, float cx, float cy, float r0, float r1)
    {
        float dx = u - cx, dy = v - cy, d = Mathf.Sqrt(dx * dx + dy * dy);
        return d >= r0 && d <= r1;
    }

    /// <summary>true when the point lies inside the rounded rectangle.</summary>
    private static bool RoundRectAt(float u, float v, float x0, float y0, float x1, float y1, float r)
    {
        // The half-extents are shrunk by r, and a point within r of that inner box is inside. This
        // needs r no larger than half the shorter side.
        float cx = (x0 + x1) / 2f, cy = (y0 + y1) / 2f, hx = (x1 - x0) / 2f - r, hy = (y1 - y0) / 2f - r;
        float qx = Math.Max(Math.Abs(u - cx) - hx, 0f), qy = Math.Max(Math.Abs(v - cy) - hy, 0f);
        return qx * qx + qy * qy <= r * r;
    }
}
