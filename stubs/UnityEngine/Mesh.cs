// Stand-in for the Unity engine (not Unity's code): UnityEngine.Mesh. Vertex data, sub-meshes, bounds and normals
// computed for real; nothing is uploaded to a GPU. Arrays are copied in and out, as Unity does.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private readonly struct SubMesh
        {
            public SubMesh(int[] indices, MeshTopology topology)
            {
                Indices = indices;
                Topology = topology;
            }

            public int[] Indices { get; }
            public MeshTopology Topology { get; }
        }

        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector2[] m_UV = Array.Empty<Vector2>();
        // Replaced, never changed in place, so a copy made by Instantiate cannot share edits.
        private SubMesh[] m_SubMeshes = { new SubMesh(Array.Empty<int>(), MeshTopology.Triangles) };
        private Bounds m_Bounds;

        public Mesh()
        {
        }

        /// <summary>
        /// The format is stored but never read here: nothing checks the vertex count or any index
        /// against it, whereas Unity limits a UInt16 mesh to what 16-bit indices can address.
        /// </summary>
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public int vertexCount => m_Vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => m_Vertices = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone();
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_UV.Clone();
            set => m_UV = value == null ? Array.Empty<Vector2>() : (Vector2[])value.Clone();
        }

        /// <summary>All triangle indices of all triangle sub-meshes; setting it makes one sub-mesh and recalculates bounds.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var subMesh in m_SubMeshes)
                {
                    if (subMesh.Topology == MeshTopology.Triangles) all.AddRange(subMesh.Indices);
                }
                return all.ToArray();
            }
            set
            {
                var indices = value == null ? Array.Empty<int>() : (int[])value.Clone();
                if (!IndicesValid(indices, MeshTopology.Triangles, "triangles")) return;
                m_SubMeshes = new[] { new SubMesh(indices, MeshTopology.Triangles) };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Length;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                var resized = new SubMesh[value];
                for (var i = 0; i < value; i++)
                {
                    resized[i] = i < m_SubMeshes.Length ? m_SubMeshes[i] : new SubMesh(Array.Empty<int>(), MeshTopology.Triangles);
                }
                m_SubMeshes = resized;
            }
        }

        public Bounds bounds
        {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        public void Clear()
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_UV = Array.Empty<Vector2>();
            m_SubMeshes = new[] { new SubMesh(Array.Empty<int>(), MeshTopology.Triangles) };
            m_Bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();

        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();

        /// <summary>Channel 0 is uv; the stand-in keeps no other channel.</summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) m_UV = uvs.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        /// <summary>As Unity: a bad sub-mesh index or an index past the vertices logs an error and changes nothing.</summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Length)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            var copy = new int[indices.Length];
            for (var i = 0; i < indices.Length; i++) copy[i] = indices[i] + baseVertex;
            if (!IndicesValid(copy, topology, "indices")) return;
            var subMeshes = (SubMesh[])m_SubMeshes.Clone();
            subMeshes[submesh] = new SubMesh(copy, topology);
            m_SubMeshes = subMeshes;
            if (calculateBounds) RecalculateBounds();
        }

        private bool IndicesValid(int[] indices, MeshTopology topology, string what)
        {
            var perPrimitive = topology switch { MeshTopology.Triangles => 3, MeshTopology.Quads => 4, MeshTopology.Lines => 2, _ => 1 };
            if (indices.Length % perPrimitive != 0)
            {
                Debug.LogError("Failed setting " + what + ". The number of supplied indices must be a multiple of " + perPrimitive + ".");
                return false;
            }
            foreach (var index in indices)
            {
                if (index < 0 || index >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting " + what + ". Some indices are referencing out of bounds vertices.");
                    return false;
                }
            }
            return true;
        }

        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].Indices.Length;

        public MeshTopology GetTopology(int submesh) => m_SubMeshes[submesh].Topology;

        public int[] GetIndices(int submesh) => (int[])m_SubMeshes[submesh].Indices.Clone();

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var min = m_Vertices[0];
            var max = m_Vertices[0];
            foreach (var v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            m_Bounds = b;
        }

        /// <summary>Each vertex gets the normalized sum of the (area-weighted) normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_Vertices.Length];
            foreach (var subMesh in m_SubMeshes)
            {
                if (subMesh.Topology != MeshTopology.Triangles) continue;
                var t = subMesh.Indices;
                for (var i = 0; i + 2 < t.Length; i += 3)
                {
                    var face = Vector3.Cross(m_Vertices[t[i + 1]] - m_Vertices[t[i]], m_Vertices[t[i + 2]] - m_Vertices[t[i]]);
                    sums[t[i]] += face;
                    sums[t[i + 1]] += face;
                    sums[t[i + 2]] += face;
                }
            }
            for (var i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            m_Normals = sums;
        }
    }
}
