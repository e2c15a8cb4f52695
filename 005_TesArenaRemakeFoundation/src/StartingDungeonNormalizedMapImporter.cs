/*
 * Adapts the generic normalized map importer to the fixed starting dungeon. ToGenericRequest turns
 * the caller's request into a V02 request with fixed display text, the expected INF as a
 * supporting table, a monster, asset and chest classification profile, a GATE.IMG exit transition
 * and flags that demand a player start. Import and ImportFromSession run that request through
 * ArenaNormalizedMapImporterV02. WriteArtifacts writes the resulting package under fixed
 * STARTING_DUNGEON file names, so any change to these settings affects every import made through
 * this class.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace TesArenaRemake.Foundation
{
    public static class StartingDungeonNormalizedMapImporter
    {
        public const string SchemaId = "ARENA_NORMALIZED_MAP_PACKAGE_SCHEMA_V01";
        public const string DecoderId = "TES_ARENA_FOUNDATION_NORMALIZED_MAP_IMPORTER_V02";
        public const string StartingDungeonMapId = "ARENA-MAP-STARTING-DUNGEON-0001";

        /// <summary>
        /// Both arrays are the same instances held by ArenaNormalizedMapImporterV02, because
        /// assigning an array copies only its reference. Writing an element here changes the
        /// generic importer's values too.
        /// </summary>
        public static readonly int[] RaisedInteriorHeightsArenaUnits =
            ArenaNormalizedMapImporterV02.RaisedInteriorHeightsArenaUnits;

        public static readonly int[] RaisedInteriorThicknessesArenaUnits =
            ArenaNormalizedMapImporterV02.RaisedInteriorThicknessesArenaUnits;

        /// <summary>
        /// These monster sprite asset ids are passed to the classification profile; RAT.DFA is also
        /// the only actor record asset.
        /// </summary>
        private static readonly string[] MonsterAssetIds =
        {
            "RAT.DFA", "GOBLIN.DFA", "LIZRDMAN.DFA", "WOLF.DFA", "SNOWWOLF.DFA",
            "ORC.DFA", "SKELETON.DFA", "OGRE.DFA", "SPIDER.DFA", "GHOUL.DFA",
            "HELLHOUN.DFA", "GHOST.DFA", "ZOMBIE.DFA", "TROLL.DFA", "WRAITH.DFA",
            "BEHOLDER.DFA", "ICEGOLEM.DFA", "STONEGOL.DFA", "IRONGOLE.DFA",
            "FIREDAEM.DFA", "MEDUSA.DFA", "VAMPIRE.DFA", "LICH.DFA"
        };

        /// <summary>
        /// The caller's request supplies the directory, map id, MIF name and expected hashes;
        /// everything else is fixed here. Only one supporting table is checked: the INF named in
        /// the request.
        /// </summary>
        public static ArenaNormalizedMapImportRequestV02 ToGenericRequest(
            ArenaNormalizedMapImportRequest request)
        {
            return new ArenaNormalizedMapImportRequestV02(
                request.ArenaDirectory,
                request.MapId,
                displayName: "Arena Starting Dungeon — Importer Validation V01",
                presentationStateStatus: "V02_PRESENTATION_EXTENSION",
                mifName: request.MifName,
                expectedMifSha256: request.ExpectedMifSha256,
                expectedGlobalBsaSha256: request.ExpectedGlobalBsaSha256,
                supportingTableExpectations: new[]
                {
                    new ArenaNormalizedSourceExpectation(
                        request.ExpectedInfName,
                        request.ExpectedInfSha256,
                        "SUPPORTING_TABLE")
                },
                classificationProfile: new ArenaNormalizedEntityClassificationProfile(
                    MonsterAssetIds,
                    assetIds: new[] { "EQUIPMEN.IMG" },
                    chestTriggerLabels: new[] { "TREASRE", "CHEST" },
                    playerStartIds: Array.Empty<string>(),
                    actorRecordAssets: new[] { "RAT.DFA" }),
                transitionRules: new[]
                {
                    new ArenaNormalizedTransitionRule(
                        "GATE.IMG",
                        "DUNGEON_EXIT",
                        "ARENA-STARTING-DUNGEON-SHIFT-GATE-HOMELAND-DESTINATION-V01", "exact Arena 1.07 packed homeland-province/source-slot destination consumed by GATE.IMG")
                })
            {
                // These settings make a player start mandatory with its subcell kept, and require
                // a DUNGEON_EXIT transition, which the GATE.IMG rule above supplies. No extra
                // unresolved fields are added.
                SourceKind = "FIXED_MAP",
                MapFamily = "FIXED_STARTING_DUNGEON",
                LootTableReference = "ARENA-LOOT-ZONE-3-DUNGEON-V01",
                EncounterEnvironmentProfile = ArenaNormalizedEncounterEnvironmentProfilesV01.DungeonMode3(),
                RequirePlayerStart = true,
                PreservePlayerStartSubcell = true,
                RequiredTransitionKinds = new[] { "DUNGEON_EXIT" },
                TransitionCertification = "PASS_SHIFT_GATE_DESTINATION_ALGORITHM_RESOLVED",
                AdditionalUnresolvedFields = Array.Empty<ArenaNormalizedUnresolvedField>()
            };
        }

        public static ArenaNormalizedMapPackage Import(ArenaNormalizedMapImportRequest request)
            => ArenaNormalizedMapImporterV02.Import(ToGenericRequest(request));

        /// <summary>
        /// Uses the same conversion as Import, but reads sources through the supplied session.
        /// </summary>
        public static ArenaNormalizedMapPackage ImportFromSession(
            ArenaNormalizedMapImportRequest request,
            IArenaSourceSession sourceSession)
            => ArenaNormalizedMapImporterV02.ImportFromSession(ToGenericRequest(request), sourceSession);

        /// <summary>
        /// Fixes the nine artifact file names for the package; writing and formatting are left to
        /// the generic importer.
        /// </summary>
        public static ArenaNormalizedMapArtifactSet WriteArtifacts(
            ArenaNormalizedMapPackage package,
            string outputDirectory)
            => ArenaNormalizedMapImporterV02.WriteArtifacts(
                package,
                outputDirectory,
                new ArenaNormalizedMapArtifactNaming(
                    "STARTING_DUNGEON_SOURCE_DESCRIPTOR_V01.json",
                    "STARTING_DUNGEON_NORMALIZED_MAP_V01.json",
                    "STARTING_DUNGEON_CELL_REGISTRY_V01.jsonl",
                    "STARTING_DUNGEON_TOPOLOGY_GRAPH_V01.json",
                    "STARTING_DUNGEON_SURFACE_BINDINGS_V01.jsonl",
                    "STARTING_DUNGEON_DOOR_REGISTRY_V01.jsonl",
                    "STARTING_DUNGEON_TRANSITION_REGISTRY_V01.json",
                    "STARTING_DUNGEON_RUNTIME_ANCHORS_V01.jsonl",
                    "STARTING_DUNGEON_UNRESOLVED_FIELDS_V01.jsonl"));

        /// <summary>
        /// Passes straight through to the generic importer's canonical serializer.
        /// </summary>
        public static string SerializeCanonical<T>(T value)
            => ArenaNormalizedMapImporterV02.SerializeCanonical(value);
    }
}
