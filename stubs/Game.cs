// Stand-in for the game itself (the host program): only the classes and members that the plug-in
// and the example host use, public as in the game's publicized assembly, with blank placeholder
// prefabs for the game's wood_floor and piece_workbench.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

public class Piece : MonoBehaviour
{
	private static readonly List<Piece> s_allPieces = new List<Piece>();

	public Sprite m_icon;
	public string m_name;
	public string m_description;
	public bool m_groundPiece, m_groundOnly, m_cultivatedGroundOnly, m_vegetationGroundOnly, m_waterPiece, m_noInWater,
		m_notOnTiltingSurface, m_notOnFloor, m_notOnWood, m_allowAltGroundPlacement, m_canBeRemoved, m_clipGround,
		m_clipEverything;
	public CraftingStation m_craftingStation;

	private void Awake() => s_allPieces.Add(this);
	private void OnDestroy() => s_allPieces.Remove(this);

	/// <summary>The piece's own children tagged "snappoint".</summary>
	public void GetSnapPoints(List<Transform> points)
	{
		for (int i = 0; i < transform.childCount; i++)
			if (transform.GetChild(i).CompareTag("snappoint"))
				points.Add(transform.GetChild(i));
	}

	/// <summary>The snap points of every piece in the world within the radius, the ghost's too.</summary>
	public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
	{
		foreach (Piece piece in s_allPieces.Where(p => Vector3.Distance(point, p.transform.position) < radius))
		{
			pieces.Add(piece);
			piece.GetSnapPoints(points);
		}
	}
}

public class CraftingStation : MonoBehaviour { }

public class ZNetView : MonoBehaviour
{
	public bool m_persistent;
}

public class EffectList { }

public class HitData
{
	public enum DamageModifier { Normal, Resistant, Weak, Immune }

	public struct DamageModifiers
	{
		public DamageModifier m_chop, m_fire;
	}
}

public class WearNTear : MonoBehaviour
{
	public enum MaterialType { Wood, Stone, Iron, HardWood }

	public GameObject m_new, m_worn, m_broken, m_wet;
	public MeshRenderer m_snow, m_snowWorn, m_snowBroken;
	public GameObject[] m_fragmentRoots;
	public float m_health;
	public MaterialType m_materialType;
	public bool m_supports, m_noRoofWear, m_noSupportWear, m_ashDamageImmune, m_burnable, m_forceCorrectCOMCalculation,
		m_autoCreateFragments, m_clearCachedSupport;
	public HitData.DamageModifiers m_damages;
	public EffectList m_destroyedEffect, m_hitEffect, m_switchEffect;
	private Collider[] m_colliders;
	private List<Bounds> m_bounds = new List<Bounds>();
	private List<Renderer> m_renderers = new List<Renderer>();

	/// <summary>Gathers the non-trigger colliders, and the bounds that support checks use.</summary>
	public void SetupColliders()
	{
		m_colliders = GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToArray();
		foreach (Collider c in m_colliders)
			m_bounds.Add(new Bounds(c.transform.position, c is BoxCollider box ? box.size : Vector3.zero));
	}

	/// <summary>Shows one state group: new above 75 % health, worn above 25 %, else broken.</summary>
	public void SetHealthVisual(float health, bool triggerEffects)
	{
		GameObject shown = health > 0.75f ? m_new : health > 0.25f ? m_worn : m_broken;
		foreach (GameObject group in new[] { m_new, m_worn, m_broken })
			if (group != null && group != shown)
				group.SetActive(false);
		if (shown != null)
			shown.SetActive(true);
	}
}

public class Player : MonoBehaviour
{
	/// <summary>The game's own choice: the nearest pair within the distance, none of the ghost's own.</summary>
	public bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
	{
		a = b = null;
		var ghostPiece = ghost.GetComponent<Piece>();
		var ghostPoints = new List<Transform>();
		var points = new List<Transform>();
		ghostPiece.GetSnapPoints(ghostPoints);
		pieces.Clear();
		Piece.GetSnapPoints(ghost.position, 10f, points, pieces);
		float best = maxSnapDistance;
		foreach (Transform g in ghostPoints)
			foreach (Transform p in points.Where(p => p.GetComponentInParent<Piece>() != ghostPiece))
			{
				float distance = Vector3.Distance(g.position, p.position);
				if (distance <= best)
				{
					best = distance;
					a = g;
					b = p;
				}
			}
		return a != null;
	}
}

public class ZNetScene : MonoBehaviour
{
	public static ZNetScene instance;

	public List<GameObject> m_prefabs = Placeholders.Create();
	private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

	private void Awake()
	{
		instance = this;
		foreach (GameObject prefab in m_prefabs)
			m_namedPrefabs[prefab.name] = prefab;
		// Jotunn hooks this moment in the game to announce that the prefabs are there.
		PrefabManager.RaiseVanillaPrefabsAvailable();
	}

	public GameObject GetPrefab(string name) => m_namedPrefabs.GetValueOrDefault(name);
}

public static class StringExtensionMethods
{
	/// <summary>The same hash in every run, unlike string.GetHashCode.</summary>
	public static int GetStableHashCode(this string str)
	{
		unchecked
		{
			int hash = 5381;
			foreach (char c in str)
				hash = hash * 33 ^ c;
			return hash;
		}
	}
}

/// <summary>Blank stand-ins for the game's assets, holding what the plug-in reads from them.</summary>
internal static class Placeholders
{
	internal static List<GameObject> Create()
	{
		// Prefab assets never wake, so they live under an inactive holder.
		var holder = new GameObject("_prefabs");
		holder.SetActive(false);
		var workbench = Child(holder.transform, "piece_workbench", Vector3.zero);
		workbench.AddComponent<CraftingStation>();
		return new List<GameObject> { WoodFloor(holder.transform), workbench };
	}

	private static GameObject Child(Transform parent, string name, Vector3 localPosition)
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent, false);
		go.transform.localPosition = localPosition;
		return go;
	}

	private static MeshRenderer Blank(GameObject go)
	{
		go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "cube", bounds = new Bounds(Vector3.zero, Vector3.one) };
		var renderer = go.AddComponent<MeshRenderer>();
		renderer.sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = "wood" } };
		return renderer;
	}

	private static GameObject WoodFloor(Transform holder)
	{
		var root = Child(holder, "wood_floor", Vector3.zero);
		GameObject Group(string name)
		{
			var group = Child(root.transform, name, Vector3.zero);
			// A unit cube on its side: 0.1 thick, 0.5 wide and 2 long; the deck top is at 0.081.
			for (int i = 0; i < 4; i++)
			{
				var plank = Child(group.transform, "plank" + i, new Vector3(-0.75f + 0.5f * i, 0.031f, 0f));
				plank.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
				plank.transform.localScale = new Vector3(0.1f, 0.5f, 2f);
				Blank(plank);
			}
			return group;
		}
		MeshRenderer Snow(string name)
		{
			var snow = Child(root.transform, name, new Vector3(0f, 0.09f, 0f));
			snow.transform.localScale = new Vector3(2f, 0.01f, 2f);
			return Blank(snow);
		}

		var wnt = root.AddComponent<WearNTear>();
		wnt.m_new = Group("New");
		wnt.m_worn = Group("Worn");
		wnt.m_broken = Group("Broken");
		wnt.m_snow = Snow("Snow");
		wnt.m_snowWorn = Snow("SnowWorn");
		wnt.m_snowBroken = Snow("SnowBroken");
		wnt.m_wet = Child(root.transform, "wet", Vector3.zero);
		wnt.m_health = 100f;
		wnt.m_supports = wnt.m_burnable = true;
		wnt.m_damages = new HitData.DamageModifiers { m_chop = HitData.DamageModifier.Weak, m_fire = HitData.DamageModifier.Weak };
		wnt.m_destroyedEffect = new EffectList();
		wnt.m_hitEffect = new EffectList();
		wnt.m_switchEffect = new EffectList();

		var piece = root.AddComponent<Piece>();
		piece.m_icon = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
		piece.m_notOnTiltingSurface = piece.m_clipGround = piece.m_canBeRemoved = true;
		root.AddComponent<ZNetView>();
		root.AddComponent<BoxCollider>().size = new Vector3(2f, 0.1f, 2f);
		root.AddComponent<LODGroup>();
		foreach (float x in new[] { -1f, 1f })
			foreach (float z in new[] { -1f, 1f })
				Child(root.transform, "snappoint", new Vector3(x, 0.081f, z)).tag = "snappoint";
		return root;
	}
}
