using UnityEngine;

namespace SCPItems;

// Hosts coroutines that have to keep running after the item
// that started them is gone.
internal class Runner : MonoBehaviour
{
    /// <summary>
    /// Created on first use and kept across scene loads. If the object is destroyed, Unity's null
    /// check fails and a new one is made.
    /// </summary>
    internal static Runner Get()
    {
        if (!instance)
        {
            var go = new GameObject("SCPItems Runner");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Runner>();
        }
        return instance;
    }

    private static Runner instance;
}
