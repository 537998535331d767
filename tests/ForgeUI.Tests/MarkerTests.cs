// Markers on the game's nav-marker layer (plain, enemy, counting down), teammate
// tags on the rows and over the markers, pings, the camera readings, chat notices, the weapon list
// and interaction prompts, each run as a calling mod or the game would and read off the stand-ins.
using Enemies;
using Player;
using SNetwork;
using TMPro;
using UnityEngine;
using Xunit;

namespace ForgeUI.Tests;

/// <summary>
/// Each test starts a level or the load through Host and adds markers, tags, pings or prompts
/// through UIKit. It then reads the game's own objects, mostly NavMarker fields, and removes what
/// it made, so that later tests' Single lookups still find exactly one match.
/// </summary>
public class MarkerTests
{
    /// <summary>
    /// The layer GuiManager holds right now; one test sets it to null and later puts it back.
    /// </summary>
    private static NavMarkerLayer Layer => GuiManager.NavMarkerLayer!;

    /// <summary>
    /// Single fails when no marker tracks the anchor, or when more than one does. Null entries are
    /// skipped, and under Unity's equality these include destroyed markers.
    /// </summary>
    private static NavMarker MarkerOn(GameObject anchor) => Layer.m_markers.Single(marker => marker != null && marker.m_trackingObj == anchor);

    /// <summary>
    /// Inactive objects are searched too, so a hidden leftover still counts; the result is null
    /// when nothing has the name.
    /// </summary>
    private static GameObject? Named(string name) =>
        UnityEngine.Object.FindObjectsOfType<Transform>(true).FirstOrDefault(t => t.name == name)?.gameObject;

    /// <summary>
    /// Counts log lines that carry a bracketed code such as [ui-chat-notice-needs-text]; tests
    /// compare the count before and after an action.
    /// </summary>
    private static int Lines(string code) => Host.Log.Count(line => line.Contains("[" + code + "]"));

    [Fact]
    public void NavMarkerShowsItsTitleAndDistanceOnlyWhenAsked()
    {
        Host.Level();
        var near = new GameObject("Near") { transform = { position = new Vector3(0f, 0f, 12f) } };
        var far = new GameObject("Far") { transform = { position = new Vector3(0f, 0f, 40f) } };

        Assert.NotNull(UIKit.AddNavMarker(near, "Exit"));
        // showDistance false hides only the distance text; the title is kept.
        Assert.NotNull(UIKit.AddNavMarker(far, "Cache", showDistance: false));
        Host.Frames();

        NavMarker withDistance = MarkerOn(near), without = MarkerOn(far);
        Assert.Equal("Exit", withDistance.m_title!.text);
        Assert.True(withDistance.m_distance!.gameObject.activeSelf);
        Assert.Equal("Cache", without.m_title!.text);
        Assert.False(without.m_distance!.gameObject.activeSelf);
        // A null anchor throws instead of returning null.
        Assert.Throws<ArgumentNullException>(() => UIKit.AddNavMarker(null!, "Nothing"));

        // Removed so that a later MarkerOn does not meet these markers.
        Layer.RemoveMarker(withDistance);
        Layer.RemoveMarker(without);
        UnityEngine.Object.Destroy(near);
        UnityEngine.Object.Destroy(far);
    }

    [Fact]
    public void EnemyMarkerIsTintedAndUntitled()
    {
        Host.Level();
        EnemyAgent enemy = GameWorld.AddEnemy(new Vector3(4f, 0f, 9f));
        var tint = new Color(1f, 0.2f, 0.1f, 1f);

        Assert.NotNull(UIKit.AddEnemyMarker(enemy.gameObject, tint));

        NavMarker marker = MarkerOn(enemy.gameObject);
        Assert.Equal(tint, marker.m_color);
        Assert.Equal(tint, marker.m_icon!.color);
        Assert.True(marker.m_icon.gameObject.activeSelf);
        Assert.Equal("", marker.m_title!.text);

        Layer.RemoveMarker(marker);
        UnityEngine.Object.Destroy(enemy.gameObject);
    }

    [Fact]
    public void CountdownMarkerCountsDownUntilTheGameTakesItAway()
    {
        Host.Level();
        UIKitMod mod = UIKit.Mod("Test.Markers.Countdown");
        var at = new Vector3(2f, 0f, 20f);

        // The end time is absolute, in Time.time terms: here five seconds ahead.
        NavMarkerHandle? handle = mod.AddCountdownMarker(at, "Drop pod", Time.time + 5f, new Color(0f, 1f, 0f, 1f));
        Assert.NotNull(handle);
        // The marker tracks an anchor object that UIKit creates at the given point; the test finds
        // it by its name.
        GameObject anchor = Named("ForgeUI.CountdownMarker")!;
        Assert.Equal(at, anchor.transform.position);
        NavMarker marker = MarkerOn(anchor);
        Assert.Contains("DROP POD", marker.m_title!.text);
        // At the start five seconds are left, shown as 5.0 at 128% size in the colour passed in,
        // (0,1,0,1), written as #00FF00.
        Assert.Contains("<color=#00FF00><size=74%><size=128%><b><mspace=0.58em>5</mspace>.<mspace=0.58em>0", marker.m_title.text);

        // Three seconds on the title shows two left, in the urgent red.
        Host.Frames(3, 1f);
        // After three one-second frames, 5 - 3 leaves 2; the digit grows to 150% and the colour
        // switches to Countdown.UrgentHex.
        Assert.Contains("<color=#" + Countdown.UrgentHex + "><size=74%><size=150%><b><mspace=0.58em>2</mspace>", marker.m_title.text);

        // The game takes the marker away: its anchor goes with it.
        Layer.RemoveMarker(marker);
        // One frame lets UIKit notice the removal; == null then uses Unity's check for destroyed
        // objects.
        Host.Frames();
        Assert.True(anchor == null);
    }

    [Fact]
    public void WithoutTheMarkerLayerNothingIsPlacedAndNothingLeftBehind()
    {
        Host.Level();
        NavMarkerLayer layer = Layer;
        // Setting the layer field to null makes UIKit see no marker layer; the finally block puts
        // it back for later tests.
        GuiManager.Current!.m_navMarkerLayer = null;
        try
        {
            Assert.False(UIKit.NavMarkersAvailable);
            // The count is taken first, because the check is for exactly one new line.
            int before = Lines("ui-world-marker-could-not-be-placed");

            Assert.Null(UIKit.Mod("Test.Markers.NoLayer").AddCountdownMarker(Vector3.zero, "Pod", Time.time + 5f, Color.white));
            Host.Frames();

            Assert.Equal(before + 1, Lines("ui-world-marker-could-not-be-placed"));
            Assert.Null(Named("ForgeUI.CountdownMarker"));
        }
        finally
        {
            GuiManager.Current!.m_navMarkerLayer = layer;
        }
    }

    [Fact]
    public void TeammateTagShowsOnRowsAndOverTheirMarkersAndAThrowingReaderTurnsOff()
    {
        // The lobby's player count is kept so that the loop at the end can trim the added players
        // off again.
        int seated = SNet.LobbyPlayers.Count;
        Host.Load();
        // A level that is still running is ended before the two-player lobby is set up.
        if (GameStateManager.CurrentStateName == eGameStateName.InLevel) GameWorld.EndLevel();
        GameWorld.Lobby(2);
        Host.Frames();
        GameWorld.Level();
        Host.Frames(2);
        UIKitMod mod = UIKit.Mod("Test.Markers.Tag");
        HudTeammates rows = mod.AddTeammates("Rows")!;
        string? overhead = "RELOADING";
        TeammateTagSource row = mod.AddTeammateTag("Row", player => new TeammateTag { Text = "R-" + player.NickName })!;
        TeammateTagSource over = mod.AddTeammateTag("Over", _ => new TeammateTag { Text = overhead, Colour = new Color(1f, 0f, 0f, 1f) }, TeammateTagPlace.Overhead)!;
        Host.Frames(2);

        // The second lobby player's nickname here is Player 2, so the row tag reads R-Player 2 on
        // a shown text.
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<TMP_Text>(), text => text.text == "R-Player 2" && text.gameObject.activeInHierarchy);
        PlayerAgent mate = PlayerManager.PlayerAgentsInLevel.Single(agent => !agent.IsLocallyOwned);
        // This is the teammate's own marker, reached through PlaceNavMarkerOnGO; the overhead line
        // is a child of its title text.
        TextMeshPro title = mate.GetComponent<PlaceNavMarkerOnGO>()!.m_marker!.m_title!;
        TextMeshPro line = title.transform.Find("ForgeUI.TeammateOverhead")!.GetComponent<TextMeshPro>()!;
        // The colour (1,0,0,1) is written as the RGBA hex FF0000FF around the text.
        Assert.Equal("<color=#FF0000FF>RELOADING</color>", line.text);
        // The row tag is not drawn over the marker.
        Assert.DoesNotContain("R-", line.text);

        // Nothing left to show: the line goes.
        overhead = null;
        Host.Frames();
        // A null Text removes the line on the next frame rather than leaving it empty.
        Assert.True(line == null);

        TeammateTagSource bad = mod.AddTeammateTag("Bad", _ => throw new InvalidOperationException("no ammo data"), TeammateTagPlace.Overhead)!;
        Host.Frames();
        // A reader that throws is turned off after one frame, and its exception does not reach the
        // test.
        Assert.False(bad.Enabled);
        Assert.Contains(Host.Log, text => text.Contains("Teammate tag '" + bad.Id + "' failed and is turned off"));

        // With the last overhead source gone, no line is left on any marker.
        overhead = "AGAIN";
        Host.Frames();
        // With Over still registered and a text to show again, the line comes back.
        Assert.NotNull(title.transform.Find("ForgeUI.TeammateOverhead"));
        over.Remove();
        bad.Remove();
        row.Remove();
        rows.Remove();
        Host.Frames();
        Assert.Null(title.transform.Find("ForgeUI.TeammateOverhead"));
        while (SNet.LobbyPlayers.Count > seated) SNet.LobbyPlayers.RemoveAt(SNet.LobbyPlayers.Count - 1);
    }

    [Fact]
    public void PingSetsAndClearsThePlayersMarker()
    {
        PlayerAgent local = Host.Level();
        var at = new Vector3(3f, 0f, 4f);

        // The ping marker tracks an object named Ping_ plus the player's slot index, placed at the
        // given point.
        UIKit.Ping(local, at);
        NavMarker marker = Layer.m_markers.Single(m => m != null && m.m_trackingObj != null && m.m_trackingObj.name == "Ping_" + local.PlayerSlotIndex);
        Assert.Equal(at, marker.m_trackingObj!.transform.position);
        Assert.Equal((eNavMarkerStyle)1, marker.m_style);
        Assert.True(marker.m_visible);

        UIKit.ClearPing(local);
        // ClearPing takes the marker away at once: it is null with no frame run in between.
        Assert.True(marker == null);
    }

    [Fact]
    public void AimPointIsWhereTheCameraRayHits()
    {
        PlayerAgent local = Host.Level();
        FPSCamera camera = local.FPSCamera!;
        var wall = new GameObject("Wall");
        // The camera's ray readings are set by hand; AimPoint gives CameraRayPos only while
        // CameraRayObject is set.
        camera.CameraRayObject = wall;
        camera.CameraRayPos = new Vector3(1f, 2f, 30f);

        Assert.True(UIKit.AimPoint(out Vector3 at));
        Assert.Equal(new Vector3(1f, 2f, 30f), at);

        // The ray hitting nothing, or no local player, reads as no point.
        camera.CameraRayObject = null;
        Assert.False(UIKit.AimPoint(out _));
        // The hit object is put back, so the last false comes from the ended level alone.
        camera.CameraRayObject = wall;
        GameWorld.EndLevel();
        Assert.False(UIKit.AimPoint(out at));
        // When there is no point, the out value is the default zero vector.
        Assert.Equal(default, at);
        UnityEngine.Object.Destroy(wall);
    }

    [Fact]
    public void BearingFollowsTheCameraAndIsNaNWithoutOne()
    {
        PlayerAgent local = Host.Level();
        Transform eye = local.FPSCamera!.transform;
        eye.position = new Vector3(0f, 1.6f, 0f);
        // The eye is at a height of 1.6, looking along +z with no turn.
        eye.rotation = Quaternion.identity;

        // To the right, far above: height does not count.
        Assert.Equal(90f, UIKit.Bearing(new Vector3(5f, 40f, 0f)), 3);
        eye.rotation = Quaternion.Euler(0f, 90f, 0f);
        Host.Frames();
        // Turned 90 degrees to the right, the eye has the same point (5, 0, 0) straight ahead, so
        // the bearing is 0.
        Assert.Equal(0f, UIKit.Bearing(new Vector3(5f, 0f, 0f)), 3);

        GameWorld.EndLevel();
        Host.Frames();
        Assert.True(float.IsNaN(UIKit.Bearing(new Vector3(5f, 0f, 0f))));
    }

    [Fact]
    public void ChatNoticeIsALocalLineAndNeedsAText()
    {
        Host.Level();
        PUI_GameEventLog log = GuiManager.PlayerLayer!.m_gameEventLog!;

        // The notice is written as the local player's nickname, a colon and the text, as the last
        // item of the event log.
        Assert.True(UIKit.PostChatNotice("Markers test notice"));
        PUI_GameEventLog_Item last = log.m_logItems[log.m_logItems.Count - 1];
        Assert.Equal(SNet.LocalPlayer!.NickName + ": Markers test notice", last.m_text!.text);

        int before = log.m_logItems.Count;
        Assert.False(UIKit.PostChatNotice(""));
        Assert.Equal(before, log.m_logItems.Count);
        Assert.Contains(Host.Log, line => line.Contains("[ui-chat-notice-needs-text]"));
    }

    [Fact]
    public void HiddenItemIsNotRedrawnByTheWeaponList()
    {
        PlayerAgent local = Host.Level();
        PUI_Inventory list = GuiManager.PlayerLayer!.Inventory!;
        PlayerBackpack pack = PlayerBackpackManager.LocalBackpack!;
        InventorySlot[] slots = [InventorySlot.ResourcePack, InventorySlot.Consumable];
        // Keeps whatever the two slots held before, or null where a slot was empty, so the finally
        // block can put it back.
        BackpackItem?[] held = slots.Select(slot => pack.TryGetBackpackItem(slot, out BackpackItem item) ? item : null).ToArray();
        // Ids no other test's item carries, so the hiding (which stays for the process) ends with
        // the test.
        BackpackItem hidden = GameWorld.Give(local, slots[0], new Gear.GearIDRange { PublicGearName = "Medipack", ArchetypeName = "Medipack" }, itemId: 914_014);
        BackpackItem shown = GameWorld.Give(local, slots[1], new Gear.GearIDRange { PublicGearName = "Glow Stick", ArchetypeName = "Glow Stick" }, itemId: 914_015);
        PUI_InventoryItem hiddenRow = list.m_inventorySlots[slots[0]], shownRow = list.m_inventorySlots[slots[1]];
        try
        {
            // Hiding is by item id; the row's text is then set the way a mod drawing its own row
            // would set it.
            UIKit.HideInWeaponList(914_014);
            hiddenRow.m_slim_archetypeName!.text = "mod's own";

            // Both rows get an update: the hidden item's row keeps the mod's text, and the other
            // row gets its item's name.
            list.UpdateInfoForItem(hidden);
            list.UpdateInfoForItem(shown);
            // Ammo for the hidden slot is not written either, so m_inPackAbs does not become 40.
            list.SetSlotAmmo(slots[0], 3, 40, 0.5f);
            Assert.Equal("mod's own", hiddenRow.m_slim_archetypeName.text);
            Assert.NotEqual(40, hiddenRow.m_inPackAbs);
            Assert.Equal("Glow Stick", shownRow.m_slim_archetypeName!.text);

            // The whole redraw waits while a slot holds the hidden item.
            shownRow.m_slim_archetypeName.text = "stale";
            list.UpdateAllSlots();
            Assert.Equal("stale", shownRow.m_slim_archetypeName.text);
        }
        finally
        {
            // Puts the saved items back and destroys the given instances, whether or not the
            // asserts passed.
            for (int i = 0; i < slots.Length; i++) pack.Slots[slots[i]] = held[i]!;
            UnityEngine.Object.Destroy(hidden.Instance!.gameObject);
            UnityEngine.Object.Destroy(shown.Instance!.gameObject);
        }
    }

    [Fact]
    public void WeaponListLinesAndInteractPromptsAreClaimedByName()
    {
        Host.Load();
        UIKitMod mod = UIKit.Mod("Test.Markers.Claims");

        // An empty name on the mod and a null name on UIKit both throw.
        Assert.Throws<ArgumentException>(() => mod.ClaimWeaponListLine(""));
        Assert.Throws<ArgumentException>(() => UIKit.ClaimWeaponListLine(null!));

        InteractPrompt? prompt = mod.AddInteractPrompt("Hack");
        Assert.NotNull(prompt);
        // Prompt ids start with the mod's id.
        Assert.StartsWith("Test.Markers.Claims", prompt!.Id);
        // Asking again with the same name gives null.
        Assert.Null(mod.AddInteractPrompt("Hack"));
        Assert.Contains(Host.Log, line => line.Contains("[ui-interaction-prompt-not-added]") && line.Contains("already registered"));
        // A name with a space is refused too, but under a different log code, [ui-not-added].
        Assert.Null(mod.AddInteractPrompt("has space"));
        Assert.Contains(Host.Log, line => line.Contains("[ui-not-added]") && line.Contains("Test.Markers.Claims: interaction prompt not added"));
    }
}
