using System;

namespace ForgeUI;

public static class TooltipLayout
{
    // Where a tooltip's centre goes. It sits above its prompt and within the bounds' sides. Below says
    // whether it had to go under the prompt instead.
    public static (float X, float Y) Place(float anchorX, float anchorY, float anchorHalfHeight,
        float width, float height, float gap, float boundsX, float boundsY,
        float boundsHalfWidth, float boundsHalfHeight, out bool below)
    {
        var maxY = boundsY + boundsHalfHeight;
        var minY = boundsY - boundsHalfHeight;

        // Below only when above would cross the top of the bounds and there is room below.
        var above = anchorY + anchorHalfHeight + gap + height / 2f;
        // With no room below either, it stays above even though it crosses the top.
        below = above + height / 2f > maxY && anchorY - anchorHalfHeight - gap - height >= minY;
        var y = below ? anchorY - anchorHalfHeight - gap - height / 2f : above;

        // Centred on the prompt but kept between the bounds' sides; a box wider than the bounds is centred
        // on them instead.
        var minX = boundsX - boundsHalfWidth + width / 2f;
        var maxX = boundsX + boundsHalfWidth - width / 2f;
        // minX exceeds maxX exactly when the box is wider than the bounds.
        var x = minX > maxX ? boundsX : Math.Clamp(anchorX, minX, maxX);

        return (x, y);
    }
}
