using UnityEngine;

namespace SCPItems;

/// <summary>
/// Smoke trail behind a rolled SCP-018: a short TrailRenderer laid down in world space, but only
/// while the ball is actually streaking — held, or moving slowly, it lays nothing. The material is
/// fx_smoketrail on a stock sprite shader, falling back to the plain fx_smoketrail material.
/// </summary>
internal class BallTrail : MonoBehaviour
{
    public float width = 0.1f;

    private TrailRenderer trail;
    private PhysGrabObject pgo;
    private Vector3 last;
    /// <summary>
    /// Shared by every ball, so the debug line is written once per session.
    /// </summary>
    private static bool logged;
    /// <summary>
    /// One cached material shared by all trails and never destroyed.
    /// </summary>
    private static Material smoke;

    private void Start()
    {
        pgo = GetComponent<PhysGrabObject>();
        GameObject go = new("SL FX 018 trail") { layer = gameObject.layer };
        // Not keeping world position puts the emitter at the ball's centre.
        go.transform.SetParent(transform, false);
        TrailRenderer tr = trail = go.AddComponent<TrailRenderer>();
        tr.time = 0.35f;                       // seconds of trail
        tr.minVertexDistance = 0.04f;          // a new vertex every 4cm of travel
        tr.widthMultiplier = width;
        // Full width at the head, tapering linearly to nothing at the tail.
        tr.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        Gradient g = new();
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.8f, 0.8f, 0.8f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        tr.colorGradient = g;                  // the alpha does the fade
        tr.textureMode = UnityEngine.LineTextureMode.Stretch;
        tr.sharedMaterial = SmokeMat();
        tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        tr.receiveShadows = false;
        // Starts off; LateUpdate decides each frame whether to emit.
        tr.emitting = false;
        last = transform.position;
    }

    private void LateUpdate()
    {
        if (!trail) return;
        // The floor avoids dividing by zero on a zero-length frame; a still ball then reads speed
        // 0.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        float step = (transform.position - last).magnitude;
        float speed = step / dt;
        // Updated before the teleport check, so the next frame measures from the new spot.
        last = transform.position;
        // Vertices live in world space, so a teleport would stamp a smoke ribbon between the old
        // and new positions; cut it cleanly.
        if (step > 3f) { trail.Clear(); return; }
        // The gate is travel speed: a ball spinning in place lays nothing.
        bool held = pgo && pgo.playerGrabbing.Count > 0;
        // 2.5 m/s is about 4 cm per frame at 60 fps.
        trail.emitting = !held && speed > 2.5f;
        if (trail.emitting && !logged)
        {
            logged = true;
            Material mi = trail.sharedMaterial;
            Plugin.Log.LogDebug("SCP-018 trail drawing: material " + (mi ? mi.name : "none")
                + ", shader " + (mi && mi.shader ? mi.shader.name : "none") + ", "
                + $"renderer on {trail.enabled && trail.gameObject.activeInHierarchy}, "
                + $"hidden {trail.forceRenderingOff}, width {trail.widthMultiplier:0.000}.");
        }
    }

    private static Material SmokeMat()
    {
        if (smoke) return smoke;
        Shader sh = Shader.Find("Sprites/Default");
        // The fallback is cached too, so the lookup is not retried for every ball.
        if (!sh) return smoke = SlFx.Mat("fx_smoketrail");
        // Clamped, so the stretched trail does not repeat its texture at the ends.
        Texture2D tex = SlAssets.LoadTexture("fx_smoketrail", false);
        tex.wrapMode = TextureWrapMode.Clamp;
        // Queue 3000 is Unity's transparent queue, drawn after opaque geometry.
        smoke = new Material(sh) { name = "SL FX 018 smoke", mainTexture = tex, renderQueue = 3000 };
        return smoke;
    }
}
