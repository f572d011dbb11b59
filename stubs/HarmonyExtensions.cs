// Stand-in for Harmony's UnpatchSelf, which the served Lib.Harmony lacks; the rest is the real library.
namespace HarmonyLib;

public static class HarmonyExtensions
{
	public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
