using System.Collections.Generic;
using UnityEngine;

/// <summary>Small meshes built in code for the tests.</summary>
public static class Meshes
{
    /// <summary>A flat grid of n x n vertices in the XZ plane, size metres across, centred on the origin.</summary>
    public static Mesh Grid(int n, float size)
    {
        var verts = new List<Vector3>();
        var tris = new List<int>();
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
                verts.Add(new Vector3(size * (x / (n - 1f) - 0.5f), 0f, size * (z / (n - 1f) - 0.5f)));
        for (int z = 0; z < n - 1; z++)
            for (int x = 0; x < n - 1; x++) {
                int i = z * n + x;
                tris.AddRange(new[] { i, i + n, i + 1, i + 1, i + n, i + n + 1 });
            }
        var mesh = new Mesh { vertices = verts.ToArray() };
        mesh.triangles = tris.ToArray();
        return mesh;
    }

    /// <summary>A GameObject with a MeshFilter and MeshRenderer drawing the mesh.</summary>
    public static GameObject Object(string name, Mesh mesh, Transform parent = null)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>();
        return go;
    }
}
