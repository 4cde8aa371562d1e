using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace SCPItems;

/// <summary>
/// Base for the things that walk around by themselves: ask the level for a route,
/// follow it at a cost measured in seconds rather than speed times stretch.
/// </summary>
internal abstract class Creature : MonoBehaviour
{
    protected PhotonView photonView;
    protected PhysGrabObject physGrabObject;

    protected static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    protected abstract float Speed { get; }

    protected virtual float SettleTime => 1f;

    protected virtual void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    protected bool Held => physGrabObject && physGrabObject.playerGrabbing.Count > 0;
    protected bool InCart => physGrabObject && physGrabObject.impactDetector && physGrabObject.impactDetector.inCart;

    /// <summary>
    /// Lying in the extraction point: the one room where it must not wander off.
    /// </summary>
    protected bool StayPut => physGrabObject && physGrabObject.roomVolumeCheck && physGrabObject.roomVolumeCheck.inExtractionPoint;

    /// <summary>
    /// True while the host has let physics take it: loose on the floor, not carried or
    /// in the cart, and settled for a moment. Subclasses decide what freedom means.
    /// </summary>
    protected bool Free { get; private set; }

    /// <summary>
    /// The one place a creature's physics is driven: settling, righting itself,
    /// and walking a route or being steered.
    /// </summary>
    protected virtual void FixedUpdate()
    {
        Free = false;
        if (!IsHost || !SemiFunc.RunIsLevel() || !physGrabObject || !physGrabObject.rb)
            return;

        var rb = physGrabObject.rb;
        float dt = Time.fixedDeltaTime;

        if (Held || rb.isKinematic || InCart)
        {
            still = 0f;
            walking = false;
            return;
        }
        // Slow movement, or its own walking or steering, counts toward settling. Any faster push
        // resets the timer.
        still = rb.linearVelocity.magnitude < 0.6f || walking || steering ? still + dt : 0f;
        if (still < SettleTime)
            return;

        Free = true;
        // Renewed every physics step while free. The short durations lapse soon after it stops
        // being free.
        physGrabObject.OverrideIndestructible(0.3f);
        if (physGrabObject.impactDetector)
            physGrabObject.impactDetector.OverrideEnemyInvestigateDisable(1f);

        if (StayPut)
            walking = false;

        // Tipped over: a small hop back upright, no more often than hopWait allows.
        if (hopWait > 0f)
            hopWait -= dt;
        else if (Vector3.Angle(transform.up, Vector3.up) > 35f)
        {
            // VelocityChange gives the same 1.2 m/s hop whatever the mass.
            rb.AddForce(Vector3.up * 1.2f, ForceMode.VelocityChange);
            hopWait = 1.2f;
        }

        var facing = transform.forward;
        facing.y = 0f;
        if (facing.sqrMagnitude < 0.01f)
            facing = Vector3.forward;

        var direction = Vector3.zero;
        if (walking && path != null)
        {
            // Replans toward the same goal every second. If replanning fails, walking stops.
            if ((repath -= dt) <= 0f)
                WalkTo(goal);

            if (next < path.Length)
            {
                var toward = path[next] - rb.position;
                toward.y = 0f;
                // Corners are reached on horizontal distance only, so height differences on the
                // mesh do not stall it.
                if (toward.magnitude < 0.25f)
                    next++;
                else
                {
                    direction = toward.normalized;
                    facing = direction;
                }
            }
            else
                walking = false;
        }

        if (direction == Vector3.zero && this.facing.sqrMagnitude > 0.01f)
            facing = this.facing;       // keep the last heading instead of snapping to +z
        var velocity = direction * Speed;
        if (steering)
        {
            // Steering overrides the route and ends walking.
            velocity = steer;
            walking = false;
        }

        // Horizontal velocity is fully overwritten. Upward speed is capped at 1 so it can still
        // fall but not fly off.
        rb.linearVelocity = new Vector3(velocity.x, Mathf.Min(rb.linearVelocity.y, 1f), velocity.z);
        rb.angularVelocity = Vector3.zero;
        // Example: at 0.02 s steps it turns 12 % of the remaining angle per step.
        rb.MoveRotation(Quaternion.Slerp(rb.rotation, Quaternion.LookRotation(facing.normalized, Vector3.up), dt * 6f));
    }

    private Vector3 goal;
    private Vector3[] path;
    private int next;
    private float repath;

    private float still;

    /// <summary>Walking belongs to the subclass; this owns only the route.</summary>
    protected bool walking;

    /// <summary>Driven from outside rather than along a route.</summary>
    protected bool steering;
    protected Vector3 steer;

    /// <summary>
    /// The direction being held while standing still, so a stopped creature
    /// keeps pointing where it last meant to go.
    /// </summary>
    protected Vector3 facing;

    /// <summary>Time before the next righting hop may come.</summary>
    private float hopWait;

    /// <summary>Asks once for a route, then lets the physics follow it.</summary>
    protected void WalkTo(Vector3 where)
    {
        goal = where;
        repath = 1f;
        walking = false;

        // No wandering out of the extraction point.
        if (StayPut)
            return;

        // The start must lie within 2.5 m of the nav mesh and the goal within 2 m, or no route is
        // taken.
        if (!NavMesh.SamplePosition(transform.position, out var here, 2.5f, NavMesh.AllAreas))
            return;
        if (!NavMesh.SamplePosition(where, out var there, 2f, NavMesh.AllAreas))
            return;

        var route = new NavMeshPath();
        // Corner 0 is the start, so following begins at index 1. Fewer than two corners means
        // nowhere to go.
        if (!NavMesh.CalculatePath(here.position, there.position, NavMesh.AllAreas, route) || route.corners.Length < 2)
            return;

        path = route.corners;
        next = 1;
        walking = true;
    }

    protected void Stop() => walking = false;

    /// <summary>Nearest player the creature may try to walk to.</summary>
    protected PlayerAvatar NearestPlayer(float range, out float dist)
    {
        PlayerAvatar best = null;
        // Only players strictly closer than range count. With none, it returns null and dist stays
        // at range.
        dist = range;
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (!player || player.isDisabled || player.deadSet)
                continue;

            float d = Vector3.Distance(player.transform.position, transform.position);
            if (d < dist)
            {
                dist = d;
                best = player;
            }
        }
        return best;
    }

}
