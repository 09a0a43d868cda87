/*
 * Exercises the mod's EOS side. Each test calls Start to bring up the mod and an EOS platform,
 * drives the game world by hosting, publishing or joining, and then reads back what the session
 * search, the friend lookup or the P2P interface recorded. Prefs values are static and carry over
 * between tests, so lobby tests put back the preferences they change in finally blocks. Voice
 * tests register peers with AddPeer before sending. They count packets from a baseline taken after
 * Init, because sends to the same peer may already be recorded.
 */
using System;
using System.Linq;
using Il2Cpp;
using Il2CppEpic.OnlineServices;
using Il2CppEpic.OnlineServices.P2P;
using Il2CppEpic.OnlineServices.Platform;
using Il2CppKeepsake.HyperSpace.Online.Epic.Util;
using Il2CppSteamworks;
using UnityEngine;
using Xunit;

namespace V2T.Tests;

/// <summary>Lobby tag, crew sharing, friends and voice packets: the mod's EOS work, with the game
/// hosting and searching lobbies through Epic's (stand-in) library.</summary>
public class EosTests
{
    /// <summary>
    /// This key holds a session's public name. It is a string, so it can be passed to Search as a
    /// key to read and can index the returned Attributes.
    /// </summary>
    private static string NameKey => EpicOnlineService.PublicSessionNameAttributeName.ToString();

    // EOS starts, and the mod runs long enough to find Epic's DLL and hook it.
    private static PlatformInterface Start()
    {
        ModHost.Start();
        // The platform is created for the local player's id, and each test asks the returned
        // handle for the sessions or P2P interface it needs.
        var p = EpicSessions.Start(GameWorld.LocalId);
        ModHost.Run(1.2);
        return p;
    }

    /// <summary>
    /// Gives the EOS id that the game world assigns to a crewmate of this name, so peers and
    /// expected id tails line up with what the game reports for that name.
    /// </summary>
    private static ProductUserId Id(string name) => ProductUserId.FromString(new GameWorld.Crewmate(name).Id);

    [Fact]
    public void HostedLobbyIsListedUnderATaggedNameWithV2TAttributes()
    {
        var sessions = Start().GetSessionsInterface();
        Prefs.HostLevelMin.Value = 3;
        Prefs.HostLevelMax.Value = 8;
        GameWorld.Publish("Deep run", "", GameSettings.Get.CurrentRegion);
        try
        {
            // Search returns only the attributes named after the key list. Single fails if the
            // hosted session, matched by its session id, is listed zero times or more than once.
            var mine = EpicSessions.Search(sessions, NameKey, "V2T", "V2TL").Single(f => f.Id == GameWorld.Session.m_SessionId.Value);
            // The listed name is the typed name, then the level band from Prefs (3 and 8 give "[Lv
            // 3-8]"), then the marker.
            Assert.Equal("Deep run [Lv 3-8]" + NativeEos.Marker, mine.Attributes[NameKey]);
            Assert.Equal("1", mine.Attributes["V2T"]);
            Assert.Equal("3-8", mine.Attributes["V2TL"]);
            // The name without the tag and marker is kept aside, so the mod still has what the
            // player typed.
            Assert.Equal("Deep run", NativeEos.LastBareName);
        }
        finally
        {
            GameWorld.Leave();
            // Restored to 1 and 15, the band other tests expect; the crew test reads 15 back as
            // the maximum.
            Prefs.HostLevelMin.Value = 1;
            Prefs.HostLevelMax.Value = 15;
        }
    }

    [Fact]
    public void WithMarkMyLobbyOffTheLobbyIsListedAsTyped()
    {
        var sessions = Start().GetSessionsInterface();
        Prefs.MarkMyLobby.Value = false;
        GameWorld.Publish("Plain run", "", GameSettings.Get.CurrentRegion);
        try
        {
            // The V2T key is requested even with marking off, so its absence below means it was
            // never published.
            var mine = EpicSessions.Search(sessions, NameKey, "V2T").Single(f => f.Id == GameWorld.Session.m_SessionId.Value);
            Assert.Equal("Plain run", mine.Attributes[NameKey]);
            Assert.False(mine.Attributes.ContainsKey("V2T"));
        }
        finally
        {
            GameWorld.Leave();
            Prefs.MarkMyLobby.Value = true;
        }
    }

    [Fact]
    public void PublishedCrewAndLevelBandAreReadBackByTheBrowsersSearch()
    {
        Start();
        // Only the minimum changes and the maximum stays at 15, so the band read back below is (5,
        // 15).
        Prefs.HostLevelMin.Value = 5;
        GameWorld.Host("Crew night", new GameWorld.Crewmate("Ana", 7), new GameWorld.Crewmate("Bo", 12));
        GameWorld.Publish("Crew night", "", GameSettings.Get.CurrentRegion);
        try
        {
            string id = GameWorld.Session.m_SessionId.Value;
            // Each pass advances time by 1 s, ticks EOS and refreshes the browser. It succeeds
            // once the shared crew has three entries (the local host, Ana and Bo) and gives up at
            // the limit of 20 passed to RunUntil.
            Assert.True(ModHost.RunUntil(() =>
            {
                Time.Advance(1f);
                EpicSessions.Tick();
                GameWorld.Browser.RefreshList();
                return CrewShare.For(id, null)?.Count == 3;
            }, 20));
            var crew = CrewShare.For(id, null);
            // The host comes first, followed by the crewmates in the order Host received them.
            Assert.Equal(new[] { GameWorld.LocalName, "Ana", "Bo" }, crew.Select(m => m.Name));
            Assert.Equal(new[] { true, false, false }, crew.Select(m => m.Host));
            // Crew entries carry only a tail of each EOS id, made by CrewShare.Tail, and the
            // expected value is built the same way.
            Assert.Equal(CrewShare.Tail(Id("Ana").ToString()), crew[1].IdTail);
            Assert.True(CrewShare.LevelsFor(null, GameWorld.LocalId, out int min, out int max));
            Assert.Equal((5, 15), (min, max));
        }
        finally
        {
            GameWorld.Leave();
            Prefs.HostLevelMin.Value = 1;
        }
    }

    [Fact]
    public void SteamFriendsWithAnEpicAccountAreKnownByTheirEpicId()
    {
        Start();
        var cy = Id("Cy").ToString();
        // One friend is mapped to an Epic account and the other is not, so Count must come out as
        // 1.
        SteamFriends.Friends.Add((76561190000000001, "Cy"));
        SteamFriends.Friends.Add((76561190000000002, "Dee"));   // no Jump Space account
        EpicSessions.MapSteamAccount(76561190000000001, cy);
        try
        {
            EpicSessions.Tick();   // any lookup still waiting finishes
            Time.Advance(301f);    // and the next one is due
            FriendLobbies.Refresh();
            EpicSessions.Tick();
            Assert.Equal("Cy", FriendLobbies.FriendFor(cy));
            // Cy must be found both by full EOS id and by its tail, the form crew entries carry.
            Assert.Equal("Cy", FriendLobbies.FriendForTail(CrewShare.Tail(cy)));
            Assert.Equal(1, FriendLobbies.Count);
        }
        finally { SteamFriends.Friends.Clear(); }
    }

    [Fact]
    public void RosterGoesToThatCrewmateOnlyAndARefusedSendCounts()
    {
        var p2p = Start().GetP2PInterface();
        ProductUserId ana = Id("Ana"), bo = Id("Bo"), gone = Id("Gone");
        p2p.AddPeer(ana);
        p2p.AddPeer(bo);
        Assert.True(VoiceTransport.Init());
        Assert.True(VoicePeers.ResolveLocalFromEos());
        // Baselines are taken after Init, because Init or earlier tests may already have sent to
        // these peers.
        int toAna = p2p.SentTo(ana).Count, toBo = p2p.SentTo(bo).Count;

        Assert.True(VoiceTransport.SendRoster(ana.ToString(), ana, new[] { bo.ToString() }));
        var sent = p2p.SentTo(ana).Skip(toAna).Single();
        // Roster packets go on the V2TVOICE socket and channel 231, reliable and ordered. Their
        // first byte is the packet type.
        Assert.Equal(("V2TVOICE", (byte)231, VoiceTransport.TypeRoster, PacketReliability.ReliableOrdered),
                     (sent.SocketName, sent.Channel, sent.Data[0], sent.Reliability));
        // The member ids follow a header of Roster.Header bytes and fill the rest of the packet.
        Assert.Equal(new[] { bo.ToString() }, Roster.Decode(sent.Data, Roster.Header, sent.Data.Length - Roster.Header));
        // Bo is named in the roster, but nothing is sent to him.
        Assert.Equal(toBo, p2p.SentTo(bo).Count);

        int failed = VoiceTransport.SendFailed;
        // "Gone" was never added as a peer, so the send is refused. SendRoster returns false and
        // SendFailed rises by exactly one.
        Assert.False(VoiceTransport.SendRoster(gone.ToString(), gone, new[] { bo.ToString() }));
        Assert.Equal(failed + 1, VoiceTransport.SendFailed);
    }

    [Fact]
    public void ALargeVoiceFrameGoesInFragmentsAndComesBackWhole()
    {
        var p2p = Start().GetP2PInterface();
        var ana = Id("Ana");
        p2p.AddPeer(ana);
        Assert.True(VoiceTransport.Init());
        GameWorld.Host("Voice", new GameWorld.Crewmate("Ana"));   // the game reports her endpoint
        try
        {
            // A fixed seed makes the 2500 random bytes the same on every run.
            var frame = new byte[2500];
            new Random(7).NextBytes(frame);
            int before = p2p.SentTo(ana).Count;
            VoiceTransport.Broadcast(frame, frame.Length);
            var fragments = p2p.SentTo(ana).Skip(before).ToList();
            // 2500 bytes go out as three packets to Ana.
            Assert.Equal(3, fragments.Count);

            // Fragments are delivered last-first, so reassembly must not depend on arrival order.
            foreach (var f in Enumerable.Reverse(fragments)) p2p.Deliver(ana, f.SocketName, f.Channel, f.Data);
            byte[] heard = null;
            // Pump hands each whole message to the callback with its sender, type, buffer and
            // length. Only voice from Ana is kept, and data[..n] copies just the n valid bytes.
            VoiceTransport.Pump((from, type, data, n) => { if (from == ana.ToString() && type == VoiceTransport.TypeVoice) heard = data[..n]; });
            Assert.Equal(frame, heard);
        }
        finally { GameWorld.Leave(); }
    }
}
