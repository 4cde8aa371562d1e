// Stand-in for the game's LightManager, PropLight and PropLightEmission (written from the plug-in's callers;
// not the game's code). Level lights list themselves with the LightManager when they start.
using System.Collections.Generic;
using UnityEngine;

public class LightManager : MonoBehaviour
{
    public static LightManager instance;

    public List<PropLight> propLights = new();
    public List<PropLightEmission> propEmissions = new();

    private void Awake() => instance = this;
}

public class PropLight : MonoBehaviour
{
    public Light lightComponent;
    public Behaviour halo;
    public bool hasHalo, levelLight, turnedOff;
    public float originalIntensity;

    private void Awake()
    {
        if (!lightComponent) lightComponent = GetComponent<Light>();
        if (lightComponent) originalIntensity = lightComponent.intensity;
    }

    private void Start()
    {
        if (levelLight && LightManager.instance) LightManager.instance.propLights.Add(this);
    }

    private void OnDestroy()
    {
        if (LightManager.instance) LightManager.instance.propLights.Remove(this);
    }
}

public class PropLightEmission : MonoBehaviour
{
    public Material material;
    public Color originalEmission;
    public bool levelLight, turnedOff;

    private void Awake()
    {
        if (!material && GetComponent<Renderer>()) material = GetComponent<Renderer>().sharedMaterial;
    }

    private void Start()
    {
        if (levelLight && LightManager.instance) LightManager.instance.propEmissions.Add(this);
    }

    private void OnDestroy()
    {
        if (LightManager.instance) LightManager.instance.propEmissions.Remove(this);
    }
}
