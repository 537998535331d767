// Stand-in for the Unity engine: Camera keeps its settings and works its view and projection matrices
// out of its transform and those settings (orthographic or perspective), and projects points with
// them. Render draws nothing.
namespace UnityEngine;

public enum CameraClearFlags
{
    Skybox = 1,
    SolidColor = 2,
    Depth = 3,
}

public sealed class Camera : Behaviour
{
    private float? _aspect;

    public Camera()
    {
    }

    public bool orthographic { get; set; }
    public float orthographicSize { get; set; } = 5f;
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public float depth { get; set; }
    public int cullingMask { get; set; } = -1;
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);
    public RenderTexture? targetTexture { get; set; }
    public bool allowHDR { get; set; } = true;
    public bool allowMSAA { get; set; } = true;
    public bool useOcclusionCulling { get; set; } = true;

    /// <summary>The viewport on the screen (or target texture), 0..1.</summary>
    public Rect rect { get; set; } = new(0f, 0f, 1f, 1f);

    /// <summary>The viewport in pixels of the screen, or of the target texture when there is one.</summary>
    public Rect pixelRect
    {
        get
        {
            float width = targetTexture != null ? targetTexture.width : Screen.width;
            float height = targetTexture != null ? targetTexture.height : Screen.height;
            var r = rect;
            return new Rect(r.x * width, r.y * height, r.width * width, r.height * height);
        }
    }

    /// <summary>Width over height of the viewport, unless set.</summary>
    public float aspect
    {
        get => _aspect ?? (pixelRect.height > 0f ? pixelRect.width / pixelRect.height : 1f);
        set => _aspect = value;
    }

    // ---- matrices ----

    /// <summary>World to camera space: the camera's place and rotation (scale ignored), looking down -z.</summary>
    public Matrix4x4 worldToCameraMatrix
        => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

    public Matrix4x4 projectionMatrix
    {
        get
        {
            if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            var halfHeight = orthographicSize;
            var halfWidth = halfHeight * aspect;
            return Matrix4x4.Ortho(-halfWidth, halfWidth, -halfHeight, halfHeight, nearClipPlane, farClipPlane);
        }
    }

    // ---- projection ----

    /// <summary>x, y in 0..1 across the viewport; z is the distance in front of the camera.</summary>
    public Vector3 WorldToViewportPoint(Vector3 position)
    {
        var view = worldToCameraMatrix.MultiplyPoint3x4(position);
        var clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
        var w = clip.w;
        if (MathF.Abs(w) < 1e-12f) w = 1e-12f;
        return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
    }

    public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

    public Vector3 ViewportToScreenPoint(Vector3 position)
    {
        var pixels = pixelRect;
        return new Vector3(pixels.x + position.x * pixels.width, pixels.y + position.y * pixels.height, position.z);
    }

    public Vector3 ScreenToViewportPoint(Vector3 position)
    {
        var pixels = pixelRect;
        return new Vector3((position.x - pixels.x) / pixels.width, (position.y - pixels.y) / pixels.height, position.z);
    }

    /// <summary>The world point at the viewport point, z in front of the camera.</summary>
    public Vector3 ViewportToWorldPoint(Vector3 position)
    {
        var (near, far) = ViewLine(position);
        var along = MathF.Abs(far.z - near.z) < 1e-12f ? 0f : (-position.z - near.z) / (far.z - near.z);
        return worldToCameraMatrix.inverse.MultiplyPoint3x4(near + (far - near) * along);
    }

    public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

    /// <summary>A ray from the near plane through the viewport point.</summary>
    public Ray ViewportPointToRay(Vector3 position)
    {
        var (near, far) = ViewLine(position);
        var toWorld = worldToCameraMatrix.inverse;
        var origin = toWorld.MultiplyPoint3x4(near);
        return new Ray(origin, toWorld.MultiplyPoint3x4(far) - origin);
    }

    // The camera-space points on the near and far planes seen at a viewport point.
    private (Vector3 Near, Vector3 Far) ViewLine(Vector3 viewport)
    {
        var unproject = projectionMatrix.inverse;
        var x = viewport.x * 2f - 1f;
        var y = viewport.y * 2f - 1f;
        return (unproject.MultiplyPoint(new Vector3(x, y, -1f)), unproject.MultiplyPoint(new Vector3(x, y, 1f)));
    }

    // ---- drawing (none) ----

    /// <summary>Nothing is drawn; the stand-in only counts the calls.</summary>
    public void Render() => RenderCount++;

    /// <summary>Stand-in only: how many times Render was called.</summary>
    public int RenderCount { get; private set; }

    /// <summary>Enabled cameras on active GameObjects, by depth.</summary>
    public static Camera[] allCameras
        => EngineHost.LiveObjects().OfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();
}
