// Stand-in for the Unity engine: colliders keep their shape and work out their world bounds. The only
// physics is the engine's ray test (reached through IL2CPP.ResolveICall), against those bounds: no
// bodies, no simulation.
namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal = 0,
    Ignore = 1,
    Collide = 2,
}

public class Collider : Component
{
    public Collider()
    {
    }

    public bool enabled { get; set; } = true;

    public bool isTrigger { get; set; }

    /// <summary>The collider's shape in its own space.</summary>
    private protected virtual Bounds LocalBounds => new(Vector3.zero, Vector3.zero);

    /// <summary>The world axis-aligned box around the shape.</summary>
    public Bounds bounds => Geometry3.WorldBounds(LocalBounds, transform.localToWorldMatrix);
}

public sealed class BoxCollider : Collider
{
    public BoxCollider()
    {
    }

    public Vector3 center { get; set; }

    public Vector3 size { get; set; } = Vector3.one;

    private protected override Bounds LocalBounds => new(center, size);
}

/// <summary>The scene's physics handle (there is one scene).</summary>
internal struct PhysicsScene
{
    public int Handle;
}

internal static class Physics
{
    public static PhysicsScene defaultPhysicsScene => new() { Handle = 1 };

    /// <summary>Whether a ray meets an enabled collider on an active GameObject whose layer is in the
    /// mask, within maxDistance of the origin. Triggers count unless told to ignore them.</summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
    {
        if (direction.sqrMagnitude < 1e-12f) return false;
        var ray = new Ray(origin, direction);
        var triggers = query != QueryTriggerInteraction.Ignore;
        foreach (var collider in EngineHost.LiveObjects().OfType<Collider>())
        {
            if (!collider.enabled || (collider.isTrigger && !triggers)) continue;
            var go = collider.gameObject;
            if (go == null || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
            if (collider.bounds.IntersectRay(ray, out var distance) && distance <= maxDistance) return true;
        }
        return false;
    }
}

public class Collider2D : Behaviour
{
    public Collider2D()
    {
    }

    public Vector2 offset { get; set; }

    private protected virtual Vector2 LocalSize => Vector2.zero;

    /// <summary>The world box around the shape (no depth).</summary>
    public Bounds bounds
    {
        get
        {
            var local = new Bounds(new Vector3(offset.x, offset.y, 0f), new Vector3(LocalSize.x, LocalSize.y, 0f));
            return Geometry3.WorldBounds(local, transform.localToWorldMatrix);
        }
    }
}

public sealed class BoxCollider2D : Collider2D
{
    public BoxCollider2D()
    {
    }

    public Vector2 size { get; set; } = Vector2.one;

    private protected override Vector2 LocalSize => size;
}
