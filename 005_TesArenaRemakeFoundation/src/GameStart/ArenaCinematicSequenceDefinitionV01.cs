using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Cinematics and speech sections played one after another, with an optional audio event
/// ("" when the registry names none).
/// </summary>
public sealed class ArenaCinematicSequenceDefinitionV01
{
    public string SequenceId { get; set; } = "";
    public List<string> CinematicIds { get; set; } = new();
    public List<string> SpeechSectionIds { get; set; } = new();
    public string AudioEventId { get; set; } = "";
    public ArenaCinematicCommitBoundaryV01 CommitBoundary { get; set; }
    public bool MaySkip { get; set; }
    public string ExecutableAuthority { get; set; } = "";
}
