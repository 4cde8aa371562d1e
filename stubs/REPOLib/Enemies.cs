// Stand-in for REPOLib.Modules' Enemies (written from the plug-in's callers; not REPOLib's code).
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules;

public static class Enemies
{
    public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true)
    {
        if (!enemySetup || enemySetup.spawnObjects == null) return null;
        var spawned = new List<EnemyParent>();
        foreach (GameObject prefab in enemySetup.spawnObjects)
        {
            GameObject made = NetworkPrefabs.Spawn(prefab, position, rotation);
            EnemyParent parent = made ? made.GetComponent<EnemyParent>() : null;
            if (!parent) continue;
            spawned.Add(parent);
            if (EnemyDirector.instance && EnemyDirector.instance.enemiesSpawned != null)
                EnemyDirector.instance.enemiesSpawned.Add(parent);
        }
        return spawned;
    }
}
