namespace ForgeUI;

/// <summary>The centre-screen notices, kept as a stack so two at once show two rows instead of one
/// eating the other.
///
/// Everything is plain arrays sized at construction; <see cref="Push"/> copies nothing and
/// <see cref="Version"/> tells the scene when to rebuild its labels.</summary>
public sealed class NoticeQueue
{
    /// <summary>How long a notice takes to fade in;</summary>
    public const float FadeIn = 0.2f;

    /// <summary>... and to fade out.</summary>
    public const float FadeOut = 0.4f;

    /// <summary>
    /// Parallel arrays share one index per row. Row 0 is the newest, and Count bounds the live
    /// rows.
    /// </summary>
    private readonly string[] _text;

    /// <summary>Which owner the row belongs to, so <see cref="Clear(object)"/> removes one owner's notices and leaves
    /// the others alone. Null for unowned notices.</summary>
    private readonly object[] _owner;
    private readonly NoticeTone[] _tone;
    private readonly float[] _born;
    private readonly float[] _seconds;

    public NoticeQueue(int capacity = 4)
    {
        // Capacity is at least 1, so Push always has a row to write.
        Capacity = Math.Max(1, capacity);
        _text = new string[Capacity];
        _owner = new object[Capacity];
        _tone = new NoticeTone[Capacity];
        _born = new float[Capacity];
        _seconds = new float[Capacity];
    }

    public int Capacity { get; }
    public int Count { get; private set; }

    /// <summary>Bumps when a notice is added or removed. The scene compares this to
    /// its own copy before rebuilding, so a notice that only fades rebuilds nothing.</summary>
    public int Version { get; private set; }

    /// <summary>Newest first. An identical message already on screen is refreshed rather than doubled,
    /// since countdowns and failures both say the same thing twice in a row on mash.</summary>
    /// <param name="owner">Tags the row with an owner so it can be cleared with that owner.
    /// Null for an unowned notice, which is the default.</param>
    public void Push(string text, NoticeTone tone, float seconds, float now, object owner = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        // The duplicate is removed before the shift, so a refreshed message moves to the top with
        // a new birth time instead of leaving a second copy.
        for (int i = 0; i < Count; i++)
        {
            if (!string.Equals(_text[i], text, StringComparison.Ordinal)) continue;
            Remove(i);
            break;
        }
        // The oldest row is overwritten rather than cleared; the shift below copies over it.
        if (Count == Capacity) Count--;              // the oldest falls off the end
        // Shifts from the bottom up, so each row moves before it is overwritten.
        for (int i = Count; i > 0; i--) Copy(i - 1, i);

        _text[0] = text;
        _owner[0] = owner;
        _tone[0] = tone;
        _born[0] = now;
        // A zero or negative hold still gets 0.1 s on screen.
        _seconds[0] = Math.Max(0.1f, seconds);
        Count++;
        Version++;
    }

    /// <summary>Drops anything whose hold ran out.</summary>
    public void Tick(float now)
    {
        // Walks backward, because Remove shifts the later rows down over the current index.
        for (int i = Count - 1; i >= 0; i--)
            if (now - _born[i] >= _seconds[i] + FadeIn + FadeOut) Remove(i);
    }

    public void Clear()
    {
        if (Count == 0) return;
        for (int i = 0; i < Count; i++)
        {
            _text[i] = null;
            _owner[i] = null;
        }
        Count = 0;
        Version++;
    }

    /// <summary>Drops just one owner's notices, leaving unowned ones and other owners'.</summary>
    public void Clear(object owner)
    {
        // Passing null clears only the unowned rows, since ReferenceEquals(null, null) is true.
        for (int i = Count - 1; i >= 0; i--)
            if (ReferenceEquals(_owner[i], owner)) Remove(i);
    }

    public string Text(int index) => _text[index];
    public NoticeTone Tone(int index) => _tone[index];

    /// <summary>0..1 across one notice's life: fades in over <see cref="FadeIn"/>, holds, fades out over
    /// <see cref="FadeOut"/>.</summary>
    public float Alpha(int index, float now)
    {
        float age = now - _born[index];
        float left = _seconds[index] + FadeIn + FadeOut - age;
        // The smaller of the two ramps wins. With 2 s of hold, alpha is 0.5 at 0.1 s and 0.5 again
        // at 2.4 s.
        return Math.Min(Ease.Clamp01(age / FadeIn), Ease.Clamp01(left / FadeOut));
    }

    /// <summary>0..1 over the rise, eased so it lands rather than stops.</summary>
    public float Slide(int index, float now) => Ease.OutCubic((now - _born[index]) / FadeIn);

    private void Remove(int index)
    {
        for (int i = index; i < Count - 1; i++) Copy(i + 1, i);
        Count--;
        // Nulls the freed row's references so the array does not keep the text or owner alive.
        _text[Count] = null;
        _owner[Count] = null;
        Version++;
    }

    private void Copy(int from, int to)
    {
        _text[to] = _text[from];
        _owner[to] = _owner[from];
        _tone[to] = _tone[from];
        _born[to] = _born[from];
        _seconds[to] = _seconds[from];
    }
}
