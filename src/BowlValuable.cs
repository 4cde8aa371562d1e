/*
 * On the host or in singleplayer, this waits for the level to finish generating, spawns a random
 * number of candies at points spiralling around and above the bowl, and pins each one in place.
 * Fill adds a Seat per spawned candy and turns off that candy's collisions with the bowl.
 * FixedUpdate then moves each seated candy back to its stored bowl-local pose every physics step.
 * Once a candy is gone, dead or grabbed, FixedUpdate releases it and drops its seat, and OnDestroy
 * releases whatever is left. Release undoes both the collision ignore and the kinematic freeze.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace SCPItems;

/// <summary>
/// The Candy Bowl: on the host, it fills itself with a configured number of candies a little above
/// the rim and holds them in place until someone grabs one. Each candy is its own network object.
/// </summary>
internal class BowlValuable : MonoBehaviour
{
    /// <summary>The candies it owns, frozen in bowl-local space at the points they spawn at.</summary>
    private struct Seat
    {
        public PhysGrabObject candy;
        public Vector3 pos;
        public Quaternion rot;
    }

    /// <summary>
    /// Fill adds to this list, FixedUpdate removes from it and OnDestroy empties it; it only fills
    /// on the host because Fill only starts there.
    /// </summary>
    private readonly List<Seat> seats = new();

    private void Start()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel())
        {
            StartCoroutine(Fill());
        }
    }

    private void FixedUpdate()
    {
        if (seats.Count == 0 || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        // Walking backwards lets RemoveAt drop a seat without skipping the one after it.
        for (var idx = seats.Count - 1; idx >= 0; idx--)
        {
            var seat = seats[idx];
            // The null check comes first because a destroyed Unity object compares equal to null,
            // and reading its fields would then fail.
            if (seat.candy == null || seat.candy.dead || seat.candy.grabbed ||
                seat.candy.playerGrabbing.Count > 0)
            {
                Release(seat.candy);
                seats.RemoveAt(idx);
            }
            else
            {
                seat.candy.rb.isKinematic = true;
                // The stored pose is bowl-local, so converting it every step makes resting candies
                // follow the bowl when it is moved or carried.
                seat.candy.rb.MovePosition(transform.TransformPoint(seat.pos));
                seat.candy.rb.MoveRotation(transform.rotation * seat.rot);
            }
        }
    }

    private void OnDestroy()
    {
        foreach (var seat in seats)
        {
            Release(seat.candy);
        }

        seats.Clear();
    }

    private void IgnoreBowl(PhysGrabObject candy, bool ignore)
    {
        if (candy == null)
        {
            return;
        }

        // Every collider under the bowl is paired with every collider under the candy, because
        // Physics.IgnoreCollision works one pair at a time.
        var bowls = GetComponentsInChildren<Collider>();
        foreach (var piece in candy.GetComponentsInChildren<Collider>())
        {
            foreach (var bowl in bowls)
            {
                if (piece != null && bowl != null)
                {
                    Physics.IgnoreCollision(piece, bowl, ignore);
                }
            }
        }
    }

    private void Release(PhysGrabObject candy)
    {
        if (candy == null)
        {
            return;
        }

        // Restoring bowl collisions here matters: a freed candy would otherwise fall through the
        // bowl it came from.
        IgnoreBowl(candy, false);
        if (candy.rb != null)
        {
            candy.rb.isKinematic = false;
            candy.rb.detectCollisions = true;
        }
    }

    /// <summary>
    /// Waits for the level to finish generating, then spawns the mix a little above the rim.
    /// </summary>
    private IEnumerator Fill()
    {
        while (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            yield return new WaitForSeconds(0.25f);
        }

        yield return new WaitForSeconds(0.5f);

        // Random.Range with ints excludes its upper bound, hence the +1, and Mathf.Max keeps the
        // range from being empty. For example, min 3 and max 5 gives Range(3, 6), so 3 to 5
        // candies; min 5 and max 2 gives Range(5, 6), so always 5.
        var count = Random.Range(Plugin.BowlCandiesMin.Value, Mathf.Max(Plugin.BowlCandiesMin.Value, Plugin.BowlCandiesMax.Value) + 1);
        for (var i = 0; i < count; i++)
        {
            // Stepping about 2.4 radians per candy spreads successive candies around the circle
            // instead of lining them up.
            var angle = i * 2.4f;
            // i % 3 cycles 0, 1, 2, so i % 3 / 2f is 0, 0.5 or 1, and the radius is 0.05, 0.085 or
            // 0.12.
            var radius = 0.05f + 0.07f * (i % 3 / 2f);
            // i / 3 is integer division, so the height rises by 0.04 every three candies: i 0 to 2
            // sit at 0.05, and i 3 to 5 sit at 0.09.
            var position = new Vector3(Mathf.Cos(angle) * radius, 0.05f + i / 3 * 0.04f, Mathf.Sin(angle) * radius);
            var rotation = Quaternion.Euler(Random.Range(-25f, 25f), Random.Range(0f, 360f), Random.Range(-25f, 25f));

            var kind = Roll();
            // When a kind has no registered prefab, that slot spawns nothing and is skipped
            // without the short delay.
            if (CandyValuables.CandyPrefabs.TryGetValue(kind, out var prefab))
            {
                var spawned = Valuables.SpawnValuable(prefab, transform.TransformPoint(position),
                    transform.rotation * rotation);
                var candy = spawned != null ? spawned.GetComponent<PhysGrabObject>() : null;
                if (candy != null)
                {
                    IgnoreBowl(candy, true);
                    seats.Add(new Seat { candy = candy, pos = position, rot = rotation });
                }

                yield return new WaitForSeconds(0.05f);
            }
        }
    }

    /// <summary>
    /// Pink is tried first with its configured chance. Failing that, a second roll gives Red 24%,
    /// Green 24%, Yellow 24%, Blue 20% and Rainbow 8%.
    /// </summary>
    private static Candy Roll()
    {
        if (Random.value < Plugin.BowlPinkChance.Value)
        {
            return Candy.Pink;
        }

        var roll = Random.value;
        if (roll < 0.24f)
        {
            return Candy.Red;
        }

        if (roll < 0.48f)
        {
            return Candy.Green;
        }

        if (roll < 0.72f)
        {
            return Candy.Yellow;
        }

        if (roll < 0.92f)
        {
            return Candy.Blue;
        }

        return Candy.Rainbow;
    }
}
