/*
 * Finds the center and size of an object's visible geometry from its child renderers and mesh
 * filters. The two bounds methods merge the world bounds of every child renderer except trail and
 * particle renderers. The extent and mesh methods set the root rotation to identity while they
 * measure, then restore it.
 */
using UnityEngine;

/// <summary>
/// Bound stuffs.
/// </summary>
public class RCCP_GetBounds {

    /// <summary>
    /// Gets the bounds center of the target transform.
    /// </summary>
    public static Vector3 GetBoundsCenter(Transform obj) {

        Renderer[] renderers = obj.GetComponentsInChildren<Renderer>();
        Bounds bound = new Bounds();

        bool hasGotFirst = false;

        foreach (Renderer renderer in renderers) {

            if (renderer is TrailRenderer || renderer is ParticleSystemRenderer)
                continue;

            // The first renderer's bounds seed the box so that the default zero-size bounds at the
            // origin never get encapsulated. If no renderer qualifies, the result stays at the
            // origin.
            if (!hasGotFirst) {

                hasGotFirst = true;
                bound = renderer.bounds;

            } else {

                bound.Encapsulate(renderer.bounds);

            }

        }

        return bound.center;

    }

    /// <summary>
    /// Gets the max bounds extent of the target transform.
    /// </summary>
    public static float MaxBoundsExtent(Transform obj) {

        Quaternion oldRot = obj.rotation;
        // Renderer bounds are world-axis-aligned, so a 4x1 box turned 45 degrees would report an
        // extent of about 1.77 instead of 2.
        obj.rotation = Quaternion.identity;

        Renderer[] renderers = obj.GetComponentsInChildren<Renderer>();
        Bounds bound = new Bounds();

        bool hasGotFirst = false;

        foreach (Renderer renderer in renderers) {

            if (renderer is TrailRenderer || renderer is ParticleSystemRenderer)
                continue;

            if (!hasGotFirst) {

                hasGotFirst = true;
                bound = renderer.bounds;

            } else {

                bound.Encapsulate(renderer.bounds);

            }

        }

        obj.rotation = oldRot;
        Vector3 extents = bound.extents;
        // This is the largest half-size: extents (2, 0.5, 1) give 2.
        return Mathf.Max(extents.x, extents.y, extents.z);

    }

    /// <summary>
    /// Gets the biggest mesh filter of the target transform.
    /// </summary>
    public static MeshFilter GetBiggestMesh(Transform obj) {

        Quaternion oldRot = obj.rotation;
        obj.rotation = Quaternion.identity;

        MeshFilter[] meshes = obj.GetComponentsInChildren<MeshFilter>();
        MeshFilter biggestMesh = meshes[0];

        for (int i = 0; i < meshes.Length; i++) {

            // Meshes are ranked by the diagonal length of their local bounds.
            if (meshes[i].mesh.bounds.size.magnitude > biggestMesh.mesh.bounds.size.magnitude) {

                biggestMesh = meshes[i];

            }

        }

        obj.rotation = oldRot;
        return biggestMesh;

    }

}
