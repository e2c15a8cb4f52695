namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// A quest text waiting to be shown in the viewport: the event that raised it, its speech
/// section and text, which presentation owns it, and whether it is shown only once.
/// </summary>
public sealed class ArenaQuestTextRequestV01
{
    public string EventId { get; set; } = "";
    public string SectionId { get; set; } = "";
    public string Text { get; set; } = "";
    public string PresentationOwner { get; set; } = "";
    public bool OneTime { get; set; }
}
