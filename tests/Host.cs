// The host's part in the tests: spawning as a purchase or the level would, a player grabbing and
// letting go, the use key.
using System.Linq;
using REPOLib.Modules;
using UnityEngine;

namespace SCPItems.Tests;

internal static class Host
{
    /// <summary>A shop item by its prefab name (e.g. "Item SCP 268"), spawned as a purchase is.</summary>
    internal static GameObject Item(string name, Vector3 at) =>
        Items.SpawnItem(Items.AllItems.First(i => i.name == name), at, Quaternion.identity);

    /// <summary>Loot or a spawned-only prefab by its name (e.g. "Valuable SCP-427").</summary>
    internal static GameObject Loot(string name, Vector3 at) =>
        Valuables.SpawnValuable(NetworkPrefabs.AllPrefabs["Valuables/" + name], at, Quaternion.identity);

    internal static void Grab(PlayerAvatar player, GameObject go)
    {
        player.physGrabber.Grab(go.GetComponent<PhysGrabObject>());
        EngineLoop.Step();
    }

    internal static void Release(PlayerAvatar player)
    {
        player.physGrabber.ReleaseObject(-1);
        EngineLoop.Step();
    }

    /// <summary>Presses the use (interact) key for one frame, then lets it go.</summary>
    internal static void PressUse()
    {
        SemiFunc.InputHeld.Add(InputKey.Interact);
        EngineLoop.Step();
        SemiFunc.InputHeld.Remove(InputKey.Interact);
        EngineLoop.Step();
    }

    /// <summary>The level's tier-1 monster standing at <paramref name="at"/>, spawned as the director does: health 100,
    /// a 2 m body with its centre 1 m up, and its parts (vision, stun, investigate, nav agent) on the returned Enemy.</summary>
    internal static Enemy Monster(Vector3 at) =>
        Enemies.SpawnEnemy(EnemyDirector.instance.enemiesDifficulty1[0], at, Quaternion.identity)[0].Enemy;

    /// <summary>The holder swings a melee item at <paramref name="speed"/> m/s for one frame, then stops.</summary>
    internal static void Swing(GameObject melee, float speed)
    {
        var rb = melee.GetComponent<Rigidbody>();
        rb.linearVelocity = melee.transform.forward * speed;
        EngineLoop.Step();
        rb.linearVelocity = Vector3.zero;
        EngineLoop.Step();
    }
}
