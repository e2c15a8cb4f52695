/*
 * Cycles a set of textures on each child renderer slot that uses one target material, timed by
 * unscaled time. Configure or OnEnable first scans child renderers for slots holding the target
 * material. In play mode it then clones that material, swaps the clone into those slots and
 * rescans, so each frame change sets the texture once on the clone. Outside play mode no clone is
 * made, and each frame is pushed through per-slot property blocks instead. ResetAnimation restarts
 * timing and shows frame 0, Update advances only when the computed frame changes, and OnDestroy
 * disposes of the clone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    [DisallowMultipleComponent]
    public sealed class ArenaAnimatedSurfaceRuntime : MonoBehaviour
    {
        public string ResourceIdentity = "WATERANI.RCI";
        public Material TargetMaterial;
        public Texture2D[] Frames = Array.Empty<Texture2D>();
        public float FrameDuration = 0.080f;
        public int CurrentFrame;
        /// <summary>
        /// Each entry is a renderer plus the index of one of its material slots that held the bound
        /// material at scan time; a renderer appears once per matching slot.
        /// </summary>
        private readonly List<RendererBinding> rendererBindings = new();
        private static readonly int MainTexturePropertyId = Shader.PropertyToID("_MainTex");
        /// <summary>
        /// Material the bindings were last scanned against; ApplyFrame rescans when this no longer
        /// equals TargetMaterial.
        /// </summary>
        private Material boundSourceMaterial;
        private Material runtimeMaterial;
        private MaterialPropertyBlock propertyBlock;
        /// <summary>
        /// Unscaled time of the last ResetAnimation; Update measures elapsed time from here.
        /// </summary>
        private float resetEpoch;
        public int BoundRendererSlotCount => rendererBindings.Count;

        public void Configure(Material material, Texture2D[] frames, float frameDuration)
        {
            TargetMaterial = material;
            Frames = frames;
            FrameDuration = frameDuration;
            // Bindings must be scanned before the clone is installed, because installation only
            // swaps slots on renderers found by this scan.
            CacheRendererBindings();
            if (Application.isPlaying)
            {
                InstallRuntimeMaterial(material);
            }

            ResetAnimation();
        }

        private void OnEnable()
        {
            CacheRendererBindings();
            if (Application.isPlaying && TargetMaterial != null)
            {
                InstallRuntimeMaterial(TargetMaterial);
            }
            ResetAnimation();
        }

        private void Update()
        {
            if (TargetMaterial == null || Frames.Length == 0 || FrameDuration <= 0.0f)
            {
                return;
            }

            // Example: with FrameDuration 0.08 and 8 frames, 1.0 s after reset gives floor(12.5) =
            // 12, and 12 % 8 = 4. Unscaled time keeps running while timeScale is zero.
            int frame = Mathf.FloorToInt((Time.unscaledTime - resetEpoch) / FrameDuration) % Frames.Length;
            // Skipping here avoids re-setting the same texture on every Update.
            if (frame == CurrentFrame)
            {
                return;
            }

            SetFrame(frame);
        }

        public void SetFrame(int frame)
        {
            if (frame < 0 || frame >= Frames.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(frame));
            }

            CurrentFrame = frame;
            ApplyFrame(Frames[frame]);
        }

        public void ResetAnimation()
        {
            resetEpoch = Time.unscaledTime;
            // SetFrame(0) would throw on an empty Frames array, so it is only called when frames
            // and a material exist.
            if (TargetMaterial != null && Frames.Length != 0)
            {
                SetFrame(0);
            }
            else
            {
                CurrentFrame = 0;
            }
        }

        private void CacheRendererBindings()
        {
            rendererBindings.Clear();
            // Once the clone is installed the slots hold it rather than TargetMaterial, so the
            // scan matches the clone instead.
            Material sourceMaterial = runtimeMaterial ?? TargetMaterial;
            boundSourceMaterial = sourceMaterial;
            if (sourceMaterial == null)
            {
                return;
            }

            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == sourceMaterial)
                    {
                        rendererBindings.Add(new RendererBinding(renderer, i));
                    }
                }
            }
        }

        private void InstallRuntimeMaterial(Material sourceMaterial)
        {
            // Only one clone is made per component; later Configure or OnEnable calls keep the
            // existing clone even if given another material.
            if (runtimeMaterial != null)
            {
                return;
            }

            // DontSave keeps the clone from being saved with the scene.
            runtimeMaterial = new Material(sourceMaterial)
            {
                name = sourceMaterial.name + "__MAP_LOCAL_ANIMATED_WATER",
                hideFlags = HideFlags.DontSave
            };

            // A set, so each renderer's material array is rewritten once even when several of its
            // slots matched.
            HashSet<Renderer> affectedRenderers = new();
            foreach (RendererBinding binding in rendererBindings)
            {
                if (binding.Renderer != null)
                {
                    affectedRenderers.Add(binding.Renderer);
                }
            }

            foreach (Renderer renderer in affectedRenderers)
            {
                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back for the swap to take effect.
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int index = 0; index < materials.Length; index++)
                {
                    if (materials[index] != sourceMaterial)
                    {
                        continue;
                    }

                    materials[index] = runtimeMaterial;
                    changed = true;
                }

                if (changed)
                {
                    renderer.sharedMaterials = materials;
                }
            }

            // Rescanning makes the bindings point at slots now holding the clone and makes
            // boundSourceMaterial the clone.
            CacheRendererBindings();
        }

        private void ApplyFrame(Texture2D frame)
        {
            // With a clone in place, one texture change reaches every slot that uses it.
            if (runtimeMaterial != null)
            {
                runtimeMaterial.SetTexture(MainTexturePropertyId, frame);
                return;
            }

            // Rescans when TargetMaterial was reassigned since the last scan or nothing was found,
            // for example when renderers were added later.
            if (boundSourceMaterial != TargetMaterial || rendererBindings.Count == 0)
            {
                CacheRendererBindings();
            }

            propertyBlock ??= new MaterialPropertyBlock();
            foreach (RendererBinding binding in rendererBindings)
            {
                if (binding.Renderer == null)
                {
                    continue;
                }

                // Clearing and then reading the slot's current block keeps its other overrides
                // while only the main texture is replaced.
                propertyBlock.Clear();
                binding.Renderer.GetPropertyBlock(propertyBlock, binding.MaterialIndex);
                propertyBlock.SetTexture(MainTexturePropertyId, frame);
                binding.Renderer.SetPropertyBlock(propertyBlock, binding.MaterialIndex);
            }
        }

        private void OnDestroy()
        {
            if (runtimeMaterial == null)
            {
                return;
            }

            // Destroy is deferred and only valid in play mode; edit mode needs DestroyImmediate.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(runtimeMaterial);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(runtimeMaterial);
            }
            runtimeMaterial = null;
        }

        private readonly struct RendererBinding
        {
            public readonly Renderer Renderer;
            public readonly int MaterialIndex;

            public RendererBinding(Renderer renderer, int materialIndex)
            {
                Renderer = renderer;
                MaterialIndex = materialIndex;
            }
        }
    }
}
