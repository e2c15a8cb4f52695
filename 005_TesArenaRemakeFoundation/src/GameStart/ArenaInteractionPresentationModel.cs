/*
 * Enums for generated quests: how a quest is admitted, what its objective is, and its phase from
 * target pending to return and completion. The explicit values keep stored numbers fixed if
 * members move, and an unset field reads as None.
 */
using TesArenaRemake.Foundation.Mobility;

namespace TesArenaRemake.Foundation.GameStart
{
    public enum ArenaGeneratedQuestAdmissionV01
    {
        RandomSelector = 0
    }

    public enum ArenaGeneratedQuestObjectiveKindV01
    {
        None = 0,
        DeliverToTargetBuilding = 1,
        RetrieveFromTargetBuilding = 2,
        EscortToTargetBuilding = 3,
        CaptureTargetActor = 4,
        RescueTargetActor = 5,
        DefeatTargetActor = 6
    }

    public enum ArenaGeneratedQuestObjectivePhaseV01
    {
        None = 0,
        TargetPending = 1,
        ReturnToOrigin = 2,
        Completed = 3
    }
}
