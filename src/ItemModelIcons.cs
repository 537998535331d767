using System;
using System.Collections.Generic;
using ForgeCore;
using GameData;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// Item icons portrayed from the item's own 3D model, taken once into an ordinary sprite and drawn from then
/// on like any other icon art. Each item is photographed once, on the first request after its model is
/// available, into a texture that nothing else owns, and kept for the session. Items whose holder carries no
/// renderer are photographed from a copy of their base model's prefab instead.
/// </summary>
public static class ItemModelIcons
{
    /// <summary>
    /// The picture is 496 by 160 pixels, about three times as wide as it is tall, and the
    /// orthographic size below is fitted to that shape.
    /// </summary>
    private const int Width = 0x1F0;
    private const int Height = 0xA0;
    /// <summary>
    /// Samples is the multisampling count of the temporary render target, while the camera's own
    /// MSAA stays off.
    /// </summary>
    private const int Samples = 4;

    // An otherwise-empty layer: the copied pieces and the camera live here, which keeps the picture to itself.
    private const int Layer = 31;

    // Framing: the space left around the model's extents on every side.
    private const float Margin = 1.1f;

    // How long a request waits for an item's own model before taking what is there (see Of).
    private const float ModelWaitSeconds = 10f;

    // Far away from the level, where the copied pieces are staged for the photograph.
    private static readonly Vector3 Stage = new Vector3(4000f, 4000f, 4000f);

    /// <summary>
    /// Keyed by the item data's persistent id, so every item sharing one data block shares one
    /// sprite. A null entry is kept too, so a failed photograph is not tried again.
    /// </summary>
    private static readonly Dictionary<uint, Sprite> Made = new Dictionary<uint, Sprite>();

    // When a request first found no model, per item, until the wait runs out.
    private static readonly Dictionary<uint, float> Waits = new Dictionary<uint, float>();

    public static Sprite Of(Item item)
    {
        // WasCollected means the managed wrapper's native object is gone, so touching its members
        // would fail.
        if (item == null || item.WasCollected)
        {
            return null;
        }

        ItemDataBlock data = item.ItemDataBlock;
        if (data == null)
        {
            return null;
        }

        uint id = data.persistentID;
        if (Made.TryGetValue(id, out Sprite kept))
        {
            // A kept sprite whose texture is gone is photographed again.
            if (kept == null || kept.texture != null)
            {
                return kept;
            }
        }

        string name = data.publicName ?? data.name ?? id.ToString();

        // An item whose model is not there yet is asked again later, until the wait runs out; after that
        // whatever is there is photographed.
        bool ready = HasModel(item);
        if (!ready)
        {
            // Only the first waiting request records a time, so the ten seconds count from that
            // first request and not from the latest one.
            if (!Waits.TryGetValue(id, out float waiting))
            {
                Waits[id] = waiting = Time.unscaledTime;
            }

            if (Time.unscaledTime - waiting < ModelWaitSeconds)
            {
                return null;
            }
        }

        Sprite sprite;
        try
        {
            sprite = Build(item, name);
        }
        catch (Exception error)
        {
            Plugin.Error("ui-item-model-icon", "Item model icon of '" + name + "' could not be rendered and is not drawn: " + error + " (" + Renderers(item) + ")");
            sprite = null;
        }

        // Dropped here whatever the outcome, so a later wait for the same id starts fresh.
        Waits.Remove(id);

        Made[id] = sprite;
        return sprite;
    }

    /// <summary>
    /// Whether an item has not been photographed yet and is still without a model to photograph.
    /// </summary>
    public static bool Waiting(Item item)
    {
        return item != null && !item.WasCollected && item.ItemDataBlock != null && !Made.ContainsKey(item.ItemDataBlock.persistentID) && !HasModel(item);
    }

    /// <summary>
    /// Whether an item actually has an object to portray, or a base model to portray from.
    /// </summary>
    private static bool HasModel(Item item)
    {
        // The holder's own renderers come first, and the base model's prefab is the fallback.
        // Build checks them in the same order.
        return HasRenderers(item.m_itemModelHolder != null ? item.m_itemModelHolder : item.transform) || item.BaseModel != null && item.BaseModel.Prefab != null;
    }

    private static bool HasRenderers(Transform root)
    {
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer != null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// What an item's own holder holds, renderer by renderer (kind, then total, enabled and with a mesh),
    /// for the error report.
    /// </summary>
    private static string Renderers(Item item)
    {
        try
        {
            Transform root = item.m_itemModelHolder != null ? item.m_itemModelHolder : item.transform;
            SortedDictionary<string, int[]> kinds = new SortedDictionary<string, int[]>(StringComparer.Ordinal);
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }

                SkinnedMeshRenderer skinned = renderer.TryCast<SkinnedMeshRenderer>();
                // TryCast is the interop way to test the native type; a C# "is" test would not see
                // it.
                string kind = skinned != null ? "SkinnedMeshRenderer" : renderer.TryCast<MeshRenderer>() != null ? "MeshRenderer" : "other";
                if (!kinds.TryGetValue(kind, out int[] counts))
                {
                    kinds[kind] = counts = new int[3];
                }
                counts[0]++;
                if (renderer.enabled)
                {
                    counts[1]++;
                }

                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                // A skinned renderer keeps its mesh on itself, and any other kind keeps it on a
                // MeshFilter beside it.
                if (skinned != null ? skinned.sharedMesh != null : filter != null && filter.sharedMesh != null)
                {
                    counts[2]++;
                }
            }

            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int[]> entry in kinds)
            {
                parts.Add(entry.Key + " total " + entry.Value[0] + " enabled " + entry.Value[1] + " with mesh " + entry.Value[2]);
            }
            return "holder " + (item.m_itemModelHolder != null ? "model" : "item") + ", children " + root.childCount + ", renderers " + (parts.Count == 0 ? "none" : string.Join(", ", parts));
        }
        catch (Exception error)
        {
            // The report must never throw from inside the catch in Of, so any failure here shrinks
            // to the error's type name.
            return "renderers unreadable: " + error.GetType().Name;
        }
    }

    private static Sprite Build(Item item, string name)
    {
        Transform holder = item.m_itemModelHolder != null ? item.m_itemModelHolder : item.transform;

        GameObject stage = new GameObject("ForgeUI item icon stage")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        // The hold parent is inactive, so the instantiated prefab never wakes up: no Awake or
        // OnEnable runs before its scripts are destroyed.
        GameObject hold = new GameObject("ForgeUI item icon hold")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        hold.SetActive(false);

        GameObject clone = null;
        try
        {
            stage.transform.position = Stage;

            Transform source = holder;
            if (!HasRenderers(holder) && item.BaseModel != null && item.BaseModel.Prefab != null)
            {
                clone = UnityEngine.Object.Instantiate(item.BaseModel.Prefab, hold.transform);
                clone.name = "ForgeUI item icon model " + name;
                // Its scripts are removed so nothing from the game logic runs on the copy while it
                // exists.
                foreach (MonoBehaviour script in clone.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (script != null)
                    {
                        UnityEngine.Object.DestroyImmediate(script);
                    }
                }

                source = clone.transform;
            }

            // Every piece is copied onto the stage where it stands relative to its holder.
            Matrix4x4 intoStage = clone != null ? stage.transform.worldToLocalMatrix : holder.worldToLocalMatrix;
            Bounds frame = default;
            int pieces = 0;
            int shadow = 0;
            int off = 0;
            int bare = 0;
            // Only MeshRenderers are copied. Skinned pieces are counted nowhere, so a model that
            // is only skinned ends in the exception below.
            foreach (MeshRenderer renderer in source.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }

                // Shadow-only pieces are invisible in a normal view, so they would only enlarge
                // the frame.
                if (renderer.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
                {
                    shadow++;
                    continue;
                }

                // A piece switched off anywhere below the model's root is not shown.
                if (!ActiveUnder(renderer.transform, source))
                {
                    off++;
                    continue;
                }

                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null || renderer.sharedMaterial == null)
                {
                    bare++;
                    continue;
                }

                GameObject part = new GameObject("part")
                {
                    layer = Layer
                };
                part.hideFlags = HideFlags.HideAndDontSave;
                // Holder space, then the renderer's own world matrix. Position, rotation and lossy
                // scale are taken apart again, so shear in the hierarchy is lost.
                Matrix4x4 local = intoStage * renderer.transform.localToWorldMatrix;
                Transform t = part.transform;
                t.SetParent(stage.transform, false);
                t.localPosition = local.GetColumn(3);
                t.localRotation = local.rotation;
                t.localScale = local.lossyScale;

                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer copy = part.AddComponent<MeshRenderer>();
                copy.sharedMaterials = renderer.sharedMaterials;

                // Every copy shares the game's own materials; nothing in the picture casts or receives shadows.
                copy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                copy.receiveShadows = false;

                // The first piece sets the bounds. Encapsulating onto the default bounds would
                // wrongly drag the origin in.
                if (pieces++ == 0)
                {
                    frame = copy.bounds;
                }
                else
                {
                    frame.Encapsulate(copy.bounds);
                }
            }

            if (pieces == 0)
            {
                throw new InvalidOperationException("the item's model has no visible mesh (shadow-only " + shadow + ", switched off " + off + ", no mesh or material " + bare + ")");
            }

            return Photograph(stage, frame, name);
        }
        finally
        {
            // Runs on success and on throw alike, so no staged object survives a failed
            // photograph.
            UnityEngine.Object.DestroyImmediate(hold);
            UnityEngine.Object.DestroyImmediate(stage);
        }
    }

    /// <summary>
    /// Whether a renderer and every level above it, up to the model's own root, is switched on.
    /// </summary>
    private static bool ActiveUnder(Transform t, Transform holder)
    {
        for (Transform p = t; p != null && p != holder; p = p.parent)
        {
            if (!p.gameObject.activeSelf)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The stage's pieces through one orthographic camera on their own layer, rendered over a black and then a
    /// white ground and combined into straight (non-premultiplied) alpha on a new texture.
    /// </summary>
    private static Sprite Photograph(GameObject stage, Bounds frame, string name)
    {
        GameObject rig = new GameObject("ForgeUI item icon rig")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        RenderTexture target = null;

        // ReadPixels in Shot switches the active render target, so the caller's target is put back
        // in the finally.
        RenderTexture restore = RenderTexture.active;
        try
        {
            // Two directional lights without shadows, seeing only the stage's layer.
            const int onlyStageLayer = int.MinValue;
            GameObject key = new GameObject("key") { layer = Layer };
            key.transform.SetParent(rig.transform, false);
            Light keyLight = key.AddComponent<Light>();
            keyLight.type = LightType.Directional;
            keyLight.shadows = LightShadows.None;
            keyLight.cullingMask = onlyStageLayer;
            keyLight.intensity = 1.1f;

            GameObject fill = new GameObject("fill") { layer = Layer };
            fill.transform.SetParent(rig.transform, false);
            Light fillLight = fill.AddComponent<Light>();
            fillLight.type = LightType.Directional;
            fillLight.shadows = LightShadows.None;
            fillLight.cullingMask = onlyStageLayer;
            fillLight.intensity = 0.45f;

            Camera camera = rig.AddComponent<Camera>();
            // Disabled, so the camera renders only when Shot calls Render explicitly, never on its
            // own each frame.
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.cullingMask = onlyStageLayer;
            camera.orthographic = true;
            camera.allowHDR = false;
            camera.allowMSAA = false;
            camera.nearClipPlane = 0.01f;
            camera.farClipPlane = 100f;

            // Framing: the model's axes sorted by extent; the shortest is the depth, the next the up axis,
            // the longest runs across the picture.
            Vector3 extents = frame.extents;
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            int[] order = { 0, 1, 2 };
            // Example: extents (0.1, 0.5, 2) give depth along x, up along y, and the picture's
            // width along z.
            Array.Sort(order, (a, b) => extents[a].CompareTo(extents[b]));
            Vector3 depth = axes[order[0]];
            Vector3 up = axes[order[1]];
            Vector3 right = axes[order[2]];

            // Along the depth axis, tilted up and to the side, so the model reads as a solid.
            Vector3 toward = (depth + up * 0.45f - right * 0.35f).normalized;
            Vector3 center = frame.center;

            Transform cameraT = camera.transform;
            // Twenty units back, within the far plane of 100. The framing only works for models
            // whose depth extent keeps them inside that.
            cameraT.position = center + toward * 20f;
            cameraT.rotation = Quaternion.LookRotation(-toward, up);

            // The lights are aimed along the camera's own axes.
            key.transform.rotation = Quaternion.LookRotation(cameraT.forward + cameraT.up * -0.5f + cameraT.right * 0.6f, cameraT.up);
            fill.transform.rotation = Quaternion.LookRotation(cameraT.forward + cameraT.up * 0.2f - cameraT.right * 0.8f, cameraT.up);

            // The frame's corners as the camera sees them decide the orthographic size.
            float half = 0f;
            float rise = 0f;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = frame.min + Vector3.Scale(frame.size, new Vector3(corner & 1, (corner >> 1) & 1, (corner >> 2) & 1)) - center;
                half = Math.Max(half, Math.Abs(Vector3.Dot(point, cameraT.right)));
                rise = Math.Max(rise, Math.Abs(Vector3.Dot(point, cameraT.up)));
            }

            // The size is half the visible height. The horizontal need is converted by height over
            // width, so with half = 3, that is 3 × 160 / 496 ≈ 0.97, and rise = 0.8 gives 0.97 ×
            // 1.1 ≈ 1.06.
            camera.orthographicSize = Math.Max(rise, half * Height / (float)Width) * Margin;

            target = RenderTexture.GetTemporary(Width, Height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB, Samples);
            camera.targetTexture = target;

            // Two shots: per pixel, alpha is how much less the white ground shows than the black one, and
            // color is the black shot over that alpha. A pixel nothing covers stays all zero.
            Color32[] shotBlack = Shot(camera, target, Color.black);
            Color32[] shotWhite = Shot(camera, target, Color.white);
            Color32[] pixels = new Color32[shotBlack.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 under = shotBlack[i];
                Color32 over = shotWhite[i];
                // Example: black shot (100,50,0) and white shot (155,105,55) give a difference of
                // 165 out of 765, so coverage ≈ 0.78.
                float coverage = Math.Clamp(1f - (over.r - under.r + (over.g - under.g) + (over.b - under.b)) / 765f, 0f, 1f);
                // Nearly bare pixels are left fully transparent, which also keeps Channel from
                // dividing by a near-zero coverage.
                if (coverage < 0.02f)
                {
                    continue;
                }

                pixels[i] = new Color32(Channel(under.r, coverage), Channel(under.g, coverage), Channel(under.b, coverage), (byte)Math.Round(coverage * 255f));
            }

            Texture2D texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
            {
                name = "ForgeUI item " + name,
                hideFlags = HideFlags.HideAndDontSave
            };
            Il2CppArrays.Upload(texture, pixels);
            // The second argument frees the CPU copy, so the texture cannot be read back
            // afterwards.
            texture.Apply(false, true);

            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, Width, Height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
        finally
        {
            RenderTexture.active = restore;
            if (target != null)
            {
                RenderTexture.ReleaseTemporary(target);
            }

            UnityEngine.Object.DestroyImmediate(rig);
        }
    }

    private static byte Channel(byte value, float coverage)
    {
        // Rounding can push a value past 255, so it is capped at 255.
        return (byte)Math.Min(255d, Math.Round(value / coverage));
    }

    private static Color32[] Shot(Camera cam, RenderTexture target, Color background)
    {
        cam.backgroundColor = background;
        cam.Render();
        // Must come after Render and before ReadPixels, which reads from whatever target is
        // active.
        RenderTexture.active = target;

        // The render target is read into a temporary texture, then into a managed array.
        Texture2D readback = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        try
        {
            readback.ReadPixels(new Rect(0f, 0f, Width, Height), 0, 0, false);
            return Il2CppArrays.ToManaged(readback.GetPixels32());
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(readback);
        }
    }
}
