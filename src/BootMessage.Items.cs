namespace ForgeUI;

public sealed partial class BootMessage
{
    // Where writes go once all Capacity slots are used: the extra items are dropped rather than
    // throwing in the middle of a frame's build.
    private BootMessageItem _overflow;

    /// <summary>
    /// The next free item, cleared to default so no field is left from an earlier build (a Rect sets
    /// no Text, Bold, Align or Px), and counted. Past Capacity it is a scratch item that is not
    /// counted and never drawn.
    /// </summary>
    private ref BootMessageItem Next()
    {
        if (Count >= Capacity)
        {
            _overflow = default;
            return ref _overflow;
        }

        ref var item = ref Items[Count];
        item = default;
        Count++;
        return ref item;
    }
}
