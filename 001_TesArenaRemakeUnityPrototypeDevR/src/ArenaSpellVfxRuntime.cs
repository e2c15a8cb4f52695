/*
 * Runs the spell presentation layer: a full-screen overlay animated for the player's element, and
 * world-space sprite effects for spell projectiles, arrows, wanderlights and combat blood. Each
 * world effect is a textured quad kept in one list, which Update advances each frame: projectiles
 * move in fixed source ticks of two raycast substeps, and on impact they either become an
 * explosion in place or are destroyed. Frame textures and the world material come from inspector
 * arrays or, when slots are empty, from lazy providers bound once and called at first use. Active
 * wanderlights are published as global shader vectors after every change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;
using UnityEngine.Rendering;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// The overlay is drawn in OnGUI from the state set by PlayPlayerOverlay; world effects are
    /// children of this object and are torn down in ResetPresentation and OnDestroy.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaSpellVfxRuntime : MonoBehaviour
    {
        public Material WorldMaterialTemplate;
        public Transform CoordinateMapRoot;
        /// <summary>
        /// Slot order must match the family code list; RequireFamilyBinding replaces empty slots
        /// with provider results in place.
        /// </summary>
        public ArenaSpellVfxFamilyBindingV01[] Families = Array.Empty<ArenaSpellVfxFamilyBindingV01>();
        /// <summary>
        /// Fixed order: Fire, Cold, Poison, Shock, Paralysis, as ExpectedOverlayElements and
        /// ValidateBindings require.
        /// </summary>
        public ArenaSpellOverlayBindingV01[] Overlays = Array.Empty<ArenaSpellOverlayBindingV01>();
        /// <summary>
        /// Exactly six non-null frames once PrepareArrowFrames has run.
        /// </summary>
        public Texture2D[] ArrowFrames = Array.Empty<Texture2D>();
        /// <summary>
        /// Holds flying projectiles and playing explosions or blood alike; its count is the cap
        /// checked by CanLaunchProjectile.
        /// </summary>
        private readonly List<ActiveWorldVfx> activeWorld = new();
        /// <summary>
        /// Twelve slots, equal to the cap of twelve active effects, so PublishWanderlightLights can
        /// never index past the end.
        /// </summary>
        private readonly Vector4[] wanderlightShaderValues = new Vector4[12];
        private Texture2D[] overlayFrames = Array.Empty<Texture2D>();
        /// <summary>
        /// Seconds since the overlay started; the frame index is this times 12.
        /// </summary>
        private float overlayElapsed;
        /// <summary>
        /// The three providers are set together by BindLazyHydratedAssetProviders; while any is
        /// null, an empty slot that is needed throws instead.
        /// </summary>
        private Func<int, ArenaSpellVfxFamilyBindingV01> lazyFamilyProvider;
        private Func<ArenaSpellElementV01, ArenaSpellOverlayBindingV01> lazyOverlayProvider;
        private Func<Texture2D, Material> lazyWorldMaterialProvider;
        /// <summary>
        /// Property IDs are looked up once and reused on every publish.
        /// </summary>
        private static readonly int WanderlightCountShaderId =
            Shader.PropertyToID("_ArenaWanderlightCount");
        private static readonly int WanderlightsShaderId =
            Shader.PropertyToID("_ArenaWanderlights");

        public bool OverlayActive { get; private set; }
        public ArenaSpellElementV01 OverlayElement { get; private set; } = ArenaSpellElementV01.None;
        /// <summary>
        /// -1 whenever no overlay frame is showing.
        /// </summary>
        public int OverlayFrameIndex { get; private set; } = -1;
        /// <summary>
        /// Set by spell launches and wanderlights only; arrows and blood leave it unchanged.
        /// </summary>
        public int LastFamilyIndex { get; private set; } = -1;
        /// <summary>
        /// Counts every impact of spells, arrows and wanderlights, including those at range end.
        /// </summary>
        public int TotalImpactCount { get; private set; }
        /// <summary>
        /// An effect that has hit something drops its projectile flag, so after impact it is
        /// counted here as an explosion.
        /// </summary>
        public int ActiveProjectileCount =>
            activeWorld.Count(value => value.IsProjectile);
        public int ActiveExplosionCount =>
            activeWorld.Count(value => !value.IsProjectile);
        public int ActiveWorldVfxCount => activeWorld.Count;
        public bool CanLaunchProjectile =>
            ActiveWorldVfxCount < 12;
        public bool LazyHydratedAssetProvidersBound =>
            lazyFamilyProvider is not null &&
            lazyOverlayProvider is not null &&
            lazyWorldMaterialProvider is not null;
        public int LazyFamilyMaterializationCount { get; private set; }
        public int LazyOverlayMaterializationCount { get; private set; }
        public int LazyWorldMaterializationCount { get; private set; }

        private void Awake()
        {
            // Registers this component with the hydrated asset helper as soon as it is created.
            ArenaHydratedPlayerPresentationAssetsV01.Bind(this);
        }

        /// <summary>
        /// Legacy full-load compatibility: eager arrays remain available, while missing slots can
        /// hydrate one exact source entry at first use.
        /// </summary>
        public void BindLazyHydratedAssetProviders(
            Func<int, ArenaSpellVfxFamilyBindingV01> familyProvider,
            Func<ArenaSpellElementV01, ArenaSpellOverlayBindingV01> overlayProvider,
            Func<Texture2D, Material> worldMaterialProvider)
        {
            // Each provider is required; a null throws before any field is assigned by the later
            // ones.
            lazyFamilyProvider = familyProvider
                ?? throw new ArgumentNullException(nameof(familyProvider));
            lazyOverlayProvider = overlayProvider
                ?? throw new ArgumentNullException(nameof(overlayProvider));
            lazyWorldMaterialProvider = worldMaterialProvider
                ?? throw new ArgumentNullException(nameof(worldMaterialProvider));
            // Fills empty arrays with identity-only placeholders so lazy slots line up with family
            // codes and overlay elements.
            EnsureBindingIdentities();
        }

        /// <summary>
        /// Eager check: every slot must already hold frames, so placeholder slots left by the lazy
        /// path fail here.
        /// </summary>
        public void ValidateBindings()
        {
            if (WorldMaterialTemplate == null)
            {
                throw new InvalidOperationException("SPELL_VFX_WORLD_MATERIAL_REQUIRED");
            }

            if (Families.Length != ArenaSpellPresentationAuthorityV01.FamilyCodes.Count)
            {
                throw new InvalidOperationException("SPELL_VFX_FAMILY_COUNT_INVALID");
            }

            for (var index = 0; index < Families.Length; index++)
            {
                var family = Families[index];
                // Slot index must carry the family code at the same position, with at least one
                // non-null frame in each of its two arrays.
                if (family.FamilyCode != ArenaSpellPresentationAuthorityV01.FamilyCodes[index] ||
                    family.ProjectileFrames.Length == 0 ||
                    family.ExplosionFrames.Length == 0 ||
                    family.ProjectileFrames.Any(value => value == null) ||
                    family.ExplosionFrames.Any(value => value == null))
                {
                    throw new InvalidOperationException(
                        $"SPELL_VFX_FAMILY_BINDING_INVALID:{index}");
                }
            }

            var expectedOverlayElements = new[]
            {
                ArenaSpellElementV01.Fire, ArenaSpellElementV01.Cold,
                ArenaSpellElementV01.Poison, ArenaSpellElementV01.Shock,
                ArenaSpellElementV01.Paralysis
            };
            // Both length and exact order are checked, so a reordered but complete set still
            // throws.
            if (Overlays.Length != expectedOverlayElements.Length ||
                !Overlays.Select(value => value.Element).SequenceEqual(expectedOverlayElements))
            {
                throw new InvalidOperationException("SPELL_OVERLAY_BINDING_ORDER_INVALID");
            }

            foreach (var overlay in Overlays)
            {
                // Every overlay frame must match the pixel size the authority gives for its
                // element.
                var geometry = ArenaSpellPresentationAuthorityV01.OverlayGeometry(overlay.Element);
                if (overlay.Frames.Length == 0 ||
                    overlay.Frames.Any(value => value == null ||
                        value.width != geometry.Width || value.height != geometry.Height))
                {
                    throw new InvalidOperationException(
                        $"SPELL_OVERLAY_BINDING_INVALID:{overlay.Element}");
                }
            }
        }

        public void PlayPlayerOverlay(ArenaSpellElementV01 element)
        {
            // State is cleared first, so an element with no overlay leaves the overlay off while
            // still recording the element.
            OverlayActive = false;
            OverlayElement = element;
            OverlayFrameIndex = -1;
            overlayFrames = Array.Empty<Texture2D>();
            overlayElapsed = 0.0f;
            if (!ArenaSpellPresentationAuthorityV01.HasPlayerOverlay(element))
            {
                return;
            }

            // May hydrate the slot through the overlay provider on first use.
            var binding = RequireOverlayBinding(element);
            overlayFrames = binding.Frames;
            OverlayFrameIndex = 0;
            OverlayActive = true;
        }

        public bool LaunchProjectile(
            int familyIndex,
            Vector3 origin,
            Vector3 direction,
            float maximumDistance,
            Transform ignoredRoot,
            Action<ArenaSpellVfxImpactV01> impactHandler)
        {
            // Refuses silently rather than throwing for a full cap, a bad index, zero range or a
            // near-zero direction.
            if (!CanLaunchProjectile || familyIndex is < 0 || familyIndex >= Families.Length ||
                maximumDistance <= 0.0f || direction.sqrMagnitude <= 0.000001f)
            {
                return false;
            }
            var family = RequireFamilyBinding(familyIndex);
            // The first projectile frame seeds the shared material template if it has not been
            // created yet.
            RequireWorldMaterial(family.ProjectileFrames[0]);
            direction.Normalize();
            var sourceStep = (float)
                ArenaSpellPresentationAuthorityV01.ProjectileSpawnOffsetUnityUnits;
            var effect = CreateWorldVfx(family.ProjectileFrames, origin);
            // CreateWorldVfx asks Destroy to remove the quad's collider, but in play mode that
            // removal waits until the end of the frame, so the collider is disabled here to keep
            // the spawn raycast from hitting the projectile's own quad.
            var launchCollider = effect.Owner.GetComponent<Collider>();
            if (launchCollider != null)
            {
                launchCollider.enabled = false;
            }
            effect.IsProjectile = true;
            effect.FamilyIndex = familyIndex;
            effect.Direction = direction;
            effect.RemainingDistance = maximumDistance;
            effect.IgnoredRoot = ignoredRoot;
            effect.ImpactHandler = impactHandler;
            activeWorld.Add(effect);
            LastFamilyIndex = familyIndex;
            // Moves the projectile forward by the spawn offset at once, so it can hit something
            // during launch and call its handler before returning true.
            MoveProjectileSubstep(effect, sourceStep);
            return true;
        }

        /// <summary>
        /// Loads the arrow frames only when none are set; any other count than six, or a null
        /// frame, throws.
        /// </summary>
        public void PrepareArrowFrames()
        {
            if (ArrowFrames.Length == 0)
            {
                ArrowFrames =
                    ArenaHydratedPlayerPresentationAssetsV01.LoadOriginalArrowFrames(false);
            }
            if (ArrowFrames.Length != 6 || ArrowFrames.Any(frame => frame == null))
            {
                throw new InvalidOperationException("ARROW_PROJECTILE_FRAMES_INVALID");
            }
            RequireWorldMaterial(ArrowFrames[0]);
        }

        public bool LaunchArrow(
            Vector3 origin,
            Vector3 direction,
            Transform ignoredRoot,
            Action<ArenaSpellVfxImpactV01> impactHandler,
            Func<bool> paused = null)
        {
            // Arrows have no family or distance check; range is limited by ticks instead.
            if (!CanLaunchProjectile || direction.sqrMagnitude <= 0.000001f)
            {
                return false;
            }
            PrepareArrowFrames();
            direction.Normalize();
            var effect = CreateWorldVfx(ArrowFrames, origin);
            var launchCollider = effect.Owner.GetComponent<Collider>();
            if (launchCollider != null)
            {
                launchCollider.enabled = false;
            }
            effect.Owner.name = "ARROW_PROJECTILE__SOURCE_1B";
            effect.IsProjectile = effect.IsArrow = true;
            // 27 is passed through as the family index of arrow impacts so handlers can tell them
            // apart.
            effect.FamilyIndex = 27;
            effect.Direction = direction;
            effect.IgnoredRoot = ignoredRoot;
            effect.ImpactHandler = impactHandler;
            // While this callback returns true, Update skips the arrow completely, freezing both
            // its animation and its flight clock.
            effect.Paused = paused;
            // Thirty ticks of two substeps each; with unbounded distance, the arrow ends by a hit
            // or by running out of ticks.
            effect.RemainingSourceTicks = 30;
            effect.RemainingDistance = float.MaxValue;
            activeWorld.Add(effect);
            MoveProjectileSubstep(effect, (float)
                ArenaSpellPresentationAuthorityV01.ProjectileSpawnOffsetUnityUnits);
            return true;
        }

        public bool LaunchWanderlight(
            ushort radiusSourceUnits,
            Vector3 origin,
            Vector3 direction,
            Transform ignoredRoot)
        {
            if (!CanLaunchProjectile || radiusSourceUnits == 0 ||
                direction.sqrMagnitude <= 0.000001f)
            {
                return false;
            }
            // Wanderlights reuse the projectile frames of family slot 10.
            var family = RequireFamilyBinding(10);
            RequireWorldMaterial(family.ProjectileFrames[0]);
            direction.Normalize();
            var effect = CreateWorldVfx(family.ProjectileFrames, origin);
            effect.Owner.name = "WANDERLIGHT__SOURCE_FX_MB";
            effect.IsProjectile = true;
            effect.IsWanderlight = true;
            effect.FamilyIndex = 10;
            effect.Direction = direction;
            // The budget is 60 substeps, but the tick counter is decremented before each tick's
            // movement: ticks 1 to 29 move two substeps each (58 in all) and tick 30 destroys it,
            // so unless it hits something it is destroyed before reaching its range.
            effect.RemainingDistance = 60.0f *
                (float)ArenaSpellPresentationAuthorityV01.ProjectileSubstepUnityUnits;
            effect.RemainingSourceTicks = 30;
            // Source units map to Unity units at 128 to one; a radius of 256 gives 2.0.
            effect.WanderlightRadius = radiusSourceUnits / 128.0f;
            effect.IgnoredRoot = ignoredRoot;
            // Wanderlights get no spawn offset move and no impact handler; they first move on the
            // next Update.
            activeWorld.Add(effect);
            LastFamilyIndex = 10;
            // Published at once so the light is visible in the launch frame.
            PublishWanderlightLights();
            return true;
        }

        public void PlayCombatBlood(Texture2D[] frames, Vector3 position)
        {
            // Requires exactly five non-null frames of 51 by 44 pixels; anything else throws.
            if (frames is not { Length: 5 } || frames.Any(frame =>
                    frame == null || frame.width != 51 || frame.height != 44))
            {
                throw new InvalidOperationException("COMBAT_BLOOD_FRAME_FAMILY_INVALID");
            }
            RequireWorldMaterial(frames[0]);
            var effect = CreateWorldVfx(frames, position);
            effect.Owner.name = "COMBAT_BLOOD__SOURCE_BLOODEXP_CFA";
            // Not a projectile, so it plays once: five frames at 12 per second last about 0.42 s,
            // then Update destroys it.
            effect.FramesPerSecond = 12.0f;
            activeWorld.Add(effect);
        }

        public void ResetPresentation()
        {
            OverlayActive = false;
            OverlayElement = ArenaSpellElementV01.None;
            OverlayFrameIndex = -1;
            overlayFrames = Array.Empty<Texture2D>();
            overlayElapsed = 0.0f;
            // Iterates a copy because DestroyWorldVfx removes each effect from the list being
            // walked.
            foreach (var effect in activeWorld.ToArray())
            {
                DestroyWorldVfx(effect);
            }
            activeWorld.Clear();
            LastFamilyIndex = -1;
            // Publishing with an empty list sets the shader light count to zero.
            PublishWanderlightLights();
        }

        /// <summary>
        /// Centres a point on its map cell and lowers it by 10/128 of a unit; with no root, world
        /// space is treated as map space. Example: local (3.7, 1.0, -2.2) becomes (3.5, 0.921875,
        /// -2.5), since Floor(-2.2) is -3.
        /// </summary>
        public static Vector3 SnapExplosionPosition(Transform coordinateMapRoot, Vector3 worldPosition)
        {
            var source = coordinateMapRoot == null ? worldPosition : coordinateMapRoot.InverseTransformPoint(worldPosition);
            source.x = Mathf.Floor(source.x) + 0.5f;
            source.z = Mathf.Floor(source.z) + 0.5f;
            source.y -= 10.0f / 128.0f;
            return coordinateMapRoot == null ? source : coordinateMapRoot.TransformPoint(source);
        }

        private void Update()
        {
            // The overlay advances before the world effects, both on the same frame time.
            UpdateOverlay(Time.deltaTime);
            UpdateWorldVfx(Time.deltaTime);
        }

        private void UpdateOverlay(float deltaTime)
        {
            if (!OverlayActive || overlayFrames.Length == 0)
            {
                return;
            }
            overlayElapsed += deltaTime;
            // Overlay runs at a fixed 12 frames per second; a five-frame overlay ends once elapsed
            // reaches 5/12 s.
            var frame = Mathf.FloorToInt(overlayElapsed * 12.0f);
            if (frame >= overlayFrames.Length)
            {
                // The element is kept after the overlay ends; only the active flag, frame index
                // and frames are cleared.
                OverlayActive = false;
                OverlayFrameIndex = -1;
                overlayFrames = Array.Empty<Texture2D>();
                return;
            }
            OverlayFrameIndex = frame;
        }

        private void UpdateWorldVfx(float deltaTime)
        {
            // Motion is driven by a fixed source tick rather than by frame time, so flight speed
            // does not depend on frame rate.
            var sourceTickSeconds = (float)ArenaSpellPresentationAuthorityV01.SourceFrameSeconds;
            // A snapshot is walked because impacts and expiries remove effects from the list
            // during the loop.
            foreach (var effect in activeWorld.ToArray())
            {
                if (effect.IsArrow && effect.Paused?.Invoke() == true)
                {
                    continue;
                }
                effect.AnimationElapsed += deltaTime;
                var frame = Mathf.FloorToInt(
                    effect.AnimationElapsed * effect.FramesPerSecond);
                if (effect.IsProjectile)
                {
                    // Projectile frames loop; explosion frames below play once.
                    frame %= effect.Frames.Length;
                    if (frame != effect.FrameIndex)
                    {
                        SetWorldFrame(effect, frame);
                    }
                    effect.MotionElapsed += deltaTime;
                    // The loop catches up several ticks after a long frame; rechecking
                    // IsProjectile stops it once an impact has turned the effect into an
                    // explosion.
                    while (effect.IsProjectile && effect.MotionElapsed >= sourceTickSeconds)
                    {
                        effect.MotionElapsed -= sourceTickSeconds;
                        if ((effect.IsWanderlight || effect.IsArrow) &&
                            --effect.RemainingSourceTicks <= 0)
                        {
                            effect.IsProjectile = false;
                            DestroyWorldVfx(effect);
                            break;
                        }
                        // Each source tick moves two substeps, and stops early if the first one
                        // hit something.
                        for (var substep = 0;
                             substep < 2 && effect.IsProjectile;
                             substep++)
                        {
                            MoveProjectileSubstep(effect);
                        }
                    }
                    // An effect that hit something this frame starts its explosion animation on
                    // the next Update, because AnimationElapsed was reset at impact.
                    continue;
                }
                // Explosions and blood are destroyed when the clock runs past their last frame.
                if (frame >= effect.Frames.Length)
                {
                    DestroyWorldVfx(effect);
                    continue;
                }
                if (frame != effect.FrameIndex)
                {
                    SetWorldFrame(effect, frame);
                }
            }
            // Republished every frame so the shader follows moving wanderlights and drops expired
            // ones.
            PublishWanderlightLights();
        }

        /// <summary>
        /// Moves one step, either a standard substep or the given distance, clamped to the
        /// remaining range, and triggers an impact on a hit or when the range runs out.
        /// </summary>
        private void MoveProjectileSubstep(
            ActiveWorldVfx effect,
            float? sourceDistance = null)
        {
            var remaining = effect.RemainingDistance;
            var step = Mathf.Min(remaining,
                sourceDistance ?? (float)
                    ArenaSpellPresentationAuthorityV01.ProjectileSubstepUnityUnits);
            // A projectile with no range left detonates where it stands.
            if (step <= 0.0f)
            {
                ImpactProjectile(effect, effect.Owner.transform.position, null);
                return;
            }
            var origin = effect.Owner.transform.position;
            // Casts against all layers, ignores trigger colliders, and takes the nearest hit not
            // under the caster's root; the nullable cast makes FirstOrDefault give null when
            // nothing qualifies.
            var hit = Physics.RaycastAll(origin, effect.Direction, step, ~0,
                    QueryTriggerInteraction.Ignore)
                .OrderBy(value => value.distance)
                .Cast<RaycastHit?>()
                .FirstOrDefault(value =>
                    value.HasValue &&
                    (effect.IgnoredRoot == null || !value.Value.collider.transform.IsChildOf(effect.IgnoredRoot)));
            if (hit.HasValue)
            {
                // A hit stops the projectile at the hit point without moving it further.
                ImpactProjectile(effect, hit.Value.point, hit.Value.collider);
                return;
            }
            effect.Owner.transform.position = origin + effect.Direction * step;
            effect.RemainingDistance -= step;
            // A tolerance absorbs float leftovers, so a range spent exactly detonates at the end
            // point.
            if (effect.RemainingDistance <= 0.00001f)
            {
                ImpactProjectile(effect, effect.Owner.transform.position, null);
            }
        }

        private void ImpactProjectile(
            ActiveWorldVfx effect,
            Vector3 position,
            Collider collider)
        {
            // Guards against a second impact on an effect that has already hit, expired or become
            // an explosion.
            if (!effect.IsProjectile)
            {
                return;
            }
            if (effect.IsArrow)
            {
                effect.IsProjectile = false;
                // The handler is taken and cleared, and the arrow destroyed, before invoking, so a
                // handler that launches or resets effects sees a consistent list; the raw hit
                // point is reported, not snapped.
                var finalMeleeHandler = effect.ImpactHandler;
                effect.ImpactHandler = null;
                TotalImpactCount++;
                DestroyWorldVfx(effect);
                finalMeleeHandler?.Invoke(new ArenaSpellVfxImpactV01(position, collider, 27));
                return;
            }
            // Wanderlights end without an explosion or a handler call.
            if (effect.IsWanderlight)
            {
                effect.IsProjectile = false;
                TotalImpactCount++;
                DestroyWorldVfx(effect);
                return;
            }
            effect.IsProjectile = false;
            // The same effect object and quad are reused, switching to the family's explosion
            // frames, so it stays in the list and counts toward the cap until the explosion
            // finishes.
            effect.Frames = RequireFamilyBinding(effect.FamilyIndex).ExplosionFrames;
            effect.AnimationElapsed = 0.0f;
            effect.MotionElapsed = 0.0f;
            effect.Owner.transform.position = SnapExplosionPosition(CoordinateMapRoot, position);
            SetWorldFrame(effect, 0);
            TotalImpactCount++;
            // Handlers receive the snapped explosion position rather than the raw hit point, and
            // the handler is cleared so it fires once.
            effect.ImpactHandler?.Invoke(new ArenaSpellVfxImpactV01(
                effect.Owner.transform.position, collider, effect.FamilyIndex));
            effect.ImpactHandler = null;
        }

        private void PublishWanderlightLights()
        {
            var count = 0;
            foreach (var effect in activeWorld)
            {
                // Only wanderlights still in flight are packed into the array.
                if (!effect.IsWanderlight || !effect.IsProjectile)
                {
                    continue;
                }
                var position = effect.Owner.transform.position;
                wanderlightShaderValues[count++] = new Vector4(
                    position.x, position.y, position.z, effect.WanderlightRadius);
            }
            // The whole twelve-slot array is sent each time; slots past the count keep earlier
            // values, so the count is what bounds the live entries.
            Shader.SetGlobalVectorArray(WanderlightsShaderId, wanderlightShaderValues);
            Shader.SetGlobalInt(WanderlightCountShaderId, count);
        }

        private ActiveWorldVfx CreateWorldVfx(Texture2D[] frames, Vector3 position)
        {
            // Guards direct use before a template exists; public launch paths call
            // RequireWorldMaterial first.
            if (WorldMaterialTemplate == null || frames.Length == 0)
            {
                throw new InvalidOperationException("SPELL_VFX_RUNTIME_NOT_BOUND");
            }
            var owner = GameObject.CreatePrimitive(PrimitiveType.Quad);
            owner.name = "SPELL_VFX__SOURCE_CFA";
            // Parented with world position kept, so the given position is used as is.
            owner.transform.SetParent(transform, true);
            owner.transform.position = position;
            var collider = owner.GetComponent<Collider>();
            // Destroy is deferred in play mode, while DestroyImmediate is needed outside play
            // mode.
            if (Application.isPlaying)
            {
                Destroy(collider);
            }
            else
            {
                DestroyImmediate(collider);
            }
            var renderer = owner.GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Each effect gets its own material copy so changing its frame texture does not affect
            // other effects.
            var material = new Material(WorldMaterialTemplate)
            {
                name = "SPELL_VFX__RUNTIME_MATERIAL"
            };
            renderer.sharedMaterial = material;
            // The billboard component is added to every world effect quad.
            owner.AddComponent<ArenaPopulationBillboardRuntime>();
            var effect = new ActiveWorldVfx
            {
                Owner = owner,
                Renderer = renderer,
                Material = material,
                Frames = frames,
                FrameIndex = 0
            };
            // Shows frame 0 and sets the quad's scale from that texture before the effect is
            // returned.
            SetWorldFrame(effect, 0);
            return effect;
        }

        private void EnsureBindingIdentities()
        {
            // Empty arrays become placeholders holding identity only, with empty frame arrays, to
            // be filled later by the providers.
            if (Families.Length == 0)
            {
                Families = ArenaSpellPresentationAuthorityV01.FamilyCodes
                    .Select(code => new ArenaSpellVfxFamilyBindingV01 { FamilyCode = code })
                    .ToArray();
            }
            // Any null entry or code out of order throws, even in arrays filled from the
            // inspector.
            if (Families.Length != ArenaSpellPresentationAuthorityV01.FamilyCodes.Count ||
                Families.Where((family, index) =>
                    family is null || family.FamilyCode !=
                        ArenaSpellPresentationAuthorityV01.FamilyCodes[index]).Any())
            {
                throw new InvalidOperationException("SPELL_VFX_LAZY_FAMILY_IDENTITY_INVALID");
            }

            var orderedOverlayElements = ExpectedOverlayElements();
            if (Overlays.Length == 0)
            {
                Overlays = orderedOverlayElements
                    .Select(element => new ArenaSpellOverlayBindingV01 { Element = element })
                    .ToArray();
            }
            if (Overlays.Length != orderedOverlayElements.Length ||
                Overlays.Where((overlay, index) =>
                    overlay is null ||
                    overlay.Element != orderedOverlayElements[index]).Any())
            {
                throw new InvalidOperationException("SPELL_VFX_LAZY_OVERLAY_IDENTITY_INVALID");
            }
        }

        /// <summary>
        /// Empty projectile and explosion arrays together mean a slot not yet loaded; exactly one
        /// empty means a half-bound slot and throws.
        /// </summary>
        private ArenaSpellVfxFamilyBindingV01 RequireFamilyBinding(int familyIndex)
        {
            EnsureBindingIdentities();
            if (familyIndex < 0 || familyIndex >= Families.Length)
            {
                throw new InvalidOperationException(
                    $"SPELL_VFX_FAMILY_INDEX_INVALID:{familyIndex}");
            }
            var family = Families[familyIndex];
            var projectileMaterialized = family.ProjectileFrames.Length != 0;
            var explosionMaterialized = family.ExplosionFrames.Length != 0;
            if (projectileMaterialized != explosionMaterialized)
            {
                throw new InvalidOperationException(
                    $"SPELL_VFX_FAMILY_PARTIALLY_BOUND:{familyIndex}");
            }
            if (projectileMaterialized)
            {
                ValidateFamilyBinding(family, familyIndex);
                return family;
            }
            // Throws if no provider is bound or if it returns null; a result is validated before
            // it replaces the slot, so a bad result leaves the placeholder in place.
            var hydrated = (lazyFamilyProvider ??
                throw new InvalidOperationException(
                    "SPELL_VFX_LAZY_FAMILY_PROVIDER_REQUIRED"))(familyIndex)
                ?? throw new InvalidOperationException(
                    $"SPELL_VFX_LAZY_FAMILY_RESULT_NULL:{familyIndex}");
            ValidateFamilyBinding(hydrated, familyIndex);
            Families[familyIndex] = hydrated;
            // Counts once per slot, since a stored result has frames and takes the eager path next
            // time.
            LazyFamilyMaterializationCount++;
            return hydrated;
        }

        private ArenaSpellOverlayBindingV01 RequireOverlayBinding(ArenaSpellElementV01 element)
        {
            EnsureBindingIdentities();
            // An element outside the five overlay elements, such as None, throws here.
            var index = Array.IndexOf(ExpectedOverlayElements(), element);
            if (index < 0)
            {
                throw new InvalidOperationException(
                    $"SPELL_OVERLAY_NOT_DEFINED:{element}");
            }
            var existing = Overlays[index];
            if (existing.Frames.Length != 0)
            {
                ValidateOverlayBinding(existing);
                return existing;
            }
            // Same lazy path as families: a missing provider or null result throws, and only a
            // valid result is stored.
            var hydrated = (lazyOverlayProvider ??
                throw new InvalidOperationException(
                    "SPELL_VFX_LAZY_OVERLAY_PROVIDER_REQUIRED"))(element)
                ?? throw new InvalidOperationException(
                    $"SPELL_VFX_LAZY_OVERLAY_RESULT_NULL:{element}");
            ValidateOverlayBinding(hydrated);
            Overlays[index] = hydrated;
            LazyOverlayMaterializationCount++;
            return hydrated;
        }

        /// <summary>
        /// The template is created once, from the first texture that needs it; later calls return
        /// at once whatever texture they pass.
        /// </summary>
        private void RequireWorldMaterial(Texture2D seedTexture)
        {
            if (WorldMaterialTemplate != null)
            {
                return;
            }
            WorldMaterialTemplate = (lazyWorldMaterialProvider ??
                throw new InvalidOperationException(
                    "SPELL_VFX_LAZY_WORLD_MATERIAL_PROVIDER_REQUIRED"))(seedTexture)
                ?? throw new InvalidOperationException(
                    "SPELL_VFX_LAZY_WORLD_MATERIAL_RESULT_NULL");
            LazyWorldMaterializationCount++;
        }

        /// <summary>
        /// Same per-family rule as ValidateBindings, applied to a single slot.
        /// </summary>
        private static void ValidateFamilyBinding(
            ArenaSpellVfxFamilyBindingV01 family,
            int index)
        {
            if (family.FamilyCode !=
                    ArenaSpellPresentationAuthorityV01.FamilyCodes[index] ||
                family.ProjectileFrames.Length == 0 ||
                family.ExplosionFrames.Length == 0 ||
                family.ProjectileFrames.Any(value => value == null) ||
                family.ExplosionFrames.Any(value => value == null))
            {
                throw new InvalidOperationException(
                    $"SPELL_VFX_FAMILY_BINDING_INVALID:{index}");
            }
        }

        private static void ValidateOverlayBinding(ArenaSpellOverlayBindingV01 overlay)
        {
            var geometry = ArenaSpellPresentationAuthorityV01.OverlayGeometry(
                overlay.Element);
            if (overlay.Frames.Length == 0 ||
                overlay.Frames.Any(value =>
                    value == null || value.width != geometry.Width ||
                    value.height != geometry.Height))
            {
                throw new InvalidOperationException(
                    $"SPELL_OVERLAY_BINDING_INVALID:{overlay.Element}");
            }
        }

        /// <summary>
        /// A new array is built each call, so callers may index it freely.
        /// </summary>
        private static ArenaSpellElementV01[] ExpectedOverlayElements() =>
            new[]
            {
                ArenaSpellElementV01.Fire, ArenaSpellElementV01.Cold,
                ArenaSpellElementV01.Poison, ArenaSpellElementV01.Shock,
                ArenaSpellElementV01.Paralysis
            };

        /// <summary>
        /// Quads are scaled at 128 texels per unit, so a 51 by 44 blood frame becomes about 0.398
        /// by 0.344.
        /// </summary>
        private static void SetWorldFrame(ActiveWorldVfx effect, int frame)
        {
            effect.FrameIndex = frame;
            var texture = effect.Frames[frame];
            effect.Material.mainTexture = texture;
            effect.Owner.transform.localScale =
                new Vector3(texture.width / 128.0f, texture.height / 128.0f, 1.0f);
        }

        private void DestroyWorldVfx(ActiveWorldVfx effect)
        {
            // Removed from the list first, so later updates and publishes stop seeing it even
            // while Destroy is still pending.
            activeWorld.Remove(effect);
            if (Application.isPlaying)
            {
                Destroy(effect.Material);
                Destroy(effect.Owner);
                return;
            }
            DestroyImmediate(effect.Material);
            DestroyImmediate(effect.Owner);
        }

        /// <summary>
        /// Overlay geometry is given in a 320 by 147 reference space with X measured from its
        /// centre at 160; with a 1280 by 588 viewport both scales are 4, so an X offset of -40
        /// draws at x = 480.
        /// </summary>
        private void OnGUI()
        {
            // The bounds check keeps a stale index from reading past the frames after they are
            // cleared.
            if (!OverlayActive || OverlayFrameIndex < 0 ||
                OverlayFrameIndex >= overlayFrames.Length)
            {
                return;
            }
            var geometry = ArenaSpellPresentationAuthorityV01.OverlayGeometry(OverlayElement);
            var viewport = ArenaFirstPersonViewmodelRuntime.WorldViewportRect(
                Screen.width, Screen.height);
            var scaleX = viewport.width / 320.0f;
            var scaleY = viewport.height / 147.0f;
            GUI.BeginGroup(viewport);
            GUI.DrawTexture(new Rect(
                (160 + geometry.XOffset) * scaleX,
                geometry.YOffset * scaleY,
                geometry.Width * scaleX,
                geometry.Height * scaleY),
                overlayFrames[OverlayFrameIndex], ScaleMode.StretchToFill, true);
            GUI.EndGroup();
        }

        private void OnDestroy()
        {
            // Destroys every remaining effect and its material and clears the shader lights when
            // this component goes away.
            ResetPresentation();
        }

        /// <summary>
        /// One live world effect, moving from projectile to explosion state in place on impact.
        /// </summary>
        private sealed class ActiveWorldVfx
        {
            public GameObject Owner;
            public MeshRenderer Renderer;
            public Material Material;
            /// <summary>
            /// Swapped from projectile to explosion frames on impact.
            /// </summary>
            public Texture2D[] Frames = Array.Empty<Texture2D>();
            public Action<ArenaSpellVfxImpactV01> ImpactHandler;
            public Transform IgnoredRoot;
            public Vector3 Direction;
            /// <summary>
            /// Unity units left before a range-end detonation; arrows use float.MaxValue so it
            /// never runs out.
            /// </summary>
            public float RemainingDistance;
            public float AnimationElapsed;
            /// <summary>
            /// Time carried toward the next source tick; reset at impact.
            /// </summary>
            public float MotionElapsed;
            /// <summary>
            /// Frame last shown, so the texture is only reassigned when the computed frame changes.
            /// </summary>
            public int FrameIndex;
            public int FamilyIndex;
            public bool IsProjectile;
            public bool IsWanderlight;
            public bool IsArrow;
            public Func<bool> Paused;
            /// <summary>
            /// Used only by arrows and wanderlights, which expire when it reaches zero.
            /// </summary>
            public int RemainingSourceTicks;
            public float WanderlightRadius;
            /// <summary>
            /// Every effect starts at 12 frames per second; PlayCombatBlood sets the same value.
            /// </summary>
            public float FramesPerSecond = 12.0f;
        }
    }
}
