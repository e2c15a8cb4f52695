/*
 * Each method here adds one diagnostic component to the given root GameObject and fills it from
 * build data that has already been gathered. The texture bridge marker combines a PNG bridge load
 * with replacement catalog validation entries. The audio marker aggregates per-level plan
 * summaries. The readiness, interaction, input, combat, HUD, respawn and checkpoint markers all
 * read one ArenaGrayboxReadinessCounts. Those readiness-based methods share one pattern: a
 * BuildMissing*Checks helper returns the names of failed checks, and an empty list selects the
 * "Ready…" status while any entry selects "Needs…". The methods are static and share no state
 * beyond the root they write to, and each call adds a new component.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    public sealed partial class ArenaGrayboxSceneBuilderBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Sets the marker's Status from exact expected bridge counts, then copies every bridge
        /// field onto the marker. When bridgeLoad is null, each copied field falls back to an empty
        /// string, zero or false. The validation argument is read without a null check, so it must
        /// not be null even when the bridge is absent.
        /// </summary>
        private static void AddUnityTextureExportBridgeMarker(
            GameObject root,
            UnityTextureExportBridgeLoad bridgeLoad,
            ArenaReplacementCatalogValidationPlanMetadata validation)
        {
            // The component is added before any status is chosen, so the marker exists on the root
            // whichever branch below runs.
            var marker = root.AddComponent<ArenaGrayboxUnityTextureExportBridgeMarker>();
            marker.Scheme = "arena-unity-texture-export-bridge-binding-v1";
            // Counts only entries whose Status equals "Accepted" exactly (ordinal,
            // case-sensitive), so "accepted" or any other status is excluded.
            int acceptedCount = validation.Entries.Count(entry => entry.Status == "Accepted");
            // The ready branch needs a non-null load whose counts all equal the fixed values
            // below, and enough accepted catalog entries to cover the candidates. For example, 16
            // candidates with 16 accepted entries passes. With 15 accepted entries, or with
            // SetAssetCount at 5, the load falls through to the inspection status instead.
            if (bridgeLoad != null &&
                bridgeLoad.ReplacementCandidateCount == 16 &&
                bridgeLoad.SetAssetCount == 4 &&
                bridgeLoad.SetFramePngCount == 16 &&
                bridgeLoad.FlatImageAssetCount == 8 &&
                bridgeLoad.FlatImagePngCount == 8 &&
                bridgeLoad.DependencyOnlyRecordCount == 2 &&
                bridgeLoad.EnemySpriteRecordCount == 12 &&
                bridgeLoad.EnemySpriteFramePngCount == 110 &&
                bridgeLoad.ExpectedUnsupportedMissingCount == 2 &&
                bridgeLoad.MissingRequiredFilenameCount == 2 &&
                acceptedCount >= bridgeLoad.ReplacementCandidateCount)
            {
                marker.Status = "ReadyForFirstDungeonUnityPngBridgeBindingProof";
            }
            else if (bridgeLoad != null)
            {
                // Reached when a bridge was loaded but at least one count differs from the
                // expected values or too few catalog entries were accepted.
                marker.Status = "NeedsUnityPngBridgeInspection";
            }
            else
            {
                // Reached only when no bridge load was supplied at all.
                marker.Status = "UnityPngBridgeNotConfigured";
            }
            // The null-conditional plus ?? pattern keeps every marker field populated with an
            // empty string or zero when no bridge exists, rather than leaving any field unset.
            marker.ManifestFilename = bridgeLoad?.ManifestFilename ?? "";
            marker.ManifestPathSha256 = bridgeLoad?.ManifestPathSha256 ?? "";
            marker.ManifestSchema = bridgeLoad?.ManifestSchema ?? "";
            marker.RequiredFilenameCount = bridgeLoad?.RequiredFilenameCount ?? 0;
            marker.MatchedRequiredRecordCount = bridgeLoad?.MatchedRequiredRecordCount ?? 0;
            marker.ExportedRecordCount = bridgeLoad?.ExportedRecordCount ?? 0;
            marker.DependencyOnlyRecordCount = bridgeLoad?.DependencyOnlyRecordCount ?? 0;
            marker.MissingRequiredFilenameCount = bridgeLoad?.MissingRequiredFilenameCount ?? 0;
            marker.SetAssetCount = bridgeLoad?.SetAssetCount ?? 0;
            marker.SetFramePngCount = bridgeLoad?.SetFramePngCount ?? 0;
            marker.VoxelImageAssetCount = bridgeLoad?.VoxelImageAssetCount ?? 0;
            marker.VoxelImagePngCount = bridgeLoad?.VoxelImagePngCount ?? 0;
            marker.FlatImageAssetCount = bridgeLoad?.FlatImageAssetCount ?? 0;
            marker.FlatImagePngCount = bridgeLoad?.FlatImagePngCount ?? 0;
            marker.EnemySpriteRecordCount = bridgeLoad?.EnemySpriteRecordCount ?? 0;
            marker.EnemySpriteFramePngCount = bridgeLoad?.EnemySpriteFramePngCount ?? 0;
            marker.ReplacementCandidateCount = bridgeLoad?.ReplacementCandidateCount ?? 0;
            marker.ExpectedUnsupportedMissingCount = bridgeLoad?.ExpectedUnsupportedMissingCount ?? 0;
            // Recorded from the validation entries whether or not a bridge is present, so this
            // value can be non-zero while the bridge counts are all zero.
            marker.AcceptedReplacementCatalogEntryCount = acceptedCount;
            // DependencyOnlyFilenames is a string, so this is an ordinal, case-sensitive substring
            // search rather than a list lookup. A null bridge yields false.
            marker.SourceMifDependencyOnly = bridgeLoad?.DependencyOnlyFilenames.Contains("START.MIF", System.StringComparison.Ordinal) ?? false;
            marker.SourceInfDependencyOnly = bridgeLoad?.DependencyOnlyFilenames.Contains("START.INF", System.StringComparison.Ordinal) ?? false;
            // Reflects only whether a bridge load was supplied, not whether it reached the ready
            // status.
            marker.UsesUnityReadyPngBridge = bridgeLoad != null;
            // These two flags are fixed to false on every call and are not derived from the
            // inputs.
            marker.RawVaultTouched = false;
            marker.UsesReplacementCatalogProfileForMultiFrameAssets = false;
            marker.DependencyOnlyFilenames = bridgeLoad?.DependencyOnlyFilenames ?? "";
            marker.MissingRequiredFilenames = bridgeLoad?.MissingRequiredFilenames ?? "";
            marker.SelectedSetFramePngs = bridgeLoad?.SelectedSetFramePngs ?? "";
            marker.SelectedVoxelImagePngs = bridgeLoad?.SelectedVoxelImagePngs ?? "";
            marker.SelectedFlatImagePngs = bridgeLoad?.SelectedFlatImagePngs ?? "";
            marker.SelectedEnemySpritePngs = bridgeLoad?.SelectedEnemySpritePngs ?? "";
            // The boundary text states what the marker holds. Any field added to this marker
            // should stay within that description.
            marker.DataBoundary = "Unity-builder-local PNG bridge metadata only; stores manifest filename/hash, required raw filenames, relative selected PNG paths, and replacement candidate counts but no raw Arena asset bytes, texture pixels, palette RGB values, mesh vertices, input logs, screenshots, save files, or Unity asset bytes";
        }

        /// <summary>
        /// Aggregates every level's audio replacement plan into one marker: totals across levels
        /// plus one sorted, de-duplicated list of the filenames that are replaced.
        /// </summary>
        private static void AddReplacementAudioMarker(
            GameObject root,
            IReadOnlyList<ArenaAudioReplacementPlanMetadata> audioReplacementPlans)
        {
            // Each plan is summarised once and stored in an array, because the summaries are
            // enumerated several times below (three sums and a flatten).
            var summaries = audioReplacementPlans
                .Select(plan => plan.ToSummary())
                .ToArray();
            var marker = root.AddComponent<ArenaGrayboxReplacementAudioMarker>();
            marker.Scheme = "arena-replacement-audio-v1";
            // Each plan yields one summary, so this equals the number of plans. An empty plan list
            // gives zero here and zero for every sum below.
            marker.LevelCount = summaries.Length;
            marker.EntryCount = summaries.Sum(summary => summary.EntryCount);
            marker.ReplacementCount = summaries.Sum(summary => summary.ReplacementCount);
            marker.LocalInstallFallbackInMemoryCount = summaries.Sum(summary => summary.LocalInstallFallbackInMemoryCount);
            // Flattens entries across all levels and keeps only those whose Mode is exactly
            // "Replacement". It then removes duplicates and sorts with ordinal comparison, so the
            // output is the same regardless of level order. For example, entries "b", "a", "b"
            // become "a,b". With no replacement entries, the result is an empty string.
            marker.ReplacementFilenames = string.Join(
                ",",
                summaries
                    .SelectMany(summary => summary.Entries)
                    .Where(entry => entry.Mode == "Replacement")
                    .Select(entry => entry.Filename)
                    .Distinct(System.StringComparer.Ordinal)
                    .OrderBy(filename => filename, System.StringComparer.Ordinal));
            marker.DataBoundary =
                "Unity-builder-local audio replacement metadata only; stores sound filenames, modes, and counts but no audio samples, replacement audio bytes, original Arena asset bytes, full replacement paths, Unity audio assets, or proof schema changes";
        }

        /// <summary>
        /// Combines scene readiness counts with catalog and profile counts. Only the missing-check
        /// list decides the status; the catalog and profile numbers are recorded but do not affect
        /// it.
        /// </summary>
        private static void AddPlayableGrayboxReadinessMarker(
            GameObject root,
            ArenaGrayboxReadinessCounts readiness,
            ArenaReplacementCatalogValidationPlanMetadata replacementCatalogValidation,
            ArenaReplacementCatalogProfileLoadPlanMetadata profileLoad,
            int replacementMaterialKeyCount)
        {
            // The status and IsSourceSideReadyForEditorPlayMode both derive from this one list, so
            // they always agree.
            var missingChecks = BuildMissingReadinessChecks(readiness);
            var marker = root.AddComponent<ArenaGrayboxPlayableReadinessMarker>();
            marker.Scheme = "arena-graybox-playable-readiness-v1";
            marker.Status = missingChecks.Count == 0
                ? "ReadyForUnityEditorPlayModeProof"
                : "NeedsGeneratedContentInspection";
            marker.IsSourceSideReadyForEditorPlayMode = missingChecks.Count == 0;
            // Failed check names are comma-joined, so an empty list produces an empty string when
            // ready.
            marker.MissingCriticalChecks = string.Join(",", missingChecks);
            // Requested comes straight from the readiness input, while Created is inferred from a
            // pawn count above zero, so the two can disagree when a pawn was requested but not
            // built.
            marker.PlayablePawnRequested = readiness.PlayablePawnRequested;
            marker.PlayablePawnCreated = readiness.PlayablePawnCount > 0;
            marker.UseChunkMeshes = readiness.UseChunkMeshes;
            marker.CreateMaterialLegend = readiness.CreateMaterialLegend;
            marker.LevelRootCount = readiness.LevelRootCount;
            marker.ChunkParentCount = readiness.ChunkParentCount;
            marker.ChunkMeshObjectCount = readiness.ChunkMeshObjectCount;
            marker.MeshColliderCount = readiness.MeshColliderCount;
            marker.MeshSourceObjectCount = readiness.MeshSourceObjectCount;
            marker.GeneratedSceneObjectCount = readiness.GeneratedSceneObjectCount;
            marker.MarkerOnlySceneObjectCount = readiness.MarkerOnlySceneObjectCount;
            marker.StandaloneSceneObjectCount = readiness.StandaloneSceneObjectCount;
            marker.DoorInteractionCount = readiness.DoorInteractionCount;
            marker.ItemSpawnCount = readiness.ItemSpawnCount;
            marker.TraversalHazardCount = readiness.TraversalHazardCount;
            marker.LevelTransitionCount = readiness.LevelTransitionCount;
            marker.EntitySpawnCount = readiness.EntitySpawnCount;
            marker.PlayerStartCount = readiness.PlayerStartCount;
            marker.PlayablePawnCount = readiness.PlayablePawnCount;
            marker.MaterialLegendEntryCount = readiness.MaterialLegendEntryCount;
            // Accepted and rejected entries are counted separately. Entries with any other status
            // appear only in this total, so the total can exceed accepted plus rejected.
            marker.ReplacementCatalogEntryCount = replacementCatalogValidation.Entries.Count;
            marker.ReplacementCatalogAcceptedCount = replacementCatalogValidation.Entries
                .Count(entry => entry.Status == "Accepted");
            marker.ReplacementCatalogRejectedCount = replacementCatalogValidation.Entries
                .Count(entry => entry.Status == "Rejected");
            // A null profile load is allowed and records zero, unlike
            // replacementCatalogValidation, which is dereferenced directly.
            marker.ReplacementProfileEntryCount = profileLoad?.EntryCount ?? 0;
            marker.ReplacementMaterialKeyCount = replacementMaterialKeyCount;
            marker.DataBoundary =
                "Unity-builder-local readiness metadata only; stores generated object/component counts and sanitized replacement/profile counts, but no proof schema changes, full paths, profile file contents, replacement bytes, original Arena asset bytes, texture pixels/texels, palette RGB values, audio samples, mesh vertices, or Unity material assets";
        }

        // Surface interaction counts without changing broader builder status.
        private static void AddPlayableInteractionDiagnosticsMarker(
            GameObject root,
            ArenaGrayboxReadinessCounts readiness)
        {
            // Sums one trigger for each door, item, hazard, transition and entity spawn. For
            // example, 2 doors, 3 items, 1 hazard, 1 transition and 4 entities give 11.
            var triggerCount = readiness.DoorInteractionCount +
                               readiness.ItemSpawnCount +
                               readiness.TraversalHazardCount +
                               readiness.LevelTransitionCount +
                               readiness.EntitySpawnCount;
            // The status is chosen only from this helper's result; the counts below are copied
            // whether or not checks failed.
            var missingChecks = BuildMissingInteractionChecks(readiness);
            var marker = root.AddComponent<ArenaGrayboxInteractionDiagnosticsMarker>();
            marker.Scheme = "arena-graybox-interaction-diagnostics-v1";
            marker.Status = missingChecks.Count == 0
                ? "ReadyForInteractionPlayModeProof"
                : "NeedsInteractionInspection";
            marker.MissingInteractionChecks = string.Join(",", missingChecks);
            marker.DoorInteractionCount = readiness.DoorInteractionCount;
            // Both door collider counts equal the door count, reporting one solid and one trigger
            // collider per door. Only the trigger half is included in the total above.
            marker.DoorSolidColliderCount = readiness.DoorInteractionCount;
            marker.DoorTriggerColliderCount = readiness.DoorInteractionCount;
            marker.ItemSpawnCount = readiness.ItemSpawnCount;
            marker.ItemTriggerColliderCount = readiness.ItemSpawnCount;
            marker.TraversalHazardCount = readiness.TraversalHazardCount;
            marker.HazardTriggerColliderCount = readiness.TraversalHazardCount;
            marker.LevelTransitionCount = readiness.LevelTransitionCount;
            marker.TransitionTriggerColliderCount = readiness.LevelTransitionCount;
            // Entity spawn markers and entity combat triggers are both taken from
            // EntitySpawnCount, reporting one combat trigger per spawned entity.
            marker.EntitySpawnMarkerCount = readiness.EntitySpawnCount;
            marker.EntityCombatTriggerColliderCount = readiness.EntitySpawnCount;
            marker.PlayerStartMarkerCount = readiness.PlayerStartCount;
            marker.PlayablePawnCount = readiness.PlayablePawnCount;
            marker.TotalInteractionTriggerColliderCount = triggerCount;
            marker.DataBoundary =
                "Unity-builder-local interaction diagnostics only; stores generated gameplay marker and trigger counts but no proof schema changes, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, full paths, or Unity assets";
        }

        // Count generated input-path gates; do not add input payloads or behavior.
        private static void AddPlayerInputDiagnosticsMarker(
            GameObject root,
            ArenaGrayboxReadinessCounts readiness)
        {
            // Only the pawn fields and this check list come from the readiness input. Every axis
            // name, key and tunable below is a literal recorded on the marker.
            var missingChecks = BuildMissingPlayerInputChecks(readiness);
            var marker = root.AddComponent<ArenaGrayboxPlayerInputDiagnosticsMarker>();
            marker.Scheme = "arena-graybox-player-input-diagnostics-v1";
            marker.Status = missingChecks.Count == 0
                ? "ReadyForPlayerInputPlayModeProof"
                : "NeedsPlayerInputInspection";
            marker.MissingInputChecks = string.Join(",", missingChecks);
            marker.PlayablePawnRequested = readiness.PlayablePawnRequested;
            marker.PlayablePawnCount = readiness.PlayablePawnCount;
            // These values are written here as literals and are not read from the generated pawn.
            // If the controller's input or tuning changes, this block must be updated by hand for
            // the marker to stay accurate.
            marker.InputBackend = "UnityEngine.Input legacy axes";
            marker.HorizontalAxis = "Horizontal";
            marker.VerticalAxis = "Vertical";
            marker.MouseXAxis = "Mouse X";
            marker.MouseYAxis = "Mouse Y";
            // The key is stored through KeyCode.ToString, so the marker holds the enum member name
            // ("E") rather than a character code.
            marker.InteractionKey = KeyCode.E.ToString();
            marker.MoveSpeed = 4.5f;
            marker.MouseSensitivity = 2f;
            marker.Gravity = -20f;
            marker.InteractionRange = 2.25f;
            marker.MaxHealth = 100f;
            marker.CharacterControllerHeight = 1.8f;
            marker.CharacterControllerRadius = 0.3f;
            marker.CharacterControllerCenterY = 0.9f;
            marker.CameraLocalY = 1.6f;
            marker.CameraNearClipPlane = 0.03f;
            // Derived from the literal axis names just assigned, so this is true as long as both
            // names stay non-blank. LookAxesConfigured below follows the same rule.
            marker.MovementAxesConfigured = !string.IsNullOrWhiteSpace(marker.HorizontalAxis) &&
                                            !string.IsNullOrWhiteSpace(marker.VerticalAxis);
            marker.LookAxesConfigured = !string.IsNullOrWhiteSpace(marker.MouseXAxis) &&
                                        !string.IsNullOrWhiteSpace(marker.MouseYAxis);
            // These path flags are set true unconditionally; nothing in the readiness input can
            // clear them.
            marker.CharacterControllerConfigured = true;
            marker.CameraConfigured = true;
            marker.RaycastInteractionConfigured = true;
            marker.TriggerItemPickupConfigured = true;
            marker.TriggerHazardDamageConfigured = true;
            marker.TriggerTransitionTrackingConfigured = true;
            marker.RaycastCombatConfigured = true;
            // A fixed comma list of runtime field names, recorded as text only; no values are
            // captured.
            marker.RuntimeStateFields = "Health,CollectedItemCount,LastTransitionId,DefeatedEntityCount,LastCombatEntityId";
            marker.DataBoundary =
                "Unity-builder-local player/input diagnostics only; stores generated player input names, gameplay tunables, and configured interaction-path flags but no proof schema changes, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, full paths, or Unity assets";
        }

        // Count generated combat metadata without adding behavior or logging input.
        private static void AddCombatDiagnosticsMarker(
            GameObject root,
            ArenaGrayboxReadinessCounts readiness)
        {
            // Mirrors the other readiness markers. The missing-check list drives the status, and
            // the three entity-related counts all come from EntitySpawnCount.
            var missingChecks = BuildMissingCombatChecks(readiness);
            var marker = root.AddComponent<ArenaGrayboxCombatDiagnosticsMarker>();
            marker.Scheme = "arena-graybox-combat-diagnostics-v1";
            marker.Status = missingChecks.Count == 0
                ? "ReadyForCombatPlayModeProof"
                : "NeedsCombatInspection";
            marker.MissingCombatChecks = string.Join(",", missingChecks);
            marker.EntitySpawnMarkerCount = readiness.EntitySpawnCount;
            marker.CombatEntityCount = readiness.EntitySpawnCount;
            marker.EntityCombatTriggerColliderCount = readiness.EntitySpawnCount;
            marker.PlayerStartMarkerCount = readiness.PlayerStartCount;
            marker.PlayablePawnCount = readiness.PlayablePawnCount;
            // Numeric combat tunables are literals recorded for diagnostics, and they do not
            // follow any runtime value automatically.
            marker.CombatEntityDefaultMaxHealth = 30f;
            marker.PlayerAttackDamage = 15f;
            // The count, the names list and the multipliers list each describe three modes. Adding
            // or removing a mode means updating all three together.
            marker.AttackModeCount = 3;
            marker.AttackModeNames = "Slash,Thrust,Chop";
            marker.AttackModeDamageMultipliers = "1.0,0.85,1.2";
            marker.AttackModeDamageConfigured = true;
            marker.AttackModeCycleKey = KeyCode.Tab.ToString();
            marker.SpellCastKey = KeyCode.Q.ToString();
            marker.SpellCycleKey = KeyCode.R.ToString();
            marker.ManualCombatControlsConfigured = true;
            marker.ProofSpellName = "Fire Dart";
            marker.ProofSpellEffectKind = "FireDamage";
            marker.ProofSpellManaCost = 8f;
            marker.ProofSpellDamage = 6f;
            // Unlike the literals around it, the component and spellbook values are read from
            // ArenaGrayboxPlayerController's static defaults, so they follow any change made
            // there.
            marker.ProofSpellComponentCount = ArenaGrayboxPlayerController.DefaultProofSpell.ComponentCount;
            marker.ProofSpellComponentSummary = ArenaGrayboxPlayerController.DefaultProofSpell.ComponentSummary;
            marker.ProofSpellUsesComponentDefinition = true;
            marker.SpellbookSpellCount = ArenaGrayboxPlayerController.DefaultSpellbook.Length;
            marker.SpellbookSpellNames = ArenaGrayboxPlayerController.DefaultSpellbookSummary;
            // This component-kind list is a literal and is not derived from DefaultSpellbook, so
            // it must be edited by hand if the spellbook's effects change.
            marker.SpellbookComponentKinds = "FireDamage,FrostDamage,ShockDamage,HealHealth";
            marker.SpellbookConfigured = true;
            marker.ProofSpellConfigured = true;
            marker.CombatEntityContactDamagePerSecond = 6f;
            marker.RaycastCombatConfigured = true;
            marker.ContactDamageConfigured = true;
            marker.DefeatStateConfigured = true;
            // string.Concat joins the chunks into one comma list. Every chunk except the last ends
            // with a comma, so no entry is empty and no trailing comma appears.
            marker.RuntimeStateFields = string.Concat(
                "DefeatedEntityCount,LastCombatEntityId,CurrentAttackMode,",
                "LastAttackMode,LastAttackDamageApplied,LastAttackDamageMultiplier,",
                "ManualAttackModeChangeCount,ManualSpellSelectionChangeCount,",
                "ManualSpellCastAttemptCount,ManualSpellCastSuccessCount,",
                "LastManualControlKind,Mana,MaxMana,SelectedSpellIndex,",
                "SelectedSpellName,SpellCastCount,LastSpellName,",
                "LastSpellEffectKind,LastSpellManaCost,LastSpellDamageApplied,",
                "LastSpellHealingApplied,LastSpellMagnitude,",
                "LastSpellComponentSummary,PlayerClassProfileId,",
                "PlayerClassProfileApplyCount,LastPlayerClassProfileSummary,",
                "StartingLoadoutProfileId,StartingWeaponName,",
                "StartingLoadoutAttackMode,StartingLoadoutSpellName,",
                "StartingLoadoutApplyCount,LastStartingLoadoutSummary,",
                "PlayerResistanceProfileId,PlayerResistanceWillpower,",
                "PlayerShockResistanceBonusFraction,",
                "LastDerivedEnemySpellResistanceFraction,",
                "PlayerResistanceProfileApplyCount,",
                "EnemySpellResistanceFraction,LastEnemySpellIncomingDamage,",
                "LastEnemySpellDamagePrevented,LastEnemySpellDamageApplied");
            marker.DataBoundary =
                "Unity-builder-local combat diagnostics only; stores generated entity/combat counts, default numeric tunables, and configured combat-path flags but no proof schema changes, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, input logs, user activity logs, full paths, or Unity assets";
        }

        // Count HUD feedback gates only; no UI payloads or combat behavior changes.
        private static void AddHudFeedbackDiagnosticsMarker(
            GameObject root,
            ArenaGrayboxReadinessCounts readiness)
        {
            // The status depends only on the HUD check list, while the feedback flags below are
            // all set true unconditionally.
            var missingChecks = BuildMissingHudFeedbackChecks(readiness);
            var marker = root.AddComponent<ArenaGrayboxHudFeedbackDiagnosticsMarker>();
            marker.Scheme = "arena-graybox-hud-feedback-diagnostics-v1";
            marker.Status = missingChecks.Count == 0
                ? "ReadyForHudFeedbackPlayModeProof"
                : "NeedsHudFeedbackInspection";
            marker.MissingHudFeedbackChecks = string.Join(",", missingChecks);
            marker.PlayablePawnRequested = readiness.PlayablePawnRequested;
            marker.PlayablePawnCount = readiness.PlayablePawnCount;
            marker.PlayerStartMarkerCount = readiness.PlayerStartCount;
            marker.CombatEntityCount = readiness.EntitySpawnCount;
            // The component name is stored as a literal string, so renaming the runtime type would
            // not update this value.
            marker.RuntimeComponentName = "ArenaGrayboxHudFeedbackState";
            marker.HealthReadoutConfigured = true;
            marker.ItemCountReadoutConfigured = true;
            marker.TransitionReadoutConfigured = true;
            marker.CombatFeedbackConfigured = true;
            marker.AttackModeFeedbackConfigured = true;
            marker.SpellFeedbackConfigured = true;
            marker.SpellSelectionFeedbackConfigured = true;
            marker.ProfileLoadoutReadoutConfigured = true;
            marker.DamageFeedbackConfigured = true;
            marker.DefeatFeedbackConfigured = true;
            // Runtime field names are stored as one comma list of names only, with no values.
            marker.RuntimeStateFields =
                "Health,MaxHealth,Mana,MaxMana,IsPlayerDefeated,PlayerDefeatCount,RespawnCount,LastRespawnReason,CollectedItemCount,DefeatedEntityCount,LastTransitionId,LastCombatEntityId,CurrentAttackMode,LastAttackMode,LastAttackDamageApplied,LastAttackDamageMultiplier,ManualSpellSelectionChangeCount,SelectedSpellIndex,SelectedSpellName,SpellCastCount,LastSpellName,LastSpellEffectKind,LastSpellManaCost,LastSpellDamageApplied,LastSpellHealingApplied,PlayerClassProfileId,PlayerClassProfileApplyCount,LastPlayerClassProfileSummary,StartingLoadoutProfileId,StartingWeaponName,StartingLoadoutAttackMode,StartingLoadoutSpellName,StartingLoadoutApplyCount,LastStartingLoadoutSummary,PlayerResistanceProfileId,PlayerResistanceWillpower,PlayerShockResistanceBonusFraction,LastDerivedEnemySpellResistanceFraction,PlayerResistanceProfileApplyCount,EnemySpellResistanceFraction,LastEnemySpellIncomingDamage,LastEnemySpellDamagePrevented,LastEnemySpellDamageApplied,LastFeedbackKind,LastFeedbackText";
            marker.DataBoundary =
                "Unity-builder-local HUD feedback diagnostics only; stores configured feedback-path flags and runtime field names but no proof schema changes, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, input logs, user activity logs, full paths, screenshots, or Unity UI assets";
        }

        // Count player respawn gates only; no input replay or mutation payloads.
        private static void AddPlayerRespawnDiagnosticsMarker(
            GameObject root,
            ArenaGrayboxReadinessCounts readiness)
        {
            // Follows the same check-list-to-status pattern, with respawn fields taken from pawn
            // and player-start counts.
            var missingChecks = BuildMissingPlayerRespawnChecks(readiness);
            var marker = root.AddComponent<ArenaGrayboxPlayerRespawnDiagnosticsMarker>();
            marker.Scheme = "arena-graybox-player-respawn-diagnostics-v1";
            marker.Status = missingChecks.Count == 0
                ? "ReadyForPlayerRespawnPlayModeProof"
                : "NeedsPlayerRespawnInspection";
            marker.MissingPlayerRespawnChecks = string.Join(",", missingChecks);
            marker.PlayablePawnRequested = readiness.PlayablePawnRequested;
            marker.PlayablePawnCount = readiness.PlayablePawnCount;
            marker.PlayerStartMarkerCount = readiness.PlayerStartCount;
            marker.RuntimeComponentName = "ArenaGrayboxPlayerController";
            marker.DeathStateConfigured = true;
            marker.RespawnStateConfigured = true;
            // The only respawn flag computed from input. It is true when at least one player start
            // exists, so a level with zero starts records false while the other flags stay true.
            marker.RespawnPointConfigured = readiness.PlayerStartCount > 0;
            marker.HealthRestoreConfigured = true;
            marker.HudFeedbackConfigured = true;
            marker.RuntimeStateFields =
                "IsPlayerDefeated,PlayerDefeatCount,RespawnCount,LastRespawnReason,RespawnPosition,HasRespawnPosition";
            marker.DataBoundary =
                "Unity-builder-local player respawn diagnostics only; stores generated playable counts, respawn readiness flags, and runtime state field names but no proof schema changes, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, input logs, user activity logs, full paths, screenshots, or Unity assets";
        }

        // Count checkpoint gates only; do not add save payloads or level logic.
        private static void AddCheckpointDiagnosticsMarker(
            GameObject root,
            ArenaGrayboxReadinessCounts readiness)
        {
            // Uses the check-list-to-status pattern and copies the gameplay counts that a
            // checkpoint snapshot relates to.
            var missingChecks = BuildMissingCheckpointChecks(readiness);
            var marker = root.AddComponent<ArenaGrayboxCheckpointDiagnosticsMarker>();
            marker.Scheme = "arena-graybox-checkpoint-diagnostics-v1";
            marker.Status = missingChecks.Count == 0
                ? "ReadyForCheckpointPlayModeProof"
                : "NeedsCheckpointInspection";
            marker.MissingCheckpointChecks = string.Join(",", missingChecks);
            marker.PlayablePawnRequested = readiness.PlayablePawnRequested;
            marker.PlayablePawnCount = readiness.PlayablePawnCount;
            marker.PlayerStartMarkerCount = readiness.PlayerStartCount;
            marker.ItemSpawnCount = readiness.ItemSpawnCount;
            marker.LevelTransitionCount = readiness.LevelTransitionCount;
            marker.EntitySpawnCount = readiness.EntitySpawnCount;
            // Combat entities are reported as equal to entity spawns, matching the combat marker.
            marker.CombatEntityCount = readiness.EntitySpawnCount;
            // Checkpoint triggers are reported as one per player start, so a level with 3 starts
            // records 3 triggers.
            marker.CheckpointTriggerCount = readiness.PlayerStartCount;
            marker.RuntimeComponentName = "ArenaGrayboxPlayerController";
            marker.TriggerComponentName = "ArenaGrayboxCheckpointTrigger";
            // Every checkpoint path flag is set true unconditionally; only the check list above
            // can turn the status into an inspection status.
            marker.CheckpointStateConfigured = true;
            marker.CheckpointSnapshotConfigured = true;
            marker.CheckpointSavePathConfigured = true;
            marker.CheckpointLoadPathConfigured = true;
            marker.CheckpointTriggerPathConfigured = true;
            marker.RespawnStateLinked = true;
            marker.HudFeedbackConfigured = true;
            // Field names for checkpoint runtime state, stored as text only; no snapshot contents
            // are written to the marker.
            marker.RuntimeStateFields =
                "LastCheckpointId,CheckpointSaveCount,CheckpointLoadCount,LastCheckpointReason,LastSavedCheckpointSummary,LastLoadedCheckpointSummary,LastCheckpointSnapshot";
            marker.DataBoundary =
                "Unity-builder-local checkpoint diagnostics only; stores generated gameplay counts, checkpoint trigger counts, checkpoint readiness flags, and runtime field names but no proof schema changes, save files, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, input logs, user activity logs, full paths, screenshots, or Unity assets";
        }
    }
}
