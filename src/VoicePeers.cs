/*
 * Keeps the set of remote players that voice goes to, keyed by the string form of their Epic
 * ProductUserId, together with our own id. Players arrive by three routes: a Harmony postfix on
 * the game's endpoint repository (a direct entry with no SharedBy record), a list relayed by
 * another player (SharedBy holds that player's key), and the game's session list polled every two
 * seconds (SharedBy holds SessionSource). Remote, SharedBy and the local id are read and written
 * only under Lock, and links to removed players are closed through VoiceTransport after that lock
 * is released. LinkTick runs every 500 ms over the current keys, lets LinkPlan decide which links
 * to ask for, restart or give up on, and records the outcome in the log and in LinkBoard for the
 * UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppEpic.OnlineServices;
using Il2CppEpic.OnlineServices.Connect;
using Il2CppKeepsake.HyperSpace.Online.Epic.Util;
using Il2CppKeepsake.HyperSpace.Online.Epic.Util.Transport;
using MelonLoader;
using Unity.Networking.Transport;

namespace V2T
{
    // The crewmates whose voice V2T carries, by their Epic id, and the links to them.
    internal static class VoicePeers
    {
        /// <summary>
        /// Guards Remote, SharedBy, _local and _localKey; the throttle times, _strangers and the
        /// link bookkeeping further down are not taken under it.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Keyed by ProductUserId.ToString(), compared with case, so an exact lookup can miss a key
        /// that differs only in case (IsKnown falls back to a case-insensitive scan).
        /// </summary>
        private static readonly Dictionary<string, ProductUserId> Remote = new Dictionary<string, ProductUserId>();
        /// <summary>
        /// A key missing here is a direct crewmate; otherwise the value is the key of the player
        /// who shared it, or SessionSource for the session list.
        /// </summary>
        private static readonly Dictionary<string, string> SharedBy = new Dictionary<string, string>();
        private static ProductUserId _local;
        private static string _localKey;

        private static System.DateTime _nextSession = System.DateTime.MinValue;
        /// <summary>
        /// When set, our own id is kept in Remote and IsKnown accepts our own key, so voice can
        /// loop back to us.
        /// </summary>
        public static bool SelfTest;
        public const string SessionSource = "session";

        /// <summary>
        /// Set after the first session-list log line and cleared whenever there is no session list,
        /// giving one line per lobby.
        /// </summary>
        private static bool _sessionReported;
        /// <summary>
        /// Nothing in this class resets it, so FromKey warns at most once.
        /// </summary>
        private static bool _badIdSaid;

        public static ProductUserId Local
        {
            get { lock (Lock) { return _local; } }
        }

        public static string LocalKey
        {
            get { lock (Lock) { return _localKey; } }
        }


        public static int RemoteCount
        {
            get { lock (Lock) { return Remote.Count; } }
        }

        /// <summary>
        /// Copies, under the lock, every direct entry plus each shared or session entry whose key
        /// is in announced. Example: Remote {A direct, B shared by A, C from the session} with
        /// announced {C} gives A and C; a null announced gives only A.
        /// </summary>
        public static List<KeyValuePair<string, ProductUserId>> VoiceTargets(HashSet<string> announced)
        {
            lock (Lock)
            {
                var list = new List<KeyValuePair<string, ProductUserId>>();
                foreach (KeyValuePair<string, ProductUserId> kv in Remote)
                    if (!SharedBy.ContainsKey(kv.Key) || (announced != null && announced.Contains(kv.Key)))
                        list.Add(kv);
                return list;
            }
        }

        /// <summary>
        /// Only the bookkeeping is reset: no link is closed, and the timers, _opened, _restarts and
        /// _strangers keep their contents.
        /// </summary>
        public static void Forget()
        {
            lock (Lock)
            {
                Remote.Clear();
                SharedBy.Clear();
                _local = null;
                _localKey = null;
            }
        }

        // Takes our own id from the Epic login when the game has not reported it yet.
        public static bool ResolveLocalFromEos()
        {
            // Fast path; the EOS calls below then run without the lock held.
            lock (Lock) { if (_local != null) return true; }

            ProductUserId id = null;
            string key = null;
            try
            {
                // Uses the first logged-in user; any exception leaves id null and the method
                // returns false.
                ConnectInterface ci = EpicOnlineService.m_PlatformInterface?.GetConnectInterface();
                if (ci != null && ci.GetLoggedInUsersCount() > 0)
                    id = ci.GetLoggedInUserByIndex(0);
            }
            catch { }
            if (id == null) return false;
            try { key = id.ToString(); } catch { return false; }
            if (string.IsNullOrEmpty(key)) return false;

            lock (Lock)
            {
                // Checked again under the lock because Add may have set the local id while the
                // lock was dropped.
                if (_local != null) return true;
                _local = id;
                _localKey = key;
                MelonLogger.Msg("[voice] local user: " + key + " (from the EOS login)");
                if (!SelfTest && Remote.Remove(key))
                {
                    SharedBy.Remove(key);
                    MelonLogger.Msg("[voice] (that was us; removed from the crewmate list)");
                }
            }
            return true;
        }

        /// <summary>
        /// Keys with no SharedBy record, which only Add creates.
        /// </summary>
        public static string[] DirectKeys()
        {
            lock (Lock)
            {
                var keys = new List<string>();
                foreach (string k in Remote.Keys)
                    if (!SharedBy.ContainsKey(k)) keys.Add(k);
                return keys.ToArray();
            }
        }

        /// <summary>
        /// Exact-case lookup; on a miss id is null.
        /// </summary>
        public static bool TryGet(string key, out ProductUserId id)
        {
            lock (Lock) { return Remote.TryGetValue(key, out id); }
        }

        public static bool WeAreHost()
        {
            // Any exception from Netcode counts as not hosting.
            try
            {
                var nm = Unity.Netcode.NetworkManager.Singleton;
                return nm != null && (nm.IsServer || nm.IsHost);
            }
            catch { return false; }
        }

        // Takes the list another player is carrying voice for and reconciles it with what they
        // told us before. New players are added; players that have gone are removed.
        public static void ApplyShared(string fromKey, List<string> incoming)
        {
            if (string.IsNullOrEmpty(fromKey)) return;
            // A host never takes relayed lists.
            if (WeAreHost()) return;

            List<string> added, removed;
            var closing = new List<ProductUserId>();
            lock (Lock)
            {
                // Only a sender we know directly may share a list, so relayed or session entries
                // cannot pass lists on, and relays never chain.
                if (!Remote.ContainsKey(fromKey) || SharedBy.ContainsKey(fromKey)) return;

                var direct = new List<string>();
                // Keys this sender shared before, which are the baseline for the diff.
                foreach (var kv in SharedBy) if (kv.Value == fromKey) direct.Add(kv.Key);

                // Roster.Diff compares that baseline, all known keys and the new list, given our
                // key and the sender's, and returns which keys to add and which to remove;
                // removals happen here under the same lock.
                var d = Roster.Diff(direct, new List<string>(Remote.Keys), incoming, _localKey, fromKey);
                added = d.added;
                removed = d.removed;

                foreach (string gone in removed) RemoveLocked(gone, closing);
            }

            CloseLinks(closing);

            string who = VoiceNames.NameFor(fromKey);
            foreach (string gone in removed) MelonLogger.Msg($"[voice] {Short(gone)} left (according to {who})");
            foreach (string key in added)
            {
                // The id is parsed outside the lock; a key Epic does not accept is skipped.
                ProductUserId id = FromKey(key);
                if (id == null) continue;
                int total;
                lock (Lock)
                {
                    // Checked again because the lock was dropped after the diff; the map is capped
                    // at 48 entries, so once it is full the rest of the added keys are dropped
                    // without a log line.
                    if (Remote.ContainsKey(key) || Remote.Count >= 48) continue;
                    Remote[key] = id;
                    SharedBy[key] = fromKey;
                    total = Remote.Count;
                }
                MelonLogger.Msg($"[voice] crewmate via {who}: {key}  ({total} on voice)");
            }
        }

        private static string Short(string k)
        {
            // First eight characters, for log lines.
            return k.Length <= 8 ? k : k.Substring(0, 8);
        }

        public static List<KeyValuePair<string, ProductUserId>> RemotePairs()
        {
            // A copy, so callers can iterate after the lock is released.
            lock (Lock) { return new List<KeyValuePair<string, ProductUserId>>(Remote); }
        }


        // ---- the lobby, as the game itself reports it --------------------------------------

        // Sessions can change at each lobby-code or hub-to-round transition. Poll every two
        // seconds and make no assumption about listener timing.
        public static void SessionTick()
        {
            var now = System.DateTime.UtcNow;
            // Throttle: at most one pass every two seconds, whatever the call rate.
            if (now < _nextSession) return;
            _nextSession = now.AddSeconds(2);

            var members = ChatBridge.SessionMembers();
            // No session list means we are at the main menu or loading: report the list again
            // once a lobby opens.
            if (members == null) { _sessionReported = false; return; }
            // An empty list is a lobby the game is tearing down, not a lobby nobody is in.
            if (members.Count == 0) return;

            var ids = new List<string>();
            foreach (var (userId, name) in members)
            {
                // Ids that Roster.ExtractId cannot read as an Epic id are skipped; duplicates are
                // kept once, and each name is passed to VoiceNames.
                string key = Roster.ExtractId(userId);
                if (key == null) continue;
                if (!ids.Contains(key)) ids.Add(key);
                VoiceNames.GameName(key, name);
            }

            if (!_sessionReported)
            {
                _sessionReported = true;
                if (ids.Count > 0)
                    MelonLogger.Msg($"[voice] session list: {members.Count} player(s), {ids.Count} with an Epic id - connecting to V2T players directly");
                else
                    MelonLogger.Warning($"[voice] session list: {members.Count} player(s) but their ids are not Epic ids ({Roster.Shape(members[0].Item1)}); "
                        + "non-hosts still need a V2T host to find each other");
            }

            // With no usable id nothing is applied, so a list of non-Epic ids removes nobody.
            if (ids.Count > 0) ApplySession(ids);
        }

        private static void ApplySession(List<string> ids)
        {
            // Our key is needed so the diff can leave us out; without it the whole pass is skipped
            // until a later tick.
            if (_localKey == null && !ResolveLocalFromEos()) return;

            List<string> added, removed;
            var closing = new List<ProductUserId>();
            List<string> gone;
            lock (Lock)
            {
                var fromSession = new List<string>();
                // Keys the session list added before, the baseline for this diff.
                foreach (var kv in SharedBy) if (kv.Value == SessionSource) fromSession.Add(kv.Key);

                var d = Roster.Diff(fromSession, new List<string>(Remote.Keys), ids, _localKey, SessionSource);
                added = d.added;
                removed = d.removed;

                foreach (string g in removed) RemoveLocked(g, closing);
            }
            CloseLinks(closing);

            foreach (string g in removed) MelonLogger.Msg("[voice] " + Short(g) + " left the session");
            foreach (string key in added)
            {
                ProductUserId id = FromKey(key);
                if (id == null) continue;
                int total;
                lock (Lock)
                {
                    if (Remote.ContainsKey(key) || Remote.Count >= 48) continue;
                    Remote[key] = id;
                    SharedBy[key] = SessionSource;
                    total = Remote.Count;
                }
                MelonLogger.Msg($"[voice] crewmate from the session list: {key}  ({total} known)");
            }

            lock (Lock)
            {
                // Presence judges every known key, whatever its source, against the current
                // session ids and the time, and returns the players to drop now.
                gone = _presence.Gone(new List<string>(Remote.Keys), ids, _localKey, System.DateTime.UtcNow);
                foreach (string g in gone) RemoveLocked(g, closing);
            }
            CloseLinks(closing);
            foreach (string g in gone)
                MelonLogger.Msg("[voice] " + Short(g) + " is no longer in the session; voice link closed");
        }

        // Forgets one player everywhere V2T keeps track of a crewmate -- the map and who told
        // us about them. Has to happen under the same lock that reads the map. The link to
        // them is collected for closing afterwards.
        private static void RemoveLocked(string key, List<ProductUserId> closing)
        {
            ProductUserId id;
            // A null id is forgotten but has no link to close.
            if (Remote.TryGetValue(key, out id) && id != null) closing.Add(id);
            Remote.Remove(key);
            SharedBy.Remove(key);
        }

        // Links are closed only after the lock has been dropped.
        private static void CloseLinks(List<ProductUserId> ids)
        {
            // The result of each Close is not looked at here.
            foreach (ProductUserId id in ids) VoiceTransport.Close(id);
        }

        // Whether a sender is one of our crewmates.
        public static bool IsKnown(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            lock (Lock)
            {
                // In self-test our own key counts as a crewmate, compared without case.
                if (SelfTest && string.Equals(key, _localKey, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (Remote.ContainsKey(key)) return true;
                // Case-insensitive fallback: a sender key "abc" still matches a stored "ABC".
                foreach (string k in Remote.Keys)
                    if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }

        // Notes a sender who is not in our session, at most once every 30 seconds, and closes
        // the link they opened.
        public static void Stranger(string key)
        {
            // Empty and "?" keys are ignored outright.
            if (string.IsNullOrEmpty(key) || key == "?") return;
            var now = System.DateTime.UtcNow;
            bool firstTime;
            System.DateTime last;
            firstTime = !_strangers.TryGetValue(key, out last);
            // Example: a stranger seen at 0 s is logged and closed; at 10 s nothing happens; at 31
            // s the link is closed again with no log line, because only the first time is logged.
            if (!firstTime && (now - last).TotalSeconds < 30) return;
            _strangers[key] = now;
            if (firstTime)
                MelonLogger.Msg($"[voice] ignoring V2T from {Short(key)}: not in your session");
            // A key Epic rejects gets bookkeeping only, with no Close.
            ProductUserId id = FromKey(key);
            if (id != null) VoiceTransport.Close(id);
        }

        // ---- connecting to everyone in the session -----------------------------------------
        private static System.DateTime _nextLink = System.DateTime.MinValue;
        /// <summary>
        /// Keys whose "opening a voice link" line has been logged; case-insensitive, like the other
        /// per-key sets here.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _opened =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        // One warning per player per Epic result: the same refusal as last time is not news.
        private static readonly System.Collections.Generic.HashSet<string> _acceptErrors =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Used by ApplySession to decide who has left the session.
        /// </summary>
        private static readonly Presence _presence = new Presence();
        /// <summary>
        /// Keeps the per-player link state that LinkTick hands to Tick.
        /// </summary>
        private static readonly LinkPlan _links = new LinkPlan();
        /// <summary>
        /// Guarded by its own lock, because both LinkTick and PendingRows read and change it.
        /// </summary>
        private static readonly LinkBoard _board = new LinkBoard();

        // Senders we have already reported as strangers, and when.
        private static readonly Dictionary<string, System.DateTime> _strangers = new Dictionary<string, System.DateTime>(System.StringComparer.OrdinalIgnoreCase);

        // How often each player's link has been asked again without an answer.
        private static readonly System.Collections.Generic.Dictionary<string, int> _restarts =
            new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Needs a ready transport and our own id, and runs at most every 500 ms.
        /// </summary>
        public static void LinkTick()
        {
            if (!VoiceTransport.Ready) return;
            var now = System.DateTime.UtcNow;
            if (now < _nextLink) return;
            _nextLink = now.AddMilliseconds(500);
            if (Local == null) return;   // nothing we can place the asks under yet

            var pairs = RemotePairs();
            var remote = new System.Collections.Generic.List<string>();
            foreach (var kv in pairs) remote.Add(kv.Key);

            // A player who has GONE from everywhere loses their place too, or being asked
            // later would look like the same situation and read as "still refused".
            _opened.RemoveWhere(k => !remote.Contains(k, System.StringComparer.OrdinalIgnoreCase));

            string me;
            lock (Lock) { me = _localKey; }
            // Step carries Accept (keys to ask), Restart (asks to begin again), Up (links now
            // open, with the seconds since asking) and NoAnswer (players who gave up).
            LinkPlan.Step st = _links.Tick(remote, VoiceNames.AnnouncedKeys(), now, me);

            foreach (string key in st.Accept)
            {
                ProductUserId id;
                if (!TryGet(key, out id) || id == null) continue;
                // Restart is only acted on for a key that is also in Accept.
                if (st.Restart.Contains(key))
                {
                    // Close the old link first, then ask again.
                    Result released = VoiceTransport.Close(id);
                    int used;
                    _restarts.TryGetValue(key, out used);
                    _restarts[key] = ++used;
                    // Only the first two restarts per player are logged; a third still counts and
                    // closes the link, but says nothing.
                    if (used <= 2)
                        MelonLogger.Msg($"[voice] no answer from {Short(key)} yet - asking again from scratch" +
                            (released != Result.Success ? $" (close: Epic says {released})" : ""));
                }
                Result r = VoiceTransport.Accept(id);
                // The first ask is logged with its result; after that only a new pair of player
                // and Epic result gets a warning, through the key + r entry.
                if (_opened.Add(key))
                    MelonLogger.Msg($"[voice] opening a voice link to {Short(key)}" + (r != Result.Success ? $" - Epic says {r}" : ""));
                else if (r != Result.Success && _acceptErrors.Add(key + r))
                    MelonLogger.Warning($"[voice] voice link to {Short(key)}: Epic says {r}");
            }
            // An open link clears the restart count. Example: secs 12.4 with one restart logs "(12
            // s after asking, 1 restart(s))"; a negative secs drops the brackets.
            foreach ((string key, double secs) in st.Up)
            {
                int used;
                _restarts.TryGetValue(key, out used);
                _restarts.Remove(key);
                MelonLogger.Msg($"[voice] voice link to {VoiceNames.NameFor(key)} is open" + (secs >= 0 ? $" ({secs:F0} s after asking" + (used > 0 ? $", {used} restart(s))" : ")") : ""));
            }
            // The board is changed under its lock; the log lines follow outside it.
            lock (_board) foreach (string no in st.NoAnswer) _board.NoAnswer(no, now);
            foreach (string no in st.NoAnswer)
                MelonLogger.Msg($"[voice] no V2T answer from {Short(no)} after 60 s - they probably do not run V2T");
        }

        // The link work, as rows for the UI.
        public static List<LinkBoard.Row> PendingRows()
        {
            // Returns an empty list until both the transport and our id are ready.
            if (!VoiceTransport.Ready || Local == null) return new List<LinkBoard.Row>();
            List<string> remote;
            HashSet<string> announced;
            // The key snapshot is taken and Lock released before _board is locked, so the two
            // locks are never held together here.
            lock (Lock) remote = new List<string>(Remote.Keys);
            announced = VoiceNames.AnnouncedKeys();
            lock (_board) return _board.Rows(remote, announced, System.DateTime.UtcNow);
        }

        /// <summary>
        /// Accepts a key only if Epic parses it, calls it valid, and prints it back equal to the
        /// input without regard to case; otherwise it returns null, and the first failure is logged
        /// only by its Roster.Shape, not the raw id.
        /// </summary>
        private static ProductUserId FromKey(string k)
        {
            ProductUserId id = null;
            string back = null;
            try { id = ProductUserId.FromString(k); if (id != null && id.IsValid()) back = id.ToString(); } catch { }
            if (back != null && string.Equals(back, k, System.StringComparison.OrdinalIgnoreCase)) return id;
            if (!_badIdSaid)
            {
                _badIdSaid = true;
                MelonLogger.Warning("[voice] Epic did not accept a crewmate id (" + Roster.Shape(k) + "); that crewmate is skipped");
            }
            return null;
        }

        /// <summary>
        /// Called from the GetOrCreate hook. The first local id wins. A remote id that is already
        /// known as shared becomes direct; one that is already direct is left as it is. This path
        /// has no 48-entry cap.
        /// </summary>
        private static void Add(ProductUserId id, bool isLocal)
        {
            if (id == null) return;
            string s;
            try { s = id.ToString(); } catch { return; }
            if (string.IsNullOrEmpty(s)) return;
            lock (Lock)
            {
                if (isLocal)
                {
                    if (_local != null) return;
                    _local = id;
                    _localKey = s;
                    MelonLogger.Msg("[voice] local user: " + s);
                    if (!SelfTest && Remote.Remove(s))
                        MelonLogger.Msg("[voice] (that was us; removed from the crewmate list)");
                    return;
                }
                if (!SelfTest && _localKey != null && s == _localKey) return; // the game can report us too
                if (Remote.ContainsKey(s))
                {
                    // A direct report takes over from a shared one.
                    if (SharedBy.Remove(s)) Remote[s] = id;
                    return;
                }
                Remote[s] = id;
                MelonLogger.Msg($"[voice] crewmate: {s}  ({Remote.Count} on voice)");
            }
        }

        [HarmonyPatch(typeof(EpicTransportEndpointRepository), "GetOrCreate")]
        private static class HookGetOrCreate
        {
            /// <summary>
            /// IsLocal takes the returned endpoint by ref; if it throws, the user counts as remote.
            /// </summary>
            private static void Postfix(EpicTransportEndpointRepository __instance, ProductUserId userId, NetworkEndPoint __result)
            {
                bool isLocal = false;
                try { isLocal = __instance.IsLocal(ref __result); } catch { }
                Add(userId, isLocal);
            }
        }

        [HarmonyPatch(typeof(EpicTransportEndpointRepository), "Remove")]
        private static class HookRemove
        {
            private static void Postfix() { }
        }
    }
}
