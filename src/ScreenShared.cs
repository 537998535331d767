/*
 * Support for borrowing stock HUD text: an exception for when another writer has changed the
 * borrowed text, a per-field receipt that notices outside changes, and a write helper that checks
 * its own read-back.
 */
using UnityEngine;

namespace ForgeUI;

/// <summary>Thrown if the current stock status no longer matches the last value this handle wrote.</summary>
public sealed class ScreenTextLostException : System.InvalidOperationException
{
    public ScreenTextLostException() : base("The screen text was changed by another writer.") { }
}

/// <summary>
/// Tracks one borrowed field. Accepts marks it lost for good once the current value differs from
/// the last known one. Release allows a restore only if the field was written and never lost.
/// </summary>
internal struct FieldReceipt<T>(T original, System.Func<T, T, bool>? equal = null) where T : struct
{
    internal readonly T Original = original;
    private T _last = original;
    private readonly System.Func<T, T, bool>? _equal = equal;
    private bool _written, _lost;

    internal bool Accepts(T current)
    {
        if (!(_equal?.Invoke(current, _last) ?? System.Collections.Generic.EqualityComparer<T>.Default.Equals(current, _last)))
            _lost = true;
        return !_lost;
    }

    internal void Written(T current)
    {
        _last = current;
        _written = true;
    }

    internal bool Release(T current) => Accepts(current) && _written;
}

internal static class ScreenTextWrite
{
    internal static void Set(TMPro.TextMeshPro? text, string body, Color? color)
    {
        if (text == null) return;
        text.SetText(body);
        if (color.HasValue)
        {
            text.color = color.GetValueOrDefault();
        }

        // Reading both values back turns a silent rejection by the text object into an exception.
        if (!string.Equals(text.text, body, System.StringComparison.Ordinal) ||
            color.HasValue && !text.color.Equals(color.GetValueOrDefault()))
            throw new System.InvalidOperationException("HUD text did not retain the requested value.");
    }
}
