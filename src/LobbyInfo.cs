/*
 * Plain data holders for one listed lobby and its crew members. Strings default to empty, while
 * PingMs and ThreatR start at -1.
 */
using System;
using System.Collections.Generic;

namespace V2T;

internal sealed class LobbyInfo
{
    public string Id = "";
    public string FriendName;
    public DateTime? PlayedWith;
    public List<CrewMember> Crew;
    public object Row;
    public string Name = "";
    public string Host = "";
    public string HostId = "";
    public string RegionCode = "";
    public string RegionText = "";
    public string Ship = "";
    public string Mission = "";
    public string MissionRaw = "";
    public int Players, MaxPlayers;
    public int Jumps;
    public int PingMs = -1;
    public int Threat;
    public float ThreatR = -1f, ThreatG, ThreatB;
    public bool Full, Password, V2T, Mine;
    public bool FriendInside, OutOfLevel;

    public int LevelMin, LevelMax;

    /// <summary>
    /// Only null is checked, so an empty FriendName still counts as a friend.
    /// </summary>
    public bool HasFriend { get => FriendName != null || FriendInside; }
}

internal sealed class CrewMember
{
    public int Level;
    /// <summary>
    /// CrewCodec.Parse leaves Host false. IdTail holds the short Tail form of the id, not the full
    /// id.
    /// </summary>
    public bool Host;
    public string IdTail = "";
    public string Name = "";
}
