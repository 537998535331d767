// Stand-in for the Unity engine: the engine's internal calls that IL2CPP.ResolveICall hands out by
// name. Each takes the object's pointer (resolved through Il2CppObjectBase.FromPointer) and computes
// its value from the stand-in's own objects. The caller's own structs (bounds, ray, scene handle) are
// read and written through generic by-ref parameters of the same layout.
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

internal static class ICalls
{
#pragma warning disable CA2255 // The engine stand-in registers its calls when its assembly loads.
    [ModuleInitializer]
    internal static void Register()
    {
        Add("UnityEngine.Transform::get_position_Injected", nameof(TransformPosition));
        Add("UnityEngine.Transform::get_rotation_Injected", nameof(TransformRotation));
        Add("UnityEngine.Camera::get_worldToCameraMatrix_Injected", nameof(CameraWorldToCamera));
        Add("UnityEngine.Camera::get_projectionMatrix_Injected", nameof(CameraProjection));
        Add("UnityEngine.Screen::get_height", nameof(ScreenHeight));
        Add("UnityEngine.Physics::get_defaultPhysicsScene_Injected", nameof(DefaultPhysicsScene));
        Add("UnityEngine.PhysicsScene::Internal_RaycastTest_Injected", nameof(RaycastTest));
        Add("UnityEngine.Renderer::get_bounds_Injected", nameof(RendererBounds));
    }
#pragma warning restore CA2255

    private static void Add(string name, string method)
        => IL2CPP.RegisterICall(name, typeof(ICalls).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!);

    private static T Resolve<T>(IntPtr self) where T : class
        => Il2CppObjectBase.FromPointer(self) as T
           ?? throw new NullReferenceException($"No {typeof(T).Name} behind pointer 0x{self:X}.");

    // The caller's struct must have the layout of the engine's own.
    private static void Write<TOut, TValue>(out TOut target, TValue value) where TOut : struct where TValue : struct
    {
        if (Unsafe.SizeOf<TOut>() != Unsafe.SizeOf<TValue>())
            throw new ArgumentException($"{typeof(TOut).Name} does not have the layout of {typeof(TValue).Name}.");
        target = Unsafe.As<TValue, TOut>(ref value);
    }

    private static TValue Read<TIn, TValue>(ref TIn source) where TIn : struct where TValue : struct
    {
        if (Unsafe.SizeOf<TIn>() != Unsafe.SizeOf<TValue>())
            throw new ArgumentException($"{typeof(TIn).Name} does not have the layout of {typeof(TValue).Name}.");
        return Unsafe.As<TIn, TValue>(ref source);
    }

    private static void TransformPosition(IntPtr self, out Vector3 value) => value = Resolve<Transform>(self).position;

    private static void TransformRotation(IntPtr self, out Quaternion value) => value = Resolve<Transform>(self).rotation;

    private static void CameraWorldToCamera(IntPtr self, out Matrix4x4 value) => value = Resolve<Camera>(self).worldToCameraMatrix;

    private static void CameraProjection(IntPtr self, out Matrix4x4 value) => value = Resolve<Camera>(self).projectionMatrix;

    private static int ScreenHeight() => Screen.height;

    private static void DefaultPhysicsScene<TScene>(out TScene scene) where TScene : struct
        => Write(out scene, Physics.defaultPhysicsScene);

    private struct BoundsData
    {
        public Vector3 Center;
        public Vector3 Extents;
    }

#pragma warning disable CS0649 // Filled from the caller's struct.
    private struct RayData
    {
        public Vector3 Origin;
        public Vector3 Direction;
    }
#pragma warning restore CS0649

    private static void RendererBounds<TBounds>(IntPtr self, out TBounds value) where TBounds : struct
    {
        var bounds = Resolve<Renderer>(self).bounds;
        Write(out value, new BoundsData { Center = bounds.center, Extents = bounds.extents });
    }

    /// <summary>Whether the ray meets a collider (on the mask's layers) within the distance.</summary>
    private static bool RaycastTest<TScene, TRay>(ref TScene scene, ref TRay ray, float maxDistance, int layerMask, int queryTriggerInteraction)
        where TScene : struct where TRay : struct
    {
        // The scene argument is ignored in this stub: the ray goes to Physics.Raycast, whereas
        // Unity tests it against the PhysicsScene that was passed in.
        var data = Read<TRay, RayData>(ref ray);
        return Physics.Raycast(data.Origin, data.Direction, maxDistance, layerMask, (QueryTriggerInteraction)queryTriggerInteraction);
    }
}
