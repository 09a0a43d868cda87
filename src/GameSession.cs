using System;
using Il2CppKeepsake;
using Il2CppKeepsake.HyperSpace.GameMode.Logic;
using Il2CppKeepsake.HyperSpace.Online.Data;
using Il2CppKeepsake.HyperSpace.Online.Lobby.Logic;
using Il2CppKeepsake.HyperSpace.Online.Util;
using Il2CppSystem.Threading;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace V2T
{

    internal static class GameSession
    {
        private static SessionManager _manager;

        public static SessionManager Manager
        {
            get
            {
                // Unity's overloaded == also treats a destroyed manager as null, so a scene change
                // leads to a fresh search instead of returning a dead object.
                if (_manager == null)
                {
                    try
                    {
                        var all = Object.FindObjectsByType<SessionManager>(FindObjectsSortMode.None);
                        // With FindObjectsSortMode.None the order is unspecified, so if several
                        // managers exist, any one may be taken.
                        _manager = (all != null && all.Length > 0) ? all[0] : null;
                    }
                    catch { _manager = null; }
                }
                return _manager;
            }
        }

        public static void Forget() { _manager = null; }

        // Goes through the game's own session editor rather than patching
        // the Epic session in place.
        public static bool Edit(string name, bool isPublic, Region region)
        {
            var mgr = Manager;
            if (mgr == null) return false;
            try
            {
                // A null name is sent as an empty string.
                mgr.OnEditSessionRequest(new EditSessionRequest(name ?? "", isPublic, region, CancellationToken.None));
                return true;
            }
            catch (Exception e)
            {
                // A scene change between finding the manager and using it
                // is a real race, and one failed edit should not stop the
                // rest of a host stream - the next frame finds it again.
                Forget();
                MelonLogger.Warning("[host] the game did not take the lobby update: " + e.Message);
                return false;
            }
        }

        public static void Kick(IOnlineUser user)
        {
            // Unlike Edit, a missing manager or a failed kick throws, so the caller must handle
            // it.
            var mgr = Manager ?? throw new InvalidOperationException("the game's session manager was not found");
            try { mgr.OnKickSessionMemberRequest(new KickSessionMemberRequest(user, CancellationToken.None)); }
            catch
            {
                // Drop the cached manager before rethrowing, so the next call searches again.
                Forget();
                throw;
            }
        }
    }
}
