using BepInEx.Configuration;
using ForgeUI;
using TMPro;
using UnityEngine;
using Xunit;

namespace ForgeUI.Tests;

// The HUD host's jobs: what a mod adds through UIKit.Mod(id).Add… is built under the game's weapon
// list in a level, placed by the layout, drawn each frame, and read here off the stand-in's objects.
public class HudTests
{
    // The texts an element shows now (its active labels), each once.
    private static string[] Texts(HudElement element) => element.Root == null ? [] :
        element.Root.GetComponentsInChildren<TextMeshPro>(false).Select(t => t.text).Where(t => t.Length > 0).Distinct().ToArray();

    /// <summary>
    /// Only enabled renderers that show this very sprite count, so the length tells how many copies
    /// of one layer are drawn; the silhouette test expects one, then two while a hit flashes.
    /// </summary>
    private static SpriteRenderer[] Pieces(HudElement element, Sprite sprite) =>
        element.Root!.GetComponentsInChildren<SpriteRenderer>(false).Where(s => s.enabled && s.sprite == sprite).ToArray();

    /// <summary>
    /// A null Root counts as hidden, and activeInHierarchy also reports hidden when a parent above
    /// the root is switched off.
    /// </summary>
    private static bool Shown(HudElement element) => element.Root != null && element.Root.gameObject.activeInHierarchy;

    private static Sprite Picture(string name)
    {
        // Each call makes a distinct texture and sprite, and Pieces compares sprites by reference,
        // so two pictures never match each other even at the same size.
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
        return Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 1f);
    }

    // A level and the test's own mod; whatever the mod added is removed at the end, passed or not.
    private sealed class Level : IDisposable
    {
        internal readonly UIKitMod Mod;
        /// <summary>
        /// Host.Level ends any running level and goes into a new one from the lobby, so each test
        /// starts from an empty HUD placement.
        /// </summary>
        internal Level(string mod) { Host.Level(); Mod = UIKit.Mod(mod); }
        public void Dispose()
        {
            // Only elements whose Mod equals this test's id are removed. The loop walks a copy of
            // Hud.Elements, so Remove can change the live list without breaking the loop.
            foreach (var element in Hud.Elements.ToArray()) if (element.Mod == Mod.Id) element.Remove();
        }
    }

    [Fact]
    public void OwnBuilderDrawsATableAKeyGuideAndASequence()
    {
        using var level = new Level("Test.Hud.Own");
        HudCanvas? canvas = null;
        TextMeshPro? title = null;
        // The builder runs when the host builds the element, so canvas and title stay null until
        // frames have run. The '!' follows from Add returning null for a refused name.
        var element = level.Mod.AddHud("Panel", new HudSlot(HudRegion.TopLeft, 0, 400f, 260f), hud =>
        {
            canvas = new HudCanvas(hud);
            title = hud.AddText();
            title.SetText("TITLE", true);
        })!;
        // Twenty frames give the host time to build and place the element before the assertions
        // read it.
        Host.Frames(20);
        Assert.True(Shown(element));
        Assert.Equal(LayoutState.Placed, element.State);
        // The root stands at the slot's flow corner: TopLeft flows right and down from its top left.
        Assert.Equal(new Vector3(element.Box.Left, element.Box.Top, 0f), element.Root!.localPosition);
        Assert.Same(Hud.List.transform, element.Root.parent);
        // Its own text copies the game's weapon-list text: face, layer.
        Assert.Same(Hud.GameFace, title!.font);
        Assert.Equal(Hud.List.gameObject.layer, title.gameObject.layer);

        var table = new HudTable();
        table.SetColumns(["NAME", "KILLS"], Color.white);
        table.AddRow(new TableCell("Bishop", Color.white), new TableCell("12", Color.white));
        var guide = new HudKeyGuide();
        guide.Set([new KeyGuideGroup("MOVE", [new KeyGuideRow(["W"], "forward")])]);
        float shown = 0f;
        var finished = false;
        // The step runs from 0 to 0.5 s. At the default 1/60 s per frame, 40 frames make about
        // 0.667 s, which passes the end, so Finished fires and the last value given is 1.
        var sequence = new HudSequence().Add(0f, 0.5f, t => shown = t);
        sequence.Finished += () => finished = true;
        sequence.Play(Time.time);
        // Table, guide and bar are drawn again between Begin and End on every frame, after the
        // host's frame and the sequence's tick.
        for (var frame = 0; frame < 40; frame++)
        {
            Host.Frames();
            sequence.Tick(Time.time);
            Assert.True(canvas!.Begin());
            table.Layout(canvas, 380f, 200f);
            table.Draw(canvas, 0f, 0f);
            guide.Layout(canvas, 380f, 100f);
            // The root is the panel's top left and y grows upward, so the guide goes 10 units
            // below the table's height.
            guide.Draw(canvas, 0f, -table.Height - 10f, Color.white, Color.white, Color.white, Color.black, Color.white);
            // The bar's width follows the sequence: 400 × shown, which is 400 once it has
            // finished.
            canvas.Rect(200f, -250f, 400f * shown, 4f, Color.white);
            canvas.End();
        }
        Assert.Equal(1, table.Shown);
        Assert.True(finished);
        Assert.Equal(1f, shown);
        Assert.Equal(LayoutState.Placed, element.State);
        // The first set is the superset, so all eight strings must be among the shown texts, and
        // other texts may also appear.
        Assert.Subset(Texts(element).ToHashSet(), new HashSet<string> { "TITLE", "NAME", "KILLS", "Bishop", "12", "MOVE", "W", "forward" });
        element.Remove();
        Assert.Null(element.Root);
    }

    [Fact]
    public void LabelReadsItsLinesInTheKitFontWithASoftGlow()
    {
        using var level = new Level("Test.Hud.Label");
        // Binding a key that is already bound gives back the entry the plug-in made, so the 1f
        // default here changes nothing; the old value is kept for the finally block.
        ConfigEntry<float> glow = ForgeCore.Settings.Bind(Plugin.Id, "Screen", "Glow", 1f, "");
        var before = glow.Value;
        glow.Value = 1f;
        try
        {
            var count = 0;
            // The second line's reader always throws, to test how a failing reader is handled.
            var label = level.Mod.AddLabel("Ammo", () => "AMMO " + count, () => throw new InvalidOperationException("no reading"))!;
            Host.Frames(20);
            // The text reader is called again after build, so a change made after 20 frames shows
            // within two more.
            count = 7;
            Host.Frames(2);
            var element = label.HudElement;
            // Texts drops duplicates, so the glow copy showing the same words still leaves one
            // entry, and the failing line adds nothing.
            Assert.Equal(["AMMO 7"], Texts(element));
            // The reader throws on each of the 22 frames, yet only one log line names the element,
            // so a repeated failure is logged once.
            Assert.Single(Host.Log, line => line.Contains("ui-label-line-failed") && line.Contains("Test.Hud.Label/Ammo"));
            // The kit's own face, with symbols, Chinese and at last the game's face behind it.
            var labels = element.Root!.GetComponentsInChildren<TextMeshPro>(false);
            var face = labels[0].font;
            Assert.Equal("ForgeUI.Latin", face.name);
            var chain = new List<string>();
            // Follows the first fallback of each face until a face has none, collecting names
            // along the way.
            for (var asset = face; asset != null; asset = asset.fallbackFontAssetTable is { Count: > 0 } next ? next[0] : null) chain.Add(asset.name);
            Assert.Equal(["ForgeUI.Latin", "ForgeUI.Symbols", "ForgeUI.Chinese", Hud.GameFace.name], chain);
            // The glow copy draws the same face through a softened copy of its material.
            Assert.Contains(labels, t => t.fontSharedMaterial != face.material && t.fontSharedMaterial.GetFloat("_OutlineSoftness") > 0f);
        }
        finally { glow.Value = before; }
    }

    [Fact]
    public void PlacedReadoutFillsItsTextWhereItsPlacementSays()
    {
        using var level = new Level("Test.Hud.Placed");
        // The placement is anchored top right, 20 in from each edge, 200 wide and 40 high.
        var placed = level.Mod.AddPlaced("Count", new HudPlacement(HudAnchor.TopRight, -20f, 20f, 200f, 40f))!;
        // The template's placeholders take the numbers given to Set, so Set(3, 10) reads "3/10".
        placed.Text = "{value}/{max}";
        placed.Set(3, 10);
        Host.Frames(20);
        var text = placed.HudElement.Root!.GetComponentsInChildren<TextMeshPro>(false).First(t => t.text == "3/10");
        // In the top right corner of the screen (the root is its middle), 20 display units in from the edges.
        float right = placed.HudElement.HalfWidth, top = placed.HudElement.HalfHeight;
        // The root is the screen's middle, so the right edge is at HalfWidth and the box spans
        // right-220 to right-20. The range accepts the text's origin anywhere from the box's left
        // to 20 short of its right; y is checked the same way from the top.
        Assert.InRange(text.transform.localPosition.x, right - 220f, right - 40f);
        Assert.InRange(text.transform.localPosition.y, top - 60f, top - 20f);
        placed.Set(4, 10);
        Host.Frames();
        Assert.Contains("4/10", Texts(placed.HudElement));
    }

    [Fact]
    public void HintLineShowsKeysAndWords()
    {
        using var level = new Level("Test.Hud.Hints");
        var line = level.Mod.AddHintLine("Line")!;
        line.Set(HintPart.Key("F"), HintPart.Word("open"), HintPart.Key("ESC"), HintPart.Word("close"));
        Host.Frames(20);
        // Texts come in hierarchy order, so they are sorted first. Ordinal order puts capitals
        // before lower case: ESC, F, close, open.
        Assert.Equal(["ESC", "F", "close", "open"], Texts(line.HudElement).Order(StringComparer.Ordinal));
        // Set replaces the whole line, so the four earlier parts are gone.
        line.Set(HintPart.Word("done"));
        Host.Frames();
        Assert.Equal(["done"], Texts(line.HudElement));
    }

    [Fact]
    public void KeyHintsNameTheirKeyInEachForm()
    {
        using var level = new Level("Test.Hud.Keys");
        var mod = level.Mod;
        var byCode = mod.AddKeyHint("Code", KeyCode.G, "grab")!;
        var byGame = mod.AddKeyHint("Game", InputAction.ReloadWeapon, "reload")!;
        // H is the key the action is given here, and the hint below shows it.
        var action = mod.AddKeyAction("Grab", "grab", "keys", "H")!;
        var byAction = mod.AddKeyHint("Action", action, "act")!;
        Host.Frames(20);
        Assert.Equal(["G", "grab"], Texts(byCode.HudElement));
        Assert.Equal(["R", "reload"], Texts(byGame.HudElement));
        Assert.Equal(["H", "act"], Texts(byAction.HudElement));
    }

    [Fact]
    public void SkillSlotCountsDownThenShowsReady()
    {
        using var level = new Level("Test.Hud.Skill");
        // The reader lambda reads 'left' on each frame, so changing the variable drives the
        // countdown.
        var left = 3.2f;
        var skill = level.Mod.AddSkillSlot("Dash", () => left, 10f, "Q")!;
        skill.Label = "DASH";
        skill.Text = "GO";
        Host.Frames(20);
        // While time remains, the slot shows the seconds left, 3.2, beside its label and key.
        Assert.Equal(["3.2", "DASH", "Q"], Texts(skill.HudElement));
        left = 0f;
        Host.Frames(2);
        // At zero the countdown gives way to the Text set above, "GO".
        Assert.Equal(["GO", "DASH", "Q"], Texts(skill.HudElement));
    }

    [Fact]
    public void SegmentBarReadsItsValueAndTurnsCritical()
    {
        using var level = new Level("Test.Hud.Bar");
        var value = 0.7f;
        // The readout is value × ReadoutMax: 0.7 × 100 shows "70", and 0.1 later shows "10".
        var bar = level.Mod.AddSegmentBar("Heat", () => value, 10)!;
        bar.ReadoutMax = 100f;
        Host.Frames(40);
        var readout = bar.HudElement.Root!.GetComponentsInChildren<TextMeshPro>(false)[0];
        Assert.Equal("70", readout.text);
        var normal = readout.color;
        value = 0.1f;
        Host.Frames(40);
        Assert.Equal("10", readout.text);
        // The critical tone keeps red and drops green by more than 0.3, as a check against the
        // colour taken at 0.7.
        Assert.True(readout.color.r > normal.r - 0.01f && readout.color.g < normal.g - 0.3f, $"critical tone, was {readout.color}");
    }

    [Fact]
    public void ArcGaugeShowsItsCautionWordWhenCritical()
    {
        using var level = new Level("Test.Hud.Arc");
        var value = 0.8f;
        var gauge = level.Mod.AddArcGauge("Ammo", () => value, ArcSide.Left)!;
        gauge.CriticalLabel = "LOW";
        gauge.EndReadout = () => "12";
        Host.Frames(20);
        Assert.Contains(Texts(gauge.HudElement), t => t.Contains("12"));
        // At 0.8 the gauge is not critical, so the caution word is absent; at 0.1 it appears.
        Assert.DoesNotContain("LOW", Texts(gauge.HudElement));
        value = 0.1f;
        Host.Frames(20);
        Assert.Contains("LOW", Texts(gauge.HudElement));
    }

    [Fact]
    public void BannerOfLowerPriorityWaitsForTheHigherOne()
    {
        using var level = new Level("Test.Hud.Banner");
        var mod = level.Mod;
        var low = mod.AddBanner("Low", 1)!;
        var high = mod.AddBanner("High", 5)!;
        // The higher banner is shown first, but the lower one's Show comes after it and still must
        // wait.
        high.Show("BREACH", NoticeTone.Alert, 5f);
        low.Show("SAVED", NoticeTone.Good, 5f);
        Host.Frames(20);
        // Both banners draw into one view owned by the plug-in, not by the test's mod, so Dispose
        // leaves it. The test removes its banners itself and then checks that the view hides.
        var view = Hud.Elements.Single(e => e.Id == "EvtaNix.ForgeUI/Banner");
        Assert.True(high.IsShowing);
        Assert.False(low.IsShowing);
        Assert.Equal(["BREACH"], Texts(view));
        Assert.Equal(HudRegion.CenterBanner, view.Region);
        // Hiding the higher banner lets the waiting lower one take the view within two frames.
        high.Hide();
        Host.Frames(2);
        Assert.True(low.IsShowing);
        Assert.Equal(["SAVED"], Texts(view));
        low.Remove();
        high.Remove();
        Host.Frames(2);
        Assert.False(Shown(view));
    }

    [Fact]
    public void NoticesStackPushedLinesAndClear()
    {
        using var level = new Level("Test.Hud.Notices");
        var notices = level.Mod.AddNotices("Tape")!;
        notices.Push("DOOR OPEN");
        notices.Push("SCAN DONE", NoticeTone.Good);
        Host.Frames(30);
        // The notices view is the plug-in's own element, found by its id. Clear empties it, and an
        // empty view hides.
        var view = Hud.Elements.Single(e => e.Id == "EvtaNix.ForgeUI/Notices");
        Assert.True(Shown(view));
        Assert.Subset(Texts(view).ToHashSet(), new HashSet<string> { "DOOR OPEN", "SCAN DONE" });
        notices.Clear();
        Host.Frames(3);
        Assert.False(Shown(view));
    }

    [Fact]
    public void CommandListShowsItsRowsAndHides()
    {
        using var level = new Level("Test.Hud.Commands");
        var list = level.Mod.AddCommandList("Calls", "CALLS", "HOLDING", "hold", 4, 4)!;
        var items = new List<CommandItem>
        {
            new("SUPPLY", [ArrowDirection.Up, ArrowDirection.Down], Color.white),
            new("STRIKE", [ArrowDirection.Left, ArrowDirection.Right], Color.white) { Uses = 2 },
        };
        Host.Frames(20);
        // The list stays hidden until Show is called, even though it has been built.
        Assert.False(Shown(list.HudElement));
        list.Show(CommandListMode.Entering, items, [ArrowDirection.Up], null);
        Host.Frames(30);
        Assert.True(Shown(list.HudElement));
        Assert.Contains("SUPPLY", Texts(list.HudElement));
        Assert.Contains("STRIKE", Texts(list.HudElement));
        list.Hide();
        Host.Frames(2);
        Assert.False(Shown(list.HudElement));
    }

    /// <summary>
    /// Layer indices follow the sprite array: 0 is the body, 1 is the legs.
    /// </summary>
    [Fact]
    public void SilhouetteColoursDamagedLayersAndFlashesHits()
    {
        using var level = new Level("Test.Hud.Figure");
        Sprite body = Picture("Body"), legs = Picture("Legs");
        var figure = level.Mod.AddSilhouette("Me", [body, legs])!;
        figure.Caption = "ARMOUR";
        Host.Frames(20);
        var calm = Pieces(figure.HudElement, legs).Single().color;
        // Setting layer 1 to 0.9 tints the legs red and leaves the body's single piece as it was.
        figure.Set(1, 0.9f);
        Host.Frames();
        var hurt = Pieces(figure.HudElement, legs).Single().color;
        Assert.True(hurt.r > 0.9f && hurt.g < calm.g - 0.3f, $"red, was {hurt}");
        Assert.Single(Pieces(figure.HudElement, body));
        // A hit on layer 0 adds a second body piece for a frame. After 40 more frames (about 0.67
        // s) only the original remains.
        figure.Hit(0, 10f, 0f);
        Host.Frames();
        // The hit layer gets a red copy over it for a moment.
        Assert.Equal(2, Pieces(figure.HudElement, body).Length);
        Host.Frames(40);
        Assert.Single(Pieces(figure.HudElement, body));
        Assert.Contains("ARMOUR", Texts(figure.HudElement));
    }

    [Fact]
    public void BootMessagePlaysItsWordsAndStops()
    {
        using var level = new Level("Test.Hud.Boot");
        var beats = new BootMessageBeats();
        var boot = level.Mod.AddBootMessage("Start", beats, new BootMessageLook())!;
        boot.Prepare(new BootMessageWords { Header = "SUIT ONLINE", Checks = ["OPTICS"], Ok = "OK", Message = "READY" });
        Host.Frames(20);
        Assert.False(Shown(boot.HudElement));
        // After Prepare the message stays hidden until Play. The value 0.6 shows the header, and a
        // value 0.2 short of beats.Duration shows the final message.
        boot.Play(0.6f);
        Host.Frames(2);
        Assert.True(Shown(boot.HudElement));
        Assert.Contains("SUIT ONLINE", Texts(boot.HudElement));
        boot.Play(beats.Duration - 0.2f);
        Host.Frames(2);
        Assert.Contains(Texts(boot.HudElement), t => t.Contains("READY"));
        boot.Stop();
        Host.Frames(2);
        Assert.False(Shown(boot.HudElement));
    }

    [Fact]
    public void TimelineShowsItsClockAtTheBottom()
    {
        using var level = new Level("Test.Hud.Timeline");
        var timeline = level.Mod.AddTimeline("Replay")!;
        timeline.DurationMs = 60_000;
        // 15 000 of 60 000 ms reads "0:15 / 1:00" on the clock, but only once Visible is set.
        timeline.PositionMs = 15_000;
        Host.Frames(20);
        Assert.False(Shown(timeline.HudElement));
        timeline.Visible = true;
        Host.Frames(2);
        var clock = timeline.HudElement.Root!.GetComponentsInChildren<TextMeshPro>(false).Single(t => t.text == "0:15 / 1:00");
        // With the root at the screen's middle, -HalfHeight is the bottom edge, so the clock sits
        // within the safe margin plus 136 units of it.
        Assert.True(clock.transform.localPosition.y < -timeline.HudElement.HalfHeight + Plugin.HudSafeMargin + 136f);
    }

    [Fact]
    public void WheelOpensOnItsKeyAndReportsTheChoice()
    {
        using var level = new Level("Test.Hud.Wheel");
        var mod = level.Mod;
        // KeyMode.Hold means the wheel opens while T is held, not on a tap.
        var key = mod.AddKeyAction("Open", "open", "keys", "T", KeyMode.Hold)!;
        var wheel = mod.AddWheel("Calls", key)!;
        wheel.SetPages(new WheelPage("CALLS", new WheelItem("up", "UP"), new WheelItem("right", "RIGHT"), new WheelItem("down", "DOWN"), new WheelItem("left", "LEFT")));
        WheelItem? chosen = null;
        wheel.Chosen += item => chosen = item;
        Host.Frames(20);
        Assert.False(Shown(wheel.HudElement));
        // A hold key opens it once held past the long press.
        EngineHost.SetKey(KeyCode.T, true);
        // Thirty frames is half a second of holding, which must reach past the long press.
        Host.Frames(30);
        Assert.True(wheel.IsOpen);
        Assert.True(wheel.HoldsInput);
        Assert.True(Shown(wheel.HudElement));
        Assert.Subset(Texts(wheel.HudElement).ToHashSet(), new HashSet<string> { "UP", "RIGHT", "DOWN", "LEFT" });
        // Moving the mouse right points at the right-hand slot; letting the key go picks it.
        EngineHost.SetAxis("Mouse X", 200f);
        Host.Frames();
        EngineHost.SetAxis("Mouse X", 0f);
        EngineHost.SetKey(KeyCode.T, false);
        Host.Frames(2);
        Assert.False(wheel.IsOpen);
        Assert.Equal("right", chosen?.Id);
        // Twenty more frames let the wheel finish closing; after that it neither shows nor holds
        // input.
        Host.Frames(20);
        Assert.False(Shown(wheel.HudElement));
        Assert.False(wheel.HoldsInput);
    }

    [Fact]
    public void PointerHoldFreesTheCursorAndClicksACanvasButton()
    {
        using var level = new Level("Test.Hud.Pointer");
        HudCanvas? canvas = null;
        var panel = level.Mod.AddHud("Panel", new HudSlot(HudRegion.TopRight, 0, 300f, 60f), hud => canvas = new HudCanvas(hud))!;
        Host.Frames(20);
        var clicks = 0;
        // The button reads the pointer on the frame it is drawn, so Draw is called after each
        // stepped frame.
        void Draw()
        {
            Assert.True(canvas!.Begin());
            var right = 0f;
            if (canvas.Button(ref right, -30f, "ACCEPT", false, Color.white)) clicks++;
            canvas.End();
        }
        // The hold frees the cursor to the window and takes the game's mouse lock off until it is
        // disposed.
        var hold = HudPointer.Hold("Test.Hud.Pointer");
        Host.Frames(2);
        Assert.True(HudPointer.Shown);
        Assert.Equal(CursorLockMode.Confined, Cursor.lockState);
        Assert.False(InputMapper.Current!.m_mouseLocked);
        var arrow = Hud.Elements.Single(e => e.Id == "EvtaNix.ForgeUI/Pointer");
        Assert.True(Shown(arrow));
        // The mouse over the button (the panel's top right corner, in screen pixels), pressed and let go.
        EngineHost.MousePosition = new Vector3(Screen.width - Plugin.HudSafeMargin - 40f, Screen.height - Plugin.HudSafeMargin - 30f, 0f);
        Host.Frames();
        Draw();
        Assert.True(HudPointer.Over(panel, -40f, -30f, 20f, 20f));
        // A press on one frame and a release on the next count as one click.
        EngineHost.SetMouseButton(0, true);
        Host.Frames();
        Draw();
        EngineHost.SetMouseButton(0, false);
        Host.Frames();
        Draw();
        Assert.Equal(1, clicks);
        // Two boxes under the pointer, as a button inside its panel, sound once each.
        var sounds = 0;
        HudPointer.ButtonSound = kind => sounds++;
        Host.Frames();
        // Both boxes are hovered on each of two frames, and sounds end at 2, not 4: each box
        // sounds once while the pointer stays over it.
        for (var frame = 0; frame < 2; frame++)
        {
            Host.Frames();
            Assert.True(HudPointer.Hover(panel, -40f, -30f, 20f, 20f) && HudPointer.Hover(panel, -40f, -30f, 60f, 40f));
        }
        HudPointer.ButtonSound = null;
        Assert.Equal(2, sounds);
        // Disposing the last hold locks the cursor again and hides the arrow.
        hold.Dispose();
        Host.Frames(2);
        Assert.False(HudPointer.Shown);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Shown(arrow));

        // A toggle holds it only once the Control key has been tapped.
        var toggle = HudPointer.Toggle("Test.Hud.Pointer");
        toggle.Enabled = true;
        Host.Frames(2);
        Assert.False(HudPointer.Shown);
        EngineHost.SetKey(KeyCode.LeftControl, true);
        Host.Frames();
        EngineHost.SetKey(KeyCode.LeftControl, false);
        Host.Frames(2);
        Assert.True(toggle.Using);
        Assert.True(HudPointer.Shown);
        toggle.Dispose();
        Host.Frames(2);
        Assert.False(HudPointer.Shown);
    }

    [Fact]
    public void HigherPriorityIsPlacedFirstAndWhatDoesNotFitCollapses()
    {
        using var level = new Level("Test.Hud.Order");
        var mod = level.Mod;
        static void Nothing(HudElement _) { }
        // Priorities 1 and 9 in one region, each 100 high; the one with priority 9 goes on top.
        var low = mod.AddHud("A", new HudSlot(HudRegion.TopLeft, 1, 200f, 100f), Nothing)!;
        var high = mod.AddHud("B", new HudSlot(HudRegion.TopLeft, 9, 200f, 100f), Nothing)!;
        // TopLeft runs down to 220 units above the middle: 300 high no longer fits below the two.
        var tall = mod.AddHud("C", new HudSlot(HudRegion.TopLeft, 0, 200f, 300f), Nothing)!;
        Host.Frames(20);
        Assert.Equal(LayoutState.Placed, high.State);
        Assert.Equal(LayoutState.Placed, low.State);
        Assert.True(high.Box.Top > low.Box.Top);
        // Worked: if B's top is T, its bottom is T-100, and A's top is T-100-Gap.
        Assert.Equal(high.Box.Bottom - HudRegions.Gap, low.Box.Top);
        Assert.Equal(LayoutState.Collapsed, tall.State);
        Assert.False(Shown(tall));
        // Raising the low one's priority puts it first.
        Hud.SetSlot(low, new HudSlot(HudRegion.TopLeft, 20, 200f, 100f));
        Host.Frames();
        Assert.True(low.Box.Top > high.Box.Top);
        // The region that holds a single thing: the later of two collapses.
        var first = mod.AddHud("D", new HudSlot(HudRegion.CenterBanner, 5, 100f, 20f), Nothing)!;
        var second = mod.AddHud("E", new HudSlot(HudRegion.CenterBanner, 1, 100f, 20f), Nothing)!;
        // Beside the game's vitals: centred on its health bar, just above the vitals.
        var vitals = mod.AddHud("F", new HudSlot(HudRegion.Vitals, 0, 100f, 20f), Nothing)!;
        Host.Frames(2);
        Assert.Equal(LayoutState.Placed, first.State);
        Assert.Equal(LayoutState.Collapsed, second.State);
        // The vitals element is centred on the health bar in x, and its box bottom sits VitalsGap
        // above the vitals' top.
        Assert.Equal(Hud.Scene.BarCentre, vitals.Root!.localPosition.x);
        Assert.Equal(Hud.Scene.Vitals!.Value.Top + HudRegions.VitalsGap, vitals.Box.Bottom);
    }

    [Fact]
    public void OffsetMovesEveryPlacedElementAndTheMarginKeepsEdgesInside()
    {
        using var level = new Level("Test.Hud.Offset");
        var mod = level.Mod;
        static void Nothing(HudElement _) { }
        HudElement[] elements =
        [
            mod.AddHud("Corner", new HudSlot(HudRegion.TopRight, 0, 100f, 40f), Nothing)!,
            mod.AddHud("Top", new HudSlot(HudRegion.TopCenter, 0, 100f, 40f), Nothing)!,
            mod.AddHud("Beside", new HudSlot(HudRegion.Vitals, 0, 100f, 20f), Nothing)!,
        ];
        // What stands in the world stays where its trackables are: at the screen's middle.
        var world = mod.AddHud("World", new HudSlot(HudRegion.World), Nothing)!;
        Host.Frames(20);
        var before = elements.Select(e => e.Root!.localPosition).ToArray();
        try
        {
            // An offset of (30, 10) moves each placed root by exactly that amount, while the world
            // element keeps the screen's centre.
            Plugin.HudOffsetXEntry.Value = 30f;
            Plugin.HudOffsetYEntry.Value = 10f;
            Host.Frames(2);
            for (var i = 0; i < elements.Length; i++)
                Assert.Equal(before[i] + new Vector3(30f, 10f, 0f), elements[i].Root!.localPosition);
            Assert.Equal(new Vector3(HudScreen.CentreX, HudScreen.CentreY, 0f), world.Root!.localPosition);
            Plugin.HudOffsetXEntry.Value = 0f;
            Plugin.HudOffsetYEntry.Value = 0f;
            // With a margin of 100 and no offset, the corner box's right and top edges, and the
            // top centre box's top edge, sit 100 inside the screen.
            Plugin.HudSafeMarginEntry.Value = 100f;
            Host.Frames(2);
            var screen = Hud.Scene.Screen;
            var corner = elements[0].Box;
            Assert.Equal(screen.Right - 100f, corner.Right);
            Assert.Equal(screen.Top - 100f, corner.Top);
            Assert.Equal(screen.Top - 100f, elements[1].Box.Top);
        }
        finally
        {
            Plugin.HudOffsetXEntry.Value = 0f;
            Plugin.HudOffsetYEntry.Value = 0f;
            // The margin goes back to 48, and the offsets to zero, so later tests see the same
            // layout.
            Plugin.HudSafeMarginEntry.Value = 48f;
        }
    }

    [Fact]
    public void RefusedNamesLogOnceAndAddNothing()
    {
        using var level = new Level("Test.Hud.Refused");
        var mod = level.Mod;
        var count = Hud.Elements.Count;
        // Each refused name is tried twice: six refused calls give three log lines, because each
        // name is logged once.
        for (var i = 0; i < 2; i++)
        {
            Assert.Null(mod.AddHud("", new HudSlot(HudRegion.TopLeft), _ => { }));
            Assert.Null(mod.AddLabel("two words", () => "x"));
            Assert.Null(mod.AddBanner("a b"));
        }
        Host.Frames(2);
        Assert.Equal(count, Hud.Elements.Count);
        Assert.Equal(3, Host.Log.Count(line => line.Contains("[ui-not-added] Test.Hud.Refused:")));
        Assert.Single(Host.Log, line => line.Contains("Test.Hud.Refused: HUD element not added: the HUD element name is empty"));
    }

    [Fact]
    public void GameScreenHidesTheHudAndABuildThatThrowsStaysOff()
    {
        using var level = new Level("Test.Hud.Host");
        var mod = level.Mod;
        var builds = 0;
        var good = mod.AddHud("Good", new HudSlot(HudRegion.TopLeft, 0, 100f, 40f), hud => hud.AddText().SetText("OK", true))!;
        // The builder throws, and 'builds' counts how often it is called.
        var bad = mod.AddHud("Bad", new HudSlot(HudRegion.TopLeft, 0, 100f, 40f), _ => { builds++; throw new InvalidOperationException("broken"); })!;
        Host.Frames(20);
        Assert.True(Shown(good));
        // A build that threw leaves no root, and the failure is logged with the mod's id and the
        // element name.
        Assert.Null(bad.Root);
        Assert.Equal(1, builds);
        Assert.Contains(Host.Log, line => line.Contains("'Test.Hud.Host/Bad' failed to build"));
        // The inventory screen has the input: every element goes.
        FocusStateManager.ChangeState(eFocusState.Inventory);
        Host.Frames();
        Assert.False(Shown(good));
        FocusStateManager.ChangeState(eFocusState.FPS);
        Host.Frames(2);
        Assert.True(Shown(good));
        Assert.Equal(1, builds);
    }
}
