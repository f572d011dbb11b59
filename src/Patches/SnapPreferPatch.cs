/*
 * Replaces the player's closest-snap-point search with a scored one when the ghost is an angled
 * wood floor, deferring to the original search in every other case and on any exception. The
 * ghost's snap points and nearby world snap points are paired, and the closest pair within
 * maxSnapDistance wins after bonuses and penalties from their snap roles.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WoodFloors2645.Patches;

/// <summary>
/// Prefers compatible snap pairs when several are in range.
/// </summary>
[HarmonyPatch(typeof(Player), "FindClosestSnapPoints")]
internal static class SnapPreferPatch
{
	/// <summary>
	/// Shared across calls and cleared before each fill, so their contents are valid only during
	/// one Prefix call.
	/// </summary>
	private static readonly List<Transform> GhostSnaps = new List<Transform>(8);
	private static readonly List<Transform> WorldSnaps = new List<Transform>(64);

	private static bool Prefix(Transform ghost, float maxSnapDistance, ref Transform a, ref Transform b, List<Piece> pieces, ref bool __result)
	{
		try
		{
			if (ghost == null) return true;
			var ghostPiece = ghost.GetComponent<Piece>();
			if (!PieceRegistration.IsAngledWoodFloor(ghostPiece)) return true;

			GhostSnaps.Clear();
			ghostPiece.GetSnapPoints(GhostSnaps);
			if (GhostSnaps.Count == 0) return true;
			if (pieces == null) return true;
			WorldSnaps.Clear();
			// The caller's piece list is cleared and refilled here. The search radius is a fixed
			// 10, and maxSnapDistance filters pairs later.
			pieces.Clear();
			Piece.GetSnapPoints(ghost.position, 10f, WorldSnaps, pieces);
			if (WorldSnaps.Count == 0) return true;

			Transform bestA = null, bestB = null;
			float bestScore = float.MaxValue;

			for (int gi = 0; gi < GhostSnaps.Count; gi++)
			{
				var gp = GhostSnaps[gi];
				if (gp == null) continue;
				var gRole = SnapRole.Get(gp);
				for (int ci = 0; ci < WorldSnaps.Count; ci++)
				{
					var cp = WorldSnaps[ci];
					if (cp == null) continue;
					var owner = cp.GetComponentInParent<Piece>();
					if (owner == null || owner == ghostPiece) continue;
					float dist = Vector3.Distance(gp.position, cp.position);
					if (dist > maxSnapDistance) continue;
					var cRole = SnapRole.Get(cp);
					// Lower scores win, and role adjustments apply only when the other piece is
					// also angled. Example: two angled floors 0.5 apart, on the same side, low end
					// meeting high end, score 0.5 - 8 - 6 = -13.5 and beat a plain pair 0.2 apart.
					float score = dist;
					bool otherIsAngled = PieceRegistration.IsAngledWoodFloor(owner);
					if (otherIsAngled && gRole != null && cRole != null)
					{
						if (gRole.Side == cRole.Side && gRole.Side != SnapRole.Lateral.None) score -= 8.0f;
						else if (gRole.Side != SnapRole.Lateral.None && cRole.Side != SnapRole.Lateral.None) score += 6.0f;
						bool continuesSlope = (gRole.SlopeEnd == SnapRole.End.Low && cRole.SlopeEnd == SnapRole.End.High) || (gRole.SlopeEnd == SnapRole.End.High && cRole.SlopeEnd == SnapRole.End.Low);
						if (continuesSlope) score -= 6.0f;
						else if (gRole.SlopeEnd == cRole.SlopeEnd && gRole.SlopeEnd != SnapRole.End.Mid) score += 4.0f;
					}
					if (score < bestScore)
					{
						bestScore = score;
						bestA = gp;
						bestB = cp;
					}
				}
			}

			if (bestA == null || bestB == null) return true;
			a = bestA;
			b = bestB;
			__result = true;
			// Returning false skips the original method, with the chosen pair already in a and b.
			return false;
		}
		catch (Exception ex)
		{
			Plugin.Log?.LogWarning("SnapPreferPatch fell back to vanilla: " + ex.Message);
			return true;
		}
	}
}
