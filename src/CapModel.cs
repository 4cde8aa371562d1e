/*
 * Loads the SCP-268 mesh and its on and off sounds on first use and caches them, and builds the
 * cap's material from a base material and its textures.
 */
using UnityEngine;

namespace SCPItems;

internal static class CapModel
{
    private static Mesh mesh;
    private static AudioClip on;
    private static AudioClip off;

    /// <summary>
    /// The Unity truth test also fails for a destroyed asset, so it is loaded again.
    /// </summary>
    internal static Mesh Mesh => mesh ? mesh : mesh = SlAssets.LoadMesh("scp268");
    internal static AudioClip SoundOn => on ? on : on = SlAssets.LoadSound("scp268_on");
    internal static AudioClip SoundOff => off ? off : off = SlAssets.LoadSound("scp268_off");

    internal static Material MakeMaterial(Material baseMat) =>
        SlAssets.MakeMaterial(baseMat, "SCP-268", SlAssets.LoadTexture("scp268_albedo", false), SlAssets.LoadTexture("scp268_normal", true));
}
