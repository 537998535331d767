namespace ForgeUI;

/// <summary>
/// The standing HUD's own judgement of whether the open-menu prompt is still wanted on screen, kept apart
/// from the carrier so it is where it can be asserted about without a game.
/// </summary>
internal sealed class FamiliarFade
{
    /// <summary>Seconds after the player opened a menu before the prompt may fade.</summary>
    public const float UsedDelay = 1.5f;

    /// <summary>Seconds the prompt stays at full strength after an explanation drew attention to it.</summary>
    public const float AttentionSeconds = 4f;

    /// <summary>How fast the prompt fades, per second.</summary>
    public const float Rate = 4f;

    private float _shownAt = float.NaN;
    private float _usedAt = float.NaN;
    /// <summary>
    /// MinValue rather than NaN, so now &lt; _attentionUntil is a plain false before any attention.
    /// </summary>
    private float _attentionUntil = float.MinValue;
    private float _alpha = 1f;

    public FamiliarFade(float idleSeconds, float fadedAlpha)
    {
        IdleSeconds = Math.Max(0f, idleSeconds);
        FadedAlpha = Ease.Clamp01(fadedAlpha);
    }

    /// <summary>Seconds the prompt is shown before it may fade.</summary>
    public float IdleSeconds { get; }

    /// <summary>How faded the prompt settles to, where it settles at all.</summary>
    public float FadedAlpha { get; }

    /// <summary>The world stopped being drawn; the next frame shows the prompt again at full strength.</summary>
    public void Hidden() => _shownAt = float.NaN;

    /// <summary>The player opened a menu, so the key has been found.</summary>
    public void Used(float now) => _usedAt = now;

    /// <summary>An explanation just put the prompt in front of the player.</summary>
    public void Attention(float now) => _attentionUntil = now + AttentionSeconds;

    /// <summary>The prompt's alpha for this frame, eased from where it was.</summary>
    public float Update(float now, float dt, bool holding)
    {
        // NaN marks a prompt that was hidden: the next frame starts timing from now and drops any
        // earlier menu use.
        if (float.IsNaN(_shownAt))
        {
            _shownAt = now;
            _usedAt = float.NaN;
            _alpha = 1f;
        }

        // Either enough time shown, or enough time since the menu was opened, lets the prompt
        // fade.
        var idle = now - _shownAt >= IdleSeconds
            || (!float.IsNaN(_usedAt) && now - _usedAt >= UsedDelay);
        // Holding or a recent explanation keeps the prompt at full strength even once it is idle.
        var target = holding || now < _attentionUntil || !idle ? 1f : FadedAlpha;
        _alpha = Ease.Damp(_alpha, target, Rate, dt);
        return _alpha;
    }
}
