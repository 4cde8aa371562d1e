// Stand-in for small game components and assets: Aim, AudioManager, AudioLowPassLogic, BatteryVisualLogic,
// Durability, ExtractionPoint, FlashlightController, ItemHealthPack, ItemGrenadeShockwave, ItemGrenadeStun,
// ItemOrb and ItemOrbZeroGravity (written from the plug-in's callers; not the game's code).
using UnityEngine;
using UnityEngine.Audio;

// The grab hint at the screen centre.
public class Aim : MonoBehaviour
{
    public enum State { Default, Grabbable, Grab, Held, Rotate, Storage, Heal, Breaker }

    public State currentState;

    public void SetState(State _state)
    {
        currentState = _state;
    }
}

public class AudioManager : MonoBehaviour
{
    public enum AudioType { Default, MaterialImpact }

    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;

    private void Awake() => instance = this;
}

public class AudioLowPassLogic : MonoBehaviour
{
}

public class BatteryVisualLogic : MonoBehaviour
{
}

public class Durability : ScriptableObject
{
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, Surplus, Spawn, Complete }

    public State currentState;
    public GameObject extractionArea;
}

public class FlashlightController : MonoBehaviour
{
    public bool hideFlashlight;
}

public class ItemHealthPack : MonoBehaviour
{
    public MeshRenderer mesh;
    public PropLight propLight;
}

public class ItemGrenadeShockwave : MonoBehaviour
{
    public GameObject shockwavePrefab;
}

public class ItemGrenadeStun : MonoBehaviour
{
    public Transform stunExplosion;
}

public class ItemOrb : MonoBehaviour
{
}

public class ItemOrbZeroGravity : MonoBehaviour
{
}
