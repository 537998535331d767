using UnityEngine;

namespace ForgeUI
{
    /// <summary>
    /// What the player is looking at, and from where.
    /// </summary>
    /// <remarks>
    /// The camera a kit draws through and its position, as one snapshot read once a frame: a caller
    /// that reads more than once in a frame gets the same read.
    /// </remarks>
    internal static partial class WorldView
    {
        /// <summary>
        /// How long a found camera is kept before the world view looks again, in seconds.
        /// </summary>
        private const float CameraRecheck = 0.5f;

        private static Camera _camera;
        private static Transform _transform;
        private static float _nextCamera;

        /// <summary>Set the frame a read runs; <see cref="Read"/> checks it so a second caller in a frame is free.</summary>
        private static int _frame = -1;
        private static bool _ready;
        private static bool _failed;
        private static ClipTransform _clip;
        private static Vector3 _eye;

        /// <summary>What the player is looking through, and from where, as this frame's read (true when there is a chain to read).</summary>
        internal static bool Read(out ClipTransform clip, out Vector3 eye)
        {
            int frame = Time.frameCount;

            if (frame != _frame)
            {
                _frame = frame;
                // A failed refresh is cached for the rest of the frame as well; clip and eye keep
                // their last values.
                _ready = Refresh();
            }

            clip = _clip;
            eye = _eye;
            return _ready;
        }
    }
}
