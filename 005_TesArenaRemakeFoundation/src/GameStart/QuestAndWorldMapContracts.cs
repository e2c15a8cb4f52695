namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Mouse is a separate slot beside the primary and secondary bindings.
/// </summary>
public enum ArenaInputBindingSlotV01 { Primary, Secondary, Mouse }

/// <summary>
/// These attack intents map to the five attack intent values, in a different order.
/// </summary>
public enum ArenaInputIntentV01
{
    MoveForward,
    MoveBackward,
    StrafeLeft,
    StrafeRight,
    TurnLeft,
    TurnRight,
    Look,
    Interact,
    ReadySheath,
    AttackCenterOrThrust,
    AttackLeftToRight,
    AttackRightToLeft,
    AttackHighToLow,
    AttackLowToHigh,
    CastSpell,
    Inventory,
    CharacterSheet,
    Spellbook,
    Automap,
    Journal,
    Rest,
    Save,
    Load,
    MenuBack,
    MenuConfirm,
    Pause,
    /// <summary>
    /// The look axes follow Pause, apart from the combined Look intent, so inserting here renumbers
    /// them.
    /// </summary>
    LookX,
    LookY,
    Jump,
    SecondaryAction,
    UseItem,
    WorldMap,
    QuickSave,
    QuickLoad,
    ToggleStealMode,
    IncreaseMovementSpeed,
    DecreaseMovementSpeed,
    MaximumMovementSpeedOverride,
    NextWeapon,
    PreviousWeapon,
    NextSpell,
    PreviousSpell,
    Bargain,
    Inspect,
}

/// <summary>
/// Implicit values start at zero, so the main quest is the default family.
/// </summary>
public enum ArenaQuestFamilyV01
{
    MainQuest,
    MainQuestLead,
    Palace,
    TavernWork,
    Rumor,
    Artifact,
}

/// <summary>
/// Rumored is last, not first, so inserting a lifecycle state shifts its value.
/// </summary>
public enum ArenaQuestLifecycleV01
{
    Unavailable,
    Offered,
    Declined,
    Active,
    Completed,
    Failed,
    Expired,
    Cancelled,
    Rumored,
}

/// <summary>
/// Event kinds are implicit and append-only, so saved values stay valid only while this order
/// holds.
/// </summary>
public enum ArenaQuestEventKindV01
{
    PlayerExitedStartingDungeon,
    PlayerLevelAdvanced,
    PlayerEnteredLocation,
    PlayerEnteredMap,
    PlayerEnteredLevel,
    PlayerInteractedWithRole,
    QuestDialogueChoice,
    PlayerOpenedContainer,
    PlayerAcquiredItem,
    PlayerLostItem,
    PlayerDefeatedActor,
    PlayerUsedDoor,
    PlayerRested,
    PlayerTraveled,
    WorldTimeAdvanced,
    RandomEncounterCheck,
    PlayerRequestedTravel,
    CinematicCompleted,
    PlayerActivatedJewelOfFire,
    PlayerInteractedWithGeneratedQuestGiver,
    GeneratedQuestOffered,
    GeneratedQuestObjectiveCompleted,
    GeneratedQuestTurnedIn,
    ArtifactRumorDiscovered,
    PlayerInteractedWithArtifactInformant,
}
