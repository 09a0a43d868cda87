using MelonLoader;

namespace V2T
{
    // Who what you say goes to: pressing the talk key is always one gesture, but it can
    // write the words and send your voice, only the words, only your voice, or both.
    //
    //   Text (0)  nothing over the air, the words in your chat
    //   Voice (1) your voice to those who have V2T, nothing typed
    //   Both (2)  the default
    //   Mute (3)  speech to text, but hear no one
    //   None (4)  the talk key sends nothing
    //
    // The switches in the Esc menu's V2T Control Panel set it: SpeechToText and TalkToCrewmates together are the Mode above, and HearCrewmates is a flag.
    // Mute is not kept across sessions: at startup it falls back to Both (ClearMuteOnStart).
    internal static class TalkMode
    {
        public const int Text = 0;
        public const int Voice = 1;
        public const int Both = 2;
        public const int Mute = 3;
        public const int None = 4;

        private static MelonPreferences_Category _cat;
        private static MelonPreferences_Entry<int> _mode;
        private static MelonPreferences_Entry<bool> _hear;

        public static void Init()
        {
            // Runs once; later calls keep the entries already made.
            if (_mode != null)
            {
                return;
            }
            _cat = MelonPreferences.CreateCategory("V2TShared", "V2T - Shared");
            _mode = _cat.CreateEntry("TalkMode", Both,
                description: "What the talk key sends. 0 = speech to text only, 1 = live voice only, 2 = both, 4 = nothing. Set in game with the Talk to crewmates and Speech to text switches in the Esc menu's V2T Control Panel.");
            _hear = _cat.CreateEntry("HearCrewmates", true,
                description: "Play the voices of crewmates who have V2T. false = you hear no one, and they see that you muted V2T. Set in game with the Hear crewmates switch in the Esc menu's V2T Control Panel.");
            ClearMuteOnStart();
        }

        public static int Current
        {
            // Before Init, this reads as Both.
            get { return _mode != null ? _mode.Value : Both; }
        }

        // Hearing no one can strand you in silence, so a fresh session starts where you
        // would have to opt into it. The panel's Mute writes it, so this repairs a config from that build.
        private static void ClearMuteOnStart()
        {
            if (_mode != null && _mode.Value == Mute)
            {
                _mode.Value = Both;
                // If saving fails, the value is still changed for this session.
                try { MelonPreferences.Save(); } catch { }
                MelonLogger.Msg("[voice] mute does not persist across sessions - starting in " + Name(Both));
            }
        }

        // The two switches' reading: words and voice are separate (None from Mode is neither)
        public static bool TextEnabled { get { return Current == Text || Current == Both || Current == Mute; } }
        public static bool VoiceEnabled { get { return Current == Voice || Current == Both; } }
        /// <summary>
        /// Mute hears no one even when HearCrewmates is true.
        /// </summary>
        public static bool ReceiveEnabled { get { return (_hear != null ? _hear.Value : true) && Current != Mute; } }

        public static string Name(int m)
        {
            switch (m)
            {
                case Text: return "TEXT - speech to chat";
                case Voice: return "VOICE - live to crewmates";
                case Mute: return "MUTE - speech to chat, hearing no one";
                case None: return "NOTHING - the talk key sends nothing";
                default: return "BOTH - voice and chat";
            }
        }

        // The two switches in the Control Panel, each one toggling a part of the same mode.
        public static void SetText(bool on)
        {
            if (_mode == null || TextEnabled == on) { return; }
            // From Mute, turning text off gives Compose(false, false) = None.
            Store(Compose(on, VoiceEnabled));
            MelonLogger.Msg("[voice] speech to text -> " + (on ? "on" : "off") + " (Control Panel); the talk key sends " + Name(Current));
        }

        public static void SetTalk(bool on)
        {
            // From Mute, turning talk on gives Compose(true, true) = Both, which leaves Mute.
            if (_mode == null || VoiceEnabled == on) { return; }
            Store(Compose(TextEnabled, on));
            MelonLogger.Msg("[voice] talk to crewmates -> " + (on ? "on" : "off") + " (Control Panel); the talk key sends " + Name(Current));
        }

        // Hearing is its own switch. Switching hearing back on from Mute lands on Text, not Both,
        // so you do not start speaking the moment you can listen again.
        public static void SetHear(bool on)
        {
            // In Mute, ReceiveEnabled is false even with _hear true, so switching hearing on still
            // goes ahead.
            if (_hear == null || ReceiveEnabled == on) { return; }
            _hear.Value = on;
            if (on && _mode != null && _mode.Value == Mute) { _mode.Value = Text; }
            try { MelonPreferences.Save(); } catch { }
            MelonLogger.Msg("[voice] hear crewmates -> " + (on ? "on" : "off") + " (Control Panel)");
        }

        /// <summary>
        /// This never returns Mute, so Mute can only come from a stored value.
        /// </summary>
        private static int Compose(bool text, bool voice)
        {
            if (!text && !voice) { return None; }
            if (!text) { return Voice; }
            return voice ? Both : Text;
        }

        private static void Store(int m)
        {
            // Skipping an unchanged value avoids a needless write to the preferences file.
            if (_mode == null || _mode.Value == m) { return; }
            _mode.Value = m;
            try { MelonPreferences.Save(); } catch { }
        }
    }
}
