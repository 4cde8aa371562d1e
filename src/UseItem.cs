/*
 * Base for items triggered with the use toggle, where the host decides every use. On the host,
 * Update turns each toggle press into one attempt, checks the holder, the shop, the cooldown and
 * the battery, asks the subclass's HostUse, and drains a share of battery. It then broadcasts
 * UsedRPC so every client runs OnUsed. An item that is spent is removed from StatsManager and
 * destroyed shortly after. Tell sends short messages that only the target player shows, and the
 * last one shown is kept in static fields for other code to read.
 */
using Photon.Pun;
using UnityEngine;

namespace SCPItems
{
    /// <summary>
    /// An item that is used by pressing use: sits in the inventory, battery
    /// drains per use, and is used up when it runs out.
    /// </summary>
    abstract class UseItem : MonoBehaviour
    {
        protected PhotonView photonView;
        protected ItemToggle itemToggle;
        protected PhysGrabObject physGrabObject;
        protected ItemAttributes itemAttributes;
        protected ItemBattery battery;

        /// <summary>
        /// Once set, Update ignores further presses.
        /// </summary>
        protected bool spent;
        /// <summary>
        /// Time.time before which presses are ignored; it is set only after HostUse accepts a use.
        /// </summary>
        float nextUse;
        /// <summary>
        /// Message shown on this client; Update re-sends it to ItemInfoUI until toldUntil.
        /// </summary>
        string told;
        float toldUntil;

        /// <summary>
        /// Host only. True when the item was used; false when there was
        /// nothing to use it on and the battery should not be touched.
        /// </summary>
        protected abstract bool HostUse(PlayerAvatar player, out int data);

        /// <summary>Every player's side of a use. gone means it is used up.</summary>
        protected abstract void OnUsed(PlayerAvatar player, int data, bool gone);

        protected virtual string Label => "This";
        protected virtual float Cooldown => 1f;

        /// <summary>Without a battery, whether the item survives a use.</summary>
        protected virtual bool Reusable => false;

        /// <summary>Whether the item can be used in the shop.</summary>
        protected virtual bool AllowedInShop => false;

        /// <summary>
        /// With a battery, only an unchargeable one makes the item vanish when empty; a
        /// rechargeable one leaves an empty item behind.
        /// </summary>
        bool Disposable => battery ? battery.isUnchargable : !Reusable;

        /// <summary>
        /// One battery bar's share of 100: with 4 bars a use costs 25. Max(1, ...) keeps zero bars
        /// from dividing by zero.
        /// </summary>
        float Cost => 100f / (battery ? Mathf.Max(1, battery.batteryBars) : 1);

        protected static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

        protected virtual void Awake()
        {
            photonView = GetComponent<PhotonView>();
            itemToggle = GetComponent<ItemToggle>();
            physGrabObject = GetComponent<PhysGrabObject>();
            itemAttributes = GetComponent<ItemAttributes>();
            battery = GetComponent<ItemBattery>();
        }

        protected virtual void Start()
        {
            NotValuableObject valuable = GetComponent<NotValuableObject>();
            if (valuable)
            {
                valuable.hasHealth = false;
            }
        }

        protected virtual void Update()
        {
            // The message is re-sent every frame until toldUntil, so it stays up for the full 3
            // seconds.
            if (told != null && ItemInfoUI.instance)
            {
                if (Time.time < toldUntil)
                {
                    ItemInfoUI.instance.ItemInfoText(null, told);
                }
                else
                {
                    told = null;
                }
            }

            if (spent || !IsHost || !itemToggle || !itemToggle.toggleState)
            {
                return;
            }

            // The pressing player is read before the toggle is reset, and the reset comes before
            // every check, so a press that fails a check is dropped rather than retried next
            // frame.
            PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID);
            itemToggle.ToggleItem(false, -1);
            if (!player || player.isDisabled)
            {
                return;
            }
            // The shop check reads both SemiFunc.RunIsShop and RunManager.instance.levelIsShop,
            // and either one blocks the use.
            if (!AllowedInShop && (SemiFunc.RunIsShop() || RunManager.instance.levelIsShop))
            {
                return;
            }
            if (Time.time < nextUse)
            {
                return;
            }
            // The 0.5 slack lets a battery just under one bar still pay: with a cost of 25, a life
            // of 24.6 is accepted and 24.4 is refused.
            if (battery && battery.batteryLife < Cost - 0.5f)
            {
                Tell(player, Label + ": needs charging");
                return;
            }
            // A refused use leaves the cooldown and the battery untouched.
            if (!HostUse(player, out int data))
            {
                return;
            }

            nextUse = Time.time + Cooldown;
            // Without a battery, only a non-reusable item is gone after one use.
            bool gone = !Reusable && !battery;
            if (battery)
            {
                float left = battery.batteryLife - Cost;
                // A leftover under half a bar is rounded down to empty. Life 30 at cost 25 leaves
                // 5, which is below 12.5, so life becomes 0 and gone is true; life 60 leaves 35
                // and the item stays.
                gone = left < Cost * 0.5f;
                battery.batteryLife = gone ? 0f : left;
            }
            // Only spend removes the item; gone with a rechargeable battery just leaves it empty.
            bool spend = gone && Disposable;

            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC(nameof(UsedRPC), RpcTarget.All, player.photonView.ViewID, data, spend);
            }
            else
            {
                // In single player the RPC method is called directly with default message info.
                UsedRPC(player.photonView.ViewID, data, spend, default);
            }

            if (!spend)
            {
                return;
            }
            spent = true;
            if (StatsManager.instance && itemAttributes)
            {
                StatsManager.instance.ItemRemove(itemAttributes.instanceName);
            }
            StartCoroutine(DestroySoon());
        }

        System.Collections.IEnumerator DestroySoon()
        {
            // Destroys the object through PhysGrabObject 0.3 seconds after the use.
            yield return new WaitForSeconds(0.3f);
            if (physGrabObject)
            {
                physGrabObject.DestroyPhysGrabObject();
            }
        }

        [PunRPC]
        public void UsedRPC(int playerViewID, int data, bool gone, PhotonMessageInfo info = default)
        {
            // Messages that SemiFunc.MasterOnlyRPC rejects are ignored.
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }
            // gone carries the host's spend flag, and setting spent on every client keeps their
            // copies in step.
            if (gone)
            {
                spent = true;
            }
            PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
            if (!player)
            {
                return;
            }
            // Only the client of the player who used it releases the grab, so that player no
            // longer holds it when the host destroys it.
            if (gone && player.isLocal)
            {
                Release(player);
            }
            OnUsed(player, data, gone);
        }

        /// <summary>Shown only to the player it is meant for.</summary>
        [PunRPC]
        public void TellRPC(int playerViewID, string text, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }
            PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
            // The message goes to all clients but is shown only on the named player's own client.
            if (player && player.isLocal && ItemInfoUI.instance)
            {
                toldUntil = Time.time + 3f;
                told = text;
                // These are static, so the text is shared by every UseItem on this client.
                Showing = text;
                ShowingUntil = toldUntil;
                ItemInfoUI.instance.ItemInfoText(null, text);
            }
        }

        internal static string Showing;
        internal static float ShowingUntil;
        /// <summary>
        /// Null when nothing has been told or once its 3 seconds are over.
        /// </summary>
        internal static string ShowingNow => Showing != null && Time.time < ShowingUntil ? Showing : null;

        protected void Tell(PlayerAvatar player, string text)
        {
            if (!player)
            {
                return;
            }
            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC(nameof(TellRPC), RpcTarget.All, player.photonView.ViewID, text);
            }
            else
            {
                TellRPC(player.photonView.ViewID, text, default);
            }
        }

        protected void Release(PlayerAvatar player)
        {
            if (!player || !player.physGrabber)
            {
                return;
            }
            // In multiplayer the grab is released with OverrideGrabRelease on this item's view id;
            // in single player ReleaseObject is called directly.
            if (SemiFunc.IsMultiplayer())
            {
                player.physGrabber.OverrideGrabRelease(photonView.ViewID);
            }
            else
            {
                player.physGrabber.ReleaseObject(photonView.ViewID);
            }
        }
    }
}
