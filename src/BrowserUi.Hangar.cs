/*
 * Draws V2T's own hangar card, ready-up block and wallet with IMGUI, hides the game's card and
 * currency row by pinning their CanvasGroup alpha, and runs the host-lobby panel. ReadHost copies
 * the lobby's mode, name, password and region from the game's server browser into _host. HostDo
 * commits drafted access settings, then edits the lobby in place, presses the game's button or
 * calls the game's method. StartListingCheck, NextListingTry and HostTick search the server list
 * for your own lobby, and FinishListing records the result. HideHangarMe must run before
 * HangarMeLate or RestoreHangarMe do anything, because both return at once while _meHidden is
 * false.
 */
using Il2CppKeepsake;
using Il2CppKeepsake.Common;
using Il2CppKeepsake.HyperSpace.Online.Data;
using Il2CppKeepsake.HyperSpace.Online.Util;
using Il2CppKeepsake.Online.Epic;
using Il2CppKeepsake.Simulation.Data;
using Il2CppKeepsake.Utilities;
using Il2CppTMPro;
using Il2CppUniRx;
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace V2T
{
    internal static partial class BrowserUi
    {
        // hides the game's own profile card, and its currency row when there is one, while V2T's are up;
        // a different card or currency row than the one taken first is restored before the new one is taken
        private static void HideHangarMe()
        {
            // A repeat call checks whether the card or currency row is now a different object than
            // the one taken. That is so when the stored group is gone or belongs to another
            // object, or when a wallet exists whose group was not taken or belongs to another
            // object. Restoring first puts the saved alpha back on the old objects so they are not
            // left invisible.
            if (_meHidden)
            {
                bool switched = _groupMe == null || _groupMe.gameObject != _meGo ||
                                (_wallet != null && (_groupWallet == null || _groupWallet.gameObject != _wallet.gameObject));
                if (switched) RestoreHangarMe();
            }

            // Each group and its saved alpha are passed by ref; the currency row passes null when
            // there is no wallet.
            TakeGroup(ref _groupMe, ref _alphaMe, _meGo);
            TakeGroup(ref _groupWallet, ref _alphaWallet, _wallet != null ? _wallet.gameObject : null);

            // Logs only on the change from shown to hidden, not on every repeat call.
            if (!_meHidden)
                MelonLogger.Msg("[hangar] the game's own card" + (_groupWallet != null ? " and currency row" : "") + " hidden (V2T's are up)");
            _meHidden = true;
            // Pins the alpha to 0 at once, without waiting for the next late call.
            HangarMeLate();
        }

        private static void RestoreHangarMe()
        {
            // Returns early when nothing is hidden, so a second restore neither writes nor logs.
            if (!_meHidden) return;
            _meHidden = false;
            // Each group has its own try, so a destroyed card does not stop the currency row being
            // restored. Raycasts go back to true rather than to a saved value.
            try { if (_groupMe != null) { _groupMe.alpha = _alphaMe; _groupMe.blocksRaycasts = true; } }
            catch { }
            try { if (_groupWallet != null) { _groupWallet.alpha = _alphaWallet; _groupWallet.blocksRaycasts = true; } }
            catch { }
            // Clearing both groups makes the next HideHangarMe take them afresh.
            _groupWallet = null;
            _groupMe = null;
            MelonLogger.Msg("[hangar] the game's own card and currency row back");
        }

        // the game's panel may show its card and currency row again, so their alpha is pinned back to 0
        private static void HangarMeLate()
        {
            if (!_meHidden) return;
            try
            {
                // Writes only when the alpha has drifted from 0, and turns raycasts off so the
                // invisible card does not catch clicks.
                if (_groupMe != null && _groupMe.alpha != 0f) { _groupMe.alpha = 0f; _groupMe.blocksRaycasts = false; }
                if (_groupWallet != null && _groupWallet.alpha != 0f) { _groupWallet.alpha = 0f; _groupWallet.blocksRaycasts = false; }
            }
            catch { }
        }

        // your own card: level tab, your name with READY or your rank, the XP bar (or the ready bar) and the voice meter
        private static void DrawHangarMeCard(Rect r, int fs, float fade, bool tx, float myLevel, float myPeak, Func<float, float> norm, Func<float, Color> zone)
        {
            _meDrawnAt = Time.unscaledTime;
            // Every size scales against a 20-point font; fs 24 gives s = 1.2, nameFs = 18 and
            // rankFs = 13.
            float s = fs / 20f;
            int nameFs = Math.Max(9, Mathf.RoundToInt(15f * s));
            int rankFs = Math.Max(8, Mathf.RoundToInt(11f * s));
            float tabW = TabW(s);
            CardShape(r, OwnGreen, fade, s, tabW);
            TabLevel(r, _meLevel, s, tabW, fade);
            // The inner area starts 2*s to the right of the level tab and is inset 2*s on the top
            // and bottom.
            Rect inner = new Rect(r.x + tabW + Mathf.Round(2f * s), r.y + Mathf.Round(2f * s), r.width - tabW - Mathf.Round(4f * s), r.height - Mathf.Round(4f * s));
            float rowY = Mathf.Round(inner.y + 25f * s);
            float nameY = NameLine(inner, rowY);
            float left = inner.x + Mathf.Round(10f * s);
            float right = inner.xMax - Mathf.Round(8f * s);
            string name = VoiceNames.MyDisplayName(VoicePeers.LocalKey);
            if (string.IsNullOrWhiteSpace(name)) name = "You";
            bool ready = MeReady;
            float readySince;
            // Age of the ready state: the per-name time in _readyAt comes first, then
            // _meReadySince when it is 0 or more, and otherwise 100 s.
            float readyAge = _readyAt.TryGetValue(name, out readySince) ? Time.unscaledTime - readySince
                : _meReadySince >= 0f ? Time.unscaledTime - _meReadySince : 100f;
            int readyFs = Math.Max(10, Mathf.RoundToInt(16f * s));
            // The rank shows only while not ready. tailW keeps room at the right for READY or the
            // rank, and is 0 when there is neither.
            string rank = ready ? null : _meRank;
            float tailW = ready ? Width("READY", readyFs, true) : string.IsNullOrEmpty(rank) ? 0f : Width(rank, rankFs, true);
            float gap = 6f * s;
            // The name takes the width left over, but never less than 20*s; with s = 1, left 10,
            // right 200 and tailW 50 it gets 200 - 10 - 6 - 50 = 134.
            float nameMax = Math.Max(20f * s, right - left - gap - tailW);
            TextAt(left, nameY, Fit(name, nameFs, true, nameMax), nameFs, Ink, fade, true);
            if (ready)
                ReadyWord(Mathf.Round(right - tailW), nameY, tailW, readyFs, readyAge, fade);
            else if (!string.IsNullOrEmpty(rank))
                TextAt(right - tailW, nameY + Mathf.Round(1f * s), rank, rankFs, Ink, fade, true);

            float barX = inner.x + Mathf.Round(10f * s);
            float barW = inner.width - Mathf.Round(20f * s);
            Rect bar = new Rect(barX, rowY - Mathf.Round(1f * s), barW, Mathf.Round(13f * s));
            float radius = R(4f, s);
            if (ready)
            {
                ReadyBar(bar, readyAge, fade, s);
            }
            else
            {
                GlassTrackUnder(bar, fade, radius);
                // The fill is clamped to 0..1 and rounded, and is skipped below one pixel so an
                // empty bar shows no sliver.
                float fill = Mathf.Round(bar.width * Mathf.Clamp01(_meXpFrac));
                if (fill >= 1f) GlassPiece(bar, 0f, fill, GlassBlue, fade, radius);
            }
            if (_meXpText.Length > 0)
            {
                // " XP" is added only when the text has no "XP" in it, in any case.
                string xp = _meXpText.IndexOf("XP", StringComparison.OrdinalIgnoreCase) >= 0 ? _meXpText : _meXpText + " XP";
                int xpFs = Math.Max(8, Mathf.RoundToInt(10f * s));
                // Draws four copies offset by ±o, with bit 0 of i choosing x and bit 1 choosing y:
                // i=0 gives (-o,-o) and i=3 gives (+o,+o). The copies are in CardInk at 55%,
                // giving an outline behind the white text.
                float o = Math.Max(1f, Mathf.Round(s));
                for (int i = 0; i < 4; i++)
                    Text(new Rect(bar.x + ((i & 1) == 0 ? -o : o), bar.y + ((i & 2) == 0 ? -o : o), bar.width, bar.height), xp, xpFs, CardInk, 0.55f * fade, true, TextAnchor.MiddleCenter);
                Text(bar, xp, xpFs, Color.white, fade, true, TextAnchor.MiddleCenter);
            }
            float meterH = Mathf.Max(2f, Mathf.Round(4f * s));
            float meterY = Mathf.Round(bar.yMax + 4f * s);
            // When tx is false the meter gets 0 for both level and peak.
            CardMeter(barX, meterY, barW, meterH, tx ? norm(myLevel) : 0f, tx ? norm(myPeak) : 0f, fade, zone, s);
            MeterLed(barX, meterY, barW, meterH, Green, fade, s);
        }

        private static bool ReadyBlockUp
        {
            // Shown only when your state is known, a mission is picked and you are not yet ready.
            get { return _meKnown && _meMissionPicked && !MeReady; }
        }

        // the key shown on the ready block, B when none is known
        private static string ReadyKeyLabel
        {
            get { return string.IsNullOrEmpty(_meKey) ? "B" : _meKey; }
        }

        // a Matrix4x4 scaling everything about the point (cx, cy) by sc
        private static Matrix4x4 ScaleAbout(float cx, float cy, float sc)
        {
            // Gives x' = sc*x + cx*(1 - sc), so cx maps to itself; with cx = 100 and sc = 0.5, x =
            // 200 lands on 150.
            Matrix4x4 m = Matrix4x4.identity;
            m.m00 = sc; m.m11 = sc;
            m.m03 = cx * (1f - sc); m.m13 = cy * (1f - sc);
            return m;
        }

        // draws the ready-up block at (x, y) with height h and returns its width: it pops in, glows,
        // pings a ring now and then and bumps the key in time with the ping
        private static float DrawReadyBlock(float x, float y, float h, float fade, float k)
        {
            // Clearing _readyWasUp while hidden makes the pop play again the next time the block
            // appears.
            if (!ReadyBlockUp)
            {
                _readyWasUp = false;
                return 0f;
            }
            float now = Time.unscaledTime;
            if (!_readyWasUp)
            {
                _readyWasUp = true;
                _readyShownAt = now;
            }
            float shownFor = now - _readyShownAt;
            float target = _mePrompt ? 1f : 0.35f;
            // Eases toward the target by dt*14 of the remaining gap each frame; at 60 fps that is
            // about 23% per frame.
            _readyFlash += (target - _readyFlash) * Mathf.Clamp01(Time.unscaledDeltaTime * 14f);
            float flash = _readyFlash;
            string label = (_meReadyText.Length > 0 ? _meReadyText : "Ready up").ToUpperInvariant();
            int fs = Math.Max(8, Mathf.RoundToInt(8.5f * k));
            float pad = Mathf.Round(8f * k);
            // Never narrower than it is tall.
            float width = Math.Max(h, Mathf.Round(Width(label, fs, true) + 2f * pad));
            Rect box = new Rect(Mathf.Round(x), Mathf.Round(y), width, Mathf.Round(h));
            float radius = R(9f, k);
            float ring = Math.Max(1f, Mathf.Round(2f * k));
            Matrix4x4 saved = GUI.matrix;
            Matrix4x4 pop = Matrix4x4.identity;
            float popT = Mathf.Clamp01(shownFor / PopTime);
            float popAlpha = 1f;
            // u runs from -1 to 0, and ease = 1 + 2.9u³ + 1.9u² goes from 0 to 1 and overshoots on
            // the way: at popT 0.5 it is about 1.11, a scale of about 1.05. Alpha reaches full at
            // a third of PopTime.
            if (popT < 1f)
            {
                float u = popT - 1f;
                float ease = 1f + 2.9f * u * u * u + 1.9f * u * u;
                pop = ScaleAbout(box.center.x, box.center.y, 0.55f + 0.45f * ease);
                popAlpha = Mathf.Clamp01(popT * 3f);
                // The pop is combined with the matrix in force; the finally block puts that matrix
                // back.
                GUI.matrix = pop * saved;
            }
            float alpha = fade * popAlpha;
            try
            {
                // Three glow layers, widest first, each at 16% of flash times alpha, so their
                // overlap grows brighter toward the box.
                for (int glow = 3; glow >= 1; glow--)
                {
                    float spread = Mathf.Round(3f * glow * k);
                    Round(new Rect(box.x - spread, box.y - spread, box.width + 2f * spread, box.height + 2f * spread), ReadyAmber, 0.16f * flash * alpha, R(9f + 3f * glow, k));
                }
                float sinceIn = shownFor - PopTime;
                // The ping phase is the time since the pop ended, modulo PingEvery. It is -1
                // during the pop, so there is no ring and no key bump then.
                float ping = sinceIn >= 0f ? sinceIn % PingEvery : -1f;
                if (ping >= 0f && ping < PingTime)
                {
                    float pt = ping / PingTime;
                    // The ring grows by 2 + 14*(1 - (1 - pt)²) times k, easing out, while its
                    // opacity falls with (1 - pt)²; at pt 0.5 it has grown by 12.5*k.
                    float grow = Mathf.Round((2f + 14f * (1f - (1f - pt) * (1f - pt))) * k);
                    RoundLine2(new Rect(box.x - grow, box.y - grow, box.width + 2f * grow, box.height + 2f * grow), ReadyAmber, 0.75f * (1f - pt) * (1f - pt) * alpha, radius + grow / _s);
                }
                // The body is inset by the ring thickness so the border sits outside the fill.
                Rect body = new Rect(box.x + ring, box.y + ring, box.width - 2f * ring, box.height - 2f * ring);
                Round(body, MissionBubble, CardBodyAlpha * alpha, R(7f, k));
                Round(body, ReadyAmber, 0.12f * flash * alpha, R(7f, k));
                NineSlice(box, ReadyAmber, (0.45f + 0.55f * flash) * alpha, radius, _cardRings, true, ring);
                float keySize = Mathf.Round(23f * k);
                float keyGap = Mathf.Round(5f * k);
                float labelH = Mathf.Round(fs * 1.4f);
                // The label and key are stacked and centred vertically as one group inside the
                // box.
                float labelY = Mathf.Round(box.y + (box.height - labelH - keyGap - keySize) / 2f);
                Text(new Rect(box.x, labelY, box.width, labelH), Fit(label, fs, true, box.width - 2f * Mathf.Round(4f * k)), fs, ReadyAmber, alpha, true, TextAnchor.MiddleCenter);
                Rect key = new Rect(Mathf.Round(box.center.x - keySize / 2f), labelY + labelH + keyGap, keySize, keySize);
                // The key swells by up to 18% at the middle of BounceTime. The matrix is rebuilt
                // with pop included, so during the pop the key still scales with the block.
                if (ping >= 0f && ping < BounceTime)
                    GUI.matrix = pop * ScaleAbout(key.center.x, key.center.y, 1f + 0.18f * Mathf.Sin(Mathf.PI * ping / BounceTime)) * saved;
                float keyAlpha = (0.6f + 0.4f * flash) * alpha;
                Round(key, KeyYellow, keyAlpha, R(5f, k));
                Text(key, ReadyKeyLabel, Math.Max(8, Mathf.RoundToInt(13.5f * k)), CardInk, keyAlpha, true, TextAnchor.MiddleCenter);
            }
            finally
            {
                // Restores the caller's matrix even if drawing throws.
                GUI.matrix = saved;
            }
            return width;
        }

        // the wallet: coins on one row, ingots on a row below shrunk (down to 8) and then stretched to fitW
        private static Rect DrawWallet(float x, float y, int fs, float fitW, float fade, bool measureOnly = false)
        {
            x = Mathf.Round(x);
            y = Mathf.Round(y);
            // With no chips it returns a zero-size rect at the rounded origin.
            if (_chips.Count == 0) return new Rect(x, y, 0f, 0f);

            List<int> coins = new List<int>();
            List<int> ingots = new List<int>();
            for (int i = 0; i < _chips.Count; i++)
                (_chips[i].Ingot ? ingots : coins).Add(i);

            int ingotFs = fs;
            float[] widths = new float[ingots.Count];
            float ingotGap;
            // Shrinks the ingot font one point at a time until the row, gaps included, fits fitW.
            // The loop also stops when there are no ingots or at 8 points, so it may still
            // overflow.
            while (true)
            {
                ingotGap = Mathf.Round(ingotFs * 0.3f);
                float sum = 0f;
                for (int i = 0; i < ingots.Count; i++)
                {
                    widths[i] = ChipWidth(_chips[ingots[i]], ingotFs);
                    sum += widths[i];
                }
                if (ingots.Count == 0 || sum + ingotGap * (ingots.Count - 1) <= fitW || ingotFs <= 8) break;
                ingotFs--;
            }
            // With two or more ingots, any spare width is shared in proportion to each chip's
            // width, and the last chip takes what is left so rounding cannot make the row short or
            // long. With fitW 100, gap 3 and widths 30 and 50, the spare is 17, the first becomes
            // 36 and the last 61. A single ingot is not stretched.
            if (ingots.Count > 1)
            {
                float total = 0f;
                for (int i = 0; i < widths.Length; i++) total += widths[i];
                float spare = fitW - ingotGap * (widths.Length - 1) - total;
                if (spare > 0f)
                {
                    float used = 0f;
                    for (int i = 0; i < widths.Length - 1; i++)
                    {
                        widths[i] = Mathf.Round(widths[i] + spare * widths[i] / total);
                        used += widths[i];
                    }
                    widths[widths.Length - 1] = Mathf.Round(fitW - ingotGap * (widths.Length - 1) - used);
                }
            }

            // Coins are always at least one point larger than ingots, about 1.3 times; ingotFs 10
            // gives 13.
            int coinFs = Math.Max(ingotFs + 1, Mathf.RoundToInt(ingotFs * 1.3f));
            float coinH = Mathf.Round(coinFs * 1.55f);
            float ingotH = Mathf.Round(ingotFs * 1.55f);
            float rowGap = Mathf.Round(ingotFs * 0.35f);
            float rowY = y;
            float coinsW = 0f;
            float ingotsW = 0f;
            if (coins.Count > 0)
            {
                float cx = x;
                float coinGap = Mathf.Round(coinFs * 0.3f);
                foreach (int index in coins)
                {
                    float w = ChipWidth(_chips[index], coinFs);
                    if (!measureOnly) DrawChip(new Rect(cx, rowY, w, coinH), _chips[index], coinFs, fade);
                    cx += w + coinGap;
                }
                // Subtracts the trailing gap added after the last coin.
                coinsW = cx - coinGap - x;
                // The row gap is added only when an ingot row follows.
                rowY += coinH + (ingots.Count > 0 ? rowGap : 0f);
            }
            if (ingots.Count > 0)
            {
                float ix = x;
                for (int i = 0; i < ingots.Count; i++)
                {
                    if (!measureOnly) DrawChip(new Rect(ix, rowY, widths[i], ingotH), _chips[ingots[i]], ingotFs, fade);
                    ix += widths[i] + ingotGap;
                }
                ingotsW = ix - ingotGap - x;
                rowY += ingotH;
            }
            // Width is that of the wider row, and height runs from y to the end of the last row.
            // measureOnly returns the same rect without drawing.
            return new Rect(x, y, Math.Max(coinsW, ingotsW), rowY - y);
        }

        private static float ChipWidth(WalletChip c, int fs)
        {
            // Side padding of 2*round(0.45*fs), plus fs + 0.3*fs for an icon when there is one,
            // plus the text width; DrawChip centres the same content. At fs 20 that is 18 + 26 +
            // the text.
            return Mathf.Round(Mathf.Round(fs * 0.45f) * 2f + (c.Icon != null ? Mathf.Round(fs * 1f) + fs * 0.3f : 0f) + Width(c.Text, fs, true));
        }

        private static void DrawChip(Rect r, WalletChip c, int fs, float fade)
        {
            float s = fs / 20f;
            Round(r, Color.black, 0.35f * fade, R(6f, s));
            RoundLine(r, c.Colour, 0.45f * fade, R(6f, s));
            float icon = Mathf.Round(fs * 1f);
            float iconGap = fs * 0.3f;
            float content = (c.Icon != null ? icon + iconGap : 0f) + Width(c.Text, fs, true);
            float cx = Mathf.Round(r.x + (r.width - content) / 2f);
            if (c.Icon != null)
            {
                // The texture is drawn only on Repaint events; layout and input passes skip it.
                if (Event.current.type == EventType.Repaint)
                {
                    Color old = GUI.color;
                    GUI.color = new Color(c.IconTint.r, c.IconTint.g, c.IconTint.b, c.IconTint.a * fade);
                    // Width follows the icon's aspect ratio, capped at the square slot.
                    // Math.Max(1, height) keeps a zero-height texture from dividing by zero.
                    float iw = icon * Mathf.Min(1f, (float)c.Icon.width / Math.Max(1, c.Icon.height));
                    GUI.DrawTexture(new Rect(Mathf.Round(cx + (icon - iw) / 2f), Mathf.Round(r.center.y - icon / 2f), Mathf.Round(iw), icon), c.Icon);
                    // Restores GUI.color so the tint does not leak into later drawing.
                    GUI.color = old;
                }
                cx += icon + iconGap;
            }
            TextAt(cx, r.center.y, c.Text, fs, c.Colour, fade, true);
        }

        private static bool OnHostTab
        {
            get
            {
                try
                {
                    GUI_ServerBrowserTab tab = _browser.CurrentlySelectedTab;
                    if (tab == null) return false;
                    GUI_ServerBrowserTab host = _browser.m_HostLobbyTab;
                    GUI_ServerBrowserTab update = _browser.m_UpdateLobbyTab;
                    // Compares the native pointers behind the Il2Cpp wrappers: true when the host
                    // or the update tab is selected. Any failure counts as false.
                    return (host != null && tab.Pointer == host.Pointer) || (update != null && tab.Pointer == update.Pointer);
                }
                catch
                {
                    return false;
                }
            }
        }

        private static bool HostActive
        {
            get { return Prefs.LobbyBrowser.Value && !_broken && Open && OnHostTab; }
        }

        // reads your lobby's state and settings from the game's browser, at most every 0.2 s unless now
        private static void ReadHost(bool now = false)
        {
            float t = Time.unscaledTime;
            // Throttled to one read per 0.2 s unless now is set.
            if (!now && t - _hostReadAt < 0.2f) return;
            _hostReadAt = t;
            // Defaults: region -1, empty name and password, auto region on. Any field that fails
            // to read keeps its default.
            HostView view = new HostView { Region = -1, Name = "", Password = "", Auto = true };
            try
            {
                bool mainMenu = false;
                bool isPublic = false;
                JoinSeat seat = JoinSeat.Unknown;
                // Each read has its own try, so one failure does not lose the others.
                try { mainMenu = _browser.m_MenuBlackboardData?.m_IsMainMenu?.Value ?? false; }
                catch { }
                Il2CppKeepsake.Framework.Networking.Data.NetworkSessionData session = _browser.m_NetworkSessionData;
                if (session != null)
                {
                    try { isPublic = session.m_IsSessionPublic?.Value ?? false; }
                    catch { }
                    try
                    {
                        bool server = session.m_IsServer?.Value ?? false;
                        bool client = session.m_IsClient?.Value ?? false;
                        // Server wins over client, and neither gives Nowhere. The seat stays
                        // Unknown when there is no session or the read throws.
                        seat = server ? JoinSeat.Host : client ? JoinSeat.Guest : JoinSeat.Nowhere;
                    }
                    catch { }
                }
                view.Mode = BrowserModel.HostModeOf(mainMenu, seat, isPublic);
                try { view.Name = (_browser.m_LobbyNameText?.text ?? "").Trim(); }
                catch { }
                try { view.Password = _browser.m_LobbyPasswordText?.text ?? ""; }
                catch { }
                try { view.Auto = _browser.m_LobbyRegionAuto?.isOn ?? true; }
                catch { }
                try
                {
                    Il2Cpp.GameSettings settings = Il2Cpp.GameSettings.Get;
                    if (settings != null) view.Region = (int)settings.CurrentRegion;
                }
                catch { }
            }
            catch (Exception ex)
            {
                if (!_hostWarned)
                {
                    _hostWarned = true;
                    MelonLogger.Warning("[host] could not read your lobby's settings: " + ex.Message);
                }
            }
            // _host is replaced even after a failure, then holding whatever was read.
            _host = view;
        }

        // the region's wire code, taken once from the game (V2T's own list where the game gives none)
        private static string RegionCode(int region)
        {
            // Built once and cached. V2T's list is cloned so it is never changed.
            if (_regionWire == null)
            {
                string[] codes = (string[])BrowserModel.RegionCodes.Clone();
                List<string> differ = new List<string>();
                try
                {
                    for (int i = 0; i < codes.Length; i++)
                    {
                        string wire = Il2CppKeepsake.HyperSpace.Online.Data.RegionExtensions.ToWireString((Il2CppKeepsake.HyperSpace.Online.Data.Region)i);
                        // An empty wire string keeps V2T's code for that index. Other codes are
                        // lowercased, and any differences are logged once.
                        if (string.IsNullOrEmpty(wire)) continue;
                        wire = wire.ToLowerInvariant();
                        if (wire != codes[i]) differ.Add($"{i}: {codes[i]} -> {wire}");
                        codes[i] = wire;
                    }
                    if (differ.Count > 0)
                        MelonLogger.Msg("[host] the game's regions differ from V2T's list: " + string.Join(", ", differ));
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("[host] could not read the game's region codes - V2T's list is used: " + ex.Message);
                }
                _regionWire = codes;
            }
            // Out of range, including -1, gives an empty string.
            if (region < 0 || region >= _regionWire.Length) return "";
            return _regionWire[region];
        }

        private static int RegionValue(string code)
        {
            // Makes sure _regionWire is built. The match ignores case, and -1 means the code is
            // not found.
            RegionCode(0);
            for (int i = 0; i < _regionWire.Length; i++)
                if (string.Equals(_regionWire[i], code, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        // runs a host action at most every 1.5 s: in place where possible, else the game's button, else the game's method
        private static void HostDo(HostAction act, string label)
        {
            float now = Time.unscaledTime;
            // The 1.5 s throttle applies even when the action later fails.
            if (now - _hostActAt < 1.5f) return;
            _hostActAt = now;
            // Saves drafted access requirements before the lobby changes.
            CommitAccess();
            try
            {
                GameObject button = null;
                switch (act)
                {
                    case HostAction.StartLobby: button = _browser.m_StartPublicLobbyButton; break;
                    case HostAction.MakePublic: button = _browser.m_MakeLobbyPublicButton; break;
                    case HostAction.UpdateSettings: button = _browser.m_UpdateLobbySettingsButton; break;
                    case HostAction.MakePrivate: button = _browser.m_MakeLobbyPrivateButton; break;
                }
                string how;
                // StartLobby skips the in-place path. For other actions the button is tried only
                // when EditInPlace returns false, and the direct method only when the button press
                // also fails.
                if (act != HostAction.StartLobby && EditInPlace(act))
                {
                    how = "the game's lobby update, the panel stays open";
                }
                else if (PressGameButton(button))
                {
                    how = "the game's button";
                }
                else
                {
                    switch (act)
                    {
                        case HostAction.StartLobby:
                            _browser.StartLobby();
                            how = "the game's StartLobby";
                            break;
                        case HostAction.MakePrivate:
                            _browser.MakeLobbyPrivate();
                            how = "the game's MakeLobbyPrivate";
                            break;
                        default:
                            _browser.UpdateLobbySettings();
                            how = "the game's UpdateLobbySettings";
                            break;
                    }
                }
                MelonLogger.Msg($"[host] {label}: {how} (lobby \"{_host.Name}\", region {RegionCode(_host.Region)}{(_host.Auto ? " (auto)" : "")}, {(string.IsNullOrEmpty(_host.Password) ? "no password" : "password")})");
            }
            catch (Exception ex)
            {
                // The first failure logs the whole exception with its stack trace; later ones log
                // only the message.
                if (!_hostActWarned)
                {
                    _hostActWarned = true;
                    MelonLogger.Warning("[host] " + label + " failed: " + ex);
                }
                else
                {
                    MelonLogger.Warning("[host] " + label + " failed: " + ex.Message);
                }
            }
        }

        // updates the running lobby directly so the panel stays open; false lets the caller fall back
        private static bool EditInPlace(HostAction act)
        {
            try
            {
                Il2Cpp.GameSettings settings = Il2Cpp.GameSettings.Get;
                if (settings == null) return false;
                Il2CppKeepsake.HyperSpace.Online.Data.Region region = settings.CurrentRegion;
                if (act == HostAction.MakePrivate)
                {
                    // Making private keeps the session's current name, falling back to the text
                    // field, then clears both the password property and the password field.
                    string name = _browser.m_NetworkSessionData?.m_SessionName?.Value ?? (_browser.m_LobbyNameText?.text ?? "");
                    if (!GameSession.Edit(name, false, region)) return false;
                    StringReactiveProperty password = _browser.m_OnlineSessionData?.m_LobbyPassword;
                    if (password != null) password.Value = null;
                    if (_browser.m_LobbyPasswordText != null) _browser.m_LobbyPasswordText.text = "";
                }
                else
                {
                    // Publishing or updating takes the name and password from the panel, then
                    // arranges for HostTick to start a listing check 8 s later.
                    if (!GameSession.Edit(_browser.m_LobbyNameText?.text ?? "", true, region)) return false;
                    StringReactiveProperty password = _browser.m_OnlineSessionData?.m_LobbyPassword;
                    if (password != null) password.Value = _browser.m_LobbyPasswordText?.text ?? "";
                    _autoCheckAt = Time.unscaledTime + 8f;
                }
                // Re-reads the lobby at once, past the throttle, and clears _appliedSig.
                ReadHost(true);
                _appliedSig = null;
                return true;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[host] the lobby update in place failed, the game's button instead: " + ex.Message);
                return false;
            }
        }

        private static string SettingsSig(HostView v)
        {
            return v.Name + "\u0001" + v.Password + "\u0001" + v.Region.ToString() + "\u0001" + v.Auto.ToString() + "\u0001" +
                   CurLevelMin.ToString() + "-" + CurLevelMax.ToString() + "\u0001" + CurFriends.ToString();
        }

        private static int CurLevelMin
        {
            // A draft of -1 means none, so the saved preference is used instead.
            get { return _draftMin < 0 ? Prefs.HostLevelMin.Value : _draftMin; }
        }

        private static int CurLevelMax
        {
            get { return _draftMax < 0 ? Prefs.HostLevelMax.Value : _draftMax; }
        }

        private static bool CurFriends
        {
            // _draftFriends is -1 for no draft, 1 for on and any other value for off.
            get { return _draftFriends < 0 ? Prefs.HostFriendsWelcome.Value : _draftFriends == 1; }
        }

        // saves the drafted access requirements to the preferences
        private static void CommitAccess()
        {
            // With nothing drafted there is no save and no log.
            if (_draftMin < 0 && _draftMax < 0 && _draftFriends < 0) return;
            Prefs.HostLevelMin.Value = CurLevelMin;
            Prefs.HostLevelMax.Value = CurLevelMax;
            Prefs.HostFriendsWelcome.Value = CurFriends;
            DropAccessDraft();
            // A failed save is ignored; the values stay in the preferences in memory.
            try { MelonPreferences.Save(); }
            catch { }
            MelonLogger.Msg($"[host] access requirements applied: levels {BrowserModel.LevelPlain(Prefs.HostLevelMin.Value, Prefs.HostLevelMax.Value)}{(BrowserModel.LevelAll(Prefs.HostLevelMin.Value, Prefs.HostLevelMax.Value) ? " (everyone)" : "")}, " +
                            $"Steam friends always have access {(Prefs.HostFriendsWelcome.Value ? "on" : "off")}");
        }

        private static void DropAccessDraft()
        {
            _draftFriends = -1;
            _draftMax = -1;
            _draftMin = -1;
        }

        private static void StartListingCheck(string why)
        {
            // A check already running is not restarted. A new check resets the try count.
            if (_listChecking || _browser == null) return;
            _listChecking = true;
            _listTry = 0;
            MelonLogger.Msg("[host] listing check (" + why + ")");
            NextListingTry();
        }

        private static void NextListingTry()
        {
            _listTry++;
            _listRetryAt = -1f;
            try
            {
                // If the refresh throws, the check ends at once with result 3.
                _browser.RefreshList();
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[host] listing check: " + ex.Message);
                FinishListing(3, 0);
                return;
            }
            _listSearching = true;
            _listSawPending = false;
            // HostTick watches _pending to see the search run. The start time is used for its 3 s
            // wait.
            _pending = true;
            _listStartedAt = _liveAskedAt = Time.unscaledTime;
        }

        // result: 1 listed, 2 not listed, 3 the search did not run
        private static void FinishListing(int result, int count)
        {
            _listChecking = false;
            _listSearching = false;
            _listResult = result;
            _listCount = count;
            _listDoneAt = Time.unscaledTime;
            // Keeps the session id that was current when the result came in.
            try { _listSession = _browser.m_NetworkSessionData?.m_SessionId?.Value; }
            catch { _listSession = null; }
        }

        // the listing check: looks for your lobby among the ones the search returned, up to 3 tries 5 s apart
        private static void HostTick()
        {
            float now = Time.unscaledTime;
            // Starts the check that EditInPlace scheduled, once.
            if (_autoCheckAt > 0f && now >= _autoCheckAt)
            {
                _autoCheckAt = -1f;
                StartListingCheck("after your update");
            }
            if (!_listChecking) return;
            // Between tries, waits for the retry time and then starts the next search.
            if (_listRetryAt > 0f)
            {
                if (now >= _listRetryAt) NextListingTry();
                return;
            }
            if (!_listSearching) return;
            // While the search is pending, notes that it ran.
            if (_pending)
            {
                _listSawPending = true;
                return;
            }
            // If the search was never seen pending, waits up to 3 s before giving up on it.
            if (!_listSawPending && now - _listStartedAt < 3f) return;

            _listSearching = false;
            string sessionId = null;
            string localKey = VoicePeers.LocalKey;
            string listedAs = null;
            try { sessionId = _browser.m_NetworkSessionData?.m_SessionId?.Value; }
            catch { }
            int count = 0;
            // Reads the returned list only if the search was seen to run.
            if (_listSawPending)
            {
                try
                {
                    ReactiveCollection<IOnlineSession> items = _browser.m_Data?.m_Items;
                    count = items != null ? items.Count : 0;
                    for (int i = 0; i < count && listedAs == null; i++)
                    {
                        // Items that are not Epic sessions are skipped.
                        Il2CppKeepsake.HyperSpace.Online.Epic.Util.EpicSession epic = items[i]?.TryCast<Il2CppKeepsake.HyperSpace.Online.Epic.Util.EpicSession>();
                        if (epic == null) continue;
                        // A match is the current session id or an owner equal to your local key,
                        // ignoring case. The listed name has that run of zero-width characters
                        // removed.
                        if ((!string.IsNullOrEmpty(sessionId) && string.Equals(epic.Id, sessionId, StringComparison.OrdinalIgnoreCase)) ||
                            (!string.IsNullOrEmpty(localKey) && string.Equals(epic.OwnerId, localKey, StringComparison.OrdinalIgnoreCase)))
                            listedAs = (epic.Name ?? "").Replace("\u200B\u2060\u200B", "");
                    }
                }
                catch { }
            }
            if (listedAs != null)
            {
                MelonLogger.Msg($"[host] listing check: listed, as \"{listedAs}\" ({count} lobbies returned, try {_listTry})");
                FinishListing(1, count);
                return;
            }
            // Retries 5 s later until ListTries searches have been made.
            if (_listTry < ListTries)
            {
                MelonLogger.Msg($"[host] listing check: try {_listTry} - " + (_listSawPending ? $"not among the {count} lobbies yet" : "the search did not run") + ", again in 5 s");
                _listRetryAt = now + 5f;
                return;
            }
            MelonLogger.Msg(_listSawPending ? $"[host] listing check: not among the {count} lobbies Epic returned, after 3 tries" : "[host] listing check: the search did not run");
            // Gives 2 when the search ran without finding the lobby, and 3 when it never ran.
            FinishListing(_listSawPending ? 2 : 3, count);
        }
    }
}
