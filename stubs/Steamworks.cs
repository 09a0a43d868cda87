// Stand-in for Steamworks.NET as the game's IL2CPP build exposes it (Il2CppSteamworks), except
// SteamUser's voice calls (SteamVoice.cs): the persona name and friends list, and relay pings to
// Steam's data centres. The host sets the name, the friends and the ping table.
using System.Collections.Generic;

namespace Il2CppSteamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
    }

    public enum EFriendFlags
    {
        k_EFriendFlagImmediate = 4,
    }

    public static class SteamFriends
    {
        public static string PersonaName = "Player";
        public static readonly List<(ulong Id, string Name)> Friends = new();

        public static string GetPersonaName() => PersonaName;

        public static int GetFriendCount(EFriendFlags flags) => Friends.Count;

        public static CSteamID GetFriendByIndex(int i, EFriendFlags flags)
            => new CSteamID { m_SteamID = i >= 0 && i < Friends.Count ? Friends[i].Id : 0 };

        public static string GetFriendPersonaName(CSteamID id)
        {
            foreach (var f in Friends)
                if (f.Id == id.m_SteamID) return f.Name;
            return "";
        }
    }

    public struct SteamNetworkingPOPID
    {
        public uint m_SteamNetworkingPOPID;
    }

    public static class SteamNetworkingUtils
    {
        /// <summary>Ping in ms to each data centre, by its code ("fra"); known once relay access is up.</summary>
        public static readonly Dictionary<string, int> PingMs = new();
        public static bool RelayAccess { get; private set; }

        public static void InitRelayNetworkAccess() { RelayAccess = true; }

        public static int GetPingToDataCenter(SteamNetworkingPOPID popID, ref SteamNetworkingPOPID pViaRelayPoP)
        {
            if (!RelayAccess) return -1;
            uint v = popID.m_SteamNetworkingPOPID;
            var code = new System.Text.StringBuilder();
            foreach (int shift in new[] { 16, 8, 0, 24 })
            {
                char c = (char)((v >> shift) & 0xFF);
                if (c != 0) code.Append(c);
            }
            if (!PingMs.TryGetValue(code.ToString(), out int ms)) return -1;
            pViaRelayPoP = popID;
            return ms;
        }
    }
}
