/*
 * Binds four settings from the BepInEx config file: two friction values under the Physics section,
 * and the wood cost and workbench requirement under the Building section.
 */
using BepInEx.Configuration;

namespace WoodFloors2645
{
    internal static class ConfigManager
    {
        internal static ConfigEntry<float> DynamicFriction;
        internal static ConfigEntry<float> StaticFriction;
        internal static ConfigEntry<int> WoodCost;
        internal static ConfigEntry<bool> RequireWorkbench;

        /// <summary>
        /// Must run before any field is read, because each static entry stays null until then. Each
        /// Bind returns the stored value, or the listed default if none is stored.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            DynamicFriction = config.Bind("Physics", "DynamicFriction", 0.05f,
                "Dynamic friction on the angled wood ramps (lower = more slippery).");
            StaticFriction = config.Bind("Physics", "StaticFriction", 0.05f,
                "Static friction on the angled wood ramps.");
            WoodCost = config.Bind("Building", "WoodCost", 2,
                "Wood required to place each wood ramp piece (vanilla wood floor is 2).");
            RequireWorkbench = config.Bind("Building", "RequireWorkbench", true,
                "If true, pieces require a nearby Workbench like vanilla wood floors.");
        }
    }
}
