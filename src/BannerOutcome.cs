namespace ForgeUI
{
    /// <summary>What became of a banner that was asked for.</summary>
    public enum BannerOutcome : byte
    {
        /// <summary>It is shown.</summary>
        Shown = 0,

        /// <summary>It is shown in place of the one that was up.</summary>
        Preempted = 1,

        /// <summary>It waits for the one that is up.</summary>
        Queued = 2,

        /// <summary>It is not shown.</summary>
        Dropped = 3,
    }
}
