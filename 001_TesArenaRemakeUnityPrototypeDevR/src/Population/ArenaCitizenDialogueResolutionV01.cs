namespace TesArenaRemake.Foundation.Population;

/// <summary>A resolved line: its text with every token filled, and the template section and entry it came from.</summary>
public sealed record ArenaCitizenDialogueResolutionV01(
    string Text,
    string SectionId,
    int EntryIndex);
