// Stand-in for the game's GameDirector, CameraShake, CameraGlitch and CameraUtils (written from the plug-in's
// callers; not the game's code).
using System.Collections.Generic;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public CameraShake CameraShake;
    public CameraShake CameraImpact;

    private void Awake()
    {
        instance = this;
        if (!CameraShake) CameraShake = gameObject.AddComponent<CameraShake>();
        if (!CameraImpact) CameraImpact = gameObject.AddComponent<CameraShake>();
    }
}

// A camera shake: the strongest running shake holds until its time is up.
public class CameraShake : MonoBehaviour
{
    public float strength, timer;
    public float lastStrength, lastTime;

    public void Shake(float strength, float time)
    {
        lastStrength = strength;
        lastTime = time;
        if (timer <= 0f || strength >= this.strength) this.strength = strength;
        timer = Mathf.Max(timer, time);
    }

    // Full strength within distMin of the local player, fading to none at distMax.
    public void ShakeDistance(float strength, float distMin, float distMax, Vector3 at, float time)
    {
        Vector3 eye = PlayerAvatar.instance ? PlayerAvatar.instance.transform.position : transform.position;
        Shake(strength * (1f - Mathf.InverseLerp(distMin, distMax, Vector3.Distance(eye, at))), time);
    }

    private void Update()
    {
        if (timer <= 0f) return;
        timer -= Time.deltaTime;
        if (timer <= 0f) strength = 0f;
    }
}

public class CameraGlitch : MonoBehaviour
{
    public static CameraGlitch Instance;
    public int longGlitches;

    private void Awake() => Instance = this;

    public void PlayLong() => longGlitches++;
}

public class CameraUtils : MonoBehaviour
{
    public static CameraUtils Instance;
    public Camera MainCamera;

    private void Awake()
    {
        Instance = this;
        if (!MainCamera) MainCamera = GetComponent<Camera>();
    }
}
