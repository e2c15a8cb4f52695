/*
 * Describes one run of the V02 importer: which MIF and original folder to read, the hashes those
 * files are pinned to, how flats and MAP1 assets are classified and turned into transitions, and
 * what the finished package must contain. The constructor takes the inputs that always matter. The
 * init members shape identity and checks and are left empty or false when not set. The importer
 * reads every member while it builds, and reads the pins and required kinds before it returns a
 * package.
 */
using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Generic request of the V02 map importer: the original files and pinned hashes to import
    /// from, how entities and transitions are classified, and what the package must contain. The
    /// settable members default to empty values and are meant to be set in an object initializer.
    /// </summary>
    public sealed class ArenaNormalizedMapImportRequestV02
    {
        public ArenaNormalizedMapImportRequestV02(
            string arenaDirectory,
            string mapId,
            string displayName,
            string presentationStateStatus,
            string mifName,
            string expectedMifSha256,
            string expectedGlobalBsaSha256,
            IReadOnlyList<ArenaNormalizedSourceExpectation> supportingTableExpectations,
            ArenaNormalizedEntityClassificationProfile classificationProfile,
            IReadOnlyList<ArenaNormalizedTransitionRule> transitionRules)
        {
            // Directory, map id, MIF name and classification profile are required and throw on
            // null. Display name, presentation status and both pinned hashes fall back to empty
            // strings, and the two lists fall back to empty arrays, so the importer never sees
            // null for them. An empty expected hash turns the matching hash check off.
            ArenaDirectory = arenaDirectory ?? throw new ArgumentNullException(nameof(arenaDirectory));
            MapId = mapId ?? throw new ArgumentNullException(nameof(mapId));
            DisplayName = displayName ?? "";
            PresentationStateStatus = presentationStateStatus ?? "";
            MifName = mifName ?? throw new ArgumentNullException(nameof(mifName));
            ExpectedMifSha256 = expectedMifSha256 ?? "";
            ExpectedGlobalBsaSha256 = expectedGlobalBsaSha256 ?? "";
            SupportingTableExpectations = supportingTableExpectations ?? Array.Empty<ArenaNormalizedSourceExpectation>();
            ClassificationProfile = classificationProfile ?? throw new ArgumentNullException(nameof(classificationProfile));
            TransitionRules = transitionRules ?? Array.Empty<ArenaNormalizedTransitionRule>();
        }

        public string ArenaDirectory { get; }
        public string MapId { get; }
        public string DisplayName { get; }
        public string PresentationStateStatus { get; }
        public string MifName { get; }
        public string ExpectedMifSha256 { get; }
        public string ExpectedGlobalBsaSha256 { get; }
        public IReadOnlyList<ArenaNormalizedSourceExpectation> SupportingTableExpectations { get; }
        public ArenaNormalizedEntityClassificationProfile ClassificationProfile { get; }
        public IReadOnlyList<ArenaNormalizedTransitionRule> TransitionRules { get; }

        /// <summary>
        /// These init members default to empty strings, false or empty arrays.
        /// EncounterEnvironmentProfile alone defaults to null, and the importer replaces null with
        /// a profile built from 0.
        /// </summary>
        public string SourceKind { get; init; } = "";
        public string MapFamily { get; init; } = "";
        public string LootTableReference { get; init; } = "";
        public ArenaNormalizedEncounterEnvironmentProfileV01 EncounterEnvironmentProfile { get; init; }
        /// <summary>
        /// When set, an import whose MIF start points and player-start flats give no player start
        /// anchor is refused. When off, the subcell below is used only by the start points that
        /// exist.
        /// </summary>
        public bool RequirePlayerStart { get; init; }
        public bool PreservePlayerStartSubcell { get; init; }
        /// <summary>
        /// Each kind listed here must appear, compared ordinally and so case-sensitively, among the
        /// level transitions or entrances and exits of the built package, or the import throws.
        /// </summary>
        public IReadOnlyList<string> RequiredTransitionKinds { get; init; } = Array.Empty<string>();
        /// <summary>
        /// When empty, transitions made from transition rules get the ONE_WAY reciprocity policy.
        /// Otherwise this text becomes their reciprocity policy as given.
        /// </summary>
        public string TransitionCertification { get; init; } = "";
        public IReadOnlyList<ArenaNormalizedUnresolvedField> AdditionalUnresolvedFields { get; init; } = Array.Empty<ArenaNormalizedUnresolvedField>();
    }
}
