namespace TesArenaRemake.UnityPrototype.GameStart
{
    public enum ArenaEnhancedHudActionV01
    {
        /// <summary>
        /// None is 0, the default value of an unset action field.
        /// </summary>
        None,
        Equipment,
        Automap,
        PreviousSpells,
        NextSpells,
        Favorite,
        ItemsTab,
        MagicTab,
        FavoritesTab,
        /// <summary>
        /// Spell0 is pinned to 10, so Spell0 to Spell3 are 10 to 13 whatever happens to the members
        /// above. FavoritesTab is 8, which leaves 9 unused.
        /// </summary>
        Spell0 = 10,
        Spell1,
        Spell2,
        Spell3
    }

    // built copy: ArenaClassicHudActionV01.cs
#if ARENA_REBUILT_DUPLICATE_COPY
    public enum ArenaClassicHudActionV01
    {
        None,
        Character,
        ReadySheath,
        Automap,
        Steal,
        Status,
        Spellbook,
        Journal,
        Inventory,
        Rest,
        MessageScrollUp,
        MessageScrollDown
    }
#endif

    public enum ArenaControllerTextEntryActionV01
    {
        None,
        Changed,
        Submit,
        Cancel
    }

    // built copy: ArenaSourceLevelUpPresentationAuthorityV01.cs
#if ARENA_REBUILT_DUPLICATE_COPY
    public static class ArenaSourceLevelUpPresentationAuthorityV01
    {
        public const int ReadyStatusPhysical = 0x50925;
        public const string ReadyStatus = "You have gained a level of experience!";
        public const string FanfareSourceName = "FANFARE1.VOC";
    }
#endif

    // built copy: ArenaGameStartCinematicActionV01.cs
#if ARENA_REBUILT_DUPLICATE_COPY
    public enum ArenaGameStartCinematicActionV01
    {
        None,
        EnterImperialDungeons,
        ReturnToMainMenuAfterDeath
    }
#endif

    // built copy: ArenaSourceWorldMapButtonV01.cs
#if ARENA_REBUILT_DUPLICATE_COPY
    public enum ArenaSourceWorldMapButtonV01
    {
        None,
        Travel,
        Search,
        Exit
    }
#endif
}
