using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// A quest cinematic waiting to play: the event that raised it, its film (or the films of a
/// sequence, in order), whether it may be skipped, and the speech and text sections shown with it.
/// </summary>
public sealed class ArenaQuestCinematicRequestV01
{
    public string EventId { get; set; } = "";
    public string CinematicId { get; set; } = "";
    public List<string> CinematicIds { get; set; } = new List<string>();
    public bool MaySkip { get; set; }
    public List<string> SpeechSectionIds { get; set; } = new List<string>();
    public string TextSectionId { get; set; } = "";
}
