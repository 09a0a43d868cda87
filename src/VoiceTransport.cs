using System;
using System.Collections.Generic;
using Il2CppEpic.OnlineServices;
using Il2CppEpic.OnlineServices.P2P;
using Il2CppEpic.OnlineServices.Platform;
using Il2CppKeepsake.HyperSpace.Online.Epic.Util;
using MelonLoader;
using Result = Il2CppEpic.OnlineServices.Result;

namespace V2T
{
    /// <summary>
    /// Voice, over EOS P2P on socket "V2TVOICE" channel 231. We never initialise the
    /// socket ourselves; EOS creates it for anyone who sends or accepts.
    /// </summary>
    internal static partial class VoiceTransport
    {
        /// <summary>
        /// The socket name and channel must match on every peer; Pump reads only this channel.
        /// </summary>
        private const string SocketName = "V2TVOICE";
        private const byte Channel = 231;

        /// <summary>
        /// The first byte of every packet is one of these types. Pump parses any other value as a
        /// voice fragment.
        /// </summary>
        public const byte TypeVoice = 0;
        public const byte TypeName = 1;
        public const byte TypeRoster = 2;
        public const byte TypeStatus = 3;
        /// <summary>
        /// Bit flags that can be combined in the single flags byte of a status packet.
        /// </summary>
        public const byte StatusMuted = 0x01;
        public const byte StatusMicOff = 0x02;

        // EOS allows ~1170 B of data in its 1196 B MTU cap. We send 1 KB chunks.
        private const int MaxPayload = 1024;
        private const int VoiceHeader = 5; // type + seq(2) + idx + count

        private static PlatformInterface _platform;
        private static P2PInterface _p2p;
        private static ushort _seq;
        /// <summary>
        /// Reused by every receive. Each branch in Pump copies out what it hands on, because the
        /// next receive overwrites it. 1400 bytes covers a full voice fragment (1024 + 5).
        /// </summary>
        private static readonly byte[] _rx = new byte[1400];

        // Per-sender gates.
        private static readonly Dictionary<string, ushort> _lastSeq = new Dictionary<string, ushort>();

        /// <summary>
        /// Silent out-of-order frames - from someone who already spoke - are OLDER
        /// audio, and playing them out of turn makes words read backwards. Drop
        /// them.
        /// </summary>
        public static bool EnforceOrder = true;

        /// <summary>
        /// Voice reliability. Off: voice goes unreliable and unordered; on: reliable
        /// and ordered.
        /// </summary>
        public static bool Reliable = false;

        /// <summary>
        /// False until Init succeeds, and again after Init fails, so every send and receive returns
        /// early.
        /// </summary>
        public static bool Ready
        {
            get { return _p2p != null; }
        }

        // Counters, surfaced in the log.
        public static int SendFailed, Oversize, FragsIn, Reassembled, Incomplete, OutOfOrder, Dropped;

        private static string _lastLog;

        /// <summary>Delivery status per peer, logged when it CHANGES. NoConnection can be
        /// the honest answer while a roster still shows someone we never connected to -
        /// until now that looked identical to failing.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, (Result, int)> _links =
            new System.Collections.Generic.Dictionary<string, (Result, int)>(
                StringComparer.OrdinalIgnoreCase);

        private static void NoteLink(string key, Result r)
        {
            if (string.IsNullOrEmpty(key)) return;
            (Result, int) prev;
            // Only a change of result is recorded, so repeating the same refusal neither counts
            // nor logs. A key seen for the first time starts at zero strikes.
            if (_links.TryGetValue(key, out prev) && prev.Item1 == r) return;
            int strikes = prev.Item2;
            // Strikes count changes to a failing result; a change back to Success keeps the count.
            _links[key] = (r, r == Result.Success ? strikes : strikes + 1);
            // First few refusals are noise: roster delivery is still in flight. If
            // the refusal persists, it IS the answer.
            if (r == Result.Success || strikes >= 6) return;
            MelonLogger.Msg($"[voice] voice to {VoiceNames.NameFor(key)} not delivered yet: Epic says {r}");
        }

        /// <summary>Counters and reassembly state are views of a link with history;
        /// a link rebuild means that history no longer describes anything.</summary>
        public static void Forget()
        {
            _partials.Clear();
            // With no last sequence left, the first frame from each sender after this is accepted
            // whatever its number.
            _lastSeq.Clear();
        }

        /// <summary>What the counters mean, in one line, now and then.</summary>
        public static string Stats()
        {
            // Null means nothing went wrong; Reassembled and Dropped alone never produce a line.
            if (SendFailed + Oversize + Incomplete + OutOfOrder == 0) return null;
            string s = $"transport: {SendFailed} send failures, {Oversize} oversize, "
                     + $"{Incomplete} incomplete reassemblies, {Reassembled} reassembled, "
                     + $"{OutOfOrder} out-of-order ({Dropped} dropped)";
            // Reset once reported, so each line covers only the time since the previous one.
            // FragsIn is never reset.
            Dropped = OutOfOrder = Reassembled = Incomplete = Oversize = SendFailed = 0;
            return s;
        }

        public static bool Init()
        {
            try
            {
                _platform = EpicOnlineService.m_PlatformInterface;
                if (_platform == null) return false;
                _p2p = _platform.GetP2PInterface();
                if (_p2p == null) return false;
                MelonLogger.Msg($"[voice] EOS P2P ready (socket \"{SocketName}\", channel {Channel}, " +
                                $"fragmenting above {MaxPayload} bytes)");
                return true;
            }
            catch (Exception e)
            {
                MelonLogger.Error("[voice] EOS P2P init: " + e.Message);
                // Cleared so Ready reports false after any failure partway through.
                _p2p = null;
                return false;
            }
        }

        private static SocketId MakeSocket()
        {
            return new SocketId { SocketName = SocketName };
        }

        /// <summary>
        /// Voice: one frame, to every peer with voice on, fragmented if it's over an
        /// MTU. Reports the FIRST fragment: that's what voice CARRIES, and "Success"
        /// is not "it arrived".
        /// </summary>
        public static int Broadcast(byte[] frame, int length)
        {
            var reliability = Reliable ? PacketReliability.ReliableOrdered : PacketReliability.UnreliableUnordered;
            if (!Ready || frame == null || length <= 0) return 0;
            // Ceiling division. For example, 2500 bytes gives (2500 + 1023) / 1024 = 3 fragments
            // of 1024, 1024 and 452.
            int count = (length + MaxPayload - 1) / MaxPayload;
            // Index and count each travel in one byte, so 255 fragments (261,120 bytes) is the
            // most a frame can span.
            if (count > 255) { Oversize++; return 0; }
            // One number per frame, shared by all its fragments. It wraps from 65535 to 0, which
            // Pump's signed difference allows for.
            ushort seq = _seq++;
            int first = 0;
            for (int idx = 0; idx < count; idx++)
            {
                int ofs = idx * MaxPayload;
                int n = Math.Min(MaxPayload, length - ofs);
                var buf = new byte[VoiceHeader + n];
                buf[0] = TypeVoice;
                // Little-endian, matching how Pump reads bytes 1 and 2.
                buf[1] = (byte)(seq & 0xFF);
                buf[2] = (byte)((seq >> 8) & 0xFF);
                buf[3] = (byte)idx;
                buf[4] = (byte)count;
                System.Buffer.BlockCopy(frame, ofs, buf, VoiceHeader, n);
                int sent = SendVoice(buf, reliability);
                if (idx == 0) first = sent;
            }
            return first;
        }

        /// <summary>
        /// Control messages are one-shot at join: if one is lost, that player carries
        /// a stale or generic name all session. Reliable. They're small and rare.
        /// </summary>
        public static int BroadcastName(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            byte[] nb = System.Text.Encoding.UTF8.GetBytes(name);
            // Capped at 64 bytes, so a name packet is at most 65 bytes.
            if (nb.Length > 64) System.Array.Resize(ref nb, 64);
            var buf = new byte[nb.Length + 1];
            buf[0] = TypeName;
            System.Buffer.BlockCopy(nb, 0, buf, 1, nb.Length);
            return RawSend(buf, PacketReliability.ReliableOrdered, true);
        }

        public static int BroadcastStatus(byte flags)
        {
            // The type byte, four zero bytes, then the flags at offset 5, which is the only byte
            // Pump reads from a status packet.
            var buf = new byte[] { TypeStatus, 0, 0, 0, 0, flags };
            return RawSend(buf, PacketReliability.ReliableOrdered, true);
        }

        /// <summary>
        /// Social handshake: what we hear, unified. Destination-specific, so the
        /// other peer knows it is wanted and not wandering - their
        /// AcceptConnection is what asks Epic for NAT relay. Retried by the
        /// caller until they answer.
        /// </summary>
        public static bool SendRoster(string key, ProductUserId to, System.Collections.Generic.IEnumerable<string> ids)
        {
            if (!Ready || to == null) return false;
            return SendTo(key, to, Roster.Encode(VoiceTransport.TypeRoster, ids),
                          PacketReliability.ReliableOrdered, true);
        }

        // ------------------------------------------------------------------
        // Connection control. AcceptConnection does not just take a connection
        // someone opened TO us - it asks Epic for NAT relay to them, which is
        // what lets Pump hear someone protected by a double-NAT.
        // ------------------------------------------------------------------

        public static Result Accept(ProductUserId peer)
        {
            ProductUserId local = VoicePeers.Local;
            if (!Ready || local == null || peer == null) return Result.InvalidParameters;
            try
            {
                var o = new AcceptConnectionOptions
                {
                    LocalUserId = local,
                    RemoteUserId = peer,
                    SocketId = new Il2CppSystem.Nullable<SocketId>(MakeSocket()),
                };
                return _p2p.AcceptConnection(ref o);
            }
            catch (Exception e) { LogOnce("AcceptConnection threw: " + e.Message); return Result.UnexpectedError; }
        }

        public static Result Close(ProductUserId peer)
        {
            ProductUserId local = VoicePeers.Local;
            if (!Ready || local == null || peer == null) return Result.InvalidParameters;
            try
            {
                var s = new Il2CppSystem.Nullable<SocketId>(MakeSocket());
                if (!s.HasValue) return Result.InvalidParameters;
                var o = new CloseConnectionOptions { LocalUserId = local, RemoteUserId = peer, SocketId = s };
                return _p2p.CloseConnection(ref o);
            }
            catch (Exception e) { LogOnce("CloseConnection threw: " + e.Message); return Result.UnexpectedError; }
        }

        /// <summary>Voice also goes to FRIENDS: the destination-specific handshake
        /// may succeed while the promise to answer names only the host, and a
        /// socket a friend never accepts turns away every frame we send them.</summary>
        private static int SendVoice(byte[] buf, PacketReliability reliability)
        {
            int ok = 0;
            foreach (var kv in VoicePeers.VoiceTargets(VoiceNames.AnnouncedKeys()))
                if (kv.Value != null && SendTo(kv.Key, kv.Value, buf, reliability, false)) ok++;
            return ok;
        }

        /// <summary>
        /// A frame to every registered remote peer.
        ///
        /// allowDelayed: control traffic may wait for a handshake to finish;
        /// voice never does - a late syllable is one nobody hears.
        /// </summary>
        private static int RawSend(byte[] buf, PacketReliability reliability, bool allowDelayed)
        {
            int ok = 0;
            foreach (var kv in VoicePeers.RemotePairs())
            {
                if (kv.Value == null) continue;
                if (SendTo(kv.Key, kv.Value, buf, reliability, allowDelayed)) ok++;
            }
            return ok;
        }

        private static void LogOnce(string msg)
        {
            // Only back-to-back repeats are suppressed; two alternating messages both keep
            // logging.
            if (msg == _lastLog) return;
            _lastLog = msg;
            MelonLogger.Warning("[voice] " + msg);
        }

        public static unsafe void Pump(Action<string, byte, byte[], int> onFrame)
        {
            if (!Ready) return;
            ProductUserId local = VoicePeers.Local;
            if (local == null) return;

            // At most 256 packets per call, so a flood cannot hold up the caller indefinitely.
            for (int guard = 0; guard < 256; guard++)
            {
                try
                {
                    var ps = new GetNextReceivedPacketSizeOptions
                    {
                        LocalUserId = local,
                        RequestedChannel = new Il2CppSystem.Nullable<byte>(Channel),
                    };
                    uint size = 0;
                    if (_p2p.GetNextReceivedPacketSize(ref ps, ref size) != Result.Success) break;
                    // Stops on an empty queue or on a packet bigger than the receive buffer.
                    if (size == 0 || size > (uint)_rx.Length) break;

                    var opts = new ReceivePacketOptions
                    {
                        LocalUserId = local,
                        MaxDataSizeBytes = (uint)_rx.Length,
                        RequestedChannel = new Il2CppSystem.Nullable<byte>(Channel),
                    };
                    ProductUserId peer = null;
                    var sid = new SocketId();
                    byte ch = 0;
                    uint outSize = 0;
                    // Pinned so the native receive can write straight into the managed buffer.
                    fixed (byte* p = _rx)
                    {
                        if (_p2p.ReceivePacket(ref opts, ref peer, ref sid, ref ch, p, ref outSize) != Result.Success || outSize == 0) break;
                    }

                    string id = "?";
                    // This string keys the per-sender order and reassembly state. Senders whose id
                    // can't be read all share the "?" slot.
                    try { if (peer != null) id = peer.ToString(); } catch { }

                    byte type = _rx[0];

                    if (type == TypeName)
                    {
                        // The name is everything after the type byte. A packet with only the type
                        // byte is ignored.
                        int nl = (int)outSize - 1;
                        if (nl > 0)
                        {
                            var nb = new byte[nl];
                            System.Buffer.BlockCopy(_rx, 1, nb, 0, nl);
                            onFrame(id, TypeName, nb, nl);
                        }
                        continue;
                    }

                    // Roster: the length is validated first, then the 5-byte header
                    // is stripped before the payload is handed on.
                    if (type == TypeRoster)
                    {
                        if (outSize >= Roster.Header)
                        {
                            int n = (int)outSize - Roster.Header;
                            var rp = new byte[n];
                            if (n > 0) System.Buffer.BlockCopy(_rx, Roster.Header, rp, 0, n);
                            onFrame(id, TypeRoster, rp, n);
                        }
                        continue;
                    }

                    if (type == TypeStatus)
                    {
                        // Needs at least 6 bytes, so the flags byte at offset 5 exists.
                        if (outSize > 5) onFrame(id, TypeStatus, new[] { _rx[5] }, 1);
                        continue;
                    }

                    if (outSize < VoiceHeader) continue;
                    FragsIn++;

                    ushort seq = (ushort)(_rx[1] | (_rx[2] << 8));
                    int idx = _rx[3];
                    int count = _rx[4];
                    int n0 = (int)outSize - VoiceHeader;
                    // Rejects malformed headers, an index outside the count, and fragments with no
                    // payload.
                    if (count == 0 || idx >= count || n0 <= 0) continue;

                    // Per-sender monotonic gate. Out of order AFTER a frame has
                    // played is older audio - dropped.
                    ushort last;
                    if (_lastSeq.TryGetValue(id, out last))
                    {
                        // Signed 16-bit difference survives wraparound. With last 65535, seq 0
                        // gives d = 1 (newer) and seq 65534 gives d = -1 (older).
                        short d = (short)(seq - last);
                        // d == 0 is another fragment of the frame already seen, so it passes
                        // without touching the gate.
                        if (d < 0)
                        {
                            OutOfOrder++;
                            // With EnforceOrder off, an older frame is counted but still played,
                            // and the sender's last sequence stays where it was.
                            if (EnforceOrder) { Dropped++; continue; }
                        }
                        else if (d > 0)
                        {
                            _lastSeq[id] = seq;
                        }
                    }
                    else
                    {
                        _lastSeq[id] = seq;
                    }

                    if (count == 1)
                    {
                        // Unfragmented: the common case. Nothing to hold.
                        var pcm = new byte[n0];
                        System.Buffer.BlockCopy(_rx, VoiceHeader, pcm, 0, n0);
                        onFrame(id, TypeVoice, pcm, n0);
                        continue;
                    }

                    // Fragmented. Unordered delivery means fragments of one frame
                    // can arrive in any order; assemble by index.
                    Partial part;
                    // Only one frame per sender is assembled at a time. A new sequence number
                    // discards the unfinished one and counts it as incomplete.
                    if (!_partials.TryGetValue(id, out part) || part.Seq != seq)
                    {
                        if (part != null && part.Have < part.Count) Incomplete++;
                        part = new Partial { Seq = seq, Count = count, Parts = new byte[count][], At = DateTime.UtcNow };
                        _partials[id] = part;
                    }
                    // Duplicate fragments are ignored, so Have counts distinct indexes and can
                    // reach Count only once.
                    if (part.Parts[idx] == null)
                    {
                        var piece = new byte[n0];
                        System.Buffer.BlockCopy(_rx, VoiceHeader, piece, 0, n0);
                        part.Parts[idx] = piece;
                        part.Have++;
                        part.Total += n0;
                    }

                    if (part.Have == part.Count)
                    {
                        var pcm = new byte[part.Total];
                        int ofs = 0;
                        // Joined by index, not arrival order, which restores the sender's byte
                        // order.
                        for (int i = 0; i < part.Count; i++)
                        {
                            System.Buffer.BlockCopy(part.Parts[i], 0, pcm, ofs, part.Parts[i].Length);
                            ofs += part.Parts[i].Length;
                        }
                        // Removed before the callback, so the next fragment from this sender
                        // starts a new frame.
                        _partials.Remove(id);
                        Reassembled++;
                        onFrame(id, TypeVoice, pcm, pcm.Length);
                    }
                }
                catch (Exception e) { LogOnce("ReceivePacket threw: " + e.Message); break; }
            }
        }

        private sealed class Partial
        {
            public ushort Seq;
            public int Count, Have, Total;
            public byte[][] Parts;
            public DateTime At;
        }

        private static readonly Dictionary<string, Partial> _partials = new Dictionary<string, Partial>();
    }
}
