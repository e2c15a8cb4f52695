namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Encounter environment of a map: the environment mode the original keeps at 0x05E6, which
    /// picks the random-encounter tables; 0 means no random encounters.
    /// </summary>
    public sealed record ArenaNormalizedEncounterEnvironmentProfileV01(int EnvironmentMode05E6);
}
