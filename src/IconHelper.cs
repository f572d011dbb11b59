/*
 * Supplies a build-menu sprite for each ramp variant by trying three sources in turn: a PNG file
 * from an icons folder, then an off-screen capture of a stripped clone of the ramp prefab, then
 * the vanilla wood_floor piece icon. CreateAngledPieceIcon drives that order. Captures go through
 * RenderTopDeckIcon, which gets its clone from BuildIconOnlyClone and destroys it afterwards.
 * Captured sprites are cached per slope label under a lock, so a rotated variant reuses the sprite
 * already stored for its label. The wood_floor fallback is looked up once and kept, even when the
 * lookup finds nothing.
 */
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace WoodFloors2645;

/// <summary>
/// Provides piece icons for the ramps: a PNG override from the icons folder, else a capture of the
/// ramp's visual, else vanilla wood_floor's icon.
/// </summary>
internal static class IconHelper
{
    /// <summary>
    /// Serialises the cache check, render and store in CreateAngledPieceIcon so two callers cannot
    /// interleave them.
    /// </summary>
    private static readonly object RenderLock = new object();
    /// <summary>
    /// Keyed by RampVariant.Label (26, 45, 67), not by the computed angle. The first non-null
    /// sprite stored for a label stays, and that includes a fallback sprite returned by a failed
    /// capture.
    /// </summary>
    private static readonly Dictionary<int, Sprite> IconsByLabel = new Dictionary<int, Sprite>();
    private static Sprite _fallbackWoodFloorIcon;
    /// <summary>
    /// Set once the fallback lookup has run, so a null _fallbackWoodFloorIcon is a final answer
    /// rather than a reason to retry.
    /// </summary>
    private static bool _fallbackResolved;

    /// <summary>
    /// A PNG override wins whenever it loads. Otherwise the result is a cached or fresh capture,
    /// and a null prefab skips straight to the fallback. The result can be null when every source
    /// fails.
    /// </summary>
    internal static Sprite CreateAngledPieceIcon(GameObject prefab, RampVariant variant, string nameHint)
    {
        bool rotatedTexture = variant.Rotated;

        try
        {
            // A PNG failure is only logged and treated like a missing file, so the capture path
            // still runs.
            Sprite png = TryLoadPngOverride(variant.Label, rotatedTexture, nameHint);
            if (png != null)
                return png;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"PNG icon load failed for '{nameHint}': {ex.Message}");
        }

        if (prefab == null)
            return GetFallbackWoodFloorIcon();

        lock (RenderLock)
        {
            int label = variant.Label;

            // Only rotated variants read the cache. Variants lists the unrotated 26, 45 and 67
            // ramps first, so when for example Wood Ramp 45° (Rotated) asks, the 45 entry normally
            // already holds the unrotated capture.
            if (rotatedTexture && IconsByLabel.TryGetValue(label, out Sprite existing) && existing != null)
            {
                Plugin.Log.LogInfo(
                    $"Icon '{nameHint}': reuse {label}° sprite (rot90 icon matches " +
                    "non-rot; world grain yaw unchanged).");
                return existing;
            }

            // Unrotated variants always reach this render.
            Sprite sprite = RenderTopDeckIcon(prefab, variant.AngleDegrees, nameHint);
            // ContainsKey keeps the first sprite for a label; a later render for the same label is
            // returned but not stored.
            if (sprite != null && !IconsByLabel.ContainsKey(label))
                IconsByLabel[label] = sprite;
            return sprite;
        }
    }

    /// <summary>
    /// Captures the FloorVisual tilted by angleDegrees at 512x512; every failure path logs and
    /// returns the fallback. angleDegrees is atan2(Rise, 2 m): label 26 gives about 26.57°, label
    /// 45 gives 45°, and label 67 (rise 4 m) gives about 63.43°.
    /// </summary>
    private static Sprite RenderTopDeckIcon(GameObject prefab, float angleDegrees, string nameHint)
    {
        GameObject clone = null;
        try
        {
            // Works on a throwaway clone so the registered prefab keeps its components and pose.
            clone = BuildIconOnlyClone(prefab);
            if (clone == null)
            {
                Plugin.Log.LogWarning($"Icon clone failed for '{nameHint}'; using fallback.");
                return GetFallbackWoodFloorIcon();
            }

            Transform visual = clone.transform.Find("FloorVisual");
            if (visual == null)
            {
                Plugin.Log.LogWarning($"Icon visual missing for '{nameHint}'; using fallback.");
                return GetFallbackWoodFloorIcon();
            }

            // Icon only: pitch the visual by the slope angle; the world prefab is untouched.
            visual.localPosition = Vector3.zero;
            // The negative X angle sets the direction of the tilt; position is zeroed first so the
            // visual sits on the clone's origin.
            visual.localRotation = Quaternion.Euler(-angleDegrees, 0f, 0f);

            Plugin.Log.LogInfo(
                $"Icon '{nameHint}': capture visual pitch={angleDegrees:0.##}° " +
                "(icon-only; world prefab untouched).");

            // Isometric view, orbit pitched by half the slope angle, turned 180° about Y.
            const float iconFieldOfView = 0.5f;
            // For the 45 variant this is Euler(22.5, 0, 0); for 26 it is about 13.3°.
            Quaternion iconSlopeOrbitPitch = Quaternion.Euler(angleDegrees * 0.5f, 0f, 0f);
            Quaternion iconSlopeRotation = RenderManager.IsometricRotation * iconSlopeOrbitPitch
                * Quaternion.Euler(0f, 180f, 0f);

            // UseCache is off; reuse is handled by IconsByLabel instead.
            var request = new RenderManager.RenderRequest(clone)
            {
                Rotation = iconSlopeRotation,
                Width = 512,
                Height = 512,
                DistanceMultiplier = 1f,
                FieldOfView = iconFieldOfView,
                ParticleSimulationTime = -1f,
                UseCache = false
            };

            Sprite sprite = RenderManager.Instance.Render(request);
            if (sprite == null)
            {
                Plugin.Log.LogWarning($"RenderManager null for '{nameHint}'; using fallback.");
                return GetFallbackWoodFloorIcon();
            }

            // An empty or null hint keeps the name RenderManager gave the sprite.
            if (!string.IsNullOrEmpty(nameHint))
                sprite.name = nameHint;

            Plugin.Log.LogInfo(
                $"Rendered inclined top-deck icon '{nameHint}' " +
                $"(pitch={angleDegrees:0.##}°, cam=Iso*Euler({angleDegrees * 0.5f:0.#},0,0)*Y180, " +
                $"dist×={request.DistanceMultiplier}, {request.Width}px).");
            return sprite;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Icon render failed for '{nameHint}': {ex.Message}");
            return GetFallbackWoodFloorIcon();
        }
        finally
        {
            // Runs after success and after every fallback return, so the hidden clone does not
            // outlive the call. Destroy errors are swallowed so they cannot replace the returned
            // sprite.
            if (clone != null)
            {
                try { UnityEngine.Object.DestroyImmediate(clone); } catch { }
            }
        }
    }

    /// <summary>
    /// Any missing step (name, folder, file, bytes, decode) returns null so the caller falls
    /// through to a capture. Example: label 26, rotated, resolves to icons/wood_floor_26_rot90.png.
    /// </summary>
    private static Sprite TryLoadPngOverride(int label, bool rotateTexture90, string nameHint)
    {
        string fileName = BuildPngFileName(label, rotateTexture90);
        if (string.IsNullOrEmpty(fileName))
            return null;

        string dir = GetIconsDirectory();
        if (string.IsNullOrEmpty(dir))
            return null;

        string path = Path.Combine(dir, fileName);
        if (!File.Exists(path))
            return null;

        // Read errors are not caught here; they reach the try in CreateAngledPieceIcon.
        byte[] data = File.ReadAllBytes(path);
        if (data == null || data.Length == 0)
            return null;

        // A successful LoadImage resizes this texture to the image's own width and height, which
        // the Rect below then uses.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!TryLoadPngBytes(tex, data))
        {
            // Destroys the texture when decoding fails so no unused texture is left behind.
            UnityEngine.Object.Destroy(tex);
            Plugin.Log.LogWarning($"PNG override unreadable: {path}");
            return null;
        }

        // A non-null nameHint wins, even an empty one; only null falls back to the file name
        // without its extension.
        tex.name = nameHint ?? Path.GetFileNameWithoutExtension(fileName);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;

        // Uses the whole texture with a centred pivot at 100 pixels per unit.
        var sprite = Sprite.Create(
            tex,
            new Rect(0f, 0f, tex.width, tex.height),
            new Vector2(0.5f, 0.5f),
            100f);
        sprite.name = tex.name;

        Plugin.Log.LogInfo(
            $"Loaded custom icon PNG '{path}' ({tex.width}x{tex.height}).");
        return sprite;
    }

    /// <summary>
    /// Calls LoadImage through reflection. It first tries the static
    /// ImageConversion.LoadImage(Texture2D, byte[]) from the ImageConversionModule assembly, then
    /// an instance Texture2D.LoadImage(byte[]) if that type or method is not found. It returns
    /// false when neither exists, when decoding reports failure, or when the call throws.
    /// </summary>
    private static bool TryLoadPngBytes(Texture2D texture, byte[] pngBytes)
    {
        try
        {
            var imageConversion = Type.GetType(
                "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            if (imageConversion != null)
            {
                var load = imageConversion.GetMethod(
                    "LoadImage",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(Texture2D), typeof(byte[]) },
                    null);
                if (load != null)
                    return (bool)load.Invoke(null, new object[] { texture, pngBytes });
            }

            var method = typeof(Texture2D).GetMethod(
                "LoadImage",
                BindingFlags.Public | BindingFlags.Instance,
                null,
                new[] { typeof(byte[]) },
                null);
            if (method != null)
                return (bool)method.Invoke(texture, new object[] { pngBytes });
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"PNG decode failed: {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// Label 67 unrotated gives wood_floor_67.png; rotated gives wood_floor_67_rot90.png.
    /// </summary>
    private static string BuildPngFileName(int label, bool rotateTexture90)
    {
        string baseName = $"wood_floor_{label}";
        if (!rotateTexture90)
            return baseName + ".png";
        return baseName + "_rot90.png";
    }

    /// <summary>
    /// First choice is an icons folder beside the plugin's own file. If that is unavailable or
    /// throws, a fixed subfolder under BepInEx's plugin path is used, and the result is null only
    /// when both fail. The folder's existence is not checked here; the caller's File.Exists covers
    /// it.
    /// </summary>
    private static string GetIconsDirectory()
    {
        try
        {
            if (Plugin.Instance != null)
            {
                string loc = Plugin.Instance.Info.Location;
                if (!string.IsNullOrEmpty(loc))
                    return Path.Combine(Path.GetDirectoryName(loc) ?? string.Empty, "icons");
            }
        }
        catch
        {
        }

        try
        {
            string pluginPath = BepInEx.Paths.PluginPath;
            if (!string.IsNullOrEmpty(pluginPath))
                return Path.Combine(pluginPath, "BrareLia-WoodRamps", "icons");
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Icon-only clone of a ramp prefab that keeps just the meshes under FloorVisual.
    /// </summary>
    private static GameObject BuildIconOnlyClone(GameObject prefab)
    {
        // Overlays are found through WearNTear before the component sweep below destroys WearNTear
        // itself. The clone is hidden, not saved, placed at the origin and given unit scale.
        var clone = UnityEngine.Object.Instantiate(prefab);
        clone.name = prefab.name + "_IconOnly";
        clone.hideFlags = HideFlags.HideAndDontSave;
        clone.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        clone.transform.localScale = Vector3.one;

        // Snow / worn / broken / wet overlays of WearNTear are removed; the icon shows only FloorVisual.
        var wearOverlays = new List<GameObject>();
        var wnt = clone.GetComponent<WearNTear>();
        if (wnt != null)
        {
            // m_new is kept out: AddOverlay never queues it, any ancestor of it, the clone root or
            // an object named FloorVisual, since those hold the mesh the icon needs.
            var healthy = wnt.m_new;
            void AddOverlay(GameObject go)
            {
                if (go == null || go == clone || go == healthy)
                    return;
                if (healthy != null && healthy.transform.IsChildOf(go.transform))
                    return;
                if (go.name == "FloorVisual")
                    return;
                wearOverlays.Add(go);
            }

            AddOverlay(wnt.m_snow != null ? wnt.m_snow.gameObject : null);
            AddOverlay(wnt.m_snowWorn != null ? wnt.m_snowWorn.gameObject : null);
            AddOverlay(wnt.m_snowBroken != null ? wnt.m_snowBroken.gameObject : null);
            AddOverlay(wnt.m_worn);
            AddOverlay(wnt.m_broken);
            AddOverlay(wnt.m_wet);
        }

        // Destruction waits until collection is done. Destroying an ancestor can already have
        // removed a later entry, which then compares equal to null and is skipped.
        foreach (var overlay in wearOverlays)
        {
            if (overlay != null)
                UnityEngine.Object.DestroyImmediate(overlay);
        }

        // Strips every component except Transform, MeshFilter, MeshRenderer and
        // SkinnedMeshRenderer, including WearNTear and any colliders or scripts. A destroy that
        // throws is ignored and that component stays.
        foreach (var c in clone.GetComponentsInChildren<Component>(true))
        {
            if (c == null || c is Transform || c is MeshFilter || c is MeshRenderer
                || c is SkinnedMeshRenderer)
                continue;
            try { UnityEngine.Object.DestroyImmediate(c); } catch { }
        }

        // Find checks direct children only. Without FloorVisual there is nothing to render, so the
        // clone is destroyed and null sends the caller to the fallback.
        var visual = clone.transform.Find("FloorVisual");
        if (visual == null)
        {
            UnityEngine.Object.DestroyImmediate(clone);
            return null;
        }

        // Gathered into a list first so the hierarchy is not changed while it is being walked.
        var toDestroy = new List<GameObject>();
        for (int i = 0; i < clone.transform.childCount; i++)
        {
            var child = clone.transform.GetChild(i);
            if (child != null && child != visual)
                toDestroy.Add(child.gameObject);
        }

        // Worn/broken/snow/LOD meshes may also sit under FloorVisual.
        foreach (var t in visual.GetComponentsInChildren<Transform>(true))
        {
            if (t == null || t == visual)
                continue;
            string n = t.name ?? string.Empty;
            // The match is a case-insensitive substring, so names such as Plank_Worn or SnowCover
            // are removed. Wet only matches at the start of a name, and LOD0 meshes are kept.
            if (n.IndexOf("worn", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("broken", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("damage", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("lod1", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("lod2", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("lod3", StringComparison.OrdinalIgnoreCase) >= 0
                || n.Equals("wet", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("wet", StringComparison.OrdinalIgnoreCase))
            {
                toDestroy.Add(t.gameObject);
            }
        }

        foreach (var go in toDestroy)
        {
            if (go != null)
                UnityEngine.Object.DestroyImmediate(go);
        }

        // Only MeshRenderer counts; a visual holding nothing but SkinnedMeshRenderers is rejected
        // here.
        var renderers = visual.GetComponentsInChildren<MeshRenderer>(true);
        if (renderers == null || renderers.Length == 0)
        {
            UnityEngine.Object.DestroyImmediate(clone);
            return null;
        }

        // Renderers and their objects switched off in the prefab are turned back on so they appear
        // in the capture.
        foreach (var mr in renderers)
        {
            if (mr != null)
            {
                mr.enabled = true;
                mr.gameObject.SetActive(true);
            }
        }

        clone.SetActive(true);
        return clone;
    }

    /// <summary>
    /// Cached copy of vanilla wood_floor's piece icon, used only when the inclined capture fails.
    /// </summary>
    private static Sprite GetFallbackWoodFloorIcon()
    {
        // The flag is set before the lookup, so a null or failed result is returned on later calls
        // without another attempt.
        if (_fallbackResolved)
            return _fallbackWoodFloorIcon;

        _fallbackResolved = true;
        try
        {
            // Jotunn's PrefabManager is tried first and ZNetScene's registry second; the icon is
            // the m_icon of wood_floor's Piece component.
            GameObject vanilla = PrefabManager.Instance != null
                ? PrefabManager.Instance.GetPrefab("wood_floor")
                : null;
            if (vanilla == null && ZNetScene.instance != null)
                vanilla = ZNetScene.instance.GetPrefab("wood_floor");

            var piece = vanilla != null ? vanilla.GetComponent<Piece>() : null;
            _fallbackWoodFloorIcon = piece != null ? piece.m_icon : null;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Fallback wood_floor icon failed: {ex.Message}");
            _fallbackWoodFloorIcon = null;
        }

        return _fallbackWoodFloorIcon;
    }
}
