/*
 * Tests live voice between the local player and a crewmate who runs V2T, using an Epic P2P
 * interface. Incoming voice packets are built by hand, delivered, and traced to the playback file,
 * and outgoing packets are read back from the P2P interface. It also clicks the Control Panel
 * switches next to the Esc menu and checks that each setting changes what is drawn, what the game
 * logs or the sound engine's volume value, and that it is saved. Each test restores its
 * preferences and closes the menu in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Il2Cpp;
using Il2CppEpic.OnlineServices;
using Il2CppSteamworks;
using MelonLoader.Utils;
using StandIn;
using UnityEngine;
using Xunit;

namespace V2T.Tests;

/// <summary>Live voice between crewmates who run V2T, and the Control Panel's switches.</summary>
public class VoiceTests
{
    public VoiceTests() => ModHost.Start();

    // The loudest sample the speakers were given (the playback file: 16-bit PCM or 32-bit float).
    private static double Peak(string wav)
    {
        var b = File.ReadAllBytes(wav);
        // Byte 20 of a WAV header is the audio format field, where 3 means IEEE float. Samples are
        // read from offset 44, after the standard header.
        bool floats = BitConverter.ToInt16(b, 20) == 3;
        double peak = 0;
        for (int i = 44; i + 4 <= b.Length; i += floats ? 4 : 2)
            peak = Math.Max(peak, Math.Abs(floats ? BitConverter.ToSingle(b, i) : BitConverter.ToInt16(b, i) / 32768.0));
        return peak;
    }

    // A V2T voice packet: type 0, sequence, fragment 0 of 1, then one Steam voice frame of 16 kHz samples.
    private static byte[] VoicePacket(ushort seq, short[] pcm)
    {
        // There are 17 bytes of header before the samples. A 320-sample frame gives a 657-byte
        // packet.
        var p = new byte[17 + pcm.Length * 2];
        // Byte 0 is left at 0 (the voice type). The sequence number is little-endian in bytes 1
        // and 2, byte 3 is fragment 0 and byte 4 gives 1 fragment.
        p[1] = (byte)seq; p[2] = (byte)(seq >> 8); p[4] = 1;
        Encoding.ASCII.GetBytes("SVF1").CopyTo(p, 5);
        // The sample rate and then the sample count, each as 4 bytes after the "SVF1" tag.
        BitConverter.GetBytes(16000).CopyTo(p, 9);
        BitConverter.GetBytes(pcm.Length).CopyTo(p, 13);
        Buffer.BlockCopy(pcm, 0, p, 17, pcm.Length * 2);
        return p;
    }

    [Fact]
    public void ACrewmateWithV2TIsHeardAndYourVoiceGoesToHer()
    {
        // The P2P interface belongs to the local player's Epic session, and Ana is added as a peer
        // so packets can be delivered from her and sent to her.
        var p2p = EpicSessions.Start(GameWorld.LocalId).GetP2PInterface();
        var ana = new GameWorld.Crewmate("Ana", 5);
        var anaId = ProductUserId.FromString(ana.Id);
        p2p.AddPeer(anaId);
        // Any open session is left first, so the new session is hosted with Ana already in the
        // crew.
        if (GameWorld.InSession) GameWorld.Leave();
        string speakers = Path.Combine(MelonEnvironment.Root, "speakers.wav");
        NativeControl.SetPlayback(speakers);
        GameWorld.Host("Voices", ana);
        try
        {
            ModHost.Run(1);
            // Ana runs V2T: her name, then a second of her voice, a frame each 20 ms.
            p2p.Deliver(anaId, "V2TVOICE", 231, new byte[] { 1 }.Concat(Encoding.UTF8.GetBytes("Ana")).ToArray());
            for (ushort f = 0; f < 50; f++)
            {
                // Frame f holds samples f×320 to f×320+319, which is 20 ms at 16 kHz, so the 220
                // Hz sine continues across frames. The 50 frames make one second.
                var pcm = Enumerable.Range(f * 320, 320).Select(i => (short)(8000 * Math.Sin(i * 2 * Math.PI * 220 / 16000))).ToArray();
                p2p.Deliver(anaId, "V2TVOICE", 231, VoicePacket(f, pcm));
                ModHost.Run(0.02);
            }
            // The tone was sent at 8000 of 32768, a peak of about 0.24, so anything above 0.05
            // shows it was played.
            Assert.True(ModHost.RunUntil(() => File.Exists(speakers) && Peak(speakers) > 0.05, 5), "her voice reached the speakers");

            // You talk: your voice goes to her.
            SteamUser.MicrophoneWav = ModHost.Tone(3);
            ModHost.Hold(ModHost.TalkKey, 1);
            // At least one packet on the V2T voice socket has to start with the voice type byte.
            Assert.Contains(p2p.SentTo(anaId), p => p.SocketName == "V2TVOICE" && p.Data[0] == 0);
        }
        finally
        {
            SteamUser.MicrophoneWav = null;
            NativeControl.SetPlayback(null);
            GameWorld.Leave();
            ModHost.Run(0.6);
        }
    }

    // In a session with the Esc menu open, and so V2T's Control Panel beside it.
    private static void EscMenu()
    {
        if (!GameWorld.InSession) GameWorld.Host("Panel");
        if (GameWorld.Browser.IsOpen) GameWorld.Browser.Close(true);   // the Esc menu alone, no lobby screen
        GameWorld.OpenEscMenu();
        // Waits long enough that the frames drawn afterward include the Control Panel.
        ModHost.Run(0.6);   // what is drawn from now on is the Esc menu's
    }

    [Fact]
    public void ASwitchInTheEscMenusControlPanelChangesAndSavesItsSetting()
    {
        EscMenu();
        try
        {
            ModHost.Click("V2T chat panel");
            // The first click turns the setting off, and the file is checked to make sure it was
            // saved at once.
            Assert.False(Prefs.ChatHud.Value);
            Assert.Contains("ChatHud = false", File.ReadAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg")));
            ModHost.Click("V2T chat panel");
            Assert.True(Prefs.ChatHud.Value);
        }
        finally
        {
            GameWorld.CloseEscMenu();
        }
    }

    [Fact]
    public void WithCrewCardsOffTheCommsPanelSwitchShowsAndHidesV2TsCommsPanel()
    {
        Prefs.CrewCards.Value = false;
        EscMenu();
        try
        {
            GameWorld.CloseEscMenu();
            ModHost.Run(0.3);
            // With crew cards off, a non-empty comms rect shows that V2T's own comms panel is
            // drawn.
            Assert.NotEqual(Rect.zero, Hud.CommsRectLast);
            Assert.False(ModHost.Shows("ACTIVE"), "V2T's card-style panel, not the plain one");
            GameWorld.OpenEscMenu();
            // This switch controls Prefs.ShowHud, and the finally block sets it back to true.
            ModHost.Click("Comms panel");
            GameWorld.CloseEscMenu();
            ModHost.Run(0.3);
            Assert.Equal(Rect.zero, Hud.CommsRectLast);
        }
        finally
        {
            Prefs.ShowHud.Value = Prefs.CrewCards.Value = true;
            GameWorld.CloseEscMenu();
        }
    }

    [Fact]
    public void WithGameMessagesSwitchedOffTheGameShowsItsOwnEventLinesAgainAtOnce()
    {
        EscMenu();
        try
        {
            GameWorld.LogEvent("Ilse found Med stim");
            ModHost.Run(0.1);
            // V2T's chat panel takes over the game's event line by cutting its lifetime to almost
            // nothing.
            Assert.True(GameWorld.Log.Last().m_LogentryType.m_LifeTime < 0.1f, "taken over by V2T's chat panel");
            ModHost.Click("Game messages in chat");
            // With the switch off, the game's last line goes back to a 10-second lifetime at once.
            Assert.Equal(10f, GameWorld.Log.Last().m_LogentryType.m_LifeTime);
        }
        finally
        {
            Prefs.ChatEventLines.Value = true;
            GameWorld.CloseEscMenu();
        }
    }

    [Fact]
    public void TheBalanceSliderTurnsTheGameDownUnderTheVoicesAndBackAtTheMiddle()
    {
        EscMenu();
        try
        {
            Assert.True(ModHost.RunUntil(() => ModHost.Shows("Game and voice balance"), 3), "the balance row");
            var voiceEnd = ModHost.Drawn("Voice");
            // The "Voice" label sits at the slider's right end, so a press 20 px to its left lands
            // near that end.
            ModHost.Press(new Vector2(voiceEnd.x - 20f, voiceEnd.y + 2f));   // near the Voice end of the slider
            Assert.True(Prefs.GameVoiceBalance.Value > 0.5f);
            ModHost.Run(0.2);
            // The sound engine value under this ID is the one the game's master volume is compared
            // against.
            Assert.True(AkUnitySoundEngine.Rtpc[732857810u] < GameSettings.Get.MasterVolume, "the game's master volume is turned down");
            Prefs.GameVoiceBalance.Value = 0f;
            ModHost.Run(0.2);
            // A balance of 0 puts the value back to exactly the game's master volume.
            Assert.Equal(GameSettings.Get.MasterVolume, AkUnitySoundEngine.Rtpc[732857810u]);
        }
        finally
        {
            Prefs.GameVoiceBalance.Value = 0f;
            GameWorld.CloseEscMenu();
        }
    }
}
