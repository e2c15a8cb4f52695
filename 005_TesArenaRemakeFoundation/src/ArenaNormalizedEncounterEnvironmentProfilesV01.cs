namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Encounter environment profiles the importers assign.
    /// </summary>
    public static class ArenaNormalizedEncounterEnvironmentProfilesV01
    {
        /// <summary>
        /// Dungeon interiors: environment mode 3.
        /// </summary>
        public static ArenaNormalizedEncounterEnvironmentProfileV01 DungeonMode3() => new(3);
    }
}
