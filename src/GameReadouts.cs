/*
 * Gathers the game's compass points each frame, and wraps the mod-held claims that hide parts of
 * the game HUD or move its chat panel. Count and Get both call Read, which fills one shared
 * CompassReading at most once per frame. Read re-finds the camera, both beacons and up to four
 * teammates at most once a second, adds their points and the mods' waypoints, then locates
 * everything from the camera. GameHudHide and GameChatMove each wrap a GameHudClaims.Claim:
 * turning one on first asks GameHud.CanHold, and Remove turns it off, unregisters its Id and drops
 * the claim in that order.
 */
using ForgeCore;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeUI
{
    // The game's compass points, as readings: the locator beacon, the
    // terminal ping, the teammates and the waypoints added by mods. Read
    // at most once a frame.
    public sealed class GameCompass
    {
        // Room for the game's two beacons, the teammates, and a mod's own
        // points beside them.
        private const int Slots = 4;           // teammates read
        private const int ModPoints = 32;      // a mod's worst case
        /// <summary>
        /// Two beacons, four teammates and 32 mod points give 38 points in all.
        /// </summary>
        private const int Capacity = 2 + Slots + ModPoints;
        /// <summary>
        /// Seconds between lookups, measured against Frame.UnscaledTime.
        /// </summary>
        private const float LookupEvery = 1f;

        private readonly CompassReading _reading = new(Capacity);
        private readonly PlayerAgent[] _mates = new PlayerAgent[Slots];
        /// <summary>
        /// Parallel to _mates and _mateColour; only indexes below _mateCount are filled by the
        /// latest lookup.
        /// </summary>
        private readonly int[] _mateSlot = new int[Slots];
        private readonly Color[] _mateColour = new Color[Slots];
        private int _mateCount;
        private int _frame = -1;
        private float _lookupAt = float.NegativeInfinity;
        private SNet_StateReplicator<pNavMarkerState, pNavMarkerInteraction> _locator;
        private SNet_StateReplicator<pNavMarkerState, pNavMarkerInteraction> _terminal;
        // The camera the points are located from.
        private Transform _eye;
        /// <summary>
        /// Set after a failed read so the error is logged once, not every frame, until a read
        /// succeeds again.
        /// </summary>
        private bool _failing;

        internal GameCompass() { }

        public int Count { get { Read(); return _reading.Count; } }

        public CompassPoint Get(int index)
        {
            Read();
            return _reading.Get(index);
        }

        private void Read()
        {
            if (_frame == Time.frameCount) return;
            // Claiming the frame before any work means a read that throws is not retried by later
            // Count or Get calls in the same frame; they see the emptied reading.
            _frame = Time.frameCount; // claim the frame first
            _reading.Begin();

            try
            {
                var now = Frame.UnscaledTime;
                // A missing or collected camera forces a lookup every frame instead of waiting out
                // the second; otherwise a lookup at now 10 is next due at 11.
                if (now >= _lookupAt || _eye == null || _eye.WasCollected)
                {
                    _lookupAt = now + LookupEvery;
                    Lookup();
                }
                // With no camera the reading stays empty after Begin, so no points are shown.
                if (_eye == null || _eye.WasCollected) return;

                Beacon(_locator, CompassPointKind.Locator);
                Beacon(_terminal, CompassPointKind.TerminalPing);

                for (var i = 0; i < _mateCount; i++)
                {
                    var agent = _mates[i];
                    // A collected agent is skipped, but its slot stays taken until the next
                    // lookup.
                    if (agent == null || agent.WasCollected) continue;
                    var position = agent.Position;
                    var colour = _mateColour[i];
                    _reading.Add(position.x, position.y, position.z,
                        CompassPointKind.Teammate, _mateSlot[i], true,
                        colour.r, colour.g, colour.b);
                }

                // Mod waypoints go after the game's own points and share the same capacity.
                HudWaypoints.AddToCompass(_reading);
                var eyePosition = _eye.position;
                var eyeForward = _eye.forward;
                // Only the horizontal part of the camera's forward direction (x and z) is passed
                // for the heading.
                _reading.Locate(eyePosition.x, eyePosition.y, eyePosition.z, eyeForward.x, eyeForward.z);
                _failing = false;
            }
            catch (System.Exception failure)
            {
                // Clears any points added before the failure so a broken frame shows nothing
                // rather than a partial set.
                _reading.Begin();
                if (!_failing)
                    Plugin.Error("ui-reading-games-compass-points-failed", "Reading the game's compass points failed (no points until it reads again): " + failure);
                _failing = true;
            }
        }

        private void Beacon(SNet_StateReplicator<pNavMarkerState, pNavMarkerInteraction> beacon,
            CompassPointKind kind)
        {
            if (beacon == null || beacon.WasCollected) return;
            var state = beacon.State;
            // Only a beacon whose status is the enum's zero value is added.
            if (state.status != (eNavMarkerStatus)0) return;
            var position = state.worldPos;
            // Beacon points carry no player slot (-1) and are drawn in white.
            _reading.Add(position.x, position.y, position.z, kind, -1, false, 1f, 1f, 1f);
        }

        private void Lookup()
        {
            var camera = HudScreen.WorldCamera();
            _eye = camera != null ? camera.transform : null;

            _mateCount = 0;
            // Cleared before re-reading so a missing GUI manager leaves no stale beacons behind.
            _locator = _terminal = null;
            var wrapper = GuiManager.Current;
            if (wrapper != null && !wrapper.WasCollected)
            {
                _locator = Replicator(wrapper.m_locatorBeacon);
                _terminal = Replicator(wrapper.m_terminalPing);
            }

            // Passing this as state lets the lambda stay static, so it captures nothing.
            Players.Each(this, static (self, info) => self.AddMate(info));

            // a mate that has left the lobby: stops being drawn at once
            for (var i = _mateCount; i < Slots; i++) _mates[i] = null;
        }

        private void AddMate(PlayerInfo info)
        {
            // The local player is never a mate, and players past the fourth are dropped.
            if (_mateCount >= Slots || info.IsLocal) return;
            var owner = info.Agent.Owner;
            _mates[_mateCount] = info.Agent;
            _mateSlot[_mateCount] = info.Slot;
            // Falls back to white when the agent has no owner.
            _mateColour[_mateCount] = owner != null ? owner.PlayerColor : Color.white;
            _mateCount++;
        }

        private static SNet_StateReplicator<pNavMarkerState, pNavMarkerInteraction>
            Replicator(SyncedNavMarkerWrapper wrapper)
            => wrapper == null || wrapper.WasCollected ? null : wrapper.m_stateReplicator;
    }

    // A handle to a claim on the game HUD, which the kit holds on a mod's
    // behalf.
    public sealed class GameHudHide
    {
        internal GameHudHide(string id, GameHudClaims.Claim claim)
        {
            Id = id;
            Claim = claim;
        }

        internal GameHudClaims.Claim Claim { get; }

        public string Id { get; }

        public bool Active
        {
            get => Claim.Active;
            set
            {
                // Setting the current value again is a no-op: no check and no log.
                if (Claim.Active == value) return;
                // Only taking the claim is checked; releasing it always goes through.
                if (value && !GameHud.CanHold(out var problem))
                {
                    Plugin.Error("ui-game-hud-claim-not-taken", "Game HUD claim '" + Id + "' not taken: " + problem + ".");
                    return;
                }
                GameHud.Claims.SetActive(Claim, value);
            }
        }

        public GameHudPart Hides
        {
            get => Claim.Hides;
            set => GameHud.Claims.SetHides(Claim, value);
        }

        public GameHudPart Keep
        {
            get => Claim.Keep;
            set => GameHud.Claims.SetKeep(Claim, value);
        }

        // A claim ended without being asked to.
        public event System.Action<GameHudRelease> Released;

        internal void OnReleased(GameHudRelease why) => Released?.Invoke(why);

        public void Remove()
        {
            // Turning the claim off before unregistering and dropping it means it stops acting
            // before it is forgotten.
            GameHud.Claims.SetActive(Claim, false);
            GameHud.Unregister(Id, this);
            GameHud.Claims.Remove(Claim);
        }
    }

    // A move of the game's chat panel into a space the kit places, with the
    // width and the lines it is laid out to.
    public sealed class GameChatMove
    {
        internal GameChatMove(string id, GameHudClaims.Claim claim, ChatSpace space, float width, int lines)
        {
            Id = id;
            Claim = claim;
            Space = space;
            Width = width;
            Lines = lines;
        }

        internal GameHudClaims.Claim Claim { get; }

        internal ChatSpace Space { get; }

        internal float Width { get; }

        internal int Lines { get; }

        public string Id { get; }

        // The colours the moved chat is drawn with.
        public ChatLook Look { get; set; }

        /// <summary>
        /// Starts as the kit's cockpit colour until a mod sets its own.
        /// </summary>
        public UnityEngine.Color Accent { get; set; } = UIKitColors.Cockpit;

        public bool Active
        {
            get => Claim.Active;
            set
            {
                if (Claim.Active == value) return;
                if (value && !GameHud.CanHold(out var problem))
                {
                    Plugin.Error("ui-chat-move-not-taken", "Chat move '" + Id + "' not taken: " + problem + ".");
                    return;
                }
                GameHud.Claims.SetActive(Claim, value);
            }
        }

        public event System.Action<GameHudRelease> Released;

        internal void OnReleased(GameHudRelease why) => Released?.Invoke(why);

        public void Remove()
        {
            GameHud.Claims.SetActive(Claim, false);
            GameHud.Unregister(Id, this);
            GameHud.Claims.Remove(Claim);
            // Also removes the space the chat was placed in, after the claim is gone.
            Space.Remove();
        }
    }
}
