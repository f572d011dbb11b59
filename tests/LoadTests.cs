/*
 * Checks start-up: loading the plug-in logs its version, writes a settings file with defaults,
 * adds English names, patches Player.FindClosestSnapPoints and registers nothing until the scene's
 * prefabs wake. Further tests cover registering the six ramps once, retrying when wood_floor is
 * missing, and how stored settings reach the pieces. StoreSettings writes the file before
 * StartGame, so the plug-in binds to those values.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace WoodFloors2645.Tests;

/// <summary>Jobs 1 to 3: the plug-in loads, takes its settings and registers its six ramps.</summary>
public class LoadTests
{
	/// <summary>
	/// Lives under the child's game folder, which Fresh.Started deletes with the rest of the temp
	/// root, so settings never carry over between tests.
	/// </summary>
	private static string SettingsFile => Path.Combine(Fresh.GameFolder, "BepInEx", "config", "BrareLia.WoodRamps.cfg");

	private static void StoreSettings(string text)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
		File.WriteAllText(SettingsFile, text);
	}

	[Fact]
	public void LoadBindsSettingsAddsNamesPatchesAndWaitsForPrefabs()
	{
		if (Fresh.Started(this))
			return;
		Host.LoadPlugin(Fresh.GameFolder);

		Assert.Contains("[Info:Wood Ramps] Wood Ramps v1.0.1 loaded.", Fresh.Log.ToString());
		string settings = File.ReadAllText(SettingsFile);
		// Nothing was stored beforehand, so each default must have been written out on load.
		foreach (string line in new[] { "DynamicFriction = 0.05", "StaticFriction = 0.05", "WoodCost = 2", "RequireWorkbench = True" })
			Assert.Contains(line, settings);
		var localization = LocalizationManager.Instance.GetLocalization();
		Assert.Equal("Wood Ramp 67° (Rotated)", localization.GetTranslation("English", "$woodramps_ramp67_rot90_name"));
		Assert.All(PieceRegistration.Variants, v =>
		{
			Assert.Equal(v.DisplayName, localization.GetTranslation("English", v.TokenName));
			Assert.Equal(v.Description, localization.GetTranslation("English", v.TokenDescription));
		});
		var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), nameof(Player.FindClosestSnapPoints)));
		Assert.Contains(patches.Prefixes, p => p.owner == Plugin.GUID);

		// Pieces are built only once ZNetScene's prefabs exist, so before WakeScene the list stays
		// empty.
		Assert.Empty(PieceManager.Instance.Pieces);
		Host.WakeScene();
		Assert.Equal(6, PieceManager.Instance.Pieces.Count);
	}

	[Fact]
	public void PrefabsEventRegistersSixHammerPiecesOnce()
	{
		if (Fresh.Started(this))
			return;
		var pieces = Fresh.StartGame();
		// A second wake must not add duplicates: the list keeps six names, unrotated variants
		// first.
		Host.WakeScene();

		Assert.Equal(new[] { "26", "45", "67", "26_rot90", "45_rot90", "67_rot90" }.Select(n => "piece_wood_floor_" + n),
			pieces.Select(p => p.PiecePrefab.name));
		Assert.All(pieces, p =>
		{
			Assert.Equal(("Hammer", "Building", "piece_workbench"), (p.Config.PieceTable, p.Config.Category, p.Config.CraftingStation));
			var wood = Assert.Single(p.Config.Requirements);
			Assert.Equal(("Wood", 2, true), (wood.Item, wood.Amount, wood.Recover));
		});
		Assert.DoesNotContain("[Error:", Fresh.Log.ToString());
	}

	[Fact]
	public void SceneWithoutWoodFloorRegistersNothingUntilTheNextEvent()
	{
		if (Fresh.Started(this))
			return;
		Host.LoadPlugin(Fresh.GameFolder);
		// With wood_floor gone the clone fails, both errors are logged and no partial set is kept;
		// the next wake has it again, and all six register.
		Fresh.WakeChangedScene(prefabs => prefabs.RemoveAll(p => p.name == "wood_floor"));

		Assert.Empty(PieceManager.Instance.Pieces);
		Assert.Contains("[Error:Wood Ramps] Could not clone vanilla prefab 'wood_floor'.", Fresh.Log.ToString());
		Assert.Contains("[Error:Wood Ramps] One or more wood ramp pieces failed to register.", Fresh.Log.ToString());

		Host.WakeScene();
		Assert.Equal(6, PieceManager.Instance.Pieces.Count);
	}

	[Fact]
	public void StoredSettingsAreWhatTheRampsGet()
	{
		if (Fresh.Started(this))
			return;
		// Only some keys are given: StaticFriction is filled from its default and written back,
		// and false removes the workbench from both the config and the Piece component.
		StoreSettings("[Physics]\nDynamicFriction = 0.3\n[Building]\nWoodCost = 5\nRequireWorkbench = false\n");

		Assert.All(Fresh.StartGame(), p =>
		{
			Assert.Equal(5, Assert.Single(p.Config.Requirements).Amount);
			Assert.Null(p.Config.CraftingStation);
			Assert.Null(p.PiecePrefab.GetComponent<Piece>().m_craftingStation);
			var material = Assert.Single(p.PiecePrefab.GetComponentsInChildren<Collider>(true)).material;
			Assert.Equal((0.3f, 0.05f), (material.dynamicFriction, material.staticFriction));
		});
		string settings = File.ReadAllText(SettingsFile);
		foreach (string line in new[] { "DynamicFriction = 0.3", "StaticFriction = 0.05", "WoodCost = 5", "RequireWorkbench = false" })
			Assert.Contains(line, settings);
	}

	[Fact]
	public void WoodCostBelowOneCostsOneWood()
	{
		if (Fresh.Started(this))
			return;
		// Zero is raised to one, so every ramp still needs one Wood.
		StoreSettings("[Building]\nWoodCost = 0\n");

		Assert.All(Fresh.StartGame(), p => Assert.Equal(1, Assert.Single(p.Config.Requirements).Amount));
	}
}
