namespace ForgeUI;

// What the enemy health bar draws and how it times out. Pure, so every value can be tested without a
// running game.
public sealed class EnemyHealthBarStyle
{
    internal string Problem()
    {
        // Returns the first rule broken, or null when all hold.
        if (MaxBars < 1 || MaxBars > EnemyBarBook.Capacity) return "MaxBars must be 1.." + EnemyBarBook.Capacity;
        // Written as a negated range so that NaN fails.
        if (!(Linger >= 0.5f && Linger <= 30f)) return "Linger must be 0.5..30 seconds";
        if (!(Range >= 5f && Range <= 200f)) return "Range must be 5..200 metres";
        return null;
    }

    public bool Bars { get; init; } = true;

    // How many bars are drawn at most.
    public int MaxBars { get; init; } = 6;

    // Seconds the frame and its bars stay after the last thing that happened to it.
    public float Linger { get; init; } = 3f;

    // Metres from the player.
    public float Range { get; init; } = 45f;
}
