using UnityEngine;

namespace WoodFloors2645;

/// <summary>
/// Shared low-friction physics material.
/// </summary>
internal static class PhysicsMaterialHelper
{
    private static PhysicsMaterial _sledMaterial;

    /// <summary>Returns (and lazily creates) the shared sled material.</summary>
    internal static PhysicsMaterial GetOrCreate()
    {
        // Created once; later config changes do not touch an existing material.
        if (_sledMaterial != null)
            return _sledMaterial;

        _sledMaterial = new PhysicsMaterial("WoodRamps_LowFriction")
        {
            dynamicFriction = ConfigManager.DynamicFriction.Value,
            staticFriction = ConfigManager.StaticFriction.Value,
            bounciness = 0f,
            frictionCombine = PhysicsMaterialCombine.Minimum,
            bounceCombine = PhysicsMaterialCombine.Minimum
        };
        return _sledMaterial;
    }

    /// <summary>Applies the sled material to every non-trigger collider in a GameObject and its children.</summary>
    internal static void ApplyToObject(GameObject go)
    {
        if (go == null)
            return;

        var material = GetOrCreate();
        foreach (var col in go.GetComponentsInChildren<Collider>(true))
        {
            // Triggers are skipped because they take no part in contact friction.
            if (col == null || col.isTrigger)
                continue;
            col.material = material;
        }
    }
}
