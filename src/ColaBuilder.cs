using System;
using REPOLib.Modules;
using UnityEngine;

namespace SCPItems;

/// <summary>
/// SCP-207 (Cola) is built from the small health pack: the pack's look and behaviour are
/// swapped for the cola's model, charges and its own Item asset, and it is registered
/// as a shop item.
/// </summary>
internal static class ColaBuilder
{
    private const string BaseResourcePath = "Items/Item Health Pack Small";
    public const string PrefabName = "Item SCP 207";

    private static Mesh mesh;
    private static AudioClip drink;

    internal static Mesh Mesh => mesh ? mesh : mesh = SlAssets.LoadMesh("scp207");
    internal static AudioClip DrinkSound => drink ? drink : drink = SlAssets.LoadSound("scp207_use");

    public static void BuildAndRegister()
    {
        var basePrefab = Resources.Load<GameObject>(BaseResourcePath);
        // Throws so the failure shows at startup, rather than producing a broken item.
        if (!basePrefab) throw new Exception($"Base item \"{BaseResourcePath}\" not found. The game may have been updated.");

        var baseItem = basePrefab.GetComponent<ItemAttributes>()?.item;
        if (!baseItem)
            throw new Exception("The small health pack has no Item asset.");

        // Park the whole prefab inside a hidden, inert parent so nothing from it
        // spawns, behaves or shows up before the real one is built and registered.
        var holder = new GameObject("SCPItems Prefabs 207");
        // The parent is inactive before the copy is made. The copy starts inactive, so its Awake
        // and OnEnable do not run yet.
        holder.SetActive(false);
        holder.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(holder);
        var obj = UnityEngine.Object.Instantiate(basePrefab, holder.transform);
        obj.name = PrefabName;
        int layer = obj.layer;

        // Keep the pack's frame, drop its own look and health pack behaviour.
        var pack = obj.GetComponent<ItemHealthPack>();
        // If the pack has no mesh, the first MeshRenderer found below is used instead.
        Material packMaterial = null;   // the pack's own material, the base for the cola's
        if (pack)
        {
            if (pack.mesh) packMaterial = pack.mesh.sharedMaterial;
            if (pack.propLight && pack.propLight.lightComponent) pack.propLight.lightComponent.enabled = false;
            // DestroyImmediate removes the component now rather than at the end of the frame,
            // before the rest of the setup.
            UnityEngine.Object.DestroyImmediate(pack);
        }

        // Switch off the pack's own renderers, lights and particles.
        foreach (var r in obj.GetComponentsInChildren<Renderer>(true))
        {
            if (!packMaterial && r is MeshRenderer) packMaterial = r.sharedMaterial;
            r.enabled = false;
        }
        foreach (var l in obj.GetComponentsInChildren<Light>(true)) l.enabled = false;
        foreach (var ps in obj.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            // This only keeps particles from starting on their own.
            main.playOnAwake = false;
        }

        var b = Mesh.bounds;
        var model = new GameObject("SCP-207 Model") { layer = layer };
        model.transform.SetParent(obj.transform, false);
        // Puts the bottle's bottom centre on the item's origin.
        model.transform.localPosition = new Vector3(-b.center.x, -b.min.y, -b.center.z);
        model.AddComponent<MeshFilter>().sharedMesh = Mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = SlAssets.MakeMaterial(packMaterial, "SCP-207",
            SlAssets.LoadTexture("scp207_albedo", false), SlAssets.LoadTexture("scp207_normal", true));

        // The pack's own box collider was sized to the pack; fit it to the bottle.
        var box = obj.transform.Find("Semi Box Collider");
        if (box)
        {
            // The box stands on the origin, as tall as the bottle and 90% as wide and deep.
            box.localPosition = new Vector3(0f, b.size.y * 0.5f, 0f);
            box.localScale = new Vector3(b.size.x * 0.9f, b.size.y, b.size.z * 0.9f);
        }

        // Icon, charges (one per drink) and the cola's own behaviour.
        Build.FrameIcon(obj, new Bounds(new Vector3(0f, b.size.y * 0.5f, 0f), b.size), 0f, 1.15f);
        // Drinks per bottle are kept between 1 and 10.
        BatteryGraft.Add(obj, b.size.y, "SCP-207", Mathf.Clamp(Plugin.ColaDrinksPerBottle.Value, 1, 10), false);
        obj.AddComponent<ColaItem>();

        // Own Item asset, so the cola's name and price stand alone.
        var item = UnityEngine.Object.Instantiate(baseItem);
        item.name = PrefabName;
        item.itemName = "SCP-207";
        item.itemNameLocalized = null;
        item.description = "Cola. Faster legs, endless stamina, and it eats away at your health. Stacks. Several drinks per bottle.";
        // Sold as a health pack; the configured price range is stored at a quarter.
        item.itemType = SemiFunc.itemType.healthPack;
        var value = ScriptableObject.CreateInstance<Value>();
        value.name = "Value - SCP-207";
        // With a price set as 200 to 400, the stored range is 50 to 100. The max is never below
        // the min.
        value.valueMin = Plugin.ColaPriceMin.Value / 4f;
        value.valueMax = Mathf.Max(Plugin.ColaPriceMin.Value, Plugin.ColaPriceMax.Value) / 4f;
        item.value = value;
        UnityEngine.Object.DontDestroyOnLoad(item);
        UnityEngine.Object.DontDestroyOnLoad(value);
        obj.GetComponent<ItemAttributes>().item = item;

        // Keep it off the health pack shelf.
        Build.OffHealthShelf(obj, "SCP-207");

        // A null result means REPOLib refused the item. Throwing stops the mod from going on
        // without it.
        if (Items.RegisterItem(obj.GetComponent<ItemAttributes>()) == null)
            throw new Exception("REPOLib refused to register SCP-207 (see REPOLib errors above).");
        Plugin.Log.LogInfo("Registered SCP-207.");
    }
}
