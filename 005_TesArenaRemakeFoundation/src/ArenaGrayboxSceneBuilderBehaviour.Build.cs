/*
 * Builds a Unity graybox scene from a local Arena install. It first gathers replacement texture
 * candidates from inspector entries, an optional catalog profile and an optional texture export
 * manifest, and validates them. It then runs the foundation pipeline and creates one generated
 * root holding per-level objects and many diagnostic marker components. ValidateReplacementCatalog
 * must run before any marker is added, because it fills the profile-load and manifest-load fields
 * and the accepted-path map that the markers and later steps read. Each build clears the previous
 * generated objects first, so repeated builds replace the scene rather than stack copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    public sealed partial class ArenaGrayboxSceneBuilderBehaviour : MonoBehaviour
    {
        /// <summary>
        /// ClearGeneratedChildren finds the previous build by this exact name, so changing it
        /// leaves older roots behind.
        /// </summary>
        private const string GeneratedRootName = "TES Arena Graybox Generated";
        private const string FirstDungeonDesignPacketPath = "Assets/Scripts/First_dungeon_Design_Packet.md";
        private const string FirstDungeonRoomPlanPath = "Assets/Scripts/First_dungeon_Room_Plan.md";
        private const string FirstDungeonTextureVaultPath = "Art/Source/Arena/first_dungeon_texture_vault.md";
        /// <summary>
        /// Reassigned on every ValidateReplacementCatalog call; null when no profile path is set,
        /// and the markers treat null as "no profile".
        /// </summary>
        private ArenaReplacementCatalogProfileLoadPlanMetadata replacementCatalogProfileLoad;
        /// <summary>
        /// Reassigned on every ValidateReplacementCatalog call; null when no manifest path is set,
        /// in which case no manifest candidates are added.
        /// </summary>
        private UnityTextureExportBridgeLoad unityTextureExportBridgeLoad;

        /// <summary>
        /// When false, scene objects whose mesh is drawn by a chunk mesh get no GameObject of their
        /// own unless they need a gameplay marker.
        /// </summary>
        public bool CreateMeshIntentMarkers = false;

        [Header("Optional Materials")]
        public Material FloorMaterial;
        public Material WallMaterial;
        public Material DoorMaterial;
        public Material ChasmMaterial;
        public Material MarkerMaterial;
        public Material TransitionMaterial;

        [ContextMenu("Build Arena Graybox")]
        public void BuildArenaGraybox()
        {
            // Checked before anything is cleared, so a missing directory leaves the existing
            // graybox untouched.
            if (string.IsNullOrWhiteSpace(ArenaDirectory))
            {
                throw new InvalidOperationException("ArenaDirectory must point at a legal local Arena install.");
            }

            // Clearing happens before validation, so if validation throws, the previous graybox is
            // already gone and nothing replaces it.
            ClearGeneratedChildren();
            // Also sets replacementCatalogProfileLoad and unityTextureExportBridgeLoad, which the
            // marker calls below read.
            var replacementValidation = ValidateReplacementCatalog();

            var readinessCounts = new ArenaGrayboxReadinessCounts
            {
                PlayablePawnRequested = CreatePlayablePawn,
                UseChunkMeshes = UseChunkMeshes,
                CreateMaterialLegend = CreateMaterialLegend
            };

            // Only the validated catalog reaches the pipeline; rejected entries are not passed on.
            var runtime = ArenaFoundationPipeline.BuildRuntime(
                ArenaDirectory,
                replacementValidation.Catalog,
                MifName,
                ExecutableName);
            replacementPathByMaterialKey = BuildReplacementPathsByMaterialKey(
                runtime,
                replacementValidation);
            var root = new GameObject(GeneratedRootName);
            root.transform.SetParent(transform, false);
            AddReplacementCatalogValidationMarker(
                root,
                replacementValidation,
                replacementPathByMaterialKey.Count,
                replacementCatalogProfileLoad,
                MergeReplacementCatalogProfileWithInspectorEntries);
            AddUnityTextureExportBridgeMarker(
                root,
                unityTextureExportBridgeLoad,
                replacementValidation);
            AddReplacementAudioMarker(root, runtime.AudioReplacementPlans);

            // Keeps only the first plan per level index. For example, two Unity plans with
            // LevelIndex 2 leave just the first one in the map.
            var unityPlansByLevel = runtime.UnityScenePlans
                .GroupBy(plan => plan.LevelIndex)
                .ToDictionary(group => group.Key, group => group.First());
            var chunkPlansByLevel = runtime.MeshChunkPlans
                .GroupBy(plan => plan.LevelIndex)
                .ToDictionary(group => group.Key, group => group.First());
            var meshBuffersByLevel = runtime.GrayboxMeshBufferPlans
                .GroupBy(plan => plan.LevelIndex)
                .ToDictionary(group => group.Key, group => group.First());

            // A graybox plan with no Unity plan for its level is skipped entirely: no level root
            // is made and no counts change.
            foreach (var grayboxPlan in runtime.GrayboxScenePlans)
            {
                if (!unityPlansByLevel.TryGetValue(grayboxPlan.LevelIndex, out var unityPlan))
                {
                    continue;
                }

                // The level index is zero-padded to two digits, so index 3 gives
                // "Level_03_Graybox". These roots sit under the generated root and go away with
                // it.
                var levelRoot = new GameObject(string.Format("Level_{0:00}_Graybox", grayboxPlan.LevelIndex));
                levelRoot.transform.SetParent(root.transform, false);
                readinessCounts.LevelRootCount++;
                var chunkParents = CreateChunkParents(levelRoot.transform, grayboxPlan, chunkPlansByLevel);
                readinessCounts.ChunkParentCount += chunkParents.Count;
                // Chunk meshes need both the toggle and a mesh buffer plan for this level; without
                // a buffer, every scene object below gets standalone geometry.
                if (UseChunkMeshes && meshBuffersByLevel.TryGetValue(grayboxPlan.LevelIndex, out var meshBufferPlan))
                {
                    CreateChunkMeshes(meshBufferPlan, chunkParents, levelRoot.transform);
                    AddChunkMeshReadinessCounts(meshBufferPlan, readinessCounts);
                }

                foreach (var sceneObject in unityPlan.SceneObjects)
                {
                    var hasMeshIntent = sceneObject.ComponentKinds.Contains("MeshIntent", StringComparer.Ordinal);
                    // True only when chunk meshes are in use for this level, the object has a
                    // MeshIntent component kind (ordinal match), and it does not need standalone
                    // geometry.
                    var meshOwnedByChunkRoot = UseChunkMeshes && meshBuffersByLevel.ContainsKey(grayboxPlan.LevelIndex) && hasMeshIntent && !NeedsStandaloneGeometry(sceneObject);
                    // Such an object is skipped only when both marker toggles allow it. Otherwise
                    // it is still created, with meshOwnedByChunkRoot passed on so it does not
                    // duplicate the chunk geometry.
                    if (meshOwnedByChunkRoot && !CreateMeshIntentMarkers && !NeedsGameplayMarker(sceneObject))
                    {
                        continue;
                    }

                    var parent = SelectParent(
                        sceneObject,
                        levelRoot.transform,
                        chunkParents,
                        grayboxPlan.ChunkSize);
                    CreateSceneObject(sceneObject, parent, meshOwnedByChunkRoot);
                    AddSceneObjectReadinessCounts(sceneObject, meshOwnedByChunkRoot, readinessCounts);
                }
            }

            if (CreateMaterialLegend)
            {
                readinessCounts.MaterialLegendEntryCount = CreateMaterialLegendObjects(root.transform, runtime);
            }

            // Runs before the readiness and diagnostic markers, and all of them share the same
            // readinessCounts instance.
            EnsureFirstDungeonPocExitMarker(root, readinessCounts);
            AddPlayableGrayboxReadinessMarker(
                root,
                readinessCounts,
                replacementValidation,
                replacementCatalogProfileLoad,
                replacementPathByMaterialKey.Count);
            AddPlayableInteractionDiagnosticsMarker(root, readinessCounts);
            AddPlayerInputDiagnosticsMarker(root, readinessCounts);
            AddCombatDiagnosticsMarker(root, readinessCounts);
            AddEnemyBehaviorDiagnosticsMarker(root, readinessCounts);
            AddCombatMagicDesignDiagnosticsMarker(root, readinessCounts);
            AddHudFeedbackDiagnosticsMarker(root, readinessCounts);
            AddPlayerRespawnDiagnosticsMarker(root, readinessCounts);
            AddCheckpointDiagnosticsMarker(root, readinessCounts);
            AddGameplayStateDiagnosticsMarker(root, readinessCounts);
            AddPlayModeProofChecklistMarker(root, readinessCounts);
            AddFirstDungeonActivationMarker(root, readinessCounts);
            AddFirstDungeonRebuildPlanMarker(root, readinessCounts);
            AddPlayablePresentationRig(root, readinessCounts);
        }

        [ContextMenu("Clear Arena Graybox")]
        public void ClearGeneratedChildren()
        {
            // Walks children from the last index down, so removing a child never shifts the
            // indices still to be visited.
            for (var i = transform.childCount - 1; i >= 0; i--)
            {
                var child = transform.GetChild(i);
                // Matches the generated root, or any direct child whose name begins with "Level_"
                // (ordinal, case-sensitive).
                if (child.name == GeneratedRootName || child.name.StartsWith("Level_", StringComparison.Ordinal))
                {
                    DestroySafe(child.gameObject);
                }
            }

            ClearGeneratedMaterials();
        }

        private ArenaReplacementCatalogValidationPlanMetadata ValidateReplacementCatalog()
        {
            replacementCatalogProfileLoad = LoadReplacementCatalogProfile();
            unityTextureExportBridgeLoad = LoadUnityTextureExportBridge();
            var inspectorCandidates = BuildInspectorReplacementCandidates();
            // A missing profile or manifest load becomes an empty array, so the concatenations
            // below never see null.
            var profileCandidates = replacementCatalogProfileLoad?.Candidates.ToArray() ?? new ArenaReplacementPathCandidate[0];
            var manifestCandidates = unityTextureExportBridgeLoad?.Candidates.ToArray() ?? new ArenaReplacementPathCandidate[0];
            // Candidate order depends on the setup. With no profile, the order is inspector then
            // manifest. With a profile and merging on, it is inspector, profile, manifest. With a
            // profile and merging off, the inspector entries are dropped and the order is profile
            // then manifest.
            var candidates = replacementCatalogProfileLoad is null
                ? inspectorCandidates.Concat(manifestCandidates).ToArray()
                : MergeReplacementCatalogProfileWithInspectorEntries
                    ? inspectorCandidates.Concat(profileCandidates).Concat(manifestCandidates).ToArray()
                    : profileCandidates.Concat(manifestCandidates).ToArray();
            var validation = ArenaReplacementCatalogValidator.Validate(candidates, ArenaDirectory);
            acceptedReplacementPathByCatalogKey = BuildAcceptedReplacementPathsByCatalogKey(
                validation,
                candidates);
            // Rejection is found by the exact status string "Rejected".
            var rejected = validation.Entries
                .Where(entry => entry.Status == "Rejected")
                .ToArray();
            // When the flag is off, rejected entries only show up on the validation marker and the
            // build goes on.
            if (FailOnInvalidReplacementCatalog && rejected.Length > 0)
            {
                throw new InvalidOperationException(MakeReplacementCatalogValidationError(rejected));
            }

            return validation;
        }

        private UnityTextureExportBridgeLoad LoadUnityTextureExportBridge()
        {
            // A blank path means no manifest is used; returning null rather than an empty load
            // lets the callers tell the two cases apart.
            if (string.IsNullOrWhiteSpace(UnityTextureExportManifestPath))
            {
                return null;
            }

            // The trimmed path is used for the existence check, the parse, the directory base and
            // the cache hash alike.
            var normalizedPath = UnityTextureExportManifestPath.Trim();
            if (!File.Exists(normalizedPath))
            {
                // Only the last path segment goes into the exception's file name, not the full
                // path.
                throw new FileNotFoundException(
                    "Unity texture export manifest file was not found.",
                    GetLastPathSegment(normalizedPath));
            }

            UnityTextureExportManifestDocument manifest;
            try
            {
                // A manifest whose JSON is literally null is read as an empty document rather than
                // failing.
                manifest = JsonSerializer.Deserialize<UnityTextureExportManifestDocument>(
                    File.ReadAllText(normalizedPath),
                    UnityTextureBridgeJsonOptions) ?? new UnityTextureExportManifestDocument();
            }
            catch (JsonException exception)
            {
                // Only JSON parse errors are wrapped here; read errors from File.ReadAllText
                // propagate unchanged.
                throw new InvalidOperationException(
                    "Unity texture export manifest JSON could not be parsed.",
                    exception);
            }

            // Relative output paths in the manifest resolve against the manifest's own folder; the
            // current directory is used only if no folder can be derived.
            var manifestDirectory = Path.GetDirectoryName(Path.GetFullPath(normalizedPath))
                ?? Directory.GetCurrentDirectory();
            // Records with a blank original filename are dropped. Duplicates after filename
            // normalization keep the first record.
            var recordsByFilename = manifest.Records
                .Where(record => !string.IsNullOrWhiteSpace(record.OriginalFilename))
                .GroupBy(record => NormalizeReplacementFilename(record.OriginalFilename), StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            var candidates = new List<ArenaReplacementPathCandidate>();
            var voxelAnimationExportedFilenames = new List<string>();
            var voxelExportedFilenames = new List<string>();
            var flatExportedFilenames = new List<string>();
            var missingFilenames = new List<string>();
            var exportedRecordCount = 0;
            var exportedStatusRecordCount = 0;
            var dependencyOnlyRecordCount = 0;
            var animationUsableRecordCount = 0;
            var setFramesAvailableAcrossAnimationRecords = 0;
            var singleFrameUsableRecordCount = 0;
            var singleFrameFramesAvailable = 0;
            var flatExportedRecordCount = 0;
            var flatFramesAvailable = 0;
            var enemySpriteExportedCount = 0;
            var enemySpriteUsableCount = 0;
            var enemySpriteBridgeSelectedFilenames = new List<string>();
            var enemySpriteSelections = new Dictionary<string, UnityTextureExportEnemySpriteSelection>(StringComparer.Ordinal);

            // Sorts each required filename into missing, dependency-only, animated voxel,
            // single-frame voxel or flat. Only the last three add candidates.
            foreach (var filename in FirstDungeonTextureBridgeRequiredFilenames())
            {
                if (!recordsByFilename.TryGetValue(filename, out var record))
                {
                    missingFilenames.Add(filename);
                    continue;
                }

                // Counts every required filename that has a record, whatever its decode status.
                exportedRecordCount += 1;
                var decodeStatus = record.DecodeStatus ?? string.Empty;
                if (string.Equals(decodeStatus, "dependency_only", StringComparison.Ordinal))
                {
                    dependencyOnlyRecordCount += 1;
                    continue;
                }

                // Records with any status other than "exported" or "dependency_only" are counted
                // as found but not as missing, and add no candidate.
                if (!string.Equals(decodeStatus, "exported", StringComparison.Ordinal))
                {
                    continue;
                }

                exportedStatusRecordCount += 1;
                // A path survives only if it is non-blank and the resolved file exists on disk at
                // build time.
                var exportedPaths = (record.OutputPngPaths ?? new List<string>())
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Select(path => ResolveUnityTextureBridgeOutputPath(path, manifestDirectory))
                    .Where(File.Exists)
                    .ToArray();
                // An exported record with no files on disk is counted twice: once in
                // exportedRecordCount above and once in missingFilenames. For example, one such
                // record moves both counts up by one.
                if (exportedPaths.Length == 0)
                {
                    missingFilenames.Add(filename);
                    continue;
                }

                // The source format check ignores case. A SET record only takes this branch when
                // its filename is also in the voxel list; otherwise it falls through to the checks
                // below.
                if ((record.SourceFormat ?? string.Empty).ToUpperInvariant() == "SET" &&
                    FirstDungeonTextureBridgeVoxelFilenames.Contains(filename))
                {
                    // Only one frame becomes the replacement, but every existing frame path is
                    // added to the frames-available total.
                    var selectedPath = SelectFirstSetFramePath(exportedPaths);
                    candidates.Add(new ArenaReplacementPathCandidate(
                        "VoxelTexture",
                        filename,
                        selectedPath));
                    voxelAnimationExportedFilenames.Add(MakeBridgeSelectionSummary(
                        filename,
                        selectedPath,
                        manifestDirectory));
                    animationUsableRecordCount += 1;
                    setFramesAvailableAcrossAnimationRecords += exportedPaths.Length;
                    continue;
                }

                if (FirstDungeonTextureBridgeVoxelFilenames.Contains(filename))
                {
                    candidates.Add(new ArenaReplacementPathCandidate(
                        "VoxelTexture",
                        filename,
                        exportedPaths[0]));
                    voxelExportedFilenames.Add(MakeBridgeSelectionSummary(
                        filename,
                        exportedPaths[0],
                        manifestDirectory));
                    // The candidate uses the first existing path, while the frames total counts
                    // all of them. For example, three PNGs add 1 to the record count and 3 to the
                    // frames count.
                    singleFrameUsableRecordCount += 1;
                    singleFrameFramesAvailable += exportedPaths.Length;
                    continue;
                }

                // A filename in neither the voxel list nor the flat list ends here and adds no
                // candidate.
                if (FirstDungeonTextureBridgeFlatFilenames.Contains(filename))
                {
                    candidates.Add(new ArenaReplacementPathCandidate(
                        "FlatTexture",
                        filename,
                        exportedPaths[0]));
                    flatExportedFilenames.Add(MakeBridgeSelectionSummary(
                        filename,
                        exportedPaths[0],
                        manifestDirectory));
                    flatExportedRecordCount += 1;
                    flatFramesAvailable += exportedPaths.Length;
                }
            }

            // Enemy sprite selections and counters are filled through the shared collections and
            // ref counters, so Rat and Goblin results add up together.
            AddFirstDungeonEnemySpriteBridgeRecords(
                "Rat",
                FirstDungeonRatEnemySpriteFilenames,
                recordsByFilename,
                manifestDirectory,
                enemySpriteSelections,
                enemySpriteBridgeSelectedFilenames,
                ref enemySpriteExportedCount,
                ref enemySpriteUsableCount);
            AddFirstDungeonEnemySpriteBridgeRecords(
                "Goblin",
                FirstDungeonGoblinEnemySpriteFilenames,
                recordsByFilename,
                manifestDirectory,
                enemySpriteSelections,
                enemySpriteBridgeSelectedFilenames,
                ref enemySpriteExportedCount,
                ref enemySpriteUsableCount);

            // Counts unsupported filenames that have no record, or whose status is anything but
            // "exported" (an ordinal comparison, so a null status counts).
            var unsupportedExportedCount = FirstDungeonTextureBridgeUnsupportedFilenames.Count(filename =>
                !recordsByFilename.TryGetValue(filename, out var record) ||
                !string.Equals(record.DecodeStatus, "exported", StringComparison.Ordinal));

            // The path hash is taken over the normalized path. All lists are sorted ordinally so
            // the same manifest always yields the same strings.
            return new UnityTextureExportBridgeLoad(
                GetLastPathSegment(normalizedPath),
                Hashing.Sha256Hex(Encoding.UTF8.GetBytes(NormalizeReplacementPathForCache(normalizedPath))),
                manifest.Schema ?? string.Empty,
                FirstDungeonTextureBridgeRequiredFilenames().Count,
                exportedRecordCount,
                exportedStatusRecordCount,
                dependencyOnlyRecordCount,
                missingFilenames.Count,
                animationUsableRecordCount,
                setFramesAvailableAcrossAnimationRecords,
                singleFrameUsableRecordCount,
                singleFrameFramesAvailable,
                flatExportedRecordCount,
                flatFramesAvailable,
                candidates.Count,
                unsupportedExportedCount,
                string.Join(",", FirstDungeonTextureBridgeDependencyOnlyFilenames.OrderBy(value => value, StringComparer.Ordinal)),
                string.Join(",", missingFilenames.OrderBy(value => value, StringComparer.Ordinal)),
                string.Join(";", voxelAnimationExportedFilenames.OrderBy(value => value, StringComparer.Ordinal)),
                string.Join(";", voxelExportedFilenames.OrderBy(value => value, StringComparer.Ordinal)),
                string.Join(";", flatExportedFilenames.OrderBy(value => value, StringComparer.Ordinal)),
                enemySpriteExportedCount,
                enemySpriteUsableCount,
                string.Join(";", enemySpriteBridgeSelectedFilenames.OrderBy(value => value, StringComparer.Ordinal)),
                enemySpriteSelections,
                candidates);
        }

        private ArenaReplacementCatalogProfileLoadPlanMetadata LoadReplacementCatalogProfile()
        {
            // No profile path means null, which ValidateReplacementCatalog treats as "no profile"
            // when it chooses the candidate order.
            if (string.IsNullOrWhiteSpace(ReplacementCatalogProfilePath))
            {
                return null;
            }

            return ArenaReplacementCatalogProfileReader.Load(ReplacementCatalogProfilePath);
        }

        private ArenaReplacementPathCandidate[] BuildInspectorReplacementCandidates()
        {
            // A null inspector list counts as empty; null entries and entries reporting IsEmpty
            // are dropped before validation.
            var entries = ReplacementCatalogEntries ?? Enumerable.Empty<ArenaGrayboxReplacementCatalogEntry>();
            return entries
                .Where(entry => entry != null && !entry.IsEmpty)
                .Select(entry => new ArenaReplacementPathCandidate(
                    entry.Kind,
                    entry.OriginalFilename,
                    entry.ReplacementPath))
                .ToArray();
        }

        private static string MakeReplacementCatalogValidationError(
            IReadOnlyList<ArenaReplacementCatalogValidationEntryMetadata> rejected)
        {
            // Only the first 8 rejections are detailed, but the count reports them all. For
            // example, 10 rejections give "rejected 10 entries" followed by 8 details.
            var details = string.Join(
                "; ",
                rejected
                    .Take(8)
                    .Select(entry => entry.Kind + ":" + entry.OriginalFilename + "->" +
                        entry.ReplacementFilename + " [" +
                        string.Join(",", entry.RejectionReasons) + "]"));
            // The suffix gives "entry" for exactly one rejection and "entries" for any other
            // count.
            return string.Format(
                "Replacement catalog validation rejected {0} entr{1}: {2}",
                rejected.Count,
                rejected.Count == 1 ? "y" : "ies",
                details);
        }

        private static void AddReplacementCatalogValidationMarker(
            GameObject root,
            ArenaReplacementCatalogValidationPlanMetadata validation,
            int replacementMaterialKeyCount,
            ArenaReplacementCatalogProfileLoadPlanMetadata profileLoad,
            bool profileMergedWithInspectorEntries)
        {
            var summary = validation.ToSummary();
            var marker = root.AddComponent<ArenaGrayboxReplacementCatalogValidationMarker>();
            marker.Scheme = summary.Scheme;
            marker.EntryCount = summary.EntryCount;
            marker.AcceptedCount = summary.AcceptedCount;
            marker.RejectedCount = summary.RejectedCount;
            marker.ReplacementMaterialKeyCount = replacementMaterialKeyCount;
            // Sorted ordinally so the marker text stays the same across builds with the same
            // input.
            marker.AcceptedOriginalFilenames = string.Join(
                ",",
                validation.Entries
                    .Where(entry => entry.Status == "Accepted")
                    .Select(entry => entry.Kind + ":" + entry.OriginalFilename)
                    .OrderBy(value => value, StringComparer.Ordinal));
            marker.RejectedEntries = string.Join(
                " | ",
                validation.Entries
                    .Where(entry => entry.Status == "Rejected")
                    .Select(entry => entry.Kind + ":" + entry.OriginalFilename + "->" +
                        entry.ReplacementFilename + ":" +
                        string.Join(",", entry.RejectionReasons))
                    .OrderBy(value => value, StringComparer.Ordinal));
            // Without a profile load, the profile fields are set to empty strings and zero.
            marker.ProfileScheme = profileLoad?.Scheme ?? string.Empty;
            marker.ProfileFilename = profileLoad?.ProfileFilename ?? string.Empty;
            marker.ProfilePathSha256 = profileLoad?.ProfilePathSha256 ?? string.Empty;
            marker.ProfileEntryCount = profileLoad?.EntryCount ?? 0;
            // Reported true only when a profile was actually loaded; with no profile, the merge
            // setting had no effect on the candidates.
            marker.ProfileMergedWithInspectorEntries = profileLoad is not null &&
                profileMergedWithInspectorEntries;
            marker.DataBoundary = summary.DataBoundary;
        }
    }
}
