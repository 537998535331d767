/*
 * Hides chosen parts of the game's HUD for whoever holds claims, and keeps them hidden while the
 * game tries to redraw them. Holders register a handle by id. Each LateUpdate drops every claim
 * once the player leaves the level or dies, then Apply compares the parts Claims reports hidden
 * with the last applied set. Apply restores released parts, re-collects parts whose tree changed,
 * collapses covered nodes to zero scale and turns off loose renderers and graphics. A protected
 * set keeps a tool's own roots, the skip text and unhidden parts' roots visible. Harmony prefixes
 * stop stamina updates while Stamina is hidden.
 */
using System;
using System.Collections.Generic;
using ForgeCore;
using HarmonyLib;
using SNetwork;
using UnityEngine;

namespace ForgeUI
{
    internal static class GameHud
    {
        // The bit position of a GameHudPart is also its index into the per-part tables.
        private const int Parts = 16;

        /// <summary>
        /// Builds one empty list for each part index 0 to 15, so every per-part table below can be
        /// indexed by a part's bit position without null checks.
        /// </summary>
        private static List<T>[] NewLists<T>()
        {
            var lists = new List<T>[Parts];
            for (var part = 0; part < Parts; part++) lists[part] = new List<T>();
            return lists;
        }

        /// <summary>
        /// Same as NewLists, but builds a map per part keyed by native pointer, so a component is
        /// recorded at most once per part.
        /// </summary>
        private static Dictionary<IntPtr, T>[] NewMaps<T>()
        {
            var maps = new Dictionary<IntPtr, T>[Parts];
            for (var part = 0; part < Parts; part++) maps[part] = new Dictionary<IntPtr, T>();
            return maps;
        }

        /// <summary>
        /// Apply reads the hidden parts and the chat winner from this store; ReleaseAll empties it.
        /// </summary>
        internal static readonly GameHudClaims Claims = new GameHudClaims();
        /// <summary>
        /// The parts hidden as of the last Apply. Only Apply sets it, and the stamina prefixes read
        /// it.
        /// </summary>
        internal static GameHudPart Hidden { get; private set; }

        /// <summary>
        /// True while Glass has overridden the glass parameters, so their restore happens once, not
        /// every frame.
        /// </summary>
        private static bool _glassOff;
        /// <summary>
        /// Glass values to put back when nothing asks for a glass change any more.
        /// </summary>
        private static (float Skewing, float ReflectionAmount, float ReflectionOpacity, float Opacity) _homeGlass;
        /// <summary>
        /// The values Glass last wrote. If the live values differ from these, something else has
        /// changed them since.
        /// </summary>
        private static (float Skewing, float ReflectionAmount, float ReflectionOpacity, float Opacity) _setGlass;

        /// <summary>
        /// Ensures the HudHides patch group, which holds the stamina prefixes, before the handle is
        /// added. Handles.Add returns null on success and a reason string otherwise. On failure the
        /// error is logged, false is returned and ById is left untouched. ById lets release
        /// callbacks find the holder by id.
        /// </summary>
        internal static bool Register(string id, object handle)
        {
            PatchGroups.Ensure(PatchGroup.HudHides);
            var reason = Handles.Add(id, handle);
            if (reason != null)
            {
                Plugin.Error("ui-game-hud-claim-not-added", "Game HUD claim not added: " + reason + ".");
                return false;
            }
            ById[id] = handle;
            return true;
        }

        /// <summary>
        /// When the handle does not hold the id, ById keeps its entry, so the actual holder still
        /// gets its release callback.
        /// </summary>
        internal static void Unregister(string id, object handle)
        {
            // Only the id's current holder may detach it.
            if (Handles.Remove(id, handle)) ById.Remove(id);
        }

        /// <summary>
        /// why is empty when Problem finds nothing, so a zero length means a claim can be held. The
        /// release reason is discarded.
        /// </summary>
        internal static bool CanHold(out string why)
        {
            GameHudRelease _;
            why = Problem(out _) ?? "";
            return why.Length == 0;
        }

        /// <summary>
        /// Returns null when claims may stay; the reason is meaningful only with a non-null result.
        /// For example, a state other than InLevel while in a lobby gives LeftLevel, and the same
        /// state outside a lobby gives Disconnected.
        /// </summary>
        private static string Problem(out GameHudRelease reason)
        {
            reason = GameHudRelease.LeftLevel;
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel)
            {
                reason = SNet.IsInLobby ? GameHudRelease.LeftLevel : GameHudRelease.Disconnected;
                return "not in a level";
            }
            var local = Players.Local;
            if (local == null || local.WasCollected || !local.Alive)
            {
                reason = GameHudRelease.PlayerDied;
                return "the local player is not alive";
            }
            return null;
        }

        /// <summary>
        /// Does nothing when no claim is active. Each released claim whose id is still in ById gets
        /// the callback for its holder's type; other holder types get none. Each callback has its
        /// own try, so one throwing does not stop the rest. Apply then runs at once, so the HUD is
        /// restored this call.
        /// </summary>
        internal static void ReleaseAll(GameHudRelease why)
        {
            if (!Claims.AnyActive) return;
            Claims.ReleaseAll(got =>
            {
                if (!ById.TryGetValue(got.Id, out var holder)) return;
                try
                {
                    if (holder is GameHudHide hide) hide.OnReleased(why);
                    else if (holder is GameChatMove chat) chat.OnReleased(why);
                }
                catch (Exception error) { Plugin.Error("ui-game-hud-claim-release-callback-failed", "Game HUD claim '" + got.Id + "' release callback failed: " + error); }
            });
            Apply();
        }

        // Only the winning chat mover's space is visible.
        private static void MoveChat()
        {
            // winner stays null during focus-away or when there is no winning claim, so every
            // mover's space goes invisible and ChatDock gets null.
            GameChatMove winner = null;
            if (!HudFocus.Away)
            {
                var got = Claims.ChatWinner;
                if (got != null && ById.TryGetValue(got.Id, out var holder)) winner = holder as GameChatMove;
            }
            foreach (var ordered in Handles.Ordered)
            {
                if (ordered is GameChatMove chat) chat.Space.Visible = ReferenceEquals(chat, winner);
            }
            ChatDock.Update(winner);
        }

        /// <summary>
        /// Claims are checked before Apply, so a level exit or death is restored in the same frame.
        /// Any exception is logged and the rest of this frame's steps are skipped.
        /// </summary>
        internal static void LateUpdate()
        {
            try
            {
                GameHudRelease ending;
                // Problem runs only while a claim is active. ReleaseAll applies once itself, and
                // the Apply after it then finds nothing new.
                if (Claims.AnyActive && Problem(out ending) != null) ReleaseAll(ending);
                Apply();
                MoveChat();
                // Each reading ticks only while its own patch group is armed.
                if (PatchGroups.Has(PatchGroup.Inventory)) UIKit.InventoryReading.Tick();
                if (PatchGroups.Has(PatchGroup.Pickups)) UIKit.PickupsReading.Tick();
                if (PatchGroups.Has(PatchGroup.Interaction)) UIKit.InteractionReading.Tick();
            }
            catch (Exception error) { Plugin.Error("ui-game-hud-claims-failed-update", "Game HUD claims failed to update: " + error); }
        }

        /// <summary>
        /// Steps run in order: hand back deferred restores, release parts taken off hide, mark
        /// stale parts, set glass, re-collect stale parts, reconcile scales, and then re-collapse
        /// every frame.
        /// </summary>
        private static void Apply()
        {
            // A focus-away hands the screen back outright, whatever the claims
            // say; the claims are untouched.
            var hidden = HudFocus.Away ? GameHudPart.None : Claims.Hidden;
            // Decides whether released renderers and graphics come back now or wait for a level.
            var inLevel = GameStateManager.CurrentStateName == eGameStateName.InLevel;
            // Restores put off outside a level are given back once in one.
            if (inLevel) GiveBackDeferred();
            // Release parts taken off hide before the subtree work below.
            var released = Hidden & ~hidden;
            // Example: hidden going from Vitals|Chat to Chat gives released = Vitals. Vitals is
            // released, and Chat is marked stale because the Vitals roots are now protected and
            // must be carved out of Chat's collect. _changed lets Reconcile restore the Vitals
            // nodes' scale.
            if (released != GameHudPart.None)
            {
                for (var part = 0; part < Parts; part++)
                {
                    if ((released & (GameHudPart)(1 << part)) != 0) Release(part, inLevel);
                }
                _stale |= hidden;
                _changed = true;
            }
            // Only newly hidden parts are marked here; parts that stay hidden keep their current
            // tables.
            if (hidden != Hidden)
            {
                _stale |= hidden & ~Hidden;
                Hidden = hidden;
            }
            // Glass runs every frame, so the glass follows the reflection and curve bits and
            // Hud.AloneMod without a separate trigger.
            Glass((hidden & GameHudPart.GlassReflection) != 0, (hidden & GameHudPart.GlassCurve) != 0, Hud.AloneMod != null);
            // With nothing hidden, stale marks are dropped and one Reconcile puts every collapsed
            // node back to its stored scale; the collect and collapse work is skipped.
            if (hidden == GameHudPart.None)
            {
                _stale = GameHudPart.None;
                if (_changed) { _changed = false; Reconcile(); }
                return;
            }
            // Throttled checks: every 0.25 s each hidden part's signature is compared with the one
            // stored at collect, and every 3 s a rooted part watching nothing is re-collected.
            var now = Frame.UnscaledTime;
            if (now >= _nextCheck)
            {
                _nextCheck = now + Recheck;
                var recheckMissing = now >= _nextMissing;
                if (recheckMissing) _nextMissing = now + MissingRecheck;
                for (var part = 0; part < Parts; part++)
                {
                    var bit = (GameHudPart)(1 << part);
                    if ((hidden & bit) == 0) continue;
                    // Parts with roots and nothing watched get a slow sweep,
                    // for a tree born since the last collect.
                    if (Signature(part) != Signatures[part]
                        || (recheckMissing && Watched[part].Count == 0 && (bit & WithRoots) != 0)) _stale |= bit;
                }
            }
            // Stale bits of parts that are no longer hidden are ignored and cleared here.
            var dirty = _stale & hidden;
            if (dirty != GameHudPart.None)
            {
                _stale = GameHudPart.None;
                Collect(hidden, dirty);
                _changed = true;
            }
            if (_changed)
            {
                _changed = false;
                Reconcile();
            }
            // Every frame: the game fights the collapse.
            KeepCollapsed(hidden);
        }

        /// <summary>
        /// Walks Order from the end so RemoveAt does not skip entries. Nodes that are gone are
        /// dropped from both Applied and Order.
        /// </summary>
        private static void KeepCollapsed(GameHudPart hidden)
        {
            for (var i = Order.Count - 1; i >= 0; i--)
            {
                var collapsed = Order[i];
                if (collapsed.Node.Gone())
                {
                    Applied.Remove(collapsed.Key);
                    Order.RemoveAt(i);
                }
                // One compare per node: the common frame writes nothing.
                else if (collapsed.Node.localScale != Vector3.zero) collapsed.Node.localScale = Vector3.zero;
            }
            // Loose components are turned off again each frame. Only those this code switches off
            // go into the Off maps, so Release re-enables just those; ones already off stay off.
            for (var part = 0; part < Parts; part++)
            {
                if ((hidden & (GameHudPart)(1 << part)) == 0) continue;
                foreach (var renderer in LooseRenderers[part])
                {
                    if (renderer.Gone() || !renderer.enabled) continue;
                    renderer.enabled = false;
                    OffRenderers[part][renderer.Pointer] = renderer;
                }
                foreach (var graphic in LooseGraphics[part])
                {
                    if (graphic.Gone() || !graphic.enabled) continue;
                    graphic.enabled = false;
                    OffGraphics[part][graphic.Pointer] = graphic;
                }
            }
        }

        /// <summary>
        /// Rebuilds the wanted set from every part's Covered list. A node covered by several parts
        /// is tagged with the highest part index, since later parts overwrite earlier ones.
        /// </summary>
        private static void Reconcile()
        {
            Wanted.Clear();
            for (var part = 0; part < Parts; part++)
            {
                foreach (var node in Covered[part])
                {
                    if (node.Gone()) continue;
                    Wanted[node.Pointer] = (node, (GameHudPart)(1 << part));
                }
            }
            // Nodes no longer wanted get their stored Home scale back. Nodes still wanted keep
            // their first Home, because their current scale is zero.
            for (var i = Order.Count - 1; i >= 0; i--)
            {
                var collapsed = Order[i];
                if (collapsed.Node.Gone())
                {
                    Applied.Remove(collapsed.Key);
                    Order.RemoveAt(i);
                }
                else if (!Wanted.TryGetValue(collapsed.Key, out var want))
                {
                    collapsed.Node.localScale = collapsed.Home;
                    Applied.Remove(collapsed.Key);
                    Order.RemoveAt(i);
                }
                else collapsed.Part = want.Part;
            }
            // Only nodes not yet applied are new. Their scale is read before zeroing so it can be
            // restored later.
            foreach (var pair in Wanted)
            {
                if (Applied.ContainsKey(pair.Key)) continue;
                var collapsed = new Collapsed { Key = pair.Key, Node = pair.Value.Node, Home = pair.Value.Node.localScale, Part = pair.Value.Part };
                Applied[pair.Key] = collapsed;
                Order.Add(collapsed);
                collapsed.Node.localScale = Vector3.zero;
            }
        }

        /// <summary>
        /// When no change is asked for, the home values are written back once and _glassOff is
        /// cleared. Otherwise the live values become home on the first override, or when they
        /// differ from what was last set.
        /// </summary>
        private static void Glass(bool reflectionOff, bool curveOff, bool opaque)
        {
            if (!reflectionOff && !curveOff && !opaque)
            {
                if (!_glassOff) return;
                _glassOff = false;
                SetGlass(_homeGlass);
                return;
            }
            var now = (UI_Apply.s_skewing, UI_Apply.s_reflectionAmount, UI_Apply.s_reflectionOpacity, UI_Apply.s_opacity);
            if (!_glassOff || now != _setGlass) _homeGlass = now;
            _glassOff = true;
            // Example: home skewing 0.3 with curveOff gives target skewing 0, while the reflection
            // values keep home. opaque forces opacity to 1. SetGlass runs only if the live values
            // differ from the target.
            var target = (curveOff ? 0f : _homeGlass.Skewing, reflectionOff ? 0f : _homeGlass.ReflectionAmount, reflectionOff ? 0f : _homeGlass.ReflectionOpacity, opaque ? 1f : _homeGlass.Opacity);
            _setGlass = target;
            if (now != _setGlass) SetGlass(target);
        }

        /// <summary>
        /// Pixel pattern, mirror and background intensity are passed through from their current
        /// values, so only the four glass values change.
        /// </summary>
        private static void SetGlass((float Skewing, float ReflectionAmount, float ReflectionOpacity, float Opacity) glass)
        {
            UI_Apply.SetParameters(glass.Skewing, glass.ReflectionAmount, glass.ReflectionOpacity, UI_Apply.s_pixelPatternOpacity, UI_Apply.s_mirrorOpacity, UI_Apply.s_backgroundIntensity, glass.Opacity);
            UI_Apply.ApplySetttings();
        }

        /// <summary>
        /// Clears every table for the part, so a later hide collects afresh. Collapsed nodes are
        /// not restored here; the caller's _changed makes Reconcile do it.
        /// </summary>
        private static void Release(int part, bool inLevel)
        {
            if (inLevel)
            {
                foreach (var renderer in OffRenderers[part].Values)
                {
                    if (!renderer.Gone()) renderer.enabled = true;
                }
                foreach (var graphic in OffGraphics[part].Values)
                {
                    if (!graphic.Gone()) graphic.enabled = true;
                }
            }
            else
            {
                // Outside a level the restore waits until one is entered.
                foreach (var pair in OffRenderers[part]) DeferredRenderers[pair.Key] = pair.Value;
                foreach (var pair in OffGraphics[part]) DeferredGraphics[pair.Key] = pair.Value;
            }
            OffRenderers[part].Clear();
            OffGraphics[part].Clear();
            LooseRenderers[part].Clear();
            LooseGraphics[part].Clear();
            Covered[part].Clear();
            Watched[part].Clear();
        }

        /// <summary>
        /// Returns early in the common case where nothing is waiting.
        /// </summary>
        private static void GiveBackDeferred()
        {
            if (DeferredRenderers.Count == 0 && DeferredGraphics.Count == 0) return;
            foreach (var renderer in DeferredRenderers.Values)
            {
                if (!renderer.Gone()) renderer.enabled = true;
            }
            foreach (var graphic in DeferredGraphics.Values)
            {
                if (!graphic.Gone()) graphic.enabled = true;
            }
            DeferredRenderers.Clear();
            DeferredGraphics.Clear();
        }

        // A dead watched element reads as a change. A tool's own roots are
        // skipped: they are not content.
        private static int Signature(int part)
        {
            // Mixes each watched root's pointer, its count of children that are not a tool's own,
            // and each such child's child count. A root with more than 64 children adds only its
            // raw count, which caps the cost of one check.
            var hash = 17;
            foreach (var root in Watched[part])
            {
                // -1 differs from any stored signature taken while the root was alive, which
                // forces a re-collect.
                if (root == null || root.WasCollected) return -1;
                var node = root.transform;
                var count = node.childCount;
                hash = unchecked(hash * 31 + root.Pointer.GetHashCode());
                if (count > 64)
                {
                    hash = unchecked(hash * 31 + count);
                    continue;
                }
                var content = 0;
                for (var i = 0; i < count; i++)
                {
                    var child = node.GetChild(i);
                    if (OwnTransforms.Contains(child.Pointer)) continue;
                    content++;
                    hash = unchecked(hash * 31 + child.childCount);
                }
                hash = unchecked(hash * 31 + content);
            }
            return hash;
        }

        /// <summary>
        /// Protected and Ancestors are rebuilt first because Cover consults them. The signature is
        /// stored after the rebuild, so later checks compare against this collect.
        /// </summary>
        private static void Collect(GameHudPart hidden, GameHudPart parts)
        {
            var layer = GuiManager.PlayerLayer;
            GatherProtected(hidden, layer);
            for (var part = 0; part < Parts; part++)
            {
                if ((parts & (GameHudPart)(1 << part)) == 0) continue;
                Covered[part].Clear();
                LooseRenderers[part].Clear();
                LooseGraphics[part].Clear();
                Watched[part].Clear();
                switch ((GameHudPart)(1 << part))
                {
                    // Glass shatter is not walked from a root: its single graphic is turned off as
                    // a loose component.
                    case GameHudPart.GlassShatter:
                        var local = Players.Local;
                        var glass = local == null ? null : local.FPSCamera?.HUDGlassShatter;
                        if (glass != null && !glass.WasCollected) LooseGraphics[part].Add(glass);
                        break;
                    default:
                        RootList.Clear();
                        Roots((GameHudPart)(1 << part), layer, RootList);
                        foreach (var root in RootList) Cover(part, root.transform, true);
                        // The row changes ride the layer root, not an item.
                        if ((GameHudPart)(1 << part) == GameHudPart.Teammates && layer?.Root != null) Watched[part].Add(layer.Root);
                        break;
                }
                Signatures[part] = Signature(part);
            }
        }

        /// <summary>
        /// A non-root protected node is skipped. A node with no protected descendant is collapsed
        /// whole. A node above a protected one is walked: its own renderers and graphics are
        /// loosened and its children are covered. For example, a root holding a tool's root as a
        /// child loosens itself, skips that child and collapses its siblings.
        /// </summary>
        private static void Cover(int part, Transform node, bool root)
        {
            var nodePointer = node.Pointer;
            // A protected subtree stays visible: an unhidden part's root, the
            // skip text or a tool's own.
            if (!root && Protected.Contains(nodePointer)) return;
            // A root is watched even when its subtree is collapsed whole.
            if (root) Watched[part].Add(node);
            if (!Ancestors.Contains(nodePointer))
            {
                Covered[part].Add(node);
                return;
            }
            // A node above a protected one cannot collapse: its own renderers
            // and graphics go, and its children are walked.
            if (!root) Watched[part].Add(node);
            foreach (var renderer in node.GetComponents<Renderer>()) LooseRenderers[part].Add(renderer);
            foreach (var graphic in node.GetComponents<UnityEngine.UI.Graphic>()) LooseGraphics[part].Add(graphic);
            for (var i = 0; i < node.childCount; i++) Cover(part, node.GetChild(i), false);
        }

        // A tool's own root is never any HUD part's to hide, whatever roots
        // the game's own tree overlaps it with.
        internal static void Own(GameObject root)
        {
            // The pointer is stored beside the root so it can still be removed from OwnTransforms
            // after the object is gone.
            var pointer = root.transform.Pointer;
            OwnRoots.Add((root, pointer));
            OwnTransforms.Add(pointer);
        }

        /// <summary>
        /// Adds the game components that make up a part. A part with no case here adds nothing.
        /// </summary>
        private static void Roots(GameHudPart part, PlayerGuiLayer layer, List<Component> into)
        {
            switch (part)
            {
                case GameHudPart.Vitals:
                    Root(into, layer?.m_playerStatus);
                    break;
                case GameHudPart.WeaponList:
                    Root(into, layer?.Inventory);
                    break;
                case GameHudPart.Objectives:
                    Root(into, layer?.m_wardenObjective);
                    Root(into, layer?.m_objectiveTimer);
                    Root(into, layer?.m_wardenIntel);
                    break;
                case GameHudPart.Crosshair:
                    var crosshairs = GuiManager.CrosshairLayer?.m_crosshairs;
                    if (crosshairs == null) break;
                    for (var i = 0; i < crosshairs.Length; i++) Root(into, crosshairs[i]);
                    break;
                case GameHudPart.Interaction:
                    var interaction = GuiManager.InteractionLayer;
                    if (interaction == null || interaction.WasCollected) break;
                    Root(into, interaction.m_interactPrompt);
                    Root(into, interaction.m_message);
                    Root(into, interaction.m_timer);
                    break;
                case GameHudPart.NavMarkers:
                    Root(into, ForgeCore.NavMarkers.Layer?.Root);
                    break;
                case GameHudPart.Chat:
                    Root(into, layer?.m_gameEventLog);
                    break;
                case GameHudPart.Subtitles:
                    Root(into, layer?.m_subtitles);
                    break;
                case GameHudPart.Teammates:
                    if (layer?.Root == null) break;
                    foreach (var teammate in layer.Root.GetComponentsInChildren<PUI_TeammateStatusItem>(true)) Root(into, teammate);
                    break;
                case GameHudPart.Compass:
                    Root(into, layer?.m_compass);
                    break;
                case GameHudPart.CrosshairFeedback:
                    FeedbackRoots(into);
                    break;
                case GameHudPart.ScreenFlash:
                    Root(into, layer?.m_screenFlashOverlay);
                    break;
                case GameHudPart.Watermark:
                    Root(into, GuiManager.WatermarkLayer?.m_watermark?.m_watermarkText);
                    break;
            }
        }

        /// <summary>
        /// Null or collected components are skipped, so callers can pass game fields without
        /// checking them.
        /// </summary>
        private static void Root(List<Component> into, Component root)
        {
            if (root != null && !root.WasCollected) into.Add(root);
        }

        /// <summary>
        /// Walks OwnRoots from the end so gone roots can be pruned in place. Teammates is left out
        /// of the kept roots, as are hidden parts and those outside WithRoots.
        /// </summary>
        private static void GatherProtected(GameHudPart hidden, PlayerGuiLayer layer)
        {
            // Protected holds what stays visible: a tool's own roots, the skip
            // text and the roots of the parts that are not hidden.
            Protected.Clear();
            Ancestors.Clear();
            for (var i = OwnRoots.Count - 1; i >= 0; i--)
            {
                var (root, pointer) = OwnRoots[i];
                if (root.Gone())
                {
                    OwnRoots.RemoveAt(i);
                    OwnTransforms.Remove(pointer);
                    continue;
                }
                Spare(root.transform);
            }
            // The skip text is spared whatever parts are hidden.
            var skip = layer?.m_skipText;
            if (skip != null && !skip.WasCollected) Spare(skip.transform);
            KeptRoots.Clear();
            for (var part = 0; part < Parts; part++)
            {
                var bit = (GameHudPart)(1 << part);
                if ((hidden & bit) != 0 || (bit & WithRoots) == 0 || bit == GameHudPart.Teammates) continue;
                Roots(bit, layer, KeptRoots);
            }
            foreach (var root in KeptRoots) Spare(root.transform);
        }

        /// <summary>
        /// Marks the node protected and all its ancestors as ancestors, which makes Cover walk
        /// through them instead of collapsing them.
        /// </summary>
        private static void Spare(Transform node)
        {
            Protected.Add(node.Pointer);
            // Walking up stops at an ancestor already recorded: everything
            // above it is recorded too.
            for (var ancestor = node.parent; ancestor != null; ancestor = ancestor.parent)
            {
                if (!Ancestors.Add(ancestor.Pointer)) break;
            }
        }

        /// <summary>
        /// Collects hit indicators, friendly and ping markers, each crosshair's charge and melee
        /// children, and the circle crosshair's charge image as this part's roots.
        /// </summary>
        private static void FeedbackRoots(List<Component> into)
        {
            var layer = GuiManager.CrosshairLayer;
            if (layer == null || layer.WasCollected) return;
            AddFeedback(layer.m_allHitIndicators, into);
            AddFeedback(layer.m_hitIndicators, into);
            AddFeedback(layer.m_weakspotHitIndicators, into);
            AddFeedback(layer.m_noDamageHitIndicators, into);
            Root(into, layer.m_hitIndicatorFriendly);
            Root(into, layer.m_crosshairFriendlyTarget);
            Root(into, layer.m_pingIndicator);
            var crosshairs = layer.m_crosshairs;
            if (crosshairs != null)
            {
                for (var i = 0; i < crosshairs.Length; i++)
                {
                    var crosshair = crosshairs[i];
                    if (crosshair == null || crosshair.WasCollected) continue;
                    foreach (var charge in crosshair.GetComponentsInChildren<ChargeUpCrosshair>(true)) Root(into, charge);
                    foreach (var melee in crosshair.GetComponentsInChildren<MeleeCrosshair>(true)) Root(into, melee);
                }
            }
            Root(into, layer.m_circleCrosshair?.m_chargeupImage);
        }

        /// <summary>
        /// A null indicator array adds nothing; null entries are filtered by Root.
        /// </summary>
        private static void AddFeedback(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<CrosshairHitIndicator> indicators, List<Component> into)
        {
            if (indicators == null) return;
            for (var i = 0; i < indicators.Length; i++) Root(into, indicators[i]);
        }

        /// <summary>
        /// Releases with the LevelEnded reason and resets the chat dock. Failures are logged, not
        /// thrown.
        /// </summary>
        internal static void LevelEnded()
        {
            try
            {
                ReleaseAll(GameHudRelease.LevelEnded);
                ChatDock.Reset();
            }
            catch (Exception error) { Plugin.Error("ui-releasing-game-hud-claims-at-level", "Releasing the game HUD claims at level cleanup failed: " + error); }
        }

        /// <summary>
        /// Handles keeps registration order for MoveChat and decides who may unregister; ById maps
        /// a claim id to its holder.
        /// </summary>
        private static readonly Registry<object> Handles = new Registry<object>();
        private static readonly Dictionary<string, object> ById = new(StringComparer.Ordinal);
        /// <summary>
        /// Home is the scale to restore, and Part is the last part that wanted the node.
        /// </summary>
        private sealed class Collapsed { internal IntPtr Key; internal Transform Node; internal Vector3 Home; internal GameHudPart Part; }
        /// <summary>
        /// Per-part nodes to collapse whole.
        /// </summary>
        private static readonly List<Transform>[] Covered = NewLists<Transform>();
        /// <summary>
        /// Per-part components on ancestors of protected nodes, turned off one by one each frame.
        /// </summary>
        private static readonly List<Renderer>[] LooseRenderers = NewLists<Renderer>();
        private static readonly List<Behaviour>[] LooseGraphics = NewLists<Behaviour>();
        /// <summary>
        /// The loose components this code actually turned off, which are the only ones Release
        /// turns back on.
        /// </summary>
        private static readonly Dictionary<IntPtr, Renderer>[] OffRenderers = NewMaps<Renderer>();
        private static readonly Dictionary<IntPtr, Behaviour>[] OffGraphics = NewMaps<Behaviour>();
        /// <summary>
        /// Per-part roots and walked ancestors whose children feed Signature.
        /// </summary>
        private static readonly List<Component>[] Watched = NewLists<Component>();
        /// <summary>
        /// Per-part signature stored at the last collect.
        /// </summary>
        private static readonly int[] Signatures = new int[Parts];
        private const float Recheck = 0.25f;
        // Slow re-sweep for trees that did not exist at the last collect.
        private const float MissingRecheck = 3f;
        /// <summary>
        /// Next times, in unscaled seconds, for the signature check and the slow sweep.
        /// </summary>
        private static float _nextCheck;
        private static float _nextMissing;
        /// <summary>
        /// Parts due for a re-collect; _changed asks for a Reconcile.
        /// </summary>
        private static GameHudPart _stale;
        private static bool _changed;
        /// <summary>
        /// Parts that have game roots. Parts outside it get no slow sweep and no kept roots.
        /// </summary>
        private const GameHudPart WithRoots = GameHudPart.Vitals | GameHudPart.WeaponList | GameHudPart.Objectives | GameHudPart.Crosshair | GameHudPart.Interaction | GameHudPart.NavMarkers | GameHudPart.Chat | GameHudPart.Subtitles | GameHudPart.Teammates | GameHudPart.Compass | GameHudPart.CrosshairFeedback | GameHudPart.ScreenFlash | GameHudPart.Watermark;
        /// <summary>
        /// Applied and Order hold the same Collapsed objects: Applied for lookup by pointer, Order
        /// for backward walks that remove entries.
        /// </summary>
        private static readonly Dictionary<IntPtr, Collapsed> Applied = new();
        private static readonly List<Collapsed> Order = new();
        /// <summary>
        /// Scratch map rebuilt on each Reconcile.
        /// </summary>
        private static readonly Dictionary<IntPtr, (Transform Node, GameHudPart Part)> Wanted = new();
        /// <summary>
        /// Components whose restore waits until a level is entered.
        /// </summary>
        private static readonly Dictionary<IntPtr, Renderer> DeferredRenderers = new();
        private static readonly Dictionary<IntPtr, Behaviour> DeferredGraphics = new();
        /// <summary>
        /// A tool's own roots. OwnTransforms lets Signature skip them as content.
        /// </summary>
        private static readonly List<(GameObject Root, IntPtr Pointer)> OwnRoots = new();
        private static readonly HashSet<IntPtr> OwnTransforms = new();
        /// <summary>
        /// Scratch lists reused by Collect and GatherProtected.
        /// </summary>
        private static readonly List<Component> RootList = new();
        private static readonly List<Component> KeptRoots = new();
        /// <summary>
        /// Protected nodes stay visible; Ancestors holds every node above one.
        /// </summary>
        private static readonly HashSet<IntPtr> Protected = new();
        private static readonly HashSet<IntPtr> Ancestors = new();

        [PatchGroup(PatchGroup.HudHides)]
        [HarmonyPatch(typeof(PUI_LocalPlayerStatus), "UpdateStamina")]
        private static class StaminaUpdate
        {
            /// <summary>
            /// Returning false skips the game's UpdateStamina. The looping warning flag is cleared
            /// first so it does not stay set while updates are skipped.
            /// </summary>
            private static bool Prefix(PUI_LocalPlayerStatus __instance)
            {
                if ((Hidden & GameHudPart.Stamina) == 0) return true;
                // Step the looping warning down while the stamina bar is hidden.
                if (__instance.m_staminaWarningLooping) __instance.m_staminaWarningLooping = false;
                return false;
            }
        }

        /// <summary>
        /// Returning false skips StartStaminaWarning while Stamina is hidden.
        /// </summary>
        [PatchGroup(PatchGroup.HudHides)]
        [HarmonyPatch(typeof(PUI_LocalPlayerStatus), "StartStaminaWarning")]
        private static class StaminaWarning
        {
            // No warning starts while the stamina bar is hidden.
            private static bool Prefix() => (Hidden & GameHudPart.Stamina) == 0;
        }
    }
}
