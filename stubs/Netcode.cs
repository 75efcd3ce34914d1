// Stand-in for Unity Netcode for GameObjects: one machine that is the host, so server and owner of all;
// RPCs simply run.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Fixed to true here, as for a lone host; in Netcode these follow the machine's role and
        /// the object's owner.
        /// </summary>
        public bool IsServer => true;
        public bool IsOwner => true;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public virtual void OnNetworkSpawn() { }
    }

    public class NetworkVariable<T>
    {
        T value;
        public Action<T, T> OnValueChanged;
        public NetworkVariable(T value = default) => this.value = value;

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                var previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool AutoObjectParentSync = true;
        public bool IsSpawned { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            IsSpawned = true;
            foreach (var b in gameObject.GetComponentsInChildren<NetworkBehaviour>()) b.OnNetworkSpawn();
        }

        /// <summary>
        /// destroy is ignored, so the object is always destroyed at once, unlike Netcode, which
        /// keeps it when destroy is false.
        /// </summary>
        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            DestroyImmediate(gameObject);
        }
    }

    public struct NetworkObjectReference
    {
        readonly NetworkObject networkObject;
        public NetworkObjectReference(NetworkObject networkObject) => this.networkObject = networkObject;
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new(networkObject);

        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = this.networkObject != null && this.networkObject.IsSpawned ? this.networkObject : null;
            return networkObject != null;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkPrefabsList : ScriptableObject
    {
        public List<NetworkPrefab> PrefabList = new();
    }

    // Netcode's own name for this is left to LethalLib's NetworkPrefabs, which the plug-in imports beside it
    public class NetworkPrefabTable
    {
        public List<NetworkPrefab> Prefabs = new();
        public List<NetworkPrefabsList> NetworkPrefabsLists = new();
    }

    public class NetworkConfig
    {
        public NetworkPrefabTable Prefabs = new();
    }

    public class NetworkManager : MonoBehaviour
    {
        public NetworkConfig NetworkConfig = new();
    }
}
