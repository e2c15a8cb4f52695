/*
 * Holds the data passed around a production map load and the diagnostics for two kinds of map
 * transition. Two serializable records report the outcome and progress of loading and of preparing
 * a map. A prepared-map holder carries the package, manifest, staging owner, generator and
 * population compiler from preparation to later use. A lease destroys a staging owner unless
 * ownership is transferred first. Two static trace classes share one pattern: Begin resets global
 * state and starts timers, Enter and Pass log named phases with timings, Fail records the first
 * failure and ends the trace, and Complete logs the commit and ends it.
 */
using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.WorldRuntime
{
    /// <summary>
    /// Load outcome record. Every string field starts non-null and BindingResults starts as the
    /// shared empty array, so a fresh instance can be read or serialized without null checks.
    /// </summary>
    [Serializable]
    public sealed class ArenaProductionMapLoadResultUnityV01
    {
        /// <summary>
        /// Stays "NOT_RUN" until something assigns it, so an untouched result reads as never run.
        /// </summary>
        public string Result = "NOT_RUN";
        public string LoaderId = "ARENA_PRODUCTION_MAP_LOADER_V01";
        public string MapId = "";
        public string LocationId = "";
        public string LevelId = "";
        public string ArrivalAnchorId = "";
        public string PackageSha256 = "";
        public string InputFingerprint = "";
        public int GeneratedObjectCount;
        public int GeneratedColliderCount;
        public int BoundPhaseCount;
        public int RequiredPhaseCount;
        public int UnloadResidueCount;
        public bool PersistentStateApplied;
        public bool PlayerPlaced;
        public string[] BindingResults = Array.Empty<string>();
    }

    /// <summary>
    /// Snapshot of a batched preparation, with its counters and its current stage or error.
    /// </summary>
    [Serializable]
    public sealed class ArenaDirectBootstrapPreparationProgressV01
    {
        public string Result = "NOT_RUN";
        public string Stage = "IDLE";
        public string MapId = "";
        public string PackageSha256 = "";
        /// <summary>
        /// Feeds Message: with Stage "IDLE" and 0 here, and no error set, Message reads "IDLE 0%".
        /// </summary>
        public int CompletedPercent;
        public int MapBatchCount;
        public int PopulationBatchCount;
        public int FrameYieldCount;
        public int WorkBatchSize;
        public int MaxBatchesPerFrame;
        public string Error = "";
        /// <summary>The status line of this progress: the error once one is set, else the stage and percentage.</summary>
        public string Message => Error.Length != 0 ? Error : Stage + " " + CompletedPercent + "%";
    }

    /// <summary>
    /// Bundles what preparation produced so a later step can use it. The constructor is internal,
    /// so only this assembly creates instances.
    /// </summary>
    public sealed class ArenaPreparedProductionMapUnityV01
    {
        internal ArenaPreparedProductionMapUnityV01(
            ArenaNormalizedMapPackage package,
            ArenaMapPackageManifestV01 manifest,
            string packageSha256,
            string levelId,
            GameObject owner,
            NormalizedMapUnityGenerator generator,
            ArenaPopulationCompilerRuntimeV01 populationCompiler,
            List<string> bindings,
            bool requireCompleteRuntimeBindings)
        {
            Package = package;
            Manifest = manifest;
            PackageSha256 = packageSha256;
            LevelId = levelId;
            Owner = owner;
            Generator = generator;
            PopulationCompiler = populationCompiler;
            Bindings = bindings;
            RequireCompleteRuntimeBindings = requireCompleteRuntimeBindings;
        }

        /// <summary>
        /// MapId and LocationId are read through Package.Identity and Manifest on each access
        /// instead of being copied when the object is built.
        /// </summary>
        public string MapId => Package.Identity.MapId;
        public string LocationId => Manifest.LocationId;
        public string LevelId { get; }
        public ArenaNormalizedMapPackage Package { get; }
        public ArenaMapPackageManifestV01 Manifest { get; }
        public string PackageSha256 { get; }
        public NormalizedMapUnityGenerator Generator { get; }
        public ArenaPopulationCompilerRuntimeV01 PopulationCompiler { get; }
        internal GameObject Owner { get; }
        internal List<string> Bindings { get; }
        public bool RequireCompleteRuntimeBindings { get; }
        /// <summary>
        /// Starts false. Callers outside the assembly can read it but cannot set it.
        /// </summary>
        public bool Consumed { get; internal set; }
    }

    /// <summary>
    /// Scoped ownership of a staging GameObject. Inside a using block, Dispose calls Release, so
    /// the owner is destroyed when the scope ends unless Transfer was called first.
    /// </summary>
    internal sealed class ArenaPreparedMapStagingLeaseV01 : IDisposable
    {
        private GameObject owner;

        public ArenaPreparedMapStagingLeaseV01(GameObject owner)
        {
            // A null owner is rejected here, so a new lease always begins holding an object.
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
        }

        public void Transfer()
        {
            // Drops the reference without destroying the object, so a later Release or Dispose
            // does nothing and whoever received the owner keeps it alive.
            owner = null;
        }

        public void Release()
        {
            // The field is cleared before destruction, so a second Release or a Dispose after
            // Release finds nothing. If DestroyStagingOwner throws, the lease still no longer
            // holds the owner.
            var release = owner;
            owner = null;
            // Unity's GameObject equality treats an already destroyed object as null, so such an
            // owner is skipped rather than destroyed again.
            if (release != null)
                ArenaProductionMapLoaderV01.DestroyStagingOwner(release);
        }

        public void Dispose()
        {
            Release();
        }
    }

    /// <summary>
    /// Process-wide trace of one settlement transition at a time. A new Begin overwrites whatever
    /// the previous transition left.
    /// </summary>
    public static class ArenaSettlementTransitionTraceV01
    {
        /// <summary>
        /// The numeric prefix gives the intended order of the phases. The constants are only
        /// labels; nothing here checks that they arrive in order.
        /// </summary>
        public const string Phase01 = "01 SHIFT_GATE_INTERACTION";
        public const string Phase02 = "02 DESTINATION_IDENTITY_RESOLUTION";
        public const string Phase03 = "03 DESTINATION_RUNTIME_PROVIDER_RESOLUTION";
        public const string Phase04 = "04 DESTINATION_MAP_PRODUCT_GENERATION";
        public const string Phase05 = "05 PRESENTATION_CATALOG_BUILD";
        public const string Phase06 = "06 POPULATION_CATALOG_BUILD";
        public const string Phase07 = "07 MAP_GEOMETRY_COMPILE";
        public const string Phase08 = "08 ENVIRONMENT_COMPILE";
        public const string Phase09 = "09 POPULATION_COMPILE";
        public const string Phase10 = "10 DESTINATION_RUNTIME_REGISTRATION";
        public const string Phase11 = "11 ARRIVAL_POINT_RESOLUTION";
        public const string Phase12 = "12 PLAYER_PLACEMENT";
        public const string Phase13 = "13 DESTINATION_ACTIVATION";
        public const string Phase14 = "14 OLD_MAP_DEACTIVATION";
        public const string Phase15 = "15 OLD_MAP_UNLOAD";
        public const string Phase16 = "16 TRANSITION_COMMIT";
        public const string Phase17 = "17 POST_COMMIT_STABILITY";

        /// <summary>
        /// Ordinal set shared by all callers, so passing the same phase twice records it once.
        /// </summary>
        private static readonly HashSet<string> passed =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Both timestamps are seconds from Time.realtimeSinceStartupAsDouble. They are converted
        /// to milliseconds only when logged.
        /// </summary>
        private static double transitionStartedAt;
        private static double phaseStartedAt;

        public static bool Active { get; private set; }
        public static string SourceMapId { get; private set; } = "";
        public static string DestinationMapId { get; private set; } = "";
        public static string CurrentPhase { get; private set; } = "";
        public static string FirstFailure { get; private set; } = "";
        public static IReadOnlyCollection<string> PassedPhases => passed;

        /// <summary>
        /// Resets unconditionally, even while a transition is active, discarding its passed phases
        /// and any recorded failure.
        /// </summary>
        public static void Begin(string sourceMapId)
        {
            Active = true;
            SourceMapId = sourceMapId ?? "";
            DestinationMapId = "";
            CurrentPhase = "";
            FirstFailure = "";
            passed.Clear();
            transitionStartedAt = phaseStartedAt = Time.realtimeSinceStartupAsDouble;
        }

        /// <summary>
        /// Does not check Active, so it also writes the destination when no trace is running.
        /// </summary>
        public static void BindDestination(string destinationMapId)
        {
            DestinationMapId = destinationMapId ?? "";
        }

        public static void Enter(string phase)
        {
            // Enter and Pass do nothing before Begin and after Fail or Complete, so stray calls
            // stay silent.
            if (!Active)
                return;
            CurrentPhase = phase;
            phaseStartedAt = Time.realtimeSinceStartupAsDouble;
            Debug.Log("SHIFT_TRANSITION_PHASE_ENTER:" + phase);
        }

        public static void Pass(string phase)
        {
            if (!Active)
                return;
            // Pass does not check that the phase was entered. elapsed_ms runs from the latest
            // Enter, or from Begin if none came after it.
            passed.Add(phase);
            double now = Time.realtimeSinceStartupAsDouble;
            Debug.Log("SHIFT_TRANSITION_PHASE_PASS:" + phase +
                      " elapsed_ms=" + ElapsedMilliseconds(phaseStartedAt, now) +
                      " total_ms=" + ElapsedMilliseconds(transitionStartedAt, now));
        }

        public static void Fail(Exception error, bool rollbackRequested)
        {
            // Records only the first failure. Fail also clears Active, so later calls return here
            // until the next Begin. The error argument is dereferenced and must be non-null.
            if (!Active || FirstFailure.Length != 0)
                return;
            string inner = error.InnerException == null
                ? "NONE"
                : error.InnerException.GetType().FullName + ":" + error.InnerException.Message;
            // Multi-line key=value report. The stack entry uses the exception's ToString, which
            // includes its type, message and stack trace.
            FirstFailure =
                "ARENA_TRANSITION_FIRST_FAILURE\nsource_map=" + SourceMapId +
                "\ndestination_map=" + DestinationMapId +
                "\nphase=" + CurrentPhase +
                "\nexception_type=" + error.GetType().FullName +
                "\nexception_message=" + error.Message +
                "\ninner_exception=" + inner +
                "\nstack=" + error +
                "\nrollback_requested=" + (rollbackRequested ? "YES" : "NO");
            Debug.LogError(FirstFailure);
            // Ending the trace makes a following Complete log nothing. FirstFailure stays readable
            // until the next Begin.
            Active = false;
        }

        public static void Complete()
        {
            if (!Active)
                return;
            Debug.Log("ARENA_TRANSITION_COMMIT source_map=" + SourceMapId +
                      " destination_map=" + DestinationMapId +
                      " total_ms=" + ElapsedMilliseconds(
                          transitionStartedAt,
                          Time.realtimeSinceStartupAsDouble));
            Active = false;
        }

        /// <summary>
        /// Converts seconds to whole milliseconds: a start of 2.0 and a now of 2.25 give 250.
        /// </summary>
        private static long ElapsedMilliseconds(double startedAt, double now)
        {
            return (long)Math.Round((now - startedAt) * 1000.0, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// Same trace pattern for wilderness transitions, adding source and destination locations, the
    /// window block, the direction and an optional failing dependency.
    /// </summary>
    public static class ArenaWildernessTransitionTraceV01
    {
        public const string Phase01 = "01 ROUTE_INTERACTION";
        public const string Phase02 = "02 SOURCE_LOCATION_RESOLUTION";
        public const string Phase03 = "03 EXIT_OR_RETURN_PLAN";
        public const string Phase04 = "04 SOURCE_SESSION_VALIDATION";
        public const string Phase05 = "05 WINDOW_PRODUCT_COMPILE";
        public const string Phase06 = "06 PRESENTATION_CLOSURE_BUILD";
        public const string Phase07 = "07 UNITY_GEOMETRY_PREPARATION";
        public const string Phase08 = "08 ENVIRONMENT_PREPARATION";
        public const string Phase09 = "09 POPULATION_PREPARATION";
        public const string Phase10 = "10 RUNTIME_BINDING_VALIDATION";
        public const string Phase11 = "11 ARRIVAL_RESOLUTION";
        public const string Phase12 = "12 DESTINATION_COMMIT";
        public const string Phase13 = "13 STREAMING_RUNTIME_BIND";
        public const string Phase14 = "14 RETURN_CONTEXT_COMMIT";
        public const string Phase15 = "15 NEIGHBOR_PREWARM";
        public const string Phase16 = "16 POST_COMMIT_STABILITY";

        private static readonly HashSet<string> passed =
            new HashSet<string>(StringComparer.Ordinal);
        private static double transitionStartedAt;
        private static double phaseStartedAt;

        public static bool Active { get; private set; }
        public static string SourceMapId { get; private set; } = "";
        public static string SourceLocationId { get; private set; } = "";
        public static string DestinationLocationId { get; private set; } = "";
        public static int WindowBlockX { get; private set; }
        public static int WindowBlockY { get; private set; }
        public static string Direction { get; private set; } = "";
        public static string CurrentPhase { get; private set; } = "";
        public static string FirstFailure { get; private set; } = "";
        public static IReadOnlyCollection<string> PassedPhases => passed;

        public static void Begin(
            string sourceMapId,
            string sourceLocationId,
            string direction)
        {
            // A repeated Begin while active, for the same source map and direction, is ignored, so
            // the running timers and passed phases survive. A different source or direction
            // restarts the trace. A null sourceMapId is stored as "", so repeating Begin with null
            // never matches and always restarts.
            if (Active &&
                string.Equals(SourceMapId, sourceMapId, StringComparison.Ordinal) &&
                string.Equals(Direction, direction, StringComparison.Ordinal))
                return;
            Active = true;
            SourceMapId = sourceMapId ?? "";
            SourceLocationId = sourceLocationId ?? "";
            DestinationLocationId = "";
            // int.MinValue marks that no window has been bound yet, and it appears that way in a
            // failure report made before BindDestination.
            WindowBlockX = WindowBlockY = int.MinValue;
            Direction = direction ?? "";
            CurrentPhase = "";
            FirstFailure = "";
            passed.Clear();
            transitionStartedAt = phaseStartedAt = Time.realtimeSinceStartupAsDouble;
        }

        /// <summary>
        /// Like the settlement trace, this writes its fields whether or not a trace is active.
        /// </summary>
        public static void BindDestination(
            string destinationLocationId,
            int blockX,
            int blockY)
        {
            DestinationLocationId = destinationLocationId ?? "";
            WindowBlockX = blockX;
            WindowBlockY = blockY;
        }

        public static void Enter(string phase)
        {
            if (!Active)
                return;
            CurrentPhase = phase;
            phaseStartedAt = Time.realtimeSinceStartupAsDouble;
            Debug.Log("WILDERNESS_TRANSITION_PHASE_ENTER:" + phase);
        }

        public static void Pass(string phase)
        {
            if (!Active)
                return;
            passed.Add(phase);
            double now = Time.realtimeSinceStartupAsDouble;
            Debug.Log("WILDERNESS_TRANSITION_PHASE_PASS:" + phase +
                      " elapsed_ms=" + ElapsedMilliseconds(phaseStartedAt, now) +
                      " total_ms=" + ElapsedMilliseconds(transitionStartedAt, now));
        }

        public static void Fail(
            Exception error,
            bool rollbackRequested,
            bool sourceRemainedAuthoritative,
            string dependency = "")
        {
            // Same first-failure rule as the settlement trace. The report also states whether the
            // source stayed authoritative, and dependency defaults to empty when the caller names
            // none.
            if (!Active || FirstFailure.Length != 0)
                return;
            string inner = error.InnerException == null
                ? "NONE"
                : error.InnerException.GetType().FullName + ":" + error.InnerException.Message;
            FirstFailure =
                "ARENA_WILDERNESS_TRANSITION_FIRST_FAILURE\nsource_map=" +
                SourceMapId +
                "\nsource_location=" + SourceLocationId +
                "\ndestination_location=" + DestinationLocationId +
                "\nwindow_bx=" + WindowBlockX.ToString() +
                "\nwindow_by=" + WindowBlockY.ToString() +
                "\ndirection=" + Direction +
                "\nphase=" + CurrentPhase +
                "\ndependency=" + dependency +
                "\nexception_type=" + error.GetType().FullName +
                "\nexception_message=" + error.Message +
                "\ninner_exception=" + inner +
                "\nrollback_requested=" + (rollbackRequested ? "YES" : "NO") +
                "\nsource_remained_authoritative=" +
                (sourceRemainedAuthoritative ? "YES" : "NO") +
                "\nstack=" + error;
            // Logged as an error, after which the trace is inactive and Complete is a no-op until
            // the next Begin.
            Debug.LogError(FirstFailure);
            Active = false;
        }

        public static void Complete()
        {
            if (!Active)
                return;
            // Commit line with the destination location and window block. WindowBlockX and
            // WindowBlockY stay int.MinValue if BindDestination was never called.
            Debug.Log("ARENA_WILDERNESS_TRANSITION_COMMIT source_map=" + SourceMapId +
                      " destination_location=" + DestinationLocationId +
                      " window_bx=" + WindowBlockX +
                      " window_by=" + WindowBlockY +
                      " total_ms=" + ElapsedMilliseconds(
                          transitionStartedAt,
                          Time.realtimeSinceStartupAsDouble));
            Active = false;
        }

        private static long ElapsedMilliseconds(double startedAt, double now)
        {
            return (long)Math.Round((now - startedAt) * 1000.0, MidpointRounding.AwayFromZero);
        }
    }
}
