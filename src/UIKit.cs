using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeUI
{
    public static class UIKit
    {
        /// <summary>
        /// Sprites are built with pixels-per-unit set to the longer side divided by this, so every
        /// icon spans 2.56 units on its longer side; a 512x256 file gets 200 pixels per unit.
        /// </summary>
        private const float IconUnits = 2.56f;

        public const string PluginId = "EvtaNix.ForgeUI";

        // How long a sprite name that was not found is left before it is looked for again
        private const float GameRetrySeconds = 2f;

        /// <summary>
        /// Colours come from the slot alone, so the same slot always gets the same colour.
        /// </summary>
        public static Color PlayerColour(int slot) => UIKitColors.Player(slot);

        // ---- what the game publishes --------------------------------
        //
        // Own vitals. The property resolves the reader on every access, so the
        // patch group it needs is installed the first time it is read.
        public static GameVitals Vitals
        {
            get { PatchGroups.Ensure(ForgeUI.PatchGroup.Vitals); return VitalsReading; }
        }

        /// <summary>
        /// One reading lives for the whole session; callers get the same instance on every access.
        /// </summary>
        private static readonly GameVitals VitalsReading = new();

        // Mission objectives. Resolved on every access, like the others.
        public static GameObjectives Objectives
        {
            get { PatchGroups.Ensure(ForgeUI.PatchGroup.Objectives); return ObjectivesReading; }
        }

        internal static readonly GameObjectives ObjectivesReading = new();

        // What the cursor is on (the game's interaction prompt). Resolved on
        // every access, like the others.
        public static GameInteraction Interaction
        {
            get { PatchGroups.Ensure(ForgeUI.PatchGroup.Interaction); return InteractionReading; }
        }

        internal static readonly GameInteraction InteractionReading = new();

        // What the game's scans report.
        public static GameScan Scan
        {
            // The scan reading installs itself instead of going through the patch groups; it is
            // still resolved on every access.
            get { GameScan.Install(); return ScanReading; }
        }

        private static readonly GameScan ScanReading = new();

        // What the game is saying right now. Resolved on every access, like the others.
        public static GameSubtitles Subtitles
        {
            get { PatchGroups.Ensure(ForgeUI.PatchGroup.Subtitles); return SubtitlesReading; }
        }

        private static readonly GameSubtitles SubtitlesReading = new();

        // What the local player carries. Resolved on every access, like the others.
        public static GameInventory Inventory
        {
            get { PatchGroups.Ensure(ForgeUI.PatchGroup.Inventory); return InventoryReading; }
        }

        internal static readonly GameInventory InventoryReading = new();

        // Registers a text for a piece of the game's gear names.
        public static void GearText(UITexts texts, string find, string key)
        {
            // The last argument tells the two kinds of registration apart: false here for a piece
            // of a gear name, true for a whole name as packets carry it.
            GearNames.Register(texts, find, key, false);
        }

        // Registers a translated name for a gear name as the game's packets carry it.
        public static void GearName(UITexts texts, string packetName, string key)
        {
            GearNames.Register(texts, packetName, key, true);
        }

        // Registers a name, fetched when needed, for a gear name as the game's packets carry it.
        public static void GearName(string packetName, System.Func<string> name)
        {
            GearNames.Register(packetName, name);
        }

        // Hands in a mod's maker of the models the game draws gear icons from.
        public static void GearIcon(GearIconModel model) => GearIcons.Add(model);

        // The Warden's intel. Resolved on every access, like the others.
        public static GameWardenIntel Intel
        {
            get { PatchGroups.Ensure(ForgeUI.PatchGroup.Intel); return IntelReading; }
        }

        private static readonly GameWardenIntel IntelReading = new();

        // Pickups. Resolved on every access, like the others.
        public static GamePickups Pickups
        {
            get { PatchGroups.Ensure(ForgeUI.PatchGroup.Pickups); return PickupsReading; }
        }

        internal static readonly GamePickups PickupsReading = new();

        // The local boosters in force. Resolved on every access, like the others.
        public static GameBoosters Boosters
        {
            get { PatchGroups.Ensure(ForgeUI.PatchGroup.Boosters); return BoostersReading; }
        }

        private static readonly GameBoosters BoostersReading = new();

        /// <summary>
        /// Unlike the readings above, the location needs no patch group installed before it is
        /// read.
        /// </summary>
        public static GameLocation Location { get; } = new();

        // Where a point in the world lies relative to the camera's view,
        // seen from above; NaN with no camera.
        public static float Bearing(Vector3 world)
        {
            var camera = HudScreen.WorldCamera();
            // NaN rather than zero, so a caller cannot mistake a missing camera for a point
            // straight ahead.
            if (camera == null) return float.NaN;

            var eye = camera.transform;
            var forward = eye.forward;
            var offset = world - eye.position;
            // Only the horizontal parts of the view and of the offset are passed on, so height has
            // no effect on the bearing.
            return ForgeUI.Bearing.Relative(forward.x, forward.z, offset.x, offset.z);
        }

        // A waypoint on the world layer. Null when nothing could be placed.
        public static NavMarkerHandle AddNavMarker(
            GameObject anchor, string title, bool showDistance = true)
        {
            // A missing anchor is a caller error and throws; every failure after this is logged
            // and turns into null.
            if (anchor == null) throw new System.ArgumentNullException(nameof(anchor));

            try
            {
                // Throwing here routes an unavailable layer through the same log and null return
                // as any other failure.
                if (!ForgeCore.NavMarkers.Available)
                    throw new System.InvalidOperationException("the nav marker layer is not available");
                // The option value is the only difference between a marker with its distance shown
                // and one without.
                var marker = ForgeCore.NavMarkers.Place(
                    showDistance ? (NavMarkerOption)24
                                 : (NavMarkerOption)16,
                    anchor, title ?? "", 0f)
                    ?? throw new System.InvalidOperationException(
                        "the nav marker layer refused the marker");
                // Title is stored as an empty string when null, matching the text the marker was
                // placed with.
                return new NavMarkerHandle(marker, title ?? "");
            }
            catch (System.Exception failure)
            {
                Plugin.Error("ui-world-marker-could-not-be-placed", "The world marker '" + title
                    + "' could not be placed: " + failure);
                return null;
            }
        }

        // Whether nav markers can be placed at all
        public static bool NavMarkersAvailable => ForgeCore.NavMarkers.Available;

        // A marker for an enemy, tinted in the given colour, without a label.
        // Null when the layer cannot place one.
        public static NavMarkerHandle AddEnemyMarker(GameObject anchor, Color colour)
        {
            if (anchor == null) throw new System.ArgumentNullException(nameof(anchor));

            try
            {
                if (!ForgeCore.NavMarkers.Available)
                    throw new System.InvalidOperationException("the nav marker layer is not available");
                // The enemy marker uses its own option value and an empty title, so no label is
                // drawn.
                var marker = ForgeCore.NavMarkers.Place((NavMarkerOption)152, anchor, "", 0f)
                    ?? throw new System.InvalidOperationException(
                        "the nav marker layer refused the marker");
                // The colour is set after placing, so a refused marker is never tinted.
                marker.SetColor(colour);
                return new NavMarkerHandle(marker, "");
            }
            catch (System.Exception failure)
            {
                Plugin.Error("ui-enemy-marker-could-not-be-placed", "The enemy marker could not be placed: " + failure);
                return null;
            }
        }

        // ---- chat --------------------------------------------------
        //
        // A line on the chat, for this machine only (nothing is sent to
        // anyone). False when it could not be posted.
        public static bool PostChatNotice(string text)
        {
            // Null and empty texts are rejected with a log entry and false, without throwing.
            if (string.IsNullOrEmpty(text))
            {
                Plugin.Error("ui-chat-notice-needs-text", "A chat notice needs a text.");
                return false;
            }

            try
            {
                var local = SNet.LocalPlayer;
                if (local == null) throw new System.InvalidOperationException("there is no local player");
                // Posted only on this machine; the third argument is left null.
                PlayerChatManager.PostChatMessageLocaly(local, text, null);
                return true;
            }
            catch (System.Exception failure)
            {
                Plugin.Error("ui-chat-notice-could-not-be-posted", "The chat notice '" + text + "' could not be posted: " + failure);
                return false;
            }
        }

        // A row in the stock weapon list, claimed by the text it hides.
        public static WeaponListLine ClaimWeaponListLine(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new System.ArgumentException("A weapon list line needs the text it hides.", nameof(name));

            // No mod claim is attached here; the line is identified by the text alone.
            return new WeaponListLine(name, null);
        }

        // An icon a mod shows, read from its file and returned as a sprite.
        // Null when it could not be read. Results are cached by path, failures too.
        private static readonly Dictionary<string, Sprite> Icons = new(System.StringComparer.OrdinalIgnoreCase);

        public static Sprite LoadIcon(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new System.ArgumentException("An icon needs a file path.", nameof(path));

            // Failed paths are cached as null too, so a bad file is read and logged once rather
            // than on every call.
            if (Icons.TryGetValue(path, out var cached)) return cached;

            try
            {
                var texture = ForgeCore.Images.Decode(File.ReadAllBytes(path), out var error)
                    ?? throw new InvalidDataException(error);
                // Hidden and kept out of scene saves, so the texture survives scene loads and is
                // never written with the scene.
                texture.name = "ForgeUI.Icon." + Path.GetFileName(path);
                texture.hideFlags = HideFlags.HideAndDontSave;
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;

                var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), System.Math.Max(texture.width, texture.height) / IconUnits);

                sprite.hideFlags = HideFlags.HideAndDontSave;
                // Case is ignored in the cache key, so two spellings of one path share a single
                // sprite.
                return Icons[path] = sprite;
            }
            catch (System.Exception failure)
            {
                Icons[path] = null;
                Plugin.Error("ui-icon-could-not-be-loaded", "Icon " + path + " could not be loaded; no picture is shown: " + failure);
                return null;
            }
        }

        // A shader from a mod's asset bundle, cached under its id. Null where
        // the bundle did not open, held no shader by that name, or the
        // graphics cannot run it.
        private static readonly Dictionary<string, Shader> Shaders = new(System.StringComparer.Ordinal);

        public static Shader LoadShader(string id, System.Func<byte[]> bundle, string asset)
        {
            if (bundle == null) throw new System.ArgumentNullException(nameof(bundle));
            // A null id is cached under the empty string, so all null ids share one entry.
            if (Shaders.TryGetValue(id ?? "", out var cached)) return cached;

            Shader loaded = null;
            try
            {
                // The bundle bytes are fetched only on a cache miss, so the delegate can stay
                // costly.
                var found = ForgeCore.Assets.LoadBytes(PluginId, id ?? "", bundle())
                    ?? throw new System.InvalidOperationException("the bundle cannot be opened");
                loaded = ForgeCore.Assets.Get<Shader>(PluginId, found, asset)
                    ?? throw new System.InvalidOperationException("the bundle has no shader " + asset);
                if (!loaded.isSupported)
                    throw new System.InvalidOperationException("the shader is not supported on this device");
                loaded.hideFlags = HideFlags.HideAndDontSave;
            }
            catch (System.Exception failure)
            {
                loaded = null;
                Plugin.Error("ui-shader-could-not-be-loaded",
                    "Shader '" + id + "' could not be loaded: " + failure);
            }
            // Failures are cached as null as well, so a broken shader is not loaded again under
            // the same id.
            return Shaders[id ?? ""] = loaded;
        }

        // Whether the colour filter is on for accessible HUD screens.
        public static bool VisorEnabled => Plugin.VisorEnabled;

        private static readonly Dictionary<string, UIKitMod> Mods = new(System.StringComparer.Ordinal);

        public static UIKitMod Mod(string modId)
        {
            var problem = ModIds.Problem(modId, "mod ID");
            if (problem != null) throw new System.ArgumentException("ForgeUI: " + problem + ".", nameof(modId));

            // One mod object per id, created on first request; later calls with the same id return
            // it.
            if (!Mods.TryGetValue(modId, out var mod)) Mods.Add(modId, mod = new UIKitMod(modId));
            return mod;
        }

        // ForgeUI's own identity, next to the mods that share the manager.
        internal static UIKitMod Kit => Mod(PluginId);

        // ---- languages ---------------------------------------------------
        //
        // The language in use.
        public static string Language => UITexts.Language;

        // Fired when the language changes, after the menu bar has changed its
        // own pages. Any mod's own texts should rebuild here too.
        public static event System.Action LanguageChanged;

        // The texts in a language folder, shared by everyone who asks for the
        // same folder.
        private static readonly Dictionary<string, UITexts> Folders = new(System.StringComparer.OrdinalIgnoreCase);

        public static UITexts Texts(string folder)
        {
            if (string.IsNullOrEmpty(folder))
                throw new System.ArgumentException("A language folder needs a path.", nameof(folder));

            // Keyed by full path, so relative and absolute spellings of one folder share the same
            // texts.
            var key = Path.GetFullPath(folder);
            if (!Folders.TryGetValue(key, out var texts))
                Folders.Add(key, texts = ForgeUI.Language.InFolder(key, key));
            return texts;
        }

        // The texts of the mod a full id belongs to.
        internal static UITexts TextsOf(string fullId) => Mod(ModIds.Split(fullId).Item1).Texts;

        internal static void LanguageSwitched()
        {
            // Each step is guarded on its own, so one failing part does not stop the others from
            // changing language.
            try { MenuBar.LanguageChanged(); }
            catch (System.Exception failure)
            { Plugin.Error("ui-menu-bar-pages-could-not-change", "Menu bar pages could not change language: " + failure); }

            // Listeners are called one by one, so a throwing listener is logged by name and the
            // rest still run.
            var listeners = LanguageChanged?.GetInvocationList();
            if (listeners != null)
                foreach (var listener in listeners)
                {
                    try { ((System.Action)listener)(); }
                    catch (System.Exception failure)
                    { Plugin.Error("ui-language-change-listener-failed", "A language change listener (" + listener.Method.DeclaringType?.FullName + "." + listener.Method.Name + ") failed: " + failure); }
                }

            try { GearNames.LanguageChanged(); }
            catch (System.Exception failure)
            { Plugin.Error("ui-gear-names-screen-could-not-change", "Gear names on screen could not change language: " + failure); }

            // The picker rebuilds last, after the menu bar, the listeners and the gear names have
            // changed.
            try { RefreshPicker(); }
            catch (System.Exception failure)
            { Plugin.Error("ui-picker-could-not-change-language", "The picker could not change language: " + failure); }
        }

        // ---- pickers -----------------------------------------------------
        //
        // A picker opened from a lobby bar. One picker open at a time across
        // all sources.
        public static void TogglePicker(CellMenu.CM_PlayerLobbyBar bar, PickerSource source) => Picker.Toggle(bar, source);

        public static void ClosePicker() => Picker.Close();

        // The source whose picker is up now, if any - a mod refreshing its own.
        public static bool IsShowing(PickerSource source) => Picker.Current?.Source == source;

        public static void RefreshPicker() => Picker.Current?.Refresh();

        // ---- game HUD ----------------------------------------------------
        //
        // Whether one of the game's own screens has the focus.
        public static bool GameScreenOpen => HudFocus.Away;

        // Sets a player's ping at a point in the world.
        public static void Ping(PlayerAgent player, Vector3 at, eNavMarkerStyle style = (eNavMarkerStyle)1)
        {
            GuiManager.AttemptSetPlayerPingStatus(player, true, at, style);
        }

        // Clears a player's ping.
        public static void ClearPing(PlayerAgent player)
        {
            GuiManager.AttemptSetPlayerPingStatus(player, false, Vector3.zero, (eNavMarkerStyle)1);
        }

        // Where the local player's camera ray hits; false when it hits nothing
        // or there is no local player.
        public static bool AimPoint(out Vector3 at)
        {
            at = default;
            var local = ForgeCore.Players.Local;
            var camera = local == null || local.WasCollected ? null : local.FPSCamera;
            // WasCollected guards against wrappers whose game object has been freed.
            if (camera == null || camera.WasCollected || camera.CameraRayObject == null) return false;
            at = camera.CameraRayPos;
            return true;
        }

        // The game's compass points, as readings.
        public static GameCompass Compass { get; } = new();

        // The game's teammate markers.
        public static GameTeammates Teammates { get; } = new();

        // ---- glow, visor, safe margin, sprites ----------------------

        // The glow behind the game HUD's text.
        public static HudGlowSettings HudGlow { get; } = new();

        // The outline behind the game HUD's text.
        public static HudFringeSettings HudFringe { get; } = new();

        // How far accessible HUD screens sit from the screen edges.
        public static float SafeMargin => Plugin.HudSafeMargin;

        // A sprite from the game's loaded sprites, by its name. Null where
        // none is loaded by that name. Found sprites are cached; a sprite
        // destroyed since is looked for again.
        private static readonly Dictionary<string, Sprite> GameFound = new(System.StringComparer.Ordinal);

        // Names not found are not looked for again for a while.
        private static readonly Dictionary<string, float> GameMissed = new(System.StringComparer.Ordinal);

        public static Sprite GameSprite(string name)
        {
            // A cached sprite that has since been destroyed compares as null and falls through to
            // a fresh search.
            if (GameFound.TryGetValue(name, out var found) && found != null) return found;
            // A name that was missed recently returns null until its retry time, sparing a full
            // scan of all loaded sprites.
            if (GameMissed.TryGetValue(name, out var retryAt)
                && ForgeCore.Frame.UnscaledTime < retryAt) return null;

            // Searches every loaded sprite, including inactive ones, so this is costly on each
            // miss.
            var sprites = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Sprite>());
            foreach (var candidate in sprites)
            {
                var sprite = candidate?.TryCast<Sprite>();
                if (sprite != null && sprite.name == name)
                {
                    GameFound[name] = sprite;
                    GameMissed.Remove(name);
                    return sprite;
                }
            }

            // Unscaled time is used, so the retry delay still runs while the game is paused.
            GameMissed[name] = ForgeCore.Frame.UnscaledTime + GameRetrySeconds;
            return null;
        }

        // The kit's own glyph set. Null where a name is not in the set.
        public static Sprite Icon(string name) => UIKitIcons.Book.Find(name);

        // A pickup in the game's weapon list, by its item id, kept out of the
        // stock list.
        public static void HideInWeaponList(uint itemId) => WeaponListHidden.Add(itemId);
    }
}
