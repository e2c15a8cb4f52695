namespace TesArenaRemake.Foundation.Population;

/// <summary>One opened conversation: who speaks, whether the player has spoken to them before, and the world context.</summary>
public sealed record ArenaCitizenDialogueRequestV01(
    string StableCitizenId,
    bool RepeatInteraction,
    ArenaCitizenDialogueWorldContextV01 Context);
