/*
 * A held bowl that the host fills gradually whenever any living, injured player stands within
 * range, and that heals whoever uses it once full. While not full and past its cooldown, the host
 * checks the players every quarter second, raises the level and broadcasts it through LevelRPC.
 * Reaching 1 calls SetFull, whose SoupRPC sets the full state and visible soup on every machine.
 * Drinking heals, starts the cooldown, resets the level and broadcasts the empty state with the
 * drinker's view ID, so that player's sound and chat line follow.
 */
using Photon.Pun;
using UnityEngine;

namespace SCPItems
{
    /// <summary>SCP-348: a bowl that slowly fills with soup while a hurt player is near, and heals whoever drinks it.</summary>
    internal class Scp348 : HeldLoot
    {
        internal static readonly string[] Parts =
        {
            "scp348", "scp348_soup"
        };

        bool full;
        float level;        // 0 empty .. 1 full
        /// <summary>
        /// Last level sent to clients, so updates only go out after the level has risen 0.1 above
        /// it.
        /// </summary>
        float sentLevel;
        /// <summary>
        /// Game time before which filling stays paused after a drink.
        /// </summary>
        float readyAt;
        /// <summary>
        /// Countdown to the next player check.
        /// </summary>
        float scan;
        GameObject soup;

        protected override string Hint
        {
            // The use prompt appears only when the bowl is full and drinkable.
            get { return full ? Build.UseTag("SCP-348") : "SCP-348"; }
        }

        internal static void BuildAndRegister()
        {
            GameObject item = Build.Loot("Valuable SCP-348", Build.MediumLoot, Parts, ValuableVolume.Type.Small,
                Plugin.SoupValueMin.Value, Plugin.SoupValueMax.Value, 1.2f, 1.3f);
            Build.Feel(item, "Light+", "Weak+++", "Ceramic Small");
            Build.Matte(item, 0.08f);
            // Give the soup surface a slight sheen.
            foreach (MeshRenderer mr in item.GetComponentsInChildren<MeshRenderer>(true))
                if (mr.name == "scp348_soup")
                    foreach (string p in new[] { "_Smoothness", "_Glossiness" })
                        if (mr.sharedMaterial.HasProperty(p)) mr.sharedMaterial.SetFloat(p, 0.4f);
            item.AddComponent<Scp348>();
            Build.RegisterLoot(item, Plugin.SoupInLevels.Value);
        }

        protected override void Awake()
        {
            base.Awake();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == "scp348_soup") soup = t.gameObject;
            // Start visibly empty, which hides the soup object.
            ShowLevel(0f);
        }

        /// <summary>Raises and widens the visible soup with the level.</summary>
        void ShowLevel(float l)
        {
            if (!soup) return;
            // Below 1% the soup is hidden rather than drawn as a thin sliver.
            soup.SetActive(l > 0.01f);
            // At level 0.5 the radius scale is 0.775 and the surface sits 0.0225 below its full
            // height.
            float r = Mathf.Lerp(0.55f, 1f, l);
            soup.transform.localPosition = new Vector3(0f, -(1f - l) * 0.045f, 0f);
            soup.transform.localScale = new Vector3(r, 1f, r);
        }

        protected override void Update()
        {
            base.Update();
            if (!IsHost || full || !SemiFunc.RunIsLevel()) return;
            if (Time.time < readyAt) return;
            // Player checks run every 0.25 seconds instead of every frame.
            if ((scan -= Time.deltaTime) > 0f) return;
            scan = 0.25f;

            bool hurt = false;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (!p || p.isDisabled || p.deadSet || !p.playerHealth) continue;
                // Players already at full health do not make it fill.
                if (p.playerHealth.health >= p.playerHealth.maxHealth) continue;
                Vector3 at = p.PlayerVisionTarget ? p.PlayerVisionTarget.VisionTransform.position
                                                  : p.transform.position;
                if (Vector3.Distance(at, transform.position) >= Plugin.SoupRange.Value) continue;
                hurt = true;
                break;
            }
            if (!hurt) return;

            // Each check adds 0.25 divided by the fill time, so with SoupFillSeconds 20 it adds
            // 0.0125, and 80 checks (20 seconds near a hurt player) fill it. The 0.5 floor keeps a
            // zero or tiny setting from dividing by zero.
            level = Mathf.Min(1f, level + 0.25f / Mathf.Max(0.5f, Plugin.SoupFillSeconds.Value));
            if (level >= 1f)
            {
                Plugin.Log.LogDebug("SCP-348 filled with soup.");
                SetFull(true, -1);
                return;
            }
            // From 0.3 sent, the next update goes out once the level reaches 0.4, which keeps
            // network traffic low.
            if (level - sentLevel >= 0.1f)
            {
                sentLevel = level;
                if (SemiFunc.IsMultiplayer())
                    photonView.RPC(nameof(LevelRPC), RpcTarget.All, level);
                else LevelRPC(level);
            }
        }

        [PunRPC]
        public void LevelRPC(float l, PhotonMessageInfo info = default)
        {
            // The handler returns early unless SemiFunc.MasterOnlyRPC accepts the sender.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            level = l;
            ShowLevel(l);
        }

        protected override void HostWork(PlayerAvatar p)
        {
            // An empty bowl, or a player without health, only logs the attempt.
            if (!full || !p.playerHealth)
            {
                Plugin.Log.LogDebug($"SCP-348: {p.playerName} tried to drink, but it is empty ({level:P0}).");
                return;
            }
            Plugin.Log.LogDebug("SCP-348: " + p.playerName + " drank the soup.");
            p.playerHealth.HealOther(Plugin.SoupHeal.Value, true);
            readyAt = Time.time + Plugin.SoupCooldown.Value;
            // Resetting sentLevel too makes the next broadcast step count from zero.
            level = sentLevel = 0f;
            SetFull(false, p.photonView.ViewID);
        }

        void SetFull(bool f, int drinker)
        {
            full = f;
            if (SemiFunc.IsMultiplayer())
                photonView.RPC(nameof(SoupRPC), RpcTarget.All, f, drinker);
            else SoupRPC(f, drinker);
        }

        [PunRPC]
        public void SoupRPC(bool f, int drinker, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            full = f;
            // The level snaps to exactly 1 or 0 so every client shows the same state.
            level = f ? 1f : 0f;
            ShowLevel(level);
            if (!f)
            {
                // When filling, the drinker is -1, but this lookup only runs on the empty
                // transition.
                PlayerAvatar p = SemiFunc.PlayerAvatarGetFromPhotonID(drinker);
                if (p) SlAssets.Play(CandyValuables.Eat, p.transform.position, p.transform, 0.9f, 15f);
                if (p && p.isLocal) p.ChatMessageSend("It tastes just like I remember.");
            }
        }
    }
}
