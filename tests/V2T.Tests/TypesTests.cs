/*
 * Checks key names, the saved language list, the host level gate and Steam voice compression
 * against a running mod. Each test changes preferences and restores them in a finally block, so
 * the shared mod stays in its default state for the other test classes. The level gate test hosts
 * and joins sessions and runs frames until the warning and the removal appear in chat.
 */
using System;
using System.IO;
using System.Linq;
using Il2Cpp;
using Il2CppSteamworks;
using MelonLoader;
using MelonLoader.Utils;
using StandIn;
using Xunit;

namespace V2T.Tests;

/// <summary>Keys by name, the spoken language, the host's seat and Steam voice.</summary>
public class TypesTests
{
    /// <summary>
    /// Only starts the mod if it is not already running. Unlike ModTests, it does not host a
    /// session.
    /// </summary>
    public TypesTests() => ModHost.Start();

    [Fact]
    public void AKeyNameResolvesPrintsAndReadsBack()
    {
        // The current binding is kept so the finally block can restore it.
        string talk = Prefs.PushToTalkKey.Value;
        try
        {
            Assert.Equal("`", Prefs.TalkKeyName);          // Backquote, shown as what it prints
            Prefs.PushToTalkKey.Value = "F8";
            Assert.Equal("F8", Prefs.TalkKeyName);         // it prints nothing: its name
            // Zero is the result for a name that does not resolve.
            Assert.Equal(0, Hotkey.Resolve("NoSuchKey"));
            Assert.Equal("Backquote", Hotkey.NameFor(Hotkey.Resolve("`")));
            Assert.Equal(0x7C, Hotkey.Resolve(Hotkey.NameFor(0x7C)));
            // NameFor has no name for this code, yet the text it gives still resolves back to the
            // same code.
            Assert.Equal(0xE2, Hotkey.Resolve(Hotkey.NameFor(0xE2)));   // a key without a name, as 0xE2
        }
        finally { Prefs.PushToTalkKey.Value = talk; }
    }

    [Fact]
    public void TheLanguageChosenIsSavedAndIsTheOneLanguagesReports()
    {
        Assert.Equal(42, Languages.Count);                 // one language in the preferences offers all
        Prefs.Languages.Value = "en,nl,de";
        try
        {
            // Selecting a language saves it at the front of the saved list.
            ModHost.Mod.SelectLanguage("de");
            // Reloading from disk checks what a new start would see, not only the value held in
            // memory.
            MelonPreferences.Load();                       // as read at the next start
            Assert.StartsWith("Languages = \"de,", File.ReadAllLines(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"))
                .Single(l => l.StartsWith("Languages")));
            Assert.Equal("de", Languages.Current);
            // The saved order "en,nl,de" and the selected "de" still give All as en, de, nl.
            Assert.Equal(new[] { "en", "de", "nl" }, Languages.All);   // a list keeps its languages, in a steady order
            Assert.Equal("German", Languages.MenuRows()[Languages.Index]);
        }
        finally
        {
            // A single language is restored and saved, so the file matches the default for later
            // runs.
            Prefs.Languages.Value = "en";
            MelonPreferences.Save();
        }
    }

    [Fact]
    public void HostingSwitchesTheLevelGateOnAndJoiningDoesNot()
    {
        // The minimum level is 5 and friends are not let through, so the level-2 host crewmate is
        // below the gate.
        Prefs.HostLevelMin.Value = 5;
        Prefs.HostFriendsWelcome.Value = false;
        try
        {
            var host = new GameWorld.Crewmate("Lowen", 2);
            GameWorld.Lobbies.Add(new GameWorld.Lobby { Session = new Il2CppKeepsake.HyperSpace.Online.Epic.Util.EpicSession { Id = "their-run", Name = "Their run" }, Host = host, Crew = Array.Empty<GameWorld.Crewmate>() });
            GameWorld.Join(GameWorld.Lobbies.Last().Session);
            // As a guest, the test waits 2.5 s and then checks that the gate posted no warning
            // about Lowen.
            Assert.Equal(JoinSeat.Guest, ChatBridge.Seat());
            ModHost.Run(2.5);
            Assert.DoesNotContain(ModHost.ChatLines(), l => l.Contains("Lowen (level 2)"));

            GameWorld.Leave();
            // Hosting with the same crewmate puts the local player in the host seat, where the
            // gate acts.
            GameWorld.Host("Gate", host);
            Assert.Equal(JoinSeat.Host, ChatBridge.Seat());
            Assert.True(ModHost.RunUntil(() => ModHost.ChatLines().Any(l => l.Contains("Lowen (level 2) is outside")), 5), "the gate warned");
            // Removal happens after the warning, so the wait allows it up to 8 more seconds.
            Assert.True(ModHost.RunUntil(() => ChatBridge.FindMember(host.Id) == null, 8), "and removed the player");
        }
        finally
        {
            // Removes the added lobby and restores the gate preferences to a minimum of 1 with
            // friends allowed.
            GameWorld.Lobbies.RemoveAll(l => l.Session.Id == "their-run");
            Prefs.HostLevelMin.Value = 1;
            Prefs.HostFriendsWelcome.Value = true;
        }
    }

    [Fact]
    public void SteamVoiceCarriesTheMicrophoneThroughCompressionAndBack()
    {
        // Steam's microphone reads this 1-second WAV file.
        SteamUser.MicrophoneWav = ModHost.Tone(1);        // 220 Hz at 16 kHz
        Assert.True(VoiceCodec.Init(false));
        VoiceCodec.StartRecording();
        try
        {
            var pcm = new MemoryStream();
            var end = DateTime.UtcNow.AddSeconds(0.6);
            // About 0.6 s of 20 ms polls. Each poll decompresses whatever frame is ready and
            // appends its PCM bytes.
            while (DateTime.UtcNow < end)
            {
                System.Threading.Thread.Sleep(20);
                byte[] frame = VoiceCodec.ReadCompressed();
                if (frame != null) pcm.Write(VoiceCodec.Decompress(frame, frame.Length));
            }
            // The bytes are turned into 16-bit samples, and their count divided by the codec's
            // rate gives the length of audio heard.
            short[] s = new short[pcm.Length / 2];
            Buffer.BlockCopy(pcm.ToArray(), 0, s, 0, s.Length * 2);
            double seconds = (double)s.Length / VoiceCodec.SampleRate;
            Assert.InRange(seconds, 0.5, 0.7);             // heard at real-time pace
            // Counts upward zero crossings. A 220 Hz tone crosses upward about 220 times a second,
            // so 0.6 s gives about 132.
            int rises = Enumerable.Range(1, s.Length - 1).Count(i => s[i - 1] < 0 && s[i] >= 0);
            Assert.InRange(rises / seconds, 210, 230);     // the same tone
            // The tone was written at amplitude 8000, so the peak after the round trip has to stay
            // close to it.
            Assert.InRange(s.Max(), 7500, 8100);           // at the same loudness
            Assert.Null(VoiceCodec.Decompress(new byte[] { 1, 2, 3 }, 3));
            // The corrupt frame shows up as a count in the codec's stats text.
            Assert.Contains("DataCorrupted x1", VoiceCodec.Stats());
        }
        finally
        {
            VoiceCodec.StopRecording();
            SteamUser.MicrophoneWav = null;
        }
    }
}
