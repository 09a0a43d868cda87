/*
 * Builds and draws the HUD's procedural textures and widgets with Unity's immediate-mode GUI:
 * rounded alpha masks, a glow ramp, an embedded logo, icons rasterised from polygon tables and
 * hand-written shapes, the voice status field, the chat typing field and the comms panel. Textures
 * are made on first use and kept in static fields (_icons, _glowRamp, _logo), so later repaints
 * reuse them. Drawing entry points set the shared scale and style state (_s, _mono, _dim, Styles)
 * before calling helpers such as Round, TextAt and Icon. DrawTypingField stamps the time it drew,
 * and TypingFieldLate, run after the GUI pass, reads that stamp to tell the game whether to hide
 * its own input field.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace V2T;

internal static partial class BrowserUi
{
    /// <summary>
    /// Makes a white size×size mask whose alpha comes from the signed distance to a rounded box
    /// with corner radius radius; when ring is positive only a band about ring pixels wide inside
    /// the edge stays opaque. Example with size 16 and radius 4: half is 8 and inner is 4, so
    /// corner pixel (0,0) has dx = dy = 3.5, dist = 4.95 − 4 = 0.95 and alpha 0, while the centre
    /// has dist −4 and alpha 1.
    /// </summary>
    private static Texture2D RoundTexture(int size, int radius, float ring)
    {
        Texture2D tex = NewTex(size, size);
        Color32[] pixels = new Color32[size * size];
        float half = size / 2f;
        float inner = half - radius;
        for (int i = 0; i < size; i++)
        {
            for (int j = 0; j < size; j++)
            {
                // Distance past the straight inner box on each axis; it is zero inside that box,
                // so only the corners get a curved edge.
                float dx = Math.Max(Math.Abs(j + 0.5f - half) - inner, 0f);
                float dy = Math.Max(Math.Abs(i + 0.5f - half) - inner, 0f);
                float dist = Mathf.Sqrt(dx * dx + dy * dy) - radius;
                // Taking 0.5 − dist gives about a one-pixel antialiased edge, fully opaque from
                // half a pixel inside the outline.
                float cover = Mathf.Clamp01(0.5f - dist);
                // The second factor cuts out the interior: at the centre, with ring 2, dist + ring
                // + 0.5 is −1.5, which clamps to 0 and leaves a hollow outline.
                float alpha = ((ring > 0f) ? (cover * Mathf.Clamp01(dist + ring + 0.5f)) : cover);
                pixels[i * size + j] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply(false, false);
        return tex;
    }

    /// <summary>
    /// Writes the first four lobbies of _all (or fewer) to the log; the colour, V2T, friend,
    /// played-with, password and full parts are added only when each is set.
    /// </summary>
    public static void LogSample()
    {
        if (_all.Count == 0)
        {
            return;
        }
        int count = Math.Min(4, _all.Count);
        for (int i = 0; i < count; i++)
        {
            LobbyInfo lobbyInfo = _all[i];
            MelonLogger.Msg($"[browser] lobby \"{lobbyInfo.Name}\" host {lobbyInfo.Host} region {lobbyInfo.RegionCode}/{lobbyInfo.RegionText} ping {lobbyInfo.PingMs} {lobbyInfo.Players}/{lobbyInfo.MaxPlayers} ship \"{lobbyInfo.Ship}\" jumps {lobbyInfo.Jumps} threat {lobbyInfo.Threat} mission \"{lobbyInfo.MissionRaw}\"" + ((lobbyInfo.ThreatR >= 0f) ? $" (colour {lobbyInfo.ThreatR:F2},{lobbyInfo.ThreatG:F2},{lobbyInfo.ThreatB:F2})" : "") + (lobbyInfo.V2T ? " V2T" : "") + ((lobbyInfo.FriendName != null) ? (" friend " + lobbyInfo.FriendName) : "") + (lobbyInfo.PlayedWith.HasValue ? " played-with" : "") + (lobbyInfo.Password ? " password" : "") + (lobbyInfo.Full ? " full" : ""));
        }
    }

    /// <summary>
    /// Loads the logo once from the embedded resource: two little-endian 16-bit values for width
    /// and height, then raw RGBA rows. _logoFailed stops retries after any failure, so later calls
    /// return null at once.
    /// </summary>
    private static Texture2D Logo()
    {
        if (_logo != null || _logoFailed)
        {
            return _logo;
        }
        try
        {
            using Stream stream = typeof(BrowserUi).Assembly.GetManifestResourceStream("V2T.icon.rgba");
            if (stream == null)
            {
                _logoFailed = true;
                return null;
            }
            using MemoryStream memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);
            byte[] data = memoryStream.ToArray();
            // A resource shorter than four bytes throws here; the catch below marks the load as
            // failed.
            int width = data[0] | (data[1] << 8);
            int height = data[2] | (data[3] << 8);
            // The data must hold the 4-byte header plus four bytes per pixel, e.g. 4 + 32·32·4 =
            // 4100 bytes for a 32×32 image.
            if (width <= 0 || height <= 0 || data.Length < 4 + width * height * 4)
            {
                _logoFailed = true;
                return null;
            }
            Color32[] pixels = new Color32[width * height];
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    // Rows are flipped because Unity's row 0 is the bottom one: with height 64,
                    // texture row 0 reads source row 63.
                    int src = 4 + ((height - 1 - i) * width + j) * 4;
                    pixels[i * width + j] = new Color32(data[src], data[src + 1], data[src + 2], data[src + 3]);
                }
            }
            Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, true)
            {
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixels32(pixels);
            // Mipmaps are generated so the trilinear-filtered logo stays smooth when drawn small.
            tex.Apply(true, false);
            _logo = tex;
        }
        catch (Exception ex)
        {
            _logoFailed = true;
            MelonLogger.Warning("[browser] could not load the V2T logo: " + ex.Message);
        }
        return _logo;
    }

    /// <summary>
    /// Shared setup for non-mipmapped textures; HideAndDontSave keeps them out of the hierarchy and
    /// from being unloaded along with unused assets.
    /// </summary>
    private static Texture2D NewTex(int w, int h)
    {
        return new Texture2D(w, h, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
    }

    /// <summary>
    /// Draws a cached icon tinted with Paint(c, a). It acts only on Repaint, since other event
    /// passes would draw nothing.
    /// </summary>
    private static void Icon(Rect r, float[][] shape, Color c, float a)
    {
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }
        // The null test also catches a texture Unity has destroyed, whose overloaded == reports
        // null, so it is baked again.
        if (!_icons.TryGetValue(shape, out var tex) || tex == null)
        {
            // Shapes in WideIcons are baked at 96×64 with mipmaps; the rest at 64×64, with mipmaps
            // only for comms icons.
            tex = _icons[shape] = (WideIcons.Contains(shape) ? BakeIcon(shape, 96, 64, mips: true) : BakeIcon(shape, 64, 64, IsCommsIcon(shape)));
        }
        // GUI.color is saved and restored so the tint does not leak into later GUI calls.
        Color color = GUI.color;
        GUI.color = Paint(c, a);
        GUI.DrawTexture(r, tex);
        GUI.color = color;
    }

    /// <summary>
    /// Gold glow at 16% of the requested strength.
    /// </summary>
    private static void GoldGlow(Rect r, float a = 1f)
    {
        Glow(r, YourYellow, 0.16f * a);
    }

    private static void Glow(Rect r, Color c, float strength)
    {
        // Glows at or under 0.002 strength are skipped as invisible.
        if (Event.current.type != EventType.Repaint || strength <= 0.002f)
        {
            return;
        }
        // The ramp is a 256×1 strip, built once and stretched across each glow rect.
        if (_glowRamp == null)
        {
            _glowRamp = NewTex(256, 1);
            Color32[] pixels = new Color32[256];
            for (int i = 0; i < 256; i++)
            {
                float t = i / 255f;
                // Alpha falls from 1 at the left edge to 0.3125 at 45% across, then linearly to 0
                // at the right edge; e.g. i = 115 gives t ≈ 0.451, just past the knee, at about
                // 0.3125.
                float alpha = ((!(t < 0.45f)) ? Mathf.Lerp(0.3125f, 0f, (t - 0.45f) / 0.55f) : Mathf.Lerp(1f, 0.3125f, t / 0.45f));
                pixels[i] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }
            _glowRamp.SetPixels32(pixels);
            _glowRamp.Apply(false, false);
        }
        Color color = GUI.color;
        GUI.color = Paint(c, strength);
        GUI.DrawTexture(r, _glowRamp);
        GUI.color = color;
    }

    /// <summary>
    /// Rasterises a shape into a white W×H alpha mask by testing a 4×4 grid of sample points in
    /// each pixel; alpha is hits·255/16, so 8 of 16 hits give 127.
    /// </summary>
    private static Texture2D BakeIcon(float[][] shape, int W, int H, bool mips)
    {
        Texture2D tex = (mips ? new Texture2D(W, H, TextureFormat.RGBA32, true)
        {
            filterMode = FilterMode.Trilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        } : NewTex(W, H));
        Color32[] pixels = new Color32[W * H];
        for (int i = 0; i < H; i++)
        {
            for (int j = 0; j < W; j++)
            {
                int hits = 0;
                for (int k = 0; k < 4; k++)
                {
                    for (int l = 0; l < 4; l++)
                    {
                        // Samples sit at the centres of the 4×4 sub-cells, e.g. l = 0 is a quarter
                        // of the way to the first sub-cell's far side divided by two, at j +
                        // 0.125.
                        float u = (j + (l + 0.5f) / 4f) / W;
                        // v is flipped so that v = 0 is the top of the drawn icon and v grows
                        // downwards, matching how the shapes below are laid out.
                        float v = 1f - (i + (k + 0.5f) / 4f) / H;
                        if (Inside(shape, u, v))
                        {
                            hits++;
                        }
                    }
                }
                pixels[i * W + j] = new Color32(255, 255, 255, (byte)(hits * 255 / 16));
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply(mips, false);
        return tex;
    }

    /// <summary>
    /// Tests one sample point against a shape: comms shapes first, then hand-written geometry for
    /// Clock and Person, chosen by array identity; otherwise the point is inside if any non-null
    /// polygon in the shape holds it.
    /// </summary>
    private static bool Inside(float[][] shape, float u, float v)
    {
        if (CommsShape(shape, u, v, out var inside))
        {
            return inside;
        }
        if (shape == Clock)
        {
            float dx = u - 0.5f;
            float dy = v - 0.5f;
            float dist = Mathf.Sqrt(dx * dx + dy * dy);
            // Face: a ring between radius 0.36 and 0.48 around the centre.
            if (dist <= 0.48f && dist >= 0.36f)
            {
                return true;
            }
            // Hour hand: from just below the centre up to 0.3 above it, since negative dy points
            // up.
            if (Math.Abs(dx) <= 0.05f && dy <= 0.05f && dy >= -0.3f)
            {
                return true;
            }
            // Minute hand: from the centre to 0.24 towards the right.
            if (Math.Abs(dy) <= 0.05f && dx >= -0.05f && dx <= 0.24f)
            {
                return true;
            }
            return false;
        }
        if (shape == Person)
        {
            float dx = u - 0.5f;
            float dy = v - 0.3f;
            // Head: a circle of radius 0.2 centred at (0.5, 0.3).
            if (dx * dx + dy * dy <= 0.2f * 0.2f)
            {
                return true;
            }
            float bx = (u - 0.5f) / 0.42f;
            float by = (v - 1f) / 0.42f;
            // Shoulders: the upper half of a circle of radius 0.42 centred on the bottom edge,
            // kept from v 0.58 down.
            if (v <= 1f && v >= 0.58f && bx * bx + by * by <= 1f)
            {
                return true;
            }
            return false;
        }
        if (shape == Padlock)
        {
            float dx = u - 0.5f;
            float dy = v - 0.45f;
            float dist = Mathf.Sqrt(dx * dx + dy * dy);
            // Shackle: the upper half of a ring of radii 0.18 to 0.3 around (0.5, 0.45); unlike
            // Clock and Person, this falls through so the body still comes from the polygons.
            if (v <= 0.45f && dist <= 0.3f && dist >= 0.18f)
            {
                return true;
            }
        }
        for (int i = 0; i < shape.Length; i++)
        {
            float[] poly = shape[i];
            if (poly != null && InPolygon(poly, u, v))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Even-odd ray test over flat x,y pairs (a trailing odd value is ignored): each edge crossed
    /// to the right of the point flips the result. For the unit square and point (0.5, 0.5) only
    /// the right edge at x = 1 is crossed, so the point is inside.
    /// </summary>
    private static bool InPolygon(float[] p, float x, float y)
    {
        bool inside = false;
        int count = p.Length / 2;
        int i = 0;
        int j = count - 1;
        while (i < count)
        {
            float xi = p[i * 2];
            float yi = p[i * 2 + 1];
            float xj = p[j * 2];
            float yj = p[j * 2 + 1];
            // The crossing test only divides when the edge spans y, so yj − yi is never zero
            // there.
            if (((yi > y != yj > y) ? x < (xj - xi) * (y - yi) / (yj - yi) + xi : false))
            {
                inside = !inside;
            }
            // j trails i, so the first edge runs from the last vertex back to the first and closes
            // the polygon.
            j = i++;
        }
        return inside;
    }

    /// <summary>
    /// Logs where the game's browser sits: up to six ancestor names, its root canvas and render
    /// mode, and whether a CanvasGroup and a GraphicRaycaster are present. Any exception, e.g. from
    /// a null _browser, is logged instead of thrown.
    /// </summary>
    private static void LogLayout()
    {
        try
        {
            GameObject gameObject = _browser.gameObject;
            Canvas componentInParent = gameObject.GetComponentInParent<Canvas>();
            Canvas canvas = ((componentInParent != null) ? componentInParent.rootCanvas : null);
            string path = gameObject.name;
            Transform parent = gameObject.transform.parent;
            for (int i = 0; i < 6 && parent != null; i++)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }
            MelonLogger.Msg("[browser] game browser: " + path + "; canvas " + ((canvas != null) ? (canvas.name + " " + canvas.renderMode.ToString()) : "none") + "; own CanvasGroup " + ((gameObject.GetComponent<CanvasGroup>() != null) ? "yes" : "no") + "; raycaster " + ((canvas != null && canvas.GetComponent<GraphicRaycaster>() != null) ? "yes" : "no") + "; V2T browser " + (Prefs.LobbyBrowser.Value ? "on" : "off (LobbyBrowser = false)"));
        }
        catch (Exception ex)
        {
            MelonLogger.Msg("[browser] could not describe the game's browser: " + ex.Message);
        }
    }

    // The status field's bar: at least 18 px high, pixel-aligned and centred vertically
    // in the given rect.
    internal static Rect FieldBar(Rect f, int fs)
    {
        // E.g. fs 12 gives 22.8, rounded to 23; fs 8 gives 15.2, raised to 18.
        float h = Mathf.Round(Math.Max(18f, fs * 1.9f));
        return new Rect(Mathf.Round(f.x), Mathf.Round(f.y + (f.height - h) / 2f), Mathf.Round(f.width), h);
    }

    /// <summary>
    /// Sets the UI scale from the screen height, e.g. 2160 gives 2.0 and 720 gives 0.667, raised to
    /// 0.7. It also resets _mono and _dim before Styles so field drawing does not inherit them.
    /// </summary>
    private static void FieldSetup()
    {
        _s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f);
        _mono = false;
        _dim = 1f;
        Styles();
    }

    private static void FieldFrame(Rect bar, Color edge, float edgeA, float a)
    {
        // Corner radius is 22% of the bar height capped at 8·_s, then divided by _s: a 30 px bar
        // at _s 1 gives min(6.6, 8) = 6.6, and a 60 px bar at _s 2 also gives 6.6.
        float radius = Math.Min(bar.height * 0.22f, 8f * _s) / _s;
        Round(bar, Color.black, 0.85f * a, radius);
        RoundLine2(bar, edge, edgeA * a, radius);
    }

    /// <summary>
    /// Draws the voice status bar. The icon sits at the left, while an optional chip and a level
    /// meter are taken off the right edge in turn; the label or transcript gets whatever width is
    /// left, never under 10 px. NoAudio and Warning use amber, the rest green, and Sent gets a
    /// fainter border.
    /// </summary>
    internal static void DrawStatusField(Rect bar, int fs, FieldLook look, string text, int redFrom, string chip, float level, float a)
    {
        if (a <= 0.001f)
        {
            return;
        }
        FieldSetup();
        Color color = ((look == FieldLook.NoAudio || look == FieldLook.Warning) ? HealthAmber : Green);
        FieldFrame(bar, color, (look == FieldLook.Sent) ? 0.4f : 0.9f, a);
        float h = bar.height;
        float pad = Mathf.Round(h * 0.3f);
        float iconSize = Mathf.Round(h * 0.55f);
        float centerY = bar.center.y;
        int size = Math.Max(9, fs);
        // NoAudio and Warning show the mic-off icon, Sent a check, Translating a globe, and all
        // other looks the mic.
        Icon(new Rect(Mathf.Round(bar.x + pad), Mathf.Round(centerY - iconSize / 2f), iconSize, iconSize), (look == FieldLook.NoAudio) ? IcMicOff : ((look == FieldLook.Sent) ? IcCheck : ((look == FieldLook.Warning) ? IcMicOff : ((look != FieldLook.Translating) ? IcMic : IcGlobe))), color, a);
        float textX = bar.x + pad + iconSize + Mathf.Round(pad * 0.8f);
        float right = bar.xMax - pad;
        if (!string.IsNullOrEmpty(chip))
        {
            int chipSize = Math.Max(8, Mathf.RoundToInt(size * 0.72f));
            float chipW = Mathf.Round(Width(chip, chipSize, true) + chipSize * 0.8f);
            float chipH = Mathf.Round(chipSize * 1.45f);
            Rect r = new Rect(Mathf.Round(right - chipW), Mathf.Round(centerY - chipH / 2f), chipW, chipH);
            RoundLine(r, Green, 0.6f * a, 4f);
            Text(r, chip, chipSize, Green, a, true, TextAnchor.MiddleCenter);
            right = r.x - Mathf.Round(pad * 0.6f);
        }
        // The meter shows while Talking, or while Live with a non-negative level; a negative level
        // while Talking is treated as 0, so bars stay at their minimum.
        if (look == FieldLook.Talking || (look == FieldLook.Live && level >= 0f))
        {
            // With h = 30: bar width 2, gap 2 and maximum height 15, so eight bars take 8·2 + 7·2
            // = 30 px.
            float barW = Math.Max(2f, Mathf.Round(h * 0.08f));
            float gap = Math.Max(1f, Mathf.Round(h * 0.05f));
            float maxH = Mathf.Round(h * 0.5f);
            int bars = 8;
            float meterW = bars * barW + (bars - 1) * gap;
            float meterX = right - meterW;
            float t = Time.unscaledTime;
            for (int i = 0; i < bars; i++)
            {
                float wave = 0.55f + 0.45f * Mathf.Sin(t * 7f + i * 1.3f);
                // Each bar's phase is offset by 1.3 rad so the bars ripple; e.g. level 0.5 at wave
                // 1 gives amp 0.5 and a bar 57.5% of maxH tall.
                float amp = Mathf.Clamp01(Math.Max(0f, level) * (0.6f + 0.4f * wave));
                float barH = Math.Max(barW, Mathf.Round(maxH * (0.15f + 0.85f * amp)));
                Fill(new Rect(Mathf.Round(meterX + i * (barW + gap)), Mathf.Round(centerY - barH / 2f), barW, barH), Green, (0.45f + 0.55f * amp) * a);
            }
            right = meterX - Mathf.Round(pad * 0.6f);
        }
        float room = Math.Max(10f, right - textX);
        switch (look)
        {
            case FieldLook.Talking:
                TextAt(textX, centerY, "Talking", size, color, a, bold: true);
                break;
            case FieldLook.Listening:
                TextAt(textX, centerY, "Listening", size, color, a, bold: true);
                break;
            case FieldLook.Transcribing:
                TextAt(textX, centerY, "Transcribing" + Dots(), size, color, a, bold: true);
                break;
            case FieldLook.Translating:
                TextAt(textX, centerY, "Translating" + Dots(), size, color, a, bold: true);
                break;
            case FieldLook.NoAudio:
            {
                float labelW = TextAt(textX, centerY, "No audio detected", size, HealthAmber, a, bold: true);
                if (!string.IsNullOrEmpty(text))
                {
                    // The detail text starts after the label and a gap of 0.6 font sizes, and is
                    // fitted to the room that remains.
                    TextAt(textX + labelW + size * 0.6f, centerY, Fit(text, size, bold: false, room - labelW - size * 0.6f), size, CpSub, a);
                }
                break;
            }
            case FieldLook.Warning:
                TextAt(textX, centerY, Fit(text ?? "", size, bold: false, room), size, HealthAmber, a, bold: true);
                break;
            case FieldLook.Sent:
                TextAt(textX, centerY, Fit(text ?? "", size, bold: false, room), size, Ink, a);
                break;
            default:
                // Live and any look not listed show the transcript, with red from redFrom on.
                LiveText(textX, centerY, room, text ?? "", redFrom, size, a);
                break;
        }
    }

    /// <summary>
    /// Cycles 1 to 3 dots, three steps a second: at t = 0.5, (int)1.5 % 3 = 1, giving two dots.
    /// </summary>
    private static string Dots()
    {
        return new string('.', 1 + (int)(Time.unscaledTime * 3f) % 3);
    }

    // The running transcript: red from redFrom on, and cut at the front with an ellipsis
    // when it is longer than the room, so the newest words stay on screen.
    private static void LiveText(float x, float cy, float room, string text, int redFrom, int size, float a)
    {
        // Binary search for the fewest leading characters to drop so that the ellipsis plus the
        // rest fits. It drops at least one, since the whole text overflowed, and keeps at least
        // the last character even if that still overflows.
        int cut = 0;
        if (Width(text, size) > room)
        {
            int lo = 1;
            int hi = Math.Max(1, text.Length - 1);
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (Width("…" + text.Substring(mid), size) <= room)
                {
                    hi = mid;
                }
                else
                {
                    lo = mid + 1;
                }
            }
            cut = lo;
        }
        string lead = ((cut > 0) ? "…" : "");
        // A redFrom that is negative or past the end draws the whole visible text in ink.
        if (redFrom < 0 || redFrom >= text.Length)
        {
            TextAt(x, cy, lead + text.Substring(cut), size, Ink, a);
            return;
        }
        // Red never starts before the cut; if redFrom was cut off, only the ellipsis is ink and
        // the whole visible tail is red.
        int redAt = Math.Max(cut, redFrom);
        // The ink part's returned width places the red part right after it.
        float w = TextAt(x, cy, lead + text.Substring(cut, redAt - cut), size, Ink, a);
        TextAt(x + w, cy, text.Substring(redAt), size, HudRed, a);
    }

    internal static void DrawTypingField(Rect bar, int fs, float a)
    {
        // Nothing is drawn unless ChatBridge can read the game's input field.
        if (a <= 0.001f || !ChatBridge.TryReadInputField(out var text, out var shown, out var caret, out var selectFrom, out var selectTo))
        {
            return;
        }
        FieldSetup();
        // Remembered for TypingFieldLate, which runs after the GUI.
        _typingDrawnAt = Time.unscaledTime;
        FieldFrame(bar, Green, 0.9f, a);
        float h = bar.height;
        float pad = Mathf.Round(h * 0.3f);
        float iconSize = Mathf.Round(h * 0.55f);
        float centerY = bar.center.y;
        int size = Math.Max(9, fs);
        Icon(new Rect(Mathf.Round(bar.x + pad), Mathf.Round(centerY - iconSize / 2f), iconSize, iconSize), IcKeyboard, CpSub, a);
        float textX = bar.x + pad + iconSize + Mathf.Round(pad * 0.8f);
        float right = bar.xMax - pad;
        int hintSize = Math.Max(8, Mathf.RoundToInt(size * 0.7f));
        float hintW = Width("Enter to send", hintSize);
        // The "Enter to send" hint is shown only if at least eight font sizes of text room would
        // remain beside it.
        if (right - textX > hintW + size * 8f)
        {
            TextAt(right - hintW, centerY, "Enter to send", hintSize, CpSub, 0.8f * a);
            right -= hintW + pad;
        }
        float room = Math.Max(10f, right - textX);
        // The shown text can hold more than ours; the extra run after the caret is
        // underlined, and the selection is only marked when both agree.
        if (string.IsNullOrEmpty(shown))
        {
            shown = text ?? "";
        }
        if (text == null)
        {
            text = "";
        }
        // extra counts the characters shown beyond our text. The caret is placed after that run:
        // with text "hi", shown "hi there" and caret 2, extra is 6 and the caret lands after "hi
        // there", with "there" and its space underlined.
        int extra = Math.Max(0, shown.Length - text.Length);
        caret = Mathf.Clamp(caret, 0, text.Length);
        float caretX = PrefixW(shown, caret + extra, size);
        // Scrolls left just enough to keep the caret 4 px inside the right edge.
        float scroll = ((caretX > room - 4f) ? (caretX - (room - 4f)) : 0f);
        // The group clips drawing to the text room and makes coordinates relative to it, hence x
        // from 0 and cy at half the bar height.
        GUI.BeginGroup(new Rect(textX, bar.y, room, bar.height));
        float cy = bar.height / 2f;
        int selStart = Math.Min(selectFrom, selectTo);
        int selEnd = Math.Max(selectFrom, selectTo);
        if (selEnd > selStart && extra == 0)
        {
            float selX0 = PrefixW(shown, selStart, size) - scroll;
            float selX1 = PrefixW(shown, selEnd, size) - scroll;
            Fill(new Rect(Mathf.Round(selX0), Mathf.Round(cy - size * 0.62f), Mathf.Round(selX1 - selX0), Mathf.Round(size * 1.24f)), Green, 0.35f * a);
        }
        if (shown.Length > 0)
        {
            TextAt(0f - scroll, cy, shown, size, Ink, a);
        }
        if (extra > 0)
        {
            float extraX0 = PrefixW(shown, caret, size) - scroll;
            float extraX1 = caretX - scroll;
            Fill(new Rect(Mathf.Round(extraX0), Mathf.Round(cy + size * 0.55f), Mathf.Round(extraX1 - extraX0), Math.Max(1f, Mathf.Round(size * 0.08f))), Ink, 0.8f * a);
        }
        // The caret blinks: shown for half a second, hidden for the next half.
        if ((int)(Time.unscaledTime * 2f) % 2 == 0)
        {
            Fill(new Rect(Mathf.Round(caretX - scroll + 1f), Mathf.Round(cy - size * 0.6f), Math.Max(1f, Mathf.Round(size * 0.08f)), Mathf.Round(size * 1.2f)), Ink, a);
        }
        GUI.EndGroup();
    }

    /// <summary>
    /// Width of the first n characters, capped at the string length; n of zero or less gives 0.
    /// </summary>
    private static float PrefixW(string s, int n, int size)
    {
        if (n <= 0)
        {
            return 0f;
        }
        return Width(s.Substring(0, Math.Min(n, s.Length)), size);
    }

    // Runs after the GUI: tells the game's input field whether ours was drawn within the
    // last 0.3 seconds.
    internal static void TypingFieldLate()
    {
        ChatBridge.HideInputField(Time.unscaledTime - _typingDrawnAt < 0.3f);
    }

    /// <summary>
    /// True when an Escape menu exists and no modal is up.
    /// </summary>
    internal static bool EscOpen
    {
        get
        {
            return EscMenu != null && !ModalUp;
        }
    }

    /// <summary>
    /// which 0 shows headphones-off, 1 speaker-off, and any other value mic-off. It resets _mono
    /// and _dim but leaves _s and the styles as they are.
    /// </summary>
    internal static void StatusIcon(Rect r, int which, Color c, float a)
    {
        _mono = false;
        _dim = 1f;
        float[][] shape;
        switch (which)
        {
            case 0:
                shape = IcPhonesOff;
                break;
            case 1:
                shape = IcSpkOff;
                break;
            default:
                shape = IcMicOff;
                break;
        }
        Icon(r, shape, c, a);
    }

    /// <summary>
    /// Lays out the comms panel: a header, one row for the local player, then one per crew member.
    /// With draw false it only returns the size, so callers can place it before drawing. For fs 20
    /// and three crew the panel is 372 wide and 10 + 28 + 6 + 4·30 + 3·3 + 8 = 181 tall.
    /// </summary>
    internal static Vector2 DrawComms(float x, float y, int fs, VoiceHud.Speaker[] crew, bool draw, bool tx, float myLevel, float myPeak, float fade, Func<float, float> norm, Func<float, Color> zone)
    {
        _s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f);
        _mono = false;
        _dim = 1f;
        Styles();
        float k = fs / 20f;
        int tiny = Math.Max(8, Mathf.RoundToInt(fs * 0.6f));
        int nameSize = Math.Max(9, Mathf.RoundToInt(fs * 0.75f));
        float inset = fs * 0.7f;
        float top = fs * 0.5f;
        float bottom = fs * 0.4f;
        float headH = fs * 1.4f;
        float headGap = fs * 0.3f;
        float rowH = fs * 1.5f;
        float rowGap = fs * 0.15f;
        float width = fs * 18.6f;
        int rows = 1 + crew.Length;
        float height = top + headH + headGap + rows * rowH + (rows - 1) * rowGap + bottom;
        if (!draw)
        {
            return new Vector2(width, height);
        }
        Event current = Event.current;
        // Rows take clicks only when the HUD is clickable and the panel is fully faded in.
        bool clickable = HudClickable && fade >= 0.99f;
        // The panel starts inset to the left of x, so x marks the content column.
        float left = x - inset;
        Rect panel = new Rect(Mathf.Round(left), Mathf.Round(y), Mathf.Round(width), Mathf.Round(height));
        Round(panel, Color.black, 0.74f * fade, R(12f, k));
        RoundLine(panel, Green, 0.35f * fade, R(12f, k));
        CommsHeader(x, left + width - inset, y + top + headH / 2f, fs, fade, clickable, current, false);
        float rowX = Mathf.Round(left + fs * 0.6f);
        float rowW = Mathf.Round(width - fs * 1.2f);
        float rowY = y + top + headH + headGap;
        float nameRoom = fs * 8f;
        Rect mine = new Rect(rowX, Mathf.Round(rowY), rowW, Mathf.Round(rowH));
        if (tx)
        {
            Round(mine, Green, 0.07f * fade, R(7f, k));
        }
        float nameX = mine.x + fs * 0.5f;
        float centerY = mine.center.y;
        string name = VoiceNames.MyDisplayName(VoicePeers.LocalKey);
        TextAt(nameX, centerY, Fit(name, nameSize, bold: true, nameRoom), nameSize, Ink, fade, bold: true);
        // The local meter shows levels only while transmitting; norm maps raw levels and zone
        // picks the colours.
        CommsMeter(mine.xMax - fs * 0.5f, centerY, fs, tx ? norm(myLevel) : 0f, tx ? norm(myPeak) : 0f, fade, zone);
        rowY += rowH + rowGap;
        foreach (VoiceHud.Speaker speaker in crew)
        {
            Rect it = new Rect(rowX, Mathf.Round(rowY), rowW, Mathf.Round(rowH));
            rowY += rowH + rowGap;
            centerY = it.center.y;
            // Only live rows with a key can be muted, hovered or highlighted.
            bool live = speaker.State == VoiceHud.Link.Live && !string.IsNullOrEmpty(speaker.Key);
            bool mutedByMe = live && PlayerMutes.IsMuted(speaker.Key);
            bool hover = clickable && live && it.Contains(current.mousePosition);
            // Failed rows fade with the speaker's own Fade at 55%; connecting rows draw at 80%.
            float dim = ((speaker.State == VoiceHud.Link.Failed) ? (0.55f * speaker.Fade) : ((speaker.State == VoiceHud.Link.Connecting) ? 0.8f : 1f));
            if (hover)
            {
                Round(it, Green, 0.1f * fade, R(7f, k));
            }
            else if (live && !mutedByMe && speaker.Alpha > 0.01f)
            {
                Round(it, Green, 0.07f * Mathf.Clamp01(speaker.Alpha) * fade, R(7f, k));
            }
            TextAt(nameX, centerY, Fit(speaker.Name, nameSize, bold: true, nameRoom), nameSize, mutedByMe ? CpSub : Ink, dim * fade, bold: true);
            float right = it.xMax - fs * 0.5f;
            if (hover)
            {
                string text = (mutedByMe ? "Unmute" : "Mute");
                Color color = (mutedByMe ? Green : HudRed);
                float iconSize = Mathf.Round(fs * 0.7f);
                float btnW = Mathf.Round(iconSize + Width(text, tiny, true) + fs * 0.9f);
                float btnH = Mathf.Round(fs * 1.15f);
                Rect button = new Rect(Mathf.Round(right - btnW), Mathf.Round(centerY - btnH / 2f), btnW, btnH);
                bool onButton = button.Contains(current.mousePosition);
                Round(button, color, (onButton ? 0.28f : 0.16f) * fade, R(7f, k));
                RoundLine2(button, color, (onButton ? 0.9f : 0.55f) * fade, R(7f, k));
                Icon(new Rect(button.x + fs * 0.35f, Mathf.Round(centerY - iconSize / 2f), iconSize, iconSize), mutedByMe ? IcSpk : IcSpkOff, color, fade);
                TextAt(button.x + fs * 0.35f + iconSize + fs * 0.2f, centerY, text, tiny, color, fade, bold: true);
                // The whole row is an invisible button, so a click anywhere on a hovered row
                // toggles the mute; the pill is only a visual.
                if (GUI.Button(it, GUIContent.none, _invisible))
                {
                    PlayerMutes.Toggle(speaker.Key, speaker.Name);
                }
                continue;
            }
            if (speaker.State == VoiceHud.Link.Failed)
            {
                CommsPuck(right, centerY, "No V2T", null, 2, fs, dim * fade, k);
                continue;
            }
            if (speaker.State == VoiceHud.Link.Connecting)
            {
                float labelW = Width("connecting", tiny);
                TextAt(right - labelW, centerY, "connecting", tiny, CpSub, fade);
                float dotW = Mathf.Max(2f, Mathf.Round(fs * 0.25f));
                float dotH = Mathf.Round(fs * 0.7f);
                float dotGap = Mathf.Round(fs * 0.2f);
                float dotX = right - labelW - fs * 0.4f - (dotW * 3f + dotGap * 2f);
                float phase = Time.unscaledTime / 1.6f;
                for (int j = 0; j < 3; j++)
                {
                    // Three dots pulse in turn over a 1.6 s cycle, each a third of a cycle behind
                    // the last; squaring the pulse shortens each flash.
                    float pulse = 0.5f + 0.5f * Mathf.Cos(MathF.PI * 2f * (phase - j / 3f));
                    Fill(new Rect(Mathf.Round(dotX + j * (dotW + dotGap)), Mathf.Round(centerY - dotH / 2f), dotW, dotH), Color.Lerp(BarOff, Green, pulse * pulse), fade);
                }
                continue;
            }
            // A row muted by us gets a red speaker-off icon on the right, and its meter is dimmed
            // to 35%.
            if (mutedByMe)
            {
                float iconSize = Mathf.Round(fs * 0.8f);
                Icon(new Rect(Mathf.Round(right - iconSize), Mathf.Round(centerY - iconSize / 2f), iconSize, iconSize), IcSpkOff, HudRed, fade);
                right -= iconSize + fs * 0.35f;
            }
            // When speaker.Muted is set, a "Muted" puck replaces the level meter.
            if (speaker.Muted)
            {
                CommsPuck(right, centerY, "Muted", IcSpkOff, 1, fs, fade, k);
            }
            else
            {
                CommsMeter(right, centerY, fs, norm(speaker.Level), norm(speaker.Peak), (mutedByMe ? 0.35f : 1f) * fade, zone);
            }
        }
        return new Vector2(width, height);
    }
}
