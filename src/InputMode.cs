using MelonLoader;

namespace V2T;

// How talking starts. Push to talk is the old behaviour: voice rides on the Talk
// key, which only works while Keepsake has the keyboard. Voice activated is for
// when you are in conversation and want to just speak instead of holding anything.
internal static class InputMode
{
    public const int PushToTalk = 0;
    public const int VoiceActivated = 1;

    private static MelonPreferences_Entry<int> _mode;

    public static void Init()
    {
        // Init may run more than once; later calls keep the entries already made.
        if (_mode != null) return;
        // An existing V2TShared category is reused rather than created a second time.
        MelonPreferences_Category c = MelonPreferences.GetCategory("V2TShared") ?? MelonPreferences.CreateCategory("V2TShared", "V2T - Shared");
        _mode = c.CreateEntry("InputMode", PushToTalk, null,
                              "How talking starts. 0 = push to talk (hold the talk key), 1 = voice activated (just speak). Switch in game in the Esc menu's V2T Control Panel.");
        _thresholdDb = c.CreateEntry("VoiceActivationThresholdDb", 12f, null,
                              "Voice activated only. How far above the room's background noise your voice has to be, in dB. Lower = triggers more easily. Raise it if keyboard or room noise sets it off.");
        _hangoverMs = c.CreateEntry("VoiceActivationHangoverMs", 700, null,
                              "Voice activated only. How long it keeps listening after you stop speaking, so pauses between words do not cut you off.");
    }

    private static MelonPreferences_Entry<float> _thresholdDb;
    private static MelonPreferences_Entry<int> _hangoverMs;

    /// <summary>
    /// Before Init this reads as push to talk.
    /// </summary>
    public static bool IsVoiceActivated =>
        _mode != null && _mode.Value == VoiceActivated;

    /// <summary>
    /// These fallbacks match the entry defaults, so values read before Init agree with a fresh
    /// config.
    /// </summary>
    public static float ThresholdDb => _thresholdDb != null ? _thresholdDb.Value : 12f;
    public static int HangoverMs => _hangoverMs != null ? _hangoverMs.Value : 700;

    public static string Name(int m) => m == VoiceActivated ? "VOICE ACTIVATED" : "PUSH TO TALK";

    /// <summary>The current mode: PushToTalk or VoiceActivated.</summary>
    public static int Current => _mode != null ? _mode.Value : PushToTalk;

    /// <summary>Set the mode (PushToTalk or VoiceActivated) from the in game panel.
    /// Saves the preferences itself so the new mode is on disk at once,
    /// not only after the next clean exit.</summary>
    public static void Set(int m)
    {
        if (_mode == null) return;
        // Only 0 or 1 is ever stored; any other value leaves the mode as it is.
        if (m != PushToTalk && m != VoiceActivated) return;
        if (_mode.Value == m) return;
        _mode.Value = m;
        // A failed save is ignored; the new mode still holds in memory.
        try { MelonPreferences.Save(); } catch { }
        MelonLogger.Msg("input mode -> " + Name(m) + " (Control Panel)");
    }

    /// <summary>Flip between push to talk and voice activated (panel radio/button).</summary>
    public static void Toggle()
    {
        if (_mode == null) return;
        // Any stored value other than 1, even one outside 0 and 1, flips to voice activated.
        _mode.Value = _mode.Value == VoiceActivated ? PushToTalk : VoiceActivated;
        try { MelonPreferences.Save(); } catch { }   // saved at once, see Set()
        MelonLogger.Msg("input mode -> " + Name(_mode.Value));
    }
}
