// Stand-in for UnityEngine's Mathf and Random (written from the plug-in's callers; not Unity's code).
using System;

namespace UnityEngine;

public static class Mathf
{
    public const float PI = MathF.PI;
    public const float Deg2Rad = MathF.PI / 180f;
    public const float Rad2Deg = 180f / MathF.PI;
    public const float Epsilon = float.Epsilon;

    public static float Abs(float f) => MathF.Abs(f);
    public static int Abs(int v) => Math.Abs(v);
    public static float Sign(float f) => f >= 0f ? 1f : -1f;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    /// <summary>
    /// An empty array throws IndexOutOfRangeException here, unlike Unity, which returns 0.
    /// </summary>
    public static float Max(params float[] values) { float m = values[0]; foreach (float v in values) m = Max(m, v); return m; }
    public static int Max(params int[] values) { int m = values[0]; foreach (int v in values) m = Max(m, v); return m; }
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    /// <summary>
    /// An empty array throws IndexOutOfRangeException here, unlike Unity, which returns 0.
    /// </summary>
    public static float Min(params float[] values) { float m = values[0]; foreach (float v in values) m = Min(m, v); return m; }
    public static int Min(params int[] values) { int m = values[0]; foreach (int v in values) m = Min(m, v); return m; }
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;

    public static float MoveTowards(float current, float target, float maxDelta) =>
        Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;

    public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);

    public static float DeltaAngle(float current, float target)
    {
        float d = Repeat(target - current, 360f);
        return d > 180f ? d - 360f : d;
    }

    public static float MoveTowardsAngle(float current, float target, float maxDelta)
    {
        float d = DeltaAngle(current, target);
        if (-maxDelta < d && d < maxDelta) return target;
        return MoveTowards(current, current + d, maxDelta);
    }

    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = -2f * t * t * t + 3f * t * t;
        return to * t + from * (1f - t);
    }

    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Tan(float f) => MathF.Tan(f);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Acos(float f) => MathF.Acos(f);
    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static float Exp(float p) => MathF.Exp(p);
    public static float Pow(float f, float p) => MathF.Pow(f, p);
    public static float Round(float f) => MathF.Round(f, MidpointRounding.ToEven);
    public static int RoundToInt(float f) => (int)Round(f);
    public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    public static int FloorToInt(float f) => (int)MathF.Floor(f);

    public static bool Approximately(float a, float b) =>
        Abs(b - a) < Max(1e-6f * Max(Abs(a), Abs(b)), Epsilon * 8f);

    private static readonly int[] perm = MakePermutation();

    private static int[] MakePermutation()
    {
        var p = new int[512];
        // The table is shuffled from a fixed seed rather than being Unity's own, so PerlinNoise
        // gives other values than Unity at the same point.
        var rng = new System.Random(0);
        int[] src = new int[256];
        for (int i = 0; i < 256; i++) src[i] = i;
        for (int i = 255; i > 0; i--) { int j = rng.Next(i + 1); (src[i], src[j]) = (src[j], src[i]); }
        for (int i = 0; i < 512; i++) p[i] = src[i & 255];
        return p;
    }

    // Gradient noise on a unit grid, scaled to roughly 0..1.
    public static float PerlinNoise(float x, float y)
    {
        int xi = (int)MathF.Floor(x) & 255, yi = (int)MathF.Floor(y) & 255;
        float xf = x - MathF.Floor(x), yf = y - MathF.Floor(y);
        static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
        static float Grad(int h, float gx, float gy) => ((h & 1) == 0 ? gx : -gx) + ((h & 2) == 0 ? gy : -gy);
        float u = Fade(xf), v = Fade(yf);
        int aa = perm[perm[xi] + yi], ab = perm[perm[xi] + yi + 1], ba = perm[perm[xi + 1] + yi], bb = perm[perm[xi + 1] + yi + 1];
        float x1 = LerpUnclamped(Grad(aa, xf, yf), Grad(ba, xf - 1f, yf), u);
        float x2 = LerpUnclamped(Grad(ab, xf, yf - 1f), Grad(bb, xf - 1f, yf - 1f), u);
        return Clamp01((LerpUnclamped(x1, x2, v) + 1f) * 0.5f);
    }

    private static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
}

public static class Random
{
    /// <summary>
    /// Starting from seed 0 makes every run produce the same sequence, unlike Unity, which seeds
    /// its generator from an arbitrary value such as the clock.
    /// </summary>
    private static System.Random rng = new(0);

    /// <summary>
    /// Reseeding System.Random means a given seed yields different numbers than Unity's generator
    /// gives for that same seed.
    /// </summary>
    public static void InitState(int seed) => rng = new System.Random(seed);

    /// <summary>
    /// NextDouble never returns 1, so value lies in [0, 1) and the float Range never reaches its
    /// max, while in Unity both value and the float Range include both ends.
    /// </summary>
    public static float value => (float)rng.NextDouble();

    public static float Range(float minInclusive, float maxInclusive) => minInclusive + value * (maxInclusive - minInclusive);

    public static int Range(int minInclusive, int maxExclusive)
    {
        if (minInclusive == maxExclusive) return minInclusive;
        return minInclusive < maxExclusive ? rng.Next(minInclusive, maxExclusive) : rng.Next(maxExclusive + 1, minInclusive + 1);
    }

    public static Vector3 insideUnitSphere
    {
        get
        {
            Vector3 v;
            do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
            while (v.sqrMagnitude > 1f);
            return v;
        }
    }

    public static Vector3 onUnitSphere
    {
        get
        {
            Vector3 v;
            do v = insideUnitSphere;
            while (v.sqrMagnitude < 1e-6f);
            return v.normalized;
        }
    }
}
