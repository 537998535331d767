namespace ForgeUI;

/// <summary>
/// The reducer under <see cref="EnemyHealthBars"/>, kept apart from it so it can be run without a game. Bars
/// are not found, they are put there: the host names every enemy that took damage or was measured and we keep
/// that name shown for a while and fade it out after.
/// </summary>
internal sealed class EnemyBarBook
{
    /// <summary>A region that will not take more bars.</summary>
    public const int Capacity = 12;

    /// <summary>A hit makes the bar redden and shudder this long.</summary>
    public const float FlashSeconds = 0.12f;

    /// <summary>How long a bar takes to fade once it has let go.</summary>
    public const float FadeSeconds = 0.4f;

    public readonly Bar[] Bars = new Bar[Capacity];

    /// <summary>What we know about one enemy occupant.</summary>
    public struct Bar
    {
        public long Key;
        public bool Used;
        public float Fraction;
        public MeterTrail Trail;
        public float LastHit;
        public float LastDrop;
        public bool InSight;
        public float NextSight;
    }

    /// <summary>The slot <paramref name="key"/> is kept in, or -1.</summary>
    public int Find(long key)
    {
        for (var i = 0; i < Capacity; i++) if (Bars[i].Used && Bars[i].Key == key) return i;
        return -1;
    }

    /// <summary>
    /// Records that <paramref name="key"/> was hit and what its health is now. The first hit takes the
    /// enemy's health before it as its full width so the mark that was already gone is not rolled in again;
    /// a known enemy keeps whatever maximum the host settled on. When the room is full and the enemy is new,
    /// the least recently hit bar is dropped to make room, and that key is returned in <paramref name="evictedKey"/>.
    /// </summary>
    public int Hit(long key, float now, float before, float after, float max, int limit, out long evictedKey)
    {
        evictedKey = 0;
        // Values outside 1..Capacity are pulled in, so a limit of 0 still leaves one slot and
        // slots past the limit are never handed out to a new enemy.
        limit = Math.Clamp(limit, 1, Capacity);
        // A heal or a repeated reading gives a negative difference, which counts as no loss and so
        // starts no flash.
        var loss = Math.Max(0f, before - after);
        var slot = Find(key);
        if (slot < 0)
        {
            for (var i = 0; i < limit && slot < 0; i++) if (!Bars[i].Used) slot = i;
            if (slot < 0)
            {
                slot = 0;
                // Ties keep the lowest index, because only a strictly older hit takes the slot
                // over.
                for (var i = 1; i < limit; i++) if (Bars[i].LastHit < Bars[slot].LastHit) slot = i;
                // Zero when a free slot was found, so a caller cannot tell an eviction of key 0
                // apart from none.
                evictedKey = Bars[slot].Key;
            }
            // The first width comes from the health before the hit: before 80, after 50, max 100
            // gives a trail starting at 0.8 that falls to 0.5.
            var first = max > 0f ? Ease.Clamp01(before / max) : 0f;
            // LastDrop starts at negative infinity so a new bar does not flash unless this very
            // hit lowered it.
            Bars[slot] = new Bar { Key = key, Used = true, Fraction = first, LastDrop = float.NegativeInfinity, InSight = true, NextSight = now + 0.1f };
            Bars[slot].Trail.Reset(first);
        }
        ref var bar = ref Bars[slot];
        // A max of 0 or less leaves an empty bar rather than dividing by zero.
        bar.Fraction = max > 0f ? Ease.Clamp01(after / max) : 0f;
        bar.LastHit = now;
        if (loss > 0f) bar.LastDrop = now;
        return slot;
    }

    /// <summary>Takes a measured fraction for a tracked enemy, leaving its history alone.</summary>
    public void Sync(int slot, float fraction)
    {
        if (Bars[slot].Used) Bars[slot].Fraction = Ease.Clamp01(fraction);
    }

    /// <summary>Drops a bar at once, for an enemy that vanished without the host saying so.</summary>
    public void Remove(long key)
    {
        var slot = Find(key);
        if (slot >= 0) Bars[slot] = default;
    }

    /// <summary>Brings every bar's trailing mark towards its current fill and drops the ones that have faded out.</summary>
    public void Tick(float now, float dt, float linger)
    {
        for (var i = 0; i < Capacity; i++)
        {
            ref var bar = ref Bars[i];
            if (!bar.Used) continue;
            // A bar lives for linger plus FadeSeconds after its last hit: with linger 2 it is
            // dropped after 2.4 seconds, once Alpha has reached 0.
            if (now - bar.LastHit > linger + FadeSeconds) { bar = default; continue; }
            bar.Trail.Update(bar.Fraction, dt);
        }
    }

    /// <summary>How opaque the bar should be at <paramref name="now"/>: full while it is in use, then out over the fade.</summary>
    public static float Alpha(in Bar bar, float now, float linger)
    {
        var quiet = now - bar.LastHit - linger;
        // With linger 2, a bar last hit at 0 reads 1 up to 2 seconds, 0.5 at 2.2 seconds and 0
        // from 2.4 seconds on.
        return quiet <= 0f ? 1f : Math.Max(0f, 1f - quiet / FadeSeconds);
    }

    /// <summary>True for a short while after a hit shortened the bar, for the flash.</summary>
    public static bool Flashing(in Bar bar, float now) => now - bar.LastDrop < FlashSeconds;

    public void Clear() => Array.Clear(Bars);

    /// <summary>
    /// The bars due for another look, up to <paramref name="max"/> of them, taken round from
    /// <paramref name="cursor"/> so the spare bars get the next look. Only those need an occlusion ray.
    /// </summary>
    public int DueSight(float now, int[] due, int max, ref int cursor, float every)
    {
        var n = 0;
        var start = cursor;
        for (var k = 0; k < Capacity && n < max; k++)
        {
            // The walk wraps past the end, so each slot is looked at at most once per call.
            var i = (start + k) % Capacity;
            if (!Bars[i].Used || now < Bars[i].NextSight) continue;
            // The next look is booked here, so a bar handed out now is not due again until every
            // seconds have passed.
            Bars[i].NextSight = now + every;
            due[n++] = i;
            // The cursor moves past the last bar handed out, so when max stops the walk early the
            // next call resumes after it.
            cursor = (i + 1) % Capacity;
        }
        return n;
    }
}
