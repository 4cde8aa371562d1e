/*
 * Builds the SCP-500 item from the game's small health pack. The vanilla prefab is copied under a
 * hidden, inactive holder. The copy loses the health pack's own component, its visible renderers
 * and lights, and its particles' play-on-awake, then gains a custom mesh, a resized collider, an
 * icon and PillItem. The vanilla Item asset is cloned with its own name, description and price
 * range, and the prefab is registered through REPOLib. A missing base prefab, a missing Item asset
 * or a refused registration throws.
 */
using System;
using System.Linq;
using UnityEngine;

namespace SCPItems;

/// SCP-500 is a small pill built on the game's small health pack: the vanilla visuals are switched
/// off, a custom mesh is put in their place, and the result is registered as its own item.
internal static class PillBuilder {
    private const string BaseResourcePath = "Items/Item Health Pack Small";
    public const string PrefabName = "Item SCP 500";

    private static Mesh mesh;
    /// <summary>
    /// Loaded on first use and cached; Unity's null check also triggers a reload if the cached mesh
    /// was destroyed.
    /// </summary>
    internal static Mesh Mesh => mesh ? mesh : mesh = SlAssets.LoadMesh("scp500");

    private static AudioClip use;
    internal static AudioClip UseSound => use ? use : use = SlAssets.LoadSound("scp500_use");

    public static void BuildAndRegister() {
        var healthPack = Resources.Load<GameObject>(BaseResourcePath);
        if (!healthPack)
            throw new Exception($"Base item \"{BaseResourcePath}\" not found. The game may have been updated.");

        var item = healthPack.GetComponent<ItemAttributes>()?.item;
        if (!item)
            throw new Exception("The small health pack has no Item asset.");

        // Because the holder is inactive, the copy stays inactive in the hierarchy and its scripts
        // do not wake. Hide flags and DontDestroyOnLoad keep this template across scene loads.
        var hold = new GameObject("SCPItems Prefabs 500");
        hold.SetActive(false);
        hold.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(hold);

        var pill = UnityEngine.Object.Instantiate(healthPack, hold.transform);
        pill.name = PrefabName;
        var layer = pill.layer;

        var itemHealthPack = pill.GetComponent<ItemHealthPack>();
        // The new mesh uses the health pack's own mesh material if it has one, otherwise the first
        // MeshRenderer found below.
        Material mat = null;
        if (itemHealthPack) {
            if (itemHealthPack.mesh)
                mat = itemHealthPack.mesh.sharedMaterial;
            if (itemHealthPack.propLight && itemHealthPack.propLight.lightComponent)
                itemHealthPack.propLight.lightComponent.enabled = false;
            UnityEngine.Object.DestroyImmediate(itemHealthPack);
        }
        // This runs before the new model is added, so only the vanilla renderers are disabled.
        foreach (var r in pill.GetComponentsInChildren<Renderer>(true)) {
            if (!mat && r is MeshRenderer)
                mat = r.sharedMaterial;
            r.enabled = false;
        }
        foreach (var l in pill.GetComponentsInChildren<Light>(true)) l.enabled = false;
        foreach (var fx in pill.GetComponentsInChildren<ParticleSystem>(true)) {
            var main = fx.main;
            main.playOnAwake = false;
        }

        var bounds = Mesh.bounds;

        var modelObject = new GameObject("SCP-500 Model") { layer = layer };
        modelObject.transform.SetParent(pill.transform, false);
        // Centres the mesh on x and z and lifts its lowest point to the pivot; for example, a
        // bounds min.y of -0.01 moves the model up 0.01.
        modelObject.transform.localPosition = new Vector3(
            -bounds.center.x,
            -bounds.min.y,
            -bounds.center.z);
        modelObject.AddComponent<MeshFilter>().sharedMesh = Mesh;
        modelObject.AddComponent<MeshRenderer>().sharedMaterial = SlAssets.MakeMaterial(
            mat, "SCP-500",
            SlAssets.LoadTexture("scp500_albedo"),
            SlAssets.LoadTexture("scp500_normal", linear: true));

        // The vanilla semi-box collider wraps the vanilla pill; resize it to our mesh.
        var semiBox = pill.transform.Find("Semi Box Collider");
        if (semiBox) {
            // The box spans y from 0 to the mesh height, matching the offset model, and the icon
            // frame uses the same box.
            semiBox.localPosition = new Vector3(0f, bounds.size.y * 0.5f, 0f);
            semiBox.localScale = new Vector3(bounds.size.x, bounds.size.y, bounds.size.z);
        }

        Build.FrameIcon(pill, new Bounds(
            new Vector3(0f, bounds.size.y * 0.5f, 0f), bounds.size), pitch: 0f, margin: 1.15f);

        pill.AddComponent<PillItem>();

        // A clone, so these edits leave the vanilla health pack's Item asset unchanged.
        var newItem = UnityEngine.Object.Instantiate(item);
        newItem.name = PrefabName;
        newItem.itemName = "SCP-500";
        newItem.itemNameLocalized = null;
        newItem.description = "Panacea. One pill: full health, and whatever was ailing you is gone.";
        newItem.itemType = SemiFunc.itemType.healthPack;

        var value = ScriptableObject.CreateInstance<Value>();
        value.name = "Value - SCP-500";
        // Configured prices are divided by four, and the max never drops below the min; for
        // example, min 800 and max 600 give 200 to 200.
        value.valueMin = Plugin.PillPriceMin.Value / 4f;
        value.valueMax = Mathf.Max(Plugin.PillPriceMin.Value, Plugin.PillPriceMax.Value) / 4f;
        newItem.value = value;
        UnityEngine.Object.DontDestroyOnLoad(newItem);
        UnityEngine.Object.DontDestroyOnLoad(value);

        // The prefab points at the clone before it is registered.
        pill.GetComponent<ItemAttributes>().item = newItem;

        if (REPOLib.Modules.Items.RegisterItem(pill.GetComponent<ItemAttributes>()) == null)
            throw new Exception("REPOLib refused to register SCP-500 (see REPOLib errors above).");

        Plugin.Log.LogInfo("Registered SCP-500.");
    }
}
