using CellMenu;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;

namespace ForgeUI
{
    /// <summary>A page on the pause-screen menu bar: a button in the menu bar plus the window it opens.</summary>
    /// <remarks>
    /// Text is written onto the window from the top down (<see cref="AddRow"/>) or placed directly
    /// (<see cref="AddLabel"/>); what runs past the window is cut off.
    /// </remarks>
    public sealed class MenuBarPage
    {
        /// <summary>
        /// Run after the page has closed, whichever way it closed: by the cross, by Close, or by
        /// Destroy.
        /// </summary>
        private readonly Action _closed;
        private readonly CM_PageBase _nativePage;
        private readonly IntPtr _listener;
        private readonly UITexts _texts;

        /// <summary>
        /// A flat white sprite, one unit square, that fills are drawn with.
        /// </summary>
        private static Sprite _white;
        private bool _layered;

        /// <summary>Set once this page says its text no longer fits, so it is said once.</summary>
        private bool _overflowLogged;
        /// <summary>
        /// Every click route the page made; Destroy undoes each one, so items that outlive the page
        /// stop calling into it.
        /// </summary>
        private readonly List<IntPtr> _routes = new List<IntPtr>();

        internal MenuBarPage(string id, UITexts texts, CM_ScrollWindow window, Transform root,
            Vector2 size, Action closed, Action clicked)
        {
            Id = id;
            _texts = texts;
            Window = window;
            Root = root;
            Size = size;
            _closed = closed;
            _nativePage = window.m_pageBase;
            // The window's Il2Cpp pointer, kept so that RemoveListener can still match it once the
            // managed wrapper has changed.
            _listener = window.Pointer;

            // The window's cross closes the page and goes back through the <see cref="MenuBar"/>,
            // so the bar hears of it.
            foreach (CM_Item item in window.GetComponentsInChildren<CM_Item>(true))
            {
                // Only items whose object name holds "Cross", in any case, are routed; any other
                // item in the window keeps its own behaviour.
                if (!item.gameObject.name.Contains("Cross", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                _routes.Add(Input.Route(item, () =>
                {
                    // The bar is told before Close runs, so it hears of the click while IsOpen is
                    // still true.
                    MenuBar.Notify(id, clicked);
                    Close();
                }));
            }
        }

        /// <summary>The id the page was added under.</summary>
        public string Id { get; }

        /// <summary>The window the page's own text is written onto.</summary>
        public CM_ScrollWindow Window { get; }

        /// <summary>The transform the page's content is written into.</summary>
        public Transform Root { get; }

        /// <summary>The width and height of the area the page's text may fill, in menu units.</summary>
        public Vector2 Size { get; }

        /// <summary>Whether the page is open right now.</summary>
        public bool IsOpen { get; private set; }

        /// <summary>The menu bar the page's buttons are made from.</summary>
        internal CM_MenuBar Bar { get; set; }

        /// <summary>Adds a single line of text at (<paramref name="x"/>, <paramref name="y"/>), cut off with an ellipsis past <paramref name="width"/>.</summary>
        /// <remarks><see cref="Cursor"/> is not moved: lines either stack with <see cref="AddRow"/> or are placed with <see cref="AddText"/> directly.</remarks>
        public void AddLabel(UIText text, float x, float y, float width)
        {
            TextMeshPro label = AddText(text);

            // Text is laid out in the size the window's heading is written in (see <see cref="AddText"/>),
            // so the width converts the same way the aligned rows convert their widths.
            float scale = Math.Max(0.0001f, label.transform.localScale.x);
            // Wrapping is turned off so the label stays on one line and the ellipsis cuts it.
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
            // The width is in menu units and the rect is in the copy's local units, so it is
            // divided by the scale. With a width of 200 and a scale of 0.5, the rect is 400 wide.
            label.rectTransform.sizeDelta = new Vector2(width / scale, label.rectTransform.sizeDelta.y);
            label.transform.localPosition = new Vector3(x, y, 0f);
        }

        /// <summary>Adds a button to the page: the menu bar's own item, wearing <paramref name="text"/>.</summary>
        /// <exception cref="InvalidOperationException">The bar could not make the item.</exception>
        public CM_MenuBarItem AddButton(UIText text, float x, float y, Action onClick, float maxWidth = 560f)
        {
            if (onClick == null)
            {
                throw new ArgumentNullException(nameof(onClick));
            }

            // The bar is set after the page is constructed, so a button asked for before then
            // throws here.
            CM_MenuBar bar = Bar ?? throw new InvalidOperationException(
                $"menu bar page '{Id}' has no menu bar");
            GameObject prefab = bar.m_menuBarItemPrefab
                ?? throw new InvalidOperationException("the menu bar has no item prefab");

            GameObject instance = UnityEngine.Object.Instantiate(prefab, Root);
            instance.name = "ForgeUI.PageButton";

            // The item keeps the text set below rather than a localized one.
            NativeUi.StripLocalization(instance);

            CM_MenuBarItem item = instance.GetComponent<CM_MenuBarItem>()
                ?? throw new InvalidOperationException("the menu bar item prefab has no CM_MenuBarItem");

            // Any page enum works for the Setup call, because the click goes through the route
            // below and not through the bar's page switch.
            item.Setup(bar.m_root, eCM_MenuPage.Page_Rundown);
            item.m_alphaTextOnHover = true;
            item.SetText((text ?? UIText.Empty).In(_texts));

            // The button's size follows its own text.
            item.CorrectSizeToText(0f, maxWidth);
            item.CheckAndSetTextAlpha();

            // <paramref name="y"/> is where the bottom of the item lands.
            instance.transform.localPosition = new Vector3(x, y + item.GetSize().y / 2f, 0f);
            instance.transform.localRotation = Quaternion.identity;

            _routes.Add(Input.Route(item, () =>
            {
                // An exception in a mod's handler is logged, so it never reaches the game's input
                // loop.
                try
                {
                    onClick();
                }
                catch (Exception exception)
                {
                    Plugin.Error("ui-menu-bar-page-button-failed",
                        $"Menu bar page '{Id}' button failed: {exception}");
                }
            }));

            return item;
        }

        /// <summary>Adds a rectangle of <paramref name="colour"/>: a plain background, an edge, a bar.</summary>
        /// <param name="x">The left edge, in menu units from the left of the page.</param>
        /// <param name="y">The top edge, in menu units up from the bottom of the page.</param>
        /// <param name="width">Across, in menu units.</param>
        /// <param name="height">Down, in menu units.</param>
        public void AddRect(float x, float y, float width, float height, Color colour)
        {
            SpriteRenderer renderer = Fill(Root, colour, 1);

            // The flat rectangle is one unit square: its centre goes to the middle of the box.
            renderer.transform.localPosition = new Vector3(x + width / 2f, y - height / 2f, 0f);
            renderer.transform.localScale = new Vector3(width, height, 1f);
        }

        /// <summary>Makes one flat renderer of <paramref name="colour"/> under <paramref name="parent"/>, on the window's renderer and layer (<paramref name="order"/> over its background).</summary>
        internal SpriteRenderer Fill(Transform parent, Color colour, int order)
        {
            Texture2D texture = Texture2D.whiteTexture;

            // A sprite that Unity destroyed, for example on a scene unload, leaves a wrapper that
            // has been collected, so the sprite is made again.
            if (_white == null || _white.WasCollected)
            {
                _white = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    pixelsPerUnit: texture.width);
            }

            GameObject shape = new GameObject("ForgeUI.PageFill") { layer = Window.gameObject.layer };
            shape.transform.SetParent(parent, false);

            SpriteRenderer renderer = shape.AddComponent<SpriteRenderer>();
            renderer.sprite = _white;
            renderer.color = colour;

            // On the window's own material and sorting layer, just above its background.
            SpriteRenderer background = Window.m_background;

            // Without a background, the fill keeps Unity's default material and sorting, and may
            // draw behind the window.
            if (background != null)
            {
                renderer.sharedMaterial = background.sharedMaterial;
                renderer.sortingLayerID = background.sortingLayerID;
                renderer.sortingOrder = background.sortingOrder + order;
            }

            return renderer;
        }

        /// <summary>Adds text at the top left of the page, in the font and size of the window's heading.</summary>
        /// <exception cref="InvalidOperationException">The window has no heading text to copy.</exception>
        public TextMeshPro AddText(UIText text)
        {
            Il2CppReferenceArray<CM_ScrollWindowHeader> headers = Window.m_headers;
            TextMeshPro heading = headers != null && headers.Length > 0 && headers[0] != null
                ? headers[0].GetComponentInChildren<TextMeshPro>(true)
                : null;

            if (heading == null)
            {
                throw new InvalidOperationException($"menu bar page '{Id}' has no heading text to copy");
            }

            GameObject copy = UnityEngine.Object.Instantiate(heading.gameObject, Root);
            copy.name = "ForgeUI.PageText";
            NativeUi.StripLocalization(copy);

            // The heading template can be inactive, and the copy takes on its state.
            if (!copy.activeSelf)
            {
                copy.SetActive(true);
            }

            TextMeshPro label = copy.GetComponent<TextMeshPro>()
                ?? throw new InvalidOperationException("the heading text copy has no TextMeshPro");

            // The copy keeps the heading's size on screen, whatever the scale of the root.
            float scale = heading.transform.lossyScale.x / Math.Max(0.0001f, Root.lossyScale.x);
            copy.transform.localScale = new Vector3(scale, scale, 1f);
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localPosition = Vector3.zero;

            label.rectTransform.pivot = new Vector2(0f, 1f);
            label.rectTransform.sizeDelta = new Vector2(
                Size.x / Math.Max(0.0001f, scale), Size.y / Math.Max(0.0001f, scale));
            label.alignment = TextAlignmentOptions.TopLeft;
            label.richText = true;
            label.enableAutoSizing = false;
            label.enableWordWrapping = true;
            label.overflowMode = TextOverflowModes.Overflow;
            label.SetText((text ?? UIText.Empty).In(_texts), true);
            return label;
        }

        /// <summary>Opens the page: the window shows again, and the page counts as open until it closes.</summary>
        internal void Show()
        {
            // Opening is idempotent, like Close: a page already open is left as it is.
            if (IsOpen)
            {
                return;
            }

            IsOpen = true;

            if (Window != null && !Window.WasCollected)
            {
                Window.SetVisible(true);
            }
        }

        /// <summary>Closes the page.</summary>
        public void Close()
        {
            // Closing is idempotent: _closed runs only once for each time the page is open.
            if (!IsOpen)
            {
                return;
            }

            IsOpen = false;

            if (Window != null && !Window.WasCollected)
            {
                Window.SetVisible(false);
            }

            _closed();
        }

        /// <summary>Moves every renderer of the window up by <paramref name="steps"/> in sorting order.</summary>
        internal void Raise(int steps)
        {
            // Inactive children are included, so parts hidden now are also raised when they show.
            foreach (Renderer renderer in Window.GetComponentsInChildren<Renderer>(true))
            {
                renderer.sortingOrder += steps;
            }
        }

        /// <summary>Writes <paramref name="title"/> into the window's header.</summary>
        internal void SetTitle(string title)
        {
            if (Window != null && !Window.WasCollected)
            {
                Window.SetHeader(RichText.Plain(title));
            }
        }

        /// <summary>Takes the page's routes and its window down, whether or not it is open.</summary>
        internal void Destroy()
        {
            // Routes are removed before Close, so a click during teardown cannot reach the page
            // again.
            foreach (IntPtr route in _routes)
            {
                Input.Unroute(route);
            }

            _routes.Clear();
            Close();
            RemoveListener(_nativePage, _listener);

            if (Window != null && !Window.WasCollected)
            {
                UnityEngine.Object.Destroy(Window.gameObject);
            }
        }

        /// <summary>Takes a listener out of a page's click-anywhere list, matched on its Il2Cpp pointer (the list may hold a new wrapping of the same object).</summary>
        internal static void RemoveListener(CM_PageBase page, IntPtr listener)
        {
            if (page == null || page.WasCollected || page.m_clickAnywhereListeners == null)
            {
                return;
            }

            Il2CppSystem.Collections.Generic.List<iCellMenuCursorInputAnywhereItem> list = page.m_clickAnywhereListeners;

            // The loop walks backwards so that RemoveAt does not skip the entry after a removed
            // one. Every match is removed, not only the first.
            for (int index = list.Count - 1; index >= 0; index--)
            {
                iCellMenuCursorInputAnywhereItem item = list[index];

                if (item != null && item.Pointer == listener)
                {
                    list.RemoveAt(index);
                }
            }
        }

        /// <summary>Where the next line goes: its top, in menu units, going down from the top of the page (<see cref="AddRow"/>).</summary>
        public float Cursor { get; set; }

        /// <summary>Adds a line: <paramref name="label"/> down the left, <paramref name="value"/> flush right, then steps <see cref="Cursor"/> down past the taller of the two.</summary>
        /// <param name="gap">Menu units between this line and the next.</param>
        public void AddRow(UIText label, UIText value, float gap = 8f)
        {
            TextMeshPro left = AddText(label);
            TextMeshPro right = AddText(value);

            // Three fifths for the left column, the rest for the right: the numbers are short.
            float split = Size.x * 0.6f;
            // A 12-unit gutter is kept between the columns. With a page 500 wide, the left column
            // is 288 wide and the right column is 200 wide, starting at 300.
            float leftHeight = Place(left, 0f, split - 12f);
            float rightHeight = Place(right, split, Size.x - split);
            right.alignment = TextAlignmentOptions.TopRight;

            left.transform.localPosition = new Vector3(0f, Cursor, 0f);
            right.transform.localPosition = new Vector3(split, Cursor, 0f);

            // Cursor is negative below the top, so Advance subtracts the row height.
            Advance(Math.Max(leftHeight, rightHeight) + gap);
        }

        /// <summary>Sets a label's width and returns the height its text needs at it, in menu units.</summary>
        private float Place(TextMeshPro label, float x, float width)
        {
            float scale = Math.Max(0.0001f, label.transform.localScale.x);
            label.rectTransform.sizeDelta = new Vector2(width / scale, label.rectTransform.sizeDelta.y);
            // The preferred height is measured with unlimited vertical room and then scaled back
            // into menu units.
            float height = label.GetPreferredValues(label.text, width / scale, Mathf.Infinity).y * scale;
            label.rectTransform.sizeDelta = new Vector2(width / scale, height / scale);
            return height;
        }

        private void Advance(float amount)
        {
            Cursor -= amount;

            // The pages are not scrolled: what runs past the window is cut off by it.
            if (-Cursor > Size.y && !_overflowLogged)
            {
                _overflowLogged = true;
                Plugin.Error("ui-menu-bar-page-has-more-text",
                    $"Menu bar page '{Id}' has more text than fits the window " +
                    $"({NativeUi.F(Size.y)} units tall); the rest is cut off.");
            }
        }
    }
}
