// Stand-in for Mirror's NetworkTransform (client-to-server direction): the owning client sends its object's position and
// rotation when they change; the server takes them and hands them on to the other clients that see the object.
using UnityEngine;

namespace Mirror
{
    public struct NetworkTransformMessage : NetworkMessage
    {
        public uint netId;
        public Vector3 position;
        public Quaternion rotation;
    }

    [DisallowMultipleComponent]
    public class NetworkTransform : NetworkBehaviour
    {
        private Vector3 _sentPosition;
        private Quaternion _sentRotation;

        private void LateUpdate()
        {
            if (!isOwned || !NetworkClient.ready || netIdentity.netId == 0) return;
            var t = transform;
            if (t.position == _sentPosition && t.rotation == _sentRotation) return;
            _sentPosition = t.position;
            _sentRotation = t.rotation;
            NetworkClient.Send(new NetworkTransformMessage { netId = netIdentity.netId, position = _sentPosition, rotation = _sentRotation });
        }

        internal static void OnServerMessage(NetworkConnectionToClient conn, NetworkTransformMessage msg)
        {
            if (!NetworkServer.spawned.TryGetValue(msg.netId, out var identity) || identity == null || identity.connectionToClient != conn) return;
            // the owner's client runs in this process, shares the object and has moved it already
            if (!identity.isOwned) identity.transform.SetPositionAndRotation(msg.position, msg.rotation);
            NetworkServer.SendToReadyObservers(identity, msg, includeOwner: false);
        }

        internal static void OnClientMessage(NetworkTransformMessage msg)
        {
            var identity = NetworkClient.FindSpawned(msg.netId);
            if (identity != null && !identity.isOwned && !identity.isServer) identity.transform.SetPositionAndRotation(msg.position, msg.rotation);
        }
    }
}
