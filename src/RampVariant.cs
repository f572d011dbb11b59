using UnityEngine;

namespace WoodFloors2645;

// Describes one of the six shipped variants: 26°, 45°, and 67° ramps, each with 0° and 90° plank grain.
internal sealed class RampVariant
{
    /// <summary>Horizontal run (2 m).</summary>
    internal const float Run = 2f;

    /// <summary>Plank width (0.5 m).</summary>
    internal const float PlankWidth = 0.5f;

    /// <summary>
    /// Nominal slope in whole degrees, used in names and icon files; the true angle comes from
    /// AngleDegrees.
    /// </summary>
    internal int Label;
    /// <summary>Vertical rise: 1 / 2 / 4 m for 26° / 45° / 67°.</summary>
    internal float Rise;
    internal bool Rotated;

    internal string PieceName;
    internal string TokenName;
    internal string TokenDescription;
    internal string DisplayName;
    internal string Description;

    /// <summary>Slope angle in degrees from rise over run.</summary>
    internal float AngleDegrees => Mathf.Atan2(Rise, Run) * Mathf.Rad2Deg;

    /// <summary>Hypotenuse length along the slope surface.</summary>
    internal float SlopeLength => Mathf.Sqrt(Run * Run + Rise * Rise);
}
