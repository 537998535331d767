/*
 * Bundles wheel control flags, a number, a scroll amount and a pointer position into one copyable
 * value.
 */
namespace ForgeUI
{
    public struct WheelInput
    {
        public bool Open;
        public bool End;
        public bool Click;
        public bool Cancel;
        public int Number;
        public int Scroll;
        public float X;
        public float Y;
        public bool Lost;
    }
}
