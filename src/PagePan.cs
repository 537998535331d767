using CellMenu;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The page moves its whole content holder by its local holder offset, so anything that measures
/// the page has to add what the page added: the offset is taken from the holder's parent into the
/// space of this piece's parent.
/// </summary>
internal static class PagePan
{
    /// <summary>
    /// Zero when the piece isn't under the moving holder, because then the pan does not move it.
    /// </summary>
    internal static Vector3 Offset(CM_PageBase page, Transform piece)
    {
        RectTransform content = page?.m_movingContentHolder;
        Transform parent = piece.parent;
        if (page == null || content == null || parent == null || content.parent == null ||
            !piece.IsChildOf(content)) return Vector3.zero;

        Vector2 pan = page.m_localHolderOffset;
        // The pan is applied in the holder parent's space, so it is turned into world space first,
        // then into the piece parent's space.
        Vector3 world = content.parent.TransformVector(new Vector3(pan.x, pan.y, 0));
        Vector3 local = parent.InverseTransformVector(world);
        // Depth is dropped; only the planar shift matters.
        return new Vector3(local.x, local.y, 0);
    }
}
