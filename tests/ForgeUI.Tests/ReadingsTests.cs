/*
 * Checks that the mod's readings (vitals, objectives, interaction, scan, subtitles, inventory,
 * intel, pickups, location, compass, teammates, gear names) follow the game's own GUI calls, and
 * that the widgets built on them draw the expected texts and sprites. Each test opens a level or
 * lobby through Host, drives game state or calls the game's GUI methods directly, advances frames
 * with Host.Frames, and then asserts on the reading or on the widget's drawn labels. Readings are
 * sampled once per frame, so most assertions follow at least one frame. Tests that add teammates,
 * gear or widgets undo them in finally blocks or at the end, so later tests start from a plain
 * level.
 */
using GameData;
using LevelGeneration;
using Player;
using TMPro;
using UnityEngine;
using Xunit;

namespace ForgeUI.Tests;

// The game readings (UIKit.Vitals, Objectives, Interaction, Scan, ..., gear names) as a mod reads them
// after the game called its own GUI methods, and the widgets that draw them.
public class ReadingsTests
{
    // The texts a widget shows now (active labels), each once, in ordinal order.
    private static string[] Texts(HudWidget widget) => widget.HudElement.Root == null ? [] :
        widget.HudElement.Root.GetComponentsInChildren<TextMeshPro>(false).Select(t => t.text).Where(t => t.Length > 0).Distinct().Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Counts enabled sprite renderers under the widget's active root that use this sprite. Root is
    /// assumed present, so call it only after Ready.
    /// </summary>
    private static int Pieces(HudWidget widget, Sprite sprite) =>
        widget.HudElement.Root!.GetComponentsInChildren<SpriteRenderer>(false).Count(s => s.enabled && s.sprite == sprite);

    // Frames until the HUD shows the widget; its first ticks put its readings' hooks on.
    private static void Ready(HudWidget widget)
    {
        // The pattern fails both for a null RootObject and for an inactive one. Waiting gives up
        // after 60 frames rather than looping forever.
        for (var i = 0; i < 60 && widget.HudElement.RootObject is not { activeSelf: true }; i++) Host.Frames();
        // One more frame after the root shows gives the widget its first tick.
        Host.Frames();
    }

    /// <summary>
    /// Wraps a fixed string in the Il2Cpp delegate type that the game's objective methods take.
    /// </summary>
    private static Il2CppSystem.Func<string> Func(string text) => new(() => text);

    // A slot's row, wherever other gear in the backpack puts it.
    private static InventoryRow Row(InventorySlot slot) =>
        Enumerable.Range(0, UIKit.Inventory.Count).Select(UIKit.Inventory.Row).Single(r => r.Slot == slot);

    /// <summary>
    /// Builds gear whose public name and PlayFab name are the same string. The readings below
    /// report the archetype as Kind and the public name as Name.
    /// </summary>
    private static Gear.GearIDRange Gun(string name, string archetype) =>
        new() { PublicGearName = name, ArchetypeName = archetype, PlayfabItemName = name };

    // A level with teammates seated first; LeaveTeammates takes them out.
    private static PlayerAgent LevelWith(int players)
    {
        // Enters the lobby before seating the players, then starts the level and returns the local
        // agent. The count includes the local player: LevelWith(2) gives one teammate and
        // LevelWith(3) gives two.
        Host.Lobby();
        GameWorld.Lobby(players);
        return Host.Level();
    }

    /// <summary>
    /// Leaves only the local player in the lobby. Tests call it in finally blocks so seated
    /// teammates don't carry into later tests.
    /// </summary>
    private static void LeaveTeammates()
    {
        // The snapshot from ToArray lets players be removed without changing the collection being
        // walked.
        foreach (var player in SNetwork.SNet.LobbyPlayers.ToArray())
            if (!player.IsLocal) SNetwork.SNet.LobbyPlayers.Remove(player);
    }

    /// <summary>
    /// Vitals are relative values: a health of 10 reads as 0.4 here, and 1 reads as 0.04 in the
    /// last test.
    /// </summary>
    [Fact]
    public void VitalsFollowTheLocalPlayerAndTheGameHealthCall()
    {
        var local = Host.Level();
        var vitals = UIKit.Vitals;
        local.Damage.Health = 10f;
        local.Damage.Infection = 0.3f;
        // Downed, infection and the melee buff are set together, so one frame shows all of them in
        // the first tuple.
        local.Locomotion.ChangeState(PLOC_State.Downed);
        local.MeleeBuffActive = true;
        Host.Frames();
        Assert.Equal((0.4f, 0.3f, true, true, true), (vitals.Health, vitals.Infection, vitals.Alive, vitals.Downed, vitals.MeleeBuff));
        // Going from Downed to Grabbed must clear Downed and report the hold, which checks that
        // state is read fresh rather than latched.
        local.Locomotion.ChangeState(PLOC_State.Grabbed);
        local.MeleeBuffActive = false;
        Host.Frames();
        Assert.Equal((PlayerHold.Grabbed, false, false), (vitals.Held, vitals.Downed, vitals.MeleeBuff));
    }

    /// <summary>
    /// Drives every input the objectives reading takes, so one frame can check header, layers,
    /// progression, timer and map prompt together.
    /// </summary>
    [Fact]
    public void ObjectivesReadHeaderLayersProgressionAndTimer()
    {
        Host.Level();
        var objectives = UIKit.Objectives;
        var layer = GuiManager.PlayerLayer!;
        // The same data block goes to all three layers. The Sub text comes from GoToZone because
        // the status passed is GoToZone.
        var data = new WardenObjectiveDataBlock { GoToZone = "Go to ZONE 49" };
        layer.UpdateObjectiveHeader(Func("R1A1 : THE TUTORIAL"));
        layer.UpdateObjectives(LG_LayerType.MainLayer, Func("Find the HSU"), data, eWardenSubObjectiveStatus.GoToZone, true);
        // The last argument marks the layer visible. Passing false here is what makes Count 2
        // instead of 3 below.
        layer.UpdateObjectives(LG_LayerType.SecondaryLayer, Func("hidden"), data, eWardenSubObjectiveStatus.GoToZone, false);
        layer.UpdateObjectives(LG_LayerType.ThirdLayer, Func("Overload"), data, eWardenSubObjectiveStatus.GoToZone, true);
        // Progression rows are keyed by an id, here 7, which RemoveProgressionObjective takes
        // again below.
        layer.m_wardenObjective!.SetProgressionObjective(7, Func("UPLINK"), Func("1 of 3"));
        var timer = layer.m_objectiveTimer!;
        timer.SetTimerActive(true);
        timer.UpdateTimerTitle("EXTRACTION");
        // 65.4 seconds is shown as "01:05": one minute and five seconds, with the fraction
        // dropped.
        timer.UpdateTimerText(65.4f);
        Host.Frames();
        Assert.Equal("R1A1 : THE TUTORIAL", objectives.Header);
        Assert.Equal(2, objectives.Count);
        var main = objectives.Layer(0);
        Assert.Equal((ObjectiveTier.Main, "MAIN", "Find the HSU", "Go to ZONE 49"), (main.Tier, main.Tag, main.Main, main.Sub));
        // The status reaches the reading through an int cast, so the two enums must keep matching
        // values.
        Assert.Equal((ObjectiveStatus)(int)eWardenSubObjectiveStatus.GoToZone, main.Status);
        // The hidden secondary layer is skipped, so the overload layer is the second shown.
        Assert.Equal(ObjectiveTier.Overload, objectives.Layer(1).Tier);
        Assert.Equal(1, objectives.ProgressionCount);
        Assert.Equal(("UPLINK", "1 of 3"), (objectives.Progression(0).Header, objectives.Progression(0).Text));
        Assert.Equal((true, "EXTRACTION", "01:05"), (objectives.TimerActive, objectives.TimerTitle, objectives.TimerText));
        Assert.Equal("PRESS [TAB] FOR MAP", objectives.MapPrompt);

        // Removing the last row changes no text, yet listeners hear of it.
        var announced = 0;
        // The counter is attached only around the removal, so it sees just that one change.
        Action count = () => announced++;
        objectives.Changed += count;
        layer.m_wardenObjective.RemoveProgressionObjective(7);
        objectives.Changed -= count;
        Assert.Equal((0, 1), (objectives.ProgressionCount, announced));
        // Level cleanup must reset every part of the reading. An empty header, not null, is the
        // expected cleared value.
        layer.OnLevelCleanup();
        Host.Frames();
        Assert.Equal((0, 0, false, ""), (objectives.Count, objectives.ProgressionCount, objectives.TimerActive, objectives.Header));
    }

    /// <summary>
    /// Covers the prompt, its hold bar, the message line and the extra info from a timed
    /// interaction, then hiding the prompt.
    /// </summary>
    [Fact]
    public void InteractionReadsPromptKeyBarMessageAndStyle()
    {
        Host.Level();
        var interaction = UIKit.Interaction;
        var layer = GuiManager.InteractionLayer!;
        layer.SetInteractPrompt("OPEN DOOR", "[E]", ePUIMessageStyle.Default);
        // The prompt's timer object is turned on by hand; a fill of 0.25 should read back as
        // Progress 0.25.
        layer.m_interactPrompt!.m_timer!.gameObject.SetActive(true);
        layer.m_interactPrompt.SetTimerFill(0.25f);
        // The message is set through a CharBuffer, the type m_message.SetMessage takes, rather
        // than a string.
        var buffer = new TenCC.Utils.CharBuffer();
        buffer.Set("SECURITY DOOR LOCKED");
        layer.m_message!.SetMessage(buffer);
        layer.m_message.SetStyle(ePUIMessageStyle.Warning);
        layer.MessageVisible = true;
        // A throwaway Interact_Timed supplies the additional text once its info getter is called.
        // It is destroyed at the end so it doesn't outlive the test.
        var timed = new GameObject("Door").AddComponent<Interact_Timed>();
        timed.m_additionalInfo = "Hold to open";
        timed.GetAdditionalInteractionInfo();
        Host.Frames();
        Assert.Equal(("OPEN DOOR", "[E]", true, true), (interaction.Text, interaction.Key, interaction.Visible, interaction.Usable));
        Assert.Equal(0.25f, interaction.Progress, 3);
        Assert.Equal("Hold to open", interaction.AdditionalText);
        Assert.Equal(("SECURITY DOOR LOCKED", InteractionStyle.Warning, true), (interaction.Message, interaction.MessageStyle, interaction.MessageVisible));
        // The message's bar is hidden: -1. Hiding the prompt drops its bar and extra text.
        Assert.Equal(-1f, interaction.MessageProgress);
        // After the prompt is hidden, Progress falls back to -1 and AdditionalText to the empty
        // string, as the existing comment says.
        layer.InteractPromptVisible = false;
        Host.Frames();
        Assert.Equal((false, -1f, ""), (interaction.Visible, interaction.Progress, interaction.AdditionalText));
        UnityEngine.Object.Destroy(timed.gameObject);
    }

    /// <summary>
    /// The bioscan HUD's fields are written directly, and the reading takes them only while the HUD
    /// is visible and closest to the player.
    /// </summary>
    [Fact]
    public void BioscanReadsTheClosestVisibleScan()
    {
        Host.Level();
        var scan = UIKit.Scan;
        var hud = GuiManager.PlayerLayer!.m_bioscanHud!;
        hud.gameObject.SetActive(true);
        (hud.m_visible, hud.m_isClosestToPlayer, hud.m_playersInScan, hud.m_playersMax) = (true, true, 2, 4);
        (hud.m_playerRequirement, hud.m_localPlayerInScan, hud.m_hasAlarm) = (ChainedPuzzles.PlayerRequirement.All, true, true);
        // Two of four players, local player inside, alarm on: the reading must mirror each field
        // after one frame.
        Host.Frames();
        Assert.True(scan.Active);
        Assert.Equal((2, 4, true, true), (scan.PlayersIn, scan.PlayersMax, scan.LocalIn, scan.Alarm));
        // The requirement crosses enums through an int cast, so their values must line up.
        Assert.Equal((ScanRequirement)(int)ChainedPuzzles.PlayerRequirement.All, scan.Requirement);
        // A scan that is not the closest is not read; the reading goes inactive.
        hud.m_isClosestToPlayer = false;
        // This new count of 3 must not show: PlayersIn keeps the last value read, 2, while the
        // scan is inactive.
        hud.m_playersInScan = 3;
        Host.Frames(2);
        Assert.False(scan.Active);
        Assert.Equal(2, scan.PlayersIn);
        // The HUD is hidden again so later tests don't find an active scan.
        hud.gameObject.SetActive(false);
    }

    /// <summary>
    /// Subtitle speaker and text are checked with no frame in between, so the reading follows
    /// ShowMultiLineSubtitle at once.
    /// </summary>
    [Fact]
    public void SubtitlesReadLineSpeakerAndEnd()
    {
        Host.Level();
        var subtitles = UIKit.Subtitles;
        var game = GuiManager.PlayerLayer!.m_subtitles!;
        game.m_header!.text = "WARDEN";
        game.ShowMultiLineSubtitle("Proceed.\nDo not fail.", 2f);
        Assert.Equal(("WARDEN", "Proceed.\nDo not fail.", true), (subtitles.Speaker, subtitles.Text, subtitles.Visible));
        // Two seconds a line, two lines.
        Assert.Equal(Time.time + 4f, subtitles.Until, 3);
        // Frames(5, 1f) is expected to carry time past that four-second end, so the line is no
        // longer visible.
        Host.Frames(5, 1f);
        Assert.False(subtitles.Visible);
    }

    /// <summary>
    /// Checks the rows for a gun and a melee weapon, the held magazine and its text, the Version
    /// counter across ammo and stamina updates, and cleanup.
    /// </summary>
    [Fact]
    public void InventoryReadsRowsHeldMagazineAndChanges()
    {
        var local = Host.Level();
        var inventory = UIKit.Inventory;
        var pack = PlayerBackpackManager.LocalBackpack!;
        // The reserve of 60 out of a cap of 120 gives ReserveRel 0.5 below. The clip starts full
        // at its size of 12.
        GameWorld.Give(local, InventorySlot.GearStandard, Gun("Shelling S49", "Pistol"), clipSize: 12, ammoInPack: 60f, ammoMaxCap: 120f);
        GameWorld.Give(local, InventorySlot.GearMelee, Gun("Kovac Sledgehammer", "Sledgehammer"));
        local.Inventory.Wield(InventorySlot.GearStandard);
        var list = GuiManager.PlayerLayer!.Inventory!;
        // UpdateAllSlots is the game call the reading follows. The frame after it lets the rows be
        // read.
        list.UpdateAllSlots();
        Host.Frames();
        var gun = Row(InventorySlot.GearStandard);
        Assert.Equal(("Pistol", "Shelling S49", true), (gun.Kind, gun.Name, gun.Selected));
        Assert.Equal((12, 60, 12, 120, 0.5f, false), (gun.Clip, gun.Reserve, gun.ClipSize, gun.ReserveMax, gun.ReserveRel, gun.Infinite));
        var melee = Row(InventorySlot.GearMelee);
        // A melee row has no ammo: Clip and Reserve are -1 and it counts as Infinite.
        Assert.Equal((-1, -1, true, false), (melee.Clip, melee.Reserve, melee.Infinite, melee.Selected));
        Assert.Equal(new HeldMagazine(true, 12, 12), inventory.Held);
        Assert.Equal("12", inventory.HeldText);

        // The game prints new ammo and stamina: the reading follows, once.
        var version = inventory.Version;
        ((ItemEquippable)pack.Slots[InventorySlot.GearStandard].Instance!).m_clip = 3;
        list.UpdateAmmoForItem(pack.Slots[InventorySlot.GearStandard]);
        list.SetMeleeStamina(0.5f);
        Host.Frames(2);
        // Ammo and stamina changed over these two frames, yet Version moves by one. The last test
        // shows stamina alone moves it by none.
        Assert.Equal(version + 1, inventory.Version);
        Assert.Equal("3", inventory.HeldText);
        Assert.Equal(0.5f, Row(InventorySlot.GearMelee).Stamina);
        // In hand, the melee weapon holds no magazine.
        local.Inventory.Wield(InventorySlot.GearMelee);
        Host.Frames();
        // With the melee weapon in hand, Held is not Limited and the held text is the infinity
        // sign instead of a count.
        Assert.Equal((false, true, "∞"), (inventory.Held.Limited, Row(InventorySlot.GearMelee).Selected, inventory.HeldText));
        // Level cleanup empties it.
        GuiManager.PlayerLayer.OnLevelCleanup();
        // No frame is needed here: cleanup empties the reading at once.
        Assert.Equal(0, inventory.Count);
        // The given gear is taken out of the local backpack so later tests start with empty slots.
        pack.Slots.Remove(InventorySlot.GearStandard);
        pack.Slots.Remove(InventorySlot.GearMelee);
    }

    /// <summary>
    /// The later call replaces the earlier one. A priority sub-objective message also sets
    /// IsSubObjective.
    /// </summary>
    [Fact]
    public void WardenIntelFromTheGameShowAndSubObjectives()
    {
        Host.Level();
        var intel = UIKit.Intel;
        var layer = GuiManager.PlayerLayer!;
        layer.ShowWardenIntel("Find the key", 6f);
        Assert.Equal(("Find the key", 6f, false), (intel.Text, intel.Duration, intel.IsSubObjective));
        layer.ShowPrioritySubObjectiveMessage(new SubObjectiveMessage { NewText = "Scan done", Duration = 3f });
        Assert.Equal(("Scan done", 3f, true), (intel.Text, intel.Duration, intel.IsSubObjective));
    }

    /// <summary>
    /// Notices age out by frames: AMMO PACK is 190 frames old at the second check and gone, while
    /// MEDIPACK, at 130, stays until 60 more frames pass.
    /// </summary>
    [Fact]
    public void PickupsListWhatWasJustPickedUpAndAgeOut()
    {
        Host.Level();
        var pickups = UIKit.Pickups;
        var layer = GuiManager.InteractionLayer!;
        layer.ShowPickupNotice("AMMO PACK");
        Host.Frames(60);
        layer.ShowPickupNotice("MEDIPACK");
        // An empty notice is ignored, so only two entries are listed.
        layer.ShowPickupNotice("");
        Host.Frames();
        Assert.Equal(["AMMO PACK", "MEDIPACK"], Enumerable.Range(0, pickups.Count).Select(pickups.Text));
        Host.Frames(130);
        Assert.Equal(["MEDIPACK"], Enumerable.Range(0, pickups.Count).Select(pickups.Text));
        Host.Frames(60);
        Assert.Equal(0, pickups.Count);
    }

    /// <summary>
    /// Covers zone, heading and altitude from the player's node, position and camera.
    /// </summary>
    [Fact]
    public void LocationReadsZoneHeadingAndAltitude()
    {
        var local = Host.Level();
        // The zone number comes from the course node's zone nav info: 49 reads as "ZONE 49".
        local.CourseNode = new AIG_CourseNode { m_zone = new LG_Zone { NavInfo = new LG_NavInfo { Number = 49 } } };
        local.transform.position = new Vector3(0f, 12.4f, 0f);
        // Looking along +x reads as a heading of 090° E. A height of 12.4 is rounded to "12 M".
        local.FPSCamera.transform.rotation = Quaternion.LookRotation(new Vector3(1f, 0f, 0f));
        Host.Frames();
        var location = UIKit.Location;
        Assert.Equal(("ZONE 49", "090° E", "12 M"), (location.Zone, location.Heading, location.Altitude));
    }

    /// <summary>
    /// Two players give one teammate on the compass, next to the game's beacon and ping and a mod
    /// waypoint.
    /// </summary>
    [Fact]
    public void CompassHoldsBeaconPingTeammatesAndModWaypoints()
    {
        LevelWith(2);
        try
        {
            var gui = GuiManager.Current!;
            gui.m_locatorBeacon!.SetState(true, new Vector3(0f, 1.6f, 10f));
            // A ping set to false must not show on the compass, which the DoesNotContain below
            // checks.
            gui.m_terminalPing!.SetState(false, Vector3.zero);
            var waypoints = UIKit.Mod("Test.Readings.Compass").AddWaypoints("Points")!;
            waypoints.Bearing = true;
            // Ready runs before Add so the waypoints widget already has its readings hooked when
            // the point arrives.
            Ready(waypoints);
            waypoints.Add(new Waypoint(new Vector3(-5f, 1.6f, 0f), UIText.Empty, CompassPointKind.Here));
            Host.Frames(3);
            var compass = UIKit.Compass;
            var points = Enumerable.Range(0, compass.Count).Select(compass.Get).ToArray();
            var beacon = Assert.Single(points, p => p.Kind == CompassPointKind.Locator);
            // The beacon straight ahead along +z, ten units out, is expected at azimuth 0 and
            // distance 10.
            Assert.Equal((0f, 10f), (beacon.Azimuth, beacon.Distance));
            Assert.DoesNotContain(points, p => p.Kind == CompassPointKind.TerminalPing);
            var mate = Assert.Single(points, p => p.Kind == CompassPointKind.Teammate);
            // The one teammate is expected in slot 1 and drawn in player colour.
            Assert.Equal((1, true), (mate.Slot, mate.PlayerColour));
            var mod = Assert.Single(points, p => p.Mod);
            // The mod point at -5 on x is expected to the left, at an azimuth of -90 degrees.
            Assert.Equal(-90f, mod.Azimuth, 2);
            waypoints.Remove();
        }
        finally
        {
            // The beacon is turned off in finally so later compass readings don't inherit it.
            GuiManager.Current!.m_locatorBeacon!.SetState(false, Vector3.zero);
            LeaveTeammates();
        }
    }

    /// <summary>
    /// Three players: the two teammates are sorted by slot so mates[0] and mates[1] match Get(0)
    /// and Get(1).
    /// </summary>
    [Fact]
    public void TeammatesReadNamesHealthAmmoAndSpeaker()
    {
        LevelWith(3);
        try
        {
            var mates = PlayerManager.PlayerAgentsInLevel.ToArray().Where(a => !a.IsLocallyOwned).OrderBy(a => a.PlayerSlotIndex).ToArray();
            // A health of 5 reads as 0.2. The second teammate's reserve of 50 out of 100 reads as
            // Ammo 0.5.
            mates[0].Damage.Health = 5f;
            var ammo = PlayerBackpackManager.GetBackpack(mates[1].Owner)!.AmmoStorage;
            (ammo.StandardAmmo.AmmoInPack, ammo.StandardAmmo.AmmoMaxCap) = (50f, 100f);
            PlayerChatManager.Current!.CurrentSNetSpeaker = mates[1].Owner;
            // Twenty frames let the teammate readings update before the asserts.
            Host.Frames(20);
            var teammates = UIKit.Teammates;
            Assert.Equal(2, teammates.Count);
            var (first, second) = (teammates.Get(0), teammates.Get(1));
            Assert.Equal(("Player 2", 0.2f, false), (first.Name, first.Health, first.Speaking));
            Assert.Equal(("Player 3", true, 0.5f), (second.Name, second.Speaking, second.Ammo));
        }
        finally { LeaveTeammates(); }
    }

    /// <summary>
    /// Checks that a registered gear name replaces the game's name on the lobby card and the
    /// in-level weapon list, and follows language changes.
    /// </summary>
    [Fact]
    public void GearNamesTranslateLobbySlotsWeaponWindowWeaponListAndFollowTheLanguage()
    {
        Host.Lobby();
        var gun = Gun("Test Readings Rifle", "Rifle");
        var word = "Fusil d'essai";
        // The name comes from a delegate that captures word, so changing word and then switching
        // language tests that the delegate is called again rather than cached.
        UIKit.GearName("Test Readings Rifle", () => word);
        _ = UIKit.Inventory;
        var bar = CellMenu.CM_PageLoadout.Current!.m_playerLobbyBars[0];
        bar.m_pickedGear[InventorySlot.GearStandard] = gun;
        var service = Localization.Text.TextLocalizationService!;
        try
        {
            // The lobby card's public name and its name text must both take the translated word.
            bar.UpdateWeaponWindowInfo();
            var card = bar.m_inventorySlotItems[0];
            Assert.Equal(("Fusil d'essai", "Fusil d'essai"), (card.GearPublicName, card.m_nameText!.text));
            word = "Testgewehr";
            service.SetCurrentLanguage(Localization.Language.German);
            Host.Frames();
            Assert.Equal(("Testgewehr", "Testgewehr"), (card.GearPublicName, card.m_nameText.text));

            // The same gear is then given in a level, so the weapon list is checked with the
            // German word still set.
            var local = Host.Level();
            GameWorld.Give(local, InventorySlot.GearStandard, gun, clipSize: 30);
            var list = GuiManager.PlayerLayer!.Inventory!;
            list.UpdateAllSlots();
            var line = list.m_inventorySlots[InventorySlot.GearStandard];
            // The detailed name is translated as set; the archetype line takes the slot gear's name.
            Assert.Equal(("Testgewehr", "Testgewehr"), (line.m_selected_detailedName!.text, line.m_slim_archetypeName!.text));
            Host.Frames();
            Assert.Equal("Testgewehr", Row(InventorySlot.GearStandard).Name);
            word = "Rifle of tests";
            // Switching back to English with a new word updates both lines that are already drawn.
            service.SetCurrentLanguage(Localization.Language.English);
            Host.Frames();
            Assert.Equal(("Rifle of tests", "Rifle of tests"), (line.m_selected_detailedName.text, line.m_slim_archetypeName.text));
        }
        finally
        {
            // The finally block puts English back and takes the rifle out of both the lobby bar
            // and the backpack, whichever step failed.
            service.SetCurrentLanguage(Localization.Language.English);
            bar.m_pickedGear.Remove(InventorySlot.GearStandard);
            PlayerBackpackManager.LocalBackpack?.Slots.Remove(InventorySlot.GearStandard);
        }
    }

    /// <summary>
    /// The expected labels are in ordinal order, as Texts returns them, which is why "00:30" comes
    /// first.
    /// </summary>
    [Fact]
    public void ObjectivesWidgetDrawsHeaderLayersTimerAndIntel()
    {
        Host.Level();
        var widget = UIKit.Mod("Test.Readings.Objectives").AddObjectives("Feed")!;
        Ready(widget);
        var layer = GuiManager.PlayerLayer!;
        layer.UpdateObjectiveHeader(Func("R2B1"));
        // The Sub text comes from FindLocationInfo because that is the status passed.
        layer.UpdateObjectives(LG_LayerType.MainLayer, Func("Find the HSU"), new WardenObjectiveDataBlock { FindLocationInfo = "Look in ZONE 50" }, eWardenSubObjectiveStatus.FindLocationInfo, true);
        layer.m_objectiveTimer!.SetTimerActive(true);
        layer.m_objectiveTimer.UpdateTimerText(30f);
        layer.ShowWardenIntel("Power is out", 10f);
        Host.Frames(20);
        Assert.Equal(["00:30", "Find the HSU", "Look in ZONE 50", "MAIN", "Power is out", "R2B1"], Texts(widget));
        widget.Remove();
        // Cleanup clears the objectives, so they don't leak into later objective tests.
        layer.OnLevelCleanup();
    }

    /// <summary>
    /// The interaction widget draws prompt, message, pickups and the bioscan's player slots in one
    /// place.
    /// </summary>
    [Fact]
    public void InteractionWidgetDrawsPromptMessageScanSlotsAndPickups()
    {
        Host.Level();
        var widget = UIKit.Mod("Test.Readings.Interaction").AddInteraction("Prompt")!;
        Ready(widget);
        var layer = GuiManager.InteractionLayer!;
        layer.SetInteractPrompt("OPEN DOOR", "[E]");
        layer.SetMessage("SCANNING");
        layer.m_message!.SetStyle(ePUIMessageStyle.Bioscan);
        layer.MessageVisible = true;
        var hud = GuiManager.PlayerLayer!.m_bioscanHud!;
        hud.gameObject.SetActive(true);
        (hud.m_visible, hud.m_isClosestToPlayer, hud.m_playersInScan, hud.m_playersMax) = (true, true, 1, 3);
        layer.ShowPickupNotice("AMMO PACK");
        Host.Frames(20);
        // The key "[E]" is drawn as "E".
        Assert.Equal(["AMMO PACK", "E", "OPEN DOOR", "SCANNING"], Texts(widget));
        // A filled slot for each player in the scan, outlines for the ones it still needs.
        Assert.True(Pieces(widget, UIKitSprites.Chamfer) == 1 && Pieces(widget, UIKitSprites.ChamferLine) > 0);
        hud.m_playersInScan = 3;
        Host.Frames(2);
        // When all three are in, three slots are filled and no outline is left.
        Assert.Equal((3, 0), (Pieces(widget, UIKitSprites.Chamfer), Pieces(widget, UIKitSprites.ChamferLine)));
        widget.Remove();
        // Prompt, message and scan are hidden again so later tests start without them.
        hud.gameObject.SetActive(false);
        layer.MessageVisible = false;
        layer.InteractPromptVisible = false;
    }

    [Fact]
    public void SubtitlesWidgetDrawsSpeakerAndLineThenFades()
    {
        Host.Level();
        var widget = UIKit.Mod("Test.Readings.Subtitles").AddSubtitles("Lines")!;
        Ready(widget);
        var game = GuiManager.PlayerLayer!.m_subtitles!;
        game.m_header!.text = "WARDEN";
        game.ShowSingleLineSubtitle("Proceed to the lift.", 2f);
        Host.Frames(20);
        Assert.Equal(["Proceed to the lift.", "WARDEN"], Texts(widget));
        // After 180 more frames the widget has no active labels left: the line has faded out.
        Host.Frames(180);
        Assert.Empty(Texts(widget));
        widget.Remove();
    }

    /// <summary>
    /// A row tag returning null text draws nothing for that teammate. The overhead tag belongs
    /// above the player, not in the row.
    /// </summary>
    [Fact]
    public void TeammatesWidgetDrawsRowsWithTheirRowTags()
    {
        LevelWith(2);
        var mod = UIKit.Mod("Test.Readings.Teammates");
        var widget = mod.AddTeammates("Squad")!;
        // Only Player 2 gets "MEDIC"; other teammates get a null text.
        var tag = mod.AddTeammateTag("Role", player => new TeammateTag { Text = player.NickName == "Player 2" ? "MEDIC" : null! })!;
        var overhead = mod.AddTeammateTag("Over", player => new TeammateTag { Text = "ABOVE" }, TeammateTagPlace.Overhead)!;
        try
        {
            var mate = PlayerManager.PlayerAgentsInLevel.ToArray().First(a => !a.IsLocallyOwned);
            mate.Damage.Health = 5f;
            // A health of 5 is drawn as "20" (percent). The downed state adds the "DOWNED" label.
            mate.Locomotion.ChangeState(PLOC_State.Downed);
            Host.Frames(20);
            // The overhead tag is not drawn in the row.
            Assert.Equal(["20", "DOWNED", "MEDIC", "Player 2"], Texts(widget));
        }
        finally { tag.Remove(); overhead.Remove(); widget.Remove(); LeaveTeammates(); }
    }

    /// <summary>
    /// The held weapon opens into a card, while the other gear stays a row showing clip and
    /// reserve.
    /// </summary>
    [Fact]
    public void LoadoutWidgetDrawsTheHeldCardAndTheRows()
    {
        var local = Host.Level();
        var pack = PlayerBackpackManager.LocalBackpack!;
        GameWorld.Give(local, InventorySlot.GearStandard, Gun("Shelling S49", "Pistol"), clipSize: 12, ammoInPack: 60f, ammoMaxCap: 120f);
        GameWorld.Give(local, InventorySlot.GearSpecial, Gun("Mastaba R66", "Shotgun"), clipSize: 4, ammoInPack: 10f, ammoMaxCap: 40f);
        local.Inventory.Wield(InventorySlot.GearStandard);
        GuiManager.PlayerLayer!.Inventory!.UpdateAllSlots();
        var widget = UIKit.Mod("Test.Readings.Loadout").AddLoadout("Card")!;
        try
        {
            Host.Frames(30);
            // The texts are joined so Contains can find both whole labels and parts of labels,
            // such as ">12<".
            var texts = string.Join("|", Texts(widget));
            // The held pistol opens into its card, the shotgun stays a row (clip | reserve).
            foreach (var part in new[] { "Shelling S49", "Pistol", "RSV", ">12<", "Mastaba R66", "Shotgun", "4 | 10" }) Assert.Contains(part, texts);
        }
        finally
        {
            widget.Remove();
            pack.Slots.Remove(InventorySlot.GearStandard);
            // Both given weapons come out of the backpack however the asserts end.
            pack.Slots.Remove(InventorySlot.GearSpecial);
        }
    }

    /// <summary>
    /// Checks when readings refresh and when Version and Changed move.
    /// </summary>
    [Fact]
    public void ReadingsAreReadOncePerFrameAndAnnounceOnlyChanges()
    {
        var local = LevelWith(2);
        try
        {
            // Vitals are read once a frame: a change shows from the next one.
            var vitals = UIKit.Vitals;
            var health = vitals.Health;
            local.Damage.Health = 1f;
            // The change of health is not seen in the same frame: the value read before it is
            // returned.
            Assert.Equal(health, vitals.Health);
            Host.Frames();
            Assert.Equal(0.04f, vitals.Health, 3);

            // Teammates too; names are read again once a second.
            var mate = PlayerManager.PlayerAgentsInLevel.ToArray().First(a => !a.IsLocallyOwned);
            var teammates = UIKit.Teammates;
            Assert.Equal("Player 2", teammates.Get(0).Name);
            // A renamed teammate keeps the old name after one frame and shows the new one after 70
            // more.
            mate.PlayerName = "Bishop";
            Host.Frames();
            Assert.Equal("Player 2", teammates.Get(0).Name);
            Host.Frames(70);
            Assert.Equal("Bishop", teammates.Get(0).Name);

            // The location's version moves only when what it shows does.
            var location = UIKit.Location;
            var version = location.Version;
            Host.Frames();
            // An idle frame leaves the location version alone. Moving up 3 units changes the
            // altitude text and bumps it once.
            Assert.Equal(version, location.Version);
            local.transform.position += new Vector3(0f, 3f, 0f);
            Host.Frames();
            Assert.Equal(version + 1, location.Version);

            // The same prompt again announces nothing; a new key once, with Changed.
            var interaction = UIKit.Interaction;
            var layer = GuiManager.InteractionLayer!;
            layer.SetInteractPrompt("PICK UP", "[E]");
            var announced = 0;
            Action count = () => announced++;
            interaction.Changed += count;
            version = interaction.Version;
            // Repeating "PICK UP" with "[E]" changes nothing. Changing the key to "[F]" bumps
            // Version and raises Changed once each, with no frame in between.
            layer.SetInteractPrompt("PICK UP", "[E]");
            layer.SetInteractPrompt("PICK UP", "[F]");
            interaction.Changed -= count;
            Assert.Equal((version + 1, 1), (interaction.Version, announced));

            // A repeated subtitle renews its end, same version.
            var subtitles = UIKit.Subtitles;
            var game = GuiManager.PlayerLayer!.m_subtitles!;
            game.ShowSingleLineSubtitle("Hold.", 1f);
            version = subtitles.Version;
            Host.Frames(30);
            // Thirty frames later the same line is shown again: Until moves to Time.time + 1 while
            // Version stays.
            game.ShowSingleLineSubtitle("Hold.", 1f);
            Assert.Equal(version, subtitles.Version);
            Assert.Equal(Time.time + 1f, subtitles.Until, 3);

            // The objective timer announces only a new whole second.
            var objectives = UIKit.Objectives;
            var timer = GuiManager.PlayerLayer.m_objectiveTimer!;
            timer.SetTimerActive(true);
            timer.UpdateTimerText(10.9f);
            version = objectives.Version;
            // 10.9 and 10.2 both show "00:10", so there is no change. 9.8 shows "00:09" and bumps
            // Version by one.
            timer.UpdateTimerText(10.2f);
            Assert.Equal(version, objectives.Version);
            timer.UpdateTimerText(9.8f);
            Assert.Equal((version + 1, "00:09"), (objectives.Version, objectives.TimerText));
            // The timer is turned off so later tests don't see it running.
            timer.SetTimerActive(false);

            // A blade's charge alone is no weapon list change.
            var inventory = UIKit.Inventory;
            Host.Frames();
            version = inventory.Version;
            // Melee stamina alone must not move the inventory Version, unlike the ammo change
            // earlier.
            GuiManager.PlayerLayer.Inventory!.SetMeleeStamina(0.3f);
            Host.Frames();
            Assert.Equal(version, inventory.Version);
        }
        finally { LeaveTeammates(); }
    }
}
