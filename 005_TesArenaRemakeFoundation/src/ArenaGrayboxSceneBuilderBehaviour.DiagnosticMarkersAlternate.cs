/*
 * Static helpers that each add one diagnostic marker component to the given root GameObject and
 * fill it from build results: a scheme string, a status, copied counts, fixed tunables,
 * configured-path flags, runtime field names and a fixed data-boundary text. The texture-bridge
 * status compares loader counts against fixed expected values. Most other statuses depend only on
 * whether the matching BuildMissing…Checks helper returns an empty list, and that list is also
 * joined into a comma-separated field. Each call uses AddComponent, so calling a helper twice on
 * the same root leaves two markers of that type. The methods share no state, and none depends on
 * another having run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    public sealed partial class ArenaGrayboxSceneBuilderBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Records the PNG bridge load next to the replacement catalog validation. When bridgeLoad
        /// is null, every copied field falls back to "" or 0, so the marker is still fully
        /// populated. validation is dereferenced unconditionally when the accepted count is stored,
        /// so it must not be null even when bridgeLoad is.
        /// </summary>
        static void AddUnityTextureExportBridgeMarker(
            GameObject root,
            UnityTextureExportBridgeLoad bridgeLoad,
            ArenaReplacementCatalogValidationPlanMetadata validation)
        {
            var marker = root.AddComponent<ArenaGrayboxUnityTextureExportBridgeMarker>();
            marker.Scheme = "arena-unity-texture-export-bridge-binding-v1";
            // The whole || chain is the condition of the outer ?:, and the nested ?: then picks
            // between the two not-ready strings. Null gives "UnityPngBridgeNotConfigured". Any
            // count differing from its fixed value, or fewer Accepted entries than candidates,
            // gives "NeedsUnityPngBridgeInspection". For example, all counts matching but only 15
            // Accepted entries against 16 candidates still yields the inspection status.
            // Short-circuiting means bridgeLoad's counts and validation are never read here when
            // bridgeLoad is null. The voxel image counts and RequiredFilenameCount are not part of
            // this check.
            marker.Status = bridgeLoad == null
                || bridgeLoad.ReplacementCandidateCount != 16
                || bridgeLoad.SetAssetCount != 4
                || bridgeLoad.SetFramePngCount != 16
                || bridgeLoad.FlatImageAssetCount != 8
                || bridgeLoad.FlatImagePngCount != 8
                || bridgeLoad.DependencyOnlyRecordCount != 2
                || bridgeLoad.EnemySpriteRecordCount != 12
                || bridgeLoad.EnemySpriteFramePngCount != 110
                || bridgeLoad.ExpectedUnsupportedMissingCount != 2
                || bridgeLoad.MissingRequiredFilenameCount != 2
                || validation.Entries.Count(entry => entry.Status == "Accepted") < bridgeLoad.ReplacementCandidateCount
                    ? bridgeLoad == null ? "UnityPngBridgeNotConfigured" : "NeedsUnityPngBridgeInspection"
                    : "ReadyForFirstDungeonUnityPngBridgeBindingProof";
            // Each null-conditional read below pairs with ?? so that a missing bridge stores empty
            // strings and zeros instead of leaving the previous component values.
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
            // Repeats the Accepted count used in the status condition. The comparison is an exact,
            // case-sensitive string match, so entries with any other status text are not counted.
            marker.AcceptedReplacementCatalogEntryCount = validation.Entries.Count(entry => entry.Status == "Accepted");
            // DependencyOnlyFilenames is a string, so this is an ordinal, case-sensitive substring
            // search. The == true turns the null produced by a missing bridge into false.
            marker.SourceMifDependencyOnly = bridgeLoad?.DependencyOnlyFilenames.Contains("START.MIF", StringComparison.Ordinal) == true;
            marker.SourceInfDependencyOnly = bridgeLoad?.DependencyOnlyFilenames.Contains("START.INF", StringComparison.Ordinal) == true;
            // Only this flag tracks whether a bridge was supplied. The two flags after it are
            // fixed values set regardless of input.
            marker.UsesUnityReadyPngBridge = bridgeLoad != null;
            marker.RawVaultTouched = false;
            marker.UsesReplacementCatalogProfileForMultiFrameAssets = false;
            marker.DependencyOnlyFilenames = bridgeLoad?.DependencyOnlyFilenames ?? "";
            marker.MissingRequiredFilenames = bridgeLoad?.MissingRequiredFilenames ?? "";
            marker.SelectedSetFramePngs = bridgeLoad?.SelectedSetFramePngs ?? "";
            marker.SelectedVoxelImagePngs = bridgeLoad?.SelectedVoxelImagePngs ?? "";
            marker.SelectedFlatImagePngs = bridgeLoad?.SelectedFlatImagePngs ?? "";
            marker.SelectedEnemySpritePngs = bridgeLoad?.SelectedEnemySpritePngs ?? "";
            // Fixed descriptive text listing what the marker does and does not hold. It is not
            // derived from the data above.
            marker.DataBoundary = "Unity-builder-local PNG bridge metadata only; stores manifest filename/hash, required raw filenames, relative selected PNG paths, and replacement candidate counts but no raw Arena asset bytes, texture pixels, palette RGB values, mesh vertices, input logs, screenshots, save files, or Unity asset bytes";
        }

        /// <summary>
        /// Aggregates per-level audio replacement plans into one marker. An empty list gives zero
        /// counts and an empty filename string.
        /// </summary>
        static void AddReplacementAudioMarker(
            GameObject root,
            IReadOnlyList<ArenaAudioReplacementPlanMetadata> audioReplacementPlans)
        {
            // Materialised once with ToArray so that the three Sum passes and the filename query
            // below reuse the same summaries instead of calling ToSummary again for each pass.
            var summaries = audioReplacementPlans
                .Select(plan => plan.ToSummary())
                .ToArray();
            var marker = root.AddComponent<ArenaGrayboxReplacementAudioMarker>();
            marker.Scheme = "arena-replacement-audio-v1";
            marker.LevelCount = summaries.Length;
            // Counts are totals across all levels. A filename used in several levels contributes
            // to these sums once per entry.
            marker.EntryCount = summaries.Sum(summary => summary.EntryCount);
            marker.ReplacementCount = summaries.Sum(summary => summary.ReplacementCount);
            marker.LocalInstallFallbackInMemoryCount = summaries.Sum(summary => summary.LocalInstallFallbackInMemoryCount);
            // Keeps only entries whose Mode is exactly "Replacement", removes duplicates and sorts
            // them ordinally, so the string does not depend on level order. For example, entries
            // b.voc, a.voc and b.voc give "a.voc,b.voc". Fallback-mode entries never appear here.
            marker.ReplacementFilenames = string.Join(
                ",",
                summaries
                    .SelectMany(summary => summary.Entries)
                    .Where(entry => entry.Mode == "Replacement")
                    .Select(entry => entry.Filename)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(filename => filename, StringComparer.Ordinal));
            marker.DataBoundary = "Unity-builder-local audio replacement metadata only; stores sound filenames, modes, and counts but no audio samples, replacement audio bytes, original Arena asset bytes, full replacement paths, Unity audio assets, or proof schema changes";
        }

        /// <summary>
        /// Summarises whether the generated scene is ready for an editor Play Mode run.
        /// replacementCatalogValidation must be non-null, while a null profileLoad records 0
        /// profile entries.
        /// </summary>
        static void AddPlayableGrayboxReadinessMarker(
            GameObject root,
            ArenaGrayboxReadinessCounts readiness,
            ArenaReplacementCatalogValidationPlanMetadata replacementCatalogValidation,
            ArenaReplacementCatalogProfileLoadPlanMetadata profileLoad,
            int replacementMaterialKeyCount)
        {
            // Computed once and used for the status, the boolean flag and the joined list, so all
            // three always agree. No missing checks joins to "".
            var missingChecks = BuildMissingReadinessChecks(readiness);
            var marker = root.AddComponent<ArenaGrayboxPlayableReadinessMarker>();
            marker.Scheme = "arena-graybox-playable-readiness-v1";
            marker.Status = missingChecks.Count == 0
                ? "ReadyForUnityEditorPlayModeProof"
                : "NeedsGeneratedContentInspection";
            marker.IsSourceSideReadyForEditorPlayMode = missingChecks.Count == 0;
            marker.MissingCriticalChecks = string.Join(",", missingChecks);
            marker.PlayablePawnRequested = readiness.PlayablePawnRequested;
            // Derived from the actual pawn count rather than the request flag, so a requested pawn
            // that was not created shows as requested but not created.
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
            // Accepted and Rejected are counted by exact status text, so entries with any other
            // status are included in the total but in neither sub-count.
            marker.ReplacementCatalogEntryCount = replacementCatalogValidation.Entries.Count;
            marker.ReplacementCatalogAcceptedCount = replacementCatalogValidation.Entries.Count(entry => entry.Status == "Accepted");
            marker.ReplacementCatalogRejectedCount = replacementCatalogValidation.Entries.Count(entry => entry.Status == "Rejected");
            marker.ReplacementProfileEntryCount = profileLoad?.EntryCount ?? 0;
            marker.ReplacementMaterialKeyCount = replacementMaterialKeyCount;
            marker.DataBoundary = "Unity-builder-local readiness metadata only; stores generated object/component counts and sanitized replacement/profile counts, but no proof schema changes, full paths, profile file contents, replacement bytes, original Arena asset bytes, texture pixels/texels, palette RGB values, audio samples, mesh vertices, or Unity material assets";
        }

        /// <summary>
        /// Reports gameplay markers and their trigger colliders for an interaction Play Mode check.
        /// Every collider count is copied from readiness rather than counted in the scene.
        /// </summary>
        static void AddPlayableInteractionDiagnosticsMarker(
            GameObject root,
            ArenaGrayboxReadinessCounts readiness)
        {
            // Sum of the five trigger-bearing marker kinds, without player starts or pawns. For
            // example, 3 doors, 2 items, 1 hazard, 1 transition and 4 entities give 11.
            int totalInteractionTriggerColliderCount =
                readiness.DoorInteractionCount
                + readiness.ItemSpawnCount
                + readiness.TraversalHazardCount
                + readiness.LevelTransitionCount
                + readiness.EntitySpawnCount;
            var missingChecks = BuildMissingInteractionChecks(readiness);
            var marker = root.AddComponent<ArenaGrayboxInteractionDiagnosticsMarker>();
            marker.Scheme = "arena-graybox-interaction-diagnostics-v1";
            marker.Status = missingChecks.Count == 0
                ? "ReadyForInteractionPlayModeProof"
                : "NeedsInteractionInspection";
            marker.MissingInteractionChecks = string.Join(",", missingChecks);
            marker.DoorInteractionCount = readiness.DoorInteractionCount;
            // Doors are recorded as having one solid and one trigger collider each, so both fields
            // equal the door count. Each other kind below is likewise recorded as one trigger per
            // marker.
            marker.DoorSolidColliderCount = readiness.DoorInteractionCount;
            marker.DoorTriggerColliderCount = readiness.DoorInteractionCount;
            marker.ItemSpawnCount = readiness.ItemSpawnCount;
            marker.ItemTriggerColliderCount = readiness.ItemSpawnCount;
            marker.TraversalHazardCount = readiness.TraversalHazardCount;
            marker.HazardTriggerColliderCount = readiness.TraversalHazardCount;
            marker.LevelTransitionCount = readiness.LevelTransitionCount;
            marker.TransitionTriggerColliderCount = readiness.LevelTransitionCount;
            marker.EntitySpawnMarkerCount = readiness.EntitySpawnCount;
            marker.EntityCombatTriggerColliderCount = readiness.EntitySpawnCount;
            marker.PlayerStartMarkerCount = readiness.PlayerStartCount;
            marker.PlayablePawnCount = readiness.PlayablePawnCount;
            marker.TotalInteractionTriggerColliderCount = totalInteractionTriggerColliderCount;
            marker.DataBoundary = "Unity-builder-local interaction diagnostics only; stores generated gameplay marker and trigger counts but no proof schema changes, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, full paths, or Unity assets";
        }

        /// <summary>
        /// Records the player input setup as fixed names and tunables, plus a status from the input
        /// check list. Only the two pawn fields come from readiness.
        /// </summary>
        static void AddPlayerInputDiagnosticsMarker(
            GameObject root,
            ArenaGrayboxReadinessCounts readiness)
        {
            var missingChecks = BuildMissingPlayerInputChecks(readiness);
            var marker = root.AddComponent<ArenaGrayboxPlayerInputDiagnosticsMarker>();
            marker.Scheme = "arena-graybox-player-input-diagnostics-v1";
            marker.Status = missingChecks.Count == 0
                ? "ReadyForPlayerInputPlayModeProof"
                : "NeedsPlayerInputInspection";
            marker.MissingInputChecks = string.Join(",", missingChecks);
            marker.PlayablePawnRequested = readiness.PlayablePawnRequested;
            marker.PlayablePawnCount = readiness.PlayablePawnCount;
            // The axis names are the default axis names of the legacy UnityEngine.Input manager.
            // These fields are recorded values and are not read back from the project's input
            // settings.
            marker.InputBackend = "UnityEngine.Input legacy axes";
            marker.HorizontalAxis = "Horizontal";
            marker.VerticalAxis = "Vertical";
            marker.MouseXAxis = "Mouse X";
            marker.MouseYAxis = "Mouse Y";
            // KeyCode enum names are stored as text, so this stores "E".
            marker.InteractionKey = KeyCode.E.ToString();
            // Literal tunables recorded as numbers: speed and gravity in units per second, and
            // controller height, radius and centre, camera height and interaction range in scene
            // units. Gravity is negative, meaning downward.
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
            // Evaluated from the axis names assigned just above, so those assignments must stay
            // before it. With the current non-blank literals, both this flag and the look flag are
            // true.
            marker.MovementAxesConfigured = !string.IsNullOrWhiteSpace(marker.HorizontalAxis)
                && !string.IsNullOrWhiteSpace(marker.VerticalAxis);
            marker.LookAxesConfigured = !string.IsNullOrWhiteSpace(marker.MouseXAxis)
                && !string.IsNullOrWhiteSpace(marker.MouseYAxis);
            // These path flags are set to true unconditionally rather than derived from the scene.
            marker.CharacterControllerConfigured = true;
            marker.CameraConfigured = true;
            marker.RaycastInteractionConfigured = true;
            marker.TriggerItemPickupConfigured = true;
            marker.TriggerHazardDamageConfigured = true;
            marker.TriggerTransitionTrackingConfigured = true;
            marker.RaycastCombatConfigured = true;
            // A comma-separated list of runtime field names on the player, stored as text with no
            // values.
            marker.RuntimeStateFields = "Health,CollectedItemCount,LastTransitionId,DefeatedEntityCount,LastCombatEntityId";
            marker.DataBoundary = "Unity-builder-local player/input diagnostics only; stores generated player input names, gameplay tunables, and configured interaction-path flags but no proof schema changes, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, full paths, or Unity assets";
        }

        /// <summary>
        /// Records combat counts, default tunables and the spellbook summary. Entity marker, combat
        /// entity and combat trigger counts all copy EntitySpawnCount, recording one combat entity
        /// and one trigger per spawn marker.
        /// </summary>
        static void AddCombatDiagnosticsMarker(
            GameObject root,
            ArenaGrayboxReadinessCounts readiness)
        {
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
            // Fixed defaults. For example, a 15 damage attack against 30 max health defeats an
            // entity in two unmodified hits.
            marker.CombatEntityDefaultMaxHealth = 30f;
            marker.PlayerAttackDamage = 15f;
            // Names and multipliers are parallel comma lists whose length must match
            // AttackModeCount. With base damage 15, Slash deals 15, Thrust 12.75 and Chop 18.
            marker.AttackModeCount = 3;
            marker.AttackModeNames = "Slash,Thrust,Chop";
            marker.AttackModeDamageMultipliers = "1.0,0.85,1.2";
            marker.AttackModeDamageConfigured = true;
            // Key names are stored as KeyCode enum text: "Tab", "Q" and "R".
            marker.AttackModeCycleKey = KeyCode.Tab.ToString();
            marker.SpellCastKey = KeyCode.Q.ToString();
            marker.SpellCycleKey = KeyCode.R.ToString();
            marker.ManualCombatControlsConfigured = true;
            // Name, kind, mana cost and damage are literals here, while the component count and
            // summary are read from ArenaGrayboxPlayerController.DefaultProofSpell. Editing the
            // default spell therefore changes only those two fields.
            marker.ProofSpellName = "Fire Dart";
            marker.ProofSpellEffectKind = "FireDamage";
            marker.ProofSpellManaCost = 8f;
            marker.ProofSpellDamage = 6f;
            marker.ProofSpellComponentCount = ArenaGrayboxPlayerController.DefaultProofSpell.ComponentCount;
            marker.ProofSpellComponentSummary = ArenaGrayboxPlayerController.DefaultProofSpell.ComponentSummary;
            marker.ProofSpellUsesComponentDefinition = true;
            // Spellbook size and names come from the controller's static defaults. The
            // component-kind list below is a separate literal.
            marker.SpellbookSpellCount = ArenaGrayboxPlayerController.DefaultSpellbook.Length;
            marker.SpellbookSpellNames = ArenaGrayboxPlayerController.DefaultSpellbookSummary;
            marker.SpellbookComponentKinds = "FireDamage,FrostDamage,ShockDamage,HealHealth";
            marker.SpellbookConfigured = true;
            marker.ProofSpellConfigured = true;
            marker.CombatEntityContactDamagePerSecond = 6f;
            marker.RaycastCombatConfigured = true;
            marker.ContactDamageConfigured = true;
            marker.DefeatStateConfigured = true;
            // A long comma-separated list of runtime field names, covering attack modes, spells,
            // class profile, starting loadout and resistance state. It is stored only as text.
            marker.RuntimeStateFields = "DefeatedEntityCount,LastCombatEntityId,CurrentAttackMode,LastAttackMode,LastAttackDamageApplied,LastAttackDamageMultiplier,ManualAttackModeChangeCount,ManualSpellSelectionChangeCount,ManualSpellCastAttemptCount,ManualSpellCastSuccessCount,LastManualControlKind,Mana,MaxMana,SelectedSpellIndex,SelectedSpellName,SpellCastCount,LastSpellName,LastSpellEffectKind,LastSpellManaCost,LastSpellDamageApplied,LastSpellHealingApplied,LastSpellMagnitude,LastSpellComponentSummary,PlayerClassProfileId,PlayerClassProfileApplyCount,LastPlayerClassProfileSummary,StartingLoadoutProfileId,StartingWeaponName,StartingLoadoutAttackMode,StartingLoadoutSpellName,StartingLoadoutApplyCount,LastStartingLoadoutSummary,PlayerResistanceProfileId,PlayerResistanceWillpower,PlayerShockResistanceBonusFraction,LastDerivedEnemySpellResistanceFraction,PlayerResistanceProfileApplyCount,EnemySpellResistanceFraction,LastEnemySpellIncomingDamage,LastEnemySpellDamagePrevented,LastEnemySpellDamageApplied";
            marker.DataBoundary = "Unity-builder-local combat diagnostics only; stores generated entity/combat counts, default numeric tunables, and configured combat-path flags but no proof schema changes, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, input logs, user activity logs, full paths, or Unity assets";
        }

        /// <summary>
        /// Records which HUD feedback paths are set up. Aside from the status, only the pawn,
        /// player start and entity counts come from readiness, and every feedback flag is set to
        /// true.
        /// </summary>
        static void AddHudFeedbackDiagnosticsMarker(
            GameObject root,
            ArenaGrayboxReadinessCounts readiness)
        {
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
            // nameof keeps this string in step with the type name if ArenaGrayboxHudFeedbackState
            // is renamed.
            marker.RuntimeComponentName = nameof(ArenaGrayboxHudFeedbackState);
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
            marker.RuntimeStateFields = "Health,MaxHealth,Mana,MaxMana,IsPlayerDefeated,PlayerDefeatCount,RespawnCount,LastRespawnReason,CollectedItemCount,DefeatedEntityCount,LastTransitionId,LastCombatEntityId,CurrentAttackMode,LastAttackMode,LastAttackDamageApplied,LastAttackDamageMultiplier,ManualSpellSelectionChangeCount,SelectedSpellIndex,SelectedSpellName,SpellCastCount,LastSpellName,LastSpellEffectKind,LastSpellManaCost,LastSpellDamageApplied,LastSpellHealingApplied,PlayerClassProfileId,PlayerClassProfileApplyCount,LastPlayerClassProfileSummary,StartingLoadoutProfileId,StartingWeaponName,StartingLoadoutAttackMode,StartingLoadoutSpellName,StartingLoadoutApplyCount,LastStartingLoadoutSummary,PlayerResistanceProfileId,PlayerResistanceWillpower,PlayerShockResistanceBonusFraction,LastDerivedEnemySpellResistanceFraction,PlayerResistanceProfileApplyCount,EnemySpellResistanceFraction,LastEnemySpellIncomingDamage,LastEnemySpellDamagePrevented,LastEnemySpellDamageApplied,LastFeedbackKind,LastFeedbackText";
            marker.DataBoundary = "Unity-builder-local HUD feedback diagnostics only; stores configured feedback-path flags and runtime field names but no proof schema changes, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, input logs, user activity logs, full paths, screenshots, or Unity UI assets";
        }

        /// <summary>
        /// Records death and respawn setup for the player controller.
        /// </summary>
        static void AddPlayerRespawnDiagnosticsMarker(
            GameObject root,
            ArenaGrayboxReadinessCounts readiness)
        {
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
            marker.RuntimeComponentName = nameof(ArenaGrayboxPlayerController);
            marker.DeathStateConfigured = true;
            marker.RespawnStateConfigured = true;
            // Of the flags here, only this one comes from the scene: it is true when at least one
            // player start marker exists, because a start marker serves as the respawn point.
            // Every other flag is set to true.
            marker.RespawnPointConfigured = readiness.PlayerStartCount > 0;
            marker.HealthRestoreConfigured = true;
            marker.HudFeedbackConfigured = true;
            marker.RuntimeStateFields = "IsPlayerDefeated,PlayerDefeatCount,RespawnCount,LastRespawnReason,RespawnPosition,HasRespawnPosition";
            marker.DataBoundary = "Unity-builder-local player respawn diagnostics only; stores generated playable counts, respawn readiness flags, and runtime state field names but no proof schema changes, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, input logs, user activity logs, full paths, screenshots, or Unity assets";
        }

        /// <summary>
        /// Records checkpoint save, load and trigger setup against the player controller and the
        /// checkpoint trigger component.
        /// </summary>
        static void AddCheckpointDiagnosticsMarker(
            GameObject root,
            ArenaGrayboxReadinessCounts readiness)
        {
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
            // Combat entity count mirrors the entity spawn count, and the checkpoint trigger count
            // mirrors the player start count, recording one checkpoint trigger per start marker.
            marker.CombatEntityCount = readiness.EntitySpawnCount;
            marker.CheckpointTriggerCount = readiness.PlayerStartCount;
            marker.RuntimeComponentName = nameof(ArenaGrayboxPlayerController);
            // Both component names use nameof, so renaming either type updates these strings.
            marker.TriggerComponentName = nameof(ArenaGrayboxCheckpointTrigger);
            // These checkpoint and linkage flags are fixed true values and are not checked against
            // the scene.
            marker.CheckpointStateConfigured = true;
            marker.CheckpointSnapshotConfigured = true;
            marker.CheckpointSavePathConfigured = true;
            marker.CheckpointLoadPathConfigured = true;
            marker.CheckpointTriggerPathConfigured = true;
            marker.RespawnStateLinked = true;
            marker.HudFeedbackConfigured = true;
            marker.RuntimeStateFields = "LastCheckpointId,CheckpointSaveCount,CheckpointLoadCount,LastCheckpointReason,LastSavedCheckpointSummary,LastLoadedCheckpointSummary,LastCheckpointSnapshot";
            marker.DataBoundary = "Unity-builder-local checkpoint diagnostics only; stores generated gameplay counts, checkpoint trigger counts, checkpoint readiness flags, and runtime field names but no proof schema changes, save files, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, input logs, user activity logs, full paths, screenshots, or Unity assets";
        }
    }
}
