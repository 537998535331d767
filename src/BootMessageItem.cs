namespace ForgeUI
{
    /// <summary>One item of a boot message: a shape or a line of text.</summary>
    public struct BootMessageItem
    {
        /// <summary>
        /// Which of the fields below are read depends on Kind.
        /// </summary>
        public BootMessageItemKind Kind;
        public bool Bold;
        public byte Align;
        public float X;
        public float Y;
        public float W;
        public float H;
        public float T;
        public float Px;
        public HudColour Colour;
        public string Text;
    }

    /// <summary>What a <see cref="BootMessageItem"/> draws.</summary>
    public enum BootMessageItemKind : byte
    {
        /// <summary>
        /// The first three values match HudShapeKind, which has no Plate or Text.
        /// </summary>
        Rect = 0,
        Cell = 1,
        Line = 2,
        Plate = 3,
        Text = 4,
    }
}
