/*
 * Exercises the world clock's static projection and time formatting, and its per-frame advance.
 * The advance reads and writes the tick count, minute count and minute sequence kept on a
 * world-map state object.
 */
using TesArenaRemake.Foundation.GameStart;
using Xunit;

namespace ArenaRebuilt.Tests.Foundation;

/// <summary>
/// The original world clock: the calendar projection of world minutes and the 90-tick minute
/// sampler of active gameplay.
/// </summary>
public sealed class WorldClockTests
{
    [Fact]
    public void InitialWorldMinutes_ProjectToNoonOnTheFirstOfHearthfire389()
    {
        var value = ArenaOriginalWorldClockRuntimeV01.ProjectDateTime(ArenaOriginalWorldClockRuntimeV01.SourceInitialWorldMinutes);

        Assert.Equal(389, value.Year);
        Assert.Equal(8, value.MonthIndex);
        Assert.Equal("Hearthfire", value.MonthName);
        Assert.Equal(1, value.DayOfMonth);
        Assert.Equal(12, value.Hour);
        Assert.Equal(0, value.Minute);
        // Day 240 is month index 8 × 30 days + (1 − 1). So month index and absolute day count from
        // zero, while DayOfMonth counts from one.
        Assert.Equal(240, value.AbsoluteDayIndex);
    }

    [Fact]
    public void Calendar_HasTwelveMonthsOfThirtyDaysAndRollsTheYear()
    {
        // 360 days of 1440 minutes is one year; one minute before it is the last minute of
        // Evening Star 30.
        var lastMinute = ArenaOriginalWorldClockRuntimeV01.ProjectDateTime(360L * 1440 - 1);
        // 360 × 1440 = 518400 minutes, exactly one year, which lands on the first minute of 390.
        var nextYear = ArenaOriginalWorldClockRuntimeV01.ProjectDateTime(360L * 1440);

        Assert.Equal((389, "Evening Star", 30, 23, 59), (lastMinute.Year, lastMinute.MonthName, lastMinute.DayOfMonth, lastMinute.Hour, lastMinute.Minute));
        Assert.Equal((390, "Morning Star", 1, 0, 0), (nextYear.Year, nextYear.MonthName, nextYear.DayOfMonth, nextYear.Hour, nextYear.Minute));
    }

    [Fact]
    public void FormatTime_UsesTwelveHourClockAndTimeOfDayPhrases()
    {
        // Hours 0 and 12 print as 12 followed by a single word. 13:05 becomes 1:05, with the
        // minute padded to two digits.
        Assert.Equal("12:00 midnight", ArenaOriginalWorldClockRuntimeV01.FormatTime(0));
        Assert.Equal("12:00 noon", ArenaOriginalWorldClockRuntimeV01.FormatTime(12 * 60));
        Assert.Equal("1:05 in the afternoon", ArenaOriginalWorldClockRuntimeV01.FormatTime(13 * 60 + 5));
        Assert.Equal("11:30 at night", ArenaOriginalWorldClockRuntimeV01.FormatTime(23 * 60 + 30));
    }

    [Fact]
    public void ActiveGameplay_AdvancesOneMinuteAfterNinetyTicksAndDropsTheExcess()
    {
        var state = new ArenaWorldMapRuntimeStateV01 { WorldMinutes = 100 };

        // Half the threshold's time: ticks accumulate, no minute yet.
        var first = ArenaOriginalWorldClockRuntimeV01.AdvanceActiveGameplay(state, ArenaOriginalWorldClockRuntimeV01.ExactSecondsPerGameMinute / 2);
        Assert.False(first.MinuteAdvanced);
        Assert.Equal(100, state.WorldMinutes);
        // Half of ExactSecondsPerGameMinute gives 45 ticks, so that constant is the time of 90
        // ticks.
        Assert.Equal(45.0, state.SourcePitTicksSinceMinute, 6);

        // A long frame crosses the threshold: exactly one minute, the excess is not carried.
        var second = ArenaOriginalWorldClockRuntimeV01.AdvanceActiveGameplay(state, 60.0);
        Assert.True(second.MinuteAdvanced);
        Assert.Equal(101, state.WorldMinutes);
        Assert.Equal(0.0, state.SourcePitTicksSinceMinute);
        // The minute sequence counts threshold crossings, so one crossing gives 1.
        Assert.Equal(1, state.SourceClockMinuteSequence);
        Assert.Equal("SOURCE_90_TICK_THRESHOLD_EXCESS_DISCARDED", second.Disposition);
    }

    [Fact]
    public void ActiveGameplay_ReportsHourAndDayChangesAtMidnight()
    {
        // The clock starts 0.001 ticks short of the threshold at 23:59. One second is enough to
        // roll to 1440 = 24 × 60, which starts both a new hour and a new day.
        var state = new ArenaWorldMapRuntimeStateV01 { WorldMinutes = 1439, SourcePitTicksSinceMinute = 89.999 };

        var step = ArenaOriginalWorldClockRuntimeV01.AdvanceActiveGameplay(state, 1.0);

        Assert.Equal(1440, step.EndingWorldMinutes);
        Assert.True(step.HourChanged);
        Assert.True(step.DayChanged);
    }

    [Fact]
    public void ActiveGameplay_RejectsAStoredTickCountOutsideZeroToNinety()
    {
        // The stored count must be below 90, so exactly 90 is treated as bad saved data and throws
        // InvalidDataException. A negative elapsed time is an argument error instead.
        var state = new ArenaWorldMapRuntimeStateV01 { WorldMinutes = 10, SourcePitTicksSinceMinute = 90 };

        Assert.Throws<System.IO.InvalidDataException>(() => ArenaOriginalWorldClockRuntimeV01.AdvanceActiveGameplay(state, 0.1));
        Assert.Throws<ArgumentOutOfRangeException>(() => ArenaOriginalWorldClockRuntimeV01.AdvanceActiveGameplay(new ArenaWorldMapRuntimeStateV01(), -1));
    }
}
