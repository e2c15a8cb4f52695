/*
 * Builds a camera-centred ring of flat horizon cards from a validated distant-land profile and a
 * presentation catalog, then keeps that ring around the camera each frame. Configure validates the
 * profile and clones one background material per static card or volcano frame. It then spawns
 * child card objects and records each card's direction and texture pixel size in parallel arrays,
 * which ApplyProjection turns into positions and scales. LateUpdate moves the root to the main
 * camera and steps the optional volcano animation by swapping materials, and OnDestroy frees every
 * cloned material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using UnityEngine;
using UnityEngine.Rendering;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    [DisallowMultipleComponent]
    public sealed class ArenaDistantLandRuntimeV01 : MonoBehaviour
    {
        public const string RuntimeId = "ARENA_DISTANT_LAND_RUNTIME_V01";
        public const string RootName = "ARENA_DISTANT_LAND_ROOT_V01";
        public const float OriginalProjectionPlanePixels = 160.0f;
        public const float ProxyFarPlaneFraction = 0.90f;
        public const float HorizonBelowEyeCardFraction = 0.25f;
        public const string HorizonBackgroundProperty = "_ArenaHorizonBackground";
        public const string DepthWriteProperty = "_ZWrite";
        /// <summary>
        /// Static cards take queues 2501 to 2505 by card index and the volcano takes 2509, all
        /// inside the 2501..2999 window that CreateHorizonMaterial accepts.
        /// </summary>
        public const int BackgroundRenderQueueBase = 2501;
        public const int VolcanoRenderQueueOffset = 8;
        public const string CompositingPolicyId = "FAR_DEPTH_ZWRITE_OFF_SOURCE_ORDER_V01";

        public string MapId = "";
        public string ProfileId = "";
        public string ClimateFamily = "";
        public int OriginalRadiusArenaUnits;
        public float ProxyRadiusUnity;
        public int StaticCardCount;
        public int VolcanoFrameCount;
        public int VolcanoFrameRate;
        public int GeneratedRendererCount;
        public int BackgroundRenderQueueMin;
        public int BackgroundRenderQueueMax;
        public string PlacementPolicy = "";
        public string CompositingPolicy = "";
        /// <summary>
        /// Holds "NOT_CONFIGURED" until Configure completes every step, then "PASS"; Configure also
        /// reads it as a one-shot guard.
        /// </summary>
        public string Result = "NOT_CONFIGURED";
        public Renderer[] StaticRenderers = Array.Empty<Renderer>();
        public Renderer VolcanoRenderer;

        private ArenaSettlementDistantLandProfileV01 profile;
        private ArenaPresentationAssetCatalogV01 catalog;
        /// <summary>
        /// cardTransforms, cardDirections and cardPixelSizes are parallel, so entry i of each
        /// describes the same card: static cards first in index order, then the volcano last when
        /// present.
        /// </summary>
        private Transform[] cardTransforms = Array.Empty<Transform>();
        private Vector3[] cardDirections = Array.Empty<Vector3>();
        private Vector2[] cardPixelSizes = Array.Empty<Vector2>();
        private Material[] volcanoMaterials = Array.Empty<Material>();
        /// <summary>
        /// Every material cloned by CreateHorizonMaterial is added here, including all volcano
        /// frames, so OnDestroy can free them and Configure can read the queue range from them.
        /// </summary>
        private readonly List<Material> ownedMaterials = new List<Material>();
        /// <summary>
        /// volcanoFrameIndex and volcanoAccumulator carry animation state between calls; the
        /// accumulator keeps the leftover seconds that are less than one frame duration.
        /// </summary>
        private int volcanoFrameIndex;
        private float volcanoAccumulator;

        public int OwnedMaterialCount => ownedMaterials.Count;

        public void Configure(string mapId, ArenaSettlementDistantLandProfileV01 sourceProfile, ArenaPresentationAssetCatalogV01 sourceCatalog, Mesh twoSidedPlaneMesh, float cameraFarClip)
        {
            // Any value other than the initial result string means Configure already ran, and a
            // second run would spawn a duplicate set of cards.
            if (!string.Equals(Result, "NOT_CONFIGURED", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("DISTANT_LAND_RUNTIME_ALREADY_CONFIGURED");
            }
            if (string.IsNullOrWhiteSpace(mapId))
            {
                throw new ArgumentException("DISTANT_LAND_MAP_ID_REQUIRED", nameof(mapId));
            }
            profile = sourceProfile ?? throw new ArgumentNullException(nameof(sourceProfile));
            catalog = sourceCatalog ?? throw new ArgumentNullException(nameof(sourceCatalog));
            if (twoSidedPlaneMesh == null)
            {
                throw new ArgumentNullException(nameof(twoSidedPlaneMesh));
            }
            ValidateProfile(profile);
            if (!float.IsFinite(cameraFarClip) || cameraFarClip <= 0.0f)
            {
                throw new ArgumentOutOfRangeException(nameof(cameraFarClip));
            }

            MapId = mapId;
            ProfileId = profile.ProfileId;
            ClimateFamily = profile.ClimateFamily;
            // Fixed to the same 20000 radius that ValidateProfile demands of every static card and
            // of the volcano.
            OriginalRadiusArenaUnits = 20000;
            // Cards sit just inside the far clip plane so they are not clipped; a far clip of 1000
            // gives a proxy radius of 900.
            ProxyRadiusUnity = cameraFarClip * ProxyFarPlaneFraction;
            StaticCardCount = profile.StaticCardCount;
            VolcanoFrameCount = profile.MorrowindVolcano == null ? 0 : profile.MorrowindVolcano.FrameTextureIdentities.Count;
            VolcanoFrameRate = profile.MorrowindVolcano == null ? 0 : profile.MorrowindVolcano.FrameRate;
            PlacementPolicy = profile.PlacementPolicy;
            CompositingPolicy = CompositingPolicyId;

            // Each CreateCard call adds one entry to transforms, directions and pixels, which
            // keeps the three lists aligned.
            var renderers = new List<Renderer>(profile.StaticCardCount);
            var transforms = new List<Transform>(profile.StaticCardCount + (profile.MorrowindVolcano == null ? 0 : 1));
            var directions = new List<Vector3>(transforms.Capacity);
            var pixels = new List<Vector2>(transforms.Capacity);
            // Sorting by CardIndex fixes creation order, and ValidateProfile has already required
            // indices 0..count-1, so card i gets queue 2501 + i.
            foreach (var card in profile.StaticCards.OrderBy(value => value.CardIndex))
            {
                var entry = RequiredMaterial(card.TextureIdentity, card.TransparencyMode);
                var material = CreateHorizonMaterial(entry, StaticCardRenderQueue(card.CardIndex));
                // Indices are padded to two digits, so card 3 is named DISTANT_LAND_STATIC_03_
                // followed by the sanitised texture identity.
                var renderer = CreateCard($"DISTANT_LAND_STATIC_{card.CardIndex:D2}_{StableName(card.TextureIdentity)}", entry, material, twoSidedPlaneMesh, card.Angle512, transforms, directions, pixels);
                renderers.Add(renderer);
            }
            StaticRenderers = renderers.ToArray();

            var volcano = profile.MorrowindVolcano;
            if (volcano != null)
            {
                // One material per frame is cloned up front, all sharing the volcano queue, so
                // animation only swaps sharedMaterial and never allocates.
                volcanoMaterials = volcano.FrameTextureIdentities
                    .Select(identity => CreateHorizonMaterial(RequiredMaterial(identity, "INDEX_0_BINARY_CUTOUT"), VolcanoRenderQueue))
                    .ToArray();
                // Frame 0 supplies the texture size and the initial material; ValidateProfile
                // guarantees at least one frame.
                var firstEntry = RequiredMaterial(volcano.FrameTextureIdentities[0], "INDEX_0_BINARY_CUTOUT");
                VolcanoRenderer = CreateCard($"DISTANT_LAND_VOLCANO_{StableName(volcano.SourceFamilyId)}", firstEntry, volcanoMaterials[0], twoSidedPlaneMesh, volcano.Angle512, transforms, directions, pixels);
            }

            cardTransforms = transforms.ToArray();
            cardDirections = directions.ToArray();
            cardPixelSizes = pixels.ToArray();
            // Must run after the arrays are filled, because it reads them to place and scale every
            // card.
            ApplyProjection();
            GeneratedRendererCount = cardTransforms.Length;
            // ValidateProfile requires at least two static cards, so ownedMaterials is never empty
            // here and Min and Max have values to read.
            BackgroundRenderQueueMin = ownedMaterials.Min(value => value.renderQueue);
            BackgroundRenderQueueMax = ownedMaterials.Max(value => value.renderQueue);
            // Passing true also finds colliders on inactive children; the created cards carry only
            // a mesh filter and a renderer.
            if (GetComponentsInChildren<Collider>(true).Length != 0)
            {
                throw new InvalidOperationException("DISTANT_LAND_MUST_BE_COLLIDER_FREE");
            }
            Result = "PASS";
        }

        /// <summary>
        /// Throws on the first failing check and returns normally otherwise; Configure calls it
        /// before assigning any of the public state fields.
        /// </summary>
        public static void ValidateProfile(ArenaSettlementDistantLandProfileV01 sourceProfile)
        {
            if (sourceProfile == null)
            {
                throw new ArgumentNullException(nameof(sourceProfile));
            }
            // Indices must appear as exactly 0..count-1 in list order, not merely as a set, and
            // the draw count must equal one plus two per card, so three cards need seven.
            bool profileInvalid =
                string.IsNullOrWhiteSpace(sourceProfile.ProfileId) ||
                sourceProfile.StaticCardCount < 2 ||
                sourceProfile.StaticCardCount > 5 ||
                sourceProfile.StaticCards.Count != sourceProfile.StaticCardCount ||
                !sourceProfile.StaticCards.Select(value => value.CardIndex).SequenceEqual(Enumerable.Range(0, sourceProfile.StaticCardCount)) ||
                sourceProfile.StaticCards.Any(value =>
                    string.IsNullOrWhiteSpace(value.TextureIdentity) ||
                    value.Angle512 < 0 || value.Angle512 > 511 ||
                    value.RadiusArenaUnits != 20000 ||
                    value.TransparencyMode != "INDEX_0_BINARY_CUTOUT") ||
                sourceProfile.GeneratorDrawCount != 1 + sourceProfile.StaticCardCount * 2 ||
                sourceProfile.GeneratorIsolationPolicy != "ORIGINAL_SKY_RNG_CALLER_STATE_SAVED_AND_RESTORED" ||
                sourceProfile.PlacementPolicy != "CAMERA_RELATIVE_HORIZON_PRESERVE_ANGLE_AND_SOURCE_PIXEL_ANGULAR_SIZE" ||
                sourceProfile.TransparencyMode != "INDEX_0_BINARY_CUTOUT";
            if (profileInvalid)
            {
                throw new InvalidOperationException("DISTANT_LAND_PROFILE_INVALID");
            }
            // TEMPERATE maps to the shorter prefix TEMP, and any other family throws before the
            // prefix test runs.
            string expectedPrefix = sourceProfile.ClimateFamily switch
            {
                "MOUNT" => "MOUNT",
                "DESERT" => "DESERT",
                "TEMPERATE" => "TEMP",
                _ => throw new InvalidOperationException("DISTANT_LAND_CLIMATE_FAMILY_INVALID")
            };
            if (sourceProfile.StaticCards.Any(value => !value.TextureIdentity.StartsWith(expectedPrefix, StringComparison.Ordinal)))
            {
                throw new InvalidOperationException("DISTANT_LAND_CLIMATE_ASSET_MISMATCH");
            }

            var volcano = sourceProfile.MorrowindVolcano;
            // A profile with no volcano is valid and skips these checks entirely.
            if (volcano != null)
            {
                // Accepted shapes: one static VOLCANO3.IMG card or the
                // seven-frame VOLCANO2.DFA animation; anything else fails.
                bool volcanoInvalid =
                    volcano.Angle512 < 0 ||
                    volcano.Angle512 > 511 ||
                    volcano.RadiusArenaUnits != 20000 ||
                    !(volcano.FrameTextureIdentities.Count == 1 || volcano.FrameTextureIdentities.Count == 7) ||
                    !(volcano.FrameRate == 0 || volcano.FrameRate == 18) ||
                    volcano.FrameTextureIdentities.Any(string.IsNullOrWhiteSpace) ||
                    (volcano.FrameTextureIdentities.Count == 7 && (
                        volcano.SourceFamilyId != "VOLCANO2.DFA" ||
                        volcano.FrameRate != 18 ||
                        !volcano.FrameTextureIdentities.SequenceEqual(Enumerable.Range(0, 7).Select(index => $"VOLCANO2.DFA#frame:{index}")))) ||
                    (volcano.FrameTextureIdentities.Count == 1 && (
                        volcano.SourceFamilyId != "VOLCANO3.IMG" ||
                        volcano.FrameRate != 0 ||
                        volcano.FrameTextureIdentities[0] != "VOLCANO3.IMG#frame:0"));
                if (volcanoInvalid)
                {
                    throw new InvalidOperationException("DISTANT_LAND_VOLCANO_PROFILE_INVALID");
                }
            }
        }

        /// <summary>
        /// Maps 512 steps per full turn onto the horizontal plane: 0 gives (0,0,1), 128 gives
        /// (-1,0,0) and 256 gives (0,0,-1).
        /// </summary>
        public static Vector3 DirectionFromAngle512(int angle512)
        {
            if (angle512 < 0 || angle512 > 511)
            {
                throw new ArgumentOutOfRangeException(nameof(angle512));
            }
            float angle = angle512 * (Mathf.PI * 2.0f) / 512.0f;
            return new Vector3(-Mathf.Sin(angle), 0.0f, Mathf.Cos(angle));
        }

        /// <summary>
        /// Scales each pixel dimension by radius / 160, so the card subtends the same angle at the
        /// proxy radius as the texture did on a 160-pixel projection plane; at radius 900 a 64 by
        /// 40 texture becomes 360 by 225 units.
        /// </summary>
        public static Vector2 ProjectedCardSize(int widthPixels, int heightPixels, float proxyRadius)
        {
            if (widthPixels <= 0 || heightPixels <= 0 || !float.IsFinite(proxyRadius) || proxyRadius <= 0.0f)
            {
                throw new ArgumentOutOfRangeException(nameof(proxyRadius));
            }

            return new Vector2(
                proxyRadius * widthPixels / OriginalProjectionPlanePixels,
                proxyRadius * heightPixels / OriginalProjectionPlanePixels);
        }

        /// <summary>
        /// Only indices 0 to 4 are accepted, matching the five-card maximum in ValidateProfile.
        /// </summary>
        public static int StaticCardRenderQueue(int cardIndex)
        {
            if (cardIndex < 0 || cardIndex > 4)
            {
                throw new ArgumentOutOfRangeException(nameof(cardIndex));
            }
            return BackgroundRenderQueueBase + cardIndex;
        }

        public static int VolcanoRenderQueue => BackgroundRenderQueueBase + VolcanoRenderQueueOffset;

        /// <summary>
        /// Public hooks that run the private per-frame steps with an explicit camera or time step
        /// instead of Camera.main and Time.deltaTime.
        /// </summary>
        public void SynchronizeForTests(Camera camera)
        {
            Synchronize(camera);
        }
        public void AdvanceAnimationForTests(float deltaSeconds)
        {
            AdvanceAnimation(deltaSeconds);
        }

        /// <summary>
        /// Runs after Update, so a camera moved there is followed in the same frame; with no main
        /// camera the ring stays put, but the volcano still animates.
        /// </summary>
        private void LateUpdate()
        {
            var camera = Camera.main;
            if (camera != null)
            {
                Synchronize(camera);
            }
            AdvanceAnimation(Time.deltaTime);
        }

        private void Synchronize(Camera camera)
        {
            if (camera == null)
            {
                throw new ArgumentNullException(nameof(camera));
            }
            // Copying only the position keeps the cards at a fixed radius around the eye, so they
            // never get nearer as the camera moves.
            transform.position = camera.transform.position;
            // Rotation follows the parent rather than the camera, so turning the view does not
            // drag the cards along and they keep their world directions.
            transform.rotation = transform.parent == null ? Quaternion.identity : transform.parent.rotation;
        }

        private void AdvanceAnimation(float deltaSeconds)
        {
            // Static-card-only profiles and single-frame volcanoes return here, before the time
            // step is checked.
            if (VolcanoRenderer == null || volcanoMaterials.Length <= 1 || VolcanoFrameRate <= 0)
            {
                return;
            }
            if (!float.IsFinite(deltaSeconds) || deltaSeconds < 0.0f)
            {
                throw new ArgumentOutOfRangeException(nameof(deltaSeconds));
            }
            volcanoAccumulator += deltaSeconds;
            float frameDuration = 1.0f / VolcanoFrameRate;
            // At 18 frames per second each frame lasts about 0.0556 s, so a step of 0.12 s
            // advances two frames and keeps about 0.0089 s; a long stall advances several frames,
            // wrapping modulo the frame count.
            while (volcanoAccumulator >= frameDuration)
            {
                volcanoAccumulator -= frameDuration;
                volcanoFrameIndex = (volcanoFrameIndex + 1) % volcanoMaterials.Length;
            }
            // Assigned on every call, even when the frame index did not change.
            VolcanoRenderer.sharedMaterial = volcanoMaterials[volcanoFrameIndex];
        }

        private Renderer CreateCard(string objectName, ArenaPresentationMaterialEntryV01 entry, Material material, Mesh mesh, int angle512, ICollection<Transform> transforms, ICollection<Vector3> directions, ICollection<Vector2> pixelSizes)
        {
            if (entry.Texture == null || entry.Material == null || material == null)
            {
                throw new InvalidOperationException("DISTANT_LAND_PRESENTATION_ENTRY_INCOMPLETE:" + entry.TextureIdentity);
            }
            // SetParent with false keeps local coordinates, so each card's transform is relative
            // to the root that Synchronize moves.
            var cardObject = new GameObject(objectName);
            cardObject.transform.SetParent(transform, false);
            var filter = cardObject.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var meshRenderer = cardObject.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = material;
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            meshRenderer.lightProbeUsage = LightProbeUsage.Off;
            meshRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            transforms.Add(cardObject.transform);
            directions.Add(DirectionFromAngle512(angle512));
            // Stored as floats here and rounded back to integers in ApplyProjection.
            pixelSizes.Add(new Vector2(entry.Texture.width, entry.Texture.height));
            return meshRenderer;
        }

        private Material CreateHorizonMaterial(ArenaPresentationMaterialEntryV01 entry, int renderQueue)
        {
            var source = entry.Material ?? throw new InvalidOperationException("DISTANT_LAND_MATERIAL_REQUIRED:" + entry.TextureIdentity);
            // A clone keeps the catalog material untouched while moving the
            // card into the background render queue range with depth writes off.
            if (!source.HasProperty(HorizonBackgroundProperty) || !source.HasProperty(DepthWriteProperty))
            {
                throw new InvalidOperationException("DISTANT_LAND_BACKGROUND_SHADER_CONTRACT_REQUIRED:" + entry.TextureIdentity);
            }
            // Queues must lie strictly between 2500 and 3000; StaticCardRenderQueue and
            // VolcanoRenderQueue produce 2501 to 2505 and 2509.
            if (renderQueue <= 2500 || renderQueue >= 3000)
            {
                throw new InvalidOperationException("DISTANT_LAND_BACKGROUND_RENDER_QUEUE_INVALID");
            }
            // The clone is flagged DontSave, so it stays out of saved scenes and assets, and
            // OnDestroy frees it explicitly.
            var material = new Material(source)
            {
                name = source.name + "__HORIZON_BACKGROUND",
                hideFlags = HideFlags.DontSave,
                renderQueue = renderQueue,
            };
            // With depth writes off, the cards leave the depth buffer unchanged, so later draws
            // are never depth-rejected by them.
            material.SetFloat(HorizonBackgroundProperty, 1.0f);
            material.SetFloat(DepthWriteProperty, 0.0f);
            ownedMaterials.Add(material);
            return material;
        }

        private void ApplyProjection()
        {
            for (int index = 0; index < cardTransforms.Length; index++)
            {
                var direction = cardDirections[index];
                var size = ProjectedCardSize(Mathf.RoundToInt(cardPixelSizes[index].x), Mathf.RoundToInt(cardPixelSizes[index].y), ProxyRadiusUnity);
                var card = cardTransforms[index];
                // The centre is lifted by a quarter of the card height, which leaves the bottom
                // edge a quarter height below eye level; for a 225-unit card the lift is 56.25.
                card.localPosition = direction * ProxyRadiusUnity + Vector3.up * (size.y * HorizonBelowEyeCardFraction);
                // Facing along -direction turns the plane toward the ring centre, where
                // Synchronize keeps the camera.
                card.localRotation = Quaternion.LookRotation(-direction, Vector3.up);
                card.localScale = new Vector3(size.x, size.y, 1.0f);
            }
        }

        /// <summary>
        /// Every catalog lookup goes through here with a requested transparency mode; static cards
        /// pass their own mode, and volcano frames always pass the cutout mode.
        /// </summary>
        private ArenaPresentationMaterialEntryV01 RequiredMaterial(string identity, string transparency)
        {
            var result = catalog ?? throw new InvalidOperationException("DISTANT_LAND_CATALOG_REQUIRED");
            return result.ResolveMaterial(identity, transparency);
        }

        private void OnDestroy()
        {
            foreach (var material in ownedMaterials)
            {
                if (material == null)
                {
                    continue;
                }
                // Destroy is used in play mode; outside play mode DestroyImmediate frees the
                // material at once.
                if (Application.isPlaying)
                {
                    Destroy(material);
                }
                else
                {
                    DestroyImmediate(material);
                }
            }
            ownedMaterials.Clear();
            // With the frame array emptied, AdvanceAnimation returns early if it runs after
            // destruction.
            volcanoMaterials = Array.Empty<Material>();
        }

        /// <summary>
        /// Upper-cases the value and turns every character that is not a letter or digit into an
        /// underscore, so VOLCANO2.DFA becomes VOLCANO2_DFA.
        /// </summary>
        private static string StableName(string value)
        {
            return new string(value.ToUpperInvariant().Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray());
        }
    }
}
