using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace WoodFloors2645.Tests;

/// <summary>Jobs 6 and 7: a ghost ramp prefers compatible snap points until the plug-in is destroyed.</summary>
public class SnapTests
{
	/// <summary>Past a placed 45° ramp's high end and 1.2 m aside: the nearest pair (0.8 m) joins R to L.</summary>
	private static readonly Vector3 AsideUpSlope = new Vector3(1.2f, 2f, -2f);

	private static (Transform Ghost, Transform Placed)? Pick(GameObject ghost, float maxSnapDistance)
	{
		var player = new GameObject("Player").AddComponent<Player>();
		bool found = player.FindClosestSnapPoints(ghost.transform, maxSnapDistance, out Transform a, out Transform b, new List<Piece>());
		return found ? (a, b) : null;
	}

	private static (SnapRole.End, SnapRole.Lateral) Role(Transform snap) => (SnapRole.Get(snap).SlopeEnd, SnapRole.Get(snap).Side);

	[Fact]
	public void GhostRampPrefersSameSideLowToHighOverANearerPoorPair()
	{
		if (Fresh.Started(this))
			return;
		Fresh.StartGame();
		GameObject placed = Host.Place("piece_wood_floor_45", Vector3.zero);
		GameObject ghost = Host.Place("piece_wood_floor_45", AsideUpSlope);

		var (a, b) = Pick(ghost, 1.5f).Value;
		Assert.Same(ghost.transform, a.parent);
		Assert.Same(placed.transform, b.parent);
		Assert.Equal((SnapRole.End.Low, SnapRole.Lateral.L), Role(a));
		Assert.Equal((SnapRole.End.High, SnapRole.Lateral.L), Role(b));
	}

	[Fact]
	public void LowToHighWinsAndOtherGhostsGetTheGamesChoice()
	{
		if (Fresh.Started(this))
			return;
		Fresh.StartGame();
		GameObject placed = Host.Place("piece_wood_floor_67", Vector3.zero);

		// Stacked 0.1 m above: like corners are nearest, but a low end meets a high end 4.4 m away.
		var (a, b) = Pick(Host.Place("piece_wood_floor_67", new Vector3(0f, 0.1f, 0f)), 5f).Value;
		Assert.Equal((SnapRole.End.Low, SnapRole.End.High), (Role(a).Item1, Role(b).Item1));
		Assert.Equal(Role(a).Item2, Role(b).Item2);

		Assert.Null(Pick(Host.Place("piece_wood_floor_67", new Vector3(5f, 0f, 0f)), 0.5f));

		// A wood_floor ghost with a corner 0.2 m from the ramp's high L corner.
		GameObject floor = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"));
		floor.transform.position = new Vector3(2.2f, 2f - 0.081f, 0f);
		(a, b) = Pick(floor, 0.5f).Value;
		Assert.Equal((floor.transform, placed.transform), (a.parent, b.parent));
		Assert.Equal((SnapRole.End.High, SnapRole.Lateral.L), Role(b));
	}

	[Fact]
	public void DestroyedPluginStopsListeningAndRemovesThePatch()
	{
		if (Fresh.Started(this))
			return;
		Object.Destroy(Host.LoadPlugin(Fresh.GameFolder).gameObject);
		Host.WakeScene();
		Assert.Empty(Jotunn.Managers.PieceManager.Instance.Pieces);

		Plugin plugin = Host.LoadPlugin(Fresh.GameFolder);
		Host.WakeScene();
		GameObject placed = Host.Place("piece_wood_floor_45", Vector3.zero);
		GameObject ghost = Host.Place("piece_wood_floor_45", AsideUpSlope);
		Object.Destroy(plugin.gameObject);

		var (a, b) = Pick(ghost, 1.5f).Value;
		Assert.Equal((SnapRole.End.Low, SnapRole.Lateral.R), Role(a));
		Assert.Equal((SnapRole.End.High, SnapRole.Lateral.L), Role(b));
	}
}
