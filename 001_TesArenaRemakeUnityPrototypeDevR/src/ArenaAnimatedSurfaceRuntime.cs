using System.Collections.Generic;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

// Owns exactly one bound source material. Runtime instantiation gives every world
// map its own material/property state, so a viewer cannot leak a WATERANI phase
// into the next map load. Reset behavior is deterministic.
public sealed class ArenaAnimatedSurfaceRuntime : MonoBehaviour
{
    private static readonly int MainTexturePropertyId = Shader.PropertyToID("_MainTex");
    private readonly List<RendererBinding> rendererBindings = new();
    public string ResourceIdentity = "WATERANI.RCI";
    public Material TargetMaterial;
    public Texture2D[] Frames = System.Array.Empty<Texture2D>();
    public float FrameDuration = 0.08f;
    public int CurrentFrame;
    public int BoundRendererSlotCount => rendererBindings.Count;
    private Material boundSourceMaterial;
    private Material runtimeMaterial;
    private MaterialPropertyBlock propertyBlock;
    private float resetEpoch;

    public void Configure(Material material, Texture2D[] frames, float frameDuration,
        string resourceIdentity = "WATERANI.RCI")
    {
        ResourceIdentity = resourceIdentity;
        TargetMaterial = material;
        Frames = frames;
        FrameDuration = frameDuration;
        // Bindings are cached before the runtime copy is installed, because installation finds the
        // renderers to swap through these bindings and then re-caches them against the copy.
        CacheRendererBindings();
        if (Application.isPlaying)
            InstallRuntimeMaterial(material);
        // Reset runs last so that frame 0 lands on the runtime copy when one exists.
        ResetAnimation();
    }

    private void OnEnable()
    {
        // A source-role remap may have swapped materials since the previous Configure.
        CacheRendererBindings();
        if (Application.isPlaying && TargetMaterial != null)
            InstallRuntimeMaterial(TargetMaterial);
        ResetAnimation();
    }

    private void Update()
    {
        if (TargetMaterial == null || Frames.Length == 0 || FrameDuration <= 0f)
            return;

        // Elapsed time keeps frame timing deterministic in edit and play modes;
        // frames are not blended or interpolated.
        int frame = Mathf.FloorToInt((Time.unscaledTime - resetEpoch) / FrameDuration) % Frames.Length;
        // The texture is only reassigned when the index changes. For example, with FrameDuration
        // 0.08 and 0.5 s since reset, the index is floor(6.25) = 6, wrapped by Frames.Length.
        if (frame != CurrentFrame)
            SetFrame(frame);
    }

    public void SetFrame(int frame)
    {
        // Update returns early on an empty array, so an out-of-range index only comes from direct
        // callers.
        if (frame < 0 || frame >= Frames.Length)
            throw new System.ArgumentOutOfRangeException(nameof(frame));
        CurrentFrame = frame;
        ApplyFrame(Frames[frame]);
    }

    public void ResetAnimation()
    {
        // The epoch is set before frame 0 is applied, so Update counts elapsed time from this
        // reset.
        resetEpoch = Time.unscaledTime;
        if (TargetMaterial != null && Frames.Length > 0)
            SetFrame(0);
        else
            CurrentFrame = 0;
    }

    // Replacement renderers, including static-chunk tiles, are attached to the same
    // runtime material instance and receive the currently displayed RCI frame.
    public void AdoptGeneratedSurface(GameObject surfaceRoot)
    {
        if (TargetMaterial == null) throw new System.InvalidOperationException(
            "ANIMATED_SURFACE_MATERIAL_REQUIRED");
        if (Application.isPlaying && runtimeMaterial == null)
            InstallRuntimeMaterial(TargetMaterial);
        // Destroyed renderers compare equal to null in Unity and are dropped before new bindings
        // are added.
        rendererBindings.RemoveAll(binding => binding.Renderer == null);
        foreach (var renderer in surfaceRoot.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                if (runtimeMaterial != null && materials[i] == TargetMaterial)
                {
                    materials[i] = runtimeMaterial;
                    changed = true;
                    // The duplicate check keeps adopting the same surface twice from adding a
                    // second binding for one renderer slot.
                    bool known = false;
                    foreach (var binding in rendererBindings)
                    {
                        if (binding.Renderer == renderer && binding.MaterialIndex == i)
                        {
                            known = true;
                            break;
                        }
                    }
                    if (!known)
                        rendererBindings.Add(new RendererBinding(renderer, i));
                }
            }
            if (changed)
                renderer.sharedMaterials = materials;
        }
        // Without a runtime instance, bindings are re-cached against the source
        // material the generated tiles carry.
        if (runtimeMaterial == null)
            CacheRendererBindings();
        // Adopted tiles show the frame already on screen instead of waiting for the next frame
        // change.
        if (Frames.Length > 0)
            ApplyFrame(Frames[CurrentFrame]);
    }

    private void CacheRendererBindings()
    {
        rendererBindings.Clear();
        // Once installed, the runtime copy takes precedence over the source material for binding
        // lookups.
        var sourceMaterial = runtimeMaterial ?? TargetMaterial;
        boundSourceMaterial = sourceMaterial;
        if (sourceMaterial == null)
            return;
        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] == sourceMaterial)
                    rendererBindings.Add(new RendererBinding(renderer, i));
            }
        }
    }

    // The runtime copy owns texture state in Play Mode. The source RCI copy remains
    // pristine.
    private void InstallRuntimeMaterial(Material sourceMaterial)
    {
        // Only one copy is ever made per component. Later calls with a different source material
        // are ignored.
        if (runtimeMaterial != null)
            return;

        runtimeMaterial = new Material(sourceMaterial) {
            name = sourceMaterial.name + "__MAP_LOCAL_ANIMATED_SURFACE",
            // The copy is owned by one map runtime and is never saved or
            // unloaded as an unused asset.
            hideFlags = HideFlags.DontSave
        };
        var renderers = new HashSet<Renderer>();
        foreach (var binding in rendererBindings)
            if (binding.Renderer != null)
                renderers.Add(binding.Renderer);
        foreach (var renderer in renderers)
        {
            var materials = renderer.sharedMaterials;
            bool replaced = false;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != sourceMaterial)
                    continue;
                materials[i] = runtimeMaterial;
                replaced = true;
            }
            if (replaced)
                renderer.sharedMaterials = materials;
        }
        // Bindings are rebuilt so they point at the runtime copy rather than the replaced source.
        CacheRendererBindings();
    }

    // In Play Mode the runtime copy receives the frame. Otherwise, for every bound
    // renderer and material index, the _MainTex slot is replaced through a property
    // block without creating a retained per-renderer material.
    private void ApplyFrame(Texture2D frame)
    {
        if (runtimeMaterial != null)
        {
            runtimeMaterial.SetTexture(MainTexturePropertyId, frame);
            return;
        }
        // Bindings are re-cached only when the source material changed or none
        // are bound.
        if (boundSourceMaterial != TargetMaterial || rendererBindings.Count == 0)
            CacheRendererBindings();
        propertyBlock ??= new MaterialPropertyBlock();
        foreach (var binding in rendererBindings)
        {
            if (binding.Renderer == null)
                continue;
            // Clearing and then reading the existing block keeps other per-renderer overrides on
            // that slot. Only _MainTex is replaced.
            propertyBlock.Clear();
            binding.Renderer.GetPropertyBlock(propertyBlock, binding.MaterialIndex);
            propertyBlock.SetTexture(MainTexturePropertyId, frame);
            binding.Renderer.SetPropertyBlock(propertyBlock, binding.MaterialIndex);
        }
    }

    private void OnDestroy()
    {
        if (runtimeMaterial == null)
            return;
        // Destroy is not allowed outside Play Mode, so edit mode needs DestroyImmediate.
        if (Application.isPlaying)
            Destroy(runtimeMaterial);
        else
            DestroyImmediate(runtimeMaterial);
        runtimeMaterial = null;
    }

    /// <summary>
    /// One renderer slot: a renderer can carry several materials, and only matching indices are
    /// bound.
    /// </summary>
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
