/*
 * Holds one actor of a compiled population plan as plain settable properties with no logic, so a
 * serializer can write and read back every member. Every string starts as an empty string and
 * every array as an empty array, so code reading a fresh instance needs no null checks on them.
 * The nullable numbers start as null and must be checked before use.
 */
using System;
using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// One actor of a compiled population plan: where it stands, which template and presentation
    /// it uses, and how its combat profile is generated. Serialized into the persistent map as a
    /// dynamic actor blueprint, so every member is a settable property.
    /// </summary>
    public sealed class ArenaActorInstance
    {
        public string SchemaId { get; set; } = "";
        public string StableInstanceId { get; set; } = "";
        public string SourceRecordId { get; set; } = "";
        public string MapId { get; set; } = "";
        public int Level { get; set; }
        public ArenaPopulationCell Cell { get; set; }
        public ArenaPopulationSubcell SubcellPosition { get; set; }
        public float Elevation { get; set; }
        public string Disposition { get; set; } = "";
        public string[] AuthorityProvenance { get; set; } = Array.Empty<string>();
        public string ActorTemplateId { get; set; } = "";
        public string ActorKind { get; set; } = "";
        public string PresentationResolverId { get; set; } = "";
        public string PresentationSourceAssetId { get; set; } = "";
        public string PresentationAuthorityStatus { get; set; } = "";
        public string CombatGenerationProfileId { get; set; } = "";
        public string CombatGenerationAuthorityStatus { get; set; } = "";
        /// <summary>Set for humanoid-class actors only.</summary>
        public int? OriginalClassId { get; set; }
        /// <summary>
        /// A null here means no class code was set, so read it with HasValue or a null check rather
        /// than .Value.
        /// </summary>
        public int? OriginalClassCode { get; set; }
        public int? SourceActorLevel { get; set; }
        public string SourceActorLevelAuthority { get; set; } = "";
        /// <summary>
        /// A null means no prestate was set, which is different from a stored zero.
        /// </summary>
        public uint? CombatGenerationRngPrestate { get; set; }
        public ArenaGeneratedHumanoidItemV01[] FixedEquipmentItems { get; set; } = Array.Empty<ArenaGeneratedHumanoidItemV01>();
        /// <summary>
        /// A plain int with no initializer, so an actor whose gold was never set carries 0.
        /// </summary>
        public int GeneratedGoldAmount { get; set; }
        /// <summary>
        /// Also 0 when left unset, which cannot be told apart from an explicit facing of 0 degrees.
        /// </summary>
        public int InitialFacingDegrees { get; set; }
        public string InitialFacingAuthority { get; set; } = "";
        public string SpawnMode { get; set; } = "";
        public string ActivationState { get; set; } = "";
        public string HostilityFaction { get; set; } = "";
        public string PersistenceProfileId { get; set; } = "";
        public string RespawnAuthorityState { get; set; } = "";
        public string[] FixedEquipmentReferences { get; set; } = Array.Empty<string>();
        public string[] GuaranteedDropReferences { get; set; } = Array.Empty<string>();
    }
}
