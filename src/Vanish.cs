/*
 * Hides players on this client for a set time, using a persistent singleton. For stores an expiry
 * time; calling it again for the same player replaces that time. Each frame LateUpdate switches
 * off any enabled renderer under the avatar's visuals and records it. It also hides the flashlight
 * and name tag. At expiry, or when the avatar is destroyed, Show turns on again only what was
 * recorded.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SCPItems
{
    // A temporary, purely local effect: the player's model, flashlight and name stop
    // rendering on this client until the time runs out.
    internal class Vanish : MonoBehaviour
    {
        private static Vanish instance;

        internal static void For(PlayerAvatar p, float seconds)
        {
            if (!instance)
            {
                var holder = new GameObject("SCPItems Vanish");
                DontDestroyOnLoad(holder);
                instance = holder.AddComponent<Vanish>();
            }
            instance.until[p] = Time.time + seconds;
        }

        private readonly Dictionary<PlayerAvatar, float> until = new Dictionary<PlayerAvatar, float>();
        private readonly Dictionary<PlayerAvatar, List<Renderer>> hidden = new Dictionary<PlayerAvatar, List<Renderer>>();

        private void LateUpdate()
        {
            // Iterates over a copy, because entries are removed inside the loop.
            foreach (var p in new List<PlayerAvatar>(until.Keys))
            {
                // Show still runs for a destroyed avatar, to turn on any recorded renderers that
                // still exist.
                if (!p || Time.time >= until[p])
                {
                    Show(p);
                    until.Remove(p);
                    continue;
                }

                if (!hidden.TryGetValue(p, out var shut)) hidden[p] = shut = new List<Renderer>();

                if (p.playerAvatarVisuals)
                    foreach (var r in p.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true))
                        if (r && r.enabled) { r.enabled = false; shut.Add(r); }

                if (p.flashlightController) p.flashlightController.hideFlashlight = true;
                if (p.worldSpaceUIPlayerName) p.worldSpaceUIPlayerName.gameObject.SetActive(false);
            }
        }

        private void Show(PlayerAvatar p)
        {
            if (hidden.TryGetValue(p, out var shut))
                foreach (var r in shut) if (r) r.enabled = true;
            hidden.Remove(p);
            if (!p) return;
            // The flashlight stays hidden if CandyEffects.IsHandless reports the player as
            // handless.
            if (p.flashlightController && !CandyEffects.IsHandless(p)) p.flashlightController.hideFlashlight = false;
            if (p.worldSpaceUIPlayerName) p.worldSpaceUIPlayerName.gameObject.SetActive(true);
        }
    }
}
