using System.Collections.Generic;
using UnityEngine;

namespace SCPItems;

/// <summary>
/// SCP-148, as a small valuable. Keeps a list of the ones in play, so others can ask
/// whether one is nearby.
/// </summary>
internal class Scp148 : HeldLoot
{
    internal static readonly string[] Parts = ["scp148"];

    protected override bool Usable => false;

    internal static void BuildAndRegister()
    {
        var instance = Build.Loot("Valuable SCP-148", Build.SmallLoot, Parts,
            ValuableVolume.Type.Small, Plugin.AlloyValueMin.Value, Plugin.AlloyValueMax.Value, 1f, 1f);
        Build.Feel(instance, "Medium+", "Strong++", "Metal Hollow Small");
        instance.AddComponent<Scp148>();
        Build.RegisterLoot(instance, Plugin.AlloyInLevels.Value);
    }

    /// <summary>
    /// Only enabled ones are in the list, so a disabled one never counts as near.
    /// </summary>
    private void OnEnable() => live.Add(this);
    private void OnDisable() => live.Remove(this);

    /// <summary>Is one within the given range of the given point?</summary>
    internal static bool Near(Vector3 at, float range)
    {
        // The distance must be strictly less than the range. Destroyed entries are skipped.
        foreach (var rod in live)
            if (rod && Vector3.Distance(rod.transform.position, at) < range) return true;
        return false;
    }

    /// <summary>Every one that is enabled right now.</summary>
    private static readonly List<Scp148> live = [];
}
