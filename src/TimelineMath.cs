using System;
using System.Globalization;

namespace ForgeUI;

/// <summary>
/// The timeline control's arithmetic, host-free so a test can run it: where a time stands along the track, what is hit under the pointer, and how a media position reads as a clock.
/// </summary>
public static class TimelineMath
{
    /// <summary>Where <paramref name="positionMs"/> stands along <paramref name="durationMs"/>, as 0…1; 0 when there is no duration yet.</summary>
    public static float Fraction(uint positionMs, uint durationMs)
        => durationMs == 0 ? 0f : Math.Clamp((float)positionMs / durationMs, 0f, 1f);

    /// <summary>The time under <paramref name="x"/>, pixels inside the track whose left edge and width are given; both ends count, and off either end is the end's time. 0 for a track with no width or no duration.</summary>
    public static uint At(float x, float left, float width, uint durationMs)
    {
        if (width <= 0f || durationMs == 0) return 0;
        var fraction = Math.Clamp((x - left) / width, 0f, 1f);
        // Rounded to the nearest millisecond: x halfway across a 1000 ms track gives 500.
        return (uint)Math.Round(fraction * durationMs);
    }

    /// <summary>
    /// The index of the mark whose position along the track is nearest <paramref name="x"/>; -1 when <paramref name="count"/> is 0, or when none is within <paramref name="reach"/>. Ties keep the later index.
    /// </summary>
    public static int NearestMark(float x, float left, float width, uint durationMs, int count, Func<int, uint> timeOf, float reach)
    {
        var index = -1;
        // Starting best at reach both limits the search and means a mark exactly at reach still
        // counts.
        var best = reach;
        for (var i = 0; i < count; i++)
        {
            var distance = Math.Abs(left + Fraction(timeOf(i), durationMs) * width - x);
            // Using > rather than >= lets a later mark at an equal distance take over, which is
            // what makes ties keep the later index.
            if (distance > best) continue;
            best = distance;
            index = i;
        }
        return index;
    }

    /// <summary>
    /// A time as a media player shows it: `12:04` under an hour, `1:02:04` past one. Invariant formatting, so a clock reads the same under every culture.
    /// </summary>
    public static string Clock(uint ms)
    {
        var total = ms / 1000;
        var hours = total / 3600;
        // Minutes wrap at 60 only for the hour form; under an hour the minutes are total / 60
        // itself, so 59:59 is followed by 1:00:00.
        var minutes = total / 60 % 60;
        var seconds = total % 60;
        // Milliseconds are cut, not rounded: 61999 ms reads as 1:01.
        return hours <= 0
            ? (total / 60).ToString(CultureInfo.InvariantCulture) + ":" + seconds.ToString("00", CultureInfo.InvariantCulture)
            : hours.ToString(CultureInfo.InvariantCulture) + ":" + minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + seconds.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>A playback rate the way a media player writes it: 1 as `1×` and 1.25 as `1.25×`.</summary>
    public static string Speed(float speed)
        => speed.ToString("0.##", CultureInfo.InvariantCulture) + "×";
}
