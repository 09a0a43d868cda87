using System;
using System.Collections.Generic;
using System.Text;
using MelonLoader;
using UnityEngine;
using Il2CppSteamworks;

namespace V2T
{
    // Ping from this machine to each browser region, for the filter colours. A region's ping is its fastest
    // Steam relay data centre, so a region counts as green if this machine reaches any of its data centres well.
    // `-1` means not measured yet, shown grey until it is. These are relay pings, not game-server pings;
    // see BrowserModel.RegionPops.
    internal static class RegionPing
    {
        /// <summary>
        /// Keys ignore case, so Get finds a region however its name is cased.
        /// </summary>
        private static readonly Dictionary<string, int> Ms = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static bool _started;
        private static bool _failed;
        private static bool _logged;
        private static float _startedAt;
        private static float _nextMeasure;

        // Call once the server browser opens; asks Steam to bring up its relay network so pings arrive.
        public static void Start()
        {
            // A failed start latches, so neither Start nor Tick tries again this run.
            if (_started || _failed)
            {
                return;
            }
            _started = true;
            _startedAt = Time.unscaledTime;
            try
            {
                SteamNetworkingUtils.InitRelayNetworkAccess();
            }
            catch (Exception ex)
            {
                _failed = true;
                MelonLogger.Warning("[browser] Steam's relay network could not start, regions will be grey: " + ex.Message);
            }
        }

        public static int Get(string region)
        {
            // Null, empty and unmeasured regions all read as -1.
            return string.IsNullOrEmpty(region) || !Ms.TryGetValue(region, out int ms) ? -1 : ms;
        }

        // Refresh the measurements now and then. A ping takes a moment to resolve, so the first read lags a little.
        public static void Tick()
        {
            if (!_started || _failed)
            {
                return;
            }
            float now = Time.unscaledTime;
            if (now < _nextMeasure)
            {
                return;
            }
            // Polls every 0.5 s until any region has a ping, then every 5 s.
            _nextMeasure = now + (Ms.Count == 0 ? 0.5f : 5f);
            try
            {
                foreach (KeyValuePair<string, string[]> region in BrowserModel.RegionPops)
                {
                    int best = -1;
                    foreach (string pop in region.Value)
                    {
                        var id = new SteamNetworkingPOPID { m_SteamNetworkingPOPID = BrowserModel.PopId(pop) };
                        var viaRelay = default(SteamNetworkingPOPID);
                        int ping = SteamNetworkingUtils.GetPingToDataCenter(id, ref viaRelay);
                        // A negative ping is a data centre with no estimate yet; it must not win
                        // the minimum.
                        if (ping < 0)
                        {
                            continue;
                        }
                        if (best < 0 || ping < best)
                        {
                            best = ping;
                        }
                    }
                    // A region with no estimate this round keeps its last value rather than going
                    // back to -1.
                    if (best >= 0)
                    {
                        Ms[region.Key] = best;
                    }
                }
                // Logged once, and not before 6 s after Start, so more regions have resolved by
                // then.
                if (!_logged && Ms.Count > 0 && now - _startedAt > 6f)
                {
                    _logged = true;
                    var sb = new StringBuilder("[browser] region pings (Steam relay):");
                    foreach (KeyValuePair<string, string[]> region in BrowserModel.RegionPops)
                    {
                        sb.Append(' ').Append(region.Key).Append('=').Append(Ms.TryGetValue(region.Key, out int ms) ? ms + "ms" : "?");
                    }
                    MelonLogger.Msg(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                // Any error stops all later measuring; regions already measured keep their values.
                _failed = true;
                MelonLogger.Warning("[browser] could not read region pings, regions will be grey: " + ex.Message);
            }
        }
    }
}
