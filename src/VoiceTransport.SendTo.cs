/*
 * Sends one packet to one peer over Epic P2P, using the local user from VoicePeers and this
 * transport's socket and channel. Each attempted send's result is recorded under the peer's key,
 * and failures are counted.
 */
using System;
using Il2CppEpic.OnlineServices;
using Il2CppEpic.OnlineServices.P2P;
using Result = Il2CppEpic.OnlineServices.Result;

namespace V2T
{
    internal static partial class VoiceTransport
    {
        /// <summary>One packet to one peer on our socket and channel; false when Epic refused it.</summary>
        private static bool SendTo(string key, ProductUserId to, byte[] buf, PacketReliability reliability, bool allowDelayed)
        {
            ProductUserId local = VoicePeers.Local;
            // Returns false without recording anything when the transport is not ready or an
            // argument is null.
            if (!Ready || local == null || to == null || buf == null) return false;
            Result r;
            // A throw becomes UnexpectedError, so it is still noted and counted as a failure.
            try
            {
                var o = new SendPacketOptions
                {
                    LocalUserId = local,
                    RemoteUserId = to,
                    SocketId = new Il2CppSystem.Nullable<SocketId>(MakeSocket()),
                    Channel = Channel,
                    Data = buf,
                    AllowDelayedDelivery = allowDelayed,
                    Reliability = reliability,
                };
                r = _p2p.SendPacket(ref o);
            }
            catch (Exception e) { LogOnce("SendPacket threw: " + e.Message); r = Result.UnexpectedError; }
            NoteLink(key, r);
            if (r != Result.Success) SendFailed++;
            return r == Result.Success;
        }
    }
}
