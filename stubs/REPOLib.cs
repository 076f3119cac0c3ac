// Stand-in for REPOLib.Modules: network prefabs kept by name and spawned by instantiation, and the registered items.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        private static readonly Dictionary<string, PrefabRef> Prefabs = new();

        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (Prefabs.ContainsKey(prefabId))
            {
                return null;
            }
            return Prefabs[prefabId] = new PrefabRef { Prefab = prefab };
        }

        public static bool TryGetNetworkPrefabRef(string prefabId, out PrefabRef prefabRef) => Prefabs.TryGetValue(prefabId, out prefabRef);

        /// <summary>
        /// Ignores group and data and only instantiates locally, whereas REPOLib spawns through
        /// Photon in multiplayer.
        /// </summary>
        public static GameObject SpawnNetworkPrefab(PrefabRef prefabRef, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            prefabRef != null && prefabRef.IsValid() ? Object.Instantiate(prefabRef.Prefab, position, rotation) : null;
    }

    public static class Items
    {
        public static IReadOnlyList<Item> AllItems { get; } = new List<Item>();
    }
}
