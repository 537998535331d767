namespace ForgeUI
{
    // The space a moved chat is placed in.
    internal sealed class ChatSpace : HudWidget
    {
        internal override void Build(HudElement hud) { }

        /// <summary>
        /// Nothing runs per frame; the space only provides room for the moved chat.
        /// </summary>
        internal override void Tick(HudElement hud, float now, float dt)
        {
        }
    }
}
