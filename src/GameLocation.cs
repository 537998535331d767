using ForgeCore;
using HarmonyLib;
using UnityEngine;

namespace ForgeUI
{
    /// <summary>
    /// Where the local player is, as the minimap header wants it to read: the zone
    /// under them, their heading, and their height.
    /// </summary>
    public sealed class GameLocation
    {
        private const float ZoneEvery = 0.5f;

        private readonly LocationReadout _readout = new LocationReadout();
        private int _frame = -1;
        /// <summary>
        /// Starts at -1 so the first read always fetches the zone.
        /// </summary>
        private float _zoneAt = -1f;

        public string Zone { get { Read(); return _readout.Zone; } }
        public string Heading { get { Read(); return _readout.Heading; } }
        public string Altitude { get { Read(); return _readout.Altitude; } }

        /// <summary>Advances when anything here moves, so a panel can retake it.</summary>
        public int Version { get { Read(); return _readout.Version; } }

        internal GameLocation() { }

        private void Read()
        {
            // Every property calls Read, so this gate keeps it to one game read per frame however
            // many properties a panel asks for.
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;

            try
            {
                var player = Players.Local;
                // Resetting the zone deadline makes the zone read right away once a player exists
                // again.
                if (player == null || player.WasCollected) { _readout.Clear(); _zoneAt = -1f; return; }

                // The zone is read twice a second; heading and height every frame.
                float now = Time.time;
                if (now >= _zoneAt)
                {
                    _zoneAt = now + ZoneEvery;
                    var node = player.CourseNode;
                    _readout.SetZone(node != null && node.m_zone != null ? node.m_zone.NavInfo.Number : null);
                }

                // Falls back to the body's forward when there is no camera; only the horizontal x
                // and z parts feed the heading.
                var forward = player.FPSCamera != null ? player.FPSCamera.Forward : player.transform.forward;
                _readout.SetHeading(forward.x, forward.z);
                _readout.SetAltitude(player.transform.position.y);
            }
            catch (System.Exception e) { Plugin.Error("ui-location-readout-could-not-be-read", $"The location readout could not be read: {e}"); }
        }
    }
}
