namespace SCPItems;

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gives an item the Rubber Duck's battery - <c>Item Battery (1)</c> - copied off the duck at build
/// time, together with a copy of the duck's <c>ItemBattery</c> script re-aimed at the copied battery.
/// </summary>
internal static class BatteryGraft
{
    /// <param name="prefab">What the battery goes on.</param>
    /// <param name="height">That item's full height, in metres.</param>
    /// <param name="bars">0 keeps the duck's value.</param>
    internal static ItemBattery Add(GameObject prefab, float height, string label, int bars = 0, bool chargeable = true)
    {
        // Loaded on every call. Without the duck or its battery, the item gets none and the call
        // returns null.
        var duck = Resources.Load<GameObject>("Items/Item Rubber Duck");
        var source = duck ? duck.GetComponent<ItemBattery>() : null;
        var sourceBattery = duck ? duck.transform.Find("Item Battery (1)") : null;
        if (!source || !sourceBattery)
        {
            Plugin.Log.LogWarning($"Couldn't borrow the Rubber Duck's battery; {label} will have no battery.");
            return null;
        }

        // The local transform is kept, so the battery sits on the item as it sat on the duck.
        var battery = Object.Instantiate(sourceBattery.gameObject, prefab.transform, false);
        battery.name = sourceBattery.name;

        // Everything the script points at, copied and re-aimed at the new hierarchy.
        var itemBattery = prefab.AddComponent<ItemBattery>();
        // Assets with no transform are shared as they are. Objects under the duck's battery are
        // re-aimed at the same path in the copy, and ones elsewhere on the duck become null. Value
        // types and strings are copied, and other references keep their defaults.
        foreach (var f in typeof(ItemBattery).GetFields(System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            // Constants and readonly fields cannot be set.
            if (f.IsLiteral || f.IsInitOnly) continue;
            var value = f.GetValue(source);
            if (value is Object obj && obj)
            {
                var transform = (obj as Component)?.transform ?? (obj as GameObject)?.transform;
                if (!transform) // assets are shared as they are
                {
                    f.SetValue(itemBattery, value);
                    continue;
                }
                var path = PathUnder(transform, sourceBattery);
                if (path == null) { f.SetValue(itemBattery, null); continue; }
                var peer = path.Length == 0 ? battery.transform : battery.transform.Find(path);
                object target = null;
                // If the path is missing in the copy, the field becomes null.
                if (peer) target = obj is GameObject ? peer.gameObject
                                 : obj is Transform ? peer
                                 : peer.GetComponent(obj.GetType());
                f.SetValue(itemBattery, target);
            }
            else if (f.FieldType.IsValueType || f.FieldType == typeof(string))
                f.SetValue(itemBattery, value);
        }

        // ...then this item's own settings.
        itemBattery.autoDrain = false;
        itemBattery.batteryActive = false;
        itemBattery.onlyShowWhenItemToggleIsOn = false;
        itemBattery.isUnchargable = !chargeable;
        if (bars > 0) itemBattery.batteryBars = bars;

        itemBattery.batteryLife = 100f;
        // Lifts the display to at least 0.15 m above the item. A 0.3 m item gives at least 0.45.
        itemBattery.upOffset = Mathf.Max(itemBattery.upOffset, height + 0.15f);
        // Falls back to the copied battery if the duck's transform did not map.
        if (!itemBattery.batteryTransform) itemBattery.batteryTransform = battery.transform;
        return itemBattery;
    }

    /// <summary>A transform's path from the root it is under, <c>""</c> if it <i>is</i> the root, <c>null</c> if it is not under it.</summary>
    private static string PathUnder(Transform t, Transform root)
    {
        var parts = new List<string>();
        // Walks up from t. With the root "Item Battery (1)" and t at Item Battery (1)/A/B, this
        // gives "A/B".
        for (var p = t; p; p = p.parent)
        {
            if (p == root) { parts.Reverse(); return string.Join("/", parts); }
            parts.Add(p.name);
        }
        return null;
    }
}
