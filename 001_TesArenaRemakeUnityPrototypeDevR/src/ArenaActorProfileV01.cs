namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// The combat and movement profile an actor runtime plays with: source speed, agility,
    /// level and willpower bytes, health and damage ranges, the original dynamic actor type,
    /// and the experience its defeat gives.
    /// </summary>
    public sealed class ArenaActorProfileV01
    {
        public string TemplateId { get; set; } = "";
        public byte SpeedRaw { get; set; }
        public byte AgilityRaw { get; set; }
        public byte LevelRaw { get; set; }
        public byte? WillpowerRaw { get; set; }
        public int RaceId { get; set; } = -1;
        public int MinimumHealth { get; set; }
        public int MaximumHealth { get; set; }
        public int DamageMinimumInclusive { get; set; }
        public int DamageMaximumExclusive { get; set; }
        public string AnimationRegistryId { get; set; } = "";
        public byte OriginalDynamicActorType { get; set; }
        public uint SourceExperienceReward { get; set; }
    }
}
