using System;

namespace ForgeUI;

/// <summary>
/// The wheel's decisions, with every read taken from the outside and none of Unity — so how it opens, how it chooses and how it lets go can be tested.
///
/// <para>The pages belong to the control; <see cref="Page"/> can be written directly, and opening wraps it into range.</para>
/// </summary>
/// <remarks>Per-frame state the control keeps between calls.</remarks>
public sealed class WheelControl
{
    private readonly Func<int, int> _count;
    private readonly Func<int, int, bool> _usable;

    public const int MaxSlots = 8;

    /// <summary>The radius around the centre in which no slot is hovered.</summary>
    public float DeadZone { get; set; } = 0.35f;

    /// <summary>How many pages exist, turned by <see cref="WheelInput.Scroll"/>.</summary>
    public int Pages { get; set; } = 1;

    /// <summary>The wedge under the pointer, -1 for none.</summary>
    public int Hovered { get; private set; } = -1;

    /// <summary>The page and slot the last open closed on a choice; both -1 before one.</summary>
    public int ChosenPage { get; private set; } = -1;
    public int ChosenSlot { get; private set; } = -1;

    /// <param name="count">How many slots a page has; read while the wheel is open, not once when it opens.</param>
    /// <param name="usable">Whether a page's slot has something to answer with; only a usable slot can be chosen.</param>
    public WheelControl(Func<int, int> count, Func<int, int, bool> usable)
    {
        _count = count ?? throw new ArgumentNullException(nameof(count));
        _usable = usable ?? throw new ArgumentNullException(nameof(usable));
    }

    public bool IsOpen { get; private set; }

    public int Page { get; set; }

    /// <summary>The wedges the current page has, 0…<see cref="MaxSlots"/>; 0 when there are no pages.</summary>
    public int Count => Pages <= 0 ? 0 : Math.Clamp(_count(Page), 0, MaxSlots);

    /// <summary>One frame of it, closed or open.</summary>
    /// <remarks>
    /// Closed, it opens on <see cref="WheelInput.Open"/> unless <see cref="WheelInput.Lost"/>. Open, <see cref="WheelInput.Lost"/> or a Cancel closes it choosing nothing; a scroll turns the page; a number key chooses its slot when usable; a click chooses the hovered slot when usable; and <see cref="WheelInput.End"/> chooses the hovered slot when usable, else closes.
    /// </remarks>
    public WheelStep Step(in WheelInput input)
    {
        if (!IsOpen)
        {
            if (!input.Open || input.Lost) return WheelStep.None;
            IsOpen = true;
            // A double modulo keeps a negative Page in range: -1 with 3 pages becomes 2.
            Page = Pages <= 0 ? 0 : ((Page % Pages) + Pages) % Pages;
            // Nothing is hovered on the opening frame; pointer position is read from the next one.
            Hovered = -1;
            return WheelStep.Opened;
        }

        if (input.Lost || input.Cancel)
            return Close();

        // Scrolling turns the page, wrapping at either end.
        if (input.Scroll != 0 && Pages > 1)
            Page = ((Page + input.Scroll) % Pages + Pages) % Pages;

        // Read after the page turns, so the hover and the number keys test the new page's slots.
        var count = Count;
        Hovered = WheelMath.Slot(input.X, input.Y, count, DeadZone);

        var number = input.Number;
        // Number keys count from 1, so key 1 picks slot 0; a key for a slot the page lacks is
        // ignored.
        if (number is >= 1 and <= MaxSlots)
        {
            var slot = input.Number - 1;
            if (slot < count && _usable(Page, slot)) return Choose(slot);
        }

        if (input.Click && Hovered >= 0 && _usable(Page, Hovered)) return Choose(Hovered);

        // On release, the hovered slot is chosen when it is usable; otherwise the wheel just closes.
        if (input.End)
        {
            // Releasing over an empty or unusable wedge closes without choosing, leaving
            // ChosenPage and ChosenSlot as they were.
            if (Hovered < 0 || !_usable(Page, Hovered)) return Close();
            return Choose(Hovered);
        }

        return WheelStep.None;
    }

    public WheelStep Close()
    {
        if (!IsOpen) return WheelStep.None;
        IsOpen = false;
        Hovered = -1;
        return WheelStep.Closed;
    }

    private WheelStep Choose(int slot)
    {
        ChosenPage = Page;
        ChosenSlot = slot;
        // Hovered is left as it was here, unlike in Close, so a caller can read it on the frame of
        // the choice.
        IsOpen = false;
        return WheelStep.Chosen;
    }
}
