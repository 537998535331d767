namespace ForgeUI
{
    /// <summary>The state a command list is in.</summary>
    public enum CommandListMode : byte
    {
        /// <summary>
        /// Idle is 0, so a default value is Idle.
        /// </summary>
        Idle = 0,
        Entering = 1,
        Holding = 2,
    }
}
