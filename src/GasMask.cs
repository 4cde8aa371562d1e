using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace SCPItems;

// SCP-1499: a gas mask that carries its user into a place of its own and back.
// While it is worn the player is left unnoticed here (nothing finds them) and the position goes
// back to where the mask was put on.
internal class GasMask : UseItem
{
    internal const string PrefabName = "Item SCP 1499";

    protected override string Label => "SCP-1499";
    protected override bool Reusable => true;
    protected override float Cooldown => 2f; // going elsewhere is not something to chain

    internal static void BuildAndRegister()
    {
        string[] names = { "scp1499" };
        GameObject obj = Build.ShopItem(PrefabName, "SCP-1499", "A gas mask. Put it on and you're elsewhere for a while, where nothing here can find you. You won't be alone.",
            SemiFunc.itemType.tool, Plugin.MaskPriceMin.Value, Plugin.MaskPriceMax.Value, names, "Items/Item Health Pack Small", 1.6f);
        BatteryGraft.Add(obj, Build.Bounds(names).size.y * 1.6f, "SCP-1499", 2);
        obj.AddComponent<GasMask>();
        Build.Register(obj, "SCP-1499");
    }

    // host only: many users are fine, each gets their own trip
    protected override bool HostUse(PlayerAvatar player, out int data)
    {
        data = 0;
        // One trip per player at a time. A tumbling player is refused.
        if (away.Contains(player) || player.isTumbling)
            return false;
        // The trip runs on a shared runner rather than on the mask, so it still ends and returns
        // the player if the mask is destroyed or disabled.
        Runner.Get().StartCoroutine(HostTrip(player, this));
        return true;
    }

    /// <summary>
    /// Static, so it spans every mask: the same player cannot travel through two masks at once.
    /// </summary>
    private static readonly HashSet<PlayerAvatar> away = new();

    // pull the user back out to where the mask was put on. The mask is parked where they stood for
    // the duration
    private static IEnumerator HostTrip(PlayerAvatar p, GasMask mask)
    {
        away.Add(p);
        // The return spot and facing are taken before the player is moved.
        Vector3 back = p.transform.position;
        Quaternion rot = p.transform.rotation;
        // Added before leaving and removed only after the return spawn.
        Unnoticed.Add(p);
        float hold = 0.6f; // a moment before leaving
        while ((hold -= UnityEngine.Time.deltaTime) > 0f)
        {
            mask.Park(back);
            yield return null;
        }
        // A disabled player is not sent away; the loop below then ends at once.
        if (p && !p.isDisabled)
            p.Spawn(WhiteRoom.Arrival, Quaternion.LookRotation(Vector3.forward), false); // a blank white arrival room, out of the way
        float until = Time.time + Plugin.MaskSeconds.Value;
        // Ends early if the player is disabled or destroyed.
        while (p && !p.isDisabled && Time.time < until)
        {
            mask.Park(back);
            yield return null;
        }
        if (p && !p.isDisabled)
            p.Spawn(back + Vector3.up * 0.1f, rot, false);
        if (p)
            Unnoticed.Remove(p);
        // Removed even when the avatar is destroyed; the set matches by reference.
        away.Remove(p);
        hold = 0.3f; // a moment after coming back
        while ((hold -= UnityEngine.Time.deltaTime) > 0f)
        {
            mask.Park(back);
            yield return null;
        }
        if (mask)
            mask.HostTakeOff(back, rot);
    }

    private void Park(Vector3 at)
    {
        // "!this" catches a mask that was destroyed during the trip, since the coroutine keeps a
        // plain reference to it.
        if (!this || !physGrabObject || !physGrabObject.rb)
            return;
        physGrabObject.rb.isKinematic = true;
        transform.position = at + Vector3.up * 0.4f;
    }

    // the mask drops just ahead of where the user stood, falling
    private void HostTakeOff(Vector3 at, Quaternion facing)
    {
        if (SemiFunc.IsMultiplayer())
            photonView.RPC(nameof(OffRPC), RpcTarget.All);
        else
            OffRPC();
        if (!physGrabObject || !physGrabObject.rb)
            return;
        physGrabObject.rb.isKinematic = false;
        Vector3 f = facing * Vector3.forward; // the way the user was facing, not where the item happened to point
        f.y = 0f;
        f = f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
        physGrabObject.Teleport(at + f * 0.4f + Vector3.up * 0.7f, Quaternion.LookRotation(f));
        physGrabObject.rb.linearVelocity = Vector3.up * 1.5f + f;
    }

    [PunRPC]
    public void OffRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
            return;
        Show(true);
        SlAssets.Play(CapModel.SoundOff, transform.position, volume: 0.7f, maxDistance: 15f);
    }

    private void Show(bool show)
    {
        Transform model = transform.Find("SL Model");
        if (model)
            foreach (MeshRenderer r in model.GetComponentsInChildren<MeshRenderer>(true))
                r.enabled = show;
        if (!show)
        {
            hiddenCols.Clear(); // no box left sitting in the middle of someone's head
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (c.enabled)
                {
                    c.enabled = false;
                    hiddenCols.Add(c);
                }
            return;
        }
        foreach (Collider c in hiddenCols)
            if (c)
                c.enabled = true;
        hiddenCols.Clear();
    }

    private readonly List<Collider> hiddenCols = new();

    // disabled mid-trip: do not leave the model hidden
    private void OnDisable()
    {
        if (hiddenCols.Count > 0)
            Show(true);
    }

    protected override void OnUsed(PlayerAvatar player, int data, bool gone)
    {
        if (player.isLocal)
            Release(player);
        Show(false);
        // Lasts 0.8 s past MaskSeconds and the room visit 0.5 s past (ending before the host's return
        // at 0.6 s past), for example 30.8 s and 30.5 s when MaskSeconds is 30.
        Vanish.For(player, Plugin.MaskSeconds.Value + 0.8f);
        SlAssets.Play(CapModel.SoundOn, transform.position, player.transform, 0.8f, 15f);
        // Only the user's own client shows the white room.
        if (player.isLocal)
            WhiteRoom.Visit(Plugin.MaskSeconds.Value + 0.5f, player.transform.position, player.transform.rotation);
    }
}
