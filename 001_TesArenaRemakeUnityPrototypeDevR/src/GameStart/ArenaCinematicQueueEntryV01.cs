namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>A cinematic event waiting to play, with the trigger that queued it and what follows it.</summary>
    public sealed class ArenaCinematicQueueEntryV01
    {
        public string EventId { get; set; } = "";
        public string TriggerId { get; set; } = "";
        public long GameSessionGenerationId { get; set; }
        public long CharacterGenerationId { get; set; }
        public string PostAction { get; set; } = "";
    }
}
