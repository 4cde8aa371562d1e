using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace SCPItems;

// Mr. Deeds: SCP-662's pet. Ring the bell and he carries the nearest small or medium piece
// of loot to the extraction point, over the navmesh, and lets go of it there. He runs on a
// still body - the carried item takes no damage and doesn't slide around.
internal class Butler : MonoBehaviour
{
    /// <summary>
    /// This is set by the bell after a successful Carry.
    /// </summary>
    internal static PhysGrabObject? Last;

    PhysGrabObject? pgo;
    List<Vector3> path = null!;
    int next;
    /// <summary>
    /// The wait is a half-second pause before he starts moving.
    /// </summary>
    float age, stride, wait = Scp662.PickUpDelay;
    Vector3 carried;
    bool started;
    const float Height = 0.9f;

    // A door is a moveable object he can't go through: its hinge is loose and swings if shoved.
    PhysGrabHinge? door;
    Rigidbody? doorRb;
    readonly HashSet<PhysGrabHinge> stuckDoors = [];
    float doorWait, doorPush, doorSign, doorFrom, doorLog;

    // Something in his way: step round it beside the path, or lift him over it.
    float avoidScan, blockedFor, myRadius = -1f, myBelow = -1f;
    PhysGrabObject? sidestepped;

    // Find where he will take it: the active extraction point, or else the nearest one
    // still open.
    internal static bool Destination(Vector3 from, out Vector3 to)
    {
        to = default;
        var round = RoundDirector.instance;
        if (!round) return false;
        ExtractionPoint? extraction = round.extractionPointActive ? round.extractionPointCurrent : null;
        if (!extraction)
        {
            float nearest = float.MaxValue;
            foreach (var candidate in round.extractionPointList)
            {
                var ext = candidate ? candidate.GetComponent<ExtractionPoint>() : null;
                if (!ext || ext.currentState is ExtractionPoint.State.Complete or ExtractionPoint.State.Spawn
                    or ExtractionPoint.State.Surplus) continue;
                float d = Vector3.Distance(ext.transform.position, from);
                if (d < nearest) { nearest = d; extraction = ext; }
            }
        }
        if (!extraction) return false;
        to = extraction.extractionArea ? extraction.extractionArea.transform.position : extraction.transform.position;
        return true;
    }

    // Plan a route over the navmesh and hand the loot to him. Fails if there is nowhere to
    // go or no route.
    internal static bool Carry(PhysGrabObject loot, Vector3 to)
    {
        // The loot must lie within 3 units of the navmesh and the destination within 4, or there
        // is no route.
        if (!NavMesh.SamplePosition(loot.transform.position, out var from, 3, NavMesh.AllAreas)) return false;
        if (!NavMesh.SamplePosition(to, out var dest, 4, NavMesh.AllAreas)) return false;
        var nav = new NavMeshPath();
        if (!NavMesh.CalculatePath(from.position, dest.position, NavMesh.AllAreas, nav)
            || nav.status == NavMeshPathStatus.PathInvalid || nav.corners.Length == 0) return false;

        var butler = loot.gameObject.AddComponent<Butler>();
        butler.pgo = loot;
        // He first lifts the loot 0.4 up where it lies, then goes to the navmesh start at Height.
        // Corner 0 is skipped because it is that start.
        var points = new List<Vector3> { loot.transform.position + Vector3.up * 0.4f, from.position + Vector3.up * Height };
        for (int i = 1; i < nav.corners.Length; i++) points.Add(nav.corners[i] + Vector3.up * Height);
        butler.path = points;
        Plugin.Log.LogDebug($"SCP-662: carrying {loot.name} to extraction.");
        return true;
    }

    void FixedUpdate()
    {
        // Only the master client or a single player moves the loot; anywhere else the component
        // removes itself.
        if (!pgo || pgo.dead || !pgo.rb || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            Destroy(this); return;   // gone - extracted, broken, or a new round
        }
        age += Time.fixedDeltaTime;
        // He lets go when a player takes hold of it, after 120 seconds, or once the last point is
        // reached.
        if (pgo.playerGrabbing.Count > 0 || age > 120 || next >= path.Count)
        {
            LetGo(); return;         // picked up, nowhere to go, or arrived
        }
        if (wait > 0) { wait -= Time.fixedDeltaTime; return; }
        // Both overrides are renewed every step, so they lapse soon after he stops.
        pgo.OverrideKinematic(0.3f);                 // still while he carries it
        pgo.OverrideIndestructible(0.5f);            // and undamaged

        // The path position is kept in carried, apart from the body, so the bob never builds up in
        // it.
        if (!started) { carried = pgo.rb.position; started = true; }

        // A door across his path: work it open first.
        if (Doors(carried, path[next])) { pgo.rb.MovePosition(carried); return; }

        // Something in the way: step round it, or lift him over it.
        if (Avoid(carried)) { pgo.rb.MovePosition(carried); return; }

        var position = carried;
        var target = path[next];
        float step = Plugin.BellSpeed.Value * Time.fixedDeltaTime;
        // He snaps onto the point when it is within one step, so he doesn't overshoot it. At speed
        // 2 and a 0.02 s step, that step is 0.04.
        if (Vector3.Distance(position, target) <= step) { position = target; next++; }
        else position = Vector3.MoveTowards(position, target, step);

        var move = position - carried; move.y = 0;
        carried = position;
        var look = target - carried; look.y = 0;
        var rotation = look.sqrMagnitude > 1e-4f
            ? Quaternion.Slerp(pgo.rb.rotation, Quaternion.LookRotation(look), Time.fixedDeltaTime * 2) : pgo.rb.rotation;
        // The stride advances by pi for every 0.35 units moved, so the bob of at most 0.03 peaks
        // once per 0.35 units.
        stride += move.magnitude / 0.35f * Mathf.PI;
        float bob = move.sqrMagnitude > 0 ? Mathf.Abs(Mathf.Sin(stride)) * 0.03f : 0;
        pgo.rb.MovePosition(carried + Vector3.up * bob);
        pgo.rb.MoveRotation(rotation);
    }

    // The navmesh goes through doors, so he would walk into one. Anything there that swings
    // is pushed open first; if it won't open, he stops trying and carries on.
    bool Doors(Vector3 at, Vector3 target)
    {
        var direction = target - at; direction.y = 0;
        if (direction.sqrMagnitude < 1e-4f) return false;
        direction.Normalize();

        if (door && (door.dead || door.broken || !door.joint || !doorRb)) door = null;
        if (!door)
        {
            // This probes 1.8 units ahead with a 0.45 radius, on all layers.
            foreach (var hit in Physics.OverlapCapsule(at, at + direction * 1.8f, 0.45f, ~0, QueryTriggerInteraction.Ignore))
            {
                var found = hit.GetComponentInParent<PhysGrabHinge>();
                if (!found || found.dead || found.broken || !found.joint || stuckDoors.Contains(found)) continue;
                // A door is picked only below 60 degrees, but he pushes it up to 70, so one he
                // starts on ends past the point of counting as open.
                if (Mathf.Abs(found.joint.angle) >= 60) continue;     // already open
                var body = found.GetComponent<Rigidbody>();
                if (!body) continue;
                door = found; doorRb = body; doorWait = doorPush = doorSign = 0;
                Plugin.Log.LogInfo($"SCP-662: door ahead: {found.name}, angle {found.joint.angle:0}, closed {found.closed}, kinematic {body.isKinematic}");
                break;
            }
            if (!door) return false;
        }

        // Through it once it is behind him.
        var offset = doorRb!.worldCenterOfMass - at; offset.y = 0;
        // The offset isn't normalised, so this means the centre of mass is more than 0.6 units
        // behind him along his heading.
        if (Vector3.Dot(offset, direction) < -0.6f)
        {
            Plugin.Log.LogInfo($"SCP-662: through {door.name}");
            door = null; return false;
        }

        // Keep it from closing and swing it open on its hinge.
        door.closeDisableTimer = 1;          // hold it open while he is against it
        float angle = Mathf.Abs(door.joint!.angle);
        if (angle < 70)
        {
            var axis = door.transform.TransformDirection(door.joint.axis).normalized;
            if (doorSign == 0)
            {
                // The way that carries its centre of mass on the way he wants to go.
                var arm = doorRb.worldCenterOfMass - door.hingePoint.position;
                // The sign makes the spin carry the centre of mass the way he is heading.
                doorSign = Vector3.Dot(Vector3.Cross(arm, direction), axis) < 0 ? -1 : 1;
                doorFrom = door.joint.angle;
            }
            doorPush += Time.fixedDeltaTime;
            // If the angle moves under 5 degrees in 0.8 s, he pushes the other way.
            if (doorPush > 0.8f && Mathf.Abs(door.joint.angle - doorFrom) < 5)
            {
                // Stopped though it isn't open: the way is wrong, or it is held elsewhere.
                doorSign = -doorSign; doorPush = 0; doorFrom = door.joint.angle;
            }
            doorRb.WakeUp();
            doorRb.angularVelocity = axis * doorSign * 2.5f;
            if ((doorLog -= Time.fixedDeltaTime) <= 0)
            {
                doorLog = 0.5f;
                Plugin.Log.LogInfo($"SCP-662: pushing {door.name}: angle {door.joint.angle:0}, closed {door.closed}, kinematic {doorRb.isKinematic}, way {doorSign}");
            }
        }
        // A door blocks him only while under 50 degrees and within 1.1 units. After 4 s it goes
        // into stuckDoors and is never tried again on this carry.
        if (angle < 50 && offset.magnitude <= 1.1f)
        {
            doorWait += Time.fixedDeltaTime;
            if (doorWait <= 4) return true;     // stand and wait for it
            Plugin.Log.LogInfo($"SCP-662: gave up on {door.name} (angle {door.joint.angle:0})");
            stuckDoors.Add(door); door = null;
        }
        return false;
    }

    // The combined bounds of the colliders of an object, in the world.
    static bool Bounds(Component c, out Bounds bounds)
    {
        bool any = false; bounds = default;
        foreach (var col in c.GetComponentsInChildren<Collider>())
        {
            if (!col || col.isTrigger || !col.enabled) continue;
            if (!any) { bounds = col.bounds; any = true; } else bounds.Encapsulate(col.bounds);
        }
        return any;
    }

    bool Mine(Collider c) => c.GetComponentInParent<PhysGrabObject>() == pgo;
    bool Clear(Vector3 from, Vector3 to, float r)
    {
        var span = to - from;
        foreach (var hit in Physics.SphereCastAll(from, r, span, span.magnitude, ~0, QueryTriggerInteraction.Ignore))
        {
            if (Mine(hit.collider) || hit.collider.GetComponentInParent<PlayerAvatar>()
                || hit.collider.GetComponentInParent<PlayerController>()) continue;
            return false;
        }
        return true;
    }

    bool Avoid(Vector3 at)
    {
        // His radius is the wider horizontal half-extent, clamped to 0.08 to 0.45, or 0.2 if he
        // has no colliders.
        if (myRadius < 0) myRadius = Bounds(pgo!, out var own) ? Mathf.Clamp(Mathf.Max(own.extents.x, own.extents.z), 0.08f, 0.45f) : 0.2f;
        // He scans every 0.15 s and keeps the last verdict in between.
        if ((avoidScan -= Time.fixedDeltaTime) > 0) return blockedFor > 0;
        avoidScan = 0.15f;

        var direction = path[next] - at; direction.y = 0;
        float span = Mathf.Min(1.3f, direction.magnitude + 0.2f);
        if (direction.sqrMagnitude < 4e-4f) { blockedFor = 0; return false; }
        direction.Normalize();

        PhysGrabObject? blocker = null; float nearest = float.MaxValue;
        foreach (var hit in Physics.SphereCastAll(at, myRadius * 0.9f, direction, span, ~0, QueryTriggerInteraction.Ignore))
        {
            var item = hit.collider.GetComponentInParent<PhysGrabObject>();
            // Doors, tumbling players, enemies and anything held are not treated as obstacles.
            if (!item || item == pgo || item.dead
                || item.GetComponent<PhysGrabHinge>() || item.GetComponent<PlayerTumble>()
                || item.GetComponent<EnemyRigidbody>() || item.playerGrabbing.Count > 0) continue;
            if (hit.distance < nearest) { nearest = hit.distance; blocker = item; }
        }
        // A blocker he has already handled is ignored, so he doesn't keep detouring round it.
        if (!blocker || blocker == sidestepped) { blockedFor = 0; return false; }
        if (!Bounds(blocker, out var box)) { blockedFor = 0; return false; }

        var center = box.center; center.y = at.y;
        var side = Vector3.Cross(Vector3.up, direction).normalized;
        float reach = Mathf.Max(box.extents.x, box.extents.z) + myRadius + 0.15f;
        // He tries the side away from the blocker's centre first.
        foreach (float way in Vector3.Dot(center - at, side) > 0 ? (float[])[-1, 1] : [1, -1])
        {
            var aside = center + side * way * reach;
            // The side point needs navmesh within 0.6 below it.
            if (!NavMesh.SamplePosition(aside - Vector3.up * Height, out var ground, 0.6f, NavMesh.AllAreas)) continue;
            aside = ground.position + Vector3.up * Height;
            if (!Clear(at, aside, myRadius * 0.8f) || !Clear(aside, path[next], myRadius * 0.8f)) continue;
            // Inserting at next makes the detour come before the current target.
            path.Insert(next, aside); sidestepped = blocker; blockedFor = 0;
            return false;
        }

        // Nowhere to the side: lift him over it.
        if (myBelow < 0) myBelow = Bounds(pgo!, out var own2) ? Mathf.Max(0, pgo!.rb.position.y - own2.min.y) : 0.2f;
        // myBelow is how far the object reaches below its body position. He is lifted so his
        // bottom clears the top of the blocker by 0.15.
        float over = Mathf.Max(at.y, box.max.y + myBelow + 0.15f);
        float across = Mathf.Abs(Vector3.Dot(box.extents, new Vector3(Mathf.Abs(direction.x), 0, Mathf.Abs(direction.z)))) + myRadius + 0.3f;
        var up = new Vector3(at.x, over, at.z);
        var above = center + direction * across; above.y = over;
        if (Clear(at, up, myRadius * 0.8f) && Clear(up, above, myRadius * 0.8f))
        {
            // Both are inserted at next, so up is visited before above.
            path.Insert(next, above); path.Insert(next, up); sidestepped = blocker; blockedFor = 0;
            Plugin.Log.LogInfo($"SCP-662: lifting over {blocker.name}");
            return false;
        }

        blockedFor += 0.15f;
        // After 1.5 s of scans, which is ten, he treats the blocker as passed and pushes on.
        if (blockedFor > 1.5f) { sidestepped = blocker; blockedFor = 0; return false; }
        return true;
    }

    void LetGo()
    {
        if (pgo && pgo.rb)
        {
            // The item stays indestructible for one more second after release, while the kinematic
            // override is dropped so it falls.
            pgo.OverrideIndestructible(1f);
            pgo.OverrideKinematic(0f);
        }
        Destroy(this);
    }
}
