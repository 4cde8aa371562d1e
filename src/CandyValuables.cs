/*
 * Builds the SCP-330 network prefabs while loading: one candy per Candy value, a severed arm and
 * the bowl. Each is made by cloning a vanilla valuable into an inactive, hidden holder that
 * survives scene loads. Its valuable scripts, renderers, lights and spare colliders are stripped,
 * then a new model, a fitted collider and a fresh value preset are added. BuildAndRegister loads
 * the sounds first, then registers each clone with REPOLib and stores the result in the static
 * fields that spawning code reads. A refused candy or pooled bowl throws and stops the build.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SCPItems;

/// <summary>
/// SCP-330. A bowl of candy and the candies out of it, plus the severed arm valuable.
/// Each is built from a vanilla valuable and registered with REPOLib.
/// </summary>
internal static class CandyValuables
{
    public const string BowlName = "Valuable SCP-330 Bowl";

    /// <summary>
    /// Tried in order. The first path that loads and carries a ValuableObject is used.
    /// </summary>
    private static readonly string[] BowlBases =
    {
        "Valuables/03 Medium/Valuable Manor Trophy",
        "Valuables/03 Medium/Valuable Manor Bottle",
        "Valuables/03 Medium/Valuable Arctic Fan"
    };

    private static readonly string[] CandyBases =
    {
        "Valuables/02 Small/Valuable Wizard Love Potion",
        "Valuables/02 Small/Valuable Museum Car",
        "Valuables/02 Small/Valuable Golden Pumpkin Small"
    };

    /// <summary>
    /// These stay null until BuildAndRegister has run.
    /// </summary>
    internal static PrefabRef BowlPrefab;
    internal static PrefabRef ArmPrefab;
    internal static readonly Dictionary<Candy, PrefabRef> CandyPrefabs = new Dictionary<Candy, PrefabRef>();

    internal static AudioClip Eat, Crunch, Grab;
    internal static AudioClip Red;
    internal static AudioClip Green, Rainbow, Evil;

    public static void BuildAndRegister()
    {
        Eat = SlAssets.LoadSound("scp330_eat");
        Crunch = SlAssets.LoadSound("scp330_crunch");
        Grab = SlAssets.LoadSound("scp330_grab");
        Red = SlAssets.LoadSound("scp330_red");
        Green = SlAssets.LoadSound("scp330_green");
        Rainbow = SlAssets.LoadSound("scp330_rainbow");
        Evil = SlAssets.LoadSound("scp330_evil");

        GameObject holder = new GameObject("SCPItems Prefabs 330");
        // Inactive, the clones neither run nor appear in the scene while they serve as templates.
        // HideAndDontSave keeps them out of the hierarchy and out of saved scenes.
        holder.SetActive(false);
        holder.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(holder);

        Texture2D candyAlbedo = SlAssets.LoadTexture("scp330_candy_albedo", false);
        Texture2D candyNormal = SlAssets.LoadTexture("scp330_candy_normal", true);

        foreach (Candy c in System.Enum.GetValues(typeof(Candy)))
        {
            // lowercase: Candy.Blue.ToString() is "Blue" and the mesh file is scp330_blue.
            string slug = c.ToString().ToLowerInvariant();
            GameObject go = CloneValuable(CandyBases, "Valuable SCP-330 Candy " + c, holder.transform,
                out Material baseMat, out BoxCollider box);
            Build.Feel(go, "Light", "Strong+", "Pill bottle");

            Mesh mesh = SlAssets.LoadMesh("scp330_" + slug);
            AddModel(go.transform, mesh, SlAssets.MakeMaterial(baseMat, "SCP-330 Candy", candyAlbedo, candyNormal));
            Bounds fit = mesh.bounds;
            // The box is 1.3 times the mesh bounds but at least 0.09 on each axis, compared one
            // axis at a time. A mesh 0.05 wide gives 0.065 and is raised to 0.09.
            fit.size = Vector3.Max(fit.size * 1.3f, Vector3.one * 0.09f);
            FitBox(box, fit, 1f);
            SetValue(go, ValuableVolume.Type.Tiny, Plugin.CandyValueMin.Value,
                Plugin.CandyValueMax.Value, "SCP-330 Candy");

            PhysGrabObjectImpactDetector det = go.GetComponent<PhysGrabObjectImpactDetector>();
            if (det)
            {
                // Candies are made indestructible, so impacts do not break them.
                det.isIndestructible = true;
                det.destroyDisable = true;
                det.indestructibleBreakEffects = false;
            }
            go.AddComponent<CandyValuable>().kind = c;

            PrefabRef prefab = REPOLib.Modules.NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + go.name, go);
            if (prefab == null)
            {
                // A refused registration aborts the whole build.
                throw new System.Exception($"REPOLib refused to register the {c} candy.");
            }
            CandyPrefabs[c] = prefab;
        }

        {
            GameObject arm = CloneValuable(CandyBases, "Valuable Severed Arm", holder.transform,
                out Material armMat, out BoxCollider armBox);
            Build.Feel(arm, "Light++", "Strong", "Flesh Small");
            // The arm gets an empty model child with a filter and renderer, but no mesh or
            // material yet.
            GameObject armModel = new GameObject("SL Model") { layer = arm.layer };
            armModel.transform.SetParent(arm.transform, false);
            armModel.AddComponent<MeshFilter>();
            armModel.AddComponent<MeshRenderer>();
            SetValue(arm, ValuableVolume.Type.Small, Plugin.ArmValueMin.Value,
                Plugin.ArmValueMax.Value, "Severed Arm");
            arm.AddComponent<SeveredArm>().box = armBox;
            // Unlike the candies and the pooled bowl, the arm registration result is not checked.
            ArmPrefab = REPOLib.Modules.NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + arm.name, arm);

            // The bowl: a Medium valuable wearing the SCP-330 model.
            GameObject bowl = CloneValuable(BowlBases, BowlName, holder.transform, out Material bowlMat,
                out BoxCollider bowlBox);
            Build.Feel(bowl, "Medium", "Default", "Ceramic Medium");
            Mesh bowlMesh = SlAssets.LoadMesh("scp330_bowl");
            AddModel(bowl.transform, bowlMesh, SlAssets.MakeMaterial(bowlMat, "SCP-330 Bowl",
                SlAssets.LoadTexture("scp330_bowl_albedo", false), SlAssets.LoadTexture("scp330_bowl_normal", true)));
            BuildBowlColliders(bowlBox, bowlMesh.bounds);
            SetValue(bowl, ValuableVolume.Type.Medium, Plugin.BowlValueMin.Value,
                Plugin.BowlValueMax.Value, "SCP-330 Bowl");
            bowl.AddComponent<BowlValuable>();
            // The config setting chooses between REPOLib's valuable pool and a plain network
            // prefab. BowlPrefab is set either way, so the test spawner can use it.
            if (Plugin.BowlSpawns.Value)
            {
                // REPOLib's valuable pool rather than the bare register, so the bowl turns up in rounds.
                BowlPrefab = REPOLib.Modules.Valuables.RegisterValuable(bowl);
                if (BowlPrefab == null)
                {
                    throw new System.Exception("REPOLib refused to register the SCP-330 bowl.");
                }
            }
            else
            {
                BowlPrefab = REPOLib.Modules.NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + bowl.name, bowl);
            }

            Plugin.Log.LogInfo("Registered SCP-330 (bowl and candies).");
        }
    }

    /// <summary>
    /// Builds a new valuable out of a vanilla one that is already set up: the network
    /// scaffolding and the physics come with it, and the geometry is replaced.
    ///
    /// The source's valuable scripts are removed rather than disabled.
    /// </summary>
    internal static GameObject CloneValuable(string[] bases, string name, Transform holder,
        out Material baseMat, out BoxCollider box)
    {
        GameObject template = null;
        foreach (string path in bases)
        {
            template = Resources.Load<GameObject>(path);
            if (template && template.GetComponent<ValuableObject>())
            {
                break;
            }
        }
        if (!template)
        {
            throw new System.Exception("No vanilla valuable to build on (looked for " + string.Join(", ", bases) + ").");
        }

        GameObject go = Object.Instantiate(template, holder);
        go.name = name;

        // ValuableObject stays because it carries the volume and value preset. Scripts whose type
        // name starts with "Valuable", traps and the TV cartoon controller are removed.
        foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (!mb || mb is ValuableObject)
            {
                continue;
            }
            // The source's own effects must not be left behind.
            if (mb.GetType().Name.StartsWith("Valuable") || mb is Trap || mb is TVCartoonController)
            {
                // DestroyImmediate removes them before the clone is registered. A plain Destroy
                // would wait until the end of the frame.
                Object.DestroyImmediate(mb);
            }
        }

        baseMat = null;
        // The first MeshRenderer's shared material becomes the base for the new material. Every
        // inherited renderer is hidden.
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (!baseMat && r is MeshRenderer)
            {
                baseMat = r.sharedMaterial;
            }
            r.enabled = false;
        }
        foreach (Light l in go.GetComponentsInChildren<Light>(true))
        {
            l.enabled = false;
        }

        box = null;
        // Keeps the first BoxCollider found and disables every other collider.
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
        {
            if (!box && c is BoxCollider b)
            {
                box = b;
            }
            else
            {
                c.enabled = false;
            }
        }
        if (!box)
        {
            throw new System.Exception($"\"{template.name}\" has no box collider to reuse.");
        }
        // The box is kept on a child of its own so it can be fitted freely.
        if (box.gameObject == go)
        {
            GameObject spare = new GameObject("Valuable Box Collider") { layer = go.layer, tag = go.tag };
            spare.transform.SetParent(go.transform, false);
            BoxCollider moved = spare.AddComponent<BoxCollider>();
            moved.sharedMaterial = box.sharedMaterial;
            box.enabled = false;
            box = moved;
        }
        else
        {
            box.transform.SetParent(go.transform, false);
        }
        return go;
    }

    private static void AddModel(Transform parent, Mesh mesh, Material mat)
    {
        GameObject model = new GameObject("SL Model") { layer = parent.gameObject.layer };
        model.transform.SetParent(parent, false);
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = mat;
    }

    /// <summary>
    /// A thin floor and four walls instead of one box, so the bowl has a hollow shape.
    /// </summary>
    private static void BuildBowlColliders(BoxCollider template, Bounds b)
    {
        // Floor: 0.03 thick over 55% of the footprint. Walls: 0.03 thick, set 42% of the width or
        // depth from the centre. For a bowl 0.4 wide, the side walls sit at x = ±0.168, span 0.3
        // deep and are as tall as the mesh.
        float w = b.size.x, h = b.size.y, d = b.size.z;
        FitBox(template, new Bounds(new Vector3(0f, 0.015f, 0f), new Vector3(w * 0.55f, 0.03f, d * 0.55f)), 1f);
        Bounds[] walls =
        {
            new Bounds(new Vector3(w * 0.42f, h * 0.5f, 0f), new Vector3(0.03f, h, d * 0.75f)),
            new Bounds(new Vector3(-w * 0.42f, h * 0.5f, 0f), new Vector3(0.03f, h, d * 0.75f)),
            new Bounds(new Vector3(0f, h * 0.5f, d * 0.42f), new Vector3(w * 0.75f, h, 0.03f)),
            new Bounds(new Vector3(0f, h * 0.5f, -d * 0.42f), new Vector3(w * 0.75f, h, 0.03f))
        };
        foreach (Bounds wall in walls)
        {
            // Each wall copies the floor's GameObject, keeping its layer, tag and physics
            // material.
            GameObject copy = Object.Instantiate(template.gameObject, template.transform.parent, false);
            copy.name = template.gameObject.name + " (wall)";
            FitBox(copy.GetComponent<BoxCollider>(), wall, 1f);
        }
    }

    internal static void FitBox(BoxCollider box, Bounds b, float shrink)
    {
        // Resets the collider's transform, so center and size are read directly in the parent's
        // space. shrink then scales the size.
        Transform t = box.transform;
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;
        box.center = b.center;
        box.size = b.size * shrink;
    }

    internal static void SetValue(GameObject go, ValuableVolume.Type volume, int min, int max, string label)
    {
        // Requires a ValuableObject on the root, which CloneValuable keeps.
        ValuableObject obj = go.GetComponent<ValuableObject>();
        obj.volumeType = volume;

        Value value = ScriptableObject.CreateInstance<Value>();
        value.name = "Value - " + label;
        value.valueMin = min;
        // A max below min is raised to min, so min 500 and max 300 gives a fixed 500.
        value.valueMax = Mathf.Max(min, max);
        // Each call makes its own preset asset, which survives scene loads along with the prefab
        // that uses it.
        Object.DontDestroyOnLoad(value);
        obj.valuePreset = value;
    }
}
