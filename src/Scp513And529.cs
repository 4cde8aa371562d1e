/*
 * Adds two grabbable valuables to the level loot pool: a bell and a cat. The bell rings on every
 * client when the host uses it, or when it takes a medium or heavy knock within three seconds of
 * being let go. Each client then checks whether its own player rang it or shares the bell's room,
 * and if so it starts one Scp513Follower. That follower shows a stripped copy of the local
 * player's visuals nearby and hides it or glitches it away depending on how it is looked at. The
 * host moves the cat along navmesh paths in FixedUpdate, while every client animates her legs and
 * purrs in Update.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;

namespace SCPItems
{
    /// <summary>
    /// Valuable SCP-513, the bell.
    /// Knocked soon after being let go, or used, it rings. Whoever rang it,
    /// and anybody in the same room, is then followed by SCP-513-1.
    /// Host work: ringing it.
    /// </summary>
    internal class Scp513 : HeldLoot
    {
        /// <summary>
        /// Passed to Build.Loot with the prefab name when the bell is built.
        /// </summary>
        internal static readonly string[] Parts = { "scp513" };
        /// <summary>
        /// Largest distance passed to SlAssets.Play for the ring.
        /// </summary>
        const float HearRange = 30f;

        /// <summary>
        /// Shared by every bell. The first bell to start fills slots 0 to 2 from scp513_bell1 to
        /// scp513_bell3.
        /// </summary>
        static readonly AudioClip[] rings = new AudioClip[3];

        /// <summary>
        /// The value range and level setting are read from config when this runs, so the config
        /// entries must already be bound.
        /// </summary>
        internal static void BuildAndRegister()
        {
            var go = Build.Loot("Valuable SCP-513", Build.SmallLoot, Parts, ValuableVolume.Type.Small,
                Plugin.BellValueMin.Value, Plugin.BellValueMax.Value);
            Build.Feel(go, "Light+", "Strong+", "Metal Hollow Small");
            go.AddComponent<Scp513>();
            Build.RegisterLoot(go, Plugin.BellInLevels.Value);
        }

        protected override string Hint => Build.UseTag("SCP-513");

        void Start()
        {
            // Only slot 0 is checked, so later bells reuse the clips loaded by the first one.
            if (!rings[0])
                for (int i = 0; i < rings.Length; i++)
                    rings[i] = SlAssets.LoadSound("scp513_bell" + (i + 1));
            // Medium and heavy impacts both go to Knock, and light ones never ring. Without an
            // impact detector, only use can ring the bell.
            var det = physGrabObject ? physGrabObject.impactDetector : null;
            if (det)
            {
                det.onImpactMedium.AddListener(Knock);
                det.onImpactHeavy.AddListener(Knock);
            }
        }

        /// <summary>
        /// Seconds left before the bell may ring again. Ring sets it to 2.5 and only the host
        /// counts it down.
        /// </summary>
        float ringWait;
        PlayerAvatar lastHolder;
        /// <summary>
        /// Seconds since anyone last held the bell. Starting at 99 means a bell that has never been
        /// held cannot ring from a knock.
        /// </summary>
        float letGo = 99f;

        void FixedUpdate()
        {
            // Only the host tracks holders, because only the host's Knock and HostWork can ring.
            if (!IsHost || !physGrabObject) return;
            float dt = Time.fixedDeltaTime;
            if (ringWait > 0f) ringWait -= dt;
            letGo += dt;
            // The first valid grabber becomes lastHolder and resets letGo. The early return keeps
            // letGo at 0 for every step the bell is held.
            foreach (var g in physGrabObject.playerGrabbing)
                if (g && g.playerAvatar)
                {
                    lastHolder = g.playerAvatar;
                    letGo = 0f;
                    return;
                }
        }

        void Knock()
        {
            // A knock needs the host, a level, no cooldown and someone who held the bell before.
            if (!IsHost || !SemiFunc.RunIsLevel() || ringWait > 0f || !lastHolder) return;
            // A knock does not ring while the bell is held, in a cart, or once more than 3 s have
            // passed since release. A drop at letGo 1.2 rings; a knock at letGo 3.5 does not.
            if (physGrabObject.playerGrabbing.Count > 0 || letGo > 3f || InCartNow) return;
            Ring(lastHolder);
        }

        bool InCartNow => physGrabObject.impactDetector && physGrabObject.impactDetector.inCart;

        /// <summary>
        /// Using the bell skips the letGo and cart checks. The user becomes lastHolder, so a later
        /// knock also names them as the ringer.
        /// </summary>
        protected override void HostWork(PlayerAvatar p)
        {
            if (!SemiFunc.RunIsLevel() || ringWait > 0f) return;
            lastHolder = p;
            Ring(p);
        }

        void Ring(PlayerAvatar by)
        {
            // The cooldown is set before the RPC goes out, so a second knock in the same step
            // finds ringWait above 0 and returns.
            ringWait = 2.5f;
            // -1 means no ringer could be named; then only clients in the bell's room start a
            // follower.
            int who = by && by.photonView ? by.photonView.ViewID : -1;
            // The host picks the clip, so every client plays the same ring.
            int r = UnityEngine.Random.Range(0, rings.Length);
            // In single player the same method runs locally without going through Photon.
            if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(RingRPC), RpcTarget.All, r, who);
            else RingRPC(r, who, default);
        }

        // Close by, or sharing one of the bell's room volumes.
        bool SameRoom(PlayerAvatar p)
        {
            // Within 4 m counts as the same room even without a shared volume.
            if (Vector3.Distance(p.transform.position, transform.position) < 4f) return true;
            var mine = physGrabObject && physGrabObject.roomVolumeCheck ? physGrabObject.roomVolumeCheck.CurrentRooms : null;
            var his = p.RoomVolumeCheck ? p.RoomVolumeCheck.CurrentRooms : null;
            // When either side has no room-volume data, only the 4 m test can match.
            if (mine == null || his == null) return false;
            foreach (var r in mine) if (r && his.Contains(r)) return true;
            return false;
        }

        [PunRPC]
        public void RingRPC(int which, int victim, PhotonMessageInfo info = default)
        {
            // The method returns early when SemiFunc.MasterOnlyRPC rejects the call.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // The index is clamped, so a value out of range still picks a clip.
            SlAssets.Play(rings[Mathf.Clamp(which, 0, rings.Length - 1)], transform.position, transform, 1f, HearRange);
            // Every client hears the ring, but each one decides only for its own avatar. Disabled
            // or dead players get no follower.
            var me = PlayerAvatar.instance;
            if (!me || me.isDisabled || me.deadSet) return;
            // The ringer is resolved from its view ID on each receiving client.
            var who = victim >= 0 ? SemiFunc.PlayerAvatarGetFromPhotonID(victim) : null;
            // who is null when the victim is -1, and it never equals a live me, so only the room
            // test can match.
            if (who == me || SameRoom(me)) Scp513Follower.Begin();
        }
    }

    /// <summary>One appearance of SCP-513-1: a copy of you in your own view.</summary>
    internal class Scp513Follower : MonoBehaviour
    {
        /// <summary>
        /// At most one follower per client. OnDestroy clears it, which lets the next ring start a
        /// new one.
        /// </summary>
        static Scp513Follower haunting;

        internal static void Begin()
        {
            // Rings during a haunting neither restart it nor move its timer.
            if (haunting) return;
            haunting = new GameObject("SCP-513-1").AddComponent<Scp513Follower>();
            Plugin.Log.LogInfo("SCP-513: you rang it.");
        }

        /// <summary>What blocks the line of sight to her.</summary>
        static readonly int Walls = LayerMask.GetMask("Default", "PhysGrabObject",
            "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");

        /// <summary>
        /// Null between appearances. Update uses that null state to count down wait.
        /// </summary>
        GameObject copy;
        /// <summary>
        /// wait counts down to the next attempt. stareLimit is drawn per appearance. glanceAway
        /// counts the seconds she has been out of view since the last glance.
        /// </summary>
        float wait, shownFor, staredFor, stareLimit, glanceAway;
        bool glanced;
        /// <summary>
        /// middle is the height of her bounds centre above her root, used as her eye point.
        /// vanishing is -1 when idle, otherwise the seconds into the glitch.
        /// </summary>
        float middle = 0.6f, vanishing = -1f;

        void Awake()
        {
            // The first appearance comes 8 to 15 s after the ring.
            wait = UnityEngine.Random.Range(8f, 15f);
        }

        void OnDestroy()
        {
            // Destroying the follower also removes any copy on show.
            if (copy) Destroy(copy);
            if (haunting == this) haunting = null;
        }

        /// <summary>
        /// The CameraUtils main camera is preferred, with Camera.main as the fallback.
        /// </summary>
        static Transform Cam() =>
            CameraUtils.Instance && CameraUtils.Instance.MainCamera ? CameraUtils.Instance.MainCamera.transform
            : Camera.main ? Camera.main.transform : null;

        void Update()
        {
            // Leaving the level ends the haunting for good, so only a new ring starts it again.
            if (!SemiFunc.RunIsLevel()) { Destroy(gameObject); return; }
            var me = PlayerAvatar.instance;
            var cam = Cam();
            // While the player is disabled or dead, the copy is hidden and wait stops counting
            // down.
            if (!me || !cam || me.isDisabled || me.deadSet) { Hide(); return; }
            float dt = Time.deltaTime;

            // A short glitch, then gone until the next appearance.
            if (vanishing >= 0f)
            {
                // For 0.12 s the rest of Update is skipped, so she stays in place through the
                // glitch.
                if ((vanishing += dt) < 0.12f) return;
                Hide();
                vanishing = -1f;
                wait = Next();
                return;
            }

            if (!copy)
            {
                // If Appear finds no spot in its 30 tries, it tries again 3 s later.
                if ((wait -= dt) > 0f) return;
                if (!Appear(me, cam)) wait = 3f;
                return;
            }

            var eye = copy.transform.position + Vector3.up * middle;
            var flat = me.transform.position - copy.transform.position;
            flat.y = 0f;
            // She turns toward the player on the horizontal only. The skip near zero distance
            // keeps LookRotation from getting a zero vector.
            if (flat.sqrMagnitude > 0.01f)
                copy.transform.rotation = Quaternion.Slerp(copy.transform.rotation,
                    Quaternion.LookRotation(flat), dt * 2f);

            shownFor += dt;
            float dist = Vector3.Distance(me.transform.position, copy.transform.position);
            var toHer = eye - cam.position;
            // Degrees between the view's centre and her eye point.
            float off = Vector3.Angle(cam.forward, toHer);
            bool seen = Clear(cam.position, eye);
            var cc = cam.GetComponent<Camera>();
            // Without a Camera component she counts as dead centre, in front when off is under 40
            // degrees and behind otherwise.
            var view = cc ? cc.WorldToViewportPoint(eye) : new Vector3(0.5f, 0.5f, off < 40f ? 1f : -1f);
            // She counts as on screen only with a clear line to her and inside the inner 94% of
            // the viewport. A view.x of 0.98 is off screen.
            bool onScreen = seen && view.z > 0f && view.x > 0.03f && view.x < 0.97f && view.y > 0.03f && view.y < 0.97f;

            // Stare time only grows and is cleared only by Hide, so short looks add up. With
            // stareLimit 4.2, four one-second looks plus a fifth of 0.2 s make her vanish.
            if (seen && off < 10f) staredFor += dt;
            if (staredFor > stareLimit) { Vanish(); return; }

            // Up close and looked at, she is already gone.
            if (onScreen && dist < Close) { Vanish(); return; }

            // The case where she is on screen is already handled above. Here only an earlier
            // glance decides between a glitch and a quiet hide.
            if (dist < Plugin.BellVanishDistance.Value)
            {
                // Near and looked at, or looked at before: she vanishes.
                if (glanced || onScreen) { Vanish(); return; }
                Hide();
                // A quiet hide brings her back sooner, after 5 to 15 s, instead of waiting for
                // Next.
                wait = UnityEngine.Random.Range(5f, 15f);
                return;
            }

            // Each sighting sets glanced and restarts the look-away timer.
            if (onScreen) { glanced = true; glanceAway = 0f; }
            else if (glanced && (glanceAway += dt) > 2f)
            {
                // Looked away for two seconds: half the time she leaves.
                if (UnityEngine.Random.value < 0.5f) { Hide(); wait = Next(); }
                else glanced = false;
                return;
            }

            // Out of view, and either more than 40 m away or shown for over 30 s, she is hidden
            // and back in 5 to 15 s.
            if (!onScreen && (dist > 40f || shownFor > 30f)) { Hide(); wait = UnityEngine.Random.Range(5f, 15f); }
        }

        /// <summary>
        /// With BellVanishDistance 1.5, Close is 3 m.
        /// </summary>
        static float Close => Plugin.BellVanishDistance.Value * 2f;

        /// <summary>
        /// Spreads the mean by 40% either side. BellEvery 60 gives 36 to 84 s.
        /// </summary>
        static float Next()
        {
            float m = Plugin.BellEvery.Value;
            return UnityEngine.Random.Range(m * 0.6f, m * 1.4f);
        }

        /// <summary>
        /// Setting vanishing to 0 sends the next Update into the glitch branch.
        /// </summary>
        void Vanish()
        {
            if (CameraGlitch.Instance) CameraGlitch.Instance.PlayLong();
            vanishing = 0f;
        }

        /// <summary>
        /// Counters are cleared so each appearance starts unseen and unstared at.
        /// </summary>
        void Hide()
        {
            if (copy) Destroy(copy);
            copy = null;
            shownFor = staredFor = glanceAway = 0f;
            glanced = false;
        }

        // A point on the navmesh, in clear view and off the centre of it.
        bool Appear(PlayerAvatar me, Transform cam)
        {
            var mine = me.transform.position;
            var fwd = cam.forward;
            fwd.y = 0f;
            // When the camera points nearly straight up or down, the body's forward is used
            // instead.
            if (fwd.sqrMagnitude < 0.01f) fwd = me.transform.forward;
            fwd.Normalize();

            // Up to 30 random spots are tried before giving up for this frame.
            for (int i = 0; i < 30; i++)
            {
                // Some appearances are behind the player.
                bool behind = UnityEngine.Random.value < 0.35f;
                // Spots behind her are 140 to 220 degrees from the view. Spots in front are 18 to
                // 50 degrees to either side.
                float ang = behind ? UnityEngine.Random.Range(140f, 220f)
                    : UnityEngine.Random.Range(18f, 50f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                // With Close 3, spots behind are 5 to 9 m away and spots in front 5 to 22 m.
                float dist = behind ? UnityEngine.Random.Range(Close + 2f, Close + 6f)
                    : UnityEngine.Random.Range(Close + 2f, 22f);
                var want = mine + Quaternion.Euler(0f, ang, 0f) * fwd * dist;
                // The wanted point is snapped to the navmesh within 2 m, which can move it nearer,
                // so the distance is checked again below.
                if (!NavMesh.SamplePosition(want, out var hit, 2f, NavMesh.AllAreas)) continue;
                var at = hit.position;
                // Spots more than 3 m above or below the player, likely on another floor, are
                // rejected.
                if (Mathf.Abs(at.y - mine.y) > 3f) continue;
                if (Vector3.Distance(at, mine) < Close + 2f) continue;
                // Both her head and her legs have to be in clear view.
                if (!Clear(cam.position, at + Vector3.up * 1.3f) || !Clear(cam.position, at + Vector3.up * 0.5f)) continue;

                // Behind the player she starts well off the view's centre,
                // in front of them only a little off it.
                float off = Vector3.Angle(cam.forward, at + Vector3.up * 1.3f - cam.position);
                // A spot behind must be at least 75 degrees off the view's centre, and one in
                // front at least 15.
                if (behind ? off < 75f : off < 15f) continue;

                copy = CopyOf(me);
                // Without visuals there is nothing to copy, and Update retries 3 s later.
                if (!copy) return false;
                // Her middle, from the bounds of all her renderers.
                var rs = copy.GetComponentsInChildren<Renderer>();
                if (rs.Length > 0)
                {
                    var b = rs[0].bounds;
                    foreach (var r in rs) b.Encapsulate(r.bounds);
                    // The eye height is clamped to between 0.3 and 1.5 m above her root.
                    middle = Mathf.Clamp(b.center.y - copy.transform.position.y, 0.3f, 1.5f);
                }
                // Facing the player.
                var to = mine - at;
                to.y = 0f;
                copy.transform.SetPositionAndRotation(at, Quaternion.LookRotation(to.sqrMagnitude > 0.01f ? to : Vector3.forward));
                // Total seconds of staring she allows before vanishing.
                stareLimit = UnityEngine.Random.Range(3.5f, 6f);
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when no non-trigger collider on the Walls layers lies between the two points.
        /// </summary>
        static bool Clear(Vector3 a, Vector3 b) =>
            !Physics.Linecast(a, b, Walls, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// Where the part with this one's own path through the source hierarchy
        /// ended up in the copy. Path by sibling index rather than by name, so
        /// parts with duplicate names are told apart.
        /// </summary>
        static Transform Twin(Transform root, Transform copyRoot, Transform part)
        {
            // Null for a missing part or one outside root. The child-count check below also
            // returns null when the copy's shape differs.
            if (!part || !part.IsChildOf(root)) return null;
            var path = new List<int>();
            // Sibling indices are collected from leaf to root, then walked in reverse from
            // copyRoot. A part that is child 2 of child 0 gives the path [2, 0].
            for (var t = part; t != root; t = t.parent) path.Add(t.GetSiblingIndex());
            var here = copyRoot;
            for (int i = path.Count - 1; i >= 0; i--)
            {
                if (path[i] >= here.childCount) return null;
                here = here.GetChild(path[i]);
            }
            return here;
        }

        static GameObject CopyOf(PlayerAvatar me)
        {
            var v = me.playerAvatarVisuals;
            if (!v) return null;

            // A copy of the local player's own visuals, made inside an inactive
            // holder so none of its scripts start.
            var holderGo = new GameObject("SCP-513-1 holder");
            // The holder is made inactive before Instantiate, so Awake and OnEnable on the copied
            // components never run.
            holderGo.SetActive(false);
            var go = UnityEngine.Object.Instantiate(v.gameObject, holderGo.transform);
            // The parts the game turns by hand every frame are reset, found
            // in the copy by their path rather than by name.
            Transform[] drivers = {
                v.legTwistTransform, v.headLookAtTransform, v.headUpTransform,
                v.headSideTransform, v.bodyTopUpTransform, v.bodyTopSideTransform,
                v.leanTransform, v.tiltTransform,
            };
            foreach (var d in drivers)
            {
                var c = Twin(v.transform, go.transform, d);
                // Each driven part that has a twin is set to an identity local rotation, so the
                // copy does not keep the player's current turn.
                if (c) c.localRotation = Quaternion.identity;
            }
            go.name = "SCP-513-1";

            // No scripts, no audio, no item filters. Renderers, animators and
            // the transforms themselves only: nothing that feels anything.
            for (int pass = 0; pass < 4; pass++)
                foreach (var c in go.GetComponentsInChildren<Component>(true))
                {
                    if (!c || c is Transform || c is Renderer || c is MeshFilter || c is Animator) continue;
                    int kind = c is MonoBehaviour ? 0 : c.GetType().Name.EndsWith("Filter") ? 1
                        : c is AudioSource ? 2 : 3;
                    if (kind == pass) DestroyImmediate(c);
                }
            // Shadow-only renderers would not show on the copy, so they are set to render
            // normally.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            var anim = go.GetComponent<Animator>();
            // Root motion is turned off so the animator cannot move her from where Appear set her.
            // AlwaysAnimate keeps her animating off screen.
            if (anim) { anim.applyRootMotion = false; anim.cullingMode = AnimatorCullingMode.AlwaysAnimate; }

            // Once unparented, the copy is active in the scene if the source visuals were. Its
            // scale is set to their world scale so it matches the player's size.
            go.transform.SetParent(null, false);
            go.transform.localScale = v.transform.lossyScale;
            Destroy(holderGo);
            return go;
        }
    }

    /// <summary>
    /// Valuable SCP-529, the cat.
    /// Loose on the level she follows the nearest player or wanders, and at
    /// an extraction point she stays put. She lies down when left alone,
    /// purrs near a player and when held, and meows now and then.
    /// Host work: her movement, on the host's physics thread.
    /// </summary>
    internal class Scp529 : HeldLoot
    {
        /// <summary>
        /// Passed to Build.Loot. Awake later finds the two leg parts by these names under SL Model.
        /// </summary>
        internal static readonly string[] Parts = { "scp529_body", "scp529_legL", "scp529_legR" };
        static AudioClip purr, purrHeld;

        /// <summary>
        /// path holds navmesh corners and next indexes the corner being walked to. think and repath
        /// are countdowns to Decide and PathTo.
        /// </summary>
        Vector3[] path;
        int next;
        float think, repath, still;
        Vector3 goal;
        bool walking;
        Transform legL, legR, model;
        Vector3 lastPos, modelHome;
        /// <summary>
        /// gait is the leg swing phase, speedSeen the smoothed horizontal speed, idle the seconds
        /// spent still, and lie the lying-down amount from 0 to 1.
        /// </summary>
        float gait, speedSeen, idle, lie;
        /// <summary>
        /// The first meow comes 20 s in.
        /// </summary>
        float meowIn = 20f;
        AudioSource purrLoop, purrHeldLoop;
        string lastState;
        float hopWait;

        internal static void BuildAndRegister()
        {
            var go = Build.Loot("Valuable SCP-529", Build.MediumLoot, Parts, ValuableVolume.Type.Medium,
                Plugin.CatValueMin.Value, Plugin.CatValueMax.Value);
            Build.Feel(go, "Medium+", "Strong", "Flesh Medium");
            go.AddComponent<Scp529>();
            Build.RegisterLoot(go, Plugin.CatInLevels.Value);
        }

        /// <summary>
        /// Without SL Model there are no leg pivots, so Animate moves nothing, but her movement
        /// still works.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            model = transform.Find("SL Model");
            if (!model) return;
            legL = Pivot(model.Find("scp529_legL"), -1);
            legR = Pivot(model.Find("scp529_legR"), +1);
            modelHome = model.localPosition;
            lastPos = transform.position;
        }

        /// <summary>
        /// Each leg turns about its own hip instead of about the model's origin.
        /// The pivot is an empty at the hip, parented where the leg was, and
        /// the leg is moved under it.
        /// </summary>
        static Transform Pivot(Transform leg, int side)
        {
            if (!leg) return null;
            var p = new GameObject(leg.name + " Pivot") { layer = leg.gameObject.layer }.transform;
            p.SetParent(leg.parent, false);
            // The hip offset is in the parent's local space, mirrored on x by side.
            p.localPosition = new Vector3(side * 0.023f, 0.1115f, -0.018f);
            leg.SetParent(p, true); // keeps its place in the world
            return p;
        }

        void Start()
        {
            // Clips are loaded once, by the first cat to start.
            if (!purr)
            {
                purr = SlAssets.LoadSound("scp529_purr_sleepy");
                purrHeld = SlAssets.LoadSound("scp529_purr_active");
                for (int i = 0; i < meows.Length; i++)
                    meows[i] = SlAssets.LoadSound("scp529_meow" + (i + 1));
            }
            // Both loops start silent and Animate fades them in and out.
            purrLoop = SlAssets.Loop(purr, transform, 0f, 4f);
            purrHeldLoop = SlAssets.Loop(purrHeld, transform, 0f, 4f);
        }

        static readonly AudioClip[] meows = new AudioClip[4];

        bool InCart => physGrabObject && physGrabObject.impactDetector && physGrabObject.impactDetector.inCart;

        // At an extraction point she stays where she is.
        bool StayPut => physGrabObject && physGrabObject.roomVolumeCheck && physGrabObject.roomVolumeCheck.inExtractionPoint;

        /// <summary>
        /// Only changes are logged, so per-step states do not flood the log.
        /// </summary>
        void Report(string state)
        {
            if (state == lastState) return;
            lastState = state;
            Plugin.Log.LogDebug("SCP-529: " + state);
        }

        protected override void Update()
        {
            // Animate runs on every client, before the host-only check.
            base.Update();
            Animate();
            if (!IsHost || !SemiFunc.RunIsLevel() || !physGrabObject || !physGrabObject.rb) return;
            // The host picks the time and clip, and every client plays that meow.
            if ((meowIn -= Time.deltaTime) <= 0f)
            {
                meowIn = UnityEngine.Random.Range(25f, 50f);
                int w = UnityEngine.Random.Range(0, meows.Length);
                if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(MeowRPC), RpcTarget.All, w);
                else MeowRPC(w, default);
            }
        }

        void FixedUpdate()
        {
            if (!IsHost || !SemiFunc.RunIsLevel() || !physGrabObject || !physGrabObject.rb) return;
            var rb = physGrabObject.rb;
            float dt = Time.fixedDeltaTime;

            // Holding, freezing and riding in a cart all clear still, so she has to settle again
            // afterwards.
            if (physGrabObject.playerGrabbing.Count > 0) { still = 0f; walking = false; Report("held"); return; }
            // The game has her frozen; leave her be until it lets go.
            if (rb.isKinematic) { still = 0f; walking = false; Report("kinematic (game has her frozen)"); return; }
            // While in a cart she rides with it.
            if (InCart) { still = 0f; walking = false; Report("in a cart"); return; }
            // still grows while she is slow or already walking, so her own walking speed does not
            // reset it. Any faster motion resets it to 0.
            still = rb.linearVelocity.magnitude < 0.6f || walking ? still + dt : 0f;
            // She only takes over after a full second settled.
            if (still < 1f) { Report("settling"); return; }

            // Kept indestructible and out of enemies' notice while she moves.
            physGrabObject.OverrideIndestructible(0.3f);
            if (physGrabObject.impactDetector)
                physGrabObject.impactDetector.OverrideEnemyInvestigateDisable(1f);

            // Tipped over: a small hop, now and then, to right herself.
            Vector3 face = transform.forward; face.y = 0f;
            // The facing is the flattened forward, then the flattened up when she points straight
            // up or down, then world forward.
            if (face.sqrMagnitude < 0.01f) face = transform.up; face.y = 0f;
            if (face.sqrMagnitude < 0.01f) face = Vector3.forward;
            // While tilted more than 35 degrees she gets at most one hop per 1.2 s.
            if (hopWait > 0f) hopWait -= dt;
            else if (Vector3.Angle(transform.up, Vector3.up) > 35f)
            {
                rb.AddForce(Vector3.up * 1.2f, ForceMode.Impulse);
                hopWait = 1.2f;
            }

            // At an extraction point she never paths and only turns toward the nearest player
            // within 30 m.
            if (StayPut)
            {
                walking = false;
                var near = NearestPlayer();
                if (near)
                {
                    var to = near.transform.position - rb.position; to.y = 0f;
                    if (to.sqrMagnitude > 0.01f) face = to;
                }
                Report("standing (at extraction: stays put)");
            }
            else
            {
                if ((think -= dt) <= 0f) Decide();
                Report(walking ? "walking" : "standing");
            }

            var dir = Vector3.zero;
            if (walking && path != null)
            {
                // While walking, the path to the same goal is rebuilt every second from where she
                // stands.
                if ((repath -= dt) <= 0f) PathTo(goal);
                if (next < path.Length)
                {
                    var p = path[next] - rb.position; p.y = 0f;
                    // A corner counts as reached within 0.25 m on the horizontal. Running out of
                    // corners ends the walk.
                    if (p.magnitude < 0.25f) next++;
                    else { dir = p.normalized; face = dir; }
                }
                else walking = false;
            }

            var want = dir * Plugin.CatSpeed.Value;
            // Horizontal velocity is set directly and upward speed is capped at 1 m/s. Angular
            // velocity is zeroed so only MoveRotation turns her.
            rb.linearVelocity = new Vector3(want.x, Mathf.Min(rb.linearVelocity.y, 1f), want.z);
            rb.angularVelocity = Vector3.zero;
            rb.MoveRotation(Quaternion.Slerp(rb.rotation, Quaternion.LookRotation(face.normalized, Vector3.up), dt * 6f));
        }

        PlayerAvatar NearestPlayer()
        {
            // Players 30 m or farther away are ignored, so the result can be null.
            PlayerAvatar best = null; float bd = 30f;
            foreach (var pa in SemiFunc.PlayerGetList())
            {
                if (!pa || pa.isDisabled || pa.deadSet) continue;
                float d = Vector3.Distance(pa.transform.position, transform.position);
                if (d < bd) { bd = d; best = pa; }
            }
            return best;
        }

        void Decide()
        {
            // The next decision comes in 2 to 5 s, or in 1.5 s when she is following.
            think = UnityEngine.Random.Range(2f, 5f);
            PlayerAvatar near = null;
            // Only players closer than CatFollowRange are considered.
            float best = Plugin.CatFollowRange.Value;
            foreach (var pa in SemiFunc.PlayerGetList())
            {
                if (!pa || pa.isDisabled || pa.deadSet) continue;
                float d = Vector3.Distance(pa.transform.position, transform.position);
                if (d < best) { best = d; near = pa; }
            }
            // Within 2 m of the nearest player she stands still.
            if (near && best > 2f)
            {
                // Stop about 1.2m from them, on her own side of them.
                var side = transform.position - near.transform.position; side.y = 0f;
                // If she is 5 m east of the player, she aims 1.2 m east of them. On top of them,
                // side is zero and she aims at their position.
                var want = near.transform.position + side.normalized * 1.2f;
                PathTo(want);
                think = 1.5f;
            }
            else if (!near && UnityEngine.Random.value < 0.35f)
                PathTo(transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward
                    * UnityEngine.Random.Range(1.5f, 4f));
            else walking = false;
        }

        /// <summary>
        /// walking is cleared first, so any failure below leaves her standing.
        /// </summary>
        void PathTo(Vector3 where)
        {
            goal = where; repath = 1f;
            walking = false;
            if (!NavMesh.SamplePosition(transform.position, out var from, 1.5f, NavMesh.AllAreas)) return;
            if (!NavMesh.SamplePosition(where, out var to, 2f, NavMesh.AllAreas)) return;
            var p = new NavMeshPath();
            if (!NavMesh.CalculatePath(from.position, to.position, NavMesh.AllAreas, p)) return;
            // Corner 0 is her own start, so the walk begins at index 1.
            if (p.corners.Length < 2) return;
            path = p.corners; next = 1;
            walking = true;
        }

        [PunRPC]
        public void MeowRPC(int which, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // The meow is quieter and carries less far than the bell's ring.
            SlAssets.Play(meows[Mathf.Clamp(which, 0, meows.Length - 1)],
                transform.position, transform, 0.8f, 14f);
        }

        /// <summary>
        /// Her legs swing with the speed she is seen moving at and kick while
        /// held; left still and upright for a while she lies down. The purrs
        /// fade in near the local player and while the local player holds her.
        /// </summary>
        void Animate()
        {
            // dt is floored at 1 ms so the speed division cannot divide by zero.
            float dt = Mathf.Max(Time.deltaTime, 0.001f);
            var moved = transform.position - lastPos; moved.y = 0f;
            lastPos = transform.position;
            bool held = physGrabObject && physGrabObject.playerGrabbing.Count > 0;
            // Frame displacement gives a speed capped at 3 m/s. While held it eases to 0, so the
            // swing stops and the kick takes over.
            speedSeen = Mathf.Lerp(speedSeen, held ? 0f : Mathf.Min(moved.magnitude / dt, 3f), dt * 8f);
            gait += dt * speedSeen * 14f;
            // The swing reaches its full 35 degrees at about 0.83 m/s.
            float swing = Mathf.Clamp01(speedSeen * 1.2f) * 35f;
            // While held the legs kick between 2 and 18 degrees.
            float kick = held ? Mathf.Sin(Time.time * 2.3f) * 8f + 10f : 0f;
            bool upright = Vector3.Angle(transform.up, Vector3.up) < 20f;
            // idle counts only while she is free, within 20 degrees of upright and nearly still.
            idle = !held && upright && speedSeen < 0.05f ? idle + dt : 0f;
            // After 5 s idle she lies down over 1.25 s, and she gets up 5 times faster.
            lie = idle > 5f ? Mathf.MoveTowards(lie, 1f, dt * 0.8f) : Mathf.MoveTowards(lie, 0f, dt * 4f);
            // Smoothstep eases the fold: a lie of 0.5 gives 0.5, and a lie of 0.25 gives about
            // 0.16.
            float down = lie * lie * (3f - 2f * lie);
            // Fully down, the legs fold to -80 degrees, with the right one at 95% of that.
            float fold = -80f * down;
            if (legL) legL.localRotation = Quaternion.Euler(Mathf.Sin(gait) * swing + kick + fold, 0f, 0f);
            if (legR) legR.localRotation = Quaternion.Euler(-Mathf.Sin(gait) * swing + kick * 0.8f + fold * 0.95f, 0f, 0f);
            // The model sinks by up to LieDrop metres while she lies down.
            if (model) model.localPosition = modelHome + Vector3.down * (LieDrop * down);

            if (!purrLoop) return;
            var pc = PlayerController.instance;
            bool mine = physGrabObject && physGrabObject.grabbedLocal;
            float near = pc ? Vector3.Distance(pc.transform.position, transform.position) : 99f;
            // The sleepy purr plays at 0.35 within 2 m of the local player when she is nearly
            // still and not held by them.
            float sleepy = !mine && near < 2f && speedSeen < 0.2f ? 0.35f : 0f;
            purrLoop.volume = Mathf.MoveTowards(purrLoop.volume, sleepy, dt * 0.8f);
            if (purrHeldLoop)
                purrHeldLoop.volume = Mathf.MoveTowards(purrHeldLoop.volume, mine ? 0.5f : 0f, dt * 0.8f);
        }

        const float LieDrop = 0.09f;
    }
}
