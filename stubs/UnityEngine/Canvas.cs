// Stand-in for the Unity engine: Canvas, the root of a UI; nothing is laid out or drawn.
namespace UnityEngine;

public sealed class Canvas : Behaviour
{
    public Canvas()
    {
    }
}
