/*
 * Defines two pieces of loot and the drink logic behind one of them. SCP-999 is built as small
 * loot with its own squish impact sounds. On the host it heals hurt players who hold it or who are
 * in range and in sight. It also has a random target post a giggle in chat, which draws enemies,
 * and hops toward hurt players when no one holds it. Every client deforms its mesh with two
 * springs. SCP-294 takes drink orders from chat on the host, through a Harmony postfix and the
 * Drinks word lists, then fills an empty cup left at its spout and shows a pour on all clients;
 * DrinkFx applies the drinker's timed effects locally. BuildAndRegister must run before instances
 * exist, because it loads the static clips they play.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace SCPItems;


// ── SCP-999 ──────────────────────────────────────────────────

internal class Scp999 : HeldLoot
{
    /// <summary>
    /// Part names handed to Build.Loot when the prefab is built.
    /// </summary>
    internal static readonly string[] Parts = ["scp999"];

    /// <summary>
    /// Chat lines for the giggle; the host sends only an index, and GiggleRPC clamps it before use.
    /// </summary>
    private static readonly string[] Giggles = ["hehe", "haha", "hehehe", "ha ha ha", "hee hee"];

    /// <summary>
    /// Static clip, loaded once in BuildAndRegister and shared by every instance's HopRPC.
    /// </summary>
    private static AudioClip squish;

    /// <summary>
    /// Seconds until the next giggle; it is re-rolled after each giggle and raised to at least 3
    /// while there is no one to giggle at.
    /// </summary>
    private float giggleIn = 8f;
    /// <summary>
    /// Seconds until the next hop; Update resets it to 3 on every frame the jelly is held, so a hop
    /// comes at least 3 seconds after release.
    /// </summary>
    private float hopIn = 3f;
    /// <summary>
    /// Players healed as near and in sight on the last heal pass; rebuilt once a second and pruned
    /// every frame.
    /// </summary>
    private readonly List<PlayerAvatar> nearHurt = new();

    /// <summary>
    /// Loads the squish clip first, then builds the prefab, adjusts its materials and impact audio,
    /// adds the component and registers it using the JellyInLevels setting.
    /// </summary>
    internal static void BuildAndRegister()
    {
        squish = SlAssets.LoadSound("scp330_grab");

        var go = Build.Loot(
            "Valuable SCP-999",
            Build.SmallLoot,
            Parts,
            ValuableVolume.Type.Small,
            Plugin.JellyValueMin.Value, Plugin.JellyValueMax.Value,
            boxGrow: 1f, scale: 1f);
        Build.Feel(go, "Light++", "Strong+", null);

        foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            // sharedMaterial is edited in place, so every renderer sharing that material picks up
            // the 0.72 smoothness.
            var m = mr.sharedMaterial;
            if (!m) continue;
            foreach (var p in new[] { "_Smoothness", "_Glossiness" })
                if (m.HasProperty(p)) m.SetFloat(p, 0.72f);
        }

        Squishy(go);

        go.AddComponent<Scp999>();

        Build.RegisterLoot(go, Plugin.JellyInLevels.Value);
    }

    /// <summary>
    /// Replaces the physics audio preset with one whose light, medium and heavy impacts all draw
    /// from five squish clips at falling pitch and rising volume; break and destroy sounds come
    /// from the old preset when there is one, or else reuse the impact sounds.
    /// </summary>
    private static void Squishy(GameObject go)
    {
        var phys = go.GetComponent<ValuableObject>();
        if (!phys) return;

        // Make captures this array before it is filled, and all three Sound entries share it, so
        // the clips loaded below still reach them.
        var clips = new AudioClip[5];
        const AudioManager.AudioType type = AudioManager.AudioType.MaterialImpact;
        Sound Make(float volume, float pitch) => new()
        {
            Sounds = clips,
            Volume = volume, VolumeRandom = 0.1f,
            Pitch = pitch, PitchRandom = 0.12f,
            Type = type
        };

        for (int i = 0; i < clips.Length; i++)
            clips[i] = SlAssets.LoadSound("scp999_squish" + (i + 1));

        // A preset made at run time; DontDestroyOnLoad and HideAndDontSave keep it alive across
        // scene loads and out of the hierarchy.
        var preset = ScriptableObject.CreateInstance<PhysAudio>();
        preset.name = "SCP-999 Squish";
        preset.impactLight = Make(0.25f, 1.25f);
        preset.impactMedium = Make(0.4f, 1.05f);
        preset.impactHeavy = Make(0.55f, 0.9f);

        var orig = phys.audioPreset;
        preset.breakLight = orig ? orig.breakLight : preset.impactLight;
        preset.breakMedium = orig ? orig.breakMedium : preset.impactMedium;
        preset.breakHeavy = orig ? orig.breakHeavy : preset.impactHeavy;
        preset.destroy = orig ? orig.destroy : preset.impactHeavy;

        Object.DontDestroyOnLoad(preset);
        preset.hideFlags = HideFlags.HideAndDontSave;
        phys.audioPreset = preset;
        phys.audioPresetPitch = 1f;
    }

    // ── Jelly ───────────────────────────────────────────────────

    private Transform model;
    /// <summary>
    /// Countdown to the next heal pass, reset to 1 second.
    /// </summary>
    private float tick;
    /// <summary>
    /// Set to 1 by HopRPC and GiggleRPC; Jiggle turns any value above 0.5 into one random kick,
    /// then lets it decay.
    /// </summary>
    private float wobble;

    private MeshFilter jellyFilter;
    /// <summary>
    /// Per-instance copy of the model's mesh, so deforming it leaves the shared asset alone.
    /// </summary>
    private Mesh jellyMesh;
    /// <summary>
    /// Rest positions; verts is reused as the output buffer on every frame.
    /// </summary>
    private Vector3[] baseVerts;
    private Vector3[] verts;

    /// <summary>
    /// Position and velocity from the last frame, used to get acceleration by finite differences.
    /// </summary>
    private Vector3 lastPos;
    private Vector3 lastVel;
    private Vector3 d1, v1;  // body displacement, toward the motion
    private Vector3 d2, v2;  // edge ripple, leads
    /// <summary>
    /// Half the diagonal of the mesh bounds, at least 0.05; it scales the clamps and the falloff in
    /// Jiggle.
    /// </summary>
    private float size;
    /// <summary>
    /// Bottom of the mesh bounds, the point the jelly deforms from while it is not held.
    /// </summary>
    private float minY;
    /// <summary>
    /// Set on the first Jiggle even if setup fails, so a model without a usable mesh is not
    /// searched again on every frame.
    /// </summary>
    private bool jellyReady;

    protected override void Awake()
    {
        base.Awake();
        // The model is found by child name; if it is missing, SetupJelly returns early and the
        // jelly never deforms.
        model = transform.Find("SL Model");
    }

    protected override void Update()
    {
        // Jiggle runs on every client; healing, giggles and hops below run only on the host, and
        // only inside a level.
        base.Update();
        Jiggle();
        if (!IsHost || !SemiFunc.RunIsLevel() || !physGrabObject) return;

        // One entry per distinct avatar, even when the grab list holds several grabbers for the
        // same player.
        var holders = new List<PlayerAvatar>();
        foreach (var grabber in physGrabObject.playerGrabbing)
            if (grabber && grabber.playerAvatar && !holders.Contains(grabber.playerAvatar))
                holders.Add(grabber.playerAvatar);

        // Once a second, each hurt player is healed by JellyHealHeld if holding it, or by
        // JellyHealNear if within JellyRange and visible; players at full health are skipped.
        if ((tick -= Time.deltaTime) <= 0f)
        {
            tick = 1f;

            nearHurt.Clear();
            foreach (var player in SemiFunc.PlayerGetList())
            {
                if (!player || player.isDisabled || player.deadSet || !player.playerHealth) continue;
                if (player.playerHealth.health >= player.playerHealth.maxHealth) continue;

                if (holders.Contains(player))
                    player.playerHealth.HealOther(Plugin.JellyHealHeld.Value, false);
                else if (Vector3.Distance(player.transform.position, transform.position) < Plugin.JellyRange.Value
                         && Sees(player))
                {
                    player.playerHealth.HealOther(Plugin.JellyHealNear.Value, false);
                    nearHurt.Add(player);
                }
            }
        }

        // The giggle picks a target from holders and the near-hurt list.
        var giggleTargets = new List<PlayerAvatar>(holders);
        // Pruned every frame, since a listed player can die or be disabled between heal passes.
        nearHurt.RemoveAll(p => !p || p.isDisabled || p.deadSet);
        foreach (var p in nearHurt)
            if (!giggleTargets.Contains(p)) giggleTargets.Add(p);

        if (holders.Count > 0) hopIn = 3f;

        if (giggleTargets.Count > 0)
        {
            if ((giggleIn -= Time.deltaTime) <= 0f)
            {
                // For example, with JellyGiggleSeconds at 10 the next giggle comes after 6 to 14
                // seconds.
                giggleIn = Random.Range(Plugin.JellyGiggleSeconds.Value * 0.6f,
                    Plugin.JellyGiggleSeconds.Value * 1.4f);
                // The RPC goes to all clients, but GiggleRPC posts the chat line only on the
                // target's own client.
                var target = giggleTargets[Random.Range(0, giggleTargets.Count)];
                int line = Random.Range(0, Giggles.Length);
                if (SemiFunc.IsMultiplayer())
                    photonView.RPC(nameof(GiggleRPC), RpcTarget.All, target.photonView.ViewID, line);
                else
                    GiggleRPC(target.photonView.ViewID, line);
                // The giggle draws enemies to investigate the jelly's position, with
                // JellyGiggleHeard as the range.
                SemiFunc.EnemyInvestigate(transform.position, Plugin.JellyGiggleHeard.Value);
            }
        }
        else
            giggleIn = Mathf.Max(giggleIn, 3f);

        if (holders.Count > 0) return;

        if ((hopIn -= Time.deltaTime) <= 0f)
        {
            hopIn = Random.Range(2f, 3.5f);
            Hop();
        }
    }

    /// <summary>
    /// Casts from 0.1 above the jelly to 0.9 above the player's feet; hits on the jelly's own
    /// children or on any player part are ignored, and any other obstruction on the vision mask
    /// blocks sight.
    /// </summary>
    private bool Sees(PlayerAvatar p)
    {
        var from = transform.position + Vector3.up * 0.1f;
        var to = p.transform.position + Vector3.up * 0.9f;
        foreach (var hit in Physics.RaycastAll(from, to - from, Vector3.Distance(from, to),
                     SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
        {
            var c = hit.collider;
            if (c.transform.IsChildOf(transform)) continue;
            if (c.CompareTag("Player")) continue;
            if (c.GetComponentInParent<PlayerController>() || c.GetComponentInParent<PlayerAvatar>()
                || c.GetComponentInParent<PlayerTumble>()) continue;
            return false;
        }
        return true;
    }

    /// <summary>Takes the jelly's first step towards the nearest unhealthy player in range.</summary>
    private void Hop()
    {
        // Hops only from rest: a non-kinematic body whose squared speed is at most 0.05, outside a
        // cart, the truck and an extraction point.
        var rb = physGrabObject.rb;
        if (!rb || rb.isKinematic || rb.linearVelocity.sqrMagnitude > 0.05f) return;
        if (physGrabObject.impactDetector && physGrabObject.impactDetector.inCart) return;
        var volume = physGrabObject.roomVolumeCheck;
        if (volume && (volume.inTruck || volume.inExtractionPoint)) return;

        PlayerAvatar target = null;
        // Starting best at JellyHopRange means only players closer than that count; players within
        // 1.2 are ignored, so it does not hop onto someone beside it.
        float best = Plugin.JellyHopRange.Value;
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (!player || player.isDisabled || player.deadSet || !player.playerHealth) continue;
            if (player.playerHealth.health >= player.playerHealth.maxHealth) continue;

            float d = Vector3.Distance(player.transform.position, transform.position);
            if (d >= best || d <= 1.2f || !Sees(player)) continue;
            best = d;
            target = player;
        }
        if (!target) return;

        var dir = target.transform.position - transform.position;
        // Flattening the direction makes the push 1.4 sideways plus 2.6 up; for a target due east
        // the body gains (1.4, 2.6, 0) of velocity whatever its mass, since VelocityChange ignores
        // mass.
        dir.y = 0f;

        physGrabObject.OverrideIndestructible(2f);
        rb.AddForce(dir.normalized * 1.4f + Vector3.up * 2.6f, ForceMode.VelocityChange);
        if (SemiFunc.IsMultiplayer())
            photonView.RPC(nameof(HopRPC), RpcTarget.All);
        else
            HopRPC();
    }

    [PunRPC]
    public void HopRPC(PhotonMessageInfo info = default)
    {
        // The host also calls this directly in singleplayer, with default message info.
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        wobble = 1f;
        SlAssets.Play(squish, transform.position, transform, 0.6f, 10f);
    }

    [PunRPC]
    public void GiggleRPC(int holder, int line, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        wobble = 1f;
        // Posting only where the avatar is local makes the line appear once, sent by the targeted
        // player.
        var player = SemiFunc.PlayerAvatarGetFromPhotonID(holder);
        if (player && player.isLocal)
            player.ChatMessageSend(Giggles[Mathf.Clamp(line, 0, Giggles.Length - 1)]);
    }

    /// <summary>
    /// Swaps in a dynamic copy of the mesh and stores its rest vertices and bounds; the filter then
    /// renders the copy.
    /// </summary>
    private void SetupJelly()
    {
        jellyReady = true;
        if (!model) return;

        jellyFilter = model.GetComponentInChildren<MeshFilter>();
        if (!jellyFilter || !jellyFilter.sharedMesh) return;

        jellyMesh = Object.Instantiate(jellyFilter.sharedMesh);
        jellyMesh.MarkDynamic();
        jellyFilter.sharedMesh = jellyMesh;

        baseVerts = jellyMesh.vertices;
        verts = (Vector3[])baseVerts.Clone();

        var b = jellyMesh.bounds;
        // For example, bounds of size (0.4, 0.3, 0.4) have a diagonal of about 0.64, giving a size
        // of 0.32.
        size = Mathf.Max(0.05f, b.size.magnitude * 0.5f);
        minY = b.min.y;
        b.Expand(size);  // frustum culling must not eat the deformation
        jellyMesh.bounds = b;

        // Seeding lastPos keeps the first frame's velocity at zero instead of a jump from the
        // origin.
        lastPos = transform.position;
    }

    /// <summary>
    /// Drives two damped springs, the body d1 and the edges d2, toward a target opposite the
    /// acceleration, then moves each vertex by an amount that grows with its distance from a press
    /// point.
    /// </summary>
    private void Jiggle()
    {
        if (!jellyReady) SetupJelly();
        if (!jellyMesh) return;

        // Clamping the step to 0.001–0.05 avoids dividing by zero and keeps the explicit
        // integration stable after a long frame.
        float dt = Mathf.Clamp(Time.deltaTime, 0.001f, 0.05f);
        var t = jellyFilter.transform;

        var vel = (transform.position - lastPos) / dt;
        // Clamped, or one teleport generates a force that detonates the mesh.
        var accel = Vector3.ClampMagnitude((vel - lastVel) / dt, 60f);
        lastPos = transform.position;
        lastVel = vel;

        // Converted into the mesh's local space, so displacements are in vertex coordinates.
        var localAccel = t.InverseTransformVector(accel);
        var localDown = t.InverseTransformVector(Physics.gravity);

        bool held = physGrabObject && physGrabObject.playerGrabbing.Count > 0;
        float k = held ? 55f : 140f;  // spring stiffness
        float c = held ? 3.5f : 6f;   // damping
        // While held, the target adds a sag along local gravity; with gravity of 9.81 down that is
        // 3.43, which at stiffness 55 settles near 0.062 down.
        var target = -localAccel * 0.16f + (held ? localDown * 0.35f : Vector3.zero);

        // A wobble of 1 adds a kick of 0.4 in a random direction, then drops to 0.45, below the
        // 0.5 trigger, so each RPC gives one kick that fades out within 0.45 seconds.
        if (wobble > 0.5f)
        {
            v1 += Random.onUnitSphere * 0.4f * wobble;
            wobble = 0.45f;
        }
        wobble = Mathf.MoveTowards(wobble, 0f, dt);

        // Velocity is updated first and position then uses the new velocity, the semi-implicit
        // Euler order.
        v1 += (target - k * d1 - c * v1) * dt;
        d1 += v1 * dt;

        // The edges trail the body (follow-through), and over-shoot it.
        v2 += (target - k * 2.4f * d2 - c * 1.3f * v2) * dt;
        d2 += v2 * dt;

        // With size 0.32 the body may move up to 0.144 and the edges up to 0.096.
        d1 = Vector3.ClampMagnitude(d1, size * 0.45f);
        d2 = Vector3.ClampMagnitude(d2, size * 0.3f);

        // Vertices near this point barely move; it is the bottom centre of the mesh, or the first
        // valid grab point in local space while held.
        var press = new Vector3(0f, minY, 0f);
        if (held)
        {
            foreach (var grabber in physGrabObject.playerGrabbing)
                if (grabber && grabber.physGrabPoint)
                {
                    press = t.InverseTransformPoint(grabber.physGrabPoint.position);
                    break;
                }
        }

        // wA runs from 0 at the press point to 1 at 1.6 × size; for size 0.32 that is 0.512 away.
        float inv = 1f / (size * 1.6f);
        float amount = Mathf.Clamp(d1.magnitude / size, 0f, 0.5f);
        // With almost no displacement, up is used instead of normalising a near-zero vector.
        var push = amount > 0.001f ? d1.normalized : Vector3.up;

        for (int i = 0; i < baseVerts.Length; i++)
        {
            var p = baseVerts[i];
            float wA = Mathf.Clamp01((p - press).magnitude * inv);
            float wB = wA * wA;
            // Far vertices follow d1 fully, and the edge lag d2 − d1 is weighted by wA² × 0.6, so
            // ripples show mostly at the far edges.
            var dpos = d1 * wA + (d2 - d1) * (wB * 0.6f);

            var rel = p - press;
            // The part of the offset perpendicular to the push is pulled in by amount × 0.25 × wA;
            // at amount 0.5 a far vertex moves 12.5% inward, thinning the body across the motion.
            var planar = rel - push * Vector3.Dot(rel, push);
            dpos -= planar * (amount * 0.25f * wA);

            verts[i] = p + dpos;
        }

        jellyMesh.vertices = verts;
        // Normals follow the new shape so lighting matches the deformation.
        jellyMesh.RecalculateNormals();
    }

    private void OnDestroy()
    {
        // A mesh made at run time is not freed along with its GameObject, so the copy is destroyed
        // here.
        if (jellyMesh) Destroy(jellyMesh);
    }
}

// ── SCP-294 ──────────────────────────────────────────────────

internal class Scp294 : HeldLoot
{
    internal static readonly string[] Parts = ["scp294"];

    /// <summary>
    /// Enabled machines, kept up to date by OnEnable and OnDisable; Heard searches it for the
    /// nearest one.
    /// </summary>
    private static readonly List<Scp294> live = new();

    private static AudioClip pour, beep;

    /// <summary>
    /// Scale applied to every local position and size below, and also used as the stream's duration
    /// of 1.4 seconds.
    /// </summary>
    private const float U = 1.4f;

    /// <summary>
    /// Local positions: the tray top, the centre and half extents of the box checked for a cup, and
    /// the nozzle where the stream starts.
    /// </summary>
    private static readonly Vector3 Tray = new Vector3(0.12f, 0.4725f, 0.2f) * U;
    private static readonly Vector3 Spout = new Vector3(0.12f, 0.6f, 0.14f) * U;
    private static readonly Vector3 SpoutHalf = new Vector3(0.15f, 0.13f, 0.12f) * U;
    private static readonly Vector3 Nozzle = new Vector3(0.12f, 0.692f, 0.12f) * U;

    internal static PrefabRef Prefab;

    /// <summary>
    /// -1 means no order is pending.
    /// </summary>
    private int order = -1;
    private float orderAt;
    /// <summary>
    /// Seconds a cup has stayed at the spout, counted in 0.25-second scans.
    /// </summary>
    private float cupFor;
    private float scan;
    /// <summary>
    /// Cooldown after a pour, during which no scanning happens.
    /// </summary>
    private float busy;

    private LineRenderer stream;
    private float streamLeft;
    private const float StreamTime = U;

    /// <summary>
    /// Fits the body box to the lower part, then adds walls above, behind, to both sides and at the
    /// tray, leaving an opening centred at x 0.12 where the spout and nozzle sit.
    /// </summary>
    internal static void BuildAndRegister()
    {
        pour     = SlAssets.LoadSound("scp244_emit");
        beep     = SlAssets.LoadSound("scp1576_on");

        var go = Build.Loot(
            "Valuable SCP-294",
            Build.BigLoot,
            Parts,
            ValuableVolume.Type.Big,
            Plugin.CoffeeValueMin.Value, Plugin.CoffeeValueMax.Value,
            boxGrow: 1.1f, scale: 1f);
        Build.Feel(go, "Heavy++", "Strong+", "Metal Hollow Big");
        var box = Build.LastBox;
        CandyValuables.FitBox(box,
            new Bounds(new Vector3(0f, 0.235f, -0.07f) * U,
                       new Vector3(0.8f, 0.47f, 0.6f) * U), 1f);

        Scp914.Wall(box, new Vector3(0f, 1.185f, -0.07f) * U, new Vector3(0.8f, 0.83f, 0.6f) * U);
        Scp914.Wall(box, new Vector3(0f, 0.62f, -0.17f) * U, new Vector3(0.8f, 0.3f, 0.4f) * U);
        Scp914.Wall(box, new Vector3(-0.22f, 0.62f, 0.13f) * U, new Vector3(0.36f, 0.3f, 0.2f) * U);
        Scp914.Wall(box, new Vector3(0.34f, 0.62f, 0.13f) * U, new Vector3(0.12f, 0.3f, 0.2f) * U);
        Scp914.Wall(box, Tray, new Vector3(0.34f, 0.025f, 0.34f) * U);
        go.AddComponent<Scp294>();
        Prefab = Build.RegisterLoot(go, false);
    }

    private void OnEnable()  => live.Add(this);
    private void OnDisable() => live.Remove(this);

    /// <summary>
    /// Plays the pour sound, creates the stream line on first use, colours it by drink and shows it
    /// for StreamTime.
    /// </summary>
    [PunRPC]
    public void PourRPC(int drink, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        SlAssets.Play(pour, transform.TransformPoint(Nozzle), transform, 0.7f, 12f);
        if (!stream)
        {
            var go = new GameObject("SCP-294 stream");
            go.transform.SetParent(transform, false);
            stream = go.AddComponent<LineRenderer>();
            stream.useWorldSpace = false;
            stream.positionCount = 2;
            stream.startWidth = 0.012f;
            stream.endWidth = 0.008f;
            stream.numCapVertices = 3;
            stream.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            stream.material = new Material(Shader.Find("Sprites/Default"));
        }
        var colour = Drinks.Colours[Mathf.Clamp(drink, 0, Drinks.Colours.Length - 1)];
        stream.startColor = stream.endColor = new Color(colour.r, colour.g, colour.b, 0.9f);
        stream.SetPosition(0, Nozzle);
        // The line runs from the nozzle at about 0.97 local height down to 0.7, just above the
        // tray top at about 0.66.
        stream.SetPosition(1, new Vector3(Nozzle.x, 0.7f, Nozzle.z));
        stream.enabled = true;
        streamLeft = StreamTime;
    }

    private void LateUpdate()
    {
        // Unity's check on stream is false once it is destroyed.
        if (!stream || !stream.enabled) return;
        // Hides the stream once its time runs out.
        if ((streamLeft -= Time.deltaTime) <= 0f) stream.enabled = false;
    }

    private void OnDestroy()
    {
        // The stream's material is created in PourRPC, so it is destroyed along with the machine.
        if (stream && stream.sharedMaterial) Destroy(stream.sharedMaterial);
    }

    // ── Orders: in chat, server side ─────────────────────────────

    [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSpeak")]
    internal static class ChatPatch
    {
        /// <summary>
        /// Runs after ChatMessageSpeak; any exception is logged as a warning and not rethrown.
        /// </summary>
        [HarmonyPostfix]
        private static void After(PlayerAvatar __instance, string _message)
        {
            try { Heard(__instance, _message); }
            catch (Exception e) { Plugin.Log.LogWarning("SCP-294 order: " + e.Message); }
        }
    }



    /// <summary>
    /// On the master or in singleplayer, gives the nearest machine within CoffeeOrderRange the
    /// drink named in the message, then announces it and beeps on all clients.
    /// </summary>
    internal static void Heard(PlayerAvatar who, string message)
    {
        if (!who || who.isDisabled || string.IsNullOrEmpty(message)
            || !SemiFunc.IsMasterClientOrSingleplayer()) return;

        Scp294 near = null;
        float best = Plugin.CoffeeOrderRange.Value;
        foreach (var m in live)
        {
            if (!m) continue;
            float d = Vector3.Distance(m.transform.position, who.transform.position);
            // Strictly closer only, so on a tie the machine found first keeps the order.
            if (d >= best) continue;
            best = d;
            near = m;
        }
        if (!near) return;

        int drink = Drinks.Parse(message);
        // Unknown drinks get a reply only when the message contains "cup of"; other chat is
        // ignored without a reply.
        if (drink < 0)
        {
            if (message.ToLowerInvariant().Contains("cup of"))
                near.Say("SCP-294: OUT OF RANGE");
            return;
        }

        // A newer order replaces any pending one.
        near.order = drink;
        near.orderAt = Time.time;
        near.Say("SCP-294: " + Drinks.Names[drink].ToUpperInvariant() + ". Place a cup.");
        if (SemiFunc.IsMultiplayer()) near.photonView.RPC(nameof(BeepRPC), RpcTarget.All);
        else near.BeepRPC();
    }

    protected override void Update()
    {
        base.Update();
        if (!IsHost || !SemiFunc.RunIsLevel()) return;

        if (busy > 0f) { busy -= Time.deltaTime; return; }
        if ((scan -= Time.deltaTime) > 0f) return;
        scan = 0.25f;

        Cup294 cup = null;
        // Checks all layers in a box at the spout, ignoring triggers, and takes the first collider
        // whose parent holds an empty Cup294.
        foreach (var c in Physics.OverlapBox(
                     transform.TransformPoint(Spout), SpoutHalf, transform.rotation,
                     -1, QueryTriggerInteraction.Ignore))
        {
            var v = c.GetComponentInParent<Cup294>();
            if (!v || !v.Empty) continue;
            cup = v;
            break;
        }

        // The cup must be there for six scans in a row, 1.5 seconds; one scan without it resets
        // the count.
        cupFor = cup ? cupFor + 0.25f : 0f;
        if (!cup || cupFor < 1.5f) return;

        cupFor = 0f;
        busy = 3f;
        // An order older than 60 seconds is dropped for a weighted random drink; an order placed
        // at 10 s with the cup filled at 75 s gives a random drink.
        int drink = order >= 0 && Time.time - orderAt < 60f ? order : Drinks.Random();
        order = -1;
        // The cup is filled on the host before the pour visuals are sent.
        cup.HostFill(drink);

        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(PourRPC), RpcTarget.All, drink);
        else PourRPC(drink);
    }

    [PunRPC]
    public void BeepRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        SlAssets.Play(beep, transform.position, transform, 0.5f, 10f);
    }
}

// ── The drinks ───────────────────────────────────────────────

internal static class Drinks
{
    /// <summary>
    /// Indices into the parallel arrays Names, Colours, Weights and Words, which hold nine entries
    /// each.
    /// </summary>
    internal const int Coffee = 0, Cocoa = 1, Tea = 2, Cola = 3, Water = 4,
        Helium = 5, Nitrogen = 6, AntiGravity = 7, Acid = 8;

    internal static readonly string[] Names =
    {
        "Coffee", "Hot chocolate", "Tea", "Cola", "Water",
        "Liquid helium", "Liquid nitrogen", "Anti-gravity", "Acid"
    };

    internal static readonly Color[] Colours =
    {
        new(0.30f, 0.17f, 0.08f), new(0.42f, 0.24f, 0.14f), new(0.65f, 0.40f, 0.12f),
        new(0.20f, 0.08f, 0.04f), new(0.75f, 0.88f, 0.95f), new(0.85f, 0.70f, 0.95f),
        new(0.85f, 0.95f, 1.00f), new(0.30f, 0.95f, 0.85f), new(0.55f, 0.95f, 0.15f)
    };

    /// <summary>
    /// Weights sum to 14.4, so Coffee is picked about 20.8% of the time and Acid about 2.8%.
    /// </summary>
    private static readonly float[] Weights = { 3, 2, 2, 2, 1.5f, 1.5f, 1, 1, 0.4f };

    /// <summary>
    /// Row d lists the words that name drink d.
    /// </summary>
    private static readonly string[][] Words =
    {
        new[] { "coffee", "latte", "espresso", "cappuccino", "mocha", "americano" },
        new[] { "hot chocolate", "cocoa", "chocolate" },
        new[] { "tea", "chai" },
        new[] { "cola", "coke", "soda", "pepsi" },
        new[] { "water" },
        new[] { "helium" },
        new[] { "nitrogen", "ice" },
        new[] { "anti-grav", "antigrav", "antigravity", "anti grav", "gravity", "space" },
        new[] { "acid" }
    };

    /// <summary>
    /// Longest matching word, not the first one; word boundaries keep
    /// a word from matching inside a longer one.
    /// </summary>
    internal static int Parse(string message)
    {
        // Padding with spaces means a match always has a character before it and after it, so
        // boundary checks stay in range.
        var padded = " " + message.ToLowerInvariant() + " ";
        int drink = -1, bestLen = 0;
        for (int d = 0; d < Words.Length; d++)
            foreach (var w in Words[d])
            {
                // Every occurrence is checked, not just the first one.
                for (int i = padded.IndexOf(w, StringComparison.Ordinal); i >= 0; i = padded.IndexOf(w, i + 1, StringComparison.Ordinal))
                {
                bool before = !char.IsLetter(padded[i - 1]);
                // "ice" skips the right boundary check but not when followed by 'd': "ice cold"
                // gives Nitrogen, while "iced tea" gives Tea.
                bool after = i + w.Length >= padded.Length
                    || !char.IsLetter(padded[i + w.Length]) || w == "ice";
                if (w == "ice" && i + 3 < padded.Length && padded[i + 3] == 'd') continue;
                // Ties keep the earlier drink; "hot chocolate" (13 letters) beats "chocolate" (9),
                // and "coffee with ice" gives Coffee.
                if (before && after && w.Length > bestLen) { drink = d; bestLen = w.Length; }
                }
            }
        return drink;
    }

    /// <summary>
    /// Weighted pick; returning 0 covers r left just above zero by float rounding.
    /// </summary>
    internal static int Random()
    {
        float total = 0f;
        foreach (var w in Weights) total += w;
        float r = UnityEngine.Random.value * total;
        for (int i = 0; i < Weights.Length; i++)
            if ((r -= Weights[i]) <= 0f) return i;
        return 0;
    }

    /// <summary>
    /// Host-side part of a drink: Coffee, Cocoa and Tea heal, Nitrogen and Acid hurt by configured
    /// amounts, and other drinks do nothing here.
    /// </summary>
    internal static void HostEffect(PlayerAvatar p, int drink)
    {
        if (!p || !p.playerHealth) return;
        switch (drink)
        {
            case Coffee: p.playerHealth.HealOther(10, true); break;
            case Cocoa:  p.playerHealth.HealOther(25, true); break;
            case Tea:    p.playerHealth.HealOther(15, true); break;
            case Nitrogen: p.playerHealth.HurtOther(Plugin.CoffeeNitrogenDamage.Value, p.transform.position, false); break;
            case Acid: p.playerHealth.HurtOther(Plugin.CoffeeAcidDamage.Value, p.transform.position, false); break;
        }
    }

    /// <summary>
    /// Local part: makes sure DrinkFx exists, then sets its timers or applies an effect directly.
    /// </summary>
    internal static void LocalEffect(int drink)
    {
        var me = PlayerController.instance;
        if (!me) return;

        DrinkFx.Get();

        switch (drink)
        {
            case Coffee:
                // Duration takes the maximum, but the multiplier is overwritten, so Cola after
                // Coffee runs at least 20 seconds at 1.35.
                DrinkFx.fast = Mathf.Max(DrinkFx.fast, 30f);
                DrinkFx.fastMult = 1.2f;
                break;
            case Cola:
                DrinkFx.fast = Mathf.Max(DrinkFx.fast, 20f);
                DrinkFx.fastMult = 1.35f;
                break;
            case AntiGravity:
                me.AntiGravity(12f);
                break;
            case Helium:
                // Helium and Nitrogen overwrite their timers rather than extend them.
                DrinkFx.pitch = 45f;
                break;
            case Nitrogen:
                DrinkFx.slow = 15f;
                if (GameDirector.instance)
                    GameDirector.instance.CameraShake.Shake(3f, 0.5f);
                break;
            case Acid:
                if (GameDirector.instance)
                    GameDirector.instance.CameraImpact.Shake(6f, 0.3f);
                break;
        }
    }
}

/// <summary>
/// Per-player drink effects, run locally - only the drinker feels them.
/// </summary>
internal class DrinkFx : MonoBehaviour
{
    /// <summary>
    /// Single persistent instance, created on first Get.
    /// </summary>
    private static DrinkFx instance;
    internal static float fastMult = 1.2f;
    /// <summary>
    /// Remaining seconds for each effect, shared by static fields and counted down in Update.
    /// </summary>
    internal static float fast, slow, pitch;

    internal static DrinkFx Get()
    {
        if (!instance)
        {
            var go = new GameObject("SCPItems Drinks");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<DrinkFx>();
            // Records the current level so Update can tell when a new one loads.
            level = LevelGenerator.Instance;
        }
        return instance;
    }

    private static LevelGenerator level;

    private void Update()
    {
        var me = PlayerController.instance;
        var avatar = me ? me.playerAvatarScript : null;
        float dt = Time.deltaTime;

        // A new level clears any running effects.
        if (level != LevelGenerator.Instance)
        {
            level = LevelGenerator.Instance;
            fast = slow = pitch = 0f;
        }

        // Without a local, enabled player every effect is cleared.
        if (!me || !avatar || avatar.isDisabled)
        {
            fast = slow = pitch = 0f;
            return;
        }

        if (pitch > 0f)
        {
            pitch -= dt;
            // The pitch override is renewed on every frame while the timer runs.
            me.OverrideVoicePitch(1.8f, 0.2f, 0.5f, 0.2f);
        }

        // Slow wins over fast, and the early return pauses the fast timer until the slow ends.
        if (slow > 0f) { slow -= dt; me.OverrideSpeed(0.5f, 0.2f, -1f); return; }
        if (fast > 0f)
        {
            fast -= dt;
            me.OverrideSpeed(fastMult, 0.2f, -1f);
            // While fast, energy never drops below half its starting value.
            me.EnergyCurrent = Mathf.Max(me.EnergyCurrent, me.EnergyStart * 0.5f);
        }
    }
}
