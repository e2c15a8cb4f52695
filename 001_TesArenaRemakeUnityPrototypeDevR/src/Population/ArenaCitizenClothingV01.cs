namespace TesArenaRemake.Foundation.Population;

/// <summary>The two clothing variants of a citizen's street presentation.</summary>
public enum ArenaCitizenClothingV01 : byte
{
    CitizenClothing = 0,
    ReputableClothing = 1,
}
