/*
 * Builds Unity particle systems from Spec recipes and draws them with materials cloned from a
 * particle material found on the game's gun and baton prefabs, or from a fallback particle shader.
 * The template search runs once on the first Mat call, and its result is cached even when nothing
 * is found; Mat then caches one material per texture. Make configures every module on an inactive
 * object before activating it: looping systems start at once, while one-shots stay stopped until
 * Play. Set toggles emission, Burst spawns a timed group, and Glow adds a dark point light for
 * callers to drive. FxProbe logs the first system built under each name.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SCPItems;

/// <summary>
/// Particle effects (fx_*.png textures): shock balls, lightning, inward star
/// clouds, sparks, flashes and trailing arcs, drawn with clones of the game's
/// own particle materials, or a fallback particle shader.
/// </summary>
internal static class SlFx {
	/// <summary>
	/// Keyed by texture name; an entry whose material has been destroyed fails the check in Mat and
	/// is rebuilt.
	/// </summary>
	private static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
	private static Shader shader;
	private static bool warned;
	private static Material template;
	/// <summary>
	/// Set before the search, so a failed search is not repeated and Template stays null from then
	/// on.
	/// </summary>
	private static bool templateTried;
	/// <summary>
	/// Names that already received an FxProbe, so each effect name is logged at most once per
	/// session.
	/// </summary>
	private static readonly HashSet<string> probed = new HashSet<string>();
	/// <summary>
	/// Used both to qualify a template candidate and as the slots that receive the effect texture
	/// in Mat.
	/// </summary>
	private static readonly string[] TexProps = { "_MainTex", "_BaseMap", "_BaseTexture", "_AlbedoTexture" };

	internal static readonly Color HidBlue = new Color(0.5f, 0.62f, 1f);
	internal static readonly Color DisruptorBlue = new Color(0f, 0.52f, 1f);

	// Fallback shader, used only when no game particle material can be cloned.
	private static Shader Shader {
		get {
			if (shader) return shader;
			// Shader.Find misses shaders that are not included in the build, so already loaded
			// shaders are searched next, and Sprites/Default is the last resort.
			shader = Shader.Find("Particles/Standard Unlit");
			if (!shader)
				foreach (var s in Resources.FindObjectsOfTypeAll<Shader>())
					if (s && s.name == "Particles/Standard Unlit") { shader = s; break; }
			if (!shader) shader = Shader.Find("Sprites/Default");
			if (!warned) { warned = true; Plugin.Log.LogDebug("SL effects use shader " + (shader ? shader.name : "none")); }
			return shader;
		}
	}

	private static Material Template {
		get {
			if (templateTried) return template;
			templateTried = true;
			var cand = new List<(Material m, string src)>();
			foreach (string path in new[] { "Items/Item Gun Laser", "Items/Item Gun Handgun",
					"Items/Item Gun Shotgun", "Items/Item Melee Stun Baton" }) {
				var gun = Resources.Load<GameObject>(path);
				if (!gun) continue;
				var g = gun.GetComponent<ItemGun>();
				var roots = new List<GameObject> { gun };
				// The muzzle flash and bullet prefabs are searched as well, including inactive
				// children, since their particle renderers hold the likeliest materials.
				if (g && g.muzzleFlashPrefab) roots.Add(g.muzzleFlashPrefab);
				if (g && g.bulletPrefab) roots.Add(g.bulletPrefab);
				foreach (var root in roots)
				foreach (var pr in root.GetComponentsInChildren<ParticleSystemRenderer>(true)) {
					Material m = pr.sharedMaterial;
					// any supported, textured particle material is a candidate
					if (m && m.shader && m.shader.isSupported && HasTex(m) && !cand.Exists(x => x.m == m))
						cand.Add((m, path));
				}
			}
			if (cand.Count > 0) {
				// Descending by BlendWeight, so an unlit additive material (6) beats an unlit
				// alpha one (4), and any surface shader loses 4; List.Sort does not keep the order
				// of equal weights.
				cand.Sort((a, b) => BlendWeight(b.m).CompareTo(BlendWeight(a.m)));
				template = cand[0].m;
				Plugin.Log.LogDebug($"SL effects draw with REPO's \"{template.name}\" (shader {template.shader.name}, from {cand[0].src}; {cand.Count} candidates).");
				return template;
			}
			Plugin.Log.LogWarning("SL effects: no REPO particle material found, building one.");
			// Null sends Mat to the fallback shader for every texture.
			return null;
		}
	}

	private static bool HasTex(Material m) {
		foreach (string p in TexProps)
			if (m.HasProperty(p)) return true;
		return false;
	}

	// Prefer unlit and additive materials, avoid surface shaders.
	internal static int BlendWeight(Material m) {
		int w = 0;
		if (m.shader.name.Contains("Unlit")) w += 4;
		// A destination blend factor of 1 (BlendMode.One) means additive blending. For example,
		// "Particles/Standard Unlit" with _DstBlend 1 scores 4 + 2 = 6.
		if (m.HasProperty("_DstBlend") && Mathf.Approximately(m.GetFloat("_DstBlend"), 1f)) w += 2;
		if (m.shader.name.Contains("Surface")) w -= 4;
		return w;
	}

	// --- materials: one per texture, cached ---
	internal static Material Mat(string tex) {
		if (mats.TryGetValue(tex, out Material cached) && cached) return cached;
		Texture2D t = SlAssets.LoadTexture(tex);
		// Clamping keeps a sprite's edge from picking up texels that wrap in from its opposite
		// side.
		t.wrapMode = TextureWrapMode.Clamp;
		Material m;
		// The first read of Template triggers the prefab search.
		if (Template) {
			m = new Material(Template) { name = "SL FX " + tex };
			// put our texture into every texture slot, with default tiling/offset
			foreach (string p in TexProps) {
				if (!m.HasProperty(p)) continue;
				m.SetTexture(p, t);
				m.SetTextureScale(p, Vector2.one);
				m.SetTextureOffset(p, Vector2.zero);
			}
			// neutral tint; the particle colors do the coloring
			foreach (string p in new[] { "_Color", "_TintColor", "_BaseColor" })
				if (m.HasProperty(p))
					m.SetColor(p, p == "_TintColor" ? new Color(0.5f, 0.5f, 0.5f, 0.5f) : Color.white);
			if (m.HasProperty("_TilingX")) { m.SetFloat("_TilingX", 1f); m.SetFloat("_TilingY", 1f); }
			if (m.HasProperty("_OffsetX")) { m.SetFloat("_OffsetX", 0f); m.SetFloat("_OffsetY", 0f); }
			// Cleared so the template's own emission does not brighten every particle regardless
			// of its color.
			if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
			if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
			m.DisableKeyword("_EMISSION");
			mats[tex] = m;
			return m;
		}
		// Fallback: the particle shader, additive, transparent
		m = new Material(Shader) { name = "SL FX " + tex };
		m.mainTexture = t;
		if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
		if (m.HasProperty("_Mode")) {
			// Source alpha times color is added onto the screen (SrcAlpha, One), so particles only
			// brighten what lies behind them; with ZWrite off, overlapping particles do not hide
			// one another.
			m.SetFloat("_Mode", 4f); m.SetFloat("_BlendOp", 0f);
			m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha); m.SetFloat("_DstBlend", (float)BlendMode.One);
			m.SetFloat("_ZWrite", 0f); m.EnableKeyword("_ALPHABLEND_ON");
			m.SetOverrideTag("RenderType", "Transparent");
		}
		// Above the standard Transparent queue of 3000, so these draw after ordinary transparent
		// geometry.
		m.renderQueue = 3100;
		mats[tex] = m;
		return m;
	}

	// --- an emitter recipe: looping emitters run while switched on, one-shots
	// emit their burst when played ---
	internal struct Spec {
		/// <summary>
		/// Texture asset name without the .png extension; it is loaded through SlAssets and cached
		/// by Mat.
		/// </summary>
		public string tex;
		public float lifeMin, lifeMax, speedMin, speedMax, sizeMin, sizeMax;
		/// <summary>
		/// Radius and angle shape the emitter: a sphere of that radius, or a cone of that base
		/// radius and opening angle in degrees.
		/// </summary>
		public float rate, gravity, radius, angle;
		public Color colorA, colorB;
		public int burst, tiles;        // tiles: > 1 uses a tiles x tiles texture sheet
		public bool loop, world, stretch, sphere, shrink, grow, noise;
		public float stretchVel, stretchLen;
		public string trailTex;
	}

	internal static ParticleSystem Make(Transform parent, string name, Spec s) {
		// The layer is copied from the parent so that cameras culling by layer treat the effect
		// like the object that carries it.
		var go = new GameObject("SL FX " + name) { layer = parent ? parent.gameObject.layer : 0 };
		if (parent) go.transform.SetParent(parent, false);
		// Keeps playOnAwake from starting the system before its modules and material are set, and
		// the duration cannot be changed while the system plays.
		go.SetActive(false);                 // inactive while the modules are set up
		var ps = go.AddComponent<ParticleSystem>();
		var main = ps.main;
		main.playOnAwake = s.loop;
		main.loop = s.loop;
		main.duration = s.loop ? 1f : 0.5f;
		// Max guards an unset or smaller maximum: lifeMin 0.3 with lifeMax 0 gives a constant 0.3
		// s. Size works the same way; speed has no such guard.
		main.startLifetime = new ParticleSystem.MinMaxCurve(s.lifeMin, Mathf.Max(s.lifeMin, s.lifeMax));
		main.startSpeed = new ParticleSystem.MinMaxCurve(s.speedMin, s.speedMax);
		main.startSize = new ParticleSystem.MinMaxCurve(s.sizeMin, Mathf.Max(s.sizeMin, s.sizeMax));
		// A colorB left at its default (alpha 0) means every particle starts with colorA.
		main.startColor = new ParticleSystem.MinMaxGradient(s.colorA, s.colorB.a > 0 ? s.colorB : s.colorA);
		main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2 * Mathf.PI);
		main.gravityModifier = s.gravity;
		main.maxParticles = 300;
		main.simulationSpace = s.world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
		// Hierarchy scaling lets the parent's scale resize the whole effect.
		main.scalingMode = ParticleSystemScalingMode.Hierarchy;
		var em = ps.emission;
		em.rateOverTime = s.rate;
		// A single burst at time 0 of each cycle; one-shots rely on it, since their rate is
		// usually 0.
		if (s.burst > 0) em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)s.burst) });
		var shape = ps.shape;
		shape.enabled = true;
		if (s.sphere) {
			shape.shapeType = ParticleSystemShapeType.Sphere;
			// The tiny minimum makes a zero radius emit from a point without giving the shape an
			// invalid size.
			shape.radius = Mathf.Max(0.0001f, s.radius);
		} else {
			shape.shapeType = ParticleSystemShapeType.Cone;
			shape.radius = Mathf.Max(0.0001f, s.radius);
			shape.angle = s.angle;
		}
		// fade in quickly, hold, fade out
		var col = ps.colorOverLifetime;
		col.enabled = true;
		// Alpha is 0 at birth, full at 12% of life, 0.7 at 60% and 0 at death; for a 0.5 s
		// particle, full opacity comes at 0.06 s.
		var grad = new Gradient();
		grad.SetKeys(
			new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
			new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
				new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f) });
		col.color = grad;
		if (s.shrink || s.grow) {
			var sol = ps.sizeOverLifetime;
			sol.enabled = true;
			// Shrink takes priority when both flags are set: it scales linearly from 1 to 0.1,
			// while grow eases from 0.4 to 1.
			sol.size = new ParticleSystem.MinMaxCurve(1f,
				s.shrink ? AnimationCurve.Linear(0f, 1f, 1f, 0.1f)
					: AnimationCurve.EaseInOut(0f, 0.4f, 1f, 1f));
		}
		if (s.tiles > 1) {
			// a random start frame from the sheet, held for the particle's life
			var tsa = ps.textureSheetAnimation;
			tsa.enabled = true;
			tsa.numTilesX = s.tiles;
			tsa.numTilesY = s.tiles;
			tsa.animation = ParticleSystemAnimationType.WholeSheet;
			// The start frame ranges from 0 to tiles*tiles-1, 0 to 24 for a 5x5 sheet, and a zero
			// frameOverTime keeps that frame for the particle's whole life.
			tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, s.tiles * s.tiles - 1);
			tsa.cycleCount = 1;
			tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
		}
		// curling motion
		if (s.noise) {
			var n = ps.noise;
			n.enabled = true;
			n.strength = 0.6f;
			n.frequency = 2.5f;
			n.scrollSpeed = 2f;
			n.quality = ParticleSystemNoiseQuality.Medium;
		}
		var pr = go.GetComponent<ParticleSystemRenderer>();
		// This may be the first Mat call, which runs the one-time template search.
		pr.sharedMaterial = Mat(s.tex);
		pr.shadowCastingMode = ShadowCastingMode.Off;
		pr.receiveShadows = false;
		if (s.stretch) {
			// velocity-stretched streaks
			pr.renderMode = ParticleSystemRenderMode.Stretch;
			// A streak's length grows with its speed times stretchVel, on top of the fixed
			// lengthScale.
			pr.velocityScale = s.stretchVel;
			pr.lengthScale = s.stretchLen;
		}
		if (!string.IsNullOrEmpty(s.trailTex)) {
			// a thin fading ribbon along each particle's path
			var tr = ps.trails;
			tr.enabled = true;
			tr.lifetime = 0.25f;
			tr.widthOverTrail = new ParticleSystem.MinMaxCurve(1f,
				AnimationCurve.Linear(0f, 1f, 1f, 0f));
			// Trails outlive their particle and fade over their own 0.25 s rather than vanishing
			// with it.
			tr.dieWithParticles = false;
			tr.inheritParticleColor = true;
			pr.trailMaterial = Mat(s.trailTex);
		}
		// Activation lets playOnAwake start looping systems; a one-shot is then stopped and
		// cleared so that its burst does not fire until Play is called.
		go.SetActive(true);
		if (!s.loop) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
		// Only the first system built under each name gets a probe.
		if (probed.Add(name)) go.AddComponent<FxProbe>();
		return ps;
	}

	internal static void Set(ParticleSystem ps, bool on) {
		if (!ps) return;
		// Checking isEmitting avoids restarting a running system; stopping with StopEmitting lets
		// live particles finish their life.
		if (on && !ps.isEmitting) ps.Play(true);
		else if (!on && ps.isEmitting) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
	}

	// A one-shot burst on its own object, destroyed after the given seconds.
	internal static void Burst(Vector3 at, Quaternion rot, float seconds, params (string name, Spec spec)[] parts) {
		// The container and all its systems are destroyed after the given seconds, so the value
		// must cover the longest particle lifetime, or particles are cut off.
		var go = new GameObject("SL FX Burst");
		go.transform.SetPositionAndRotation(at, rot);
		foreach (var (name, spec) in parts) {
			var ps = Make(go.transform, name, spec);
			ps.Play(true);
		}
		Object.Destroy(go, seconds);
	}

	internal static Light Glow(Transform parent, Color c, float range) {
		var l = new GameObject("SL FX Light").AddComponent<Light>();
		l.transform.SetParent(parent, false);
		l.type = LightType.Point;
		l.color = c;
		l.range = range;
		// Starts dark, without shadows; callers raise the intensity themselves.
		l.intensity = 0f;
		l.shadows = LightShadows.None;
		return l;
	}

	// --- emitter recipes ---

	// 0.3-0.5s shrinking balls; rate > 0 loops, 0 makes a one-shot whose burst the caller sets
	internal static Spec ShockBall(Color c, float size, float rate) => new Spec {
		tex = "fx_shockball", lifeMin = 0.3f, lifeMax = 0.5f,
		sizeMin = size * 0.75f, sizeMax = size, colorA = c,
		rate = rate, loop = rate > 0f, shrink = true, sphere = true, radius = 0.0001f
	};

	// short bolts from a 5x5 sheet, spawned in a sphere
	internal static Spec Lightning(Color c, float size, float rate, float radius) => new Spec {
		tex = "fx_lightning", tiles = 5,
		lifeMin = 0.12f, lifeMax = 0.25f,
		sizeMin = size * 0.7f, sizeMax = size, colorA = c,
		rate = rate, loop = rate > 0f, sphere = true, radius = radius
	};

	// stars on a sphere shell that move inward
	internal static Spec Inward(Color c, float radius) => new Spec {
		tex = "fx_star", lifeMin = 0.6f, lifeMax = 0.8f,
		speedMin = -radius * 1.6f, speedMax = -radius * 1.1f,
		sizeMin = 0.03f, sizeMax = 0.06f, colorA = c,
		colorB = Color.white, rate = 30f, loop = true, sphere = true, radius = radius,
		shrink = true
	};

	// a cone-shaped burst of 0.3-0.6s stretched sparks with gravity
	internal static Spec Sparks(Color c, int count, float speed) => new Spec {
		tex = "fx_spark", lifeMin = 0.3f, lifeMax = 0.6f,
		speedMin = speed * 0.3f, speedMax = speed, sizeMin = 0.02f, sizeMax = 0.05f,
		colorA = c, colorB = Color.white,
		burst = count, gravity = 0.4f, world = true, stretch = true, stretchVel = 0.05f,
		stretchLen = 1f, radius = 0.05f, angle = 50f, shrink = true
	};

	// a single short shrinking flash
	internal static Spec Flash(Color c, float size) => new Spec {
		tex = "fx_quadstar", lifeMin = 0.15f, lifeMax = 0.25f, sizeMin = size, sizeMax = size * 1.2f,
		colorA = c, burst = 1, sphere = true, radius = 0.0001f, shrink = true
	};

	// fast looping glow particles with trails and noise
	internal static Spec Arcs(Color c) => new Spec {
		tex = "fx_glow", trailTex = "fx_trail", lifeMin = 0.5f, lifeMax = 0.7f,
		speedMin = 18f, speedMax = 22f, sizeMin = 0.06f, sizeMax = 0.1f,
		colorA = c, colorB = new Color(0.37f, 0.35f, 1f), rate = 26f,
		loop = true, world = true, radius = 0.05f, angle = 0.6f, noise = true
	};
}

/// <summary>
/// Logs one debug line per effect once it has been emitting for a moment:
/// particle count, visibility, layer, size, scale, material, shader and position.
/// </summary>
internal class FxProbe : MonoBehaviour {
	private ParticleSystem ps;
	private ParticleSystemRenderer r;
	/// <summary>
	/// Seconds accumulated only during frames when the system plays with live particles.
	/// </summary>
	private float playing;

	private void Awake() {
		ps = GetComponent<ParticleSystem>();
		r = GetComponent<ParticleSystemRenderer>();
	}

	private void Update() {
		// If the system or its renderer is gone, the probe removes itself without logging.
		if (!ps || !r) { Destroy(this); return; }
		if (!ps.isPlaying || ps.particleCount == 0) return;
		// The log waits for 0.3 s of actual emission, so the particle count and visibility reflect
		// a running effect.
		if ((playing += Time.deltaTime) < 0.3f) return;
		Material m = r.sharedMaterial;
		Plugin.Log.LogDebug($"[FX] {name}: {ps.particleCount} particles, drawn {r.isVisible}, layer {LayerMask.LayerToName(gameObject.layer)}" +
			$" (camera sees it: {Camera.main && (Camera.main.cullingMask >> gameObject.layer & 1) == 1}), size {ps.main.startSize.constantMax:0.00}," +
			$" scale {transform.lossyScale.x:0.00}, material {(m ? m.name : "none")} / {(m && m.shader ? m.shader.name + (m.shader.isSupported ? "" : " UNSUPPORTED") : "-")}" +
			$", at {transform.position}");
		// Only the probe component is removed; the effect keeps running.
		Destroy(this);
	}
}
