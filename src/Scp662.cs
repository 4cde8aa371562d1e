/*
 * Implements the hand-bell item, which works in two stages. On the host, HostUse checks that a
 * level is running, asks Butler for a destination, picks the nearest eligible piece of loot in
 * range and in sight, and hands it to Butler.Carry. The chosen loot's PhotonView ID goes out as
 * data, and Butler.Last records it. OnUsed then plays the bell, shows the reply to the local
 * player, and finds the loot by that ID, or else by Butler.Last. The bell clip and the voice clip
 * are built or loaded once and cached in static fields.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;
using HarmonyLib;

namespace SCPItems;

internal class Scp662 : UseItem
{
    internal const string PrefabName = "Item SCP 662";
    internal static readonly string[] Parts = ["scp662"];

    private static AudioClip? ding, indubitably;
    /// <summary>
    /// Butler starts with this same delay before moving, so the voice line in Indubitably plays
    /// just as the loot starts to move.
    /// </summary>
    internal const float PickUpDelay = 0.5f;
    protected override string Label => "SCP-662";
    protected override float Cooldown => 2;

    internal static void BuildAndRegister()
    {
        var prefab = Build.ShopItem(PrefabName,
            "SCP-662",
            $"A butler's hand bell. Ring it and Mr. Deeds will carry the nearest small or medium piece of loot to the extraction point.",
            type: SemiFunc.itemType.healthPack,
            priceMin: Plugin.BellPriceMin.Value, priceMax: Plugin.BellPriceMax.Value,
            parts: Parts, basePath: "Items/Item Health Pack Small", scale: 1.4f);
        // The battery is placed using the part height times 1.4, the same scale given to the
        // prefab. The ring count is clamped to between 1 and 10.
        BatteryGraft.Add(prefab, Build.Bounds(Parts).size.y * 1.4f, "SCP-662",
            Mathf.Clamp(Plugin.BellRings.Value, 1, 10));
        prefab.AddComponent<Scp662>();
        Build.Register(prefab, "SCP-662");
    }

    protected override bool HostUse(PlayerAvatar player, out int data)
    {
        data = 0;
        if (!SemiFunc.RunIsLevel()) return false;

        if (!Butler.Destination(player.transform.position, out var to))
        {
            Tell(player, "Mr. Deeds: I'm afraid there is nowhere to take it, sir.");
            return false;
        }
        PhysGrabObject? best = null;
        // Starting at the configured range means only loot strictly closer than BellRange can win.
        // The strict comparison also keeps the first of two equally distant items.
        float bestDistance = Plugin.BellRange.Value;
        foreach (var valuable in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
        {
            if (!valuable || valuable.volumeType > ValuableVolume.Type.Medium) continue;    // small or medium only
            var pgo = valuable.GetComponent<PhysGrabObject>();
            if (!pgo || pgo.dead || pgo.playerGrabbing.Count > 0) continue;            // not carried by anyone
            if (valuable.GetComponent<Butler>()) continue;                             // already being carried
            if (pgo.impactDetector && pgo.impactDetector.inCart) continue;             // loaded into a cart
            if (Vector3.Distance(valuable.transform.position, to) < 3) continue;       // already there
            float distance = Vector3.Distance(valuable.transform.position, player.transform.position);
            if (distance >= bestDistance) continue;
            // The sight test comes after the distance test, so its raycasts only run for loot that
            // would beat the current best.
            if (!InSight(player, pgo)) continue;
            bestDistance = distance; best = pgo;
        }
        if (!best)
        {
            Tell(player, "Mr. Deeds: I see nothing in sight I could carry, sir.");
            return false;
        }
        if (!Butler.Carry(best, to))
        {
            Tell(player, "Mr. Deeds: I can't find the way, sir.");
            return false;
        }
        Butler.Last = best;
        // With no PhotonView, data stays 0, and OnUsed falls back to Butler.Last.
        data = best.photonView ? best.photonView.ViewID : 0;
        return true;
    }

    // Is the loot out in the open? A straight line from the player to it, and in front of
    // them rather than behind a wall, has to be clear.
    static bool InSight(PlayerAvatar player, PhysGrabObject loot)
    {
        // Without a vision transform, the eye is taken to be 1.4 m above the avatar's position.
        var from = player.PlayerVisionTarget && player.PlayerVisionTarget.VisionTransform
            ? player.PlayerVisionTarget.VisionTransform.position
            : player.transform.position + Vector3.up * 1.4f;
        var to = loot.midPoint;
        // Only the local player has a camera, so for other players the body's facing is used
        // instead.
        var heading = player.isLocal && player.localCamera ? player.localCamera.transform.forward : player.transform.forward;
        var toward = to - from; heading.y = 0; toward.y = 0;
        // The angle test is skipped when the loot is within 0.5 m horizontally (squared 0.25), for
        // example at the player's feet. Otherwise loot more than 70 degrees off the heading counts
        // as out of sight.
        if (toward.sqrMagnitude > 0.25f && heading.sqrMagnitude > 1e-4f
            && Vector3.Angle(heading, toward) > 70) return false;
        foreach (var hit in Physics.RaycastAll(from, to - from, Vector3.Distance(from, to),
                     SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
        {
            var hitObject = hit.collider.GetComponentInParent<PhysGrabObject>();
            if (hitObject == loot) continue;
            if (hit.collider.GetComponentInParent<PlayerAvatar>()) continue;
            if (hit.collider.GetComponentInParent<PlayerController>()
                || hit.collider.GetComponentInParent<PlayerTumble>()) continue;
            // An object the player is holding does not block the view.
            if (hitObject && hitObject.playerGrabbing.Exists(g => g && g.playerAvatar == player)) continue;
            return false;
        }
        return true;
    }

    protected override void OnUsed(PlayerAvatar player, int data, bool gone)
    {
        if (!ding) ding = Bell();
        SlAssets.Play(ding, transform.position, transform, 0.8f, 18);
        if (player.isLocal && ItemInfoUI.instance)
        {
            Showing = "Mr. Deeds: Right away, sir."; ShowingUntil = Time.time + 2f;
            ItemInfoUI.instance.ItemInfoText(null, Showing, false);
        }

        var loot = data != 0 ? PhotonView.Find(data) : null;
        // PhotonView.Find may return nothing when data is 0 or the view is gone, so Butler.Last is
        // the fallback.
        var lootTransform = loot ? loot.transform : Butler.Last ? Butler.Last.transform : null;
        if (!lootTransform) return;
        StartCoroutine(Indubitably(lootTransform));
    }

    IEnumerator Indubitably(Transform loot)
    {
        yield return new WaitForSeconds(PickUpDelay);           // after he picks it up
        if (!loot) yield break;
        if (!indubitably) indubitably = SlAssets.LoadSound("scp662_indubitably");
        SlAssets.Play(indubitably, loot.position, loot, 1f, 18);
    }

    static AudioClip Bell()
    {
        // Builds two seconds of mono sound at 32 kHz, 64000 samples, from four sine partials, each
        // decaying on its own rate. At t = 1 s the first partial has fallen to exp(-2.2), about
        // 0.11 of its level.
        const int rate = 32000;
        int n = rate * 2;
        var data = new float[n];
        float[] partials = [1760, 2830, 4120, 5480];
        float[] levels = [0.5f, 0.3f, 0.18f, 0.10f];
        float[] decays = [2.2f, 3.0f, 4.5f, 6.0f];
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / rate, sample = 0;
            for (int p = 0; p < partials.Length; p++)
                sample += Mathf.Sin(Mathf.PI * 2 * partials[p] * t) * levels[p] * Mathf.Exp(-t * decays[p]);
            // A second, softer strike of the two lowest partials, at 0.6 of their level, starts
            // 0.18 s in.
            if (t > 0.18f)
            {
                float back = t - 0.18f;
                for (int p = 0; p < 2; p++)
                    sample += Mathf.Sin(Mathf.PI * 2 * partials[p] * back) * levels[p] * 0.6f * Mathf.Exp(-back * decays[p]);
            }
            // Multiplying by t * 400 ramps the attack to full in 2.5 ms, avoiding a click. The
            // result is then scaled by 0.7 and clamped to the -1 to 1 sample range.
            data[i] = Mathf.Clamp(sample * Mathf.Min(1f, t * 400) * 0.7f, -1, 1);
        }
        var clip = AudioClip.Create("SCP-662 bell", n, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
