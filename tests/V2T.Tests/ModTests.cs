/*
 * Drives the mod through its MelonLoader entry points the way the game would. It creates the mod
 * once, then runs frames in which a game tick, the update calls and a Layout pass and a Repaint
 * pass of OnGUI happen in order. The tests act through key presses, WAV microphone files and GUI
 * clicks, and then check the game's chat log, the drawn text and the saved preference files.
 * ModHost's static state (the running mod, the temporary root, the Harmony patches) lasts the
 * whole process and is shared by every test class that calls Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Il2Cpp;
using MelonLoader;
using MelonLoader.Utils;
using StandIn;
using UnityEngine;
using Xunit;

namespace V2T.Tests;

/// <summary>The mod as MelonLoader and Unity drive it: created once, then run frame by frame at
/// real-time pace (the microphone stand-in plays its WAV file in real time).</summary>
internal static class ModHost
{
    /// <summary>
    /// Used as Windows virtual-key codes with NativeControl.Press and Release, which is how Hold
    /// sends them.
    /// </summary>
    public const int TalkKey = 0xC0, ToggleKey = 0xBB;   // Backquote and Equals, the defaults
    public static V2TMod Mod { get; private set; }
    /// <summary>
    /// Harmony patches stay on the mod's types for the rest of the process, so a second PatchAll
    /// after Quit and Start would apply them twice.
    /// </summary>
    private static bool _patched;

    /// <summary>Starts the mod, as at game start, if it is not running: updates are not checked
    /// and the English model "hears" whatever words are given.</summary>
    public static V2TMod Start()
    {
        // Reuses the running mod, so every test class constructor can call Start without starting
        // a second instance.
        if (Mod != null) return Mod;
        // The root folder, the preferences file, the model file and the game boot happen only
        // while no session object exists. After Quit the same root is kept, so a restarted mod
        // reads back what was saved at quit.
        if (GameWorld.Session == null)
        {
            MelonEnvironment.Root = Path.Combine(Path.GetTempPath(), "v2t-mod-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"), "[V2T]\nCheckForUpdates = false\n");
            // The model file is written into Mods/V2T under the name the mod loads, with the three
            // words it will transcribe from any sound.
            GgmlModel.Write(Path.Combine(Directory.CreateDirectory(Path.Combine(MelonEnvironment.ModsDirectory, "V2T")).FullName,
                "ggml-small.en-q5_1.bin"), " Fire", " the", " gattling");
            GameWorld.Boot();
        }
        Mod = new V2TMod();
        if (!_patched) Mod.HarmonyInstance.PatchAll(typeof(V2TMod).Assembly);   // once a process, as MelonLoader does
        _patched = true;
        Mod.OnInitializeMelon();
        return Mod;
    }

    public static void Quit()
    {
        // After this, Mod is null, so the next Start builds a fresh V2TMod, as at a new game
        // launch.
        Mod.OnApplicationQuit();
        Mod = null;
    }

    /// <summary>Runs frames for this long; GUI.Drawn then holds the last frame's drawing.</summary>
    public static void Run(double seconds)
    {
        // Uses wall-clock time, not Time.Advance, because the microphone WAV plays in real time.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // The do-while runs at least one frame, even for 0 seconds. Each frame takes about 20 ms
        // and moves game time forward by 0.02 s.
        do
        {
            Thread.Sleep(20);
            Time.Advance(0.02f);
            GameWorld.Tick();
            Mod.OnUpdate();
            Mod.OnLateUpdate();
            // Cleared before the Layout pass, so Drawn ends up holding the text of both passes of
            // this frame only.
            GUI.Drawn.Clear();
            Event.current = new Event { type = EventType.Layout };
            Mod.OnGUI();
            Event.current = new Event { type = EventType.Repaint };
            Mod.OnGUI();
        } while (DateTime.UtcNow < end);
    }

    /// <summary>Runs frames until the condition holds (or the time is up); whether it held.</summary>
    public static bool RunUntil(Func<bool> done, double seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) Run(0.02);
        // Checks again after the loop, so the result is the condition's state at the end, even
        // when time ran out between checks.
        return done();
    }

    /// <summary>
    /// A case-insensitive substring match over everything drawn in the last frame.
    /// </summary>
    public static bool Shows(string text) => GUI.Drawn.Any(d => d.Text != null && d.Text.Contains(text, StringComparison.OrdinalIgnoreCase));

    /// <summary>A click (mouse down, then up) at this screen point, then a few frames.</summary>
    public static void Press(Vector2 at)
    {
        // Sent as bare events, without the Layout pass, then Run(0.1) gives about five frames for
        // the click to take effect.
        foreach (var t in new[] { EventType.MouseDown, EventType.MouseUp })
        {
            Event.current = new Event { type = t, mousePosition = at, button = 0 };
            Mod.OnGUI();
        }
        Run(0.1);
    }

    /// <summary>
    /// Last picks the Repaint pass's rect. It throws if the text was not drawn, so Click waits for
    /// Shows first.
    /// </summary>
    public static Rect Drawn(string text) => GUI.Drawn.Last(d => d.Text == text).Rect;

    /// <summary>Waits for this text to be drawn, then clicks it.</summary>
    public static void Click(string text)
    {
        Assert.True(RunUntil(() => Shows(text), 3), "shown: " + text);
        Press(Drawn(text).center);
    }

    /// <summary>Whether the Hud's status (drawn at HudX/HudY: the stand-in game's chat field has no
    /// screen rect) reads this.</summary>
    public static bool StatusShows(string text) => GUI.Drawn.Any(d => d.Text != null && d.Text.Contains(text)
        && Math.Abs(d.Rect.y - Screen.height * Prefs.HudY.Value / 100f) < 2f);

    /// <summary>A WAV file (16 kHz, 16-bit mono) of a voice-loud tone, after this much silence.</summary>
    public static string Tone(double seconds, double silenceBefore = 0)
    {
        // The file name holds both arguments, so equal calls overwrite the same file.
        string path = Path.Combine(MelonEnvironment.Root, $"tone-{seconds}-{silenceBefore}.wav");
        // At 16000 samples per second, Tone(3) gives n = 48000, and Tone(1.2, silenceBefore: 0.5)
        // gives lead = 8000 and n = 27200.
        int lead = (int)(16000 * silenceBefore), n = lead + (int)(16000 * seconds);
        using var w = new BinaryWriter(File.Create(path));
        // This is the standard 44-byte RIFF/WAVE header. The RIFF size is 36 plus the data bytes,
        // so Tone(3) writes 96036 and 96000.
        w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8); w.Write(16);
        // PCM format 1, one channel, 16000 Hz, a byte rate of 32000 (16000 × 2), 2-byte frames and
        // 16 bits per sample.
        w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(n * 2);
        // A 220 Hz sine at amplitude 8000 of 32767, which is loud enough to count as voice. The
        // lead samples are zeros.
        for (int i = 0; i < n; i++) w.Write(i < lead ? (short)0 : (short)(8000 * Math.Sin(i * 2 * Math.PI * 220 / 16000)));
        return path;
    }

    /// <summary>Holds a key for this long, running frames.</summary>
    public static void Hold(int vk, double seconds)
    {
        NativeControl.Press(vk);
        Run(seconds);
        NativeControl.Release(vk);
        // The short run after the release lets the mod see the key come up before the caller
        // asserts.
        Run(0.05);
    }

    public static List<string> ChatLines() => GameWorld.Log.Select(e => e.m_LogText).ToList();
}

public class ModTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this runs before each one. It clears the
    /// microphone and makes sure a session with Zedediah (level 3) exists.
    /// </summary>
    public ModTests()
    {
        ModHost.Start();
        NativeControl.SetMicrophone(null);
        if (!GameWorld.InSession) GameWorld.Host("Test crew", new GameWorld.Crewmate("Zedediah", 3));
        // Gives the mod time to open the microphone and pick up the session before the test acts.
        ModHost.Run(0.6);
    }

    [Fact]
    public void StartsThenRunsFramesAndQuitsAsTheHostDrivesIt()
    {
        Assert.Same(ModHost.Mod, V2TMod.Instance);
        Assert.True(ModHost.RunUntil(() => ModHost.Mod.MicName != null, 3), "the microphone opened");
        Assert.True(Hud.InSession);
        Assert.Contains(ChatFeed.Snapshot(), l => l.Text.StartsWith("In this lobby"));

        GameWorld.Arrive(new GameWorld.Crewmate("Bo", 2));
        ModHost.Run(0.6);
        Assert.Contains(ChatFeed.Snapshot(), l => l.Text == "Bo joined the game");

        ModHost.Quit();
        string user = MelonEnvironment.UserDataDirectory;
        Assert.Contains("PushToTalkKey", File.ReadAllText(Path.Combine(user, "MelonPreferences.cfg")));
        // The recent-players file is written at quit, with a tab before each name.
        Assert.Contains("\tBo", File.ReadAllText(Path.Combine(user, "V2T-recent-players.txt")));

        ModHost.Start();                              // the game starts again
        ModHost.Run(0.6);
        GameWorld.Leave();
        ModHost.Run(0.6);
        Assert.False(Hud.InSession);
        // Leaving the session empties the chat feed and ends the Hud's session state.
        Assert.Equal(0, ChatFeed.Count);
    }

    [Fact]
    public void HoldingTheTalkKeySendsWhatYouSayToTheChatAsYourMessage()
    {
        int before = GameWorld.Log.Count;
        NativeControl.SetMicrophone(ModHost.Tone(3));
        // The key is held for 1.2 s of the 3 s tone, so the recording is cut off by the release.
        ModHost.Hold(ModHost.TalkKey, 1.2);

        // whisper hears "Fire the gattling"; the game's word is Gatling
        Assert.True(ModHost.RunUntil(() => GameWorld.Log.Count > before, 15), "a chat line arrived");
        // The local name is followed by a closing color tag, and the line ends with the corrected
        // word.
        Assert.EndsWith(GameWorld.LocalName + "</color>: Fire the Gatling", ModHost.ChatLines().Last());
        Assert.True(ModHost.StatusShows("Fire the Gatling"), "the Hud shows the message sent");
    }

    [Theory]
    [InlineData(0.03, true, "too short")]       // under MinHoldMs
    [InlineData(0.8, false, "silence")]         // the microphone heard nothing
    public void APressThatCannotBeTranscribedEndsInARejectionNotAMessage(double hold, bool sound, string why)
    {
        int before = GameWorld.Log.Count;
        NativeControl.SetMicrophone(sound ? ModHost.Tone(3) : null);
        ModHost.Hold(ModHost.TalkKey, hold);
        Assert.True(ModHost.RunUntil(() => ModHost.StatusShows("⚠ " + why), 3), "the Hud says: " + why);
        // A further second makes sure no message arrives late after the rejection.
        ModHost.Run(1);
        Assert.Equal(before, GameWorld.Log.Count);
    }

    [Fact]
    public void WithSpeechToTextToggledOffTheTalkKeyTypesNothing()
    {
        int before = GameWorld.Log.Count;
        // The first press switches text off and the last one switches it back on. The log count is
        // checked only after both.
        ModHost.Hold(ModHost.ToggleKey, 0.1);
        Assert.False(TalkMode.TextEnabled);
        NativeControl.SetMicrophone(ModHost.Tone(3));
        ModHost.Hold(ModHost.TalkKey, 1);
        ModHost.Run(2);
        ModHost.Hold(ModHost.ToggleKey, 0.1);
        Assert.True(TalkMode.TextEnabled);
        Assert.Equal(before, GameWorld.Log.Count);
    }

    [Fact]
    public void VoiceActivatedSpeechOpensAndClosesTheMessageWithoutTheKey()
    {
        int before = GameWorld.Log.Count;
        InputMode.Set(InputMode.VoiceActivated);
        try
        {
            // Half a second of silence comes before 1.2 s of tone, so voice activation has to both
            // open the message and close it without any key.
            NativeControl.SetMicrophone(ModHost.Tone(1.2, silenceBefore: 0.5));
            Assert.True(ModHost.RunUntil(() => GameWorld.Log.Count > before, 15), "a chat line arrived");
            Assert.EndsWith("Fire the Gatling", ModHost.ChatLines().Last());
        }
        finally { InputMode.Set(InputMode.PushToTalk); }
    }

    [Fact]
    public void WithSuppressKeyFromGameTheGameNeverSeesTheTalkKeyButV2TStillDoes()
    {
        int before = GameWorld.Log.Count;
        Prefs.SuppressKeyFromGame.Value = true;
        try
        {
            Assert.True(ModHost.Mod.SetTalkKey("Backquote"));   // a key change installs the hook
            NativeControl.SetMicrophone(ModHost.Tone(3));
            // Press returns whether the game received the key, so false means the hook swallowed
            // it.
            Assert.False(NativeControl.Press(ModHost.TalkKey), "the hook swallowed the key");
            ModHost.Run(1.2);
            Assert.False(NativeControl.Release(ModHost.TalkKey));
            Assert.True(ModHost.RunUntil(() => GameWorld.Log.Count > before, 15), "a chat line arrived");
        }
        finally
        {
            Prefs.SuppressKeyFromGame.Value = false;
            // The hook is removed, along with the preference, so later tests see the key reach the
            // game again.
            KeySuppressor.Uninstall();
        }
    }

    [Fact]
    public void ATalkKeyPickedInTheControlPanelIsSwallowedFromItsNextPressOn()
    {
        int before = GameWorld.Log.Count;
        Prefs.SuppressKeyFromGame.Value = true;
        try
        {
            Assert.True(ModHost.Mod.SetTalkKey("Backquote"));
            // The test needs the Esc menu alone.
            if (GameWorld.Browser.IsOpen) GameWorld.Browser.Close(true);   // the Esc menu alone, no lobby screen
            GameWorld.OpenEscMenu();
            // Clicking the button labelled with the key's printed character puts that binding into
            // listening mode.
            ModHost.Click("`");                  // the talk key's button: listening
            NativeControl.Press(0x78);           // F9
            ModHost.Run(0.1);
            Assert.Equal("F9", Prefs.PushToTalkKey.Value);
            // F9 was not yet the talk key when it went down, so the game saw the press and must
            // also see the release.
            Assert.True(NativeControl.Release(0x78), "the press that picked it comes up as it went down");
            GameWorld.CloseEscMenu();
            ModHost.Run(0.1);
            NativeControl.SetMicrophone(ModHost.Tone(3));
            Assert.False(NativeControl.Press(0x78), "from then on the game never sees it");
            ModHost.Run(1.2);
            Assert.False(NativeControl.Release(0x78));
            Assert.True(ModHost.RunUntil(() => GameWorld.Log.Count > before, 15), "one talk, ended by the release");
        }
        finally
        {
            // Restores the Backquote binding before the hook is removed.
            ModHost.Mod.SetTalkKey("Backquote");
            Prefs.SuppressKeyFromGame.Value = false;
            KeySuppressor.Uninstall();
        }
    }

    [Fact]
    public void TheKeyPressThatPicksTheToggleKeyTogglesNothing()
    {
        if (GameWorld.Browser.IsOpen) GameWorld.Browser.Close(true);   // the Esc menu alone, no lobby screen
        GameWorld.OpenEscMenu();
        try
        {
            ModHost.Click("=");                  // the toggle key's button: listening
            // A full press and release of F9 while listening sets the binding.
            ModHost.Hold(0x78, 0.2);             // F9
            Assert.Equal("F9", Prefs.TextToggleKey.Value);
            Assert.True(TalkMode.TextEnabled, "picking it is no press");
            ModHost.Hold(0x78, 0.1);
            Assert.False(TalkMode.TextEnabled, "its next press toggles");
        }
        finally
        {
            GameWorld.CloseEscMenu();
            // Restores the default toggle key and turns text back on, whatever the test left
            // behind.
            ModHost.Mod.SetTextToggleKey("Equals");
            TalkMode.SetText(true);
        }
    }

    [Fact]
    public void NativesThatAnUpdateChangedAreStagedAgainAtStart()
    {
        // The test's own native DLLs, in the folder they are loaded from.
        string probe = Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64");
        string mod = Path.Combine(MelonEnvironment.Root, "updated"), mine = Path.Combine(mod, "runtimes", "win-x64");
        string kept = Directory.CreateDirectory(Path.Combine(MelonEnvironment.Root, "staged-before")).FullName;
        Directory.CreateDirectory(mine);
        foreach (var f in Directory.GetFiles(probe, "*.dll"))
        {
            File.Copy(f, Path.Combine(kept, Path.GetFileName(f)));
            // Each copy is one byte longer, so a file that has been staged can be told apart by
            // its length alone.
            File.WriteAllBytes(Path.Combine(mine, Path.GetFileName(f)), File.ReadAllBytes(f).Append((byte)0).ToArray());
        }
        try
        {
            // Ensure copies the mod folder's changed natives over the loaded ones, so whisper.dll
            // in the probe folder takes on the longer length.
            Assert.True(NativeSetup.Ensure(mod));
            Assert.Equal(new FileInfo(Path.Combine(mine, "whisper.dll")).Length, new FileInfo(Path.Combine(probe, "whisper.dll")).Length);
        }
        finally
        {
            // Puts the original DLLs back, overwriting the staged ones, for the rest of the
            // process.
            foreach (var f in Directory.GetFiles(kept)) File.Copy(f, Path.Combine(probe, Path.GetFileName(f)), true);
        }
    }

    [Fact]
    public void RebindingTakesKnownKeysOnlyAndKeepsThem()
    {
        // An unknown name is refused and the binding stays as it was.
        Assert.False(ModHost.Mod.SetTalkKey("NoSuchKey"));
        Assert.Equal("Backquote", Prefs.PushToTalkKey.Value);
        Assert.True(ModHost.Mod.SetTextToggleKey("F9"));
        try
        {
            // A successful rebind is written to the preferences file at once, as a quoted string.
            Assert.Contains("TextToggleKey = \"F9\"", File.ReadAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg")));
            ModHost.Hold(0x78, 0.1);   // F9 now toggles
            Assert.False(TalkMode.TextEnabled);
            ModHost.Hold(0x78, 0.1);
            Assert.True(TalkMode.TextEnabled);
        }
        finally { ModHost.Mod.SetTextToggleKey("Equals"); }
    }

    [Theory]
    [InlineData("tell Zedidiah to jump", "tell Zedediah to jump")]    // two letters off a long name
    [InlineData("zedediah, come here", "Zedediah, come here")]        // as the name is written
    [InlineData("Mark the ship", "Mark the ship")]                    // the name is too short to snap to
    [InlineData("tell Fredediah hi", "tell Fredediah hi")]            // not the same first letter
    public void CrewNamesAreSnappedCautiously(string heard, string sent)
        => Assert.Equal(sent, Dictation.SnapNames(heard, new List<string> { "Zedediah", "Marc" }));
}
