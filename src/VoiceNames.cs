using System;
using System.Collections.Generic;
using System.Text;
using MelonLoader;

namespace V2T
{
    /// Friendly names for the people you walk with, instead of a long epic user id.
    ///
    /// A player's name rides the voice channel itself (ChatKind.Name, broadcast when the direct mesh
    /// opens), so no separate identity mapping is needed.
    internal static class VoiceNames
    {
        /// Last heard, epic user id -> name.
        private static readonly object Lock = new object();
        /// <summary>
        /// Lock guards all four dictionaries. Names and Seen compare keys case-sensitively, while
        /// GameNames and Status ignore case.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>();
        /// Last seen announcing, epic user id -> when.
        private static readonly Dictionary<string, DateTime> Seen = new Dictionary<string, DateTime>();

        private static DateTime _nextAnnounce = DateTime.MinValue;

        /// Our own name, as sent over the voice channel.
        private static string _mine;
        private static string _lastRoster;
        private static DateTime _nextRoster = DateTime.MinValue;
        private static int _lastPeerCount;

        /// <summary>
        /// Read once and cached for the rest of the process, so a later persona change is not
        /// picked up.
        /// </summary>
        public static string Mine
        {
            get
            {
                // Just the persona name, nothing more.
                if (_mine != null) return _mine;
                try
                {
                    // Any failure from Steam falls back to "Crewmate" below.
                    _mine = Il2CppSteamworks.SteamFriends.GetPersonaName();
                }
                catch { }
                if (string.IsNullOrWhiteSpace(_mine)) _mine = "Crewmate";
                // Capped at 24 characters, the same cap applied to names heard from friends.
                if (_mine.Length > 24) _mine = _mine.Substring(0, 24);
                return _mine;
            }
        }

        /// Names the game itself reports, per epic user id, remembered for the session. A name heard on
        /// the voice channel takes precedence over these.
        private static readonly Dictionary<string, string> GameNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// What each friend is doing right now: muted V2T, and/or mic off.
        private static readonly Dictionary<string, (bool muted, bool micOff, DateTime when)> Status =
            new Dictionary<string, (bool, bool, DateTime)>(StringComparer.OrdinalIgnoreCase);

        /// If a friend goes quiet their mark no longer counts after this rather than lingering forever.
        private const double StaleSeconds = 35;

        /// A friend's name, from the voice channel.
        public static void Remember(string userId, byte[] payload, int length)
        {
            if (string.IsNullOrEmpty(userId) || payload == null || length <= 0) return;
            string name;
            try
            {
                // Invalid UTF-8 is replaced rather than thrown; the catch covers a length running
                // past the end of the payload.
                name = Encoding.UTF8.GetString(payload, 0, length).Trim();
            }
            catch
            {
                return;
            }
            if (string.IsNullOrEmpty(name)) return;
            if (name.Length > 24) name = name.Substring(0, 24);

            bool isNew;
            lock (Lock)
            {
                // True for a first name and for a changed one, so repeated announcements of the
                // same name stay silent.
                isNew = !Names.TryGetValue(userId, out string old) || old != name;
                Names[userId] = name;
                Seen[userId] = DateTime.UtcNow;
            }

            // Logged once per new or changed name.
            if (isNew)
                MelonLogger.Msg($"[voice] {userId.Substring(0, Math.Min(8, userId.Length))} is \"{name}\"");
        }

        /// A name the game itself reports, for friends whose voice channel didn't resolve.
        public static void GameName(string userId, string name)
        {
            if (string.IsNullOrEmpty(userId) || string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            if (name.Length > 24) name = name.Substring(0, 24);
            bool isNew;
            lock (Lock)
            {
                isNew = !GameNames.TryGetValue(userId, out string prev) || prev != name;
                GameNames[userId] = name;
            }
            if (isNew)
                MelonLogger.Msg($"[voice] {userId.Substring(0, Math.Min(8, userId.Length))} is \"{name}\" (from the game)");
        }

        /// What a friend is doing right now. Bit 0 means V2T is muted for them, bit 1 means their mic is
        /// off.
        public static void RememberStatus(string userId, byte[] payload, int length)
        {
            // Only the first byte is read, and bits other than the two flags are ignored.
            if (string.IsNullOrEmpty(userId) || payload == null || length < 1) return;
            bool muted = (payload[0] & VoiceTransport.StatusMuted) != 0;
            bool micOff = (payload[0] & VoiceTransport.StatusMicOff) != 0;
            bool mutedChanged, micChanged;
            lock (Lock)
            {
                bool had = Status.TryGetValue(userId, out var old);
                // On a first report only a set flag counts as a change, so a friend who arrives
                // unmuted with the mic on logs nothing.
                mutedChanged = had ? old.muted != muted : muted;
                micChanged = had ? old.micOff != micOff : micOff;
                Status[userId] = (muted, micOff, DateTime.UtcNow);
            }
            // Logged on change.
            if (mutedChanged)
                MelonLogger.Msg($"[voice] {NameFor(userId)} {(muted ? "muted V2T (hears no one)" : "unmuted V2T")}");
            if (micChanged)
                MelonLogger.Msg($"[voice] {NameFor(userId)} {(micOff ? "turned their mic off (sends no voice)" : "turned their mic on")}");
        }

        /// Is this friend's V2T muted right now?
        public static bool IsMuted(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return false;
            lock (Lock)
            {
                // A status older than StaleSeconds reads as false but stays in the table until
                // Forget.
                return Status.TryGetValue(userId, out var s)
                    && s.muted
                    && (DateTime.UtcNow - s.when).TotalSeconds < StaleSeconds;
            }
        }

        /// Is this friend's microphone off right now?
        public static bool IsMicOff(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return false;
            lock (Lock)
            {
                return Status.TryGetValue(userId, out var s)
                    && s.micOff
                    && (DateTime.UtcNow - s.when).TotalSeconds < StaleSeconds;
            }
        }

        /// The count of crewmates currently in the talk: a crewmate heard, or just seen, counts until
        /// they go quiet.
        public static int ModdedCount
        {
            get
            {
                var now = DateTime.UtcNow;
                int n = 0;
                lock (Lock)
                {
                    foreach (var kv in Seen)
                        if ((now - kv.Value).TotalSeconds < StaleSeconds) n++;
                }
                return n;
            }
        }

        public static void Touch(string userId)
        {
            // "?" is never recorded as seen, so it never counts toward ModdedCount or the roster.
            if (string.IsNullOrEmpty(userId) || userId == "?") return;
            lock (Lock) Seen[userId] = DateTime.UtcNow;
        }

        /// Our own name as the game reports it for the given key, else the persona name.
        public static string MyDisplayName(string localKey)
        {
            if (!string.IsNullOrEmpty(localKey))
                lock (Lock)
                {
                    if (GameNames.TryGetValue(localKey, out string name)) return name;
                }
            return Mine;
        }

        /// Everyone heard or seen still inside the stale window, as a live snapshot.
        public static HashSet<string> AnnouncedKeys()
        {
            var now = DateTime.UtcNow;
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (Lock)
            {
                foreach (var kv in Seen)
                    if ((now - kv.Value).TotalSeconds < StaleSeconds) set.Add(kv.Key);
            }
            return set;
        }

        /// Tell every crewmate in the talk who else is in it. Only crewmates we hold a direct link to
        /// and have recently heard from are included; each gets the list without themselves.
        public static void ShareRoster()
        {
            if (!VoiceTransport.Ready) return;
            // Only the host shares the roster.
            if (!VoicePeers.WeAreHost()) return;
            var present = AnnouncedKeys();
            // Only crewmates we have a direct key for count as "in the talk".
            var talk = new List<string>();
            foreach (var u in VoicePeers.DirectKeys())
                if (present.Contains(u)) talk.Add(u);
            talk.Sort(StringComparer.OrdinalIgnoreCase);
            string sig = string.Join(",", talk);
            var now = DateTime.UtcNow;
            // The same roster is resent at most once every 5 seconds, while a changed roster goes
            // out at once. Sorting first makes the signature independent of order, so "b,a" and
            // "a,b" count as one roster.
            if (sig == _lastRoster && now < _nextRoster) return;
            _lastRoster = sig;
            _nextRoster = now.AddSeconds(5);
            foreach (var peer in talk)
                if (VoicePeers.TryGet(peer, out var peerId))
                {
                    var others = new List<string>();
                    foreach (var u in talk)
                        if (!string.Equals(u, peer, StringComparison.OrdinalIgnoreCase)) others.Add(u);
                    // Each peer gets the talk minus itself, so with three in the talk each
                    // receives two ids.
                    VoiceTransport.SendRoster(peer, peerId, others);
                }
        }

        /// What a crewmate is called by. Unknown, a piece of their epic user id is left to tell people
        /// apart.
        public static string NameFor(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return "someone";
            lock (Lock)
            {
                if (Names.TryGetValue(userId, out string n)) return n;
                // Second source: the name the game reports, for friends whose voice channel didn't resolve.
                if (GameNames.TryGetValue(userId, out string g)) return g;
            }
            // With no name known, the first 8 characters of the id stand in, e.g. a 32-character
            // id shows as its first 8.
            return userId.Length <= 8 ? userId : userId.Substring(0, 8);
        }

        // ---- own status, sent only when it CHANGES ---------------------------------------

        private static int _lastStatus = -1;

        /// Bit 0: V2T muted (hears no one). Bit 1: mic off (sends no voice).
        private static byte MyStatus => (byte)((TalkMode.ReceiveEnabled ? 0 : VoiceTransport.StatusMuted) | (TalkMode.VoiceEnabled ? 0 : VoiceTransport.StatusMicOff));

        /// Name and status go together on every announcement.
        private static void Announce()
        {
            VoiceTransport.BroadcastName(Mine);
            VoiceTransport.BroadcastStatus(MyStatus);
        }

        /// Called each frame. Sends our status when it changes, announces when the peer count changes,
        /// and re-announces every 10 seconds.
        public static void Tick()
        {
            int n = VoicePeers.RemoteCount;

            byte s = MyStatus;
            // _lastStatus starts at -1, which no byte equals, so the first tick always lands here.
            // With no peers the status is only recorded, not sent; it still reaches them, because
            // Announce carries the status when peers appear.
            if (s != _lastStatus)
            {
                _lastStatus = s;
                if (n > 0) VoiceTransport.BroadcastStatus(s);
            }

            if (n != _lastPeerCount)
            {
                _lastPeerCount = n;
                if (n > 0)
                {
                    Announce();
                    // A short grace for the new mesh to settle before the next announcement.
                    _nextAnnounce = DateTime.UtcNow.AddSeconds(2);
                }
                // Returning here skips the 10-second timer on the tick the count changes. When the
                // count drops to 0, _nextAnnounce is left as it was.
                return;
            }

            if (DateTime.UtcNow < _nextAnnounce) return;
            // The timer moves on even with no peers, so periodic announcements just resume once
            // someone is connected.
            _nextAnnounce = DateTime.UtcNow.AddSeconds(10);
            if (n > 0) Announce();
        }

        /// <summary>
        /// Only the per-friend tables are cleared. The cached own name, the last status sent and
        /// the last roster signature all survive this.
        /// </summary>
        public static void Forget()
        {
            lock (Lock)
            {
                Names.Clear();
                Seen.Clear();
                GameNames.Clear();
                Status.Clear();
            }
        }
    }
}
