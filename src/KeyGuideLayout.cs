namespace ForgeUI;

/// <summary>
/// Greedy fill under the level puts each step in the leftmost column it fits, so column indices run
/// in step order.
/// </summary>
public static class KeyGuideLayout
{
    // Spread steps over the fewest columns that keep every column within maxHeight. A column's height is
    // its items plus its inner gaps. Both sizes are exact boundaries of real column heights, so the answer
    // holds unchanged as the HUD scales. heights is read, not retained, so callers may reuse the buffer.
    public static int[] Columns(System.Collections.Generic.IReadOnlyList<float> heights, float gap, float maxHeight, int maxColumns, out float height)
    {
        var n = heights.Count;
        var assigned = new int[n];
        height = 0f;
        if (n == 0) return assigned;

        // At least one column, and never more columns than steps.
        maxColumns = System.Math.Clamp(maxColumns, 1, n);
        // If no count up to maxColumns fits under maxHeight, the layout falls back to maxColumns
        // and is taller than maxHeight.
        var columns = maxColumns;
        for (var c = 1; c <= maxColumns; c++)
            if (Level(heights, gap, c) <= maxHeight)
            {
                columns = c;
                break;
            }

        height = Level(heights, gap, columns);

        var column = 0;
        var filled = 0f;
        for (var i = 0; i < n; i++)
        {
            // Only a column that already holds a step can overflow, so a step taller than the
            // level still gets a column of its own.
            if (filled > 0f && filled + gap + heights[i] > height)
            {
                column++;
                filled = 0f;
            }

            assigned[i] = column;
            filled += (filled > 0f ? gap : 0f) + heights[i];
        }

        return assigned;
    }

    // The least achievable tallest-column height. An optimal layout's every column spans consecutive steps,
    // so the level is always the total of some consecutive run. That makes it exact and a pure function of
    // the catalogue, where sweeping columns against a fixed ceiling can change its answer between layouts.
    private static float Level(System.Collections.Generic.IReadOnlyList<float> heights, float gap, int k)
    {
        var least = float.MaxValue;
        for (var from = 0; from < heights.Count; from++)
        {
            var total = 0f;
            for (var to = from; to < heights.Count; to++)
            {
                total += (to > from ? gap : 0f) + heights[to];
                // The total < least test skips the greedy check for runs that could not lower the
                // answer. Example: heights 10, 10, 10 with gap 2 and k 2: 10 needs three columns,
                // 22 fits as [10 10][10], so the level is 22.
                if (total < least && Holds(heights, gap, k, total)) least = total;
            }
        }

        return least;
    }

    private static bool Holds(System.Collections.Generic.IReadOnlyList<float> heights, float gap, int k, float limit)
    {
        var columns = 1;
        var filled = 0f;
        foreach (var height in heights)
        {
            // A single step taller than the limit fits no column.
            if (height > limit) return false;

            if (filled > 0f && filled + gap + height > limit)
            {
                columns++;
                filled = 0f;
            }

            filled += (filled > 0f ? gap : 0f) + height;
        }

        return columns <= k;
    }
}
