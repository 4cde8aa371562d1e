/*
 * Builds the SCP-268 item at load time by cloning the small health pack under an inactive, hidden
 * holder that survives scene loads. The clone's health-pack behaviour is removed, its lights and
 * renderers are turned off and its particles no longer play on awake. A cap mesh is added, scaled
 * to a fixed width and resting on the prefab's origin, and the grab box and icon are refit to it.
 * A battery part and CapItem are then attached, and the base Item asset is cloned with a new name,
 * description, type and price. Finally the result is registered with REPOLib; a missing base
 * resource, a missing Item or a refused registration each throw.
 */
using BepInEx;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace SCPItems;

/// <summary>Builds the one-time-use SCP-268 from the small health pack and registers it.</summary>
internal static class CapBuilder
{
    private const string BaseResourcePath = "Items/Item Health Pack Small";
    public const string PrefabName = "Item SCP 268";
    public const string ModelName = "SCP-268 Model";
    public const float Width = 0.55f;

    /// <summary>
    /// Scales the mesh so its x extent becomes Width; for example, a mesh 1.1 wide gives 0.5. The
    /// Max keeps a near-zero width from dividing by zero.
    /// </summary>
    internal static float Scale => Width / Mathf.Max(0.01f, CapModel.Mesh.bounds.size.x);

    public static void BuildAndRegister()
    {
        var resource = Resources.Load<GameObject>(BaseResourcePath);
        if (resource == null)
        {
            throw new System.Exception("Base item \"" + BaseResourcePath + "\" not found. The game may have been updated.");
        }

        var baseItem = resource.GetComponent<ItemAttributes>()?.item;
        if (baseItem == null)
        {
            throw new System.Exception("The small health pack has no Item asset.");
        }

        // Keep it alive untouched under a hidden, unregistered holder object.
        var holder = new GameObject("SCPItems Prefabs");
        // Instantiating under an inactive parent keeps the clone inactive, so its scripts do not
        // wake up as a live object in the scene.
        holder.SetActive(false);
        holder.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(holder);

        var prefab = Object.Instantiate(resource, holder.transform);
        prefab.name = PrefabName;
        var layer = prefab.layer;

        var health = prefab.GetComponent<ItemHealthPack>();
        Material originalMat = null;
        if (health != null)
        {
            // The material is read before DestroyImmediate removes the component, which happens at
            // once so later lookups in this method no longer find it.
            if (health.mesh) originalMat = health.mesh.sharedMaterial;
            if (health.propLight && health.propLight.lightComponent)
                health.propLight.lightComponent.enabled = false;
            Object.DestroyImmediate(health);
        }
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            // When the health pack gave no material, the first MeshRenderer's material is used as
            // a fallback.
            if (originalMat == null && renderer is MeshRenderer) originalMat = renderer.sharedMaterial;
            // This hides every original renderer; the cap's own renderer is added after this loop,
            // so it stays enabled.
            renderer.enabled = false;
        }
        foreach (var light in prefab.GetComponentsInChildren<Light>(true))
        {
            light.enabled = false;
        }
        foreach (var effect in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = effect.main;
            main.playOnAwake = false;
        }
        
        var material = CapModel.MakeMaterial(originalMat);
        CapItem.HeadMaterial = material;

        var scale = Scale;
        var bounds = CapModel.Mesh.bounds;
        var meshObject = new GameObject(ModelName) { layer = layer };
        meshObject.transform.SetParent(prefab.transform, false);
        // This centres the mesh in x and z and lifts its lowest point onto the prefab origin; for
        // example, bounds.min.y of -0.1 at scale 0.5 gives a y of 0.05.
        meshObject.transform.localPosition = new Vector3(-bounds.center.x * scale, -bounds.min.y * scale,
            -bounds.center.z * scale);
        meshObject.transform.localScale = Vector3.one * scale;

        var grabBox = prefab.transform.Find("Semi Box Collider");
        if (grabBox)
        {
            // The grab box is centred at half the cap's height and made slightly smaller than the
            // cap: 95% of its width and 90% of its depth.
            grabBox.localPosition = new Vector3(0f, bounds.size.y * scale * 0.5f, 0f);
            grabBox.localScale = new Vector3(bounds.size.x * scale * 0.95f, bounds.size.y * scale,
                bounds.size.z * scale * 0.9f);
        }
        else
        {
            Plugin.Log.LogWarning("Health pack has no \"Semi Box Collider\"; the cap keeps the health pack's grab box.");
        }

        Build.FrameIcon(prefab, new Bounds(new Vector3(0f, bounds.size.y * scale * 0.5f, 0f), bounds.size * scale), 0f,
            1.15f);
        
        meshObject.AddComponent<MeshFilter>().sharedMesh = CapModel.Mesh;
        meshObject.AddComponent<MeshRenderer>().sharedMaterial = material;

        BatteryGraft.Add(prefab, bounds.size.y * scale, "SCP-268", 0);
        
        prefab.AddComponent<CapItem>();

        // Cloning the Item asset leaves the health pack's own asset unchanged.
        var item = Object.Instantiate(baseItem);
        item.name = PrefabName;
        item.itemName = "SCP-268";
        item.itemNameLocalized = null;
        item.description =
            "Cap of Neglect. Put it on and monsters stop noticing you. Talking or touching one breaks it.";
        item.itemType = SemiFunc.itemType.batteryPack;
        item.itemVolume = SemiFunc.itemVolume.extraSmall;

        var value = ScriptableObject.CreateInstance<Value>();
        value.name = "Value - SCP-268";

        // The configured prices are divided by 4, and Max keeps the maximum from falling below the
        // minimum; for example, min 400 and max 800 give 100 to 200.
        value.valueMin = Plugin.CapPriceMin.Value / 4f;
        value.valueMax = Mathf.Max(Plugin.CapPriceMin.Value, Plugin.CapPriceMax.Value) / 4f;
        item.value = value;

        Object.DontDestroyOnLoad(item);
        Object.DontDestroyOnLoad(value);

        // The clone's ItemAttributes is pointed at the new Item before shelving and registering,
        // so both see SCP-268 and not the health pack.
        prefab.GetComponent<ItemAttributes>().item = item;

        Build.OffHealthShelf(prefab, "SCP-268");

        // REPOLib returning null is treated as a failed registration.
        if (Items.RegisterItem(prefab.GetComponent<ItemAttributes>()) == null)
        {
            throw new System.Exception("REPOLib refused to register SCP-268 (see REPOLib errors above).");
        }

        Plugin.Log.LogInfo("Registered SCP-268.");
    }
}
