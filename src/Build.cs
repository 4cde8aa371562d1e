using System;
using System.Collections.Generic;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace SCPItems
{
    /// <summary>
    /// Everything shared by the items: pieces -> model -> icon, item registration,
    /// loot valuables, and spawning.
    /// </summary>
    internal static class Build
    {
        private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();

        internal static Material ItemMaterial;                   // first base material seen, reused everywhere

        internal static Mesh Mesh(string part)
        {
            Mesh m;
            // !m also catches a cached mesh that Unity has destroyed, and loads it again.
            if (!meshes.TryGetValue(part, out m) || !m)
                meshes[part] = m = SlAssets.LoadMesh(part);
            return m;
        }

        internal static Bounds Bounds(string[] parts)
        {
            // parts must hold at least one entry. Mesh bounds are joined in their own space, which
            // matches Model placing every part at the root's origin.
            Bounds b = Mesh(parts[0]).bounds;
            for (int i = 1; i < parts.Length; i++) b.Encapsulate(Mesh(parts[i]).bounds);
            return b;
        }

        /// <summary>
        /// Prompt of the form "[name] [E]" where only the interact key is bold + underlined,
        /// wrapped in white.
        /// </summary>
        internal static string UseTag(string name) =>
            name + " <color=#FFFFFF>[" + SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>") + "]</color>";

        private static bool Has(string asset) => typeof(Build).Assembly.GetManifestResourceInfo("SCPItems." + asset) != null;

        /// <summary>One surface per part: a palette colour, or a real albedo + normal texture when "X_normal.png" exists.</summary>
        internal static Material Material(Material baseMat, string part)
        {
            // A part gets a palette colour unless a "SCPItems.<part>_normal.png" resource is
            // embedded.
            bool pal = !Has(part + "_normal.png");
            Texture2D albedo = pal ? SlAssets.LoadPalette(part + "_albedo") : SlAssets.LoadTexture(part + "_albedo", false);
            Texture2D normal = pal ? null : SlAssets.LoadTexture(part + "_normal", true);
            return SlAssets.MakeMaterial(baseMat, part, albedo, normal);
        }

        /// <summary>Takes the shine off every material under <paramref name="go"/>.</summary>
        internal static void Matte(GameObject go, float smoothness = 0.08f)
        {
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                // The shared material is edited in place, so every renderer that uses it turns
                // matte too.
                Material mat = r.sharedMaterial;
                if (!mat) continue;
                foreach (string p in new[] { "_Smoothness", "_Glossiness" })
                    if (mat.HasProperty(p)) mat.SetFloat(p, smoothness);
                foreach (string p in new[] { "_GlossyReflections", "_SpecularHighlights" })
                    if (mat.HasProperty(p)) mat.SetFloat(p, 0f);
                mat.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
                mat.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            }
        }

        /// <summary>
        /// Fits a built mesh to the icon render: moves the icon maker back just far enough
        /// that every corner of the bounds stays inside the camera's frustum.
        /// </summary>
        /// <param name="local">The mesh bounds, in the root's own space.</param>
        internal static void FrameIcon(GameObject root, Bounds local, float pitch = 0f, float margin = 1.15f)
        {
            Transform s = root.transform.Find("SemiIcon Maker");
            if (!s) return;
            SemiIconMaker mk = s.GetComponent<SemiIconMaker>();
            Camera cam = mk && mk.iconCamera ? mk.iconCamera : s.GetComponentInChildren<Camera>(true);
            Transform cf = cam ? cam.transform : s;
            // Pitch is applied before the camera axes are read below, so the fit is worked out for
            // the tilted view. The rotation also moves the camera; the shift at the end makes up
            // for that.
            if (pitch != 0f) s.rotation = Quaternion.AngleAxis(pitch, cf.right) * s.rotation;

            // With no camera a 30° field of view is assumed; with no render texture the aspect is
            // 1.
            float vTan = Mathf.Tan((cam ? cam.fieldOfView : 30f) * 0.5f * Mathf.Deg2Rad);
            float aspect = mk && mk.renderTexture ? (float)mk.renderTexture.width / mk.renderTexture.height : 1f;
            float hTan = vTan * aspect;

            Transform t = root.transform;  // camera axes in the root's local frame
            Vector3 camF = t.InverseTransformDirection(cf.forward);
            Vector3 camR = t.InverseTransformDirection(cf.right);
            Vector3 camU = t.InverseTransformDirection(cf.up);

            float dist = 0f;               // distance the camera backs off along its axis
            float deepest = 0f;            // how far past the centre the nearest corner sits
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, giving all eight corners
                // relative to the centre.
                Vector3 c = Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                float side = Vector3.Dot(c, camR), up = Vector3.Dot(c, camU), depth = Vector3.Dot(c, camF);
                // Each corner must satisfy |offset| / (dist + depth) <= tan(half FOV) / margin, so
                // dist >= margin * |offset| / tan - depth. With a 30° field of view (tan 15° ≈
                // 0.268), margin 1.15 and a corner 0.1 off-axis at depth 0, that needs about 0.43.
                dist = Mathf.Max(dist, margin * Mathf.Abs(side) / hTan - depth, margin * Mathf.Abs(up) / vTan - depth);
                deepest = Mathf.Max(deepest, -depth);
            }
            // The corner nearest the camera must also lie beyond the near clip plane, with 0.02 to
            // spare, or it would be cut off however wide the view is.
            if (cam) dist = Mathf.Max(dist, deepest + cam.nearClipPlane + 0.02f);

            Vector3 want = t.TransformPoint(local.center - camF * dist);
            // The whole icon maker moves, not the camera alone, so the camera keeps its place
            // relative to the maker and still lands exactly on the wanted point.
            s.position += want - cf.position;
        }

        /// <summary>
        /// Builds the scaled model under <paramref name="parent"/>: one object per part, the whole
        /// shifted so its base (or its centre) sits on the origin.
        /// </summary>
        internal static GameObject Model(Transform parent, Material baseMat, string[] parts, bool centred = false, float scale = 1f)
        {
            Bounds whole = Bounds(parts);
            var root = new GameObject("SL Model") { layer = parent.gameObject.layer };
            root.transform.SetParent(parent, false);
            root.transform.localScale = Vector3.one * scale;
            // The offset is in the parent's space, hence the scale. Centre (0.1, 0.3, 0), min.y
            // 0.05 and scale 2 give (-0.2, -0.1, 0).
            root.transform.localPosition = new Vector3(-whole.center.x, centred ? -whole.center.y : -whole.min.y, -whole.center.z) * scale;
            foreach (string p in parts)
            {
                Mesh m = Mesh(p);
                var go = new GameObject(p) { layer = parent.gameObject.layer };
                go.transform.SetParent(root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = m;
                go.AddComponent<MeshRenderer>().sharedMaterial = Material(baseMat, p);
            }
            return root;
        }

        internal static GameObject Holder(string name)
        {
            var holder = new GameObject("SCPItems Prefabs " + name);
            holder.SetActive(false);                       // template kept asleep: never seen, never collides
            holder.hideFlags = HideFlags.HideAndDontSave;  // and out of the hierarchy view
            UnityEngine.Object.DontDestroyOnLoad(holder);
            return holder;
        }
        // ---------- Shop items ----------

        /// <summary>
        /// Builds a shop item on a vanilla item template (the small Health Pack by default). The
        /// template's own renderers, lights, particles and the listed scripts are switched off or
        /// stripped, and the model built from the parts takes their place.
        /// </summary>
        internal static GameObject ShopItem(string prefabName, string displayName, string description,
            SemiFunc.itemType type, int priceMin, int priceMax, string[] parts,
            string basePath = "Items/Item Health Pack Small", float scale = 1f,
            params string[] strip)
        {
            var bp = Resources.Load<GameObject>(basePath);
            if (!bp) throw new Exception("Base item \"" + basePath + "\" not found. The game may have been updated.");
            Item baseItem = bp.GetComponent<ItemAttributes>()?.item;
            if (!baseItem) throw new Exception("\"" + basePath + "\" has no Item asset.");

            // Cloned under the inactive holder, so the copy stays inactive as well.
            var shopItem = UnityEngine.Object.Instantiate(bp, Holder(prefabName).transform);
            shopItem.name = prefabName;

            if (parts != null)
            {
                Material baseMat = null;
                var hp = shopItem.GetComponent<ItemHealthPack>();
                if (hp)
                {
                    if (hp.mesh) baseMat = hp.mesh.sharedMaterial;
                    if (hp.propLight && hp.propLight.lightComponent) hp.propLight.lightComponent.enabled = false;
                    // Destroyed at once so the component scans below no longer find it.
                    UnityEngine.Object.DestroyImmediate(hp);
                }
                foreach (var m in shopItem.GetComponentsInChildren<MonoBehaviour>(true))
                    if (m && Array.IndexOf(strip, m.GetType().Name) >= 0) UnityEngine.Object.DestroyImmediate(m);
                foreach (var r in shopItem.GetComponentsInChildren<Renderer>(true))
                {
                    // The material is read before the renderer is disabled; a material taken from
                    // the health pack's mesh wins over this fallback.
                    if (!baseMat && r is MeshRenderer) baseMat = r.sharedMaterial;
                    r.enabled = false;
                }
                foreach (var l in shopItem.GetComponentsInChildren<Light>(true)) l.enabled = false;
                foreach (var ps in shopItem.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main; main.playOnAwake = false;
                }
                if (!ItemMaterial) ItemMaterial = baseMat;

                // The model is built only after the template's renderers are switched off; in the
                // other order its own parts would be hidden too.
                Model(shopItem.transform, baseMat, parts, scale: scale);

                Bounds b = Bounds(parts);
                Vector3 size = b.size * scale;
                var col = shopItem.transform.Find("Semi Box Collider");
                if (col)
                {
                    // The model stands with its base on the origin, so the collider is centred at
                    // half its height; no side is under 0.05, so flat models still collide.
                    col.localPosition = new Vector3(0f, size.y * 0.5f, 0f);
                    col.localRotation = Quaternion.identity;
                    col.localScale = Vector3.Max(size, Vector3.one * 0.05f);
                }
                FrameIcon(shopItem, new Bounds(new Vector3(0f, size.y * 0.5f, 0f), size));
            }

            // The Item asset is copied, so renaming and repricing it leaves the template's own
            // asset as it was.
            var item = UnityEngine.Object.Instantiate(baseItem);
            item.name = prefabName; item.itemName = displayName; item.itemNameLocalized = null;
            item.description = description; item.itemType = type;
            var value = ScriptableObject.CreateInstance<Value>();
            value.name = "Value - " + displayName;
            // The value range holds a quarter of the given prices, and a max below the min is
            // raised to the min: prices 200 and 100 give 50 to 50.
            value.valueMin = priceMin / 4f;
            value.valueMax = Mathf.Max(priceMin, priceMax) / 4f;
            item.value = value;
            UnityEngine.Object.DontDestroyOnLoad(item);
            UnityEngine.Object.DontDestroyOnLoad(value);

            shopItem.GetComponent<ItemAttributes>().item = item;
            return shopItem;
        }

        /// <summary>
        /// Sizes an item's volume AND the slot it shows up in.
        /// </summary>
        internal static void ShopSlot(GameObject go, SemiFunc.itemVolume slot, float slotHeight = 0.94f)
        {
            go.GetComponent<ItemAttributes>().item.itemVolume = slot;
            var vol = go.GetComponentInChildren<ItemVolume>(true);
            if (vol)
            {
                vol.itemVolume = slot;
                // The default slot height of 0.94 puts the volume's centre at 0.45.
                vol.transform.localPosition = new Vector3(0f, slotHeight * 0.5f - 0.02f, 0f);
            }
        }

        /// <summary>
        /// Items built on a health pack keep its health-pack slot; this moves them to a small or
        /// medium slot, whichever their visible size fits.
        /// </summary>
        internal static void OffHealthShelf(GameObject go, string label)
        {
            var item = go.GetComponent<ItemAttributes>()?.item;
            // Only items still in the health-pack slot are moved, so a slot set earlier by
            // ShopSlot is kept.
            if (!item || item.itemVolume != SemiFunc.itemVolume.healthPack) return;

            Vector3 s = LocalSize(go);
            // Small only if the widest horizontal side is at most 0.25 m and the height at most
            // 0.3 m: 0.2 x 0.28 x 0.1 is small, anything 0.3 wide is medium.
            SemiFunc.itemVolume right = Mathf.Max(s.x, s.z) <= 0.25f && s.y <= 0.3f
                ? SemiFunc.itemVolume.small
                : SemiFunc.itemVolume.medium;
            item.itemVolume = right;
            var vol = go.GetComponentInChildren<ItemVolume>(true);
            if (vol) vol.itemVolume = right;
            Plugin.Log.LogInfo($"{label}: shelved in a {right} slot ({s.x:0.00} x {s.y:0.00} x {s.z:0.00} m).");
        }

        /// <summary>Size of what's on screen, in the root's own frame.</summary>
        private static Vector3 LocalSize(GameObject go)
        {
            Matrix4x4 toLocal = go.transform.worldToLocalMatrix;
            bool any = false;
            Bounds u = default;
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Disabled renderers are skipped, so the switched-off template parts don't count;
                // only the built model does.
                if (!r.enabled) continue;
                var f = r.GetComponent<MeshFilter>();
                if (!f || !f.sharedMesh) continue;
                Matrix4x4 rendererToLocal = toLocal * r.transform.localToWorldMatrix;
                Bounds b = f.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var c = rendererToLocal.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)));
                    // The first corner seeds the box; starting from a default Bounds would always
                    // take in the root's origin.
                    if (!any) { u = new Bounds(c, Vector3.zero); any = true; }
                    else u.Encapsulate(c);
                }
            }
            // With nothing visible a 0.2 m cube is assumed, which lands in a small slot.
            return any ? u.size : Vector3.one * 0.2f;
        }

        /// <summary>
        /// Moves a shop item off the health-pack slot if needed and registers it with REPOLib.
        /// </summary>
        internal static void Register(GameObject shopItem, string label)
        {
            OffHealthShelf(shopItem, label);
            if (REPOLib.Modules.Items.RegisterItem(shopItem.GetComponent<ItemAttributes>()) == null)
                throw new Exception($"REPOLib refused to register {label} (see REPOLib errors above).");
            Plugin.Log.LogInfo($"Registered {label}.");
        }

        internal static bool MenuOpen => MenuManager.instance && MenuManager.instance.currentMenuPage;

        // ---------- Loot ----------

        internal static readonly string[] SmallLoot =
        {
            "Valuables/02 Small/Valuable Wizard Love Potion",
            "Valuables/02 Small/Valuable Museum Car",
        };
        internal static readonly string[] MediumLoot =
        {
            "Valuables/03 Medium/Valuable Manor Trophy",
            "Valuables/03 Medium/Valuable Manor Kettle",
        };
        internal static readonly string[] BigLoot =
        {
            "Valuables/04 Big/Valuable Manor Television",
            "Valuables/04 Big/Valuable Museum Boombox",
        };

        /// <summary>Machine valuables are kept out of the test loot.</summary>
        private static class Machines
        {
            internal static bool Contains(string n)
            {
                foreach (string m in MachineNames) if (n.Contains(m)) return true;
                return false;
            }
        }

        private static readonly string[] MachineNames = { "SCP-914", "SCP-294", "SCP-1162" };


        // Registered loot that may be spawned for testing.
        internal static readonly List<PrefabRef> TestLoot = new List<PrefabRef>();


        private static Dictionary<string, UnityEngine.Object> presets;
        /// Box collider of the most recently cloned valuable.
        internal static BoxCollider LastBox;


        internal static void Feel(GameObject go, string mass, string durability, string sound)
        {
            var val = go.GetComponent<ValuableObject>();
            if (!val) return;

            // The table is built once, on the first call for a valuable; presets loaded later are
            // never picked up.
            if (presets == null)
            {
                presets = new Dictionary<string, UnityEngine.Object>();

                // Load the vanilla valuables first so their presets are in memory.
                Resources.LoadAll<GameObject>("Valuables");
                foreach (var p in Resources.FindObjectsOfTypeAll<PhysAttribute>())
                    presets["PhysAttribute " + p.name.Replace("PhysAttribute ", "")] = p;
                foreach (var d in Resources.FindObjectsOfTypeAll<Durability>())
                    presets["Durability " + d.name.Replace("Durability ", "").Trim()] = d;
                foreach (var a in Resources.FindObjectsOfTypeAll<PhysAudio>())
                    presets["PhysAudio " + a.name.Replace("PhysAudio - ", "")] = a;
            }

            // A null argument leaves that preset as the base valuable had it.
            if (mass != null)
            {
                var p = Lookup<PhysAttribute>("PhysAttribute " + mass, go);
                if (p) val.physAttributePreset = p;
            }
            if (durability != null)
            {
                var d = Lookup<Durability>("Durability " + durability, go);
                if (d) val.durabilityPreset = d;
            }
            if (sound != null)
            {
                var a = Lookup<PhysAudio>("PhysAudio " + sound, go);
                if (a) val.audioPreset = a;
            }
        }

        private static T Lookup<T>(string key, GameObject go) where T : UnityEngine.Object
        {
            UnityEngine.Object o;
            if (presets.TryGetValue(key, out o) && o is T found) return found;
            Plugin.Log.LogWarning($"{go.name}: no vanilla preset \"{key}\" (kept the base valuable's).");
            return null;
        }

        /// <summary>
        /// Clones a vanilla valuable, puts the model built from the parts inside it, fits its box
        /// collider to the model and sets its volume and value range.
        /// </summary>
        internal static GameObject Loot(string name, string[] bases, string[] parts, ValuableVolume.Type volume,
                                         int valueMin, int valueMax, float boxGrow = 1.1f, float scale = 1f)
        {
            Material mat;
            BoxCollider box;
            var go = CandyValuables.CloneValuable(bases, name, Holder(name).transform, out mat, out box);
            // Overwritten by every Loot call.
            LastBox = box;
            if (go.transform.localScale != Vector3.one)
                Plugin.Log.LogWarning($"{name}: its base valuable is scaled {go.transform.localScale} (the model will be too).");
            Model(go.transform, mat, parts, scale: scale);
            Bounds b = Bounds(parts);
            // A model 0.2 tall with scale 1 and boxGrow 1.1 gets a box 0.22 tall centred at y 0.1;
            // no side is under 0.06.
            var fit = new Bounds(new Vector3(0f, b.size.y * scale * 0.5f, 0f),
                Vector3.Max(b.size * scale * boxGrow, Vector3.one * 0.06f));
            CandyValuables.FitBox(box, fit, 1f);
            CandyValuables.SetValue(go, volume, valueMin, valueMax, name);
            return go;
        }

        /// <param name="inLevels">false = registered for spawning only</param>
        internal static PrefabRef RegisterLoot(GameObject loot, bool inLevels)
        {
            // With inLevels false the valuable is only a network prefab under "Valuables/" + name,
            // so it can be spawned but is not level loot.
            PrefabRef p = inLevels
                ? Valuables.RegisterValuable(loot)
                : NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + loot.name, loot);
            if (p == null) throw new Exception($"REPOLib refused to register {loot.name}.");
            // Slices and machines stay out of the test loot.
            if (!loot.name.Contains("Slice") && !Machines.Contains(loot.name))
                TestLoot.Add(p);
            Plugin.Log.LogInfo($"Registered {loot.name}" + (inLevels ? " (level loot)." : " (spawned only)."));
            return p;
        }

        internal static GameObject Spawn(PrefabRef prefab, Vector3 at, Quaternion rot) =>
            Valuables.SpawnValuable(prefab, at, rot);
    }
}
