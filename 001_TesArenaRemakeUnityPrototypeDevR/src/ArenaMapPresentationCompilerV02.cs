/*
 * Checks a normalized map package against its map family's environment contract and the required
 * profile, and stores the result in a serializable plan. It then builds the environment, the
 * outdoor horizon and the distant-land objects under a generated root. Callers run BuildPlan
 * (directly or through BeginCompile(package)), then CompleteCompile(package, root, activate), then
 * ActivateEnvironment and ApplyWorldClock as needed, and finally DeactivateEnvironment or
 * ReleaseGeneratedEnvironment. LastPlan is the shared state between these steps: completing and
 * activating both refuse to run unless it holds a passing plan that matches. The parameterless
 * BeginCompile and CompleteCompile overrides throw, so callers must use the package overloads.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Snapshot of what BuildPlan validated and counted. Result stays "NOT_RUN" until BuildPlan
    /// sets it to "PASS", and the string fields start empty rather than null.
    /// </summary>
    [Serializable]
    public sealed class ArenaMapPresentationPlanV02
    {
        public bool GeneratePhysicalCeilings, IsOutdoor;
        public int LevelCount, SurfaceCount, DoorCount, FixtureCandidateCount, AnimatedSurfaceCount;
        public int DistantLandStaticCardCount, DistantLandVolcanoFrameCount;
        public bool DistantLandRequired;
        /// <summary>
        /// BuildPlan always records zero here, because any nonzero value on the compiler makes it
        /// throw first.
        /// </summary>
        public int MapIdCorrectionBranches, SceneLocalCorrections;
        public bool StableIdsUnique, TopologyFrozen;
        public string CompilerId = "", MapId = "", MapFamilyId = "", ProfileId = "";
        public string EnvironmentCategory = "", EnvironmentProfileId = "", CameraClearPolicy = "", SkyPolicy = "", FogPolicy = "", PlayerLightPolicy = "";
        public string WeatherHookPolicy = "", WorldClockHookPolicy = "", PackageFingerprint = "", DistantLandProfileId = "", Result = "NOT_RUN";
    }

    [DisallowMultipleComponent]
    public sealed class ArenaMapPresentationCompilerV02 : ArenaMapPresentationCompilerV01
    {
        public const string CompilerId = "ARENA_MAP_PRESENTATION_COMPILER_V02";
        /// <summary>
        /// These must both stay zero; BuildPlan rejects the package when either is set.
        /// </summary>
        public int MapIdCorrectionBranches, SceneLocalCorrections;
        /// <summary>
        /// Assigned only at the end of a successful BuildPlan, so a build that throws leaves the
        /// previous plan in place.
        /// </summary>
        public ArenaMapPresentationPlanV02 LastPlan;
        public Transform EnvironmentRoot;
        public ArenaMapEnvironmentRuntimeV01 EnvironmentRuntime;
        public Transform DistantLandRoot;
        public ArenaDistantLandRuntimeV01 DistantLandRuntime;
        // Typed generated-space outdoor horizon, owned by the environment
        // runtime under the environment root. Root refs mirror the DL refs.
        public Transform OutdoorHorizonRoot;
        public ArenaOutdoorHorizonRuntimeV01 OutdoorHorizonRuntime;
        /// <summary>
        /// With this default sentinel, BuildPlan throws until a real family is assigned.
        /// ShouldGeneratePhysicalCeilings still resolves against this value while no plan exists.
        /// </summary>
        public string MapFamilyId = "UNRESOLVED_FAIL_CLOSED";

        public ArenaMapPresentationPlanV02 BuildPlan(ArenaNormalizedMapPackage package)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            // The profile is validated, and RequiredAssets is read only for whatever its getter
            // does; the value itself is discarded.
            RequiredProfile.ValidateRequired();
            _ = RequiredAssets;
            if (package.Identity.SchemaId != "ARENA_NORMALIZED_MAP_PACKAGE_SCHEMA_V01") throw new InvalidOperationException("Normalized map package schema is not supported by presentation compiler V02.");
            if (string.IsNullOrWhiteSpace(MapFamilyId) || MapFamilyId == "UNRESOLVED_FAIL_CLOSED") throw new InvalidOperationException("A source-catalog map family is required by presentation compiler V02.");
            // Ordinal comparison, so a family that differs from the package's only by case is a
            // mismatch.
            if (!string.Equals(MapFamilyId, package.Identity.MapFamily, StringComparison.Ordinal)) throw new InvalidOperationException("PRESENTATION_MAP_FAMILY_PACKAGE_MISMATCH");
            var policy = ArenaMapEnvironmentContractV01.Resolve(MapFamilyId);
            // Distant land is required for exactly the three settlement families plus
            // WILDERNESS_COMPOSITION_BASE. The package's profile presence must agree in both
            // directions: SETTLEMENT_TOWN with no profile throws, and any other family that
            // carries a profile throws too.
            var settlementFamily = MapFamilyId is "SETTLEMENT_CITY" or "SETTLEMENT_TOWN" or "SETTLEMENT_VILLAGE";
            var distantLandRequired = settlementFamily || MapFamilyId == "WILDERNESS_COMPOSITION_BASE";
            var distantLand = package.Identity.DistantLandProfile;
            if (distantLandRequired != (distantLand != null)) throw new InvalidOperationException("DISTANT_LAND_OUTDOOR_FAMILY_OWNERSHIP_MISMATCH");
            if (distantLand != null) ArenaDistantLandRuntimeV01.ValidateProfile(distantLand);
            // Floor, wall, ceiling, door and transition IDs all go into one pool, so an ID reused
            // across two kinds still counts as a duplicate. Because the check is ordinal, "A" and
            // "a" count as distinct.
            var ids = package.FloorDescriptors.Select(value => value.SurfaceId).Concat(package.WallDescriptors.Select(value => value.SurfaceId))
                .Concat(package.CeilingDescriptors.Select(value => value.SurfaceId)).Concat(package.DoorDescriptors.Select(value => value.DoorId)).Concat(package.LevelTransitions.Select(value => value.TransitionId)).ToArray();
            if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Length) throw new InvalidOperationException("Presentation input contains duplicate stable IDs.");
            if (MapIdCorrectionBranches != 0 || SceneLocalCorrections != 0) throw new InvalidOperationException("Map-specific correction branches and scene-local corrections are forbidden.");
            // FixtureCandidateCount counts only quest anchors with a fixture family, and
            // AnimatedSurfaceCount counts only floor descriptors. The volcano frame count is 0
            // when either the profile or its volcano is missing.
            var plan = new ArenaMapPresentationPlanV02
            {
                CompilerId = CompilerId, MapId = package.Identity.MapId, MapFamilyId = MapFamilyId, ProfileId = RequiredProfile.ProfileId,
                EnvironmentCategory = policy.Category.ToString().ToUpperInvariant(), EnvironmentProfileId = policy.EnvironmentProfileId,
                CameraClearPolicy = policy.CameraClearPolicy, SkyPolicy = policy.SkyPolicy, FogPolicy = policy.FogPolicy,
                PlayerLightPolicy = policy.PlayerLightPolicy, WeatherHookPolicy = policy.WeatherHookPolicy, WorldClockHookPolicy = policy.WorldClockHookPolicy,
                GeneratePhysicalCeilings = policy.GeneratePhysicalCeilings, IsOutdoor = policy.IsOutdoor,
                PackageFingerprint = Fingerprint(package), LevelCount = package.Levels.Count,
                SurfaceCount = package.FloorDescriptors.Count + package.WallDescriptors.Count + package.CeilingDescriptors.Count,
                DoorCount = package.DoorDescriptors.Count, FixtureCandidateCount = package.QuestAnchors.Count(value => value.FixtureFamilyId != null),
                AnimatedSurfaceCount = package.FloorDescriptors.Count(value => value.SurfaceAnimationFamilyId != null),
                DistantLandProfileId = distantLand?.ProfileId ?? "", DistantLandStaticCardCount = distantLand?.StaticCardCount ?? 0,
                DistantLandVolcanoFrameCount = distantLand?.MorrowindVolcano?.FrameTextureIdentities.Count ?? 0, DistantLandRequired = distantLandRequired,
                MapIdCorrectionBranches = 0, SceneLocalCorrections = 0, StableIdsUnique = true, TopologyFrozen = RequiredProfile.TopologyFrozen, Result = "PASS"
            };
            LastPlan = plan;
            return plan;
        }

        /// <summary>
        /// Hides the base method. The plan is built first, so an invalid package throws before
        /// BeginCompileCore runs, and the status string is set only after both steps succeed.
        /// </summary>
        public new void BeginCompile(ArenaNormalizedMapPackage package)
        {
            BuildPlan(package);
            BeginCompileCore(false);
            CompilerResult = "COMPILING_V02";
        }

        public void CompleteCompile(ArenaNormalizedMapPackage package, Transform generatedRoot, bool activateEnvironment)
        {
            // Only the map ID is matched against the plan here; the family and profile are
            // rechecked later, in ActivateEnvironment.
            if (LastPlan == null || !string.Equals(LastPlan.MapId, package.Identity.MapId, StringComparison.Ordinal) || LastPlan.Result != "PASS")
                throw new InvalidOperationException("Presentation compiler V02 cannot complete without its validated package plan.");
            if (generatedRoot == null) throw new ArgumentNullException(nameof(generatedRoot));
            // Any leftover root or runtime reference blocks a second compile.
            // ReleaseGeneratedEnvironment clears all six references, which lets a later compile
            // proceed.
            if (EnvironmentRoot != null || EnvironmentRuntime != null || DistantLandRoot != null || DistantLandRuntime != null ||
                OutdoorHorizonRoot != null || OutdoorHorizonRuntime != null)
                throw new InvalidOperationException("MAP_ENVIRONMENT_ROOT_ALREADY_OWNED");

            var environmentObject = new GameObject("ARENA_MAP_ENVIRONMENT_ROOT_V01");
            // Passing false keeps the local transform, so the new root sits at the generated
            // root's origin.
            environmentObject.transform.SetParent(generatedRoot, false);
            EnvironmentRoot = environmentObject.transform;
            EnvironmentRuntime = environmentObject.AddComponent<ArenaMapEnvironmentRuntimeV01>();
            EnvironmentRuntime.Configure(package.Identity.MapId, ArenaMapEnvironmentContractV01.Resolve(MapFamilyId));

            // Outdoor maps: configure the typed generated-space horizon on the
            // environment runtime before the environment is activated.
            if (LastPlan.IsOutdoor)
            {
                // The horizon is configured before any activation, and its root reference is taken
                // from the runtime's component. The root stays null if the runtime exposes no
                // horizon.
                EnvironmentRuntime.ConfigureOutdoorHorizon(package, RequiredAssets, RequiredProfile);
                OutdoorHorizonRuntime = EnvironmentRuntime.OutdoorHorizon;
                OutdoorHorizonRoot = OutdoorHorizonRuntime?.transform;
            }

            var distantLand = package.Identity.DistantLandProfile;
            if (distantLand != null)
            {
                var distantObject = new GameObject("ARENA_DISTANT_LAND_ROOT_V01");
                // Parented under the environment root, so the distant-land objects move and are
                // destroyed together with the environment hierarchy.
                distantObject.transform.SetParent(environmentObject.transform, false);
                DistantLandRoot = distantObject.transform;
                DistantLandRuntime = distantObject.AddComponent<ArenaDistantLandRuntimeV01>();
                // The two-sided door mesh is mandatory here. The far distance is at least 128: a
                // FarClip of 80 becomes 128, while 300 stays 300.
                DistantLandRuntime.Configure(package.Identity.MapId, distantLand, RequiredAssets, RequiredAssets.TwoSidedDoorPlaneMesh ?? throw new InvalidOperationException("DISTANT_LAND_TWO_SIDED_MESH_REQUIRED"), Mathf.Max(RequiredProfile.FarClip, 128f));
            }
            // Calls the base implementation, not this class's override, which would throw.
            base.CompleteCompile();
            if (activateEnvironment) ActivateEnvironment();
        }

        /// <summary>
        /// The plan is rechecked against the current MapFamilyId, the profile and the resolved
        /// policy, because these public fields can change after BuildPlan. The runtime's map ID and
        /// family are compared only when the runtime already has values. The runtime is then
        /// reconfigured from the plan before it is activated.
        /// </summary>
        public void ActivateEnvironment(ArenaWorldClockProjectionV02 projection = null)
        {
            var runtime = EnvironmentRuntime ?? throw new InvalidOperationException("MAP_ENVIRONMENT_RUNTIME_REQUIRED");
            var plan = LastPlan ?? throw new InvalidOperationException("MAP_ENVIRONMENT_PLAN_REQUIRED");
            if (!string.Equals(plan.Result, "PASS", StringComparison.Ordinal))
                throw new InvalidOperationException("MAP_ENVIRONMENT_PLAN_NOT_VALIDATED");
            if (!string.Equals(plan.MapFamilyId, MapFamilyId, StringComparison.Ordinal))
                throw new InvalidOperationException("MAP_ENVIRONMENT_PLAN_FAMILY_MISMATCH");
            if (string.IsNullOrWhiteSpace(plan.MapId))
                throw new InvalidOperationException("MAP_ENVIRONMENT_PLAN_MAP_ID_REQUIRED");
            if (!string.IsNullOrWhiteSpace(runtime.MapId) && !string.Equals(runtime.MapId, plan.MapId, StringComparison.Ordinal))
                throw new InvalidOperationException("MAP_ENVIRONMENT_RUNTIME_MAP_ID_MISMATCH");
            if (!string.IsNullOrWhiteSpace(runtime.MapFamilyId) && !string.Equals(runtime.MapFamilyId, MapFamilyId, StringComparison.Ordinal))
                throw new InvalidOperationException("MAP_ENVIRONMENT_RUNTIME_FAMILY_MISMATCH");

            var profile = RequiredProfile;
            if (!string.Equals(plan.ProfileId, profile.ProfileId, StringComparison.Ordinal))
                throw new InvalidOperationException("MAP_ENVIRONMENT_PLAN_PROFILE_MISMATCH");
            var policy = ArenaMapEnvironmentContractV01.Resolve(MapFamilyId);
            if (!string.Equals(plan.EnvironmentProfileId, policy.EnvironmentProfileId, StringComparison.Ordinal)
                || !string.Equals(plan.EnvironmentCategory, policy.Category.ToString().ToUpperInvariant(), StringComparison.Ordinal)
                || plan.IsOutdoor != policy.IsOutdoor
                || plan.GeneratePhysicalCeilings != policy.GeneratePhysicalCeilings)
                throw new InvalidOperationException("MAP_ENVIRONMENT_PLAN_POLICY_MISMATCH");

            runtime.Configure(plan.MapId, policy);
            runtime.Activate(profile);
            // Project the resolved world clock at activate time; a null
            // projection is not applied.
            if (projection != null) runtime.ApplyWorldClock(projection);
        }

        // Thin presentation-side clock push; only projects while the
        // environment is active.
        public void ApplyWorldClock(ArenaWorldClockProjectionV02 projection)
        {
            // Does nothing when there is no runtime or the environment is inactive, so early clock
            // pushes are dropped rather than queued.
            if (EnvironmentRuntime?.IsEnvironmentActive == true) EnvironmentRuntime.ApplyWorldClock(projection);
        }

        public void DeactivateEnvironment()
        {
            EnvironmentRuntime?.Deactivate();
        }

        /// <summary>
        /// Only deactivates and drops references; nothing is destroyed here, so the GameObjects
        /// remain under the generated root for its owner to remove.
        /// </summary>
        public void ReleaseGeneratedEnvironment()
        {
            DeactivateEnvironment();
            DistantLandRuntime = null;
            DistantLandRoot = null;
            OutdoorHorizonRuntime = null;
            OutdoorHorizonRoot = null;
            EnvironmentRuntime = null;
            EnvironmentRoot = null;
        }

        /// <summary>
        /// Prefers the validated plan, and falls back to the family contract before any plan
        /// exists.
        /// </summary>
        public bool ShouldGeneratePhysicalCeilings => LastPlan?.GeneratePhysicalCeilings ?? ArenaMapEnvironmentContractV01.Resolve(MapFamilyId).GeneratePhysicalCeilings;

        public override void BeginCompile() { throw new InvalidOperationException("Presentation compiler V02 requires the normalized map package at BeginCompile."); }
        public override void CompleteCompile() { throw new InvalidOperationException("Presentation compiler V02 requires the normalized map package at CompleteCompile."); }

        /// <summary>
        /// The values are joined by newlines in a fixed order, with missing distant-land data
        /// written as "" or 0, and static cards written as texture@angle separated by "|". The
        /// UTF-8 text is hashed with SHA-256 and returned as 64 lowercase hex characters (byte 0x0A
        /// gives "0a"). Reordering or adding values changes every fingerprint.
        /// </summary>
        private static string Fingerprint(ArenaNormalizedMapPackage package)
        {
            var values = new object[]
            {
                CompilerId, package.Identity.MapId, package.Provenance.PrimarySha256, package.Levels.Count, package.CellRegistry.Count, package.SurfaceBindings.Count,
                package.DoorDescriptors.Count, package.LevelTransitions.Count, package.Identity.DistantLandProfile?.ProfileId ?? "",
                package.Identity.DistantLandProfile?.SkySeed ?? 0U, package.Identity.DistantLandProfile?.StaticCardCount ?? 0,
                string.Join("|", package.Identity.DistantLandProfile?.StaticCards.Select(value => value.TextureIdentity + "@" + value.Angle512) ?? Array.Empty<string>())
            };
            var canonical = string.Join("\n", values);
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(canonical));
                var builder = new StringBuilder(hash.Length * 2);
                foreach (var value in hash) builder.Append(value.ToString("x2"));
                return builder.ToString();
            }
        }
    }
}
