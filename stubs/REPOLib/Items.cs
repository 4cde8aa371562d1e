// Stand-in for REPOLib.Modules' Items (written from the plug-in's callers; not REPOLib's code).
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules;

public static class Items
{
    private static readonly List<Item> items = new List<Item>();

    // The registered items, in registration order.
    public static IReadOnlyList<Item> AllItems => items;

    // Refused (null) without an item, or when an item of that name is already registered.
    public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
    {
        Item item = itemAttributes ? itemAttributes.item : null;
        if (!item || items.Exists(i => i && i.name == item.name)) return null;
        PrefabRef reference = NetworkPrefabs.RegisterNetworkPrefab("Items/" + item.name, itemAttributes.gameObject);
        if (reference == null) return null;
        item.prefab = reference;
        items.Add(item);
        if (StatsManager.instance) StatsManager.instance.itemDictionary[item.name] = item;
        return reference;
    }

    public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation) =>
        item ? NetworkPrefabs.Spawn(item.prefab?.Prefab, position, rotation) : null;
}
