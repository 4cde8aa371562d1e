/*
 * Base for valuables that do something when the local holder presses Interact. Update shows the
 * hint while the item is held, keeps a 0.6-second cooldown and routes the use to the host, by RPC
 * in multiplayer or directly otherwise; WorkRPC then finds the player and calls the overridable
 * HostWork. Say broadcasts a host message that each client shows only if its own player is within
 * 6 units, keeping it on screen for 3 seconds and holding back the hint meanwhile. Helpers let
 * subclasses find loose valuables in a box, set a rounded dollar value on every client and count a
 * spawned item as bought.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace SCPItems;

/// <summary>Loot that can be used while held: shows a hint to the holder, sends the use to the
/// host, and lets the host show short messages to players close by.</summary>
abstract class HeldLoot : MonoBehaviour
{
    protected PhotonView photonView;
    protected PhysGrabObject physGrabObject;
    protected ValuableObject valuable;

    float cooldown;
    float heldTime;
    /// <summary>
    /// While Time.time is before quietUntil, the text in said is redrawn and the held hint is not
    /// shown.
    /// </summary>
    float quietUntil;
    string said;
    string tag;

    protected static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    /// <summary>Counts a spawned item as bought, so it stays with the team.</summary>
    protected static IEnumerator Keep(Item item, GameObject made)
    {
        yield return new WaitForSeconds(0.5f);
        var stats = StatsManager.instance;
        var attributes = made ? made.GetComponent<ItemAttributes>() : null;
        // After the half-second wait, an item whose ItemAttributes already has an instanceName is
        // left alone, so it is not added a second time.
        if (!stats || !attributes || !string.IsNullOrEmpty(attributes.instanceName))
        {
            yield break;
        }
        // The purchase count for that item name starts from 0 when absent and rises by one;
        // ItemAdd gets -1 as the view ID when the object has no PhotonView.
        stats.itemsPurchased[item.name] = stats.itemsPurchased.GetValueOrDefault(item.name, 0) + 1;
        var view = made.GetComponent<PhotonView>();
        stats.ItemAdd(item.name, attributes, view ? view.ViewID : -1);
    }

    protected string Tag
    {
        get
        {
            if (tag == null)
            {
                // Computed once and cached; an instance named "Valuable SCP-427(Clone)" gives
                // "SCP-427".
                tag = name.Replace("(Clone)", "").Replace("Valuable ", "").Trim();
            }
            return tag;
        }
    }

    protected virtual string Hint => Tag;

    protected virtual bool Usable => true;

    protected virtual void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
        valuable = GetComponent<ValuableObject>();
    }

    protected virtual void Update()
    {
        if (cooldown > 0f)
        {
            cooldown -= Time.deltaTime;
        }
        // A message from SayRPC is redrawn every frame until its three seconds pass, then
        // forgotten.
        if (said != null && ItemInfoUI.instance)
        {
            if (Time.time < quietUntil)
            {
                ItemInfoUI.instance.ItemInfoText(null, said, false);
            }
            else
            {
                said = null;
            }
        }

        if (!physGrabObject || !physGrabObject.grabbedLocal)
        {
            heldTime = 0f;
            return;
        }
        heldTime += Time.deltaTime;

        var hint = Hint;
        if (!string.IsNullOrEmpty(hint) && Time.time >= quietUntil && ItemInfoUI.instance)
        {
            ItemInfoUI.instance.ItemInfoText(null, hint, false);
        }

        var controller = PlayerController.instance;
        // A use needs a Usable item, no running cooldown, a local controller with input enabled
        // and an Interact press in this frame.
        if (!Usable || cooldown > 0f || !controller || controller.InputDisableTimer > 0f || !SemiFunc.InputDown(InputKey.Interact))
        {
            return;
        }
        cooldown = 0.6f;
        // The avatar's view ID is sent instead of a reference so the host can look the player up
        // on its own side.
        var viewId = controller.playerAvatarScript.photonView.ViewID;
        if (SemiFunc.IsMultiplayer())
        {
            photonView.RPC("WorkRPC", RpcTarget.MasterClient, viewId);
            return;
        }
        WorkRPC(viewId);
    }

    [PunRPC]
    public void WorkRPC(int playerViewID, PhotonMessageInfo info = default)
    {
        // Only the host acts; a player that cannot be found or is disabled gets no HostWork.
        if (!IsHost)
        {
            return;
        }
        var player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
        if (player && !player.isDisabled)
        {
            HostWork(player);
        }
    }

    protected virtual void HostWork(PlayerAvatar p)
    {
    }

    [PunRPC]
    public void SayRPC(string text, Vector3 at, PhotonMessageInfo info = default)
    {
        // Accepted only when the MasterOnlyRPC check passes for the sender.
        if (!SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }
        var me = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
        if (me && Vector3.Distance(me.transform.position, at) < 6f && ItemInfoUI.instance)
        {
            ItemInfoUI.instance.ItemInfoText(null, text, false);
            said = text;
            quietUntil = Time.time + 3f;
        }
    }

    protected void Say(string text)
    {
        if (SemiFunc.IsMultiplayer())
        {
            // RpcTarget.All includes the sender, so the host shows the message through the same
            // distance check as every client.
            photonView.RPC("SayRPC", RpcTarget.All, text, transform.position);
            return;
        }
        SayRPC(text, transform.position);
    }

    /// <summary>Loose valuables (not held, not alive-loot) inside a box around this one.</summary>
    protected List<PhysGrabObject> LootInside(Vector3 localCentre, Vector3 halfSize)
    {
        var found = new List<PhysGrabObject>();
        // The box is centred in this object's local space and turned with it; layer mask -1 covers
        // every layer, triggers are ignored, and the Contains check merges several colliders of
        // one object.
        foreach (var collider in Physics.OverlapBox(transform.TransformPoint(localCentre), halfSize, transform.rotation, -1, QueryTriggerInteraction.Ignore))
        {
            var other = collider.GetComponentInParent<PhysGrabObject>();
            if (other && other != physGrabObject && !found.Contains(other) && !other.dead &&
                other.playerGrabbing.Count <= 0 && other.GetComponent<ValuableObject>() && !other.GetComponent<HeldLoot>())
            {
                found.Add(other);
            }
        }
        return found;
    }

    internal static void SetValue(ValuableObject v, float dollars)
    {
        // Rounded to the nearest 10 and kept at 0 or above: 1234 becomes 1230 and -50 becomes 0;
        // original and current values are both set before other clients are told.
        dollars = Mathf.Max(0f, Mathf.Round(dollars / 10f) * 10f);
        v.dollarValueOriginal = dollars;
        v.dollarValueCurrent = dollars;
        v.dollarValueSet = true;
        if (SemiFunc.IsMultiplayer())
        {
            v.photonView.RPC("DollarValueSetRPC", RpcTarget.Others, dollars);
        }
    }
}
