/*
 * Builds SCP-018 from the game's anti-gravity orb prefab and registers it as a shop item through
 * REPOLib. It loads the three bounce sound tiers, clones the orb under a hidden, inactive holder,
 * strips the orb's scripts, visuals, lights and battery, and adds its own mesh model with a
 * collider scaled to fit. It then attaches BallItem and BallTrail, clones the orb's Item asset
 * with a new Value, and registers the result. BallItem later reads Bounces to play its bounce
 * sounds.
 */
namespace SCPItems;

using System;
using REPOLib.Modules;
using UnityEngine;

/// <summary>Turns the game's anti-gravity orb (<c>Item_Orb_Zero_Gravity</c>) into SCP-018.</summary>
internal static class BallBuilder
{
    private const string BaseResourcePath = "Items/Item Orb Zero Gravity";

    /// <summary>The prefab's name, also given to the item asset.</summary>
    public const string PrefabName = "Item SCP 018";

    /// <summary>The child on the prefab that is drawn.</summary>
    public const string ModelName = "SCP-018 Model";

    /// <summary>
    /// One array per tier: low, med, high. The index matches the 0 to 2 level BallItem picks from
    /// impact speed.
    /// </summary>
    internal static readonly AudioClip[][] Bounces = new AudioClip[3][];
    private static Mesh mesh;
    /// <summary>
    /// Loaded on first use and cached. Unity's null check reloads it if the cached mesh has been
    /// destroyed.
    /// </summary>
    internal static Mesh Mesh =>
        mesh ? mesh : mesh = SlAssets.LoadMesh("scp018");

    public static void BuildAndRegister()
    {
        var source = Resources.Load<GameObject>(BaseResourcePath)
            ?? throw new Exception($"Base item \"{BaseResourcePath}\" not found. The game may have been updated.");
        var sourceItem = source.GetComponent<ItemAttributes>()?.item
            ?? throw new Exception("The anti-gravity orb has no Item asset.");

        string[] tiers = { "low", "med", "high" };
        for (var tier = 0; tier < 3; tier++)
        {
            Bounces[tier] = new AudioClip[5];
            for (var i = 0; i < 5; i++)
                Bounces[tier][i] = SlAssets.LoadSound($"scp018_{tiers[tier]}{i + 1}");
        }

        var holder = new GameObject("SCPItems Prefabs 018");
        // Because the holder is inactive, the clones made under it stay inactive in the hierarchy,
        // so their components do not wake up here.
        holder.SetActive(false);
        holder.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(holder);

        // Clone the orb and keep what it is made of.
        var prefab = UnityEngine.Object.Instantiate(source, holder.transform);
        prefab.name = PrefabName;
        // Saved so the new model child gets the same layer as the orb.
        var layer = prefab.layer;

        // The orb's own scripts go.
        foreach (var orb in prefab.GetComponents<ItemOrbZeroGravity>()) UnityEngine.Object.DestroyImmediate(orb);
        foreach (var orb in prefab.GetComponents<ItemOrb>()) UnityEngine.Object.DestroyImmediate(orb);

        // Borrow the material of the mesh under "Top", and hide everything the orb draws.
        Material planeMaterial = null;
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            // Only the first MeshRenderer whose parent is named "Top" supplies the material. Every
            // renderer, including that one, is then hidden.
            if (!planeMaterial && renderer is MeshRenderer && renderer.transform.parent &&
                renderer.transform.parent.name == "Top")
                planeMaterial = renderer.sharedMaterial;
            renderer.enabled = false;
        }

        foreach (var path in new[] { "sphere effect" })
        {
            var child = prefab.transform.Find(path);
            if (child) UnityEngine.Object.DestroyImmediate(child.gameObject);
        }
        foreach (var light in prefab.GetComponentsInChildren<Light>(true))
            light.enabled = false;

        var size = Mesh.bounds.size.x;
        var col = prefab.GetComponentInChildren<SphereCollider>(true);
        if (col)
        {
            col.transform.localPosition = Vector3.zero;
            // Scales the collider so its diameter equals the mesh width. For example, a 0.2 m wide
            // mesh and a radius of 0.5 give a scale of 0.2.
            col.transform.localScale = Vector3.one * size / (col.radius * 2f);
        }
        else
            Plugin.Log.LogWarning("The orb has no sphere collider; SCP-018 keeps the orb's shape.");

        var model = new GameObject(ModelName) { layer = layer };
        model.transform.SetParent(prefab.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = Mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = SlAssets.MakeMaterial(
            planeMaterial, "SCP-018", SlAssets.LoadTexture("scp018_albedo", false), SlAssets.LoadTexture("scp018_normal", true));

        // A ball does not run on batteries: take the battery and its display off.
        foreach (var battery in prefab.GetComponents<ItemBattery>())
            UnityEngine.Object.DestroyImmediate(battery);
        foreach (var part in prefab.GetComponentsInChildren<BatteryVisualLogic>(true))
        {
            // Destroying one part's parent can already have destroyed later parts in this array,
            // so those are skipped.
            if (!part) continue;
            // Removes the whole display parent, unless that parent is the prefab root, in which
            // case only the part itself goes.
            UnityEngine.Object.DestroyImmediate(
                part.transform.parent && part.transform.parent != prefab.transform
                    ? part.transform.parent.gameObject
                    : part.gameObject);
        }

        prefab.AddComponent<BallItem>();
        // The trail is drawn 10% wider than the ball.
        prefab.AddComponent<BallTrail>().width = size * 1.1f;

        // Works on a copy, so the orb's own Item asset is left unchanged.
        var item = UnityEngine.Object.Instantiate(sourceItem);
        item.name = PrefabName;
        item.itemName = "SCP-018";
        item.itemNameLocalized = null;
        item.description = "Super Ball. Throw it hard and every bounce is faster than the last. Hurts whatever it hits, you included.";
        item.itemType = SemiFunc.itemType.gimmick;
        item.itemVolume = SemiFunc.itemVolume.volume1;

        var value = ScriptableObject.CreateInstance<Value>();
        value.name = "Value - SCP-018";
        // Config prices are divided by 4. A minimum of 1000 becomes 250.
        value.valueMin = Plugin.BallPriceMin.Value / 4f;
        // Max keeps valueMax from falling below valueMin. With min 800 and max 400, both become
        // 200.
        value.valueMax = Mathf.Max(Plugin.BallPriceMin.Value, Plugin.BallPriceMax.Value) / 4f;
        item.value = value;
        UnityEngine.Object.DontDestroyOnLoad(item);
        UnityEngine.Object.DontDestroyOnLoad(value);
        prefab.GetComponent<ItemAttributes>().item = item;

        Build.OffHealthShelf(prefab, "SCP-018");

        // RegisterItem returns null when it refuses the item. Throwing here keeps the failure from
        // going unnoticed.
        if (Items.RegisterItem(prefab.GetComponent<ItemAttributes>()) == null)
            throw new Exception("REPOLib refused to register SCP-018 (see REPOLib errors above).");
        Plugin.Log.LogInfo("Registered SCP-018.");
    }
}
