/*
 * Draws the visible side of a 3-X shot. DisruptorFx runs once, beside an ItemGunBullet, reading
 * the bullet's position and hit point. It always spawns a muzzle flash; it adds two FxLine tracers
 * when the shot covers some distance, and a particle burst plus a point light when it hits. FxLine
 * and FxLight live on their own GameObjects, fade themselves each frame and destroy themselves, so
 * nothing keeps a reference to them.
 */
using UnityEngine;

namespace SCPItems;

/// <summary>
/// Cosmetic side of a 3-X round: on start it flashes the muzzle, lays two fading cyan tracers from
/// the bullet to its hit position and, when the shot hits, bursts a shocking strike with a short-lived
/// point light at the target.
/// </summary>
internal class DisruptorFx : MonoBehaviour
{
    /// <summary>
    /// Static, so only the first 3-X round of the session is logged.
    /// </summary>
    private static bool logged;

    private void Start()
    {
        ItemGunBullet bullet = GetComponent<ItemGunBullet>();
        if (!bullet) return;
        Vector3 tracerEnd = bullet.transform.position;
        Vector3 hitPos = bullet.hitPosition;
        if (!logged)
        {
            logged = true;
            Plugin.Log.LogDebug($"[FX] 3-X tracer {tracerEnd} to {hitPos}, hit {bullet.bulletHit}.");
        }
        Color blue = SlFx.DisruptorBlue;
        Vector3 shotDir = hitPos - tracerEnd;
        // A zero vector has no direction, so forward stands in when the bullet sits on its hit
        // point.
        Quaternion ahead = Quaternion.LookRotation(shotDir == Vector3.zero ? Vector3.forward : shotDir);

        SlFx.Burst(tracerEnd, ahead, 1f, new (string, SlFx.Spec)[] {
            ("muzzle", SlFx.Flash(new Color(0.6f, 0.85f, 1f), 0.35f)),
        });
        // Shots shorter than 0.1 m (squared length 0.01) get only the muzzle flash, with no
        // tracers or impact.
        if (shotDir.sqrMagnitude < 0.01f) return;

        // A wide laser tiled twice per metre under a thin stretched core; each fades over its own
        // lifetime (0.35 s and 0.25 s).
        FxLine.Make(tracerEnd, hitPos, "fx_laser", new Color(0f, 0.84f, 1f, 0.9f), 0.16f, 0.35f, 2f);
        FxLine.Make(tracerEnd, hitPos, "fx_gradient", new Color(0.7f, 0.92f, 1f, 1f), 0.06f, 0.25f, 0f);

        if (!bullet.bulletHit) return;

        // Points from the hit back toward the bullet's position.
        Quaternion orient = Quaternion.LookRotation(tracerEnd - hitPos);
        SlFx.Spec ball = SlFx.ShockBall(blue, 0.7f, 0f);
        ball.burst = 2;
        SlFx.Burst(hitPos, orient, 2f, new (string, SlFx.Spec)[] {
            ("flash", SlFx.Flash(new Color(0.6f, 0.85f, 1f), 0.9f)),
            ("ball", ball),
            ("sparks", SlFx.Sparks(blue, 24, 7f)),
            ("bolts", BoltBurst(blue)),
        });
        Light light = new GameObject("SL FX 3-X light").AddComponent<Light>();
        light.transform.position = hitPos;
        light.type = LightType.Point;
        light.color = blue;
        light.range = 4f;
        light.intensity = 6f;
        // FxLight drains 25 intensity per second, so 6 reaches zero after 0.24 s.
        light.gameObject.AddComponent<FxLight>();
    }

    /// <summary>A knot of forked bolts with a short lifetime.</summary>
    private static SlFx.Spec BoltBurst(Color c)
    {
        SlFx.Spec bolts = SlFx.Lightning(c, 0.5f, 0f, 0.2f);
        bolts.burst = 4;
        bolts.lifeMin = 0.15f;
        bolts.lifeMax = 0.3f;
        return bolts;
    }
}

/// <summary>One straight-segment tracer: a 2-vertex LineRenderer that narrows and dims to zero
/// over its lifetime and then removes itself.</summary>
internal class FxLine : MonoBehaviour
{
    /// <summary>
    /// Set only when tiling made a per-instance material copy; the shared material from SlFx.Mat is
    /// never destroyed here.
    /// </summary>
    private Material ownMat;
    private LineRenderer lr;
    private float life, left, width;
    private Color color;

    private void OnDestroy()
    {
        if (ownMat) Destroy(ownMat);
    }

    internal static void Make(Vector3 from, Vector3 to, string tex, Color c, float width, float seconds,
        float tilePerMetre)
    {
        GameObject go = new("SL FX line");
        FxLine fx = go.AddComponent<FxLine>();
        LineRenderer lr = fx.lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = true;
        lr.positionCount = 2;
        lr.SetPosition(0, from);
        lr.SetPosition(1, to);
        lr.sharedMaterial = SlFx.Mat(tex);
        if (tilePerMetre > 0f)
        {
            lr.textureMode = LineTextureMode.Tile;
            // Reading lr.material gives this renderer its own copy, so the tile scale does not
            // leak into the shared material.
            lr.material.mainTextureScale = new Vector2(tilePerMetre, 1f);
            fx.ownMat = lr.material;
        }
        else lr.textureMode = LineTextureMode.Stretch;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        lr.numCapVertices = 2;
        fx.width = width;
        fx.life = fx.left = seconds;
        fx.color = c;
        // Starts at full width and alpha before the first Update.
        fx.Apply(1f);
    }

    private void Apply(float k)
    {
        // Width narrows to 30% as alpha reaches zero: at k = 0.5, width 0.16 gives 0.16 × 0.65 =
        // 0.104.
        lr.widthMultiplier = width * Mathf.Lerp(0.3f, 1f, k);
        Color a = new(color.r, color.g, color.b, color.a * k);
        lr.startColor = a;
        lr.endColor = a;
    }

    private void Update()
    {
        left -= Time.deltaTime;
        // Destroying the object also runs OnDestroy, which frees ownMat.
        if (left <= 0f) { Destroy(gameObject); return; }
        Apply(left / life);
    }
}

/// <summary>Self-extinguishing burst light, dimmed on its own Update until it is gone.</summary>
internal class FxLight : MonoBehaviour
{
    private Light l;
    private void Awake() { l = GetComponent<Light>(); }
    private void Update()
    {
        if (!l) { Destroy(gameObject); return; }
        l.intensity = Mathf.MoveTowards(l.intensity, 0f, Time.deltaTime * 25f);
        if (l.intensity <= 0f) Destroy(gameObject);
    }
}
