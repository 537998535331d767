// The world jobs: enemy health bars, hit feedback, crosshair attachments, waypoints and the bearing
// arc, driven as a mod and the game drive them (the local player's hits through the game's damage
// methods) and read off the stand-in's objects; and the engine calls they project and look through.
using BepInEx.Configuration;
using Enemies;
using ForgeUI;
using Player;
using TMPro;
using UnityEngine;
using Xunit;

namespace ForgeUI.Tests;

public class WorldTests
{
    // The kit's own element (the bars' and the feedback's views), by name.
    private static HudElement Own(string name) => Hud.Elements.Single(e => e.Id == ModIds.Join(Plugin.Id, name));

    private static SpriteRenderer[] Pieces(HudElement element, Sprite sprite) => element.Root == null ? [] :
        element.Root.GetComponentsInChildren<SpriteRenderer>(false).Where(s => s.enabled && s.sprite == sprite).ToArray();

    private static TextMeshPro[] Labels(HudElement element) => element.Root == null ? [] :
        element.Root.GetComponentsInChildren<TextMeshPro>(false).Where(t => t.text.Length > 0).ToArray();

    private static bool Same(Color a, Color b) =>
        MathF.Abs(a.r - b.r) < 1e-3f && MathF.Abs(a.g - b.g) < 1e-3f && MathF.Abs(a.b - b.b) < 1e-3f && MathF.Abs(a.a - b.a) < 1e-3f;

    private static bool SameHue(Color a, Color b) => Same(new Color(a.r, a.g, a.b, 1f), new Color(b.r, b.g, b.b, 1f));

    // The enemy bars' fills: skewed pieces in the fill colour at full strength, as their widths.
    private static float[] Fills(Color colour) => Pieces(Own("EnemyHealthBars"), UIKitSprites.Skew)
        .Where(s => Same(s.color, UIKitColors.Faded(colour, 0.78f)))
        .Select(s => MathF.Round(s.size.x * MathF.Abs(s.transform.localScale.x), 1)).ToArray();

    // A hit by a player on the enemy's limb (0 is the head, a weak spot), as the game makes it.
    private static void Shoot(EnemyAgent enemy, PlayerAgent shooter, float damage, int limb = 1) =>
        enemy.Damage.DamageLimbs[limb].BulletDamage(damage, shooter, enemy.transform.position + Vector3.up,
            Vector3.forward, -Vector3.forward);

    // A wall of the level's geometry (what blocks sight), centred at a point.
    private static GameObject Wall(Vector3 at, Vector3 size)
    {
        var wall = new GameObject("Wall") { layer = LayerManager.LAYER_DEFAULT };
        wall.transform.position = at;
        wall.AddComponent<BoxCollider>().size = size;
        return wall;
    }

    private static ConfigEntry<bool> Setting(string section) => ForgeCore.Settings.Bind(Plugin.Id, section, "Enabled", true, "");

    [Fact]
    public void EnemyHealthBarsShowHitEnemiesInRangeAndSightAndGoWithThem()
    {
        var player = Host.Level();
        var bars = UIKit.Mod("Test.World.Bars").AddEnemyHealthBars("Bars", new EnemyHealthBarStyle { Range = 20f })!;
        bars.Active = true;
        var near = GameWorld.AddEnemy(new Vector3(0f, 0f, 10f));
        var far = GameWorld.AddEnemy(new Vector3(3f, 0f, 30f));
        var walled = GameWorld.AddEnemy(new Vector3(-3f, 0f, 10f));
        var hidden = Wall(new Vector3(-1.5f, 1.8f, 5f), new Vector3(1f, 3f, 0.2f));
        Host.Frames(20);

        // Three hits to 70%: only the enemy in range and in sight shows its share; the one behind the
        // wall is dropped at its first sight check.
        foreach (var enemy in new[] { near, far, walled }) Shoot(enemy, player, 30f);
        Host.Frames(10);
        Assert.Equal([39.2f], Fills(UIKitColors.Cockpit));

        // Under a quarter left the fill turns amber.
        Shoot(near, player, 50f);
        Host.Frames(2);
        Assert.Equal([11.2f], Fills(UIKitColors.Amber));

        // The player setting off hides every bar, and a hit then books none.
        Setting("EnemyHealthBars").Value = false;
        var other = GameWorld.AddEnemy(new Vector3(2f, 0f, 8f));
        Shoot(other, player, 20f);
        Host.Frames(2);
        Assert.Empty(Pieces(Own("EnemyHealthBars"), UIKitSprites.Skew));
        Setting("EnemyHealthBars").Value = true;
        Host.Frames(2);
        Assert.Equal([11.2f], Fills(UIKitColors.Amber));

        // A despawned enemy's bar goes at once, though its health is left; a killed one's too.
        Shoot(other, player, 50f);
        Host.Frames(2);
        Assert.Equal([16.8f], Fills(UIKitColors.Cockpit));
        other.OnDespawn();
        Host.Frames(2);
        Assert.Empty(Fills(UIKitColors.Cockpit));
        Shoot(near, player, 50f);
        Assert.False(near.Alive);
        Host.Frames(2);
        Assert.Empty(Pieces(Own("EnemyHealthBars"), UIKitSprites.Skew));

        bars.Remove();
        UnityEngine.Object.Destroy(hidden);
    }

    [Fact]
    public void HitFeedbackShowsANumberPerHitMergesOnOneEnemyAndMarksKills()
    {
        var player = Host.Level();
        var feedback = UIKit.Mod("Test.World.Feedback").AddHitFeedback("Numbers")!;
        feedback.Active = true;
        var view = Own("HitFeedback");
        var first = GameWorld.AddEnemy(new Vector3(0f, 0f, 10f));
        var second = GameWorld.AddEnemy(new Vector3(3f, 0f, 10f));
        Host.Frames(20);
        string[] Texts() => Labels(view).Select(t => t.text).Distinct().ToArray();

        // Two hits on one enemy within the merge time read as one number, another enemy's as its own,
        // each over its enemy; a weak-spot hit reads critical.
        Shoot(first, player, 30f);
        Host.Frames(6);
        Shoot(first, player, 20f);
        Shoot(second, player, 10f, limb: 0);
        Host.Frames();
        Assert.Equal(["30", "50"], Texts().Order());
        var fifty = Labels(view).First(t => t.text == "50");
        var thirty = Labels(view).First(t => t.text == "30");
        Assert.True(thirty.transform.localPosition.x > fifty.transform.localPosition.x + 100f);
        Assert.True(SameHue(thirty.color, new HitFeedbackStyle().CriticalColour));
        Assert.True(SameHue(fifty.color, new HitFeedbackStyle().NumberColour));

        // Past the merge time a hit on the same enemy starts a new number.
        Host.Frames(30);
        Shoot(first, player, 5f);
        Host.Frames();
        Assert.Contains("5.0", Texts());
        Assert.Contains("50", Texts());

        // Another player's hit shows nothing.
        var mate = new GameObject("Mate").AddComponent<PlayerAgent>();
        mate.Owner = GameWorld.NewPlayer("Player 2", 1);
        Host.Frames(60);
        Shoot(second, mate, 7f);
        Host.Frames();
        Assert.Empty(Texts());

        // A kill leaves its diamond where the enemy fell, below the centre of the view.
        Shoot(first, player, 100f);
        Host.Frames();
        var mark = Pieces(view, UIKitSprites.Pixel).Single(s =>
            s.transform.localScale == new Vector3(3f, 3f, 1f) && Same(s.color, UIKitColors.Faded(UIKitColors.Bright, 0.9f)));
        Assert.InRange(mark.transform.localPosition.x, -1f, 1f);
        Assert.True(mark.transform.localPosition.y < 0f);
        Host.Frames(60);
        Assert.Empty(Pieces(view, UIKitSprites.Pixel));

        // The player setting off: a hit shows nothing, then or after.
        Setting("HitFeedback").Value = false;
        Shoot(second, player, 10f);
        Host.Frames();
        Assert.Empty(Texts());
        Setting("HitFeedback").Value = true;
        Host.Frames();
        Assert.Empty(Texts());

        feedback.Remove();
        UnityEngine.Object.Destroy(mate.gameObject);
    }

    [Fact]
    public void CrosshairAttachmentDrawsBesideTheGameCrosshairMarksAPointAndHidesWhileAiming()
    {
        var player = Host.Level();
        var layer = GuiManager.CrosshairLayer!;
        var circle = layer.m_circleCrosshair!;
        var attachment = UIKit.Mod("Test.World.Crosshair").AddCrosshairAttachment("Ring")!;
        attachment.Visible = true;
        attachment.Dot = true;
        Host.Frames(2);
        // The id holds a '/', so the root is looked up among the children rather than by path.
        Transform? Root(CircleCrosshair crosshair) => Enumerable.Range(0, crosshair.transform.parent.childCount)
            .Select(crosshair.transform.parent.GetChild).FirstOrDefault(child => child.name == "ForgeUI.Crosshair." + attachment.Id);
        RectTransform Piece(string name) => Root(layer.m_circleCrosshair!)!.Find(name)!.GetComponent<RectTransform>();
        bool On(string name) => Piece(name).gameObject.activeSelf;

        // A ring of twice the radius, a dot, and four ticks outside the ring, the first at the top.
        Assert.True(Root(circle)!.gameObject.activeSelf);
        Assert.Equal(circle.transform.localPosition, Root(circle)!.localPosition);
        Assert.Equal(new Vector2(68f, 68f), Piece("Ring").sizeDelta);
        Assert.Equal(new Vector2(4f, 4f), Piece("Dot").sizeDelta);
        Assert.True(On("Tick3") && !On("Tick4") && !On("Mark"));
        Assert.Equal(0f, Piece("Tick0").anchoredPosition.x, 1e-3f);
        Assert.Equal(40f, Piece("Tick0").anchoredPosition.y, 1e-3f);

        // Tightened, the ring eases to half its radius.
        attachment.Tighten = 1f;
        Host.Frames(120);
        Assert.Equal(34f, Piece("Ring").sizeDelta.x, 0.1f);

        // A mark sits where the world point falls on screen, in the accent colour when ok; none for a
        // point behind.
        var point = new Vector3(2f, 2.1f, 10f);
        attachment.Mark(point, true);
        Host.Frames();
        var viewport = player.FPSCamera.GetComponent<Camera>().WorldToViewportPoint(point);
        var expected = new Vector2((viewport.x - 0.5f) * Screen.width, (viewport.y - 0.5f) * Screen.height);
        Assert.True(On("Mark"));
        Assert.Equal(expected.x, Piece("Mark").anchoredPosition.x, 0.01f);
        Assert.Equal(expected.y, Piece("Mark").anchoredPosition.y, 0.01f);
        Assert.True(Same(Piece("Mark").GetComponent<UnityEngine.UI.Image>().color, UIKitColors.Accent));
        attachment.Mark(new Vector3(0f, 1.6f, -10f), true);
        Host.Frames();
        Assert.False(On("Mark"));

        // Hidden while aiming when asked: the pieces go, the root stays.
        attachment.HideWhileAiming = true;
        player.Inventory.WieldedItem ??= new GameObject("Rifle").AddComponent<ItemEquippable>();
        player.Inventory.WieldedItem.AimButtonHeld = true;
        _ = UIKit.Inventory.Aiming;
        Host.Frames(2);
        Assert.False(On("Ring") || On("Dot") || On("Tick0"));
        player.Inventory.WieldedItem.AimButtonHeld = false;
        Host.Frames(2);
        Assert.True(On("Ring") && On("Dot"));

        // Another crosshair: the attachment is built again beside it and the old pieces go.
        var old = Root(circle)!.gameObject;
        var other = UnityEngine.Object.Instantiate(circle.gameObject, circle.transform.parent, false).GetComponent<CircleCrosshair>();
        other.transform.localPosition = new Vector3(5f, 5f, 0f);
        layer.m_circleCrosshair = other;
        Host.Frames(2);
        Assert.True(old == null);
        Assert.Equal(other.transform.localPosition, Root(other)!.localPosition);
        Assert.True(On("Ring"));

        attachment.Remove();
        Host.Frames();
        Assert.Null(Root(other));
        layer.m_circleCrosshair = circle;
        UnityEngine.Object.Destroy(other.gameObject);
    }

    [Fact]
    public void WaypointsMarkAPointShowAnEdgeArrowOffScreenAndTheirBearingOnTheCompass()
    {
        Host.Level();
        var waypoints = UIKit.Mod("Test.World.Waypoints").AddWaypoints("Marks")!;
        waypoints.Bearing = true;
        var id = waypoints.Add(new Waypoint(new Vector3(0f, 1.6f, 10f), "DOOR", CompassPointKind.Waypoint));
        Host.Frames(20);
        var element = waypoints.HudElement;
        var arrow = UIKitSprites.ArrowGlyph(ArrowDirection.Up);

        // Straight ahead: a diamond at the centre, its name above and its distance below.
        var diamond = Pieces(element, UIKitSprites.Pixel).Single(s => s.transform.localScale == new Vector3(11f, 11f, 1f)
            && Same(s.color, waypoints.Colour));
        Assert.Equal(Vector3.zero, diamond.transform.localPosition);
        Assert.Subset(Labels(element).Select(t => t.text).ToHashSet(), new HashSet<string> { "DOOR", "10 m" });
        Assert.Empty(Pieces(element, arrow));
        var bearing = Enumerable.Range(0, UIKit.Compass.Count).Select(UIKit.Compass.Get).Single(p => p.Kind == CompassPointKind.Waypoint);
        Assert.Equal(0f, bearing.Azimuth, 0.01f);
        Assert.Equal(10f, bearing.Distance, 0.01f);

        // Off to the right, the point leaves the screen: an arrow on the right edge, and its bearing
        // turns with it.
        waypoints.Move(id, new Vector3(30f, 1.6f, 1f));
        Host.Frames(2);
        Assert.Empty(Pieces(element, UIKitSprites.Pixel).Where(s => s.transform.localScale == new Vector3(11f, 11f, 1f)));
        var edge = Pieces(element, arrow).Single(s => Same(s.color, waypoints.Colour));
        Assert.True(edge.transform.localPosition.x > element.HalfWidth - 200f);
        bearing = Enumerable.Range(0, UIKit.Compass.Count).Select(UIKit.Compass.Get).Single(p => p.Kind == CompassPointKind.Waypoint);
        Assert.InRange(MathF.Abs(bearing.Azimuth), 85f, 90f);

        // Without an edge arrow an off-screen waypoint shows nothing; removed, it leaves the compass.
        waypoints.EdgeArrow = false;
        Host.Frames();
        Assert.Empty(Pieces(element, arrow));
        Assert.True(waypoints.Remove(id));
        Host.Frames();
        Assert.DoesNotContain(Enumerable.Range(0, UIKit.Compass.Count).Select(UIKit.Compass.Get), p => p.Kind == CompassPointKind.Waypoint);
        waypoints.Remove();
    }

    [Fact]
    public void BearingArcColoursContactsByAlertAndWarnsOfHuntersBehind()
    {
        Host.Level();
        var arc = UIKit.Mod("Test.World.Arc").AddBearingArc("Arc")!;
        arc.RearText = "{0} BEHIND";
        arc.AutoEnemies(50f);
        var hunters = new[] { GameWorld.AddEnemy(new Vector3(0f, 0f, -10f), Agents.AgentMode.Agressive),
            GameWorld.AddEnemy(new Vector3(2f, 0f, -12f), Agents.AgentMode.Agressive) };
        GameWorld.AddEnemy(new Vector3(10f, 0f, 0f), Agents.AgentMode.Patrolling);
        GameWorld.AddEnemy(new Vector3(-10f, 0f, 0f), Agents.AgentMode.Hibernate);
        GameWorld.AddEnemy(new Vector3(0f, 0f, 80f), Agents.AgentMode.Agressive);
        Host.Frames(20);
        var element = arc.HudElement;
        SpriteRenderer[] Dots(Color colour) => Pieces(element, UIKitSprites.Pixel).Where(s => Same(s.color, colour)).ToArray();

        // Two hunters behind in red, the patrol to the right in amber; the sleeper and the hunter out
        // of range are not shown.
        Assert.Equal(2, Dots(arc.HuntingColour).Length);
        Assert.All(Dots(arc.HuntingColour), dot => Assert.True(dot.transform.localPosition.y < 0f));
        var awake = Assert.Single(Dots(arc.AwakeColour));
        Assert.True(awake.transform.localPosition.x > 0f);
        Assert.Empty(Dots(arc.SleepColour));
        Assert.Contains("2 BEHIND", Labels(element).Select(t => t.text));

        // One hunter settles: one behind is under the warning's minimum.
        hunters[0].AI.Mode = Agents.AgentMode.Hibernate;
        Host.Frames(20);
        Assert.Single(Dots(arc.HuntingColour));
        Assert.DoesNotContain(Labels(element), t => t.text.Contains("BEHIND"));
        arc.Remove();
    }

    [Fact]
    public void EngineCallsProjectReadPlacesAndLookThroughWalls()
    {
        var player = Host.Level();
        Assert.True(EngineCalls.Prepare(out var why), why);
        var eye = player.FPSCamera.transform;
        var camera = player.FPSCamera.GetComponent<Camera>();
        player.transform.rotation = Quaternion.Euler(0f, 30f, 0f);

        // Places, turns and the screen are read as the engine holds them.
        Assert.Equal(eye.position, EngineCalls.Position(eye));
        Assert.Equal(eye.rotation, EngineCalls.Rotation(eye));
        Assert.Equal(Screen.height, EngineCalls.ScreenHeight());

        // The clip transform projects as the camera does, and a point behind is refused.
        var clip = EngineCalls.WorldToClip(camera);
        var point = new Vector3(4f, 3f, 12f);
        var viewport = camera.WorldToViewportPoint(point);
        Assert.True(clip.ToViewport(point.x, point.y, point.z, out var x, out var y));
        Assert.Equal(viewport.x, x, 1e-4f);
        Assert.Equal(viewport.y, y, 1e-4f);
        var behind = eye.position - eye.forward * 5f;
        Assert.False(clip.ToViewport(behind.x, behind.y, behind.z, out _, out _));

        // The world view reads the same, once a frame: a camera moved within the frame is seen next frame.
        Host.Frames();
        Assert.True(WorldView.Read(out var view, out var from));
        Assert.Equal(eye.position, from);
        Assert.True(view.ToViewport(point.x, point.y, point.z, out var vx, out _));
        Assert.Equal(viewport.x, vx, 1e-4f);
        player.transform.position += Vector3.right;
        Assert.True(WorldView.Read(out _, out from));
        Assert.NotEqual(eye.position, from);
        Host.Frames();
        Assert.True(WorldView.Read(out _, out from));
        Assert.Equal(eye.position, from);

        // Sight: a wall on the mask blocks the line, one off the mask or beyond the end does not, and a
        // line under a centimetre is clear.
        var start = new Vector3(0f, 1f, 0f);
        var wall = Wall(new Vector3(0f, 1f, 5f), new Vector3(2f, 2f, 0.2f));
        Assert.True(EngineCalls.Blocked(start, new Vector3(0f, 1f, 10f), LayerManager.MASK_WORLD));
        Assert.False(EngineCalls.Blocked(start, new Vector3(0f, 1f, 4f), LayerManager.MASK_WORLD));
        Assert.False(EngineCalls.Blocked(start, new Vector3(0f, 1f, 10f), 1 << LayerManager.LAYER_ENEMY));
        Assert.False(EngineCalls.Blocked(new Vector3(0f, 1f, 4.995f), new Vector3(0f, 1f, 5.004f), LayerManager.MASK_WORLD));

        // A renderer's top is the top of its bounds.
        var enemy = GameWorld.AddEnemy(new Vector3(0f, 0f, 10f));
        var skin = enemy.GetComponentInChildren<SkinnedMeshRenderer>();
        Assert.True(EngineCalls.RendererTop(skin, out var top));
        Assert.Equal(skin.bounds.center.y + skin.bounds.extents.y, top, 1e-4f);
        UnityEngine.Object.Destroy(wall);
        player.transform.rotation = Quaternion.identity;
    }
}
