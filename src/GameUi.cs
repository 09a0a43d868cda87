using UnityEngine;
using Il2CppUniRx;
using InputMgr = Il2CppKeepsake.HyperSpace.NewInputSystem.InputManager;
using MelonLoader;

namespace V2T
{
    /// <summary>
    /// Is the game currently showing a menu that the HUD should stay out of.
    /// Reads the game's own input state rather than being told by a hook.
    ///
    /// Polled rather than subscribed, so no callback can leak.
    /// </summary>
    internal static class GameUi
    {
        const float PollSeconds = 0.1f;

        static bool _menuOpen;
        static float _nextAt;
        static bool _warned;

        public static bool MenuOpen => _menuOpen && Prefs.HideWithGameMenus.Value;

        public static void Tick()
        {
            // Unscaled time keeps polling while the game is paused with a time scale of zero.
            if (Time.unscaledTime < _nextAt) return;
            _nextAt = Time.unscaledTime + PollSeconds;

            try
            {
                var rp = InputMgr.CurrentState;
                if (rp == null) { _menuOpen = false; return; }

                var s = rp.Value;
                bool menu =
                    s == InputMgr.InputState.MENU_ONLY ||
                    s == InputMgr.InputState.SIMULATED_CAMERA_ONLY ||
                    s == InputMgr.InputState.LOADING ||
                    s == InputMgr.InputState.CUTSCENE;

                // Logs only when the state flips, not on every poll.
                if (menu != _menuOpen && Prefs.Verbose.Value)
                    MelonLogger.Msg($"[hud] input state {s} - overlay {(menu ? "hidden" : "back")}");

                _menuOpen = menu;
            }
            catch (System.Exception e)
            {
                // If the state cannot be read, the HUD shows. The warning is logged only once, not
                // every tenth of a second.
                _menuOpen = false;
                if (!_warned)
                {
                    _warned = true;
                    MelonLogger.Warning("[hud] could not read the game's input state: " + e.Message);
                }
            }
        }
    }

    /// <summary>
    /// Keeps the game quieter while speech is arriving, according to the
    /// user's balance setting.
    /// </summary>
    internal static class GameVoiceBalance
    {
        const uint MasterVolumeRtpc = 732857810;
        const float Floor = 0.1f;

        /// <summary>
        /// The user's balance setting, clamped to -1..1.
        ///
        /// Negative means the words come down. Positive means the game does
        /// and the words stay. At the extremes the affected side keeps a
        /// tenth of its level.
        /// </summary>
        public static float Value => Mathf.Clamp(Prefs.GameVoiceBalance?.Value ?? 0f, -1f, 1f);

        /// <summary>How loud the words are played. Never above full level.</summary>
        public static float VoiceFactor
        {
            get
            {
                float b = Value;
                // At -1 the words keep a tenth of their level (0.1), at -0.5 they keep 0.55; zero
                // or positive leaves them at full level.
                return b < 0 ? 1f + 0.9f * b : 1f;
            }
        }

        /// <summary>How much of your volume survives while words are arriving.</summary>
        public static float GameFactor
        {
            get
            {
                float b = Value;
                // At 1 the game keeps a tenth of its volume (0.1), at 0.5 it keeps 0.55; zero or
                // negative leaves it untouched.
                return b > 0 ? 1f - 0.9f * b : 1f;
            }
        }

        static float _appliedFactor = 1f;

        static float _checkAt;
        static bool _active;
        static float _appliedMaster = -1f;
        static float _sceneAt = -1f;
        static bool _warned;

        /// <summary>A scene has just loaded; our value is sent again once the
        /// load has settled.</summary>
        public static void SceneLoaded()
        {
            _sceneAt = Time.unscaledTime;
        }

        /// <summary>
        /// Keeps the game at its own volume, multiplied by ours. Polled rather
        /// than hooked, because the game's own volume can change while we are
        /// idle - a volume slider moves, or a scene loads.
        /// </summary>
        public static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < _checkAt) return;
            _checkAt = now + 0.05f;

            try
            {
                var gs = Il2Cpp.GameSettings.Get;
                if (gs == null) return;

                float master = gs.MasterVolume;
                float factor = GameFactor;
                // True on the first poll more than 1.5 s after a scene load, which forces one
                // resend even when nothing else changed. The mark is then cleared so it fires only
                // once.
                bool load = _sceneAt >= 0 && now - _sceneAt > 1.5f;
                if (load) _sceneAt = -1f;

                // A factor this near one makes no difference, so the game's
                // own volume is restored instead.
                if (factor >= 0.9995f)
                {
                    // Only restore the volume if we lowered it, so an idle balance never writes to
                    // the RTPC.
                    if (_active)
                    {
                        Send(master);
                        MelonLogger.Msg("[balance] game volume back to your own setting");
                    }
                    _active = false;
                    _appliedFactor = 1f;
                    _appliedMaster = master;
                    return;
                }

                // Changes under 0.0005 in either value are not worth resending.
                if (System.Math.Abs(factor - _appliedFactor) <= 0.0005f &&
                    System.Math.Abs(master - _appliedMaster) <= 0.0005f &&
                    !load)
                {
                    return;
                }

                Send(master * factor);
                _active = true;
                _appliedFactor = factor;
                // The game's own volume is stored, not the product, so a moved game slider is seen
                // as a change.
                _appliedMaster = master;
            }
            catch (System.Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    MelonLogger.Warning("[balance] game volume: " + e.Message);
                }
            }
        }

        /// <summary>Sets the global master volume RTPC.</summary>
        static void Send(float v)
        {
            Il2Cpp.AkUnitySoundEngine.SetRTPCValue(MasterVolumeRtpc, v, null);
        }
    }
}
