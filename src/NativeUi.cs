using System;
using System.Globalization;
using System.Text;
using ForgeCore;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeUI;

internal static class NativeUi
{
    internal static void StripLocalization(GameObject root)
    {
        // Inactive children are included, so components on hidden parts are also removed.
        foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Destroyed entries compare equal to null and are skipped.
            if (behaviour == null || !behaviour.GetIl2CppType().Name.Contains("Localiz",
                    StringComparison.Ordinal))
            {
                continue;
            }

            // DestroyImmediate removes the component at once, so nothing of it runs before the
            // caller goes on.
            Object.DestroyImmediate(behaviour);
        }
    }

    // One line per object: what kind of components are on it and what makes it up.
    internal static string Structure(GameObject go)
    {
        StringBuilder builder = new("components [");
        foreach (Component component in go.GetComponents<Component>())
        {
            builder.Append(component == null ? "?" : component.GetIl2CppType().Name).Append(' ');
        }

        MeshRenderer renderer = go.GetComponent<MeshRenderer>();
        builder.Append("], materials ").Append(renderer != null ? renderer.sharedMaterials.Length : 0)
            .Append(", children [");
        for (int i = 0; i < go.transform.childCount; i++)
        {
            GameObject child = go.transform.GetChild(i).gameObject;
            builder.Append(child.name).Append(" (");
            foreach (Component component in child.GetComponents<Component>())
            {
                builder.Append(component == null ? "?" : component.GetIl2CppType().Name).Append(' ');
            }

            builder.Append(") ");
        }

        return builder.Append(']').ToString();
    }

    // SetText still runs the full rebuild when the text has not changed. A gauge calls this
    // every frame to hand its number to the text's own layout.
    internal static void SetText(TextMeshPro text, string value)
    {
        if (text.text != value)
        {
            text.SetText(value, true);
        }
    }

    // SetActive marks the hierarchy dirty even for a no-op, so it is only called on a change.
    internal static void SetActive(Component component, bool active)
    {
        if (component.gameObject.activeSelf != active)
        {
            component.gameObject.SetActive(active);
        }
    }

    internal static Sprite Build(string name, int width, int height, float pixelsPerUnit,
        Func<int, int, float> alpha)
    {
        // HideAndDontSave keeps the texture across scene loads; it is freed only by an explicit
        // destroy.
        Texture2D texture = new(width, height, TextureFormat.RGBA32, false)
        {
            name = name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        Color32[] pixels = new Color32[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Alpha is clamped before scaling, so values outside 0..1 become 0 or 255; 0.5
                // rounds to 128.
                pixels[y * width + x] = new Color32(255, 255, 255,
                    (byte)Math.Round(Math.Clamp(alpha(x, y), 0f, 1f) * 255));
            }
        }
        Il2CppArrays.Upload(texture, pixels);
        // Mipmaps are not rebuilt, and the second argument drops the CPU-side copy, so the pixels
        // cannot be read or edited afterwards.
        texture.Apply(false, true);

        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, width, height),
            new Vector2(0.5f, 0.5f), pixelsPerUnit);
        sprite.name = name;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    // A 9-sliced sprite: the corners keep their size while the edges and the middle stretch.
    internal static Sprite BuildSliced(string name, int size, float pixelsPerUnit, Vector4 border,
        Func<float, float, float> alpha)
    {
        Texture2D texture = new(size, size, TextureFormat.RGBA32, false)
        {
            name = name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        Color32[] pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Sampling at pixel centres (x+0.5, y+0.5) keeps the shape symmetric, so a left
                // and a right corner come out mirrored.
                pixels[y * size + x] = new Color32(255, 255, 255,
                    (byte)Math.Round(Math.Clamp(alpha(x + 0.5f, y + 0.5f), 0f, 1f) * 255));
            }
        }
        Il2CppArrays.Upload(texture, pixels);
        texture.Apply(false, true);

        // FullRect is needed for 9-slicing; border holds the corner sizes in pixels (left, bottom,
        // right, top).
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, size, size),
            new Vector2(0.5f, 0.5f), pixelsPerUnit, 0, SpriteMeshType.FullRect, border);
        sprite.name = name;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    // Signed distance to a triangle's boundary, positive inside. Edge distances ride the
    // winding order's sign, so nothing needs the points listed counter-clockwise.
    internal static float Triangle(Vector2 p, Vector2[] t)
    {
        float distance = float.MaxValue;
        // The sign of the cross product of the first two edges gives the winding: +1 or -1, or 0
        // for a degenerate triangle, which makes every edge distance zero.
        int sign = Math.Sign((t[1].x - t[0].x) * (t[2].y - t[0].y)
                           - (t[1].y - t[0].y) * (t[2].x - t[0].x));
        for (int i = 0; i < 3; i++)
        {
            Vector2 a = t[i];
            Vector2 edge = t[(i + 1) % 3] - a;
            // Cross product over edge length is the perpendicular distance to the edge's line; the
            // smallest of the three is the distance to the boundary. Example: triangle
            // (0,0),(4,0),(0,4) and p=(1,1) gives 1 from two edges.
            float side = sign * (edge.x * (p.y - a.y) - edge.y * (p.x - a.x)) / edge.magnitude;
            distance = Math.Min(distance, side);
        }

        return distance;
    }

    // The camera that renders this display: the one above it, else the one whose culling
    // mask takes the display's layer. The mask check matters - most cameras carry an
    // empty one, rendering nothing, and which of them `allCameras` lists first decides
    // whether anything draws the element at all.
    internal static Camera CameraFor(Transform t)
    {
        // The element and each parent are checked, so a camera on the element itself wins.
        for (Transform current = t; current != null; current = current.parent)
        {
            Camera camera = current.GetComponent<Camera>();
            if (camera != null)
            {
                return camera;
            }
        }

        // A layer index becomes a one-bit mask, e.g. layer 5 is 32, to test against culling masks.
        int mask = 1 << t.gameObject.layer;

        // The cameras under the game's own UI root are tried first.
        Transform root = GuiManager.Current != null ? GuiManager.Current.m_root : null;
        if (root != null)
        {
            foreach (Camera camera in root.GetComponentsInChildren<Camera>(true))
            {
                if ((camera.cullingMask & mask) != 0)
                {
                    return camera;
                }
            }
        }

        foreach (Camera camera in Camera.allCameras)
        {
            if ((camera.cullingMask & mask) != 0)
            {
                return camera;
            }
        }

        return null;
    }

    internal static string DrawnBy(Transform t)
    {
        Camera camera = CameraFor(t);
        return camera == null
            ? "no camera found for layer " + t.gameObject.layer
            : "camera " + camera.name + (camera.enabled ? " (enabled)" : " (disabled: rendered by the game's UI pass)")
              + ", layer " + t.gameObject.layer;
    }

    internal static string Describe(Component window)
    {
        if (window == null)
        {
            return "[gone]";
        }

        Transform t = window.transform;
        // Only renderers that are enabled and active in the hierarchy count as drawn; the total
        // counts all of them.
        int drawn = 0;
        Renderer[] renderers = window.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer r in renderers)
        {
            if (r.enabled && r.gameObject.activeInHierarchy)
            {
                drawn++;
            }
        }

        StringBuilder parents = new();
        // The parent path stops growing once it passes 120 characters, so deep hierarchies stay
        // readable in the log.
        for (Transform p = t.parent; p != null && parents.Length < 120; p = p.parent)
        {
            parents.Append('/').Append(p.name);
        }

        return "[" + window.gameObject.name + " active=" + window.gameObject.activeInHierarchy
               + " world=" + Vec(t.position) + " local=" + Vec(t.localPosition)
               + " scale=" + Vec(t.lossyScale)
               + " drawn=" + drawn + "/" + renderers.Length
               + " parents=" + parents + "]";
    }

    internal static string Vec(Vector3 v)
    {
        // Invariant culture keeps the decimal point a dot; "0.#" prints 1.25 as 1.3 and 2 as 2.
        return "(" + v.x.ToString("0.#", CultureInfo.InvariantCulture) + ", "
               + v.y.ToString("0.#", CultureInfo.InvariantCulture) + ", "
               + v.z.ToString("0.#", CultureInfo.InvariantCulture) + ")";
    }

    internal static string F(float v)
    {
        return v.ToString("0.#", CultureInfo.InvariantCulture);
    }
}
