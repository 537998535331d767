using System;
using System.Collections.Generic;
using SNetwork;
using TMPro;
using UnityEngine;

namespace ForgeUI
{
    internal static class Hud
    {
        internal const float Gap = 12f;

        // seconds between full scans for the hud elements
        private const float Rescan = 0.5f;
        private const float RendererRescan = 2f;
        internal static PUI_Inventory List => _list;
        internal static float FontSize => _text != null ? _text.fontSize : 0;
        // HUD units per font unit of the kit's text copies (their scale under the list); the chat
        // skin sizes the game's chat text by it.
        internal static float TextScale => _textScale.y;
        private static PUI_Inventory _list;
        private static TextMeshPro _text;
        private static Material _material;
        private static int _layer;
        private static int _sortingLayer;
        private static int _order;
        private static Vector3 _textScale;
        private static bool _healthDrawn;
        private static Matrix4x4 _matrix;
        private static float _nextScan;
        private static HudBox? _weaponList;
        private static HudBox? _vitals;
        private static float _barCentre;
        private static float _barWidth;
        private static float _lastTick;
        private static HudScene _scene;
        private static nint _vitalsFor;
        private static float _nextVitalScan;
        private static readonly List<Anchor> Anchors = new();
        private static readonly List<Renderer> VitalRenderers = new();
        private static readonly Registry<HudElement> Registered = new();
        private static readonly HudLayout Layout = new();
        internal static HudScene Scene => _scene;
        private static UIKitFonts.Set _kitFaces;
        private static bool _kitAsked;

        internal static TMP_FontAsset GameFace { get; private set; }
        internal static Material GameMaterial { get; private set; }

        private sealed class Anchor { internal Renderer Renderer; internal Bounds Bounds; internal bool Visible; }

        internal static UIKitFonts.Set KitFaces
        {
            get
            {
                // Computed once per capture; a null result is also kept, so a face that cannot be
                // resolved is not asked for again until Capture resets the flag.
                if (_kitAsked) return _kitFaces;
                _kitAsked = true;
                if (GameFace != null && GameMaterial != null) _kitFaces = UIKitFonts.For(GameFace, GameMaterial);
                return _kitFaces;
            }
        }

        internal static int ScreenVersion => HudScreen.Version;

        // every live hud element in the order it builds and stacks in (read-only)
        internal static IReadOnlyList<HudElement> Elements => Registered.Ordered;

        internal static string AloneMod;

        internal static HudElement Add(HudElement element)
        {
            // A non-null return names the element already registered under this id; the new one is
            // then left out of the layout and null is returned.
            var dupe = Registered.Add(element.Id, element);
            if (dupe != null)
            {
                Plugin.Error("ui-hud-element-not-added", $"HUD element not added: {dupe}.");
                return null;
            }
            element.IsRegistered = true;
            Layout.Add(element.Entry);
            return element;
        }

        internal static T Add<T>(string id, T widget, HudSlot slot) where T : HudWidget
        {
            var element = Add(new HudElement(id, widget, slot));
            // A rejected element leaves the widget without an element, so it must not be used.
            if (element == null) return null;
            widget.Element = element;
            element.Font = widget.DefaultFont;
            return widget;
        }

        internal static void Remove(HudElement element)
        {
            // Removing an element that is not the one registered under its id does nothing, so a
            // stale reference cannot take out its replacement.
            if (!Registered.Remove(element.Id, element)) return;
            element.IsRegistered = false;
            Layout.Remove(element.Entry);
            element.Discard();
            HudDraw.Forget();
        }

        internal static void SetSlot(HudElement element, HudSlot slot)
        {
            // the layout is only reordered when the priority changes
            var was = element.Entry.Slot.Priority;
            element.Entry.Slot = slot;
            // Changing only the size keeps the current order; the layout picks up the new room
            // without being reordered.
            if (slot.Priority != was) Layout.Reorder();
        }

        internal static string N(float n) => HudBox.N(n);

        // the bars are drawn while either side is
        private static bool HealthDrawn(PUI_LocalPlayerStatus status)
            => Drawn(status.m_health1) || Drawn(status.m_health2);

        private static bool Drawn(Renderer renderer)
            => renderer != null && !renderer.WasCollected && renderer.enabled && renderer.gameObject.activeInHierarchy;

        internal static void Extend(Bounds bounds, Matrix4x4 m, ref float left, ref float bottom, ref float right, ref float top)
        {
            var min = bounds.min;
            var max = bounds.max;
            // a box that still has no extent says nothing about where anything is drawn
            if (max.x - min.x <= 1e-6f && max.y - min.y <= 1e-6f) return;
            // All eight corners are transformed, because a rotated or skewed matrix can move any
            // corner to the extreme; only x and y of the result are kept.
            for (var i = 0; i < 8; i++)
            {
                var x = (i & 1) == 0 ? min.x : max.x;
                var y = (i & 2) == 0 ? min.y : max.y;
                var z = (i & 4) == 0 ? min.z : max.z;
                var px = m.m00 * x + m.m01 * y + m.m02 * z + m.m03;
                var py = m.m10 * x + m.m11 * y + m.m12 * z + m.m13;
                left = Math.Min(left, px);
                right = Math.Max(right, px);
                bottom = Math.Min(bottom, py);
                top = Math.Max(top, py);
            }
        }

        // The HUD's frame: finds the game's weapon list, builds each element not built for it yet,
        // measures the screen and the game's own list and vitals on the list's plane, places every
        // element where the layout puts it, and lets each widget prepare, draw and measure itself.
        internal static void Update()
        {
            var elements = Registered.Ordered;
            var layer = GuiManager.PlayerLayer;
            var list = layer != null ? layer.Inventory : null;
            // Without the game's weapon list, or while a game screen has the input, nothing is shown.
            if (list == null || HudFocus.Away)
            {
                HideAll(elements);
                return;
            }

            var now = Time.time;
            // A new list is captured once; a capture refused now is tried again on the next frame.
            if ((_list == null || _list.Pointer != list.Pointer) && !Capture(list, now))
            {
                HideAll(elements);
                return;
            }
            _matrix = list.transform.worldToLocalMatrix;
            foreach (var element in elements)
                if (element.IsRegistered && !element.BuiltFor(list)) Build(element, list);

            // Until the screen has settled on the list's plane there is nowhere to place anything.
            if (!HudScreen.Measure(list))
            {
                HideAll(elements);
                return;
            }
            MeasureBoxes(list, layer!.m_playerStatus, now);

            _scene = new HudScene
            {
                Screen = new HudBox(HudScreen.CentreX - HudScreen.HalfWidth, HudScreen.CentreY - HudScreen.HalfHeight,
                    HudScreen.CentreX + HudScreen.HalfWidth, HudScreen.CentreY + HudScreen.HalfHeight),
                Margin = Plugin.HudSafeMargin,
                // The player's Hud/OffsetX and OffsetY, which the layout moves the regions by.
                OffsetX = Plugin.HudOffsetX,
                OffsetY = Plugin.HudOffsetY,
                WeaponList = _weaponList,
                Vitals = _vitals,
                BarCentre = _barCentre,
                // A part of the game's HUD that a mod hid is no longer kept clear of.
                WeaponListFree = (GameHud.Hidden & GameHudPart.WeaponList) != 0,
                VitalsFree = (GameHud.Hidden & GameHudPart.Vitals) != 0,
            };

            // A stall (or a HUD hidden for a while) counts as a tenth of a second, so easing does not
            // jump to its end in one step.
            var dt = Math.Clamp(now - _lastTick, 0f, 0.1f);
            _lastTick = now;

            // Widgets prepare before the layout runs, so what one shows, hides or resizes there is
            // placed in the same frame.
            foreach (var element in elements)
            {
                var built = element.IsRegistered && element.RootObject != null;
                element.HalfWidth = HudScreen.HalfWidth;
                element.HalfHeight = HudScreen.HalfHeight;
                element.BarWidth = _barWidth;
                if (built) element.Prepare(now);
                element.Entry.Visible = built && element.Visible;
            }
            Layout.Run(in _scene);

            foreach (var element in elements)
            {
                var visual = element.RootObject;
                // An element removed during this frame has nothing left to place.
                if (visual == null || !element.IsRegistered) continue;
                try
                {
                    var entry = element.Entry;
                    var shown = entry.Visible && entry.State is LayoutState.Placed or LayoutState.Free;
                    if (shown) visual.transform.localPosition = new Vector3(entry.RootX, entry.RootY, visual.transform.localPosition.z);
                    if (visual.activeSelf != shown) visual.SetActive(shown);
                    element.Tick(now, dt);
                    element.MeasureDrawn(now);
                }
                catch (Exception e)
                {
                    Plugin.Error("ui-hud-element-failed-stays-off-on-this-hud", $"HUD element '{element.Id}' failed and stays off on this HUD: {e}");
                    element.Fail(list);
                }
            }
        }

        // The game's weapon list and vitals as boxes on the list's plane. The list's renderers are
        // gathered every Rescan seconds and watched every frame between, so the box follows the
        // list as its items come and go; the vitals' renderers are gathered every RendererRescan
        // seconds (at once for a new status panel) and measured with each full scan, or at once
        // when the health bar appears or goes. A part that draws nothing keeps its last box, so a
        // part a mod hid is still there to place beside.
        private static void MeasureBoxes(PUI_Inventory list, PUI_LocalPlayerStatus status, float now)
        {
            var full = now >= _nextScan;
            if (full)
            {
                _nextScan = now + Rescan;
                Anchors.Clear();
                var listTransform = list.transform;
                for (var i = 0; i < listTransform.childCount; i++)
                {
                    var child = listTransform.GetChild(i);
                    // The kit's own roots hang under the list too, and are not part of it.
                    if (child.name.StartsWith("ForgeUI.", StringComparison.Ordinal)) continue;
                    foreach (var renderer in child.GetComponentsInChildren<Renderer>(true)) Anchors.Add(new Anchor { Renderer = renderer });
                }
            }

            var moved = full;
            foreach (var anchor in Anchors)
            {
                var visible = Drawn(anchor.Renderer);
                var bounds = visible ? anchor.Renderer.bounds : anchor.Bounds;
                if (visible == anchor.Visible && bounds.Equals(anchor.Bounds)) continue;
                anchor.Visible = visible;
                anchor.Bounds = bounds;
                moved = true;
            }
            float left, bottom, right, top;
            if (moved)
            {
                left = bottom = float.MaxValue;
                right = top = float.MinValue;
                var any = false;
                foreach (var anchor in Anchors)
                    if (anchor.Visible) any |= HudScreen.Project(anchor.Bounds, ref left, ref bottom, ref right, ref top);
                if (any) _weaponList = HudBoxes.Settle(_weaponList, new HudBox(left, bottom, right, top));
            }

            if (status == null)
            {
                _vitals = null;
                return;
            }
            if (status.Pointer != _vitalsFor || now >= _nextVitalScan)
            {
                _vitalsFor = status.Pointer;
                _nextVitalScan = now + RendererRescan;
                VitalRenderers.Clear();
                foreach (var renderer in status.GetComponentsInChildren<Renderer>(true)) VitalRenderers.Add(renderer);
                full = true;
            }
            var healthDrawn = HealthDrawn(status);
            if (!full && healthDrawn == _healthDrawn) return;
            _healthDrawn = healthDrawn;

            left = bottom = float.MaxValue;
            right = top = float.MinValue;
            var drawn = false;
            foreach (var renderer in VitalRenderers) drawn |= Project(renderer, ref left, ref bottom, ref right, ref top);
            if (drawn) _vitals = HudBoxes.Settle(_vitals, new HudBox(left, bottom, right, top));

            if (!healthDrawn) return;
            // The vitals region centres on the health bar, both sides of it together.
            left = bottom = float.MaxValue;
            right = top = float.MinValue;
            var bar = Project(status.m_health1, ref left, ref bottom, ref right, ref top);
            bar |= Project(status.m_health2, ref left, ref bottom, ref right, ref top);
            if (!bar) return;
            _barCentre = (left + right) / 2f;
            _barWidth = right - left;
        }

        private static bool Project(Renderer renderer, ref float left, ref float bottom, ref float right, ref float top)
            => Drawn(renderer) && HudScreen.Project(renderer.bounds, ref left, ref bottom, ref right, ref top);

        private static void HideAll(IReadOnlyList<HudElement> elements)
        {
            for (var i = 0; i < elements.Count; i++)
            {
                var visual = elements[i].RootObject;
                if (visual != null && visual.activeSelf) visual.SetActive(false);
            }
        }

        private static bool Capture(PUI_Inventory list, float now)
        {
            var sample = (TextMeshPro)null;
            SpriteRenderer box = null;
            foreach (var kv in list.m_inventorySlots)
            {
                var item = kv.Value;
                if (item == null) continue;
                // The first slot carrying an archetype name text becomes the style sample, and the
                // first sprite found in any slot supplies the box material and fallback sorting.
                if (sample == null && item.m_slim_archetypeName != null) sample = item.m_slim_archetypeName;
                box ??= item.GetComponentInChildren<SpriteRenderer>(true);
            }

            // Without both a text to copy and a sprite to borrow from, the capture is refused and
            // the previous state stays as it was.
            if (sample == null || box == null) return false;

            // a new inventory list (a new mission, or the lobby) starts the hud from scratch
            foreach (var element in Registered.Ordered) element.Discard();
            HudDraw.Forget();
            HudScreen.Reset();
            _list     = list;
            _text     = sample;
            GameFace = sample.font;
            GameMaterial = sample.fontSharedMaterial;
            // The kit faces depend on the face and material just captured, so they are cleared and
            // computed again on the next read of KitFaces.
            _kitFaces = null;
            _kitAsked = false;
            _layer    = sample.gameObject.layer;
            var meshRenderer = sample.GetComponent<MeshRenderer>();
            // Sorting comes from the text's MeshRenderer when it has one, so added pieces draw in
            // the same band as the game's text; otherwise the item box's sorting is used.
            _sortingLayer = meshRenderer != null ? meshRenderer.sortingLayerID : box.sortingLayerID;
            _order        = meshRenderer != null ? meshRenderer.sortingOrder : box.sortingOrder;
            _material     = box.sharedMaterial;
            var listScale = list.transform.lossyScale;
            var textScale = sample.transform.lossyScale;
            // The text copies are parented under the list, so their local scale is the sample's
            // world scale divided by the list's, axis by axis; a sample at 0.5 world scale under a
            // list at 0.25 gives 2. A list scale of zero on any axis makes this divide by zero.
            _textScale = new Vector3(textScale.x / listScale.x, textScale.y / listScale.y, textScale.z / listScale.z);

            Anchors.Clear();
            _nextScan      = 0f;
            _weaponList = _vitals = null;
            _vitalsFor = IntPtr.Zero;
            _healthDrawn = false;
            return true;
        }

        private static void Build(HudElement element, PUI_Inventory list)
        {
            element.Discard();
            HudDraw.Forget();

            // The root starts inactive so nothing half-built is drawn while the build callback
            // runs.
            var visual = new GameObject($"ForgeUI.Hud.{element.Id}") {layer = _layer};
            visual.transform.SetParent(list.transform, false);
            GameHud.Own(visual);
            visual.SetActive(false);
            element.Attach(visual, list);
            try
            {
                // A build callback that throws leaves the element off for this list only; Fail
                // records the list so it is not retried until the list changes.
                element.BuildCallback(element);
            }
            catch (Exception e)
            {
                Plugin.Error("ui-hud-element-failed-build-stays-off", $"HUD element '{element.Id}' failed to build and stays off on this HUD: {e}");
                element.Fail(list);
            }
        }

        internal static Matrix4x4 ListSpace => _list != null ? _list.transform.worldToLocalMatrix : _matrix;

        // a fresh copy of the running text component, parented into a GameObject of its own
        internal static TextMeshPro Text(Transform parent)
        {
            // Text can only be copied after a successful Capture; before that it throws.
            var source = _text ?? throw new InvalidOperationException("the HUD has no text to copy");
            var visual = UnityEngine.Object.Instantiate(source.gameObject, parent);
            visual.name = "Text";
            // no translation piece should keep defining this visual
            NativeUi.StripLocalization(visual);
            var text = visual.GetComponent<TextMeshPro>() ?? throw new InvalidOperationException("the HUD text copy has no TextMeshPro");
            StripExtraLayers(visual, text);
            text.richText = true;
            text.enableAutoSizing = false;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.SetText("", true);
            // the HUD text has to end up on
            text.enabled = true;
            var colorRenderer = visual.GetComponent<MeshRenderer>();
            if (colorRenderer != null) colorRenderer.enabled = true;
            if (!visual.activeSelf) visual.SetActive(true);
            // put the scale the running text has back, and keep the rect wide enough for the
            // text to grow into
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localScale = _textScale;
            text.rectTransform.pivot = new Vector2(0f, 0.5f);
            // The rect size is divided by the scale so the rect stays about 600 by 40 units after
            // scaling, room enough for the text to grow without wrapping.
            text.rectTransform.sizeDelta = new Vector2(600f / _textScale.x, 40f / _textScale.y);
            text.alignment = TextAlignmentOptions.Left;
            return text;
        }

        // the copy comes with everything else the game had on the object - its child objects
        // and every behaviour but the kept text component go
        internal static void StripExtraLayers(GameObject copy, TextMeshPro keep)
        {
            // Children are walked from the last index down because each one is destroyed
            // immediately, which shifts the later indices.
            for (var i = copy.transform.childCount - 1; i >= 0; i--)
            {
                var child = copy.transform.GetChild(i).gameObject;
                child.SetActive(false);
                UnityEngine.Object.DestroyImmediate(child);
            }
            foreach (var behaviour in copy.GetComponents<Behaviour>())
            {
                // The kept text is matched by native pointer, since the managed wrappers may be
                // different objects for the same component.
                if (behaviour == null || behaviour.Pointer == keep.Pointer) continue;
                // every behaviour is disabled BEFORE it is destroyed
                behaviour.enabled = false;
                UnityEngine.Object.DestroyImmediate(behaviour);
            }
        }

        // a sprite drawn on the hud's layer, in the material the game's own item boxes share,
        // sorted relative to the hud's text
        internal static SpriteRenderer Sprite(Transform parent, Sprite sprite, int order)
        {
            var visual = new GameObject("Sprite"){layer = _layer};
            visual.transform.SetParent(parent, false);
            var renderer = visual.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            if (_material != null) renderer.sharedMaterial = _material;
            renderer.sortingLayerID = _sortingLayer;
            // The order is relative to the captured text order, so negative values draw beneath
            // the game's text and positive ones above it.
            renderer.sortingOrder = _order + order;
            return renderer;
        }

        // whether the hud's current face really has the `glyph` - a glyph the face does not
        // carry is a buffer of nothing but tofu boxes, which sizes exactly like one that does,
        // so the box has to be checked rather than trusted
        internal static bool HasGlyph(char c)
        {
            var font = _text != null ? _text.font : null;
            return font != null && font.HasCharacter(c, searchFallbacks: true, tryAddCharacter: false);
        }
    }

    public sealed class HudElement
    {
        // seconds between measures of the element's drawn bounds
        private const float MeasureEvery = 0.25f;

        public string Id { get; }
        public string Mod { get; }
        public string Name { get; }
        internal UITexts Texts => _texts ??= UIKit.Mod(Mod).Texts;
        UITexts _texts;
        // one line out of this element's mod's own language list
        internal string Show(UIText text) => text != null ? text.In(Texts) : "";
        // its place in the arrangement this HUD stacks itself into (shared, not copied)
        internal LayoutEntry Entry { get; }
        // whether it is still among the HUD's live elements
        internal bool IsRegistered { get; set; }

        public UIKitFont Font { get; set; }

        public float Tilt { get; set; }

        // where the arrangement holds it, and how much room it was given
        public HudSlot Slot => Entry.Slot;
        public HudRegion Region => Entry.Slot.Region;

        // how the arrangement flows from its own start
        public int FlowX => HudRegions.Flow(Region).Item1;
        public int FlowY => HudRegions.Flow(Region).Item2;

        // asks for more or less room, keeping its priority
        public void Resize(float width, float height)
            => Hud.SetSlot(this, Entry.Slot.With(Entry.Slot.Priority, width, height));

        // what the arrangement currently believes about it (read-only)
        public LayoutState State => Entry.State;
        // where the latest arrangement put it (read-only)
        public HudBox Box => Entry.Box;

        public float HalfWidth { get; internal set; }
        public float HalfHeight { get; internal set; }

        public float BarWidth { get; internal set; }

        // changes when the hud's own screen box does (read-only)
        public int ScreenVersion => Hud.ScreenVersion;

        // resolves a world position to a point in the screen this element lives on
        public bool WorldToHud(Vector3 world, out Vector2 point, out bool behind)
            => HudScreen.WorldToHud(this, world, out point, out behind);

        public bool Effects { get; set; } = true;
        public bool Visible { get; set; } = true;

        // when the element last asked to be shown
        internal float RevealedAt = float.NegativeInfinity;

        internal HudElement(string id, Action<HudElement> build, HudSlot slot)
        {
            Id = id;
            (Mod, Name) = ModIds.Split(id);
            BuildCallback = build;
            Entry = new LayoutEntry(id, slot);
        }

        internal HudElement(string id, HudWidget widget, HudSlot slot) : this(id, widget.Build, slot)
        {
            Widget = widget;
        }

        internal HudWidget Widget { get; set; }
        internal int Generation { get; private set; }
        internal bool Faulted { get; private set; }

        // lets a widget prepare itself - one that throws is stopped
        internal void Prepare(float now)
        {
            if (Widget == null || Faulted) return;
            try { Widget.Prepare(this, now); }
            catch (Exception e) { Fault(e); }
        }

        // a widget that throws while ticking is stopped
        internal void Tick(float now, float dt)
        {
            if (Widget == null) return;
            // Unlike Prepare, Tick still runs for a faulted widget; only its visibility is turned
            // off.
            try { Widget.Tick(this, now, dt); }
            catch (Exception e) { Fault(e); }
        }

        private void Fault(Exception error)
        {
            // Faulting hides the element; it stays registered and keeps its slot in the layout.
            Faulted = true;
            Visible = false;
            Plugin.Error("ui-hud-element-failed-while-updating-stays", $"HUD element '{Id}' failed while updating and stays off: {error}");
        }

        // lets the widget show itself for a moment after a change - how long it stays up is
        // the mod's own decision, not the HUD's
        public void Reveal() => RevealedAt = Time.time;

        // the GameObject the element is built under (read-only)
        public Transform Root => RootObject?.transform;

        // the weapon list the HUD belongs to - none until the hud has been built
        public PUI_Inventory WeaponList => RootObject != null ? _builtFor : null;

        // the game's own text height
        public float FontSize => Hud.FontSize;

        // a size scaled with the game's own text height
        public float Px(float px) => Hud.FontSize * px / 20;

        // a text line styled and scaled to match the game's own - keep a copy and write to it
        public TextMeshPro AddText(Transform parent = null) => Hud.Text(Parent(parent));

        // a plain sprite to go with the text (a key, a badge)
        public SpriteRenderer AddSprite(Sprite sprite, int order = 0, Transform parent = null)
            => Hud.Sprite(Parent(parent), sprite, order);

        /// <summary>
        /// Whether the HUD's current face has the `glyph` - a face without it does not draw a
        /// blank, it draws the box that says something is missing, which sizes exactly like
        /// the glyph it stands for
        /// </summary>
        public bool HasGlyph(char c) => Hud.HasGlyph(c);

        // stops drawing the element and removes it for good
        public void Remove() => Hud.Remove(this);

        internal Action<HudElement> BuildCallback { get; }

        internal GameObject RootObject => _root != null && !_root.WasCollected ? _root : null;
        GameObject _root;
        PUI_Inventory _builtFor;
        PUI_Inventory _failedFor;
        float _nextDrawn;
        bool _drawnExact;

        /// <summary>
        /// Pieces go under the element's root unless a parent is given, so they can only be added
        /// once the root exists, that is from the build callback onwards.
        /// </summary>
        private Transform Parent(Transform parent) => parent
                                                  ?? Root ?? throw new InvalidOperationException($"HUD element '{Id}' has no HUD yet; add its pieces from its build callback.");

        /// <summary>
        /// A list the element failed on counts as built, so the same inventory list does not retry
        /// a build that threw; a new list gets a fresh attempt.
        /// </summary>
        internal bool BuiltFor(PUI_Inventory list)
            => _failedFor != null && _failedFor.Pointer == list.Pointer
            || RootObject != null && _builtFor != null && _builtFor.Pointer == list.Pointer;

        internal void Attach(GameObject root, PUI_Inventory list)
        {
            _root          = root;
            _builtFor      = list;
            _failedFor     = null;
            Generation++;
            _nextDrawn     = 0f;
            _drawnExact = false;
            // A new build has drawn nothing yet, so the measured room starts at zero until the
            // next measure.
            Entry.DrawnWidth = Entry.DrawnHeight = 0f;
        }

        internal void Fail(PUI_Inventory list)
        {
            Discard();
            _failedFor = list;
        }

        internal void MeasureDrawn(float now)
        {
            var visual = RootObject;
            // Once a widget has handed its size over through SetDrawn, renderer bounds are never
            // measured again for this build; Attach clears that flag for the next build.
            if (_drawnExact || visual == null || !visual.activeSelf || now < _nextDrawn) return;
            _nextDrawn = now + MeasureEvery;

            var left   = float.MaxValue;
            var bottom = float.MaxValue;
            var right  = float.MinValue;
            var top    = float.MinValue;
            var matrix = Hud.ListSpace;
            foreach (var renderer in visual.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled) continue;
                Hud.Extend(renderer.bounds, matrix, ref left, ref bottom, ref right, ref top);
            }

            // Left still above right means no enabled renderer added a corner, since the bounds
            // start inverted at MaxValue and MinValue.
            if (right < left)
            {
                // nothing drawn yet (nothing the player can see), so nothing the HUD needs to
                // account for
                Entry.DrawnWidth = Entry.DrawnHeight = 0f;
                return;
            }
            var origin = visual.transform.localPosition;
            // Extents are taken relative to the root's local position in list space, then stepped
            // in 8-unit increments so small changes in drawn size do not keep shifting the layout.
            Entry.DrawnWidth = HudBoxes.Step(Extent(FlowX, left - origin.x, right - origin.x), 8f);
            Entry.DrawnHeight = HudBoxes.Step(Extent(FlowY, bottom - origin.y, top - origin.y), 8f);
        }

        // a widget that measured itself hands its extents over exactly, and the renderer
        // bounds are no longer measured for it
        internal void SetDrawn(float width, float height)
        {
            _drawnExact = true;
            // Negative sizes from a widget are clamped to zero.
            Entry.DrawnWidth  = Math.Max(0f, width);
            Entry.DrawnHeight = Math.Max(0f, height);
        }

        // how much room an extent measured from the element's own origin takes - a flow with no
        // direction is split around the origin, so the room it reports is one that keeps the
        // origin where it stands whichever side of it the drawn pixels ended up on
        private static float Extent(int flow, float low, float high)
        {
            if (flow > 0) return Math.Max(0f, high);
            if (flow < 0) return Math.Max(0f, -low);
            // With no flow direction the room is twice the larger side, so the origin stays
            // centred; drawn from -3 to 10 this reports 20, not 13.
            return 2f * Math.Max(Math.Max(0f, -low), Math.Max(0f, high));
        }

        internal void Discard()
        {
            // The root is switched off before Destroy, which only takes effect at the end of the
            // frame, so it stops drawing at once.
            if (_root != null && !_root.WasCollected)
            {
                _root.SetActive(false);
                UnityEngine.Object.Destroy(_root);
            }
            _root     = null;
            _builtFor = null;
        }
    }

    public abstract class HudWidget
    {
        internal HudElement Element { get; set; }
        public string Id => Element.Id;
        public bool Visible { get => Element.Visible; set => Element.Visible = value; }
        public HudElement HudElement => Element;
        public void Reveal() => Element.Reveal();
        public void Remove() => Element.Remove();
        public UIKitFont Font { get => Element.Font; set => Element.Font = value; }
        internal virtual UIKitFont DefaultFont => UIKitFont.Game;
        internal HudWidget() { }
        internal abstract void Build(HudElement hud);
        internal abstract void Tick(HudElement hud, float now, float dt);
        private protected string Show(UIText text) => Element.Show(text);

        internal virtual void Prepare(HudElement hud, float now) { }
    }
}
