/*
 * Builds a Unity graybox of Arena levels under one generated root object. It first assembles a
 * replacement catalog from inspector entries, an optional profile file and an optional texture
 * export manifest, then validates it against the Arena install. It runs the foundation pipeline
 * and matches its per-level plans by level index to create level roots, chunk parents, optional
 * chunk meshes and scene objects. A shared readiness counts object collects totals during the
 * level loop and is then passed to a series of diagnostic marker components.
 * ValidateReplacementCatalog refreshes the profile, texture bridge and accepted-path fields, and
 * later steps in the same build read them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    public sealed partial class ArenaGrayboxSceneBuilderBehaviour : MonoBehaviour
    {
        private const string GeneratedRootName = "TES Arena Graybox Generated";
        private const string FirstDungeonDesignPacketPath = "";
        private const string FirstDungeonRoomPlanPath = "";
        private const string FirstDungeonTextureVaultPath = "";
        /// <summary>
        /// Reassigned by ValidateReplacementCatalog on every build. It stays null when no profile
        /// path is set, and the catalog merge and the markers treat null as "no profile".
        /// </summary>
        private ArenaReplacementCatalogProfileLoadPlanMetadata replacementCatalogProfileLoad;
        /// <summary>
        /// Reassigned by ValidateReplacementCatalog on every build. It stays null when no manifest
        /// path is set, and the bridge then adds no catalog candidates.
        /// </summary>
        private UnityTextureExportBridgeLoad unityTextureExportBridgeLoad;

        [Header("Optional Materials")]
        public Material FloorMaterial;
        public Material WallMaterial;
        public Material DoorMaterial;
        public Material ChasmMaterial;
        public Material MarkerMaterial;
        public Material TransitionMaterial;

        /// <summary>
        /// When true, scene objects already drawn by a chunk mesh still get their own GameObject as
        /// well.
        /// </summary>
        public bool CreateMeshIntentMarkers = false;

        [ContextMenu("Build Arena Graybox")]
        public void BuildArenaGraybox()
        {
            // The check runs before anything is cleared, so a missing directory leaves the
            // previous graybox in place.
            if (string.IsNullOrWhiteSpace(ArenaDirectory))
            {
                throw new InvalidOperationException("ArenaDirectory must point at a legal local Arena install.");
            }

            // Clearing comes before catalog validation, so a validation exception on the next line
            // leaves the scene with no graybox.
            ClearGeneratedChildren();
            // This call can throw when FailOnInvalidReplacementCatalog is set and any entry is
            // rejected. It also refreshes the profile, bridge and accepted-path fields that the
            // later steps read.
            ArenaReplacementCatalogValidationPlanMetadata replacementCatalogValidation = ValidateReplacementCatalog();
            // The object starts with only the inspector flags. The level loop, the legend step and
            // the exit marker then fill in the counters before the diagnostic markers read them.
            ArenaGrayboxReadinessCounts readinessCounts = new ArenaGrayboxReadinessCounts
            {
                PlayablePawnRequested = CreatePlayablePawn,
                UseChunkMeshes = UseChunkMeshes,
                CreateMaterialLegend = CreateMaterialLegend,
            };
            ArenaFoundationRuntimeResult result = ArenaFoundationPipeline.BuildRuntime(
                ArenaDirectory,
                replacementCatalogValidation.Catalog,
                MifName,
                ExecutableName);
            // The result goes into a field rather than a local, and its Count is reported on both
            // the validation marker and the readiness marker.
            replacementPathByMaterialKey = BuildReplacementPathsByMaterialKey(result, replacementCatalogValidation);

            GameObject root = new GameObject(GeneratedRootName);
            // Passing false for worldPositionStays keeps the new root at local identity under this
            // behaviour.
            root.transform.SetParent(transform, false);
            AddReplacementCatalogValidationMarker(
                root,
                replacementCatalogValidation,
                replacementPathByMaterialKey.Count,
                replacementCatalogProfileLoad,
                MergeReplacementCatalogProfileWithInspectorEntries);
            AddUnityTextureExportBridgeMarker(root, unityTextureExportBridgeLoad, replacementCatalogValidation);
            AddReplacementAudioMarker(root, result.AudioReplacementPlans);

            // Only the first plan for each level index is kept. For example, two adapter plans
            // with LevelIndex 3 leave just the one that comes first in pipeline order. The two
            // dictionaries below follow the same rule.
            Dictionary<int, ArenaUnitySceneAdapterPlanMetadata> adaptersByLevel = result.UnityScenePlans
                .GroupBy(plan => plan.LevelIndex)
                .ToDictionary(group => group.Key, group => group.First());
            Dictionary<int, ArenaMeshChunkPlanMetadata> meshPlansByLevel = result.MeshChunkPlans
                .GroupBy(plan => plan.LevelIndex)
                .ToDictionary(group => group.Key, group => group.First());
            Dictionary<int, ArenaGrayboxMeshBufferPlanMetadata> bufferPlansByLevel = result.GrayboxMeshBufferPlans
                .GroupBy(plan => plan.LevelIndex)
                .ToDictionary(group => group.Key, group => group.First());

            foreach (ArenaGrayboxScenePlanMetadata grayboxScene in result.GrayboxScenePlans)
            {
                // A graybox plan with no matching adapter plan is skipped entirely. It gets no
                // level root and adds nothing to the counts.
                if (!adaptersByLevel.TryGetValue(grayboxScene.LevelIndex, out ArenaUnitySceneAdapterPlanMetadata adapter))
                {
                    continue;
                }

                // The name uses two digits, so level 4 becomes "Level_04_Graybox".
                GameObject levelRoot = new GameObject($"Level_{grayboxScene.LevelIndex:00}_Graybox");
                levelRoot.transform.SetParent(root.transform, false);
                readinessCounts.LevelRootCount++;

                Dictionary<(int, int), Transform> chunkParents = CreateChunkParents(levelRoot.transform, grayboxScene, meshPlansByLevel);
                readinessCounts.ChunkParentCount += chunkParents.Count;

                // Chunk meshes are built only when the toggle is on and the pipeline produced a
                // buffer plan for this level. Otherwise every object goes through the per-object
                // path below.
                if (UseChunkMeshes && bufferPlansByLevel.TryGetValue(grayboxScene.LevelIndex, out ArenaGrayboxMeshBufferPlanMetadata bufferPlan))
                {
                    CreateChunkMeshes(bufferPlan, chunkParents, levelRoot.transform);
                    AddChunkMeshReadinessCounts(bufferPlan, readinessCounts);
                }

                foreach (ArenaUnitySceneObjectMetadata sceneObject in adapter.SceneObjects)
                {
                    bool hasMeshIntent = sceneObject.ComponentKinds.Contains("MeshIntent", StringComparer.Ordinal);
                    // An object counts as covered by a chunk mesh only when all of these hold:
                    // meshes are enabled, a buffer plan exists, the object has a MeshIntent
                    // component kind, and it does not need standalone geometry.
                    bool usesChunkMesh = UseChunkMeshes && bufferPlansByLevel.ContainsKey(grayboxScene.LevelIndex) && hasMeshIntent && !NeedsStandaloneGeometry(sceneObject);
                    // An object is still created when it is not covered by a chunk mesh, when mesh
                    // intent markers are requested, or when it needs a gameplay marker. A covered
                    // plain object is skipped and is not counted.
                    if (!usesChunkMesh || CreateMeshIntentMarkers || NeedsGameplayMarker(sceneObject))
                    {
                        Transform parent = SelectParent(sceneObject, levelRoot.transform, chunkParents, grayboxScene.ChunkSize);
                        CreateSceneObject(sceneObject, parent, usesChunkMesh);
                        AddSceneObjectReadinessCounts(sceneObject, usesChunkMesh, readinessCounts);
                    }
                }
            }

            if (CreateMaterialLegend)
            {
                // When the legend is disabled, MaterialLegendEntryCount keeps whatever value it
                // already had.
                readinessCounts.MaterialLegendEntryCount = CreateMaterialLegendObjects(root.transform, result);
            }

            // This runs after all levels are built, so it sees the final counts. The readiness
            // marker that follows sees whatever this call adds.
            EnsureFirstDungeonPocExitMarker(root, readinessCounts);
            AddPlayableGrayboxReadinessMarker(
                root,
                readinessCounts,
                replacementCatalogValidation,
                replacementCatalogProfileLoad,
                replacementPathByMaterialKey.Count);

            // All of these markers receive the same counts object after the level loop has
            // finished.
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
            // Iterating from the last index down keeps the remaining indices valid if a child is
            // removed at once.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                Transform child = transform.GetChild(i);
                // Only children carrying the generated root name or the "Level_" prefix are
                // destroyed. Any other children of this object are left alone.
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
            ArenaReplacementPathCandidate[] inspectorCatalog = BuildInspectorReplacementCandidates();
            // A missing profile or bridge contributes an empty array, not null, so the
            // concatenations below never see null.
            ArenaReplacementPathCandidate[] profileCatalog = replacementCatalogProfileLoad?.Candidates.ToArray() ?? Array.Empty<ArenaReplacementPathCandidate>();
            ArenaReplacementPathCandidate[] textureBridgeCatalog = unityTextureExportBridgeLoad?.Candidates.ToArray() ?? Array.Empty<ArenaReplacementPathCandidate>();
            // The catalog is chosen in one of three ways. With no profile, it is inspector entries
            // plus bridge candidates. With a profile and merging on, it is inspector, then
            // profile, then bridge. With a profile and merging off, it is profile plus bridge, and
            // inspector entries are ignored.
            ArenaReplacementPathCandidate[] replacementCatalog = replacementCatalogProfileLoad == null
                ? inspectorCatalog.Concat(textureBridgeCatalog).ToArray()
                : MergeReplacementCatalogProfileWithInspectorEntries
                    ? inspectorCatalog.Concat(profileCatalog).Concat(textureBridgeCatalog).ToArray()
                    : profileCatalog.Concat(textureBridgeCatalog).ToArray();
            ArenaReplacementCatalogValidationPlanMetadata validation = ArenaReplacementCatalogValidator.Validate(
                replacementCatalog,
                ArenaDirectory);
            // Accepted paths are derived from the same combined catalog that was just validated,
            // so both stay in step.
            acceptedReplacementPathByCatalogKey = BuildAcceptedReplacementPathsByCatalogKey(validation, replacementCatalog);
            ArenaReplacementCatalogValidationEntryMetadata[] rejected = validation.Entries
                .Where(entry => entry.Status == "Rejected")
                .ToArray();
            // With the flag off, rejected entries do not stop the build. They stay in the returned
            // validation and show up on the validation marker.
            if (FailOnInvalidReplacementCatalog && rejected.Length > 0)
            {
                throw new InvalidOperationException(MakeReplacementCatalogValidationError(rejected));
            }

            return validation;
        }

        private UnityTextureExportBridgeLoad LoadUnityTextureExportBridge()
        {
            // A blank or whitespace-only path turns the bridge off rather than raising an error.
            if (string.IsNullOrWhiteSpace(UnityTextureExportManifestPath))
            {
                return null;
            }

            string normalizedPath = UnityTextureExportManifestPath.Trim();
            if (!File.Exists(normalizedPath))
            {
                // The exception carries only the last path segment as its file name.
                throw new FileNotFoundException("Unity texture export manifest file was not found.", GetLastPathSegment(normalizedPath));
            }

            UnityTextureExportManifestDocument manifest;
            string json = File.ReadAllText(normalizedPath);
            try
            {
                // A JSON null literal deserializes to null, and the code replaces it with an empty
                // document.
                manifest = JsonSerializer.Deserialize<UnityTextureExportManifestDocument>(json, UnityTextureBridgeJsonOptions)
                           ?? new UnityTextureExportManifestDocument();
            }
            catch (JsonException exception)
            {
                throw new InvalidOperationException("Unity texture export manifest JSON could not be parsed.", exception);
            }

            // This is the base directory for resolving the output PNG paths listed in the
            // manifest. It falls back to the current directory when the full path has no parent.
            string manifestDirectory = Path.GetDirectoryName(Path.GetFullPath(normalizedPath)) ?? Directory.GetCurrentDirectory();
            // Records with blank filenames are dropped. Records are keyed by normalized filename,
            // and when two normalize to the same key, the first one wins.
            var recordsByFilename = manifest.Records
                .Where(record => !string.IsNullOrWhiteSpace(record.OriginalFilename))
                .GroupBy(record => NormalizeReplacementFilename(record.OriginalFilename), StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            var candidates = new List<ArenaReplacementPathCandidate>();
            var voxelSummaries = new List<string>();
            var setSummaries = new List<string>();
            var flatSummaries = new List<string>();
            var ratSpriteSummaries = new List<string>();
            var missing = new List<string>();
            int exportedFilenameCount = 0;
            int exportedSuccessCount = 0;
            int dependencyOnlyCount = 0;
            int voxelSetCandidateCount = 0;
            int voxelSetOutputPngCount = 0;
            int voxelCandidateCount = 0;
            int voxelOutputPngCount = 0;
            int flatCandidateCount = 0;
            int flatOutputPngCount = 0;
            int enemySpriteSelectedCandidateCount = 0;
            int enemySpriteSelectedFrameOutputCount = 0;
            var enemySpriteSelectionsByMaterialKey = new Dictionary<string, UnityTextureExportEnemySpriteSelection>(StringComparer.Ordinal);
            // Each required filename is classified in order. No record adds it to missing.
            // "dependency_only" is counted only. Any other non-"exported" status is skipped
            // without being counted as missing. "exported" with no PNG on disk is added to
            // missing.
            foreach (string requiredFilename in FirstDungeonTextureBridgeRequiredFilenames())
            {
                if (!recordsByFilename.TryGetValue(requiredFilename, out UnityTextureExportRecordDocument record))
                {
                    missing.Add(requiredFilename);
                    continue;
                }

                exportedFilenameCount++;
                string decodeStatus = record.DecodeStatus ?? string.Empty;
                if (string.Equals(decodeStatus, "dependency_only", StringComparison.Ordinal))
                {
                    dependencyOnlyCount++;
                    continue;
                }

                if (!string.Equals(decodeStatus, "exported", StringComparison.Ordinal))
                {
                    continue;
                }

                exportedSuccessCount++;
                // A null path list is treated as empty. Paths are resolved against the manifest
                // directory, and only files that exist on disk are kept.
                string[] outputPaths = (record.OutputPngPaths ?? new List<string>())
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Select(path => ResolveUnityTextureBridgeOutputPath(path, manifestDirectory))
                    .Where(File.Exists)
                    .ToArray();
                // An export with no surviving PNG already counts toward exportedSuccessCount and
                // is also added to missing.
                if (outputPaths.Length == 0)
                {
                    missing.Add(requiredFilename);
                    continue;
                }

                // The format is upper-cased, so "set" and "Set" both match "SET".
                string sourceFormat = (record.SourceFormat ?? string.Empty).ToUpperInvariant();
                // SET sources in the voxel list use the first frame chosen by
                // SelectFirstSetFramePath. Other voxel files and flat files use the first existing
                // path. An exported file in neither list is counted as a success but adds no
                // candidate.
                if (sourceFormat == "SET" && FirstDungeonTextureBridgeVoxelFilenames.Contains(requiredFilename))
                {
                    string selected = SelectFirstSetFramePath(outputPaths);
                    candidates.Add(new ArenaReplacementPathCandidate(
                        "VoxelTexture",
                        requiredFilename,
                        selected));
                    setSummaries.Add(MakeBridgeSelectionSummary(requiredFilename, selected, manifestDirectory));
                    voxelSetCandidateCount++;
                    voxelSetOutputPngCount += outputPaths.Length;
                }
                else if (FirstDungeonTextureBridgeVoxelFilenames.Contains(requiredFilename))
                {
                    candidates.Add(new ArenaReplacementPathCandidate(
                        "VoxelTexture",
                        requiredFilename,
                        outputPaths[0]));
                    voxelSummaries.Add(MakeBridgeSelectionSummary(requiredFilename, outputPaths[0], manifestDirectory));
                    voxelCandidateCount++;
                    voxelOutputPngCount += outputPaths.Length;
                }
                else if (FirstDungeonTextureBridgeFlatFilenames.Contains(requiredFilename))
                {
                    candidates.Add(new ArenaReplacementPathCandidate(
                        "FlatTexture",
                        requiredFilename,
                        outputPaths[0]));
                    flatSummaries.Add(MakeBridgeSelectionSummary(requiredFilename, outputPaths[0], manifestDirectory));
                    flatCandidateCount++;
                    flatOutputPngCount += outputPaths.Length;
                }
            }

            // Both enemy calls append to the same summary list and share the same two counters by
            // reference. The totals on the load object therefore cover Rat and Goblin together.
            AddFirstDungeonEnemySpriteBridgeRecords(
                "Rat",
                FirstDungeonRatEnemySpriteFilenames,
                recordsByFilename,
                manifestDirectory,
                enemySpriteSelectionsByMaterialKey,
                ratSpriteSummaries,
                ref enemySpriteSelectedCandidateCount,
                ref enemySpriteSelectedFrameOutputCount);
            AddFirstDungeonEnemySpriteBridgeRecords(
                "Goblin",
                FirstDungeonGoblinEnemySpriteFilenames,
                recordsByFilename,
                manifestDirectory,
                enemySpriteSelectionsByMaterialKey,
                ratSpriteSummaries,
                ref enemySpriteSelectedCandidateCount,
                ref enemySpriteSelectedFrameOutputCount);
            // A filename counts toward the unsupported total when it has no record, or when its
            // record's status is not exactly "exported".
            int unsupportedCount = FirstDungeonTextureBridgeUnsupportedFilenames
                .Count(filename => !recordsByFilename.TryGetValue(filename, out UnityTextureExportRecordDocument record)
                                   || !string.Equals(record.DecodeStatus, "exported", StringComparison.Ordinal));

            // The load object records a SHA-256 of the normalized manifest path, not the path
            // itself. Each joined list is sorted ordinally so the output is the same on every run.
            return new UnityTextureExportBridgeLoad(
                GetLastPathSegment(normalizedPath),
                Hashing.Sha256Hex(Encoding.UTF8.GetBytes(NormalizeReplacementPathForCache(normalizedPath))),
                manifest.Schema ?? "",
                FirstDungeonTextureBridgeRequiredFilenames().Count,
                exportedFilenameCount,
                exportedSuccessCount,
                dependencyOnlyCount,
                missing.Count,
                voxelSetCandidateCount,
                voxelSetOutputPngCount,
                voxelCandidateCount,
                voxelOutputPngCount,
                flatCandidateCount,
                flatOutputPngCount,
                candidates.Count,
                unsupportedCount,
                string.Join(",", FirstDungeonTextureBridgeDependencyOnlyFilenames.OrderBy(value => value, StringComparer.Ordinal)),
                string.Join(",", missing.OrderBy(value => value, StringComparer.Ordinal)),
                string.Join(";", setSummaries.OrderBy(value => value, StringComparer.Ordinal)),
                string.Join(";", voxelSummaries.OrderBy(value => value, StringComparer.Ordinal)),
                string.Join(";", flatSummaries.OrderBy(value => value, StringComparer.Ordinal)),
                enemySpriteSelectedCandidateCount,
                enemySpriteSelectedFrameOutputCount,
                string.Join(";", ratSpriteSummaries.OrderBy(value => value, StringComparer.Ordinal)),
                enemySpriteSelectionsByMaterialKey,
                candidates);
        }

        private ArenaReplacementCatalogProfileLoadPlanMetadata LoadReplacementCatalogProfile()
        {
            // Returning null here is what the catalog merge treats as "no profile loaded".
            if (string.IsNullOrWhiteSpace(ReplacementCatalogProfilePath))
            {
                return null;
            }

            return ArenaReplacementCatalogProfileReader.Load(ReplacementCatalogProfilePath);
        }

        private ArenaReplacementPathCandidate[] BuildInspectorReplacementCandidates()
        {
            IEnumerable<ArenaGrayboxReplacementCatalogEntry> entries = ReplacementCatalogEntries;
            // A null list yields no candidates. Null entries and entries that report IsEmpty are
            // skipped.
            return (entries ?? Enumerable.Empty<ArenaGrayboxReplacementCatalogEntry>())
                .Where(entry => entry != null && !entry.IsEmpty)
                .Select(entry => new ArenaReplacementPathCandidate(
                    entry.Kind,
                    entry.OriginalFilename,
                    entry.ReplacementPath))
                .ToArray();
        }

        private static string MakeReplacementCatalogValidationError(IReadOnlyList<ArenaReplacementCatalogValidationEntryMetadata> rejected)
        {
            // Only the first eight rejections are described, while the count covers all of them.
            // For example, with twelve rejections the message says 12 entries but lists details
            // for eight.
            string details = string.Join("; ", rejected.Take(8).Select(entry =>
                $"{entry.Kind}:{entry.OriginalFilename}->{entry.ReplacementFilename} [{string.Join(",", entry.RejectionReasons)}]"));
            // The suffix follows the count: a count of 1 gives "entry", and any other count gives
            // "entries".
            return $"Replacement catalog validation rejected {rejected.Count} entr{(rejected.Count == 1 ? "y" : "ies")}: {details}";
        }

        private static void AddReplacementCatalogValidationMarker(
            GameObject root,
            ArenaReplacementCatalogValidationPlanMetadata validation,
            int replacementMaterialKeyCount,
            ArenaReplacementCatalogProfileLoadPlanMetadata profileLoad,
            bool profileMergedWithInspectorEntries)
        {
            ArenaReplacementCatalogValidationSummaryMetadata summary = validation.ToSummary();
            ArenaGrayboxReplacementCatalogValidationMarker marker = root.AddComponent<ArenaGrayboxReplacementCatalogValidationMarker>();
            marker.Scheme = summary.Scheme;
            marker.EntryCount = summary.EntryCount;
            marker.AcceptedCount = summary.AcceptedCount;
            marker.RejectedCount = summary.RejectedCount;
            marker.ReplacementMaterialKeyCount = replacementMaterialKeyCount;
            // Accepted and rejected entries are joined in ordinal order, so the marker text does
            // not depend on catalog order.
            marker.AcceptedOriginalFilenames = string.Join(
                ",",
                validation.Entries
                    .Where(entry => entry.Status == "Accepted")
                    .Select(entry => $"{entry.Kind}:{entry.OriginalFilename}")
                    .OrderBy(value => value, StringComparer.Ordinal));
            marker.RejectedEntries = string.Join(
                " | ",
                validation.Entries
                    .Where(entry => entry.Status == "Rejected")
                    .Select(entry => $"{entry.Kind}:{entry.OriginalFilename}->{entry.ReplacementFilename}:{string.Join(",", entry.RejectionReasons)}")
                    .OrderBy(value => value, StringComparer.Ordinal));
            marker.ProfileScheme = profileLoad?.Scheme ?? "";
            marker.ProfileFilename = profileLoad?.ProfileFilename ?? "";
            marker.ProfilePathSha256 = profileLoad?.ProfilePathSha256 ?? "";
            marker.ProfileEntryCount = profileLoad?.EntryCount ?? 0;
            // This is true only when a profile was actually loaded and merging was requested.
            // Without a profile it stays false even if the merge flag is on.
            marker.ProfileMergedWithInspectorEntries = profileLoad != null && profileMergedWithInspectorEntries;
            marker.DataBoundary = summary.DataBoundary;
        }

    }
}
