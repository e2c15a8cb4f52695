namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// What the player has chosen so far in character creation: name, race, class and how it was
/// found, sex, portrait, and the seed the draft's random draws (questionnaire, rolls) start from.
/// </summary>
public sealed class ArenaCharacterCreationChoiceV01
{
    public string Name { get; set; } = "";
    public int RaceId { get; set; }
    public int ClassId { get; set; }
    public ArenaCharacterCreationPathV01 ClassPath { get; set; }
    public bool SexVariant { get; set; }
    public string PortraitId { get; set; } = "";
    public uint GenerationSeed { get; set; }
}
