using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace V2T
{
    /*
     * The in-game voice HUD, drawn with IMGUI only:
     *
     *   - one row per speaker with a live level bar and a peak-hold marker
     *   - a single toast line for short notices
     *   - an update hint that fades out once dismissed
     */
    internal static class VoiceHud
    {
        private static readonly Color Green = new Color(0.25f, 1f, 0.4f);

        private static GUIStyle _style, _shadow;
        private static int _styleSize = -1;

        // One row per speaker key. Two timescales per row:
        //   level   the live bar: takes the loudest peak fed since the last tick, then decays
        //   peak    the peak-hold marker: snaps up at a new maximum, holds briefly, then floats down to the level
        //
        // Alpha has two rates: ~70 ms in while someone speaks, ~250 ms out when they stop, so rows rise
        // promptly and fade out without popping.
        private sealed class Row
        {
            public float Level, Peak, PeakAge, Alpha;
            public DateTime LastHeard; // a row stays visible for one second after the last feed
        }
        /// <summary>
        /// Rows is only touched under this lock; Feed, Tick and Roster all take it.
        /// </summary>
        private static readonly object Lock = new object();
        private static readonly Dictionary<string, Row> Rows = new Dictionary<string, Row>();

        internal readonly struct Speaker
        {
            public readonly string Name;
            public readonly float Level;
            public readonly float Peak;
            public readonly float Alpha;
            public readonly Link State;
            public readonly bool Muted;
            public readonly float Fade;
            public readonly string Key;
            public readonly bool MicOff;

            public Speaker(string name, float level, float peak, float alpha, Link state = Link.Live, bool muted = false,
                           float fade = 1f, string key = null, bool micOff = false)
            {
                Name = name;
                Level = level;
                Peak = peak;
                Alpha = alpha;
                State = state;
                Muted = muted;
                Fade = fade;
                Key = key;
                MicOff = micOff;
            }
        }

        internal enum Link
        {
            Live = 0,
            Connecting = 1,
            Failed = 2,
        }

        // `peak` is the RAW mic peak: the bars should move with the voice.
        public static void Feed(string speaker, float rawPeak)
        {
            lock (Lock)
            {
                if (!Rows.TryGetValue(speaker, out var r)) { r = new Row(); Rows[speaker] = r; }
                // Only raises, so between ticks the loudest fed peak is the one shown.
                if (rawPeak > r.Level) r.Level = rawPeak;   // per-speaker max-hold until the next tick
                r.LastHeard = DateTime.UtcNow;
            }
        }

        public static void Tick()
        {
            // A long hitch counts as at most 0.1 s and a zero-length frame as 0.5 ms, so one frame
            // cannot empty the bars or freeze them.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.0005f, 0.1f);
            lock (Lock)
            {
                var gone = new List<string>();
                foreach (var kv in Rows)
                {
                    bool visible = (DateTime.UtcNow - kv.Value.LastHeard).TotalSeconds < 1.0;
                    Step(kv.Value, dt, visible);
                    // A row is removed only once it is unheard and faded below 0.01 alpha, so it
                    // never vanishes mid-fade.
                    if (!visible && kv.Value.Alpha < 0.01f) gone.Add(kv.Key);
                }
                foreach (var k in gone) Rows.Remove(k);
            }
        }

        private static void Step(Row r, float dt, bool visible)
        {
            // Frame-rate independent decay with a 0.4 s time constant: after 0.4 s the level is at
            // about 37%. At dt 0.016, lk is about 0.039.
            float lk = 1f - Mathf.Exp(-dt / 0.4f);
            r.Level = Mathf.Lerp(r.Level, 0f, lk);
            // The marker follows the level up. Once the level has been below it for 0.9 s, it
            // glides down with a 0.6 s time constant.
            if (r.Level >= r.Peak) { r.Peak = r.Level; r.PeakAge = 0f; }
            else
            {
                r.PeakAge += dt;
                if (r.PeakAge > 0.9f) r.Peak = Mathf.Lerp(r.Peak, r.Level, 1f - Mathf.Exp(-dt / 0.6f));
            }
            // Fade-in uses 0.07 s and fade-out 0.25 s: after 0.07 s of speech alpha is at about
            // 63%.
            float ak = 1f - Mathf.Exp(-dt / (visible ? 0.07f : 0.25f));
            r.Alpha = Mathf.Lerp(r.Alpha, visible ? 1f : 0f, ak);
        }

        // Known, announced speakers sorted by name, followed by peers that are still connecting or failed.
        internal static Speaker[] Roster(int max)
        {
            var keys = VoiceNames.AnnouncedKeys();
            // Announced keys that VoicePeers does not know are left out.
            keys.RemoveWhere(k => !VoicePeers.IsKnown(k));

            var snap = new List<(string Key, float Level, float Peak, float Alpha)>();
            lock (Lock)
            {
                foreach (var key in keys)
                {
                    // A speaker with no row, never fed or already removed, shows zero level, peak
                    // and alpha.
                    Rows.TryGetValue(key, out var r);
                    snap.Add((key, r != null ? r.Level : 0f, r != null ? r.Peak : 0f, r != null ? r.Alpha : 0f));
                }
            }

            var list = new List<Speaker>();
            foreach (var s in snap)
                list.Add(new Speaker(VoiceNames.NameFor(s.Key), s.Level, s.Peak, s.Alpha, Link.Live,
                                     VoiceNames.IsMuted(s.Key), 1f, s.Key, VoiceNames.IsMicOff(s.Key)));
            // Only live speakers are sorted; pending peers follow in the order PendingRows gives.
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            foreach (LinkBoard.Row p in VoicePeers.PendingRows())
                list.Add(new Speaker(VoiceNames.NameFor(p.Key), 0f, 0f, 0f,
                                     p.Kind == LinkBoard.Kind.Failed ? Link.Failed : Link.Connecting,
                                     false, p.Alpha, p.Key, false));

            // Pending peers come last, so they are the first cut when over max.
            if (list.Count > max) list.RemoveRange(max, list.Count - max);
            return list.ToArray();
        }

        // ------------------------------------------------------------------
        // Toast — one line of text that fades out over its last 0.6 s.

        private static string _toast;
        private static float _toastUntil;

        private static void EnsureStyles(int fontSize)
        {
            if (_style != null && _styleSize == fontSize) return;
            _styleSize = fontSize;
            _style = new GUIStyle { fontSize = fontSize, wordWrap = false, richText = false, alignment = TextAnchor.UpperLeft };
            _style.normal.textColor = Color.white;
            _shadow = new GUIStyle(_style);
            // The shadow's black comes from GUI.color at draw time, which tints this white text.
            _shadow.normal.textColor = Color.white;
        }

        public static void Toast(string msg) { Toast(msg, 5f); }

        public static void Toast(string msg, float seconds)
        {
            _toast = msg;
            _toastUntil = Time.unscaledTime + seconds;
        }

        public static void DrawToast(float xPct, float yPct, int fontSize)
        {
            if (_toast == null) return;
            // An expired toast is cleared on the next draw, not when it expires.
            if (Time.unscaledTime > _toastUntil) { _toast = null; return; }
            EnsureStyles(fontSize);

            float x = Screen.width * (xPct / 100f);
            // The toast sits about 2.4 lines above the given point; at fontSize 20 that is 48 px
            // up.
            float y = Screen.height * (yPct / 100f) - fontSize * 2.4f;
            // Full strength until the last 0.6 s; with 0.3 s left, fade is 0.5.
            float fade = Mathf.Clamp01((_toastUntil - Time.unscaledTime) / 0.6f);
            var content = new GUIContent(_toast);

            Color old = GUI.color;
            // The shadow is drawn first, 1.5 px down and right, so the text lies on top.
            GUI.color = new Color(0f, 0f, 0f, 0.85f * fade);
            GUI.Label(new Rect(x + 1.5f, y + 1.5f, Screen.width * 0.9f, fontSize * 1.6f), content, _shadow);
            GUI.color = new Color(Green.r, Green.g, Green.b, fade);
            GUI.Label(new Rect(x, y, Screen.width * 0.9f, fontSize * 1.6f), content, _style);
            GUI.color = old;
        }

        // ------------------------------------------------------------------
        // Update hint: shown until dismissed, then fades out.

        private static bool _hintUp;
        private static bool _hintDone;
        private static float _hintGoneAt;

        internal static string HintVersion { get; private set; }

        internal static string HintAuthor { get; private set; }

        public static void ShowHint(string version, string author)
        {
            // Once dismissed, the hint cannot be shown again in this run.
            if (_hintDone) return;                              // already acknowledged
            HintVersion = version;
            HintAuthor = author;
            _hintUp = true;
        }

        internal static bool HintPending => _hintUp && !_hintDone;

        public static void DismissHint()
        {
            // Frame calls this every frame while Esc is open; the first call's time is kept, so
            // the fade is not restarted.
            if (_hintDone) return;
            _hintDone = true;
            _hintGoneAt = Time.unscaledTime;
        }

        // 1 while shown, then fading over 0.2 s. After the fade it stays hidden.
        internal static float HintAlpha
        {
            get
            {
                if (!_hintUp) return 0f;
                if (!_hintDone) return 1f;
                // 0.1 s after dismissal, alpha is 0.5.
                float left = 1f - (Time.unscaledTime - _hintGoneAt) / 0.2f;
                if (left > 0f) return left;
                // The getter clears _hintUp after the fade, so HintPending stays false from then
                // on.
                _hintUp = false;
                return 0f;
            }
        }
    }
}
