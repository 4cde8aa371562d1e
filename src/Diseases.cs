/*
 * Picks a disease by weighted roll and plays it out on a persistent singleton created when first
 * needed. Onset shows the name to the reader and waits for the configured delay. It then spawns
 * the world effects (stun blast, shockwave, combustion) on every machine that ran Catch, and on
 * the reader's machine it sets countdown timers. Update runs those timers down and applies their
 * effect each frame. OnGUI draws the blindness overlay. All timers reset on a level change, or
 * while the local player is missing or disabled.
 */
using UnityEngine;

namespace SCPItems
{
    // SCP-1025: catch a disease. Only the reader catches it, and only their own
    // machine runs the lasting effects.
    internal class Diseases : MonoBehaviour
    {
        /// <summary>
        /// Names and Weights are parallel arrays read with the same index, so they must keep the
        /// same length and order.
        /// </summary>
        private static readonly string[] Names = {
            "Electrical Hypersensitivity", "Barometric Shock", "Common Cold", "Narcolepsy", "Helium Lung",
            "Laryngeal Swelling", "Vertigo", "Weightlessness", "Brittle Bone Inversion", "Anaemia",
            "Adrenal Surge", "Snow Blindness", "Hiccups", "Spontaneous Combustion"
        };
        // Spontaneous combustion is the rarest.
        private static readonly float[] Weights = {
            1.2f, 1f, 1f, 1f, 1f, 1f, 1f, 0.8f, 0.8f, 1f, 1f, 0.8f, 1f, 0.35f
        };

        // A roll is just an index into the table.
        internal static int Roll()
        {
            float sum = 0f;
            foreach (var w in Weights) sum += w;
            // The weights add up to 12.95, so combustion comes up about 2.7% of the time. For
            // example, pick 1.5 leaves 0.3 after index 0 and -0.7 after index 1, which returns 1.
            float pick = Random.value * sum;
            for (int i = 0; i < Weights.Length; i++)
            {
                pick -= Weights[i];
                if (pick <= 0f) return i;
            }
            // Catches rounding that leaves pick just above zero after the last weight.
            return 0;
        }

        private static Diseases instance;
        private float pitch;        // voice override, repeated because it times out
        /// <summary>
        /// The pitch applied while pitch counts down, in seconds.
        /// </summary>
        private float pitchValue = 1f;
        private float slowLeft;
        private float fastLeft;
        private float blindLeft;
        private float vertigoLeft;
        private float sneezeLeft;
        private float hicLeft;
        private float nextSneeze;
        /// <summary>
        /// Seconds until the next sneeze or hiccup; they count down only while that effect's timer
        /// runs.
        /// </summary>
        private float nextHic;
        /// <summary>
        /// The level Update last saw, used to spot a level change.
        /// </summary>
        private LevelGenerator level;

        private static Diseases Get()
        {
            // Unity's null check also treats a destroyed object as missing, so the holder is made
            // again.
            if (!instance)
            {
                var go = new GameObject("SCPItems SCP-1025");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Diseases>();
            }
            return instance;
        }

        internal static void Catch(PlayerAvatar p, int which)
        {
            // The clamp keeps bad data in range: -3 becomes 0 and 20 becomes 13.
            Get().StartCoroutine(Get().Onset(p, Mathf.Clamp(which, 0, Names.Length - 1)));
        }

        private System.Collections.IEnumerator Onset(PlayerAvatar p, int which)
        {
            // The name first, then the effect.
            if (p.isLocal && ItemInfoUI.instance)
                ItemInfoUI.instance.ItemInfoText(null, "You read about " + Names[which] + "...", false);

            yield return new WaitForSeconds(Plugin.BookOnsetSeconds.Value);
            // The avatar may be destroyed or dead by the end of the onset delay, and then nothing
            // happens.
            if (!p || p.isDisabled) yield break;

            // Aims at the vision point at head height, or one unit above the feet if there is
            // none.
            var at = p.PlayerVisionTarget ? p.PlayerVisionTarget.VisionTransform.position
                                          : p.transform.position + Vector3.up;

            switch (which)
            {
                case 0: Shock(at); break;
                case 1: Shockwave(p.transform.position + Vector3.up * 0.5f); break;
                case 13: Scp914.Explode(at, 0.7f, Plugin.BookBurnDamage.Value, 30); break;
            }

            // The timers below act on the local PlayerController, so only the reader's own machine
            // sets them.
            if (!p.isLocal) yield break;

            if (ItemInfoUI.instance) ItemInfoUI.instance.ItemInfoText(null, "SCP-1025: " + Names[which], false);

            switch (which)
            {
                // A second case of a disease sets its timer again instead of adding to it, so two
                // colds still mean 40 seconds. The first sneeze comes after 2 seconds.
                case 2: sneezeLeft = 40f; nextSneeze = 2f; break;
                case 3:
                    // Narcolepsy: down for a length of time rather than for good.
                    if (p.tumble) { p.tumble.TumbleRequest(true, false); p.tumble.TumbleOverrideTime(6f); }
                    break;
                // Raised (1.75) or lowered (0.6) pitch for 60 seconds; Update applies it again
                // each frame.
                case 4: pitchValue = 1.75f; pitch = 60f; break;
                case 5: pitchValue = 0.6f; pitch = 60f; break;
                case 6: vertigoLeft = 20f; break;
                case 7:
                    if (PlayerController.instance) PlayerController.instance.AntiGravity(15f);
                    break;
                case 8:
                    if (PlayerController.instance) PlayerController.instance.Feather(20f);
                    break;
                case 9: slowLeft = 40f; break;
                case 10:
                    fastLeft = 25f;
                    break;
                case 11: blindLeft = 12f; break;
                case 12: hicLeft = 30f; nextHic = 1f; break;
                // 13 is handled above, for everyone.
            }
        }

        private static void Shock(Vector3 at)
        {
            var grenade = Resources.Load<GameObject>("Items/Item Grenade Stun");
            var stun = grenade ? grenade.GetComponentInChildren<ItemGrenadeStun>(true) : null;
            if (!stun || !stun.stunExplosion) return;
            var fx = Object.Instantiate(stun.stunExplosion.gameObject, at, Quaternion.identity);
            fx.transform.parent = null;
            fx.transform.localScale *= 0.6f;
            fx.SetActive(true);
            GameDirector.instance.CameraImpact.ShakeDistance(10f, 3f, 8f, at, 0.1f);
        }

        private static void Shockwave(Vector3 at)
        {
            var grenade = Resources.Load<GameObject>("Items/Item Grenade Shockwave");
            var wave = grenade ? grenade.GetComponentInChildren<ItemGrenadeShockwave>(true) : null;
            if (!wave || !wave.shockwavePrefab) return;
            // Instantiate straight off the prefab.
            Object.Instantiate(wave.shockwavePrefab, at, Quaternion.identity);
        }

        private void Update()
        {
            var pc = PlayerController.instance;
            var p = pc ? pc.playerAvatarScript : null;

            // A new level clears every effect.
            if (level != LevelGenerator.Instance)
            {
                level = LevelGenerator.Instance;
                // Only the timers are reset; pitchValue has no effect once pitch is 0.
                pitch = slowLeft = fastLeft = blindLeft = vertigoLeft = sneezeLeft = hicLeft = 0f;
            }

            if (!pc || !p || p.isDisabled)
            {
                // Clears the effects on death, so a revived player doesn't pick them up again.
                pitch = slowLeft = fastLeft = blindLeft = vertigoLeft = sneezeLeft = hicLeft = 0f;
                return;
            }

            if (pitch > 0f) { pitch -= Time.deltaTime; pc.OverrideVoicePitch(pitchValue, 0.2f, 0.5f, 0.2f); }
            if (slowLeft > 0f) { slowLeft -= Time.deltaTime; pc.OverrideSpeed(0.6f, 0.2f, -1f); }
            if (fastLeft > 0f)
            {
                fastLeft -= Time.deltaTime;
                pc.OverrideSpeed(1.35f, 0.2f, -1f);
                // Keep the stamina bar full too.
                pc.EnergyCurrent = pc.EnergyStart;
            }
            // Blindness only counts down here; OnGUI does the drawing.
            if (blindLeft > 0f) { blindLeft -= Time.deltaTime; }
            if (vertigoLeft > 0f)
            {
                vertigoLeft -= Time.deltaTime;
                pc.OverrideLookSpeed(0.35f, 0.3f, 0.5f, 0.2f);
                GameDirector.instance.CameraShake.Shake(1.5f, 0.2f);
            }
            if (sneezeLeft > 0f)
            {
                sneezeLeft -= Time.deltaTime;
                nextSneeze -= Time.deltaTime;
                if (nextSneeze <= 0f)
                {
                    // After the first sneeze, sneezes follow every 5 to 9 seconds; each one drops
                    // whatever the player is holding.
                    nextSneeze = Random.Range(5f, 9f);
                    GameDirector.instance.CameraImpact.Shake(4f, 0.15f);
                    if (p.physGrabber && p.physGrabber.grabbedPhysGrabObject)
                        p.physGrabber.ReleaseObject(p.physGrabber.grabbedPhysGrabObject.photonView.ViewID, 0.5f);
                    if (ItemInfoUI.instance) ItemInfoUI.instance.ItemInfoText(null, "ACHOO!", false);
                }
            }
            if (hicLeft > 0f)
            {
                hicLeft -= Time.deltaTime;
                nextHic -= Time.deltaTime;
                if (nextHic <= 0f)
                {
                    // Every 1.5 to 3.5 seconds, an upward impulse of 3.2 on the controller's body.
                    nextHic = Random.Range(1.5f, 3.5f);
                    if (pc.rb) pc.rb.AddForce(Vector3.up * 3.2f, ForceMode.Impulse);
                    GameDirector.instance.CameraImpact.Shake(1.5f, 0.1f);
                }
            }
        }

        private void OnGUI()
        {
            // Draws only on Repaint events, and not while the menu is open.
            if (Build.MenuOpen || blindLeft <= 0f || Event.current.type != EventType.Repaint) return;
            // A white overlay that fades over the last two seconds.
            var old = GUI.color;
            // Alpha stays at 0.97 until 2 seconds are left, then falls: 1 second left gives 0.485.
            GUI.color = new Color(1, 1, 1, Mathf.Clamp01(blindLeft / 2f) * 0.97f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = old;
        }
    }
}
