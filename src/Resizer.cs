using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace SCPItems;

// SCP-1056: a resizing scale. Put loot (valuables) on the plates and use it: the nearest thing on
// the plates shrinks to half its size (use again to grow it back to normal). Resized things lose
// part of their worth when they decay.
internal class Resizer : UseItem
{
    /// <summary>
    /// The shop and registry key for this item; the display name and the battery label use
    /// "SCP-1056".
    /// </summary>
    internal const string PrefabName = "Item SCP 1056";

    private const float K = 1.8f; // model scale
    private const float PlateTop = 0.115f;

    internal static void BuildAndRegister()
    {
        string[] names = { "scp1056" };
        GameObject obj = Build.ShopItem(PrefabName, "SCP-1056", "A resizing scale. Put loot on its plates and use it: it shrinks to half its size and weight (use again to grow it back). Resized things decay after a while.",
            SemiFunc.itemType.tool, Plugin.ResizerPriceMin.Value, Plugin.ResizerPriceMax.Value, names, "Items/Item Health Pack Small", K);
        BatteryGraft.Add(obj, Build.Bounds(names).size.y * K, "SCP-1056", 3);

        // grab only on the base; the plates stay empty to load loot onto
        var col = obj.transform.Find("Semi Box Collider")?.GetComponent<BoxCollider>();
        if (col)
        {
            // The grab box spans only the base, up to PlateTop, so loot set on the plates is not
            // inside the item's own collider.
            CandyValuables.FitBox(col, new(new Vector3(0f, 0.0575f, 0f) * K, new Vector3(0.30f, PlateTop, 0.166f) * K), 1f);
            Scp914.Wall(col, new Vector3(-0.01f, 0.234f, 0f) * K, new Vector3(0.09f, 0.238f, 0.08f) * K);
        }
        Build.ShopSlot(obj, SemiFunc.itemVolume.large, 0.94f);

        obj.AddComponent<Resizer>();
        Build.Register(obj, "SCP-1056");
    }

    protected override string Label => "SCP-1056";
    protected override float Cooldown => 1.5f;

    // host only: is something loaded on the plates?
    protected override bool HostUse(PlayerAvatar player, out int data)
    {
        data = 0;
        PhysGrabObject target = null;
        float best = float.MaxValue;
        // the nearest valuable resting on a plate
        Vector3 plateCenter = transform.TransformPoint(new Vector3(0f, 0.457f, 0f));
        // Half extents in local space, turned with the scale. Layer mask -1 takes every layer;
        // trigger colliders are ignored.
        foreach (Collider c in Physics.OverlapBox(plateCenter, new Vector3(0.306f, 0.27f, 0.18f), transform.rotation, -1, QueryTriggerInteraction.Ignore))
        {
            PhysGrabObject p = c.GetComponentInParent<PhysGrabObject>();
            // Skips the scale itself, dead objects and anything that is not a valuable.
            if (p && p != physGrabObject && !p.dead && p.GetComponent<ValuableObject>())
            {
                float d = Vector3.Distance(p.centerPoint, plateCenter);
                if (d < best) { best = d; target = p; }
            }
        }
        if (target)
        {
            // Clients get the target's ViewID and resolve the same object from it in OnUsed.
            data = target.photonView.ViewID;
            hostTarget = target;
            // Every successful use starts its own decay, so a shrink followed by a grow costs the
            // loss twice. At a loss of 0.25, two uses leave 0.75 × 0.75 ≈ 0.56 of the value.
            StartCoroutine(Decay(target));
            return true;
        }

        // nothing on the plates: shrink the nearest valuable within range instead
        best = Plugin.ResizerRange.Value;
        foreach (Collider c in Physics.OverlapSphere(transform.position, best, -1, QueryTriggerInteraction.Ignore))
        {
            PhysGrabObject p = c.GetComponentInParent<PhysGrabObject>();
            if (p && p != physGrabObject && !p.dead && p.GetComponent<ValuableObject>())
            {
                float dist = Vector3.Distance(p.centerPoint, transform.position);
                if (dist < best) { best = dist; target = p; }
            }
        }
        if (!target) { Tell(player, "SCP-1056: no loot close enough"); return false; }
        data = target.photonView.ViewID;
        hostTarget = target;
        StartCoroutine(Decay(target));
        return true;
    }

    private PhysGrabObject hostTarget;

    protected override void OnUsed(PlayerAvatar player, int data, bool gone)
    {
        PhotonView pv = SemiFunc.IsMultiplayer() ? PhotonView.Find(data) : null;
        // In single player data stays 0, so the host's remembered target is used instead of a view
        // lookup.
        PhysGrabObject target = pv ? pv.GetComponent<PhysGrabObject>() : SemiFunc.IsMultiplayer() ? null : hostTarget;
        if (!target)
            return;
        Shrunk tag = target.GetComponent<Shrunk>();
        if (!tag)
            tag = target.gameObject.AddComponent<Shrunk>();
        // times starts at 0, so the first use always shrinks. It then moves between 1 and 0, so
        // loot only ever swaps between full and half size.
        bool grow = tag.times > 0;
        tag.times = grow ? tag.times - 1 : tag.times + 1;
        float f = grow ? 2f : 0.5f;
        target.transform.localScale *= f;
        // Mass follows the square of the factor: 10 kg shrinks to 2.5 kg, and growing multiplies
        // by 4, back to 10 kg.
        target.massOriginal *= f * f; // half the size, a quarter of the weight
        if (target.rb)
            target.rb.mass = target.massOriginal;
        SlAssets.Play(CandyValuables.Grab, target.transform.position, volume: 0.8f, maxDistance: 15f);
        GameDirector.instance.CameraImpact.ShakeDistance(2f, 1f, 6f, target.transform.position, 0.1f);
    }

    // after a while whatever was resized loses part of its worth
    private static IEnumerator Decay(PhysGrabObject pgo)
    {
        // The coroutine runs on this scale, so it stops if the scale is destroyed or disabled
        // during the wait. The target may also be gone by then.
        yield return new WaitForSeconds(Plugin.ResizerDecaySeconds.Value);
        if (!pgo || pgo.dead)
            yield break;
        ValuableObject v = pgo.GetComponent<ValuableObject>();
        if (v)
            HeldLoot.SetValue(v, v.dollarValueCurrent * (1f - Plugin.ResizerDecayLoss.Value));
        PhysGrabObjectImpactDetector det = pgo.GetComponent<PhysGrabObjectImpactDetector>();
        if (det)
            det.BreakLight(pgo.centerPoint, false); // the broken-flask chime and flash
    }

    /// <summary>
    /// Kept on the resized object itself, so its state follows it between scales.
    /// </summary>
    internal class Shrunk : MonoBehaviour
    {
        public int times;
    }
}
