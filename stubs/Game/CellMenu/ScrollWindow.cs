// Stand-in for the game: the cell menu's popup overlay and scroll window. A window is a tree of a
// sliced background, a header row, a content container under a clip rect, a close cross and an
// optional info box; SetContentItems lays its rows out down the container. Its origin is its top
// centre. A press anywhere outside an enabled overlay hides it and tells its controller.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace CellMenu
{
    /// <summary>A menu piece that closes when the cursor presses anywhere outside it.</summary>
    public partial class CM_PopupOverlay : CM_Item
    {
        /// <summary>Who opened the popup; it hears when the popup hides itself.</summary>
        public iCellMenuPopupController? m_controller;

        /// <summary>Whether the overlay listens for presses anywhere (set up from a button).</summary>
        public bool m_enabled;

        /// <summary>The items inside the popup; a press on one of them is a press inside.</summary>
        public Il2CppReferenceArray<iCellMenuCursorItem>? m_childItems;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBtnPressAnywhere(Il2CppSystem.Collections.Generic.List<iCellMenuCursorItem> hoverItems)
        {
            if (!m_enabled || !gameObject.activeSelf || hoverItems == null) return;
            for (var i = 0; i < hoverItems.Count; i++)
            {
                var id = hoverItems[i]?.ID ?? 0;
                if (id == ID) return;
                if (m_childItems != null)
                    foreach (var child in m_childItems)
                        if (child != null && child.ID == id)
                            return;
            }
            SetVisible(false);
            m_controller?.OnPopupHidden();
        }
    }

    /// <summary>Hands a scroll window's rows to the GUI's clipping, so rows outside the clip rect are not drawn.</summary>
    public partial class UI_ClipFeeder : MonoBehaviour
    {
        public CM_ScrollWindow? m_window;

        public readonly List<Renderer> m_clipped = new();

        public void Setup(bool includeInactive)
        {
            m_clipped.Clear();
            var container = m_window != null ? m_window.m_contentContainer : null;
            if (container == null) return;
            foreach (var renderer in container.GetComponentsInChildren<Renderer>(includeInactive)) m_clipped.Add(renderer);
        }
    }

    public partial class CM_ScrollWindowHeader : CM_Item
    {
        public int m_index;

        public bool m_selected;

        public SpriteRenderer? m_background;

        public Color m_colorSelected = new(0.85f, 0.85f, 0.85f, 1f);

        public Color m_colorIdle = new(0.25f, 0.25f, 0.25f, 1f);

        public void SetSelected(bool selected)
        {
            m_selected = selected;
            if (m_background != null) m_background.color = selected ? m_colorSelected : m_colorIdle;
        }
    }

    /// <summary>The panel of details beside a scroll window's list.</summary>
    public partial class CM_ScrollWindowInfoBox : MonoBehaviour
    {
        public SpriteRenderer? m_infoMainIcon;
        public TextMeshPro? m_infoMainTitleText;
        public TextMeshPro? m_infoDescriptionText;
        public BoxCollider2D? m_collider;
        public SpriteRenderer? m_background;

        public void SetSize(Vector2 size)
        {
            if (m_collider != null) m_collider.size = size;
            if (m_background != null) m_background.size = size;
        }
    }

    public partial class CM_ScrollWindow : CM_PopupOverlay
    {
        public const float HeaderHeight = 50f;
        public const float HeaderWidth = 240f;
        public const float HeaderGap = 6f;
        public const float Padding = 20f;

        public SpriteRenderer? m_background;

        public Il2CppReferenceArray<CM_ScrollWindowHeader> m_headers = new(0);

        public Transform? m_headerAlign;

        /// <summary>The header every AddHeader copies (a prefab).</summary>
        public GameObject? m_headerPrefab;

        public GameObject? m_contentContainer;

        public RectTransform? m_clipRect;

        public CM_Item? m_cross;

        public Il2CppSystem.Collections.Generic.List<iScrollWindowContent> m_contentItems = new();

        public Il2CppSystem.Collections.Generic.List<CM_Item> m_nonContentItems = new();

        public Vector3 m_originalContentPosition;

        public CM_PageBase? m_pageBase;

        public bool hasInfoBox;

        public float m_infoBoxWidth = 500f;

        public CM_ScrollWindowInfoBox? InfoBox;

        public UI_ClipFeeder? m_uiClipFeeder;

        public Vector2 m_size = new(800f, 600f);

        public float m_contentSpacing = 5f;

        /// <summary>How far down the rows reach, from the container's top.</summary>
        public float m_contentHeight;

        public new void Setup()
        {
            base.Setup();
            m_contentItems ??= new();
            m_nonContentItems ??= new();
            if (m_contentContainer != null) m_originalContentPosition = m_contentContainer.transform.localPosition;
            if (m_cross != null)
            {
                m_cross.Setup();
                m_cross.m_onBtnPress = new UnityEvent();
                m_cross.m_onBtnPress.AddListener(new UnityAction(() => SetVisible(false)));
            }
        }

        public void Setup(Transform root)
        {
            Setup();
            m_root = root;
        }

        /// <summary>Opens the window as a popup of a control, listening on the page for presses anywhere.</summary>
        public void SetupFromButton(iCellMenuPopupController controller, CM_PageBase page)
        {
            m_controller = controller;
            m_pageBase = page;
            m_enabled = true;
            if (page != null) page.m_clickAnywhereListeners.Add(new iCellMenuCursorInputAnywhereItem(Pointer));
        }

        public void SetPosition(Vector2 position)
        {
            transform.localPosition = new Vector3(position.x, position.y, transform.localPosition.z);
        }

        public void SetSize(Vector2 size)
        {
            m_size = size;
            var width = size.x;
            var height = size.y;
            if (m_background != null)
            {
                m_background.size = size;
                m_background.transform.localPosition = new Vector3(0f, -height / 2f, 1f);
            }
            if (m_collider != null)
            {
                m_collider.size = size;
                m_collider.offset = new Vector2(0f, -height / 2f);
            }
            if (m_headerAlign != null) m_headerAlign.localPosition = new Vector3(-width / 2f, -HeaderHeight / 2f, 0f);
            if (m_contentContainer != null)
            {
                var top = new Vector3(-width / 2f + Padding, -HeaderHeight - Padding, 0f);
                m_contentContainer.transform.localPosition = top;
                m_originalContentPosition = top;
            }
            if (m_clipRect != null)
            {
                m_clipRect.sizeDelta = new Vector2(width - 2f * Padding, height - HeaderHeight - 2f * Padding);
                m_clipRect.localPosition = new Vector3(0f, -HeaderHeight - (height - HeaderHeight) / 2f, 0f);
            }
            if (m_cross != null) m_cross.transform.localPosition = new Vector3(width / 2f - HeaderHeight / 2f, -HeaderHeight / 2f, 0f);
            PlaceInfoBox();
        }

        public void SetHeader(string text)
        {
            if (m_headers == null || m_headers.Length == 0 || m_headers[0] == null) AddHeader(text, 0, null);
            else m_headers[0].SetText(text);
        }

        public void ResetHeaders()
        {
            if (m_headers != null)
                foreach (var header in m_headers)
                    if (header != null) UnityEngine.Object.Destroy(header.gameObject);
            m_headers = new Il2CppReferenceArray<CM_ScrollWindowHeader>(0);
        }

        public void AddHeader(string text, int index, Action<int>? onSelect)
        {
            if (m_headerPrefab == null || m_headerAlign == null) return;
            var copy = UnityEngine.Object.Instantiate(m_headerPrefab, m_headerAlign);
            copy.name = "Header" + index;
            copy.SetActive(true);
            copy.transform.localPosition = new Vector3(HeaderWidth / 2f + index * (HeaderWidth + HeaderGap), 0f, 0f);
            var header = copy.GetComponent<CM_ScrollWindowHeader>()!;
            header.Setup();
            header.m_index = index;
            header.SetText(text);
            header.m_onBtnPress = new UnityEvent();
            header.m_onBtnPress.AddListener(new UnityAction(() =>
            {
                SelectHeader(index);
                onSelect?.Invoke(index);
            }));
            var headers = new CM_ScrollWindowHeader[(m_headers?.Length ?? 0) + 1];
            for (var i = 0; i < headers.Length - 1; i++) headers[i] = m_headers![i];
            headers[^1] = header;
            m_headers = headers;
        }

        public void SelectHeader(int index)
        {
            if (m_headers == null) return;
            foreach (var header in m_headers)
                if (header != null) header.SetSelected(header.m_index == index);
        }

        /// <summary>The game lays its rows out down the content container, one under the other.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetContentItems(Il2CppSystem.Collections.Generic.List<iScrollWindowContent> contentItems, float spacing)
        {
            m_contentItems = contentItems ?? new();
            m_contentSpacing = spacing;
            var container = m_contentContainer != null ? m_contentContainer.transform : transform;
            var width = m_size.x - 2f * Padding - (hasInfoBox ? m_infoBoxWidth + Padding : 0f);
            var y = 0f;
            for (var i = 0; i < m_contentItems.Count; i++)
            {
                var component = m_contentItems[i]?.TryCast<Component>();
                if (component == null) continue;
                component.transform.SetParent(container, false);
                var height = HeightOf(component);
                component.transform.localPosition = new Vector3(width / 2f, -y - height / 2f, 0f);
                y += height + spacing;
            }
            m_contentHeight = y;
            container.localPosition = m_originalContentPosition;
            UpdatePopupChildItems();
        }

        private static float HeightOf(Component item)
        {
            var box = item.GetComponent<BoxCollider2D>() ?? item.GetComponentInChildren<BoxCollider2D>(true);
            return box != null ? box.size.y * Math.Abs(item.transform.localScale.y) : 50f;
        }

        public void AddNonContentItem(CM_Item item)
        {
            if (item != null && !m_nonContentItems.Contains(item)) m_nonContentItems.Add(item);
        }

        /// <summary>Collects the items inside the popup, so presses on them count as inside.</summary>
        public void UpdatePopupChildItems()
        {
            var items = new List<iCellMenuCursorItem>();
            foreach (var item in GetComponentsInChildren<CM_Item>(true))
                if (item != null && item.Pointer != Pointer) items.Add(new iCellMenuCursorItem(item.Pointer));
            m_childItems = items.ToArray();
        }

        public void RespawnInfoBoxFromPrefab(GameObject prefab)
        {
            if (InfoBox != null) UnityEngine.Object.Destroy(InfoBox.gameObject);
            InfoBox = null;
            if (prefab == null) return;
            var copy = UnityEngine.Object.Instantiate(prefab, transform);
            copy.name = "InfoBox";
            copy.SetActive(hasInfoBox);
            InfoBox = copy.GetComponent<CM_ScrollWindowInfoBox>();
            PlaceInfoBox();
        }

        private void PlaceInfoBox()
        {
            if (InfoBox == null) return;
            var inner = m_size.y - HeaderHeight - 2f * Padding;
            InfoBox.transform.localPosition = new Vector3(m_size.x / 2f - Padding - m_infoBoxWidth / 2f, -HeaderHeight - Padding - inner / 2f, 0f);
            InfoBox.SetSize(new Vector2(m_infoBoxWidth, inner));
        }

        /// <summary>Takes the rows down.</summary>
        public void ClearContent()
        {
            var container = m_contentContainer != null ? m_contentContainer.transform : null;
            if (container != null)
                for (var i = container.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.Destroy(container.GetChild(i).gameObject);
            m_contentItems = new();
            m_contentHeight = 0f;
            UpdatePopupChildItems();
        }
    }
}
