/*
 * Once per generated level, the host waits two seconds and then decides, for each of SCP-914,
 * SCP-1162 and SCP-294 that has a prefab, whether to place it: always when the start-loot option
 * is on, otherwise by that machine's chance setting. Placement picks random path points outside
 * the truck, the start room and extraction rooms, finds the nearest vertical wall within 3 m and
 * stands the machine off it, facing into the room. If 40 picks fail, a plain free-floor search
 * with 30 more picks takes over.
 */
using System;
using UnityEngine;

namespace SCPItems;

internal class LevelExtras : MonoBehaviour
{
    /// <summary>
    /// The generator already handled; set before the host check, so clients also stop re-checking
    /// the same level every frame.
    /// </summary>
    private LevelGenerator done;

    private void Update()
    {
        LevelGenerator lg = LevelGenerator.Instance;
        if (lg == null || !lg.Generated || lg == this.done) return;  // Not generated yet, or already handled this one.
        this.done = lg;
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;  // Loot placement is the host's job.
        StartCoroutine(this.Place());
    }

    private System.Collections.IEnumerator Place()
    {
        yield return new WaitForSeconds(2f);
        if (Scp914.Prefab != null && (Plugin.SpawnLootAtStart.Value || UnityEngine.Random.value < Plugin.Machine914Chance.Value))
            TryPlaceAgainstWall(Scp914.Prefab, Scp914.PlaceHalf, "SCP-914");
        if (Scp1162.Prefab != null && (Plugin.SpawnLootAtStart.Value || UnityEngine.Random.value < Plugin.Machine1162Chance.Value))
            TryPlaceAgainstWall(Scp1162.Prefab, Scp1162.PlaceHalf, "SCP-1162");
        // Half-extents given inline; the 0.53 depth means a wall closer than 0.63 m is skipped.
        if (Scp294.Prefab != null && (Plugin.SpawnLootAtStart.Value || UnityEngine.Random.value < Plugin.Machine294Chance.Value))
            TryPlaceAgainstWall(Scp294.Prefab, new Vector3(0.58f, 1.12f, 0.53f), "SCP-294");
    }

    // By finding a wall rather than any floor point: ray out in several directions from a random room, then stand the machine one clear body depth off it, facing into the room.
    internal static bool TryPlaceAgainstWall(PrefabRef prefab, Vector3 half, string label)
    {
        System.Collections.Generic.List<LevelPoint> points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
        // With no points at all, this returns false without trying the floor fallback.
        if (points == null || points.Count == 0) return false;
        // Walls are searched on the Default layer only, while the overlap test later uses the
        // vision-obstruct mask.
        int mask = LayerMask.GetMask("Default"), obstruct = SemiFunc.LayerMaskGetVisionObstruct();
        for (int tries = 0; tries < 40; tries++)
        {
            LevelPoint pick = points[UnityEngine.Random.Range(0, points.Count)];
            if (pick == null || pick.Truck || pick.inStartRoom) continue;
            if (pick.Room != null && (pick.Room.Truck || pick.Room.Extraction)) continue;
            Vector3 at = pick.transform.position + Vector3.up * 0.5f;
            RaycastHit hit = default;
            // Starts as the ray length and shrinks to each accepted hit, so later rays only accept
            // closer walls and the closest qualifying wall wins.
            float nearest = 3f;
            // A random offset turns the whole fan of eight rays 45° apart; a start of 10 gives 10,
            // 55, 100 … 325 degrees.
            float start = UnityEngine.Random.Range(0f, 45f);
            for (int k = 0; k < 8; k++)
            {
                Vector3 d = Quaternion.Euler(0f, start + k * 45f, 0f) * Vector3.forward;
                if (!Physics.Raycast(at, d, out RaycastHit h, nearest, mask, QueryTriggerInteraction.Ignore)) continue;
                if (Mathf.Abs(h.normal.y) > 0.2f) continue;  // Only vertical faces.
                // A wall nearer than half the machine's depth plus 0.1 m leaves no room between
                // the point and the wall.
                if (h.distance < half.z + 0.1f) continue;
                hit = h; nearest = h.distance;
            }
            // The default hit has no collider, so this means no ray qualified for this point.
            if (hit.collider == null) continue;
            // Flattened so the machine stands upright even against a slightly tilted face.
            Vector3 n = hit.normal; n.y = 0f; n.Normalize();
            // Forward follows the wall normal, pointing away from the wall into the room.
            Quaternion rot = Quaternion.LookRotation(n);
            // The centre sits half a depth plus 3 cm out, leaving a 3 cm gap behind the back face.
            Vector3 spot = hit.point + n * (half.z + 0.03f);
            spot.y = pick.transform.position.y + 0.05f;  // Take the level's own floor height rather than the spot's.
            // Probe from 0.3 m above down 1 m; a spot with no floor under it is abandoned.
            if (!Physics.Raycast(spot + Vector3.up * 0.3f, Vector3.down, out RaycastHit floor, 1f, mask, QueryTriggerInteraction.Ignore)) continue;
            spot.y = floor.point.y + 0.03f;
            // The box centre is raised by half its height plus 5 cm, so its bottom clears the
            // floor and only real obstructions count.
            if (Physics.CheckBox(spot + Vector3.up * (half.y + 0.05f), half, rot, obstruct, QueryTriggerInteraction.Ignore)) continue;
            Build.Spawn(prefab, spot, rot);
            Plugin.Log.LogInfo("Placed " + label + " against a wall in this level.");
            return true;
        }
        // No clear wall found: fall back to any free floor point.
        return TryPlace(prefab, half, label);
    }

    // The old call, still here for the rare level with no usable wall point.
    internal static bool TryPlace(PrefabRef prefab, Vector3 half, string label)
    {
        System.Collections.Generic.List<LevelPoint> points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points == null || points.Count == 0) return false;
        int mask = SemiFunc.LayerMaskGetVisionObstruct();
        for (int tries = 0; tries < 30; tries++)
        {
            LevelPoint pick = points[UnityEngine.Random.Range(0, points.Count)];
            if (pick == null || pick.Truck || pick.inStartRoom) continue;
            if (pick.Room != null && (pick.Room.Truck || pick.Room.Extraction)) continue;
            // The integer range yields 0 to 3, so the rotation is 0, 90, 180 or 270 degrees.
            Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 4) * 90f, 0f);
            Vector3 at = pick.transform.position + Vector3.up * 0.05f;
            if (Physics.CheckBox(at + Vector3.up * (half.y + 0.05f), half, rot, mask, QueryTriggerInteraction.Ignore)) continue;  // Not already occupied there.
            Build.Spawn(prefab, at, rot);
            Plugin.Log.LogInfo("Placed " + label + " in this level.");
            return true;
        }
        Plugin.Log.LogInfo("No room found for " + label + " in this level.");
        return false;
    }
}
