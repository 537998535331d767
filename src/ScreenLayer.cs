using System;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The stage for screen overlays. Their pieces sit on a layer nothing else uses and
/// are drawn by an orthographic camera of their own with a high depth, so they come
/// after the game's cameras. Elements share that stage through one arbiter.
/// </summary>
internal static class ScreenLayer
{
    private static GameObject _root;
    private static Camera _camera;
    private static Mesh _quad;
    private static int _users;
    private static bool _unavailable;

    /// <summary>One arbiter for every element on the stage.</summary>
    internal static readonly ScreenArbiter Arbiter = new();

    internal static int Layer { get; private set; }
    internal static int Width { get; private set; }
    internal static int Height { get; private set; }
    internal static int Generation { get; private set; }

    /// <summary>The aspect the stage's quads are built for.</summary>
    internal static float Aspect { get; private set; } = 1f;

    /// <summary>A unit quad, scaled per piece.</summary>
    internal static Mesh Quad => _quad;

    /// <summary>Shows the stage only while something uses it and the HUD is not away.</summary>
    internal static void Refresh()
    {
        if (_root == null || _root.WasCollected) return;
        bool on = _users > 0 && !HudFocus.Away;
        if (_root.activeSelf != on) _root.SetActive(on);
        if (_camera.enabled != on) _camera.enabled = on;
    }

    internal static bool Ensure()
    {
        if (_unavailable) return false;
        // A change of display size alone is enough to rebuild the stage.
        if (_root != null && !_root.WasCollected && Width == Screen.width && Height == Screen.height)
            return true;
        try { Build(); }
        catch (Exception e)
        {
            _unavailable = true;
            Plugin.Error("ui-screen-overlay-layer",
                "The screen overlay layer could not be built; screen overlays are off: " + e);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Rebuilds the stage for the current display. Each element re-creates its
    /// pieces once it sees the new generation.
    /// </summary>
    private static void Build()
    {
        if (_root != null && !_root.WasCollected) UnityEngine.Object.Destroy(_root);
        if (_quad != null && !_quad.WasCollected) UnityEngine.Object.Destroy(_quad);
        Width = Screen.width;
        Height = Screen.height;
        // Height is kept at least 1 so a zero-height window does not divide by zero.
        Aspect = (float)Width / Math.Max(1, Height);
        Layer = FreeLayer();
        _root = new GameObject("ForgeUI.Screen") { layer = Layer };
        UnityEngine.Object.DontDestroyOnLoad(_root);
        GameObject go = new("Camera") { layer = Layer };
        go.transform.SetParent(_root.transform, false);
        _camera = go.AddComponent<Camera>();
        _camera.orthographic = true;
        // A size of 0.5 makes the stage one unit tall, from -0.5 to 0.5, matching At and the unit
        // quad.
        _camera.orthographicSize = 0.5f;
        _camera.nearClipPlane = 0.1f;
        _camera.farClipPlane = 5f;
        // Only depth is cleared, so the game's picture stays underneath.
        _camera.clearFlags = CameraClearFlags.Depth;
        // The camera sees only the stage layer, and the stage pieces are on that layer alone.
        _camera.cullingMask = 1 << Layer;
        // A depth of 500 puts this camera after the game's cameras.
        _camera.depth = 500;
        _camera.allowHDR = false;
        _camera.allowMSAA = false;
        _camera.useOcclusionCulling = false;
        _camera.enabled = false;

        _quad = new Mesh();
        _quad.name = "ForgeUI.Screen.Quad";
        _quad.hideFlags = HideFlags.HideAndDontSave;
        _quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
            new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
        _quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        _quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        _quad.RecalculateBounds();
        // The new stage starts hidden and unused.
        _root.SetActive(false);
        // Every element's User notices the new generation and counts itself again from off.
        _users = 0;
        Generation++;
    }

    private static int FreeLayer()
    {
        // The highest unnamed layer from 31 down to 8, else 31.
        for (int layer = 31; layer >= 8; layer--)
            if (string.IsNullOrEmpty(LayerMask.LayerToName(layer))) return layer;
        // Fallback when every layer from 8 up is named; the stage then shares layer 31.
        return 31;
    }

    /// <summary>A fresh material, hidden and unsaved, for the caller to destroy.</summary>
    internal static Material Material(Shader shader, Color colour, int queue)
    {
        Material m = new(shader) { color = colour, renderQueue = queue };
        m.hideFlags = HideFlags.HideAndDontSave;
        return m;
    }

    /// <summary>A holder object under the stage, for an element's pieces to share.</summary>
    internal static GameObject Group(string name)
    {
        GameObject go = new(name) { layer = Layer };
        go.transform.SetParent(_root.transform, false);
        return go;
    }

    /// <summary>A mesh piece on the stage, or under a group of it.</summary>
    internal static GameObject Piece(string name, Mesh mesh, Material material, GameObject parent = null)
    {
        GameObject go = new(name) { layer = Layer };
        go.transform.SetParent((parent ?? _root).transform, false);
        go.transform.localPosition = new Vector3(0f, 0f, 1f);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        return go;
    }

    /// <summary>A stage position from screen-width units and up-from-the-bottom units.</summary>
    internal static Vector3 At(float u, float v) => new((u - 0.5f) * Aspect, v - 0.5f, 0f);

    /// <summary>
    /// Draws the stage once to a small scratch target, with every piece shown,
    /// and then puts its visibility back as it was.
    /// </summary>
    internal static void RenderOnce()
    {
        if (_root == null || _root.WasCollected || _camera == null) return;
        bool active = _root.activeSelf, enabled = _camera.enabled;
        RenderTexture target = RenderTexture.GetTemporary(16, 16, 0);
        _root.SetActive(true);
        // The camera is disabled while drawing by hand so it is not also drawn by the normal
        // camera pass.
        _camera.enabled = false;
        _camera.targetTexture = target;
        _camera.Render();
        _camera.targetTexture = null;
        _camera.enabled = enabled;
        _root.SetActive(active);
        RenderTexture.ReleaseTemporary(target);
    }

    /// <summary>One element's use of the stage, counted once per generation.</summary>
    internal sealed class User
    {
        private int _generation = -1;
        private bool _on;

        internal void Use(bool on)
        {
            if (_generation != Generation) { _on = false; _generation = Generation; }
            if (_on == on) return;
            _on = on;
            _users += on ? 1 : -1;
            // Clamped so a stray release can never make the count negative and hide a stage
            // someone still uses.
            if (_users < 0) _users = 0;
            Refresh();
        }

        internal void Reset()
        {
            _on = false;
            _generation = Generation;
        }
    }
}
