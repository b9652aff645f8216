// Stand-in for REPOLib's network prefab registry: a dictionary of prefabs by resource path.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static bool HasNetworkPrefab(string prefabId) => Prefabs.ContainsKey(prefabId);

        public static void RegisterNetworkPrefab(string prefabId, GameObject prefab) => Prefabs[prefabId] = prefab;
    }
}
