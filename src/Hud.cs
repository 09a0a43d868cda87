/*
 * Draws the mod's on-screen HUD with Unity's immediate-mode GUI: a recording status line or status
 * chip in the chat field, a COMMS or crew-card voice panel, a styled chat log, flashed mode bars
 * and a language menu. Callers drive a small state machine through Listening, Preview,
 * Transcribing, Result, Rejected, Done, Clear and ShowMenu. Tick runs every frame with the raw mic
 * peak; it smooths the meter, expires timed states and eases the status alpha that Draw later
 * reads. Draw must run inside an OnGUI pass. It measures and places panels, then classifies chat
 * lines into roster, card, mini-row, plain-event or message rows. Parsed rows, GUI styles and
 * procedurally built textures are cached per key or size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using MelonLoader;
using UnityEngine;

namespace V2T
{
    internal static class Hud
    {
        /// <summary>
        /// Listening lasts from Listening() until Transcribing(). Result covers both a delivered
        /// text and a Rejected warning; the two are told apart only by the leading ⚠. Menu is the
        /// language picker, which Draw shows even outside a session.
        /// </summary>
        private enum State { Idle, Listening, Transcribing, Talking, Result, Menu }
        private static State _state = State.Idle;
        /// <summary>
        /// Holds the live partial transcript while in Listening and the final or warning text while
        /// in Result; it is emptied on every other transition.
        /// </summary>
        private static string _text = "";
        /// <summary>
        /// Restarted on each state entry. It times the Result/Menu hold, the 15 s transcribing
        /// timeout, the blinking dot and the animated "transcribing..." dots.
        /// </summary>
        private static readonly Stopwatch _since = new Stopwatch();

        /// <summary>
        /// _level is the smoothed meter value and _peak its held peak. _peakAge is seconds since
        /// the peak last rose, and _alpha is the eased status opacity from 0 to 1. Tick updates all
        /// four.
        /// </summary>
        private static float _level, _peak, _peakAge, _alpha;
        private static GUIStyle _style, _shadow;
        /// <summary>
        /// Times the current recording. Transcribing stops it without resetting, so the seconds
        /// shown by BuildLine freeze, and NoAudio can only become true after it passes
        /// SilenceAfterSec.
        /// </summary>
        private static readonly Stopwatch _held = new Stopwatch();
        /// <summary>
        /// Starts at -1 so the first EnsureStyles call always builds the styles, whatever size it
        /// asks for.
        /// </summary>
        private static int _styleSize = -1;

        private static readonly Color Green = new Color(0.25f, 1f, 0.40f);
        private static readonly Color Amber = new Color(1f, 0.72f, 0.15f);
        private static readonly Color Red = new Color(1f, 0.28f, 0.22f);
        /// <summary>
        /// Green at 75% opacity, used for unselected menu rows, the menu header and badges of
        /// players whose level is not known.
        /// </summary>
        private static readonly Color NeonDim = new Color(0.25f, 1f, 0.4f, 0.75f);

        // Meter scale is in dBFS so quiet speech isn't a flat line.
        //   floor -54 dB, amber -15, red -6.
        private const float FloorDb = -54f, AmberDb = -15f, RedDb = -6f;

        // Loudest the mic reached during this utterance, as sent to Whisper.
        // Reset when a recording starts. Lets us tell "I said something"
        // apart from "the mic was silent", which are different mistakes.
        private static float _uttPeak;

        // Below this the mic was effectively silent…
        private const float SilenceFloor = 0.005f;
        // …and only counts as "no sound" once that's been true this long.
        // Releasing a key after one tap shouldn't be an error.
        private const double SilenceAfterSec = 0.8;

        private const float NameShare = 0.7f;
        private const int ChatFeedLines = 8;
        private const float ChatPanelMax = 0.42f;
        /// <summary>
        /// An urgent event pulses for 60 s after its timestamp. At a PulseRate of 1.6 cycles per
        /// second, one full bright-dim cycle takes 0.625 s.
        /// </summary>
        private const float PulseSeconds = 60f;
        private const float PulseRate = 1.6f;
        /// <summary>
        /// Fractions of screen size. On a 1920×1080 screen, TopLeftX 0.017 is about 33 px and
        /// TopLeftY 0.185 is about 200 px.
        /// </summary>
        private const float TopLeftX = 0.017f;
        private const float TopLeftY = 0.185f;
        private const float TopCentreY = 0.06f;
        /// <summary>
        /// Horizontal padding as a multiple of the comms font size. Draw positions text at commsX,
        /// so the panel's outer rect starts commsFs * CommsPad further left.
        /// </summary>
        private const float CommsPad = 0.7f;
        /// <summary>
        /// Opacity of the black backdrop behind the COMMS panel and behind the chat log while it is
        /// not open.
        /// </summary>
        private const float Backdrop = 0.25f;
        private const float FieldInset = 0.075f;
        /// <summary>
        /// Caps how many remote speakers the roster returns, so the COMMS panel height stays
        /// bounded.
        /// </summary>
        private const int MaxRxRows = 8;
        /// <summary>
        /// The meter spans 54 dB, so each of the 20 segments covers 2.7 dB.
        /// </summary>
        private const int PanelSegments = 20;
        private const string BrandName = "V2T Voice & Chat";
        private const string PlayerMutedText = "PLAYER MUTED";
        private const string NoV2TText = "No V2T detected";
        private const string MutedText = "MUTED (Can't hear you)";
        /// <summary>
        /// Lifetime of flashed mode bars, input bars and notes. The last 0.5 s of it is a linear
        /// fade-out.
        /// </summary>
        private const double ModeBarSeconds = 2.5;
        /// <summary>
        /// Baseline, as a fraction of screen height, that the flashed bars, the note and the
        /// startup hint are stacked upward from.
        /// </summary>
        private const float SwitchesBottom = 0.9f;

        /// <summary>
        /// Both conditions must hold. A 0.3 s tap never reports silence, and neither does a long
        /// press once the utterance peak has passed 0.005.
        /// </summary>
        private static bool NoAudio =>
            _held.Elapsed.TotalSeconds >= SilenceAfterSec && _uttPeak < SilenceFloor;

        /// <summary>
        /// Multi-line form used by the status block. The in-field chip shows only the device name,
        /// and an empty name shows as "(default)".
        /// </summary>
        private static string NoAudioLines =>
            "NO AUDIO DETECTED\nAudio device:\n" +
            (string.IsNullOrWhiteSpace(_device) ? "(default)" : _device);

        // Which mode we're talking in:
        //   1 = talking only   2 = talking and transcribing   otherwise listening
        private static int _mode = 2;

        // Which mic is in use. Written from the capture thread, read every frame.
        private static volatile string _device = "";
        /// <summary>
        /// Null is stored as empty, which the displays render as "(default)". The field is
        /// volatile, so the render thread always reads the latest reference the capture thread
        /// wrote.
        /// </summary>
        public static void SetDevice(string name) => _device = name ?? "";

        // Multiplies every alpha drawn; lowered while the game menu is open.
        private static float _fade = 1f;

        /// <summary>
        /// 0 means no voice panel, 1 crew cards and 2 the COMMS panel. _shownModeAt starts 10 s in
        /// the past so a mode that never changes counts as fully faded in.
        /// </summary>
        private static int _shownMode;
        private static float _shownModeAt = -10f;
        /// <summary>
        /// Latched by DrawChat on the first exception; nothing in this class clears it again.
        /// </summary>
        private static bool _chatBroken;

        /// <summary>
        /// Resets the utterance peak and restarts both stopwatches, so NoAudio and the elapsed
        /// seconds count from this call. The mode only changes the status wording and which meter
        /// is shown.
        /// </summary>
        public static void Listening(int mode)
        {
            _state = State.Listening; _text = ""; _mode = mode;
            _uttPeak = 0f;
            _held.Restart(); _since.Restart();
        }

        // Partial text replaces the big line live as you speak.
        public static void Preview(string t)
        {
            // Partials that arrive outside Listening are dropped, so a late one cannot overwrite a
            // Result already on screen.
            if (_state == State.Listening) _text = t ?? "";
        }

        public static void Transcribing()
        {
            // _held is stopped rather than reset, which keeps its last reading. _since restarts
            // for the dot animation and the 15 s hang timeout in Tick.
            _state = State.Transcribing; _held.Stop(); _since.Restart();
        }

        public static void Result(string t)
        {
            // Restarting _since makes Tick keep the text up for HudHoldSeconds, or at least 1 s,
            // before clearing it.
            _state = State.Result; _text = t ?? ""; _since.Restart();
        }

        // Shown when an utterance is thrown away, so a dropped message
        // doesn't look exactly like one that was sent and arrived.
        public static void Rejected(string why)
        {
            // The ⚠ prefix is the only marker StatusParts and DrawStatusInField use to switch to
            // the amber warning look.
            _state = State.Result; _text = "⚠ " + why; _since.Restart();
        }

        public static void Clear()
        {
            // Reset leaves _since stopped at zero. Tick then sees Idle, sets show to false and
            // eases _alpha down.
            _state = State.Idle; _text = ""; _since.Reset();
        }

        /// <summary>
        /// Recording finished. Drops a pending or finished status so it
        /// doesn't land on top of the next utterance.
        /// </summary>
        public static void Done()
        {
            // Listening, Menu and Idle are left as they are; only a pending or finished status is
            // dropped.
            if (_state == State.Transcribing || _state == State.Result) Clear();
        }

        public static void ShowMenu()
        {
            // A recording in progress takes priority, so the menu request is ignored rather than
            // hiding the live status.
            if (_state == State.Listening) return;
            _state = State.Menu; _since.Restart();
        }

        public static bool MenuVisible => _state == State.Menu;

        /// <summary>
        /// Call once per frame before Draw. The order is: capture the utterance peak, smooth the
        /// level and peak, apply the timeouts, then ease _alpha. Draw reads all of these.
        /// </summary>
        public static void Tick(float rawPeak)
        {
            // Fast attack so you know the mic is reading, slow release so it
            // doesn't strobe on every syllable.
            if (_state == State.Listening && rawPeak > _uttPeak) _uttPeak = rawPeak;

            // Time-based, not per-frame.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.0005f, 0.1f);

            // The time constants are 25 ms rising and 400 ms falling, and the blend 1 -
            // exp(-dt/tau) keeps the speed independent of frame rate. At 60 fps (dt ≈ 0.0167) a
            // rising level moves 49% of the way per frame and a falling one about 4%. The dt clamp
            // limits a 2 s hitch to a 0.1 s step.
            float tau = rawPeak > _level ? 0.025f : 0.4f;
            float levelBlend = 1f - Mathf.Exp(-dt / tau);
            _level = Mathf.Lerp(_level, rawPeak, levelBlend);

            // Peak hold, then a slow release towards the level.
            if (_level >= _peak) { _peak = _level; _peakAge = 0f; }
            else
            {
                // The peak waits 0.9 s after it last matched the level, then eases towards the
                // level with a 0.6 s time constant.
                _peakAge += dt;
                const float holdSeconds = 0.9f;
                if (_peakAge > holdSeconds)
                    _peak = Mathf.Lerp(_peak, _level, 1f - Mathf.Exp(-dt / 0.6f));
            }

            // show stays true for every non-Idle state unless one of the timeouts below clears it
            // within this frame.
            bool show = _state != State.Idle;
            // Math.Max(1, …) means a HudHoldSeconds of 0 or less still keeps Result or Menu up for
            // 1 s.
            if (_state == State.Result || _state == State.Menu)
                if (_since.Elapsed.TotalSeconds > Math.Max(1, Prefs.HudHoldSeconds.Value)) { Clear(); show = false; }
            if (_state == State.Transcribing && _since.Elapsed.TotalSeconds > 15)
                { Clear(); show = false; } // whisper hung; don't leave it on screen FOREVER

            // Fading in uses a 70 ms time constant and fading out 180 ms, so the status appears
            // quickly and leaves more gently.
            float fadeBlend = 1f - Mathf.Exp(-dt / (show ? 0.07f : 0.18f));
            _alpha = Mathf.Lerp(_alpha, show ? 1f : 0f, fadeBlend);

            // Reset once it's well and truly faded out, so the next show
            // doesn't ease up from stale values.
            if (!show && _alpha < 0.01f) { _level = 0; _peak = 0; }
        }

        /// <summary>
        /// Rebuilds both styles only when the font size changes. _shadow copies _style and draws
        /// the same text under a dark GUI.color tint, which gives the drop shadow used by the
        /// status block, bars and menu.
        /// </summary>
        private static void EnsureStyles(int fontSize)
        {
            if (_style != null && _styleSize == fontSize) return;
            _styleSize = fontSize;
            // Size is parameterised so the text can be rebuilt when the
            // user changes it, instead of being stuck at one value.
            _style = new GUIStyle
            {
                fontSize = fontSize,
                wordWrap = true,
                richText = false,
                alignment = TextAnchor.UpperLeft,
            };
            _style.normal.textColor = new Color(1f, 1f, 1f, 1f);
            _shadow = new GUIStyle(_style);
            _shadow.normal.textColor = Color.white;
        }

        /// <summary>Fade-scaled fill rect.</summary>
        private static void Box(Rect r, Color c, float a)
        {
            // Box restores GUI.color afterwards so any tint set by the caller survives. The alpha
            // passed in is scaled by the colour's own alpha and by _fade.
            Color old = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * a * _fade);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }

        // True while the player is in a session; the HUD draws nothing otherwise.
        private static bool _inSession;
        /// <summary>
        /// Draw returns early when this is false, except for the language menu, which is drawn
        /// first.
        /// </summary>
        public static void SetInSession(bool v) { _inSession = v; }
        public static bool InSession => _inSession;

        // Where COMMS landed this frame; zero while the chat is open.
        internal static Rect CommsRectLast;

        /// <summary>
        /// Builds the HUD in a fixed order: the menu (which then returns), session and hidden-HUD
        /// checks, the menu fade, the flashed note, measuring COMMS, the hint, placing the panels,
        /// the chat log when closed, the status, cards or COMMS, and finally the open chat on top.
        /// </summary>
        public static void Draw()
        {
            int fs = ScaledFontSize;
            EnsureStyles(fs);
            // HudX and HudY are percentages of the screen. A value of 50 on a 1920-wide screen
            // gives x = 960.
            float x = Screen.width * (Prefs.HudX.Value / 100f);
            float y = Screen.height * (Prefs.HudY.Value / 100f);
            float width = Screen.width * 0.3f;
            // Padding and the accent width both scale with font size; the accent is never thinner
            // than 2 px.
            float pad = fs * 0.45f;
            float accent = Math.Max(2f, fs * 0.13f);

            if (_state == State.Menu)
            {
                DrawMenu(x, y, fs, pad, accent);
                return;
            }
            if (!_inSession) return;
            if (BrowserUi.GameHudHidden && !ChatFeed.ChatOpen) return;

            // While the game menu is open (and not through the Esc path), every element is dimmed
            // to MenuFadePercent, clamped to 5–100%. A setting of 40 gives 0.4, and 0 still gives
            // 0.05 so the HUD stays faintly visible.
            _fade = GameUi.MenuOpen && !BrowserUi.EscOpen
                ? Math.Max(0.05f, Math.Min(1f, Prefs.MenuFadePercent.Value / 100f))
                : 1f;

            // The note is centred horizontally and sits three bar heights above the SwitchesBottom
            // baseline.
            if (Showing(_noteShown) && _note.Length > 0)
            {
                float noteW = TextWidth(_note, fs);
                float noteY = Screen.height * SwitchesBottom - fs * 1.3f * 3f;
                PanelText(Screen.width / 2f - noteW / 2f, noteY, _note, fs, Green, 1f);
            }

            long started = Perf.Begin();
            // Layout editing swaps in placeholder speakers so the panel can be positioned with a
            // realistic size.
            VoiceHud.Speaker[] crew = VoiceHud.Roster(MaxRxRows);
            if (BrowserUi.LayoutEditing) crew = BrowserUi.WithFauxVoices(crew);
            bool cards = BrowserUi.CrewCardsShown;
            // The COMMS panel shows only when crew cards are neither visible nor enabled and the
            // HUD pref is on; otherwise shownMode records which panel is up.
            bool comms = !cards && !Prefs.CrewCards.Value && Prefs.ShowHud.Value;
            int shownMode = cards ? 1 : comms ? 2 : 0;
            if (shownMode != _shownMode)
            {
                _shownMode = shownMode;
                _shownModeAt = Time.unscaledTime;
            }
            // Each switch of visible panel fades it in over 0.2 s, for example 0.5 at 0.1 s. When
            // crew cards are enabled the factor is fixed at 1.
            float fadeIn = Prefs.CrewCards.Value ? 1f : Mathf.Clamp01((Time.unscaledTime - _shownModeAt) / 0.2f);
            int commsFs = Math.Max(8, Mathf.RoundToInt(fs * Prefs.PanelScale(Prefs.CommsScale)));
            // This call is used only for its returned size, which the placement below needs before
            // commsX and commsY can be chosen; the drawing call comes later with real coordinates.
            Vector2 commsSize = comms ? BrowserUi.DrawComms(0f, 0f, commsFs, crew, false, false, 0f, 0f, 1f, ToNorm, ZoneColor) : Vector2.zero;
            Perf.End("HUD comms", started);

            Prefs.PanelSpot spot = Prefs.Panel;
            // Sits two bar heights plus 0.6 fs above the baseline. With fs 20 on a 1080 px screen:
            // 972 - 52 - 12 = 908.
            float bottom = Screen.height * SwitchesBottom - fs * 1.3f * 2f - fs * 0.6f;
            // With COMMS at bottom centre, the startup hint moves above the panel so the two don't
            // overlap.
            DrawHint(fs, spot == Prefs.PanelSpot.BottomCentre ? bottom - commsSize.y - fs * 0.6f : bottom);

            float statusX = x + accent + pad;
            // Text starts inside the padding, so the anchor x is shifted right by the pad. For the
            // centred spots the panel is centred on its measured width.
            float commsX = spot == Prefs.PanelSpot.TopLeft
                ? Screen.width * TopLeftX + commsFs * CommsPad
                : Screen.width / 2f - commsSize.x / 2f + commsFs * CommsPad;
            float commsY;
            switch (spot)
            {
                case Prefs.PanelSpot.BottomCentre:
                    commsY = bottom - commsSize.y;
                    break;
                case Prefs.PanelSpot.TopCentre:
                    commsY = Screen.height * TopCentreY;
                    break;
                default:
                    commsY = Screen.height * TopLeftY;
                    break;
            }
            // A saved placement from the layout editor overrides the spot-based position on both
            // axes.
            Vector2? placed = BrowserUi.PlacedAt(Prefs.CommsX, Prefs.CommsY, commsSize);
            if (placed.HasValue)
            {
                commsX = placed.Value.x + commsFs * CommsPad;
                commsY = placed.Value.y;
            }
            // Rect of whichever voice panel is visible, passed to the chat log when closed; zero
            // when neither panel is shown.
            Rect crewRect = cards ? BrowserUi.CrewTopRect
                : comms ? new Rect(commsX - commsFs * CommsPad, commsY, commsSize.x, commsSize.y)
                : Rect.zero;
            CommsRectLast = comms && !ChatFeed.ChatOpen
                ? new Rect(commsX - commsFs * CommsPad, commsY, commsSize.x, commsSize.y)
                : Rect.zero;

            started = Perf.Begin();
            int chatFs = ChatFontSize;
            // The closed chat is drawn here, under the status and panels; the open chat is drawn
            // after everything else.
            if (!ChatFeed.ChatOpen) DrawChat(chatFs, crewRect);
            Perf.End("HUD chat", started);

            started = Perf.Begin();
            // Priority is the status chip inside the game's chat field when one exists, otherwise
            // the free-floating status block. If there is no status, an empty typing-field bar is
            // drawn when the chat HUD is on.
            bool status = _alpha >= 0.01f;
            bool field = ChatBridge.TryInputFieldRect(out Rect fieldRect);
            if (status && field)
                DrawStatusInField(fieldRect, chatFs);
            else if (status)
                DrawStatusBlock(statusX, y, width - pad - accent, chatFs);
            else if (field && Prefs.ChatHud.Value)
                BrowserUi.DrawTypingField(BrowserUi.FieldBar(fieldRect, chatFs), chatFs, _fade);
            Perf.End("HUD status", started);

            started = Perf.Begin();
            if (cards)
            {
                // Listening and Talking both count as transmitting, so the local meter is lit.
                bool talking = _state == State.Listening || _state == State.Talking;
                BrowserUi.DrawCrewCards(fs, crew, talking, _level, _peak, _fade * fadeIn, ToNorm, ZoneColor,
                    Screen.width * TopLeftX, Screen.height * TopLeftY, ChatFeed.ChatOpen);
            }
            else if (comms && !ChatFeed.ChatOpen)
            {
                // fadeIn is folded into _fade only for this call. The finally block puts it back
                // even if drawing throws, so later elements are not left dimmed.
                float savedFade = _fade;
                _fade *= fadeIn;
                try
                {
                    BrowserUi.DrawComms(commsX, commsY, commsFs, crew, true, _state == State.Listening || _state == State.Talking,
                        _level, _peak, _fade, ToNorm, ZoneColor);
                }
                finally
                {
                    _fade = savedFade;
                }
            }
            Perf.End("HUD comms", started);

            // With the chat open the log draws last and on top of everything else.
            if (ChatFeed.ChatOpen)
            {
                // A lower GUI.depth draws in front. The previous depth is restored so other GUI
                // code is not affected.
                int depth = GUI.depth;
                GUI.depth = -1000;
                started = Perf.Begin();
                DrawChat(ChatFontSize, Rect.zero);
                Perf.End("HUD chat", started);
                GUI.depth = depth;
            }
        }

        /// <summary>
        /// The font size never drops below 8 px, whatever the preference and scale factor.
        /// </summary>
        internal static int ScaledFontSize =>
            Math.Max(8, Mathf.RoundToInt(Prefs.HudFontSize.Value * Prefs.HudScaleFactor));

        internal static int ChatFontSize =>
            Math.Max(8, Mathf.RoundToInt(Prefs.HudFontSize.Value * Prefs.ChatScaleFactor));

        /// <summary>
        /// The gap is 0.9 of the chat font size.
        /// </summary>
        internal static float ChatFieldGap { get { return ChatFontSize * 0.9f; } }

        private static readonly Dictionary<int, GUIStyle> _wrapped = new Dictionary<int, GUIStyle>();

        /// <summary>
        /// Plain and bold styles of the same size share one dictionary; bold uses the negated size
        /// as its key. Bold also turns on rich text, so event lines carrying colour tags render
        /// their colours.
        /// </summary>
        private static GUIStyle Wrapped(int size, bool bold = false)
        {
            int key = bold ? -size : size;
            GUIStyle s; if (_wrapped.TryGetValue(key, out s)) return s;
            s = new GUIStyle { fontSize = size, wordWrap = true, richText = bold, alignment = TextAnchor.UpperLeft,
                              fontStyle = bold ? FontStyle.Bold : FontStyle.Normal };
            s.normal.textColor = Color.white;
            _wrapped[key] = s; return s;
        }

        /// <summary>Draws wrapped text and returns the height it took.</summary>
        private static float WrapText(float x, float y, float w, string text, int size,
                                      Color c, float a, bool bold = false)
        {
            GUIStyle s = Wrapped(size, bold);
            var g = new GUIContent(text);
            float h = s.CalcHeight(g, w);
            Color old = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, a * _fade);
            GUI.Label(new Rect(x, y, w, h), g, s);
            GUI.color = old;
            return h;
        }

        // ---------- Chat overlay ----------

        // A failure in the overlay switches it off for good and leaves the game's own chat.
        private static void DrawChat(int fs, Rect comms)
        {
            // A disabled overlay returns before the try block, and a broken one stays off until
            // the game restarts.
            if (_chatBroken || !Prefs.ChatHud.Value) return;
            try
            {
                DrawChatCore(fs, comms);
            }
            catch (Exception e)
            {
                _chatBroken = true;
                MelonLogger.Warning("[chat] overlay stopped, the game's chat is back: " + e?.ToString());
            }
        }

        /// <summary>
        /// Lays out the chat log bottom-up inside BrowserUi.ChatBoxPixels. Each row's height is
        /// measured with the same helpers that draw it, so the fitted rows and the drawn rows stay
        /// in step.
        /// </summary>
        private static void DrawChatCore(int fs, Rect comms)
        {
            ChatFeed.MarkDrawn();

            Rect b = BrowserUi.ChatBoxPixels;
            float left = b.x, bottomEdge = b.yMax, topEdge = b.y;
            // The scroll bar's room (bar width plus inset) is taken off the box width, with a
            // floor of 8 characters at font size fs.
            float w = Math.Max(fs * 8f, b.width - (Math.Max(4f, fs * 0.28f) + fs * 0.7f * 0.9f));
            bool composing = BrowserUi.ChatPreviewing;
            // drawn means the full panel: chat open or previewing. Otherwise only recent lines
            // show, on a faint backdrop.
            bool drawn = ChatFeed.ChatOpen || composing;
            // Mouse-wheel scrolling is read only while the chat is open.
            if (ChatFeed.ChatOpen) Wheel();

            float inset = fs * 0.7f;
            float tw = w - inset * 2f;
            // When the text column would be narrower than 6 fs, nothing is drawn at all.
            if (tw < fs * 6f) return;
            var lines = drawn
                ? ChatFeed.Snapshot()
                : ChatFeed.Recent(Math.Max(1, Prefs.ChatSecondsOnScreen.Value), ChatFeedLines);
            // The composer preview uses sample lines whenever the real log has fewer than 4, so
            // the preview always shows a full-looking panel.
            if (composing && lines.Length < 4) lines = ChatFeed.PreviewLines();
            if (lines.Length == 0) return;

            // Secondary text (badges, captions, timestamps) is 3 px smaller than the body, with a
            // minimum of 8.
            int head = Math.Max(8, fs - 3);            // cards: badges, icons, time stamps
            int nameFs = fs;
            float lineH = Sized(nameFs).lineHeight + fs * 0.05f;
            float gap = fs * 0.35f;
            float avail = Math.Max(fs * 8f, bottomEdge - topEdge);
            float panel = avail - inset * 2;
            if (panel < fs * 3f) return;
            int small = Math.Max(9, head - 1);
            // One badge size is computed across every line so all badges in view line up; it grows
            // to fit the widest level number.
            float badgeSide = BadgeSide(lines, small, head * 1.5f);
            float nameW = tw * 0.7f;
            // Scrolling applies only when drawn. It is clamped so at least the oldest line can
            // still be reached.
            int skip = drawn ? Math.Min(ChatFeed.Scroll, Math.Max(0, lines.Length - 1)) : 0;

            // Newest at the bottom: walk back from the scroll position until the panel is full.
            var fit = new List<ChatFeed.Line>();
            float used = 0f;
            // Walks from the newest unscrolled line towards older ones. Each fitted row is
            // inserted at the front, so fit ends up in oldest-to-newest order.
            for (int i = lines.Length - 1 - skip; i >= 0; i--)
            {
                float rowH = lines[i].Event
                    ? EventRow(lines[i], fs, head, nameW, badgeSide, out _, out _, out _)
                    : MessageHeight(lines[i], fs, lineH, tw);
                // The first row is always taken, even if taller than the panel. Example: panel
                // 300, gap 7, rows of 100, 120, 90 → used 107, then 234, then 234 + 90 > 300
                // stops.
                if (used + rowH > panel && fit.Count > 0) break;
                used += rowH + gap;
                fit.Insert(0, lines[i]);
            }
            if (fit.Count == 0) return;
            // Each row added one gap after itself; the last gap has no row below it, so it is
            // removed.
            used -= gap;

            bool scrollBar = drawn;
            float barW = Math.Max(4f, fs * 0.28f);
            float barRoom = scrollBar ? barW + inset * 0.9f : 0f;
            float boxW = w + barRoom;
            // The open panel keeps its full height; the closed one shrinks to its content plus the
            // top and bottom insets.
            float boxH = drawn ? avail : used + inset * 2f;
            float boxTop = bottomEdge - boxH;
            // Fully opaque while open, 25% otherwise. The brand tab and corner brackets only
            // appear with the open panel.
            Box(new Rect(left, boxTop, boxW, boxH), Color.black, drawn ? 1f : Backdrop);
            if (drawn) DrawBrand(left + boxW, boxTop, fs);
            if (drawn)
            {
                float arm = Math.Max(6f, fs * 0.85f);
                float th = Math.Max(1.5f, fs * 0.09f);
                Brackets(left, boxTop, boxW, boxH, arm, th, 1f);
            }
            if (scrollBar)
                DrawScrollBar(left + boxW - inset * 0.55f - barW, boxTop + inset * 0.6f, barW, boxH - inset * 1.2f,
                    lines.Length, fit.Count, skip, fs);

            // Starts so the last row ends exactly one inset above the box's bottom edge.
            float rowY = bottomEdge - inset - used;
            for (int i = 0; i < fit.Count; i++)
            {
                ChatFeed.Line l = fit[i];
                // On the closed feed only the newest line is fully opaque; older ones drop to 72%.
                float alpha = drawn || i == fit.Count - 1 ? 1f : 0.72f;
                // The branch order (roster, card, mini row, plain event, message) matches
                // EventRow, so each row's drawn height equals the one used when fitting.
                if (l.Event && l.Roster != null)
                {
                    DrawRoster(left + inset, rowY, tw, l, fs, head, alpha);
                    rowY += RosterHeight(l, fs, head) + gap;
                }
                else if (l.Event && CardFor(l, out CardParts card))
                {
                    DrawCard(left + inset, rowY, tw, card, l, fs, head, alpha);
                    rowY += CardHeight(fs, head) + gap;
                }
                else if (l.Event && MiniFor(l, out MiniParts mini))
                {
                    DrawMini(left + inset, rowY, tw, mini, l, fs, head, alpha);
                    rowY += MiniHeight(fs) + gap;
                }
                else if (l.Event)
                {
                    // While pulsing, the plain body is drawn in the pulsing name colour instead of
                    // the rich text, so the whole line throbs. Rich text only returns after 60 s.
                    bool pulsing = l.Urgent && Time.unscaledTime - l.At < PulseSeconds;
                    string text = pulsing ? l.Body : (l.Rich ?? l.Body);
                    bool rich = !pulsing && l.Rich != null;
                    // Down, skull and revived icons mark urgent, fatal and saved events. A player
                    // badge replaces the icon.
                    ChatIcons.Glyph? icon = l.Urgent ? ChatIcons.Glyph.Down
                        : l.Fatal ? ChatIcons.Glyph.Skull
                        : l.Saved ? ChatIcons.Glyph.Revived
                        : (ChatIcons.Glyph?)null;
                    bool badged = l.Badge != null;
                    if (badged) icon = null;
                    int size = l.Urgent ? fs : head;
                    int level = 0;
                    // An unknown level leaves levelText null, which DrawBadge draws as a spinner
                    // in a square.
                    bool known = badged && PlayerLevels.TryGet(l.Badge, out level);
                    string levelText = known ? level.ToString() : null;
                    float rowH = EventRow(l, fs, head, nameW, badgeSide, out float evH, out float lead, out float leadGap);
                    float iconSize = size * 1.05f;
                    float textW = Math.Max(fs * 4f, nameW - lead - leadGap);
                    // The text block is centred vertically within the row, which may be taller
                    // because of the badge.
                    float top = rowY + (rowH - evH) * 0.5f;
                    Color colour = badged ? CrewColour(l.Badge)
                        : rich ? Color.white
                        : pulsing ? Pulse(l.NameColor)
                        : l.NameColor;
                    if (icon.HasValue)
                    {
                        Color iconColour = pulsing ? Pulse(l.NameColor) : l.NameColor;
                        // The icon is drawn 1.25× its slot and shifted back by half the extra, so
                        // it overhangs the slot by 12.5% on each side.
                        float drawnSize = iconSize * 1.25f;
                        DrawIcon(icon.Value, left + inset - (drawnSize - iconSize) * 0.5f, top + (evH - drawnSize) * 0.5f,
                            drawnSize, iconColour, alpha);
                    }
                    else if (badged)
                    {
                        BadgeShape shape = ShapeFor(known, level);
                        DrawBadge(new Rect(left + inset, top + (evH - lead) * 0.5f, lead, lead), levelText, small,
                            known ? alpha : alpha * 0.75f, known ? PlayerLevels.RankColor(level) : NeonDim, shape);
                    }
                    WrapText(left + inset + lead + leadGap, top, textW, text, size, colour, alpha, true);
                    // The timestamp is right-aligned in the column to the right of nameW.
                    RightText(left + inset + nameW, top, tw - nameW, l.Clock, head, Stamp, alpha * 0.9f);
                    rowY += rowH + gap;
                }
                else
                {
                    float msgH = MessageHeight(l, fs, lineH, tw);
                    float padX = MsgPadX(fs);
                    // The glass panel is rounded to whole pixels so its edges stay crisp.
                    Glass(new Rect(Mathf.Round(left + inset), Mathf.Round(rowY), Mathf.Round(tw), Mathf.Round(msgH)), fs, alpha);
                    float textY = rowY + MsgPadY(fs);
                    if (l.Name != null)
                    {
                        float nameX = left + inset + padX;
                        float nameRoom = nameW - padX;
                        // The name is cut down with an ellipsis to fit the name column.
                        BoldText(nameX, textY, Fit(l.Name, nameRoom, nameFs), nameFs, CrewColour(l.Name), alpha);
                        // The timestamp is centred vertically on the name line, which uses a
                        // larger font.
                        RightText(left + inset + nameW, textY + (lineH - Sized(head).lineHeight) * 0.5f,
                            tw - nameW - padX, l.Clock, head, Stamp, alpha * 0.9f);
                        textY += lineH;
                    }
                    WrapText(left + inset + padX, textY, Math.Max(fs * 4f, tw - padX * 2f), l.Body, fs, Color.white, alpha, false);
                    rowY += msgH + gap;
                }
            }
        }

        /// <summary>
        /// Draws a faint track, then a thumb whose height is visible/total of the track (at least
        /// 1.1 fs). When everything fits, the thumb fills the track.
        /// </summary>
        private static void DrawScrollBar(float x, float y, float w, float h, int total, int visible, int skip, int fs)
        {
            Box(new Rect(x, y, w, h), Green, 0.16f);
            if (total <= visible)
            {
                Box(new Rect(x, y, w, h), Green, 0.8f);
                return;
            }
            int last = total - 1 - skip;
            int first = Math.Max(0, last - visible + 1);
            float thumb = Math.Max(fs * 1.1f, h * visible / total);
            float travel = h - thumb;
            // Position runs 0 at the top to 1 at the bottom. With 20 lines, 5 visible and no
            // scroll: last 19, first 15, t = 15/15 = 1 (bottom); skip 15 gives first 0, t = 0.
            float t = (float)first / (total - visible);
            Box(new Rect(x, y + travel * t, w, thumb), Green, 0.8f);
        }

        // ---------- Badges ----------

        private static float[][] PolyFor(BadgeShape shape)
        {
            switch (shape)
            {
                case BadgeShape.Banner: return BannerPoly;
                case BadgeShape.Hexagon: return HexPoly;
                case BadgeShape.Shield: return ShieldPoly;
            }
            return null;
        }

        /// <summary>
        /// A fraction of the badge height added to the number's y position. Negative values lift it
        /// towards the wider top of the banner and shield.
        /// </summary>
        private static float TextNudge(BadgeShape shape)
        {
            switch (shape)
            {
                case BadgeShape.Banner: return -0.1f;
                case BadgeShape.Shield: return -0.06f;
            }
            return 0f;
        }

        /// <summary>
        /// The share of badge width a level number may take. A 20 px wide number in a hexagon needs
        /// a side of 20/0.66 + 2 ≈ 32.3 px.
        /// </summary>
        private static float TextRoom(BadgeShape shape)
        {
            switch (shape)
            {
                case BadgeShape.Hexagon: return 0.66f;
                case BadgeShape.Shield: return 0.68f;
                case BadgeShape.Square: return 0.76f;
            }
            return 0.72f;
        }

        /// <summary>
        /// Builds a ring between radii 0.3 and 0.46 of the side. The angle is measured as a
        /// fraction of a turn clockwise from the top. Opacity ramps from 12% to 100% over the first
        /// 76% of the turn and the rest is empty, giving a tail that DrawBadge spins. Textures are
        /// cached per side.
        /// </summary>
        private static Texture2D SpinnerTexture(int side)
        {
            if (_spinnerTex.TryGetValue(side, out Texture2D cached) && cached != null) return cached;
            var tex = new Texture2D(side, side, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color32[side * side];
            float centre = side / 2f;
            float outer = side * 0.46f;
            float inner = side * 0.3f;
            for (int y = 0; y < side; y++)
            {
                for (int x = 0; x < side; x++)
                {
                    float dx = x + 0.5f - centre;
                    float dy = y + 0.5f - centre;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Smallest distance to either ring edge plus 0.5, clamped to 0..1. Pixels
                    // straddling an edge get partial opacity, which antialiases the ring.
                    float ring = Mathf.Clamp01(Math.Min(r - inner, outer - r) + 0.5f);
                    float alpha = 0f;
                    if (ring > 0f)
                    {
                        float turn = Mathf.Repeat(90f - Mathf.Atan2(dy, dx) * Mathf.Rad2Deg, 360f) / 360f;
                        if (turn <= 0.76f) alpha = ring * (0.12f + 0.88f * (turn / 0.76f));
                    }
                    pixels[y * side + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            _spinnerTex[side] = tex;
            return tex;
        }

        private static Texture2D BadgeTexture(int w, int h, float radius, BadgeShape shape)
        {
            // Width is shifted 20 bits and xored with height. Multiplying by 4 frees the low two
            // bits for the shape value, which runs 0–3.
            long key = (((long)w << 20) ^ h) * 4L + (int)shape;
            if (_badgeTex.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color32[w * h];
            float[][] poly = PolyFor(shape);
            float cx = w / 2f;
            float cy = h / 2f;
            // Signed-distance rounded rectangle. DrawBadge passes a radius of 0, so Square badges
            // come out as sharp rectangles with an antialiased edge.
            float innerX = Math.Max(0f, cx - radius);
            float innerY = Math.Max(0f, cy - radius);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float cover;
                    if (poly == null)
                    {
                        float dx = Math.Abs(x + 0.5f - cx) - innerX;
                        float dy = Math.Abs(y + 0.5f - cy) - innerY;
                        float ox = Math.Max(dx, 0f);
                        float oy = Math.Max(dy, 0f);
                        float dist = Mathf.Min(Math.Max(dx, dy), 0f) + Mathf.Sqrt(ox * ox + oy * oy) - radius;
                        cover = Mathf.Clamp01(0.5f - dist);
                    }
                    else
                    {
                        cover = Coverage(poly, x, y, w, h);
                    }
                    pixels[y * w + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(cover * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            _badgeTex[key] = tex;
            return tex;
        }

        // A badge with no text shows a spinner instead.
        private static void DrawBadge(Rect r, string text, int size, float a, Color c, BadgeShape shape = BadgeShape.Square)
        {
            r = new Rect(Mathf.Round(r.x), Mathf.Round(r.y), Mathf.Round(r.width), Mathf.Round(r.height));
            Color old = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, a * _fade);
            if (string.IsNullOrEmpty(text))
            {
                float side = Math.Min(r.width, r.height) * 0.72f;
                var spin = new Rect(r.center.x - side * 0.5f, r.center.y - side * 0.5f, side, side);
                Matrix4x4 matrix = GUI.matrix;
                GUIUtility.RotateAroundPivot(Mathf.Repeat(Time.unscaledTime * 210f, 360f), spin.center);
                GUI.DrawTexture(spin, SpinnerTexture(Math.Max(8, Mathf.RoundToInt(side))));
                GUI.matrix = matrix;
                GUI.color = old;
                return;
            }
            GUIStyle style = BadgeNumStyle(size);
            var content = new GUIContent(text);
            int textW = Math.Max(1, Mathf.RoundToInt(style.CalcSize(content).x));
            int boxW = Math.Max(4, Mathf.RoundToInt(r.width));
            // Same parity as the text so it sits on whole pixels.
            if (((boxW - textW) & 1) != 0) boxW++;
            int boxH = Math.Max(4, Mathf.RoundToInt(r.height));
            var box = new Rect(Mathf.Round(r.center.x - boxW * 0.5f), Mathf.Round(r.center.y - boxH * 0.5f), boxW, boxH);
            GUI.DrawTexture(box, BadgeTexture(boxW, boxH, 0f, shape));
            GUI.color = old;
            float textX = box.x + (boxW - textW) / 2;
            // Centred on the line height, then moved by the shape's nudge and rounded to a pixel.
            float textY = box.y + Mathf.Round((boxH - style.lineHeight) * 0.5f + boxH * TextNudge(shape));
            GUI.color = new Color(1f, 1f, 1f, a * _fade);
            GUI.Label(new Rect(textX, textY, textW + 4f, style.lineHeight + 2f), content, style);
            GUI.color = old;
        }

        /// <summary>
        /// The tier value from PlayerLevels is cast straight to BadgeShape, so values 0–3 map to
        /// Square, Shield, Hexagon and Banner.
        /// </summary>
        private static BadgeShape ShapeFor(bool known, int level)
        {
            if (known) return (BadgeShape)PlayerLevels.Tier(level);
            return BadgeShape.Square;
        }

        /// <summary>
        /// Starts from the floor size and grows to the largest side any known level among the lines
        /// needs, using each level's own shape.
        /// </summary>
        private static float BadgeSide(ChatFeed.Line[] lines, int size, float floor)
        {
            float side = floor;
            foreach (var line in lines)
            {
                string name = line.Badge;
                if (name != null && PlayerLevels.TryGet(name, out int level))
                {
                    BadgeShape shape = ShapeFor(true, level);
                    side = Math.Max(side, BadgeNumWidth(level.ToString(), size) / TextRoom(shape) + 2f);
                }
            }
            return side;
        }

        /// <summary>
        /// Returns the total row height. Through its outputs it also gives the text height, the
        /// width of the leading icon or badge slot, and the gap after it. Rosters, cards and mini
        /// rows set no lead and report their own fixed heights.
        /// </summary>
        private static float EventRow(ChatFeed.Line l, int fs, int head, float nameW, float badgeSide,
                                      out float evH, out float lead, out float leadGap)
        {
            if (l.Roster != null)
            {
                lead = leadGap = 0f;
                evH = RosterHeight(l, fs, head);
                return evH;
            }
            if (CardFor(l, out _))
            {
                lead = leadGap = 0f;
                evH = CardHeight(fs, head);
                return evH;
            }
            if (MiniFor(l, out _))
            {
                lead = leadGap = 0f;
                evH = MiniHeight(fs);
                return evH;
            }
            int size = l.Urgent ? fs : head;
            bool badged = l.Badge != null;
            lead = badged ? badgeSide : l.Urgent || l.Fatal || l.Saved ? size * 1.05f : 0f;
            leadGap = lead > 0f ? size * 0.75f : 0f;
            evH = Wrapped(size, true).CalcHeight(new GUIContent(l.Rich ?? l.Body), Math.Max(fs * 4f, nameW - lead - leadGap));
            // A row is never shorter than one body line. A badged row is also at least 1.08 badge
            // sides tall so the badge has a margin.
            return Math.Max(Math.Max(evH, badged ? badgeSide * 1.08f : 0f), Sized(fs).lineHeight);
        }

        // 3x3 supersampled polygon coverage of one pixel.
        private static float Coverage(float[][] poly, int x, int y, int w, int h)
        {
            int hits = 0;
            for (int sy = 0; sy < 3; sy++)
            {
                for (int sx = 0; sx < 3; sx++)
                {
                    float u = (x + (sx + 0.5f) / 3f) / w;
                    float v = (y + (sy + 0.5f) / 3f) / h;
                    // Texture rows count up from the bottom while the polygon tables measure y
                    // down from the top, so v is flipped.
                    v = 1f - v;
                    if (InPolygon(poly, u, v)) hits++;
                }
            }
            return hits / 9f;
        }

        /// <summary>
        /// Even-odd ray casting: each edge crossed by a horizontal ray to the right flips inside.
        /// The division only runs when the edge spans y, so yj - yi is never zero there.
        /// </summary>
        private static bool InPolygon(float[][] poly, float x, float y)
        {
            bool inside = false;
            int i = 0;
            int j = poly.Length - 1;
            while (i < poly.Length)
            {
                float xi = poly[i][0];
                float yi = poly[i][1];
                float xj = poly[j][0];
                float yj = poly[j][1];
                if (yi > y != yj > y && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
                j = i++;
            }
            return inside;
        }

        private static void DrawIcon(ChatIcons.Glyph g, float x, float y, float size, Color c, float a)
        {
            // Sizes are rounded to whole pixels with a minimum of 4; if ChatIcons has no texture,
            // nothing is drawn.
            int px = Math.Max(4, Mathf.RoundToInt(size));
            Texture2D tex = ChatIcons.Get(g, px);
            if (tex == null) return;
            Color old = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, a * _fade);
            GUI.DrawTexture(new Rect(Mathf.Round(x), Mathf.Round(y), px, px), tex);
            GUI.color = old;
        }

        /// <summary>
        /// Any item GameTerms doesn't classify as stim, weapon or part gets the generic bag glyph.
        /// </summary>
        private static ChatIcons.Glyph LootGlyph(string item)
        {
            switch (GameTerms.KindOf(item))
            {
                case GameTerms.ItemKind.Stim: return ChatIcons.Glyph.Stim;
                case GameTerms.ItemKind.Weapon: return ChatIcons.Glyph.Weapon;
                case GameTerms.ItemKind.Part: return ChatIcons.Glyph.Part;
                default: return ChatIcons.Glyph.Bag;
            }
        }

        /// <summary>
        /// The local player is always white. Preview and layout editing use sample colours when
        /// they have one. Otherwise the player's level colour is used, or white if none is known.
        /// </summary>
        private static Color CrewColour(string name)
        {
            if (IsMe(name)) return Color.white;
            if (BrowserUi.ChatPreviewing || BrowserUi.LayoutEditing)
            {
                if (ChatFeed.TryPreviewColour(name, out Color preview)) return preview;
            }
            if (!PlayerLevels.TryColour(name, out Color colour)) return Color.white;
            return colour;
        }

        // ---------- Event cards ----------

        private static bool CardFor(ChatFeed.Line l, out CardParts p)
        {
            p = default(CardParts);
            if (!l.Event || l.Badge != null || string.IsNullOrEmpty(l.Rich)) return false;
            string key = (l.Urgent ? "U" : "") + (l.Fatal ? "F" : "") + (l.Saved ? "S" : "") + "|" + l.Rich;
            if (_cards.TryGetValue(key, out CardParts? cached))
            {
                if (!cached.HasValue) return false;
                p = cached.Value;
                return true;
            }
            if (_cards.Count > 400) _cards.Clear();
            bool ok = ParseCard(l, out p);
            _cards[key] = ok ? p : (CardParts?)null;
            return ok;
        }

        /// <summary>
        /// Splits the rich text into (hex colour, text) runs. Fewer than two coloured runs can't
        /// form a card.
        /// </summary>
        private static bool ParseCard(ChatFeed.Line l, out CardParts p)
        {
            p = default(CardParts);
            var runs = new List<(string Hex, string Text)>();
            foreach (Match m in ColourRun.Matches(l.Rich))
                runs.Add((m.Groups[1].Value.ToUpperInvariant(), m.Groups[2].Value));
            if (runs.Count < 2) return false;

            // Runs in the line's own name colour count as ordinary text. The first run is the
            // actor only if it has a different colour and is not blank.
            string plain = HexOf(l.NameColor);
            int who = runs[0].Hex != plain && runs[0].Text.Trim().Length > 0 ? 0 : -1;
            int tier = -1;
            // The tier search starts at run 1 because run 0 is either the actor or the sentence's
            // opening.
            for (int i = 1; i < runs.Count; i++)
            {
                if (TierRun.IsMatch(runs[i].Text)) { tier = i; break; }
            }
            int item = -1;
            if (tier > 0)
            {
                // The item is the nearest non-blank run before the tier tag.
                item = tier - 1;
                while (item > 0 && runs[item].Text.Trim().Length == 0) item--;
            }
            else if (GameTerms.LooksFound(l.Body))
            {
                for (int j = runs.Count - 1; j > who; j--)
                {
                    if (runs[j].Hex != plain && runs[j].Text.Trim().Length > 0) { item = j; break; }
                }
            }

            // Example: ["Name" red][" picked up " name colour]["Plasma Rifle" green][" [Refined]"
            // green] gives who 0, tier 3, item 2, Verb "picked up", Item "Plasma Rifle", Tier
            // "REFINED" and an empty Tail. Routine lines are left for mini rows.
            if (item > who && item >= 0 && !IsRoutine(l.Body))
            {
                p.Loot = true;
                p.Who = who == 0 ? runs[0].Text.Trim() : null;
                p.WhoColour = who == 0 ? FromHex(runs[0].Hex) : Color.white;
                p.Verb = JoinRuns(runs, who + 1, item);
                p.Item = runs[item].Text.Trim();
                p.ItemColour = FromHex(runs[item].Hex);
                p.Tier = tier > 0 ? TierRun.Match(runs[tier].Text).Groups[1].Value.ToUpperInvariant() : null;
                p.Tail = JoinRuns(runs, (tier > 0 ? tier : item) + 1, runs.Count);
                p.Accent = p.ItemColour;
                p.Art = LootGlyph(p.Item);
                return p.Item.Length > 0;
            }

            // Down, defeat and revive events become a status card only when the first run is a
            // named actor.
            if ((l.Urgent || l.Fatal || l.Saved) && who == 0)
            {
                p.Who = runs[0].Text.Trim();
                p.WhoColour = FromHex(runs[0].Hex);
                p.Verb = JoinRuns(runs, 1, runs.Count);
                string verb = p.Verb.Trim().ToLowerInvariant();
                // The two stock phrasings are replaced with shorter card wording; any other verb
                // is kept as written.
                if (l.Saved && verb == "was revived") p.Verb = "is back in the fight!";
                else if (l.Fatal && verb == "was defeated!") p.Verb = "died...";
                p.Accent = new Color(l.NameColor.r, l.NameColor.g, l.NameColor.b);
                p.Art = l.Urgent ? ChatIcons.Glyph.Down : l.Fatal ? ChatIcons.Glyph.Skull : ChatIcons.Glyph.Revived;
                p.Word = l.Urgent ? "DOWN" : l.Fatal ? "DEFEATED" : "REVIVED";
                p.Urgent = l.Urgent;
                return p.Who.Length > 0;
            }
            return false;
        }

        /// <summary>
        /// A line counts as routine when RoutineKind finds any category.
        /// </summary>
        private static bool IsRoutine(string plain) => RoutineKind(plain) != MiniKind.None;

        /// <summary>
        /// Tests are checked in order on the lower-cased body, and the first match wins.
        /// "uninstalled:" must come before "installed:" because the latter is contained in it.
        /// Materia lines mentioning the ship are caught before the general "to ship" Sent check.
        /// </summary>
        private static MiniKind RoutineKind(string plain)
        {
            string s = (plain ?? "").ToLowerInvariant();
            if (s.Contains("materia") && (s.Contains("added") || s.Contains("to ship") || s.Contains("to the ship")))
                return MiniKind.Materia;
            if (GameTerms.Says(s, "added {global.Value} materia to ship") || GameTerms.Says(s, "{global.Value} materia added to ship")
                || GameTerms.Says(s, "added {global.Value} materia"))
                return MiniKind.Materia;
            if ((s.Contains("ammo") || s.Contains("ammunition")) && (s.Contains("load") || s.Contains("ship")))
                return MiniKind.Ammo;
            if (GameTerms.Says(s, "installed a shield unit.") || s.Contains("installed a shield unit"))
                return MiniKind.Shield;
            if (GameTerms.Says(s, "uninstalled:")) return MiniKind.Uninstalled;
            if (GameTerms.Says(s, "installed:")) return MiniKind.Installed;
            if (s.Contains("recalled") || GameTerms.Says(s, "recalled to ship")) return MiniKind.Recalled;
            if (s.Contains("to ship") || s.Contains("to the ship") || GameTerms.Says(s, "sent {global.Value} to ship"))
                return MiniKind.Sent;
            if (GameTerms.Says(s, "{0} dropped")) return MiniKind.Dropped;
            if (GameTerms.Says(s, "{0} destroyed")) return MiniKind.Destroyed;
            return MiniKind.None;
        }

        /// <summary>
        /// Down, defeat and revive events never become mini rows. Badged lines qualify only when
        /// they are join or leave notices. Results, including failures, are cached the same way as
        /// cards.
        /// </summary>
        private static bool MiniFor(ChatFeed.Line l, out MiniParts p)
        {
            p = default(MiniParts);
            if (!l.Event || l.Urgent || l.Fatal || l.Saved) return false;
            if (l.Badge != null && JoinKind(l) == MiniKind.None) return false;
            string key = l.Rich + "|" + l.Body;
            if (_minis.TryGetValue(key, out MiniParts? cached))
            {
                if (!cached.HasValue) return false;
                p = cached.Value;
                return true;
            }
            if (_minis.Count > 400) _minis.Clear();
            bool ok = ParseMini(l, out p);
            _minis[key] = ok ? p : (MiniParts?)null;
            return ok;
        }

        /// <summary>
        /// Matches the exact English suffixes, ordinal and case-sensitive, and only on lines that
        /// carry a player badge.
        /// </summary>
        private static MiniKind JoinKind(ChatFeed.Line l)
        {
            if (l.Badge == null || l.Body == null) return MiniKind.None;
            if (l.Body.EndsWith(" joined the game", StringComparison.Ordinal)) return MiniKind.Joined;
            if (l.Body.EndsWith(" left the game", StringComparison.Ordinal)) return MiniKind.Left;
            return MiniKind.None;
        }

        /// <summary>
        /// Builds the segment list for a mini row. Join and leave rows show the bold player name
        /// followed by the body with the name's length cut off, so "Name joined the game" becomes
        /// "joined the game".
        /// </summary>
        private static bool ParseMini(ChatFeed.Line l, out MiniParts p)
        {
            p = default(MiniParts);
            MiniKind join = JoinKind(l);
            if (join != MiniKind.None)
            {
                p.Kind = join;
                p.Art = join == MiniKind.Joined ? ChatIcons.Glyph.Joined : ChatIcons.Glyph.Left;
                p.Accent = MiniWhite;
                p.Segs = new List<MiniSeg>
                {
                    new MiniSeg { Text = l.Badge, Crew = l.Badge, Colour = Color.white, Bold = true },
                    new MiniSeg
                    {
                        Text = l.Body.Substring(Math.Min(l.Body.Length, l.Badge.Length)).Trim(),
                        Colour = new Color(0.85f, 0.87f, 0.9f),
                    },
                };
                return true;
            }

            MiniKind kind = RoutineKind(l.Body);
            if (kind == MiniKind.None) return false;

            var runs = new List<(string Hex, string Text)>();
            string plain = HexOf(l.NameColor);
            if (!string.IsNullOrEmpty(l.Rich))
            {
                foreach (Match m in ColourRun.Matches(l.Rich))
                    runs.Add((m.Groups[1].Value.ToUpperInvariant(), m.Groups[2].Value));
            }
            // With no colour tags, the whole body becomes one run in the name colour, which is
            // then treated as plain text.
            if (runs.Count == 0) runs.Add((plain, l.Body ?? ""));

            p.Kind = kind;
            switch (kind)
            {
                case MiniKind.Materia: p.Art = ChatIcons.Glyph.Materia; break;
                case MiniKind.Ammo: p.Art = ChatIcons.Glyph.Ammo; break;
                case MiniKind.Sent: p.Art = ChatIcons.Glyph.Sent; break;
                case MiniKind.Installed: p.Art = ChatIcons.Glyph.Installed; break;
                case MiniKind.Uninstalled: p.Art = ChatIcons.Glyph.Uninstalled; break;
                case MiniKind.Shield: p.Art = ChatIcons.Glyph.Shield; break;
                case MiniKind.Dropped: p.Art = ChatIcons.Glyph.Dropped; break;
                case MiniKind.Destroyed: p.Art = ChatIcons.Glyph.Destroyed; break;
                default: p.Art = ChatIcons.Glyph.Ship; break;
            }
            p.Accent = MiniWhite;
            Color strong = Color.white;
            // Only ammo and materia rows highlight part of their plain text; every other kind
            // shows plain runs unchanged.
            Regex highlight = kind == MiniKind.Ammo ? AmmoWord : kind == MiniKind.Materia ? MateriaAmount : null;
            Color soft = new Color(0.85f, 0.87f, 0.9f);
            p.Segs = new List<MiniSeg>();
            for (int n = 0; n < runs.Count; n++)
            {
                // Whitespace runs, newlines included, collapse to single spaces; runs left empty
                // are skipped.
                string text = Regex.Replace(runs[n].Text, "\\s+", " ").Trim();
                if (text.Length == 0) continue;
                Match tier = TierRun.Match(text);
                // A run that is only a tier tag becomes an outlined tag chip in the run's colour.
                if (tier.Success)
                {
                    p.Segs.Add(new MiniSeg { Text = tier.Groups[1].Value.ToUpperInvariant(), Colour = FromHex(runs[n].Hex), Tag = true });
                    continue;
                }
                // Any run in a colour other than the name colour is an entity such as an item or
                // player, so it is drawn bold in its own colour.
                if (runs[n].Hex != plain)
                {
                    p.Segs.Add(new MiniSeg { Text = text, Colour = FromHex(runs[n].Hex), Bold = true });
                    continue;
                }
                int from = 0;
                if (highlight != null)
                {
                    // Splits plain text around each match. "added 1,200 materia to ship" becomes
                    // soft "added", bold white "1,200 materia", then soft "to ship".
                    foreach (Match m in highlight.Matches(text))
                    {
                        string before = text.Substring(from, m.Index - from).Trim();
                        if (before.Length > 0) p.Segs.Add(new MiniSeg { Text = before, Colour = soft });
                        p.Segs.Add(new MiniSeg { Text = m.Value.Trim(), Colour = strong, Bold = true });
                        from = m.Index + m.Length;
                    }
                }
                string rest = text.Substring(from).Trim();
                if (rest.Length > 0) p.Segs.Add(new MiniSeg { Text = rest, Colour = soft });
            }
            return p.Segs.Count > 0;
        }

        /// <summary>
        /// One body line plus 0.35 fs of padding, rounded to a whole pixel.
        /// </summary>
        private static float MiniHeight(int fs) => Mathf.Round(Sized(fs).lineHeight + fs * 0.35f);

        private static void DrawMini(float x, float y, float w, MiniParts p, ChatFeed.Line l, int fs, int head, float a)
        {
            float h = MiniHeight(fs);
            float pad = Mathf.Round(fs * 0.35f);
            float radius = Mathf.Round(fs * 0.3f);
            var card = new Rect(Mathf.Round(x), Mathf.Round(y), Mathf.Round(w), h);
            float faded = a * _fade;
            BrowserUi.Round(card, Color.white, 0.03f * faded, radius);
            BrowserUi.RoundLine(card, Color.white, 0.07f * faded, radius);

            float iconSize = Mathf.Round(fs * 1.25f);
            float iconX = Mathf.Round(card.x + pad * 0.6f);
            DrawIcon(p.Art, iconX, Mathf.Round(card.center.y - iconSize / 2f), iconSize, p.Accent, a);
            // The text starts after the icon's visible ink plus the same margin the ink has on its
            // left, so the spacing around the glyph looks even.
            ChatIcons.Ink(p.Art, out float inkLeft, out float inkRight);
            float margin = iconX + inkLeft * iconSize - card.x;
            float textX = Mathf.Round(iconX + inkRight * iconSize + margin);

            float right = card.xMax - pad;
            float clockW = TextWidth(l.Clock, head) + 4f;
            // The timestamp is right-aligned against the card's padded edge and centred
            // vertically.
            RightText(right - clockW, Mathf.Round(card.center.y - Sized(head).lineHeight / 2f), clockW, l.Clock, head, Stamp, a * 0.9f);

            // The group clips the segments to the space left of the timestamp, and coordinates
            // inside it are relative to textX, so penX starts at 0.
            GUI.BeginGroup(new Rect(textX, card.y, Math.Max(1f, right - clockW - pad * 0.5f - textX), h));
            float penX = 0f;
            float textY = Mathf.Round((h - Sized(fs).lineHeight) / 2f);
            float space = Mathf.Round(fs * 0.28f);
            foreach (MiniSeg seg in p.Segs)
            {
                if (seg.Tag)
                {
                    int tagFs = Math.Max(8, Mathf.RoundToInt(head * 0.8f));
                    float tagW = Mathf.Round(BoldWidth(seg.Text, tagFs) + tagFs * 0.7f);
                    float tagH = Mathf.Round(tagFs * 1.35f);
                    var tag = new Rect(Mathf.Round(penX), Mathf.Round((h - tagH) / 2f), tagW, tagH);
                    BrowserUi.RoundLine(tag, seg.Colour, 0.65f * faded, Mathf.Round(tagFs * 0.3f));
                    BoldText(tag.x + Mathf.Round(tagFs * 0.35f), tag.y + Mathf.Round((tagH - Sized(tagFs).lineHeight) / 2f),
                        seg.Text, tagFs, seg.Colour, a);
                    penX += tagW + space;
                }
                else if (seg.Bold)
                {
                    BoldText(penX, textY, seg.Text, fs, seg.Crew != null ? CrewColour(seg.Crew) : seg.Colour, a);
                    penX += BoldWidth(seg.Text, fs) + space;
                }
                else
                {
                    penX += PlainAt(penX, textY, seg.Text, fs, seg.Colour, a) + space;
                }
            }
            GUI.EndGroup();
        }

        /// <summary>
        /// Joins runs from index from up to but not including to, with both ends clamped.
        /// Whitespace is collapsed and trimmed.
        /// </summary>
        private static string JoinRuns(List<(string Hex, string Text)> runs, int from, int to)
        {
            var sb = new StringBuilder();
            for (int i = Math.Max(0, from); i < Math.Min(to, runs.Count); i++)
                sb.Append(runs[i].Text);
            return Regex.Replace(sb.ToString(), "\\s+", " ").Trim();
        }

        /// <summary>
        /// Each channel is truncated, not rounded: 0.5 gives 127, which is "7F". The digits are
        /// uppercase to match the uppercased run colours.
        /// </summary>
        private static string HexOf(Color c)
        {
            return $"{(int)(Mathf.Clamp01(c.r) * 255f):X2}{(int)(Mathf.Clamp01(c.g) * 255f):X2}{(int)(Mathf.Clamp01(c.b) * 255f):X2}";
        }

        /// <summary>
        /// Reads only the first six hex digits as RGB; opacity is always 1.
        /// </summary>
        private static Color FromHex(string hex)
        {
            int v = Convert.ToInt32(hex.Substring(0, 6), 16);
            return new Color((v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
        }

        private static float MsgPadX(int fs) => Mathf.Round(fs * 0.5f);

        private static float MsgPadY(int fs) => Mathf.Round(fs * 0.22f);

        /// <summary>
        /// Vertical padding on both sides, plus the name line when there is a name, plus the
        /// wrapped body height at the padded inner width.
        /// </summary>
        private static float MessageHeight(ChatFeed.Line l, int fs, float headH, float inner)
        {
            return MsgPadY(fs) * 2f + (l.Name != null ? headH : 0f)
                + Wrapped(fs, false).CalcHeight(new GUIContent(l.Body), Math.Max(fs * 4f, inner - MsgPadX(fs) * 2f));
        }

        /// <summary>
        /// A faint white fill with a slightly brighter outline, both scaled by the row opacity and
        /// _fade.
        /// </summary>
        private static void Glass(Rect r, int fs, float a)
        {
            float faded = a * _fade;
            float radius = Mathf.Round(fs * 0.35f);
            BrowserUi.Round(r, Color.white, 0.035f * faded, radius);
            BrowserUi.RoundLine(r, Color.white, 0.08f * faded, radius);
        }

        /// <summary>
        /// Same sizing rule as BadgeSide but over a list of names; a null list returns the floor.
        /// </summary>
        private static float BadgeSideFor(string[] names, int size, float floor)
        {
            float side = floor;
            if (names == null) return side;
            foreach (string name in names)
            {
                if (name != null && PlayerLevels.TryGet(name, out int level))
                    side = Math.Max(side, BadgeNumWidth(level.ToString(), size) / TextRoom(ShapeFor(true, level)) + 2f);
            }
            return side;
        }

        /// <summary>
        /// A row is as tall as a body line or a badge, whichever is larger, plus 0.12 fs, rounded.
        /// </summary>
        private static float RosterRow(int fs, float side) =>
            Mathf.Round(Math.Max(Sized(fs).lineHeight, side) + fs * 0.12f);

        /// <summary>
        /// Padding on both sides, one caption line, a 0.25 fs gap, then one RosterRow for each
        /// name. A missing roster gives zero rows.
        /// </summary>
        private static float RosterHeight(ChatFeed.Line l, int fs, int head)
        {
            int count = l.Roster?.Length ?? 0;
            float side = BadgeSideFor(l.Roster, Math.Max(9, head - 1), head * 1.5f);
            return MsgPadY(fs) * 2f + Sized(head).lineHeight + fs * 0.25f + count * RosterRow(fs, side);
        }

        /// <summary>
        /// Draws a glass card with a crew icon, the upper-cased body as caption and the timestamp.
        /// Each name below gets a level badge (or spinner) and its name, cut down to the card
        /// width.
        /// </summary>
        private static void DrawRoster(float x, float y, float w, ChatFeed.Line l, int fs, int head, float a)
        {
            float h = RosterHeight(l, fs, head);
            float padX = MsgPadX(fs);
            float padY = MsgPadY(fs);
            var card = new Rect(Mathf.Round(x), Mathf.Round(y), Mathf.Round(w), Mathf.Round(h));
            Glass(card, fs, a);
            float headH = Sized(head).lineHeight;
            float titleY = card.y + padY;
            float iconSize = Mathf.Round(head * 1.35f);
            ChatIcons.Ink(ChatIcons.Glyph.Crew, out float inkLeft, out _);
            float iconX = Mathf.Round(card.x + padX - inkLeft * iconSize);
            DrawIcon(ChatIcons.Glyph.Crew, iconX, Mathf.Round(titleY + (headH - iconSize) / 2f), iconSize, MiniWhite, a);
            PlainAt(iconX + iconSize + Mathf.Round(fs * 0.3f), titleY, (l.Body ?? "").ToUpperInvariant(), head, CardCaption, a);
            float clockW = TextWidth(l.Clock, head) + 4f;
            RightText(card.xMax - padX - clockW, titleY, clockW, l.Clock, head, Stamp, a * 0.9f);
            if (l.Roster == null) return;

            int small = Math.Max(9, head - 1);
            float side = BadgeSideFor(l.Roster, small, head * 1.5f);
            float rowH = RosterRow(fs, side);
            float rowY = titleY + headH + fs * 0.25f;
            foreach (string name in l.Roster)
            {
                bool known = PlayerLevels.TryGet(name, out int level);
                DrawBadge(new Rect(card.x + padX, rowY + (rowH - side) * 0.5f, side, side), known ? level.ToString() : null,
                    small, known ? a : a * 0.75f, known ? PlayerLevels.RankColor(level) : NeonDim, ShapeFor(known, level));
                float nameX = card.x + padX + side + Mathf.Round(fs * 0.45f);
                BoldText(nameX, rowY + (rowH - Sized(fs).lineHeight) * 0.5f, Fit(name, Math.Max(1f, card.xMax - padX - nameX), fs),
                    fs, CrewColour(name), a);
                rowY += rowH;
            }
        }

        /// <summary>
        /// One caption line plus one body line plus 0.6 fs of padding.
        /// </summary>
        private static float CardHeight(int fs, int head) =>
            Mathf.Round(Sized(head).lineHeight + Sized(fs).lineHeight + fs * 0.6f);

        /// <summary>
        /// Draws a square art tile the height of the card minus padding, then two text lines. Loot
        /// cards show "who verb" above "item tail [TIER]". Status cards show the DOWN, DEFEATED or
        /// REVIVED word above "who verb".
        /// </summary>
        private static void DrawCard(float x, float y, float w, CardParts p, ChatFeed.Line l, int fs, int head, float a)
        {
            float h = CardHeight(fs, head);
            float pad = Mathf.Round(fs * 0.3f);
            float radius = Mathf.Round(fs * 0.35f);
            var card = new Rect(Mathf.Round(x), Mathf.Round(y), Mathf.Round(w), h);
            float faded = a * _fade;
            BrowserUi.Round(card, Color.white, 0.035f * faded, radius);
            BrowserUi.RoundLine(card, Color.white, 0.08f * faded, radius);

            // An urgent card's accent pulses for 60 s, the same window as plain urgent events.
            Color accent = p.Urgent && Time.unscaledTime - l.At < PulseSeconds ? Pulse(p.Accent) : p.Accent;
            float tileSide = h - pad * 2f;
            var tile = new Rect(card.x + pad, card.y + pad, tileSide, tileSide);
            BrowserUi.RoundLine2(tile, accent, 0.9f * faded, Mathf.Round(fs * 0.3f));
            float art = Mathf.Round(tileSide * 0.82f);
            DrawIcon(p.Art, Mathf.Round(tile.center.x - art / 2f), Mathf.Round(tile.center.y - art / 2f), art, accent, a);

            float textX = tile.xMax + Mathf.Round(pad * 1.4f);
            float right = card.xMax - pad;
            float line1 = card.y + Mathf.Round(pad * 0.7f);
            float line2 = line1 + Sized(head).lineHeight;
            float clockW = TextWidth(l.Clock, head) + 4f;
            RightText(right - clockW, line1, clockW, l.Clock, head, Stamp, a * 0.9f);

            GUI.BeginGroup(new Rect(textX, card.y, Math.Max(1f, right - textX), h));
            float penX = 0f;
            float top = line1 - card.y;
            float second = line2 - card.y;
            float space = Mathf.Round(fs * 0.25f);
            if (p.Loot)
            {
                if (!string.IsNullOrEmpty(p.Who))
                {
                    BoldText(penX, top, p.Who, head, p.WhoColour, a);
                    penX += BoldWidth(p.Who, head) + space;
                }
                PlainAt(penX, top, p.Verb, head, CardCaption, a);
                penX = 0f;
                BoldText(penX, second, p.Item, fs, p.ItemColour, a);
                penX += BoldWidth(p.Item, fs) + space;
                if (!string.IsNullOrEmpty(p.Tail))
                    penX += PlainAt(penX, second, p.Tail, fs, Color.white, 0.85f * a) + space;
                // The group has to be closed before returning early, because BeginGroup and
                // EndGroup must pair within the GUI pass.
                if (string.IsNullOrEmpty(p.Tier))
                {
                    GUI.EndGroup();
                    return;
                }
                int tagFs = Math.Max(8, Mathf.RoundToInt(head * 0.8f));
                float tagW = Mathf.Round(BoldWidth(p.Tier, tagFs) + tagFs * 0.7f);
                float tagH = Mathf.Round(tagFs * 1.35f);
                // The tier chip is centred on the body line and follows straight after the tail
                // text.
                var tag = new Rect(Mathf.Round(penX), Mathf.Round(second + (Sized(fs).lineHeight - tagH) / 2f), tagW, tagH);
                BrowserUi.RoundLine(tag, p.ItemColour, 0.65f * faded, Mathf.Round(tagFs * 0.3f));
                BoldText(tag.x + Mathf.Round(tagFs * 0.35f), tag.y + Mathf.Round((tagH - Sized(tagFs).lineHeight) / 2f),
                    p.Tier, tagFs, p.ItemColour, a);
            }
            else
            {
                BoldText(penX, top, p.Word, head, accent, a);
                BoldText(penX, second, p.Who, fs, p.WhoColour, a);
                penX += BoldWidth(p.Who, fs) + space;
                PlainAt(penX, second, p.Verb, fs, Color.white, 0.9f * a);
            }
            GUI.EndGroup();
        }

        // ---------- Text helpers ----------

        private static float BoldWidth(string text, int size)
        {
            if (!_bold.TryGetValue(size, out GUIStyle style))
            {
                BoldText(-10000f, -10000f, "", size, Color.clear, 0f);
                style = _bold[size];
            }
            return style.CalcSize(new GUIContent(text)).x;
        }

        /// <summary>
        /// Returns the drawn width so callers can advance a pen; empty text draws nothing and
        /// returns 0.
        /// </summary>
        private static float PlainAt(float x, float y, string text, int size, Color c, float a)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            GUIStyle style = Sized(size);
            var content = new GUIContent(text);
            float w = style.CalcSize(content).x;
            Color old = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, a * _fade);
            GUI.Label(new Rect(x, y, w + 4f, style.lineHeight + 2f), content, style);
            GUI.color = old;
            return w;
        }

        /// <summary>
        /// Compares against the local display name, trimmed and case-insensitive. Any exception
        /// while looking the name up gives false.
        /// </summary>
        private static bool IsMe(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            try
            {
                return string.Equals(name.Trim(), VoiceNames.MyDisplayName(VoicePeers.LocalKey), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Brightness swings between 55% and 100% at PulseRate. The result is opaque, so the
        /// caller's alpha argument sets the final opacity.
        /// </summary>
        private static Color Pulse(Color c)
        {
            float wave = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * PulseRate * Mathf.PI * 2f);
            float k = 0.55f + 0.45f * wave;
            return new Color(c.r * k, c.g * k, c.b * k);
        }

        /// <summary>
        /// The style is non-wrapping and cached per size. The label rect is the measured width plus
        /// 4 px so the last glyph is not clipped.
        /// </summary>
        private static void BoldText(float x, float y, string text, int size, Color c, float a)
        {
            if (!_bold.TryGetValue(size, out GUIStyle style))
            {
                style = new GUIStyle { fontSize = size, wordWrap = false, richText = false, alignment = TextAnchor.UpperLeft,
                                       fontStyle = FontStyle.Bold };
                style.normal.textColor = Color.white;
                _bold[size] = style;
            }
            var content = new GUIContent(text);
            Color old = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, a * _fade);
            GUI.Label(new Rect(x, y, style.CalcSize(content).x + 4f, style.lineHeight + 2f), content, style);
            GUI.color = old;
        }

        /// <summary>
        /// Right-aligned within w, so the text's right edge lands at x + w; styles are cached per
        /// size.
        /// </summary>
        private static void RightText(float x, float y, float w, string text, int size, Color c, float a)
        {
            if (!_sizedRight.TryGetValue(size, out GUIStyle style))
            {
                style = new GUIStyle { fontSize = size, wordWrap = false, richText = false, alignment = TextAnchor.UpperRight };
                style.normal.textColor = Color.white;
                _sizedRight[size] = style;
            }
            Color old = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, a * _fade);
            GUI.Label(new Rect(x, y, w, style.lineHeight + 2f), new GUIContent(text), style);
            GUI.color = old;
        }

        /// <summary>
        /// Positive delta.y (wheel down) scrolls one step towards newer lines and negative one step
        /// back. Use() marks the event as handled so other GUI code does not scroll too.
        /// </summary>
        private static void Wheel()
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.ScrollWheel) return;
            ChatFeed.Scrolled(e.delta.y > 0f ? -1 : 1);
            e.Use();
        }

        // ---------- Status ----------

        private static (string Line, string Tag, Color Colour, int Over) StatusParts()
        {
            string dot = 0.55f + 0.45f * Mathf.Sin((float)_since.Elapsed.TotalSeconds * 5f) > 0.6f ? "●" : "○";
            switch (_state)
            {
                case State.Listening:
                    if (NoAudio)
                        return (dot + "  NO AUDIO DETECTED  |  " + (string.IsNullOrWhiteSpace(_device) ? "(default)" : _device),
                            "", Amber, -1);
                    if (_mode == 1)
                        return (dot + "  TALKING", "", Green, -1);
                    if (!string.IsNullOrEmpty(_text))
                    {
                        string lead = dot + "  ";
                        string said = _text.Replace("\n", " ");
                        int over = OverLimit(said);
                        // The overflow index is shifted by the dot prefix's length so it points
                        // into the full line.
                        return (lead + said, "", Green, over < 0 ? -1 : lead.Length + over);
                    }
                    return (dot + "  " + (_mode == 2 ? "TALKING + TRANSCRIBING" : "LISTENING"), "", Green, -1);
                case State.Transcribing:
                    // Cycles through one, two and three dots, changing every 250 ms.
                    return ("●  transcribing" + new string('.', 1 + (int)(_since.Elapsed.TotalMilliseconds / 250d) % 3), "", Green, -1);
                case State.Talking:
                    return ("●  talking", "", Green, -1);
                case State.Result:
                    return (_text ?? "", "", _text != null && _text.StartsWith("⚠") ? Amber : Green, -1);
                default:
                    return ("", "", Green, -1);
            }
        }

        // Index in the text where it goes past the chat's length limit, or -1.
        private static int OverLimit(string said)
        {
            // Leading and trailing whitespace doesn't count against the limit. With two leading
            // spaces, MaxLength 100 and 120 trimmed characters, the result is 2 + 100 = 102, the
            // first index in said that won't fit.
            if (string.IsNullOrEmpty(said)) return -1;
            string trimmed = said.TrimStart();
            if (trimmed.TrimEnd().Length <= ChatBridge.MaxLength) return -1;
            return said.Length - trimmed.Length + ChatBridge.MaxLength;
        }

        private static void DrawStatusInField(Rect f, int fs)
        {
            // Picks a field look, text, overflow index, chip and meter level from the state and
            // mode, then hands them to BrowserUi in one call. Idle, or a Result with empty text,
            // draws nothing.
            if (string.IsNullOrEmpty(StatusParts().Line)) return;
            BrowserUi.FieldLook look;
            string text = null;
            // The chip defaults to the language tag or translation arrow. Modes that show a meter
            // or a warning clear it.
            string chip = FieldChip;
            int over = -1;
            float meter = -1f;
            switch (_state)
            {
                case State.Listening:
                    if (NoAudio)
                    {
                        look = BrowserUi.FieldLook.NoAudio;
                        text = string.IsNullOrWhiteSpace(_device) ? "(default)" : _device;
                        chip = "";
                    }
                    else if (_mode == 1)
                    {
                        look = BrowserUi.FieldLook.Talking;
                        meter = ToNorm(_level);
                        chip = "";
                    }
                    else if (!string.IsNullOrEmpty(_text))
                    {
                        look = BrowserUi.FieldLook.Live;
                        text = _text.Replace("\n", " ");
                        over = OverLimit(text);
                        if (_mode == 2) meter = ToNorm(_level);
                    }
                    else if (_mode == 2)
                    {
                        look = BrowserUi.FieldLook.Talking;
                        meter = ToNorm(_level);
                    }
                    else
                    {
                        look = BrowserUi.FieldLook.Listening;
                    }
                    break;
                case State.Transcribing:
                    // A chip containing the arrow means translation is on, so the pending state is
                    // shown as translating.
                    look = chip.Contains("→") ? BrowserUi.FieldLook.Translating : BrowserUi.FieldLook.Transcribing;
                    break;
                case State.Talking:
                    look = BrowserUi.FieldLook.Talking;
                    meter = ToNorm(_level);
                    chip = "";
                    break;
                case State.Result:
                    text = _text ?? "";
                    chip = "";
                    if (text.StartsWith("⚠"))
                    {
                        look = BrowserUi.FieldLook.Warning;
                        // The marker and its space are stripped because the Warning look already
                        // shows the warning styling.
                        text = text.TrimStart('⚠', ' ');
                    }
                    else
                    {
                        look = BrowserUi.FieldLook.Sent;
                    }
                    break;
                default:
                    return;
            }
            // Fades with both the status alpha from Tick and the menu fade.
            BrowserUi.DrawStatusField(BrowserUi.FieldBar(f, fs), fs, look, text, over, chip, meter, _alpha * _fade);
        }

        /// <summary>
        /// With translation on and a non-English current language, this shows for example "DE →
        /// EN". An empty or "EN" language falls back to the plain language tag.
        /// </summary>
        private static string FieldChip
        {
            get
            {
                string lang = (Languages.Current ?? "").ToUpperInvariant();
                if (Prefs.TranslateToEnglish.Value && lang.Length > 0 && lang != "EN") return lang + " → EN";
                return Languages.Tag;
            }
        }

        /// <summary>
        /// Empty outside Listening, during silence and in talk-only mode; otherwise the language
        /// tag.
        /// </summary>
        private static string FieldTag
        {
            get
            {
                if (_state != State.Listening || NoAudio || _mode == 1) return "";
                return Languages.Tag;
            }
        }

        /// <summary>
        /// A bold, non-wrapping style per size. It is kept apart from _bold so badge numbers can be
        /// measured without going through BoldText.
        /// </summary>
        private static GUIStyle BadgeNumStyle(int size)
        {
            if (!_badgeNum.TryGetValue(size, out GUIStyle style))
            {
                style = new GUIStyle { fontSize = size, wordWrap = false, richText = false, alignment = TextAnchor.UpperLeft,
                                       fontStyle = FontStyle.Bold };
                style.normal.textColor = Color.white;
                _badgeNum[size] = style;
            }
            return style;
        }

        /// <summary>
        /// Measured with the badge number style so sizing and drawing use identical metrics.
        /// </summary>
        private static float BadgeNumWidth(string text, int size) =>
            BadgeNumStyle(size).CalcSize(new GUIContent(text)).x;

        /// <summary>
        /// Centres text both ways in r, using a middle-centre copy of the plain style for that
        /// size.
        /// </summary>
        private static void CenteredText(Rect r, string text, int size, Color c, float a)
        {
            if (!_sizedCentre.TryGetValue(size, out GUIStyle style))
            {
                style = new GUIStyle(Sized(size)) { alignment = TextAnchor.MiddleCenter };
                _sizedCentre[size] = style;
            }
            Color old = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, a * _fade);
            GUI.Label(r, new GUIContent(text), style);
            GUI.color = old;
        }

        /// <summary>
        /// Vertically centred in the field's height starting at x. Returns the width so callers can
        /// place the next piece.
        /// </summary>
        private static float FieldText(float x, Rect f, string text, int size, Color c, float a)
        {
            if (!_sizedMid.TryGetValue(size, out GUIStyle style))
            {
                style = new GUIStyle(Sized(size)) { alignment = TextAnchor.MiddleLeft };
                _sizedMid[size] = style;
            }
            var content = new GUIContent(text);
            float w = style.CalcSize(content).x;
            Color old = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, a * _fade);
            GUI.Label(new Rect(x, f.y, w + 4f, f.height), content, style);
            GUI.color = old;
            return w;
        }

        /// <summary>
        /// Draws BuildLine in green over a 1.5 px offset shadow, capped at 4.2 font sizes of
        /// height. Its opacity follows only _alpha, not _fade.
        /// </summary>
        private static float DrawStatusBlock(float x, float y, float width, int fs)
        {
            var content = new GUIContent(BuildLine());
            float h = Math.Min(_style.CalcHeight(content, width), fs * 4.2f);
            Color old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.85f * _alpha);
            GUI.Label(new Rect(x + 1.5f, y + 1.5f, width, h), content, _shadow);
            GUI.color = new Color(Green.r, Green.g, Green.b, _alpha);
            GUI.Label(new Rect(x, y, width, h), content, _style);
            GUI.color = old;
            return h;
        }

        /// <summary>
        /// Base plain, non-wrapping, top-left style per size. The middle and centre variants are
        /// copied from it.
        /// </summary>
        private static GUIStyle Sized(int size)
        {
            if (!_sized.TryGetValue(size, out GUIStyle style))
            {
                style = new GUIStyle { fontSize = size, wordWrap = false, richText = false, alignment = TextAnchor.UpperLeft };
                style.normal.textColor = Color.white;
                _sized[size] = style;
            }
            return style;
        }

        private static float TextWidth(string text, int size) => Sized(size).CalcSize(new GUIContent(text)).x;

        // Slanted tab that carries the brand name above the chat box.
        private static Texture2D TabTexture(int w, int h)
        {
            long key = ((long)w << 20) ^ h;
            if (_tabTex.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            float slant = Mathf.Clamp01(h * 0.85f / w);
            float[][] poly = { new[] { slant, 0f }, new[] { 1f, 0f }, new[] { 1f, 1f }, new[] { 0f, 1f } };
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                    pixels[y * w + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Coverage(poly, x, y, w, h) * 255f));
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            _tabTex[key] = tex;
            return tex;
        }

        /// <summary>
        /// The tab's right edge lines up with the chat box's right edge, and it sits directly above
        /// the box. The text is inset past the slant so it doesn't overlap the cut corner.
        /// </summary>
        private static void DrawBrand(float right, float topEdge, int fs)
        {
            int size = Math.Max(8, fs - 4);
            float lineH = Sized(size).lineHeight;
            float tabH = lineH + size * 0.55f;
            float slant = tabH * 0.85f;
            float padX = size * 0.75f;
            float textX = slant * 0.89f + padX * 0.72f;
            float tabW = textX + TextWidth(BrandName, size) + padX;
            int wPx = Math.Max(8, Mathf.RoundToInt(tabW));
            int hPx = Math.Max(6, Mathf.RoundToInt(tabH));
            float tabLeft = Mathf.Round(right - wPx);
            float tabTop = Mathf.Round(topEdge - hPx);
            Color old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.92f * _fade);
            GUI.DrawTexture(new Rect(tabLeft, tabTop, wPx, hPx), TabTexture(wPx, hPx));
            GUI.color = old;
            PanelText(tabLeft + textX, tabTop + (hPx - lineH) * 0.5f, BrandName, size, Green, 1f);
        }

        /// <summary>
        /// Draws unwrapped text at its measured size plus 4 px of width and returns the text width.
        /// </summary>
        private static float PanelText(float x, float y, string text, int size, Color c, float a)
        {
            GUIStyle style = Sized(size);
            var content = new GUIContent(text);
            Vector2 sz = style.CalcSize(content);
            Color old = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, a * _fade);
            GUI.Label(new Rect(x, y, sz.x + 4f, sz.y), content, style);
            GUI.color = old;
            return sz.x;
        }

        /// <summary>
        /// Draws L-shaped corner marks: each corner gets one horizontal and one vertical bar of
        /// length arm and thickness th, eight bars in all.
        /// </summary>
        private static void Brackets(float x, float y, float w, float h, float arm, float th, float a = 1f)
        {
            Box(new Rect(x, y, arm, th), Green, a);
            Box(new Rect(x, y, th, arm), Green, a);
            Box(new Rect(x + w - arm, y, arm, th), Green, a);
            Box(new Rect(x + w - th, y, th, arm), Green, a);
            Box(new Rect(x, y + h - th, arm, th), Green, a);
            Box(new Rect(x, y + h - arm, th, arm), Green, a);
            Box(new Rect(x + w - arm, y + h - th, arm, th), Green, a);
            Box(new Rect(x + w - th, y + h - arm, th, arm), Green, a);
        }

        // Segmented level meter with a peak marker.
        private static void PanelBar(float x, float y, float w, float h, float level, float peak, float a)
        {
            float gap = Math.Max(1.5f, h * 0.3f);
            float seg = (w - gap * (PanelSegments - 1)) / PanelSegments;
            float lit = ToNorm(level);
            int peakSeg = Mathf.Clamp(Mathf.RoundToInt(ToNorm(peak) * PanelSegments) - 1, -1, PanelSegments - 1);
            for (int i = 0; i < PanelSegments; i++)
            {
                float t = (i + 0.5f) / PanelSegments;
                bool on = t <= lit || i == peakSeg && peak > 0.002f;
                Box(new Rect(x + i * (seg + gap), y, seg, h), on ? ZoneColor(t) : Green, on ? a : 0.15f * a);
            }
        }

        // Measures the COMMS panel, and draws it when draw is set.
        private static Vector2 DrawComms(float x, float y, int fs, VoiceHud.Speaker[] crew, bool draw)
        {
            int remotes = VoicePeers.RemoteCount;
            bool talking = _state == State.Listening || _state == State.Talking;
            int small = Math.Max(8, (int)(fs * 0.7f));
            int nameFs = Math.Max(9, (int)(fs * 0.85f));
            float pad = fs * CommsPad;
            float padY = fs * 0.55f;
            float rowH = fs * 1.35f;
            float headH = small * 1.7f;
            float width = fs * 17f;
            float height = padY * 2f + headH + rowH * (1 + crew.Length);
            float boxX = x - pad;
            float tagW = TextWidth("TX", small) + fs * 0.6f;
            string me = VoiceNames.MyDisplayName(VoicePeers.LocalKey);
            float nameW = TextWidth(me, nameFs);
            foreach (VoiceHud.Speaker s in crew)
                nameW = Math.Max(nameW, TextWidth(s.Name, nameFs));
            float nameMax = fs * 8f;
            nameW = Math.Min(nameW, nameMax) + fs * 0.6f;
            float barX = x + tagW + nameW;
            float icon = Mathf.Round(small * 1.15f);
            float iconGap = Mathf.Round(fs * 0.3f);
            float textGap = Mathf.Round(fs * 0.25f);
            foreach (VoiceHud.Speaker s in crew)
            {
                if (s.State == VoiceHud.Link.Live)
                    width = Math.Max(width, barX - boxX + fs * 3f + MarksWidth(s, icon, iconGap, textGap, small) + pad);
            }
            if (!draw) return new Vector2(width, height);

            float arm = Math.Max(6f, fs * 0.7f);
            float th = Math.Max(2f, fs * 0.1f);
            Box(new Rect(boxX, y, width, height), Color.black, Backdrop);
            Brackets(boxX, y, width, height, arm, th, 1f);

            float rowY = y + padY;
            PanelText(x, rowY, "COMMS", small, Green, 1f);
            // The local player always counts as running the mod, so both totals include +1 and the
            // modded count can't exceed the remote count.
            int modded = Math.Min(VoiceNames.ModdedCount, remotes) + 1;
            string active = "V2T | " + modded + "/" + (remotes + 1) + " ACTIVE";
            PanelText(boxX + width - pad - TextWidth(active, small), rowY, active, small, Green, 1f);
            rowY += headH;

            float barW = Math.Max(fs * 3f, boxX + width - pad - barX);
            float barH = Math.Max(4f, fs * 0.45f);
            float txAlpha = talking ? 1f : 0.35f;
            float tagY = rowY + (rowH - small * 1.3f) / 2f;
            float nameY = rowY + (rowH - nameFs * 1.3f) / 2f;
            PanelText(x, tagY, "TX", small, Green, txAlpha);
            PanelText(x + tagW, nameY, Fit(me, nameMax, nameFs), nameFs, Green, txAlpha);
            PanelBar(barX, rowY + (rowH - barH) / 2f, barW, barH, talking ? _level : 0f, talking ? _peak : 0f, txAlpha);
            rowY += rowH;

            foreach (VoiceHud.Speaker s in crew)
            {
                tagY = rowY + (rowH - small * 1.3f) / 2f;
                nameY = rowY + (rowH - nameFs * 1.3f) / 2f;
                if (s.State == VoiceHud.Link.Connecting)
                {
                    PanelText(x + tagW, nameY, Fit(s.Name, nameMax, nameFs), nameFs, Green, 0.6f);
                    float dotW = Math.Max(TextWidth("●", small), TextWidth("○", small));
                    // The lit dot steps 0, 1, 2, 1 about 3.3 times per second, so it bounces back
                    // and forth.
                    int lit = PingPong[(int)(Time.unscaledTime * 3.3f) % PingPong.Length];
                    for (int k = 0; k < 3; k++)
                        PanelText(barX + k * dotW, tagY, k == lit ? "●" : "○", small, Green, k == lit ? 0.9f : 0.5f);
                }
                else if (s.State == VoiceHud.Link.Failed)
                {
                    DrawCross(x, rowY + rowH / 2f, small, s.Fade);
                    PanelText(x + tagW, nameY, Fit(s.Name, nameMax, nameFs), nameFs, Green, 0.6f * s.Fade);
                }
                else
                {
                    // A speaker's opacity maps onto 0.35–1 so a quiet row is dimmed but still
                    // readable.
                    float alpha = 0.35f + 0.65f * Mathf.Clamp01(s.Alpha);
                    PanelText(x, tagY, "RX", small, Green, alpha);
                    PanelText(x + tagW, nameY, Fit(s.Name, nameMax, nameFs), nameFs, Green, alpha);
                    bool youMuted = YouMuted(s);
                    float right = boxX + width - pad;
                    float iconY = Mathf.Round(rowY + (rowH - icon) / 2f);
                    // Marks are laid out right to left: "PLAYER MUTED" with its icon, then
                    // mic-off, then muted. The meter gets what remains, but never less than 2 fs.
                    if (youMuted)
                    {
                        float mutedW = TextWidth(PlayerMutedText, small);
                        PanelText(right - mutedW, tagY, PlayerMutedText, small, Red, 0.9f);
                        right -= mutedW + textGap + icon;
                        BrowserUi.StatusIcon(new Rect(Mathf.Round(right), iconY, icon, icon), 1, Red, 0.9f * _fade);
                        right -= iconGap;
                    }
                    if (s.MicOff)
                    {
                        right -= icon;
                        BrowserUi.StatusIcon(new Rect(Mathf.Round(right), iconY, icon, icon), 2, Red, 0.9f * _fade);
                        right -= iconGap;
                    }
                    if (s.Muted)
                    {
                        right -= icon;
                        BrowserUi.StatusIcon(new Rect(Mathf.Round(right), iconY, icon, icon), 0, Red, 0.9f * _fade);
                        right -= iconGap;
                    }
                    PanelBar(barX, rowY + (rowH - barH) / 2f, Math.Max(fs * 2f, right - barX), barH, s.Level, s.Peak,
                        youMuted ? alpha * 0.35f : alpha);
                }
                rowY += rowH;
            }
            return new Vector2(width, height);
        }

        // Shortens text with an ellipsis until it fits maxW.
        private static string Fit(string text, float maxW, int size)
        {
            // Binary search for the longest prefix that fits with an ellipsis. lo starts at 1, so
            // at least one character plus "…" is returned even if that is still wider than maxW.
            if (string.IsNullOrEmpty(text) || TextWidth(text, size) <= maxW) return text;
            int lo = 1;
            int hi = text.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (TextWidth(text.Substring(0, mid).TrimEnd() + "…", size) <= maxW) lo = mid;
                else hi = mid - 1;
            }
            return text.Substring(0, lo).TrimEnd() + "…";
        }

        /// <summary>
        /// A speaker with no key is never treated as muted by the local player.
        /// </summary>
        private static bool YouMuted(VoiceHud.Speaker speaker) =>
            !string.IsNullOrEmpty(speaker.Key) && PlayerMutes.IsMuted(speaker.Key);

        /// <summary>
        /// Must add up the same widths DrawComms takes off for the marks; otherwise the measured
        /// panel and the drawn meters would disagree.
        /// </summary>
        private static float MarksWidth(VoiceHud.Speaker speaker, float icon, float iconGap, float textGap, int small)
        {
            return (YouMuted(speaker) ? TextWidth(PlayerMutedText, small) + textGap + icon + iconGap : 0f)
                + (speaker.MicOff ? icon + iconGap : 0f)
                + (speaker.Muted ? icon + iconGap : 0f);
        }

        private static void DrawCross(float x, float centerY, int size, float a)
        {
            // Draws a 5×5 grid of square pixels forming an X centred on centerY. At i == 2 the two
            // diagonals meet, so the second box is skipped there.
            float px = Math.Max(1f, Mathf.Round(size * 0.16f));
            float top = centerY - px * 2.5f;
            for (int i = 0; i < 5; i++)
            {
                Box(new Rect(x + i * px, top + i * px, px, px), Red, a);
                if (i != 2) Box(new Rect(x + (4 - i) * px, top + i * px, px, px), Red, a);
            }
        }

        // ---------- Mode switches ----------

        public static void FlashModeBar()
        {
            // Restarting the stopwatch shows the mode bar for ModeBarSeconds from now, even if it
            // was already showing.
            _modeShown.Restart();
        }

        public static void FlashNote(string text)
        {
            // A null text is stored as empty, which Draw treats as nothing to show.
            _note = text ?? "";
            _noteShown.Restart();
        }

        /// <summary>
        /// Stacks the visible bars upward so the last one ends at the baseline. The muted flag is
        /// hidden while the mode bar shows its own MUTE segment, and the voice-activated flag while
        /// the input bar shows.
        /// </summary>
        private static void DrawSwitches(int fs)
        {
            bool mode = Showing(_modeShown);
            bool input = Showing(_inputShown);
            bool muted = !TalkMode.ReceiveEnabled && !mode;
            bool vox = InputMode.IsVoiceActivated && !input;
            float barH = fs * 1.3f;
            float flagH = fs * 1.2f;
            float total = (mode ? barH : 0f) + (input ? barH : 0f) + (muted ? flagH : 0f) + (vox ? flagH : 0f);
            if (total <= 0f) return;
            EnsureStyles(fs);
            float cx = Screen.width / 2f;
            float y = Screen.height * SwitchesBottom - total;
            if (mode) y += DrawModeBar(cx, y, fs);
            if (input) y += DrawInputBar(cx, y, fs);
            if (muted) y += DrawFlag(cx, y, fs, "VOICE CHAT MUTED", Red, 0.92f);
            if (vox) DrawFlag(cx, y, fs, "VOICE ACTIVATED", Green, 0.8f);
        }

        private static void DrawHint(int fs, float bottom)
        {
            float a = VoiceHud.HintAlpha;
            // Nothing is drawn until the hint alpha from VoiceHud is above zero.
            if (a > 0f) BrowserUi.DrawStartupCard(bottom, a * _fade);
        }

        /// <summary>
        /// Reset after expiry makes later calls cheap false results until the next flash restarts
        /// the stopwatch.
        /// </summary>
        private static bool Showing(Stopwatch shown)
        {
            if (!shown.IsRunning) return false;
            if (shown.Elapsed.TotalSeconds <= ModeBarSeconds) return true;
            shown.Reset();
            return false;
        }

        private static float SegWidth(string text) => _style.CalcSize(new GUIContent(text)).x;

        private static float DrawModeBar(float cx, float y, int fs)
        {
            // Stays at 1 until the last 0.5 s, then falls linearly: 2.25 s after the flash it is
            // 0.5.
            _modeFade = Mathf.Clamp01((float)((ModeBarSeconds - _modeShown.Elapsed.TotalSeconds) / 0.5));
            float h = fs * 1.3f;
            // The total width of all five segments is measured first so the row is centred on cx.
            float segX = cx - (SegWidth("VOICE TO TEXT") + SegWidth("VOICE CHAT") + SegWidth("MUTE") + 2f * SegWidth("  |  ")) / 2f;
            segX += DrawSeg(segX, y, h, "VOICE TO TEXT", TalkMode.TextEnabled, Green);
            segX += DrawSeg(segX, y, h, "  |  ", true, Green);
            segX += DrawSeg(segX, y, h, "VOICE CHAT", TalkMode.VoiceEnabled, Green);
            segX += DrawSeg(segX, y, h, "  |  ", true, Green);
            DrawSeg(segX, y, h, "MUTE", !TalkMode.ReceiveEnabled, Red);
            return h;
        }

        public static void FlashInputBar()
        {
            _inputShown.Restart();
        }

        private static float DrawInputBar(float cx, float y, int fs)
        {
            // Shares _modeFade with the mode bar; each bar sets it just before drawing its own
            // segments.
            _modeFade = Mathf.Clamp01((float)((ModeBarSeconds - _inputShown.Elapsed.TotalSeconds) / 0.5));
            float h = fs * 1.3f;
            float segX = cx - (SegWidth("PUSH TO TALK") + SegWidth("VOICE ACTIVATED") + SegWidth("  |  ")) / 2f;
            segX += DrawSeg(segX, y, h, "PUSH TO TALK", !InputMode.IsVoiceActivated, Green);
            segX += DrawSeg(segX, y, h, "  |  ", true, Green);
            DrawSeg(segX, y, h, "VOICE ACTIVATED", InputMode.IsVoiceActivated, Green);
            return h;
        }

        /// <summary>
        /// Draws a centred, shadowed label one line high and returns that height so DrawSwitches
        /// can stack the next item.
        /// </summary>
        private static float DrawFlag(float cx, float y, int fs, string text, Color col, float a)
        {
            float h = fs * 1.2f;
            var content = new GUIContent(text);
            float x = cx - _style.CalcSize(content).x / 2f;
            Color old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.85f * a);
            GUI.Label(new Rect(x + 1.5f, y + 1.5f, Screen.width * 0.5f, h), content, _shadow);
            GUI.color = new Color(col.r, col.g, col.b, a);
            GUI.Label(new Rect(x, y, Screen.width * 0.5f, h), content, _style);
            GUI.color = old;
            return h;
        }

        /// <summary>
        /// Inactive segments drop to 30% and always use green; only active ones take the given
        /// colour. The return value is the measured width, for advancing x.
        /// </summary>
        private static float DrawSeg(float x, float y, float h, string text, bool on, Color col)
        {
            var content = new GUIContent(text);
            float a = (on ? 1f : 0.3f) * _modeFade;
            Color c = on ? col : Green;
            Color old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.85f * a);
            GUI.Label(new Rect(x + 1.5f, y + 1.5f, Screen.width * 0.5f, h), content, _shadow);
            GUI.color = new Color(c.r, c.g, c.b, a);
            GUI.Label(new Rect(x, y, Screen.width * 0.5f, h), content, _style);
            GUI.color = old;
            return _style.CalcSize(content).x;
        }

        // ---------- Language menu ----------

        private static void DrawMenu(float x, float y, int fs, float pad, float accent)
        {
            string[] rows = Languages.MenuRows();
            int selected = Mathf.Clamp(Languages.Index, 0, Math.Max(0, rows.Length - 1));
            int visible = Math.Min(rows.Length, 9);
            int first = Mathf.Clamp(selected - visible / 2, 0, Math.Max(0, rows.Length - visible));
            int end = Math.Min(rows.Length, first + visible);
            float rowH = fs * 1.42f;
            float w = Screen.width * 0.2f;
            bool scrolls = rows.Length > visible;
            float textX = x + accent + pad;
            Color old = GUI.color;
            float rowY = y;
            DrawRow(textX, rowY, w, rowH, "LANGUAGE   " + (selected + 1) + "/" + rows.Length, NeonDim, 0.75f);
            rowY += rowH;
            if (scrolls)
            {
                DrawRow(textX, rowY, w, rowH, first > 0 ? "   ▲" : "    ", NeonDim, 0.5f);
                rowY += rowH;
            }
            for (int i = first; i < end; i++)
            {
                bool on = i == selected;
                // The selected row gets a faint green bar spanning the text column and its
                // padding.
                if (on) Box(new Rect(x + accent, rowY, w + pad * 2f, rowH), Green, _alpha * 0.16f);
                DrawRow(textX, rowY, w, rowH, (on ? "▸ " : "   ") + rows[i], on ? Green : NeonDim, on ? 1f : 0.7f);
                rowY += rowH;
            }
            if (scrolls)
                DrawRow(textX, rowY, w, rowH, end < rows.Length ? "   ▼" : "    ", NeonDim, 0.5f);
            GUI.color = old;
        }

        /// <summary>
        /// GUI.color is left changed here; DrawMenu restores it once after all rows are drawn.
        /// </summary>
        private static void DrawRow(float x, float y, float w, float h, string text, Color c, float a)
        {
            var content = new GUIContent(text);
            GUI.color = new Color(0f, 0f, 0f, 0.85f * _alpha * a);
            GUI.Label(new Rect(x + 1.5f, y + 1.5f, w, h), content, _shadow);
            GUI.color = new Color(c.r, c.g, c.b, _alpha * a * _fade);
            GUI.Label(new Rect(x, y, w, h), content, _style);
        }

        /// <summary>
        /// Builds the multi-line status text. In Listening it reads "dot  MODE   n.ns   [tag]" with
        /// the live transcript on the next line; other states use the same short words as the field
        /// chip.
        /// </summary>
        private static string BuildLine()
        {
            switch (_state)
            {
                case State.Listening:
                {
                    string dot = 0.55f + 0.45f * Mathf.Sin((float)_since.Elapsed.TotalSeconds * 5f) > 0.6f ? "●" : "○";
                    if (NoAudio) return dot + "  " + NoAudioLines;
                    string what = _mode == 1 ? "TALKING" : _mode == 2 ? "TALKING + TRANSCRIBING" : "LISTENING";
                    string tag = _mode == 1 ? "" : Languages.Tag;
                    string line = dot + "  " + what + "   " + _held.Elapsed.TotalSeconds.ToString("0.0") + "s"
                        + (tag.Length > 0 ? "   [" + tag + "]" : "");
                    if (!string.IsNullOrEmpty(_text)) return line + "\n" + _text;
                    return line;
                }
                case State.Transcribing:
                {
                    int dots = 1 + (int)(_since.Elapsed.TotalMilliseconds / 250d) % 3;
                    return "●  transcribing" + new string('.', dots);
                }
                case State.Talking:
                    return "●  talking";
                case State.Result:
                    return _text ?? "";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Converts a meter position back to dB. t = 0.9 gives -5.4 dB (red), t = 0.75 gives -13.5
        /// dB (amber) and t = 0.5 gives -27 dB (green). Red starts near t = 0.889 and amber near t
        /// = 0.722.
        /// </summary>
        private static Color ZoneColor(float t)
        {
            float db = FloorDb * (1f - t);
            if (db >= RedDb) return Red;
            if (db >= AmberDb) return Amber;
            return Green;
        }

        /// <summary>
        /// Maps linear amplitude onto the -54 dB..0 dB range as 0..1. Amplitude 0.1 is -20 dB,
        /// which gives (−20 + 54)/54 ≈ 0.63. Anything at or below 0.0002 (about -74 dB) is treated
        /// as 0 without taking a log.
        /// </summary>
        private static float ToNorm(float lin)
        {
            if (lin <= 0.0002f) return 0f;
            return Mathf.Clamp01((20f * Mathf.Log10(lin) - FloorDb) / -FloorDb);
        }

        /// <summary>
        /// Badge outlines in 0..1 coordinates with y measured from the top, because Coverage flips
        /// texture rows. The shield has a flat top, straight sides and a point at the bottom
        /// centre.
        /// </summary>
        private static readonly float[][] ShieldPoly =
        {
            new[] { 0.04f, 0.05f }, new[] { 0.96f, 0.05f }, new[] { 0.96f, 0.58f }, new[] { 0.5f, 0.98f }, new[] { 0.04f, 0.58f },
        };
        /// <summary>
        /// Flat top and bottom with the left and right points at mid-height.
        /// </summary>
        private static readonly float[][] HexPoly =
        {
            new[] { 0.22f, 0.04f }, new[] { 0.78f, 0.04f }, new[] { 0.99f, 0.5f }, new[] { 0.78f, 0.96f }, new[] { 0.22f, 0.96f }, new[] { 0.01f, 0.5f },
        };
        /// <summary>
        /// A rectangle with a V notch cut up into the bottom edge, reaching 72% of the height.
        /// </summary>
        private static readonly float[][] BannerPoly =
        {
            new[] { 0.07f, 0.03f }, new[] { 0.93f, 0.03f }, new[] { 0.93f, 0.97f }, new[] { 0.5f, 0.72f }, new[] { 0.07f, 0.97f },
        };
        private static readonly Dictionary<long, Texture2D> _badgeTex = new Dictionary<long, Texture2D>();
        private static readonly Dictionary<int, Texture2D> _spinnerTex = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Captures six hex digits and the text of each colour tag. An optional two-digit alpha is
        /// matched but not kept. The lazy match stops at the first closing tag, and Singleline lets
        /// a run span newlines.
        /// </summary>
        private static readonly Regex ColourRun = new Regex("<color=#([0-9A-Fa-f]{6})(?:[0-9A-Fa-f]{2})?>(.*?)</color>",
            RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Matches a run that is only a bracketed tier word, with surrounding spaces allowed. Group
        /// 1 is the word, which is then upper-cased.
        /// </summary>
        private static readonly Regex TierRun = new Regex("^\\s*\\[(Standard|Refined|Advanced|Superior)\\]\\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Parse caches keyed by line content. A null value records a line that does not form a
        /// card or mini row, so it isn't parsed again.
        /// </summary>
        private static readonly Dictionary<string, CardParts?> _cards = new Dictionary<string, CardParts?>();
        private static readonly Dictionary<string, MiniParts?> _minis = new Dictionary<string, MiniParts?>();
        private static readonly Color MiniWhite = new Color(0.93f, 0.95f, 0.97f);
        /// <summary>
        /// Matches a number, which may contain commas or dots, followed by "materia", for example
        /// "1,200 materia".
        /// </summary>
        private static readonly Regex MateriaAmount = new Regex("\\d[\\d,.]*\\s*materia", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex AmmoWord = new Regex("\\b(ammo|ammunition)\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Color CardCaption = new Color(0.62f, 0.66f, 0.71f);
        private static readonly Color Stamp = new Color(0.78f, 0.81f, 0.85f);
        private static readonly Dictionary<int, GUIStyle> _bold = new Dictionary<int, GUIStyle>();
        private static readonly Dictionary<int, GUIStyle> _sizedRight = new Dictionary<int, GUIStyle>();
        private static readonly Dictionary<int, GUIStyle> _sizedCentre = new Dictionary<int, GUIStyle>();
        private static readonly Dictionary<int, GUIStyle> _badgeNum = new Dictionary<int, GUIStyle>();
        private static readonly Dictionary<int, GUIStyle> _sizedMid = new Dictionary<int, GUIStyle>();
        private static readonly Dictionary<int, GUIStyle> _sized = new Dictionary<int, GUIStyle>();
        private static readonly Dictionary<long, Texture2D> _tabTex = new Dictionary<long, Texture2D>();
        /// <summary>
        /// Index sequence for the three connecting dots, so the lit dot goes left to right and
        /// back.
        /// </summary>
        private static readonly int[] PingPong = { 0, 1, 2, 1 };
        private static readonly Stopwatch _modeShown = new Stopwatch();
        private static readonly Stopwatch _noteShown = new Stopwatch();
        private static string _note = "";
        private static readonly Stopwatch _inputShown = new Stopwatch();
        /// <summary>
        /// Opacity for the mode and input bar segments, set by whichever bar is drawn just before
        /// DrawSeg runs.
        /// </summary>
        private static float _modeFade = 1f;

        /// <summary>
        /// The numeric values must follow PlayerLevels.Tier, because ShapeFor casts the tier
        /// straight to this enum. Square is also used for unknown levels.
        /// </summary>
        private enum BadgeShape
        {
            Square = 0,
            Shield = 1,
            Hexagon = 2,
            Banner = 3,
        }

        /// <summary>
        /// Loot selects the layout: loot cards use Who, Verb, Item, Tail, Tier and ItemColour;
        /// status cards use Who, Verb, Word and Urgent. Accent and Art are used by both.
        /// </summary>
        private struct CardParts
        {
            public string Who;
            public string Verb;
            public string Item;
            public string Tail;
            public string Tier;
            public string Word;
            public Color WhoColour;
            public Color ItemColour;
            public Color Accent;
            public ChatIcons.Glyph Art;
            public bool Loot;
            public bool Urgent;
        }

        /// <summary>
        /// None means the line is not routine. Joined and Left come only from JoinKind; the rest
        /// come from RoutineKind.
        /// </summary>
        private enum MiniKind
        {
            None,
            Materia,
            Ammo,
            Sent,
            Recalled,
            Installed,
            Uninstalled,
            Shield,
            Dropped,
            Destroyed,
            Joined,
            Left,
        }

        /// <summary>
        /// Segs is drawn left to right on one line after the Art icon, tinted with Accent.
        /// </summary>
        private struct MiniParts
        {
            public MiniKind Kind;
            public List<MiniSeg> Segs;
            public Color Accent;
            public ChatIcons.Glyph Art;
        }

        /// <summary>
        /// Tag draws an outlined chip. Bold draws bold text, and if Crew is set its colour is
        /// looked up with CrewColour at draw time instead of Colour. Otherwise the text is plain.
        /// </summary>
        private struct MiniSeg
        {
            public string Text;
            public Color Colour;
            public bool Bold;
            public bool Tag;
            public string Crew;
        }
    }
}
