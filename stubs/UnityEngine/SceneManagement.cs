// Stand-in for UnityEngine.SceneManagement's Scene (written from the plug-in's callers; not Unity's code).
namespace UnityEngine.SceneManagement;

public struct Scene
{
    internal Scene(bool loaded) => isLoaded = loaded;

    // False for prefab assets and while EngineLoop.ClearScene unloads the scene.
    public bool isLoaded { get; }
}
