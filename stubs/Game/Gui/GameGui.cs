// Stand-in for the game: the pieces its GUI prefabs are made of (a plain white sliced sprite, text
// labels, boxes and colliders) and the holder the prefabs wait in. A prefab here is an active
// GameObject under an inactive holder, so copies of it come out active while the prefab itself is
// never part of the shown scene (as a prefab asset is not).
using TMPro;
using UnityEngine;

internal static partial class GameGui
{
    /// <summary>The layer the game's GUI cameras draw.</summary>
    public const int UiLayer = 5;

    private static Sprite? _white;
    private static GameObject? _prefabs;
    private static TMP_FontAsset? _font;

    /// <summary>The game's text face: a font asset holding the printable Latin characters (no CJK, no symbols beyond Latin-1).</summary>
    public static TMP_FontAsset Font
    {
        get
        {
            if (_font != null) return _font;
            var shader = Shader.Find("TextMeshPro/Distance Field");
            _font = new TMP_FontAsset { name = "GameGui.Font SDF" };
            if (shader != null) _font.material = new Material(shader) { name = "GameGui.Font Material" };
            var characters = new System.Text.StringBuilder();
            for (var c = 32; c < 127; c++) characters.Append((char)c);
            for (var c = 160; c < 256; c++) characters.Append((char)c);
            _font.SetCharacters(characters.ToString());
            return _font;
        }
    }

    /// <summary>A white 8x8 sprite with a 3-pixel border, drawn sliced to any size.</summary>
    public static Sprite White
    {
        get
        {
            if (_white != null) return _white;
            var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = "GameGui.White" };
            var pixels = new Color32[64];
            for (var i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, 255);
            texture.SetPixels32(pixels);
            texture.Apply();
            _white = Sprite.Create(texture, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 1f, 0,
                SpriteMeshType.FullRect, new Vector4(3f, 3f, 3f, 3f));
            _white.name = "GameGui.White";
            return _white;
        }
    }

    /// <summary>The inactive holder the game's prefabs wait under.</summary>
    public static Transform Prefabs
    {
        get
        {
            if (_prefabs != null) return _prefabs.transform;
            _prefabs = new GameObject("GamePrefabs");
            _prefabs.SetActive(false);
            return _prefabs.transform;
        }
    }

    public static GameObject Node(string name, Transform? parent, float x = 0f, float y = 0f, float z = 0f, int layer = UiLayer)
    {
        var go = new GameObject(name) { layer = layer };
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(x, y, z);
        return go;
    }

    public static GameObject RectNode(string name, Transform? parent, Vector2 size, float x = 0f, float y = 0f, int layer = UiLayer)
    {
        var go = Node(name, parent, x, y, 0f, layer);
        var rect = go.AddComponent<RectTransform>();
        rect.sizeDelta = size;
        return go;
    }

    /// <summary>A sliced white box of a size, tinted, at a sorting order.</summary>
    public static SpriteRenderer Box(string name, Transform parent, Vector2 size, Color color, int order = 0, float x = 0f, float y = 0f)
    {
        var go = Node(name, parent, x, y, 0f, parent.gameObject.layer);
        var box = go.AddComponent<SpriteRenderer>();
        box.sprite = White;
        box.drawMode = SpriteDrawMode.Sliced;
        box.size = size;
        box.color = color;
        box.sortingOrder = order;
        return box;
    }

    /// <summary>A text label; a fixed label carries the game's localizer, as the game's prefabs do.</summary>
    public static TextMeshPro Label(string name, Transform parent, string text, float fontSize, Vector2 size,
        TextAlignmentOptions alignment = TextAlignmentOptions.Center, bool localized = false, float x = 0f, float y = 0f, int order = 1)
    {
        var go = Node(name, parent, x, y, 0f, parent.gameObject.layer);
        go.AddComponent<RectTransform>().sizeDelta = size;
        var label = go.AddComponent<TextMeshPro>();
        label.font = Font;
        if (go.GetComponent<MeshRenderer>() == null) go.AddComponent<MeshRenderer>();
        var renderer = go.GetComponent<MeshRenderer>();
        if (renderer != null) renderer.sortingOrder = order;
        label.fontSize = fontSize;
        label.alignment = alignment;
        label.color = Color.white;
        label.text = text;
        if (localized)
        {
            var localizer = go.AddComponent<Localization.TMP_Localizer>();
            localizer.m_text = text;
        }
        return label;
    }

    public static BoxCollider2D Collider(GameObject go, Vector2 size, Vector2 offset = default)
    {
        var collider = go.GetComponent<BoxCollider2D>() ?? go.AddComponent<BoxCollider2D>();
        collider.size = size;
        collider.offset = offset;
        return collider;
    }

    /// <summary>The width a label's text takes, in the label's own units.</summary>
    public static float TextWidth(TextMeshPro? label)
    {
        if (label == null) return 0f;
        return label.GetPreferredValues(label.text ?? "").x * Math.Abs(label.transform.localScale.x);
    }

    /// <summary>Writes a label's text, and its localizer's too, so a language change keeps it.</summary>
    public static void SetLabel(TextMeshPro? label, string text)
    {
        if (label == null) return;
        label.text = text;
        var localizer = label.GetComponent<Localization.TMP_Localizer>();
        if (localizer != null) localizer.m_text = text;
    }
}
