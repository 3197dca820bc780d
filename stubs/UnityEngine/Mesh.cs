// A stand-in for the game engine: Mesh, vertex and triangle data with its bounds and normals.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>How a submesh's indices are read.</summary>
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    /// <summary>Mesh data: vertices, normals, colours and one submesh of triangles.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] verticesValue = new Vector3[0];
        private Vector3[] normalsValue = new Vector3[0];
        private Color[] colorsValue = new Color[0];
        private int[] trianglesValue = new int[0];

        public Mesh() { name = ""; }

        /// <summary>Whether scripts may read the data; the stand-in's meshes always are.</summary>
        public bool isReadable { get { return true; } }

        public int vertexCount { get { return verticesValue.Length; } }

        public int subMeshCount { get { return 1; } }

        public Bounds bounds { get; set; }

        /// <summary>A copy of the vertices; setting them keeps the bounds until RecalculateBounds.</summary>
        public Vector3[] vertices
        {
            get { return (Vector3[])verticesValue.Clone(); }
            set { verticesValue = (Vector3[])value.Clone(); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])normalsValue.Clone(); }
            set { normalsValue = (Vector3[])value.Clone(); }
        }

        public Color[] colors
        {
            get { return (Color[])colorsValue.Clone(); }
            set { colorsValue = (Color[])value.Clone(); }
        }

        /// <summary>The triangle indices; setting them checks them against the vertices and updates the bounds.</summary>
        public int[] triangles
        {
            get { return (int[])trianglesValue.Clone(); }
            set
            {
                foreach (int i in value) {
                    if (i < 0 || i >= verticesValue.Length)
                        throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                }
                trianglesValue = (int[])value.Clone();
                RecalculateBounds();
            }
        }

        public MeshTopology GetTopology(int submesh) { return MeshTopology.Triangles; }

        public int[] GetTriangles(int submesh) { return triangles; }

        public void SetVertices(Vector3[] inVertices) { vertices = inVertices; }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }

        /// <summary>Sets the bounds to enclose every vertex.</summary>
        public void RecalculateBounds()
        {
            if (verticesValue.Length == 0) {
                bounds = new Bounds();
                return;
            }
            var b = new Bounds(verticesValue[0], Vector3.zero);
            foreach (Vector3 v in verticesValue)
                b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Area-weighted vertex normals from the triangles.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verticesValue.Length];
            for (int i = 0; i + 2 < trianglesValue.Length; i += 3) {
                int a = trianglesValue[i], b = trianglesValue[i + 1], c = trianglesValue[i + 2];
                Vector3 face = Vector3.Cross(verticesValue[b] - verticesValue[a], verticesValue[c] - verticesValue[a]);
                n[a] += face;
                n[b] += face;
                n[c] += face;
            }
            for (int i = 0; i < n.Length; i++)
                n[i] = n[i].normalized;
            normalsValue = n;
        }
    }
}
