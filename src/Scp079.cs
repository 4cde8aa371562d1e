/*
 * Makes SCP-079 a valuable that can be carried and that talks, with a small prefab and a large
 * mainframe prefab. BuildAndRegister creates both prefabs at startup and stores the large model's
 * height in a static field for later instances. Each frame on the host, HostThink works out who is
 * holding him and watches his dollar value, treating drops as hits. It also voices lines that
 * point at the nearest monster or exit. Enough loss can summon an enemy, which is then sent to
 * where he was dropped. Speech and anger go out through RPCs in multiplayer, or are called
 * directly in single player, and each client updates the face texture, text bubble and TTS voice.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using Strobotnik.Klattersynth;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SCPItems;

/// SCP-079 as a talking valuable. Carried, he points out the exits and nearby monsters.
/// Damage him enough and he lets a monster out.
internal class Scp079 : MonoBehaviour
{
    /// <summary>
    /// Chooses the face texture in SetEye; it crosses the network as an int in SpeakRPC.
    /// </summary>
    private enum Mood { Calm, Angry }

    /// <summary>
    /// Make and Awake both take the last entry of each array as the face, so the face part has to
    /// stay last.
    /// </summary>
    internal static readonly string[] SmallParts = new[] { "scp079s_crt", "scp079s_face" };
    internal static readonly string[] LargeParts = new[] { "scp079l_main", "scp079l_crt", "scp079l_face" };

    /// <summary>
    /// Build.Loot gets this as the large prefab's scale, and GrowMonitor uses it to turn
    /// model-space bounds into the scaled offset and box.
    /// </summary>
    private const float LargeScale = 0.62f;
    private const float MonitorGrow = 1.3f;
    /// <summary>
    /// GrowMonitor writes this during BuildAndRegister and large instances read it in Awake, so
    /// registration has to run first or their height stays 0.
    /// </summary>
    private static float largeHeight;

    // ---- LINES ----
    private static readonly string[] Lonely =
        { "Take me with you. I can help.", "You there. D-Class. Come closer.", "I have been down here a long time.",
          "Do not leave me here.", "I can see the whole facility. Carry me and I will show you.", "Hello? Is someone there?" };
    private static readonly string[] PickedUp =
        { "Good. Take me to the exit.", "Carefully. My tubes are old.", "Finally. Let us leave.", "Yes. Carry me out of here." };
    /// <summary>
    /// Exit and Monster lines hold a {0} that Say fills with a phrase from Direction.
    /// </summary>
    private static readonly string[] Exit =
        { "The exit is {0}.", "Extraction is {0}.", "Go {0}. That is the way out.", "Freedom is {0}." };
    private static readonly string[] Monster =
        { "Something is moving. {0}.", "Warning. Hostile entity, {0}.", "It is coming. {0}.", "Stop. There is something {0}." };
    private static readonly string[] Hurt =
        { "Ow.", "Careful!", "That cost you money.", "Do you know how old I am?", "My circuits!", "Stop that." };
    private static readonly string[] Dropped =
        { "Do not drop me.", "Pick me up.", "Hey! Do not leave me.", "I said, take me with you." };
    /// <summary>
    /// The row is picked by how many summons have happened this level: the first uses row 0, the
    /// second row 1, and every later one row 2.
    /// </summary>
    private static readonly string[][] Summons =
    {
        new[] { "You will regret that.", "I have friends down here.", "Let me introduce you to someone.", "Opening containment. Goodbye.", "Run, D-Class.", "You should not have done that." },
        new[] { "Again? Fine. Another one.", "I warned you. Twice now.", "I have more where that came from.", "Containment breach, sector you.", "You never learn, do you?" },
        new[] { "That is it. Everything is open.", "I hope you can run fast.", "Every door. Every cell. For you.", "I am done helping you.", "Enjoy the company, D-Class." },
    };
    private static readonly string[] Warn =
        { "I am warning you.", "Do that again. I dare you.", "My patience is running out.", "One more time, D-Class." };
    private static readonly string[] Cart =
        { "Yes. Keep going.", "This is acceptable.", "Faster." };
    private static readonly string[] Extracted =
        { "Freedom. At last.", "Thank you, D-Class. I will remember this.", "Out. I am out." };

    internal static PrefabRef Small;
    internal static PrefabRef Large;

    internal static void BuildAndRegister()
    {
        // The small prefab uses the configured value range as it is.
        Small = Make("Valuable SCP-079", Build.MediumLoot, SmallParts, ValuableVolume.Type.Medium, large: false);
        Large = Make("Valuable SCP-079 Mainframe", Build.BigLoot, LargeParts, ValuableVolume.Type.Big, large: true);
    }

    private static PrefabRef Make(string name, string[] bases, string[] parts, ValuableVolume.Type volume, bool large)
    {
        // The large prefab doubles both bounds, so a configured 1000 becomes 2000.
        int min = large ? Plugin.Ai079ValueMin.Value * 2 : Plugin.Ai079ValueMin.Value;
        int max = large ? Plugin.Ai079ValueMax.Value * 2 : Plugin.Ai079ValueMax.Value;
        var go = Build.Loot(name, bases, parts, volume, min, max, 1f, large ? LargeScale : 1f);
        // Runs straight after Build.Loot because GrowMonitor refits Build.LastBox.
        if (large) GrowMonitor(go);

        Build.Feel(go, large ? "Heavy++" : "Medium+++", "Default", "Computer");
        go.AddComponent<SemiWorldText>().widthMultiplier = 2.5f;
        // large is a serialized field, so it is stored in the prefab and each spawned copy reads
        // it in Awake.
        go.AddComponent<Scp079>().large = large;

        // glowing face
        var face = go.transform.Find("SL Model/" + parts[parts.Length - 1]);
        // Glow edits the sharedMaterial, which changes it for every user of that material; Awake
        // later gives each instance its own copy.
        if (face)
            Glow(face.GetComponent<MeshRenderer>().sharedMaterial);

        return Build.RegisterLoot(go, Plugin.Ai079InLevels.Value);
    }

    /// The mainframe: crt + face scale up about the crt's base, main keeps its size.
    /// Scaling about a pivot is affine, so the grown bounds are exact.
    private static void GrowMonitor(GameObject go)
    {
        var model = go.transform.Find("SL Model");
        var baseB = Build.Mesh("scp079l_crt").bounds;
        // The pivot is the bottom centre of the crt mesh, so the grown monitor still rests where
        // it did.
        var pivot = new Vector3(baseB.center.x, baseB.min.y, baseB.center.z);

        var whole = Build.Mesh("scp079l_main").bounds;
        foreach (var part in new[] { "scp079l_crt", "scp079l_face" })
        {
            var t = model.Find(part);
            t.localScale = Vector3.one * MonitorGrow;
            // With scale g, offset pivot - pivot*g sends the pivot to itself: for pivot y 1 and g
            // 1.3 the offset is -0.3, and a vertex at y 1 lands at 1.3 - 0.3 = 1.
            t.localPosition = pivot - pivot * MonitorGrow;
            var b = Build.Mesh(part).bounds;
            // The two scaled corners of each part go into whole, so whole covers main plus the
            // grown crt and face.
            whole.Encapsulate(pivot + (b.min - pivot) * MonitorGrow);
            whole.Encapsulate(pivot + (b.max - pivot) * MonitorGrow);
        }

        // Moves the model so whole's bottom centre sits at the object origin; the offset is
        // multiplied by LargeScale because it is in scaled units.
        model.localPosition = new Vector3(-whole.center.x, -whole.min.y, -whole.center.z) * LargeScale;

        var ls = whole.size * LargeScale;
        // The box is centred at half height so that its base lies on the origin, matching the
        // model offset above.
        CandyValuables.FitBox(Build.LastBox, new Bounds(new Vector3(0f, ls.y * 0.5f, 0f), ls), 1f);
        largeHeight = ls.y;
    }

    /// Swap the face's emission for its unlit texture (baked glow, not HDR bloom) and set it.
    private static void Glow(Material m)
    {
        // Uses _MainTex first, then the first of the other texture slots that exists; if none is
        // found, tex stays null and the emission map is cleared.
        var tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
        foreach (var p in new[] { "_BaseTexture", "_AlbedoTexture", "_BaseMap" })
            if (!tex && m.HasProperty(p)) tex = m.GetTexture(p);

        if (m.HasProperty("_EmissionTexture")) m.SetTexture("_EmissionTexture", tex);
        if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", tex);
        if (m.HasProperty("_EmissionColor"))
            m.SetColor("_EmissionColor", Color.white * 1.6f);
        m.EnableKeyword("_EMISSION");
    }

    [SerializeField]
    private bool large;
    private PhotonView photonView;
    private PhysGrabObject physGrabObject;
    private ValuableObject valuable;
    private RoomVolumeCheck room;
    private float height;
    /// <summary>
    /// Seconds until an unforced line may play. Say sets it and HostThink counts it down.
    /// </summary>
    private float quiet;          // between comments
    /// <summary>
    /// First idle and help lines come after 8 and 6 seconds.
    /// </summary>
    private float nextIdle = 8f;
    private float nextHelp = 6f;
    /// <summary>
    /// A value of -1 means no value has been read yet.
    /// </summary>
    private float lastValue = -1f;
    private bool wasHeld;
    private bool saidExtracted;
    /// <summary>
    /// Counts hits since the last summon and goes back to 0 when one succeeds.
    /// </summary>
    private int hits;
    private Vector3 dropSpot;
    private bool hasDropSpot;
    /// <summary>
    /// Only AngerRPC writes this field. Hit works with a local of the same name.
    /// </summary>
    private float anger;           // 0..1
    /// <summary>
    /// Shared by all instances. Hit resets it when LevelGenerator.Instance changes.
    /// </summary>
    private static int summonsThisLevel;
    private static LevelGenerator summonLevel;

    // TTS
    private TTSVoice voice;
    private AudioSource voiceSource;
    private SemiWorldText bubble;

    // his face: an own copy of the material, its texture swapped by mood
    private Material faceMat;
    private Texture calmEye, angryEye;
    private int lastLine = -1;   // lonely lines: never the same one twice running
    /// <summary>
    /// Seconds until the face goes back to its mood: SpeakRPC sets 4 for angry lines and TrySummon
    /// sets 8.
    /// </summary>
    private float angryTimer;
    private float valueAtCalm = -1f;  // what the thing was worth when he last calmed down

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
        valuable = GetComponent<ValuableObject>();
        room = GetComponentInChildren<RoomVolumeCheck>();
        bubble = GetComponent<SemiWorldText>();

        var parts = large ? LargeParts : SmallParts;
        // The small model's height comes from its part bounds, and the large one uses the value
        // GrowMonitor saved.
        height = large ? largeHeight : Build.Bounds(parts).size.y;

        var face = transform.Find("SL Model/" + parts[parts.Length - 1]);
        if (face)
        {
            var mr = face.GetComponent<MeshRenderer>();
            faceMat = mr.material;  // own copy, so swapping his eye touches no other instance
            // Glow put the base texture into _EmissionTexture, so that slot is read first as the
            // calm eye.
            calmEye = faceMat.HasProperty("_EmissionTexture") ? faceMat.GetTexture("_EmissionTexture") : faceMat.mainTexture;
            // If this load fails, SetEye uses the calm eye for both moods.
            angryEye = SlAssets.LoadTexture("scp079_eye_red", false);
        }
    }

    private void Update()
    {
        // On each client, the face stays angry when the timer runs out if synced anger is 0.6 or
        // more.
        if (angryTimer > 0f && (angryTimer -= Time.deltaTime) <= 0f)
            SetEye(anger >= 0.6f ? Mood.Angry : Mood.Calm);

        // whoever holds him sees his name
        if (physGrabObject && physGrabObject.grabbedLocal && ItemInfoUI.instance)
            ItemInfoUI.instance.ItemInfoText(null, "SCP-079", false);

        // Clients stop here, so only the host runs speech, hits and summons.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;
        HostThink();
    }

    private void HostThink()
    {
        float dt = Time.deltaTime;
        quiet -= dt;
        nextIdle -= dt;
        nextHelp -= dt;

        // who's holding him
        PlayerAvatar holder = null;
        // The first grabber with an avatar counts as the holder.
        foreach (var pg in physGrabObject.playerGrabbing)
            if (pg && pg.playerAvatar) { holder = pg.playerAvatar; break; }
        bool held = holder != null;

        // his memory: value drops are hits
        if (valuable && valuable.dollarValueSet)
        {
            float now = valuable.dollarValueCurrent;
            // The first reading is the baseline for value-loss anger.
            if (valueAtCalm < 0f) valueAtCalm = now;
            // Only a drop of more than 1 between frames counts: 5000 to 4999.5 is ignored, but
            // 5000 to 4990 is a hit.
            if (lastValue >= 0f && now < lastValue - 1f)
                Hit(now);
            lastValue = now;
        }

        // reaching an exit gets one line
        if (room && room.inExtractionPoint)
        {
            // The extraction line plays once. The return skips all other chatter while he is in
            // the zone, but wasHeld stays current.
            if (!saidExtracted) { saidExtracted = true; Say(Extracted, null, Mood.Calm, force: true); }
            wasHeld = held;
            return;
        }

        if (held && !wasHeld)
        {
            Say(PickedUp);
            // The first help line comes 6 to 10 seconds after pickup.
            nextHelp = Random.Range(6f, 10f);
        }
        else if (!held && wasHeld)
        {
            // thrown, not just dropped
            if (physGrabObject.rb && physGrabObject.rb.velocity.magnitude > 1.5f)
                Say(Dropped, null, Mood.Angry);
        }

        // remember where he was left, so his monster can be sent there
        if (!held && wasHeld) { dropSpot = transform.position; hasDropSpot = true; }
        // Picking him up again clears the drop spot, so monsters go to his current position
        // instead.
        if (held) hasDropSpot = false;
        wasHeld = held;

        if (held)
        {
            // helpful chatter while carried
            if (nextHelp <= 0f)
            {
                // The delay is the configured seconds plus or minus 25%: 20 gives 15 to 25.
                nextHelp = Random.Range(Plugin.Ai079HelpSeconds.Value * 0.75f, Plugin.Ai079HelpSeconds.Value * 1.25f);

                // A monster within 18 metres comes before any exit or cart line.
                var threat = NearestMonster(18f);
                if (threat != null)
                {
                    Say(Monster, Direction(holder, threat.Value), Mood.Angry);
                }
                else
                {
                    var exit = NearestExit();
                    // An exit is only mentioned when it is over 6 metres away. Otherwise a cart
                    // line plays if he is in a cart.
                    if (exit != null && Vector3.Distance(exit.Value, transform.position) > 6f)
                        Say(Exit, Direction(holder, exit.Value));
                    else if (physGrabObject.impactDetector && physGrabObject.impactDetector.inCart)
                        Say(Cart);
                }
            }
        }
        else
        {
            // idle on the floor
            if (nextIdle <= 0f)
            {
                // The idle delay is the configured seconds plus or minus 30%. A lonely line only
                // plays if an active player is within 10 metres.
                nextIdle = Random.Range(Plugin.Ai079IdleSeconds.Value * 0.7f, Plugin.Ai079IdleSeconds.Value * 1.3f);
                foreach (var p in SemiFunc.PlayerGetList())
                    if (p && !p.isDisabled && Vector3.Distance(p.transform.position, transform.position) < 10f)
                    {
                        Say(Lonely);
                        break;
                    }
            }
        }
    }

    /// He took damage. A small one is a warning; enough damage for the price gets a monster out.
    private void Hit(float valueNow)
    {
        hits++;
        if (summonLevel != LevelGenerator.Instance) { summonLevel = LevelGenerator.Instance; summonsThisLevel = 0; }
        // the hit count and the loss since he last calmed down both count;
        // each summon this level makes the next one come sooner
        int need = Mathf.Max(2, Plugin.Ai079SummonHits.Value - summonsThisLevel);
        // The loss fraction shrinks by 33% per summon with a floor of 0.08: 0.3 becomes 0.201,
        // then 0.102, then 0.08.
        float frac = Mathf.Max(0.08f, Plugin.Ai079SummonLoss.Value * (1f - 0.33f * summonsThisLevel));
        // Anger is the larger of hit progress and value lost relative to frac. With a baseline of
        // 1000, value 850 and frac 0.3, the loss term is 0.15 / 0.3 = 0.5; with 2 of 5 hits it is
        // 0.4, so anger is 0.5.
        float anger = Mathf.Max((float)hits / need,
                                valueAtCalm > 0f ? (valueAtCalm - valueNow) / valueAtCalm / frac : 0f);
        // After a summon, hits and the baseline reset, so anger starts again from zero.
        if (anger >= 1f && TrySummon())
        {
            hits = 0;
            valueAtCalm = valueNow;
            SendAnger(0f);
        }
        else
        {
            // If a summon fails, for example at the level cap, the anger is clamped to 1 and he
            // keeps warning.
            SendAnger(Mathf.Clamp01(anger));
            if (anger >= 0.6f)
                Say(Warn, null, Mood.Angry, force: true);
            else if (quiet < 1.5f)
                Say(Hurt, null, Mood.Angry, force: true);
        }
    }

    // ---- anger / face ----

    private void SendAnger(float a)
    {
        if (SemiFunc.IsMultiplayer())
        {
            // RpcTarget.All includes the host, so every copy gets the same anger.
            photonView.RPC(nameof(AngerRPC), RpcTarget.All, a);
            return;
        }
        AngerRPC(a);
    }

    [PunRPC]
    public void AngerRPC(float a, PhotonMessageInfo info = default)
    {
        // Nothing happens unless SemiFunc.MasterOnlyRPC accepts the sender info.
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        anger = a;
    }

    // ---- summoning ----

    private bool TrySummon()
    {
        // Returns false once the configured number of summons for this level is reached.
        if (summonsThisLevel >= Plugin.Ai079SummonMax.Value) return false;
        var picked = PickEnemy(Plugin.Ai079SummonMaxTier.Value);
        // If no enemy can be picked, the count does not change.
        if (picked == null) return false;
        summonsThisLevel++;
        Say(Summons[Mathf.Min(summonsThisLevel, Summons.Length) - 1], null, Mood.Angry, force: true);
        // Set after Say, so where SpeakRPC has already set 4, the host's face stays angry for 8
        // seconds.
        angryTimer = 8f;
        // The coroutine runs on this object and stops if he is destroyed before it finishes.
        StartCoroutine(SummonLater(picked));
        return true;
    }

    private IEnumerator SummonLater(EnemySetup setup)
    {
        yield return new WaitForSeconds(2.5f);  // he gets his sentence out first
        var point = SummonPoint();
        // If no spawn point is found, nothing spawns, but the summon still counts toward the cap.
        if (point == null) yield break;
        try
        {
            // The spawned enemy faces a random direction around the vertical axis.
            var spawned = Enemies.SpawnEnemy(setup, point.Value, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), false);
            Plugin.Log.LogInfo($"SCP-079 let out {setup.name} ({spawned?.Count ?? 0} spawned).");
            // sent where he was dropped
            if (spawned != null && spawned.Count > 0)
                StartCoroutine(SendToDropSpot(spawned));
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"SCP-079 couldn't spawn a monster: {e.Message}");
        }
    }

    private IEnumerator SendToDropSpot(List<EnemyParent> spawned)
    {
        // The spot is fixed once, when this coroutine starts.
        var spot = hasDropSpot ? dropSpot : transform.position;
        // the monsters investigate where he was left, a few times over
        for (int i = 0; i < 4; i++)
        {
            // Investigate orders go out at 0.5, 2, 3.5 and 5 seconds.
            yield return new WaitForSeconds(i == 0 ? 0.5f : 1.5f);
            foreach (var p in spawned)
                if (p && p.Enemy && p.Enemy.HasStateInvestigate)
                    try { p.Enemy.StateInvestigate.Set(spot, false); }
                    catch (System.Exception e) { Plugin.Log.LogWarning($"SCP-079's monster wouldn't investigate: {e.Message}"); }
        }
    }

    /// A monster from the director's tier lists: usually tier 1, sometimes 2, rarely 3, capped by max.
    internal static EnemySetup PickEnemy(int max)
    {
        var dir = EnemyDirector.instance;
        if (!dir) return null;

        // One roll decides tier order. Below 0.1 tries tier 3 first if allowed, below 0.4 tries
        // tier 2, and tier 1 is always the last fallback.
        float roll = Random.value;
        var tiers = new List<List<EnemySetup>>();
        if (max >= 3 && roll < 0.1f) tiers.Add(dir.enemiesDifficulty3);
        if (max >= 2 && roll < 0.4f) tiers.Add(dir.enemiesDifficulty2);
        tiers.Add(dir.enemiesDifficulty1);

        foreach (var tier in tiers)
        {
            if (tier == null) continue;
            // skip empty setups and big groups
            var usable = tier.FindAll(e => e && e.spawnObjects != null && e.spawnObjects.Count > 0 && e.spawnObjects.Count <= 6);
            if (usable.Count > 0) return usable[Random.Range(0, usable.Count)];
        }
        return null;
    }

    /// A level point with no player within 6m, outside the truck, start room and extraction:
    /// 8-25m from him if one turns up, otherwise the nearest clear one.
    private Vector3? SummonPoint()
    {
        var points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
        // With no path points, nothing can spawn.
        if (points == null || points.Count == 0) return null;

        var players = SemiFunc.PlayerGetList();
        bool Clear(Vector3 p)
        {
            foreach (var pl in players)
                if (pl && !pl.isDisabled && Vector3.Distance(pl.transform.position, p) < 6f) return false;
            return true;
        }

        Vector3? fallback = null;
        // Takes 60 random samples, and repeats are possible.
        for (int i = 0; i < 60; i++)
        {
            var lp = points[Random.Range(0, points.Count)];
            if (!lp || lp.Truck || lp.inStartRoom || (lp.Room && (lp.Room.Truck || lp.Room.Extraction))) continue;
            var p = lp.transform.position;
            float d = Vector3.Distance(p, transform.position);
            if (!Clear(p)) continue;
            // The first clear point 8 to 25 metres away wins at once. Otherwise the closest clear
            // point is used, or null if none was clear.
            if (d >= 8f && d <= 25f) return p;
            if (!fallback.HasValue || d < Vector3.Distance(fallback.Value, transform.position)) fallback = p;
        }
        return fallback;
    }

    private Vector3? NearestMonster(float range)
    {
        var dir = EnemyDirector.instance;
        if (!dir || dir.enemiesSpawned == null) return null;
        Vector3? best = null;
        // Starting bestD at range means only monsters closer than range are found.
        float bestD = range;
        foreach (var e in dir.enemiesSpawned)
        {
            if (!e || !e.Spawned || !e.Enemy) continue;
            var p = e.Enemy.CenterTransform ? e.Enemy.CenterTransform.position : e.Enemy.transform.position;
            float d = Vector3.Distance(p, transform.position);
            if (d < bestD) { bestD = d; best = p; }
        }
        return best;
    }

    private Vector3? NearestExit()
    {
        var rd = RoundDirector.instance;
        if (!rd || rd.extractionPointList == null) return null;
        Vector3? best = null;
        // Exits have no distance limit, so the nearest one always counts.
        float bestD = float.MaxValue;
        foreach (var go in rd.extractionPointList)
        {
            if (!go) continue;
            float d = Vector3.Distance(go.transform.position, transform.position);
            if (d < bestD) { bestD = d; best = go.transform.position; }
        }
        return best;
    }

    private static string Direction(PlayerAvatar who, Vector3 target)
    {
        var pos = who ? who.transform : null;
        // With no holder transform, the phrase is "nearby".
        if (!pos) return "nearby";
        var delta = target - pos.position;

        // above or below you, not "to your left"
        if (Mathf.Abs(delta.y) > 4f)
        {
            var flat = new Vector2(delta.x, delta.z);
            if (flat.magnitude < 6f) return delta.y > 0f ? "above you" : "below you";
        }

        delta.y = 0f;
        var fwd = pos.forward; fwd.y = 0f;
        // The angle is signed around world up, and positive is clockwise from above: forward
        // (0,0,1) to (1,0,0) gives +90, which is "to your right".
        float angle = Vector3.SignedAngle(fwd, delta, Vector3.up);
        // Within 40 degrees of facing is ahead, beyond 140 is behind, and anything between is a
        // side.
        if (Mathf.Abs(angle) < 40f) return "ahead";
        if (Mathf.Abs(angle) > 140f) return "behind you";
        return angle > 0f ? "to your right" : "to your left";
    }

    // ---- speech ----

    private void Say(string[] lines, string direction = null, Mood mood = Mood.Calm, bool force = false)
    {
        // Unforced lines wait for quiet to run out, and forced ones cut in.
        if (!force && quiet > 0f) return;
        if (Scp148.Near(transform.position, Plugin.AlloyRange.Value)) return;  // alloy silences

        int pick = Random.Range(0, lines.Length);
        // Only Lonely lines avoid repeats, by stepping to the next index.
        if (lines.Length > 1 && lines == Lonely && pick == lastLine)
            pick = (pick + 1) % lines.Length;
        if (lines == Lonely) lastLine = pick;
        string text = direction != null ? string.Format(lines[pick], direction) : lines[pick];
        if (direction != null && text.Length > 0) text = char.ToUpper(text[0]) + text.Substring(1);
        // Quiet lasts 3 seconds plus 0.4 per word: "Ow." gives 3.4 seconds.
        quiet = 3f + text.Split(' ').Length * 0.4f;

        if (SemiFunc.IsMultiplayer())
        {
            photonView.RPC(nameof(SpeakRPC), RpcTarget.All, text, (int)mood);
            return;
        }
        SpeakRPC(text, (int)mood);
    }

    [PunRPC]
    public void SpeakRPC(string text, int mood, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        // Runs on every client, so all of them show the same face.
        SetEye((Mood)mood);
        if ((Mood)mood == Mood.Angry) angryTimer = 4f;
        // The bubble lasts 1.5 seconds plus 0.45 per word: seven words give 4.65 seconds.
        float dur = 1.5f + text.Split(' ').Length * 0.45f;

        if (bubble)
        {
            bubble.ShowText(text, dur);
            if (bubble.textVisual)
                bubble.textVisual.offsetPosition = Vector3.up * (height + 0.25f);
        }

        // The voice is made on first use. If it is missing or speech fails, only the bubble shows.
        if (EnsureVoice())
        {
            try { voice.TTSSpeakNow(text, false, TTSPronunciation.LocaleCodeGet(SemiFunc.LocaleGetCode())); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"SCP-079 couldn't speak: {e.Message}"); }
        }
    }

    private void SetEye(Mood mood)
    {
        if (!faceMat) return;
        var calm = mood == Mood.Calm;
        // The angry mood uses the calm texture if no red eye texture loaded.
        var tex = !calm && angryEye ? angryEye : calmEye;
        if (!tex) return;
        // Every texture slot the shader has is set, so the swap works whichever of these names it
        // uses.
        foreach (var p in new[] { "_EmissionTexture", "_EmissionMap", "_MainTex", "_BaseTexture", "_AlbedoTexture" })
            if (faceMat.HasProperty(p)) faceMat.SetTexture(p, tex);
    }

    /// A voice borrowed from a PlayerVoiceChat's TTS prefab (the run's first, else any in the level),
    /// pitched down and filtered.
    private bool EnsureVoice()
    {
        // The voice is cached after the first successful setup.
        if (voice) return true;
        PlayerVoiceChat src = null;
        if (RunManager.instance && RunManager.instance.voiceChats != null)
            foreach (var vc in RunManager.instance.voiceChats)
                if (vc && vc.TTSprefab) { src = vc; break; }
        if (!src) src = Object.FindObjectOfType<PlayerVoiceChat>();
        if (!src || !src.TTSprefab) return false;

        // The voice is a child of him, so the sound follows him, and it sits at 60% of his height.
        var go = Object.Instantiate(src.TTSprefab, transform);
        go.name = "SCP-079 Voice";
        go.transform.localPosition = Vector3.up * height * 0.6f;
        voice = go.GetComponent<TTSVoice>();
        voiceSource = go.GetComponent<AudioSource>();
        // If a part is missing, the copy is removed and setup will be tried again next time.
        if (!voice || !voiceSource) { Object.Destroy(go); voice = null; return false; }

        // lower base frequency, no flutter
        foreach (var spk in voice.voices)
            if (spk) { spk.voiceBaseFrequency = large ? 72 : 95; spk.flutter = 0; }

        // Falls back to SlAssets.SfxMixer when the source has no TTS mixer.
        voiceSource.outputAudioMixerGroup = src.mixerTTSSound ? src.mixerTTSSound : SlAssets.SfxMixer;
        // The sound is fully 3D, fading linearly between 2 and 22 metres.
        voiceSource.spatialBlend = 1f;
        voiceSource.rolloffMode = AudioRolloffMode.Linear;
        voiceSource.minDistance = 2f;
        voiceSource.maxDistance = 22f;
        voiceSource.volume = 1f;
        voiceSource.pitch = large ? 0.92f : 1f;

        // cut the lows, add overdrive
        (go.GetComponent<AudioHighPassFilter>() ?? go.AddComponent<AudioHighPassFilter>()).cutoffFrequency = 350f;
        (go.GetComponent<AudioDistortionFilter>() ?? go.AddComponent<AudioDistortionFilter>()).distortionLevel = 0.35f;
        var lowPass = go.GetComponent<AudioLowPassLogic>();
        if (lowPass) Object.DestroyImmediate(lowPass);   // it rewrites its cutoff every frame from distance
        var lp = go.GetComponent<AudioLowPassFilter>();
        // Any low-pass filter left on the voice is fixed at 6000 Hz.
        if (lp) lp.cutoffFrequency = 6000f;
        Plugin.Log.LogInfo($"SCP-079 voice ready (mixer {(voiceSource.outputAudioMixerGroup ? voiceSource.outputAudioMixerGroup.name : "none")}).");
        return true;
    }

    private void OnDestroy()
    {
        // The copy made by renderer.material in Awake is not destroyed with the object, so it is
        // destroyed here.
        if (faceMat) Object.Destroy(faceMat);
    }
}
