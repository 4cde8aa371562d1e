/*
 * Registers the two SCP-244 objects and runs the freezing fog they release, plus the particle
 * effects for the gun in this namespace. The loot vase spawns a fixed cloud when it breaks or is
 * destroyed inside an extraction point. The shop vase spawns a cloud that follows it when opened,
 * and cracks itself once that cloud has run out. Each FogCloud counts down on its own: every
 * client slows its own local player and shows FrostOverlay, while only the host slows enemies' nav
 * agents. HidFx reads the gun's state each frame to switch its charge, muzzle and hit effects on
 * and off.
 */
using UnityEngine;
using UnityEngine.Events;

namespace SCPItems
{
    static class Vase
    {
        /// <summary>
        /// Passed to Build.ShopItem as the shop prefab's name.
        /// </summary>
        internal const string ShopPrefabName = "Item SCP 244";

        internal static AudioClip Emit;
        internal static AudioClip Pressure;

        /// <summary>
        /// Part names handed to Build.Loot for the loot vase and to Build.ShopItem for the shop
        /// vase.
        /// </summary>
        internal static readonly string[] LootParts = { "scp244a_jar", "scp244a_orn" };
        internal static readonly string[] ShopParts = { "scp244b_jar", "scp244b_orn" };

        internal static void BuildAndRegister()
        {
            // Sounds are loaded before either prefab is built, since FogCloud and VaseShop play
            // them later through these static fields.
            Emit = SlAssets.LoadSound("scp244_emit");
            Pressure = SlAssets.LoadSound("scp244_pressure");

            // SCP-244-A: a valuable. Smash (or extract) it and the fog comes out.
            GameObject loot = Build.Loot("Valuable SCP-244-A", Build.MediumLoot, LootParts,
                ValuableVolume.Type.Medium,
                Plugin.VaseValueMin.Value, Plugin.VaseValueMax.Value, 1.1f, 1f);
            Build.Feel(loot, "Medium", "Weak++", "Ceramic Medium");
            loot.AddComponent<VaseLoot>();
            Build.RegisterLoot(loot, Plugin.VaseInLevels.Value);

            // SCP-244-B: open the lid with use.
            GameObject shop = Build.ShopItem(ShopPrefabName, "SCP-244-B",
                "An ancient vase. Open it and it breathes freezing fog: anything inside it, monsters too, can barely move.",
                SemiFunc.itemType.item_small,
                Plugin.VasePriceMin.Value, Plugin.VasePriceMax.Value, ShopParts,
                "Items/Item Health Pack Small", 1f);
            shop.AddComponent<VaseShop>();
            Build.Register(shop, "SCP-244-B");
        }
    }

    /// <summary>
    /// The loot vase: it stands around like the other SCP loot until it is
    /// smashed or brought out, then it releases its fog.
    /// </summary>
    class VaseLoot : MonoBehaviour
    {
        PhysGrabObject physGrabObject;
        bool fogged;

        void Start()
        {
            physGrabObject = GetComponent<PhysGrabObject>();
            PhysGrabObjectImpactDetector impact = GetComponent<PhysGrabObjectImpactDetector>();
            if (impact)
            {
                // The impact detector's onDestroy calls Broke when the vase is smashed.
                impact.onDestroy.AddListener(Broke);
            }
        }

        void Update()
        {
            if (physGrabObject && physGrabObject.grabbedLocal && ItemInfoUI.instance)
            {
                // The label is re-sent every frame only while this client holds the vase.
                ItemInfoUI.instance.ItemInfoText(null, "SCP-244-A");
            }
        }

        void OnDestroy()
        {
            // fogged stops a second cloud when Broke already ran, and the scene and level checks
            // skip destruction caused by unloading or leaving the level.
            if (fogged || !gameObject.scene.isLoaded || !SemiFunc.RunIsLevel())
            {
                return;
            }
            RoomVolumeCheck here = GetComponentInChildren<RoomVolumeCheck>();
            // Only a vase destroyed while its RoomVolumeCheck reports an extraction point releases
            // fog here.
            if (!here || !here.inExtractionPoint)
            {
                return;
            }
            fogged = true;
            Plugin.Log.LogInfo("SCP-244-A extracted: the fog comes out.");
            // A null follow leaves the cloud where the vase was.
            FogCloud.Spawn(physGrabObject ? physGrabObject.centerPoint : transform.position, null, Plugin.VaseFogSeconds.Value);
        }

        void Broke()
        {
            if (fogged)
            {
                return;
            }
            fogged = true;
            // Looked up again here rather than using the cached field, so it still works if Start
            // has not assigned it.
            PhysGrabObject obj = GetComponent<PhysGrabObject>();
            Plugin.Log.LogInfo("SCP-244-A broke: the fog comes out.");
            FogCloud.Spawn(obj ? obj.centerPoint : transform.position, null, Plugin.VaseFogSeconds.Value);
        }
    }

    /// <summary>
    /// SCP-244-B: open the lid and the vase breathes for a while. The same
    /// object cracks open when the last of the fog has gone.
    /// </summary>
    class VaseShop : UseItem
    {
        protected override string Label => "SCP-244-B";
        /// <summary>
        /// Reusable keeps the base class from destroying the vase on use; the vase instead destroys
        /// itself once its fog is spent.
        /// </summary>
        protected override bool Reusable => true;

        FogCloud cloud;
        bool opened;
        bool cracked;

        protected override bool HostUse(PlayerAvatar player, out int data)
        {
            data = 0;
            // Only the first press is accepted, and a refused press sets no cooldown and costs no
            // battery.
            return !opened;
        }

        protected override void OnUsed(PlayerAvatar player, int data, bool gone)
        {
            // OnUsed runs on every client, so each one spawns and times its own cloud.
            opened = true;
            if (IsHost && StatsManager.instance && itemAttributes)
            {
                StatsManager.instance.ItemRemove(itemAttributes.instanceName);
            }
            SlAssets.Play(Vase.Pressure, transform.position, transform, 0.9f, 15f);
            // The cloud follows the vase's transform but is not parented to it.
            cloud = FogCloud.Spawn(transform.position, transform, Plugin.VaseFogSeconds.Value);
        }

        protected override void Update()
        {
            base.Update();
            // Until it is opened, and while its cloud is alive and not spent, the vase does
            // nothing. A cloud that is already destroyed counts as spent.
            if (!opened || cracked || cloud && !cloud.Spent)
            {
                return;
            }
            // cracked is set on every client so this runs once, but only the host destroys the
            // object.
            cracked = true;
            if (!IsHost)
            {
                return;
            }
            // Cracks open the same way a dropped glass does.
            PhysGrabObjectImpactDetector impact = GetComponent<PhysGrabObjectImpactDetector>();
            if (impact)
            {
                impact.DestroyObject(true, true);
            }
            else if (physGrabObject)
            {
                physGrabObject.DestroyPhysGrabObject();
            }
        }

        void OnDestroy()
        {
            if (cloud)
            {
                // Detach stops the cloud from following, so it finishes in place where the vase
                // was.
                cloud.Detach();
            }
        }
    }

    /// <summary>
    /// Freezing fog. When it has something to follow it moves with it,
    /// otherwise it stays where it was made.
    /// </summary>
    class FogCloud : MonoBehaviour
    {
        /// <summary>
        /// All clouds on this client, read by Inside; a cloud leaves the list only when its
        /// GameObject is destroyed.
        /// </summary>
        static readonly System.Collections.Generic.List<FogCloud> live = new System.Collections.Generic.List<FogCloud>();

        Transform follow;
        ParticleSystem ps;
        AudioSource hiss;
        float left;
        float radius;

        internal static FogCloud Spawn(Vector3 at, Transform follow, float seconds)
        {
            GameObject go = new GameObject("SCPItems SCP-244 Fog");
            go.transform.position = at;
            FogCloud cloud = go.AddComponent<FogCloud>();
            cloud.follow = follow;
            cloud.left = seconds;
            cloud.radius = Plugin.VaseFogRadius.Value;
            // The particles are built before the cloud is added to the live list.
            cloud.ps = cloud.MakeParticles();
            cloud.hiss = SlAssets.Loop(Vase.Emit, go.transform, 0.6f, 14f);
            live.Add(cloud);
            return cloud;
        }

        internal void Detach() => follow = null;

        internal bool Spent => left <= 0f;

        /// <summary>Whether a point is inside any live fog.</summary>
        internal static bool Inside(Vector3 p)
        {
            foreach (FogCloud c in live)
            {
                // Compares squared distances to skip a square root; a cloud that is still fading
                // out, with left at zero, no longer counts.
                if (c && c.left > 0f && (p - c.transform.position).sqrMagnitude < c.radius * c.radius)
                {
                    return true;
                }
            }
            return false;
        }

        static Texture2D frost;

        /// <summary>
        /// Whirling freezing mist: soft particles on an unlit material.
        /// </summary>
        ParticleSystem MakeParticles()
        {
            ParticleSystem p = gameObject.AddComponent<ParticleSystem>();
            // A new system is stopped and cleared first, because Unity refuses to change
            // main.duration while a system is playing.
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = p.main;
            main.duration = 1f;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
            main.startColor = new Color(0.82f, 0.9f, 1f, 0.35f);
            main.gravityModifier = 0.02f;
            // World space leaves particles behind when the cloud follows a moving vase, so the fog
            // trails rather than sliding along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 400;

            ParticleSystem.EmissionModule emission = p.emission;
            emission.rateOverTime = 45f;

            ParticleSystem.ShapeModule shape = p.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.4f;

            ParticleSystem.ColorOverLifetimeModule color = p.colorOverLifetime;
            color.enabled = true;
            Gradient g = new Gradient();
            // Alpha fades in over the first 20% of a particle's life, holds near full, then fades
            // to 0 at the end, so puffs appear and vanish softly.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f),
                        new GradientAlphaKey(0.7f, 0.7f), new GradientAlphaKey(0f, 1f) });
            color.color = g;

            ParticleSystem.SizeOverLifetimeModule size = p.sizeOverLifetime;
            size.enabled = true;
            // Size multiplier grows from 0.6 to 2.2 over a particle's life: a puff starting at
            // size 2 grows from 1.2 to 4.4.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.2f));

            // Adding a ParticleSystem also adds a ParticleSystemRenderer, which is why this lookup
            // finds one.
            ParticleSystemRenderer r = GetComponent<ParticleSystemRenderer>();
            Material mat = PuffMaterial();
            // With no shader found, the renderer keeps its default material.
            if (mat)
            {
                r.sharedMaterial = mat;
            }
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sortingFudge = 10f;
            p.Play();
            return p;
        }

        static Material puffMat;
        static Texture2D puff;

        static Material PuffMaterial()
        {
            if (puffMat)
            {
                // One material and texture are shared by every cloud.
                return puffMat;
            }
            if (!puff)
            {
                puff = Radial(128, 0f, 1f, Color.white, true);
                puff.filterMode = FilterMode.Bilinear;
            }
            Shader sh = null;
            // Takes the first of these shaders that Shader.Find returns; once one is found, later
            // names are skipped.
            foreach (string name in new[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "UI/Default" })
            {
                if (!sh)
                {
                    sh = Shader.Find(name);
                }
            }
            if (!sh)
            {
                return null;
            }
            puffMat = new Material(sh)
            {
                name = "SCP-244 Fog",
                mainTexture = puff,
                renderQueue = 3000,
            };
            return puffMat;
        }

        internal static Texture2D Radial(int n, float inner, float outer, Color c, bool blob)
        {
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Pixel centres are mapped to -1..1, so d is 0 at the middle and about 1.414
                    // at the corners.
                    float px0 = (x + 0.5f) / n * 2f - 1f;
                    float py0 = (y + 0.5f) / n * 2f - 1f;
                    float d = Mathf.Sqrt(px0 * px0 + py0 * py0);
                    // A blob fades from the centre: alpha is 1 - d, then squared, so d = 0.5 gives
                    // 0.25 and everything past d = 1 is clear. Otherwise d is scaled to 0..1
                    // corner to corner and smoothed between inner and outer, which leaves the
                    // middle clear and makes the edges opaque.
                    float a = blob
                        ? Mathf.Clamp01(1f - d)
                        : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(inner, outer, d / 1.414f));
                    px[y * n + x] = new Color(c.r, c.g, c.b, blob ? a * a : a);
                }
            }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        void Update()
        {
            if (follow)
            {
                // The cloud sits a quarter unit above the followed object.
                transform.position = follow.position + Vector3.up * 0.25f;
            }

            if (left > 0f)
            {
                left -= Time.deltaTime;
                if (left <= 0f)
                {
                    // When the timer crosses zero, emission stops and the sound object is
                    // destroyed. The cloud is kept another 5 seconds, longer than the longest
                    // particle life of 4.5, so the last puffs fade out instead of vanishing.
                    ParticleSystem.EmissionModule e = ps.emission;
                    e.enabled = false;
                    if (hiss)
                    {
                        Destroy(hiss.gameObject);
                    }
                    Destroy(gameObject, 5f);
                }
            }

            // An expired cloud no longer slows anyone.
            if (left <= 0f)
            {
                return;
            }

            PlayerController local = PlayerController.instance;
            if (local && local.playerAvatarScript && !local.playerAvatarScript.isDisabled
                && (local.playerAvatarScript.transform.position - transform.position).sqrMagnitude < radius * radius)
            {
                // Renewed every frame while the local player is inside, so the slowdown stops soon
                // after they leave.
                local.OverrideSpeed(Plugin.VaseSlow.Value, 0.2f);
                FrostOverlay.Touch();
            }
        }

        void LateUpdate()
        {
            // Enemies only do movement on the host, so only the host slows
            // them down.
            if (left > 0f && SemiFunc.IsMasterClientOrSingleplayer())
            {
                SlowMonsters();
            }
        }

        void SlowMonsters()
        {
            EnemyDirector d = EnemyDirector.instance;
            if (!d || d.enemiesSpawned == null)
            {
                return;
            }
            float r2 = radius * radius;
            foreach (EnemyParent parent in d.enemiesSpawned)
            {
                Enemy enemy = parent ? parent.Enemy : null;
                if (!enemy || !enemy.HasNavMeshAgent || !enemy.NavMeshAgent)
                {
                    continue;
                }
                if ((enemy.transform.position - transform.position).sqrMagnitude > r2)
                {
                    continue;
                }
                EnemyNavMeshAgent agent = enemy.NavMeshAgent;
                // Target speed is the agent's default scaled by VaseSlow: a default of 5 and a
                // VaseSlow of 0.3 give 1.5, and acceleration is scaled by the same factor.
                float slow = agent.DefaultSpeed * Plugin.VaseSlow.Value;
                // Agents already below that speed are left alone, so the fog never speeds anything
                // up.
                if (agent.Agent && agent.Agent.speed > slow)
                {
                    agent.OverrideAgent(slow, agent.DefaultAcceleration * Plugin.VaseSlow.Value, 0.3f);
                }
            }
        }

        void OnDestroy()
        {
            live.Remove(this);
        }
    }

    /// <summary>
    /// The "freezing cold" screen effect: a pale frost that eats in from the
    /// edges while the local player is inside the fog, and fades out over a
    /// moment after they have left it.
    /// </summary>
    class FrostOverlay : MonoBehaviour
    {
        static FrostOverlay instance;
        static Texture2D tex;

        float amount;
        float touched;

        internal static void Touch()
        {
            if (!instance)
            {
                GameObject go = new GameObject("SCPItems Frost");
                // One overlay object is created on first touch and survives scene loads.
                DontDestroyOnLoad(go);
                instance = go.AddComponent<FrostOverlay>();
            }
            // Each touch keeps the frost rising for another 0.25 seconds.
            instance.touched = 0.25f;
        }

        void Update()
        {
            touched -= Time.deltaTime;
            // amount rises at 0.8 per second while touched and falls at 1.5 per second otherwise:
            // full frost after 1.25 seconds inside, and gone about 0.67 seconds after the last
            // touch runs out.
            amount = Mathf.MoveTowards(amount, touched > 0f ? 1f : 0f, Time.deltaTime * (touched > 0f ? 0.8f : 1.5f));
        }

        void OnGUI()
        {
            if (Build.MenuOpen)
            {
                return;
            }
            // Drawing happens only in the Repaint event and only once the frost is visible at all.
            if (amount <= 0.01f || Event.current.type != EventType.Repaint)
            {
                return;
            }
            if (!tex)
            {
                tex = FogCloud.Radial(128, 0.3f, 1f, new Color(0.85f, 0.93f, 1f), false);
            }
            Color prev = GUI.color;
            // At full amount the frost is drawn at 75% opacity; GUI.color is restored afterwards
            // so other GUI drawing is not tinted.
            GUI.color = new Color(1f, 1f, 1f, 0.75f * amount);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), tex, ScaleMode.StretchToFill);
            GUI.color = prev;
        }
    }

    /// <summary>
    /// Effects for the H.I.D.: a charge gathering at the muzzle while it
    /// builds up, shocks while it fires, and sparks where the beam hits.
    /// </summary>
    class HidFx : MonoBehaviour
    {
        ItemGun gun;
        Transform muzzle;

        ParticleSystem inward;
        ParticleSystem chargeBolts;
        ParticleSystem chargeOrb;
        ParticleSystem ball;
        ParticleSystem bolts;
        ParticleSystem arcs;
        ParticleSystem hitSparks;
        ParticleSystem hitBall;
        Transform hit;
        Light glow;
        Light hitGlow;

        Collider[] mine;
        string lastState;

        void Start()
        {
            gun = GetComponent<ItemGun>();
            muzzle = gun && gun.gunMuzzle ? gun.gunMuzzle : transform;
            // Includes inactive children so the beam never counts the gun's own colliders as a
            // hit.
            mine = GetComponentsInChildren<Collider>(true);

            Color blue = SlFx.HidBlue;
            inward = SlFx.Make(muzzle, "charge inward", SlFx.Inward(blue, 0.35f));
            chargeBolts = SlFx.Make(muzzle, "charge lightning", SlFx.Lightning(blue, 0.35f, 14f, 0.12f));
            chargeOrb = SlFx.Make(muzzle, "charge orb", SlFx.ShockBall(new Color(0.58f, 0.66f, 1f), 0.45f, 14f));
            ball = SlFx.Make(muzzle, "muzzle", SlFx.ShockBall(blue, 0.80f, 20f));
            bolts = SlFx.Make(muzzle, "muzzle lightning", SlFx.Lightning(new Color(0.74f, 0.85f, 1f), 0.50f, 18f, 0.15f));
            arcs = SlFx.Make(muzzle, "arcs", SlFx.Arcs(blue));

            hit = new GameObject("SL FX H.I.D. hit").transform;
            hit.SetParent(transform, false);
            SlFx.Spec sparkSpec = SlFx.Sparks(blue, 0, 6f);
            // The spark spec is made looping, so sparks keep coming for as long as the beam hits
            // something.
            sparkSpec.rate = 40f;
            sparkSpec.loop = true;
            hitSparks = SlFx.Make(hit, "hit sparks", sparkSpec);
            hitBall = SlFx.Make(hit, "hit ball", SlFx.ShockBall(blue, 0.60f, 12f));

            glow = SlFx.Glow(muzzle, blue, 4f);
            hitGlow = SlFx.Glow(hit, blue, 3f);

            // Every system starts switched off until LateUpdate sees a matching gun state.
            foreach (ParticleSystem p in new[] { inward, chargeBolts, chargeOrb, ball, bolts, arcs, hitSparks, hitBall })
            {
                SlFx.Set(p, false);
            }

            Plugin.Log.LogDebug("[FX] H.I.D. effects ready at " + muzzle.name
                + " (active " + muzzle.gameObject.activeInHierarchy + ").");
        }

        void LateUpdate()
        {
            if (!gun)
            {
                return;
            }

            // The state is compared by its name; only changes are logged, and Idle is left out of
            // the log.
            string state = gun.stateCurrent.ToString();
            if (state != lastState)
            {
                if (state != "Idle")
                {
                    Plugin.Log.LogDebug("[FX] H.I.D. state " + state);
                }
                lastState = state;
            }

            bool charging = state == "BuildUp";
            bool firing = state == "Shooting";

            SlFx.Set(inward, charging);
            SlFx.Set(chargeBolts, charging);
            SlFx.Set(chargeOrb, charging);

            SlFx.Set(ball, firing);
            SlFx.Set(bolts, firing);
            SlFx.Set(arcs, firing);

            // Pull the light, the spark shower and the arcs forward to the
            // first thing the beam actually hits.
            if (glow)
            {
                // Glow goes to 4 while firing, flickers between about 1.5 and 2.5 with Perlin
                // noise while charging, and is off otherwise, changing at up to 20 intensity per
                // second.
                glow.intensity = Mathf.MoveTowards(glow.intensity, firing ? 4f : charging ? 1.5f + Mathf.PerlinNoise(Time.time * 20f, 0f) : 0f, Time.deltaTime * 20f);
            }

            bool struck = false;
            if (firing)
            {
                // The beam is traced at least 5 units even if the gun's range is shorter.
                float range = Mathf.Max(5f, gun.gunRange);
                float dist = range;
                Vector3 pos = muzzle.position;
                Vector3 fwd = muzzle.forward;
                // RaycastAll returns hits in no set order, so the loop keeps the nearest one that
                // is not one of the gun's own colliders.
                foreach (RaycastHit h in Physics.RaycastAll(pos, fwd, range, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (h.distance >= dist)
                    {
                        continue;
                    }
                    if (System.Array.IndexOf(mine, h.collider) >= 0)
                    {
                        continue;
                    }
                    dist = h.distance;
                    struck = true;
                }
                ParticleSystem.MainModule m = arcs.main;
                // Arc lifetime grows with beam length: a hit 10 units away gives 0.5 seconds, with
                // a floor of 0.05.
                m.startLifetime = Mathf.Max(0.05f, dist / 20f);
                // With nothing hit, the hit point sits at full range but the hit effects stay off.
                hit.position = pos + fwd * dist;
                // The hit effects face back toward the muzzle.
                hit.rotation = Quaternion.LookRotation(-fwd);
            }

            SlFx.Set(hitSparks, struck);
            SlFx.Set(hitBall, struck);
            if (hitGlow)
            {
                hitGlow.intensity = Mathf.MoveTowards(hitGlow.intensity, struck ? 3f : 0f, Time.deltaTime * 20f);
            }
        }
    }
}
