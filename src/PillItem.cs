/*
 * Runs on each spawned pill. The host or single player watches the item toggle in Update; when it
 * flips, it resets it and heals the toggling player to full. It then removes the item from the
 * stats and sends SwallowRPC, which plays the sound everywhere and makes the swallower's own
 * client release the pill and cure the cola effect. The pill is destroyed a quarter second later.
 */
using System.Collections;
using Photon.Pun;
using UnityEngine;

namespace SCPItems;

/// SCP-500 is taken whole like a pain pill: one use heals the player to full health and cures
/// the cola effect, then the pill is gone.
internal class PillItem : MonoBehaviour {
    private PhotonView photonView;
    private ItemToggle itemToggle;
    private PhysGrabObject physGrabObject;
    private ItemAttributes itemAttributes;

    /// <summary>
    /// Set on the host in Update and on each receiver in SwallowRPC; once true, Update does nothing
    /// more.
    /// </summary>
    private bool used;

    private void Awake() {
        photonView = GetComponent<PhotonView>();
        itemToggle = GetComponent<ItemToggle>();
        physGrabObject = GetComponent<PhysGrabObject>();
        itemAttributes = GetComponent<ItemAttributes>();
    }

    private void Start() {
        var value = GetComponent<NotValuableObject>();
        if (value)
            value.hasHealth = false;
    }

    private void Update() {
        if (used || !SemiFunc.IsMasterClientOrSingleplayer())
            return;
        if (!itemToggle || !itemToggle.toggleState)
            return;

        var playerAvatar = SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID);

        // The toggle resets before the shop check, so using the pill in the shop just flips it
        // back with no effect.
        itemToggle.ToggleItem(false, -1);

        // In the shop a pill is sold, not eaten.
        if (SemiFunc.RunIsShop() || RunManager.instance.levelIsShop || !playerAvatar || playerAvatar.isDisabled
            || !playerAvatar.playerHealth)
            return;

        var health = playerAvatar.playerHealth;
        var missing = health.maxHealth - health.health;

        used = true;

        // Heals exactly the gap, so 60 of 100 heals 40; at full health no heal is called.
        if (missing > 0)
            health.HealOther(missing, true);

        if (StatsManager.instance && itemAttributes)
            StatsManager.instance.ItemRemove(itemAttributes.instanceName);

        if (SemiFunc.IsMultiplayer())
            photonView.RPC(nameof(SwallowRPC), RpcTarget.All, playerAvatar.photonView.ViewID);
        else
            SwallowRPC(playerAvatar.photonView.ViewID);

        StartCoroutine(DestroySoon());
    }

    private System.Collections.IEnumerator DestroySoon() {
        // Removal goes through PhysGrabObject after 0.25 seconds rather than in the same frame.
        yield return new WaitForSeconds(0.25f);
        if (physGrabObject)
            physGrabObject.DestroyPhysGrabObject();
    }

    [PunRPC]
    private void SwallowRPC(int playerViewID, PhotonMessageInfo info = default) {
        if (!SemiFunc.MasterOnlyRPC(info))
            return;

        used = true;

        var playerAvatar = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
        if (!playerAvatar)
            return;

        // Every receiver hears the sound; the steps below run only on the swallowing player's own
        // client.
        SlAssets.Play(PillBuilder.UseSound, playerAvatar.transform.position,
            playerAvatar.transform, 0.9f, 15f);

        if (!playerAvatar.isLocal)
            return;

        // Drops the player's grab on the pill, with the override call in multiplayer and a direct
        // release in singleplayer.
        if (playerAvatar.physGrabber) {
            if (SemiFunc.IsMultiplayer())
                playerAvatar.physGrabber.OverrideGrabRelease(photonView.ViewID, 1f);
            else
                playerAvatar.physGrabber.ReleaseObject(photonView.ViewID, 1f);
        }

        ColaEffect.Cure();
    }
}
