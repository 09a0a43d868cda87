// Stand-in for Epic Online Services' C# wrapper as the game's IL2CPP interop exposes it
// (Il2CppEpic.OnlineServices.*): account ids, Connect (the logged-in user), P2P as an in-process
// network between the local user and the crewmates the host adds, and the Platform handing them out.
// Session calls go to the native stand-in (stubs/native/eossdk.c, see EpicSessions.cs).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppEpic.OnlineServices.Connect;
using Il2CppEpic.OnlineServices.P2P;
using Il2CppEpic.OnlineServices.Sessions;

namespace Il2CppEpic.OnlineServices.Logging
{
    public enum LogLevel { }
}

namespace Il2CppEpic.OnlineServices
{
    public enum Result
    {
        Success = 0, NoConnection = 1, InvalidParameters = 10, NotFound = 18, LimitExceeded = 22,
        UnexpectedError = 0x7FFFFFFF,
    }

    public class Handle : Il2CppSystem.Object
    {
        /// <summary>
        /// InnerHandle here is only the object's own made-up Pointer; in the EOS wrapper it holds a
        /// native SDK handle.
        /// </summary>
        public Handle() { InnerHandle = Pointer; }
        public nint InnerHandle { get; protected set; }
    }

    /// <summary>An account id. One object per id; its handle is the id as a C string, which is
    /// how the native stand-in reads a product user id.</summary>
    public sealed class ProductUserId : Handle
    {
        private static readonly Dictionary<string, ProductUserId> Ids = new();
        private readonly string _id;

        private ProductUserId(string id) { _id = id; InnerHandle = Marshal.StringToHGlobalAnsi(id); }

        public static ProductUserId FromString(string s)
        {
            if (s == null) return null;
            lock (Ids)
            {
                if (!Ids.TryGetValue(s, out var id)) Ids[s] = id = new ProductUserId(s);
                return id;
            }
        }

        /// <summary>
        /// Checks only for 32 hex digits, whereas the EOS wrapper asks the SDK whether the id is
        /// valid.
        /// </summary>
        public bool IsValid() => _id.Length == 32 && _id.TrimStart("0123456789abcdefABCDEF".ToCharArray()).Length == 0;

        public override string ToString() => _id;
    }
}

namespace Il2CppEpic.OnlineServices.Connect
{
    public sealed class ConnectInterface : Handle
    {
        private readonly List<ProductUserId> _users = new();

        /// <summary>Host: the game signs this user in.</summary>
        public void LogIn(ProductUserId user) { if (!_users.Contains(user)) _users.Add(user); }

        /// <summary>
        /// Counts only users added with LogIn, which the EOS ConnectInterface lacks; there, users
        /// sign in through Login and its callback.
        /// </summary>
        public int GetLoggedInUsersCount() => _users.Count;

        public ProductUserId GetLoggedInUserByIndex(int index) =>
            index >= 0 && index < _users.Count ? _users[index] : null;
    }
}

namespace Il2CppEpic.OnlineServices.P2P
{
    public enum PacketReliability { UnreliableUnordered = 0, ReliableOrdered = 2 }

    public class SocketId
    {
        public string SocketName { get; set; }
    }

    public struct AcceptConnectionOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public ProductUserId RemoteUserId { get; set; }
        public Il2CppSystem.Nullable<SocketId> SocketId { get; set; }
    }

    public struct CloseConnectionOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public ProductUserId RemoteUserId { get; set; }
        public Il2CppSystem.Nullable<SocketId> SocketId { get; set; }
    }

    public struct SendPacketOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public ProductUserId RemoteUserId { get; set; }
        public Il2CppSystem.Nullable<SocketId> SocketId { get; set; }
        public byte Channel { get; set; }
        public byte[] Data { get; set; }
        public bool AllowDelayedDelivery { get; set; }
        public PacketReliability Reliability { get; set; }
    }

    public struct GetNextReceivedPacketSizeOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public Il2CppSystem.Nullable<byte> RequestedChannel { get; set; }
    }

    public struct ReceivePacketOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public uint MaxDataSizeBytes { get; set; }
        public Il2CppSystem.Nullable<byte> RequestedChannel { get; set; }
    }

    /// <summary>One packet on the in-process network; Peer is the other end.</summary>
    public sealed class P2PPacket
    {
        public string Peer, SocketName;
        public byte Channel;
        public byte[] Data;
        public PacketReliability Reliability;
    }

    /// <summary>The local user's P2P: packets to the crewmates the host added are kept per peer
    /// for the host to read; packets the host delivers from a crewmate wait for ReceivePacket.</summary>
    public sealed class P2PInterface : Handle
    {
        public const int MaxPacketSize = 1170;

        private readonly object _lock = new();
        private readonly HashSet<string> _peers = new();
        private readonly HashSet<(string, string)> _open = new();
        private readonly Dictionary<string, List<P2PPacket>> _sent = new();
        private readonly List<P2PPacket> _inbox = new();

        public void AddPeer(ProductUserId peer) { lock (_lock) _peers.Add(peer.ToString()); }

        public void RemovePeer(ProductUserId peer)
        {
            var k = peer.ToString();
            lock (_lock) { _peers.Remove(k); _open.RemoveWhere(c => c.Item1 == k); _inbox.RemoveAll(p => p.Peer == k); }
        }

        /// <summary>Host: everything the local user sent to this peer, oldest first.</summary>
        public List<P2PPacket> SentTo(ProductUserId peer)
        {
            lock (_lock) return _sent.TryGetValue(peer.ToString(), out var l) ? new List<P2PPacket>(l) : new List<P2PPacket>();
        }

        /// <summary>Host: whether the local user holds a connection to this peer on the socket.</summary>
        public bool IsOpen(ProductUserId peer, string socketName) { lock (_lock) return _open.Contains((peer.ToString(), socketName)); }

        /// <summary>Host: a crewmate sends the local user a packet.</summary>
        public void Deliver(ProductUserId from, string socketName, byte channel, byte[] data)
        {
            lock (_lock) _inbox.Add(new P2PPacket { Peer = from.ToString(), SocketName = socketName, Channel = channel, Data = (byte[])data.Clone() });
        }

        /// <summary>
        /// No packet leaves the process. Each one is stored in a per-peer list for SentTo. A peer
        /// never passed to AddPeer gets NoConnection, whereas EOS would open a connection to it.
        /// </summary>
        public Result SendPacket(ref SendPacketOptions options)
        {
            var socket = options.SocketId?.Value?.SocketName;
            if (options.RemoteUserId == null || !options.RemoteUserId.IsValid() || socket == null || options.Data == null)
                return Result.InvalidParameters;
            if (options.Data.Length > MaxPacketSize) return Result.LimitExceeded;
            var peer = options.RemoteUserId.ToString();
            lock (_lock)
            {
                if (!_peers.Contains(peer)) return Result.NoConnection;
                _open.Add((peer, socket));
                if (!_sent.TryGetValue(peer, out var list)) _sent[peer] = list = new List<P2PPacket>();
                list.Add(new P2PPacket { Peer = peer, SocketName = socket, Channel = options.Channel, Data = (byte[])options.Data.Clone(), Reliability = options.Reliability });
            }
            return Result.Success;
        }

        public Result AcceptConnection(ref AcceptConnectionOptions options)
        {
            var socket = options.SocketId?.Value?.SocketName;
            if (options.RemoteUserId == null || !options.RemoteUserId.IsValid() || socket == null) return Result.InvalidParameters;
            lock (_lock) _open.Add((options.RemoteUserId.ToString(), socket));
            return Result.Success;
        }

        public Result CloseConnection(ref CloseConnectionOptions options)
        {
            var socket = options.SocketId?.Value?.SocketName;
            if (options.RemoteUserId == null || socket == null) return Result.InvalidParameters;
            lock (_lock) _open.Remove((options.RemoteUserId.ToString(), socket));
            return Result.Success;
        }

        private int Next(Il2CppSystem.Nullable<byte> channel) =>
            _inbox.FindIndex(p => channel == null || !channel.HasValue || p.Channel == channel.Value);

        public Result GetNextReceivedPacketSize(ref GetNextReceivedPacketSizeOptions options, ref uint outPacketSizeBytes)
        {
            lock (_lock)
            {
                int i = Next(options.RequestedChannel);
                if (i < 0) return Result.NotFound;
                outPacketSizeBytes = (uint)_inbox[i].Data.Length;
                return Result.Success;
            }
        }

        public unsafe Result ReceivePacket(ref ReceivePacketOptions options, ref ProductUserId outPeerId, ref SocketId outSocketId,
                                           ref byte outChannel, byte* outData, ref uint outBytesWritten)
        {
            P2PPacket p;
            lock (_lock)
            {
                int i = Next(options.RequestedChannel);
                if (i < 0) return Result.NotFound;
                p = _inbox[i];
                _inbox.RemoveAt(i);
            }
            int n = (int)Math.Min((uint)p.Data.Length, options.MaxDataSizeBytes);
            Marshal.Copy(p.Data, 0, (nint)outData, n);
            outPeerId = ProductUserId.FromString(p.Peer);
            outSocketId = new SocketId { SocketName = p.SocketName };
            outChannel = p.Channel;
            outBytesWritten = (uint)n;
            return Result.Success;
        }
    }
}

namespace Il2CppEpic.OnlineServices.Sessions
{
    /// <summary>The sessions handle; the calls themselves go to the native library (EpicSessions).</summary>
    public sealed class SessionsInterface : Handle
    {
        public const int UPDATESESSIONMODIFICATION_API_LATEST = 1;
        public const int UPDATESESSION_API_LATEST = 1;
        public const int SESSIONMODIFICATION_ADDATTRIBUTE_API_LATEST = 2;
        public const int SESSIONATTRIBUTEDATA_API_LATEST = 1;
        public const int SESSIONDETAILS_COPYINFO_API_LATEST = 1;
        public const int SESSIONDETAILS_INFO_API_LATEST = 2;
        public const int SESSIONDETAILS_COPYSESSIONATTRIBUTEBYKEY_API_LATEST = 1;
    }
}

namespace Il2CppEpic.OnlineServices.Platform
{
    public sealed class PlatformInterface : Handle
    {
        private readonly P2PInterface _p2p = new();
        private readonly ConnectInterface _connect = new();
        private readonly SessionsInterface _sessions = new();

        public P2PInterface GetP2PInterface() => _p2p;
        public ConnectInterface GetConnectInterface() => _connect;
        public SessionsInterface GetSessionsInterface() => _sessions;
    }
}
