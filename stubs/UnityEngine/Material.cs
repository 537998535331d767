// Stand-in for the Unity engine: Shader (a name, plus the settings the plug-in reads) and Material
// (its shader and named property values); nothing is compiled or drawn.
namespace UnityEngine;

public sealed class Shader : Object
{
    private static readonly Dictionary<string, int> Ids = new(StringComparer.Ordinal);
    // Shaders by name: the engine's built-in shaders and those loaded from bundles.
    private static readonly Dictionary<string, Shader> ByName = new(StringComparer.Ordinal);
    private static readonly Dictionary<int, float> GlobalFloats = new();

    private Shader()
    {
    }

    public Shader(IntPtr pointer) : base(pointer)
    {
    }

    /// <summary>A shader of this name, found by Find from then on (what a bundle's shader asset becomes).</summary>
    internal static Shader Create(string name)
    {
        var shader = new Shader { name = name };
        lock (ByName) ByName[name] = shader;
        return shader;
    }

    /// <summary>The loaded shader of this name, else a blank engine shader of that name (the engine's
    /// built-in shaders, e.g. "Sprites/Default", are there by name).</summary>
    public static Shader? Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        lock (ByName)
            if (ByName.TryGetValue(name, out var known) && Alive(known)) return known;
        return Create(name);
    }

    /// <summary>Sprite and UI shaders draw in the transparent queue, others in the geometry queue.</summary>
    public int renderQueue => name.StartsWith("Sprites/", StringComparison.Ordinal) || name.StartsWith("UI/", StringComparison.Ordinal) ? 3000 : 2000;

    public int maximumLOD { get; set; } = -1;

    /// <summary>No graphics device refuses a shader here.</summary>
    public bool isSupported => true;

    public static int PropertyToID(string name)
    {
        lock (Ids)
        {
            if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public static void SetGlobalFloat(string name, float value)
    {
        lock (GlobalFloats) GlobalFloats[PropertyToID(name)] = value;
    }
}

public sealed class Material : Object
{
    private readonly Dictionary<int, object> _values = new();
    private int _renderQueue = -1;

    public Material(Shader shader) => this.shader = shader;

    /// <summary>A copy: same shader, values and queue.</summary>
    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        _values = new Dictionary<int, object>(source.Me._values);
        _renderQueue = source.Me._renderQueue;
    }

    private Material Me => Self as Material ?? this;

    public Shader shader { get; set; }

    /// <summary>The queue set on the material, else its shader's.</summary>
    public int renderQueue
    {
        get => Me._renderQueue >= 0 ? Me._renderQueue : shader != null ? shader.renderQueue : 2000;
        set => Me._renderQueue = value;
    }

    public Color color
    {
        get => GetColor("_Color");
        set => SetColor("_Color", value);
    }

    public Texture? mainTexture
    {
        get => GetTexture("_MainTex");
        set => SetTexture("_MainTex", value);
    }

    public void SetFloat(string name, float value) => Set(Shader.PropertyToID(name), value);
    public float GetFloat(string name) => Get(Shader.PropertyToID(name)) is float f ? f : 0f;

    public void SetColor(string name, Color value) => Set(Shader.PropertyToID(name), value);
    public void SetColor(int nameID, Color value) => Set(nameID, value);
    public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    public Color GetColor(int nameID) => Get(nameID) is Color c ? c : default;

    public void SetVector(int nameID, Vector4 value) => Set(nameID, value);
    public Vector4 GetVector(int nameID) => Get(nameID) is Vector4 v ? v : default;

    public void SetTexture(string name, Texture? value) => Set(Shader.PropertyToID(name), new TextureSlot(value));
    public void SetTexture(int nameID, Texture? value) => Set(nameID, new TextureSlot(value));
    public Texture? GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    public Texture? GetTexture(int nameID) => Get(nameID) is TextureSlot slot ? slot.Texture : null;

    private void Set(int id, object value) => Me._values[id] = value;

    private object? Get(int id) => Me._values.GetValueOrDefault(id);

    // A property set to no texture still holds a value (the slot), as a set property does.
    private sealed record TextureSlot(Texture? Texture);
}
