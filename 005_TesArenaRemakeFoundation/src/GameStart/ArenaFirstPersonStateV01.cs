using System;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The first-person view: the equipped item and its family, the action and frame shown, and the
/// selected spell.
/// </summary>
public sealed class ArenaFirstPersonStateV01
{
    public ArenaFirstPersonActionV01 Action { get; set; }
    public long CharacterGenerationId { get; set; }
    public string EquippedItemDefinitionId { get; set; } = "";
    public ArenaFirstPersonFamilyV01 Family { get; set; }
    public int Frame { get; set; }
    public long GameSessionGenerationId { get; set; }
    public byte? SelectedSpellId { get; set; }
}
