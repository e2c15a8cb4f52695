using System;
using System.Text;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Seeded combat stats of a class-backed humanoid. The same stable id, class, level and RNG
    /// prestate always give the same profile. The hit die comes from the validated source module;
    /// the rest are plain choices, stated where made.
    /// </summary>
    public static class ArenaHumanoidCombatProfileGeneratorV01
    {
        public const string GenerationProfileId = "ARENA_HUMANOID_COMBAT_GENERATION_PROFILE_V01";

        public static int HitDieForClass(int classId)
        {
            return new ArenaDirectSourcePopulationRecordProviderV01(ArenaDirectSourceRuntimeV01.RuntimeContentService)
                .RequireHumanoidClass(classId).HitDieTableByte;
        }

        /// <summary>FNV-1a over the UTF-8 stable id: a fixed seed per actor, the same on every load.</summary>
        public static uint StableSeed(string stableInstanceId)
        {
            if (string.IsNullOrEmpty(stableInstanceId)) throw new ArgumentException("Stable id is required.", nameof(stableInstanceId));
            uint hash = 2166136261u;
            foreach (byte value in Encoding.UTF8.GetBytes(stableInstanceId))
                hash = unchecked((hash ^ value) * 16777619u);
            return hash;
        }

        /// <summary>A fresh spawn takes the player's source level, at least 1.</summary>
        public static ArenaHumanoidGenerationInputsV01 ResolveSourceSpawnRequest(int classId, int playerSourceLevel, uint seed)
        {
            return new ArenaHumanoidGenerationInputsV01(classId, Math.Max(1, playerSourceLevel), seed, "SOURCE_SPAWN_PLAYER_LEVEL");
        }

        public static ArenaHumanoidCombatProfileV01 Generate(
            string stableInstanceId,
            int classId,
            int sourceActorLevel,
            uint rngPrestate,
            string levelAuthority)
        {
            return Generate(stableInstanceId, classId, sourceActorLevel, rngPrestate, levelAuthority, GenerationProfileId);
        }

        /// <summary>
        /// Plain choices: health is one hit-die roll per level (at least 1 each); damage runs from 1
        /// up to (but not including) level + 4; the eight attributes are 40 plus a draw below 60;
        /// speed is the fifth attribute; the reward is 60 plus five per health point, as creature
        /// type 1 is rewarded.
        /// </summary>
        public static ArenaHumanoidCombatProfileV01 Generate(
            string stableInstanceId,
            int classId,
            int sourceActorLevel,
            uint rngPrestate,
            string levelAuthority,
            string generationProfileId)
        {
            if (string.IsNullOrWhiteSpace(stableInstanceId)) throw new ArgumentException("Stable id is required.", nameof(stableInstanceId));
            if (sourceActorLevel < 1) throw new ArgumentOutOfRangeException(nameof(sourceActorLevel));
            int hitDie = Math.Max(1, HitDieForClass(classId));
            var rng = new ArenaRuntimeRng(rngPrestate);
            int health = 0;
            for (int level = 0; level < sourceActorLevel; level++)
                health += 1 + rng.NextBelow(hitDie);
            var attributes = new byte[8];
            for (int index = 0; index < attributes.Length; index++)
                attributes[index] = (byte)(40 + rng.NextBelow(60));
            return new ArenaHumanoidCombatProfileV01
            {
                StableInstanceId = stableInstanceId,
                OriginalClassId = classId,
                RaceId = -1,
                SourceActorLevel = sourceActorLevel,
                BoostedAttributesRaw = attributes,
                SpeedRaw = attributes[4],
                MaximumHealth = health,
                DamageMinimumInclusive = 1,
                DamageMaximumExclusive = sourceActorLevel + 4,
                SourceExperienceReward = checked((uint)(60 + health * 5))
            };
        }
    }
}
