using System.Collections.Generic;

namespace TesArenaRemake.Foundation.PlayableRuntime
{
    /// <summary>
    /// Saved rest-and-camp state of a dungeon run: the world clock the rest advances, the corpses
    /// removed by resting, and what the last rest request did. LastInterruptionHour is -1 unless
    /// the last rest was interrupted by a random encounter.
    /// </summary>
    public sealed class ArenaRestCampStateV02
    {
        public long WorldMinutes { get; set; }
        public List<string> RemovedCorpseActorIds { get; set; } = new List<string>();
        public int CompletedRestCount { get; set; }
        public ArenaRestOutcomeV02 LastOutcome { get; set; }
        public int LastRequestedHours { get; set; }
        public int LastCompletedHours { get; set; }
        public int LastInterruptionHour { get; set; } = -1;
        public string LastMessage { get; set; } = "";
    }
}
