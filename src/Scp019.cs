/*
 * A heavy pot valuable that releases an enemy when it is held tipped. Update runs on every client
 * to drive a sludge particle leak and floor decals while the pot is past the configured tilt
 * angle. Only the host counts tilt time against a start-up grace, a cooldown and a spill cap, then
 * calls Spill. Breaking the pot triggers one final Spill through the impact detector's onDestroy
 * event. Spill broadcasts SpillRPC for sound, shake and a nearby warning, and starts SpawnLater on
 * the Runner, which picks an enemy, places it on the navmesh near the mouth and points it at the
 * pot.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace SCPItems;

// ============================== SCP-019 ==============================

internal class Scp019 : HeldLoot
{
    internal static readonly string[] Parts = { "scp019" };

    // Where the spill comes out, in local space.
    private static readonly Vector3 Mouth = new(0f, 0.78f, 0f);

    /// <summary>
    /// Loaded once in BuildAndRegister and shared by every pot; SpillRPC plays it on each client.
    /// </summary>
    private static AudioClip sting;

    internal static void BuildAndRegister()
    {
        sting = SlAssets.LoadSound("scp106_sting");

        GameObject prefab = Build.Loot("Valuable SCP-019", Build.BigLoot, Parts,
            ValuableVolume.Type.Big, Plugin.PotValueMin.Value, Plugin.PotValueMax.Value, 1f, 1f);
        Build.Feel(prefab, "Heavy", "Weak++", "Ceramic Big");
        Build.Matte(prefab, 0.25f);
        prefab.AddComponent<Scp019>();

        Build.RegisterLoot(prefab, Plugin.PotInLevels.Value);
    }

    private float tilted;
    private float cooldown;
    private int spills;
    /// <summary>
    /// For the first six seconds of Update the host ignores tilt, and OnBroken does not spill.
    /// </summary>
    private float grace = 6f;
    /// <summary>
    /// Keeps OnBroken from being added to onDestroy more than once.
    /// </summary>
    private bool hooked;

    private ParticleSystem leak;
    private float puddleAt;
    private static Material leakMat;

    private void Start()
    {
        var impact = GetComponent<PhysGrabObjectImpactDetector>();
        if (impact && impact.onDestroy != null && !hooked)
        {
            impact.onDestroy.AddListener(OnBroken);
            hooked = true;
        }
    }

    protected override void Update()
    {
        base.Update();

        // Runs before the host check, so every client shows its own leak. It has no grace period,
        // so sludge can show while spills are still held back.
        Leak(SemiFunc.RunIsLevel() && Vector3.Angle(transform.up, Vector3.up) > Plugin.PotTiltAngle.Value);

        if (!IsHost || !SemiFunc.RunIsLevel()) return;
        // The cooldown does not count down during grace.
        if (grace > 0f) { grace -= Time.deltaTime; return; }
        if (cooldown > 0f) cooldown -= Time.deltaTime;

        float angle = Vector3.Angle(transform.up, Vector3.up);
        // Counts unbroken seconds past the angle; one upright frame resets it to 0. At 60 fps a
        // spill needs about 21 tilted frames to pass 0.35 s.
        tilted = angle > Plugin.PotTiltAngle.Value ? tilted + Time.deltaTime : 0f;

        if (tilted > 0.35f && cooldown <= 0f && spills < Plugin.PotMaxSpills.Value)
        {
            spills++;
            cooldown = Plugin.PotCooldown.Value;
            Spill(transform.TransformPoint(Mouth));
        }
    }

    // Dark sludge while the pot is tipped, on the floor under it.
    private void Leak(bool on)
    {
        if (!on)
        {
            // Stops new drops but lets the ones in flight finish; the leak object is kept and
            // reused.
            if (leak && leak.isEmitting) leak.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            return;
        }

        // Built the first time the pot is tipped.
        if (!leak) leak = MakeLeak();
        if (!leak) return;
        if (!leak.isEmitting) leak.Play();

        // A blob that lingers, as long as you keep the pot over it.
        if (Time.time < puddleAt) return;
        // The next blob is placed 0.5 to 0.9 seconds from now.
        puddleAt = Time.time + Random.Range(0.5f, 0.9f);
        // Casts 3 m straight down from just above the mouth on the Default layer, ignoring
        // triggers; no hit means no decal.
        if (Physics.Raycast(transform.TransformPoint(Mouth) + transform.up * 0.05f, Vector3.down,
                out var ground, 3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            SplatDecal.Place(ground.point, ground.normal, Random.Range(0.18f, 0.32f),
                new Color(0.1f, 0.09f, 0.1f));
    }

    private ParticleSystem MakeLeak()
    {
        var go = new GameObject("SCP-019 Leak");
        go.transform.SetParent(transform, false);
        go.transform.position = transform.TransformPoint(Mouth);   // over the rim
        // A cone shape emits along its local forward axis, so this aims the spray out of the top.
        // Being parented, it then turns with the pot.
        go.transform.rotation = Quaternion.LookRotation(transform.up);
        var ps = go.AddComponent<ParticleSystem>();
        // Keeps the new system silent until Leak calls Play.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop = true;
        main.duration = 1f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.7f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.07f);
        main.startColor = new Color(0.03f, 0.025f, 0.03f, 0.95f);
        main.gravityModifier = 1f;
        // World space leaves falling drops behind when the pot moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Local;
        main.maxParticles = 200;

        var em = ps.emission;
        em.rateOverTime = 30f;

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 12f;
        shape.radius = 0.04f;

        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        sol.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.Linear(0f, 1f, 1f, 0.6f));

        var coll = ps.collision;
        coll.enabled = true;
        coll.type = ParticleSystemCollisionType.World;
        // A drop dies on its first hit with the world.
        coll.lifetimeLoss = 1f;
        coll.bounce = 0f;
        coll.collidesWith = LayerMask.GetMask("Default");

        var pr = go.GetComponent<ParticleSystemRenderer>();
        // Static, so all pots share one material. If the shader is not found, the renderer keeps
        // its default material.
        if (!leakMat)
        {
            var shader = Shader.Find("Sprites/Default");
            if (shader)
            {
                var tex = FogCloud.Radial(64, 0f, 1f, Color.white, true);
                tex.filterMode = FilterMode.Bilinear;
                leakMat = new Material(shader) { name = "SCP-019 Muck", mainTexture = tex };
            }
        }
        if (leakMat) pr.sharedMaterial = leakMat;
        pr.renderMode = ParticleSystemRenderMode.Billboard;
        return ps;
    }

    // Breaking the pot lets one last thing out.
    private void OnBroken()
    {
        if (!IsHost || !SemiFunc.RunIsLevel() || grace > 0f) return;
        // Puts the counter past any spill cap up to 99, so Update cannot spill again afterward.
        spills = 99;
        Spill(transform.TransformPoint(Mouth));
    }

    // Sound, shake and message play on every client; the spawn runs here.
    private void Spill(Vector3 mouth)
    {
        // In single player the effects are called directly on this client.
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(SpillRPC), RpcTarget.All, mouth);
        else SpillRPC(mouth);
        // Captures only the mouth position, so the spawn still happens when OnBroken spills as the
        // pot is being destroyed.
        Runner.Get().StartCoroutine(SpawnLater(mouth));
    }

    [PunRPC]
    public void SpillRPC(Vector3 at, PhotonMessageInfo info = default)
    {
        if (!info.MasterOnlyRPC()) return;
        SlAssets.Play(sting, at, null, 0.9f, 20f);
        GameDirector.instance.CameraShake.ShakeDistance(4f, 2f, 10f, at, 0.6f);
        // The local avatar can be missing, and then no warning is shown.
        var local = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
        // Warn players close by.
        if (local && Vector3.Distance(local.transform.position, at) < 10f && ItemInfoUI.instance)
            ItemInfoUI.instance.ItemInfoText(null, "Something is crawling out of SCP-019...");
    }

    private static IEnumerator SpawnLater(Vector3 mouth)
    {
        yield return new WaitForSeconds(1.2f);
        // If no enemy is picked, nothing spawns.
        var enemy = Scp079.PickEnemy(Plugin.PotMaxTier.Value);
        if (!enemy) yield break;

        // Find a spot on the navmesh near the mouth.
        Vector3 spot = mouth;
        // Up to 8 random points within 1.5 m are tried, with a 3 m search. If all fail, the enemy
        // spawns at the mouth itself.
        for (int tries = 0; tries < 8; tries++)
        {
            if (NavMesh.SamplePosition(mouth + Random.insideUnitSphere * 1.5f, out var hit, 3f, NavMesh.AllAreas))
            { spot = hit.position; break; }
        }

        // A failed spawn is logged and leaves this null, which ends the coroutine.
        List<EnemyParent> spawned = null;
        try
        {
            spawned = Enemies.SpawnEnemy(enemy, spot, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            Plugin.Log.LogDebug($"SCP-019 spilled out {enemy.name}.");
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"SCP-019 couldn't spawn a monster: {e.Message}"); }

        // Send them to investigate the pot a few times.
        if (spawned == null) yield break;
        for (int i = 0; i < 3; i++)
        {
            // The investigate orders go out 0.5, 2.0 and 3.5 seconds after the spawn. Each call
            // has its own try, so one failing enemy does not stop the others.
            yield return new WaitForSeconds(i == 0 ? 0.5f : 1.5f);
            foreach (var e in spawned)
                if (e && e.Enemy && e.Enemy.HasStateInvestigate)
                    try { e.Enemy.StateInvestigate.Set(mouth); } catch { }
        }
    }
}
