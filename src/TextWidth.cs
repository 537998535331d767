namespace ForgeUI;

public static class TextWidth
{
    // A rough width: 0.6em for characters before the CJK blocks, a full em from there on.
    public static float Estimate(string text, float px)
    {
        var ems = 0f;
        foreach (var ch in text)
            ems += ch < '\u2E80' ? 0.6f : 1f;

        return ems * px;
    }
}
