/*
 * Keeps the HUD camera and the inventory list's plane, and maps points between the viewport, that
 * plane's local space and the world. Measure must run first: it finds the camera, stores the list
 * transform and plane that Project, FromViewport and ToViewport read, and passes a sample of the
 * view's centre and half extents to the sampler. Once the sampler is ready, Measure copies the
 * settled fit into the four public fields. WorldToHud reads those fields, so it answers false
 * until a settled fit has given HalfWidth a positive value. The HUD camera stays cached until it
 * is gone, and the world camera is cached for one frame.
 */
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// Measures the HUD camera's view on the inventory list's plane, and projects points
/// and bounds into and out of that plane.
/// </summary>
internal static class HudScreen
{
    /// <summary>
    /// The settled fit in the list's local space: the view's middle and half its width and height.
    /// These stay zero until Measure first succeeds.
    /// </summary>
    internal static float CentreX;
    internal static float CentreY;
    internal static float HalfWidth;
    internal static float HalfHeight;

    internal static int Version => Sampler.Version;

    /// <summary>The camera that draws the HUD, or null once it is gone.</summary>
    internal static Camera? Camera
    {
        get => _camera == null || _camera.WasCollected ? null : _camera;
    }

    internal static void Reset() => Sampler.Reset();

    /// <summary>Reads the camera's frame of the list and updates the fit.</summary>
    internal static bool Measure(PUI_Inventory list)
    {
        var camera = HudCamera(list);
        if (camera == null)
        {
            return false;
        }

        var listTransform = list.transform;
        _list = listTransform;
        _plane = new Plane(listTransform.forward, listTransform.position);

        // The key holds what changes the fit: screen size, the camera's orthographic size or field
        // of view, and the list's scale. The sampler receives it even on frames with no sample.
        var key = new ScreenKey(Screen.width, Screen.height,
            camera.orthographic ? camera.orthographicSize : camera.fieldOfView, listTransform.lossyScale.x);
        ScreenSample? sample = null;
        // Rays are cast only while the sampler is sampling, through the viewport's middle and the
        // middles of its four edges. If any ray misses the plane, this frame gives no sample. With
        // the side rays landing at x = -400 and 400, HalfWidth becomes 400.
        if (Sampler.Sampling
                && OnList(camera, 0.5f, 0.5f, out var centre, out var depth)
                && OnList(camera, 0f, 0.5f, out var left, out _)
                && OnList(camera, 1f, 0.5f, out var right, out _)
                && OnList(camera, 0.5f, 0f, out var bottom, out _)
                && OnList(camera, 0.5f, 1f, out var top, out _))
        {
            sample = new ScreenSample(centre.x, centre.y,
                Math.Abs(right.x - left.x) / 2f, Math.Abs(top.y - bottom.y) / 2f);
        }

        Sampler.Add(in key, sample);
        // Until the sampler reports ready, the public fields keep their last values and the caller
        // gets false.
        if (!Sampler.Ready)
        {
            return false;
        }

        var settled = Sampler.Settled;
        CentreX = settled.CentreX;
        CentreY = settled.CentreY;
        HalfWidth = settled.HalfWidth;
        HalfHeight = settled.HalfHeight;
        return true;
    }

    private static bool OnList(Camera camera, float vx, float vy, out Vector3 local, out float depth)
    {
        local = default;
        var ray = camera.ViewportPointToRay(new Vector3(vx, vy, 0f));
        // A ray parallel to the plane, one meeting it behind the camera, or one with a non-finite
        // depth gives no point.
        if (!_plane.Raycast(ray, out depth) || !float.IsFinite(depth) || depth <= 0f)
        {
            return false;
        }

        // The hit is returned in the list's own local space, which is the HUD space the other
        // methods use.
        local = _list!.InverseTransformPoint(ray.GetPoint(depth));
        return float.IsFinite(local.x) && float.IsFinite(local.y);
    }

    private static readonly ScreenSampler Sampler = new();
    private static Camera? _camera;
    private static float _nextScan;
    private static bool _missingLogged;
    private static Plane _plane;
    private static Transform? _list;

    /// <summary>Extends the bounds with one component's own screen area.</summary>
    internal static bool Project(Bounds bounds, ref float left, ref float bottom, ref float right, ref float top)
    {
        var camera = Camera;
        if (camera == null || _list == null)
        {
            return false;
        }

        var min = bounds.min;
        var max = bounds.max;
        // Bounds with no extent project to nothing.
        if (max.x - min.x <= 1e-6f && max.y - min.y <= 1e-6f)
        {
            return false;
        }

        var measured = false;
        // Each of the eight corners takes its x, y and z from min or max according to bits 0, 1
        // and 2 of i, so i = 5 gives (max.x, min.y, max.z). Corners behind the camera or off the
        // plane are skipped, and the loop gives false only when none lands.
        for (var i = 0; i < 8; i++)
        {
            var world = new Vector3(
                (i & 1) == 0 ? min.x : max.x,
                (i & 2) == 0 ? min.y : max.y,
                (i & 4) == 0 ? min.z : max.z);
            var viewport = camera.WorldToViewportPoint(world);
            if (viewport.z <= 0f || !OnList(camera, viewport.x, viewport.y, out var point, out _))
            {
                continue;
            }

            // The ref values are only ever widened, never reset, so several calls build up into
            // one box.
            left = Math.Min(left, point.x);
            right = Math.Max(right, point.x);
            bottom = Math.Min(bottom, point.y);
            top = Math.Max(top, point.y);
            measured = true;
        }

        return measured;
    }

    /// <summary>One viewport point on the list's plane, for a widget working out where something on screen lands.</summary>
    internal static bool FromViewport(float vx, float vy, out float x, out float y)
    {
        x = y = 0f;
        var camera = Camera;
        if (camera == null || _list == null || !OnList(camera, vx, vy, out var point, out _))
        {
            return false;
        }

        x = point.x;
        y = point.y;
        return true;
    }

    /// <summary>A screen rectangle as viewport coordinates, lower corner first.</summary>
    internal static bool ToViewport(HudBox box, out Vector2 low, out Vector2 high)
    {
        low = high = default;
        var camera = Camera;
        if (camera == null || _list == null)
        {
            return false;
        }

        // Both corners go from list-local space to the world, then to the viewport. Taking the min
        // and max on each axis keeps low below high even if the projection flips an axis.
        var a = camera.WorldToViewportPoint(_list.TransformPoint(new Vector3(box.Left, box.Bottom, 0f)));
        var b = camera.WorldToViewportPoint(_list.TransformPoint(new Vector3(box.Right, box.Top, 0f)));
        low = new Vector2(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        high = new Vector2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        return true;
    }

    /// <summary>
    /// A world position's place on the screen, in HUD space, through the world camera.
    /// <paramref name="behind"/> is true for a position behind the camera.
    /// </summary>
    internal static bool WorldToHud(HudElement element, Vector3 world, out Vector2 point, out bool behind)
    {
        point = default;
        behind = false;
        // HalfWidth stays zero until Measure settles a fit, and ViewportToHud scales by it.
        if (HalfWidth <= 0f)
        {
            return false;
        }

        var camera = WorldCamera();
        if (camera == null)
        {
            return false;
        }

        var viewport = camera.WorldToViewportPoint(world);
        // A negative viewport z marks a point behind the camera. The point is still mapped, and
        // the caller decides what to do with it.
        behind = viewport.z < 0f;
        var (x, y) = ScreenMath.ViewportToHud(viewport.x, viewport.y, HalfWidth, HalfHeight);
        point = new Vector2(x, y);
        return true;
    }

    private static int _worldCameraFrame = -1;

    internal static Camera? WorldCamera()
    {
        // Remembered for a frame, since every caller in a frame asks for it.
        var frame = UnityEngine.Time.frameCount;
        // Within one frame the cached camera is returned, even when it is null, unless it has been
        // collected. The next frame asks the players lookup again.
        if (_worldCameraFrame == frame && (_worldCamera == null || !_worldCamera.WasCollected))
        {
            return _worldCamera;
        }

        _worldCameraFrame = frame;
        return _worldCamera = ForgeCore.Players.WorldCamera();
    }

    private static Camera? _worldCamera;

    private static Camera? HudCamera(PUI_Inventory list)
    {
        // A live camera is returned without a rescan. Once it is gone, _camera is cleared and a
        // search runs at most once per Rescan seconds, with null returned in between.
        if (_camera != null && !_camera.WasCollected)
        {
            return _camera;
        }

        _camera = null;
        var now = Time.time;
        if (now < _nextScan)
        {
            return null;
        }

        _nextScan = now + HudScreen.Rescan;
        // A camera draws the list when its culling mask has the list's layer bit set, so layer 5
        // gives mask 32. Cameras under the GUI root, inactive ones included, are tried before
        // Camera.allCameras.
        var mask = 1 << list.gameObject.layer;
        var root = GuiManager.Current != null ? GuiManager.Current.m_root : null;
        if (root != null)
        {
            foreach (var camera in root.GetComponentsInChildren<Camera>(true))
            {
                if ((camera.cullingMask & mask) != 0)
                {
                    return Found(camera);
                }
            }
        }

        foreach (var camera in Camera.allCameras)
        {
            if ((camera.cullingMask & mask) != 0)
            {
                return Found(camera);
            }
        }

        // The missing-camera error is logged only once, and later failed scans stay silent.
        if (!_missingLogged)
        {
            _missingLogged = true;
            Plugin.Error(
                "ui-no-camera-draws-hud-layer-hud",
                $"No camera draws the HUD layer {list.gameObject.layer}; HUD elements stay off.");
        }

        return null;
    }

    private static Camera Found(Camera camera)
    {
        _camera = camera;
        return camera;
    }

    private const float Rescan = 1f;
}
