using System;
using System.Collections.Generic;

namespace ForgeUI
{
    /// <summary>Floating damage numbers: a fixed pool, with repeated hits on one key merged into a single number.</summary>
    internal sealed class FloatingNumbers
    {
        public const int Limit = 32;
        private readonly Number[] _numbers;

        public float MergeSeconds { get; set; } = 0.45f;
        public float Seconds { get; set; } = 0.8f;

        public FloatingNumbers(int capacity)
        {
            // The pool always holds between 1 and Limit slots. A capacity of 0 gives 1, and 100
            // gives 32.
            _numbers = new Number[Math.Clamp(capacity, 1, Limit)];
        }

        public int Capacity => _numbers.Length;

        /// <summary>Every slot, used or not, for the view to draw the used ones.</summary>
        public ReadOnlySpan<Number> Items => _numbers;

        /// <summary>Add hits to the number feedback has queued for <paramref name="key"/>, or start one; returns its slot.</summary>
        public int Add(long key, float now, float amount, HitKind kind, float x, float y, float z, bool world, int frame)
        {
            // A zero key never merges. Each of those hits takes a slot of its own.
            if (key != 0)
                for (var i = 0; i < _numbers.Length; i++)
                {
                    ref var n = ref _numbers[i];
                    // A number merges only while it is still open. It needs the same key, and its
                    // last hit must fall within MergeSeconds, which is measured from the last hit
                    // and not from when the number was born, so a steady stream of hits keeps
                    // extending one number.
                    if (!n.Used || n.Key != key || now - n.Last > MergeSeconds) continue;
                    n.Amount += amount;
                    n.Last = now;
                    n.Frame = frame;
                    // HitKind order is used as severity. A merged number keeps the strongest kind
                    // it has received.
                    if (kind > n.Kind) n.Kind = kind;
                    return i;
                }

            var free = -1;
            for (var i = 0; i < _numbers.Length && free < 0; i++)
                if (!_numbers[i].Used) free = i;
            // When every slot is in use, the oldest number by Born is replaced. A long-merging
            // number can therefore be evicted while it is still being hit.
            if (free < 0)
            {
                free = 0;
                for (var i = 1; i < _numbers.Length; i++)
                    if (_numbers[i].Born < _numbers[free].Born) free = i;
            }
            _numbers[free] = new Number { Key = key, Used = true, Amount = amount, Born = now, Last = now, Kind = kind, X = x, Y = y, Z = z, World = world, Frame = frame };
            return free;
        }

        /// <summary>Weakspot read arrived in the same frame: restyle just that hit rather than the whole feedback.</summary>
        public void MarkCritical(long key, int frame)
        {
            for (var i = 0; i < _numbers.Length; i++)
            {
                ref var n = ref _numbers[i];
                // Only a plain Hit number in this exact frame becomes Critical, so a stronger
                // kind is never downgraded and an earlier hit on the same key is left as it was.
                if (n.Used && n.Key == key && n.Frame == frame && n.Kind == HitKind.Hit) n.Kind = HitKind.Critical;
            }
        }

        public void Tick(float now)
        {
            for (var i = 0; i < _numbers.Length; i++)
                if (_numbers[i].Used && now - _numbers[i].Last > Seconds) _numbers[i] = default;
        }

        public void Motion(in Number n, float now, out float rise, out float fade)
        {
            // For example, with Seconds at 0.8, a number born 0.4 s ago has rise = OutCubic(0.5) =
            // 0.875.
            rise = Ease.OutCubic(Ease.Clamp01((now - n.Born) / Seconds));
            fade = Ease.Clamp01((now - n.Last) / Seconds);
        }

        public void Clear() => Array.Clear(_numbers, 0, _numbers.Length);

        public struct Number
        {
            public long Key;
            public bool Used;
            public float Amount;
            public float Born;
            public float Last;
            public HitKind Kind;
            public float X, Y, Z;
            public bool World;
            public int Frame;
        }
    }

    /// <summary>One player's hit response. Numbers, the feedback colour pulse, and the kill sweep are three decisions, so each has its own clock rather than sharing one.</summary>
    internal sealed class HitFeedbackBook
    {
        public const int Kills = 4;
        public const float HitSeconds = 0.22f;
        public const float KillPulseSeconds = 0.5f;
        public const float KillMarkSeconds = 0.35f;
        public const float ConfirmSeconds = 0.3f;

        private int _nextKill;
        private int _pulseFrame = int.MinValue;

        public HitFeedbackBook(int numbers) { Numbers = new FloatingNumbers(numbers); }

        public FloatingNumbers Numbers { get; }
        public float PulseStart { get; private set; } = float.NegativeInfinity;
        public HitKind PulseKind { get; private set; }
        public float LastKill { get; private set; } = float.NegativeInfinity;
        public readonly Kill[] Marks = new Kill[Kills];

        public void Pulse(HitKind kind, float now, int frame)
        {
            // Within one frame, only a stronger kind restarts the pulse. In a later frame any hit
            // restarts it, even a weaker one.
            if (frame == _pulseFrame && kind <= PulseKind) return;
            _pulseFrame = frame;
            PulseKind = kind;
            PulseStart = now;
        }

        /// <summary>
        /// The result is not clamped. It goes above 1 after the pulse ends and is
        /// negative-infinite-driven until a first pulse.
        /// </summary>
        public float PulseProgress(float now) => (now - PulseStart) / (PulseKind == HitKind.Kill ? KillPulseSeconds : HitSeconds);

        public void Killed(float now, float x, float y, float z)
        {
            // This is a ring of four marks. A fifth kill within KillMarkSeconds overwrites the
            // oldest mark.
            Marks[_nextKill] = new Kill { Used = true, Born = now, X = x, Y = y, Z = z };
            _nextKill = (_nextKill + 1) % Kills;
            LastKill = now;
        }

        public void Tick(float now)
        {
            Numbers.Tick(now);
            for (var i = 0; i < Kills; i++)
                if (Marks[i].Used && now - Marks[i].Born > KillMarkSeconds) Marks[i] = default;
        }

        public void Clear()
        {
            Numbers.Clear();
            Array.Clear(Marks, 0, Marks.Length);
            LastKill = PulseStart = float.NegativeInfinity;
            _pulseFrame = int.MinValue;
        }

        public struct Kill
        {
            public bool Used;
            public float Born;
            public float X, Y, Z;
        }
    }

    /// <summary>
    /// Hold-to-complete. Holding grows the fill for <see cref="Seconds"/> and completes once at
    /// the end - re-pressing at full does nothing. Releasing before that shrinks it back; pressing
    /// again resumes from there rather than from zero, so fumbling the key keeps your progress.
    /// </summary>
    public sealed class HoldTimer
    {
        private float _held;
        private bool _fired;

        public HoldTimer(float seconds, float releaseSeconds = 0.25f)
        {
            // Both durations are held at 0.01 s or more, because Progress and the drain divide by
            // them.
            Seconds = Math.Max(0.01f, seconds);
            ReleaseSeconds = Math.Max(0.01f, releaseSeconds);
        }

        /// <summary>How long a full hold takes.</summary>
        public float Seconds { get; set; }
        /// <summary>How long an empty fill takes; shorter than <see cref="Seconds"/> so letting go clears quickly.</summary>
        public float ReleaseSeconds { get; set; }

        /// <summary>0..1 fill, for drawing a gauge.</summary>
        public float Progress => Ease.Clamp01(_held / Seconds);

        /// <summary>Whether the current hold has completed; stays true until the next <see cref="Reset"/>.</summary>
        public bool Completed => _fired;

        /// <returns>true on the frame the hold completes - do the action exactly then, not while held.</returns>
        public bool Update(bool down, float dt)
        {
            if (down)
            {
                // The fill is capped at Seconds, so holding past full neither builds extra credit
                // nor fires again.
                _held = Math.Min(Seconds, _held + dt);
                if (_held >= Seconds && !_fired)
                {
                    _fired = true;
                    return true;
                }
                return false;
            }
            // Draining is scaled so that a full fill empties in ReleaseSeconds. For example, with
            // Seconds 1 and ReleaseSeconds 0.25, a 0.1 s release removes 0.4 s of fill.
            _held = Math.Max(0, _held - dt * Seconds / ReleaseSeconds);
            if (_held <= 0) _fired = false; // only a full release re-arms
            return false;
        }

        public void Reset()
        {
            _held = 0;
            _fired = false;
        }
    }

    /// <summary>
    /// One bounded light around this display. <see cref="Radius"/> is how far it reaches and
    /// <see cref="Strength"/> is how bright it gets, scaled by the player's size. A zero radius
    /// switches the light off entirely.
    /// </summary>
    public sealed class HudGlowSettings
    {
        /// <summary>The light's brightness for a player of the given scale, and zero whenever the glow is off.</summary>
        public float Effective(float playerScale)
        {
            // Writing !(Radius > 0f) also treats a NaN radius as off.
            if (!Enabled || !(Radius > 0f)) return 0f;
            return Math.Clamp(Strength, 0f, 1f) * Math.Max(0f, playerScale);
        }

        public bool Enabled { get; set; } = true;
        public float Radius { get; set; } = 5f;
        public float Strength { get; set; } = 0.55f;
    }

    /// <summary>
    /// Chromatic aberration at the screen's edge, in pixels of horizontal colour separation
    /// (red one way, blue the other).
    /// </summary>
    public sealed class HudFringeSettings
    {
        private float _pulseSeconds;
        private float _pulseBoost;

        /// <summary>
        /// Flash the fringe for <paramref name="seconds"/>, grading it from
        /// <paramref name="boost"/>x down to its own setting over that time. Re-triggering
        /// mid-pulse restarts from the top.
        /// </summary>
        public void Pulse(float seconds, float boost = 3f)
        {
            // A pulse needs a positive duration and a boost above 1. Anything else is ignored,
            // including NaN.
            if (!(seconds > 0f) || !(boost > 1f)) return;
            _pulseSeconds = seconds;
            _pulseBoost = boost;
            // A NaN start lets Boost stamp the start time from whatever clock it is given, because
            // Pulse takes no time of its own.
            _pulseStart = float.NaN; // sampled against the clock the next render reads
        }

        /// <summary>How strong the pulse still is; see <see cref="Pulse"/>.</summary>
        public float Boost(float now)
        {
            if (_pulseSeconds <= 0f) return 1f;
            if (float.IsNaN(_pulseStart)) _pulseStart = now;
            var t = (now - _pulseStart) / _pulseSeconds;
            if (t >= 1f || t < 0f) // done, or the clock moved backwards
            {
                _pulseSeconds = 0f;
                return 1f;
            }
            // The boost grades down linearly. For example, with boost 3 at t = 0.5, the result is
            // 1 + 2 * 0.5 = 2.
            return 1f + (_pulseBoost - 1f) * (1f - t);
        }

        /// <summary>The fringe's strength this frame, given whether the player's own setting allows the effect at all; a zero-pixel fringe switches it off.</summary>
        public float Effective(bool playerOn, float now)
        {
            // The non-short-circuit & still checks both flags. Boost is only reached when the
            // fringe is on, so a pulse's start is not stamped while the effect is disabled.
            if (!(Enabled & playerOn) || !(Pixels > 0f)) return 0f;
            return Math.Clamp(Strength * Boost(now), 0f, 1f);
        }

        private float _pulseStart = float.NaN;
        public bool Enabled { get; set; } = true;
        public float Pixels { get; set; } = 1f;
        public float Strength { get; set; } = 0.16f;
    }

    /// <summary>
    /// A HUD thing's rank and shape. <see cref="Priority"/> is where it stands: a thing whose
    /// space runs out is <b>dropped</b>, lower priorities first, rather than drawn over another.
    /// <see cref="Width"/>/<see cref="Height"/> are the most space it can take before it has
    /// drawn, so an elastic thing is reserved at its cap. <see cref="Space"/> is how far off
    /// whatever is alongside it to sit, in this display's own units. <see cref="Row"/> groups
    /// the things that share one: same region, same row, placed side by side.
    /// </summary>
    public readonly struct HudSlot
    {
        public HudSlot(HudRegion region, int priority = 0, float width = 0f, float height = 0f, int row = 0, float space = 0f)
        {
            Region = region;
            Priority = priority;
            Width = Math.Max(0f, width);
            Height = Math.Max(0f, height);
            Row = row;
            Space = Math.Max(0f, space);
        }

        public HudRegion Region { get; }
        public int Priority { get; }
        public float Width { get; }
        public float Height { get; }
        public int Row { get; }
        public float Space { get; }

        public HudSlot With(int priority, float width, float height) => new HudSlot(Region, priority, width, height, Row, Space);
    }

    /// <summary>
    /// An axis-aligned rectangle in screen space, y up. The readout's own extents and what
    /// another claims must be the same kind of thing, so the comparison is rectangle against
    /// rectangle and simple - not a byproduct of whatever shape the widget drew.
    /// </summary>
    public readonly struct HudBox
    {
        public HudBox(float left, float bottom, float right, float top)
        {
            Left = left;
            Bottom = bottom;
            Right = right;
            Top = top;
        }

        public float Left { get; }
        public float Bottom { get; }
        public float Right { get; }
        public float Top { get; }
        public float Width => Right - Left;
        public float Height => Top - Bottom;

        /// <summary>Whether two areas actually meet. Edges that only touch do not count as overlapping.</summary>
        public bool Overlaps(HudBox other) => Left < other.Right && other.Left < Right && Bottom < other.Top && other.Bottom < Top;

        public override string ToString() => "(" + N(Left) + ", " + N(Bottom) + ")-(" + N(Right) + ", " + N(Top) + ")";

        // Culture-pinned for the same reason as the strings in HudPlacedText: this ends up in the log that someone reads.
        internal static string N(float n) => n.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Where one region places from: its origin, the direction things stack in, and how far
    /// the stack may run (<see cref="Limit"/>).
    /// </summary>
    public readonly struct RegionFrame
    {
        public RegionFrame(float x, float y, int flowX, int flowY, float limit)
        {
            X = x; Y = y; FlowX = flowX; FlowY = flowY; Limit = limit;
        }
        public float X { get; }
        public float Y { get; }
        public int FlowX { get; }
        public int FlowY { get; }
        public float Limit { get; }
    }

    /// <summary>
    /// The view's territory, divided into named regions. Each region's frame is decided in
    /// exactly one place, <see cref="Frame"/>, against the scene given for each placement pass
    /// (<see cref="HudLayout.Run"/>'s argument, not a field here), so it follows a resize on its own.
    /// </summary>
    public static class HudRegions
    {
        /// <summary>Spacing between things stacked or sharing a corner in one region's own flow.</summary>
        public const float Gap = 12f;
        public const float VitalsGap = 8f;
        public const float BuildLabel = 30f;
        public const float BannerRise = 150f;
        public const float NoticesDrop = 150f;

        /// <returns>Horizontal then vertical flow, -1..1; y is up.</returns>
        public static (int X, int Y) Flow(HudRegion region) => region switch
        {
            HudRegion.WeaponList => (-1, -1),
            HudRegion.Vitals => (0, 1),
            HudRegion.TopCenter => (0, -1),
            HudRegion.Notices => (1, -1),
            HudRegion.RightColumn => (-1, -1),
            HudRegion.BottomLeft => (1, 1),
            HudRegion.BottomRight => (-1, 1),
            HudRegion.TopRight => (-1, -1),
            HudRegion.TopLeft => (1, -1),
            // World has no flow of its own: it draws exactly where its trackable says.
            _ => (0, 0),
        };

        /// <returns>null when the thing a region is built on doesn't exist this frame.</returns>
        public static RegionFrame? Frame(HudRegion region, in HudScene scene)
        {
            // The player's offsets move every region but World, which stands where its trackables
            // are; the two regions beside the game's own boxes add them to those boxes below.
            var screen = region == HudRegion.World ? scene.Screen : new HudBox(scene.Screen.Left + scene.OffsetX,
                scene.Screen.Bottom + scene.OffsetY, scene.Screen.Right + scene.OffsetX, scene.Screen.Top + scene.OffsetY);
            var margin = scene.Margin;
            var centreX = (screen.Left + screen.Right) / 2f;
            var centreY = (screen.Bottom + screen.Top) / 2f;
            var halfH = screen.Height / 2f;
            var (fx, fy) = Flow(region);

            switch (region)
            {
                case HudRegion.WeaponList:
                    if (scene.WeaponList is not { } weaponList) return null;
                    // The stack starts one Gap below the game's weapon list and may run down to
                    // the bottom margin.
                    return new RegionFrame(weaponList.Right + scene.OffsetX, weaponList.Bottom - Gap + scene.OffsetY, fx, fy, screen.Bottom + margin);
                case HudRegion.Vitals:
                    if (scene.Vitals is not { } vitals) return null;
                    // Vitals centres on the bar rather than on a moving left edge.
                    return new RegionFrame(scene.BarCentre + scene.OffsetX, vitals.Top + VitalsGap + scene.OffsetY, fx, fy, centreY);
                case HudRegion.CenterBanner:
                    return new RegionFrame(centreX, centreY + BannerRise, fx, fy, centreY + BannerRise);
                case HudRegion.TopCenter:
                    // Stops above CenterBanner.
                    return new RegionFrame(centreX, screen.Top - margin, fx, fy, centreY + BannerRise + 70f);
                case HudRegion.Notices:
                    return new RegionFrame(screen.Left + margin, screen.Top - margin - NoticesDrop, fx, fy, centreY);
                case HudRegion.RightColumn:
                    return new RegionFrame(screen.Right - margin, centreY + 0.25f * halfH, fx, fy, centreY - 0.45f * halfH);
                case HudRegion.BottomLeft:
                    return new RegionFrame(screen.Left + margin, screen.Bottom + margin, fx, fy, centreY - 0.1f * halfH);
                case HudRegion.BottomRight:
                    // BuildLabel above the margin keeps clear of the label in the same corner.
                    return new RegionFrame(screen.Right - margin, screen.Bottom + margin + BuildLabel, fx, fy, centreY + 0.5f * halfH);
                case HudRegion.TopRight:
                    return new RegionFrame(screen.Right - margin, screen.Top - margin, fx, fy, centreY + 220f);
                case HudRegion.TopLeft:
                    return new RegionFrame(screen.Left + margin, screen.Top - margin, fx, fy, centreY + 220f);
                default:
                    // World, and any region not listed above, sits at the screen centre with no
                    // flow.
                    return new RegionFrame(centreX, centreY, 0, 0, centreY);
            }
        }

        public static HudBox Box(float x, float y, int fx, int fy, float width, float height)
        {
            // A negative flow grows the box leftward or downward from the anchor, a positive flow
            // grows it rightward or upward, and zero centres it on the anchor.
            var left = fx < 0 ? x - width : fx > 0 ? x : x - width / 2f;
            var bottom = fy < 0 ? y - height : fy > 0 ? y : y - height / 2f;
            return new HudBox(left, bottom, left + width, bottom + height);
        }

        /// <summary>The anchor that sits against a box's flow side, so what is drawn fills its box exactly, one flow deep.</summary>
        public static (float X, float Y) Root(HudBox box, int fx, int fy) =>
            (fx < 0 ? box.Right : fx > 0 ? box.Left : (box.Left + box.Right) / 2f,
             fy < 0 ? box.Top : fy > 0 ? box.Bottom : (box.Bottom + box.Top) / 2f);
    }

    public sealed class LayoutEntry
    {
        public string Id { get; }
        public HudSlot Slot { get; set; }
        public bool Visible { get; set; }
        public bool WeaponListStandIn { get; set; }
        public HudRegion Home { get; internal set; }
        public bool BesideStandIn => Home != Slot.Region;
        public float DrawnWidth { get; set; }
        public float DrawnHeight { get; set; }
        public LayoutState State { get; internal set; }
        public float RootX { get; internal set; }
        public float RootY { get; internal set; }
        public HudBox Box { get; internal set; }

        internal int Run;

        public LayoutEntry(string id, HudSlot slot)
        {
            Id = id;
            Slot = slot;
        }

        /// <summary>
        /// Both the reserved size and the last drawn size are considered, and the larger wins, so a
        /// thing that outgrew its cap still reserves what it actually drew.
        /// </summary>
        internal float Width => Math.Max(Slot.Width, DrawnWidth);
        internal float Height => Math.Max(Slot.Height, DrawnHeight);
    }

    /// <summary>
    /// Decides where each HUD thing goes. Returns where one stands, not how it is drawn:
    /// entries are placed in priority order into their regions, stacking along each region's
    /// flow and collapsing when they no longer fit.
    /// </summary>
    public sealed class HudLayout
    {
        /// <summary>Ids for the game's own weapon list and vitals.</summary>
        public const string GameWeaponList = "game/weapon list";
        public const string GameVitals = "game/vitals";

        private readonly List<LayoutEntry> _entries = new List<LayoutEntry>();
        private readonly List<LayoutEntry> _order = new List<LayoutEntry>();
        private readonly List<LayoutEntry> _row = new List<LayoutEntry>();
        private readonly List<HudBox> _occupied = new List<HudBox>();
        private readonly float[] _cursor = new float[Enum.GetValues(typeof(HudRegion)).Length];
        private readonly LayoutEntry[] _slotHolder = new LayoutEntry[Enum.GetValues(typeof(HudRegion)).Length];
        private bool _orderDirty = true;
        private int _run;

        /// <summary>Caps how many blockers one search steps past before the thing collapses.</summary>
        private const int MaxSteps = 32;

        public IReadOnlyList<LayoutEntry> Entries => _entries;

        public void Add(LayoutEntry entry)
        {
            _entries.Add(entry);
            _orderDirty = true;
        }

        public void Remove(LayoutEntry entry)
        {
            if (_entries.Remove(entry)) _orderDirty = true;
        }

        /// <summary>For when an entry's own priority changes after Add, so nothing has to wait until something else is added or removed to be seen.</summary>
        public void Reorder() => _orderDirty = true;

        public void Run(in HudScene scene)
        {
            if (_orderDirty) Sort();

            _run++;
            _occupied.Clear();

            var weaponList = scene.WeaponList;
            // The game's own weapon list and vitals are reserved first, before any entry, unless
            // the scene marks them free.
            if (weaponList.HasValue && !scene.WeaponListFree) _occupied.Add(weaponList.Value);
            var vitals = scene.Vitals;
            if (vitals.HasValue && !scene.VitalsFree) _occupied.Add(vitals.Value);

            // Every region starts a pass with no cursor and no holder. Without this reset, last
            // frame's stacking would carry over and push everything further along.
            for (var i = 0; i < _cursor.Length; i++)
            {
                _cursor[i] = float.NaN;
                _slotHolder[i] = null;
            }

            LayoutEntry weaponsStandIn = null;
            if (scene.WeaponListFree)
                foreach (var entry in _order)
                    if (entry.WeaponListStandIn && entry.Visible && entry.Slot.Region != HudRegion.WeaponList) { weaponsStandIn = entry; break; }

            // With a stand-in, the weapon list's own entries wait until everything else is placed,
            // then follow the stand-in's region if it was placed.
            foreach (var entry in _order)
            {
                // These entries are skipped here and placed after every other entry, so they come
                // last in that pass whatever their priority.
                if (weaponsStandIn != null && entry.Slot.Region == HudRegion.WeaponList) continue;
                Place(entry, in scene, entry.Slot.Region);
            }

            if (weaponsStandIn == null) return;
            var home = weaponsStandIn.State == LayoutState.Placed ? weaponsStandIn.Slot.Region : HudRegion.WeaponList;
            foreach (var entry in _order)
                if (entry.Slot.Region == HudRegion.WeaponList)
                    Place(entry, in scene, home);
        }

        private void Sort()
        {
            _order.Clear();
            _order.AddRange(_entries);
            // Higher priority comes first. Equal priorities fall back to an ordinal comparison of
            // Id, so the order is the same on every run and under every culture.
            _order.Sort((a, b) => a.Slot.Priority == b.Slot.Priority
                ? string.CompareOrdinal(a.Id, b.Id)
                : b.Slot.Priority.CompareTo(a.Slot.Priority));
            _orderDirty = false;
        }

        private void Place(LayoutEntry entry, in HudScene scene, HudRegion home)
        {
            // Run stamps mark an entry as handled in this pass. PlaceRow may already have placed
            // it with its row, and Run's second loop over the weapon-list entries must not place
            // it twice.
            if (entry.Run == _run) return;
            entry.Run = _run;
            entry.Home = home;

            if (!entry.Visible) { entry.State = LayoutState.Hidden; return; }

            if (HudRegions.Frame(home, in scene) is not { } frame) { entry.State = LayoutState.Unavailable; return; }

            // World has no flow at all: it stands at the frame's origin and reserves nothing.
            if (home == HudRegion.World) { entry.State = LayoutState.Free; entry.RootX = frame.X; entry.RootY = frame.Y; entry.Box = new HudBox(frame.X, frame.Y, frame.X, frame.Y); return; }

            var index = (int)home;
            // A region with no vertical flow, such as Vitals or CenterBanner, holds a single entry
            // at its origin instead of a stack.
            if (frame.FlowY == 0)
            {
                // One thing per region, not a stack: it fits or not at all.
                if (_slotHolder[index] != null) { Collapse(entry); return; }
                var at = HudRegions.Box(frame.X, frame.Y, frame.FlowX, 0, entry.Width, entry.Height);
                if (Blocker(at) >= 0) { Collapse(entry); return; }
                _slotHolder[index] = entry;
                Accept(entry, at);
                return;
            }

            if (entry.Slot.Row != 0) { PlaceRow(entry, in frame, home); return; }

            if (!Find(index, in frame, entry.Width, entry.Height, entry.Slot.Space, out var box)) { Collapse(entry); return; }
            Accept(entry, box);
        }

        /// <summary>Whatever else shares this entry's own slot and row, gathered and placed as one unit: they fit side by side or none of them is drawn.</summary>
        private void PlaceRow(LayoutEntry first, in RegionFrame frame, HudRegion home)
        {
            _row.Clear();
            float width = 0f, height = 0f, gap = 0f;
            foreach (var entry in _order)
            {
                // The row is matched on the entry's own Slot.Region, not on the home it is placed
                // into. Because the loop walks _order, members sit in priority order from the
                // region's origin.
                if (entry.Slot.Region != first.Slot.Region || entry.Slot.Row != first.Slot.Row || !entry.Visible) continue;
                // An entry picked up here is placed with the row and not again on its own.
                if (entry != first)
                {
                    // A member already handled in this pass, whether placed alone or in another
                    // row, is left as it is.
                    if (entry.Run == _run) continue;
                    entry.Run = _run;
                    entry.Home = home;
                }
                // Gap is added only between members. For example, widths 40 and 60 give a row
                // width of 40 + 12 + 60 = 112.
                width += (_row.Count > 0 ? HudRegions.Gap : 0f) + entry.Width;
                height = Math.Max(height, entry.Height);
                // The row takes the largest space of any of its members, so the whole unit keeps
                // the widest clearance asked for.
                gap = Math.Max(gap, entry.Slot.Space);
                _row.Add(entry);
            }

            if (!Find((int)home, in frame, width, height, gap, out var start))
            {
                foreach (var entry in _row) Collapse(entry);
                return;
            }

            // Members are laid out from the edge nearest the frame's origin. A leftward flow fills
            // from the right edge toward the left.
            var edge = frame.FlowX < 0 ? start.Right : start.Left;
            foreach (var entry in _row)
            {
                var boxWidth = entry.Width;
                var boxHeight = entry.Height;
                var x = frame.FlowX < 0 ? edge - boxWidth : edge;
                // Shorter members line up with the row's edge nearest the origin: the top for a
                // downward flow, the bottom for an upward one.
                var y = frame.FlowY < 0 ? start.Top - boxHeight : start.Bottom;
                Accept(entry, new HudBox(x, y, x + boxWidth, y + boxHeight));
                edge = frame.FlowX < 0 ? x - HudRegions.Gap : x + boxWidth + HudRegions.Gap;
            }
        }

        private bool Find(int index, in RegionFrame frame, float width, float height, float space, out HudBox box)
        {
            // The cursor is NaN until something lands in this region during the current pass, so
            // the first entry starts at the frame origin; the entry's own space is added in the
            // flow direction, away from the origin.
            var y = (float.IsNaN(_cursor[index]) ? frame.Y : _cursor[index]) + (frame.FlowY < 0 ? -space : space);
            for (var step = 0; step < MaxSteps; step++)
            {
                box = HudRegions.Box(frame.X, y, frame.FlowX, frame.FlowY, width, height);
                // Limit is a y value. A downward flow fails once the box's bottom drops below it,
                // and an upward flow fails once the box's top rises above it.
                var past = frame.FlowY < 0 ? box.Bottom < frame.Limit : box.Top > frame.Limit;
                if (past) return false;
                var blocker = Blocker(box);
                // The cursor moves one Gap past this box, so the next entry in the region starts
                // beyond it.
                if (blocker < 0) { _cursor[index] = frame.FlowY < 0 ? box.Bottom - HudRegions.Gap : box.Top + HudRegions.Gap; return true; }
                var hit = _occupied[blocker];
                // Jump to just past the blocker on the flow side, plus the gap and the entry's
                // space, so each step clears one blocker. After MaxSteps blockers the search gives
                // up and the entry collapses.
                y = frame.FlowY < 0 ? hit.Bottom - HudRegions.Gap - space : hit.Top + HudRegions.Gap + space;
            }
            box = default;
            return false;
        }

        private int Blocker(HudBox box)
        {
            // An empty box, zero in either dimension, claims no space and is never blocked. Accept
            // only records boxes with area, so such an entry is always placed.
            if (box.Width <= 0f || box.Height <= 0f) return -1;
            for (var i = 0; i < _occupied.Count; i++)
                if (_occupied[i].Overlaps(box)) return i;
            return -1;
        }

        private void Accept(LayoutEntry entry, HudBox box)
        {
            var (flowX, flowY) = HudRegions.Flow(entry.Slot.Region);
            var (rootX, rootY) = HudRegions.Root(box, flowX, flowY);
            entry.State = LayoutState.Placed;
            entry.RootX = rootX;
            entry.RootY = rootY;
            entry.Box = box;
            if (box.Width > 0f && box.Height > 0f) _occupied.Add(box);
        }

        private static void Collapse(LayoutEntry entry) => entry.State = LayoutState.Collapsed;
    }

    /// <summary>
    /// Where a free-floating thing stands: its corner inside a display, in the display's own
    /// units. Expressed that way and not in pixels, it is the same thing on every monitor and
    /// across a resize.
    /// </summary>
    public readonly struct HudPlacement
    {
        public HudPlacement(HudAnchor anchor, float x, float y, float width, float height)
        {
            Anchor = anchor;
            X = x;
            Y = y;
            Width = Math.Max(0f, width);
            Height = Math.Max(0f, height);
        }

        public HudAnchor Anchor { get; }
        public float X { get; }
        public float Y { get; }
        public float Width { get; }
        public float Height { get; }

        /// <summary>Where the pivot sits across the thing, 0 at its left, 1 at its right.</summary>
        public float AnchorX => (int)Anchor % 3 / 2f;
        /// <summary>Where the pivot sits up the thing, 0 at its bottom, 1 at its top.</summary>
        public float AnchorY => (int)Anchor / 3 / 2f;

        /// <summary>Screen units per display unit, with a 1080-high display as the reference.</summary>
        public static float Unit(float halfHeight) => halfHeight / 540f;

        public HudBox Box(float halfWidth, float halfHeight)
        {
            var unit = Unit(halfHeight);
            // The anchor picks a screen edge or the centre. X is then measured in display units
            // from there, offset so the pivot point of the thing lands on it.
            var left = (2f * AnchorX - 1f) * halfWidth + (X - AnchorX * Width) * unit;
            // Y grows downward from the anchored edge in display units, while the result is y-up.
            var top = (1f - 2f * AnchorY) * halfHeight - (Y - AnchorY * Height) * unit;
            return new HudBox(left, top - Height * unit, left + Width * unit, top);
        }
    }

    /// <summary>
    /// A placed readout's values as shown: whole numbers, a clock, a percentage and a low flag,
    /// compared as one so a change is only seen when what is shown changes.
    /// </summary>
    internal struct PlacedReading : System.IEquatable<PlacedReading>
    {
        internal long Value;
        internal long Maximum;
        internal long Clock;
        internal int Percent;
        internal bool Low;

        public readonly bool Equals(PlacedReading other) =>
            Value == other.Value && Maximum == other.Maximum && Clock == other.Clock && Percent == other.Percent && Low == other.Low;

        internal readonly float Fill => Percent / 100f;

        internal static PlacedReading Of(double value, double maximum, double lowBelow) => new PlacedReading
        {
            Value = Whole(value),
            Maximum = Whole(maximum),
            Clock = HudClock.Seconds(value),
            Percent = (int)Math.Round(Math.Clamp(maximum > 0 ? value / maximum : value, 0, 1) * 100),
            Low = value < lowBelow,
        };

        /// <summary>A value carried forward at a rate: a drain stops at zero, a fill at the maximum, and neither moves back past the starting value.</summary>
        internal static double Carried(double value, double maximum, double rate, double elapsed)
        {
            var came = value + rate * elapsed;
            if (rate < 0)
                return Math.Min(value, Math.Max(0, came));
            // A fill with no positive maximum has no cap.
            return maximum > 0 ? Math.Max(value, Math.Min(maximum, came)) : came;
        }

        /// <summary>
        /// NaN and infinite values show as 0 rather than overflowing the cast.
        /// </summary>
        private static long Whole(double n) => double.IsFinite(n) ? (long)Math.Round(n) : 0;
    }

    public static class HudClock
    {
        /// <summary>The whole seconds that remain, rounded up so a timer always shows what is in the
        /// bank and counts down together with it.</summary>
        public static long Seconds(double seconds)
        {
            // For example, 59.2 s shows as 60 and 0.01 s shows as 1. A negative, zero or
            // non-finite value shows as 0.
            return double.IsFinite(seconds) && seconds > 0 ? (long)Math.Ceiling(seconds) : 0;
        }

        /// <summary>MM:SS, stepping to H:MM:SS at an hour.</summary>
        public static string Text(double seconds)
        {
            var whole = Seconds(seconds);
            var hours = whole / 3600;
            var minutes = (whole / 60) % 60;
            var secs = whole % 60;
            var tail = minutes.ToString("00", System.Globalization.CultureInfo.InvariantCulture)
                + ":" + secs.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
            // Hours are not wrapped. For example, 3725 s gives "1:02:05", and 90000 s gives
            // "25:00:00".
            return hours > 0 ? hours.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + tail : tail;
        }
    }

    public static class HudPlacedText
    {
        // Two spellings so a declaration need not change with the player's language.
        // Unknown tokens come through verbatim rather than being guessed at.
        private static readonly string[] Value = { "{value}", "{数值}" };
        private static readonly string[] Maximum = { "{max}", "{最大值}" };
        private static readonly string[] Percent = { "{percent}", "{百分比}" };
        private static readonly string[] Clock = { "{time}", "{时间}" };

        /// <returns>The index of the first known spelling, under either language; -1 when the text has none.</returns>
        public static int FirstPlaceholder(string text)
        {
            var first = -1;
            foreach (var spellings in new[] { Value, Maximum, Percent, Clock })
                foreach (var spelling in spellings)
                {
                    var at = text.IndexOf(spelling, StringComparison.Ordinal);
                    if (at >= 0 && (first < 0 || at < first)) first = at;
                }
            return first;
        }

        public static string Fill(string text, long value, long maximum, int percent, string clock)
        {
            // Text without a '{' cannot contain any placeholder, so it is returned without any
            // replacement passes.
            if (text.IndexOf('{') < 0) return text;
            // Invariant throughout, so the shown numbers never pick up a culture's separators.
            return Put(Put(Put(Put(text,
                Value, value.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                Maximum, maximum.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                Percent, percent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%"),
                Clock, clock);
        }

        private static string Put(string text, string[] names, string shown)
        {
            foreach (var name in names) text = text.Replace(name, shown);
            return text;
        }
    }

    public static class HudReveal
    {
        /// <summary>The whole reveal, from a widget's first displayed frame.</summary>
        public const float Seconds = 0.42f;
        /// <summary>The pre-lock trace pass finishes here, in reveal seconds.</summary>
        public const float TraceEnd = 0.14f;
        public const float SweepStart = 0.1f;
        public const float SweepEnd = 0.3f;
        /// <summary>The lock phase starts here and runs to the end of the reveal.</summary>
        public const float LockStart = 0.34f;

        public static bool Running(float age) => age >= 0f && age < Seconds;

        /// <summary>
        /// Trace is not clamped here, so it relies on Ease.OutCubic for ages past TraceEnd.
        /// </summary>
        public static float Trace(float age) => Ease.OutCubic(age / TraceEnd);
        public static float Sweep(float age) => Ease.InOutCubic((age - SweepStart) / (SweepEnd - SweepStart));

        /// <summary>
        /// Lock falls from 1 to 0 over the last 0.08 s of the reveal.
        /// </summary>
        public static float Lock(float age) => age < LockStart ? 0f : 1f - Ease.Clamp01((age - LockStart) / (Seconds - LockStart));
        public static float Burst(float age) => age < LockStart ? 0f : Ease.OutCubic((age - LockStart) / (Seconds - LockStart));

        /// <summary>The extent a flow covers along one axis, relative to its anchor.
        /// <paramref name="flow"/>: +1 runs from 0 up to size, -1 from -size up to 0,
        /// 0 is centred on the anchor.</summary>
        public static void Extent(int flow, float size, out float low, out float high)
        {
            size = Math.Max(0f, size);
            if (flow > 0) { low = 0f; high = size; return; }
            if (flow < 0) { low = -size; high = 0f; return; }
            low = -size / 2f;
            high = size / 2f;
        }

        /// <summary>Where the sweep line stands between <paramref name="low"/> and <paramref name="high"/>.
        /// flow: +1 travels from low to high, -1 from high to low, 0 opens out from the middle both ways;
        /// only in that last case is <paramref name="other"/> set, to the line on the low side,
        /// otherwise it is NaN.</summary>
        public static float Front(int flow, float low, float high, float sweep, out float other)
        {
            sweep = Ease.Clamp01(sweep);
            if (flow > 0) { other = float.NaN; return low + (high - low) * sweep; }
            if (flow < 0) { other = float.NaN; return high - (high - low) * sweep; }
            var middle = (low + high) / 2f;
            var half = (high - low) / 2f * sweep;
            other = middle - half;
            return middle + half;
        }

        /// <summary>How much of [<paramref name="left"/>, <paramref name="right"/>] the sweep has already
        /// passed over: 1 means entirely swept, 0 not yet reached. A zero-width element falls back to
        /// a single-point test.</summary>
        public static float Passed(int flow, float low, float high, float sweep, float left, float right)
        {
            if (sweep >= 1f) return 1f;
            if (sweep <= 0f) return 0f;
            var width = right - left;
            var front = Front(flow, low, high, sweep, out var other);
            // Any element narrower than 0.001 is tested at its left edge alone, which avoids
            // dividing by a near-zero width.
            if (width <= 1e-3f)
            {
                var probe = left;
                if (flow > 0) return probe <= front ? 1f : 0f;
                if (flow < 0) return probe >= front ? 1f : 0f;
                return probe <= front && probe >= other ? 1f : 0f;             // probe sits inside the opened interval
            }
            if (flow > 0) return Ease.Clamp01((front - left) / width);
            if (flow < 0) return Ease.Clamp01((right - front) / width);
            // For example, with an opened span from -20 to 20 and an element from 10 to 30, the
            // overlap is 10, which returns 0.5.
            var overlap = Math.Max(0f, Math.Min(right, front) - Math.Max(left, other));  // overlap with [other,front]
            return Ease.Clamp01(overlap / width);
        }
    }
}
