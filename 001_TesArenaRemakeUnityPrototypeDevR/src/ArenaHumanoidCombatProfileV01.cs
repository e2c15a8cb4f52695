using System;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// The generated combat profile of a class-backed humanoid: its race, level, boosted
    /// attribute bytes (index 3 is agility), speed, health, damage range and experience.
    /// </summary>
    public sealed class ArenaHumanoidCombatProfileV01
    {
        public string StableInstanceId { get; init; } = "";
        public int OriginalClassId { get; init; }
        public int RaceId { get; init; }
        public int SourceActorLevel { get; init; }
        public byte[] BoostedAttributesRaw { get; init; } = Array.Empty<byte>();
        public byte SpeedRaw { get; init; }
        public int MaximumHealth { get; init; }
        public int DamageMinimumInclusive { get; init; }
        public int DamageMaximumExclusive { get; init; }
        public uint SourceExperienceReward { get; init; }
    }
}
