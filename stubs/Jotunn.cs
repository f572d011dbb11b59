// Stand-in for the Jotunn modding library: cloned prefabs, the piece and translation registries,
// and an icon renderer that draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
	public static class Main
	{
		public const string ModGuid = "com.jotunn.jotunn";
	}
}

namespace Jotunn.Configs
{
	public static class PieceTables
	{
		public const string Hammer = "Hammer";
	}

	public static class PieceCategories
	{
		public const string Building = "Building";
	}

	public static class CraftingStations
	{
		public const string Workbench = "piece_workbench";
	}

	public class RequirementConfig
	{
		/// <summary>
		/// amountPerLevel is dropped here, unlike Jotunn, which keeps it as AmountPerLevel for the
		/// cost of higher levels.
		/// </summary>
		public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
		{
			Item = item;
			Amount = amount;
			Recover = recover;
		}

		public string Item { get; }
		public int Amount { get; }
		public bool Recover { get; }
	}

	public class PieceConfig
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public string PieceTable { get; set; }
		public string Category { get; set; }
		public bool AllowedInDungeons { get; set; }
		public Sprite Icon { get; set; }
		public string CraftingStation { get; set; }
		public RequirementConfig[] Requirements { get; private set; } = new RequirementConfig[0];

		public void AddRequirement(RequirementConfig requirement) => Requirements = Requirements.Append(requirement).ToArray();
	}
}

namespace Jotunn.Entities
{
	public class CustomPiece
	{
		/// <summary>
		/// fixReference is ignored here, so no references are resolved; in Jotunn a true value has
		/// the piece's mock references resolved to the game's objects.
		/// </summary>
		public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
		{
			PiecePrefab = piecePrefab;
			Config = pieceConfig;
		}

		public GameObject PiecePrefab { get; }
		public PieceConfig Config { get; }
	}

	public class CustomLocalization
	{
		private readonly Dictionary<(string, string), string> _translations = new Dictionary<(string, string), string>();

		public void AddTranslation(string language, string token, string translation) => _translations[(language, token)] = translation;

		/// <summary>Null when the token has no translation in that language.</summary>
		public string GetTranslation(string language, string token) => _translations.GetValueOrDefault((language, token));
	}
}

namespace Jotunn.Managers
{
	public class PrefabManager
	{
		public static PrefabManager Instance { get; } = new PrefabManager();

		/// <summary>Raised each time the game's ZNetScene wakes.</summary>
		public static event Action OnVanillaPrefabsAvailable;

		private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
		private Transform _holder;

		internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

		public GameObject GetPrefab(string name) =>
			_prefabs.TryGetValue(name, out var prefab) && prefab != null ? prefab : ZNetScene.instance?.GetPrefab(name);

		/// <summary>Null when the base prefab is missing. The clone is kept inactive, like a prefab.</summary>
		public GameObject CreateClonedPrefab(string name, string baseName)
		{
			GameObject basePrefab = GetPrefab(baseName);
			if (basePrefab == null)
				return null;
			if (_holder == null)
			{
				var holder = new GameObject("_JotunnPrefabs");
				holder.SetActive(false);
				_holder = holder.transform;
			}
			GameObject clone = UnityEngine.Object.Instantiate(basePrefab, _holder);
			clone.name = name;
			return _prefabs[name] = clone;
		}
	}

	public class PieceManager
	{
		public static PieceManager Instance { get; } = new PieceManager();

		private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

		public IReadOnlyList<CustomPiece> Pieces => _pieces;

		/// <summary>False when a piece of the same name is already registered.</summary>
		public bool AddPiece(CustomPiece customPiece)
		{
			if (_pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
				return false;
			_pieces.Add(customPiece);
			return true;
		}
	}

	public class LocalizationManager
	{
		public static LocalizationManager Instance { get; } = new LocalizationManager();

		private readonly CustomLocalization _localization = new CustomLocalization();

		public CustomLocalization GetLocalization() => _localization;
	}

	public class RenderManager
	{
		public static RenderManager Instance { get; } = new RenderManager();
		public static readonly Quaternion IsometricRotation = Quaternion.Euler(30f, 45f, 0f);

		public class RenderRequest
		{
			/// <summary>
			/// The target is dropped, so a request never knows what it should show; Jotunn's
			/// request keeps it and renders that object.
			/// </summary>
			public RenderRequest(GameObject target) { }

			public Quaternion Rotation { get; set; }
			public int Width { get; set; }
			public int Height { get; set; }
			public float DistanceMultiplier { get; set; }
			public float FieldOfView { get; set; }
			public float ParticleSimulationTime { get; set; }
			public bool UseCache { get; set; }
		}

		/// <summary>A blank sprite of the requested size: nothing is drawn here.</summary>
		public Sprite Render(RenderRequest request)
		{
			// The texture keeps its blank pixels, while Jotunn draws the target with a camera into
			// it.
			var texture = new Texture2D(request.Width, request.Height, TextureFormat.RGBA32, false);
			return Sprite.Create(texture, new Rect(0f, 0f, request.Width, request.Height), new Vector2(0.5f, 0.5f), 100f);
		}
	}
}
