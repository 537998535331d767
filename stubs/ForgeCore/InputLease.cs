// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: a claim on
// the game's input. While a lease is held, the game reads the actions it blocks as up and the
// actions it presses as held, through the game stand-in's input hook (GameInput.Override). A
// lease is lost when something else takes that hook; it ends with Dispose.
namespace ForgeCore;

public sealed class InputLease : IDisposable
{
    private static readonly object Gate = new();
    private static readonly List<InputLease> Held = new();
    private static readonly Func<InputAction, bool?> Reading = Read;
    // Raised each time ForgeCore has to put its hook back; leases from before that were lost.
    private static int _hookGeneration;

    private readonly HashSet<InputAction> _blocked = new();
    private readonly HashSet<InputAction> _pressed = new();
    private readonly int _generation;
    private bool _disposed;

    private InputLease(int generation)
    {
        _generation = generation;
    }

    /// <summary>True until Dispose, or until the game's input hook was taken from ForgeCore.</summary>
    public bool IsHeld
    {
        get
        {
            lock (Gate) return !_disposed && _generation == _hookGeneration && GameInput.Override == Reading;
        }
    }

    /// <summary>A new lease; leases held by other owners (or the same) stay held beside it.</summary>
    public static InputLease Take(string owner)
    {
        lock (Gate)
        {
            if (GameInput.Override != Reading)
            {
                // The hook was never put on, or someone replaced it: the old leases are lost.
                Held.Clear();
                _hookGeneration++;
                GameInput.Override = Reading;
            }
            var lease = new InputLease(_hookGeneration);
            Held.Add(lease);
            return lease;
        }
    }

    /// <summary>The game reads these actions as up while the lease is held (unless a lease presses them).</summary>
    public void Block(InputAction[] actions)
    {
        lock (Gate) _blocked.UnionWith(actions);
    }

    /// <summary>The game reads the action as held, blocked or not, until Release.</summary>
    public void Press(InputAction action)
    {
        lock (Gate) _pressed.Add(action);
    }

    /// <summary>Ends a Press; with <paramref name="unblock"/> the action is no longer blocked either.</summary>
    public void Release(InputAction action, bool unblock)
    {
        lock (Gate)
        {
            _pressed.Remove(action);
            if (unblock) _blocked.Remove(action);
        }
    }

    public void Dispose()
    {
        lock (Gate)
        {
            _disposed = true;
            Held.Remove(this);
            _pressed.Clear();
            _blocked.Clear();
        }
    }

    // The game's reading of an action: pressed by a held lease → true; blocked by one → false;
    // otherwise null, and the game reads its own input.
    private static bool? Read(InputAction action)
    {
        lock (Gate)
        {
            var blocked = false;
            foreach (var lease in Held)
            {
                if (lease._pressed.Contains(action)) return true;
                blocked |= lease._blocked.Contains(action);
            }
            return blocked ? false : null;
        }
    }
}
