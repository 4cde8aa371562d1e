/*
 * A crate of tomatoes that throws them at players who are shouting. BuildAndRegister places one
 * tomato mesh per line of a layout file, and Awake collects those children as ammo. On the host,
 * Update checks every 0.2 s for the loudest visible player in range who is at or above a loudness
 * threshold. Fire sets cooldowns and sends FireRPC, so every client hides the top tomato and
 * animates it through TomatoFx. It also starts HitLater on the Runner, which applies damage on
 * arrival unless the target has moved. Each throw lowers the crate's value.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SCPItems;

// ============================== SCP-504 ==============================

// Throws tomatoes at the loudest player in range that it can see.
internal class Scp504 : HeldLoot
{
    internal static readonly string[] Parts = { "scp504" };
    /// <summary>
    /// The launch point, in local space above the crate.
    /// </summary>
    private static readonly Vector3 Top = new(0f, 0.35f, 0f);
    private const float Scale = 1.4f;
    private static AudioClip thump;
    private static AudioClip splat;
    /// <summary>
    /// These three static caches are filled by FireRPC, not by BuildAndRegister.
    /// </summary>
    private static Material tomatoMat;
    private static Material pulpMat;
    private static Mesh tomatoMesh;

    internal static void BuildAndRegister()
    {
        GameObject prefab = Build.Loot("Valuable SCP-504", Build.MediumLoot, Parts,
            ValuableVolume.Type.Medium, Plugin.TomatoValueMin.Value, Plugin.TomatoValueMax.Value, 1.1f, Scale);
        Build.Feel(prefab, "Medium++", "Default", "Wood Hollow Medium");

        // Each tomato is its own mesh, placed from the layout file.
        var box = prefab.transform.Find("SL Model");
        // The first MeshRenderer under "SL Model" supplies the base material. It is null when the
        // model is missing.
        var woodMat = box ? box.GetComponentInChildren<MeshRenderer>(true).sharedMaterial : null;
        // These locals hide the static tomatoMesh and tomatoMat fields with the same names.
        var tomatoMesh = Build.Mesh("scp504_tomato");
        var tomatoMat = Build.Material(woodMat, "scp504_tomato");
        // Sets the gloss on whichever of the two property names the shader has.
        foreach (var prop in new[] { "_Smoothness", "_Glossiness" })
            if (tomatoMat.HasProperty(prop)) tomatoMat.SetFloat(prop, 0.62f);
        Build.Matte(prefab, 0.12f);
        int n = 0;
        // Each line holds "x y z r" separated by single spaces. Lines with fewer than four fields,
        // such as blank ones, are skipped. Every line is skipped if there is no model.
        foreach (var line in SlAssets.LoadText("scp504_layout.txt").Split('\n'))
        {
            var f = line.Trim().Split(' ');
            if (f.Length < 4 || !box) continue;
            float r = Num(f[3]);
            var tomato = new GameObject("Tomato " + n) { layer = prefab.layer };
            tomato.transform.SetParent(box.GetChild(0), false);
            tomato.transform.localPosition = new Vector3(Num(f[0]), Num(f[1]), Num(f[2]));
            // For example, r = 0.037 gives scale 1 and r = 0.0555 gives scale 1.5.
            tomato.transform.localScale = Vector3.one * (r / 0.037f);
            // Turn each one a little so no two point the same way.
            tomato.transform.localRotation = Quaternion.Euler(
                (n * 37) % 24 - 12f, (n * 47) % 360f, (n * 53) % 24 - 12f);
            tomato.AddComponent<MeshFilter>().sharedMesh = tomatoMesh;
            tomato.AddComponent<MeshRenderer>().sharedMaterial = tomatoMat;
            n++;
        }
        prefab.AddComponent<Scp504>();
        Build.RegisterLoot(prefab, Plugin.TomatoInLevels.Value);
    }

    /// <summary>
    /// Invariant culture makes "0.05" parse the same under any system locale. A malformed field
    /// throws.
    /// </summary>
    private static float Num(string s) =>
        float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    private int left;
    /// <summary>
    /// Maps each player to the Time.time at which they can be targeted again.
    /// </summary>
    private readonly Dictionary<PlayerAvatar, float> spared = new Dictionary<PlayerAvatar, float>();
    private float scan;
    private float cooldown;
    private float grace = 4f;
    private readonly List<GameObject> tomatoes = new List<GameObject>();

    protected override void Awake()
    {
        base.Awake();
        foreach (var t in GetComponentsInChildren<Transform>(true))
            if (t.name.StartsWith("Tomato ")) tomatoes.Add(t.gameObject);
        left = tomatoes.Count;
    }

    private void Start() => StartCoroutine(Lighten());

    // Scale the weight once the physics object has set its mass.
    private IEnumerator Lighten()
    {
        yield return null;
        if (!physGrabObject || !physGrabObject.rb) yield break;
        // TomatoWeight is a multiplier; for example, 0.5 halves the mass.
        physGrabObject.massOriginal *= Plugin.TomatoWeight.Value;
        physGrabObject.rb.mass = physGrabObject.massOriginal;
    }

    protected override void Update()
    {
        base.Update();
        if (!IsHost || !SemiFunc.RunIsLevel()) return;
        if (grace > 0f) { grace -= Time.deltaTime; return; }
        if (cooldown > 0f) cooldown -= Time.deltaTime;
        // The scan timer ticks every frame. A search runs every 0.2 s, but only once the cooldown
        // is clear and tomatoes remain.
        if ((scan -= Time.deltaTime) > 0f || cooldown > 0f || left <= 0) return;
        scan = 0.2f;

        var mouth = transform.TransformPoint(Top);
        PlayerAvatar target = null;
        // Starting at the threshold means only players at or above it qualify. Because equal
        // values are not skipped, a later player with the same loudness replaces an earlier one.
        float loudest = Plugin.TomatoLoudness.Value;
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (!p || p.isDisabled || p.deadSet || !p.voiceChat) continue;
            // Skip players that were hit recently.
            if (spared.TryGetValue(p, out float gone) && Time.time < gone) continue;
            float v = p.voiceChat.clipLoudness;
            if (v < loudest) continue;  // whoever is shouting loudest this frame
            if (Vector3.Distance(p.transform.position, mouth) > Plugin.TomatoRange.Value) continue;
            // Anything on the Default layer between the mouth and the head blocks the throw.
            if (Physics.Linecast(mouth, Head(p), LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)) continue;
            loudest = v;
            target = p;
        }
        if (target) Fire(target, loudest);
    }

    internal static Vector3 Head(PlayerAvatar p) =>
        p.PlayerVisionTarget && p.PlayerVisionTarget.VisionTransform
            ? p.PlayerVisionTarget.VisionTransform.position
            : p.transform.position + Vector3.up * 1.3f;

    private void Fire(PlayerAvatar target, float loudness)
    {
        // This cooldown holds every throw, not just throws at this player.
        cooldown = 1.1f;
        spared[target] = Time.time + Plugin.TomatoPlayerCooldown.Value;
        var from = transform.TransformPoint(Top) + Vector3.up * 0.05f;
        var to = Head(target);

        // Louder shouts throw faster. Damage waits for the tomato to land, or it
        // reads as being hurt from inside you.
        float speed = Mathf.Lerp(14f, 34f,
            Mathf.InverseLerp(Plugin.TomatoLoudness.Value, 0.12f, loudness));
        // The victim is sent as a view ID; -1 matches no player in FireRPC.
        int victim = target.photonView ? target.photonView.ViewID : -1;

        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(FireRPC), RpcTarget.All, from, to, speed, victim);
        else FireRPC(from, to, speed, victim);
        // The delay is flight time: 12 m at 24 m/s waits 0.5 s.
        Runner.Get().StartCoroutine(HitLater(target, to, Vector3.Distance(from, to) / speed));
        // Compounds per throw: with a loss of 0.1, 1000 becomes 900, then 810.
        if (valuable) SetValue(valuable, valuable.dollarValueCurrent * (1f - Plugin.TomatoValueLoss.Value));
        // Reads left after FireRPC has already decremented it on this machine. Photon runs
        // RpcTarget.All calls locally at once, and single player calls it directly.
        if (left == 0) Say("SCP-504 is out of tomatoes.");
    }

    private static IEnumerator HitLater(PlayerAvatar target, Vector3 aim, float delay)
    {
        yield return new WaitForSeconds(delay);
        if (!target || target.isDisabled || !target.playerHealth) yield break;
        // Missed if they moved away from where it was aimed.
        if (Vector3.Distance(Head(target), aim) > TomatoFx.Dodge) yield break;
        target.playerHealth.HurtOther(Plugin.TomatoDamage.Value, aim, false);
    }

    [PunRPC]
    public void FireRPC(Vector3 from, Vector3 to, float speed, int victim, PhotonMessageInfo info = default)
    {
        if (!info.MasterOnlyRPC()) return;

        GameObject launched = null;
        // Every client decrements its own count and hides tomatoes[left], the last one created.
        // The throws therefore empty the crate in the same order everywhere.
        if (left > 0)
        {
            // From the top down.
            left--;
            if (left < tomatoes.Count && tomatoes[left])
            {
                launched = tomatoes[left];
                launched.SetActive(false);
            }
        }
        // Synthesized the first time a tomato is thrown, then reused.
        if (!thump) thump = Synth(0.18f, 90f, 0.8f, 18f);
        // Random.Range with int bounds excludes the upper bound, so this picks splat1, splat2 or
        // splat3.
        splat = SlAssets.LoadSoundCached("scp504_splat" + Random.Range(1, 4));
        SlAssets.Play(thump, from, null, 0.7f, 14f);

        // The pulp and the mesh are loaded once, not per tomato.
        if (!pulpMat)
        {
            // A plain white texture lets the color property alone set the pulp's red.
            var white = new Texture2D(2, 2);
            white.SetPixels(new[] { Color.white, Color.white, Color.white, Color.white });
            white.Apply();
            var mr = GetComponentInChildren<MeshRenderer>();
            pulpMat = SlAssets.MakeMaterial(mr ? mr.sharedMaterial : null, "SCP-504 Pulp", white, null);
            foreach (var prop in new[] { "_BaseColor", "_Color", "_AlbedoColor" })
                if (pulpMat.HasProperty(prop)) pulpMat.SetColor(prop, new Color(0.62f, 0.06f, 0.03f));
        }
        var renderer = launched ? launched.GetComponent<MeshRenderer>() : null;
        // The thrown tomato keeps its own material when one was hidden; otherwise the pulp
        // material stands in.
        if (renderer) tomatoMat = renderer.sharedMaterial;
        if (!tomatoMesh) tomatoMesh = Build.Mesh("scp504_tomato");

        PlayerAvatar victimPlayer = null;
        // Finds the target on this client by view ID; it stays null for -1 or an unknown ID.
        foreach (var p in SemiFunc.PlayerGetList())
            if (p && p.photonView && p.photonView.ViewID == victim) victimPlayer = p;
        var local = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
        // The last argument is true only on the victim's own client.
        TomatoFx.Launch(from, to, speed, tomatoMesh, tomatoMat ? tomatoMat : pulpMat, pulpMat,
            splat, victimPlayer, victimPlayer && victimPlayer == local);
    }

    /// <summary>
    /// Builds a mono clip at 24 kHz; 0.18 s gives 4320 samples. The fixed seed 504 makes every
    /// client produce the same noise. Each sample mixes a sine, whose phase term t·(1−t) bends the
    /// pitch, with low-pass filtered noise. The mix is shaped by exp(−t·decay) and clamped to
    /// −1..1. With a decay of 18, the envelope falls to about 0.04 by 0.18 s.
    /// </summary>
    private static AudioClip Synth(float seconds, float hz, float volume, float decay)
    {
        const int rate = 24000;
        int n = (int)(seconds * rate);
        var data = new float[n];
        float smooth = 0f;
        var rng = new System.Random(504);
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / rate;
            float env = Mathf.Exp(-t * decay);
            float white = (float)rng.NextDouble() * 2f - 1f;
            // A one-pole low-pass filter. Its 0.05 step when hz is above 0 keeps only a dull
            // rumble of the noise.
            smooth += (white - smooth) * (hz > 0 ? 0.05f : 0.35f);
            float s = hz > 0
                ? Mathf.Sin(2f * Mathf.PI * hz * t * (1f - t)) * 0.8f + smooth * 0.6f
                : smooth * 1.6f;
            data[i] = Mathf.Clamp(s * env * volume, -1f, 1f);
        }
        var clip = AudioClip.Create("SCP-504 synth", n, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
