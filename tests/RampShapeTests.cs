/*
 * Checks each built ramp's geometry: wood_floor's deck tilted to climb a given rise over 2 m of
 * run, with planks, snow, collider and snap points rebuilt to the slope length. Wood_floor's wear,
 * network and piece settings must carry over. Unrotated ramps lay planks down the slope and _rot90
 * ramps lay them across. The helpers compute each plank's reach from its transform.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace WoodFloors2645.Tests;

/// <summary>Job 4: each ramp is wood_floor pitched to its slope, with deck, collider and snap points rebuilt.</summary>
public class RampShapeTests
{
	/// <summary>
	/// Rise in metres: 1 for _26, 2 for _45, else 4; slope length sqrt(4 + rise²) is then about
	/// 2.236, 2.828 or 4.472.
	/// </summary>
	private static float RiseOf(GameObject ramp) => ramp.name.Contains("_26") ? 1f : ramp.name.Contains("_45") ? 2f : 4f;

	private static Transform[] Children(GameObject group) =>
		Enumerable.Range(0, group.transform.childCount).Select(group.transform.GetChild).ToArray();

	/// <summary>How far a unit-cube plank reaches along one axis of its parent.</summary>
	private static float Extent(Transform plank, int axis) =>
		Enumerable.Range(0, 3).Sum(i =>
		{
			// Each local axis of the plank, scaled and rotated, adds its absolute part on the
			// chosen axis, giving the rotated box's axis-aligned size; an unrotated plank scaled
			// (2, 0.1, 0.5) reaches 2 on X.
			var scaled = Vector3.zero;
			scaled[i] = plank.localScale[i];
			return MathF.Abs((plank.localRotation * scaled)[axis]);
		});

	[Fact]
	public void EachRampIsWoodFloorPitchedToItsSlope()
	{
		if (Fresh.Started(this))
			return;
		var pieces = Fresh.StartGame();
		GameObject woodFloor = ZNetScene.instance.GetPrefab("wood_floor");
		var floorWear = woodFloor.GetComponent<WearNTear>();
		PhysicsMaterial shared = pieces[0].PiecePrefab.GetComponentsInChildren<Collider>(true)[0].material;

		foreach (var custom in pieces)
		{
			GameObject ramp = custom.PiecePrefab;
			float rise = RiseOf(ramp), slope = MathF.Sqrt(4f + rise * rise);
			foreach (string child in new[] { "FloorVisual", "FloorCollider" })
			{
				// Local +Z must point down the slope: its drop over its run gives atan(rise / 2),
				// and with no X part the tilt is about X alone.
				Vector3 downSlope = ramp.transform.Find(child).localRotation * new Vector3(0f, 0f, 1f);
				Assert.Equal(MathF.Atan(rise / 2f), MathF.Atan2(-downSlope.y, downSlope.z), 4);
				Assert.Equal(0f, downSlope.x, 4);
			}

			var wear = Assert.Single(ramp.GetComponentsInChildren<WearNTear>(true));
			Assert.Same(ramp, wear.gameObject);
			foreach (GameObject group in new[] { wear.m_new, wear.m_worn, wear.m_broken })
			{
				Assert.True(group.transform.IsChildOf(ramp.transform.Find("FloorVisual")));
				bool across = ramp.name.EndsWith("_rot90");
				// Across the slope the count is slope / 0.5 rounded, e.g. 8.94 gives 9 for rise 4;
				// along the slope there are four planks, each one slope long.
				Assert.Equal(across ? (int)MathF.Round(slope / 0.5f) : 4, Children(group).Length);
				Assert.All(Children(group), p => Assert.Equal(across ? 2f : slope, across ? Extent(p, 0) : Extent(p, 2), 4));
			}
			foreach (MeshRenderer snow in new[] { wear.m_snow, wear.m_snowWorn, wear.m_snowBroken })
				Assert.Equal(floorWear.m_snow.transform.localScale.z * slope / 2f, snow.transform.localScale.z, 4);
			Assert.Null(ramp.GetComponent<LODGroup>());

			var box = Assert.IsType<BoxCollider>(Assert.Single(ramp.GetComponentsInChildren<Collider>(true)));
			Assert.Equal(("FloorCollider", "leaky"), (box.name, box.gameObject.tag));
			// 2 m wide, 0.12 thick, one slope long; the PhysicsMaterial is one object on every
			// ramp, taken from the first piece.
			Assert.Equal(new[] { 2f, 0.12f, slope }, new[] { box.size.x, box.size.y, box.size.z }, (x, y) => MathF.Abs(x - y) < 1e-4f);
			Assert.Same(shared, box.material);
			Assert.Equal((0.05f, PhysicsMaterialCombine.Minimum), (shared.dynamicFriction, shared.frictionCombine));
			var snaps = ramp.GetComponentsInChildren<Transform>(true).Where(t => t.CompareTag("snappoint")).ToArray();
			Assert.Equal(4, snaps.Length);
			Assert.All(snaps, s => Assert.NotNull(SnapRole.Get(s)));

			Assert.Equal((floorWear.m_health, floorWear.m_materialType, floorWear.m_damages), (wear.m_health, wear.m_materialType, wear.m_damages));
			Assert.Same(floorWear.m_hitEffect, wear.m_hitEffect);
			Assert.True(wear.m_noRoofWear);
			Assert.True(ramp.GetComponent<ZNetView>().m_persistent);
			var piece = ramp.GetComponent<Piece>();
			Assert.False(piece.m_notOnTiltingSurface || piece.m_clipGround || piece.m_groundPiece || piece.m_notOnFloor);
			Assert.Equal((custom.Config.Name, custom.Config.Description), (piece.m_name, piece.m_description));
			Assert.Same(ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>(), piece.m_craftingStation);
		}
	}

	[Fact]
	public void DeckColliderAndSnapPointsFollowTheSlope()
	{
		if (Fresh.Started(this))
			return;

		foreach (GameObject ramp in Fresh.StartGame().Select(p => p.PiecePrefab))
		{
			float rise = RiseOf(ramp), slope = MathF.Sqrt(4f + rise * rise);
			Transform[] planks = Children(ramp.GetComponent<WearNTear>().m_new);

			// Planks across the slope: about 0.5 m each, 2 m long, covering the slope.
			if (ramp.name.EndsWith("_rot90"))
			{
				Assert.Equal(rise == 1f ? 4 : rise == 2f ? 6 : 9, planks.Length);
				Assert.All(planks, p => Assert.Equal(2f, Extent(p, 0), 4));
				Assert.Equal(slope, planks.Sum(p => Extent(p, 2)), 4);
			}

			// The collider's top face is the deck top.
			var box = ramp.GetComponentsInChildren<BoxCollider>(true).Single();
			// Top of the highest plank, measured in the collider's own space so the comparison
			// holds after the tilt.
			float deckTop = planks.Max(p => box.transform.InverseTransformPoint(p.position).y + Extent(p, 1) / 2f);
			Assert.Equal(deckTop, box.center.y + box.size.y / 2f, 4);

			// High end at -Z, low end at +Z, L on +X.
			foreach (Transform snap in ramp.GetComponentsInChildren<Transform>(true).Where(t => t.CompareTag("snappoint")))
			{
				SnapRole role = SnapRole.Get(snap);
				// For the 45 ramp the high L corner is expected at (1, 1, -1) and the low R corner
				// at (-1, -1, 1).
				var expected = new Vector3(role.Side == SnapRole.Lateral.L ? 1f : -1f,
					role.SlopeEnd == SnapRole.End.High ? rise / 2f : -rise / 2f,
					role.SlopeEnd == SnapRole.End.High ? -1f : 1f);
				Assert.Equal(0f, Vector3.Distance(expected, snap.localPosition), 4);
			}
			// Four distinct (end, side) pairs means no corner role repeats.
			Assert.Equal(4, ramp.GetComponentsInChildren<SnapRole>(true).Select(r => (r.SlopeEnd, r.Side)).Distinct().Count());
		}
	}
}
