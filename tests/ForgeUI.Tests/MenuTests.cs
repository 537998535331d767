using System.Runtime.CompilerServices;
using CellMenu;
using SNetwork;
using TMPro;
using UnityEngine;
using Xunit;

namespace ForgeUI.Tests;

// The menu-side jobs: the lobby's buttons, strips and picker, the top menu bar's buttons, pages and
// settings screens, the yes/no questions, and the sliders on the audio settings page. The game's
// menus are the stand-in's, built as the game builds them; presses and hovers go the game's way
// (GameWorld.Press / Hover).
public class MenuTests
{
    private const string SlidersId = "Test.Menus.Sliders";
    private static float _volume = 0.5f;
    private static int _volumeResets;

    // A mod's Load: sliders go on the audio page before the game first builds its settings page, so
    // this runs as the test assembly loads, right after the loader has loaded Forge UI.
    [ModuleInitializer]
    internal static void ModLoad()
    {
        Host.Load();
        SettingsPages.AddAudioSliders(SlidersId, "Test.Menus.Heading",
            [new SettingsSlider("volume", "Test.Menus.Volume", () => _volume, value => _volume = value)],
            () => { _volumeResets++; _volume = 0.5f; });
    }

    [Fact]
    public void LobbyButtonIsAnApparelCopyOnEachBarAndItsClickReachesTheMod()
    {
        Host.Lobby();
        SNet_Player second = AddPlayer();
        try
        {
            var clicked = new List<CM_PlayerLobbyBar>();
            bool shown = true;
            LobbyButton button = UIKit.Mod("Test.Menus.Lobby").AddLobbyButton("Vote", "VOTE", clicked.Add,
                visible: bar => shown && bar.m_player != null)!;
            using var undo = new Undo(button.Remove);
            button.Tooltip = "Votes to start";
            Host.Frames();

            CM_PlayerLobbyBar[] bars = CM_PageLoadout.Current!.m_playerLobbyBars;
            CM_LobbyScrollItem copy = Named<CM_LobbyScrollItem>(bars[0].transform, "ForgeUI.LobbyButton." + button.Id);
            Assert.True(copy.gameObject.activeSelf);
            Assert.True(Named<CM_LobbyScrollItem>(bars[1].transform, "ForgeUI.LobbyButton." + button.Id).gameObject.activeSelf);
            // Bars without a player have no shown copy.
            Assert.DoesNotContain(Shown<CM_LobbyScrollItem>(bars[2].transform), item => item.name.StartsWith("ForgeUI.LobbyButton."));
            // Beside APPAREL, not on it, and wearing the mod's title on its own plate.
            Assert.NotEqual(bars[0].m_clothesButton!.transform.localPosition, copy.transform.localPosition);
            Assert.Contains("VOTE", Texts(copy.transform));
            Assert.DoesNotContain("APPAREL", Texts(copy.transform));

            // Hovering draws the tooltip.
            GameWorld.Hover(copy, true);
            Host.Frames();
            Assert.Contains("Votes to start", Texts(copy.transform));
            GameWorld.Hover(copy, false);

            GameWorld.Press(copy);
            Assert.Equal(new[] { bars[0] }, clicked);
            // The copy's press is the mod's only: the game's APPAREL popup stays shut.
            Assert.False(bars[0].m_popupScrollWindow!.gameObject.activeSelf);

            shown = false;
            Host.Frames();
            Assert.False(copy.gameObject.activeSelf);

            button.Remove();
            Host.Frames();
            Assert.True(copy == null);
        }
        finally { RemovePlayer(second); }
    }

    [Fact]
    public void LobbyStripDrawsACellPerItemForEachSeatedPlayer()
    {
        Host.Lobby();
        SNet_Player second = AddPlayer();
        try
        {
            LobbyStrip strip = UIKit.Mod("Test.Menus.Strip").AddLobbyStrip("Perks",
                player => player.IsLocal
                    ? [new LobbyStripItem(null!, "AMMO"), new LobbyStripItem(null!, "MEDI"), LobbyStripItem.Empty]
                    : [])!;
            using var undo = new Undo(strip.Remove);
            Host.Frames();

            CM_PlayerLobbyBar[] bars = CM_PageLoadout.Current!.m_playerLobbyBars;
            Transform row = Named<Transform>(bars[0].transform, "ForgeUI.LobbyStrip." + strip.Id);
            Assert.True(row.gameObject.activeSelf);
            Assert.Equal(new[] { "AMMO", "MEDI" }, Texts(row));
            // Each filled cell's plate, frame and corner band; the free cell's frame and the two
            // bars of its plus.
            Assert.Equal(2 * 3 + 3, Shown<SpriteRenderer>(row).Count);
            // A player with no items has no strip.
            Assert.DoesNotContain(Shown<Transform>(bars[1].transform), t => t.name == "ForgeUI.LobbyStrip." + strip.Id);

            strip.Remove();
            Host.Frames();
            Assert.True(row == null);
        }
        finally { RemovePlayer(second); }
    }

    [Fact]
    public void MenuBarButtonSitsAfterTheGamesButtonsAndItsClickRunsTheAction()
    {
        Host.MainMenu();
        int clicks = 0;
        UIKitMod mod = UIKit.Mod("Test.Menus.Bar");
        MenuBarButton button = mod.AddMenuBarButton("Ping", "PING", () => clicks++)!;
        using var undo = new Undo(button.Remove);
        Assert.Null(mod.AddMenuBarButton("Ping", "AGAIN", () => { }));
        Assert.Contains(Host.Log, line => line.Contains("Menu bar button not added"));
        Host.Frames();

        CM_MenuBar bar = ShownBar();
        CM_MenuBarItem item = Named<CM_MenuBarItem>(bar.transform, "ForgeUI.MenuBar." + button.Id);
        Assert.True(item.gameObject.activeSelf);
        Assert.Equal("PING", item.m_text!.text);
        Assert.True(item.transform.localPosition.x > bar.m_rundown!.transform.localPosition.x);

        GameWorld.Press(item);
        Assert.Equal(1, clicks);

        // Buttons that no longer fit before the game's right-hand buttons are hidden, and said.
        string wide = new('W', 40);
        MenuBarButton second = mod.AddMenuBarButton("Wide1", wide, () => { })!;
        MenuBarButton third = mod.AddMenuBarButton("Wide2", wide, () => { })!;
        using var undoWide = new Undo(() => { second.Remove(); third.Remove(); });
        Host.Frames();
        Assert.False(Named<CM_MenuBarItem>(bar.transform, "ForgeUI.MenuBar." + third.Id).gameObject.activeSelf);
        Assert.Contains(Host.Log, line => line.Contains("ForgeUI.MenuBar." + third.Id + "' does not fit"));

        button.Remove();
        Host.Frames();
        Assert.True(item == null);
    }

    [Fact]
    public void MenuBarPageOpensWithItsRowsAndButtonsAndClosesByOutsidePressOrSecondClick()
    {
        Host.MainMenu();
        int resets = 0, builds = 0;
        MenuBarButton button = UIKit.Mod("Test.Menus.Page").AddMenuBarPage("Stats", "STATS", page =>
        {
            builds++;
            page.AddRow("Kills", "12");
            page.AddButton("RESET", 0f, -200f, () => resets++);
        })!;
        using var undo = new Undo(button.Remove);
        button.Tooltip = "Your run so far";
        Host.Frames();
        CM_MenuBar bar = ShownBar();
        CM_MenuBarItem item = Named<CM_MenuBarItem>(bar.transform, "ForgeUI.MenuBar." + button.Id);

        // Hovering the button shows its tooltip.
        GameWorld.Hover(item, true);
        Host.Frames();
        Assert.Contains("Your run so far", Texts(item.transform));
        GameWorld.Hover(item, false);
        Host.Frames();
        Assert.DoesNotContain("Your run so far", Texts(item.transform));

        GameWorld.Press(item);
        CM_ScrollWindow window = Named<CM_ScrollWindow>(bar.transform, "ForgeUI.MenuBarPage");
        Assert.True(window.gameObject.activeSelf);
        Assert.Equal("STATS", window.m_headers[0].m_text!.text);
        Assert.Contains("Kills", Texts(window.transform));
        Assert.Contains("12", Texts(window.transform));

        // A press on the page's own button stays inside the page.
        GameWorld.Press(Named<CM_MenuBarItem>(window.transform, "ForgeUI.PageButton"));
        Assert.Equal(1, resets);
        Assert.True(window.gameObject.activeSelf);

        // A press on nothing closes it; the page is kept and shown again on the next click.
        GameWorld.Press(null!);
        Assert.False(window.gameObject.activeSelf);
        Host.Frames();
        GameWorld.Press(item);
        Assert.True(window.gameObject.activeSelf);
        Assert.Equal(1, builds);

        // A second click closes it.
        Host.Frames();
        GameWorld.Press(item);
        Assert.False(window.gameObject.activeSelf);
        Assert.True(button.Open());
        Assert.True(window.gameObject.activeSelf);

        button.Remove();
        Host.Frames();
        Assert.True(window == null);
    }

    [Fact]
    public void MenuBarScreenTakesTheSettingsPageAsksTwiceBeforeItActsAndGoesWhenThePageIsLeft()
    {
        Host.MainMenu();
        int rows = 0, wipes = 0;
        MenuBarButton button = UIKit.Mod("Test.Menus.Screen").AddMenuBarScreen("Setup", "SETUP", screen =>
        {
            screen.AddSection("GENERAL", true, () => { });
            MenuScreenWindow window = screen.AddWindow("OPTIONS", 800f);
            window.AddRow("Row one", () => rows++);
            window.AddConfirmButton("wipe", "WIPE", "CONFIRM WIPE", "KEEP", () => wipes++);
        })!;
        using var undo = new Undo(button.Remove);
        Host.Frames();
        GameWorld.Press(Named<CM_MenuBarItem>(ShownBar().transform, "ForgeUI.MenuBar." + button.Id));

        MainMenuGuiLayer layer = MainMenuGuiLayer.Current!;
        Assert.Equal(eCM_MenuPage.Settings, layer.m_currentPageEnum);
        var page = (CM_PageSettings)layer.GetPage(eCM_MenuPage.Settings)!;
        Transform holder = page.m_movingContentHolder!;
        CM_ScrollWindow screenWindow = Named<CM_ScrollWindow>(holder, "ForgeUI.ScreenWindow");
        Assert.Equal("OPTIONS", screenWindow.m_headers[0].m_text!.text);
        Assert.Contains("Row one", Texts(screenWindow.transform));
        GameWorld.Press(Shown<CM_SettingsItem>(screenWindow.transform).Single(row => row.m_title!.text == "Row one"));
        Assert.Equal(1, rows);
        // The page's own sections and windows are put away while the screen is up.
        Transform gameSection = Named<Transform>(holder, "CM_ButtonFramed_Gameplay");
        Assert.False(gameSection.gameObject.activeSelf);

        GameWorld.Press(Button(holder, "WIPE"));
        Assert.Equal(0, wipes);
        Host.Frames();
        GameWorld.Press(Button(holder, "CONFIRM WIPE"));
        Assert.Equal(1, wipes);
        Host.Frames();
        Assert.NotNull(Button(holder, "WIPE"));

        layer.ChangePage(eCM_MenuPage.Page_Rundown, true);
        Host.Frames();
        Assert.True(screenWindow == null);
        Assert.True(gameSection.gameObject.activeSelf);
        button.Remove();
        Host.Frames();
    }

    [Fact]
    public void PickerOpensOnTheBarHandsPicksToTheSourceAndGoesWithTheGamesOwnPopups()
    {
        Host.Lobby();
        CM_PlayerLobbyBar bar = CM_PageLoadout.Current!.m_playerLobbyBars[0];
        var source = new LoadoutSource();
        using var undo = new Undo(UIKit.ClosePicker);
        UIKit.TogglePicker(bar, source);
        Host.Frames();

        CM_ScrollWindow window = bar.m_popupScrollWindow!;
        Assert.True(window.gameObject.activeSelf);
        Assert.True(UIKit.IsShowing(source));
        // The slot column, one tab lit with Forge UI's own word for it, a Clear card and a card per
        // entry.
        Assert.NotNull(Named<CM_LobbyScrollItem>(window.transform, "ForgeUI.Slot2"));
        Assert.Contains("SLOTS", Texts(window.transform));
        Assert.Contains("ALL", Texts(Named<Transform>(window.m_headers[0].transform, "ForgeUI.Tab")));
        Assert.Contains("Clear slot", Texts(Named<Transform>(window.transform, "ForgeUI.Clear")));
        CM_LobbyScrollItem rifle = Named<CM_LobbyScrollItem>(window.transform, "ForgeUI.Entry1");
        Assert.Contains("Rifle", Texts(rifle.transform));

        // The details box is the kit's: the game's icon off, the chosen slot's card until a card is
        // hovered, then that card.
        CM_ScrollWindowInfoBox info = window.InfoBox!;
        Assert.False(info.m_infoMainIcon!.enabled);
        Transform details = Named<Transform>(info.transform, "ForgeUI.Details");
        Assert.Contains("Slot 1", Texts(details));
        GameWorld.Hover(rifle, true);
        Assert.Contains("Rifle", Texts(details));

        GameWorld.Press(rifle);
        Assert.Equal((0, 0, 1), source.Picks[^1]);
        // A refused pick shows its warning in the details box.
        GameWorld.Press(Named<CM_LobbyScrollItem>(window.transform, "ForgeUI.Entry2"));
        Assert.Contains(Texts(details), text => text.Contains("Too heavy"));
        GameWorld.Press(Named<CM_LobbyScrollItem>(window.transform, "ForgeUI.Slot2"));
        GameWorld.Press(rifle);
        Assert.Equal((1, 0, 1), source.Picks[^1]);

        UIKit.ClosePicker();
        Assert.False(window.gameObject.activeSelf);
        Assert.Equal(1, source.ClosedCount);
        Assert.True(info.m_infoMainIcon.enabled);
        Host.Frames(2);

        // The game's own popup on the bar takes the picker down too; a second toggle closes it.
        UIKit.TogglePicker(bar, source);
        Host.Frames();
        GameWorld.Press(bar.m_clothesButton!);
        Assert.False(UIKit.IsShowing(source));
        Assert.Equal(2, source.ClosedCount);
        Assert.Equal("APPAREL", window.m_headers[0].m_text!.text);
        bar.HidePopup();
        Host.Frames(2);
        UIKit.TogglePicker(bar, source);
        UIKit.TogglePicker(bar, source);
        Assert.False(UIKit.IsShowing(source));
        Host.Frames(2);
    }

    [Fact]
    public void PickerTabsFollowTheSourceAndLightTheChosenOne()
    {
        Host.Lobby();
        CM_PlayerLobbyBar bar = CM_PageLoadout.Current!.m_playerLobbyBars[0];
        var source = new LoadoutSource { TabNames = ["GUNS", "TOOLS"] };
        using var undo = new Undo(UIKit.ClosePicker);
        UIKit.TogglePicker(bar, source);
        Host.Frames();
        CM_ScrollWindow window = bar.m_popupScrollWindow!;
        Assert.Equal(new[] { 0 }, LitTabs(window));

        // A press on a header chooses its tab; the cards and the light follow.
        GameWorld.Press(window.m_headers[1]);
        Assert.Equal(new[] { 1 }, LitTabs(window));
        GameWorld.Press(Named<CM_LobbyScrollItem>(window.transform, "ForgeUI.Entry0"));
        Assert.Equal((0, 1, 0), source.Picks[^1]);

        // New tabs from the source make new headers, each drawn over, the first one lit again.
        source.TabNames = ["A", "B", "C"];
        UIKit.RefreshPicker();
        Assert.Equal(3, window.m_headers.Length);
        Assert.Equal(new[] { "A", "B", "C" }, window.m_headers.Select(header => Texts(Named<Transform>(header.transform, "ForgeUI.Tab")).Single()));
        Assert.Equal(new[] { 0 }, LitTabs(window));
    }

    /// <summary>The tabs drawn with the chosen tab's amber underline.</summary>
    private static int[] LitTabs(CM_ScrollWindow window)
        => Enumerable.Range(0, window.m_headers.Length)
            .Where(i => Shown<SpriteRenderer>(Named<Transform>(window.m_headers[i].transform, "ForgeUI.Tab"))
                .Any(piece => piece.color == MenuLook.Amber))
            .ToArray();

    [Fact]
    public void QuestionInTheMenuIsAnsweredByTheWindowsButtonsOrDismissedByAnOutsidePress()
    {
        Host.MainMenu();
        UIKitMod mod = UIKit.Mod("Test.Menus.Ask");
        var answers = new List<ConfirmAnswer>();
        ConfirmTicket first = mod.Confirm("Delete the save?", "It cannot be undone.", answers.Add);
        using var undo = new Undo(() => first.Withdraw());
        Assert.True(first.Asked);
        Host.Frames(2);

        CM_ScrollWindow window = QuestionWindow();
        Assert.True(window.gameObject.activeSelf);
        Assert.Equal("Delete the save?", window.m_headers[0].m_text!.text);
        Assert.Contains("It cannot be undone.", Texts(window.transform));
        GameWorld.Press(Button(window.transform, "Yes"));
        Assert.Equal(new[] { ConfirmAnswer.Confirm }, answers);
        Host.Frames();
        Assert.True(window == null);

        ConfirmTicket again = mod.Confirm("Again?", "", answers.Add, cancel: "Keep it");
        using var undoAgain = new Undo(() => again.Withdraw());
        Host.Frames(2);
        CM_ScrollWindow second = QuestionWindow();
        Assert.NotNull(Button(second.transform, "Keep it"));
        GameWorld.Press(null!);
        Assert.Equal(ConfirmAnswer.Cancel, answers[^1]);
        Host.Frames();
        Assert.True(second == null);
    }

    [Fact]
    public void QuestionsQueueFiveDeepAndCanBeWithdrawn()
    {
        Host.MainMenu();
        UIKitMod mod = UIKit.Mod("Test.Menus.Queue");
        var answers = new List<(int, ConfirmAnswer)>();
        var tickets = new List<ConfirmTicket>();
        using var undo = new Undo(() => tickets.ForEach(ticket => ticket.Withdraw()));
        for (int i = 0; i < 6; i++)
        {
            int asked = i;
            tickets.Add(mod.Confirm("Q" + i, "", answer => answers.Add((asked, answer))));
        }
        // The sixth finds the queue full and is dismissed at once.
        Assert.False(tickets[5].Asked);
        Assert.Equal(new[] { (5, ConfirmAnswer.Dismissed) }, answers);
        Host.Frames(2);
        Assert.Equal("Q0", QuestionWindow().m_headers[0].m_text!.text);

        // A waiting question and the shown one can be taken back; the next one shows.
        Assert.True(tickets[2].Withdraw());
        Assert.True(tickets[0].Withdraw());
        Assert.False(tickets[0].Withdraw());
        Host.Frames(2);
        Assert.Equal("Q1", QuestionWindow().m_headers[0].m_text!.text);
        foreach (ConfirmTicket ticket in tickets) ticket.Withdraw();
        Assert.Equal(6, answers.Count);
        Assert.All(answers, entry => Assert.Equal(ConfirmAnswer.Dismissed, entry.Item2));
        Host.Frames();
    }

    [Fact]
    public void QuestionInALevelIsAnsweredByItsKeys()
    {
        Host.Level();
        UIKitMod mod = UIKit.Mod("Test.Menus.Keys");
        var answers = new List<ConfirmAnswer>();
        ConfirmTicket first = mod.Confirm("Drop the bag?", "", answers.Add);
        ConfirmTicket second = mod.Confirm("Sure?", "", answers.Add);
        try
        {
            // The HUD settles on the screen before the corner panel is drawn.
            Host.Frames(20);
            Assert.True(ConfirmView.Drawn);
            Press(KeyCode.Y);
            Assert.Equal(new[] { ConfirmAnswer.Confirm }, answers);
            Host.Frames(2);
            Press(KeyCode.N);
            Assert.Equal(new[] { ConfirmAnswer.Confirm, ConfirmAnswer.Cancel }, answers);
            // No window is opened on the level's menu bars.
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<CM_ScrollWindow>(), window => window.name == "ForgeUI.MenuBarPage");
        }
        finally
        {
            first.Withdraw();
            second.Withdraw();
        }
    }

    [Fact]
    public void AudioSlidersSitOnTheAudioPageAndMoveTheModsValueOnly()
    {
        Host.MainMenu();
        var page = (CM_PageSettings)MainMenuGuiLayer.Current!.GetPage(eCM_MenuPage.Settings)!;
        CM_ScrollWindow audio = page.GetSubMenuWindow(eSettingsSubMenuId.Audio)!;
        CM_SettingsItem heading = Named<CM_SettingsItem>(audio.transform, "ForgeUI.Slider." + SlidersId + ".heading");
        CM_SettingsItem row = Named<CM_SettingsItem>(audio.transform, "ForgeUI.Slider." + SlidersId + ".volume");
        Assert.Contains(audio.m_contentItems.ToArray(), item => item.Pointer == row.Pointer);
        // Labelled from Forge UI's own texts, which have no such keys: the keys show.
        Assert.Equal("Test.Menus.Heading", heading.m_title!.text);
        Assert.Equal("Test.Menus.Volume", row.m_title!.text);
        Assert.False(heading.m_inputAlign!.gameObject.activeSelf);

        CM_SettingScrollReceiver slider = row.GetComponentInChildren<CM_SettingScrollReceiver>(true)!;
        Assert.Equal("50", slider.m_progress!.text);
        float master = CellSettingsManager.GetFloat(eCellSettingID.Audio_MasterVolume);
        slider.DoScrollDelta(-24f);
        Assert.Equal(0.6f, _volume, 3);
        Assert.Equal("60", slider.m_progress.text);
        Assert.Equal(master, CellSettingsManager.GetFloat(eCellSettingID.Audio_MasterVolume));

        // The game's reset of the page reaches the mod, and the row follows its value.
        int resets = _volumeResets;
        page.ResetPageSettings(eSettingsSubMenuId.Audio);
        Assert.Equal(resets + 1, _volumeResets);
        Assert.Equal("50", slider.m_progress.text);
        Assert.False(SettingsPages.AddAudioSliders("Test.Menus.Late", "x", [new SettingsSlider("v", "v", () => 0f, _ => { })]));
        Assert.Contains(Host.Log, line => line.Contains("Test.Menus.Late were added after the game built its audio settings page"));
    }

    // ---- a picker source: two slots, one tab of three cards, the third refused ----

    private sealed class LoadoutSource : PickerSource
    {
        private static readonly PickerCard[] Cards =
            [new() { Title = "Pistol" }, new() { Title = "Rifle", Subtitle = "Auto" }, new() { Title = "Cannon" }];

        internal readonly List<(int, int, int)> Picks = new();
        internal int ClosedCount;

        internal string[]? TabNames;

        public override IReadOnlyList<string> Tabs => TabNames ?? base.Tabs;
        public override int SlotCount => 2;
        public override PickerCard SlotCard(int slot, bool chosen) => new() { Title = "Slot " + (slot + 1) };
        public override IReadOnlyList<PickerCard> Entries(int tab) => Cards;

        public override string Pick(int slot, int tab, int entry)
        {
            Picks.Add((slot, tab, entry));
            return entry == 2 ? "Too heavy" : null!;
        }

        public override void Closed() => ClosedCount++;
    }

    // ---- helpers ----

    /// <summary>Takes back what a test added, however the test ends.</summary>
    private sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    private static SNet_Player AddPlayer()
    {
        SNet_Player player = GameWorld.NewPlayer("Player 2", 1);
        SNet.LobbyPlayers.Add(player);
        CM_PageLoadout.Current!.UpdatePlayerBars();
        Host.Frames();
        return player;
    }

    private static void RemovePlayer(SNet_Player player)
    {
        SNet.LobbyPlayers.Remove(player);
        CM_PageLoadout.Current!.UpdatePlayerBars();
        Host.Frames();
    }

    private static void Press(KeyCode key)
    {
        EngineHost.SetKey(key, true);
        Host.Frames();
        EngineHost.SetKey(key, false);
        Host.Frames();
    }

    /// <summary>The menu bar of the page on show.</summary>
    private static CM_MenuBar ShownBar()
    {
        MainMenuGuiLayer layer = MainMenuGuiLayer.Current!;
        return layer.GetPage(layer.m_currentPageEnum)!.m_menuBar!;
    }

    /// <summary>The question's window: the shown page window on the shown bar.</summary>
    private static CM_ScrollWindow QuestionWindow()
        => Shown<CM_ScrollWindow>(ShownBar().transform).First(window => window.name == "ForgeUI.MenuBarPage");

    /// <summary>The piece of that name under a root, a shown one before one put away.</summary>
    private static T Named<T>(Transform root, string name) where T : Component
        => root.GetComponentsInChildren<T>(true).Where(found => found.name == name)
            .OrderByDescending(found => found.gameObject.activeInHierarchy).First();

    private static List<T> Shown<T>(Transform root) where T : Component
        => root.GetComponentsInChildren<T>(false).ToList();

    /// <summary>The texts shown under a piece, in order.</summary>
    private static List<string> Texts(Transform root)
        => Shown<TextMeshPro>(root).Where(text => text.enabled && text.text.Length > 0).Select(text => text.text).ToList();

    /// <summary>A shown button of the kit's, found by its text.</summary>
    private static CM_Item Button(Transform root, string text)
        => Shown<CM_Item>(root).First(item => item.name.StartsWith("ForgeUI.") && item.m_text != null && item.m_text.text == text);
}
