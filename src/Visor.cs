/*
 * Draws a visor overlay on the shared screen layer. It has a tinted shade pushed through
 * ScreenStack, two sets of frame lines, up to three crack layers cut from an optional picture, and
 * short interference and sweep passes. Each frame line is drawn as a core strip plus two offset
 * colour-fringe strips. Build creates every object once per ScreenLayer generation and destroys
 * the previous textures and materials first; a build failure switches the visor off for good. Show
 * maps a VisorState to colours, opacities and positions, and Hide withdraws the shade and hides
 * the group.
 */
using BepInEx.Unity.IL2CPP;
using UI;
using UnityEngine;

namespace ForgeUI;

/// <summary>Generic visor surface with tint, frame lines, cracks and signal effects.</summary>
public sealed class Visor
{
    /// <summary>
    /// Side of the square crack piece; the pieces are scaled to it and offset inward from the
    /// chosen corner by half of it.
    /// </summary>
    private const float CrackSide = 0.75f;
    /// <summary>
    /// Stage render queues: above the screen stack's pass (3902), so the shade lies under the
    /// cracks and the frame lines, and below the screen panels (4000).
    /// </summary>
    private const int CrackQueue = 3903, LineQueue = 3904;
    private static readonly Color DefaultTint = new(0.05f, 0.08f, 0.11f), Red = new(0.95f, 0.22f, 0.12f), Line = new(0.85f, 0.95f, 0.98f);
    private readonly ScreenLayer.User _user = new();
    private GameObject? _group, _frame;
    private readonly GameObject[] _crackPieces = new GameObject[3];
    private readonly Material?[] _crackMaterials = new Material?[3];
    private readonly Color[] _crackShown = new Color[3];
    private readonly GameObject[] _lineSets = new GameObject[2];
    private readonly Material?[,] _lineMaterials = new Material?[2, 3];
    private readonly Color[,] _lineShown = new Color[2, 3];
    private ScreenEffect _shade;
    /// <summary>
    /// Start times of -10 put both passes well outside their window at startup: at time 0 the sweep
    /// age is (0 + 10) / 1 = 10, far past 1.
    /// </summary>
    private float _interferenceAt = -10f, _interferenceStrength, _interferenceSeconds = .25f, _sweepAt = -10f, _sweepSeconds = 1f;
    private float _dropShown = -1f;
    private ScreenCorner _cornerShown = (ScreenCorner)255;
    /// <summary>
    /// _failed is never cleared, so after one failed build Warm and Show do nothing.
    /// </summary>
    private bool _failed, _hasCracks;
    private readonly System.Collections.Generic.List<Texture2D> _textures = [];
    /// <summary>
    /// Screen layer generation this visor was last built for, -1 before the first build; Hide
    /// touches _group only while it matches.
    /// </summary>
    private int _generation = -1;

    internal Visor(string id) => Id = id;
    /// <summary>Identifies this output's generated surface.</summary>
    public string Id { get; }
    /// <summary>Picture used for the visor cracks, if any.</summary>
    public string? CracksPicture { get; set; }

    /// <summary>Builds and warms every retained surface without releasing the shade or visor binding.</summary>
    /// <returns><see langword="false"/> if the screen or a native material/font cannot be retained safely.</returns>
    public bool Warm()
    {
        // The group is shown for one render and then hidden again, so warming draws its content
        // once without leaving it on screen.
        if (!Build() || !ScreenStack.Warm()) return false;
        ScreenOverlays.Active(_group!, true);
        ScreenLayer.RenderOnce();
        ScreenOverlays.Active(_group!, false);
        return true;
    }

    /// <summary>Adds a bounded signal disturbance without changing the HUD diagnostic path.</summary>
    /// <param name="strength">Opacity and horizontal offset scalar for the interference pass.</param>
    /// <param name="seconds">Positive animation length consumed by the central manager.</param>
    public void Interfere(float strength, float seconds = .25f)
    {
        _interferenceAt = Time.time;
        // Strength is clamped to 0..1 and the length is floored at 0.05 s, which keeps the
        // division in Effects finite: Interfere(2, 0) stores strength 1 and 0.05 s.
        _interferenceStrength = Ease.Clamp01(strength);
        _interferenceSeconds = System.Math.Max(.05f, seconds);
    }

    /// <summary>Adds one central visual pass.</summary>
    public void Sweep(float seconds) { _sweepAt = Time.time; _sweepSeconds = System.Math.Max(.1f, seconds); }

    /// <summary>Projects a simulation snapshot without reading menu geometry.</summary>
    public void Show(in VisorState state)
    {
        if (!Plugin.VisorEnabled) { Hide(); return; }
        if (!Build()) return;
        float now = Time.time;
        Color baseTint = state.Tint == default ? DefaultTint : state.Tint;
        float heat = Ease.Clamp01(state.Heat);
        // Each shade channel goes to HeatChannel with the heat level and a fraction of Red as its
        // target: 0.475 for red, 0.066 for green and 0.036 for blue. Alpha stays 1.
        Color shade = new(VisorMath.HeatChannel(baseTint.r, Red.r * .5f, heat), VisorMath.HeatChannel(baseTint.g, Red.g * .3f, heat), VisorMath.HeatChannel(baseTint.b, Red.b * .3f, heat), 1f);
        Shade(Ease.Clamp01(state.Strength), shade);
        Color line = Color.Lerp(Line, Red, heat * .6f);
        float fringe = UIKit.HudFringe.Effective(Plugin.Fringe, now);
        bool any = false;
        for (int set = 0; set < 2; set++)
        {
            // Set 0 holds the struts and set 1 the brackets. Pass 0 draws the core line; passes 1
            // and 2 draw the reddish and bluish fringe copies, whose opacity is further scaled by
            // fringe.
            float opacity = Plugin.VisorFrame * Ease.Clamp01(set == 0 ? state.Struts : state.Brackets);
            ScreenOverlays.SetColour(_lineMaterials[set, 0]!, new Color(line.r, line.g, line.b, opacity), ref _lineShown[set, 0]);
            ScreenOverlays.SetColour(_lineMaterials[set, 1]!, new Color(1f, .25f, .2f, opacity * fringe), ref _lineShown[set, 1]);
            ScreenOverlays.SetColour(_lineMaterials[set, 2]!, new Color(.3f, .55f, 1f, opacity * fringe), ref _lineShown[set, 2]);
            ScreenOverlays.Active(_lineSets[set], opacity > .003f); any |= opacity > .003f;
        }
        ScreenOverlays.Active(_frame!, any);
        float drop = VisorMath.StrutDrop(state.StrutSlide);
        if (System.Math.Abs(drop - _dropShown) > .0001f)
        {
            _dropShown = drop;
            _frame!.transform.localPosition = new Vector3(0f, drop, 0f);
        }
        Cracks(in state);
        Effects(now, new Color(1f, .36f, .14f, heat * .5f));
        // Reassert mutable layer state even when the visor opacity did not change this frame.
        ScreenOverlays.Active(_group!, true);
        _user.Use(true);
    }

    private void Shade(float strength, Color colour)
    {
        // Set on the held effect is tried first; when it reports false, a new shade effect with no
        // duration or fade-out is pushed and kept.
        if (_shade.Set(strength, colour)) return;
        _shade = ScreenStack.Push(Id, ScreenChannel.Shade, new ScreenEffectSpec { Strength = strength, Colour = colour, Seconds = 0f, FadeOut = 0f });
    }

    private void Cracks(in VisorState state)
    {
        if (!_hasCracks) return;
        if (state.CrackCorner != _cornerShown)
        {
            _cornerShown = state.CrackCorner;
            bool right = state.CrackCorner is ScreenCorner.TopRight or ScreenCorner.BottomRight;
            bool top = state.CrackCorner is ScreenCorner.TopLeft or ScreenCorner.TopRight;
            // The crack picture spreads from its bottom-right corner (ScreenPatterns.CrackLayer), so
            // left corners mirror it across and top corners mirror it upside down.
            float sx = right ? 1f : -1f, sy = top ? -1f : 1f;
            // Offsets from the screen corner inward by half of CrackSide so the piece sits inside
            // the corner; At counts up from the bottom.
            Vector3 center = ScreenLayer.At(right ? 1f : 0f, top ? 1f : 0f) + new Vector3(-sx * CrackSide / 2f, sy * CrackSide / 2f, 0f);
            foreach (GameObject piece in _crackPieces)
                if (piece != null)
                {
                    piece.transform.localPosition = new Vector3(center.x, center.y, 1f);
                    piece.transform.localScale = new Vector3(sx * CrackSide, sy * CrackSide, 1f);
                }
        }
        for (int layer = 0; layer < 3; layer++)
        {
            // Each layer's opacity comes from CrackLayer for the damage value, scaled by
            // Plugin.CrackMax; layers at or below 0.003 are switched off.
            float opacity = VisorMath.CrackLayer(state.Cracks, layer) * Plugin.CrackMax;
            ScreenOverlays.SetColour(_crackMaterials[layer]!, new Color(.85f, .90f, .92f, opacity), ref _crackShown[layer]);
            ScreenOverlays.Active(_crackPieces[layer], opacity > .003f);
        }
    }

    private void Effects(float now, Color heat)
    {
        // Ages run from 0 to 1 over each pass: interference started at 10 s for 0.25 s has age 0.4
        // at 10.1 s, giving alpha strength × 0.3 × 0.6.
        float interferenceAge = (now - _interferenceAt) / _interferenceSeconds;
        Color interference = default;
        float interferenceOffset = 0f;
        if (interferenceAge is >= 0f and < 1f && _interferenceStrength > 0f)
        {
            interference = new Color(.8f, .94f, 1f, _interferenceStrength * .3f * (1f - interferenceAge));
            // A random shift of up to ±6 divided by the screen height; at 1080 that is at most
            // about 0.0056.
            interferenceOffset = (UnityEngine.Random.value - .5f) * 12f / ScreenLayer.Height;
        }
        float sweepAge = (now - _sweepAt) / _sweepSeconds;
        Color sweep = default;
        // The sweep travels from 0.5 down to -0.8 over its life, and its alpha of 0.45 × (1 −
        // age²) is 0.3375 halfway through.
        float sweepTravel = .5f - sweepAge * 1.3f;
        if (sweepAge is >= 0f and < 1f)
        {
            sweep = new Color(.8f, .94f, 1f, .45f * (1f - sweepAge * sweepAge));
        }
        ScreenStack.Visor(heat, interference, interferenceOffset, sweep, sweepTravel);
    }

    /// <summary>Releases this output's visor participation and screen presence.</summary>
    public void Hide()
    {
        // Only the group of the current build is touched; before any build, or after a generation
        // change, it may be missing or stale.
        if (_generation == ScreenLayer.Generation) ScreenOverlays.Active(_group!, false);
        _shade.Withdraw(); ScreenStack.HideVisor(); _user.Use(false);
    }

    private bool Build()
    {
        if (_failed || !ScreenLayer.Ensure()) return false;
        if (_generation == ScreenLayer.Generation) return true;
        try
        {
            // Objects from the previous generation are destroyed before new ones are made;
            // _textures holds the crack masks and the kept fill texture.
            foreach (Texture2D texture in _textures) ScreenOverlays.Destroy(texture);
            _textures.Clear();
            foreach (Material? material in _lineMaterials) ScreenOverlays.Destroy(material);
            foreach (Material? material in _crackMaterials) ScreenOverlays.Destroy(material);
            _user.Reset();
            float aspect = ScreenLayer.Aspect;
            _group = ScreenLayer.Group(Id);
            var cracks = CracksPicture is null
                ? null
                : ScreenOverlays.LoadPicture(CracksPicture);
            _hasCracks = cracks is not null;
            for (int layer = 0; layer < 3 && cracks is not null; layer++)
            {
                // Copies the loop index so the lambda keeps this layer's value, whatever happens
                // to the loop variable later.
                int captured = layer;
                Texture2D texture = ScreenOverlays.MaskedPicture($"{Id}.Cracks{layer}", cracks,
                    (u, v) => ScreenPatterns.CrackLayer(u, v, captured));
                _textures.Add(texture);
                _crackMaterials[layer] = ScreenOverlays.Material(texture, CrackQueue);
                _crackShown[layer] = new Color(1f, 1f, 1f, 0f);
                _crackPieces[layer] = ScreenLayer.Piece("Cracks" + layer, ScreenLayer.Quad,
                    _crackMaterials[layer]!, _group!);
                _crackPieces[layer].SetActive(false);
            }
            _cornerShown = (ScreenCorner)255;
            var fill = Keep(NativeUi.Build(Id + ".White", 4, 4, 4f, (_, _) => 1f).texture);
            _frame = new GameObject(Id + ".Frame") { layer = _group!.layer };
            _frame.transform.SetParent(_group.transform, false);
            // Core line thickness is 1.4 per 1080 rows, rounded, and at least 1: 1080 rows give 1
            // and 2160 rows give 3.
            float core = System.Math.Max(1f, System.MathF.Round(1.4f * ScreenLayer.Height / 1080f));
            // Fringe offset as a fraction of width, max(1, height / 1080) / width, so 2560 × 1440
            // gives 1.333 / 2560 ≈ 0.00052.
            float fringe = System.Math.Max(1f, ScreenLayer.Height / 1080f) / System.Math.Max(1, ScreenLayer.Width);
            int piece = 0;
            var geometry = new[] { VisorMath.Struts(aspect), VisorMath.Brackets(aspect) };
            for (int set = 0; set < 2; set++)
            {
                for (int pass = 0; pass < 3; pass++) _lineMaterials[set, pass] = ScreenOverlays.Material(fill, LineQueue);
                var root = new GameObject($"{Id}.{(set == 0 ? "Struts" : "Brackets")}") { layer = _group!.layer };
                _lineSets[set] = root;
                root.transform.SetParent(_frame.transform, false);
                foreach (float[] strip in geometry[set])
                {
                    // Each strip becomes three quads: the core, a copy shifted left by fringe for
                    // pass 1, and a copy shifted right for pass 2.
                    ScreenOverlays.Strip(ScreenLayer.Piece("Line" + piece, ScreenLayer.Quad, _lineMaterials[set, 0]!, root).transform, strip[0], strip[1], strip[2], strip[3], core);
                    ScreenOverlays.Strip(ScreenLayer.Piece($"Line{piece}R", ScreenLayer.Quad, _lineMaterials[set, 1]!, root).transform, strip[0] - fringe, strip[1], strip[2] - fringe, strip[3], core);
                    ScreenOverlays.Strip(ScreenLayer.Piece($"Line{piece}C", ScreenLayer.Quad, _lineMaterials[set, 2]!, root).transform, strip[0] + fringe, strip[1], strip[2] + fringe, strip[3], core);
                    piece++;
                }
                for (int pass = 0; pass < 3; pass++) _lineShown[set, pass] = new Color(0f, 0f, 0f, -1f);
            }
            _dropShown = -1f;
            // The generation is recorded last, so a build that throws partway never counts as
            // current.
            _group.SetActive(false); _generation = ScreenLayer.Generation;
        }
        catch (System.Exception error)
        {
            // Logs the error with the visor id and leaves this visor off for the rest of its life.
            _failed = true; Plugin.Error("ui-screen-layer-could-not-be-built", "Screen layer '" + Id + "' could not be built and is off: " + error);
            return false;
        }
        return true;
    }

    private Texture2D Keep(Texture2D texture)
    {
        // Textures whose names start with ForgeUI.Icon. are not added to _textures, so rebuilds
        // never destroy them.
        if (!texture.name.StartsWith("ForgeUI.Icon.", System.StringComparison.Ordinal)) _textures.Add(texture);
        return texture;
    }
}
