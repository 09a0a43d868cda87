/*
 * Draws parts of the crew and hangar cards with IMGUI and reads the player's own hangar status
 * from the game's lobby UI into static fields. Health bars and the volume slider first lay a track
 * with GlassTrackUnder, then add fills with GlassPiece, which clips a full-width GlassBar so each
 * fill shows only its own slice of one shared rounded gradient. ReadHangarMe runs once per tick
 * with the current time: it fills the _me fields, searches for the ready key at most every 5 s
 * while the prompt shows, and then calls ReadWallet, which rebuilds _chips on each call.
 * RememberMissionHome and MissionHome store and restore the mission card's place as screen
 * fractions in preferences.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace V2T
{
    internal static partial class BrowserUi
    {
        /// <summary>
        /// A defeated member gets only a red outline, and a downed one gets a revive or bleed bar.
        /// Otherwise health and shield share one bar scaled by MaxHealth + MaxShield. Example: max
        /// 100 + 50, health 75, shield 50, width 150 gives 75 px of health then 50 px of shield,
        /// and the tone is green because 75/100 &gt;= 0.5.
        /// </summary>
        private static void HealthBar(Rect bar, CrewCard c, float fade, float k)
        {
            float rad = R(3f, k);
            GlassTrackUnder(bar, fade, rad);
            if (c.Defeated) { RoundLine(bar, HudRed, 0.7f * fade, rad); return; }
            if (c.Downed)
            {
                if (c.Reviving && c.ReviveTime > 0f) { ReviveBar(bar, c, fade, k); return; }
                BleedBar(bar, c, fade, k);
                return;
            }
            // The floor of 1 prevents a division by zero when both maxima are zero.
            float total = Math.Max(1f, c.MaxHealth + c.MaxShield);
            float health = Mathf.Round(bar.width * Mathf.Clamp01(c.Health / total));
            float shield = Mathf.Round(bar.width * Mathf.Clamp01(c.Shield / total));
            // Each width is rounded separately, so their sum can overshoot the bar by a pixel; the
            // shield is trimmed to fit.
            if (health + shield > bar.width) shield = bar.width - health;
            // Tone uses health against MaxHealth only: 0.5 and up is green, 0.25 up to 0.5 is
            // amber, lower is red.
            float frac = c.MaxHealth > 0f ? c.Health / c.MaxHealth : 0f;
            Glass tone = frac >= 0.5f ? GlassGreen : frac >= 0.25f ? GlassAmber : GlassRed;
            float gap = Math.Max(1f, Mathf.Round(2f * k));
            if (health >= 1f) GlassPiece(bar, 0f, health, tone, fade, rad);
            if (shield >= 1f)
            {
                // The shield starts one gap after the health fill, or at the left edge when no
                // health is drawn. If health nearly fills the bar, x1 is clamped to the width and
                // the shield can vanish below 1 px.
                float x0 = health >= 1f ? health + gap : 0f;
                float x1 = Math.Min(bar.width, Math.Max(x0 + 1f, health + shield));
                if (x1 - x0 >= 1f) GlassPiece(bar, x0, x1 - x0, GlassBlue, fade, rad);
            }
        }

        private static Color Hex(int rgb)
        {
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255.0f, (rgb & 255) / 255.0f);
        }

        /// <summary>
        /// Paints only on Repaint. It builds a texture just corner*2+4 px wide with a vertical
        /// gradient, Top to Mid over the first 55% and Mid to Bottom after, plus an optional lit
        /// top row. The left and right borders of corner+1 make the GUIStyle keep the rounded ends
        /// and stretch the middle columns. Example cache key: Id 3, height 12, corner 6 gives
        /// 301206.
        /// </summary>
        private static void GlassBar(Rect r, Glass g, float a, float rad)
        {
            if (Event.current.type != EventType.Repaint) return;
            int height = Math.Max(2, Mathf.RoundToInt(r.height));
            // Corner is clamped to half the height, so a short bar gets fully round ends.
            int corner = Math.Max(1, Math.Min(Mathf.RoundToInt(rad * _s), height / 2));
            int cacheKey = g.Id * 100000 + height * 100 + Math.Min(corner, 99);
            GUIStyle style;
            // Rebuilds when the cached texture has been destroyed, not only on a cache miss.
            if (!_glass.TryGetValue(cacheKey, out style) || style.normal.background == null)
            {
                int width = corner * 2 + 4;
                Texture2D tex = NewTex(width, height);
                Color32[] pixels = new Color32[width * height];
                for (int y = 0; y < height; y++)
                {
                    float t = (y + 0.5f) / height;
                    Color col = t < 0.55f ? Color.Lerp(g.Top, g.Mid, t / 0.55f) : Color.Lerp(g.Mid, g.Bottom, (t - 0.55f) / 0.45f);
                    if (y == 0 && g.LitA > 0f) col = Color.Lerp(col, g.Lit, g.LitA);
                    byte cr = (byte)Mathf.RoundToInt(Mathf.Clamp01(col.r) * 255f);
                    byte cg = (byte)Mathf.RoundToInt(Mathf.Clamp01(col.g) * 255f);
                    byte cb = (byte)Mathf.RoundToInt(Mathf.Clamp01(col.b) * 255f);
                    for (int x = 0; x < width; x++)
                    {
                        // dx and dy measure how far the pixel centre lies outside the inner
                        // rectangle, and dist is that distance minus the radius. Alpha 0.5 - dist
                        // gives a one-pixel anti-aliased edge, and interior pixels get dist =
                        // -corner, so alpha is 1.
                        float dx = Math.Max(Math.Max(corner - (x + 0.5f), x + 0.5f - (width - corner)), 0f);
                        float dy = Math.Max(Math.Max(corner - (y + 0.5f), y + 0.5f - (height - corner)), 0f);
                        float dist = Mathf.Sqrt(dx * dx + dy * dy) - corner;
                        // Rows are written flipped because texture row 0 is the bottom, while y =
                        // 0 here is the top.
                        pixels[(height - 1 - y) * width + x] = new Color32(cr, cg, cb, (byte)Mathf.RoundToInt(Mathf.Clamp01(0.5f - dist) * 255f));
                    }
                }
                tex.SetPixels32(pixels);
                tex.Apply(false, false);
                style = new GUIStyle { border = new RectOffset(corner + 1, corner + 1, 0, 0) };
                style.normal.background = tex;
                _glass[cacheKey] = style;
            }
            // Opacity is applied through GUI.color and restored afterwards, so later drawing is
            // unaffected.
            Color was = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, a);
            style.Draw(r, false, false, false, false);
            GUI.color = was;
        }

        /// <summary>
        /// The group clips drawing to [x0, x0 + w], and the full bar is drawn shifted by -x0. The
        /// slice therefore matches the same part of the gradient and corners as the whole bar, and
        /// inner ends are cut square.
        /// </summary>
        private static void GlassPiece(Rect bar, float x0, float w, Glass g, float fade, float rad)
        {
            GUI.BeginGroup(new Rect(bar.x + x0, bar.y, w, bar.height));
            GlassBar(new Rect(-x0, 0f, bar.width, bar.height), g, fade, rad);
            GUI.EndGroup();
        }

        private static void GlassTrackUnder(Rect bar, float fade, float rad)
        {
            GlassBar(bar, GlassTrack, 0.9f * fade, rad);
            RoundLine(bar, Color.white, 0.06f * fade, rad);
        }

        /// <summary>
        /// Covers 0–200%, with 100% at the centre line. Above 100 the fill is amber, with a
        /// V2T-coloured fill laid again over the first half. A press in the padded hit area starts
        /// a drag through the shared _volDragKey and sets the value, or 100 on a double-click.
        /// Dragging updates the value, and the release clears the key and calls Commit. Example:
        /// width 200 at 150% puts the knob 150 px in, marked loud.
        /// </summary>
        private static void VolumeSlider(Rect row, string key, string name, bool muted, int small, float k, float fade, Event e)
        {
            int percent = PlayerVolumes.Percent(key);
            // Reserves room for the widest label, "200 %", so the track length does not change
            // with the value.
            float labelW = Mathf.Round(Width("200 %", small, true) + 8f * k);
            Rect track = new Rect(row.x, row.y, Math.Max(20f, row.width - labelW), row.height);
            float rad = R(3f, k);
            float fillA = muted ? 0.35f : 1f;
            GlassTrackUnder(track, fade, rad);
            float mid = track.x + track.width / 2f;
            float at = track.x + track.width * percent / 200f;
            if (at - track.x >= 1f)
            {
                // The 0.5 px margin keeps exactly 100% from counting as loud through rounding.
                bool loud = at > mid + 0.5f;
                GlassPiece(track, 0f, Mathf.Round(at - track.x), loud ? GlassAmber : GlassV2T, fillA * fade, rad);
                if (loud) GlassPiece(track, 0f, Mathf.Round(mid - track.x), GlassV2T, fillA * fade, rad);
            }
            float lineW = Math.Max(1f, Mathf.Round(1.5f * k));
            Fill(new Rect(Mathf.Round(mid - lineW / 2f), track.y - Mathf.Round(2f * k), lineW, track.height + Mathf.Round(4f * k)), Ink, 0.6f * fade);
            float knob = Mathf.Round(track.height + 6f * k);
            Round(new Rect(Mathf.Round(at - knob / 2f), Mathf.Round(track.center.y - knob / 2f), knob, knob), Ink, fillA * fade, R(knob / 2f / k, k));
            string label = muted ? "Muted" : percent.ToString() + " %";
            TextAt(track.xMax + 8f * k, track.center.y, label, small, muted ? HudRed : percent > 100 ? HealthAmber : Ink, fade, true);
            Rect hit = new Rect(track.x - 6f * k, track.y - 8f * k, track.width + 12f * k, track.height + 16f * k);
            // Only the slider whose key matches _volDragKey, compared case-insensitively, reacts
            // to drag and release, so one slider drags at a time.
            bool dragging = _volDragKey != null && string.Equals(_volDragKey, key, StringComparison.OrdinalIgnoreCase);
            if (e.type == EventType.MouseDown && e.button == 0 && hit.Contains(e.mousePosition))
            {
                _volDragKey = key;
                PlayerVolumes.Set(key, name, e.clickCount >= 2 ? 100 : VolumeAt(track, e.mousePosition.x));
                e.Use();
                return;
            }
            if (dragging && e.type == EventType.MouseDrag)
            {
                PlayerVolumes.Set(key, name, VolumeAt(track, e.mousePosition.x));
                e.Use();
                return;
            }
            if (dragging && e.rawType == EventType.MouseUp)
            {
                _volDragKey = null;
                PlayerVolumes.Commit(key, name);
                e.Use();
            }
        }

        /// <summary>
        /// Maps the mouse x onto 0–200 and snaps values within 6 of 100 to exactly 100. Example:
        /// track x 10, width 200: mx 115 gives 105, which snaps to 100, and mx 130 gives 120.
        /// </summary>
        private static int VolumeAt(Rect track, float mx)
        {
            float v = Mathf.Clamp01((mx - track.x) / track.width) * 200f;
            if (Math.Abs(v - 100f) < 6f) return 100;
            return Mathf.RoundToInt(v);
        }

        /// <summary>
        /// Draws ten cells with pixel-rounded edges. A cell is lit when its centre t is at or below
        /// level, or when it is the peak cell. Example: peak 0.64 gives peakI = round(6.4) - 1 = 5,
        /// the cell centred at 0.55. zone maps t to a lit colour, and unlit cells use MeterOff at
        /// 60% opacity.
        /// </summary>
        private static void CardMeter(float x, float y, float w, float h, float level, float peak, float a, Func<float, Color> zone, float k)
        {
            float gap = Mathf.Max(1f, Mathf.Round(2f * k));
            float cell = (w - gap * 9f) / 10f;
            // A peak under 0.05 gives -1, which matches no cell; the 0.002 test below also keeps
            // near-zero peaks dark.
            int peakI = Mathf.Clamp(Mathf.RoundToInt(peak * 10f) - 1, -1, 9);
            for (int i = 0; i < 10; i++)
            {
                float t = (i + 0.5f) / 10f;
                bool lit = t <= level || i == peakI && peak > 0.002f;
                float x0 = Mathf.Round(x + i * (cell + gap));
                float x1 = Mathf.Round(x + i * (cell + gap) + cell);
                Fill(new Rect(x0, y, x1 - x0, h), lit ? zone(t) : MeterOff, lit ? a : 0.6f * a);
            }
        }

        /// <summary>
        /// Scales everything by fs/20 and is interactive only when esc is true. Hovering tints the
        /// card and outlines it in green. An invisible button over the whole card opens Steam's
        /// friends overlay through the game's manager, and any exception from that is logged as a
        /// warning.
        /// </summary>
        private static void DrawInviteCard(Rect r, int fs, float fade, bool esc, Event e)
        {
            float s = fs / 20f;
            float tab = TabW(s);
            bool hover = esc && r.Contains(e.mousePosition);
            CardShape(r, hover ? new Color(0.23f, 0.3f, 0.26f) : InviteGrey, fade, s, tab);
            if (hover) RoundLine2(r, Green, 0.6f * fade, R(9f, s));
            float icon = Mathf.Round(15f * s);
            // Centres the icon a quarter of the way down the card rather than at mid-height.
            float iconY = r.y + Mathf.Round(r.height / 2f) / 2f;
            Icon(new Rect(Mathf.Round(r.x + tab / 2f - icon / 2f), Mathf.Round(iconY - icon / 2f), icon, icon), IcPersonPlus, Ink, fade);
            Rect body = new Rect(r.x + tab + Mathf.Round(2f * s), r.y + Mathf.Round(2f * s), r.width - tab - Mathf.Round(4f * s), r.height - Mathf.Round(4f * s));
            float keySize = Mathf.Round(20f * s);
            Rect keyRect = new Rect(Mathf.Round(body.x + 10f * s), Mathf.Round(body.center.y - keySize / 2f), keySize, keySize);
            Round(keyRect, KeyYellow, fade, R(4f, s));
            Text(keyRect, "I", Math.Max(8, Mathf.RoundToInt(13f * s)), CardInk, fade, true, TextAnchor.MiddleCenter);
            TextAt(keyRect.xMax + 8f * s, body.center.y, "Invite", Math.Max(9, Mathf.RoundToInt(15f * s)), Ink, 0.85f * fade, false);
            if (esc && GUI.Button(r, GUIContent.none, _invisible))
            {
                try
                {
                    Il2CppKeepsake.HyperSpace.Online.Steam.KeepsakeSteamManager.ActivateFriendsOverlay();
                    MelonLogger.Msg("[cards] Invite: Steam's friends list");
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("[cards] Invite: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The word logged comes from _meCardReady, and v is only the raw material value shown
        /// alongside it.
        /// </summary>
        private static void LogReady(float v)
        {
            MelonLogger.Msg($"[hangar] you are {(_meCardReady ? "READY" : "not ready")} (the game's own card, value {v:0.##})");
        }

        /// <summary>
        /// Uses the ready state read from the card's material once it has been seen, and otherwise
        /// falls back to _meHasReady &amp;&amp; _meReady.
        /// </summary>
        private static bool MeReady
        {
            get
            {
                if (!_meCardReadyKnown) return _meHasReady && _meReady;
                return _meCardReady;
            }
        }

        /// <summary>
        /// Stores the card's left edge and bottom as screen fractions in invariant "F4" form, as
        /// "x,foot". Example: x 192, bottom 540 on 1920x1080 gives "0.1000,0.5000". It writes
        /// nothing when the string equals the last one saved or the stored value, and a failed Save
        /// is ignored.
        /// </summary>
        private static void RememberMissionHome(Rect r)
        {
            if (Prefs.MissionCardHome == null || Screen.width <= 0 || Screen.height <= 0) return;
            string home = (r.x / Screen.width).ToString("F4", CultureInfo.InvariantCulture) + "," + (r.yMax / Screen.height).ToString("F4", CultureInfo.InvariantCulture);
            if (home == _homeSaved || home == Prefs.MissionCardHome.Value)
            {
                _homeSaved = home;
                return;
            }
            _homeSaved = home;
            Prefs.MissionCardHome.Value = home;
            try
            {
                MelonPreferences.Save();
            }
            catch
            {
            }
            MelonLogger.Msg($"[hangar] your mission card's place remembered: {r.x:F0},{r.yMax:F0} (foot) of {Screen.width} x {Screen.height}");
        }

        /// <summary>
        /// The rectangle known this session wins. Otherwise the saved string must split into
        /// exactly two numbers, x in [0, 1] and foot in (0, 1], and these are scaled by the current
        /// screen size, so the place follows resolution changes.
        /// </summary>
        private static bool MissionHome(out float x, out float foot)
        {
            x = foot = 0f;
            if (_ownRectKnown)
            {
                x = _ownRect.x;
                foot = _ownRect.yMax;
                return true;
            }
            string[] parts = (Prefs.MissionCardHome?.Value ?? "").Split(',', StringSplitOptions.None);
            CultureInfo inv = CultureInfo.InvariantCulture;
            float fx, fy;
            if (parts.Length != 2
                || !float.TryParse(parts[0], NumberStyles.Float, inv, out fx)
                || !float.TryParse(parts[1], NumberStyles.Float, inv, out fy)
                || fx < 0f || fx > 1f || fy <= 0f || fy > 1f)
                return false;
            x = fx * Screen.width;
            foot = fy * Screen.height;
            return true;
        }

        /// <summary>
        /// True only outside a mission, after a successful read of the player's card, and with the
        /// HangarCard preference on.
        /// </summary>
        private static bool MeCardUp
        {
            get { return !_mission && _meKnown && Prefs.HangarCard.Value; }
        }

        /// <summary>
        /// Strips Tags matches and trims, and null becomes "".
        /// </summary>
        private static string Plain(string s)
        {
            if (s != null) return Tags.Replace(s, "").Trim();
            return "";
        }

        /// <summary>
        /// _meKnown is cleared first and set only after every read succeeds, so an early return or
        /// exception leaves the card marked unknown. The wallet is read in its own try, so a failed
        /// card read does not stop it.
        /// </summary>
        private static void ReadHangarMe(Il2CppKeepsake.GUI_LobbyHandler lobby, float now)
        {
            _meKnown = false;
            if (!Prefs.HangarCard.Value || lobby == null) return;
            try
            {
                Il2CppKeepsake.GUI_PlayerStatusBarLobby ps = lobby.m_PlayerStats;
                if (ps == null || !ps.gameObject.activeInHierarchy) return;
                _meGo = ps.gameObject;
                int level = ps.m_CurrentLevel;
                int shown;
                // Digits from the shown rank number override m_CurrentLevel when positive; "Lv.
                // 12", for example, gives 12.
                if (int.TryParse(Regex.Replace(ps.m_RankNumberText != null ? Plain(ps.m_RankNumberText.text) : "", "\\D", ""), out shown) && shown > 0)
                    level = shown;
                _meLevel = level;
                _meRank = ps.m_RankText != null ? Plain(ps.m_RankText.text) : "";
                _meXpText = ps.m_Experience != null ? Plain(ps.m_Experience.text) : "";
                _meXpFrac = XpFraction(_meXpText, ps.m_ExperienceProgressBar);
                bool prompt = ps.m_ReadyUpButton != null && ps.m_ReadyUpButton.activeInHierarchy;
                // Keeps the times of the last two prompt toggles. The prompt counts as flashing
                // when both flips fall within 1.3 s of each other and of now.
                if (prompt != _mePrompt)
                {
                    _mePromptFlipPrev = _mePromptFlipAt;
                    _mePromptFlipAt = now;
                }
                _mePrompt = prompt;
                _meReadyText = ps.m_ReadyText != null ? Plain(ps.m_ReadyText.text) : "";
                bool flashing = now - _mePromptFlipAt < 1.3f && _mePromptFlipAt - _mePromptFlipPrev < 1.3f;
                // A mission counts as picked while the prompt flashes, when the game's flag says
                // so, or within 1.5 s of last being ready, which bridges short gaps.
                bool picked = flashing || ps.m_HasSelectedMission || now - _meLastReadyAt < 1.5f;
                // Logs on every change and once on the first read.
                if (picked != _meMissionPicked || !_mePickedLogged)
                {
                    _mePickedLogged = true;
                    bool glow = ps.m_NotReadyGlow != null && ps.m_NotReadyGlow.activeInHierarchy;
                    MelonLogger.Msg($"[hangar] mission picked: {(picked ? "yes" : "no")} (the game's READY UP prompt {(flashing ? "flashing" : prompt ? "steady" : "off")}, "
                        + $"m_HasSelectedMission {ps.m_HasSelectedMission}, not-ready glow {(glow ? "on" : "off")})");
                }
                _meMissionPicked = picked;
                try
                {
                    Material mat = ps.m_ReadyMaterialInstance;
                    if (mat != null)
                    {
                        // Ready is the material's IsReady value above 0.5. The first reading is
                        // taken at once, and later changes must persist for 0.15 s. Example: a
                        // differing read at 10.00 starts the wait, one at 10.10 still waits, and
                        // one at 10.16 commits. A matching read cancels the wait.
                        float value = mat.GetFloat(Il2CppKeepsake.GUI_PlayerStatusBarLobby.IsReady);
                        bool ready = value > 0.5f;
                        if (!_meCardReadyKnown)
                        {
                            _meCardReadyKnown = true;
                            _meCardReady = ready;
                            _meReadyPendingAt = -1f;
                            LogReady(value);
                        }
                        else if (ready == _meCardReady)
                        {
                            _meReadyPendingAt = -1f;
                        }
                        else if (_meReadyPendingAt < 0f)
                        {
                            _meReadyPendingAt = now;
                        }
                        else if (now - _meReadyPendingAt >= 0.15f)
                        {
                            _meCardReady = ready;
                            _meReadyPendingAt = -1f;
                            if (ready) _meReadySince = Time.unscaledTime;
                            LogReady(value);
                        }
                        if (_meCardReady) _meLastReadyAt = now;
                    }
                }
                catch (Exception ex)
                {
                    // Each warning flag lets its message appear only once, so a persistent failure
                    // does not flood the log on every tick.
                    if (!_meReadyWarned)
                    {
                        _meReadyWarned = true;
                        MelonLogger.Warning("[hangar] reading your ready state: " + ex.Message);
                    }
                }
                // The key search is repeated at most every 5 s, and only while the ready prompt is
                // visible.
                if (_mePrompt && now >= _meKeySearchAt)
                {
                    _meKeySearchAt = now + 5f;
                    ReadReadyKey(ps);
                }
                _meKnown = true;
                LogMe();
            }
            catch (Exception ex)
            {
                if (!_meWarned)
                {
                    _meWarned = true;
                    MelonLogger.Warning("[hangar] reading your card: " + ex.Message);
                }
            }
            try
            {
                ReadWallet(now);
            }
            catch (Exception ex)
            {
                // After a failure the chips are cleared, so no partial list from this read is
                // shown.
                _chips.Clear();
                if (!_walletWarned)
                {
                    _walletWarned = true;
                    MelonLogger.Warning("[hangar] reading the currencies: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Looks through all TMP texts under the ready button, inactive ones included. The first
        /// trimmed text of 1–5 characters that differs from the ready text is taken as the key and
        /// upper-cased. If none is found, _meKey keeps its earlier value, and the list of texts is
        /// logged only once.
        /// </summary>
        private static void ReadReadyKey(Il2CppKeepsake.GUI_PlayerStatusBarLobby ps)
        {
            try
            {
                GameObject button = ps.m_ReadyUpButton;
                if (button == null) return;
                var texts = button.GetComponentsInChildren<TMP_Text>(true);
                string found = null;
                StringBuilder all = new StringBuilder();
                int count = texts != null ? texts.Length : 0;
                for (int i = 0; i < count; i++)
                {
                    TMP_Text t = texts[i];
                    if (t == null) continue;
                    string s = Plain(t.text ?? "").Trim();
                    all.Append(i == 0 ? "\"" : ", \"").Append(s).Append('"');
                    if (found == null && s.Length >= 1 && s.Length <= 5 && !string.Equals(s, _meReadyText, StringComparison.OrdinalIgnoreCase))
                        found = s;
                }
                if (found != null) _meKey = found.ToUpperInvariant();
                if (!_meKeyLogged)
                {
                    _meKeyLogged = true;
                    MelonLogger.Msg($"[hangar] the game's ready prompt: key {(found != null ? "\"" + _meKey + "\"" : "not found - showing B")}; {count} text(s) in it: {(count > 0 ? all.ToString() : "none")}");
                }
            }
            catch (Exception ex)
            {
                if (!_meKeyLogged)
                {
                    _meKeyLogged = true;
                    MelonLogger.Warning("[hangar] reading the ready key: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Logs only when the summary line changes, so calling it every tick is quiet.
        /// </summary>
        private static void LogMe()
        {
            string line = $"level {_meLevel}, rank \"{_meRank}\", xp \"{_meXpText}\" ({_meXpFrac:P0}), ready text \"{_meReadyText}\"";
            if (line == _meLogged) return;
            _meLogged = line;
            MelonLogger.Msg("[hangar] your card: " + line);
        }

        /// <summary>
        /// Parses "have/need" after dropping non-digits, so "1,250 / 5,000" gives 0.25, clamped to
        /// 0–1. If that fails, it uses the progress bar's fill amount, and otherwise 0. text must
        /// not be null; callers pass "" instead.
        /// </summary>
        private static float XpFraction(string text, Image bar)
        {
            string[] parts = text.Split('/', StringSplitOptions.None);
            float have, need;
            if (parts.Length == 2
                && float.TryParse(Regex.Replace(parts[0], "[^\\d]", ""), out have)
                && float.TryParse(Regex.Replace(parts[1], "[^\\d]", ""), out need)
                && need > 0f)
                return Mathf.Clamp01(have / need);
            try
            {
                if (bar != null) return Mathf.Clamp01(bar.fillAmount);
            }
            catch
            {
            }
            return 0f;
        }

        /// <summary>
        /// Rebuilds _chips from scratch on each call. A missing or inactive wallet triggers a new
        /// search at most every 3 s. Stacks that are inactive, almost transparent (alpha &lt; 0.05)
        /// or have empty amount text are skipped. A chip counts as an ingot when its currency name
        /// contains "ingot".
        /// </summary>
        private static void ReadWallet(float now)
        {
            _chips.Clear();
            if (_wallet == null || !_wallet.gameObject.activeInHierarchy)
            {
                _wallet = null;
                if (now < _walletSearchAt) return;
                _walletSearchAt = now + 3f;
                _wallet = FindWallet();
                if (_wallet == null) return;
            }
            var stacks = _wallet.m_Stacks;
            if (stacks == null) return;
            int count = stacks.Length;
            StringBuilder seen = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                Il2CppKeepsake.GUI_PlayerWalletStack stack = stacks[i];
                if (stack == null || !stack.gameObject.activeInHierarchy) continue;
                CanvasGroup group = stack.m_MainCanvasGroup;
                if (group != null && group.alpha < 0.05f) continue;
                TMP_Text amountText = stack.m_CurrencyAmountText;
                string amount = amountText != null ? Plain(amountText.text) : "";
                if (amount.Length == 0) continue;
                string id = "";
                try
                {
                    id = stack.m_Currency != null ? (stack.m_Currency.name ?? "") : "";
                }
                catch
                {
                }
                WalletChip chip = new WalletChip
                {
                    Text = amount,
                    Colour = amountText.color,
                    IconTint = Color.white,
                    Id = id,
                    Ingot = id.IndexOf("ingot", StringComparison.OrdinalIgnoreCase) >= 0
                };
                Image iconImage = stack.m_IconImage;
                if (iconImage != null && iconImage.sprite != null)
                {
                    chip.Icon = ChipIcon(iconImage.sprite);
                    chip.IconTint = iconImage.color;
                }
                _chips.Add(chip);
                seen.Append(id.Length > 0 ? id + " " : "").Append(amount).Append(chip.Icon != null ? "" : " (no icon)").Append("; ");
            }
            bool anyIngot = false;
            foreach (WalletChip chip in _chips) anyIngot |= chip.Ingot;
            // When no name marks an ingot, every chip after the first is flagged as one; each chip
            // is read, changed and stored back into the list.
            if (!anyIngot)
            {
                for (int i = 1; i < _chips.Count; i++)
                {
                    WalletChip chip = _chips[i];
                    chip.Ingot = true;
                    _chips[i] = chip;
                }
            }
            // Only the head, the count plus a no-icon marker, is remembered with a trailing "|".
            // Since a new line never equals that, the StartsWith test decides: amounts changing
            // alone are not logged again.
            string line = _chips.Count.ToString() + " shown: " + seen.ToString();
            if (line != _walletLogged && _chips.Count > 0)
            {
                string head = _chips.Count.ToString() + (seen.ToString().Contains("(no icon)") ? " (some without icons)" : "");
                if (_walletLogged == null || !_walletLogged.StartsWith(head, StringComparison.Ordinal))
                    MelonLogger.Msg("[hangar] currencies: " + line);
                _walletLogged = head + "|";
            }
        }

        /// <summary>
        /// Picks the active wallet whose screen rectangle centre lies nearest the hangar stats
        /// panel. Without positions the score is 1e6 - i, so the last wallet listed wins. Each
        /// search and its candidates are recorded through LogSearch.
        /// </summary>
        private static Il2CppKeepsake.GUI_PlayerWallet FindWallet()
        {
            var all = UnityEngine.Object.FindObjectsByType<Il2CppKeepsake.GUI_PlayerWallet>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            if (all == null || all.Length == 0)
            {
                LogSearch("currency row", 0, false, null);
                return null;
            }
            Il2CppKeepsake.GUI_PlayerWallet best = null;
            float bestDist = float.MaxValue;
            StringBuilder found = new StringBuilder();
            for (int i = 0; i < all.Length; i++)
            {
                Il2CppKeepsake.GUI_PlayerWallet w = all[i];
                if (w == null || !w.gameObject.activeInHierarchy) continue;
                Rect? rect = ScreenRect(w.GetComponent<RectTransform>(), w.gameObject);
                string where = rect.HasValue ? $"{rect.Value.x:F0},{rect.Value.y:F0} {rect.Value.width:F0}x{rect.Value.height:F0}" : "?";
                found.Append($"\"{w.gameObject.name}\" {where}; ");
                float dist = rect.HasValue && _hangarStatsKnown ? Vector2.Distance(rect.Value.center, _hangarStats.center) : 1e+06f - i;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = w;
                }
            }
            LogSearch("currency row", all.Length, best != null, found.ToString());
            return best;
        }

        /// <summary>
        /// Copies the sprite's region into a readable texture capped at 128 px per side, by
        /// blitting into a temporary RenderTexture and reading it back. The cache key is sprite
        /// name plus texture id. A failed copy is cached as null and not retried, while the early
        /// null returns cache nothing.
        /// </summary>
        private static Texture2D ChipIcon(Sprite sp)
        {
            Texture2D tex = sp.texture;
            if (tex == null) return null;
            string key = sp.name + "#" + tex.GetInstanceID().ToString();
            Texture2D cached;
            if (_chipIcons.TryGetValue(key, out cached)) return cached;
            Texture2D icon = null;
            RenderTexture rt = null;
            RenderTexture prev = null;
            try
            {
                Rect src = sp.textureRect;
                if (tex.width <= 0 || tex.height <= 0 || src.width < 1f || src.height < 1f) return null;
                int w = Mathf.Clamp(Mathf.RoundToInt(src.width), 1, 128);
                int h = Mathf.Clamp(Mathf.RoundToInt(src.height), 1, 128);
                // These are the sprite rectangle's UV scale and offset. Example: 64x64 at (128, 0)
                // in a 256x256 texture gives scale 0.25, 0.25 and offset 0.5, 0.
                Vector2 scale = new Vector2(src.width / tex.width, src.height / tex.height);
                Vector2 offset = new Vector2(src.x / tex.width, src.y / tex.height);
                rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                Graphics.Blit(tex, rt, scale, offset);
                prev = RenderTexture.active;
                RenderTexture.active = rt;
                icon = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                icon.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
                icon.Apply(false, false);
                MelonLogger.Msg($"[hangar] currency icon \"{sp.name}\" copied ({w} x {h} from \"{tex.name}\")");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[hangar] currency icon \"" + sp.name + "\": " + ex.Message);
                icon = null;
            }
            finally
            {
                try
                {
                    RenderTexture.active = prev;
                }
                catch
                {
                }
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }
            _chipIcons[key] = icon;
            return icon;
        }

        /// <summary>
        /// Hides the game's own card while our card is wanted and up and was drawn within the last
        /// 0.5 s, or while the game HUD is hidden; otherwise it restores the game's card.
        /// </summary>
        private static void HangarMeTick(float now)
        {
            if (_cardsWanted && MeCardUp && (now - _meDrawnAt < 0.5f || GameHudHidden))
            {
                HideHangarMe();
                return;
            }
            RestoreHangarMe();
        }
    }
}
