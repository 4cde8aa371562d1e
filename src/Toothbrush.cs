/*
 * A small valuable that, once a player has grabbed it, destroys other physics objects its tip
 * touches. On the host, Update scans every 0.1 s. Target returns the nearest allowed object within
 * the configured range of the tip. Erase removes that object from the stats and breaks or destroys
 * it, and CrunchRPC then plays a sound on every client. After each erase the brush waits one
 * second before scanning again.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SCPItems;

// ============================== SCP-063 ==============================

internal class Toothbrush : HeldLoot
{
    internal static void BuildAndRegister()
    {
        GameObject prefab = Build.Loot("Valuable SCP-063", Build.SmallLoot,
            new[] { "scp063" }, ValuableVolume.Type.Small,
            Plugin.BrushValueMin.Value, Plugin.BrushValueMax.Value, 1.3f, 1.6f);
        Build.Feel(prefab, "Light", "Strong+", "Plastic Medium");
        prefab.AddComponent<Toothbrush>();
        Build.RegisterLoot(prefab, Plugin.BrushInLevels.Value);
    }

    private float touchWait;
    private float touchScan;
    /// <summary>
    /// Latches: once set, later grabs are never checked again.
    /// </summary>
    private bool awake;

    private Vector3 Tip => transform.TransformPoint(new Vector3(0f, 0.034f, 0.12f));

    private PhysGrabObject Target(float range)
    {
        PhysGrabObject best = null;
        float bestDist = range;
        var point = Tip;
        // Covers all layers and ignores triggers. Distance is measured to each collider's closest
        // point, so a large object counts by its surface and not its center.
        foreach (var col in Physics.OverlapSphere(point, range, ~0, QueryTriggerInteraction.Ignore))
        {
            var target = col.GetComponentInParent<PhysGrabObject>();
            if (!target || target == physGrabObject || target.dead) continue;
            // Leave players, enemies, SCP-914, SCP-1162 and the cart alone.
            if (target.GetComponent<PlayerTumble>() || target.GetComponent<EnemyRigidbody>() ||
                target.GetComponentInParent<PlayerAvatar>() || target.GetComponent<PlayerDeathHead>() ||
                target.GetComponent<HeldLoot>() is Scp914 ||
                target.GetComponent<Scp1162>() || target.GetComponent<PhysGrabCart>()) continue;
            // Every collider of one object competes on its own, and the nearest one decides.
            float d = Vector3.Distance(col.ClosestPoint(point), point);
            if (d < bestDist) { bestDist = d; best = target; }
        }
        return best;
    }

    // Remove the item so it can't be sold or counted.
    // The game tracks every item's value by name, so vanishing without telling it
    // left the end-of-level payout expecting loot that never reached the cart.
    // Shattering announces the removal and runs the destroy path properly.
    private static void Erase(PhysGrabObject t, Vector3 at)
    {
        Plugin.Log.LogDebug($"SCP-063 erased {t.name}.");
        var attr = t.GetComponent<ItemAttributes>();
        // Removal from the stats is skipped when the item has no instance name.
        if (attr && StatsManager.instance && !string.IsNullOrEmpty(attr.instanceName))
            StatsManager.instance.ItemRemove(attr.instanceName);

        var impact = t.GetComponent<PhysGrabObjectImpactDetector>();
        // Objects without an impact detector are destroyed directly.
        if (!impact) { t.DestroyPhysGrabObject(); return; }

        var valuable = t.GetComponent<ValuableObject>();
        // Breaks the object for its full current value at the heavy level; worthless objects skip
        // this step.
        if (impact.isValuable && valuable && valuable.dollarValueCurrent > 0f)
            impact.Break(valuable.dollarValueCurrent, at, impact.breakLevelHeavy);
        // DestroyObject runs only while the object is not yet flagged dead.
        if (!t.dead) impact.DestroyObject(true);
    }

    [PunRPC]
    public void CrunchRPC(PhotonMessageInfo info = default)
    {
        if (!info.MasterOnlyRPC()) return;
        SlAssets.Play(CandyValuables.Crunch, transform.position, transform, 0.6f, 15f);
    }

    protected override void Update()
    {
        base.Update();
        if (!IsHost || !SemiFunc.RunIsLevel()) return;

        // Nothing happens until someone has picked it up.
        if (!awake)
        {
            // True as soon as any player is grabbing the brush.
            awake = physGrabObject && physGrabObject.playerGrabbing.Count > 0;
            if (!awake) return;
        }

        if (touchWait > 0f) { touchWait -= Time.deltaTime; return; }
        if ((touchScan -= Time.deltaTime) > 0f) return;
        touchScan = 0.1f;

        // The setting is clamped: 2 becomes 0.5 m and 0.01 becomes 0.05 m.
        var hit = Target(Mathf.Clamp(Plugin.BrushRange.Value, 0.05f, 0.5f));
        if (!hit) return;

        Erase(hit, Tip);
        // At most one object is erased per second.
        touchWait = 1f;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(CrunchRPC), RpcTarget.All);
        else CrunchRPC();
    }
}
