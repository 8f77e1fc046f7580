// Stand-in for Unity Netcode for GameObjects' NetworkObject and NetworkBehaviour. Spawns made on
// the host reach the clients through NetworkManager, matched by the prefab's GlobalObjectIdHash.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        // The same on every peer for the same prefab. Private and named like the real one, because
        // the plugin sets it by reflection; Instantiate has to copy it to the clone.
        private uint GlobalObjectIdHash;

        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        internal uint PrefabHash => GlobalObjectIdHash;

        public void Spawn(bool destroyWithScene = false)
        {
            if (NetworkManager.Singleton == null)
                Console.Error.WriteLine($"Netcode: {gameObject.name} not spawned: there is no NetworkManager");
            else
                NetworkManager.Singleton.SpawnObject(this);
        }

        public void Despawn(bool destroy = true)
        {
            if (NetworkManager.Singleton == null)
                Console.Error.WriteLine($"Netcode: {gameObject.name} not despawned: there is no NetworkManager");
            else
                NetworkManager.Singleton.DespawnObject(this, destroy);
        }

        /// <summary>Local only: each peer that cares (the host, when a player grabs) sets it.</summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            OwnerClientId = newOwnerClientId;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        public ulong OwnerClientId
        {
            get
            {
                NetworkObject obj = NetworkObject;
                return obj != null ? obj.OwnerClientId : NetworkManager.ServerClientId;
            }
        }

        // With no network every object belongs to the local player, as on a host.
        public bool IsOwner => OwnerClientId == (NetworkManager.Singleton?.LocalClientId ?? NetworkManager.ServerClientId);
    }
}
