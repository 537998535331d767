using System;
using System.Linq;
using ForgeCore;
using UnityEngine;
using EnemyAgent = Enemies.EnemyAgent;

namespace ForgeUI;

/// <summary>
/// A wedge of the compass shown as a readout rather than a plate: a dot for every enemy
/// contact in it, coloured by how alert it is, with tails on those awake or hunting.
/// </summary>
public sealed class HudBearingArc : HudWidget
{
    private readonly BearingContacts _contacts;

    private HudCanvas _canvas;

    // The rear warning's text, rebuilt only when the source text or the count changes.
    private string _rearSource;
    /// <summary>
    /// Starts at -1 so it cannot match the count of any warning that is shown, which needs at least
    /// one contact behind.
    /// </summary>
    private int _rearCount = -1;
    private string _rearShown = "";

    internal override UIKitFont DefaultFont => UIKitFont.Tech;

    /// <summary>Distance from centre.</summary>
    public float Radius { get; set; } = 300f;
    /// <summary>Width, degrees.</summary>
    public float Span { get; set; } = 360f;
    public int Ticks { get; set; } = 4;
    /// <summary>Trail length, in degrees. <c>0</c> for dots alone.</summary>
    public float Tail { get; set; } = 12f;

    public Color HuntingColour { get; set; } = UIKitColors.Faded(UIKitColors.Red, 0.95f);
    public Color AwakeColour { get; set; } = UIKitColors.Faded(UIKitColors.Amber, 0.8f);
    public Color SleepColour { get; set; } = UIKitColors.Faded(UIKitColors.Teal, 0.45f);
    public Color TickColour { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.16f);

    /// <summary>
    /// The warning shown when enough hunting contacts are behind you; <c>{0}</c> is
    /// replaced by how many.
    /// </summary>
    public UIText RearText { get; set; } = UIText.Empty;
    public int RearMin { get; set; } = 2;
    /// <summary>The rear wedge, degrees.</summary>
    public float RearArc { get; set; } = 40f;
    /// <summary>Where the rear warning sits, measured from the centre.</summary>
    public float RearOffset { get; set; } = 332f;

    /// <summary>Whether teammates are among the compass points drawn.</summary>
    public bool CompassTeammates { get; set; } = true;
    public float CompassOffset { get; set; } = 30f;
    public Color BeaconColour { get; set; } = UIKitColors.Faded(UIKitColors.Orange, 0.95f);

    /// <param name="capacity">The most contacts shown at once.</param>
    internal HudBearingArc(int capacity) => _contacts = new BearingContacts(capacity);

    /// <summary>A ring at the full radius, in a fainter <see cref="TickColour"/>.</summary>
    public bool Ring { get; set; }

    /// <summary>
    /// Skips contacts that are already inside the camera's field of view.
    /// </summary>
    public bool HideInView { get; set; }

    /// <summary>The icon drawn with the rear warning.</summary>
    public Sprite RearIcon { get; set; }

    /// <summary>Draws the game's compass points just beyond the arc.</summary>
    public bool Compass { get; set; }

    public void Begin() => _contacts.Begin();

    /// <summary>
    /// Looks for alerted enemies within <paramref name="radius"/> every
    /// <paramref name="interval"/> seconds and shows them as contacts.
    /// </summary>
    public void AutoEnemies(float radius, float interval = 0.25f)
    {
        // A radius of at least 1 keeps the strength division in ScanEnemies off zero. The interval
        // is floored at 0.05s.
        _autoRadius = Math.Max(1f, radius);
        _autoEvery = Math.Max(0.05f, interval);
        // Zero makes the next Tick scan at once.
        _autoAt = 0f;
    }

    /// <summary>
    /// Tick scans only while the radius is above zero. The contacts from the last scan stay until
    /// Begin is called.
    /// </summary>
    public void StopAuto() => _autoRadius = 0f;

    private float _autoRadius;
    private float _autoEvery, _autoAt;

    private void ScanEnemies(float now)
    {
        Camera cam = HudScreen.WorldCamera();
        if (cam == null) return;
        // The next scan is scheduled only once a camera is found, so without one every Tick tries
        // again and the old contacts stay.
        _autoAt = now + _autoEvery;
        // Each scan replaces all contacts, including any added through Add since the last one.
        _contacts.Begin();

        Vector3 at = cam.transform.position;
        // Squared distances let out-of-range enemies be skipped without a square root.
        float r2 = _autoRadius * _autoRadius;
        foreach (EnemyAgent e in ForgeCore.Enemies.Live)
        {
            if (e == null) continue;
            EnemyAlert a = ForgeCore.Enemies.Alert(e);
            if (a == EnemyAlert.Idle) continue;                    // says nothing, so shows nothing

            Vector3 p = e.Position;
            float d2 = (p - at).sqrMagnitude;
            if (d2 > r2) continue;                                 // out of range

            float bearing = UIKit.Bearing(p);
            if (float.IsNaN(bearing)) continue;

            // Strength falls linearly with distance: radius 50 at 10 away gives 0.8. A false
            // return means the list is full, so later enemies are dropped.
            if (!_contacts.Add(bearing, 1f - MathF.Sqrt(d2) / _autoRadius, a)) break;
        }
    }

    /// <param name="strength">0 (far away) to 1.</param>
    public bool Add(float azimuth, float strength, EnemyAlert state) => _contacts.Add(azimuth, strength, state);

    internal override void Build(HudElement hud) => _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas == null || !_canvas.Begin()) return;

        if (_autoRadius > 0f && now >= _autoAt) ScanEnemies(now);

        float u = _canvas.Unit;
        float radius = Radius * u;
        float span = Math.Clamp(Span, 10f, 360f);

        for (int i = 0; i < Math.Max(0, Ticks); i++)
        {
            // A full circle spreads ticks without repeating 0 at 360: 4 ticks give 0, 90, 180,
            // 270. A partial arc includes both ends: span 120 with 4 ticks gives -60, -20, 20, 60.
            // Max(1, ...) keeps a single tick from dividing by zero.
            float off = span >= 360f ? i * 360f / Math.Max(1, Ticks)
                       : -span / 2 + i * span / Math.Max(1, Ticks - 1);
            (float ix, float iy, _) = Bearing.ArcPoint(off, radius - 5 * u, span);
            (float ox, float oy, _) = Bearing.ArcPoint(off, radius + 5 * u, span);
            _canvas.Line(ix, iy, ox, oy, 1.4f * u, TickColour);
        }

        // 72 segments, 5 degrees each on a full ring.
        if (Ring)
            for (int i = 0; i < 72; i++)
            {
                (float ax, float ay, _) = Bearing.ArcPoint(-span / 2 + span * i / 72f, radius, span);
                (float bx, float by, _) = Bearing.ArcPoint(-span / 2 + span * (i + 1) / 72f, radius, span);
                _canvas.Line(ax, ay, bx, by, u, UIKitColors.Faded(TickColour, 0.6f));
            }

        // -1 turns the in-view test off. ViewHalfAngle gives 0 without a camera, which also fails
        // the test below.
        float half = HideInView ? ViewHalfAngle() : -1f;
        for (int i = 0; i < _contacts.Count; i++)
        {
            float az = _contacts.Azimuth(i);
            if (half > 0f && Bearing.InView(az, half)) continue;

            float s = _contacts.Strength(i);
            EnemyAlert st = _contacts.State(i);
            Color c = st == EnemyAlert.Hunting ? HuntingColour
                    : st == EnemyAlert.Awake ? AwakeColour
                    : SleepColour;
            (float x, float y, bool on) = Bearing.ArcPoint(az, radius, span);
            // The third value is false when the bearing lies outside the span, so such contacts
            // are drawn faded.
            if (!on) c = UIKitColors.Faded(c, 0.6f);

            // Strength 0 to 1 gives a dot 4 to 8 units wide.
            float size = (4f + 4 * s) * u;
            // A square pixel turned 45 degrees, plus the bearing, so it sits as a diamond along
            // the arc.
            _canvas.Sprite(UIKitSprites.Pixel, x, y, size, size, c, 45f + az);

            // Relies on Awake ordering below Hunting in EnemyAlert. With Tail 12 each side runs
            // 2.5-8.5 degrees, then a fainter 8.5-14.5.
            if (Tail > 0f && st >= EnemyAlert.Awake)
            {
                Color tailColour = UIKitColors.Faded(c, 0.5f);
                for (int side = -1; side <= 1; side += 2)
                {
                    (float x0, float y0, _) = Bearing.ArcPoint(az + side * 2.5f, radius, span);
                    (float x1, float y1, _) = Bearing.ArcPoint(az + side * (2.5f + Tail / 2), radius, span);
                    (float x2, float y2, _) = Bearing.ArcPoint(az + side * (2.5f + Tail), radius, span);
                    _canvas.Line(x0, y0, x1, y1, 1.4f * u, tailColour);
                    _canvas.Line(x1, y1, x2, y2, 1.4f * u, UIKitColors.Faded(tailColour, 0.4f));
                }
            }
        }

        if (Compass) DrawCompass(radius + CompassOffset * u, span, u);

        string warn = Show(RearText);
        // The behind count is taken only when there is an icon or text to show.
        if (RearIcon != null || warn.Length > 0)
        {
            int behind = _contacts.Behind(EnemyAlert.Hunting, RearArc);
            // A RearMin below 1 is treated as 1, so the warning never shows with nobody behind.
            if (behind >= Math.Max(1, RearMin))
            {
                float yAt = -RearOffset * u;
                Color warnColour = UIKitColors.Faded(UIKitColors.Red, 0.95f);
                if (RearIcon != null) _canvas.Icon(RearIcon, 0, yAt, 40 * u, 40 * u, warnColour);

                if (warn.Length > 0)
                {
                    // A reference check is cheap. An equal string in a new instance only costs one
                    // extra rebuild.
                    if (!ReferenceEquals(warn, _rearSource) || behind != _rearCount)
                    {
                        _rearSource = warn;
                        _rearCount = behind;
                        _rearShown = warn.Replace("{0}", NumberText.Count(behind));
                    }

                    // Beside the icon when there is one, centred otherwise.
                    if (RearIcon != null) _canvas.Text(_rearShown, 28 * u, yAt, 14, warnColour, HudAlign.Left, true);
                    else _canvas.Text(_rearShown, 0, yAt, 14, warnColour, HudAlign.Centre, true);
                }
            }
        }

        _canvas.End();
    }

    /// <summary>
    /// The game's compass points beyond the arc: a plate and a glyph for each, with its
    /// distance unless it is a teammate.
    /// </summary>
    private void DrawCompass(float radius, float span, float u)
    {
        GameCompass list = UIKit.Compass;
        Color mount = UIKitColors.Faded(UIKitColors.Plate, 0.55f);
        Color ink = UIKitColors.Faded(UIKitColors.Cockpit, 0.9f);

        for (int i = 0; i < list.Count; i++)
        {
            CompassPoint p = list.Get(i);
            // Points with a non-finite bearing have no place on the arc.
            if (!float.IsFinite(p.Azimuth)) continue;
            if (!CompassPoints.Shown(p.Kind, CompassTeammates)) continue;

            (float x, float y, bool on) = Bearing.ArcPoint(p.Azimuth, radius, span);

            // Player-coloured and mod points keep their own colour. Otherwise waypoints and
            // objectives take the beacon colour and the rest take ink.
            Color c = p.PlayerColour || p.Mod ? new Color(p.R, p.G, p.B, 0.95f)
                : p.Kind == CompassPointKind.Waypoint || p.Kind == CompassPointKind.Objective ? BeaconColour
                : ink;
            if (!on) c = UIKitColors.Faded(c, 0.6f);

            bool teammate = p.Kind == CompassPointKind.Teammate;
            float r = (teammate ? 5.5f : 7f) * u;
            // The plate spans the glyph's diameter plus 7 units.
            _canvas.Plate(x, y, 2 * r + 7 * u, 2 * r + 7 * u, 3f * u, mount);

            ReadOnlySpan<float> marks = CompassPoints.Glyph(p.Kind);
            // A glyph is line segments of four values, x1 y1 x2 y2, scaled by r. Trailing values
            // short of four are ignored.
            for (int j = 0; j + 3 < marks.Length; j += 4)
                _canvas.Line(x + marks[j] * r, y + marks[j + 1] * r,
                             x + marks[j + 2] * r, y + marks[j + 3] * r, 1.6f * u, c);

            float label = y - r - 5 * u;
            // Teammates get no distance. Others show whole metres.
            if (!teammate) _canvas.Text(NumberText.Meters((int)MathF.Round(p.Distance)),
                x, label - 7 * u, 11, UIKitColors.Faded(c, 0.85f), HudAlign.Centre, false);
        }
    }

    /// <summary>
    /// Half the horizontal field of view of the world camera, for <see cref="HideInView"/>.
    /// 0 when there is no camera, so the widget then draws in full.
    /// </summary>
    private static float ViewHalfAngle()
    {
        Camera cam = HudScreen.WorldCamera();
        return cam == null ? 0f : Bearing.HalfHorizontalFov(cam.fieldOfView, cam.aspect);
    }
}
