// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity Transport
// (Unity.Networking.Transport) as the game uses them: the network manager's role flags, the
// networked objects that chat and players sit on, and transport endpoints.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; set; }
        public bool IsListening { get; set; }
        public bool IsServer { get; set; }
        public bool IsHost { get; set; }
        public bool IsClient { get; set; }
    }

    public class NetworkObject : MonoBehaviour { }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    }

    public struct NetworkObjectReference
    {
        public NetworkObjectReference(NetworkObject networkObject) { Object = networkObject; }
        internal NetworkObject Object;
    }

    public struct ServerRpcParams { }
}

namespace Unity.Networking.Transport
{
    public struct NetworkEndPoint
    {
        public ushort Port;
    }
}
