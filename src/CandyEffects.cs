/*
 * Tracks what SCP-330 candies have done to players during the current level: per-player candy
 * counts, who is handless, the arm renderers hidden for each, handless players who died, and local
 * speed and invincibility timers. Static entry points create one persistent CandyEffects object on
 * demand through Get. Its Update counts the timers down, keeps handless players' arms, flashlight
 * and grabbing off, moves handless players who die into the dead set, and restores arms once they
 * are alive again. NewLevelCheck compares the stored generator with the current one and, on a
 * change, undoes every visual change and clears all state. Most entry points call it first, so
 * nothing carries over between levels.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SCPItems;

/// <summary>
/// What the candies do once they are eaten, plus the handless state.
/// All state is dropped whenever a new level is generated.
/// </summary>
internal class CandyEffects : MonoBehaviour
{
    private static CandyEffects instance;
    /// <summary>
    /// The generator seen last. A different instance means a new level and triggers the reset in
    /// NewLevelCheck.
    /// </summary>
    private static LevelGenerator level;

    /// <summary>
    /// Candies eaten per player on this level, counted by HostTake.
    /// </summary>
    private static readonly Dictionary<PlayerAvatar, int> taken = new Dictionary<PlayerAvatar, int>();
    /// <summary>
    /// Players without hands. While they are in this set, Update hides their arms and flashlight
    /// and disables grabbing every frame.
    /// </summary>
    private static readonly HashSet<PlayerAvatar> handless = new HashSet<PlayerAvatar>();
    /// <summary>
    /// Renderers hidden for each player, kept so they can be switched back on at revive or on a new
    /// level. An entry here also stops PopArms from running twice for the same player.
    /// </summary>
    private static readonly Dictionary<PlayerAvatar, List<Renderer>> arms = new Dictionary<PlayerAvatar, List<Renderer>>();

    /// <summary>
    /// Names of the arm root transforms: index 0 is the left arm and 1 is the right. Every side
    /// argument indexes into this array, so side must be 0 or 1.
    /// </summary>
    private static readonly string[] ArmRoots = { "Player Spring Impulse - Arm Left", "Player Spring Impulse - Arm Right" };

    /// <summary>
    /// The mesh renderer of one of the player's arms.
    /// </summary>
    internal static MeshRenderer ArmRenderer(PlayerAvatar p, int side)
    {
        if (!p || !p.playerAvatarVisuals)
        {
            return null;
        }
        // Walks every transform under the visuals, inactive ones included, until one matches the
        // arm root. It returns the first MeshRenderer beneath it whose name starts with
        // "mesh_arm", or null if none is found.
        foreach (Transform t in p.playerAvatarVisuals.GetComponentsInChildren<Transform>(true))
        {
            if (t.name != ArmRoots[side])
            {
                continue;
            }
            foreach (MeshRenderer mr in t.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr.name.StartsWith("mesh_arm"))
                {
                    return mr;
                }
            }
        }
        return null;
    }
    /// <summary>
    /// Handless players who died. Their arm renderers stay hidden until Update sees them alive and
    /// calls Revived.
    /// </summary>
    private static readonly HashSet<PlayerAvatar> dead = new HashSet<PlayerAvatar>();

    /// <summary>
    /// Adds one to the player's count and returns the new total: the first candy returns 1, the
    /// second 2. Get makes sure Update is running, and NewLevelCheck clears counts left over from a
    /// previous level.
    /// </summary>
    internal static int HostTake(PlayerAvatar p)
    {
        Get();
        NewLevelCheck();
        // For a player not yet counted, TryGetValue leaves count at 0.
        taken.TryGetValue(p, out int count);
        return taken[p] = count + 1;
    }

    internal static bool IsHandless(PlayerAvatar p)
    {
        NewLevelCheck();
        return p && handless.Contains(p);
    }

    /// <summary>
    /// The Count test skips the lookup while nobody is handless. With no local player, IsHandless
    /// receives null and returns false.
    /// </summary>
    internal static bool LocalHandless =>
        handless.Count > 0 && IsHandless(PlayerController.instance ? PlayerController.instance.playerAvatarScript : null);

    /// <summary>
    /// Lazily creates one object that survives scene loads, so the coroutines and Update outlive
    /// level changes.
    /// </summary>
    private static CandyEffects Get()
    {
        if (!instance)
        {
            GameObject go = new GameObject("SCPItems SCP-330 Effects");
            Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<CandyEffects>();
        }
        return instance;
    }

    private static void NewLevelCheck()
    {
        if (level == LevelGenerator.Instance)
        {
            return;
        }
        level = LevelGenerator.Instance;
        // Flashlights and hidden renderers are restored before the collections are cleared,
        // because clearing drops the references needed to undo them.
        taken.Clear();
        foreach (PlayerAvatar p in handless)
        {
            if (p && p.flashlightController)
            {
                p.flashlightController.hideFlashlight = false;
            }
        }
        foreach (KeyValuePair<PlayerAvatar, List<Renderer>> kv in arms)
        {
            foreach (Renderer r in kv.Value)
            {
                if (r)
                {
                    r.enabled = true;
                }
            }
        }
        arms.Clear();
        handless.Clear();
        dead.Clear();
        // The timers live on the instance, so they are zeroed only when it exists.
        if (instance)
        {
            instance.speedLeft = 0f;
            instance.invincibleLeft = 0f;
        }
    }

    /// <summary>
    /// Cuts one pair of hands off, before the player knows what is going on.
    /// </summary>
    internal static void Sever(PlayerAvatar p)
    {
        Get();
        NewLevelCheck();
        handless.Add(p);
        if (p.isLocal && p.physGrabber && p.physGrabber.grabbedPhysGrabObject)
        {
            // Only the local player's own client drops the held object. Update then keeps grabbing
            // disabled.
            p.physGrabber.ReleaseObject(p.physGrabber.grabbedPhysGrabObject.photonView.ViewID, 1f);
        }
        // PopArms returns at once if arms are already recorded for this player, so severing twice
        // hides and spawns arms only once.
        PopArms(p);
    }

    private static void Died(PlayerAvatar p)
    {
        // Leaving handless stops the per-frame hiding, and the candy count starts again. The arms
        // entry is kept so Revived can re-enable those renderers.
        handless.Remove(p);
        taken.Remove(p);
        dead.Add(p);
        if (p.flashlightController)
        {
            p.flashlightController.hideFlashlight = false;
        }
        Plugin.Log.LogInfo($"SCP-330: {p.playerName} died; their arms come back when they're revived.");
    }

    /// <summary>
    /// Blows the player up a moment after they ate a pink candy.
    /// </summary>
    internal static void PinkBoom(PlayerAvatar p)
    {
        Get().StartCoroutine(Get().Pink(p));
    }

    private IEnumerator Pink(PlayerAvatar player)
    {
        // The warning text appears only for the player who ate the candy.
        if (player.isLocal && ItemInfoUI.instance)
        {
            ItemInfoUI.instance.ItemInfoText(null, "...that candy was pink.");
        }
        yield return new WaitForSeconds(1.2f);
        // After the delay the avatar may have been destroyed.
        if (!player)
        {
            yield break;
        }
        // The explosion component is built once, on first use, by copying the duck's fields onto
        // this object, and it is reused afterwards.
        if (!boom)
        {
            // The rubber duck's explosion is borrowed for the blast.
            GameObject duck = Resources.Load<GameObject>("Items/Item Rubber Duck");
            ParticleScriptExplosion src = duck ? duck.GetComponentInChildren<ParticleScriptExplosion>(true) : null;
            if (src)
            {
                boom = gameObject.AddComponent<ParticleScriptExplosion>();
                FieldCopy.Values(src, boom);
            }
        }
        // The blast centres on the vision target when there is one, otherwise on the avatar's
        // root.
        Vector3 at = player.PlayerVisionTarget
            ? player.PlayerVisionTarget.VisionTransform.position
            : player.transform.position;
        if (boom)
        {
            // Attributes the blast damage to the player who ate the candy.
            boom.playerCausingHurtOverride = player;
            ParticlePrefabExplosion prefab = boom.Spawn(at, 0.8f, Plugin.BowlPinkDamage.Value,
                Plugin.BowlPinkDamage.Value * 3, 1.5f, false);
            if (prefab && prefab.HurtCollider)
            {
                // Sets playerKill on the hurt collider of the spawned explosion.
                prefab.HurtCollider.playerKill = true;
            }
        }
        // The host also deals 9999 damage directly at the blast point, unless the player is
        // already disabled.
        if (SemiFunc.IsMasterClientOrSingleplayer() && player.playerHealth && !player.isDisabled)
        {
            player.playerHealth.HurtOther(9999, at);
        }
    }

    /// <summary>
    /// Handles the host-side healing. Red heals at once and Green starts Regen. Rainbow matches
    /// both checks and gets both, and any other colour does nothing here.
    /// </summary>
    internal static void HostApply(PlayerAvatar p, Candy c)
    {
        if (!p || !p.playerHealth)
        {
            return;
        }
        if (c == Candy.Red || c == Candy.Rainbow)
        {
            p.playerHealth.HealOther(Plugin.BowlRedHeal.Value, true);
        }
        if (c == Candy.Green || c == Candy.Rainbow)
        {
            Get().StartCoroutine(Regen(p));
        }
    }

    private static IEnumerator Regen(PlayerAvatar p)
    {
        // Eight ticks 2.5 s apart spread the green heal over 20 s. A setting of 40 heals 5 per
        // tick. A setting of 4 gives RoundToInt(0.5) = 0, raised to 1 by Max, so each full run
        // heals at least 8.
        for (int i = 0; i < 8; i++)
        {
            yield return new WaitForSeconds(2.5f);
            if (!p || p.isDisabled || !p.playerHealth)
            {
                // Stops early if the player is gone, disabled or has no health component.
                break;
            }
            p.playerHealth.HealOther(Mathf.Max(1, Mathf.RoundToInt(Plugin.BowlGreenHeal.Value / 8f)), true);
        }
    }

    /// <summary>
    /// Local effects of a candy. Yellow sets a 12 s speed timer, and Blue sets 6 s of invincibility
    /// both here and on the local player's health; Rainbow gets both. Eating another candy resets a
    /// timer rather than adding to it.
    /// </summary>
    internal static void LocalApply(Candy c)
    {
        CandyEffects effects = Get();
        if (c == Candy.Yellow || c == Candy.Rainbow)
        {
            effects.speedLeft = 12f;
        }
        if (c == Candy.Blue || c == Candy.Rainbow)
        {
            effects.invincibleLeft = 6f;
            PlayerAvatar local = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
            if (local && local.playerHealth)
            {
                local.playerHealth.InvincibleSet(6f);
            }
        }
        if (ItemInfoUI.instance)
        {
            string effect = c switch
            {
                Candy.Blue => "blue: untouchable for a moment",
                Candy.Yellow => "yellow: sugar rush",
                Candy.Green => "green: healing slowly",
                Candy.Red => "red: patched up",
                _ => "rainbow: a bit of everything"
            };
            ItemInfoUI.instance.ItemInfoText(null, "SCP-330 " + effect);
        }
    }

    /// <summary>
    /// Seconds of speed boost left, counted down in Update.
    /// </summary>
    private float speedLeft;
    private float invincibleLeft;
    /// <summary>
    /// The explosion copied from the rubber duck, built by Pink on first use.
    /// </summary>
    private ParticleScriptExplosion boom;

    private void Update()
    {
        // Running the level check every frame clears stale state even when no candy call happens
        // on the new level.
        NewLevelCheck();
        PlayerController me = PlayerController.instance;
        PlayerAvatar local = me ? me.playerAvatarScript : null;

        if (me && speedLeft > 0f)
        {
            speedLeft -= Time.deltaTime;
            // Each frame while the timer runs, speed is overridden briefly and energy is refilled.
            // Once the timer reaches zero, both stop.
            me.OverrideSpeed(1.4f, 0.2f);
            me.EnergyCurrent = me.EnergyStart;
        }
        if (invincibleLeft > 0f)
        {
            invincibleLeft -= Time.deltaTime;
        }
        if (dead.Count > 0)
        {
            // Destroyed avatars are dropped first, so their fields are never read.
            dead.RemoveWhere(p => !p);
            // Revived removes entries from dead, which cannot happen while the set is being
            // iterated, so the players are gathered into a list first.
            List<PlayerAvatar> revived = null;
            foreach (PlayerAvatar p in dead)
            {
                if (!p.deadSet && !p.isDisabled)
                {
                    (revived ??= new List<PlayerAvatar>()).Add(p);
                }
            }
            if (revived != null)
            {
                foreach (PlayerAvatar p in revived)
                {
                    Revived(p);
                }
            }
        }

        if (handless.Count == 0)
        {
            return;
        }
        handless.RemoveWhere(p => !p);
        // Collected first for the same reason: Died removes entries from handless.
        List<PlayerAvatar> gone = null;
        foreach (PlayerAvatar p in handless)
        {
            if (p.deadSet || p.isDisabled)
            {
                (gone ??= new List<PlayerAvatar>()).Add(p);
            }
        }
        if (gone != null)
        {
            foreach (PlayerAvatar p in gone)
            {
                Died(p);
            }
        }

        // Applied every frame: renderers that come back on are switched off again, and the
        // flashlight is hidden. Grabbing is disabled in 0.5 s windows that lapse once the player
        // leaves handless.
        foreach (PlayerAvatar p in handless)
        {
            if (arms.TryGetValue(p, out List<Renderer> under) && under != null)
            {
                foreach (Renderer r in under)
                {
                    if (r && r.enabled)
                    {
                        r.enabled = false;
                    }
                }
            }
            if (p.flashlightController)
            {
                p.flashlightController.hideFlashlight = true;
            }
            // No hands, no grab.
            if (p == local && p.physGrabber)
            {
                p.physGrabber.OverrideGrabDisable(0.5f);
            }
        }
    }

    private static void Revived(PlayerAvatar p)
    {
        dead.Remove(p);
        // Re-enables the arm renderers recorded by PopArms, then forgets them so a later severing
        // can record them afresh.
        if (arms.TryGetValue(p, out List<Renderer> under) && under != null)
        {
            foreach (Renderer r in under)
            {
                if (r)
                {
                    r.enabled = true;
                }
            }
        }
        arms.Remove(p);
    }

    /// <summary>
    /// Hides the player's own arms and, on the master client, spawns two loose arm valuables
    /// that are thrown off to either side.
    /// </summary>
    private static void PopArms(PlayerAvatar p)
    {
        if (!p || !p.playerAvatarVisuals || arms.ContainsKey(p))
        {
            return;
        }
        List<Renderer> under = new List<Renderer>();
        // Gathers every renderer, inactive ones included, under both arm roots.
        foreach (Transform t in p.playerAvatarVisuals.GetComponentsInChildren<Transform>(true))
        {
            if (System.Array.IndexOf(ArmRoots, t.name) < 0)
            {
                continue;
            }
            under.AddRange(t.GetComponentsInChildren<Renderer>(true));
        }
        // Only the host or singleplayer spawns the loose arms, one per side. The owner's view ID
        // and the side are passed as instantiation data and also given to Dress.
        if (SemiFunc.IsMasterClientOrSingleplayer() && CandyValuables.ArmPrefab != null)
        {
            for (int side = 0; side < 2; side++)
            {
                MeshRenderer src = ArmRenderer(p, side);
                // Each arm starts at the matching arm mesh's bounds centre with its rotation.
                // Without that mesh, it starts one unit above the player's feet.
                Vector3 at = src ? src.bounds.center : p.transform.position + Vector3.up;
                Quaternion rot = src ? src.transform.rotation : p.transform.rotation;
                GameObject arm = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(
                    CandyValuables.ArmPrefab, at, rot, 0, new object[] { p.photonView.ViewID, side });
                if (!arm)
                {
                    continue;
                }
                SeveredArm sv = arm.GetComponent<SeveredArm>();
                if (sv)
                {
                    sv.Dress(p.photonView.ViewID, side);
                }
                Rigidbody body = arm.GetComponent<Rigidbody>();
                if (body)
                {
                    // Side 0 is flung to the player's left and side 1 to the right, at 2.5–4
                    // sideways and 2.5–4 upward, with a random spin.
                    body.linearVelocity = p.transform.right * (side == 0 ? -1f : 1f) * Random.Range(2.5f, 4f)
                        + Vector3.up * Random.Range(2.5f, 4f);
                    body.angularVelocity = Random.insideUnitSphere * 12f;
                }
            }
        }
        // Recorded first, so a second call returns early. The renderers are then hidden.
        arms[p] = under;
        foreach (Renderer r in under)
        {
            if (r)
            {
                r.enabled = false;
            }
        }
    }
}
