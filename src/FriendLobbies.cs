/*
 * Builds a lookup from Epic user ids to the names of the local player's Steam friends, so that
 * lobbies hosted by friends can be marked. Refresh throttles runs, and Begin collects the friend
 * list. AskNextBatch sends up to 128 Steam ids to EOS at a time, and the native callback OnQueried
 * reads the mappings for that slice and asks for the next one. Finish swaps the accumulated
 * results in as a whole. _batchStart, _array, _strings and _building are shared across these
 * steps, and _busy keeps two runs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Il2CppKeepsake.HyperSpace.Online.Epic.Util;
using Il2CppSteamworks;
using MelonLoader;
using UnityEngine;

namespace V2T
{

    internal static partial class FriendLobbies
    {
        /// <summary>
        /// Bind only looks this module up with GetModuleHandleW and never loads it, so the game
        /// must have loaded it already.
        /// </summary>
        private const string EosDll = "EOSSDK-Win64-Shipping.dll";
        /// <summary>
        /// Sent as AccountIdType in both the batch query and each per-id mapping read, so the two
        /// calls describe the ids the same way.
        /// </summary>
        private const int SteamAccountType = 1;
        /// <summary>
        /// Friends are queried in slices of at most this size; for example, 300 friends go out as
        /// 128, 128 and 44.
        /// </summary>
        private const int MaxIdsPerQuery = 128;
        /// <summary>
        /// Refresh sets the deadline before calling Begin, so even a start that throws waits this
        /// long, unless Begin or Bind shortens the wait to 10 seconds.
        /// </summary>
        private const float RefreshSeconds = 300f;

        // [Steam id, name] for each of the local Steam account's friends.
        private static readonly List<(string, string)> _friends = new List<(string, string)>();
        /// <summary>
        /// Fills up across batches and is published only in Finish, so readers never see a
        /// half-built map.
        /// </summary>
        private static readonly Dictionary<string, string> _building = new(StringComparer.OrdinalIgnoreCase);

        // Every id handed to EOS since the last callback.
        private static readonly List<nint> _strings = new List<nint>();

        /// <summary>
        /// Replaced whole rather than changed in place, so FriendFor sees either the old map or the
        /// new one.
        /// </summary>
        private static Dictionary<string, string> _byEpicId = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by CrewShare.Tail of each Epic id; if two ids give the same key, the later one in
        /// the loop wins.
        /// </summary>
        private static Dictionary<string, string> _byTail = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A negative value means no run has started yet, so the first Refresh goes ahead at once.
        /// </summary>
        private static float _nextAt = -1f;
        /// <summary>
        /// The index in _friends of the first id in the batch now in flight.
        /// </summary>
        private static int _batchStart;
        /// <summary>
        /// Fail clears _busy but never sets _failed, which only Bind sets, so a failed lookup is
        /// retried after the interval while missing exports stop all further runs; _warned limits
        /// the Fail warning to one.
        /// </summary>
        private static bool _busy, _failed, _warned;

        private static QueryFn _query;
        private static GetMappingFn _getMapping;
        private static ToStringFn _toString;
        private static nint _callbackPtr;
        /// <summary>
        /// Native array of pointers for the current batch, each entry also recorded in _strings;
        /// both must outlive the asynchronous query.
        /// </summary>
        private static nint _array;
        /// <summary>
        /// Taken from the game's connect interface at each run's start and reused by every batch of
        /// that run.
        /// </summary>
        private static nint _connect;
        private static nint _local;

        public static int Count { get { return _byEpicId.Count; } }
        /// <summary>
        /// Set by Finish or by an empty friend list and never reset, so it stays true after later
        /// failures.
        /// </summary>
        public static bool Known { get; private set; }
        public static bool Failed { get { return _failed; } }

        /// <summary>
        /// The static field keeps the delegate reachable for as long as EOS holds the function
        /// pointer made from it in Bind.
        /// </summary>
        private static readonly QueryCallback Callback = new QueryCallback(OnQueried);

        [DllImport("kernel32", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private static extern nint GetModuleHandleW(string name);

        [DllImport("kernel32", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi)]
        private static extern nint GetProcAddress(nint module, string name);

        /// <summary>
        /// Returns null for a null or empty tail or when there is no match; the match ignores case.
        /// </summary>
        public static string FriendForTail(string tail)
        {
            if (string.IsNullOrEmpty(tail)) return null;
            string name; return _byTail.TryGetValue(tail, out name) ? name : null;
        }

        public static string FriendFor(string epicId)
        {
            if (string.IsNullOrEmpty(epicId)) return null;
            string name; return _byEpicId.TryGetValue(epicId, out name) ? name : null;
        }

        /// <summary>
        /// Safe to call every frame: it returns at once while a run is in flight, after a binding
        /// failure, or before the deadline. For example, a first call at t=50 runs, and the next
        /// run is allowed at t=350.
        /// </summary>
        public static void Refresh()
        {
            if (_busy || _failed) return;
            var now = Time.unscaledTime;
            if (_nextAt >= 0f && now < _nextAt) return;
            _nextAt = now + RefreshSeconds;

            try { Begin(); }
            catch (Exception e) { Fail("could not start the Steam friends lookup: " + e.Message); }
        }

        private static void Begin()
        {
            if (!Bind()) return;
            // Uses the first signed-in Epic user as the local user for every query.
            var eos = EpicOnlineService.m_PlatformInterface?.GetConnectInterface();
            if (eos == null || eos.GetLoggedInUsersCount() <= 0)
            {
                _nextAt = Time.unscaledTime + 10f;   // not signed in to Epic yet
                return;
            }

            _connect = eos.InnerHandle;
            var me = eos.GetLoggedInUserByIndex(0);
            _local = me != null ? me.InnerHandle : IntPtr.Zero;
            if (_connect == IntPtr.Zero || _local == IntPtr.Zero) { _nextAt = Time.unscaledTime + 10f; return; }

            // Skips zero ids and falls back to an empty name if the persona lookup throws; ids
            // become invariant-culture decimal strings, the form sent to EOS.
            _friends.Clear();
            var n = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
            for (var i = 0; i < n; i++)
            {
                var id = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
                var steam = id.m_SteamID;
                if (steam == 0) continue;
                var name = "";
                try { name = SteamFriends.GetFriendPersonaName(id) ?? ""; } catch { }
                _friends.Add((steam.ToString(CultureInfo.InvariantCulture), name));
            }
            // Publishes empty maps straight away, with no EOS call.
            if (_friends.Count == 0)
            {
                _byEpicId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _byTail = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Known = true;   // "nobody has an account" is a real answer
                MelonLogger.Msg("[browser] Steam lists no friends");
                return;
            }

            _building.Clear();
            _batchStart = 0;
            // Set before the first query, so a Refresh during the asynchronous wait returns early.
            _busy = true;
            AskNextBatch();
        }

        private static void AskNextBatch()
        {
            FreeStrings();

            // With 300 friends, _batchStart 256 gives 44; _batchStart 300 gives 0, which ends the
            // run.
            var batch = Math.Min(MaxIdsPerQuery, _friends.Count - _batchStart);
            if (batch <= 0) { Finish(); return; }

            _array = Marshal.AllocHGlobal(IntPtr.Size * batch);
            for (var i = 0; i < batch; i++)
            {
                var p = Marshal.StringToHGlobalAnsi(_friends[_batchStart + i].Item1);
                _strings.Add(p);
                Marshal.WriteIntPtr(_array, i * IntPtr.Size, p);
            }

            var options = new QueryOptions
            {
                ApiVersion = 1,
                LocalUserId = _local,
                AccountIdType = SteamAccountType,
                ExternalAccountIds = _array,
                ExternalAccountIdCount = (uint)batch,
            };
            // Completes asynchronously in OnQueried; client data is zero because all run state
            // lives in static fields.
            _query(_connect, ref options, IntPtr.Zero, _callbackPtr);
        }

        private static void OnQueried(ref QueryCallbackInfo info)
        {
            try
            {
                // Recomputes the size from the same _friends and _batchStart that AskNextBatch
                // used, so neither may change while a query is pending.
                var batch = Math.Min(MaxIdsPerQuery, _friends.Count - _batchStart);
                if (info.ResultCode != 0)
                {
                    Fail($"Epic could not look up Steam friends (result {info.ResultCode})");
                    return;
                }

                for (var i = 0; i < batch; i++)
                {
                    var (steamId, name) = _friends[_batchStart + i];
                    var target = Marshal.StringToHGlobalAnsi(steamId);
                    try
                    {
                        var get = new GetMappingOptions
                        {
                            ApiVersion = 1,
                            LocalUserId = _local,
                            AccountIdType = SteamAccountType,
                            TargetExternalUserId = target,
                        };
                        var id = _getMapping(_connect, ref get);
                        // Reads the mapping cached by the query that just finished.
                        if (id == IntPtr.Zero) continue;   // no Jump Space account - not an error

                        // Capacity 64 is passed as the length, and the id is kept only when
                        // ToString returns 0 and wrote text; a repeated Epic id overwrites the
                        // earlier name.
                        var buffer = new StringBuilder(64);
                        var length = buffer.Capacity;
                        if (_toString(id, buffer, ref length) == 0 && buffer.Length > 0)
                            _building[buffer.ToString()] = name;
                    }
                    finally { Marshal.FreeHGlobal(target); }
                }

                _batchStart += batch;
                // Each callback starts the next query, so the batches run one after another until
                // none remain.
                AskNextBatch();
            }
            catch (Exception e) { Fail("the Steam friends lookup failed: " + e.Message); }
        }

        private static void Finish()
        {
            FreeStrings();                               // last batch's ids, done with
            _busy = false;
            _byEpicId = new Dictionary<string, string>(_building, StringComparer.OrdinalIgnoreCase);
            var byTail = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in _byEpicId) byTail[CrewShare.Tail(id.Key)] = id.Value;
            _byTail = byTail;
            Known = true;
            MelonLogger.Msg($"[browser] {_friends.Count} Steam friend(s), {_byEpicId.Count} of them with a Jump Space (Epic) account");
        }

        /// <summary>
        /// Leaves the published maps and Known as they are, so the last good result still serves
        /// lookups.
        /// </summary>
        private static void Fail(string why)
        {
            FreeStrings();
            _busy = false;
            if (!_warned)
            {
                _warned = true;
                MelonLogger.Warning("[browser] " + why + " - friends' lobbies will not be marked");
            }
        }

        private static bool Bind()
        {
            // A bound _query means the other two delegates and the callback pointer are set too.
            if (_query != null) return true;

            var dll = GetModuleHandleW(EosDll);
            // The 10-second retry applies only while the DLL is absent; missing exports instead
            // set _failed for good.
            if (dll == IntPtr.Zero) { _nextAt = Time.unscaledTime + 10f; return false; }   // Epic has not loaded yet

            var query = GetProcAddress(dll, "EOS_Connect_QueryExternalAccountMappings");
            var get = GetProcAddress(dll, "EOS_Connect_GetExternalAccountMapping");
            var toStr = GetProcAddress(dll, "EOS_ProductUserId_ToString");
            if (query == IntPtr.Zero || get == IntPtr.Zero || toStr == IntPtr.Zero)
            {
                _failed = true;
                MelonLogger.Warning("[browser] Epic's account lookup is missing from its DLL - friends' lobbies will not be marked");
                return false;
            }

            _query = Marshal.GetDelegateForFunctionPointer<QueryFn>(query);
            _getMapping = Marshal.GetDelegateForFunctionPointer<GetMappingFn>(get);
            _toString = Marshal.GetDelegateForFunctionPointer<ToStringFn>(toStr);
            _callbackPtr = Marshal.GetFunctionPointerForDelegate(Callback);
            return true;
        }

        // ---- interop -------------

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void QueryCallback(ref QueryCallbackInfo info);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint GetMappingFn(nint connect, ref GetMappingOptions options);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ToStringFn(nint puid, StringBuilder buffer, ref int length);
        /// <summary>
        /// Returns nothing; the outcome arrives only through the callback pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void QueryFn(nint connect, ref QueryOptions options, nint clientData, nint callback);

        // EOS_Connect_QueryExternalAccountMappingsOptions (API 1).
        [StructLayout(LayoutKind.Sequential)]
        private struct QueryOptions
        {
            /// <summary>
            /// Passed by ref to native code, so the field order and types must match the native
            /// struct.
            /// </summary>
            public int ApiVersion;
            public nint LocalUserId;
            public int AccountIdType;
            public nint ExternalAccountIds;              // char**
            public uint ExternalAccountIdCount;
        }

        // EOS_Connect_GetExternalAccountMappingsOptions (API 1).
        [StructLayout(LayoutKind.Sequential)]
        private struct GetMappingOptions
        {
            public int ApiVersion;
            public nint LocalUserId;
            public int AccountIdType;
            public nint TargetExternalUserId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct QueryCallbackInfo
        {
            /// <summary>
            /// OnQueried treats 0 as success and anything else as failure for the whole run.
            /// </summary>
            public int ResultCode;
            public nint ClientData;
            public nint LocalUserId;
        }
    }
}
