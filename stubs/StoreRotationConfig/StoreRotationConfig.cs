// Plain stand-in for the StoreRotationConfig 3.0.0 mod: the networker that holds the host's store
// rotation on every client.
using System.Collections.Generic;
using Unity.Netcode;

namespace StoreRotationConfig.Networking
{
    public class StoreRotationNetworker : NetworkBehaviour
    {
        public static StoreRotationNetworker Instance { get; set; }

        public List<StoreRotationEntry> StoreRotation { get; set; }
    }

    public class StoreRotationEntry
    {
        public int UnlockableID;
    }
}
