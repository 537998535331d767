/*
 * Keeps the game's chat log docked in the HUD slot that the winning chat move holds. Each frame,
 * Update finds the log again every 0.1 seconds and measures it again when the screen size changes.
 * It then sizes and places the slot, hides log lines above the slot's ceiling, and skins the log
 * through ChatSkin. It also fades idle lines, and Focus decides what the ChatPlate backing draws.
 * All state is static and shared across frames. PutBack undoes the move, the hidden lines and the
 * skin, and it runs before any switch of holder or log.
 */
namespace ForgeUI;

internal static class ChatDock {
        /// <summary>
        /// Fade level of the typing plate, eased by ChatDockMath.Fade in Focus and read by
        /// ChatPlate each tick.
        /// </summary>
        internal static float Alpha { get { return _alpha; } }
        /// <summary>
        /// Box the typing plate wraps. Focus sets it only while the chat is docked and either
        /// typing or still fading out.
        /// </summary>
        internal static HudBox? Plate { get; private set; }
        /// <summary>
        /// Band and InputRowHeight both return _row, the input row's HUD height found by Measure.
        /// </summary>
        internal static float Band { get { return _row; } }
        internal static float LineHeight { get { return _line; } }
        internal static float InputRowHeight { get { return _row; } }
        /// <summary>
        /// Box for the idle backing. It is set only while idle, docked and at least one tracked
        /// line still shows.
        /// </summary>
        internal static HudBox? Idle { get; private set; }
        internal static UnityEngine.Color Accent { get; private set; } = UIKitColors.Cockpit;
        /// <summary>
        /// Strongest alpha among the visible tracked lines, as returned by ChatSkin.Fade.
        /// </summary>
        internal static float IdleAlpha { get; private set; } = 1f;

        private const float Recheck = 0.1f;

        /// <summary>
        /// Id under which Focus registers the ChatPlate element with Hud.Add.
        /// </summary>
        private static readonly string ElementId = ModIds.Join(
            "EvtaNix.ForgeUI", "ChatFocus");
        private static ChatPlate _plate;
        private static PUI_GameEventLog _log;
        private static UnityEngine.RectTransform _rect;
        private static UnityEngine.Camera _camera;
        /// <summary>
        /// The rect's local position when the log was attached. PutBack writes it back once Place
        /// has moved the rect.
        /// </summary>
        private static UnityEngine.Vector3 _home;
        private static bool _moved;
        private static GameChatMove _owner;
        /// <summary>
        /// Screen size at the last successful Measure. Attach zeroes both values so the next docked
        /// frame measures again.
        /// </summary>
        private static int _measuredWidth;
        private static int _measuredHeight;
        private static float _nextCheck;
        private static float _nextSkin;
        /// <summary>
        /// HUD y of the highest kept line, or of the log's bottom corner when no line is kept. It
        /// is the top edge passed to ChatDockMath.Plate.
        /// </summary>
        private static float _top;

        /// <summary>
        /// HUD heights of a log line and of the input row, and the log's own line height in its
        /// units. Measure overwrites them only with values in range.
        /// </summary>
        private static float _line = 20f;
        private static float _row = 25f;
        private static float _gameLine = 20f;

        private const float SkinRecheck = 0.25f;

        /// <summary>
        /// A value of -1 means unknown, so any real line count differs from _skinCount and forces a
        /// reskin.
        /// </summary>
        private static int _count = -1;
        private static int _skinCount = -1;

        /// <summary>
        /// Renderers that Lines turned off because their line crossed the ceiling, keyed by native
        /// pointer. Only these are turned back on, so lines the game hid itself stay hidden.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<
            nint, UnityEngine.Renderer> Overflow = new();
        /// <summary>
        /// Scratch list of dead keys, so Overflow is not changed while it is being enumerated.
        /// </summary>
        private static readonly System.Collections.Generic.List<nint> Back = new();
        private static bool _subscribed;

        /// <summary>
        /// Hooks GameLogAdded only once. Each new log line then resets _lastLine, which restarts
        /// the idle fade so fresh lines show at full strength.
        /// </summary>
        private static void Subscribe() {
                if (_subscribed) return;
                _subscribed = true;
                ForgeCore.GameHooks.GameLogAdded.After((_, _) =>
                        _lastLine = ForgeCore.Frame.UnscaledTime);
        }

        private static bool _typing;
        private static bool _idle;
        private static bool _failed;
        private static bool _missingLogged;
        private static float _alpha;
        private static float _last;
        private static float _lastLine;

        // The look a move without one of its own is drawn with.
        private static readonly ChatLook DefaultLook = new();

        /// <summary>
        /// Runs every frame from GameHud with the winning chat move, or null when none holds the
        /// chat: the chat then goes back where the game had it.
        /// </summary>
        internal static void Update(GameChatMove winner) {
                // No holder: undo every change, hide the plate and zero the fade, so a later
                // holder starts from the game's own chat.
                if (winner == null) {
                        PutBack();
                        _owner = null;
                        Plate = Idle = null;
                        _alpha = 0f;
                        if (_plate != null && _plate.Visible) _plate.Visible = false;
                        return;
                }
                Subscribe();
                float now = ForgeCore.Frame.UnscaledTime;
                if (!ReferenceEquals(winner, _owner)) {
                        // A new holder starts from the game's own chat, and its taking over counts
                        // as fresh activity, so the lines already there stay up for the idle time.
                        PutBack();
                        _owner = winner;
                        _lastLine = now;
                        _nextSkin = 0f;
                }
                // Looks the log up again on the interval, or at once if the old one is gone.
                // Comparing native pointers keeps a fresh wrapper for the same log from causing a
                // needless Attach and PutBack.
                if (now >= _nextCheck || _log == null || _log.WasCollected) {
                        _nextCheck = now + Recheck;
                        PUI_GameEventLog log = GuiManager.PlayerLayer?.m_gameEventLog;
                        if (log != null && log.WasCollected) log = null;
                        bool same = log == null
                                ? _log == null
                                : _log != null && !_log.WasCollected && _log.Pointer == log.Pointer;
                        if (!same) Attach(log);
                }
                // Nothing can be moved or measured without the log's rect, which Attach sets.
                if (_log == null || _rect == null) return;
                if (UnityEngine.Screen.width != _measuredWidth
                        || UnityEngine.Screen.height != _measuredHeight) Measure();
                // The slot is resized before its box is read, so this frame places the log against
                // the current height.
                Size(winner);
                HudElement hud = winner.Space.HudElement;
                bool docked = hud.State == LayoutState.Placed;
                HudBox slot = hud.Box;
                ChatLook look = winner.Look ?? DefaultLook;
                // The idle window holds once the typing plate has faded out, so lines do not drop
                // away while it is still drawn.
                _idle = !_typing && _alpha <= 0f;
                HudBox? plate = null;
                // Docked: move the log's corner onto the slot, then hide lines above a ceiling.
                // The ceiling holds look.IdleLines rows when idle and the whole slot otherwise.
                // The plate then spans from the kept top down to the input row.
                if (docked) {
                        Place(slot);
                        _top = Lines(_idle
                                ? ChatDockMath.IdleCeiling(slot, _row, _line, look.IdleLines)
                                : ChatDockMath.Ceiling(slot));
                        plate = ChatDockMath.Plate(slot, _top, _row);
                } else {
                        // Not placed: the log goes back where the game had it, and no plate or
                        // idle box is set.
                        PutBack();
                }
                Accent = winner.Accent;
                Il2CppSystem.Collections.Generic.List<PUI_GameEventLog_Item> items = _log.m_logItems;
                _count = items == null ? 0 : items.Count;
                // Reskins at most every 0.25 seconds, but at once when the line count changes, so
                // a new line is skinned on the frame it appears.
                if (docked && (now >= _nextSkin || _count != _skinCount)) {
                        _nextSkin = now + SkinRecheck;
                        _skinCount = _count;
                        // The kit's text units become HUD units by the kit text's scale, and HUD
                        // units become the log's own by one game line over its HUD height.
                        float local = _gameLine / _line;
                        ChatSkin.Apply(_log, look, Hud.TextScale * local, _gameLine, _row * local,
                                slot.Right - ChatDockMath.Pad);
                }
                // Typing shows every line in full; idle lines fade after the look's idle time.
                float factor = _typing ? 1f : ChatDockMath.IdleAlpha(now - _lastLine,
                        look.IdleSeconds, look.IdleOpacity);
                // Fade writes each line's alpha and returns the strongest one still visible. A
                // result of 0 means nothing idle is left to back.
                float shown = ChatSkin.Fade(factor);
                IdleAlpha = shown;
                Idle = _idle && shown > 0f ? plate : null;
                Focus(plate, docked);
        }

        /// <summary>
        /// Drops the log and rect so the next Update attaches again. Clearing _owner makes the next
        /// winner count as a new holder.
        /// </summary>
        internal static void Reset() {
                PutBack();
                _owner = null;
                _log = null;
                _rect = null;
        }

        /// <summary>
        /// Restores the old log before switching, so its move and skin are not left behind. An
        /// empty log clears rect and camera, and _home falls back to default.
        /// </summary>
        private static void Attach(PUI_GameEventLog log) {
                PutBack();
                _log = log;
                _rect = log?.transform.TryCast<UnityEngine.RectTransform>();
                _camera = log == null ? null : NativeUi.CameraFor(log.transform);
                _home = _rect == null
                        ? default
                        : _rect.localPosition;
                _measuredWidth = _measuredHeight = 0;
                // Logged only once per run, however many times a rect-less log is attached.
                if (log != null && _rect == null && !_missingLogged) {
                        _missingLogged = true;
                        Plugin.Error("ui-games-chat-box-has-no-rect",
                                "The game's chat box has no rect: it is neither docked nor lit.");
                }
        }

        /// <summary>
        /// Turns the overflow lines back on and restores the skin every time. The rect is only
        /// moved back if Place moved it.
        /// </summary>
        private static void PutBack() {
                ShowOverflow();
                ChatSkin.Restore();
                // -1 makes the next docked frame reskin, since the skin was just removed.
                _count = _skinCount = -1;
                if (!_moved) return;
                _moved = false;
                if (_rect != null && !_rect.WasCollected) {
                        _rect.localPosition = _home;
                }
        }

        /// <summary>
        /// Maps a world point to HUD units through the log's camera viewport. It returns false for
        /// points behind that camera. Without a live camera, the world point is read as screen
        /// pixels, for example x 960 on a 1920-wide screen gives a viewport x of 0.5.
        /// </summary>
        internal static bool ToHud(UnityEngine.Vector3 world, out float x, out float y) {
                float vx;
                float vy;
                if (_camera != null && !_camera.WasCollected) {
                        UnityEngine.Vector3 v = _camera.WorldToViewportPoint(world);
                        if (v.z <= 0f) {
                                x = y = 0f;
                                return false;
                        }
                        vx = v.x;
                        vy = v.y;
                } else {
                        vx = world.x / UnityEngine.Screen.width;
                        vy = world.y / UnityEngine.Screen.height;
                }
                return HudScreen.FromViewport(vx, vy, out x, out y);
        }

        /// <summary>
        /// Projects the rect's bottom-left corner, and a point one game line above it, into HUD
        /// units to find the HUD height of a line. Example: a 20-unit game line spanning 10 HUD
        /// units gives a band of 25 × 10 / 20 = 12.5 HUD. If the item align transform sits more
        /// than 1 above the corner, that distance becomes the band instead.
        /// </summary>
        private static void Measure() {
                if (_rect == null || _log == null) return;
                UnityEngine.Rect local = _rect.rect;
                _gameLine = _log.m_logItemHeight > 0f ? _log.m_logItemHeight : 20f;
                float tx, ty1, ty2;
                if (!ToHud(_rect.TransformPoint(
                            new UnityEngine.Vector3(local.xMin, local.yMin, 0f)),
                        out tx, out ty1)) return;
                if (!ToHud(_rect.TransformPoint(
                            new UnityEngine.Vector3(local.xMin, local.yMin + _gameLine, 0f)),
                        out tx, out ty2)) return;
                float line = ty2 - ty1;
                float band = 25f * line / _gameLine;
                UnityEngine.Transform align = _log.m_itemAlign;
                if (align != null && !align.WasCollected
                        && ToHud(align.position, out tx, out float topY)
                        && topY - ty1 > 1f) band = topY - ty1;
                // Out-of-range results keep the previous line and row heights rather than storing
                // a bad value.
                if (line > 1f && line < 200f) _line = line;
                if (band > 1f && band < 400f) _row = band;
                _measuredWidth = UnityEngine.Screen.width;
                _measuredHeight = UnityEngine.Screen.height;
        }

        /// <summary>
        /// Resizes only when height or width is off by more than half a unit, so a steady slot is
        /// not resized every frame.
        /// </summary>
        private static void Size(GameChatMove owner) {
                HudElement hud = owner.Space.HudElement;
                float height = ChatDockMath.SlotHeight(owner.Lines, _line, _row);
                HudSlot s = hud.Slot;
                if (System.Math.Abs(s.Height - height) > 0.5f
                        || System.Math.Abs(s.Width - owner.Width) > 0.5f)
                        hud.Resize(owner.Width, height);
        }

        /// <summary>
        /// Finds where the slot's corner falls in screen pixels, and where the rect's bottom-left
        /// corner is drawn now. It then shifts the rect's world position by the world-space
        /// difference between them. With a camera, the target is taken back to world space at the
        /// corner's own depth, so the log does not move in depth.
        /// </summary>
        private static void Place(HudBox slot) {
                if (_rect == null) return;
                (float left, float bottom) = ChatDockMath.Corner(slot);
                UnityEngine.Vector2 viewport;
                if (!HudScreen.ToViewport(new HudBox(left, bottom, left, bottom),
                        out viewport, out _)) return;
                UnityEngine.Rect local = _rect.rect;
                var measurePx = new UnityEngine.Vector2(
                        viewport.x * UnityEngine.Screen.width,
                        viewport.y * UnityEngine.Screen.height);
                UnityEngine.Vector3 cornerWorld = _rect.TransformPoint(
                        new UnityEngine.Vector3(local.xMin, local.yMin, 0f));
                UnityEngine.Camera cam = _camera != null && !_camera.WasCollected
                        ? _camera : null;
                UnityEngine.Vector3 cornerPx = cam != null
                        ? cam.WorldToScreenPoint(cornerWorld) : cornerWorld;
                // Set before the half-pixel early return, so PutBack restores _home even when the
                // log was already aligned.
                _moved = true;
                if (System.Math.Abs(cornerPx.x - measurePx.x) < 0.5f
                        && System.Math.Abs(cornerPx.y - measurePx.y) < 0.5f) return;
                UnityEngine.Vector3 targetWorld = cam != null
                        ? cam.ScreenToWorldPoint(new UnityEngine.Vector3(
                                measurePx.x, measurePx.y, cornerPx.z))
                        : new UnityEngine.Vector3(measurePx.x, measurePx.y, cornerWorld.z);
                _rect.position += targetWorld - cornerWorld;
        }

        /// <summary>
        /// For each active line, projects the point one game line above the item's origin into HUD
        /// units. Lines past the ceiling, as judged by ChatDockMath.Overflows, get their text
        /// renderer turned off, and lines back under it are turned on again. It returns the highest
        /// kept point. With no kept line it returns the rect's bottom corner, or 0 if that cannot
        /// be projected.
        /// </summary>
        private static float Lines(float ceiling) {
                float bottom = float.MinValue;
                Il2CppSystem.Collections.Generic.List<PUI_GameEventLog_Item> all =
                        _log?.m_logItems;
                if (all != null) {
                        for (int i = 0; i < all.Count; i++) {
                                PUI_GameEventLog_Item item = all[i];
                                if (item == null || item.WasCollected
                                        || !item.gameObject.activeInHierarchy) continue;
                                if (!ToHud(item.transform.TransformPoint(
                                        new UnityEngine.Vector3(0f, _gameLine, 0f)),
                                        out _, out float lineBottom)) continue;
                                bool overflows = ChatDockMath.Overflows(ceiling, lineBottom);
                                TMPro.TextMeshPro lineText = item.m_text;
                                UnityEngine.Renderer rend = lineText != null
                                        && !lineText.WasCollected ? lineText.renderer : null;
                                if (rend != null) {
                                        var p = rend.Pointer;
                                        if (overflows) {
                                                if (rend.enabled) {
                                                        rend.enabled = false;
                                                        Overflow[p] = rend;
                                                }
                                        } else if (Overflow.Remove(p)) rend.enabled = true;
                                }
                                // Only kept lines count toward the top, so a hidden line never
                                // stretches the plate.
                                if (!overflows && lineBottom > bottom) bottom = lineBottom;
                        }
                }
                // Drops renderers that have been collected, so the dictionary does not hold dead
                // entries.
                Back.Clear();
                foreach (System.Collections.Generic.KeyValuePair<nint,
                        UnityEngine.Renderer> o in Overflow)
                        if (o.Value == null || o.Value.WasCollected) Back.Add(o.Key);
                for (int i = 0; i < Back.Count; i++) Overflow.Remove(Back[i]);
                if (bottom > float.MinValue) return bottom;
                if (_rect == null || !ToHud(
                        _rect.TransformPoint(
                                new UnityEngine.Vector3(
                                        _rect.rect.xMin, _rect.rect.yMin, 0f)),
                        out _, out float at)) return 0f;
                return at;
        }

        /// <summary>
        /// Turns every live hidden line back on and forgets them all.
        /// </summary>
        private static void ShowOverflow() {
                foreach (UnityEngine.Renderer r in Overflow.Values)
                        if (r != null && !r.WasCollected) r.enabled = true;
                Overflow.Clear();
        }

        /// <summary>
        /// Typing needs the level state, HUD focus and the game's chat mode all at once. The first
        /// call uses a delta of 0, because _last starts at 0. Once _failed is set, Focus never runs
        /// again.
        /// </summary>
        private static void Focus(HudBox? moved, bool docked) {
                if (_failed) return;
                bool typing = GameStateManager.CurrentStateName
                        == eGameStateName.InLevel && !HudFocus.Away
                        && PlayerChatManager.InChatMode;
                float now = ForgeCore.Frame.UnscaledTime;
                float delta = _last > 0f ? now - _last : 0f;
                _last = now;
                if (typing != _typing) {
                        _typing = typing;
                        // Leaving typing restarts the idle timer, so the lines just typed stay up
                        // for the idle time.
                        if (!typing) _lastLine = now;
                }
                _alpha = ChatDockMath.Fade(_alpha, typing, delta);
                // Fully faded and nothing idle to back: the plate is hidden and not created.
                if (_alpha <= 0f && !typing && Idle == null) {
                        Plate = null;
                        if (_plate != null && _plate.Visible) _plate.Visible = false;
                        return;
                }
                if (typing) KeepHudParentsOn();
                Plate = docked && (_alpha > 0f || typing) ? moved : null;
                if (_plate == null) {
                        // Created on first need only. If it cannot be added, _failed stops further
                        // attempts.
                        _plate = Hud.Add<ChatPlate>(ElementId, new ChatPlate(),
                                new HudSlot(HudRegion.World, 0, 0f, 0f, 0, 0f));
                        if (_plate == null) {
                                _failed = true;
                                return;
                        }
                }
                bool show = Plate != null || Idle != null;
                if (_plate.Visible != show) _plate.Visible = show;
        }

        /// <summary>
        /// Turns on each inactive ancestor of the Hud.List inventory's transform, up to the root.
        /// </summary>
        private static void KeepHudParentsOn() {
                PUI_Inventory inv = Hud.List;
                if (inv == null || inv.WasCollected) return;
                for (UnityEngine.Transform t = inv.transform; t != null && !t.WasCollected;
                        t = t.parent) {
                        UnityEngine.GameObject go = t.gameObject;
                        if (!go.activeSelf) go.SetActive(true);
                }
        }
}
