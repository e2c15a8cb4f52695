/*
 * Keeps one citizen's simulated state and projects it onto a Unity object: its transform position,
 * a per-citizen material copy and the texture picked from a five-direction living visual or a
 * corpse visual. Awake runs InitializeProjection, which needs State and both visuals assigned
 * beforehand and finds the presentation child, collider, billboard and interaction components,
 * throwing if any is missing. The simulation then pushes ApplyMovement and ApplyViolence. Each
 * Update reads the active camera and turns the citizen's heading and the camera's position into
 * one of eight sectors, with hysteresis, before choosing the file direction and mirroring.
 * ProjectSourceDirection runs the same sector math without state.
 */
using System;
using TesArenaRemake.Foundation.Population;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// La sola mutabilidad simulada de un transeúnte. El presentation child,
    /// el collider, los materiales y el componente de Unity no son autoridad.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaCitizenRuntimeV01 : MonoBehaviour
    {
        public Transform CoordinateMapRoot;
        public ArenaCitizenStateV01 State;
        /// <summary>Map and level the citizen was created on; the controller rebuilds its list when they differ from its own.</summary>
        public string ActiveMapId = "";
        public string ActiveLevelId = "";
        public ArenaPopulationVisualBindingV01 LivingVisual;
        public ArenaPopulationVisualBindingV01 CorpseVisual;
        public bool SimulationFrozen;
        public string CurrentPresentation = "UNINITIALIZED";
        /// <summary>
        /// File direction 1..5 passed to LivingVisual.Direction. Sectors past the back view reuse
        /// 2..4 with the billboard mirrored.
        /// </summary>
        public int CurrentFileDirection = 1;
        public bool CurrentMirrored;

        private MeshRenderer meshRenderer;
        private ArenaPopulationBillboardRuntime billboard;
        private CharacterController controller;
        private ArenaPopulationInteractionRuntime interaction;
        private Material runtimeMaterial;
        private Transform presentation;
        private Camera activeCamera;
        /// <summary>
        /// -1 means no sector chosen yet, so the next update applies whatever it computes. -2 means
        /// bit 1 of State.Flags forced the front view. 0..7 is the sector last applied.
        /// </summary>
        int currentLogicalSector = -1;
        private bool initialized;
        private const float SectorBoundaryHysteresisDegrees = 4f;
        /// <summary>
        /// Indexed by sector, where 0 is the camera straight along the citizen's facing and 4
        /// straight behind. Sectors 5, 6 and 7 reuse files 4, 3 and 2 and are drawn mirrored.
        /// </summary>
        static readonly int[] FileDirections = { 1, 2, 3, 4, 5, 4, 3, 2 };

        public string StableCitizenId => State?.Identity.StableCitizenId ?? "";
        /// <summary>
        /// A null State gives a null disposition, which is not Corpse, so a citizen without state
        /// counts as alive.
        /// </summary>
        public bool IsAlive => State?.Disposition != ArenaCitizenDispositionV01.Corpse;
        public float CollisionRadiusWorld => controller?.radius ?? 0.18f;
        /// <summary>
        /// Aim point: the renderer's bounds centre, or 0.2 units above the root when no renderer
        /// was found.
        /// </summary>
        public Vector3 TargetPoint => meshRenderer == null
            ? transform.position + Vector3.up * 0.2f
            : meshRenderer.bounds.center;

        private void Awake() => InitializeProjection();

        public void InitializeProjection()
        {
            // Awake and outside callers may both reach this, and the flag makes every call after
            // the first successful one a no-op.
            if (initialized)
            {
                return;
            }

            if (State == null || LivingVisual == null || CorpseVisual == null)
            {
                throw new InvalidOperationException("CITIZEN_RUNTIME_INITIALIZATION_REQUIRED");
            }

            // ReferenceEquals only sees a true null. A destroyed root that is still assigned skips
            // the parent lookup and is rejected by the Unity null check below.
            if (ReferenceEquals(CoordinateMapRoot, null))
            {
                CoordinateMapRoot = GetComponentInParent<NormalizedMapUnityGenerator>()?.GeneratedRoot;
            }
            if (CoordinateMapRoot == null)
            {
                throw new InvalidOperationException("CITIZEN_COORDINATE_MAP_ROOT_REQUIRED");
            }

            // The presentation child is found by name, "VISUAL__" plus the stable citizen id, so
            // renaming that child breaks initialization.
            presentation = transform.Find("VISUAL__" + State.Identity.StableCitizenId);
            meshRenderer = presentation == null ? null : presentation.GetComponent<MeshRenderer>();
            billboard = presentation == null
                ? null
                : presentation.GetComponent<ArenaPopulationBillboardRuntime>();
            controller = GetComponent<CharacterController>();
            if (controller != null)
            {
                ArenaPopulationCompilerRuntimeV01.ConfigurePopulationCollision(controller);
            }

            interaction = GetComponent<ArenaPopulationInteractionRuntime>();
            if (presentation == null || meshRenderer == null || billboard == null ||
                controller == null || interaction == null)
            {
                throw new InvalidOperationException("CITIZEN_RUNTIME_COMPONENTS_REQUIRED");
            }

            ApplyLivingPresentation();
            initialized = true;
        }

        private void Update()
        {
            if (State == null || presentation == null)
            {
                return;
            }

            // El viewport decide la orientación cada frame.
            UpdateDirection(ResolveActiveCamera());
        }

        public void SetFrozen(bool frozen) => SimulationFrozen = frozen;

        public void ApplyMovement(
            ArenaCitizenMovementDecisionV01 decision,
            float elevation)
        {
            // Corpses and frozen citizens ignore movement entirely, so State keeps its last living
            // values.
            if (State.Disposition == ArenaCitizenDispositionV01.Corpse || SimulationFrozen)
            {
                return;
            }

            State.X = decision.X;
            State.Y = decision.Y;
            State.Angle = decision.Angle;
            State.Frame = decision.Frame;
            State.Flags = decision.Flags;

            // The controller is turned off around the direct position write and turned back on
            // only if it was on before.
            bool wasEnabled = controller != null && controller.enabled;
            if (wasEnabled)
            {
                controller.enabled = false;
            }
            transform.position = ArenaUnityCoordinateBridgeV01
                .ArenaUnitsToUnityWorld(RequireCoordinateMapRoot(), decision.X, decision.Y, elevation);
            if (wasEnabled)
            {
                controller.enabled = true;
            }

            // The frame uses the file direction chosen by the last UpdateDirection, so a new
            // heading in this decision shows only on the next Update.
            ApplyLivingFrame(decision.Frame);
        }

        public void ApplyViolence(ArenaCitizenViolenceResultV01 result)
        {
            // A non-corpse result changes only the presentation label. Collider, interaction and
            // texture stay as they are.
            if (result.Disposition != ArenaCitizenDispositionV01.Corpse)
            {
                // Only the stable visual state moves.
                CurrentPresentation = result.PresentationState;
                return;
            }

            // A corpse stops blocking movement and stops taking interaction, and shows the first
            // texture of the corpse visual's first direction.
            if (controller != null)
            {
                controller.enabled = false;
            }

            if (interaction != null)
            {
                interaction.enabled = false;
            }

            ApplyVisual(
                CorpseVisual,
                CorpseVisual.Direction1.Length > 0
                    ? CorpseVisual.Direction1[0]
                    : throw new InvalidOperationException("CITIZEN_CORPSE_VISUAL_FRAME_REQUIRED"));
            CurrentPresentation = result.PresentationState;
        }
        private void ApplyLivingPresentation()
        {
            RequireFiveDirectionFamily(LivingVisual);
            var frames = LivingVisual.Direction1;
            if (frames.Length == 0)
            {
                throw new InvalidOperationException("CITIZEN_LIVING_VISUAL_FRAME_REQUIRED");
            }

            ApplyVisual(LivingVisual, frames[0]);
            CurrentPresentation = "ALIVE";
        }
        private void ApplyLivingFrame(byte sourceFrame)
        {
            var frames = LivingVisual.Direction(CurrentFileDirection);
            if (frames.Length == 0)
            {
                throw new InvalidOperationException("CITIZEN_DIRECTION_VISUAL_REQUIRED");
            }

            // A source frame past the end of the direction's list is clamped to its last texture.
            // For example, frame 9 with 5 textures shows index 4.
            int index = Math.Clamp((int)sourceFrame, 0, frames.Length - 1);
            meshRenderer.material.mainTexture = frames[index];
        }
        private void ApplyVisual(ArenaPopulationVisualBindingV01 visual, Texture2D texture)
        {
            if (meshRenderer == null || presentation == null)
            {
                throw new InvalidOperationException("CITIZEN_PRESENTATION_NOT_READY");
            }

            // Each call replaces the previous per-citizen material copy, so only one copy is owned
            // at a time. OnDestroy releases the last one.
            if (runtimeMaterial != null)
            {
                Destroy(runtimeMaterial);
            }

            runtimeMaterial = visual.BaseMaterial == null
                ? throw new InvalidOperationException(
                    "CITIZEN_MATERIAL_REQUIRED:" + visual.StableVisualId)
                : new Material(visual.BaseMaterial)
                {
                    name = visual.BaseMaterial.name + "__" + StableCitizenId
                };
            runtimeMaterial.mainTexture = texture;
            meshRenderer.material = runtimeMaterial;

            // Scale comes from the texture and the visual binding, and the child is raised by half
            // its height.
            float width = ArenaPopulationVisualGeometryV01.Width(texture, visual);
            float height = ArenaPopulationVisualGeometryV01.AnimatedHeight(texture, visual);
            presentation.localScale = new Vector3(width, height, 1f);
            presentation.localPosition = new Vector3(0f, height * 0.5f, 0f);
        }
        private void UpdateDirection(Camera camera)
        {
            if (camera == null || State.Disposition == ArenaCitizenDispositionV01.Corpse)
            {
                return;
            }

            RequireFiveDirectionFamily(LivingVisual);
            // Bit 1 of Flags pins the front view, file 1 unmirrored. The -2 sentinel makes this
            // apply once, not every frame.
            if ((State.Flags & 1) != 0)
            {
                if (currentLogicalSector == -2)
                {
                    return;
                }

                currentLogicalSector = -2;
                CurrentFileDirection = 1;
                CurrentMirrored = false;
                if (billboard != null)
                {
                    billboard.MirrorX = false;
                }

                ApplyLivingFrame(State.Frame);
                return;
            }

            // Leaving the pinned state drops to -1, so the next computed sector applies without
            // hysteresis.
            if (currentLogicalSector == -2)
            {
                currentLogicalSector = -1;
            }

            Vector3 toCamera = camera.transform.position - transform.position;
            toCamera.y = 0f;
            // With the camera almost straight above the citizen there is no usable horizontal
            // bearing, so the last direction stays.
            if (toCamera.sqrMagnitude < 0.000001f)
            {
                return;
            }

            // Angle counts 512 units per full turn, so 128 is 90 degrees. Facing is (sin, 0, cos),
            // so 0 points along +Z and 128 along +X.
            float sourceFacingDegrees = State.Angle * (360f / 512f);
            Vector3 sourceFacing = new Vector3(
                Mathf.Sin(sourceFacingDegrees * Mathf.Deg2Rad),
                0f,
                Mathf.Cos(sourceFacingDegrees * Mathf.Deg2Rad));
            float observerBearing = Mathf.Repeat(
                Vector3.SignedAngle(sourceFacing, toCamera, Vector3.up) + 360f,
                360f);
            // The bearing from facing to camera is normalised to 0..360, then rounded to 45-degree
            // sectors, with & 7 folding 8 back to 0. A bearing of 350 gives round(7.78) = 8, which
            // becomes sector 0.
            int candidateSector = Mathf.RoundToInt(observerBearing / 45f) & 7;

            int logicalSector = candidateSector;
            if (currentLogicalSector >= 0 && candidateSector != currentLogicalSector)
            {
                // Holding a little past each 22.5-degree boundary removes the 45-degree ping-pong.
                float currentCenter = currentLogicalSector * 45f;
                float signedBoundaryError = Mathf.Abs(Mathf.DeltaAngle(currentCenter, observerBearing));
                // The current sector is kept until the bearing is more than 26.5 degrees from its
                // centre. From sector 0, a bearing of 25 stays in sector 0 while 27 switches to 1.
                // Coming back, 20 still lies 25 degrees from sector 1's centre at 45, so sector 1
                // is kept.
                if (signedBoundaryError <= 22.5f + SectorBoundaryHysteresisDegrees)
                {
                    logicalSector = currentLogicalSector;
                }
            }

            if (logicalSector == currentLogicalSector)
            {
                return;
            }

            currentLogicalSector = logicalSector;
            CurrentFileDirection = FileDirections[logicalSector];
            CurrentMirrored = logicalSector >= 5;
            if (billboard != null)
            {
                billboard.MirrorX = CurrentMirrored;
            }

            ApplyLivingFrame(State.Frame);
        }
        public void RebindLivingVisual(ArenaPopulationVisualBindingV01 visual)
        {
            LivingVisual = visual ?? throw new ArgumentNullException(nameof(visual));
            RequireFiveDirectionFamily(visual);
            // Resetting the sector to -1 forces the next UpdateDirection to apply a file from the
            // new visual instead of returning early as unchanged.
            currentLogicalSector = -1;
            CurrentFileDirection = 1;
            CurrentMirrored = false;
            if (billboard != null)
            {
                billboard.MirrorX = false;
            }

            ApplyLivingPresentation();
            UpdateDirection(ResolveActiveCamera());
        }

        private Camera ResolveActiveCamera()
        {
            // The cached camera is refreshed from Camera.main whenever it is gone or disabled. A
            // null result makes UpdateDirection do nothing.
            if (activeCamera == null || !activeCamera.isActiveAndEnabled)
            {
                // Main is the stable Unity surface for the active viewport camera.
                activeCamera = Camera.main;
            }

            return activeCamera;
        }

        /// <summary>
        /// Stateless form of UpdateDirection's sector math with no hysteresis and no flag handling.
        /// It returns file 1 unmirrored when the camera sits directly above.
        /// </summary>
        public static (int FileDirection, bool Mirrored) ProjectSourceDirection(
            ushort sourceHeading,
            Vector3 citizenPosition,
            Vector3 cameraPosition)
        {
            Vector3 toCamera = cameraPosition - citizenPosition;
            toCamera.y = 0f;
            if (toCamera.sqrMagnitude < 0.000001f)
            {
                return (1, false);
            }

            float sourceFacingDegrees = sourceHeading * (360f / 512f);
            Vector3 sourceFacing = new Vector3(
                Mathf.Sin(sourceFacingDegrees * Mathf.Deg2Rad),
                0f,
                Mathf.Cos(sourceFacingDegrees * Mathf.Deg2Rad));
            float observerBearing = Mathf.Repeat(
                Vector3.SignedAngle(sourceFacing, toCamera, Vector3.up) + 360f, 360f);
            int logicalSector = Mathf.RoundToInt(observerBearing / 45f) & 7;
            return (FileDirections[logicalSector], logicalSector >= 5);
        }

        private static void RequireFiveDirectionFamily(ArenaPopulationVisualBindingV01 visual)
        {
            // All five direction lists must be non-empty, because any sector can select any of
            // files 1..5.
            if (visual.Direction1.Length == 0 || visual.Direction2.Length == 0 ||
                visual.Direction3.Length == 0 || visual.Direction4.Length == 0 ||
                visual.Direction5.Length == 0)
            {
                throw new InvalidOperationException(
                    "CITIZEN_FIVE_DIRECTION_VISUAL_REQUIRED:" + visual.StableVisualId);
            }
        }

        private Transform RequireCoordinateMapRoot() =>
            CoordinateMapRoot ?? throw new InvalidOperationException("CITIZEN_COORDINATE_MAP_ROOT_REQUIRED");

        private void OnDestroy()
        {
            if (runtimeMaterial != null)
            {
                Destroy(runtimeMaterial);
                runtimeMaterial = null;
            }
        }
    }
}
