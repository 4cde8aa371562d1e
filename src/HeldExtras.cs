using System;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using REPOLib;
using UnityEngine;
using UnityEngine.Events;

namespace SCPItems;

// =====================================================================================================
// The Disruptor: a charge-up before each shot. The host runs the charge timer and fires the real
// Shoot when it runs out; every screen shows the charge effects and plays the whine.
// =====================================================================================================
internal class DisruptorSounds : MonoBehaviour
{
    PhysGrabObject pgo;
    ItemGun gun;
    PhotonView photonView;
    bool wasHeld;
    AudioSource whine;
    ParticleSystem inward, bolts;
    /// <summary>
    /// Static, so it is shared by every Disruptor. The finally below clears it even if Shoot
    /// throws.
    /// </summary>
    static bool firing;

    void Awake()
    {
        pgo = GetComponent<PhysGrabObject>();
        gun = GetComponent<ItemGun>();
        photonView = GetComponent<PhotonView>();
        // Falls back to the item's own transform when there is no muzzle.
        Transform muzzle = gun && gun.gunMuzzle ? gun.gunMuzzle : transform;
        inward = SlFx.Make(muzzle, "3-X charge", SlFx.Inward(SlFx.DisruptorBlue, 0.12f));
        bolts = SlFx.Make(muzzle, "3-X charge lightning", SlFx.Lightning(SlFx.DisruptorBlue, 0.08f, 10f, 0.04f));
        SlFx.Set(inward, false);
        SlFx.Set(bolts, false);
    }

    void Update()
    {
        // The pickup cue.
        bool held = pgo && pgo.grabbed;
        // Plays only on the frame the item goes from not held to held.
        if (held && !wasHeld)
            SlAssets.Play(SlAssets.LoadSoundCached("x3_draw"), transform.position, transform, 0.5f, 8f);
        wasHeld = held;

        // Host side of the charge: the visuals reach every player, and when the timer runs out the real
        // Shoot happens here.
        if (chargeLeft < 0f) return;
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !gun) return;

        // The charge is dropped if the gun goes into the inventory or nobody holds it, and the
        // charge effects are turned off on every screen.
        if ((gun.itemEquippable && gun.itemEquippable.isEquipped) || pgo == null || pgo.playerGrabbing.Count == 0)
        {
            chargeLeft = -1f;
            Send(false);
        }
        else if ((chargeLeft -= Time.deltaTime) <= 0f)
        {
            chargeLeft = -1f;
            Send(false);
            // Pass straight through the charge patch so the real shot can happen this once.
            firing = true;
            try { gun.Shoot(); }
            finally { firing = false; }
        }
    }

    /// <summary>
    /// A value of -1 means idle, and 0 or more means winding up. The charge patch reads this same
    /// field to swallow repeat triggers.
    /// </summary>
    float chargeLeft = -1f;

    void Send(bool on)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC("ChargeRPC", RpcTarget.All, on);
        else ChargeRPC(on);
    }

    [PunRPC]
    public void ChargeRPC(bool on, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        SlFx.Set(inward, on);
        SlFx.Set(bolts, on);
        // The charge whine: the tail of the charge sound, started when the gun arms.
        if (whine) { Destroy(whine.gameObject); whine = null; }
        if (!on) return;
        AudioClip clip = SlAssets.LoadSoundCached("x3_charge");
        if (!clip) return;
        whine = SlAssets.Loop(clip, transform, 0.8f, 20f);
        whine.loop = false;
        // The whine starts so that its end lines up with the shot. With a 3 s clip and a 1 s
        // charge it starts at 2 s. A charge longer than the clip clamps to 0 and plays from the
        // start. The upper bound keeps the start point inside the clip.
        whine.time = Mathf.Clamp(clip.length - Plugin.DisruptorChargeSeconds.Value, 0f, clip.length - 0.05f);
        // This is timed from the full clip length, whatever the start point, so it always outlives
        // the sound.
        Destroy(whine.gameObject, clip.length + 0.5f);
    }

    // The trigger starts the charge; the second pass falls through into the game's own Shoot.
    [HarmonyPatch(typeof(ItemGun), "Shoot")]
    internal static class ChargePatch
    {
        [HarmonyPrefix]
        static bool Before(ItemGun __instance, ref bool __result)
        {
            // Only the host's own Shoot call in Update sets this flag, so the real shot passes the
            // patch once. The flag is static, but it stays set only for that one synchronous call.
            if (firing) return true;
            if (Plugin.DisruptorChargeSeconds.Value <= 0f) return true;
            var s = __instance.GetComponent<DisruptorSounds>();
            if (!s) return true;
            // Already winding up: swallow the trigger and let the charge run.
            if (s.chargeLeft >= 0f) { __result = true; return false; }
            // No charge without power: the dry-fire path is still the right answer for an empty cell.
            if (!__instance.itemBattery || __instance.itemBattery.batteryLifeInt <= 0) return true;
            s.chargeLeft = Plugin.DisruptorChargeSeconds.Value;
            // Turns the charge effects and the whine on for every screen.
            s.Send(true);
            __result = true;
            return false;
        }
    }
}

internal class MicroHidSounds : MonoBehaviour
{
    ItemGun gun;
    /// <summary>
    /// This starts at the enum's default value, so the first frame in that state plays nothing.
    /// </summary>
    ItemGun.State last;
    AudioSource windup;

    void Awake() => gun = GetComponent<ItemGun>();

    void Update()
    {
        if (!gun) return;
        var s = gun.stateCurrent;
        if (s == last) return;
        // Entering BuildUp: the electrical spool-up, pitched to the gun's own build-up time.
        if (s == ItemGun.State.BuildUp)
        {
            var a = SlAssets.LoadSoundCached("hid_windup");
            if (windup) Destroy(windup.gameObject);
            windup = SlAssets.Loop(a, transform, 0.8f, 20f);
            windup.loop = false;
            // The pitch squeezes the clip into the build-up. A 3 s clip with a 1.5 s build-up
            // plays at pitch 2. Build-up times under 0.3 s count as 0.3, the result stays between
            // 0.8 and 2.5, and a missing clip plays at 1.
            windup.pitch = a ? Mathf.Clamp(a.length / Mathf.Max(0.3f, gun.buildUpTime), 0.8f, 2.5f) : 1f;
        }
        else if (windup) { Destroy(windup.gameObject, 0.2f); windup = null; }
        last = s;
    }
}

// =====================================================================================================
// The Jailbird. Each swing costs one battery bar: it builds up a charge, then lunges the holder
// forward, and the first enemy or player it connects with while charged is hurt, stunned and thrown.
// =====================================================================================================
internal class Jailbird : MonoBehaviour
{
    PhotonView photonView;
    ItemToggle toggle;
    ItemBattery battery;
    PhysGrabObject pgo;
    HurtCollider hurt;
    Light glow;
    AudioSource run;
    ParticleSystem inward, chargeBolts, chargeOrb, heldBall, heldBolts;
    Transform head;
    float charging = -1f;  // holding the swing, pressure building
    float chargedLeft;     // the gathering is in the fists
    bool hitThisCharge;
    int phase;             // 0 ready, 1 pressure, 2 the charge is gathered
    bool hitLanded;        // this charge connected, the gathering is spent
    bool localHit;         // this charge's lunge tumble is done (reset when a new one begins)

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        toggle = GetComponent<ItemToggle>();
        battery = GetComponent<ItemBattery>();
        pgo = GetComponent<PhysGrabObject>();
    }

    void Start()
    {
        hurt = GetComponentInChildren<HurtCollider>(true);
        if (hurt)
        {
            hurt.onImpactEnemy.AddListener(HitEnemy);
            hurt.onImpactPlayer.AddListener(HitPlayer);
        }
        head = transform.Find("Swing Point") ?? transform;
        // The charge's own effects: gathering energy before the lunge, and the bare charged head after.
        Color blue = SlFx.HidBlue;
        inward = SlFx.Make(head, "charge inward", SlFx.Inward(blue, 0.3f));
        chargeBolts = SlFx.Make(head, "charge lightning", SlFx.Lightning(blue, 0.3f, 14f, 0.1f));
        chargeOrb = SlFx.Make(head, "charge orb", SlFx.ShockBall(new Color(0.58f, 0.66f, 1f), 0.35f, 12f));
        heldBall = SlFx.Make(head, "charged ball", SlFx.ShockBall(blue, 0.4f, 14f));
        heldBolts = SlFx.Make(head, "charged lightning", SlFx.Lightning(new Color(0.74f, 0.85f, 1f), 0.3f, 16f, 0.1f));
        foreach (var f in new[] { inward, chargeBolts, chargeOrb, heldBall, heldBolts }) SlFx.Set(f, false);
        // The charge's own light: a glow from the head that swells while the charge is gathered.
        var go = new GameObject("Jailbird Glow");
        go.transform.SetParent(head, false);
        glow = go.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.range = 2.5f;
        glow.color = new Color(0.45f, 0.7f, 1f);
        glow.intensity = 0f;
    }

    /// <summary>
    /// This is the share of battery life one bar is worth. Four bars gives 25. The bar count is
    /// floored at 1, and with no battery the cost is 0.
    /// </summary>
    float Bar => battery ? 100f / Mathf.Max(1, battery.batteryBars) : 0f;

    void Update()
    {
        if (glow) glow.intensity = Mathf.MoveTowards(glow.intensity,
            phase == 2 ? 3f : phase == 1 ? 1.2f : 0f, Time.deltaTime * 8f);
        SlFx.Set(inward, phase == 1);
        SlFx.Set(chargeBolts, phase == 1);
        SlFx.Set(chargeOrb, phase == 1);
        SlFx.Set(heldBall, phase == 2);
        SlFx.Set(heldBolts, phase == 2);
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

        // The swing: the host runs the pressure clock, or plays the no-charge cue when less than a
        // bar is left. The phase goes to every screen.
        if (toggle && toggle.toggleState)
        {
            var avatar = SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID);
            // The toggle is reset at once so that one press starts at most one swing.
            toggle.ToggleItem(false, -1);
            if (avatar && phase == 0)
            {
                // Less than one bar, with a 0.5 tolerance, only plays the no-charge cue. Phase 3
                // is never stored, because PhaseRPC returns before assigning it, so the Jailbird
                // stays ready.
                if (battery && battery.batteryLife < Bar - 0.5f) { Phase(3, avatar.photonView.ViewID); }
                else
                {
                    charging = Plugin.JailbirdChargeTime.Value;
                    Phase(1, avatar.photonView.ViewID);
                }
            }
        }
        if (phase == 1)
        {
            if ((charging -= Time.deltaTime) <= 0f)
            {
                chargedLeft = 2.2f;
                hitThisCharge = false;
                // The bar is paid when the charge is gathered, not when it is pressed, so a charge
                // that is cancelled costs nothing.
                if (battery) battery.batteryLife = Mathf.Max(0f, battery.batteryLife - Bar);
                // The lunge goes to whoever holds the Jailbird now, not to whoever pressed. With
                // no holder it sends -1 and nobody is pushed.
                var g = pgo && pgo.playerGrabbing.Count > 0 ? pgo.playerGrabbing[0].playerAvatar : null;
                Phase(2, g ? g.photonView.ViewID : -1);
            }
        }
        // The first connection spends the charge; 2.2 s without one spends it bare.
        if (phase == 2 && ((chargedLeft -= Time.deltaTime) <= 0f || hitThisCharge)) Phase(0, -1);
    }

    void Phase(int p, int playerViewId)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC("PhaseRPC", RpcTarget.All, p, playerViewId);
        else PhaseRPC(p, playerViewId);
    }

    [PunRPC]
    public void PhaseRPC(int p, int playerViewId, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        if (p == 3) { SlAssets.Play(SlAssets.LoadSoundCached("jb_nocharge"), transform.position, transform, 0.7f, 10f); return; }
        if (run && p != 2) { Destroy(run.gameObject); run = null; }
        if (p == 1) SlAssets.Play(SlAssets.LoadSoundCached("jb_charge_start"), transform.position, transform, 0.9f, 15f);
        if (p == 2)
        {
            run = SlAssets.Loop(SlAssets.LoadSoundCached("jb_charge_run"), transform, 0.8f, 15f);
            var player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewId);
            if (player && player.isLocal && PlayerController.instance)
            {
                // The flattened camera direction is used. Looking straight down leaves a zero
                // vector, and the push has no direction.
                Vector3 ahead = (Camera.main ? Camera.main.transform : player.transform).forward; ahead.y = 0;
                PlayerController.instance.MoveForce(ahead.normalized, Plugin.JailbirdLunge.Value, 0.35f);
            }
        }
        // Reset on every screen each time a new charge begins, so each screen can tumble its local
        // player at most once per charge.
        if (p == 2) localHit = false;
        // The discard cue for a charge that ran out without landing. A charge that landed
        // handles its end in LandedRPC.
        if (p == 0 && phase == 2 && !hitLanded)
            SlAssets.Play(SlAssets.LoadSoundCached("jb_discard"), transform.position, transform, 0.6f, 12f);
        // Cleared on every phase change, after the discard check. LandedRPC sets it, and the
        // Phase(0) that follows from Update consumes it.
        hitLanded = false;
        phase = p;
    }

    void HitEnemy()
    {
        // Enemy hits are decided on the host only. hitThisCharge limits each charge to one
        // connection.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || phase != 2 || hitThisCharge || !hurt) return;
        var enemy = hurt.onImpactEnemyEnemy;
        if (!enemy) return;
        hitThisCharge = true;
        Vector3 dir = enemy.transform.position - transform.position; dir.y = 0; dir = dir.normalized;
        if (enemy.HasHealth && enemy.Health) enemy.Health.Hurt(Plugin.JailbirdEnemyDamage.Value, dir);
        if (enemy.HasStateStunned && enemy.StateStunned) enemy.StateStunned.Set(Plugin.JailbirdStun.Value);
        if (enemy.Rigidbody && enemy.Rigidbody.rb) enemy.Rigidbody.rb.AddForce(dir * 25f + Vector3.up * 10f, ForceMode.Impulse);
        Landed();
    }

    // The player half: each player feels the hit on their own screen, then tells the host.
    void HitPlayer()
    {
        // This runs on every screen. Only the struck player's own screen acts, using the phase
        // synced through PhaseRPC.
        if (phase != 2 || localHit || !hurt) return;
        var p = hurt.onImpactPlayerAvatar;
        if (!p || !p.isLocal || p.isDisabled || !p.playerHealth) return;
        localHit = true;
        p.playerHealth.Hurt(Plugin.JailbirdPlayerDamage.Value, false, -1, false);
        if (p.tumble)
        {
            Vector3 dir = p.transform.position - transform.position; dir.y = 0;
            p.tumble.TumbleRequest(true, false);
            p.tumble.TumbleOverrideTime(2f);
            p.tumble.TumbleForce(dir.normalized * 40f + Vector3.up * 20f);
        }
        if (SemiFunc.IsMultiplayer()) photonView.RPC("PlayerHitRPC", RpcTarget.MasterClient);
        else PlayerHitRPC();
    }

    [PunRPC]
    public void PlayerHitRPC(PhotonMessageInfo info = default)
    {
        // The host checks again, so a report that arrives after the charge ended, or after another
        // hit landed, is ignored.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || phase != 2 || hitThisCharge) return;
        hitThisCharge = true;
        Landed();
    }

    // The charge ended by connecting: the burst effect at the head, the cue, and a camera shake
    // near the Jailbird. Every screen.
    void Landed()
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC("LandedRPC", RpcTarget.All);
        else LandedRPC();
    }

    [PunRPC]
    public void LandedRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        hitLanded = true;
        SlAssets.Play(SlAssets.LoadSoundCached("jb_charge_swing"), transform.position, null, 1.0f, 20f);
        Vector3 at = head ? head.position : transform.position;
        var orb = SlFx.ShockBall(new Color(0.58f, 0.66f, 1f), 0.9f, 0f); orb.burst = 3;
        var bolts = SlFx.Lightning(SlFx.HidBlue, 0.6f, 0f, 0.25f); bolts.burst = 5;
        SlFx.Burst(at, Quaternion.identity, 2f,
            ("ball", orb), ("bolts", bolts),
            ("sparks", SlFx.Sparks(SlFx.HidBlue, 25, 7f)), ("flash", SlFx.Flash(new Color(0.6f, 0.75f, 1f), 1f)));
        if (GameDirector.instance) GameDirector.instance.CameraImpact.ShakeDistance(6f, 3f, 10f, transform.position, 0.2f);
    }

    [HarmonyPatch(typeof(ItemMelee), "StateSwinging")]
    internal static class SwingPatch
    {
        // The Jailbird's ordinary swing deals its own configured player damage.
        [HarmonyPostfix]
        static void After(ItemMelee __instance)
        {
            if (!__instance.hurtCollider || !__instance.GetComponent<Jailbird>()) return;
            // As a postfix this runs after the game's swing state code, so this value replaces
            // whatever it set.
            __instance.hurtCollider.playerDamage = Plugin.JailbirdSwingPlayerDamage.Value;
        }
    }
}

// =====================================================================================================
// A pickup cue for a held item: plays the named clip the moment it is grabbed.
// =====================================================================================================
internal class GunEquipSound : MonoBehaviour
{
    public string clip;
    PhysGrabObject pgo;
    bool wasHeld;
    void Awake() => pgo = GetComponent<PhysGrabObject>();
    void Update()
    {
        bool held = pgo && pgo.grabbed;
        if (held && !wasHeld) SlAssets.Play(SlAssets.LoadSoundCached(clip), transform.position, transform, 0.6f, 10f);
        wasHeld = held;
    }
}

// =====================================================================================================
// SCP-2398, "K.O.". A baseball bat. Swing it fast enough and whatever it hits explodes.
// The game's own melee HurtCollider reports the hits through its onImpactEnemy / onImpactPlayer events.
// A speed gate keeps plain carrying from being dangerous, and a short host cooldown stops one swing
// detonating twice.
// =====================================================================================================
internal class KoBat : MonoBehaviour
{
    internal const string PrefabName = "Item SCP 2398";

    PhotonView photonView;
    PhysGrabObject physGrabObject;
    HurtCollider hurt;
    float cooldown;

    internal static void BuildAndRegister()
    {
        var prefab = Build.ShopItem(PrefabName, "SCP-2398",
            "\"K.O.\" A plain baseball bat. Swing it hard enough and whatever living thing it hits explodes. Anything.",
            SemiFunc.itemType.melee, Plugin.BatPriceMin.Value, Plugin.BatPriceMax.Value, null, "Items/Item Melee Baseball Bat", 1f);
        prefab.AddComponent<KoBat>();
        Build.Register(prefab, "SCP-2398");
    }

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    void Start()
    {
        hurt = GetComponentInChildren<HurtCollider>(true);
        if (!hurt) return;
        hurt.onImpactEnemy.AddListener(HitEnemy);
        hurt.onImpactPlayer.AddListener(HitPlayer);
    }

    void Update()
    {
        if (cooldown > 0f) cooldown -= Time.deltaTime;
    }

    // The bat's speed at the hurt collider right now.
    float SwingSpeed => physGrabObject == null || physGrabObject.rb == null || hurt == null ? 0f : physGrabObject.rb.GetPointVelocity(hurt.transform.position).magnitude;

    void HitEnemy()
    {
        // Only the host sets and counts the cooldown, so clients never gate on it.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || cooldown > 0f || !hurt) return;
        var enemy = hurt.onImpactEnemyEnemy;
        if (!enemy || SwingSpeed < Plugin.BatSpeed.Value) return;
        // The cooldown is set before the explosion, so a second impact from the same swing within
        // 0.6 s is dropped.
        cooldown = 0.6f;
        Vector3 at = enemy.CenterTransform ? enemy.CenterTransform.position : enemy.transform.position;
        Boom(at);
        if (enemy.HasHealth && enemy.Health)
            enemy.Health.Hurt(Plugin.BatEnemyDamage.Value, (at - transform.position).normalized);
    }

    void HitPlayer()
    {
        if (!hurt) return;
        // Only the struck player's own screen reports it. Goes to the host, which owns the cooldown
        // and the damage.
        var avatar = hurt.onImpactPlayerAvatar;
        if (!avatar || !avatar.isLocal || avatar.isDisabled || !avatar.photonView) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("PlayerHitRPC", RpcTarget.MasterClient, avatar.photonView.ViewID);
        else PlayerHitRPC(avatar.photonView.ViewID);
    }

    [PunRPC]
    public void PlayerHitRPC(int playerViewID, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || cooldown > 0f) return;
        var avatar = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
        // Speed is measured again on the host from its own rigidbody, not taken from the report.
        if (!avatar || avatar.isDisabled || SwingSpeed < Plugin.BatSpeed.Value || !avatar.playerHealth) return;
        // The report has to come from the struck player's own screen.
        if (SemiFunc.IsMultiplayer() && (!avatar.photonView || info.Sender == null
            || avatar.photonView.OwnerActorNr != info.Sender.ActorNumber)) return;
        cooldown = 0.6f;
        Vector3 at = avatar.PlayerVisionTarget ? avatar.PlayerVisionTarget.VisionTransform.position : avatar.transform.position;
        Boom(at);
        // 9999 is far beyond any health pool.
        avatar.playerHealth.HurtOther(9999, at, false, -1, false);
    }

    void Boom(Vector3 at)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC("BoomRPC", RpcTarget.All, at);
        else BoomRPC(at);
    }

    [PunRPC]
    public void BoomRPC(Vector3 at, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        Scp914.Explode(at, 0.6f, 10, 0);
    }
}

// =====================================================================================================
// SCP-458, a pizza box, and its slices. Using the box makes the host spawn a slice, with a cooldown
// every carrier knows about; eating a slice heals the player and consumes it.
// =====================================================================================================
internal class PizzaBox : HeldLoot
{
    internal static PrefabRef SlicePrefab;
    float readyAt;

    /// <summary>
    /// The use tag shows only while the box is ready.
    /// </summary>
    protected override string Hint => Time.time < readyAt ? "SCP-458" : Build.UseTag("SCP-458");

    internal static void BuildAndRegister()
    {
        var slicePrefab = Build.Loot("Valuable SCP-458 Slice", Build.SmallLoot, new[] { "scp458_slice" }, ValuableVolume.Type.Tiny,
            50, 150, 1.4f, 1.6f);
        Build.Feel(slicePrefab, "Light", null, "Gross Small");
        Unbreakable(slicePrefab);
        Build.Matte(slicePrefab, 0.3f);
        slicePrefab.AddComponent<PizzaSlice>();
        SlicePrefab = Build.RegisterLoot(slicePrefab, false);

        var prefab = Build.Loot("Valuable SCP-458", Build.MediumLoot, new[] { "scp458_box" }, ValuableVolume.Type.Medium,
            Plugin.PizzaValueMin.Value, Plugin.PizzaValueMax.Value, 1f, 1.4f);
        Build.Feel(prefab, "Light++", null, "Cardboard");
        Unbreakable(prefab);
        Build.Matte(prefab, 0.08f);
        prefab.AddComponent<PizzaBox>();
        Build.RegisterLoot(prefab, Plugin.PizzaInLevels.Value);
    }

    internal static void Unbreakable(GameObject go)
    {
        var d = go.GetComponent<PhysGrabObjectImpactDetector>();
        if (d)
        {
            d.isIndestructible = true;
            d.destroyDisable = true;
            d.indestructibleBreakEffects = false;
        }
    }

    protected override void HostWork(PlayerAvatar p)
    {
        // The cooldown starts only when a slice can actually be spawned.
        if (Time.time < readyAt || SlicePrefab == null) return;
        readyAt = Time.time + Plugin.PizzaCooldown.Value;
        // Sent to Others because the host has already set its own readyAt just above.
        if (SemiFunc.IsMultiplayer()) photonView.RPC("ReadyRPC", RpcTarget.Others, Plugin.PizzaCooldown.Value);
        // The slice leaves above the box so the two never share a collider.
        Build.Spawn(SlicePrefab, transform.position + transform.up * 0.15f, transform.rotation);
    }

    [PunRPC]
    public void ReadyRPC(float wait, PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info)) readyAt = Time.time + wait;
    }
}

internal class PizzaSlice : HeldLoot
{
    bool eaten;

    protected override string Hint => Build.UseTag("Pizza");

    protected override void Awake()
    {
        base.Awake();
        // Also applied to each instance as it wakes, not only to the prefab.
        PizzaBox.Unbreakable(gameObject);
    }

    protected override void HostWork(PlayerAvatar p)
    {
        // eaten stops a second use in the same moment from healing twice before the slice is gone.
        if (eaten || !p.playerHealth) return;
        eaten = true;
        p.playerHealth.HealOther(Plugin.PizzaHeal.Value, true);
        // The RPC goes out before the destroy, while the slice still has a live view to carry it.
        if (SemiFunc.IsMultiplayer()) photonView.RPC("EatRPC", RpcTarget.All, p.photonView.ViewID);
        else EatRPC(p.photonView.ViewID);
        var detector = GetComponent<PhysGrabObjectImpactDetector>();
        if (detector) detector.DestroyObject(false, true);
        else physGrabObject.DestroyPhysGrabObject();
    }

    [PunRPC]
    public void EatRPC(int viewID, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        var p = SemiFunc.PlayerAvatarGetFromPhotonID(viewID);
        if (p) SlAssets.Play(CandyValuables.Eat, p.transform.position, p.transform, 0.9f, 15f);
        if (p && p.isLocal && ItemInfoUI.instance) ItemInfoUI.instance.ItemInfoText(null, "Exactly the pizza you wanted.", false);
    }
}
