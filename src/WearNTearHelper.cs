/*
 * Makes a piece's WearNTear behave like the game's wood floor. Wood stats and effects are read
 * once from the wood_floor prefab into static fields, then applied to each root passed in. The
 * root's state visuals are filled in, and private renderer, collider and bounds caches are reset
 * through reflection before colliders and the full-health visual are rebuilt. Property blocks on
 * FloorVisual mesh renderers are cleared last, or alone when the root has no WearNTear.
 */
using System;
using System.Reflection;
using UnityEngine;
using Jotunn.Managers;

namespace WoodFloors2645;

internal static class WearNTearHelper
{
	/// <summary>
	/// Each may be null if the field isn't found, and each use checks for that.
	/// </summary>
	private static readonly FieldInfo CollidersField = typeof(WearNTear).GetField("m_colliders", BindingFlags.Instance | BindingFlags.NonPublic);
	private static readonly FieldInfo BoundsField = typeof(WearNTear).GetField("m_bounds", BindingFlags.Instance | BindingFlags.NonPublic);
	private static readonly FieldInfo RenderersField = typeof(WearNTear).GetField("m_renderers", BindingFlags.Instance | BindingFlags.NonPublic);
	/// <summary>
	/// Fallback wood stats, kept if the wood_floor prefab or its WearNTear can't be found.
	/// </summary>
	private static float _woodHealth = 400;
	private static WearNTear.MaterialType _woodMaterial = WearNTear.MaterialType.Wood;
	private static bool _woodSupports = true;
	private static bool _woodNoRoofWear = true;
	private static bool _woodNoSupportWear = true;
	private static bool _woodAshDamageImmune = false;
	private static bool _woodBurnable = true;
	/// <summary>
	/// Set before the lookup, so a failed lookup is never retried.
	/// </summary>
	private static bool _copiedWoodDefaults = false;
	private static HitData.DamageModifiers _woodDamages;
	private static bool _copiedDamages = false;
	private static EffectList? _woodDestroyedEffect;
	private static EffectList? _woodHitEffect;
	private static EffectList? _woodSwitchEffect;
	private static bool _copiedEffects = false;

	internal static void ConfigureAndRefresh(GameObject root)
	{
		if (root == null) return;
		// Destroys every WearNTear below the root, keeping only the root's own.
		foreach (var dup in root.GetComponentsInChildren<WearNTear>(true))
			if (dup != null && dup.gameObject != root)
				UnityEngine.Object.DestroyImmediate(dup);
		WearNTear wnt = root.GetComponent<WearNTear>();
		if (wnt == null)
		{
			ClearPropertyBlocks(root);
			return;
		}

		EnsureWoodDefaultsCached();
		wnt.m_materialType = _woodMaterial;
		// Guards against a non-positive health value by using 400.
		wnt.m_health = (_woodHealth > 0f) ? _woodHealth : 400f;
		wnt.m_supports = _woodSupports;
		wnt.m_noRoofWear = true;
		wnt.m_noSupportWear = _woodNoSupportWear;
		wnt.m_ashDamageImmune = _woodAshDamageImmune;
		wnt.m_burnable = _woodBurnable;
		wnt.m_forceCorrectCOMCalculation = true;
		wnt.m_autoCreateFragments = true;
		if (_copiedDamages) wnt.m_damages = _woodDamages;
		if (_copiedEffects)
		{
			if (_woodDestroyedEffect != null) wnt.m_destroyedEffect = _woodDestroyedEffect;
			if (_woodHitEffect != null) wnt.m_hitEffect = _woodHitEffect;
			if (_woodSwitchEffect != null) wnt.m_switchEffect = _woodSwitchEffect;
		}
		wnt.m_fragmentRoots = null;

		// A missing m_wet comes from a child named wet, found depth-first and case-insensitively.
		// Missing m_new, m_worn and m_broken all take the same FloorVisual child, or null without
		// it.
		if (!IsAlive(wnt.m_wet))
		{
			Transform wetTransform = FindChildRecursive(root.transform, "wet");
			wnt.m_wet = wetTransform != null ? wetTransform.gameObject : null;
		}
		if (!IsAlive(wnt.m_new) || !IsAlive(wnt.m_worn) || !IsAlive(wnt.m_broken))
		{
			var fv = root.transform.Find("FloorVisual");
			GameObject? stateGo = fv != null ? fv.gameObject : null;
			if (!IsAlive(wnt.m_new)) wnt.m_new = stateGo;
			if (!IsAlive(wnt.m_worn)) wnt.m_worn = stateGo;
			if (!IsAlive(wnt.m_broken)) wnt.m_broken = stateGo;
		}

		// The list is refilled with every renderer under FloorVisual, or under the root if there
		// is none, inactive ones included.
		if (RenderersField != null && RenderersField.GetValue(wnt) is System.Collections.IList renderers)
		{
			renderers.Clear();
			var fv = root.transform.Find("FloorVisual");
			Transform search = fv != null ? fv : root.transform;
			foreach (var r in search.GetComponentsInChildren<Renderer>(true))
				if (r != null) renderers.Add(r);
		}
		// The collider and bounds caches are emptied so that the rebuild below starts from
		// nothing.
		if (CollidersField != null) CollidersField.SetValue(wnt, null);
		if (BoundsField != null)
		{
			if (BoundsField.GetValue(wnt) is System.Collections.IList bounds) bounds.Clear();
			else BoundsField.SetValue(wnt, null);
		}

		// A failure is logged and does not stop the later steps.
		try { wnt.SetupColliders(); }
		catch (Exception ex) { Plugin.Log.LogWarning("WearNTear.SetupColliders failed: " + ex.Message); }
		wnt.m_clearCachedSupport = false;
		try { wnt.SetHealthVisual(1.0f, false); }
		catch (Exception ex) { Plugin.Log.LogWarning("WearNTear.SetHealthVisual failed: " + ex.Message); }
		ClearPropertyBlocks(root);
	}

	/// <summary>
	/// Unity's overloaded null check, so a destroyed object counts as not alive.
	/// </summary>
	private static bool IsAlive(GameObject? go) => go != null;

	/// <summary>
	/// Checks each child before descending into it and returns the first match, or null.
	/// </summary>
	private static Transform? FindChildRecursive(Transform? root, string name)
	{
		if (root == null || string.IsNullOrEmpty(name)) return null;
		for (int i = 0; i < root.childCount; i++)
		{
			var child = root.GetChild(i);
			if (child == null) continue;
			if (string.Equals(child.name, name, StringComparison.OrdinalIgnoreCase)) return child;
			var found = FindChildRecursive(child, name);
			if (found != null) return found;
		}
		return null;
	}

	/// <summary>
	/// Passing null removes each renderer's per-renderer property block.
	/// </summary>
	internal static void ClearPropertyBlocks(GameObject root)
	{
		if (root == null) return;
		var fv = root.transform.Find("FloorVisual");
		Transform search = fv != null ? fv : root.transform;
		foreach (var mr in search.GetComponentsInChildren<MeshRenderer>(true))
			if (mr != null) mr.SetPropertyBlock(null!);
	}

	/// <summary>
	/// Tries Jotunn's PrefabManager first, then the scene's prefab registry. If neither yields the
	/// prefab and its WearNTear, the fallback values stay.
	/// </summary>
	private static void EnsureWoodDefaultsCached()
	{
		if (_copiedWoodDefaults) return;
		_copiedWoodDefaults = true;
		GameObject? woodPrefab = null;
		try { woodPrefab = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab("wood_floor") : null; }
		catch { woodPrefab = null; }
		if (woodPrefab == null && ZNetScene.instance != null) woodPrefab = ZNetScene.instance.GetPrefab("wood_floor");
		if (woodPrefab == null) return;
		var woodWearNTear = woodPrefab.GetComponent<WearNTear>();
		if (woodWearNTear == null) return;
		_woodHealth = woodWearNTear.m_health > 0f ? woodWearNTear.m_health : 400f;
		_woodMaterial = woodWearNTear.m_materialType;
		_woodSupports = woodWearNTear.m_supports;
		_woodNoRoofWear = woodWearNTear.m_noRoofWear;
		_woodNoSupportWear = woodWearNTear.m_noSupportWear;
		_woodAshDamageImmune = woodWearNTear.m_ashDamageImmune;
		_woodBurnable = woodWearNTear.m_burnable;
		try { _woodDamages = woodWearNTear.m_damages; _copiedDamages = true; } catch { _copiedDamages = false; }
		try { _woodDestroyedEffect = woodWearNTear.m_destroyedEffect; _woodHitEffect = woodWearNTear.m_hitEffect; _woodSwitchEffect = woodWearNTear.m_switchEffect; _copiedEffects = true; } catch { _copiedEffects = false; }
	}
}
