// Stand-in for the Unity engine: UnityEngine.UI Graphic and Image keep their colour, sprite and
// settings; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public class Graphic : UIBehaviour
{
    public Graphic()
    {
    }

    public Color color { get; set; } = Color.white;

    public bool raycastTarget { get; set; } = true;

    public Material? material { get; set; }

    public RectTransform? rectTransform => transform as RectTransform;
}

public class MaskableGraphic : Graphic
{
    public MaskableGraphic()
    {
    }
}

public sealed class Image : MaskableGraphic
{
    public Image()
    {
    }

    public enum Type
    {
        Simple = 0,
    }

    public Sprite? sprite { get; set; }

    public Type type { get; set; }
}
