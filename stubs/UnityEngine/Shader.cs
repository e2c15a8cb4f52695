// Stand-in for the Unity engine (not Unity's code): UnityEngine.Shader. Find returns one named shader object per name
// (no shader code exists); PropertyToID gives stable ids; globals are kept in dictionaries.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly object s_Lock = new object();
        private static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, float> s_GlobalFloats = new Dictionary<int, float>();
        private static readonly Dictionary<int, int> s_GlobalInts = new Dictionary<int, int>();
        private static readonly Dictionary<int, Color> s_GlobalColors = new Dictionary<int, Color>();
        private static readonly Dictionary<int, Vector4[]> s_GlobalVectorArrays = new Dictionary<int, Vector4[]>();

        private Shader()
        {
        }

        /// <summary>Unity's default queue for a shader with no Queue tag (Geometry).</summary>
        public int renderQueue => 2000;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_Lock)
            {
                // Any non-empty name yields a shader here. Unity's Shader.Find returns null when
                // no shader of that name is in the build.
                if (!s_Found.TryGetValue(name, out var shader) || shader == null)
                {
                    shader = new Shader { name = name };
                    s_Found[name] = shader;
                }
                return shader;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (s_Lock)
            {
                if (!s_Ids.TryGetValue(name, out var id))
                {
                    id = s_Ids.Count + 1;
                    s_Ids[name] = id;
                }
                return id;
            }
        }

        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) { lock (s_Lock) s_GlobalFloats[nameID] = value; }
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) { lock (s_Lock) return s_GlobalFloats.TryGetValue(nameID, out var v) ? v : 0f; }

        public static void SetGlobalInt(string name, int value) => SetGlobalInt(PropertyToID(name), value);
        /// <summary>
        /// Ints are kept apart from floats here, so GetGlobalFloat does not see a value set with
        /// SetGlobalInt. In Unity, SetGlobalInt stores a float property that GetGlobalFloat reads.
        /// </summary>
        public static void SetGlobalInt(int nameID, int value) { lock (s_Lock) s_GlobalInts[nameID] = value; }
        public static int GetGlobalInt(int nameID) { lock (s_Lock) return s_GlobalInts.TryGetValue(nameID, out var v) ? v : 0; }

        public static void SetGlobalColor(string name, Color value) => SetGlobalColor(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) { lock (s_Lock) s_GlobalColors[nameID] = value; }
        public static Color GetGlobalColor(string name) { lock (s_Lock) return s_GlobalColors.TryGetValue(PropertyToID(name), out var v) ? v : default; }

        public static void SetGlobalVectorArray(int nameID, Vector4[] values) { lock (s_Lock) s_GlobalVectorArrays[nameID] = (Vector4[])values.Clone(); }
        public static Vector4[] GetGlobalVectorArray(int nameID) { lock (s_Lock) return s_GlobalVectorArrays.TryGetValue(nameID, out var v) ? (Vector4[])v.Clone() : null; }
    }
}
