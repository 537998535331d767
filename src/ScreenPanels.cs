/*
 * Builds a full-screen fade, polygon panels and seam strips on the stage from a ScreenPanelsSpec,
 * and shows them only while an arbiter claim holds. Each public call first runs Build, which makes
 * the pieces for the current stage generation and rebuilds them after the stage is rebuilt. It
 * then changes one piece and calls Changed. Changed requests the arbiter while any piece is active
 * and releases it otherwise. If the request is kept waiting, it hides every piece; in both cases
 * it reports the result to the stage's user count. A build failure turns the element off for good.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// A fade and a stack of polygon panels for screen overlays, each shown only behind
/// an arbiter claim. A panel is flat black at a given alpha, or drawn through a shader
/// fed a state vector; the seams are thin dark strips with a wider, fainter outline
/// behind them.
/// </summary>
internal sealed class ScreenPanelsSpec
{
    /// <summary>
    /// Each panel lists x, y pairs in stage units, x across the screen width and y up from the
    /// bottom, with at least three corners.
    /// </summary>
    public IReadOnlyList<float[]> Panels { get; init; } = Array.Empty<float[]>();
    /// <summary>
    /// Each seam is four numbers: start x, start y, end x, end y.
    /// </summary>
    public IReadOnlyList<float[]> Seams { get; init; } = Array.Empty<float[]>();
    public Shader Shader { get; init; }
    public string StateProperty { get; init; } = "_State";
    /// <summary>
    /// Set on every panel material, but only when Shader is given.
    /// </summary>
    public IReadOnlyList<(string Property, Color Colour)> Colours { get; init; } = Array.Empty<(string, Color)>();
    public float SeamPixels { get; init; } = 2.2f;
    public float OutlinePixels { get; init; } = 5.0f;
    public Color SeamColour { get; init; } = new(0.02f, 0.02f, 0.025f, 1f);
    /// <summary>
    /// Outline alpha is this value times the seam alpha passed to Seams.
    /// </summary>
    public float OutlineAlpha { get; init; } = 0.45f;
}

internal sealed class ScreenPanels
{
    private readonly ScreenPanelsSpec _spec;
    private readonly int _stateId;
    private GameObject _fade;
    private GameObject _seams;
    private Material _fadeMaterial, _coreMaterial, _outlineMaterial;
    private bool _failed;

    internal ScreenPanels(string id, ScreenPanelsSpec spec, int priority)
    {
        Id = id;
        _spec = spec;
        Priority = priority;
        _stateId = Shader.PropertyToID(spec.StateProperty);
        // Passed with every arbiter request: it hides all pieces and drops this element's use of
        // the stage, without calling Release.
        _preempted = () =>
        {
            Park();
            _user.Use(false);
        };
    }

    public string Id { get; }
    public int Priority { get; }
    public int PanelCount => _spec.Panels.Count;

    /// <summary>
    /// Shows every piece for one render to a scratch target and then hides them all again, without
    /// a claim or a change to the user count.
    /// </summary>
    public bool Warm()
    {
        if (!Build()) return false;
        Active(_fade, true);
        foreach (GameObject g in _panel) Active(g, true);
        Active(_seams, true);
        ScreenLayer.RenderOnce();
        Park();
        return true;
    }

    public void Fade(float alpha)
    {
        if (!Prepare()) return;
        SetAlpha(_fadeMaterial, ref _fadeShown, alpha);
        // The fade is hidden only at alpha 0 exactly.
        Active(_fade, _fadeShown > 0f);
        Changed();
    }

    public void Panel(int index, bool on, Vector4 state, float plainAlpha)
    {
        // An index out of range is ignored silently, after the build has already run.
        if (!Prepare() || index < 0 || index >= _panel.Length) return;
        if (on)
        {
            // Without a shader the panel is plain black at plainAlpha and state is ignored; with
            // one, only state is written. Turning a panel off leaves its material as it was.
            if (_spec.Shader == null)
                _material[index].color = new Color(0f, 0f, 0f, Mathf.Clamp01(plainAlpha));
            else
                _material[index].SetVector(_stateId, state);
        }
        Active(_panel[index], on);
        Changed();
    }

    public void Seams(float alpha)
    {
        if (!Prepare()) return;
        SetAlpha(_coreMaterial, ref _seamShown, alpha);
        _outlineMaterial.color = new Color(0f, 0f, 0f, _spec.OutlineAlpha * Mathf.Clamp01(alpha));
        // Seams are hidden once their alpha is 0.003 or lower.
        Active(_seams, _seamShown > 0.003f);
        Changed();
    }

    public void Hide()
    {
        Release();
        // Pieces from an older stage generation, or none at all, are left alone; only the claim is
        // released.
        if (_generation != ScreenLayer.Generation) return;
        Park();
        _user.Use(false);
    }

    private void Park()
    {
        Active(_fade, false);
        foreach (GameObject g in _panel) Active(g, false);
        Active(_seams, false);
        // -1 can never be within 0.004 of a clamped alpha, so the next SetAlpha always writes the
        // material.
        _fadeShown = _seamShown = -1f;
    }

    private void Changed()
    {
        // The claim is requested again on every change while anything is shown.
        bool any = _fade.activeSelf || _seams.activeSelf;
        foreach (GameObject g in _panel) any |= g.activeSelf;
        if (!any) Release();
        else if (!Claim()) { Park(); any = false; }
        _user.Use(any);
    }

    private bool Claim()
    {
        ScreenGrant g = ScreenLayer.Arbiter.Request(this, Id, Priority, ForgeCore.Frame.UnscaledTime, _preempted);
        // Any grant other than Waiting counts as holding the stage.
        return g != ScreenGrant.Waiting;
    }

    private void Release() => ScreenLayer.Arbiter.Release(this);

    private bool Prepare()
    {
        if (!Build()) return false;
        return true;
    }

    private bool Build()
    {
        // _failed makes a failed build permanent, and a stage that can't be built stops every call
        // here.
        if (_failed || !ScreenLayer.Ensure()) return false;
        // Pieces are rebuilt only when the stage's Generation has moved on, as when a new screen
        // size makes Ensure rebuild the stage.
        if (_generation == ScreenLayer.Generation) return true;
        try { BuildPieces(); }
        catch (Exception e)
        {
            _failed = true;
            Plugin.Error("ui-screen-overlay-could-not-be-built",
                "Screen overlay '" + Id + "' could not be built and is off: " + e);
            return false;
        }
        return true;
    }

    private void BuildPieces()
    {
        // Frees the meshes and materials of the last build. Earlier game objects were children of
        // the stage root that the stage rebuild destroyed.
        Destroy();
        // Marks this element as unused in the new generation, whose user count starts at zero.
        _user.Reset();
        Shader unlit = Shader.Find("Sprites/Default")
            ?? throw new InvalidOperationException("the game has no Sprites/Default shader");
        Color black = new(0, 0, 0, 1);

        // Fade and panels draw at queue 4000, seam outlines at 4099 and seam cores at 4100, so
        // seams land on top of panels. Scaling by 1.05 makes the fade overfill the screen edges.
        _fadeMaterial = ScreenLayer.Material(unlit, black, 4000);
        _fade = ScreenLayer.Piece("Fade", ScreenLayer.Quad, _fadeMaterial);
        _fade.transform.localScale = new Vector3(ScreenLayer.Aspect * 1.05f, 1.05f, 1f);

        int count = _spec.Panels.Count;
        _panel = new GameObject[count];
        _mesh = new Mesh[count];
        _material = new Material[count];
        for (int i = 0; i < count; i++)
        {
            // Each panel has its own material, so its colour or state doesn't affect other panels.
            _material[i] = ScreenLayer.Material(_spec.Shader ?? unlit, black, 4000);
            if (_spec.Shader != null)
                foreach ((string p, Color c) in _spec.Colours) _material[i].SetColor(p, c);
            _mesh[i] = Polygon(_spec.Panels[i], Id + ".Panel" + i);
            _panel[i] = ScreenLayer.Piece("Panel" + i, _mesh[i], _material[i]);
        }

        _coreMaterial = ScreenLayer.Material(unlit, _spec.SeamColour, 4100);
        _outlineMaterial = ScreenLayer.Material(unlit, new Color(0, 0, 0, _spec.OutlineAlpha), 4099);
        _seams = ScreenLayer.Group("Seams");
        for (int i = 0; i < _spec.Seams.Count; i++)
        {
            float[] s = _spec.Seams[i];
            // The exception reaches Build's catch and turns the whole element off.
            if (s == null || s.Length != 4)
                throw new ArgumentException("seam " + i + " needs four numbers");
            Strip(ScreenLayer.Piece("SeamOutline" + i, ScreenLayer.Quad, _outlineMaterial, _seams), s, _spec.OutlinePixels);
            Strip(ScreenLayer.Piece("SeamCore" + i, ScreenLayer.Quad, _coreMaterial, _seams), s, _spec.SeamPixels);
        }
        // The generation is recorded only after every piece exists; Park then hides them and
        // resets the alpha caches.
        _generation = ScreenLayer.Generation;
        Park();
    }

    private static Mesh Polygon(float[] corners, string name)
    {
        // Triangles fan out from the first corner: four corners give (0, 1, 2) and (0, 2, 3).
        // Fewer than six numbers, or an odd count, throws.
        if (corners == null || corners.Length < 6 || corners.Length % 2 != 0)
            throw new ArgumentException("panel " + name + " needs at least three corners");
        int count = corners.Length / 2;
        Mesh mesh = new();
        mesh.name = name;
        mesh.hideFlags = HideFlags.HideAndDontSave;
        Vector3[] v = new Vector3[count];
        for (int i = 0; i < count; i++) v[i] = ScreenLayer.At(corners[i * 2], corners[i * 2 + 1]);
        int[] t = new int[(count - 2) * 3];
        for (int i = 0; i < count - 2; i++)
        {
            t[i * 3] = 0;
            t[i * 3 + 1] = i + 1;
            t[i * 3 + 2] = i + 2;
        }
        mesh.vertices = v;
        mesh.triangles = t;
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void Strip(GameObject piece, float[] s, float px)
    {
        Vector3 a = ScreenLayer.At(s[0], s[1]), b = ScreenLayer.At(s[2], s[3]);
        Vector3 d = b - a;
        Transform t = piece.transform;
        t.localPosition = (a + b) * 0.5f + new Vector3(0, 0, 1f);
        t.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        // The thickness is divided by screen height to convert pixels to stage units, and is added
        // to the length so ends overlap.
        t.localScale = new Vector3(d.magnitude + px / ScreenLayer.Height, px / ScreenLayer.Height, 1f);
    }

    private static void SetAlpha(Material material, ref float shown, float alpha)
    {
        alpha = Mathf.Clamp01(alpha);
        // Changes under 0.004 are skipped, except a change to exactly 0 from a shown alpha above
        // 0: with shown 0.002 and alpha 0 the write still happens, so a fade ends fully
        // transparent.
        if (Math.Abs(alpha - shown) < 0.004f && (alpha > 0f || shown <= 0f)) return;
        shown = alpha;
        Color c = material.color;
        material.color = new Color(c.r, c.g, c.b, alpha);
    }

    private static void Active(GameObject go, bool on)
    {
        if (go != null && go.activeSelf != on) go.SetActive(on);
    }

    private void Destroy()
    {
        foreach (Mesh m in _mesh)
            if (m != null && !m.WasCollected) UnityEngine.Object.Destroy(m);
        foreach (Material m in _material)
            if (m != null && !m.WasCollected) UnityEngine.Object.Destroy(m);
        foreach (Material m in new[] { _fadeMaterial, _coreMaterial, _outlineMaterial })
            if (m != null && !m.WasCollected) UnityEngine.Object.Destroy(m);
        // Game objects are only dropped here; they are destroyed along with the stage root they
        // sat under.
        _fade = _seams = null;
        _fadeMaterial = _coreMaterial = _outlineMaterial = null;
    }

    private readonly ScreenLayer.User _user = new();
    private GameObject[] _panel = Array.Empty<GameObject>();
    private Mesh[] _mesh = Array.Empty<Mesh>();
    private Material[] _material = Array.Empty<Material>();
    private readonly Action _preempted;
    /// <summary>
    /// -1 means the material's alpha is unknown and the next SetAlpha must write it.
    /// </summary>
    private float _fadeShown = -1f, _seamShown = -1f;
    /// <summary>
    /// -1 matches no stage generation, so the first Build always builds the pieces.
    /// </summary>
    private int _generation = -1;
}
