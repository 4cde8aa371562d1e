using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SCPItems
{
    /// <summary>
    /// SCP-131: two small hovering orbs. They wander, follow a player they can see, circle that player up close,
    /// and squeak as an alarm while a monster is within reach.
    /// </summary>
    internal class Scp131 : Creature
    {
        internal static PrefabRef PrefabA, PrefabB;
        private static AudioClip squeak, chirp;

        private Transform eye;
        /// <summary>
        /// The first quiet chirp comes no sooner than 15 s after the orb starts counting on the
        /// host.
        /// </summary>
        private float think, scan, squeakIn, chirpIn = 15f, blink, wide;
        private int side;
        private bool alarm;
        private Vector3 lookAt;
        private Collider[] mine;

        /// <summary>
        /// A negative bobPhase means not yet rolled. A NaN eyeLevel means no circling height, so
        /// the default hover applies. eyeCheck starts at 0 so the first step samples at once.
        /// </summary>
        private float bobPhase = -1f, eyeLevel = float.NaN, eyeCheck;

        private string label;
        private PlayerAvatar followed;
        /// <summary>
        /// This is far in the past, so the memory window starts out expired.
        /// </summary>
        private float followedSeen = -99f;
        private Vector3 seenAt;

        /// <summary>How long a player stays followed after the orb loses sight of them.</summary>
        private const float Memory = 8f;

        private PlayerAvatar circling;
        private float spotCheck;
        private Vector3 spot;

        protected override float Speed => Plugin.PodSpeed.Value;

        protected override float SettleTime => 0.3f;

        internal static void BuildAndRegister()
        {
            PrefabA = Make("Valuable SCP-131-A", "scp131a_body");
            PrefabB = Make("Valuable SCP-131-B", "scp131b_body");
        }

        private static PrefabRef Make(string name, string body)
        {
            var part = Build.Loot(name, Build.SmallLoot,
                [body, "scp131_eye"], ValuableVolume.Type.Small,
                Plugin.PodValueMin.Value, Plugin.PodValueMax.Value, 0.95f, 1f);
            Build.Feel(part, "Light++", "Strong", "Plastic Medium");

            part.AddComponent<Scp131>();
            return Build.RegisterLoot(part, false);
        }

        protected override void Awake()
        {
            base.Awake();
            var model = transform.Find("SL Model");
            if (model)
            {
                // Pivot at the iris so the eye turns on the spot.
                eye = Pivot(model.Find("scp131_eye"), new Vector3(0f, 0.1495f, 0.0242f));
            }

            // B gets +1 and A gets -1. This mirrors the alarm side offset and the orbit start
            // angle and direction, so the pair split to opposite sides.
            side = name.Contains("-B") ? 1 : -1;
            // The clips are static, so they are generated once and shared by every orb.
            if (!squeak)
            {
                // The squeak is two 0.09 s notes gliding from 1300 to 2600 Hz. The chirp is a
                // single 0.07 s note.
                squeak = Chirp(2, 1300f, 2600f, 0.09f);
                chirp = Chirp(1, 1800f, 2300f, 0.07f);
            }
        }

        /// <summary>
        /// Puts a new parent at the given local point and moves the part under it, keeping its world position,
        /// so rotating the returned transform turns the part about that point.
        /// </summary>
        private static Transform Pivot(Transform part, Vector3 centre)
        {
            if (!part)
            {
                return null;
            }
            // The pivot takes the part's layer so layer masks treat it like the part.
            var pivot = new GameObject(part.name + " Pivot") { layer = part.gameObject.layer }.transform;
            // The pivot is placed in the part's parent space. The part is then re-parented keeping
            // its world position, so nothing visibly moves.
            pivot.SetParent(part.parent, false);
            pivot.localPosition = centre;
            part.SetParent(pivot, true);
            return pivot;
        }

        protected override void FixedUpdate()
        {
            // Orbit runs before the base update in the same step. It clears steering first, so a
            // steer never outlives the step in which circling stops.
            Orbit();
            base.FixedUpdate();

            if (!IsHost || !SemiFunc.RunIsLevel() || !physGrabObject || !physGrabObject.rb)
            {
                return;
            }
            var body = physGrabObject.rb;
            if (Held || body.isKinematic || InCart)
            {
                return;
            }

            // These are cached once, including inactive colliders, so the orb's own hits can be
            // skipped in Nearest and CanSee.
            mine ??= GetComponentsInChildren<Collider>(true);
            if (bobPhase < 0f)
            {
                // A random phase keeps the two orbs from bobbing in step.
                bobPhase = Random.Range(0f, 10f);
            }

            // Its own level: the floor below it and the ceiling above, whichever is lower, with head room.
            bool floorFound;
            // The ray starts 0.3 m up so it still finds the floor when the body sits low. With no
            // floor within 3.5 m, the step adds no lift and leaves the orb to physics.
            float floor = Nearest(body.position + Vector3.up * 0.3f, Vector3.down, 3.5f, out floorFound);
            if (!floorFound)
            {
                return;
            }
            bool roofFound;
            float roof = Nearest(body.position, Vector3.up, 3f, out roofFound);

            // While circling someone, hover at their eye height above the floor under them.
            if ((eyeCheck -= Time.fixedDeltaTime) <= 0f)
            {
                // The circled player's height is resampled every 0.25 s rather than every step.
                eyeCheck = 0.25f;
                var player = circling && !circling.isDisabled ? circling : null;
                if (player)
                {
                    float theirFloor = Nearest(player.transform.position + Vector3.up * 0.3f, Vector3.down, 3f, out bool theirFloorFound);
                    // The target is the floor under the player plus their eye offset, clamped to
                    // 0.5–1.8, minus 0.06. For example, a floor at y = 0 with eyes 1.6 m up gives
                    // 1.54. Without a floor under them within 3 m, it falls back to the normal
                    // hover.
                    eyeLevel = theirFloorFound
                        ? theirFloor + Mathf.Clamp(Eyes(player).y - player.transform.position.y, 0.5f, 1.8f) - 0.06f
                        : float.NaN;
                }
                else
                {
                    eyeLevel = float.NaN;
                }
            }
            float eyes = float.IsNaN(eyeLevel) ? floor + Plugin.PodHover.Value : eyeLevel;
            eyes = Mathf.Min(eyes, floor + 2.2f); // a ceiling above is not a height he travels at
            if (roofFound)
            {
                eyes = Mathf.Min(eyes, roof - 0.3f); // never above the roof you are under
            }
            // The floor + 0.15 minimum wins over the roof limit. The bob adds ±0.04 m with a
            // period of about 2.9 s.
            eyes = Mathf.Max(eyes, floor + 0.15f) + Mathf.Sin((Time.time + bobPhase) * 2.2f) * 0.04f;

            float error = eyes - body.position.y;
            float rise = body.linearVelocity.y;
            // This is a spring-damper. The error is clamped to ±0.8 m, so the spring part is
            // capped at 32 m/s², and vertical speed is damped at 8 per m/s. For example, 0.5 m low
            // and still gives 20 m/s² upward.
            var lift = Vector3.up * (Mathf.Clamp(error, -0.8f, 0.8f) * 40f - rise * 8f);
            if (body.useGravity)
            {
                lift -= Physics.gravity; // constant support against gravity
            }
            body.AddForce(lift, ForceMode.Acceleration);

            // Not free to move: damp sideways sliding and spin.
            if (!Free)
            {
                var slide = body.linearVelocity;
                slide.y = 0f;
                body.AddForce(-slide * 5f, ForceMode.Acceleration);
                // At a 0.02 s step, this keeps 88% of the spin each step.
                body.angularVelocity *= 1f - Mathf.Min(1f, Time.fixedDeltaTime * 6f);
            }

        }

        private static Vector3 Eyes(PlayerAvatar player) =>
            player.PlayerVisionTarget && player.PlayerVisionTarget.VisionTransform
                ? player.PlayerVisionTarget.VisionTransform.position
                : player.transform.position + Vector3.up * 1.4f;

        /// <summary>
        /// The height of the nearest surface along a ray, ignoring the orb's own colliders and players.
        /// </summary>
        private float Nearest(Vector3 from, Vector3 dir, float range, out bool found)
        {
            // When nothing is hit, found stays false and 0 is returned, so callers must check
            // found. best shrinks so the nearest hit wins whatever order RaycastAll returns.
            float at = 0f, best = range;
            found = false;
            foreach (var hit in Physics.RaycastAll(from, dir, range, ~0, QueryTriggerInteraction.Ignore))
            {
                // Players are skipped so a player under or over the orb is not taken for floor or
                // roof.
                if (hit.distance >= best || System.Array.IndexOf(mine, hit.collider) >= 0 ||
                    hit.collider.GetComponentInParent<PlayerAvatar>() || hit.collider.GetComponentInParent<PlayerController>())
                {
                    continue;
                }
                best = hit.distance;
                at = hit.point.y;
                found = true;
            }
            return at;
        }

        private void Update()
        {
            Look();

            if (physGrabObject && physGrabObject.grabbedLocal && ItemInfoUI.instance)
            {
                // This is built once. For example, "Valuable SCP-131-A(Clone)" becomes
                // "SCP-131-A". The label is only shown to the local grabber.
                label ??= name.Replace("(Clone)", "").Replace("Valuable ", "").Trim();
                ItemInfoUI.instance.ItemInfoText(null, label, false);
            }

            if (!IsHost || !SemiFunc.RunIsLevel())
            {
                return;
            }

            // Watch runs every 0.3 s, and Watch's think countdown subtracts the same 0.3.
            if ((scan -= Time.deltaTime) <= 0f)
            {
                scan = 0.3f;
                Watch();
            }
            // squeakIn only counts down during an alarm. Watch sets it to 0 when an alarm starts.
            if (alarm && (squeakIn -= Time.deltaTime) <= 0f)
            {
                squeakIn = Random.Range(1.6f, 2.6f);
                if (SemiFunc.IsMultiplayer())
                    photonView.RPC(nameof(SqueakRPC), RpcTarget.All, true);
                else
                    SqueakRPC(true);
            }

            // The quiet chirp, now and then, while there is no alarm.
            if (!alarm && (chirpIn -= Time.deltaTime) <= 0f)
            {
                chirpIn = Random.Range(18f, 40f);
                if (SemiFunc.IsMultiplayer())
                    photonView.RPC(nameof(SqueakRPC), RpcTarget.All, false);
                else
                    SqueakRPC(false);
            }
        }

        /// <summary>
        /// Runs every 0.3 s: raises the alarm at the nearest visible monster within warning range, then,
        /// while free, moves away from that monster, circles a player close by, or follows or wanders.
        /// </summary>
        private void Watch()
        {
            // This uses the same eye height as CanSee.
            var from = transform.position + Vector3.up * 0.15f;

            var watched = Vector3.zero;
            // at starts as the warning range and shrinks to each accepted monster's distance, so
            // the nearest visible one wins.
            float at = Plugin.PodWarnRange.Value;
            bool danger = false;

            if (EnemyDirector.instance != null)
            {
                foreach (var enemy in EnemyDirector.instance.enemiesSpawned)
                {
                    var centre = enemy && enemy.Spawned && enemy.Enemy ? enemy.Enemy.CenterTransform : null;
                    if (!centre)
                    {
                        continue;
                    }

                    var spot = centre.position;
                    var distance = Vector3.Distance(spot, from);
                    if (distance >= at)
                    {
                        continue;
                    }

                    // A monster behind a wall does not count; its own body in the way does not hide it.
                    if (Physics.Linecast(from, spot, out var cover, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore) &&
                        !cover.transform.IsChildOf(enemy.transform))
                    {
                        continue;
                    }

                    at = distance;
                    watched = spot;
                    danger = true;
                }
            }

            // The RPC is sent only when the alarm flips, or when the monster has moved more than
            // 0.5 m from the last sent point.
            if (danger != alarm || danger && Vector3.Distance(watched, lookAt) > 0.5f)
            {
                // A new alarm squeaks right away.
                if (danger && !alarm)
                {
                    squeakIn = 0f;
                }
                if (SemiFunc.IsMultiplayer())
                    photonView.RPC(nameof(AlarmRPC), RpcTarget.All, danger, watched);
                else
                    AlarmRPC(danger, watched);
            }

            // This runs before the Free check so the follow memory stays current even while the
            // orb cannot move.
            var player = Noticed(Plugin.PodFollowRange.Value, out float dist, out bool fresh);
            if (!Free)
            {
                return;
            }
            if (alarm)
            {
                // Move away from the monster, to the far side of the player if there is one, a little off to its side.
                var awayFrom = transform.position - watched;
                awayFrom.y = 0f;
                facing = -awayFrom.normalized;
                // It goes 1.2 m past the player on the side away from the monster, shifted 0.4 m
                // sideways, with A and B on opposite sides. With no player, it goes 3 m straight
                // away.
                var target = player
                    ? player.transform.position + (player.transform.position - watched).normalized * 1.2f +
                      Vector3.Cross(Vector3.up, awayFrom.normalized) * 0.4f * side
                    : transform.position + awayFrom.normalized * 3f;
                WalkTo(target);
                return;
            }

            facing = Vector3.zero;
            // Circle a player who is close, seen just now, and whose eyes reach the orb.
            if (player && fresh && dist < 4f && CanSee(player))
            {
                circling = player;
                Stop();
                return;
            }
            circling = null;

            // A new move is chosen every 1–2.5 s. In between, Watch only updates the alarm and the
            // circling.
            if ((think -= 0.3f) > 0f)
            {
                return;
            }
            think = Random.Range(1f, 2.5f);
            if (player && fresh)
            {
                // It stops 1.5 m short of the player, on the orb's side.
                WalkTo(player.transform.position + (transform.position - player.transform.position).normalized * 1.5f);
            }
            else if (player)
            {
                // Remembered but not seen: go to where he was last seen.
                WalkTo(seenAt);
            }
            else if (Random.value < 0.3f)
            {
                // Each decision has a 30% chance to wander 1–3 m in a random level direction.
                // Otherwise the orb stays put.
                WalkTo(transform.position + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(1f, 3f));
            }
        }

        /// <summary>
        /// Whether nothing that blocks vision lies between the orb and the player's eyes, ignoring the orb's own
        /// colliders and any player body.
        /// </summary>
        private bool CanSee(PlayerAvatar player)
        {
            var from = transform.position + Vector3.up * 0.15f;
            var to = Eyes(player);

            // Every hit is examined so the orb's own and players' colliders can be passed over
            // instead of blocking.
            foreach (var hit in Physics.RaycastAll(from, to - from, Vector3.Distance(from, to),
                         SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            {
                var collider = hit.collider;
                if (mine != null && System.Array.IndexOf(mine, collider) >= 0)
                {
                    continue;
                }

                if (collider.GetComponentInParent<PlayerAvatar>() || collider.GetComponentInParent<PlayerController>() || collider.GetComponentInParent<PlayerTumble>())
                {
                    continue;
                }

                return false;
            }
            return true;
        }

        /// <summary>
        /// The nearest living player in range that the orb can see (fresh); failing that, the last one seen,
        /// for <see cref="Memory"/> seconds after.
        /// </summary>
        private PlayerAvatar Noticed(float range, out float dist, out bool fresh)
        {
            PlayerAvatar nearest = null;
            dist = range;
            fresh = false;
            foreach (var player in SemiFunc.PlayerGetList())
            {
                if (!player || player.isDisabled || player.deadSet)
                {
                    continue;
                }

                var distance = Vector3.Distance(player.transform.position, transform.position);
                // Only players closer than the best so far are raycast.
                if (distance < dist && CanSee(player))
                {
                    dist = distance;
                    nearest = player;
                }
            }

            if (nearest)
            {
                fresh = true;
                followed = nearest;
                followedSeen = Time.time;
                seenAt = nearest.transform.position;
                return nearest;
            }
            // A remembered player is returned with fresh false and a current distance. Once they
            // expire, die or are disabled, they are forgotten.
            if (followed && !followed.isDisabled && !followed.deadSet && Time.time - followedSeen < Memory)
            {
                dist = Vector3.Distance(followed.transform.position, transform.position);
                return followed;
            }
            followed = null;
            return null;
        }

        /// <summary>
        /// Circling the player: every 0.15 s a spot on a ring around them is picked that their eyes can see,
        /// and the orb steers towards it while facing the player and keeping a little room from them.
        /// </summary>
        private void Orbit()
        {
            steering = false;
            if (!IsHost || alarm || StayPut || !circling || circling.isDisabled || !Free || !physGrabObject || !physGrabObject.rb)
            {
                return;
            }
            var body = physGrabObject.rb;
            float dt = Time.fixedDeltaTime;

            var centre = circling.transform.position;
            // The centre is taken at the orb's height so the ring and the spacing are level.
            centre.y = body.position.y;

            if ((spotCheck -= dt) <= 0f)
            {
                spotCheck = 0.15f;
                // The radius sways between 1.25 and 1.75 m. The ring start turns at 18° per
                // second, and B starts 180° opposite A.
                float radius = 1.5f + Mathf.Sin(Time.time * 0.35f + bobPhase) * 0.25f;
                float ofs = Time.time * 18f + (side > 0f ? 180f : 0f);
                var eyes = Eyes(circling);
                int mask = SemiFunc.LayerMaskGetVisionObstruct();
                spot = centre;
                // Up to 9 candidates are tried, 20° apart, across 160° in the orb's own direction.
                // If all are blocked within 0.9 m, spot stays at the player's centre, and only the
                // push-away below acts.
                for (int step = 0; step < 9; step++)
                {
                    float heading = (ofs + step * 20f * side) * Mathf.Deg2Rad;
                    var candidate = centre + new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading)) * radius;

                    // Must be in sight of the player's eyes: too close a blocker skips the point, a farther one
                    // pulls it in front of the blocker.
                    if (Physics.SphereCast(eyes, 0.15f, candidate - eyes, out var blocked, Vector3.Distance(eyes, candidate),
                            mask, QueryTriggerInteraction.Ignore))
                    {
                        if (blocked.distance < 0.9f)
                        {
                            continue;
                        }
                        // The point is pulled to 0.25 m short of the blocker, back at the orb's
                        // height.
                        candidate = eyes + (candidate - eyes).normalized * (blocked.distance - 0.25f);
                        candidate.y = body.position.y;
                    }

                    spot = candidate;
                    break;
                }
            }

            var offset = spot - body.position;
            offset.y = 0f;
            // The speed is 2.2 per metre of gap, capped at Speed.
            var desired = Vector3.ClampMagnitude(offset * 2.2f, Speed);

            // Keep a little room from the player.
            var away = body.position - centre;
            away.y = 0f;
            if (away.magnitude < 1f)
            {
                // The push rises to 5 m/s at zero distance. For example, at 0.6 m it is 2 m/s.
                desired += away.normalized * (1f - away.magnitude) * 5f;
            }

            var wanted = body.linearVelocity;
            wanted.y = 0f;
            // At a 0.02 s step, this closes 10% of the gap to the desired velocity each step.
            steer = Vector3.Lerp(wanted, desired, dt * 5f);
            steering = true;
            var toCentre = centre - body.position;
            toCentre.y = 0f;
            // When the orb is almost over the player, it keeps its last facing rather than
            // normalising a near-zero vector.
            facing = toCentre.sqrMagnitude > 0.01f ? toCentre.normalized : facing;
        }

        [PunRPC]
        public void AlarmRPC(bool on, Vector3 at, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }
            alarm = on;
            lookAt = at;
        }

        [PunRPC]
        public void SqueakRPC(bool loud, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }

            SlAssets.Play(loud ? squeak : chirp, transform.position, transform, loud ? 0.9f : 0.4f, loud ? 18f : 8f);
            if (loud)
            {
                // A loud squeak widens the eye fully. Look then eases it back toward 0.6 while the
                // alarm lasts.
                wide = 1f;
            }
        }

        private void Look()
        {
            if (!eye)
            {
                return;
            }
            float dt = Time.deltaTime;
            // wide changes at 1.5 per second. The eye scales by 1 + 0.12 × wide, so at most 1.12.
            wide = Mathf.MoveTowards(wide, alarm ? 0.6f : 0f, dt * 1.5f);

            var aim = Quaternion.identity;

            if (alarm)
            {
                // Look toward the monster unless it is well behind, turning at most 40 degrees.
                var toward = eye.parent.InverseTransformDirection((lookAt - eye.position).normalized);
                // A z above -0.5 keeps targets within about 120° of forward.
                if (toward.z > -0.5f)
                {
                    aim = Quaternion.RotateTowards(Quaternion.identity, Quaternion.LookRotation(toward), 40f);
                }
            }
            eye.localRotation = Quaternion.Slerp(eye.localRotation, aim, dt * 10f);

            // A quick blink every few seconds.
            if ((blink -= dt) < 0f)
            {
                // During an alarm the blink comes every 6 s. Otherwise the gap is random.
                blink = alarm ? 6f : Random.Range(2.5f, 6f);
            }
            // shut rises from 0 to 1 and back over the last 0.12 s, peaking at 0.06. At the peak,
            // the height drops to 10%.
            float shut = blink < 0.12f ? 1f - Mathf.Abs(blink - 0.06f) / 0.06f : 0f;
            float spread = 1f + 0.12f * wide;
            eye.localScale = new Vector3(spread, spread * (1f - 0.9f * shut), spread);
        }

        /// <summary>
        /// A generated chirp: a number of short gliding notes, the second one pitched a little higher.
        /// </summary>
        private static AudioClip Chirp(int count, float from, float to, float each)
        {
            int rate = 24000;
            // Each note gets a 0.05 s gap, plus 0.02 s of tail. For two 0.09 s notes this is 24000
            // × 0.25 = 6000 samples.
            int total = (int)(rate * (each * count + 0.05f * (count - 1) + 0.02f));
            var samples = new float[total];
            float phase = 0f;
            for (int i = 0; i < total; i++)
            {
                float t = (float)i / rate;
                float slot = each + 0.05f;
                int note = (int)(t / slot);
                float seg = t - note * slot;
                if (note >= count || seg > each)
                {
                    samples[i] = 0;
                    continue;
                }

                // Only note index 1 is raised by 15%.
                float pitch = Mathf.Lerp(from, to, seg / each) * (note == 1 ? 1.15f : 1f);
                // The phase is accumulated, not taken from t, so the glide has no jumps.
                phase += 2 * Mathf.PI * pitch / rate;
                float envelope = Mathf.Sin(Mathf.PI * seg / each); // fades over each note
                // This is the fundamental plus an octave at lower weight, with the peak at most
                // 0.54.
                samples[i] = (Mathf.Sin(phase) * 0.7f + Mathf.Sin(phase * 2f) * 0.2f) * envelope * 0.6f;
            }
            var clip = AudioClip.Create("SCP-131 chirp", total, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }

    /// <summary>
    /// Once a level has generated, places a pair of SCP-131 by chance at a random path point outside the truck,
    /// the start room and extraction rooms.
    /// </summary>
    internal class PodSpawner : MonoBehaviour
    {
        /// <summary>
        /// The generator is remembered before the host check, so every peer handles each generated
        /// level only once.
        /// </summary>
        private LevelGenerator done;

        private void Update()
        {
            var level = LevelGenerator.Instance;
            if (!level || !level.Generated || level == done)
            {
                return;
            }
            done = level;
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
            {
                return;
            }

            StartCoroutine(Place());
        }

        private System.Collections.IEnumerator Place()
        {
            yield return new WaitForSeconds(2.5f);
            if (Scp131.PrefabA == null || Scp131.PrefabB == null)
            {
                yield break;
            }
            // PodAlwaysSpawn skips the roll. Otherwise the pair appears with chance PodChance.
            if (!Plugin.PodAlwaysSpawn.Value && Random.value >= Plugin.PodChance.Value)
            {
                yield break;
            }

            var points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
            if (points == null || points.Count == 0)
            {
                yield break;
            }

            // Up to 30 random points are tried. If none fits, nothing is placed and nothing is
            // logged.
            for (int tries = 0; tries < 30; tries++)
            {
                var point = points[Random.Range(0, points.Count)];
                if (!point || point.Truck || point.inStartRoom)
                {
                    continue;
                }
                if (point.Room && (point.Room.Truck || point.Room.Extraction))
                {
                    continue;
                }

                // The pair sits 0.6 m apart along the rotated right axis, 0.1 m above the point.
                var spot = point.transform.position + Vector3.up * 0.1f;
                var face = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

                Build.Spawn(Scp131.PrefabA, spot + face * Vector3.right * 0.3f, face);
                Build.Spawn(Scp131.PrefabB, spot - face * Vector3.right * 0.3f, face);
                Plugin.Log.LogInfo("Placed a pair of SCP-131 in this level.");
                yield break;
            }
        }
    }
}
