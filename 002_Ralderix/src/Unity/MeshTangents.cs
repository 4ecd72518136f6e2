using System.Collections.Generic;
using UnityEngine;

namespace Ralderix.Unity {

/// <summary>
/// Tangent derivation for generated render meshes. Each vertex's U and V
/// axes are projected onto the plane of its normal; the handedness sign
/// comes from the projected V axis. The output list is cleared and refilled.
/// </summary>
internal static class MeshTangents {
    /// <summary>World X as U and world Z as V for every vertex.</summary>
    internal static void FillPlanar(List<Vector3> normals,
                                    List<Vector4> into) {
        into.Clear();
        // The output always has exactly one tangent per normal.
        for (int i = 0; i < normals.Count; i++) {
            into.Add(Tangent(normals[i], Vector3.right, Vector3.forward));
        }
    }

    /// <summary>
    /// Box faces: the per-vertex axis (0 = X, 1 = Y, 2 = Z) picks the face's
    /// U/V pair, leaving the rest to Tangent.
    /// </summary>
    internal static void FillBox(List<Vector3> normals, List<int> axis,
                                 List<Vector4> into) {
        into.Clear();
        for (int i = 0; i < normals.Count; i++) {
            Vector3 n = normals[i];
            // Axis 0 uses Z as U and Y as V, and 2 uses X and Y. Any other value, including 1,
            // uses X and Z as in FillPlanar. The axis list must be at least as long as normals.
            into.Add(axis[i] switch {
                0 => Tangent(n, Vector3.forward, Vector3.up),
                2 => Tangent(n, Vector3.right, Vector3.up),
                _ => Tangent(n, Vector3.right, Vector3.forward),
            });
        }
    }

    private static Vector4 Tangent(Vector3 n, Vector3 uAxis, Vector3 vAxis) {
        Vector3 t = uAxis - n * Vector3.Dot(n, uAxis);
        // When U is nearly parallel to the normal, its projection collapses; for a normal along X
        // with U = X, t is zero. Up is tried as a fallback, then forward.
        if (t.sqrMagnitude < 1e-4f) {
            t = Vector3.Cross(n, Vector3.up);
            if (t.sqrMagnitude < 1e-4f) t = Vector3.Cross(n, Vector3.forward);
        }
        t.Normalize();
        Vector3 v = vAxis - n * Vector3.Dot(n, vAxis);
        // Convert a mirrored UV basis into the one sign `w` Unity shaders use.
        float sign = Vector3.Dot(Vector3.Cross(n, t), v) >= 0f ? 1f : -1f;
        return new Vector4(t.x, t.y, t.z, sign);
    }
}

}
