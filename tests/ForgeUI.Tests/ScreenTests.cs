using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ForgeUI.Tests;

// The full-screen layers a mod adds (UIKitMod.PushScreenEffect, AddVisor, AddHitEdge, AddPowerOn,
// WarmNextLayer), drawn on the plug-in's own stage ("ForgeUI.Screen") and read off its pieces and
// materials.
public class ScreenTests
{
    // ---- reading the stage ----

    private static Transform Stage() => EngineHost.RootObjects().Single(go => go.name == "ForgeUI.Screen").transform;

    private static Transform Child(Transform parent, string name)
    {
        for (int i = 0; i < parent.childCount; i++)
            if (parent.GetChild(i).name == name) return parent.GetChild(i);
        throw new InvalidOperationException(parent.name + " has no child " + name);
    }

    // The one piece the screen effect stack draws with.
    private static GameObject StackPiece() => Child(Stage(), "ForgeUI.ScreenEffects").gameObject;

    private static Material StackMaterial() => StackPiece().GetComponent<MeshRenderer>()!.sharedMaterial!;

    private static Color Uniform(string name) => StackMaterial().GetColor(name);

    private static Vector4 Band(int index) => StackMaterial().GetVector(Shader.PropertyToID("_Band" + index));

    private static Material MaterialOf(Transform piece) => piece.GetComponent<MeshRenderer>()!.sharedMaterial!;

    // A power-on panel, known by its mesh (every ScreenPanels names its pieces Panel0, Panel1...).
    private static GameObject Panel(ScreenPowerOn powerOn, int index) =>
        Enumerable.Range(0, Stage().childCount).Select(i => Stage().GetChild(i))
            .Single(t => t.GetComponent<MeshFilter>()?.sharedMesh?.name == powerOn.Id + ".Panel" + index).gameObject;

    private static ConfigEntry<T> Setting<T>(string key, T fallback) => ForgeCore.Settings.Bind(Plugin.Id, "Screen", key, fallback, "");

    // ---- PushScreenEffect ----

    [Fact]
    public void PushedEffectFadesByItsSpecWithdrawsWinsByPriorityAndEndsWithTheLevel()
    {
        Host.Level();
        UIKitMod mod = UIKit.Mod("Test.Screen.Push");

        // Held 0.5 s at 0.8, then faded out over 0.5 s.
        ScreenEffect flash = mod.PushScreenEffect(ScreenChannel.Flash,
            new ScreenEffectSpec { Strength = 0.8f, Colour = new Color(1, 0, 0, 1), Seconds = 0.5f, FadeOut = 0.5f });
        Host.Frames(1, 0.25f);
        Assert.True(StackPiece().activeSelf);
        Assert.True(Stage().gameObject.activeSelf);
        Assert.Equal("Hidden/ForgeUI/ScreenEffects", StackMaterial().shader.name);
        Assert.Equal(new Color(1, 0, 0, 0.8f), Uniform("_Flash"));
        Host.Frames(2, 0.25f);
        Assert.Equal(0.4f, Uniform("_Flash").a, 3);
        Host.Frames(1, 0.3f);
        Assert.False(flash.Active);
        Assert.False(StackPiece().activeSelf);

        // A held vignette shows until withdrawn; with no fade-out it is gone the next frame.
        ScreenEffect vignette = mod.PushScreenEffect(ScreenChannel.Vignette,
            new ScreenEffectSpec { Strength = 0.5f, Seconds = 0f, FadeOut = 0f });
        Host.Frames(30);
        Assert.Equal(0.5f, Uniform("_Vignette").a, 3);
        vignette.Withdraw();
        Host.Frames();
        Assert.False(vignette.Active);
        Assert.False(StackPiece().activeSelf);

        // Two on one channel: the stronger level shows, in the higher priority's colour.
        ScreenEffect low = mod.PushScreenEffect(ScreenChannel.Flash,
            new ScreenEffectSpec { Strength = 1f, Colour = new Color(0, 0, 1, 1), Seconds = 0f, Priority = 1 });
        ScreenEffect high = mod.PushScreenEffect(ScreenChannel.Flash,
            new ScreenEffectSpec { Strength = 0.5f, Colour = new Color(0, 1, 0, 1), Seconds = 0f, Priority = 5 });
        Host.Frames();
        Assert.Equal(new Color(0, 1, 0, 1), Uniform("_Flash"));

        // The level ends: every effect the mod pushed is dropped.
        GameWorld.EndLevel();
        Host.Frames();
        Assert.False(low.Active);
        Assert.False(high.Active);
        Assert.False(StackPiece().activeSelf);
    }

    [Fact]
    public void EffectSlotsComeBackAndBadSpecsAreRefused()
    {
        Host.Level();
        UIKitMod mod = UIKit.Mod("Test.Screen.Slots");

        // Far more short flashes than the book's 64 slots, one a frame: each is freed once faded,
        // so none is refused.
        for (int i = 0; i < 150; i++)
        {
            Assert.True(mod.PushScreenEffect(ScreenChannel.Flash, new ScreenEffectSpec { Seconds = 0.05f, FadeOut = 0.05f }).Active);
            Host.Frames();
        }

        // Blur asks for the grab pass (LOD 200) and sets the blur offset; without it the shader
        // drops back to LOD 100.
        ScreenEffect blur = mod.PushScreenEffect(ScreenChannel.Blur, new ScreenEffectSpec { Strength = 0.5f, Seconds = 0f, FadeOut = 0f });
        Host.Frames(10);
        Assert.Equal(200, StackMaterial().shader.maximumLOD);
        Assert.Equal(0.5f * 6 / 1080f, StackMaterial().GetVector(Shader.PropertyToID("_Layout")).y, 6);
        blur.Withdraw();
        ScreenEffect flash = mod.PushScreenEffect(ScreenChannel.Flash, new ScreenEffectSpec { Seconds = 0f });
        Host.Frames();
        Assert.Equal(100, StackMaterial().shader.maximumLOD);
        flash.Withdraw();

        // A refused push says why once and gives a token that does nothing.
        ScreenEffect refused = mod.PushScreenEffect(ScreenChannel.Flash, new ScreenEffectSpec { Strength = float.NaN });
        Assert.False(refused.Active);
        Assert.False(refused.Set(1f, Color.white));
        refused.Withdraw();
        Assert.False(mod.PushScreenEffect((ScreenChannel)9, new ScreenEffectSpec()).Active);
        Assert.Contains(Host.Log, line => line.Contains("Test.Screen.Slots: screen effect refused: strength must be 0 or more."));
        Host.Frames(30);
    }

    // ---- AddVisor ----

    [Fact]
    public void VisorShowsFrameCracksHeatAndSignalsAndFollowsItsSettings()
    {
        Host.Level();
        Visor visor = UIKit.Mod("Test.Screen.Visor").AddVisor("helmet")!;
        visor.CracksPicture = Host.Png(Host.Root, "cracks.png", 16);
        var state = new VisorState { Strength = 0.6f, Cracks = 1f, CrackCorner = ScreenCorner.TopRight, Heat = 1f };
        visor.Show(state);
        Host.Frames();

        Transform group = Child(Stage(), visor.Id);
        Assert.True(group.gameObject.activeSelf);
        Assert.True(Stage().gameObject.activeSelf);
        // The frame's struts and brackets at the VisorFrame strength (1 in the test config).
        Transform frame = Child(group, visor.Id + ".Frame");
        Transform struts = Child(frame, visor.Id + ".Struts");
        Assert.True(struts.gameObject.activeSelf);
        Assert.Equal(Plugin.VisorFrame, MaterialOf(struts.GetChild(0)).color.a, 3);
        // Full cracks: three layers at CracksMax, in the top right corner.
        for (int layer = 0; layer < 3; layer++)
        {
            Transform crack = Child(group, "Cracks" + layer);
            Assert.True(crack.gameObject.activeSelf);
            Assert.Equal(Plugin.CrackMax, MaterialOf(crack).color.a, 3);
            Assert.True(crack.localPosition.x > 0f && crack.localPosition.y > 0f);
            Assert.NotNull(MaterialOf(crack).mainTexture);
        }
        // The shade is the stack's shade channel; full heat reddens it and lights the heat glow.
        Color shade = Uniform("_Shade");
        Assert.Equal(0.6f, shade.a, 3);
        Assert.True(shade.r > 0.3f);
        Assert.Equal(new Color(1f, .36f, .14f, .5f), Uniform("_Heat"));

        // Interference and a sweep show for their seconds.
        visor.Interfere(1f, 0.5f);
        visor.Sweep(1f);
        visor.Show(state);
        Host.Frames();
        Assert.True(Uniform("_Interference").a > 0.2f);
        Assert.True(Uniform("_Sweep").a > 0.4f);
        Host.Frames(1, 1f);
        visor.Show(state);
        Host.Frames();
        Assert.Equal(0f, Uniform("_Interference").a);
        Assert.Equal(0f, Uniform("_Sweep").a);

        // The strengths follow their settings; the bottom left corner takes the cracks there.
        ConfigEntry<float> frameSetting = Setting("VisorFrame", 0.13f), cracksSetting = Setting("CracksMax", 0.3f);
        float frameWas = frameSetting.Value, cracksWas = cracksSetting.Value;
        frameSetting.Value = 0.5f;
        cracksSetting.Value = 0.2f;
        visor.Show(new VisorState { Strength = 0.6f, Cracks = 1f, CrackCorner = ScreenCorner.BottomLeft });
        Host.Frames();
        Assert.Equal(0.5f, MaterialOf(struts.GetChild(0)).color.a, 3);
        Assert.Equal(0.2f, MaterialOf(Child(group, "Cracks0")).color.a, 3);
        Assert.True(Child(group, "Cracks0").localPosition.x < 0f && Child(group, "Cracks0").localPosition.y < 0f);
        frameSetting.Value = frameWas;
        cracksSetting.Value = cracksWas;

        // The Screen/Visor setting off: the next Show hides it all, shade included.
        ConfigEntry<bool> enabled = Setting("Visor", true);
        enabled.Value = false;
        visor.Show(state);
        Host.Frames();
        Assert.False(group.gameObject.activeSelf);
        Assert.False(StackPiece().activeSelf);
        enabled.Value = true;
    }

    // ---- AddHitEdge ----

    [Fact]
    public void HitEdgeLightsTheSideOfTheHitDecaysAndMergesNearHits()
    {
        Host.Level();
        HitEdge edge = UIKit.Mod("Test.Screen.Hits").AddHitEdge("hits")!;

        // A full hit from the right lights one band on the right edge, up to HitFlashPeak.
        edge.Flash(90f, 1f);
        Host.Frames(1, 0.1f);
        Vector4 band = Band(0);
        Assert.True(band.x > 0.5f && Math.Abs(band.y) < 0.1f);
        Assert.InRange(band.w, 0.2f, Plugin.HitFlashPeak);
        Assert.Equal(0f, Band(1).w);
        // It has died away by HitFlashSeconds (a full hit lasts exactly that long).
        Host.Frames(1, Plugin.HitFlashSeconds - 0.15f);
        Assert.True(Band(0).w > 0f);
        Host.Frames(1, 0.1f);
        Assert.False(StackPiece().activeSelf);

        // Hits within 25 degrees share one band; one from the left takes a second.
        edge.Flash(90f, 1f);
        edge.Flash(110f, 1f);
        Host.Frames();
        Assert.Equal(0f, Band(1).w);
        edge.Flash(-90f, 1f);
        Host.Frames();
        Assert.True(Band(1).w > 0f);
        Assert.True(Band(0).x * Band(1).x < 0f);
        edge.Clear();
        Host.Frames();
        Assert.False(StackPiece().activeSelf);
    }

    // ---- AddPowerOn ----

    private static PowerOnSpec Deck(int priority) => new()
    {
        Panels = [[0f, 0f, 0.5f, 0f, 0.5f, 1f, 0f, 1f], [0.5f, 0f, 1f, 0f, 1f, 1f, 0.5f, 1f]],
        Seams = [[0.5f, 0f, 0.5f, 1f]],
        Timeline = new PowerOnTimeline([0, 1], new PowerOnRhythm { Starts = [0f, 0.2f] }),
        Priority = priority,
    };

    [Fact]
    public void PowerOnAssemblesPowerDownCollapsesAndAHigherClaimHoldsTheStage()
    {
        Host.Level();
        UIKitMod mod = UIKit.Mod("Test.Screen.Power");
        ScreenPowerOn deck = mod.AddPowerOn("deck", Deck(50))!;
        int state = Shader.PropertyToID("_State");

        // 0.1 s in: the left block is loading, the right one still black; the seam shows.
        Assert.False(deck.PowerOn(0.1f));
        GameObject left = Panel(deck, 0), right = Panel(deck, 1);
        Assert.Equal("Hidden/ForgeUI/PowerOn", left.GetComponent<MeshRenderer>()!.sharedMaterial!.shader.name);
        Assert.True(left.activeSelf && right.activeSelf);
        Vector4 loading = left.GetComponent<MeshRenderer>()!.sharedMaterial!.GetVector(state);
        Assert.True(loading.x > 0f && loading.y == 0f);
        Assert.Equal(1f, right.GetComponent<MeshRenderer>()!.sharedMaterial!.GetVector(state).y);
        Assert.True(Stage().gameObject.activeSelf);
        // 0.3 s: the left block is done and drawn clean (no panel), the right one loads.
        deck.PowerOn(0.3f);
        Assert.False(left.activeSelf);
        Assert.True(right.activeSelf);
        // Assembled: everything hidden, and the caller is told so.
        Assert.True(deck.PowerOn(deck.Timeline.Assembled));
        Assert.False(right.activeSelf);

        // Power-down: the last block goes dark first, then the whole deck clears.
        deck.PowerDown(0.03f);
        Assert.True(right.activeSelf);
        Assert.False(left.activeSelf);
        deck.PowerDown(0.5f);
        Assert.True(left.activeSelf && right.activeSelf);
        deck.PowerDown(deck.Timeline.DownSeconds);
        Assert.False(left.activeSelf || right.activeSelf);

        // A higher-priority claimant takes the stage and holds it against the lower one.
        ScreenPowerOn over = mod.AddPowerOn("over", Deck(80))!;
        deck.PowerOn(0.1f);
        over.PowerOn(0.1f);
        Assert.False(left.activeSelf);
        Assert.True(Panel(over, 0).activeSelf);
        Host.Frames();
        deck.PowerOn(0.1f);
        Assert.False(left.activeSelf);
        // Once it lets go the lower one shows again.
        over.Hide();
        deck.PowerOn(0.1f);
        Assert.True(left.activeSelf);
        deck.Hide();
        Assert.False(left.activeSelf);
        // One that stops asking without letting go loses the stage once its wait has run out.
        over.PowerOn(0.1f);
        Host.Frames(40);
        deck.PowerOn(0.1f);
        Assert.True(left.activeSelf);
        deck.Hide();
        over.Hide();

        // A timeline that does not cover the panels is refused with a reason.
        Assert.Null(mod.AddPowerOn("short", new PowerOnSpec
        {
            Panels = Deck(50).Panels,
            Timeline = new PowerOnTimeline([0], new PowerOnRhythm { Starts = [0f] }),
        }));
        Assert.Contains(Host.Log, line => line.Contains("Power-on 'short' not registered: its timeline must name a block for each of its 2 panels."));
    }

    // ---- WarmNextLayer ----

    [Fact]
    public void WarmNextLayerWarmsEachOfTheModsLayersOnceThenSaysNull()
    {
        Host.Level();
        UIKitMod mod = UIKit.Mod("Test.Screen.Warm");
        HitEdge edge = mod.AddHitEdge("edge")!;
        Visor visor = mod.AddVisor("visor")!;
        ScreenPowerOn deck = mod.AddPowerOn("deck", Deck(10))!;
        UIKit.Mod("Test.Screen.WarmOther").AddHitEdge("edge");

        var warmed = new List<string?>();
        for (string? id = mod.WarmNextLayer(); id != null; id = mod.WarmNextLayer()) warmed.Add(id);
        // In the registry's order, by id.
        Assert.Equal([deck.Id, edge.Id, visor.Id], warmed);
        Assert.Null(mod.WarmNextLayer());
        // Warming built the pieces and left them hidden.
        Assert.False(Panel(deck, 0).activeSelf);
        Assert.False(Child(Stage(), visor.Id).gameObject.activeSelf);
    }
}
