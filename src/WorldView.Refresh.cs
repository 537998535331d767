using ForgeCore;
using UnityEngine;

namespace ForgeUI
{
    internal static partial class WorldView
    {
        /// <summary>Reads the camera's clip transform and position into the snapshot: false while there is no
        /// world camera, and for good once the engine calls could not be resolved.</summary>
        private static bool Refresh()
        {
            if (_failed) return false;

            // The camera is looked for again on the timer, or at once when the one kept has gone (a level
            // change destroys it).
            var now = Time.time;
            if (now >= _nextCamera || NativeObjects.Gone(_camera))
            {
                _nextCamera = now + CameraRecheck;
                _camera = HudScreen.WorldCamera();
                _transform = _camera == null ? null : _camera.transform;
            }
            if (NativeObjects.Gone(_camera) || NativeObjects.Gone(_transform)) return false;

            // Prepare keeps its failure, so one miss turns the world view off for the rest of the run.
            if (!EngineCalls.Prepare(out var why))
            {
                _failed = true;
                Plugin.Error("ui-world-view-engine-calls-missing",
                    "The engine calls the world view reads through are missing, so enemy bars, waypoints and hit numbers stay off: " + why);
                return false;
            }

            _clip = EngineCalls.WorldToClip(_camera);
            _eye = EngineCalls.Position(_transform);
            return true;
        }
    }
}
