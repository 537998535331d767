namespace ForgeUI;

/// <summary>
/// Every mod's request for something of the game's HUD, and which of them wins.
/// </summary>
/// <remarks>
/// <para>
/// A claim only ever <b>asks</b> for a part to be dark; whatever part it would still hide when it goes away,
/// some other claim is asking for it too and the part stays dark. <b>Off is the absence of a request, not an
/// opinion of its own.</b>
/// </para>
/// <para>
/// Chat is different in kind and held apart on purpose: two mods cannot both move it to the same place, so
/// it is not a set of parts and its claim does not force anything to stay dark. The highest priority wins.
/// </para>
/// </remarks>
public sealed class GameHudClaims
{
    /// <summary>What stays on screen on a fresh install, before anything has asked otherwise.</summary>
    public const GameHudPart DefaultKeep =
        GameHudPart.NavMarkers | GameHudPart.Chat | GameHudPart.CrosshairFeedback | GameHudPart.GlassCurve;

    private readonly List<Claim> _claims = new();

    /// <summary>
    /// A claim to hide everything <b>except</b> <paramref name="keep"/>. Most modules ask this way, because
    /// what they put on screen defines its own room and the rest of the game's HUD has nowhere sensible to be.
    /// </summary>
    public Claim AddHide(string id, GameHudPart keep)
    {
        // Hides keeps only bits inside All, so a keep mask holding unknown bits cannot make a
        // claim hide them.
        var claim = new Claim(id, chat: false, 0) { Hides = GameHudPart.All & ~keep };
        _claims.Add(claim);
        return claim;
    }

    /// <summary>
    /// A claim to hide exactly the parts named: nothing they do not name is touched.
    /// </summary>
    public Claim AddHideOnly(string id, GameHudPart parts)
    {
        // Bits outside All are dropped here too, so Hidden never reports a part that has no name.
        var claim = new Claim(id, chat: false, 0) { Hides = parts & GameHudPart.All };
        _claims.Add(claim);
        return claim;
    }

    /// <summary>A claim that the game's chat is wanted near its own corner. <paramref name="priority"/> orders them.</summary>
    public Claim AddChatMove(string id, int priority)
    {
        var claim = new Claim(id, chat: true, priority);
        _claims.Add(claim);
        return claim;
    }

    /// <summary>
    /// The claim is removed by reference, so a second call with the same claim does nothing.
    /// </summary>
    public void Remove(Claim claim) => _claims.Remove(claim);

    /// <summary>
    /// Claims start inactive, so a new claim affects nothing until it is switched on.
    /// </summary>
    public void SetActive(Claim claim, bool active) => claim.Active = active;

    /// <summary>Changes which parts a "hide everything but" claim keeps.</summary>
    public void SetKeep(Claim claim, GameHudPart keep) => claim.Hides = GameHudPart.All & ~keep;

    public void SetHides(Claim claim, GameHudPart parts) => claim.Hides = parts & GameHudPart.All;

    /// <summary>
    /// What is being hidden right now: the sum of what every active removal is asking for, and anything left
    /// on screen is nobody's doing. A chat-moving claim never appears here, because asking for the chat to be
    /// near somewhere else is not a request to cover it up.
    /// </summary>
    public GameHudPart Hidden
    {
        get
        {
            var hidden = GameHudPart.None;
            for (var i = 0; i < _claims.Count; i++)
            {
                var claim = _claims[i];
                if (!claim.Active || claim.IsChatMove) continue;
                // The union means a part stays hidden while any active claim still names it; no
                // claim can force a part to show.
                hidden |= claim.Hides;
            }
            return hidden;
        }
    }

    /// <summary>The chat-moving claim that wins this frame, or none when no active claim wants the chat moved.</summary>
    public Claim ChatWinner
    {
        get
        {
            Claim best = null;
            for (var i = 0; i < _claims.Count; i++)
            {
                var claim = _claims[i];
                if (!claim.Active || !claim.IsChatMove) continue;
                // On equal priority the ordinal-lowest id wins, so the result does not depend on
                // the order claims were added.
                if (best == null || claim.Priority > best.Priority
                    || (claim.Priority == best.Priority && string.CompareOrdinal(claim.Id, best.Id) < 0))
                    best = claim;
            }
            return best;
        }
    }

    /// <summary>True when some active claim is asking for anything at all, so the module runs its pass.</summary>
    public bool AnyActive
    {
        get
        {
            for (var i = 0; i < _claims.Count; i++)
                if (_claims[i].Active) return true;
            return false;
        }
    }

    /// <summary>Deactivates every claim, reporting each one that was active.</summary>
    public void ReleaseAll(Action<Claim> released)
    {
        for (var i = 0; i < _claims.Count; i++)
        {
            var claim = _claims[i];
            if (!claim.Active) continue;
            // Each claim is set inactive before the callback runs, so the callback already sees it
            // released.
            claim.Active = false;
            released(claim);
        }
    }

    /// <summary>One mod's request, held so several can be put on the game's HUD at once.</summary>
    public sealed class Claim
    {
        internal Claim(string id, bool chat, int priority)
        {
            Id = id;
            IsChatMove = chat;
            Priority = priority;
        }

        public string Id { get; }
        public bool IsChatMove { get; }
        public int Priority { get; }
        public bool Active { get; internal set; }
        public GameHudPart Hides { get; internal set; }

        /// <summary>What this claim leaves on screen.</summary>
        public GameHudPart Keep => GameHudPart.All & ~Hides;
    }
}
