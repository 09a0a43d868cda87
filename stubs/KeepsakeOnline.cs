// Stand-in for the game's online layer (Il2CppKeepsake.HyperSpace.*): online users and sessions,
// Epic sessions as the lobby list holds them, the session manager's edit and kick requests, the
// transport's endpoint repository, regions, input state and the Steam manager.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppEpic.OnlineServices;
using Il2CppEpic.OnlineServices.Platform;
using Il2CppKeepsake.HyperSpace.Online.Data;
using Il2CppKeepsake.HyperSpace.Online.Util;
using Il2CppSystem.Threading;
using Il2CppUniRx;
using Unity.Networking.Transport;
using UnityEngine;

namespace Il2CppKeepsake.HyperSpace.Online.Util
{
    public class IOnlineUser : Il2CppSystem.Object
    {
        public IOnlineUser(string id, string displayName) { Id = id; DisplayName = displayName; }
        public string Id { get; }
        public string DisplayName { get; }
    }

    public class IOnlineSession : Il2CppSystem.Object { }
}

namespace Il2CppKeepsake.HyperSpace.Online.Epic.Util
{
    public static class EpicOnlineService
    {
        public static PlatformInterface m_PlatformInterface;
        public static Utf8String PublicSessionNameAttributeName { get; set; } = "SESSIONNAME";
    }

    /// <summary>A UTF-8 string the Epic wrapper hands out.</summary>
    public class Utf8String : Il2CppSystem.Object
    {
        private readonly string _s;
        public Utf8String(string s) { _s = s; }
        public static implicit operator Utf8String(string s) => new Utf8String(s);
        public override string ToString() => _s;
    }

    /// <summary>A session as an Epic search returns it.</summary>
    public class EpicSession : IOnlineSession
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string OwnerId { get; set; }
        public string OwnerName { get; set; }
        public string Region { get; set; }
        public int CurrentMemberCount { get; set; }
        public int MaxMemberCount { get; set; } = 4;
        public int NumberOfJumps { get; set; }
        public int ChallengeRating { get; set; }
        public bool IsPasswordProtected { get; set; }
        public string CurrentSpaceShipAssetGuid { get; set; }
        public string MissionDataAssetGUID { get; set; }
    }
}

namespace Il2CppKeepsake.HyperSpace.Online.Epic.Util.Transport
{
    /// <summary>The transport's endpoint for each Epic user it talks to, the local one included.</summary>
    public class EpicTransportEndpointRepository : Il2CppSystem.Object
    {
        private readonly Dictionary<string, NetworkEndPoint> _byUser = new(StringComparer.OrdinalIgnoreCase);
        private ushort _nextPort = 1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkEndPoint GetOrCreate(ProductUserId userId)
        {
            string key = userId.ToString();
            if (!_byUser.TryGetValue(key, out var ep)) _byUser[key] = ep = new NetworkEndPoint { Port = _nextPort++ };
            return ep;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Remove(ProductUserId userId) => _byUser.Remove(userId.ToString());

        public bool IsLocal(ref NetworkEndPoint endpoint)
        {
            foreach (var kv in _byUser)
                if (kv.Value.Port == endpoint.Port)
                    return string.Equals(kv.Key, Il2Cpp.GameWorld.LocalId, StringComparison.OrdinalIgnoreCase);
            return false;
        }
    }
}

namespace Il2CppKeepsake.HyperSpace.Online.Data
{
    public enum Region { NaEast, NaWest, EuWest, EuEast, EE, ME, AF, AsEast, AsSouth, AsSE, OCE, SA }

    public static class RegionExtensions
    {
        private static readonly string[] Wire =
            { "na-east", "na-west", "eu-west", "eu-east", "ee", "me", "af", "as-east", "as-south", "as-se", "oce", "sa" };

        public static string ToWireString(Region region)
            => (int)region >= 0 && (int)region < Wire.Length ? Wire[(int)region] : "";
    }

    public class EditSessionRequest : Il2CppSystem.Object
    {
        public EditSessionRequest(string name, bool isPublic, Region region, CancellationToken token)
        {
            Name = name;
            IsPublic = isPublic;
            Region = region;
        }

        public string Name { get; }
        public bool IsPublic { get; }
        public Region Region { get; }
    }

    public class KickSessionMemberRequest : Il2CppSystem.Object
    {
        public KickSessionMemberRequest(IOnlineUser user, CancellationToken token) { User = user; }
        public IOnlineUser User { get; }
    }
}

namespace Il2CppKeepsake.HyperSpace.Online.Lobby.Logic
{
    public class SessionManager : MonoBehaviour
    {
        private EditSessionRequest _edit;

        /// <summary>The request goes through the game's network: it is applied on the game's next frame.</summary>
        public void OnEditSessionRequest(EditSessionRequest request) => _edit = request;

        /// <summary>The game's frame: an edit asked for is applied, with the lobby's password as it is now.</summary>
        public void Tick()
        {
            var request = _edit;
            _edit = null;
            if (request == null) return;
            if (request.IsPublic)
                Il2Cpp.GameWorld.Publish(request.Name, Il2Cpp.GameWorld.Password, request.Region);
            else
            {
                Il2Cpp.GameWorld.Session.m_SessionName.Value = request.Name;
                Il2Cpp.GameWorld.MakePrivate();
            }
        }

        public void OnKickSessionMemberRequest(KickSessionMemberRequest request) => Il2Cpp.GameWorld.Depart(request.User.Id);
    }
}

namespace Il2CppKeepsake.HyperSpace.Online.Steam
{
    public static class KeepsakeSteamManager
    {
        public static bool FriendsOverlayOpen { get; set; }
        public static void ActivateFriendsOverlay() { FriendsOverlayOpen = true; }
    }
}

namespace Il2CppKeepsake.HyperSpace.NewInputSystem
{
    public static class InputManager
    {
        public enum InputState { ALL, MENU_ONLY, SIMULATED_CAMERA_ONLY, LOADING, CUTSCENE }

        public enum InputKeys { Cancel = 41 }

        public static ReactiveProperty<InputState> CurrentState { get; set; } = new(InputState.MENU_ONLY);
    }
}

namespace Il2CppKeepsake.HyperSpace.System.LoadingScreen.Presentation
{
    public class LoadingScreenPresentationBehaviour : MonoBehaviour { }
}
