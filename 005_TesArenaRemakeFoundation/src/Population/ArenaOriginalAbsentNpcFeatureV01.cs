/*
 * Lists twelve NPC features, from citizen schedules to offense severity stacking, as plain named
 * values.
 */
namespace TesArenaRemake.Foundation.Population;

public enum ArenaOriginalAbsentNpcFeatureV01
{
    CitizenSchedule,
    CitizenPersistentLifecycleRecord,
    ServiceNpcAttackability,
    Surrender,
    Arrest,
    SubmitResistCancel,
    Fine,
    Jail,
    Confiscation,
    CrimeReputation,
    PersistentWantedState,
    OffenseSeverityStacking
}
