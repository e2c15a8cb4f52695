/*
 * Runs two kinds of visual effect. One is a screen overlay for each spell element, drawn in OnGUI.
 * The other is a list of world billboard quads that Update advances every frame. Family and
 * overlay bindings can be assigned up front and checked with ValidateBindings. They can also be
 * filled on first use by the providers passed to BindLazyHydratedAssetProviders, which first seeds
 * empty binding arrays with identity-only entries. A launched projectile is moved in fixed logical
 * steps with a raycast on each substep. On a hit, or when its range runs out, the same entry
 * becomes an explosion snapped to a cell centre, and the caller's impact handler runs once.
 * Explosions and blood play once and are then destroyed together with their own material copy, and
 * ResetPresentation and OnDestroy clear every live effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Plays source-authoritative spell-local effect rectangles outside the fixed 320-width
    /// viewmodel. Projectile frames fly through the playable world; impact frames remain on the
    /// source boundary cell. None participates in damage or collision resolution.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaSpellVfxRuntime : MonoBehaviour
    {
        /// <summary>
        /// Position matters: entry i must carry FamilyCodes[i]. An entry whose projectile and
        /// explosion frame arrays are both empty is treated as not yet loaded and is filled through
        /// the lazy family provider.
        /// </summary>
        public ArenaSpellVfxFamilyBindingV01[] Families =
            Array.Empty<ArenaSpellVfxFamilyBindingV01>();
        /// <summary>
        /// Holds one entry per element, in Fire, Frost, Shock, Magic, Disease order, which
        /// RequireOverlayBinding relies on to index by position; empty Frames means the entry is
        /// hydrated lazily.
        /// </summary>
        public ArenaSpellOverlayBindingV01[] Overlays =
            Array.Empty<ArenaSpellOverlayBindingV01>();
        /// <summary>
        /// Each world effect gets its own copy of this material. When it is null,
        /// RequireWorldMaterial builds it once from the first frame of the effect being created.
        /// </summary>
        public Material WorldMaterialTemplate;
        /// <summary>
        /// Gives the frame in which explosion positions are snapped to cell centres; when null,
        /// snapping happens in world coordinates.
        /// </summary>
        public Transform CoordinateMapRoot;

        /// <summary>
        /// Holds projectiles, explosions and blood together; an entry changes from projectile to
        /// explosion in place on impact rather than being replaced.
        /// </summary>
        private readonly List<ActiveWorldVfx> activeWorld = new List<ActiveWorldVfx>();
        /// <summary>
        /// These are the frames of the overlay now playing; the array is emptied when playback ends
        /// or is reset, which makes UpdateOverlay and OnGUI do nothing.
        /// </summary>
        private Texture2D[] overlayFrames = Array.Empty<Texture2D>();
        private float overlayElapsed;
        /// <summary>
        /// All three providers are assigned together by BindLazyHydratedAssetProviders and are only
        /// called when a binding or the material template is still empty.
        /// </summary>
        private Func<int, ArenaSpellVfxFamilyBindingV01> lazyFamilyProvider;
        private Func<ArenaSpellElementV01, ArenaSpellOverlayBindingV01> lazyOverlayProvider;
        private Func<Texture2D, Material> lazyWorldMaterialProvider;

        public bool OverlayActive { get; private set; }
        public int TotalImpactCount { get; private set; }

        public ArenaSpellElementV01 OverlayElement { get; private set; }
            = ArenaSpellElementV01.None;

        /// <summary>
        /// A value of -1 means there is no overlay frame to draw; otherwise it indexes
        /// overlayFrames.
        /// </summary>
        public int OverlayFrameIndex { get; private set; } = -1;

        public int ActiveProjectileCount =>
            activeWorld.Count(value => value.IsProjectile);

        public int ActiveExplosionCount =>
            activeWorld.Count(value => !value.IsProjectile);

        public int ActiveWorldVfxCount => activeWorld.Count;

        /// <summary>
        /// The cap of 12 counts explosions and blood as well as projectiles, so a screen full of
        /// lingering explosions also blocks new launches.
        /// </summary>
        public bool CanLaunchProjectile =>
            ActiveWorldVfxCount < 12;

        /// <summary>
        /// Set on each successful launch and put back to -1 by ResetPresentation.
        /// </summary>
        public int LastFamilyIndex { get; private set; } = -1;
        public bool LazyHydratedAssetProvidersBound =>
            lazyFamilyProvider != null
            && lazyOverlayProvider != null
            && lazyWorldMaterialProvider != null;
        /// <summary>
        /// Each of these counters goes up once per provider result stored, so a second request for
        /// the same slot does not raise it again.
        /// </summary>
        public int LazyFamilyMaterializationCount { get; private set; }
        public int LazyOverlayMaterializationCount { get; private set; }
        public int LazyWorldMaterializationCount { get; private set; }

        private void Awake()
        {
            ArenaHydratedPlayerPresentationAssetsV01.Bind(this);
        }

        /// <summary>
        /// Each provider is checked for null and stored in turn. EnsureBindingIdentities then seeds
        /// any empty Families or Overlays array with identity-only entries, so later Require calls
        /// have a slot to hydrate, and it throws if existing entries are out of order.
        /// </summary>
        public void BindLazyHydratedAssetProviders(
            Func<int, ArenaSpellVfxFamilyBindingV01> familyProvider,
            Func<ArenaSpellElementV01,
                ArenaSpellOverlayBindingV01> overlayProvider,
            Func<Texture2D, Material> worldMaterialProvider)
        {
            lazyFamilyProvider = familyProvider ?? throw new ArgumentNullException(
                nameof(familyProvider));
            lazyOverlayProvider = overlayProvider ?? throw new ArgumentNullException(
                nameof(overlayProvider));
            lazyWorldMaterialProvider = worldMaterialProvider
                ?? throw new ArgumentNullException(nameof(worldMaterialProvider));
            EnsureBindingIdentities();
        }

        /// <summary>
        /// This check does not consult the lazy providers, so a component that relies on lazy
        /// hydration fails here until every slot and the material template are filled.
        /// </summary>
        public void ValidateBindings()
        {
            if (WorldMaterialTemplate == null)
            {
                throw new InvalidOperationException(
                    "SPELL_VFX_WORLD_MATERIAL_REQUIRED");
            }

            if (Families.Length
                != ArenaSpellPresentationAuthorityV01.FamilyCodes.Count)
            {
                throw new InvalidOperationException(
                    "SPELL_VFX_FAMILY_COUNT_INVALID");
            }

            for (var index = 0; index < Families.Length; index++)
            {
                var family = Families[index];
                if (family.FamilyCode
                        != ArenaSpellPresentationAuthorityV01.FamilyCodes[index]
                    || family.ProjectileFrames.Length == 0
                    || family.ExplosionFrames.Length == 0
                    || family.ProjectileFrames.Any(value => value == null)
                    || family.ExplosionFrames.Any(value => value == null))
                {
                    throw new InvalidOperationException(
                        $"SPELL_VFX_FAMILY_BINDING_INVALID:{index}");
                }
            }

            // This must match ExpectedOverlayElements, because RequireOverlayBinding maps an
            // element to its Overlays slot by position in that order.
            var expectedOrder = new[]
            {
                ArenaSpellElementV01.Fire,
                ArenaSpellElementV01.Frost,
                ArenaSpellElementV01.Shock,
                ArenaSpellElementV01.Magic,
                ArenaSpellElementV01.Disease,
            };
            if (Overlays.Length != expectedOrder.Length
                || !Overlays.Select(value => value.Element)
                    .SequenceEqual(expectedOrder))
            {
                throw new InvalidOperationException(
                    "SPELL_OVERLAY_BINDING_ORDER_INVALID");
            }

            foreach (var overlay in Overlays)
            {
                var geometry = ArenaSpellPresentationAuthorityV01.OverlayGeometry(
                    overlay.Element);
                if (overlay.Frames.Length == 0
                    || overlay.Frames.Any(value =>
                        value == null
                        || value.width != geometry.Width
                        || value.height != geometry.Height))
                {
                    throw new InvalidOperationException(
                        $"SPELL_OVERLAY_BINDING_INVALID:{overlay.Element}");
                }
            }
        }

        /// <summary>
        /// State is cleared first, so an element for which HasPlayerOverlay is false stops any
        /// overlay already playing instead of leaving it running. Calling again with the same
        /// element restarts it from frame 0.
        /// </summary>
        public void PlayPlayerOverlay(ArenaSpellElementV01 element)
        {
            OverlayActive = false;
            OverlayElement = element;
            OverlayFrameIndex = -1;
            overlayFrames = Array.Empty<Texture2D>();
            overlayElapsed = 0f;
            if (!ArenaSpellPresentationAuthorityV01.HasPlayerOverlay(element))
            {
                return;
            }

            var overlay = RequireOverlayBinding(element);
            overlayFrames = overlay.Frames;
            OverlayFrameIndex = 0;
            OverlayActive = true;
        }

        /// <summary>
        /// Returns false, with nothing created, when the cap is reached, the index is out of range,
        /// the range is not positive or the direction is near zero. It throws instead if the family
        /// or material cannot be resolved. The spawn point is pushed forward by the muzzle offset,
        /// and that offset is subtracted from the range.
        /// </summary>
        public bool LaunchProjectile(
            int familyIndex,
            Vector3 origin,
            Vector3 direction,
            float maximumDistance,
            Transform ignoredRoot,
            Action<ArenaSpellVfxImpactV01> impactHandler)
        {
            if (!CanLaunchProjectile || familyIndex < 0
                || familyIndex >= Families.Length || maximumDistance <= 0f
                || direction.sqrMagnitude <= 0.000001f)
            {
                return false;
            }

            var family = RequireFamilyBinding(familyIndex);
            // The material must exist before CreateWorldVfx, which throws when
            // WorldMaterialTemplate is null.
            RequireWorldMaterial(family.ProjectileFrames[0]);
            direction.Normalize();
            var muzzleOffset = (float)ArenaSpellPresentationAuthorityV01.ProjectileSpawnOffsetUnityUnits;
            var spawn = origin + direction * muzzleOffset;
            var effect = CreateWorldVfx(family.ProjectileFrames, spawn);
            effect.IsProjectile = true;
            effect.FamilyIndex = familyIndex;
            effect.Direction = direction;
            effect.RemainingDistance = Mathf.Max(0f, maximumDistance - muzzleOffset);
            effect.IgnoredRoot = ignoredRoot;
            effect.ImpactHandler = impactHandler;
            activeWorld.Add(effect);
            LastFamilyIndex = familyIndex;
            // If maximumDistance does not exceed the muzzle offset, the projectile explodes at the
            // spawn point at once, and the handler runs before this method returns true.
            if (effect.RemainingDistance <= 0f)
            {
                ImpactProjectile(effect, spawn, null);
            }
            return true;
        }

        /// <summary>
        /// Only exactly five frames of 51 by 44 pixels are accepted; anything else throws. The
        /// effect is never a projectile, so it plays once at 12 frames per second, counts as an
        /// explosion and counts toward the launch cap.
        /// </summary>
        public void PlayCombatBlood(Texture2D[] frames, Vector3 position)
        {
            if (frames == null || frames.Length != 5
                || frames.Any(frame =>
                    frame == null || frame.width != 51 || frame.height != 44))
            {
                throw new InvalidOperationException(
                    "COMBAT_BLOOD_FRAME_FAMILY_INVALID");
            }
            RequireWorldMaterial(frames[0]);
            var effect = CreateWorldVfx(frames, position);
            effect.Owner.name = "COMBAT_BLOOD__SOURCE_BLOODEXP_CFA";
            effect.FramesPerSecond = 12f;
            activeWorld.Add(effect);
        }

        /// <summary>
        /// Clears playback only. Bindings, provider references, the lazy counters and
        /// TotalImpactCount are kept.
        /// </summary>
        public void ResetPresentation()
        {
            OverlayActive = false;
            OverlayElement = ArenaSpellElementV01.None;
            OverlayFrameIndex = -1;
            overlayFrames = Array.Empty<Texture2D>();
            overlayElapsed = 0f;
            // The loop runs over a copy because DestroyWorldVfx removes each entry from
            // activeWorld.
            foreach (var effect in activeWorld.ToArray())
            {
                DestroyWorldVfx(effect);
            }
            activeWorld.Clear();
            LastFamilyIndex = -1;
        }

        /// <summary>
        /// X and z are moved to the centre of their unit cell, and y is lowered by 5/64. For
        /// example, local (3.2, 1.0, -0.7) becomes (3.5, 0.921875, -0.5), since the floor of -0.7
        /// is -1.
        /// </summary>
        public static Vector3 SnapExplosionPosition(
            Transform coordinateMapRoot, Vector3 worldPosition)
        {
            var localPosition = coordinateMapRoot == null
                ? worldPosition
                : coordinateMapRoot.InverseTransformPoint(worldPosition);
            localPosition.x = Mathf.Floor(localPosition.x) + 0.5f;
            localPosition.z = Mathf.Floor(localPosition.z) + 0.5f;
            localPosition.y -= 5f / 64f;
            return coordinateMapRoot == null
                ? localPosition
                : coordinateMapRoot.TransformPoint(localPosition);
        }

        private void Update()
        {
            // The overlay plays at a fixed 12 frames per second. For example, with four frames and
            // 0.34 s elapsed, the frame is floor(4.08) = 4, which ends playback, while at 0.25 s
            // it is frame 3.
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
            var frame = Mathf.FloorToInt(overlayElapsed * 12f);
            if (frame >= overlayFrames.Length)
            {
                OverlayActive = false;
                OverlayFrameIndex = -1;
                overlayFrames = Array.Empty<Texture2D>();
            }
            else
            {
                OverlayFrameIndex = frame;
            }
        }

        /// <summary>
        /// The loop runs over a copy because impacts and destruction change activeWorld during it.
        /// Projectile animation loops, while explosions play once and are then destroyed.
        /// </summary>
        private void UpdateWorldVfx(float deltaTime)
        {
            var logicalFrameSeconds = (float)ArenaSpellPresentationAuthorityV01.SourceFrameSeconds;
            foreach (var effect in activeWorld.ToArray())
            {
                effect.AnimationElapsed += deltaTime;
                var frame = Mathf.FloorToInt(effect.AnimationElapsed * effect.FramesPerSecond);
                if (effect.IsProjectile)
                {
                    frame %= effect.Frames.Length;
                    if (frame != effect.FrameIndex)
                    {
                        SetWorldFrame(effect, frame);
                    }

                    // Motion is advanced in whole logical frames of SourceFrameSeconds, each made
                    // of two substeps, so travel speed does not depend on render rate. The while
                    // loop catches up several logical frames after a long frame, and it stops as
                    // soon as an impact clears IsProjectile.
                    effect.MotionElapsed += deltaTime;
                    while (effect.IsProjectile && effect.MotionElapsed >= logicalFrameSeconds)
                    {
                        effect.MotionElapsed -= logicalFrameSeconds;
                        for (var substep = 0; substep < 2 && effect.IsProjectile; substep++)
                        {
                            MoveProjectileSubstep(effect);
                        }
                    }
                }
                else
                {
                    // An entry that has just turned into an explosion was already handled as a
                    // projectile this frame, so its explosion animation starts advancing on the
                    // next Update.
                    if (frame >= effect.Frames.Length)
                    {
                        DestroyWorldVfx(effect);
                    }
                    else if (frame != effect.FrameIndex)
                    {
                        SetWorldFrame(effect, frame);
                    }
                }
            }
        }

        /// <summary>
        /// Each step covers at most ProjectileSubstepUnityUnits and never more than the remaining
        /// range. For example, with 0.3 remaining and a larger substep, the projectile moves 0.3,
        /// reaches zero and explodes there with a null collider.
        /// </summary>
        private void MoveProjectileSubstep(ActiveWorldVfx effect)
        {
            var stepDistance = Mathf.Min(
                effect.RemainingDistance,
                (float)ArenaSpellPresentationAuthorityV01.ProjectileSubstepUnityUnits);
            if (stepDistance <= 0f)
            {
                ImpactProjectile(effect, effect.Owner.transform.position, null);
                return;
            }

            var origin = effect.Owner.transform.position;
            // The ray checks all layers and ignores triggers. Hits are sorted nearest first, and
            // the first collider that is not under IgnoredRoot wins, so the caster's own colliders
            // do not stop its spell. Casting to a nullable type lets FirstOrDefault return null
            // when nothing qualifies.
            var hit = Physics.RaycastAll(
                    origin,
                    effect.Direction,
                    stepDistance,
                    ~0,
                    QueryTriggerInteraction.Ignore)
                .OrderBy(value => value.distance)
                .Cast<RaycastHit?>()
                .FirstOrDefault(value => value.HasValue
                    && (effect.IgnoredRoot == null
                        || !value.Value.collider.transform.IsChildOf(effect.IgnoredRoot)));
            if (hit.HasValue)
            {
                ImpactProjectile(effect, hit.Value.point, hit.Value.collider);
                return;
            }

            effect.Owner.transform.position = origin + effect.Direction * stepDistance;
            effect.RemainingDistance -= stepDistance;
            // This small tolerance treats leftover float error as range used up, so the projectile
            // does not spend an extra substep on a tiny remainder.
            if (effect.RemainingDistance <= 1e-5f)
            {
                ImpactProjectile(effect, effect.Owner.transform.position, null);
            }
        }

        /// <summary>
        /// The IsProjectile guard makes this run at most once per effect. The entry switches to the
        /// family's explosion frames, which may trigger lazy hydration, and its timers are reset.
        /// The handler receives the snapped position, the hit collider (null when range ran out)
        /// and the family index, and is then cleared so it can never fire twice.
        /// </summary>
        private void ImpactProjectile(
            ActiveWorldVfx effect, Vector3 position, Collider collider)
        {
            if (!effect.IsProjectile)
            {
                return;
            }

            effect.IsProjectile = false;
            effect.Frames = RequireFamilyBinding(
                effect.FamilyIndex).ExplosionFrames;
            effect.AnimationElapsed = 0f;
            effect.MotionElapsed = 0f;
            effect.Owner.transform.position = SnapExplosionPosition(
                CoordinateMapRoot, position);
            SetWorldFrame(effect, 0);
            TotalImpactCount++;
            effect.ImpactHandler?.Invoke(new ArenaSpellVfxImpactV01(
                effect.Owner.transform.position, collider, effect.FamilyIndex));
            effect.ImpactHandler = null;
        }

        /// <summary>
        /// Throws if there is no material template or no frames. The quad is parented to this
        /// component while keeping its world position, and it is given an independent material copy
        /// that DestroyWorldVfx later releases.
        /// </summary>
        private ActiveWorldVfx CreateWorldVfx(Texture2D[] frames, Vector3 position)
        {
            if (WorldMaterialTemplate == null || frames.Length == 0)
            {
                throw new InvalidOperationException("SPELL_VFX_RUNTIME_NOT_BOUND");
            }

            var owner = GameObject.CreatePrimitive(PrimitiveType.Quad);
            owner.name = "SPELL_VFX__SOURCE_CFA";
            owner.transform.SetParent(transform, true);
            owner.transform.position = position;
            // The primitive's collider is removed so the effect quad does not take part in physics
            // queries. Outside play mode, Destroy cannot be used, so DestroyImmediate is used
            // instead.
            var collider = owner.GetComponent<Collider>();
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(collider);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            var renderer = owner.GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var material = new Material(WorldMaterialTemplate)
            {
                name = "SPELL_VFX__RUNTIME_MATERIAL",
            };
            renderer.sharedMaterial = material;
            // The added component turns the quad each frame.
            owner.AddComponent<ArenaPopulationBillboardRuntime>();

            var effect = new ActiveWorldVfx
            {
                Owner = owner,
                Renderer = renderer,
                Material = material,
                Frames = frames,
                FrameIndex = 0,
            };
            SetWorldFrame(effect, 0);
            return effect;
        }

        /// <summary>
        /// An empty array is replaced by entries that carry only a family code or an element. A
        /// non-empty array must have exactly the expected count and order, with no null entries, or
        /// this throws.
        /// </summary>
        private void EnsureBindingIdentities()
        {
            if (Families.Length == 0)
            {
                Families = ArenaSpellPresentationAuthorityV01.FamilyCodes
                    .Select(code => new ArenaSpellVfxFamilyBindingV01
                    {
                        FamilyCode = code,
                    })
                    .ToArray();
            }
            if (Families.Length
                    != ArenaSpellPresentationAuthorityV01.FamilyCodes.Count
                || Families.Where((family, index) =>
                        family == null
                        || family.FamilyCode
                            != ArenaSpellPresentationAuthorityV01.FamilyCodes[index])
                    .Any())
            {
                throw new InvalidOperationException(
                    "SPELL_VFX_LAZY_FAMILY_IDENTITY_INVALID");
            }

            var expectedOverlays = ExpectedOverlayElements();
            if (Overlays.Length == 0)
            {
                Overlays = expectedOverlays.Select(element =>
                        new ArenaSpellOverlayBindingV01 { Element = element })
                    .ToArray();
            }
            if (Overlays.Length != expectedOverlays.Length
                || Overlays.Where((overlay, index) =>
                        overlay == null || overlay.Element != expectedOverlays[index])
                    .Any())
            {
                throw new InvalidOperationException(
                    "SPELL_VFX_LAZY_OVERLAY_IDENTITY_INVALID");
            }
        }

        /// <summary>
        /// When both frame arrays are filled, the binding is validated and returned. When both are
        /// empty, the provider is asked and its result is validated and stored in Families, so the
        /// provider runs once per index. When only one array is filled, this throws.
        /// </summary>
        private ArenaSpellVfxFamilyBindingV01 RequireFamilyBinding(int familyIndex)
        {
            EnsureBindingIdentities();
            if (familyIndex < 0 || familyIndex >= Families.Length)
            {
                throw new InvalidOperationException(
                    $"SPELL_VFX_FAMILY_INDEX_INVALID:{familyIndex}");
            }

            var binding = Families[familyIndex];
            var loaded = binding.ProjectileFrames.Length != 0;
            var placeholder = binding.ExplosionFrames.Length != 0;
            if (loaded != placeholder)
            {
                throw new InvalidOperationException(
                    $"SPELL_VFX_FAMILY_PARTIALLY_BOUND:{familyIndex}");
            }
            if (loaded)
            {
                ValidateFamilyBinding(binding, familyIndex);
                return binding;
            }

            var provider = lazyFamilyProvider
                ?? throw new InvalidOperationException(
                    "SPELL_VFX_LAZY_FAMILY_PROVIDER_REQUIRED");
            var hydrated = provider(familyIndex)
                ?? throw new InvalidOperationException(
                    $"SPELL_VFX_LAZY_FAMILY_RESULT_NULL:{familyIndex}");
            ValidateFamilyBinding(hydrated, familyIndex);
            Families[familyIndex] = hydrated;
            LazyFamilyMaterializationCount++;
            return hydrated;
        }

        /// <summary>
        /// Only the five expected elements are accepted. A stored binding with frames is validated
        /// and returned; an empty one is filled once by the provider and cached in its slot.
        /// </summary>
        private ArenaSpellOverlayBindingV01 RequireOverlayBinding(
            ArenaSpellElementV01 element)
        {
            EnsureBindingIdentities();
            var bindingIndex = Array.IndexOf(
                ExpectedOverlayElements(),
                element);
            if (bindingIndex < 0)
            {
                throw new InvalidOperationException(
                    $"SPELL_OVERLAY_NOT_DEFINED:{element}");
            }

            var binding = Overlays[bindingIndex];
            if (binding.Frames.Length != 0)
            {
                ValidateOverlayBinding(binding);
                return binding;
            }

            var provider = lazyOverlayProvider
                ?? throw new InvalidOperationException(
                    "SPELL_VFX_LAZY_OVERLAY_PROVIDER_REQUIRED");
            var hydrated = provider(element)
                ?? throw new InvalidOperationException(
                    $"SPELL_VFX_LAZY_OVERLAY_RESULT_NULL:{element}");
            ValidateOverlayBinding(hydrated);
            Overlays[bindingIndex] = hydrated;
            LazyOverlayMaterializationCount++;
            return hydrated;
        }

        /// <summary>
        /// Does nothing once a template exists. The template is built only on the first call while
        /// it is still null, from that effect's first frame, and every later effect reuses it
        /// whatever its textures.
        /// </summary>
        private void RequireWorldMaterial(Texture2D seedTexture)
        {
            if (WorldMaterialTemplate != null)
            {
                return;
            }

            var provider = lazyWorldMaterialProvider
                ?? throw new InvalidOperationException(
                    "SPELL_VFX_LAZY_WORLD_MATERIAL_PROVIDER_REQUIRED");
            WorldMaterialTemplate = provider(seedTexture)
                ?? throw new InvalidOperationException(
                    "SPELL_VFX_LAZY_WORLD_MATERIAL_RESULT_NULL");
            LazyWorldMaterializationCount++;
        }

        /// <summary>
        /// Applies the same rules as the family loop in ValidateBindings, to one binding at a time:
        /// the code must match its position and both frame arrays must be non-empty and contain no
        /// nulls.
        /// </summary>
        private static void ValidateFamilyBinding(
            ArenaSpellVfxFamilyBindingV01 family, int index)
        {
            if (family.FamilyCode
                    != ArenaSpellPresentationAuthorityV01.FamilyCodes[index]
                || family.ProjectileFrames.Length == 0
                || family.ExplosionFrames.Length == 0
                || family.ProjectileFrames.Any(value => value == null)
                || family.ExplosionFrames.Any(value => value == null))
            {
                throw new InvalidOperationException(
                    $"SPELL_VFX_FAMILY_BINDING_INVALID:{index}");
            }
        }

        /// <summary>
        /// Every frame must be non-null and exactly the size the element's geometry gives.
        /// </summary>
        private static void ValidateOverlayBinding(
            ArenaSpellOverlayBindingV01 overlay)
        {
            var geometry = ArenaSpellPresentationAuthorityV01.OverlayGeometry(
                overlay.Element);
            if (overlay.Frames.Length == 0
                || overlay.Frames.Any(value =>
                    value == null
                    || value.width != geometry.Width
                    || value.height != geometry.Height))
            {
                throw new InvalidOperationException(
                    $"SPELL_OVERLAY_BINDING_INVALID:{overlay.Element}");
            }
        }

        private static ArenaSpellElementV01[] ExpectedOverlayElements()
        {
            return new[]
            {
                ArenaSpellElementV01.Fire,
                ArenaSpellElementV01.Frost,
                ArenaSpellElementV01.Shock,
                ArenaSpellElementV01.Magic,
                ArenaSpellElementV01.Disease,
            };
        }

        /// <summary>
        /// FrameIndex is stored so Update only swaps textures when the frame changes. The quad is
        /// scaled at 128 pixels per unit; for example, a 64 by 32 texture gives a 0.5 by 0.25 quad.
        /// </summary>
        private static void SetWorldFrame(ActiveWorldVfx effect, int frame)
        {
            effect.FrameIndex = frame;
            var texture = effect.Frames[frame];
            effect.Material.mainTexture = texture;
            effect.Owner.transform.localScale = new Vector3(
                texture.width / 128f, texture.height / 128f, 1f);
        }

        /// <summary>
        /// Removes the entry from activeWorld and releases the per-effect material copy along with
        /// the quad, using DestroyImmediate outside play mode.
        /// </summary>
        private void DestroyWorldVfx(ActiveWorldVfx effect)
        {
            activeWorld.Remove(effect);
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(effect.Material);
                UnityEngine.Object.Destroy(effect.Owner);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(effect.Material);
                UnityEngine.Object.DestroyImmediate(effect.Owner);
            }
        }

        /// <summary>
        /// Geometry is laid out on a 320 by 147 reference and scaled to the world viewport, with x
        /// measured from 160, the middle of 320. For example, a 640 by 294 viewport gives a scale
        /// of 2, so XOffset -20 and Width 40 give a rectangle at x 280 that is 80 wide.
        /// </summary>
        private void OnGUI()
        {
            if (!OverlayActive || OverlayFrameIndex < 0
                || OverlayFrameIndex >= overlayFrames.Length)
            {
                return;
            }

            var geometry = ArenaSpellPresentationAuthorityV01.OverlayGeometry(
                OverlayElement);
            var viewport = ArenaFirstPersonViewmodelRuntime
                .WorldViewportRect(Screen.width, Screen.height);
            var scaleX = viewport.width / 320f;
            var scaleY = viewport.height / 147f;
            GUI.BeginGroup(viewport);
            GUI.DrawTexture(new Rect(
                    (160 + geometry.XOffset) * scaleX,
                    geometry.YOffset * scaleY,
                    geometry.Width * scaleX,
                    geometry.Height * scaleY),
                overlayFrames[OverlayFrameIndex],
                ScaleMode.StretchToFill,
                true);
            GUI.EndGroup();
        }

        /// <summary>
        /// Releases every quad and material copy when the component goes away.
        /// </summary>
        private void OnDestroy()
        {
            ResetPresentation();
        }

        /// <summary>
        /// Holds one mutable entry that serves both the projectile phase and the explosion phase.
        /// FramesPerSecond defaults to 12 and is kept unchanged across the impact.
        /// </summary>
        private sealed class ActiveWorldVfx
        {
            public GameObject Owner;
            public MeshRenderer Renderer;
            public Material Material;
            public Texture2D[] Frames = Array.Empty<Texture2D>();
            public Action<ArenaSpellVfxImpactV01> ImpactHandler;
            public Transform IgnoredRoot;
            public Vector3 Direction;
            public float RemainingDistance;
            public float FramesPerSecond = 12f;
            public float AnimationElapsed;
            public float MotionElapsed;
            public int FrameIndex;
            public int FamilyIndex;
            public bool IsProjectile;
        }
    }
}
