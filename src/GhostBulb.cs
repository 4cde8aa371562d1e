/*
 * SCP-2176 loot: a bulb with no use action that reacts once when its impact detector reports it
 * destroyed. BuildAndRegister loads the two sounds into static fields, builds the loot prefab and
 * registers it. Start then hooks Broke to the detector's destroy event. When it breaks in a level,
 * every machine plays the shatter and the buzz, shakes the camera and starts a local blackout.
 * Only the host confuses nearby monsters and releases players from monster vision freezes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SCPItems;

/// <summary>SCP-2176: a bulb that, when broken, blacks out the room and confuses its monsters.</summary>
internal class GhostBulb : HeldLoot
{
    /// <summary>Shatter sound.</summary>
    private static AudioClip drop;

    /// <summary>Electrical buzz of the blackout.</summary>
    private static AudioClip lights;

    internal static readonly string[] Parts = { "scp2176_base", "scp2176_glass" };

    protected override bool Usable => false;

    internal static void BuildAndRegister()
    {
        drop = SlAssets.LoadSound("scp2176_drop");
        lights = SlAssets.LoadSound("scp2176_lights");

        var prefab = Build.Loot("Valuable SCP-2176", Build.SmallLoot, Parts, ValuableVolume.Type.Small,
            Plugin.BulbValueMin.Value, Plugin.BulbValueMax.Value, 1.1f, 1.4f);

        Build.Feel(prefab, "Light", "Weak+", "Glass Small");
        prefab.AddComponent<GhostBulb>();
        Build.RegisterLoot(prefab, Plugin.BulbInLevels.Value);
    }

    private void Start()
    {
        var detector = GetComponent<PhysGrabObjectImpactDetector>();
        if (detector)
            detector.onDestroy.AddListener(Broke);
    }

    private bool broken;

    private void Broke()
    {
        // The broken flag turns a second destroy event into a no-op, and a break outside a level
        // does nothing.
        if (broken || !SemiFunc.RunIsLevel())
            return;
        broken = true;

        var origin = physGrabObject ? physGrabObject.centerPoint : transform.position;
        SlAssets.Play(drop, origin, null, 1f, 20f);

        // The blackout's buzz carries further than the shatter.
        SlAssets.Play(lights, origin, null, 1f, 30f);

        GameDirector.instance.CameraImpact.ShakeDistance(4f, 2f, 10f, origin, 0.2f);

        Blackouts.Begin(origin, Plugin.BulbRadius.Value, Plugin.BulbSeconds.Value);

        if (HeldLoot.IsHost)
        {
            HostConfuse(origin);
        }
    }

    /// <summary>
    /// Monsters within Plugin.BulbRadius lose sight of everyone, drop their chase
    /// and stop walking for a moment; no player stays frozen by a monster's gaze.
    /// </summary>
    private static void HostConfuse(Vector3 at)
    {
        var director = EnemyDirector.instance;
        if (!director || director.enemiesSpawned == null)
            return;

        // Distances are compared squared, which avoids a square root per monster: a radius of 6
        // gives a limit of 36.
        float range = Plugin.BulbRadius.Value * Plugin.BulbRadius.Value;
        foreach (var parent in director.enemiesSpawned)
        {
            var enemy = parent ? parent.Enemy : null;
            if (!enemy)
                continue;
            if ((enemy.transform.position - at).sqrMagnitude > range)
                continue;

            if (enemy.HasVision && enemy.Vision)
            {
                if (enemy.Vision.VisionTriggered != null)
                    foreach (int id in new List<int>(enemy.Vision.VisionTriggered.Keys))
                        enemy.Vision.VisionTriggered[id] = false;
                enemy.Vision.DisableVision(3f);
            }

            enemy.DisableChase(3f);
            if (enemy.HasNavMeshAgent && enemy.NavMeshAgent)
                enemy.NavMeshAgent.Stop(2.5f);
        }

        // Clears every player's vision freeze timer, not only the timers of players inside the
        // radius.
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (player)
                player.enemyVisionFreezeTimer = 0f;
        }
    }
}
