/*
 * Groups the location and transition graphs, the reciprocity report, the two orphan reports and
 * the atlas review index into one record.
 */
using System.Text.Json;

namespace TesArenaRemake.Foundation
{
    public sealed record ArenaCompleteWorldGraphCompilationV01(
        ArenaCompleteWorldLocationGraphV01 LocationGraph,
        ArenaCompleteTransitionGraphV01 TransitionGraph,
        ArenaTransitionReciprocityReportV01 Reciprocity,
        ArenaOrphanMapReportV01 OrphanMaps,
        ArenaOrphanTransitionReportV01 OrphanTransitions,
        ArenaAtlasReviewIndexV01 ReviewIndex);
}
