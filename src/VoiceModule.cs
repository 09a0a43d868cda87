using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace V2T
{
    /// <summary>
    /// Live voice chat with crewmates who also have V2T.
    ///
    /// While recording is open but nothing is being sent, captured frames go into a
    /// short ring instead of straight onto the network. On the rising edge of the talk
    /// key that ring is sent first, which is what makes the leading edge of a word get
    /// through. Only frames captured within the last 400ms are kept, so an idle press
    /// cannot leak old audio.
    ///
    /// Received audio is decompressed, processed per speaker and queued for playback.
    /// </summary>
    internal sealed class VoiceModule
    {
        static MelonPreferences_Category _cat;
        static MelonPreferences_Entry<bool> _enabled;
        static MelonPreferences_Entry<float> _volume;
        static MelonPreferences_Entry<bool> _selfTest;
        static MelonPreferences_Entry<float> _hudX;
        static MelonPreferences_Entry<float> _hudY;
        static MelonPreferences_Entry<int> _hudFont;
        static MelonPreferences_Entry<int> _latencyMs;
        static MelonPreferences_Entry<int> _jitterMs;
        static MelonPreferences_Entry<bool> _useWasapi;
        static MelonPreferences_Entry<float> _highPass;
        static MelonPreferences_Entry<float> _threshold;
        static MelonPreferences_Entry<float> _ratio;
        static MelonPreferences_Entry<float> _targetLevel;
        static MelonPreferences_Entry<float> _attackMs;
        static MelonPreferences_Entry<float> _releaseMs;
        static MelonPreferences_Entry<bool> _autoLevel;
        static MelonPreferences_Entry<bool> _compress;
        static MelonPreferences_Entry<bool> _denoise;
        static MelonPreferences_Entry<float> _dnOpen;
        static MelonPreferences_Entry<float> _dnRatio;
        static MelonPreferences_Entry<float> _dnDepth;
        static MelonPreferences_Entry<float> _dnHold;
        static MelonPreferences_Entry<bool> _bypassDsp;
        static MelonPreferences_Entry<bool> _diagWav;
        static MelonPreferences_Entry<bool> _showHint;
        static MelonPreferences_Entry<string> _loopMode;
        static MelonPreferences_Entry<string> _loopDevice;
        static MelonPreferences_Entry<bool> _enforceOrder;
        static MelonPreferences_Entry<bool> _reliableVoice;
        static MelonPreferences_Entry<string> _bypassKey;
        /// <summary>
        /// Fallback virtual-key code for when BypassToggleKey does not resolve to a positive code.
        /// Init applies the same fallback.
        /// </summary>
        private static int _bypassVk = 0x77;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// The Control Panel's on/off for V2T's live voice. This is the same flag as the
        /// config file's <c>[V2TVoice] Enabled</c>: there is one, and a change made here
        /// is saved straight away.
        /// </summary>
        internal static bool LiveVoice
        {
            // Reads as on before Init has created the entry.
            get { return _enabled != null ? _enabled.Value : true; }
            set
            {
                // Before Init, or when the value is unchanged, nothing is saved or logged. A
                // failed save is ignored, and the in-memory value still changes.
                if (_enabled == null) return;
                if (_enabled.Value == value) return;
                _enabled.Value = value;
                try { MelonPreferences.Save(); } catch { }
                MelonLogger.Msg("[voice] live voice -> " + (value ? "on" : "off") + " (Control Panel)");
            }
        }

        public void Init()
        {
            _cat = MelonPreferences.CreateCategory("V2TVoice", "V2T - Live Voice");
            _enabled = _cat.CreateEntry("Enabled", true,
                description: "Live voice chat with crewmates who also have V2T. false switches all of it off, "
                    + "including seeing who has V2T. The Control Panel's Hear crewmates and Talk to crewmates "
                    + "switches turn it back on.");
            _volume = _cat.CreateEntry("Volume", 1.0f,
                description: "Incoming voice volume, 0 to 2.");
            _selfTest = _cat.CreateEntry("SelfTest", false,
                description: "Send your own voice back to yourself through EOS, so you can verify the whole "
                    + "pipeline without a second player. You will hear yourself with network delay. "
                    + "Leave off for normal play.");

            // SelfTest is copied out once here. ReloadSettings does not copy it again, so a change
            // needs a restart.
            VoicePeers.SelfTest = _selfTest.Value;
            if (_selfTest.Value) MelonLogger.Warning("[voice] SelfTest is ON - you will hear yourself");

            _hudX = _cat.CreateEntry("HudX", 1.7f, description: "Overlay position, percent of screen width.");
            _hudY = _cat.CreateEntry("HudY", 58.0f, description: "Overlay position, percent of screen height. Defaults below V2T's own overlay so speech-to-text and live voice do not overlap.");
            _hudFont = _cat.CreateEntry("HudFontSize", 20, description: "Overlay font size.");
            _latencyMs = _cat.CreateEntry("PlaybackLatencyMs", 100,
                description: "Output device buffer, in milliseconds. This is a hard deadline, not a preference: the audio "
                    + "thread must refill it before it drains, and a game frame spike that misses the deadline is an "
                    + "audible click at the buffer rate. 50 was too tight and produced exactly that. Lower it only if "
                    + "the delay bothers you more than the clicking would.");
            _useWasapi = _cat.CreateEntry("UseWasapi", true,
                description: "Play through WASAPI instead of the legacy WinMM path. WASAPI runs its audio callback at "
                    + "Pro Audio priority, so a busy game cannot starve it; WinMM refills from an ordinary background "
                    + "thread and clicks when the game takes the CPU. Falls back to WinMM by itself if no WASAPI device "
                    + "can be opened.");
            _jitterMs = _cat.CreateEntry("JitterBufferMs", 200,
                description: "Network buffer per speaker, in milliseconds. Fixed and predictable. Lower is more "
                    + "responsive, higher survives a worse connection. Raise it if voice breaks up, lower it if the "
                    + "delay is annoying.");

            _highPass = _cat.CreateEntry("HighPassHz", 100f,
                description: "High-pass incoming voice at this frequency to remove rumble, desk thumps and plosives. 0 disables it. 80-120 suits most voices.");
            _denoise = _cat.CreateEntry("Denoise", true,
                description: "Pull down background noise between and under words. Measures each speaker's own noise floor, so there is nothing to calibrate.");
            _dnOpen = _cat.CreateEntry("DenoiseOpenDb", 9f,
                description: "How far above the measured floor a sound must sit to count as speech. Lower keeps more quiet talking, higher removes more noise.");
            _dnRatio = _cat.CreateEntry("DenoiseRatio", 2.5f,
                description: "How steeply to expand downward below that point. 2-3 is natural, 6+ behaves like a hard gate.");
            _dnDepth = _cat.CreateEntry("DenoiseDepthDb", -24f,
                description: "Most it will ever attenuate, in dB. Deliberately not silence: a room cutting to nothing sounds like a dropped connection.");
            _dnHold = _cat.CreateEntry("DenoiseHoldMs", 150f,
                description: "Stay open this long after speech stops, so it does not close during the short gaps inside a sentence.");
            _autoLevel = _cat.CreateEntry("AutoLevel", true,
                description: "Slowly match every speaker to the same loudness, so a quiet crewmate and a loud one sit at the same level. Acts over a couple of seconds.");
            _targetLevel = _cat.CreateEntry("TargetLevelDb", -20f,
                description: "Loudness the auto-leveller aims for, in dBFS. -20 is comfortable speech.");
            _compress = _cat.CreateEntry("Compressor", true,
                description: "Even out the dynamics within a single speaker.");
            _threshold = _cat.CreateEntry("CompressorThresholdDb", -18f,
                description: "Compression starts above this level, in dBFS.");
            _ratio = _cat.CreateEntry("CompressorRatio", 3f,
                description: "How hard to compress above the threshold. 2-4 is gentle, 8+ is heavy.");
            _attackMs = _cat.CreateEntry("CompressorAttackMs", 14f,
                description: "How fast the compressor closes, in milliseconds. Slower lets the leading edge of consonants through, which keeps speech articulate.");
            _releaseMs = _cat.CreateEntry("CompressorReleaseMs", 80f,
                description: "How fast it lets go, in milliseconds. Too fast pumps on syllables, too slow ducks the word after a loud one.");

            _loopMode = _cat.CreateEntry("LoopbackMode", "off",
                description: "Hear yourself through a shortened path, to find where audio breaks. "
                    + "off = normal voice chat. direct = microphone straight to your ears with NO Steam involvement at all. "
                    + "codec = through Steam capture and decode but NOT the network. network = the full path (old SelfTest). "
                    + "direct and codec need no lobby and no second player: hold the talk key at the main menu. If direct is "
                    + "clean and codec is not, the fault is Steam. If direct also drops, it is the audio interface.");
            _loopDevice = _cat.CreateEntry("LoopbackDevice", "Focusrite",
                description: "Which microphone direct mode listens to, matched on any part of the name. Leave blank for the "
                    + "Windows default. NOT the Communications default, which on this machine is a virtual device with nothing "
                    + "plugged into it. The log lists every candidate at startup.");

            _enforceOrder = _cat.CreateEntry("EnforceVoiceOrder", true,
                description: "Discard voice packets that arrive out of order. EOS may deliver unordered, and Steam's "
                    + "decoder is stateful: a chunk from the past decodes to garbage, which is a hole mid-sentence with "
                    + "nothing actually lost. Dropping one late packet is far cheaper.");
            _reliableVoice = _cat.CreateEntry("ReliableVoice", false,
                description: "Send voice reliably and in order instead of unreliably. Guarantees order at the cost of "
                    + "retransmission delay on a lossy link. Try it if dropping out-of-order packets is not enough.");
            // These two are also copied only once, at Init. A re-read of the file does not reach
            // VoiceTransport.
            VoiceTransport.EnforceOrder = _enforceOrder.Value;
            VoiceTransport.Reliable = _reliableVoice.Value;
            _bypassDsp = _cat.CreateEntry("BypassDsp", false,
                description: "Skip ALL processing and play the decoded audio exactly as it came off the network. If a problem survives this, it is not the chain.");
            _showHint = _cat.CreateEntry("ShowStartupHint", true,
                description: "Show V2T's card at the bottom of the screen when the game starts: \"Press Esc to see all options\". "
                    + "It goes away for the rest of the session the first time you open the Esc menu. "
                    + "Set to false to never show it (the Control Panel's \"Press Esc reminder\" switch).");
            _diagWav = _cat.CreateEntry("DiagnosticWav", false,
                description: "Write what arrives to UserData\\V2T_raw.wav and what you hear to UserData\\V2T_processed.wav, "
                    + "so the waveform can be inspected rather than described. Leave off for normal play.");
            _bypassKey = _cat.CreateEntry("BypassToggleKey", "F8",
                description: "Press in game to switch the whole processing chain on and off, "
                    + "so it can be compared by ear in one second. Says which state it is in on screen.");
            // Resolve returning zero or less means the name was not recognised, so the built-in
            // code is kept.
            _bypassVk = Hotkey.Resolve(_bypassKey.Value);
            if (_bypassVk <= 0) _bypassVk = 0x77;

            MelonLogger.Msg("[voice] live voice ready (mode: " + TalkMode.Name(TalkMode.Current) + ")");
            if (!_enabled.Value) MelonLogger.Msg("voice is disabled in MelonPreferences.cfg");
        }

        /// <summary>
        /// Push the current chain settings into _cfg. This runs every frame, so a
        /// re-read of MelonPreferences.cfg applies on the next frame.
        /// </summary>
        private void RefreshSettings()
        {
            // Only the chain settings are copied here. Volume reaches playback in EnsureReady and
            // ReloadSettings, and BypassDsp is read directly wherever it is used.
            _cfg.HighPassHz        = _highPass.Value;
            _cfg.Denoise           = _denoise.Value;
            _cfg.DenoiseOpenDb     = _dnOpen.Value;
            _cfg.DenoiseRatio      = _dnRatio.Value;
            _cfg.DenoiseDepthDb    = _dnDepth.Value;
            _cfg.DenoiseHoldMs     = _dnHold.Value;
            _cfg.AutoLevel         = _autoLevel.Value;
            _cfg.TargetDb          = _targetLevel.Value;
            _cfg.Compress          = _compress.Value;
            _cfg.ThresholdDb       = _threshold.Value;
            _cfg.Ratio             = _ratio.Value;
            _cfg.AttackMs          = _attackMs.Value;
            _cfg.ReleaseMs         = _releaseMs.Value;
        }

        /// <summary>
        /// Re-read MelonPreferences.cfg into the running module.
        ///
        /// Volume, the talk modes, voice activation and everything to do with voice
        /// processing all apply straight away. The hotkeys and the audio device
        /// settings still need a restart: they are read once at startup.
        /// </summary>
        public void ReloadSettings()
        {
            try
            {
                // Load replaces the entry values, so the next Update's RefreshSettings picks up
                // any chain changes. Volume is pushed explicitly because playback only receives it
                // when it is set.
                MelonPreferences.Load();
                VoiceHud.Toast("[V2T] settings re-read. Volume, modes, voice activation and voice processing apply now; anything else needs a game restart");
                MelonLogger.Msg("[voice] settings re-read (volume " + _volume.Value.ToString("F2")
                    + (_denoise.Value ? ", denoise on" : ", denoise off")
                    + "). PlaybackLatencyMs, JitterBufferMs, UseWasapi and the keys need a game restart");
                _playback.Volume = _volume.Value;
            }
            catch (Exception ex) { MelonLogger.Error("[voice] reload failed: " + ex.Message); }
        }

        /// <summary>
        /// Note a setup step that cannot complete yet, so a silent one cannot hide.
        ///
        /// The mod must stay usable without voice, but once crewmates are present it
        /// must not be missing *silently* for the whole session.
        /// </summary>
        private string _waitStep;
        private DateTime _waitSince;
        private bool _waitLogged;
        private bool Waiting(string step)
        {
            // A new step restarts the clock. The warning fires once per step, only after more than
            // 10 s, and only while the remote peer count is above zero.
            if (_waitStep != step) { _waitStep = step; _waitSince = DateTime.UtcNow; _waitLogged = false; }
            else if (!_waitLogged && VoicePeers.RemoteCount > 0
                && (DateTime.UtcNow - _waitSince).TotalSeconds > 10)
            {
                _waitLogged = true;
                MelonLogger.Warning("[voice] live voice is not running: still waiting for " + step);
            }
            // Always false, so callers can use "return Waiting(...)" as their failure path.
            return false;
        }

        /// <summary>
        /// Keep retrying, every two seconds, until the native layers are up.
        /// </summary>
        private bool EnsureReady()
        {
            if (_initialised) return true;
            // The next attempt is scheduled before trying. A failing step is therefore retried at
            // most every 2 s, not every frame.
            if (DateTime.UtcNow < _retryAt) return false;
            _retryAt = DateTime.UtcNow.AddSeconds(2);

            // This mode decides setup once. After _initialised is set, this method returns at the
            // top, and direct capture is never started anywhere else.
            string mode = (_loopMode.Value ?? "off").Trim().ToLowerInvariant();

            // Direct and codec loopback do not touch the network, so they must not be
            // held behind it.
            bool needNetwork = mode == "off" || mode == "network";

            if (needNetwork)
            {
                if (VoicePeers.Local == null)
                {
                    // Alone in a session there is nothing to resolve against. This returns without
                    // starting the 10 s warning clock.
                    if (VoicePeers.RemoteCount == 0) return false;
                    if (!VoicePeers.ResolveLocalFromEos())
                        return Waiting("your own player id from the Epic login");
                }
                if (!VoiceTransport.Init()) return Waiting("the Epic voice connection");
            }

            if (needNetwork && !VoiceCodec.Init(false)) return Waiting("Steam voice");
            if (!needNetwork) VoiceCodec.EnsureInit();

            // The file tag is "live" for off and the mode name otherwise. For example, codec gives
            // V2T_codec_output.wav here, and V2T_codec_raw.wav and V2T_codec_processed.wav below.
            string wavPath = _diagWav.Value
                ? Path.Combine(MelonEnvironment.UserDataDirectory,
                    "V2T_" + ((_loopMode.Value ?? "off").Trim().ToLowerInvariant() == "off" ? "live"
                    : (_loopMode.Value ?? "off").Trim().ToLowerInvariant()) + "_output.wav")
                : null;

            if (!_playback.Start((int)VoiceCodec.SampleRate, _latencyMs.Value, _jitterMs.Value, _useWasapi.Value, wavPath))
                return Waiting("an audio output device");
            _playback.Volume = _volume.Value;

            // One stage per file, so the raw audio can be compared against itself
            // processed rather than against a mixture of several streams.
            if (_diagWav.Value && _wavRaw == null)
            {
                string dir = MelonEnvironment.UserDataDirectory;
                string tag = ((_loopMode.Value ?? "off").Trim().ToLowerInvariant() == "off" ? "live" : (_loopMode.Value ?? "off").Trim().ToLowerInvariant());
                _wavRaw = new WavDump(Path.Combine(dir, "V2T_" + tag + "_raw.wav"), (int)VoiceCodec.SampleRate, 1);
                _wavOut = new WavDump(Path.Combine(dir, "V2T_" + tag + "_processed.wav"), (int)VoiceCodec.SampleRate, 1);
            }
            if (_bypassDsp.Value) MelonLogger.Warning("[voice] BypassDsp is ON - no processing at all");
            if (mode == "direct")
            {
                // A failed capture start leaves _initialised false, so the whole method runs again
                // on the next retry.
                if (!_loopback.Start((int)VoiceCodec.SampleRate, OnDirectPcm, _loopDevice.Value)) return false;
                MelonLogger.Warning("[voice] LOOPBACK: direct - microphone to ears, Steam not involved");
            }
            else if (mode == "codec") MelonLogger.Warning("[voice] LOOPBACK: codec - through Steam, but not the network");
            else if (mode == "network") MelonLogger.Warning("[voice] LOOPBACK: network - full path through EOS");
            _initialised = true;

            MelonLogger.Msg("[voice] ready");
            MelonLogger.Msg("[voice] chain: "
                + (_highPass.Value > 0 ? $"HPF {_highPass.Value:F0}Hz -> " : "")
                + (_autoLevel.Value ? $"autolevel to {_targetLevel.Value:F0}dB -> " : "")
                + (_compress.Value ? $"comp {_threshold.Value:F0}dB {_ratio.Value:F1}:1 {_attackMs.Value:F0}/{_releaseMs.Value:F0}ms -> " : "")
                + "limiter"
                + (_denoise.Value ? $" -> denoise {_dnOpen.Value:F0}dB over floor, {_dnRatio.Value:F1}:1, max {_dnDepth.Value:F0}dB" : ""));
            return true;
        }

        // Whether recording is open, and whether captured frames are going out.
        private bool _held;
        private bool _sending;
        private readonly VoicePlayback _playback = new VoicePlayback();
        private readonly Dictionary<string, VoiceDsp> _dsp = new Dictionary<string, VoiceDsp>();
        // The DSP the local loopback path uses. Kept apart from the per-speaker set so
        // it does not feed another speaker's noise floor.
        private VoiceDsp _loopDsp;
        private readonly VoiceSettings _cfg = new VoiceSettings();
        private readonly VoiceLoopback _loopback = new VoiceLoopback();
        // Captured while recording is open but not sending, timestamped, trimmed to the
        // pre-roll window. This is the leading edge of the word.
        private readonly Queue<(long t, byte[] compressed)> _preRoll = new Queue<(long t, byte[] compressed)>();
        private const int VoicePreRollMs = 400;
        private bool _initialised;
        private int _framesSent, _framesGot;
        private DateTime _retryAt = DateTime.MinValue;
        private DateTime _statsAt = DateTime.MinValue;
        // Both ends of the pipeline as they actually left or were heard.
        private WavDump _wavRaw, _wavOut;

        // What the capture-to-speaker step actually costs on the main thread, over the
        // same 30s window as the packet counts.
        private double _busyMsTotal, _busyMsMax;
        private int _busyFrames;

        /// <summary>
        /// Feed the talk key in, send captured voice and play what crewmates send.
        /// </summary>
        public void Update(bool talkDown, bool eligible, bool holdOpen = false)
        {
            // Handled before the live-voice and readiness gates below, so it works even
            // when voice is switched off and there is nothing else to process.
            bool bypassDown = (GetAsyncKeyState(_bypassVk) & 0x8000) != 0;
            // The high bit of GetAsyncKeyState is set while the key is down, whether or not the
            // game has focus. _bypassHeld makes this one toggle per press instead of one per frame
            // held.
            if (bypassDown && !_bypassHeld)
            {
                _bypassHeld = true;
                // This changes the preference in memory only; it is not saved here.
                _bypassDsp.Value = !_bypassDsp.Value;
                string msg = _bypassDsp.Value
                    ? "[V2T] DSP BYPASSED - raw decoded audio"
                    : "[V2T] DSP ON - " + (_highPass.Value > 0 ? $"HPF{_highPass.Value:F0} " : "")
                      + (_autoLevel.Value ? "level " : "") + (_compress.Value ? "comp " : "") + (_denoise.Value ? "denoise " : "") + "limiter";
                VoiceHud.Toast(msg);
                MelonLogger.Msg("[voice] " + msg);
            }
            else if (!bypassDown) _bypassHeld = false;

            if (!_enabled.Value) return;
            if (!EnsureReady()) return;
            RefreshSettings();

            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            bool didWork = false;

            string mode = (_loopMode.Value ?? "off").Trim().ToLowerInvariant();
            // Both loopback modes and the network path share this key condition.
            bool want = eligible && talkDown;

            // DIRECT: microphone straight to the ears. No Steam, no network.
            if (mode == "direct")
            {
                // This is called every frame, and SetPassing returns early unless the state
                // changed. _held here only drives the log line. Direct mode returns before Pump,
                // so network packets are not processed in this mode.
                _loopback.SetPassing(want);
                if (want != _held)
                {
                    _held = want;
                    if (want) MelonLogger.Msg("[voice] direct loopback: passing microphone through");
                }
                VoiceHud.Tick();
                return;
            }

            // Loopback is judged on its own: it needs nothing from the Epic lobby at
            // all, so it must not depend on the joiner roster being populated.
            if (mode == "codec")
            {
                if (!VoiceCodec.EnsureInit()) { VoiceHud.Tick(); return; }
                // Recording opens and closes only on the key edges. The frame is decoded and
                // played locally without the network, yet it is counted as sent.
                if (want && !_held) { VoiceCodec.StartRecording(); _held = true; MelonLogger.Msg("[voice] codec loopback"); }
                else if (!want && _held) { VoiceCodec.StopRecording(); _held = false; }

                if (VoiceCodec.IsRecording)
                {
                    byte[] lb = VoiceCodec.ReadCompressed();
                    if (lb != null && lb.Length > 0)
                    {
                        didWork = true;
                        _framesSent++;
                        byte[] local = VoiceCodec.Decompress(lb, lb.Length);
                        if (local != null) PlayLocal(local, local.Length);
                    }
                }
                VoiceHud.Tick();
                Heartbeat(t0, didWork);
                return;
            }

            VoiceTransport.Pump((speaker, type, payload, len) =>
            {
                // Nothing is accepted from anyone we cannot see in the lobby: anyone can
                // put bytes in a packet.
                if (!VoicePeers.IsKnown(speaker))
                {
                    // Unknown id. Say so, rather than silently ignoring all of someone's
                    // audio and nameplates.
                    VoicePeers.Stranger(speaker);
                    return;
                }
                // Any packet from a known player counts as activity, control packets included.
                VoiceNames.Touch(speaker);

                // Name
                if (type == VoiceTransport.TypeName)
                {
                    VoiceNames.Remember(speaker, payload, len);
                    return;
                }
                // Roster: the sender's own view of the session.
                if (type == VoiceTransport.TypeRoster)
                {
                    VoicePeers.ApplyShared(speaker, Roster.Decode(payload, 0, len));
                    return;
                }
                // Status
                if (type == VoiceTransport.TypeStatus)
                {
                    VoiceNames.RememberStatus(speaker, payload, len);
                    return;
                }

                // The compressed frame is decoded regardless of whether it is heard: the
                // decode has to happen even for a muted speaker, so the decoder's stream
                // stays continuous.
                byte[] raw = VoiceCodec.Decompress(payload, len);
                // A frame that fails to decode is dropped and is not counted as received.
                if (raw == null) return;
                didWork = true;

                // Each stage can be audited on its own terms. "It sounds bad" is a number
                // we do not have: record what arrived, record what came out, and decide
                // afterwards. Frame size is what the codec reports, not a guess.
                if (_wavRaw != null) _wavRaw.Write(raw, raw.Length);

                // DSP is optional. With it off the decoded samples are played exactly as
                // they came off the network: if the pipeline still drops out and distorts,
                // the chain is not the cause, and we are not left guessing whether a
                // "fix" actually touched the problem.
                float peak;
                // _wavRaw has already taken the decoded buffer, and _wavOut takes it after this
                // branch. The two files therefore differ only by the chain, and with bypass on
                // they hold the same audio.
                if (_bypassDsp.Value)
                {
                    // The peak of the unprocessed frame, for the HUD meter.
                    peak = PeakOf(raw, raw.Length);
                }
                else
                {
                    // A speaker's DSP is created on their first audio and never removed here.
                    // Their floor estimate therefore carries across the whole session.
                    if (!_dsp.TryGetValue(speaker, out VoiceDsp dsp))
                    {
                        // Its own estimate of that speaker's noise floor, so a noisy mic
                        // is denoised without attenuating a quiet one.
                        dsp = new VoiceDsp((int)VoiceCodec.SampleRate);
                        _dsp[speaker] = dsp;
                    }
                    peak = dsp.Process(raw, raw.Length, _cfg);
                }
                // This is written before per-player volume and game balance are applied, so the
                // processed file does not depend on those sliders.
                if (_wavOut != null) _wavOut.Write(raw, raw.Length);

                // Muted speakers still go through the DSP above and still reach the HUD below.
                // Only playback is skipped.
                if (TalkMode.ReceiveEnabled && !PlayerMutes.IsMuted(speaker))
                {
                    // This scaling comes after the meter peak was taken, so the HUD level ignores
                    // volume and mute.
                    PlayerVolumes.Scale(raw, raw.Length, PlayerVolumes.Gain(speaker) * GameVoiceBalance.VoiceFactor);
                    _playback.Enqueue(speaker, raw, raw.Length);
                }
                VoiceHud.Feed(speaker, peak);
                _framesGot++;
            });
            VoiceNames.Tick();
            VoiceNames.ShareRoster();
            VoicePeers.SessionTick();
            VoicePeers.LinkTick();
            VoiceHud.Tick();

            // Recording is open while the talk key is down, or while holdOpen asks for
            // it; only the talk key sends.
            bool networkWant = want;
            // holdOpen keeps the microphone recording without sending, so the pre-roll ring fills.
            // It only applies while eligible.
            bool heldOpen = networkWant || (holdOpen && eligible);
            if (heldOpen && !_held)
            {
                VoiceCodec.StartRecording();
                _held = true;
            }
            else if (!heldOpen && _held)
            {
                VoiceCodec.StopRecording();
                _held = false;
                // The ring is cleared on close, so frames from an earlier open are never sent on a
                // later press.
                _preRoll.Clear();
            }

            // On the rising edge, flush the pre-roll: frames captured just before the
            // key went down are in the ring, and without this the first part of the
            // word never leaves the machine.
            if (networkWant && !_sending)
            {
                _sending = true;
                // While holdOpen is set, this log line is skipped.
                if (!holdOpen)
                    MelonLogger.Msg($"[voice] talking to {VoiceNames.ModdedCount} crewmate(s) with V2T "
                        + $"({VoicePeers.RemoteCount} in session)");
                // The ring goes out before the frame read below, so capture order is kept on the
                // wire. If recording was closed on the previous frame, the ring is empty here.
                while (_preRoll.Count > 0)
                {
                    var (_, c) = _preRoll.Dequeue();
                    // A frame counts as sent only when Broadcast reports more than zero.
                    _framesSent += VoiceTransport.Broadcast(c, c.Length) > 0 ? 1 : 0;
                    didWork = true;
                }
            }
            else if (!networkWant && _sending)
            {
                _sending = false;
            }

            if (VoiceCodec.IsRecording)
            {
                byte[] c = VoiceCodec.ReadCompressed();
                if (c != null && c.Length > 0)
                {
                    didWork = true;
                    if (_sending)
                    {
                        _framesSent += VoiceTransport.Broadcast(c, c.Length) > 0 ? 1 : 0;
                    }
                    else
                    {
                        long now = System.Diagnostics.Stopwatch.GetTimestamp();
                        // This converts 400 ms to stopwatch ticks, multiplying before dividing to
                        // keep precision. At 10,000,000 ticks/s it comes to 4,000,000.
                        long window = System.Diagnostics.Stopwatch.Frequency * VoicePreRollMs / 1000;
                        _preRoll.Enqueue((now, c));
                        // Trimming happens only when a frame is queued, and it measures against
                        // the newest frame's read time, not the time of capture.
                        while (_preRoll.Count > 0 && now - _preRoll.Peek().t > window)
                            _preRoll.Dequeue();
                    }
                }
            }

            Heartbeat(t0, didWork);
        }

        private void Heartbeat(long t0, bool didWork)
        {
            // Cost of the work just done.
            if (didWork)
            {
                // Ticks are converted to milliseconds. Only frames that did work are measured, so
                // idle frames do not pull the mean down.
                double workMs = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0
                                / System.Diagnostics.Stopwatch.Frequency;
                _busyMsTotal += workMs;
                _busyFrames++;
                if (workMs > _busyMsMax) _busyMsMax = workMs;
            }

            // Proof of life, every 30 seconds while anything was sent or received.
            if (DateTime.UtcNow >= _statsAt)
            {
                // _statsAt starts at MinValue, so the first check runs at once. The next check is
                // scheduled even when nothing is logged, and the counters reset only after a
                // report.
                _statsAt = DateTime.UtcNow + TimeSpan.FromSeconds(30);
                if (_framesSent > 0 || _framesGot > 0)
                {
                    MelonLogger.Msg($"[voice] 30s: sent {_framesSent} frame(s), received {_framesGot}");
                    string buffers = _playback.DescribeBuffers();
                    if (buffers != null) MelonLogger.Msg("[voice] jitter buffers: " + buffers);
                    string cadence = _playback.OutputCadence();
                    if (cadence != null) MelonLogger.Msg("[voice] output thread: " + cadence);
                    string mic = VoiceCodec.Stats();
                    if (mic != null) MelonLogger.Warning("[voice] " + mic);
                    string drops = VoiceTransport.Stats();
                    if (drops != null) MelonLogger.Warning("[voice] " + drops);
                    // Remote speakers only; the loopback DSP is not in this dictionary.
                    foreach (var kv in _dsp)
                        MelonLogger.Msg($"[voice] {VoiceNames.NameFor(kv.Key)} noise floor {kv.Value.NoiseFloorDb:F0} dBFS");
                    if (_busyFrames > 0)
                        MelonLogger.Msg($"[voice] main-thread cost: {_busyMsTotal / _busyFrames:F2} ms mean, "
                            + $"{_busyMsMax:F2} ms worst, over {_busyFrames} frames");
                    _busyMsTotal = _busyMsMax = 0;
                    _busyFrames = 0;
                    _framesSent = _framesGot = 0;
                }
            }
        }

        /// <summary>
        /// Play a locally captured frame back, for the loopback test modes.
        ///
        /// Goes through its own DSP, never the EOS path or the per-speaker DSP.
        /// </summary>
        private void PlayLocal(byte[] pcm, int length)
        {
            // In direct mode this is reached through OnDirectPcm on NAudio's capture thread, not
            // the main thread.
            if (pcm == null || length <= 0) return;
            if (_wavRaw != null) _wavRaw.Write(pcm, length);
            if (_bypassDsp.Value) PeakOf(pcm, length);
            else
            {
                // Its own estimate of this microphone's noise floor, like a remote speaker
                // gets: a single shared one would gate against the wrong level.
                if (_loopDsp == null) _loopDsp = new VoiceDsp((int)VoiceCodec.SampleRate);
                _loopDsp.Process(pcm, length, _cfg);
            }
            if (_wavOut != null) _wavOut.Write(pcm, length);
            // All local audio shares the single playback key "self".
            _playback.Enqueue("self", pcm, length);
            // Local playback counts toward the received total in the 30 s report.
            _framesGot++;
        }

        // Direct loopback: the microphone, straight back out. Still subject to the talk
        // key, so what is being tested is exactly "my microphone" and not the game idling.
        private void OnDirectPcm(byte[] pcm, int length)
        {
            // Through PlayLocal, so the microphone is heard back with the real chain and
            // the real output.
            PlayLocal(pcm, length);
        }

        private static float PeakOf(byte[] pcm, int length)
        {
            int peak = 0;
            for (int i = 0; i + 1 < length; i += 2)
            {
                // Samples are little-endian int16. The loop bound ignores an odd trailing byte.
                short s = (short)(pcm[i] | (pcm[i + 1] << 8));
                // Math.Abs(short.MinValue) throws OverflowException, so that value is mapped to
                // short.MaxValue. The result lies between 0 and 32767/32768.
                int a = s == short.MinValue ? short.MaxValue : Math.Abs(s);
                if (a > peak) peak = a;
            }
            return peak / 32768f;
        }

        // Whether the startup card is wanted. Read fresh each time the card is shown.
        public static bool WantHint { get { return _showHint != null && _showHint.Value; } }

        internal static MelonPreferences_Entry<bool> StartupCardPref { get { return _showHint; } }

        private bool _bypassHeld;

        public void OnGUI()
        {
            // Only during a session. The size follows the player's own text scale.
            if (!Hud.InSession) return;
            // The font size is scaled, then floored at 8. For example, 20 at scale 0.3 gives 6,
            // which is raised to 8.
            VoiceHud.DrawToast(
                _hudX.Value,
                _hudY.Value,
                Math.Max(8, Mathf.RoundToInt(_hudFont.Value * Prefs.HudScaleFactor)));
        }

        /// <summary>Stop recording and release the playback, the loopback and the diagnostic files.</summary>
        public void Shutdown()
        {
            // Each release has its own try, so one failure does not leave the others open.
            try { VoiceCodec.StopRecording(); } catch { }
            try { _playback.Dispose(); } catch { }
            try { _loopback.Dispose(); } catch { }
            try { _wavRaw?.Dispose(); } catch { }
            try { _wavOut?.Dispose(); } catch { }
        }
    }
}
