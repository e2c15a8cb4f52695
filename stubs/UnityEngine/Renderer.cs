// Stand-in for the Unity engine (not Unity's code): UnityEngine.Renderer. Keeps its materials and settings; draws nothing.
// bounds come from the MeshFilter's mesh in world space.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private bool materialInstanced;
        private readonly Dictionary<int, MaterialPropertyBlock> propertyBlocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;

        /// <summary>
        /// Stored as given: Unity keeps sortingOrder within the 16-bit signed range of -32768 to
        /// 32767, but this stub takes any int.
        /// </summary>
        public int sortingOrder { get; set; }

        public bool receiveShadows { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get { return materials.Length > 0 ? materials[0] : null; }
            set
            {
                if (materials.Length == 0)
                {
                    materials = new Material[1];
                }

                materials[0] = value;
                materialInstanced = false;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set
            {
                materials = value != null ? (Material[])value.Clone() : new Material[0];
                materialInstanced = false;
            }
        }

        // Unity gives this renderer its own copy of the shared material the first time it is read.
        public Material material
        {
            get
            {
                var shared = sharedMaterial;
                if (shared != null && !materialInstanced)
                {
                    var instance = new Material(shared);
                    instance.name = shared.name + " (Instance)";
                    materials[0] = instance;
                    materialInstanced = true;
                }

                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                materialInstanced = true;
            }
        }

        public Bounds bounds
        {
            get
            {
                var filter = gameObject.GetComponent<MeshFilter>();
                var mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }

                var local = mesh.bounds;
                return Collider.LocalBoxToWorld(transform, local.center, local.size);
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            propertyBlocks.TryGetValue(materialIndex, out var stored);
            properties.CopyFrom(stored);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null)
            {
                propertyBlocks.Remove(materialIndex);
                return;
            }

            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            propertyBlocks[materialIndex] = copy;
        }
    }
}
