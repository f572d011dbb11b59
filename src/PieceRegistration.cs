/*
 * Defines six ramp variants and turns each into a hammer build piece once the game's vanilla
 * prefabs are available. Register adds English names and descriptions, then subscribes to Jotunn's
 * vanilla-prefabs event. The handler builds each prefab with FloorPrefabBuilder, resolves its icon
 * through IconHelper, and adds it to PieceManager with cost and station from ConfigManager. Only
 * when all six succeed does it set _registered and unsubscribe; otherwise it stays subscribed.
 * IsAngledWoodFloor recognises placed ramps by object name.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WoodFloors2645;

// Registers six wood ramp build pieces (26°, 45°, 67°; physical plus rotated variants).
internal static class PieceRegistration
{
    /// <summary>
    /// Stops the handler body from running again after a fully successful pass.
    /// </summary>
    private static bool _registered;

    /// <summary>26° top (label 26) + 45° top (45) + 67° top (67); vanilla grain + rotated copies.</summary>
    internal static readonly RampVariant[] Variants = new RampVariant[]
    {
        Make(26, 1f, rotated: false,
            "Wood Ramp 26°",
            "A wood ramp that matches vanilla 26° beams and thatch roofs (2 m across, 1 m rise)."),
        Make(45, 2f, rotated: false,
            "Wood Ramp 45°",
            "A wood ramp that matches vanilla 45° beams and thatch roofs (2 m across, 2 m rise)."),
        Make(67, 4f, rotated: false,
            "Wood Ramp 67°",
            "A wood ramp that matches vanilla 67° beams and thatch roofs (2 m across, 4 m rise)."),
        Make(26, 1f, rotated: true,
            "Wood Ramp 26° (Rotated)",
            "Same slope as Wood Ramp 26°, with plank grain rotated 90°."),
        Make(45, 2f, rotated: true,
            "Wood Ramp 45° (Rotated)",
            "Same slope as Wood Ramp 45°, with plank grain rotated 90°."),
        Make(67, 4f, rotated: true,
            "Wood Ramp 67° (Rotated)",
            "Same slope as Wood Ramp 67°, with plank grain rotated 90°.")
    };

    /// <summary>
    /// Derives every name from label and rotation. For example, Make(45, 2f, rotated: true, ...)
    /// gives piece_wood_floor_45_rot90 with tokens $woodramps_ramp45_rot90_name and _description.
    /// Rise over the 2 m run sets the angle, so 1 m gives about 26.57°.
    /// </summary>
    private static RampVariant Make(int label, float rise, bool rotated, string displayName, string description)
    {
        var suffix = rotated ? "_rot90" : string.Empty;
        return new RampVariant
        {
            Label = label,
            Rise = rise,
            Rotated = rotated,
            PieceName = $"piece_wood_floor_{label}{suffix}",
            TokenName = $"$woodramps_ramp{label}{suffix}_name",
            TokenDescription = $"$woodramps_ramp{label}{suffix}_description",
            DisplayName = displayName,
            Description = description
        };
    }

    /// <summary>
    /// Must stay below Variants: static initialisers run in text order, so Variants is already
    /// filled when BuildPieceNames reads it.
    /// </summary>
    private static readonly HashSet<string> PieceNames = BuildPieceNames();

    private static HashSet<string> BuildPieceNames()
    {
        // Ordinal comparison makes the IsAngledWoodFloor lookup exact and case-sensitive.
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var v in Variants)
            set.Add(v.PieceName);
        return set;
    }

    internal static void Register()
    {
        // Translations are added before any prefab exists, so the tokens later used in PieceConfig
        // have English text.
        var localization = LocalizationManager.Instance.GetLocalization();
        foreach (var variant in Variants)
        {
            localization.AddTranslation("English", variant.TokenName, variant.DisplayName);
            localization.AddTranslation("English", variant.TokenDescription, variant.Description);
        }

        PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
    }

    /// <summary>
    /// Called from Plugin.OnDestroy; removing a handler that is no longer subscribed does nothing.
    /// </summary>
    internal static void Unregister()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
    }

    private static void OnVanillaPrefabsAvailable()
    {
        if (_registered)
            return;

        try
        {
            bool ok = true;
            // &= on bool does not short-circuit, so every variant is attempted even after one
            // fails, and ok ends false if any failed.
            foreach (var variant in Variants)
                ok &= RegisterFloor(variant);

            // _registered stays false and the handler stays subscribed, so a later raise of the
            // event runs all variants again.
            if (!ok)
            {
                Plugin.Log.LogError("One or more wood ramp pieces failed to register.");
                return;
            }

            _registered = true;
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            Plugin.Log.LogInfo(
                $"Registered {Variants.Length} wood ramp pieces (26°, 45°, 67° + rotated).");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Failed to register wood ramps: {ex}");
        }
    }

    private static bool RegisterFloor(RampVariant variant)
    {
        string pieceName = variant.PieceName;
        var prefab = FloorPrefabBuilder.CreateAngledFloor(variant);
        if (prefab == null)
        {
            Plugin.Log.LogError($"Failed to create prefab '{pieceName}'.");
            return false;
        }

        // An icon failure is not fatal; the piece registers with a null icon.
        Sprite icon = null;
        try
        {
            icon = IconHelper.CreateAngledPieceIcon(prefab, variant, pieceName + "_icon");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Icon resolve failed for '{pieceName}': {ex.Message}");
        }

        var config = new PieceConfig
        {
            Name = variant.TokenName,
            Description = variant.TokenDescription,
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Building,
            AllowedInDungeons = false,
            Icon = icon
        };

        // When this setting is off, no crafting station is required.
        if (ConfigManager.RequireWorkbench.Value)
            config.CraftingStation = CraftingStations.Workbench;

        // Cost is clamped to at least one Wood, so a configured 0 or -3 becomes 1.
        config.AddRequirement(new RequirementConfig("Wood",
            Mathf.Max(1, ConfigManager.WoodCost.Value), 0, true));

        // The prefab is named PieceName before the CustomPiece is built; IsAngledWoodFloor relies
        // on that name to match placed copies.
        prefab.name = pieceName;
        var customPiece = new CustomPiece(prefab, false, config);

        if (!PieceManager.Instance.AddPiece(customPiece))
        {
            Plugin.Log.LogError($"PieceManager rejected {pieceName}.");
            return false;
        }

        try
        {
            // The icon is also written directly onto the prefab's Piece after registration; this
            // step is skipped when no icon was resolved.
            var placedPiece = prefab.GetComponent<Piece>();
            if (placedPiece != null && icon != null)
                placedPiece.m_icon = icon;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Failed to assign m_icon on '{pieceName}': {ex.Message}");
        }

        // Computed only for the log line below.
        int stableHash = pieceName.GetStableHashCode();
        string rotNote = variant.Rotated ? ", plank yaw 90°" : string.Empty;
        Plugin.Log.LogInfo(
            $"Registered build piece '{pieceName}' at {variant.AngleDegrees:0.##}° " +
            $"(rise {variant.Rise} m{rotNote}, hash {stableHash}).");

        return true;
    }

    /// <summary>True for any registered angled wood ramp variant (either plank rotation).</summary>
    internal static bool IsAngledWoodFloor(GameObject go)
    {
        if (go == null)
            return false;

        // Unity appends (Clone) to instantiated copies, so piece_wood_floor_26(Clone) becomes
        // piece_wood_floor_26 before the lookup.
        var name = go.name.Replace("(Clone)", string.Empty).Trim();
        return PieceNames.Contains(name);
    }

    /// <summary>True when this piece is an angled wood ramp.</summary>
    internal static bool IsAngledWoodFloor(Piece piece)
    {
        return piece != null && IsAngledWoodFloor(piece.gameObject);
    }
}
