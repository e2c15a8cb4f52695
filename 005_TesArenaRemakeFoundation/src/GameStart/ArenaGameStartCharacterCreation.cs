
namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// Game start screens from boot through character creation to gameplay.
    /// </summary>
    public enum ArenaGameStartScreenV01
    {
        Startup,
        BlackBootstrap,
        OpeningAnimation,
        OpeningFadeToBlack,
        TitleFadeIn,
        TitleHold,
        TitleFadeToBlack,
        Quote,
        HistoricalScrollOpen,
        HistoricalPageSequence,
        HistoricalScrollClose,
        MainMenu,
        Settings,
        NewGameScrollOpen,
        NewGameStory,
        NewGameScrollClose,
        ClassPath,
        QuestionnaireInstructions,
        Questionnaire,
        QuestionnaireResult,
        DirectClass,
        ClassConfirmation,
        Name,
        Sex,
        Race,
        ProvinceConfirmation,
        RaceNarrative,
        Attributes,
        BonusPointAllocation,
        StatisticsChoice,
        AppearanceInstructions,
        Portrait,
        Confirmation,
        PrisonVision,
        PrisonVisionFadeToBlack,
        /// <summary>
        /// Race selection substeps sit after Gameplay, so the member order here does not follow the
        /// flow.
        /// </summary>
        Transition,
        Gameplay,
        /// <summary>
        /// Without explicit values, adding or moving a member renumbers those after it.
        /// </summary>
        RaceMapSelect,
        RaceProvinceInformation,
        RaceProvinceConfirmation,
        RaceLorePage,
        RaceClassGuidancePage,
        RaceFinalMessage,
        RaceCommit,
        RaceTransitionToAttributes,
        /// <summary>
        /// Screens of the game shell (launcher, menus, cinematics, gameplay panels), after the 45 above so
        /// their values stay as they were.
        /// </summary>
        AddictionChoiceV07,
        AddictionDiceV07,
        AddictionResultV07,
        Appearance,
        AppearanceAdjustment,
        AppearanceSelection,
        AppearanceSelectionV07,
        Attribute,
        AttributeAdjustment,
        AttributeAllocationV07,
        AttributeBudget,
        AttributeGeneration,
        AttributesAllocation,
        BrandingIntro,
        BrandingStill,
        BrandingTransition,
        CharacterCreationAttributes,
        CharacterCreationClassChoice,
        CharacterCreationClassPath,
        CharacterCreationConfirm,
        CharacterCreationDerivedPreview,
        CharacterCreationHandoff,
        CharacterCreationIdentityPreview,
        CharacterCreationName,
        CharacterCreationPreview,
        CharacterCreationQuestionnaire,
        CharacterCreationQuestionnaireResult,
        CharacterCreationRace,
        CharacterName,
        CharacterNameV07,
        CharacterResultV07,
        Cinematic,
        Class,
        ClassConfirmationV07,
        ClassMethod,
        ClassMethodGeneratedInstruction,
        ClassMethodInstruction,
        ClassPathSelection,
        ClassQuestionnaire,
        ClassQuestionnaireResult,
        ClassRecommendation,
        ClassicCharacterCreationV01,
        ClassicSettingsLauncher,
        ClassicWorldV01,
        ClassificationMethod,
        ClassificationQuestionnaireV07,
        ClimateStage,
        ConfirmClassV07,
        ConfirmationRows,
        ControlProfile,
        Derived,
        DerivedReview,
        DerivedStatistics,
        DirectCinematicLoading,
        DirectClassConfirmation,
        DirectClassSelection,
        DosShell,
        DungeonActivation,
        DungeonPreparing,
        EnterThyName,
        EnteringDungeon,
        FinalConfirmation,
        FinalQuestionResult,
        FinalRaceConfirmationV07,
        FinalTransitionV07,
        GameLoading,
        GameQuote,
        GameStartPrisonVision,
        GameStartPrisonVisionFadeToBlack,
        GameplayPauseOverlay,
        GameplayTransition,
        Gender,
        GenderSelection,
        GenderSelectionV07,
        HistoricalPageV07,
        HistoricalScrollCloseV07,
        HistoricalScrollOpenV07,
        HistoricalScrollPageSequence,
        InGame,
        Intro,
        LauncherResolution,
        LegacyOptions,
        LoadPreparation,
        Loading,
        LoginCredits,
        MapPortEntry,
        MapTransitionBlockedV01,
        Menu,
        MethodOpenV07,
        MethodSelectionV07,
        NameEntry,
        NewGameCloseV01,
        NewGameIntroduction,
        NewGamePresenter,
        NewGamePresenterExit,
        NewGameStoryV01,
        OpeningAnimationV07,
        OpeningAudioV07,
        OpeningFadeOutV07,
        OpeningNarrative1,
        OpeningNarrative2,
        Origin,
        PauseMenu,
        PlayableGame,
        PlayableRuntime,
        Playing,
        PresenterDuration,
        PresenterToIntro,
        PressAnyKey,
        ProceduralAttributeAllocationV07,
        ProceduralAttributeTransitionV07,
        Product,
        Proposed,
        Provenance,
        ProvinceStage,
        PublisherBrand,
        PublisherToQuote,
        QuoteOpeningV07,
        RaceAudienceQuestion,
        RaceInformation,
        RaceMainStory,
        RaceMap,
        RaceMessage,
        RaceNarration,
        RaceSelection,
        RaceSelectionV07,
        RaceTransitionV07,
        RebindConflict,
        ReviewRacialBonuses,
        RiaFadeToBlackDelayV01,
        RiaPresentationV01,
        SexSelection,
        SourceIntroduction,
        SourceRiaPresentation,
        SourceRiaTransition,
        SourceScroll,
        Splash,
        SplashMenuSilence,
        SplashRobe,
        SplashRobeSkipped,
        TamrielMap,
        TargetWhich,
        ThanksOpenV07,
        ThanksViewingV07,
        TitleFadeInV07,
        TitleFadeOutV07,
        TitleHoldV07,
        TitlePlaceholder,
        Transitioning,
        TransitioningMap,
        Validation,
        VictoryOpenV08,
        World,
        WorldRunning
    }

    /// <summary>
    /// Contract and schema identifiers for game start, character creation, save data and profiles.
    /// </summary>
    public static class ArenaGameStartAuthorityV01
    {
        public const string Contract = "ARENA_GAME_START_CHARACTER_CREATION_FINAL_UI_V01";
        public const string CharacterSchema = "ARENA_CHARACTER_IDENTITY_SCHEMA_V01";
        public const string ChoiceSchema = "ARENA_CHARACTER_CREATION_CHOICE_SCHEMA_V01";
        public const string SaveSchema = "ARENA_GAME_START_SAVE_PAYLOAD_V01";
        /// <summary>
        /// Saves from version 3 through 6 are accepted; raising the minimum drops older saves.
        /// </summary>
        public const int SaveSchemaVersion = 6;
        public const int MinimumCompatibleSaveSchemaVersion = 3;
        public const string LoadoutRegistry = "ARENA_STARTING_LOADOUT_REGISTRY_V01";
        public const string SpellRegistry = "ARENA_STARTING_SPELL_ASSIGNMENT_REGISTRY_V01";
        public const string ClassicHud = "ARENA_HUD_PROFILE_CLASSIC_ARENA_V01";
        public const string ModernHud = "ARENA_HUD_PROFILE_MODERN_MINIMAL_V01";
        public const string ClassicControls = "ARENA_CONTROL_PROFILE_CLASSIC_ARENA_V01";
        public const string ModernControls = "ARENA_CONTROL_PROFILE_MODERN_MORROWIND_STYLE_V01";
        public const string Controller = "ARENA_CONTROLLER_PROFILE_V01";
        public const string RebindingSchema = "ARENA_REBINDING_SCHEMA_V01";
        /// <summary>
        /// Random condition and magic quality selection share one identifier.
        /// </summary>
        public const string RandomConditionSelection =
            "SOURCE_PROVEN_ITEM_RUNTIME_V02";
        public const string RandomMagicQualitySelection =
            "SOURCE_PROVEN_ITEM_RUNTIME_V02";
        public const string DynamicLoot =
            "SOURCE_PROVEN_ACD_LOCATION_LOOT_RUNTIME_V02";
        /// <summary>
        /// Review loadout and temporary character are both marked off in production.
        /// </summary>
        public const string ReviewLoadout = "DISABLED_IN_PRODUCTION";
        public const string TemporaryCharacter = "DISABLED_IN_PRODUCTION";
    }

    /// <summary>
    /// Character creation goes through either the questionnaire or a direct class choice.
    /// </summary>
    public enum ArenaCharacterCreationPathV01
    {
        Questionnaire,
        DirectClassSelection,
        AnswerQuestions,
        Direct,
        DirectClass,
        Generated,
        SelectFromList,
    }

    /// <summary>
    /// The first member has value zero, so an unset profile reads as the modern style.
    /// </summary>
    public enum ArenaControlProfileV01
    {
        ModernMorrowindStyle,
        ClassicArena,
        Controller,
        Classic,
        ClassicMouse,
        Gamepad,
        Keyboard,
        LegacyInteraction,
        Modern,
        ModernController,
        ModernDesktop,
        ModernKeyboardMouse,
        ModernMouse,
        Morrowind,
        Mouse,
        Native,
        NativeMouseMovement,
    }

    /// <summary>
    /// The nine anchor points of a cursor, in row order from top left to bottom right.
    /// </summary>
    public enum ArenaClassicCursorPivotV01
    {
        TopLeft,
        Top,
        TopRight,
        MiddleLeft,
        Middle,
        MiddleRight,
        BottomLeft,
        Bottom,
        BottomRight
    }

    /// <summary>
    /// Weapon families for first-person views; Spell is listed with them.
    /// </summary>
    public enum ArenaFirstPersonFamilyV01
    {
        Unarmed,
        Staff,
        Sword,
        Axe,
        Mace,
        Hammer,
        Bow,
        Spell,
        Spellhand,
    }

    public enum ArenaFirstPersonActionV01
    {
        Sheathed,
        Ready,
        Attack,
        BowDraw,
        BowRelease,
        SpellReady,
        SpellCast,
        Casting,
        Draw,
        Idle,
        None,
        Sheathing,
        Spellready,
    }

// Duplicate copy left out of the build; the built copy is in ArenaGameplayInputStateMachineV03.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
    /// <summary>
    /// Input states in gameplay, from captured look through locked, paused and dead.
    /// </summary>
    public enum ArenaGameplayInputStateV03
    {
        GameplayLookCaptured,
        UiPointerReleased,
        TransitionInputLocked,
        CinematicInput,
        Paused,
        Dead,
        GameplayCursorZones
    }
#endif

    /// <summary>
    /// Separate audio channels so each can carry its own volume.
    /// </summary>
    public enum ArenaAudioChannelV01
    {
        Music,
        SoundEffects,
        VoiceCinematic,
        Ambience
    }

    /// <summary>
    /// What to do when a new binding collides with an existing one.
    /// </summary>
    public enum ArenaBindingConflictDispositionV01
    {
        Swap,
        Replace,
        Cancel,
        ClearExisting,
        KeepExisting,
        ReassignExisting,
        Reject,
        SwapExisting,
    }

    /// <summary>
    /// Four phases of the day, starting at night.
    /// </summary>
    public enum ArenaDayPhaseV02
    {
        Night,
        Dawn,
        Day,
        Dusk
    }

    /// <summary>
    /// Actions that cost fatigue; the tick members fire repeatedly while running or swimming.
    /// </summary>
    public enum ArenaFatigueActionV01
    {
        RunTick,
        Attack,
        Jump,
        SwimTick,
        HandAttack,
    }

    /// <summary>
    /// Shop and service transactions across stores, inns, temples and guilds.
    /// </summary>
    public enum ArenaCommerceTransactionKindV01
    {
        Buy,
        Sell,
        BeginRepair,
        RetrieveRepair,
        InnRoom,
        InnDrink,
        TempleHeal,
        TempleCure,
        TempleBless,
        GuildIdentify,
        GuildBuySpell,
        GuildCreateSpell,
        BuildGuildSpell,
        BuyInnDrink,
        BuyStock,
        CollectRepair,
        Consume,
        CreateCustomSpell,
        EquippedSale,
        HireInnRoom,
        HireRepair,
        IdentificationPurchase,
        IdentifyGuildItem,
        Purchase,
        Repair,
        RepairCustody,
        RoomPurchase,
        Sale,
        SellGuildSpell,
        SellInventoryItem,
        SpellIdentification,
        SpellPurchase,
        SpellmakingPurchase,
        StockPurchase,
        MagesGuildSpellPurchase,
        GuildIdentification,
    }

    /// <summary>
    /// Result of a transaction; only Committed means it took effect.
    /// </summary>
    public enum ArenaCommerceDispositionV01
    {
        Committed,
        Duplicate,
        Cancelled,
        Rejected,
        InsufficientGold,
        InventoryFull,
        StalePlayerState,
        StaleServiceState,
        InvalidItem,
        InvalidService,
        NotReady,
        /// <summary>
        /// Used when no authority decides, so the transaction is refused.
        /// </summary>
        AuthorityPendingFailClosed
    }

    /// <summary>
    /// Unspecified comes first, so an unset stock kind is zero.
    /// </summary>
    public enum ArenaCommerceStockKindV01
    {
        Unspecified,
        Equipment,
        MagesGuildPotion,
        MagesGuildMagicItem,
        ExhibitForSale,
        MagicTreasure,
        PotionOrIngredient,
    }

// Duplicate copy left out of the build; the built copy is in ArenaCinematicCommitBoundaryV01.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
    /// <summary>
    /// Points at which a cinematic's outcome can be committed, from before playback to after the
    /// destination loads.
    /// </summary>
    public enum ArenaCinematicCommitBoundaryV01
    {
        BeforePlayback,
        AfterPlayback,
        AfterDismissal,
        AfterDestinationLoad
    }
#endif
}
