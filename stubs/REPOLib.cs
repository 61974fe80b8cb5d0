// Stand-in for REPOLib's content registration: items go into the game's item dictionary, and
// prefabs are registered with Photon's stand-in so that they can be spawned over the network.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Items
    {
        /// <summary>Adds the item under its name and zeroes its value in every "item…" stats row.</summary>
        public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
        {
            Item item = itemAttributes ? itemAttributes.item : null;
            if (!item || !StatsManager.instance) return null;
            StatsManager.instance.itemDictionary[item.name] = item;
            foreach (KeyValuePair<string, Dictionary<string, int>> row in StatsManager.instance.Rows)
                if (row.Key.StartsWith("item")) row.Value[item.name] = 0;
            return NetworkPrefabs.RegisterNetworkPrefab("Items/" + item.name, itemAttributes.gameObject);
        }
    }

    public static class NetworkPrefabs
    {
        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (!prefab || string.IsNullOrEmpty(prefabId)) return null;
            PhotonNetwork.prefabs[prefabId] = prefab;
            return new PrefabRef { Prefab = prefab, ResourcePath = prefabId };
        }
    }
}
