/*
 * BepInEx entry point that requires Jotunn. Awake publishes Instance and Log for the other
 * classes, loads configuration before registration reads it, then applies every Harmony patch in
 * this assembly. OnDestroy unsubscribes registration and removes those patches.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace WoodFloors2645;

// Wood Ramps: wood build pieces at 26°, 45° and 67°.
[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "BrareLia.WoodRamps";
    public const string NAME = "Wood Ramps";
    public const string VERSION = "1.0.1";

    internal static Plugin Instance;
    internal static ManualLogSource Log;

    private Harmony _harmony;

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        ConfigManager.Init(Config);
        PieceRegistration.Register();

        _harmony = new Harmony(GUID);
        _harmony.PatchAll(typeof(Plugin).Assembly);

        Logger.LogInfo($"{NAME} v{VERSION} loaded.");
    }

    private void OnDestroy()
    {
        PieceRegistration.Unregister();
        _harmony?.UnpatchSelf();
        _harmony = null;
    }
}
