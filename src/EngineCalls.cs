/*
 * Resolves Unity's internal calls by name through IL2CPP and wraps them as plain static reads.
 * These cover transform position and rotation, renderer bounds, camera matrices, screen height and
 * a physics raycast. Prepare must succeed before the other methods are used. It resolves the
 * delegates once, caches the default physics scene handle, and keeps the first failure, so later
 * calls return false with the same reason without retrying. The bounds call is optional:
 * RendererTop reports false without it, while the other readers use their delegates unchecked.
 */
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The few engine reads the HUD cannot do through the proxy types: the calls the engine makes
/// internally for its own components, resolved by native symbol and read into plain C# values.
/// </summary>
internal static class EngineCalls
{
    /// <summary>
    /// Laid out sequentially so the native bounds call can write centre and then extents into it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BoundsData
    {
        public Vector3 Center;
        public Vector3 Extents;
    }

    /// <summary>
    /// Wraps the engine's scene handle so it can be passed by reference to the raycast call.
    /// </summary>
    private struct PhysicsSceneHandle
    {
        public int Handle;
    }

    private struct RayData
    {
        public Vector3 Origin;
        public Vector3 Direction;
    }

    private static ReadBounds? _bounds;
    private static ReadVector? _position;
    private static ReadQuaternion? _rotation;
    private static ReadMatrix? _view;
    private static ReadMatrix? _projection;
    private static ReadInt? _screenHeight;
    private static RaycastTest? _raycast;
    /// <summary>
    /// Filled once in Prepare and passed by reference to every raycast. _sceneRead keeps Blocked
    /// from using it before then.
    /// </summary>
    private static PhysicsSceneHandle _scene;
    private static bool _sceneRead;
    /// <summary>
    /// Set on the first failed resolve. From then on Prepare returns false with this text and never
    /// tries again.
    /// </summary>
    private static string? _failure;

    internal static bool Prepare(out string why)
    {
        // why holds the stored failure or an empty string, so it is assigned on every return path.
        why = _failure ?? "";

        if (_failure != null)
        {
            return false;
        }

        // _position serves as the done flag: it is resolved first and reset to null on failure.
        if (_position != null)
        {
            return true;
        }

        try
        {
            _position = IL2CPP.ResolveICall<ReadVector>("UnityEngine.Transform::get_position_Injected");
            _rotation = IL2CPP.ResolveICall<ReadQuaternion>("UnityEngine.Transform::get_rotation_Injected");
            _view = IL2CPP.ResolveICall<ReadMatrix>("UnityEngine.Camera::get_worldToCameraMatrix_Injected");
            _projection = IL2CPP.ResolveICall<ReadMatrix>("UnityEngine.Camera::get_projectionMatrix_Injected");
            _screenHeight = IL2CPP.ResolveICall<ReadInt>("UnityEngine.Screen::get_height");
            _raycast = IL2CPP.ResolveICall<RaycastTest>("UnityEngine.PhysicsScene::Internal_RaycastTest_Injected");
            // The scene handle is read immediately into _scene rather than kept as a delegate.
            IL2CPP.ResolveICall<ReadScene>("UnityEngine.Physics::get_defaultPhysicsScene_Injected")(out _scene);
            _sceneRead = true;

            // The bounds call is resolved on its own, so a missing one leaves the other calls working.
            try
            {
                _bounds = IL2CPP.ResolveICall<ReadBounds>("UnityEngine.Renderer::get_bounds_Injected");
            }
            catch (Exception error)
            {
                _bounds = null;
                Plugin.Error("ui-renderer-bounds-call-missing-so-enemy", "The renderer bounds call is missing, so enemy bars without limbs sit on the eyes: " + error);
            }
            return true;
        }
        catch (Exception error)
        {
            _position = null;

            // The assignment stores the error text in both _failure and why. The comparison with
            // null is then false, and that becomes the result.
            return (_failure = why = error.ToString()) == null;
        }
    }

    internal static Vector3 Position(UnityEngine.Transform t)
    {
        // Assumes Prepare succeeded. The transform's native pointer is passed straight to the
        // engine call.
        _position!(t.Pointer, out Vector3 value);

        return value;
    }

    internal static Quaternion Rotation(UnityEngine.Transform t)
    {
        _rotation!(t.Pointer, out Quaternion value);

        return value;
    }


    /// <summary>The topmost point of a renderer's bounds: its centre plus its extents along y.</summary>
    internal static bool RendererTop(UnityEngine.Renderer r, out float y)
    {
        // y is zero whenever false is returned.
        y = 0f;

        if (_bounds == null)
        {
            return false;
        }

        _bounds(r.Pointer, out BoundsData value);
        // For example, a centre y of 1.2 with extents y of 0.9 gives a top at 2.1.
        y = value.Center.y + value.Extents.y;

        return true;
    }

    internal static int ScreenHeight() => _screenHeight!();

    /// <summary>The camera's whole clip transform, the product of its world-to-camera and
    /// its projection matrices.</summary>
    internal static ClipTransform WorldToClip(Camera camera)
    {
        _view!(camera.Pointer, out Matrix4x4 view);
        _projection!(camera.Pointer, out Matrix4x4 proj);

        // Each Matrix4x4 is copied element by element, row by row, into the HUD's own
        // ClipTransform type.
        var viewClip = new ClipTransform(
            view.m00, view.m01, view.m02, view.m03,
            view.m10, view.m11, view.m12, view.m13,
            view.m20, view.m21, view.m22, view.m23,
            view.m30, view.m31, view.m32, view.m33);
        var projClip = new ClipTransform(
            proj.m00, proj.m01, proj.m02, proj.m03,
            proj.m10, proj.m11, proj.m12, proj.m13,
            proj.m20, proj.m21, proj.m22, proj.m23,
            proj.m30, proj.m31, proj.m32, proj.m33);

        // The two are combined into one transform, so a point goes from world to clip space in a
        // single step.
        return ClipTransform.Combine(in viewClip, in projClip);
    }

    internal static bool Blocked(Vector3 from, Vector3 to, int mask)
    {
        float x = to.x - from.x, y = to.y - from.y, z = to.z - from.z;
        float length = MathF.Sqrt((x * x) + (y * y) + (z * z));

        // Segments shorter than 0.01 count as not blocked, which also avoids dividing by a
        // near-zero length. A scene handle not yet read gives the same answer.
        if (length < 1e-2f || !_sceneRead)
        {
            return false;
        }

        // The direction is normalised and the distance passed separately. From (0,0,0) to (0,3,4)
        // gives length 5 and direction (0,0.6,0.8).
        var data = new RayData { Origin = from, Direction = new Vector3(x / length, y / length, z / length) };

        // True means the engine's raycast hit something on the mask's layers within the segment's
        // length.
        return _raycast!(ref _scene, ref data, length, mask, 1);
    }

    /// <summary>
    /// Cdecl signatures for the engine's internal calls. Each out parameter receives the value the
    /// engine writes.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReadVector(IntPtr self, out Vector3 value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReadScene(out PhysicsSceneHandle scene);

    /// <summary>
    /// The native boolean is one byte, so the return is marshalled as U1.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    private delegate bool RaycastTest(
        ref PhysicsSceneHandle scene, ref RayData ray, float maxDistance, int layerMask, int triggers);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReadQuaternion(IntPtr self, out Quaternion value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReadMatrix(IntPtr self, out Matrix4x4 value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReadBounds(IntPtr self, out BoundsData value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ReadInt();
}
