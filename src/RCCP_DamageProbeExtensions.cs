/*
 * Extension that returns a copy of a Vector3 with only Y replaced.
 */
using UnityEngine;

internal static class RCCP_DamageProbeExtensions
{
    public static Vector3 WithY(this Vector3 v, float y)
    {
        return new Vector3(v.x, y, v.z);
    }
}
