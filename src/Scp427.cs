using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace SCPItems;

/// <summary>SCP-427: loot that heals whoever holds it for a short while and then hurts them. The
/// holder's hint turns to a warning past the safe time and the screen reddens.</summary>
class Locket : HeldLoot
{
    internal static readonly string[] Parts = { "scp427" };

    float tick;
    float myHeld;
    readonly Dictionary<PlayerAvatar, float> held = new Dictionary<PlayerAvatar, float>();

    internal static void BuildAndRegister()
    {
        var go = Build.Loot("Valuable SCP-427", Build.SmallLoot, Parts, ValuableVolume.Type.Small,
            Plugin.LocketValueMin.Value, Plugin.LocketValueMax.Value, 1.3f, 1.5f);
        Build.Feel(go, "Light", "Strong", "Metal Hollow Small");

        // a metallic, fairly smooth look
        foreach (var renderer in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            // sharedMaterial changes the material itself, so every renderer using it gets this
            // look.
            var mat = renderer.sharedMaterial;
            if (!mat)
            {
                continue;
            }
            if (mat.HasProperty("_Metallic"))
            {
                mat.SetFloat("_Metallic", 0.5f);
            }
            foreach (var name in new[] { "_Smoothness", "_Glossiness" })
            {
                if (mat.HasProperty(name))
                {
                    mat.SetFloat(name, 0.55f);
                }
            }
        }

        go.AddComponent<Locket>();
        Build.RegisterLoot(go, Plugin.LocketInLevels.Value);
    }

    /// <summary>
    /// There are two counts. myHeld is per frame on the holder's client and drives the hint and the
    /// overlay. held is per tick on the host and drives healing and hurting, so the two can switch
    /// at slightly different moments.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        // the local holder's own count, for the hint and the overlay
        if (physGrabObject && physGrabObject.grabbedLocal)
        {
            myHeld += Time.deltaTime;
            if (ItemInfoUI.instance)
            {
                ItemInfoUI.instance.ItemInfoText(null, myHeld < Plugin.LocketSafeSeconds.Value ? "SCP-427" : "SCP-427: your skin is crawling. LET GO.");
            }
            // past the safe time the screen reddens
            if (myHeld >= Plugin.LocketSafeSeconds.Value)
            {
                FleshOverlay.Touch();
            }
        }
        else
        {
            // Drains twice as fast as it builds: 10 s held is gone after 5 s let go.
            myHeld = Mathf.Max(0f, myHeld - Time.deltaTime * 2f);
        }

        if (!IsHost)
        {
            return;
        }
        tick -= Time.deltaTime;
        if (tick > 0f)
        {
            return;
        }
        tick = 1f;

        var wearing = new List<PlayerAvatar>();
        foreach (var g in physGrabObject.playerGrabbing)
        {
            if (g && g.playerAvatar)
            {
                wearing.Add(g.playerAvatar);
            }
        }

        // Keys are copied because entries are changed or removed in the loop. 6 s held drains in
        // three ticks.
        foreach (var player in new List<PlayerAvatar>(held.Keys))
        {
            if (!wearing.Contains(player))
            {
                held[player] = Mathf.Max(0f, held[player] - 2f); // let go: the count drains
                if (held[player] <= 0f)
                {
                    held.Remove(player);
                }
            }
        }

        foreach (var player in wearing)
        {
            if (player.isDisabled || !player.playerHealth)
            {
                continue;
            }
            // A new holder reads 0, so the first tick counts 1.
            held.TryGetValue(player, out var seconds);
            held[player] = seconds = seconds + 1f;

            if (seconds < Plugin.LocketSafeSeconds.Value)
            {
                // within the safe time: heal
                player.playerHealth.HealOther(Plugin.LocketHeal.Value, seconds < 1.5f);
            }
            else
            {
                // past it: hurt
                player.playerHealth.HurtOther(Plugin.LocketHurt.Value, player.transform.position);
            }
        }
    }

}

/// <summary>SCP-427's mark on the screen: a pulsing flesh-red vignette that fades in while it is
/// kept up and fades out after.</summary>
class FleshOverlay : MonoBehaviour
{
    static FleshOverlay instance;
    static Texture2D tex;

    float amount;
    float touched;

    /// <summary>Keeps the overlay up for another quarter of a second.</summary>
    internal static void Touch()
    {
        if (!instance)
        {
            var go = new GameObject("SCPItems Flesh");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<FleshOverlay>();
        }
        // Touch must be called every frame to keep it up. It lapses a quarter second after the
        // last call.
        instance.touched = 0.25f;
    }

    void Update()
    {
        touched -= Time.deltaTime;
        // Fades at 0.8 per second, so from nothing to full takes 1.25 s.
        amount = Mathf.MoveTowards(amount, touched > 0f ? 1f : 0f, Time.deltaTime * 0.8f);
    }

    void OnGUI()
    {
        if (Build.MenuOpen)
        {
            return;
        }
        // OnGUI runs for several event types; drawing only on Repaint draws it once a frame.
        if (amount <= 0.01f || Event.current.type != EventType.Repaint)
        {
            return;
        }
        if (!tex)
        {
            // Built once and kept in a static field for every later draw.
            tex = FogCloud.Radial(128, 0.2f, 1f, new Color(0.55f, 0.08f, 0.1f), false);
        }
        var old = GUI.color;
        // At full strength the alpha pulses between 0.56 and 0.8.
        GUI.color = new Color(1f, 1f, 1f, 0.8f * amount * (0.85f + 0.15f * Mathf.Sin(Time.time * 7f)));
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), tex);
        GUI.color = old;
    }
}
