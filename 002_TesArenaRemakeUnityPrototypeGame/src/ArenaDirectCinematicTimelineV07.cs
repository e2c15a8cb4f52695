using System;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// The fixed timelines of the two direct cinematic sequences. Each segment lasts a set time;
/// animated segments (the intro film and the scroll opening and closing) show one frame every
/// SecondsPerFrame, the scroll closing plays the opening frames backwards, and the stills and
/// fades are held for their own time. Past the last segment the sequence is Complete.
/// </summary>
internal static class ArenaDirectCinematicTimelineV07
{
    public const double SecondsPerFrame = 1d / 15d;
    public const int IntroFrameCount = 60;
    public const int ScrollFrameCount = 15;
    public const double FadeSeconds = 1d;
    public const double TitleHoldSeconds = 3d;
    public const double QuoteSeconds = 5d;
    public const double ScrollPageSeconds = 6d;
    public const int IntroSlideCount = 9;
    public const double IntroSlideSeconds = 6d;

    private static readonly (ArenaDirectCinematicStartupSegmentV07 Segment, double Seconds, int Frames, bool Reverse)[] Startup =
    {
        (ArenaDirectCinematicStartupSegmentV07.Intro, IntroFrameCount * SecondsPerFrame, IntroFrameCount, false),
        (ArenaDirectCinematicStartupSegmentV07.IntroFadeToBlack, FadeSeconds, 0, false),
        (ArenaDirectCinematicStartupSegmentV07.TitleFadeIn, FadeSeconds, 0, false),
        (ArenaDirectCinematicStartupSegmentV07.TitleHold, TitleHoldSeconds, 0, false),
        (ArenaDirectCinematicStartupSegmentV07.TitleFadeToBlack, FadeSeconds, 0, false),
        (ArenaDirectCinematicStartupSegmentV07.Quote, QuoteSeconds, 0, false),
        (ArenaDirectCinematicStartupSegmentV07.HistoricalScrollOpen, ScrollFrameCount * SecondsPerFrame, ScrollFrameCount, false),
        (ArenaDirectCinematicStartupSegmentV07.HistoricalScroll01, ScrollPageSeconds, 0, false),
        (ArenaDirectCinematicStartupSegmentV07.HistoricalScroll02, ScrollPageSeconds, 0, false),
        (ArenaDirectCinematicStartupSegmentV07.HistoricalScroll03, ScrollPageSeconds, 0, false),
        (ArenaDirectCinematicStartupSegmentV07.HistoricalScrollClose, ScrollFrameCount * SecondsPerFrame, ScrollFrameCount, true),
    };

    public static ArenaDirectCinematicStartupSnapshotV07 ApplicationStartupAt(double elapsedSeconds)
    {
        double t = Math.Max(0d, elapsedSeconds);
        foreach (var segment in Startup)
        {
            if (t < segment.Seconds)
                return new ArenaDirectCinematicStartupSnapshotV07(segment.Segment, FrameAt(t, segment.Frames), segment.Reverse);
            t -= segment.Seconds;
        }
        return new ArenaDirectCinematicStartupSnapshotV07(ArenaDirectCinematicStartupSegmentV07.Complete, 0, false);
    }

    /// <summary>
    /// The new-game story: the scroll opens, three scroll pages, the scroll closes, then the
    /// introduction slides, whose FrameIndex is the slide number from 0.
    /// </summary>
    public static ArenaDirectCinematicNewGameSnapshotV07 NewGameStoryAt(double elapsedSeconds)
    {
        double t = Math.Max(0d, elapsedSeconds);
        var segments = new (ArenaDirectCinematicNewGameSegmentV07 Segment, double Seconds, int Frames, bool Reverse)[]
        {
            (ArenaDirectCinematicNewGameSegmentV07.ScrollOpen, ScrollFrameCount * SecondsPerFrame, ScrollFrameCount, false),
            (ArenaDirectCinematicNewGameSegmentV07.Scroll01, ScrollPageSeconds, 0, false),
            (ArenaDirectCinematicNewGameSegmentV07.Scroll02, ScrollPageSeconds, 0, false),
            (ArenaDirectCinematicNewGameSegmentV07.Scroll03, ScrollPageSeconds, 0, false),
            (ArenaDirectCinematicNewGameSegmentV07.ScrollClose, ScrollFrameCount * SecondsPerFrame, ScrollFrameCount, true),
        };
        foreach (var segment in segments)
        {
            if (t < segment.Seconds)
                return new ArenaDirectCinematicNewGameSnapshotV07(segment.Segment, FrameAt(t, segment.Frames), segment.Reverse);
            t -= segment.Seconds;
        }
        if (t < IntroSlideCount * IntroSlideSeconds)
            return new ArenaDirectCinematicNewGameSnapshotV07(ArenaDirectCinematicNewGameSegmentV07.IntroSlide,
                (int)Math.Floor(t / IntroSlideSeconds), false);
        return new ArenaDirectCinematicNewGameSnapshotV07(ArenaDirectCinematicNewGameSegmentV07.Complete, 0, false);
    }

    private static int FrameAt(double secondsIntoSegment, int frames) =>
        frames <= 0 ? 0 : Math.Min(frames - 1, (int)Math.Floor(secondsIntoSegment / SecondsPerFrame));
}
