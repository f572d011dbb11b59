using UnityEngine;

namespace WoodFloors2645;

/// <summary>
/// Marks authored snap anchors for ramp placement.
/// </summary>
internal sealed class SnapRole : MonoBehaviour
{
    internal enum End { Low, High, Side, Mid }
    internal enum Lateral { L, C, R, None }

    internal End SlopeEnd;
    internal Lateral Side;

    internal static SnapRole Get(Transform t)
    {
        // Null when the transform is null or has no SnapRole.
        return t != null ? t.GetComponent<SnapRole>() : null;
    }
}
