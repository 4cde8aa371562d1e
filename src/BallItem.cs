namespace SCPItems;

using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// The ball itself. While it is awake - thrown fast enough - it has a frictionless, bouncy physics
/// material, every bounce adds speed, and whatever it hits gets hurt.
/// </summary>
internal class BallItem : MonoBehaviour
{
    /// <summary>
    /// Each boosted bounce multiplies its speed by 1.25.
    /// </summary>
    private const float Gain = 1.25f;
    private const float MinBounceSpeed = 2f;
    private const float HitCooldown = 0.3f;

    /// <summary>Below this, it does not hurt players.</summary>
    private const float PlayerHurtSpeed = 8f;

    private PhotonView photonView;
    private ItemToggle itemToggle;
    private PhysGrabObject physGrabObject;
    private ItemEquippable equippable;
    private Collider[] colliders;
    private PhysicsMaterial bouncy;
    private PhysicsMaterial[] originalMaterials;
    /// <summary>
    /// The last hit time for each enemy or player. It is cleared whenever the ball wakes.
    /// </summary>
    private readonly Dictionary<UnityEngine.Object, float> lastHit = new();

    private bool active;
    private bool wasGrabbed;

    private float releaseWindow;
    private float activeLeft;
    private float pendingSpeed;
    private Vector3 pendingNormal;
    private bool pendingBoost;

    /// <summary>
    /// Every bounce can make a noise, so a fast rally could play a great many. This refills a few
    /// times a second and the bounce is only voiced while a point is in it.
    /// </summary>
    private float soundBudget;

    private bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();

        itemToggle = GetComponent<ItemToggle>();
        if (itemToggle) itemToggle.disabled = true; // it has no switch

        physGrabObject = GetComponent<PhysGrabObject>();
        equippable = GetComponent<ItemEquippable>();

        colliders = GetComponentsInChildren<Collider>(true);
        originalMaterials = new PhysicsMaterial[colliders.Length];
        for (var i = 0; i < colliders.Length; i++) originalMaterials[i] = colliders[i].sharedMaterial;

        bouncy = new PhysicsMaterial("SCP-018")
        {
            bounciness = 0.95f,
            bounceCombine = PhysicsMaterialCombine.Maximum,
            dynamicFriction = 0.1f,
            staticFriction = 0.1f,
            frictionCombine = PhysicsMaterialCombine.Minimum,
        };
    }

    private void Start()
    {
        // It does not break.
        var notValuable = GetComponent<NotValuableObject>();
        if (notValuable) notValuable.hasHealth = false;
    }

    private void Update()
    {
        // Only the host runs the ball. Other clients get only the sounds, through the RPCs.
        if (!IsHost) return;
        // Refills at 8 points a second up to 3. Each voiced bounce costs 1, so a burst of three is
        // voiced, then about eight a second.
        soundBudget = Mathf.Min(soundBudget + Time.deltaTime * 8f, 3f);

        // There is no toggle in it; make sure.
        if (itemToggle && itemToggle.toggleState)
            itemToggle.ToggleItem(false);

        var grabbed = physGrabObject.grabbed;

        // Just let go of: watch for a throw.
        if (wasGrabbed && !grabbed) releaseWindow = 0.5f;
        wasGrabbed = grabbed;

        // Thrown fast enough: wake it up.
        if (releaseWindow > 0f)
        {
            releaseWindow -= Time.deltaTime;
            if (!active && !grabbed && (!equippable || !equippable.isEquipped) &&
                physGrabObject.rb.linearVelocity.magnitude >= Plugin.BallWakeSpeed.Value)
            {
                // Closes the window so a single throw wakes it only once.
                releaseWindow = 0f;
                GoLive();
            }
        }

        if (!active) return;

        activeLeft -= Time.deltaTime;
        // It calms down when its time runs out or when it is put into inventory.
        if (activeLeft <= 0f || (equippable && equippable.isEquipped)) Calm();
    }

    private void FixedUpdate()
    {
        if (!IsHost || !active) return;

        var rb = physGrabObject.rb;

        // Written every physics step while it is awake.
        rb.linearDamping = 0f;
        rb.angularDamping = 0.05f;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        foreach (var col in colliders)
            if (col && col.sharedMaterial != bouncy) col.sharedMaterial = bouncy;

        // After a bounce it goes at least about as fast as it hit, times the gain, up to the cap,
        // either at a target or scattered off the wall.
        if (pendingBoost && !physGrabObject.grabbed)
        {
            pendingBoost = false;
            var v = rb.linearVelocity;
            // Example: it hits at 10 m/s and leaves at 7. max(7, 9) = 9, times 1.25 gives 11.25,
            // capped at BallMaxSpeed.
            var speed = Mathf.Min(Mathf.Max(v.magnitude, pendingSpeed * 0.9f) * Gain, Plugin.BallMaxSpeed.Value);
            // A ball moving under 0.1 m/s is left alone.
            if (v.sqrMagnitude > 0.01f)
            {
                var aimed = Vector3.zero;
                // Enemies are tried first, then players, each behind its own chance roll. Failing
                // both, it scatters.
                var dir =
                    (UnityEngine.Random.value < Plugin.BallTargetChance.Value &&
                     PickTarget(rb.position, pendingNormal, speed, false, out aimed)) ||
                    (UnityEngine.Random.value < Plugin.BallPlayerChance.Value &&
                     PickTarget(rb.position, pendingNormal, speed, true, out aimed))
                        ? aimed
                        : Scatter(v.normalized, pendingNormal);
                rb.linearVelocity = dir * speed;
            }
        }
    }

    /// <summary>The bounce direction: the reflection plus a little noise, never through the wall.</summary>
    private static Vector3 Scatter(Vector3 dir, Vector3 normal)
    {
        var v = (dir + UnityEngine.Random.onUnitSphere * Plugin.BallScatter.Value).normalized;
        // A zero normal means no contact was reported, so there is no wall to keep clear of.
        if (normal.sqrMagnitude < 0.01f) return v;

        // Keep it leaving the wall at a fair angle.
        var into = Vector3.Dot(v, normal);
        // Pushes the direction out along the normal. A path running along the wall (dot 0) gets a
        // quarter of the normal added before normalising.
        if (into < 0.25f) v = (v + normal * (0.25f - into)).normalized;
        return v;
    }

    /// <summary>
    /// Aim the bounce at a random enemy or player. Players are aimed at 1 m up from their feet,
    /// enemies at their <c>CenterTransform</c>, with the extra lift that arc needs to carry that far.
    /// A target only counts if it is in range, not behind the wall being left, and nothing is in the
    /// straight line to it.
    /// </summary>
    private static bool PickTarget(Vector3 from, Vector3 normal, float speed, bool players, out Vector3 dir)
    {
        dir = Vector3.zero;

        var points = new List<Vector3>();
        if (players)
        {
            foreach (var p in SemiFunc.PlayerGetList())
            {
                if (!p || p.isDisabled || p.deadSet) continue;
                points.Add(p.transform.position + Vector3.up * 1f);
            }
        }
        else if (EnemyDirector.instance)
        {
            foreach (var p in EnemyDirector.instance.enemiesSpawned)
            {
                if (!p || !p.Enemy || !p.Spawned || !p.Enemy.CenterTransform) continue;
                points.Add(p.Enemy.CenterTransform.position);
            }
        }
        var wall = LayerMask.GetMask("Default");
        while (points.Count > 0)
        {
            // Candidates are tried in random order, each at most once.
            var i = UnityEngine.Random.Range(0, points.Count);
            var delta = points[i] - from;
            points.RemoveAt(i);

            // Too close or too far away to be worth aiming at.
            if (delta.magnitude < 1f || delta.magnitude > 25f) continue;

            // Flight time is estimated at the launch speed, floored at 1 m/s. The lift is how far
            // it would fall in that time. For example, 10 m at 20 m/s takes 0.5 s, which gives
            // about 1.23 m up under 9.81 gravity.
            var time = delta.magnitude / Mathf.Max(speed, 1f);
            var c = (delta + Vector3.up * (0.5f * -Physics.gravity.y * time * time)).normalized;

            // Never aim into the wall it is leaving.
            if (normal.sqrMagnitude > 0.01f && Vector3.Dot(c, normal) < 0.1f) continue;

            // The line stops at 95% of the distance, so something right at the aim point does not
            // block it.
            if (Physics.Linecast(from, from + delta * 0.95f, wall, QueryTriggerInteraction.Ignore)) continue;

            dir = c;
            return true;
        }
        return false;
    }

    private void GoLive()
    {
        active = true;
        activeLeft = Plugin.BallSeconds.Value;
        lastHit.Clear();
        // In multiplayer, the RPC goes to everyone, the host included. Single-player calls it
        // directly.
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(WakeRPC), RpcTarget.All);
        else WakeRPC();
    }

    private void Calm()
    {
        active = false;
        pendingBoost = false;
        var rb = physGrabObject.rb;
        rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
        for (var i = 0; i < colliders.Length; i++)
            if (colliders[i]) colliders[i].sharedMaterial = originalMaterials[i];
        // Keeps 30% of its speed when it calms down.
        rb.linearVelocity *= 0.3f;
    }

    private void OnCollisionEnter(Collision c)
    {
        // A held ball neither bounces harder nor hurts anything.
        if (!IsHost || !active || physGrabObject.grabbed) return;

        var speed = c.relativeVelocity.magnitude;
        // Contacts under 2 m/s, such as rolling or resting, are ignored.
        if (speed < MinBounceSpeed) return;

        pendingBoost = true;
        pendingSpeed = speed;
        // With no contact point, a zero normal tells Scatter and PickTarget there is no wall.
        pendingNormal = c.contactCount > 0 ? c.GetContact(0).normal : Vector3.zero;

        var point = c.contactCount > 0 ? c.GetContact(0).point : transform.position;
        var dir = c.relativeVelocity.sqrMagnitude > 0.01f ? -c.relativeVelocity.normalized : Vector3.zero;
        HitWhatever(c.collider, speed, point, dir);

        if (soundBudget < 1f) return;
        soundBudget -= 1f;
        // Under 8 m/s is low, 8 to 18 is medium, and 18 or more is high. Volume is 0.6, 0.8 or 1.0
        // to match.
        var level = speed < 8f ? 0 : speed < 18f ? 1 : 2;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(BounceRPC), RpcTarget.All, level, point);
        else BounceRPC(level, point);
    }

    /// <summary>SCP-018 is <i>blunt</i>: the faster it moves, the harder it hits.</summary>
    private void HitWhatever(Collider other, float speed, Vector3 point, Vector3 dir)
    {
        if (!other) return;

        // An enemy hit returns here, so player damage never applies to it.
        var enemy = other.GetComponentInParent<EnemyRigidbody>();
        if (enemy && enemy.enemy)
        {
            var target = enemy.enemy;
            if (!Ready(target)) return;
            if (target.HasHealth && target.Health)
                target.Health.Hurt(Mathf.RoundToInt(speed * Plugin.BallEnemyDamage.Value), dir);
            // A hard enough hit stuns a little on top of the hurt.
            if (speed > 15f && target.HasStateStunned && target.StateStunned)
                target.StateStunned.Set(1.5f);
            return;
        }

        // Players are hurt only if the setting allows it and the hit is at least 8 m/s.
        if (!Plugin.BallHurtsPlayers.Value || speed < PlayerHurtSpeed) return;

        PlayerAvatar player = null;
        if (other.CompareTag("Player"))
        {
            var controller = other.GetComponentInParent<PlayerController>();
            player = controller ? controller.playerAvatarScript : other.GetComponentInParent<PlayerAvatar>();
        }
        else
        {
            var tumble = other.GetComponentInParent<PlayerTumble>();
            if (tumble) player = tumble.playerAvatar;
        }
        if (!player || player.isDisabled || !player.playerHealth || !Ready(player)) return;

        player.playerHealth.HurtOther(Mathf.RoundToInt(speed * Plugin.BallPlayerDamage.Value), point, false);
    }

    private bool Ready(UnityEngine.Object target)
    {
        // Each target is hurt at most once per 0.3 s, so a cluster of contacts counts once. The
        // time is recorded only when the hit goes through.
        if (lastHit.TryGetValue(target, out var when) && Time.time - when < HitCooldown) return false;
        lastHit[target] = Time.time;
        return true;
    }

    [PunRPC]
    private void WakeRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        Play(BallBuilder.Bounces[2], transform.position, 0.8f);
    }

    [PunRPC]
    private void BounceRPC(int level, Vector3 point, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        Play(BallBuilder.Bounces[Mathf.Clamp(level, 0, 2)], point, 0.6f + 0.2f * level);
    }

    private static void Play(AudioClip[] set, Vector3 at, float volume)
    {
        // A sound tier that failed to load is skipped silently.
        if (set == null || set.Length == 0) return;
        SlAssets.Play(set[UnityEngine.Random.Range(0, set.Length)], at, null, volume, 25f);
    }
}
