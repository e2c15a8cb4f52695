using System.Collections.Generic;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// A character being created: the choices, the rolled candidate RPG state, the bonus points still
/// to distribute, the validation messages of the last check, and whether the player confirmed it.
/// </summary>
public sealed class ArenaCharacterCreationDraftV01
{
    public ArenaCharacterCreationChoiceV01 Choice { get; set; } = new ArenaCharacterCreationChoiceV01();
    public ArenaGlobalRpgStateV01 CandidateRpgState { get; set; }
    public int AttributePool { get; set; }
    public bool Confirmed { get; set; }
    public List<string> ValidationMessages { get; set; } = new List<string>();
}
