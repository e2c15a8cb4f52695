using System;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Journal text in the logbook's source form. A record starts with a '&amp;' header line holding the
/// date the entry was written, '*' breaks the line, and a completed entry ends in " *", which the
/// logbook page builder strips and shows as finished.
/// </summary>
public static class ArenaOriginalJournalRuntimeV01
{
    private static readonly string[] SourceWeekdayNames =
    {
        "Morndas", "Tirdas", "Middas", "Turdas", "Fredas", "Loredas", "Sundas"
    };

    public static string SourceRecord(ArenaJournalEntryV01 entry)
    {
        if (entry is null)
        {
            throw new ArgumentNullException(nameof(entry));
        }
        string date = ArenaOriginalWorldClockRuntimeV01.FormatDate(Math.Max(0L, entry.TimeToken));
        string text = (entry.Text ?? "").Replace("\r", "").Replace('\n', '*');
        return "&" + date + "*" + text + (entry.Status == ArenaJournalStatusV01.Completed ? " *" : "");
    }

    /// <summary>
    /// The weekday follows the day of the month alone (1 to 30), so day 1 of every month is the
    /// first weekday.
    /// </summary>
    public static string SourceWeekdayName(int dayOfMonth)
    {
        if (dayOfMonth < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(dayOfMonth));
        }
        return SourceWeekdayNames[(dayOfMonth - 1) % SourceWeekdayNames.Length];
    }

    /// <summary>1st, 2nd, 3rd, 4th … 11th, 12th, 13th … 21st, 22nd, 23rd …</summary>
    public static string OrdinalSuffix(int value)
    {
        int lastTwo = Math.Abs(value) % 100;
        if (lastTwo is >= 11 and <= 13)
        {
            return "th";
        }
        return (lastTwo % 10) switch
        {
            1 => "st",
            2 => "nd",
            3 => "rd",
            _ => "th",
        };
    }
}
