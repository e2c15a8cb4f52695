using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// The RPG mirror of an actor that magic works on, kept in the engine state by stable id. The
    /// factory runs only for an actor that has no mirror yet.
    /// </summary>
    public static class ArenaUniversalActorMagicStateV02
    {
        /// <summary>
        /// Attribute names in the order of ArenaHumanoidCombatProfileV01.BoostedAttributesRaw: the
        /// order of the intoxication runtime's attribute ids (agility is the fourth, as the
        /// population catalog reads it).
        /// </summary>
        private static readonly string[] AttributeOrder =
        {
            "Strength", "Intelligence", "Willpower", "Agility", "Speed", "Endurance", "Personality", "Luck"
        };

        public static ArenaGlobalRpgStateV01 Require(ArenaUniversalEngineStateV01 engines, string stableInstanceId, Func<ArenaGlobalRpgStateV01> create)
        {
            if (engines == null) throw new ArgumentNullException(nameof(engines));
            if (string.IsNullOrWhiteSpace(stableInstanceId)) throw new ArgumentException("Stable id is required.", nameof(stableInstanceId));
            if (create == null) throw new ArgumentNullException(nameof(create));
            engines.ActorRpgStates ??= new Dictionary<string, ArenaGlobalRpgStateV01>(StringComparer.Ordinal);
            if (engines.ActorRpgStates.TryGetValue(stableInstanceId, out var existing) && existing != null) return existing;
            var created = create() ?? throw new InvalidOperationException("ACTOR_MAGIC_STATE_FACTORY_RETURNED_NULL:" + stableInstanceId);
            engines.ActorRpgStates[stableInstanceId] = created;
            return created;
        }

        public static ArenaGlobalRpgStateV01 CreateHumanoid(ArenaHumanoidCombatProfileV01 profile, ArenaActorRuntimeStateV01 source)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            if (source == null) throw new ArgumentNullException(nameof(source));
            var attributes = new Dictionary<string, byte>(StringComparer.Ordinal);
            for (int index = 0; index < AttributeOrder.Length; index++)
                attributes[AttributeOrder[index]] = index < profile.BoostedAttributesRaw.Length ? profile.BoostedAttributesRaw[index] : (byte)128;
            return new ArenaGlobalRpgStateV01
            {
                RaceId = Math.Max(0, profile.RaceId),
                ClassId = profile.OriginalClassId,
                StoredLevel = checked((byte)Math.Clamp(profile.SourceActorLevel, 0, byte.MaxValue)),
                AttributesEncoded = attributes,
                AttributeRecoveryCeilingsEncoded = new Dictionary<string, byte>(attributes, StringComparer.Ordinal),
                Derived = new ArenaGlobalRpgDerivedStatsV01 { MaximumHealth = source.MaximumHealth },
                Health = source.Health,
                RngState = source.RngState,
                RngConsumptionCount = source.RngConsumptionCount
            };
        }
    }
}
