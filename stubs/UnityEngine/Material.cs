// Stand-in for UnityEngine's Shader, Material and MaterialPropertyBlock (written from the plug-in's callers; not Unity's code).
using System.Collections.Generic;

namespace UnityEngine;

public class Shader : Object
{
    private static readonly Dictionary<string, string[]> Builtin = new Dictionary<string, string[]>
    {
        ["Standard"] = new[] { "_Color", "_MainTex", "_BumpMap", "_Metallic", "_Glossiness", "_EmissionColor", "_EmissionMap",
            "_Mode", "_DstBlend", "_SrcBlend", "_ZWrite", "_GlossMapScale", "_MetallicGlossMap", "_SmoothnessTextureChannel",
            "_SpecularHighlights", "_GlossyReflections" },
        ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
        ["UI/Default"] = new[] { "_Color", "_MainTex" },
        ["Hidden/Internal-Colored"] = new[] { "_Color", "_MainTex" },
        ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_Color", "_MainTex", "_TintColor" },
        ["Particles/Standard Unlit"] = new[] { "_Color", "_MainTex", "_TintColor" },
    };
    private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
    private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
    private static readonly List<string> IdNames = new List<string>();

    public HashSet<string> properties { get; }
    public bool isSupported { get; set; } = true;

    public Shader(string name, params string[] properties)
    {
        this.name = name;
        this.properties = new HashSet<string>(properties);
    }

    public static Shader Find(string name)
    {
        if (Found.TryGetValue(name, out var s) && s) return s;
        // Only the six names in Builtin are ever found and any other name gives null here, while
        // Unity also finds the project's other shaders that are included in the build.
        if (!Builtin.TryGetValue(name, out var props)) return null;
        return Found[name] = new Shader(name, props);
    }

    public static int PropertyToID(string name)
    {
        if (Ids.TryGetValue(name, out int id)) return id;
        IdNames.Add(name);
        return Ids[name] = IdNames.Count - 1;
    }

    internal static string IdToName(int id) => id >= 0 && id < IdNames.Count ? IdNames[id] : null;
}

public class Material : Object
{
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    private readonly HashSet<string> keywords = new HashSet<string>();
    private readonly Dictionary<string, string> tags = new Dictionary<string, string>();
    internal Renderer owner;

    public Shader shader { get; set; }
    public int renderQueue { get; set; } = 2000;

    public Material(Shader shader) { this.shader = shader; }

    public Material(Material source)
    {
        name = source.name;
        shader = source.shader;
        renderQueue = source.renderQueue;
        CopyPropertiesFromMaterial(source);
    }

    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    public Vector2 mainTextureScale { get => Get("_MainTex_Scale", Vector2.one); set => SetTextureScale("_MainTex", value); }

    public void CopyPropertiesFromMaterial(Material source)
    {
        foreach (var kv in source.values) values[kv.Key] = kv.Value;
        keywords.UnionWith(source.keywords);
        foreach (var kv in source.tags) tags[kv.Key] = kv.Value;
    }

    public bool HasProperty(string name) => shader ? shader.properties.Contains(name) : values.ContainsKey(name);
    public bool HasProperty(int nameID) => HasProperty(Shader.IdToName(nameID) ?? "");

    private T Get<T>(string name, T fallback) => values.TryGetValue(name, out var v) && v is T t ? t : fallback;

    public void SetFloat(string name, float value) => values[name] = value;
    public void SetFloat(int nameID, float value) => SetFloat(Shader.IdToName(nameID), value);
    public float GetFloat(string name) => Get(name, 0f);
    public void SetInt(string name, int value) => values[name] = (float)value;
    public void SetColor(string name, Color value) => values[name] = value;
    public void SetColor(int nameID, Color value) => SetColor(Shader.IdToName(nameID), value);
    public Color GetColor(string name) => Get(name, Color.white);
    public void SetTexture(string name, Texture value) => values[name] = value;
    public Texture GetTexture(string name) => Get<Texture>(name, null);
    public void SetTextureScale(string name, Vector2 value) => values[name + "_Scale"] = value;
    public void SetTextureOffset(string name, Vector2 value) => values[name + "_Offset"] = value;

    public void EnableKeyword(string keyword) => keywords.Add(keyword);
    public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    public void SetOverrideTag(string tag, string val) => tags[tag] = val;
}

public class MaterialPropertyBlock
{
    internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

    public void SetColor(string name, Color value) => values[name] = value;
    public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : default;
}
