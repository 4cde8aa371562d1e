/*
 * A valuable that revives a disabled player whose death head stays within 1.3 units of it, and it
 * does so at most once per level. A revive happens either when the host uses it or after the
 * host's Update sees the same head in range for about three seconds. Update checks every half
 * second and adds dwell time per player in near. Stitch records the level, revives the player and
 * sends StitchRPC, which marks the level as used on every client and plays the effects.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace SCPItems
{
    // SCP-2295: bring it to a dead player's head and keep it there, or use it there,
    // and the player is revived. It works once per level.
    internal class Bear : HeldLoot
    {
        protected override string Hint => Build.UseTag("SCP-2295");

        /// <summary>
        /// Compared with the current LevelGenerator.Instance to enforce once per level: a new level
        /// brings a new instance, so the bear works again.
        /// </summary>
        private LevelGenerator usedIn;
        private float scan;
        /// <summary>
        /// Seconds each player's head has stayed in range, added in 0.5 steps by Update and dropped
        /// as soon as the head leaves.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, float> near = new Dictionary<PlayerAvatar, float>();

        internal static void BuildAndRegister()
        {
            var parts = new[] { "scp2295" };
            var item = Build.Loot("Valuable SCP-2295", Build.MediumLoot, parts,
                ValuableVolume.Type.Medium, Plugin.BearValueMin.Value, Plugin.BearValueMax.Value);
            Build.Feel(item, "Light++", "Strong+", "Leather Medium");
            Build.Matte(item, 0f);
            item.AddComponent<Bear>();
            Build.RegisterLoot(item, Plugin.BearInLevels.Value);
        }

        // Measured against the death head's grab object rather than its transform.
        private PlayerAvatar HeadNear(PlayerAvatar p)
        {
            var at = physGrabObject ? physGrabObject.centerPoint : transform.position;
            var head = p ? p.playerDeathHead : null;
            // Only disabled players whose death head has a grab object count; e.g. 1.2 units apart
            // qualifies, 1.3 does not.
            return p && p.isDisabled && head && head.physGrabObject &&
                   Vector3.Distance(head.physGrabObject.centerPoint, at) < 1.3f
                ? p : null;
        }

        protected override void HostWork(PlayerAvatar who)
        {
            if (!SemiFunc.RunIsLevel()) return;

            if (usedIn == LevelGenerator.Instance)
            {
                Say("SCP-2295 is out of stuffing.");
                return;
            }

            // Only the first player in list order who qualifies is revived, and the return stops
            // any second revive.
            foreach (var p in SemiFunc.PlayerGetList()) if (HeadNear(p)) { Stitch(p); return; }
            Say("SCP-2295 needs something to stitch.");
        }

        protected override void Update()
        {
            base.Update();
            // Only the host scans; clients learn of the revive through StitchRPC.
            if (!IsHost || !SemiFunc.RunIsLevel() || usedIn == LevelGenerator.Instance) return;

            scan -= Time.deltaTime;
            if (scan > 0f) return;
            // Scans every half second, whatever the frame rate.
            scan = 0.5f;

            foreach (var p in SemiFunc.PlayerGetList())
            {
                if (!HeadNear(p)) { near.Remove(p); continue; }
                // A new player gets t = 0, so six scans in a row in range (6 × 0.5 = 3) trigger
                // the revive; one scan out of range removes the entry and restarts the count.
                near.TryGetValue(p, out var t);
                near[p] = t += 0.5f;
                if (t >= 3f) { Stitch(p); return; }
            }
        }

        private void Stitch(PlayerAvatar p)
        {
            // Set before reviving so that Update and HostWork stop at once.
            usedIn = LevelGenerator.Instance;
            near.Clear();
            p.Revive(false);

            // In single player the method is called directly, with a default PhotonMessageInfo.
            if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(StitchRPC), RpcTarget.All, p.photonView.ViewID);
            else StitchRPC(p.photonView.ViewID);
        }

        [PunRPC]
        public void StitchRPC(int viewID, PhotonMessageInfo info = default)
        {
            // Any call that SemiFunc.MasterOnlyRPC rejects returns before state or effects change.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            usedIn = LevelGenerator.Instance;
            SlAssets.Play(CandyValuables.Grab, transform.position, transform, 1f, 15f);

            var p = SemiFunc.PlayerAvatarGetFromPhotonID(viewID);
            var me = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
            // The message goes only to a local player within 8 units, and it names "someone" if
            // the view ID gives no avatar.
            if (me && ItemInfoUI.instance && Vector3.Distance(me.transform.position, transform.position) < 8f)
                ItemInfoUI.instance.ItemInfoText(null,
                    "SCP-2295 stitched " + (p ? p.playerName : "someone") + " back together. It's out of stuffing.",
                    false);
        }
    }
}
