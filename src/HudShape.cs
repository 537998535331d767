namespace ForgeUI
{
    /// <summary>One shape of a HUD element, in pixels, with its colour.</summary>
    public struct HudShape
    {
        /// <summary>
        /// X, Y, W and H are read as Kind says; for a Line, W and H are its end point.
        /// </summary>
        public HudShapeKind Kind;
        public float X;
        public float Y;
        public float W;
        public float H;
        public float T;
        /// <summary>
        /// R, G, B and A are the shape's colour.
        /// </summary>
        public float R;
        public float G;
        public float B;
        public float A;
    }
}
