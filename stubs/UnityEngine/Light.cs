// Stand-in for UnityEngine's Light, LightType, LightShadows, LightProbes and RenderSettings (written from the plug-in's callers; not Unity's code).
using UnityEngine.Rendering;

namespace UnityEngine;

public enum LightType { Spot, Directional, Point, Area }

public enum LightShadows { None, Hard, Soft }

public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public LightShadows shadows { get; set; } = LightShadows.None;
    public int cullingMask { get; set; } = -1;
}

public static class RenderSettings
{
    public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
}

// Without baked probes the interpolated probe is the scene's ambient colour.
public static class LightProbes
{
    public static void GetInterpolatedProbe(Vector3 position, Renderer renderer, out SphericalHarmonicsL2 probe)
    {
        probe = default;
        probe.AddAmbientLight(RenderSettings.ambientLight);
    }
}
