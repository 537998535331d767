using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

public sealed class CommandItem
{
    public CommandItem(string name, IReadOnlyList<ArrowDirection> code, Color accent)
    {
        this.Name = name ?? throw new ArgumentNullException(nameof(name));
        this.Code = code ?? throw new ArgumentNullException(nameof(code));
        this.Accent = accent;
    }

    public string Name { get; }

    public IReadOnlyList<ArrowDirection> Code { get; }

    public Color Accent { get; }

    // Uses left; -1 until set.
    public int Uses { get; set; } = -1;

    // Seconds to have left, always a whole number, rounded up, 0 when none.
    public int CooldownSeconds { get; private set; }

    // How full the cooldown shows.
    public float CooldownProgress { get; private set; }

    // What is left of a cooldown, and how long it runs in all.
    public void SetCooldown(double remaining, double total)
    {
        // Zero, negative and NaN remaining all clear the cooldown.
        if (!(remaining > 0))
        {
            this.CooldownSeconds = 0;
            this.CooldownProgress = 0;
            return;
        }

        // For example, 2.1 seconds left shows as 3.
        this.CooldownSeconds = (int)Math.Ceiling(remaining);
        // Progress stays 0 when no positive total is given.
        this.CooldownProgress = total > 0 ? 1f - CooldownMath.Remaining01((float)remaining, (float)total) : 0;
    }

    public CommandState State => new(this.Uses, this.CooldownSeconds);
}
