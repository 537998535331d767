using Player;
using TMPro;
using UnityEngine;
using Xunit;

namespace ForgeUI.Tests;

// The game's own HUD as mods change it: parts hidden and given back, the HUD alone, the
// chat moved into a kit slot and restyled, and the game's text surfaces a mod writes through. Each
// runs in a level and is read off the stand-in game's HUD objects.
public class GameHudTests
{
    private static readonly Color Green = new(0f, 1f, 0f, 1f), Red = new(1f, 0f, 0f, 1f), Blue = new(0f, 0f, 1f, 1f),
        Magenta = new(1f, 0f, 1f, 1f), Cyan = new(0f, 1f, 1f, 1f), Yellow = new(1f, 0.92f, 0.016f, 1f);

    private static PlayerGuiLayer Layer => GuiManager.PlayerLayer!;

    private static bool Collapsed(Component part) => part.transform.localScale == Vector3.zero;

    private static TextMeshPro Line(PUI_GameEventLog log, int index) => log.m_logItems[index].m_text!;

    private static bool Same(Color a, Color b) => Mathf.Abs(a.r - b.r) < 0.01f && Mathf.Abs(a.g - b.g) < 0.01f && Mathf.Abs(a.b - b.b) < 0.01f;

    // The chat box's bottom-left corner in HUD units (the weapon list's own space, where slots are laid out).
    private static Vector3 Corner(PUI_GameEventLog log)
    {
        var rect = log.GetComponent<RectTransform>()!;
        return Hud.List.transform.InverseTransformPoint(rect.TransformPoint(new Vector3(rect.rect.xMin, rect.rect.yMin, 0f)));
    }

    [Fact]
    public void HideGameHudPartsCollapsesThemAndStopsTheStaminaBarUntilRemoved()
    {
        PlayerAgent local = Host.Level();
        UIKitMod mod = UIKit.Mod("Test.GameHud.Parts");
        GameHudHide hide = mod.HideGameHudParts("Parts", GameHudPart.Vitals | GameHudPart.Compass | GameHudPart.Stamina)!;
        Host.Frames(2);
        // A claim asks for nothing until it is switched on.
        Assert.False(Collapsed(Layer.m_playerStatus!));
        hide.Active = true;
        Host.Frames(2);
        Assert.True(Collapsed(Layer.m_playerStatus!));
        Assert.True(Collapsed(Layer.m_compass!));
        Assert.False(Collapsed(Layer.m_gameEventLog!));
        Assert.Equal(Vector3.one, Layer.Inventory!.transform.localScale);

        // The stamina bar is not redrawn and its warning does not start while hidden.
        PUI_LocalPlayerStatus status = Layer.m_playerStatus!;
        float full = status.m_staminaBar!.size.x;
        local.Stamina = 0.1f;
        Host.Frames(2);
        Assert.Equal(full, status.m_staminaBar.size.x);
        Assert.False(status.m_staminaWarningLooping);

        // The game fighting the collapse loses on the next frame.
        Layer.m_compass!.transform.localScale = Vector3.one;
        Host.Frames();
        Assert.True(Collapsed(Layer.m_compass));

        hide.Remove();
        Host.Frames(2);
        Assert.Equal(Vector3.one, status.transform.localScale);
        Assert.Equal(Vector3.one, Layer.m_compass.transform.localScale);
        Assert.Equal(0.1f * status.m_barWidth, status.m_staminaBar.size.x, 3);
        Assert.True(status.m_staminaWarningLooping);
        local.Stamina = 1f;
    }

    [Fact]
    public void HideGameHudKeepsTheKeptPartsAndIsReleasedOnDeathAndAtLevelEnd()
    {
        PlayerAgent local = Host.Level();
        float reflection = UI_Apply.s_reflectionAmount, skewing = UI_Apply.s_skewing;
        UIKitMod mod = UIKit.Mod("Test.GameHud.Hide");
        GameHudHide hide = mod.HideGameHud("All")!;
        var released = new List<GameHudRelease>();
        hide.Released += released.Add;
        hide.Active = true;
        Host.Frames(2);
        Assert.True(Collapsed(Layer.m_playerStatus!));
        Assert.True(Collapsed(Layer.m_objectiveTimer!));
        Assert.True(Collapsed(GuiManager.InteractionLayer!.m_interactPrompt!));
        // The default keep leaves the chat, the nav markers and the glass's curve alone; its
        // reflection goes.
        Assert.False(Collapsed(Layer.m_gameEventLog!));
        Assert.Equal(0f, UI_Apply.s_reflectionAmount);
        Assert.Equal(skewing, UI_Apply.s_skewing);
        Assert.False(local.FPSCamera.HUDGlassShatter.enabled);

        // A second claim on the same part keeps it dark when the first goes: claims only add.
        GameHudHide vitals = mod.HideGameHudParts("Vitals", GameHudPart.Vitals)!;
        vitals.Active = true;
        hide.Keep = GameHudPart.All & ~GameHudPart.Compass;
        Host.Frames(2);
        Assert.True(Collapsed(Layer.m_playerStatus!));
        Assert.True(Collapsed(Layer.m_compass!));
        Assert.False(Collapsed(Layer.m_objectiveTimer!));
        Assert.Equal(reflection, UI_Apply.s_reflectionAmount);
        vitals.Remove();
        hide.Keep = GameHudClaims.DefaultKeep;
        Host.Frames(2);

        // Death gives everything back and says why.
        local.Alive = false;
        Host.Frames();
        Assert.Equal([GameHudRelease.PlayerDied], released);
        Assert.False(hide.Active);
        Assert.Equal(Vector3.one, Layer.m_playerStatus!.transform.localScale);
        Assert.Equal(reflection, UI_Apply.s_reflectionAmount);
        Assert.True(local.FPSCamera.HUDGlassShatter.enabled);
        // A dead player cannot take the HUD.
        hide.Active = true;
        Assert.False(hide.Active);

        local.Alive = true;
        hide.Active = true;
        Host.Frames(2);
        Assert.True(Collapsed(Layer.m_playerStatus!));
        PUI_LocalPlayerStatus status = Layer.m_playerStatus!;
        GameWorld.EndLevel();
        Assert.Equal([GameHudRelease.PlayerDied, GameHudRelease.LevelEnded], released);
        Host.Frames();
        Assert.Equal(Vector3.one, status.transform.localScale);
        // Outside a level nothing can be taken.
        hide.Active = true;
        Assert.False(hide.Active);
        hide.Remove();
    }

    [Fact]
    public void HudAloneMakesTheGlassOpaqueWhileItsHolderHoldsIt()
    {
        Host.Level();
        float opacity = UI_Apply.s_opacity;
        UIKitMod alone = UIKit.Mod("Test.GameHud.Alone");
        UIKitMod other = UIKit.Mod("Test.GameHud.Other");
        alone.HudAlone = true;
        Host.Frames();
        Assert.Equal(1f, UI_Apply.s_opacity);
        // Another mod cannot clear it.
        other.HudAlone = false;
        Host.Frames();
        Assert.True(alone.HudAlone);
        Assert.Equal(1f, UI_Apply.s_opacity);
        alone.HudAlone = false;
        Host.Frames();
        Assert.Equal(opacity, UI_Apply.s_opacity);
    }

    [Fact]
    public void MoveGameChatDocksTheChatInItsSlotStyledAndPutsItBack()
    {
        Host.Level();
        PUI_GameEventLog log = Layer.m_gameEventLog!;
        for (int i = 0; i < 8; i++) log.AddLogItem("line " + i, i == 7 ? eGameEventChatLogType.Alert : eGameEventChatLogType.IncomingChat);
        var rect = log.GetComponent<RectTransform>()!;
        Vector3 home = rect.localPosition;
        Color incoming = Line(log, 0).color, alert = Line(log, 7).color;
        float size = Line(log, 0).fontSize;
        TMP_FontAsset font = Line(log, 0).font;
        string caret = log.m_blinkSuffix;
        // A line the game itself has switched off stays off when the chat is put back.
        Renderer gameOff = Line(log, 1).renderer;
        gameOff.enabled = false;

        UIKitMod mod = UIKit.Mod("Test.GameHud.Chat");
        GameChatMove move = mod.MoveGameChat("Chat", HudRegion.BottomRight, 0, 460f, 6)!;
        var look = new ChatLook { IdleLines = 2, IdleSeconds = 1f, Text = Green, Alert = Red, Caret = Blue };
        move.Look = look;
        move.Accent = Magenta;
        move.Active = true;
        Host.Frames(20);
        HudElement slot = move.Space.HudElement;
        Assert.Equal(LayoutState.Placed, slot.State);
        Assert.Equal(slot.Box.Left + ChatDockMath.Pad, Corner(log).x, 1);
        Assert.Equal(slot.Box.Bottom + ChatDockMath.Pad, Corner(log).y, 1);

        // Idle: only the look's two newest lines show, in the look's colours and the kit's face.
        Assert.Equal([false, false, false, false, false, false, true, true], Enumerable.Range(0, 8).Select(i => Line(log, i).renderer.enabled));
        Assert.True(Same(look.Text, Line(log, 6).color));
        Assert.True(Same(look.Alert, Line(log, 7).color));
        Assert.Same(Hud.KitFaces!.Regular, Line(log, 6).font);
        Assert.True(Line(log, 6).fontSize < size);
        Assert.Equal(UIKitColors.Tint(caret, look.Caret), log.m_blinkSuffix);
        Assert.Same(Hud.KitFaces.Bold, log.m_inputText!.font);

        // Typing: the slot's six lines show, on a plate striped in the move's accent.
        HudElement plate = Hud.Elements.Single(e => e.Id.EndsWith("ChatFocus"));
        PlayerChatManager.InChatMode = true;
        Host.Frames(10);
        Assert.Equal([false, false, true, true, true, true, true, true], Enumerable.Range(0, 8).Select(i => Line(log, i).renderer.enabled));
        Assert.True(plate.Root!.gameObject.activeInHierarchy);
        Assert.Contains(plate.Root.GetComponentsInChildren<SpriteRenderer>(false), s => s.enabled && Same(Magenta, s.color) && s.color.a > 0.5f);

        // Idle again: past the look's idle seconds the lines fade out and the plate goes.
        PlayerChatManager.InChatMode = false;
        Host.Frames(30, 0.1f);
        Assert.Equal(0f, Line(log, 7).color.a, 3);
        Assert.False(plate.Root.gameObject.activeInHierarchy);
        // A new line is activity: the lines are back.
        log.AddLogItem("line 8", eGameEventChatLogType.IncomingChat);
        Host.Frames(20);
        Assert.True(Line(log, 7).color.a > 0.5f);
        Assert.True(Same(look.Text, Line(log, 7).color));

        move.Remove();
        Host.Frames();
        Assert.Equal(home, rect.localPosition);
        Assert.All(Enumerable.Range(0, 8), i => Assert.Equal(Line(log, i).renderer != gameOff, Line(log, i).renderer.enabled));
        Assert.True(Same(incoming, Line(log, 0).color));
        Assert.True(Same(alert, Line(log, 6).color));
        Assert.Equal(size, Line(log, 0).fontSize);
        Assert.Same(font, Line(log, 0).font);
        Assert.Equal(caret, log.m_blinkSuffix);
    }

    [Fact]
    public void TheHigherPriorityChatMoveWinsAndTheChatGoesHomeAtLevelEnd()
    {
        Host.Level();
        PUI_GameEventLog log = Layer.m_gameEventLog!;
        log.AddLogItem("hello", eGameEventChatLogType.IncomingChat);
        Vector3 home = log.transform.localPosition;
        UIKitMod mod = UIKit.Mod("Test.GameHud.ChatRank");
        GameChatMove low = mod.MoveGameChat("Low", HudRegion.TopLeft, 1, 400f, 4)!;
        GameChatMove high = mod.MoveGameChat("High", HudRegion.BottomRight, 5, 400f, 4)!;
        var released = new List<GameHudRelease>();
        low.Released += released.Add;
        low.Active = high.Active = true;
        Host.Frames(20);
        Assert.True(high.Space.Visible);
        Assert.False(low.Space.Visible);
        Assert.Equal(high.Space.HudElement.Box.Left + ChatDockMath.Pad, Corner(log).x, 1);

        high.Active = false;
        Host.Frames(20);
        Assert.True(low.Space.Visible);
        Assert.Equal(low.Space.HudElement.Box.Left + ChatDockMath.Pad, Corner(log).x, 1);
        Assert.Equal(low.Space.HudElement.Box.Bottom + ChatDockMath.Pad, Corner(log).y, 1);

        GameWorld.EndLevel();
        Host.Frames();
        Assert.Equal([GameHudRelease.LevelEnded], released);
        Assert.Equal(home, log.transform.localPosition);
        low.Remove();
        high.Remove();
    }

    [Fact]
    public void ScreenMessageShowsInTheWardenBoxUntilTheGameShowsAnother()
    {
        Host.Level();
        PUI_WardenIntel intel = Layer.m_wardenIntel!;
        ScreenMessage message = ScreenMessage.Show("POWER RESTORED", 4f)!;
        Assert.NotNull(message);
        Assert.True(intel.IsVisible);
        Assert.Equal("POWER RESTORED", intel.m_intelText!.text);
        // The event carries the plain words as an untranslated text.
        GameData.WardenObjectiveEventData data = WorldEventManager.Current!.Executed[^1];
        Assert.Equal((0u, "POWER RESTORED"), (data.WardenIntel!.Id, data.WardenIntel.UntranslatedText));

        Assert.True(message.TrySetText("POWER 50%"));
        Assert.Equal("POWER 50%", message.ReadText());
        Assert.Equal("POWER 50%", intel.m_intelText.text);

        // Another message in the box ends this one's hold on it.
        Layer.ShowWardenIntel("SECURITY DOOR OPEN", 4f);
        Assert.False(message.TrySetText("POWER 60%"));
        Assert.Null(message.ReadText());
        Assert.Equal("SECURITY DOOR OPEN", intel.m_intelText.text);
        // An empty text shows nothing.
        Assert.Null(ScreenMessage.Show("", null));
    }

    [Fact]
    public void ScreenStatusWritesTheShieldLineAndGivesBackOnlyWhatItStillOwns()
    {
        Host.Level();
        PUI_LocalPlayerStatus status = Layer.m_playerStatus!;
        TextMeshPro text = status.m_shieldText!;
        Color stock = text.color;
        var line = new ScreenStatus();
        line.Write(true, 0.5, "BARRIER 50", Cyan);
        Assert.True(status.m_shieldUIParent!.activeSelf);
        Assert.Equal(0.5f * status.m_barWidth, status.m_shieldBar!.size.x, 3);
        Assert.Equal(("BARRIER 50", Cyan), (text.text, text.color));
        Assert.Equal(TextOverflowModes.Truncate, text.overflowMode);
        Assert.True(line.Retext("BARRIER 40"));
        Assert.Equal("BARRIER 40", line.ReadText());

        // The stock line is what the game's own shield update wrote before the borrow.
        line.Release();
        Assert.Equal("50%", text.text);
        Assert.Equal(stock, text.color);
        Assert.False(line.Holding);

        // Another writer's text is never written over: the next write reports the loss.
        line.Write(true, 0.3, "BARRIER 30", null);
        text.text = "OTHER";
        Assert.Null(line.ReadText());
        Assert.Throws<ScreenTextLostException>(() => line.Write(true, 0.3, "BARRIER 30", null));
        Assert.Equal("OTHER", text.text);
        // A colour changed by another writer is reported once; the next write borrows afresh.
        line.Write(true, 0.3, "BARRIER 30", Cyan);
        text.color = Magenta;
        Assert.Throws<ScreenTextLostException>(() => line.Write(true, 0.3, "BARRIER 30", Cyan));
        Assert.False(line.Holding);
        line.Write(true, 0.3, "BARRIER 30", Cyan);
        Assert.Equal(("BARRIER 30", Cyan), (text.text, text.color));
        line.Write(false, 0, null, null);
        Assert.False(status.m_shieldUIParent.activeSelf);
    }

    [Fact]
    public void ScreenTimerBorrowsTheObjectiveTimerUntilTheGameTicksIt()
    {
        Host.Level();
        PUI_ObjectiveTimer timer = Layer.m_objectiveTimer!;
        // What an earlier level left in the timer is what the writer gives back.
        var stock = (timer.m_titleText!.text, timer.m_timerText!.text);
        var writer = new ScreenTimer();
        Assert.Equal(ScreenTextRefusal.None, writer.Check(false));
        Assert.Equal(ScreenTextRefusal.None, writer.Show("EXTRACTION", "02:00", Yellow));
        Assert.True(timer.Visible);
        Assert.Equal(("EXTRACTION", "02:00", Yellow), (timer.m_titleText!.text, timer.m_timerText!.text, timer.m_timerText.color));
        Assert.Equal(ScreenTextRefusal.Busy, writer.Check(false));
        Assert.Equal(ScreenTextRefusal.None, writer.Check(true));
        Assert.True(writer.Retext("EXTRACTION", "01:59"));
        Assert.Equal("EXTRACTION", writer.ReadTitle());
        writer.Hide();
        Assert.False(timer.Visible);
        Assert.Equal(stock, (timer.m_titleText.text, timer.m_timerText.text));

        // Once the game runs its own timer the writer lets go and leaves it showing.
        writer.Show("HOLD", "00:30", null);
        timer.UpdateTimerText(45f);
        Assert.True(writer.Reconcile());
        Assert.False(writer.Retext("HOLD", "00:29"));
        writer.Hide();
        Assert.True(timer.Visible);
        Assert.Equal("00:45", timer.m_timerText.text);
        timer.SetTimerActive(false);
        // The big timer on the main screen is never taken.
        Layer.TimerOnMainScreenVisible = true;
        Assert.Equal(ScreenTextRefusal.Busy, writer.Check(true));
        Layer.TimerOnMainScreenVisible = false;
    }

    [Fact]
    public void ScreenProgressShowsTheInteractionMessageAndHidesOnlyItsOwn()
    {
        Host.Level();
        InteractionGuiLayer layer = GuiManager.InteractionLayer!;
        // No message of the game's is up at the start (an earlier test may have left one).
        layer.MessageVisible = layer.MessageTimerVisible = false;
        var progress = new ScreenProgress();
        Assert.Equal(ScreenTextRefusal.None, progress.Check(false));
        Assert.Equal(ScreenTextRefusal.None, progress.Show("UPLOADING", 1.4f));
        Assert.True(layer.MessageVisible && layer.MessageTimerVisible);
        Assert.Equal("UPLOADING", layer.m_message!.m_headerText!.text);
        Assert.Equal(layer.m_message.m_timerWidthMax, layer.m_timer!.size.x);
        Assert.Equal(ScreenTextRefusal.Busy, progress.Check(false));
        progress.Hide();
        Assert.False(layer.MessageVisible || layer.MessageTimerVisible);

        // Once the game has hidden it, the game's next message is not the writer's to hide.
        progress.Show("UPLOADING", 0.5f);
        layer.MessageVisible = layer.MessageTimerVisible = false;
        Assert.Equal(ScreenTextRefusal.None, progress.Check(false));
        layer.SetMessage("DOOR LOCKED");
        layer.MessageVisible = true;
        progress.Hide();
        Assert.True(layer.MessageVisible);
        layer.MessageVisible = layer.MessageTimerVisible = false;
    }
}
