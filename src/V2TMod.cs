/*
 * MelonLoader entry point. At startup it wires up preferences, voice, per-player files, native
 * setup, game terms, hotkeys and speech to text, in that order. Each frame it drives the parts
 * through Unity's update, late update and GUI callbacks. Its own state is small: the resolved key
 * codes with their last-frame states for edge detection, and the session roster. The roster is
 * checked every half second so joins, leaves and the first roster reach the chat feed. Quitting
 * shuts voice and dictation down and saves what remains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using V2T;

[assembly: MelonInfo(typeof(V2TMod), "V2T", "1.0.0", "ZalveLio")]
[assembly: MelonGame("Keepsake", "Jump Space")]

/// <summary>
/// The mod as MelonLoader starts it: sets everything up, then drives V2T's parts every frame.
/// The Harmony patches are applied by MelonLoader itself.
/// </summary>
public sealed class V2TMod : MelonMod
{
    public static V2TMod Instance { get; private set; }

    private VoiceModule _voice;
    private Dictation _stt;
    private int _talkVk, _toggleVk;
    /// <summary>
    /// Last frame's talk and toggle states, used to detect the press edge. _menuPress marks a talk
    /// press that went to the language menu; that press stays out of talking until the key is
    /// released.
    /// </summary>
    private bool _talkWas, _toggleWas, _menuPress;
    private float _sessionAt;
    private Dictionary<string, string> _members;   // id -> name in the session; null outside one
    /// <summary>
    /// True from joining until the first non-empty roster, which is then reported whole rather than
    /// as joins.
    /// </summary>
    private bool _rosterDue;

    /// <summary>The microphone speech to text records from; null until it is open.</summary>
    public string MicName => _stt?.MicName;

    public override void OnInitializeMelon()
    {
        Instance = this;
        // Preferences are loaded first because the steps below read their values.
        Prefs.Load();
        TalkMode.Init();
        InputMode.Init();
        _voice = new VoiceModule();
        _voice.Init();

        string user = MelonEnvironment.UserDataDirectory;
        PlayerMutes.Init(Path.Combine(user, "V2T-muted-players.txt"));
        PlayerVolumes.Init(Path.Combine(user, "V2T-player-volumes.txt"));
        RecentPlayers.Init(Path.Combine(user, "V2T-recent-players.txt"));

        string dataDir = DataDir.Resolve(typeof(V2TMod).Assembly.Location, MelonEnvironment.ModsDirectory);
        NativeSetup.Ensure(dataDir);

        GameTerms.Log = s => MelonLogger.Msg(s);
        GameTerms.Verbose = () => Prefs.Verbose.Value;
        GameTerms.Enabled = () => Prefs.GameWords.Value;
        GameTerms.LoadAsync(MelonEnvironment.GameRootDirectory);

        if (Prefs.CheckForUpdates.Value) UpdateCheck.Start(Info.Version, s => MelonLogger.Msg(s));
        if (VoiceModule.WantHint) VoiceHud.ShowHint(Info.Version, Info.Author);

        _talkVk = Hotkey.Resolve(Prefs.PushToTalkKey.Value);
        _toggleVk = Hotkey.Resolve(Prefs.TextToggleKey.Value);
        if (_talkVk <= 0) MelonLogger.Warning("PushToTalkKey \"" + Prefs.PushToTalkKey.Value + "\" is no key V2T knows");
        // The keyboard hook is installed only when the preference asks for it, using the talk key
        // resolved above.
        if (Prefs.SuppressKeyFromGame.Value && !KeySuppressor.Install(_talkVk))
            MelonLogger.Warning("the keyboard hook for SuppressKeyFromGame could not be installed");

        _stt = new Dictation();
        _stt.Start(dataDir);
        MelonLogger.Msg($"V2T {Info.Version} ready: talk key {Prefs.TalkKeyName}, speech to text toggle {Prefs.TextToggleKeyName}, "
                        + $"language {Languages.Current}, models in {dataDir}");
    }

    public override void OnUpdate()
    {
        Perf.FrameStart();
        Perf.Total(Frame);
    }

    private void Frame()
    {
        float now = Time.unscaledTime;
        TrackSession(now);
        bool keyDown = Keys();
        bool talking = false;
        // talking is set inside the lambda, so its value depends on Measure running the lambda
        // before the voice line reads it.
        Perf.Measure("speech to text", () => talking = _stt.Update(keyDown));
        Perf.Measure("voice", () => _voice.Update(talking, TalkMode.VoiceEnabled, InputMode.IsVoiceActivated));
        ChatFeed.Tick();
        GameUi.Tick();
        GameVoiceBalance.Tick();
        PlayerLevels.Tick();
        LevelGate.Tick();
        NativeEos.Tick(now);
        CrewShare.Tick(now);
        Perf.Measure("browser", BrowserUi.Tick);
        BrowserUi.CrewCardsTick();
        if (BrowserUi.EscOpen) VoiceHud.DismissHint();
    }

    // The talk key (with Ctrl: the language menu) and the speech-to-text toggle key. Returns
    // whether the talk key is held for talking.
    private bool Keys()
    {
        // With RequireGameFocus off, focus counts as true and the keys work whatever window is in
        // front.
        bool focus = !Prefs.RequireGameFocus.Value || Hotkey.GameHasFocus();
        bool typing = ChatBridge.IsTyping();
        KeySuppressor.SetActive(focus && !typing);
        // Typing in chat disables both keys; KeySuppressor.Held also counts the talk key as held.
        bool talk = focus && !typing && _talkVk > 0 && (Hotkey.IsDown(_talkVk) || KeySuppressor.Held);
        bool toggle = focus && !typing && _toggleVk > 0 && Hotkey.IsDown(_toggleVk);

        if (toggle && !_toggleWas)
        {
            TalkMode.SetText(!TalkMode.TextEnabled);
            Hud.FlashNote("SPEECH TO TEXT " + (TalkMode.TextEnabled ? "ON" : "OFF"));
        }
        _toggleWas = toggle;

        // 0x11 is the Windows virtual-key code for Control, so Ctrl with a fresh talk press opens
        // the language menu instead of talking.
        if (talk && !_talkWas && Hotkey.IsDown(0x11))
        {
            _menuPress = true;
            // The first Ctrl press only shows the menu. Later presses while it is visible step to
            // the next language and wrap: with three languages at index 2, (2+1)%3 gives index 0.
            if (Hud.MenuVisible && Languages.HasChoice)
                SelectLanguage(Languages.All[(Languages.Index + 1) % Languages.Count]);
            Hud.ShowMenu();
        }
        if (!talk) _menuPress = false;
        _talkWas = talk;
        // Once a press has opened the menu, this returns false until the talk key is released,
        // even if Ctrl is let go first.
        return talk && !_menuPress;
    }

    // Joining and leaving a session, and who comes and goes while you are in one.
    private void TrackSession(float now)
    {
        // Runs at most every half second of unscaled time; _sessionAt starts at 0, so the first
        // frame checks.
        if (now < _sessionAt) return;
        _sessionAt = now + 0.5f;
        var roster = ChatBridge.SessionMembers();
        bool inSession = roster != null;
        Hud.SetInSession(inSession);
        // Entering or leaving a session clears the per-session caches and saves recent players;
        // the save is forced only when leaving.
        if (inSession != (_members != null))
        {
            ChatFeed.Forget();
            VoiceNames.Forget();
            VoicePeers.Forget();
            VoiceTransport.Forget();
            PlayerLevels.Forget();
            GameSession.Forget();
            RecentPlayers.Save(DateTime.UtcNow, force: !inSession);
            MelonLogger.Msg(inSession ? "[session] joined a session" : "[session] left the session");
            // An empty dictionary inside a session and null outside it, so the next check compares
            // against nobody.
            _members = inSession ? new Dictionary<string, string>() : null;
            _rosterDue = inSession;
            if (inSession && UpdateCheck.Result == UpdateCheck.State.Newer) ChatFeed.NoteUpdate(UpdateCheck.Latest);
        }
        // Returning here keeps _members, so a teardown's empty list does not report everyone as
        // leaving.
        if (!inSession || roster.Count == 0) return;   // an empty list is a lobby being torn down

        var seen = new Dictionary<string, string>();
        foreach (var (id, name) in roster) seen[id] = name;
        // Only ids are compared, so a renamed player is no change. For example, members {a,b} and
        // roster {a,c} have equal counts, but c is new, so c is reported as joining and b as
        // leaving.
        bool changed = seen.Count != _members.Count || seen.Keys.Any(id => !_members.ContainsKey(id));
        if (_rosterDue)
        {
            _rosterDue = false;
            ChatFeed.NoteRoster(seen.Values.Where(n => !string.IsNullOrWhiteSpace(n)).ToList());
        }
        else if (changed)
        {
            foreach (var m in seen) if (!_members.ContainsKey(m.Key)) ChatFeed.NoteJoin(m.Value);
            foreach (var m in _members) if (!seen.ContainsKey(m.Key)) ChatFeed.NoteLeave(m.Value);
        }
        // Roster ids go through Roster.ExtractId, which falls back to the raw id when it gives
        // null.
        if (changed) RecentPlayers.Note(roster.Select(m => (Roster.ExtractId(m.Id) ?? m.Id, m.Name)), VoicePeers.LocalKey, DateTime.UtcNow);
        RecentPlayers.Save(DateTime.UtcNow);
        _members = seen;
    }

    public override void OnLateUpdate()
    {
        Perf.Total(() =>
        {
            BrowserUi.LateTick();
            BrowserUi.CrewCardsLate();
            BrowserUi.ChatFieldLate();
            BrowserUi.TypingFieldLate();
        });
    }

    public override void OnGUI()
    {
        Perf.Total(() =>
        {
            Hud.Draw();
            _voice.OnGUI();
            BrowserUi.Draw();
        });
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        GameVoiceBalance.SceneLoaded();
        GameSession.Forget();
    }

    public override void OnApplicationQuit()
    {
        _voice.Shutdown();
        _stt.Stop();
        KeySuppressor.Uninstall();
        ChatFeed.Restore();
        RecentPlayers.Save(DateTime.UtcNow, force: true);
        MelonPreferences.Save();
    }

    /// <summary>Makes this key the talk key from now on and saves it; false for a key V2T does not know.</summary>
    public bool SetTalkKey(string keyName)
    {
        int vk = Hotkey.Resolve(keyName);
        if (vk <= 0) return false;
        Prefs.PushToTalkKey.Value = keyName;
        // A failed save is ignored; the new key still applies for this run.
        try { MelonPreferences.Save(); } catch { }
        _talkVk = vk;
        // Setting _talkWas also keeps Keys from treating the still-held key as a fresh press, so
        // Ctrl cannot open the menu with it.
        _talkWas = _menuPress = Hotkey.IsDown(vk);   // a press that picks it is no talk: that begins at its next press
        if (Prefs.SuppressKeyFromGame.Value) KeySuppressor.Install(vk);
        MelonLogger.Msg("talk key -> " + Prefs.TalkKeyName);
        return true;
    }

    /// <summary>Makes this key the speech-to-text toggle from now on and saves it; false for a key V2T does not know.</summary>
    public bool SetTextToggleKey(string keyName)
    {
        int vk = Hotkey.Resolve(keyName);
        if (vk <= 0) return false;
        Prefs.TextToggleKey.Value = keyName;
        try { MelonPreferences.Save(); } catch { }
        _toggleVk = vk;
        _toggleWas = Hotkey.IsDown(vk);   // a press that picks it toggles nothing
        MelonLogger.Msg("speech-to-text toggle key -> " + Prefs.TextToggleKeyName);
        return true;
    }

    /// <summary>The language you speak from now on (saved).</summary>
    public void SelectLanguage(string code)
    {
        Languages.Select(code);
        MelonLogger.Msg("[stt] language -> " + Languages.DisplayName(Languages.Current));
    }
}
