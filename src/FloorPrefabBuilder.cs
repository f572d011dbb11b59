/*
 * Turns a clone of the vanilla wood_floor prefab into a sloped ramp piece. CreateAngledFloor
 * clones and names the prefab. AngleVanillaFloor removes the clone's colliders, snap children and
 * child WearNTear components, then moves the remaining children under a child pitched by the
 * variant's angle. It rebuilds the plank meshes in each wear-state group, and the deck height this
 * returns places the box collider. Four corner snap points go on the pitched plane, and
 * FinalizePiece sets the Piece placement flags and workbench requirement. Material repair reads
 * wood_floor from the prefab manager or the scene, and uses a hidden instantiated probe as a last
 * resort.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace WoodFloors2645
{
    internal static class FloorPrefabBuilder
    {
        /// <summary>
        /// Names of the two children added under the prefab root: the pitched parent of the
        /// original visuals, and the pitched box collider.
        /// </summary>
        internal const string VisualChildName = "FloorVisual";
        internal const string ColliderChildName = "FloorCollider";
        /// <summary>
        /// The 2 m deck width, the collider width and the snap point X offsets all derive from this
        /// value.
        /// </summary>
        internal const float HalfSize = 1f; // 2 m x 2 m footprint space.
        /// <summary>
        /// Deck height returned when the plank deck cannot be rebuilt; the collider is then placed
        /// from this value.
        /// </summary>
        private const float DefaultDeckTop = 0.081f;
        /// <summary>
        /// Half of this thickness equals the 0.06 padding in BuildAngledCollider, so the collider's
        /// top face lands exactly on the deck top.
        /// </summary>
        private const float DeckThickness = 0.12f;

        /// <summary>
        /// Builds an incline from a clone of vanilla wood_floor. Each variant picks slope size + plank orientation.
        /// </summary>
        internal static GameObject CreateAngledFloor(RampVariant variant)
        {
            // When the clone fails, the error is logged and null is returned without any further
            // setup.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(variant.PieceName, "wood_floor");
            if (prefab == null)
            {
                Plugin.Log.LogError("Could not clone vanilla prefab 'wood_floor'.");
                return null;
            }

            prefab.name = variant.PieceName;
            AngleVanillaFloor(prefab, variant);
            FinalizePiece(prefab, variant.TokenName, variant.TokenDescription);
            // The root scale is set to one after every child is built, so the local sizes used for
            // planks, collider and snap points map one to one onto metres.
            prefab.transform.localScale = Vector3.one;
            return prefab;
        }

        /// <summary>
        /// Moves the clone's children under a pitched visual root, rebuilds the plank deck and
        /// adds the angled collider and corner snap points.
        /// </summary>
        private static void AngleVanillaFloor(GameObject prefab, RampVariant variant)
        {
            // Cleanup runs before the child list is captured. Removed snap objects are therefore
            // not moved under the visual root, and vanilla colliders are not left beside the
            // angled box added later.
            StripColliders(prefab);
            ClearSnapPointChildren(prefab);
            StripChildWearNTear(prefab);

            // The children are listed first because SetParent removes each one from the root,
            // which would shift the indices while looping over childCount.
            var originalChildren = new List<Transform>();
            for (int i = 0; i < prefab.transform.childCount; i++)
            {
                Transform child = prefab.transform.GetChild(i);
                if (child != null)
                    originalChildren.Add(child);
            }

            float angleDegrees = variant.AngleDegrees;
            float slopeLength = variant.SlopeLength;
            Quaternion pitch = Quaternion.Euler(angleDegrees, 0f, 0f);

            // Every original child moves under this pitched object, so the whole visual tilts
            // about local X. With a positive angle the −Z end rises, because (0, 0, −1) rotates to
            // a positive Y.
            GameObject visualRoot = new GameObject(VisualChildName);
            visualRoot.transform.SetParent(prefab.transform, false);
            visualRoot.transform.localPosition = Vector3.zero;
            visualRoot.transform.localRotation = pitch;
            visualRoot.transform.localScale = Vector3.one;

            foreach (Transform child in originalChildren)
            {
                if (child == null || child == visualRoot.transform)
                    continue;
                // Passing false keeps each child's local pose, so the child takes on the pitch
                // instead of staying flat in world space.
                child.SetParent(visualRoot.transform, false);
            }

            // Material repair runs before the deck rebuild, so plank templates read from the New
            // group copy the repaired materials.
            EnsureVanillaMaterialsIntact(visualRoot);
            float deckTop = BuildPlankDeck(prefab, variant);

            string plankNote = variant.Rotated ? ", planks across slope" : string.Empty;
            Plugin.Log.LogInfo(
                $"Wood ramp {variant.Label}: pitch {angleDegrees:0.##}° (−Z high), slope {slopeLength:0.###} m{plankNote}.");
            LogMaterialSummary(visualRoot, angleDegrees, variant.Rotated);

            // The collider and snap points sit directly under the root and get the same pitch
            // passed in, rather than inheriting it from the visual root.
            BuildAngledCollider(prefab, pitch, slopeLength, deckTop);
            BuildSnapPoints(prefab, pitch, slopeLength, angleDegrees);
            WearNTearHelper.ConfigureAndRefresh(prefab);
            PhysicsMaterialHelper.ApplyToObject(prefab);
        }

        /// <summary>
        /// Rebuilds plank deck per variant. For unrotated pieces, planks run along the slope;
        /// for rotated pieces, planks are laid across the slope in segments.
        /// Returns the deck top Y.
        /// </summary>
        private static float BuildPlankDeck(GameObject prefab, RampVariant variant)
        {
            // Planks are rebuilt inside the WearNTear state groups. Without a New group there is
            // no template, so the default deck height is returned and the cloned planks stay as
            // they are.
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            if (wnt == null || wnt.m_new == null)
            {
                Plugin.Log.LogWarning("Plank deck skipped: wood_floor clone has no WearNTear/New group.");
                return DefaultDeckTop;
            }

            // The New group's template is the fallback for groups whose own planks fail the
            // template filter.
            PlankTemplate template = FindPlankTemplate(wnt.m_new);
            if (template == null)
            {
                Plugin.Log.LogWarning("Plank deck skipped: no plank mesh found in wood_floor New group.");
                return DefaultDeckTop;
            }

            float slopeLength = variant.SlopeLength;
            const float deckWidth = HalfSize * 2f;
            float deckTop = DefaultDeckTop;
            bool captured = false;

            var groups = new List<GameObject>();
            // One GameObject may be assigned to several states; listing it once stops it from
            // being cleared and rebuilt twice. m_new is non-null here, so it is always first in
            // the list.
            foreach (GameObject g in new[] { wnt.m_new, wnt.m_worn, wnt.m_broken })
            {
                if (g != null && !groups.Contains(g))
                    groups.Add(g);
            }

            foreach (GameObject group in groups)
            {
                // The template is read before the group's children are destroyed. Its mesh and
                // materials are shared assets and stay valid after the plank objects are gone.
                PlankTemplate groupTemplate = FindPlankTemplate(group) ?? template;
                for (int i = group.transform.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.DestroyImmediate(group.transform.GetChild(i).gameObject);

                // Rotated variants get an extra 90° yaw, so each plank's long axis runs across the
                // slope.
                Quaternion plankRotation = variant.Rotated
                    ? Quaternion.Euler(0f, 90f, 0f) * groupTemplate.Rotation
                    : groupTemplate.Rotation;

                int segmentCount;
                float segmentStep;
                float segmentSizeX;
                float segmentSizeZ;

                // Rotated: segments are laid along the slope, each covering the full 2 m width.
                // Unrotated: segments are laid across the 2 m width, each covering the full slope
                // length. The count is the span divided by PlankWidth, rounded, with a minimum of
                // 1, and the step splits the span evenly. If the span is 4.4 plank widths, four
                // planks each 1.1 widths wide result.
                if (variant.Rotated)
                {
                    segmentCount = Mathf.Max(1, Mathf.RoundToInt(slopeLength / RampVariant.PlankWidth));
                    segmentStep = slopeLength / segmentCount;
                    segmentSizeX = deckWidth;
                    segmentSizeZ = segmentStep;
                }
                else
                {
                    segmentCount = Mathf.Max(1, Mathf.RoundToInt(deckWidth / RampVariant.PlankWidth));
                    segmentStep = deckWidth / segmentCount;
                    segmentSizeX = segmentStep;
                    segmentSizeZ = slopeLength;
                }

                // fitScale stretches the template mesh so it exactly covers one segment in X and
                // Z, while keeping the template's vertical scale.
                Vector3 fitScale = FitScale(groupTemplate, plankRotation, segmentSizeX, segmentSizeZ);
                // The scaled, rotated bounds centre is the offset of the mesh's visual centre from
                // its pivot.
                Vector3 scaledPivot = plankRotation * Vector3.Scale(groupTemplate.Mesh.bounds.center, fitScale);

                for (int seg = 0; seg < segmentCount; seg++)
                {
                    // Segment centres step out from one edge: with the 2 m width split into 4, the
                    // step is 0.5 and the centres are −0.75, −0.25, 0.25 and 0.75.
                    float along = variant.Rotated
                        ? -0.5f * slopeLength + segmentStep * (seg + 0.5f)
                        : -0.5f * deckWidth + segmentStep * (seg + 0.5f);

                    Vector3 pieceLocal = variant.Rotated
                        ? new Vector3(0f, groupTemplate.Y, along)
                        : new Vector3(along, groupTemplate.Y, 0f);

                    GameObject plank = new GameObject($"plank_{seg}")
                    {
                        layer = groupTemplate.Layer
                    };
                    plank.transform.SetParent(group.transform, false);
                    // Only the pivot's X and Z are subtracted, which centres the plank on its
                    // segment. The height stays at the template's Y, and the pivot's Y is added
                    // into the deck top instead.
                    plank.transform.localPosition = pieceLocal - new Vector3(scaledPivot.x, 0f, scaledPivot.z);
                    plank.transform.localRotation = plankRotation;
                    plank.transform.localScale = fitScale;

                    MeshFilter mf = plank.AddComponent<MeshFilter>();
                    mf.sharedMesh = groupTemplate.Mesh;
                    MeshRenderer mr = plank.AddComponent<MeshRenderer>();
                    mr.sharedMaterials = groupTemplate.Materials;
                }

                // The deck top is captured from the first group only, which is the New group. It
                // is the template Y plus the pivot Y plus the absolute vertical reach of each
                // rotated, scaled half-extent. For an unrotated template this reduces to Y plus
                // pivot Y plus the scaled half-height.
                if (!captured)
                {
                    Bounds meshBounds = groupTemplate.Mesh.bounds;
                    Vector3 halfExtentsScaled = Vector3.Scale(meshBounds.extents, fitScale);
                    float ex = Mathf.Abs((plankRotation * new Vector3(halfExtentsScaled.x, 0f, 0f)).y);
                    float ey = Mathf.Abs((plankRotation * new Vector3(0f, halfExtentsScaled.y, 0f)).y);
                    float ez = Mathf.Abs((plankRotation * new Vector3(0f, 0f, halfExtentsScaled.z)).y);
                    deckTop = groupTemplate.Y + scaledPivot.y + ex + ey + ez;
                    captured = true;
                }
            }

            LODGroup lod = prefab.GetComponent<LODGroup>();
            if (lod != null)
                UnityEngine.Object.DestroyImmediate(lod);

            // Snow overlays are stretched along Z by slopeLength over the 2 m width; a 2.83 m
            // slope gives a factor of 1.415. The set ensures that a renderer shared by several
            // states is scaled only once.
            var snowRenderers = new HashSet<MeshRenderer>();
            foreach (MeshRenderer snowMr in new[] { wnt.m_snow, wnt.m_snowWorn, wnt.m_snowBroken })
            {
                if (snowMr != null && snowRenderers.Add(snowMr))
                {
                    Vector3 scale = snowMr.transform.localScale;
                    scale.z *= slopeLength / deckWidth;
                    snowMr.transform.localScale = scale;
                }
            }

            return deckTop;
        }

        private sealed class PlankTemplate
        {
            internal Mesh Mesh;
            internal Material[] Materials;
            internal Quaternion Rotation;
            internal Vector3 Scale;
            internal float Y;
            internal int Layer;
        }

        /// <summary>
        /// Each mesh axis is rotated to see which deck axis it lies along. An axis mostly along X
        /// scales to sizeX over the mesh size, and one mostly along Z scales to sizeZ. An axis
        /// along Y keeps the template scale. A 1 m mesh axis mapped to Z with a 2.83 m segment
        /// scales by 2.83. The 0.0001 floor avoids division by zero on a flat mesh axis.
        /// </summary>
        private static Vector3 FitScale(PlankTemplate template, Quaternion rotation, float sizeX, float sizeZ)
        {
            Vector3 size = template.Mesh.bounds.size;
            Vector3 fit = template.Scale;

            for (int axis = 0; axis < 3; axis++)
            {
                Vector3 unit = Vector3.zero;
                unit[axis] = 1f;
                Vector3 worldAxis = rotation * unit;
                float span = Mathf.Max(size[axis], 0.0001f);

                if (Mathf.Abs(worldAxis.x) > 0.5f)
                    fit[axis] = sizeX / span;
                else if (Mathf.Abs(worldAxis.z) > 0.5f)
                    fit[axis] = sizeZ / span;
            }

            return fit;
        }
        /// <summary>
        /// Returns the first renderer whose name starts with plank, whose local scale falls in a
        /// narrow window around (0.1, 0.5, 2), and which has a mesh; it returns null when none
        /// match. Rotation and Y are made relative to the group, so planks built as group children
        /// repeat the template's pose.
        /// </summary>
        private static PlankTemplate FindPlankTemplate(GameObject group)
        {
            if (group == null)
                return null;

            MeshRenderer[] renderers = group.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer mr in renderers)
            {
                if (mr == null || !mr.name.StartsWith("plank", StringComparison.OrdinalIgnoreCase))
                    continue;

                Vector3 s = mr.transform.localScale;
                if (Mathf.Abs(s.x - 0.1f) > 0.03f)
                    continue;
                if (Mathf.Abs(s.y - 0.5f) > 0.1f)
                    continue;
                if (Mathf.Abs(s.z - 2f) > 0.2f)
                    continue;

                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null)
                    continue;

                Transform parent = group.transform;
                return new PlankTemplate
                {
                    Mesh = mf.sharedMesh,
                    Materials = mr.sharedMaterials,
                    Rotation = Quaternion.Inverse(parent.rotation) * mr.transform.rotation,
                    Scale = s,
                    Y = parent.InverseTransformPoint(mr.transform.position).y,
                    Layer = mr.gameObject.layer,
                };
            }

            return null;
        }

        /// <summary>
        /// Every collider in the clone, inactive ones included, is removed. The ramp's only
        /// collider is then the box added by BuildAngledCollider.
        /// </summary>
        private static void StripColliders(GameObject prefab)
        {
            Collider[] all = prefab.GetComponentsInChildren<Collider>(true);
            foreach (Collider c in all)
                UnityEngine.Object.DestroyImmediate(c);
        }

        /// <summary>
        /// Removes WearNTear from any descendant of the prefab root, keeping the one on the root itself.
        /// </summary>
        private static void StripChildWearNTear(GameObject prefab)
        {
            WearNTear[] all = prefab.GetComponentsInChildren<WearNTear>(true);
            foreach (WearNTear wnt in all)
            {
                if (wnt == null)
                    continue;
                // The root's WearNTear is kept because it holds the state group references that
                // BuildPlankDeck rebuilds.
                if (wnt.gameObject == prefab)
                    continue;
                UnityEngine.Object.DestroyImmediate(wnt);
            }
        }

        /// <summary>
        /// Removes clone child objects that look like vanilla snap-point fragments (name prefix
        /// snap_, HUD $hud_snappoint*, or the 'snappoint' tag). We add our own corner snap points
        /// later, so leftover vanilla snaps must not persist.
        /// </summary>
        private static void ClearSnapPointChildren(GameObject prefab)
        {
            // Top-level children are matched by name or tag, then every descendant is matched by
            // tag.
            var toDestroy = new List<GameObject>();
            for (int i = 0; i < prefab.transform.childCount; i++)
            {
                Transform child = prefab.transform.GetChild(i);
                if (child == null)
                    continue;
                string name = child.name;
                if (name.StartsWith("snap_", StringComparison.Ordinal) ||
                    name.StartsWith("$hud_snappoint", StringComparison.Ordinal) ||
                    child.CompareTag("snappoint"))
                {
                    toDestroy.Add(child.gameObject);
                }
            }

            Transform[] all = prefab.GetComponentsInChildren<Transform>(true);
            foreach (Transform t in all)
            {
                if (t == null || t == prefab.transform)
                    continue;
                try
                {
                    if (t.CompareTag("snappoint"))
                        toDestroy.Add(t.gameObject);
                }
                catch
                {
                    // Tag comparison failures are ignored.
                }
            }

            // A top-level child tagged snappoint is listed by both passes; Unity's null check
            // skips it the second time, after it has been destroyed.
            foreach (GameObject go in toDestroy)
            {
                if (go != null)
                    UnityEngine.Object.DestroyImmediate(go);
            }
        }

        /// <summary>
        /// If any renderer under the visual root lacks materials, replaces renderer materials
        /// with those of wood_floor.
        /// </summary>
        private static void EnsureVanillaMaterialsIntact(GameObject visualRoot)
        {
            if (visualRoot == null)
                return;

            MeshRenderer[] renderers = visualRoot.GetComponentsInChildren<MeshRenderer>(true);
            if (renderers == null || renderers.Length == 0)
            {
                Plugin.Log.LogWarning("Angled floor has no MeshRenderers after clone.");
                return;
            }

            bool needsRepair = false;
            foreach (MeshRenderer mr in renderers)
            {
                if (mr == null) continue;
                Material[] mats = mr.sharedMaterials;
                if (mats == null || mats.Length == 0 || HasNullMaterial(mats))
                {
                    needsRepair = true;
                    break;
                }
            }

            if (!needsRepair)
                return;

            // Vanilla materials are looked up only when at least one renderer has no materials or
            // a null slot.
            Material[][] vanillaMats = CaptureVanillaWoodFloorMaterials();
            if (vanillaMats == null || vanillaMats.Length == 0)
            {
                Plugin.Log.LogWarning("Could not capture wood_floor materials from a live probe; leaving clone materials as-is.");
                return;
            }

            // Renderers and captured material sets are paired by index, and renderers beyond the
            // shorter list keep their current materials. Clearing the property block removes
            // per-renderer overrides from the repaired renderers.
            int n = Mathf.Min(renderers.Length, vanillaMats.Length);
            for (int i = 0; i < n; i++)
            {
                if (renderers[i] == null || vanillaMats[i] == null || vanillaMats[i].Length == 0)
                    continue;
                renderers[i].sharedMaterials = vanillaMats[i];
                renderers[i].SetPropertyBlock(null);
            }

            Plugin.Log.LogInfo($"Copied wood_floor materials onto {n} MeshRenderer(s).");
        }

        private static bool HasNullMaterial(Material[] mats)
        {
            for (int j = 0; j < mats.Length; j++)
            {
                if (mats[j] == null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Looks up wood_floor through the prefab manager first, treating an exception as not
        /// found, then through the scene's prefab table. Materials are read straight from the
        /// prefab. Only if that yields nothing is a hidden copy instantiated with its ZNetView
        /// disabled; the copy is read and then destroyed in the finally block, even after an error.
        /// </summary>
        private static Material[][] CaptureVanillaWoodFloorMaterials()
        {
            GameObject source = null;
            try
            {
                source = PrefabManager.Instance != null
                    ? PrefabManager.Instance.GetPrefab("wood_floor")
                    : null;
            }
            catch
            {
                source = null;
            }

            if (source == null && ZNetScene.instance != null)
                source = ZNetScene.instance.GetPrefab("wood_floor");

            if (source == null)
                return null;

            Material[][] fromSource = CollectRendererMaterials(source, true);
            if (fromSource != null && fromSource.Length > 0)
                return fromSource;

            // Fall back to reading an instantiated copy.
            GameObject probe = null;
            try
            {
                probe = UnityEngine.Object.Instantiate(source);
                probe.name = "WoodRamps_MatProbe_wood_floor";
                probe.hideFlags = HideFlags.HideAndDontSave;
                probe.SetActive(true);

                ZNetView znv = probe.GetComponent<ZNetView>();
                if (znv != null)
                    znv.enabled = false;

                return CollectRendererMaterials(probe, true);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("wood_floor material probe failed: " + ex.Message);
                return null;
            }
            finally
            {
                if (probe != null)
                    UnityEngine.Object.DestroyImmediate(probe);
            }
        }

        private static Material[][] CollectRendererMaterials(GameObject root, bool requireNonNull)
        {
            if (root == null)
                return null;

            // Prefer the "New" state group; fall back to the whole root if it yields nothing.
            WearNTear wnt = root.GetComponent<WearNTear>();
            if (wnt != null && wnt.m_new != null)
            {
                Material[][] fromNew = CollectRendererMaterialsOn(wnt.m_new, requireNonNull);
                if (fromNew != null && fromNew.Length > 0)
                    return fromNew;
            }

            return CollectRendererMaterialsOn(root, requireNonNull);
        }

        private static Material[][] CollectRendererMaterialsOn(GameObject root, bool requireNonNull)
        {
            var list = new List<Material[]>();
            MeshRenderer[] renderers = root.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer renderer in renderers)
            {
                if (renderer == null)
                    continue;

                // Renderers whose names contain worn or broken are skipped, so only intact-state
                // materials are collected. Each kept array is copied into a new array.
                string rn = renderer.transform.name ?? string.Empty;
                if (rn.IndexOf("worn", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    rn.IndexOf("broken", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                Material[] mats = renderer.sharedMaterials;
                if (mats == null || mats.Length == 0)
                    continue;
                if (requireNonNull && HasNullMaterial(mats))
                    continue;

                var copy = new Material[mats.Length];
                for (int j = 0; j < mats.Length; j++)
                    copy[j] = mats[j];
                list.Add(copy);
            }

            // An empty result comes back as null, which the callers treat the same as a failed
            // lookup.
            return list.Count > 0 ? list.ToArray() : null;
        }

        /// <summary>
        /// Logging only: counts every renderer and every non-null material, and reports the first
        /// material and shader found.
        /// </summary>
        private static void LogMaterialSummary(GameObject visualRoot, float angleDegrees, bool rotateTexture90)
        {
            if (visualRoot == null)
                return;

            int rendererCount = 0;
            int materialCount = 0;
            string firstMat = "(none)";
            string firstShader = "(none)";

            foreach (MeshRenderer renderer in visualRoot.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer == null)
                    continue;
                rendererCount++;
                Material[] mats = renderer.sharedMaterials;
                if (mats == null)
                    continue;

                foreach (Material mat in mats)
                {
                    if (mat == null)
                        continue;
                    materialCount++;
                    if (firstMat == "(none)")
                    {
                        firstMat = mat.name;
                        firstShader = mat.shader != null ? mat.shader.name : "(null shader)";
                    }
                }
            }

            string rotNote = rotateTexture90 ? ", plank yaw 90°" : string.Empty;
            Plugin.Log.LogInfo(
                $"Wood floor {angleDegrees}° visuals{rotNote}: {rendererCount} MeshRenderer(s), {materialCount} material(s), " +
                $"first='{firstMat}' shader='{firstShader}'.");
        }

        /// <summary>
        /// The box gets the same pitch as the visuals. It is 2 m wide, DeckThickness tall and
        /// slopeLength long. Its centre sits at deckTop − 0.06 in the pitched frame, so its top
        /// face is exactly at deckTop, which is 0.081 when the deck was not rebuilt.
        /// </summary>
        private static void BuildAngledCollider(GameObject prefab, Quaternion pitch, float slopeLength, float deckTop)
        {
            const float colliderPadding = 0.06f;
            GameObject colliderObj = new GameObject(ColliderChildName);
            colliderObj.transform.SetParent(prefab.transform, false);
            colliderObj.transform.localPosition = Vector3.zero;
            colliderObj.transform.localRotation = pitch;
            colliderObj.transform.localScale = Vector3.one;
            colliderObj.layer = prefab.layer;

            // Tag the collider as "leaky"; a failure is logged and ignored.
            try { colliderObj.tag = "leaky"; }
            catch (Exception ex) { Plugin.Log.LogWarning($"Failed to tag FloorCollider as leaky: {ex.Message}"); }

            BoxCollider box = colliderObj.AddComponent<BoxCollider>();
            box.size = new Vector3(
                HalfSize * 2f,
                DeckThickness,
                slopeLength);
            box.center = new Vector3(0f, deckTop - colliderPadding, 0f);
        }

        /// <summary>
        /// Snap points lie on the pitched centre plane at Y 0, not on the deck top, and each corner
        /// is rotated by the pitch. At 45° with a 2.83 m slope, the high corner (1, 0, −1.414)
        /// becomes about (1, 1, −1), and the matching low corner becomes (1, −1, 1). A SnapRole
        /// records the end and side of each corner.
        /// </summary>
        private static void BuildSnapPoints(GameObject prefab, Quaternion pitch, float slopeLength, float angleDegrees)
        {
            float halfSlope = slopeLength * 0.5f;

            int snapCount = 0;
            void AddSnap(string hudName, SnapRole.End end, SnapRole.Lateral lateral, Vector3 unrotatedLocal)
            {
                GameObject child = new GameObject(hudName);
                child.transform.SetParent(prefab.transform, false);
                child.transform.localPosition = pitch * unrotatedLocal;
                child.transform.localRotation = Quaternion.identity;
                child.transform.localScale = Vector3.one;

                var role = child.AddComponent<SnapRole>();
                role.SlopeEnd = end;
                role.Side = lateral;

                // snapCount counts only the points whose tag was set, so the log reports how many
                // were tagged successfully.
                try
                {
                    child.tag = "snappoint";
                    snapCount++;
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"Failed to tag snappoint: {ex.Message}"); }
            }

            // High end corners (−Z), then low end corners (+Z).
            AddSnap("$hud_snappoint_top 1",    SnapRole.End.High, SnapRole.Lateral.L,
                new Vector3( HalfSize, 0f, -halfSlope));
            AddSnap("$hud_snappoint_top 2",    SnapRole.End.High, SnapRole.Lateral.R,
                new Vector3(-HalfSize, 0f, -halfSlope));
            AddSnap("$hud_snappoint_bottom 1", SnapRole.End.Low,  SnapRole.Lateral.L,
                new Vector3( HalfSize, 0f,  halfSlope));
            AddSnap("$hud_snappoint_bottom 2", SnapRole.End.Low,  SnapRole.Lateral.R,
                new Vector3(-HalfSize, 0f,  halfSlope));

            Plugin.Log.LogInfo($"Built {snapCount} corner snappoints for {angleDegrees:0.##}° ramp (thatch HUD names).");
        }

        /// <summary>
        /// Sets the name and description tokens and relaxes the placement restrictions. With
        /// RequireWorkbench on, the station is the workbench prefab's CraftingStation, or null when
        /// the manager, the prefab or the component is missing. With it off, the station is null.
        /// </summary>
        private static void FinalizePiece(GameObject prefab, string tokenName, string tokenDescription)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = tokenName;
                piece.m_description = tokenDescription;
                piece.m_groundPiece = false;
                piece.m_groundOnly = false;
                piece.m_cultivatedGroundOnly = false;
                piece.m_vegetationGroundOnly = false;
                piece.m_waterPiece = false;
                piece.m_noInWater = false;
                piece.m_notOnTiltingSurface = false;
                piece.m_notOnFloor = false;
                piece.m_notOnWood = false;
                piece.m_allowAltGroundPlacement = true;
                piece.m_canBeRemoved = true;
                piece.m_clipGround = false;
                piece.m_clipEverything = false;
                piece.m_craftingStation = ConfigManager.RequireWorkbench.Value
                    ? PrefabManager.Instance?.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>()
                    : null;
            }

            WearNTearHelper.ConfigureAndRefresh(prefab);
            ZNetView znv = prefab.GetComponent<ZNetView>();
            if (znv != null)
                znv.m_persistent = true;
        }
    }
}
