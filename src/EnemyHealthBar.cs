using System;
using System.Collections.Generic;
using System.Linq;
using Enemies;
using ForgeCore;
using UnityEngine;
using BepInEx.Configuration;

namespace ForgeUI;

/// <summary>A health bar over enemies, offered to any mod so an enemy bar is drawn once whatever is
/// installed.</summary>
public sealed class EnemyHealthBar
{
    internal EnemyHealthBar(string id, EnemyHealthBarStyle style)
    {
        Id = id;
        _style = style;
    }

    private EnemyHealthBarStyle _style;

    public string Id { get; }

    public bool Active
    {
        get => EnemyHealthBars.IsOn(this);
        set => EnemyHealthBars.SetActive(this, value);
    }

    /// <summary>The style the bars are drawn with. A style with a problem is refused and the old one
    /// kept.</summary>
    public EnemyHealthBarStyle Style
    {
        get => _style;
        set
        {
            if (value is null) throw new ArgumentNullException(nameof(value));
            var problem = value.Problem();
            if (problem != null)
            {
                Plugin.Error("ui-enemy-health-bar-style-refused",
                    $"{Id}: enemy health bar style refused: {problem}.");
                return;
            }
            _style = value;
        }
    }

    /// <summary>Takes the bar off every mod.</summary>
    public void Remove() => EnemyHealthBars.Remove(this);
}

internal static partial class EnemyHealthBars
{
    private static readonly Dictionary<string, EnemyHealthBar> Registered = new(StringComparer.Ordinal);
    private static readonly ScopeSwitches<EnemyHealthBar> Scopes = new();

    internal static bool Used { get; private set; }

    internal static EnemyHealthBar Add(EnemyHealthBar bars)
    {
        if (Registered.ContainsKey(bars.Id))
        {
            Plugin.Error("ui-enemy-health-bars-not-added-name",
                $"{bars.Id}: enemy health bars not added: the name is already taken.");
            return null;
        }
        // The death and despawn hooks are added once, whatever number of bars are registered.
        if (!_goneHooked)
        {
            _goneHooked = true;
            GameHooks.EnemyDead.Before(Gone);
            GameHooks.EnemyDespawned.Before(Gone);
            GameHooks.EnemyDestroyed.Before(Gone);
        }
        PatchGroups.Ensure(PatchGroup.LocalHits);
        _enabled ??= Settings.Bind("EvtaNix.ForgeUI", "EnemyHealthBars", "Enabled", true,
            "Draws the enemy health bars that mods such as Forge Frames switch on: only for enemies you hit and " +
            "can see. Turn off to hide them in every mod.", null);
        _view ??= Hud.Add(ModIds.Join("EvtaNix.ForgeUI", "EnemyHealthBars"), new EnemyBarsView(),
            new HudSlot(HudRegion.World, 0, 0f, 0f, 0, 0f));
        // If the view could not be added, the bar is not registered either, and null goes back.
        if (_view == null) return null;
        Registered.Add(bars.Id, bars);
        Used = true;
        return bars;
    }

    internal static bool IsOn(EnemyHealthBar bars) => Scopes.IsOn(bars);

    internal static void SetActive(EnemyHealthBar bars, bool on)
    {
        // Switching on needs a registered bar; switching off is always allowed.
        if (on && !Registered.ContainsKey(bars.Id)) return;
        if (!Scopes.Set(bars, on)) return;
        // When no bar stays switched on, every tracked bar is dropped.
        if (Scopes.Current == null) Clear();
    }

    internal static void Remove(EnemyHealthBar bars)
    {
        SetActive(bars, false);
        if (Registered.TryGetValue(bars.Id, out var held) && held == bars) Registered.Remove(bars.Id);
    }

    private static EnemyHealthBarStyle Live
    {
        get
        {
            var bars = Scopes.Current;
            // Nothing draws unless some bar is switched on and the player setting is on.
            return bars is { } shown && _enabled is { Value: true } ? shown.Style : null;
        }
    }

    internal static bool WantsLocalHits => Used && Live != null;

    internal static readonly EnemyBarBook Book = new();

    /// <summary>Drops every tracked bar: going to sleep, or switching every enemy bar off.</summary>
    internal static void Clear()
    {
        Book.Clear();
        Array.Clear(Damage);
        Array.Clear(Body);
        Array.Clear(Points);
        Array.Clear(Skins);
    }

    /// <summary>Reads the target of a hit the game applied: the damage base for its health, the enemy's body
    /// for its position and size, and its limbs or skinned renderers for the anchor over it.</summary>
    private static void Attach(int slot, Dam_EnemyDamageBase target)
    {
        Damage[slot] = target;
        Points[slot] = null;
        Skins[slot] = null;
        var enemy = target.Owner;
        var body = enemy == null ? null : enemy.transform;
        Body[slot] = body;
        // SizeMultiplier scales the whole body, head included, so the height above the head must too.
        Size[slot] = enemy == null ? 1f : Math.Max(0.5f, enemy.SizeMultiplier);
        if (body == null) return;

        // The damage limbs' transforms are the anchor's points.
        var limbs = target.DamageLimbs;
        if (limbs != null)
        {
            // Counted first so the array is sized to the live limbs exactly.
            var lived = 0;
            for (var index = 0; index < limbs.Length; index++)
                if (limbs[index] != null && limbs[index].transform != null) lived++;
            if (lived > 0)
            {
                var nodes = new Transform[lived];
                lived = 0;
                for (var index = 0; index < limbs.Length; index++)
                {
                    if (limbs[index] == null) continue;
                    var node = limbs[index].transform;
                    if (node != null) nodes[lived++] = node;
                }
                Points[slot] = nodes;
                return;
            }
        }
        // Without limbs the skinned renderers give the anchor.
        var skinned = enemy.GetComponentsInChildren<SkinnedMeshRenderer>();
        if (skinned != null && skinned.Length > 0)
        {
            var found = new Renderer[skinned.Length];
            for (var index = 0; index < found.Length; index++) found[index] = skinned[index];
            Skins[slot] = found;
        }
    }

    private static void Detach(int slot)
    {
        Damage[slot] = null;
        Body[slot] = null;
        Points[slot] = null;
        Skins[slot] = null;
    }

    /// <summary>Runs before a pass draws: reads the style and the view, drops the bars whose enemy is gone or
    /// dead, syncs the health and anchor of the rest and checks the line of sight of the bars that are
    /// due.</summary>
    internal static bool Prepare(float now, float dt, out EnemyHealthBarStyle style, out ClipTransform clip,
        out Vector3 eye)
    {
        clip = default;
        eye = default;
        style = Live;
        if (style == null) return false;
        if (!WorldView.Read(out clip, out eye)) return false;
        // A mask of 0 is replaced by the world mask; any non-zero mask set earlier is kept.
        _sightMask = _sightMask == 0 ? LayerManager.MASK_WORLD : _sightMask;

        for (var index = 0; index < EnemyBarBook.Capacity; index++)
        {
            ref var bar = ref Book.Bars[index];
            var damage = Damage[index];
            if (!bar.Used)
            {
                // A free slot that still holds a target has its references released.
                if (damage != null) Detach(index);
                continue;
            }
            if (NativeObjects.Gone(damage) || NativeObjects.Gone(Body[index]))
            {
                Book.Remove(bar.Key);
                Detach(index);
                continue;
            }
            var health = damage._Health_k__BackingField;
            if (health <= 0f)
            {
                Book.Remove(bar.Key);
                Detach(index);
                continue;
            }
            var max = damage._HealthMax_k__BackingField;
            // A max health of 0 or less reads as an empty bar, not a division by zero.
            Book.Sync(index, max > 0f ? health / max : 0f);
            Anchors[index] = ComputeAnchor(index);
        }

        Book.Tick(now, dt, style.Linger);

        // At most 3 sight checks per frame, one bar at most every 0.1 s, picked by a cursor so
        // every bar gets its turn.
        var taken = Book.DueSight(now, Due, SightPerFrame, ref _sightCursor, SightEvery);
        for (var index = 0; index < taken; index++)
        {
            var slot = Due[index];
            // A bar is in sight while nothing of the world blocks the line from the eye to its anchor.
            Book.Bars[slot].InSight = !EngineCalls.Blocked(eye, Anchor(slot), _sightMask);
        }
        return true;
    }

    internal static Vector3 Anchor(int slot) => Anchors[slot];

    /// <summary>Where a bar is drawn: over the highest limb point, else over the highest skinned renderer
    /// top, else at a set height above the enemy's own position; each height scaled by the enemy's
    /// size.</summary>
    private static Vector3 ComputeAnchor(int slot)
    {
        var position = EngineCalls.Position(Body[slot]);
        var size = Size[slot];
        var points = Points[slot];
        if (points != null)
        {
            // The highest limb point, so a downed body's anchor falls with it.
            var top = float.NegativeInfinity;
            for (var index = 0; index < points.Length; index++)
            {
                var point = points[index];
                if (NativeObjects.Gone(point)) continue;
                var location = EngineCalls.Position(point);
                if (location.y <= top) continue;
                top = location.y;
                position.x = location.x;
                position.z = location.z;
            }
            if (top > float.NegativeInfinity)
            {
                // With a head at y 1.6 and size 2, the bar sits at 1.6 + 0.3 × 2 = 2.2.
                position.y = top + HeadClearance * size;
                return position;
            }
        }
        // Else the top of the skinned renderers.
        var skins = Skins[slot];
        if (skins != null)
        {
            var top = float.NegativeInfinity;
            for (var index = 0; index < skins.Length; index++)
            {
                var skin = skins[index];
                if (NativeObjects.Gone(skin)) continue;
                if (EngineCalls.RendererTop(skin, out var local) && local > top) top = local;
            }
            if (top > float.NegativeInfinity)
            {
                position.y = top + 0.15f * size;
                return position;
            }
        }
        // With no limb or renderer top, the bar is 1.8 × size above the enemy's position.
        position.y += 1.8f * size;
        return position;
    }

    internal static bool Tracked(int slot) => Body[slot] != null;

    /// <summary>The damage behind each bar: its health field and max-health field.</summary>
    private static readonly Dam_EnemyDamageBase[] Damage = new Dam_EnemyDamageBase[EnemyBarBook.Capacity];

    /// <summary>The enemy's transform, for the fallback position.</summary>
    private static readonly Transform[] Body = new Transform[EnemyBarBook.Capacity];

    /// <summary>The limb transforms the anchor reads each drawn frame.</summary>
    private static readonly Transform[][] Points = new Transform[EnemyBarBook.Capacity][];

    /// <summary>The skinned renderers of the body, the fallback anchor's tops.</summary>
    private static readonly Renderer[][] Skins = new Renderer[EnemyBarBook.Capacity][];

    private static readonly float[] Size = new float[EnemyBarBook.Capacity];
    private static readonly Vector3[] Anchors = new Vector3[EnemyBarBook.Capacity];
    private static readonly int[] Due = new int[SightPerFrame];

    private static ConfigEntry<bool> _enabled;
    private static EnemyBarsView _view;
    private static int _sightCursor;
    private static int _sightMask;

    /// <summary>The height above the highest limb point, before scaling.</summary>
    private const float HeadClearance = 0.3f;
    private const int SightPerFrame = 3;
    private const float SightEvery = 0.1f;
    private static bool _goneHooked;
}
