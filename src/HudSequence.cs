using System;
using System.Collections.Generic;

namespace ForgeUI;

// One clock for an element's lifecycle.
//
// A sequence runs a set of writes down one timeline, forwards to arrive and
// backwards to leave. Each track moves its own element; the sequence only
// keeps the clock. Finished fires when the run completes, so a leaving
// element disables itself there.
public sealed class HudSequence
{
    private readonly struct Track
    {
        internal readonly float Start;
        internal readonly float Seconds;
        internal readonly Action<float> Set;
        internal readonly bool Smooth;

        internal Track(float start, float seconds, Action<float> set, bool smooth)
        {
            Start = start;
            Seconds = seconds;
            Set = set;
            Smooth = smooth;
        }
    }

    private readonly List<Track> _tracks = new();

    private float _startedAt = float.NaN;
    private bool _backwards;

    public float Length { get; private set; }
    public bool Playing { get; private set; }

    public event Action Finished;

    // Tracks are written in the order they were added. Zero seconds is an
    // instant.
    public HudSequence Add(float start, float seconds, Action<float> set, bool smooth = true)
    {
        if (set == null) throw new ArgumentNullException(nameof(set));
        if (!float.IsFinite(start) || start < 0f) throw new ArgumentOutOfRangeException(nameof(start));
        if (!float.IsFinite(seconds) || seconds < 0f) throw new ArgumentOutOfRangeException(nameof(seconds));

        _tracks.Add(new Track(start, seconds, set, smooth));
        // Length is the latest end among all tracks added, and it never shrinks.
        Length = Math.Max(Length, start + seconds);
        return this;
    }

    // Backwards starts from every track's end position
    public void Play(float now, bool backwards = false)
    {
        _startedAt = now;
        _backwards = backwards;
        Playing = true;
        // The starting pose is written at once, so there is no frame showing the previous state
        // before the first Tick.
        Write(backwards ? Length : 0f);
    }

    // Call it every frame; it does nothing while not Playing, and finishes the
    // run once the clock has passed the sequence's length.
    public void Tick(float now)
    {
        if (!Playing) return;

        // A clock that goes backwards counts as zero elapsed. A zero Length finishes on the first
        // Tick.
        var elapsed = Math.Max(0f, now - _startedAt);
        if (elapsed >= Length)
        {
            Skip();
            return;
        }
        Write(_backwards ? Length - elapsed : elapsed);
    }

    // Snap to the end state without the run. Finished still fires. Idempotent:
    // Playing is cleared before the tracks are written so re-entrant callbacks
    // stop.
    public void Skip()
    {
        if (!Playing) return;
        Playing = false;

        // Writing just past either end makes Progress return exactly 0 or 1 for every track,
        // zero-length tracks included.
        Write(_backwards ? -1f : Length + 1f);
        Finished?.Invoke();
    }

    // 0 before the track starts, 1 once it has run
    public static float Progress(float t, float start, float seconds, bool smooth)
    {
        // A zero-second track starting exactly at t reads 1, so an instant step has happened by
        // the time its start is reached.
        if (t <= start) return seconds <= 0f && t >= start ? 1f : 0f;
        if (seconds <= 0f || t >= start + seconds) return 1f;

        var u = (t - start) / seconds;
        return smooth ? Ease.OutCubic(u) : u;
    }

    private void Write(float t)
    {
        foreach (var track in _tracks)
            track.Set(Progress(t, track.Start, track.Seconds, track.Smooth));
    }
}
