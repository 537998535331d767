using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using Object = UnityEngine.Object;


namespace ForgeUI;


/// <summary>
/// Everything drawn between the world and the player's eyes: pushed screen effects, hit
/// edge flashes and the visor's effects, all drawn by one overlay piece on one material.
/// The shader's LOD turns the grab on only when blur or chromatic aberration is asked
/// for, and the piece is off whenever there is nothing to show.
/// </summary>
internal static class ScreenStack
{
    /// <summary>Most hit edge flashes drawn at once.</summary>
    const int Bands = 6;
    /// <summary>
    /// Render queue given to the overlay material when it is built.
    /// </summary>
    const int Queue = 3902;

    /// <summary>Shader LOD with the grab, for blur and chromatic aberration.</summary>
    const int LodGrab = 200;

    /// <summary>Shader LOD without the grab.</summary>
    const int LodLayers = 100;

    const string BuiltIn = "ForgeUI.ScreenEffects";

    static readonly ScreenEffectBook Book = new();
    static readonly List<HitEdge> Edges = [];
    static readonly ScreenLayer.User User = new();

    static readonly float[] BandAlpha = new float[Bands];
    static readonly float[] BandAzimuth = new float[Bands];
    static readonly int[] BandIds = new int[Bands];
    static readonly Vector4[] Shown = new Vector4[16];
    static readonly int FlashId = Shader.PropertyToID("_Flash");
    static readonly int VignetteId = Shader.PropertyToID("_Vignette");
    static readonly int LowHealthId = Shader.PropertyToID("_LowHealth");
    static readonly int HeatId = Shader.PropertyToID("_Heat");
    static readonly int InterferenceId = Shader.PropertyToID("_Interference");
    static readonly int SweepId = Shader.PropertyToID("_Sweep");
    static readonly int LayoutId = Shader.PropertyToID("_Layout");
    static readonly int SweepAtId = Shader.PropertyToID("_SweepAt");
    static readonly int BandSizeId = Shader.PropertyToID("_BandSize");
    static readonly int BandTexId = Shader.PropertyToID("_BandTex");
    static readonly int InterferenceTexId = Shader.PropertyToID("_InterferenceTex");
    static readonly int ShadeId = Shader.PropertyToID("_Shade");

    static Shader _shader;
    static Material _material;
    static GameObject _piece;
    static Texture2D _bandTexture;
    static Texture2D _interferenceTexture;
    /// <summary>
    /// Minus one so that the first Build always runs, whatever generation the screen layer starts
    /// at.
    /// </summary>
    static int _generation = -1;
    static int _warmedGeneration = -1;
    static int _lod = -1;
    static int _bandDepth;
    static bool _failed;
    static bool _shaderTried;

    static bool _visorShown;
    static Color _heat;
    static Color _interference;
    static Color _sweep;
    static float _interferenceShift;
    static float _sweepAt;

    static readonly List<ScreenEffect> Owned = [];
    /// <summary>
    /// Starts at a value the layer generation is not expected to take, so the first AutoWarm in a
    /// lobby or level queues its work.
    /// </summary>
    static int _autoGeneration = int.MinValue;


    /// <summary>
    /// Band property names are looked up once, as _Band0 to _Band5.
    /// </summary>
    static ScreenStack()
    {
        for (int i = 0; i < Bands; i++)
            BandIds[i] = Shader.PropertyToID("_Band" + i.ToString());
    }


    internal static void AddEdge(HitEdge edge) => Edges.Add(edge);


    /// <summary>
    /// Checks and pushes a mod's screen effect. A refusal is logged with its reason and
    /// returns a token that is not active.
    /// </summary>
    internal static ScreenEffect Push(string mod, ScreenChannel channel, in ScreenEffectSpec spec)
    {
        Color colour = spec.Colour;
        string problem = ScreenEffectBook.Problem(channel, spec.Strength,
            colour.r, colour.g, colour.b, colour.a,
            spec.Seconds, spec.FadeIn, spec.FadeOut, spec.Rate);
        if (problem is not null)
        {
            Plugin.Error("ui-screen-effect-refused", $"{mod}: screen effect refused: {problem}.");
            // A default token: Generation is zero, so Active is false and Withdraw and Set do
            // nothing.
            return default;
        }

        int slot = Book.Push(channel, spec.Strength,
            colour.r, colour.g, colour.b, colour.a,
            spec.Seconds, spec.FadeIn, spec.FadeOut, spec.Priority, spec.Rate, Time.time);
        // A negative slot from the book is a refusal too, returned as an inactive token.
        if (slot < 0) return default;

        return new ScreenEffect(slot, Book.Generation(slot));
    }


    /// <summary>
    /// The same push, remembered so that it is dropped when the level ends. Effects no
    /// longer active are trimmed from the list first.
    /// </summary>
    internal static ScreenEffect PushOwned(string mod, ScreenChannel channel, in ScreenEffectSpec spec)
    {
        ScreenEffect effect = Push(mod, channel, spec);
        // Refused pushes are not remembered, so the list holds only tokens that were live when
        // added.
        if (!effect.Active) return effect;

        for (int i = Owned.Count - 1; i >= 0; i--)
            if (!Owned[i].Active) Owned.RemoveAt(i);
        Owned.Add(effect);
        return effect;
    }


    /// <summary>A level has ended: every remembered effect is dropped.</summary>
    internal static void LevelEnded()
    {
        for (int i = 0; i < Owned.Count; i++)
            Book.Drop(Owned[i].Slot, Owned[i].Generation - 1);
        Owned.Clear();
    }


    internal static bool Live(in ScreenEffect effect) =>
        Book.Live(effect.Slot, effect.Generation - 1);

    internal static void Withdraw(in ScreenEffect effect) =>
        Book.Withdraw(effect.Slot, effect.Generation - 1, Time.time);

    internal static bool Set(in ScreenEffect effect, float strength, Color colour) =>
        Book.Set(effect.Slot, effect.Generation - 1, strength, colour.r, colour.g, colour.b, colour.a);


    /// <summary>The visor's effects, set every frame.</summary>
    internal static void Visor(Color heat, Color interference, float shift, Color sweep, float sweepAt)
    {
        _visorShown = true;
        _heat = heat;
        _interference = interference;
        _interferenceShift = shift;
        _sweep = sweep;
        _sweepAt = sweepAt;
    }

    internal static void HideVisor() => _visorShown = false;


    /// <summary>One frame of every screen effect on the screen.</summary>
    internal static void Tick()
    {
        float now = Time.time;
        AutoWarm();
        bool any = Book.Evaluate(now);
        int bands = GatherBands(now);
        // Visor colours with alpha at or below 0.003 count as nothing to show.
        bool visor = _visorShown &&
            (_heat.a > 0.003f || _interference.a > 0.003f || _sweep.a > 0.003f);

        if (!any && bands == 0 && !visor)
        {
            Park();
            return;
        }
        // After a failed build the stack stays off for good, since _failed is never cleared.
        if (!Build()) return;

        float aspect = ScreenLayer.Aspect;
        // At least one, so Band never divides by zero.
        float height = Math.Max(1, ScreenLayer.Height);
        float blur = Book.Strength(ScreenChannel.Blur);
        float chromatic = Book.Strength(ScreenChannel.Chromatic);

        // The grab LOD is chosen only when blur or chromatic is at least 0.002, matching the
        // threshold Merged uses.
        UseLod(blur >= 0.002f || chromatic >= 0.002f ? LodGrab : LodLayers);
        Colour(0, FlashId, Merged(ScreenChannel.Flash, 1));
        Colour(1, VignetteId, Merged(ScreenChannel.Vignette, 1));
        Colour(2, LowHealthId, Merged(ScreenChannel.LowHealth,
            ScreenEffectBook.Pulse(Book.Rate(ScreenChannel.LowHealth), now)));
        Colour(3, HeatId, visor ? _heat : default);
        Colour(4, InterferenceId, visor ? _interference : default);
        Colour(5, SweepId, visor ? _sweep : default);
        // Blur and chromatic strengths become offsets scaled to a 1080 line screen: full blur is
        // 6/1080 and full chromatic 8/1080.
        Vector(6, LayoutId, new Vector4(aspect, blur * 6 / 1080f,
            chromatic * 8 / 1080f, visor ? _interferenceShift : 0f));
        Vector(7, SweepAtId, new Vector4(_sweepAt, 0, 0, 0));

        for (int i = 0; i < Bands; i++)
        {
            int uniform = 8 + i;
            int id = BandIds[i];
            // Slots beyond this frame's bands are sent as zero so an old band's alpha does not
            // linger.
            Vector4 shown = i < bands ? Band(BandAzimuth[i], BandAlpha[i], aspect, height) : default;
            Vector(uniform, id, shown);
        }
        // The visor's tint shade is a pushed channel of its own, sent after the bands.
        Colour(8 + Bands, ShadeId, Merged(ScreenChannel.Shade, 1));

        ScreenOverlays.Active(_piece, true);
        User.Use(true);
    }


    /// <summary>One channel's merged outcome as a shader colour: alpha carries its strength.</summary>
    static Color Merged(ScreenChannel channel, float scale)
    {
        float strength = Book.Strength(channel);
        // Strengths under 0.002 send a fully clear colour, so the shader sees the channel as off.
        return strength < 0.002f ? default : new Color(
            Book.R(channel), Book.G(channel), Book.B(channel),
            Ease.Clamp01(Book.A(channel) * strength * scale));
    }


    /// <summary>
    /// Every live hit edge's present flashes, the strongest Bands of them.
    /// </summary>
    static int GatherBands(float now)
    {
        int shown = 0;
        float peak = Plugin.HitFlashPeak;
        for (int e = 0; e < Edges.Count; e++)
        {
            EdgeFlashes flashes = Edges[e].Flashes;
            for (int b = 0; b < Bands; b++)
            {
                // Each edge is read at up to Bands flash indices, scaled by the configured peak.
                float level = flashes.Level(b, now) * peak;
                if (level <= 0.003f) continue;
                // When the list is full, a flash no stronger than the weakest kept one is skipped.
                if (shown == Bands && level <= BandAlpha[shown - 1]) continue;

                // With the list full, the weakest entry is overwritten and the new flash sinks up
                // to its place.
                int slot = shown < Bands ? shown++ : shown - 1;
                // Insertion, keeping the strongest first.
                while (slot > 0 && BandAlpha[slot - 1] < level)
                {
                    BandAlpha[slot] = BandAlpha[slot - 1];
                    BandAzimuth[slot] = BandAzimuth[slot - 1];
                    slot--;
                }
                BandAlpha[slot] = level;
                BandAzimuth[slot] = flashes.Azimuth(b);
            }
        }
        return shown;
    }


    /// <summary>
    /// A band's place on the screen: its centre (xy), its rotation in radians (z) and its
    /// alpha (w).
    /// </summary>
    static Vector4 Band(float azimuth, float alpha, float aspect, float height)
    {
        (float ex, float ey, float rot) = Bearing.EdgePoint(azimuth, aspect);
        float angle = rot * Mathf.Deg2Rad;
        // The band is shifted by half its own depth along the edge point's angle.
        float depth = _bandDepth / height;
        Vector3 from = ScreenLayer.At(ex, ey);
        return new Vector4(
            from.x + Mathf.Cos(angle) * depth / 2,
            from.y + Mathf.Sin(angle) * depth / 2,
            (rot - 90f) * Mathf.Deg2Rad, alpha);
    }


    static void Colour(int index, int id, Color colour)
    {
        Vector4 to = new(colour.r, colour.g, colour.b, colour.a);
        // Shown caches what the material last received so unchanged values skip the native call.
        if (Same(Shown[index], to)) return;

        Shown[index] = to;
        _material.SetColor(id, colour);
    }

    static void Vector(int index, int id, Vector4 value)
    {
        if (Same(Shown[index], value)) return;

        Shown[index] = value;
        _material.SetVector(id, value);
    }

    static bool Same(Vector4 a, Vector4 b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;


    static void UseLod(int lod)
    {
        if (_lod == lod) return;

        _lod = lod;
        _shader.maximumLOD = lod;
    }


    /// <summary>Nothing to show this frame: off.</summary>
    static void Park()
    {
        // The piece is touched only when it belongs to the current layer generation; after a
        // rebuild of the layer it may be gone.
        if (_generation == ScreenLayer.Generation) ScreenOverlays.Active(_piece, false);
        User.Use(false);
    }


    /// <summary>
    /// Builds the stack and renders it once at each LOD, so the shader is ready before
    /// the first frame that shows it.
    /// </summary>
    internal static bool Warm()
    {
        if (!Build()) return false;
        // Warming runs once per layer generation.
        if (_warmedGeneration == ScreenLayer.Generation) return true;

        _warmedGeneration = ScreenLayer.Generation;
        // The piece is switched on for the two renders and put back as it was.
        bool active = _piece.activeSelf;
        _piece.SetActive(true);
        _shader.maximumLOD = LodGrab;
        ScreenLayer.RenderOnce();
        _shader.maximumLOD = LodLayers;
        ScreenLayer.RenderOnce();
        // The shader is left at the no-grab LOD, and the cache is set to match so UseLod does not
        // repeat it.
        _lod = LodLayers;
        _piece.SetActive(active);
        return true;
    }


    static void AutoWarm()
    {
        if (_failed) return;
        // Nothing is queued once this generation has already been warmed.
        if (_warmedGeneration == ScreenLayer.Generation && _warmedGeneration >= 0) return;
        if (_autoGeneration == ScreenLayer.Generation) return;

        switch (GameStateManager.CurrentStateName)
        {
            case eGameStateName.Lobby:
            case eGameStateName.InLevel:
            {
                // Marked before queuing so the same generation queues its work only once, even if
                // the work fails or runs late.
                _autoGeneration = ScreenLayer.Generation;
                ForgeCore.LandingWork.Add("EvtaNix.ForgeUI", "screen-effects-build", () => { if (!_failed) Build(); });
                ForgeCore.LandingWork.Add("EvtaNix.ForgeUI", "screen-effects-draw", () => { if (!_failed) Warm(); });
                break;
            }
        }
    }


    static bool Build()
    {
        if (_failed || !ScreenLayer.Ensure()) return false;
        if (_generation == ScreenLayer.Generation) return true;

        try
        {
            // The shader is loaded at most once; a missing shader fails every build that follows.
            if (!_shaderTried)
            {
                _shaderTried = true;
                _shader = UIKit.LoadShader(BuiltIn, ScreenEffectsShaderBytes.Read, ScreenEffectsShaderBytes.AssetName);
            }
            if (_shader == null) throw new InvalidOperationException("its shader is not loaded");

            // Old material and textures are released before new ones are made for the new layer
            // generation.
            ScreenOverlays.Destroy(_material);
            ScreenOverlays.Destroy(_bandTexture);
            ScreenOverlays.Destroy(_interferenceTexture);
            User.Reset();
            // At least two, since the interference texture divides by height minus one.
            int height = Math.Max(2, ScreenLayer.Height);
            int w = Math.Max(16, (int)(height * 0.45f));
            // The band texture is 45% of the screen height wide and 11% deep, at least 16 by 8; at
            // 1080 lines that is 486 by 118.
            int h = _bandDepth = Math.Max(8, (int)(height * 0.11f));
            _bandTexture = ScreenOverlays.Texture(BuiltIn + ".Band", w, h,
                (x, y) => ScreenPatterns.EdgeFlash(x, y, w, h));
            _interferenceTexture = ScreenOverlays.Texture(BuiltIn + ".Interference", 128, height,
                (x, y) => ScreenPatterns.Interference(x / 127f, (float)y / (height - 1), y));
            _bandTexture.wrapMode = TextureWrapMode.Clamp;
            _interferenceTexture.wrapMode = TextureWrapMode.Clamp;

            _material = ScreenLayer.Material(_shader, Color.white, Queue);
            _material.SetTexture(BandTexId, _bandTexture);
            _material.SetTexture(InterferenceTexId, _interferenceTexture);
            _material.SetVector(BandSizeId, new Vector4(
                (float)w / height, (float)h / height, 0, 0));
            for (int i = 0; i < Shown.Length; i++)
                Shown[i] = new Vector4(-1, -1, -1, -1);

            _piece = ScreenLayer.Piece(BuiltIn, ScreenLayer.Quad, _material, null);
            _piece.transform.localScale = new Vector3(ScreenLayer.Aspect, 1, 1);
            _piece.SetActive(false);
            // Cleared so the next UseLod sets maximumLOD on the shader.
            _lod = -1;
            _generation = ScreenLayer.Generation;
        }
        catch (Exception e)
        {
            _failed = true;
            Plugin.Error("ui-screen-effect-stack", "The screen effect stack could not be built and is off (hit edges, visor shade and glow, pushed screen effects): " + e);
            return false;
        }
        return true;
    }
}
