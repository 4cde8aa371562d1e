// Stand-in for UnityEngine.Rendering's enums and SphericalHarmonicsL2 (written from the plug-in's callers; not Unity's code).
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }

public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }

// Order-2 spherical harmonics per colour channel: 9 coefficients for r, g and b.
public struct SphericalHarmonicsL2
{
    private float[] c;

    public float this[int rgb, int coefficient]
    {
        get => c == null ? 0f : c[rgb * 9 + coefficient];
        set { c ??= new float[27]; c[rgb * 9 + coefficient] = value; }
    }

    // Only the constant band: the same colour from every direction.
    public void AddAmbientLight(Color color)
    {
        const float y00 = 0.282095f;
        this[0, 0] += color.r / y00; this[1, 0] += color.g / y00; this[2, 0] += color.b / y00;
    }

    public void Evaluate(Vector3[] directions, Color[] results)
    {
        for (int i = 0; i < directions.Length && i < results.Length; i++)
        {
            Vector3 d = directions[i].normalized;
            float x = d.x, y = d.y, z = d.z;
            float[] basis =
            {
                0.282095f, 0.488603f * y, 0.488603f * z, 0.488603f * x,
                1.092548f * x * y, 1.092548f * y * z, 0.315392f * (3f * z * z - 1f),
                1.092548f * x * z, 0.546274f * (x * x - y * y)
            };
            var rgb = new float[3];
            for (int ch = 0; ch < 3; ch++)
                for (int k = 0; k < 9; k++) rgb[ch] += this[ch, k] * basis[k];
            results[i] = new Color(rgb[0], rgb[1], rgb[2], 1f);
        }
    }
}
