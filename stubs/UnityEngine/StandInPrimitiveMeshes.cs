// Part of the Unity engine stand-in (not Unity's API): the meshes and the default material that GameObject.CreatePrimitive
// gives, with Unity's sizes (cube 1, sphere diameter 1, cylinder and capsule 2 high, quad 1x1 facing -Z, plane 10x10).
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class StandInPrimitiveMeshes
    {
        private static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material defaultMaterial;

        internal static Mesh Get(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out var cached) && cached != null)
            {
                return cached;
            }

            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    AddBox(vertices, triangles);
                    break;
                case PrimitiveType.Quad:
                    AddQuad(vertices, triangles, new Vector3(-0.5f, -0.5f, 0f), Vector3.right, Vector3.up);
                    break;
                case PrimitiveType.Plane:
                    // The plane is a single quad of two triangles, where Unity's plane is a 10x10
                    // grid of quads.
                    AddQuad(vertices, triangles, new Vector3(-5f, 0f, -5f), Vector3.forward * 10f, Vector3.right * 10f);
                    break;
                case PrimitiveType.Sphere:
                    AddRound(vertices, triangles, 12, 8, 0.5f, 0f);
                    break;
                default:
                    // Capsule and Cylinder both come here and get the same cylinder, 1 across and
                    // 2 high, with flat caps that share the rim vertices. Unity's capsule has
                    // rounded ends instead.
                    AddRound(vertices, triangles, 12, 2, 0.5f, 1f);
                    break;
            }

            var mesh = new Mesh();
            mesh.name = type.ToString();
            // Only positions and triangles are set, and normals are computed from them, whereas
            // Unity's primitives also carry UVs.
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0, true);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            meshes[type] = mesh;
            return mesh;
        }

        internal static Material DefaultMaterial()
        {
            if (defaultMaterial == null)
            {
                defaultMaterial = new Material(Shader.Find("Standard"));
                defaultMaterial.name = "Default-Material";
            }

            return defaultMaterial;
        }

        private static void AddBox(List<Vector3> vertices, List<int> triangles)
        {
            var axes = new[] { Vector3.right, Vector3.up, Vector3.forward };
            for (int axis = 0; axis < 3; axis++)
            {
                var normal = axes[axis];
                var u = axes[(axis + 1) % 3];
                var v = axes[(axis + 2) % 3];
                AddQuad(vertices, triangles, normal * 0.5f - u * 0.5f - v * 0.5f, u, v);
                AddQuad(vertices, triangles, -normal * 0.5f - u * 0.5f - v * 0.5f, v, u);
            }
        }

        private static void AddQuad(List<Vector3> vertices, List<int> triangles, Vector3 corner, Vector3 u, Vector3 v)
        {
            int first = vertices.Count;
            vertices.Add(corner);
            vertices.Add(corner + v);
            vertices.Add(corner + u + v);
            vertices.Add(corner + u);
            triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
        }

        // Sphere (rings > 2, halfHeight 0) or cylinder (rings 2, straight side from -halfHeight to +halfHeight) around Y.
        private static void AddRound(List<Vector3> vertices, List<int> triangles, int segments, int rings, float radius, float halfHeight)
        {
            int first = vertices.Count;
            for (int ring = 0; ring <= rings; ring++)
            {
                float y, ringRadius;
                if (halfHeight > 0f)
                {
                    y = ring == 0 ? -halfHeight : ring == rings ? halfHeight : 0f;
                    ringRadius = radius;
                }
                else
                {
                    float polar = Mathf.PI * ring / rings;
                    y = -Mathf.Cos(polar) * radius;
                    ringRadius = Mathf.Sin(polar) * radius;
                }

                for (int segment = 0; segment < segments; segment++)
                {
                    float angle = 2f * Mathf.PI * segment / segments;
                    vertices.Add(new Vector3(Mathf.Cos(angle) * ringRadius, y, Mathf.Sin(angle) * ringRadius));
                }
            }

            for (int ring = 0; ring < rings; ring++)
            {
                for (int segment = 0; segment < segments; segment++)
                {
                    int a = first + ring * segments + segment;
                    int b = first + ring * segments + (segment + 1) % segments;
                    triangles.AddRange(new[] { a, a + segments, b, b, a + segments, b + segments });
                }
            }

            if (halfHeight > 0f)
            {
                int bottom = vertices.Count;
                vertices.Add(new Vector3(0f, -halfHeight, 0f));
                vertices.Add(new Vector3(0f, halfHeight, 0f));
                for (int segment = 0; segment < segments; segment++)
                {
                    int next = (segment + 1) % segments;
                    triangles.AddRange(new[] { bottom, first + segment, first + next });
                    triangles.AddRange(new[] { bottom + 1, first + rings * segments + next, first + rings * segments + segment });
                }
            }
        }
    }
}
