namespace TesArenaRemake.UnityPrototype.GameStart
{
    // built copy: ArenaApplicationStartupStillV07.cs
#if ARENA_REBUILT_DUPLICATE_COPY
    public enum ArenaApplicationStartupStillV07
    {
        Title,
        Quote
    }
#endif

    internal enum ArenaDirectCinematicStartupSegmentV07
    {
        Intro,
        IntroFadeToBlack,
        TitleFadeIn,
        TitleHold,
        TitleFadeToBlack,
        Quote,
        HistoricalScrollOpen,
        HistoricalScroll01,
        HistoricalScroll02,
        HistoricalScroll03,
        HistoricalScrollClose,
        /// <summary>
        /// Complete is declared after every playable segment, so it has the largest value of this
        /// enum.
        /// </summary>
        Complete
    }
}
