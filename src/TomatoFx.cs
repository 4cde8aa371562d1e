using UnityEngine;

namespace SCPItems
{
    /// <summary>
    /// A tomato thrown by SCP-504. It flies towards the point where the target's head
    /// was aimed at; a player who has not moved gets it in the face, anyone who stepped
    /// aside sees it splash against the wall behind them.
    /// </summary>
    internal class TomatoFx : MonoBehaviour
    {
        /// <summary>How close the player's head must still be to the aim point for the tomato to land on them.</summary>
        internal const float Dodge = 1.2f;

        Vector3 from;
        Vector3 to;
        Vector3 dir;
        Vector3 wall;
        Vector3 wallNormal;
        float speed;
        float t;
        float length;
        float wallDist;
        bool hasWall;
        bool passed;
        AudioClip splat;
        PlayerAvatar target;
        bool mine;
        Material pulp;
        Vector3[] bits;
        Vector3[] vel;
        GameObject[] bitGos;
        /// <summary>
        /// Below zero while the tomato is in flight; Burst sets it to zero, and from then on Update
        /// only animates the fragments.
        /// </summary>
        float splatAge = -1f;

        internal static void Launch(Vector3 from, Vector3 to, float speed, Mesh mesh, Material skin,
            Material pulp, AudioClip splat, PlayerAvatar target, bool mine)
        {
            GameObject tomato = new GameObject("SCP-504 Tomato");
            tomato.AddComponent<MeshFilter>().sharedMesh = mesh;
            tomato.AddComponent<MeshRenderer>().sharedMaterial = skin;
            tomato.transform.localScale = Vector3.one * 1.2702702f;

            TomatoFx fx = tomato.AddComponent<TomatoFx>();
            fx.from = from;
            fx.to = to;
            fx.speed = speed;
            fx.splat = splat;
            fx.target = target;
            fx.mine = mine;
            fx.pulp = pulp;

            // Past the aim point the tomato flies on until it meets the wall behind,
            // at most twelve metres further.
            fx.length = Mathf.Max(0.1f, Vector3.Distance(from, to));
            fx.dir = (to - from) / fx.length;
            RaycastHit hit;
            // The ray starts at the aim point, so anything between the thrower and the target is
            // ignored, and wallDist is counted from the launch point.
            if (Physics.Raycast(to, fx.dir, out hit, 12f, LayerMask.GetMask("Default"),
                QueryTriggerInteraction.Ignore))
            {
                fx.hasWall = true;
                fx.wall = hit.point;
                fx.wallNormal = hit.normal;
                fx.wallDist = fx.length + hit.distance;
            }
            else fx.wallDist = fx.length + 12f;

            tomato.transform.position = from;
        }

        void Update()
        {
            if (splatAge < 0f)
            {
                // t is the distance flown in metres, since speed is in metres per second.
                t += Time.deltaTime * speed;
                // passed makes the hit check run only once, on the frame the tomato reaches the
                // aim point. A dodged tomato keeps flying.
                if (!passed && t >= length)
                {
                    passed = true;
                    // A target that has moved more than Dodge away from the aim point is missed.
                    if (target && !target.isDisabled
                        && Vector3.Distance(Scp504.Head(target), to) <= Dodge)
                    {
                        HitPlayer();
                        return;
                    }
                }
                // Clamping to wallDist stops a long frame from carrying the tomato through the
                // wall.
                float d = Mathf.Min(t, wallDist);
                float u = Mathf.Clamp01(d / length);
                // The arc peaks at the aim point's midpoint at 4% of the throw length: 0.4 m for a
                // 10 m throw. Because u is clamped, the arc term is zero past the aim point, so
                // the tomato flies straight from there.
                transform.position = from + dir * d + Vector3.up * Mathf.Sin(u * Mathf.PI) * length * 0.04f;

                // Keep the tomato spinning in flight.
                transform.Rotate(720f * Time.deltaTime, 300f * Time.deltaTime, 0f);

                // Past the target it runs until it meets a wall. Nothing to meet and it
                // simply bursts after twelve metres without leaving a stain.
                if (t >= wallDist)
                {
                    // Burst sets splatAge, so this branch never runs again and the burst happens
                    // only once.
                    Burst(transform.position, -dir);
                    // The stain goes at the raycast hit rather than the tomato's position, which
                    // matches the wall surface exactly.
                    if (hasWall) SplatDecal.Place(wall, wallNormal, Random.Range(0.4f, 0.55f));
                }
                return;
            }

            splatAge += Time.deltaTime;
            for (int i = 0; i < bitGos.Length; i++)
            {
                vel[i] += Physics.gravity * Time.deltaTime;
                bits[i] += vel[i] * Time.deltaTime;
                bitGos[i].transform.position = bits[i];
                // The fragments shrink linearly to nothing over 0.8 s: 0.015 at 0.4 s.
                bitGos[i].transform.localScale = Vector3.one * 0.03f * Mathf.Clamp01(1f - splatAge / 0.8f);
            }
            if (splatAge > 0.8f)
            {
                // The fragments are separate, unparented objects, so they must be destroyed along
                // with the tomato.
                foreach (GameObject b in bitGos) Destroy(b);
                Destroy(gameObject);
            }
        }

        void HitPlayer()
        {
            // On a hit, a stain goes on the floor up to 3 m below the aim point, if there is one.
            transform.position = to;
            Burst(to, -dir);
            RaycastHit below;
            if (Physics.Raycast(to, Vector3.down, out below, 3f, LayerMask.GetMask("Default"),
                QueryTriggerInteraction.Ignore))
                SplatDecal.Place(below.point, below.normal, Random.Range(0.3f, 0.42f));

            // Only the machine that owns the target gets the screen splat and the shake. Everyone
            // else sees just the burst.
            if (mine)
            {
                TomatoScreen.Hit();
                if (GameDirector.instance && GameDirector.instance.CameraShake)
                    GameDirector.instance.CameraShake.Shake(3f, 0.25f);
            }
        }

        void Burst(Vector3 at, Vector3 back)
        {
            splatAge = 0f;
            // The tomato's mesh is hidden, but the object lives on to drive the fragments.
            GetComponent<MeshRenderer>().enabled = false;
            SlAssets.Play(splat, at, null, 1f, 12f);

            int n = 8;
            bits = new Vector3[n];
            vel = new Vector3[n];
            bitGos = new GameObject[n];
            for (int i = 0; i < n; i++)
            {
                GameObject b = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The fragments have no collider and no rigidbody. They move only by the
                // integration in Update.
                Destroy(b.GetComponent<Collider>());
                b.GetComponent<MeshRenderer>().sharedMaterial = pulp;
                bits[i] = at;
                // Fragments spray back towards the thrower with wide scatter, at 1.5 to 3.5 m/s.
                vel[i] = (back + Random.insideUnitSphere * 0.9f).normalized * Random.Range(1.5f, 3.5f);
                bitGos[i] = b;
            }
        }
    }

    /// <summary>
    /// A squash left where a tomato burst, fading out after a minute. There is a cap on
    /// how many exist at once: new ones recycle the oldest.
    /// </summary>
    internal class SplatDecal : MonoBehaviour
    {
        /// <summary>
        /// Built once on first use and shared by every stain. If no shader is found, this stays
        /// null and the next Place tries again.
        /// </summary>
        static Material[] mats;
        static readonly System.Collections.Generic.Queue<SplatDecal> all = new System.Collections.Generic.Queue<SplatDecal>();

        const int Max = 40;
        const float Life = 60f;
        const float Fade = 6f;

        float age;
        Color tint;
        MeshRenderer mr;
        MaterialPropertyBlock block;

        internal static void Place(Vector3 at, Vector3 normal, float size)
        {
            Place(at, normal, size, Color.white);
        }

        internal static void Place(Vector3 at, Vector3 normal, float size, Color mul)
        {
            if (mats == null)
            {
                Shader sh = null;
                // The first shader that exists, in list order, is used.
                foreach (string n in new[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "UI/Default" })
                    if (!sh) sh = Shader.Find(n);
                if (!sh) return;   // nothing to draw with; skip rather than show a magenta quad

                mats = new Material[3];
                for (int i = 0; i < 3; i++)
                {
                    Texture2D t = SlAssets.LoadTexture("scp504_splat" + (i + 1), false);
                    t.wrapMode = TextureWrapMode.Clamp;
                    // Queue 3001 draws the stains just after the start of the transparent range.
                    mats[i] = new Material(sh) { name = "SCP-504 Splat", mainTexture = t, renderQueue = 3001 };
                }
            }

            // The queue is in placement order, so the oldest stains go first. A stain that has
            // already faded out still holds a slot until it is dequeued here, which is why the
            // null check is needed.
            while (all.Count >= Max)
            {
                SplatDecal o = all.Dequeue();
                if (o) Destroy(o.gameObject);
            }

            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(go.GetComponent<Collider>());
            go.name = "SCP-504 Splat";
            // A touch off the surface, with a random spin, so two splats never z-fight
            // and the same puddle is never stamped identically twice.
            go.transform.position = at + normal * 0.006f;
            go.transform.rotation = Quaternion.LookRotation(-normal) * Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
            go.transform.localScale = Vector3.one * size;

            SplatDecal s = go.AddComponent<SplatDecal>();
            s.mr = go.GetComponent<MeshRenderer>();
            s.mr.sharedMaterial = mats[Random.Range(0, mats.Length)];
            s.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            s.mr.receiveShadows = false;

            // The quad is unlit, so darken it to match the light around the spot.
            float lit = LightAt(at, normal);
            s.tint = new Color(lit * mul.r, lit * mul.g, lit * mul.b, 0.95f);
            // A per-renderer property block tints this stain without touching the shared material.
            s.block = new MaterialPropertyBlock();
            s.Apply(1f);

            all.Enqueue(s);
        }

        /// <summary>
        /// How bright `at` is, in the terms a decal can use, clamped to a small range.
        /// Lights carried by players are left out.
        /// </summary>
        static float LightAt(Vector3 at, Vector3 normal)
        {
            float l;
            try
            {
                // Ambient light from the light probes, or the scene's ambient colour if that fails.
                UnityEngine.Rendering.SphericalHarmonicsL2 sh;
                // This can throw, for example when the scene has no probes, and the catch covers
                // that.
                LightProbes.GetInterpolatedProbe(at, null, out sh);
                Color[] one = new Color[1];
                sh.Evaluate(new Vector3[] { normal }, one);
                l = one[0].grayscale;
            }
            catch { l = RenderSettings.ambientLight.grayscale; }

            // Add nearby point and spot lights, falling off with distance. A player's
            // own lights and flashlights are skipped.
            foreach (Light lt in FindObjectsOfType<Light>())
            {
                if (!lt || !lt.enabled) continue;
                if (lt.type != LightType.Point && lt.type != LightType.Spot) continue;
                // This keeps a stain from brightening or darkening as players carry lights past.
                if (lt.GetComponentInParent<PlayerAvatar>() || lt.GetComponentInParent<FlashlightController>()) continue;
                float d = Vector3.Distance(lt.transform.position, at);
                if (d > lt.range) continue;
                // Falloff is quadratic to zero at the light's range: intensity 2 at half range
                // adds 2 × 0.35 × 0.25 = 0.175.
                l += lt.intensity * 0.35f * Mathf.Pow(1f - d / lt.range, 2f);
            }
            // For example, l = 0.5 gives 0.3. The result never goes above 0.55 or below 0.08, so a
            // stain is never glowing and never pure black.
            return Mathf.Clamp(l * 0.6f, 0.08f, 0.55f);
        }

        void Apply(float a)
        {
            block.SetColor("_Color", new Color(tint.r, tint.g, tint.b, tint.a * a));
            mr.SetPropertyBlock(block);
        }

        void Update()
        {
            age += Time.deltaTime;
            if (age <= Life) return;
            // A stain stays fully visible for 60 s, then fades over 6 s: at 63 s it is at half its
            // 0.95 alpha.
            float a = 1f - (age - Life) / Fade;
            if (a <= 0f) { Destroy(gameObject); return; }
            Apply(a);
        }
    }

    /// <summary>
    /// A tomato splattered across the screen of the player who was struck.
    /// Purely cosmetic on that machine, so nothing here is synced.
    /// </summary>
    internal class TomatoScreen : MonoBehaviour
    {
        /// <summary>
        /// There is one instance, made on the first hit and kept across scene loads. A new hit
        /// restarts the splat rather than adding a second one.
        /// </summary>
        static TomatoScreen instance;
        static Texture2D tex;
        float amount;
        float angle;
        Vector2 at;

        internal static void Hit()
        {
            if (!instance)
            {
                GameObject go = new GameObject("SCPItems Tomato");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<TomatoScreen>();
            }
            instance.amount = 1f;
            instance.angle = Random.Range(-25f, 25f);
            instance.at = new Vector2(Random.Range(0.38f, 0.62f), Random.Range(0.38f, 0.55f));
        }

        void Update()
        {
            // The splat fades from 1 to 0 over 3 s.
            amount = Mathf.MoveTowards(amount, 0f, Time.deltaTime / 3f);
        }

        void OnGUI()
        {
            if (Build.MenuOpen) return;
            // OnGUI runs for several events each frame, and drawing only on Repaint draws the
            // splat once.
            if (amount <= 0.01f || Event.current.type != EventType.Repaint) return;
            if (!tex)
            {
                tex = SlAssets.LoadTexture("scp504_screen", false);
                tex.wrapMode = TextureWrapMode.Clamp;
            }

            Color col = GUI.color;
            Matrix4x4 m = GUI.matrix;
            // The splat stays at full 0.95 alpha until amount falls below 0.625, about the first
            // 1.1 s, and then fades.
            GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(amount * 1.6f) * 0.95f);
            float s = Screen.height * 1.05f;
            // GUI y grows downwards, so the splat slides down as it fades, a quarter of the screen
            // height lower by the end.
            Vector2 c = new Vector2(Screen.width * at.x, Screen.height * at.y + (1f - amount) * Screen.height * 0.25f);
            // RotateAroundPivot changes GUI.matrix, so the matrix and colour are restored
            // afterwards to leave other GUI unrotated.
            GUIUtility.RotateAroundPivot(angle, c);
            GUI.DrawTexture(new Rect(c.x - s / 2f, c.y - s / 2f, s, s), tex, ScaleMode.StretchToFill);
            GUI.matrix = m;
            GUI.color = col;
        }
    }
}
