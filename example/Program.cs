// The host's part: loads the plug-in as BepInEx does, wakes the game's scene, prints the registered
// ramps, holds a ghost ramp by a placed one, then quits as the game does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using WoodFloors2645;

if (args.Length != 1)
{
	Console.Error.WriteLine("usage: dotnet run --project example -- <game folder>");
	return 2;
}

Plugin plugin = Host.LoadPlugin(args[0]);
Host.WakeScene();

var localization = LocalizationManager.Instance.GetLocalization();
foreach (var piece in PieceManager.Instance.Pieces)
{
	var config = piece.Config;
	string cost = string.Join(", ", config.Requirements.Select(r => $"{r.Item} x{r.Amount}"));
	Console.WriteLine($"{piece.PiecePrefab.name}: \"{localization.GetTranslation("English", config.Name)}\", " +
		$"{config.PieceTable}/{config.Category}, cost {cost}, station {config.CraftingStation ?? "none"}, " +
		$"icon {config.Icon?.rect.width}x{config.Icon?.rect.height}");
}

// The ghost is held past the placed ramp's high end and 1.2 m to the side, so the nearest pair
// joins the ghost's R side to the ramp's L side.
Host.Place("piece_wood_floor_45", Vector3.zero);
GameObject ghost = Host.Place("piece_wood_floor_45", new Vector3(1.2f, 2f, -2f));
var player = new GameObject("Player").AddComponent<Player>();
bool found = player.FindClosestSnapPoints(ghost.transform, 1.5f, out Transform a, out Transform b, new List<Piece>());
Console.WriteLine(found
	? $"Snap: ghost '{a.name}' {a.position} -> {b.parent.name} '{b.name}' {b.position}"
	: "Snap: none");

UnityEngine.Object.Destroy(plugin.gameObject);
Console.WriteLine("Quit: plug-in destroyed.");
return 0;

/// <summary>The steps by which the loader and the game join the plug-in.</summary>
public static class Host
{
	/// <summary>As BepInEx does: the plug-in is added to a GameObject, which wakes it.</summary>
	public static Plugin LoadPlugin(string gameFolder)
	{
		Paths.GameRootPath = Path.GetFullPath(gameFolder);
		return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
	}

	/// <summary>The game's scene wakes, and with it the prefabs event.</summary>
	public static ZNetScene WakeScene() => new GameObject("_NetScene").AddComponent<ZNetScene>();

	public static GameObject Place(string prefabName, Vector3 position)
	{
		GameObject placed = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(prefabName));
		placed.transform.position = position;
		return placed;
	}
}
