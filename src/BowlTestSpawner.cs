/*
 * Each frame this waits for a level that has finished generating, and it acts once per
 * LevelGenerator instance. On the host or in singleplayer, and only inside a level, it starts a
 * coroutine. That coroutine places the test bowl just in front of the player and sets the test
 * loot in a ring around them. The done field remembers the last generator handled, so later frames
 * return early.
 */
using System.Collections;
using UnityEngine;

namespace SCPItems;

/// <summary>
/// For testing: places a bowl and the test loot around the player once per level load.
/// Only the host spawns them.
/// </summary>
internal class BowlTestSpawner : MonoBehaviour
{
    private LevelGenerator done;

    private void Update()
    {
        LevelGenerator g = LevelGenerator.Instance;
        if (!Plugin.SpawnBowlAtStart.Value && !Plugin.SpawnLootAtStart.Value
            || !g || !g.Generated || g == done)
        {
            return;
        }
        // Recorded before the host and level checks, so a client or a non-level scene is skipped
        // for this generator instead of being checked again every frame.
        done = g;
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
        {
            return;
        }
        StartCoroutine(Spawn());
    }

    private IEnumerator Spawn()
    {
        // Waits three seconds after generation before reading the player's position.
        yield return new WaitForSeconds(3f);
        PlayerController me = PlayerController.instance;
        if (!me)
        {
            yield break;
        }
        Vector3 at = me.transform.position + me.transform.forward * 1.2f + Vector3.up * 0.3f;
        if (Plugin.SpawnBowlAtStart.Value && CandyValuables.BowlPrefab != null)
        {
            REPOLib.Modules.Valuables.SpawnValuable(CandyValuables.BowlPrefab, at,
                Quaternion.Euler(0f, me.transform.eulerAngles.y, 0f));
        }

        if (!Plugin.SpawnLootAtStart.Value)
        {
            yield break;
        }
        for (int i = 0; i < Build.TestLoot.Count; i++)
        {
            // The ring is split into Count + 1 slots and slot 0 (straight ahead, where the bowl
            // sits) is skipped. With three items the angles are 90°, 180° and 270°.
            float a = (i + 1) * Mathf.PI * 2f / (Build.TestLoot.Count + 1);
            Vector3 dir = Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f) * me.transform.forward;
            Vector3 pos = me.transform.position + dir * 2.5f + Vector3.up * 0.4f;
            // LookRotation(-dir) turns each item back toward the player.
            REPOLib.Modules.Valuables.SpawnValuable(Build.TestLoot[i], pos, Quaternion.LookRotation(-dir));
            yield return new WaitForSeconds(0.1f);
        }
    }
}
