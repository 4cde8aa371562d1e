/*
 * A large valuable machine with an open mouth, whose collider is a floor slab plus four wall
 * boxes. On the host it runs two paths that both end in GiveItem. HostWork hurts the player by the
 * blood-price setting first, while Update takes loot left in the mouth. GiveItem picks a random
 * physical item from the REPOLib registry, excluding upgrades, crystals, carts and item type 14,
 * spawns it in front of the mouth and announces its name to every client.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SCPItems;

internal class Scp1162 : HeldLoot
{
    internal static PrefabRef Prefab;
    internal static readonly string[] Parts = { "scp1162" };
    /// <summary>
    /// Mouth centre in local space, scaled by K like every collider offset.
    /// </summary>
    private static readonly Vector3 Hole = new Vector3(0, 0.38f, 0) * K;

    /// <summary>
    /// Half-extents used by wall placement; 0.18 × K gives the depth clearance.
    /// </summary>
    internal static readonly Vector3 PlaceHalf = new Vector3(0.45f, 0.48f, 0.18f) * K;

    private const float K = 1.35f;
    private static AudioClip take;
    private float inside, scan;

    protected override string Hint => Build.UseTag("SCP-1162");

    internal static void BuildAndRegister()
    {
        take = SlAssets.LoadSound("scp330_grab");
        // Value range is half the machine setting.
        var go = Build.Loot("Valuable SCP-1162", Build.BigLoot, Parts, ValuableVolume.Type.Big,
            Plugin.MachineValueMin.Value / 2, Plugin.MachineValueMax.Value / 2, 1.1f, K);
        Build.Feel(go, "Heavy+", "Strong", "Concrete");
        Build.Matte(go, 0.08f);
        BoxCollider box = Build.LastBox;
        // Slab spans 0 to 0.13 high; posts span 0.13–0.63 with inner edges at ±0.26, the top block
        // 0.63–0.95, the back plate behind, leaving a 0.52-wide open cavity, all times K.
        CandyValuables.FitBox(box, new Bounds(new Vector3(0, 0.065f, 0) * K, new Vector3(0.82f, 0.13f, 0.34f) * K), 1f);
        Scp914.Wall(box, new Vector3(0, 0.79f, 0) * K, new Vector3(0.82f, 0.32f, 0.34f) * K);
        Scp914.Wall(box, new Vector3(-0.335f, 0.38f, 0) * K, new Vector3(0.15f, 0.5f, 0.34f) * K);
        Scp914.Wall(box, new Vector3(0.335f, 0.38f, 0) * K, new Vector3(0.15f, 0.5f, 0.34f) * K);
        Scp914.Wall(box, new Vector3(0, 0.38f, -0.155f) * K, new Vector3(0.52f, 0.5f, 0.03f) * K);

        Transform center = go.transform.Find("Center of Mass") ?? new GameObject("Center of Mass").transform;
        center.SetParent(go.transform, false);
        // Not scaled by K, unlike the collider offsets.
        center.localPosition = new Vector3(0, 0.02f, 0);

        go.AddComponent<Scp1162>();
        Prefab = Build.RegisterLoot(go, false);
    }

    protected override void HostWork(PlayerAvatar p)
    {
        if (!SemiFunc.RunIsLevel() || p.playerHealth == null) return;
        p.playerHealth.HurtOther(Plugin.HoleBloodPrice.Value, p.transform.position, false);
        Say("SCP-1162 takes its price in blood.");
        GiveItem();
    }

    protected override void Update()
    {
        base.Update();
        if (!IsHost || !SemiFunc.RunIsLevel()) return;
        // Counts down and rescans every 0.2 s.
        if ((scan -= Time.deltaTime) > 0f) return;
        scan = 0.2f;
        // Anything sitting in the mouth gets taken after a beat.
        List<PhysGrabObject> inMouth = LootInside(Hole, new Vector3(0.2f, 0.2f, 0.15f) * K);
        inMouth.RemoveAll(l => l.GetComponentInChildren<SurplusValuable>());
        // Grows 0.2 per scan while anything is inside and resets on an empty scan, so about four
        // consecutive occupied scans reach the threshold.
        inside = inMouth.Count > 0 ? inside + 0.2f : 0f;
        if (inside < 0.8f) return;
        inside = 0f;
        PhysGrabObject eat = inMouth[0];
        var det = eat.GetComponent<PhysGrabObjectImpactDetector>();
        // The impact detector's destroy path is used when present.
        if (det != null) det.DestroyObject(false, true);
        else eat.DestroyPhysGrabObject();
        GiveItem();
    }

    private void GiveItem()
    {
        var pool = new List<Item>();
        foreach (Item it in REPOLib.Modules.Items.AllItems)
        {
            if (it == null || it.prefab == null || it.prefab.Prefab == null || it.disabled || !it.physicalItem)
                continue;
            SemiFunc.itemType t = it.itemType;
            if (t is SemiFunc.itemType.item_upgrade or SemiFunc.itemType.player_upgrade or SemiFunc.itemType.power_crystal or
                SemiFunc.itemType.cart or SemiFunc.itemType.pocket_cart || (int)t == 14) continue;
            pool.Add(it);
        }
        if (pool.Count == 0) return;
        Item pick = pool[UnityEngine.Random.Range(0, pool.Count)];
        // 0.45 × K ahead of the mouth on local +z, which wall placement turns to face the room.
        Vector3 at = transform.TransformPoint(Hole + new Vector3(0f, 0f, 0.45f) * K);

        GameObject got = REPOLib.Modules.Items.SpawnItem(pick, at, transform.rotation);
        if (got != null) StartCoroutine(Keep(pick, got));

        if (SemiFunc.IsMultiplayer())
            photonView.RPC(nameof(GiveRPC), RpcTarget.All, pick.itemName ?? pick.name);
        else
            GiveRPC(pick.itemName ?? pick.name, default);
    }

    [PunRPC]
    public void GiveRPC(string what, PhotonMessageInfo info = default)
    {
        // Returns early unless MasterOnlyRPC accepts the sender.
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        SlAssets.Play(take, transform.position, transform, 1f, 15f);
        // Only a local player within 6 m gets the text, held for 3 s over the price message.
        SayRPC("SCP-1162 gives back: " + what, transform.position, info);
    }
}
