namespace TesArenaRemake.Foundation.GameStart
{
// Duplicate copy left out of the build; the built copy is in ArenaGameStartCharacterCreation.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
    /// <summary>
    /// Each value is set explicitly, so renumbering or reusing one changes the meaning of any
    /// number already stored or compared.
    /// </summary>
    public enum ArenaGameStartScreenV01
    {
        Startup = 0,
        BlackBootstrap = 1,
        OpeningAnimation = 2,
        OpeningFadeToBlack = 3,
        TitleFadeIn = 4,
        TitleHold = 5,
        TitleFadeToBlack = 6,
        Quote = 7,
        HistoricalScrollOpen = 8,
        HistoricalPageSequence = 9,
        HistoricalScrollClose = 10,
        MainMenu = 11,
        Settings = 12,
        NewGameScrollOpen = 13,
        NewGameStory = 14,
        NewGameScrollClose = 15,
        ClassPath = 16,
        QuestionnaireInstructions = 17,
        Questionnaire = 18,
        QuestionnaireResult = 19,
        DirectClass = 20,
        ClassConfirmation = 21,
        Name = 22,
        Sex = 23,
        Race = 24,
        ProvinceConfirmation = 25,
        RaceNarrative = 26,
        Attributes = 27,
        BonusPointAllocation = 28,
        StatisticsChoice = 29,
        AppearanceInstructions = 30,
        Portrait = 31,
        Confirmation = 32,
        PrisonVision = 33,
        PrisonVisionFadeToBlack = 34,
        Transition = 35,
        Gameplay = 36,
        RaceMapSelect = 37,
        RaceProvinceInformation = 38,
        RaceProvinceConfirmation = 39,
        RaceLorePage = 40,
        RaceClassGuidancePage = 41,
        RaceFinalMessage = 42,
        RaceCommit = 43,
        RaceTransitionToAttributes = 44,
    }
#endif
// Duplicate copy left out of the build; the built copy is in ArenaGameplayInputStateMachineV03.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
    /// <summary>
    /// GameplayLookCaptured is 0, so a field that is never assigned reads as this state.
    /// </summary>
    public enum ArenaGameplayInputStateV03
    {
        GameplayLookCaptured = 0,
        UiPointerReleased = 1,
        TransitionInputLocked = 2,
        CinematicInput = 3,
        Paused = 4,
        Dead = 5,
        GameplayCursorZones = 6,
    }
#endif
    /// <summary>
    /// RandomSelector is the only member and is 0, so a default-initialized field already holds it.
    /// </summary>
    public enum ArenaGeneratedQuestAdmissionV01
    {
        RandomSelector = 0,
        Admissible,
    }
    /// <summary>
    /// None is 0, so an unset field reads as no objective rather than a real kind.
    /// </summary>
    public enum ArenaGeneratedQuestObjectiveKindV01
    {
        None = 0,
        DeliverToTargetBuilding = 1,
        RetrieveFromTargetBuilding = 2,
        EscortToTargetBuilding = 3,
        CaptureTargetActor = 4,
        RescueTargetActor = 5,
        DefeatTargetActor = 6,
        InformationIndividual,
        RescueIndividual,
        TrackIndividual,
        MagicMisassignmentGuard,
        CaptureCreature,
        RescueNpc,
        ObjectiveTargetNpc,
        ObjectiveTargetHumanoid,
        KillNpc,
        DialogueNpc,
        DeliverItem,
        DefeatRequestedPerson,
    }
    /// <summary>
    /// None is 0, so an unset field reads as no phase.
    /// </summary>
    public enum ArenaGeneratedQuestObjectivePhaseV01
    {
        None = 0,
        TargetPending = 1,
        ReturnToOrigin = 2,
        Completed = 3,
    }
}
