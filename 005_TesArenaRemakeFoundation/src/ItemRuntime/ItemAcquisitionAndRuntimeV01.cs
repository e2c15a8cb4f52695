/*
 * Holds the runtime side of items: a factory that turns a checked artifact definition into an item
 * instance, the instance record, and containers for carried inventory, equipped slots and items
 * placed in the world. Instances refer to catalog definitions by the ItemDefinitionId string, not
 * by object reference. The equipment container stores instance IDs rather than instances.
 * StackCompatible decides which instances may merge, and Clone gives a copy whose members are all
 * value types or strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.ItemRuntime
{
    public static class ArenaArtifactAcquisitionRuntimeV01
    {
        /// <summary>
        /// CreateCanonicalItem uses this as both the starting and the maximum condition for every
        /// artifact except 0x8D.
        /// </summary>
        public const int OriginalArtifactCondition = 25000;
        public const int OriginalCofferUseState = 10000;
        public const string ConstructionAuthority = "ACD.UNPACKED.EXE:2194:D1F1-D2EB";

        /// <summary>
        /// Maps three specific IDs to fixed contributions and returns 0 for every other byte.
        /// </summary>
        public static int OriginalAllSlotDefenseContribution(byte artifactId) => artifactId switch
        {
            0x8A => 30,
            0x8B => 30,
            0x8C => 45,
            _ => 0
        };

        public static ArenaItemInstanceV01 CreateCanonicalItem(
            ArenaArtifactDefinitionV01 artifact,
            ArenaItemDefinitionV01 itemDefinition,
            string stableInstanceId)
        {
            // Every guard failure raises the same InvalidDataException, so the message does not
            // say which check failed. The definition must be an Artifact whose OriginalItemId
            // equals the artifact's ID and whose condition rule is ARTIFACT_RUNTIME, and the
            // artifact's status must be IMPLEMENTED_EXACT.
            if (artifact is null || itemDefinition is null || string.IsNullOrWhiteSpace(stableInstanceId)
                || itemDefinition.Family != ArenaItemFamilyV01.Artifact
                || itemDefinition.OriginalItemId != artifact.ArtifactId
                || itemDefinition.CurrentConditionRule != "ARTIFACT_RUNTIME"
                || artifact.AuthorityStatus != "IMPLEMENTED_EXACT")
            {
                throw new InvalidDataException("ARTIFACT_ACQUISITION_AUTHORITY_MISMATCH");
            }

            // Artifact 0x8D (141 decimal) is the only case that gets a use-state value instead of
            // condition: it starts at 10000 with no maximum, while every other artifact starts and
            // caps at 25000.
            bool cofferRecord141 = artifact.ArtifactId == 0x8D;
            // The instance is a single identified item whose value is copied from the definition;
            // its artifact ID is stored as "0x" plus uppercase hex, so 0x8A becomes "0x8A".
            return new ArenaItemInstanceV01
            {
                ItemInstanceId = stableInstanceId,
                ItemDefinitionId = itemDefinition.ItemDefinitionId,
                Quantity = 1,
                CurrentCondition = cofferRecord141 ? OriginalCofferUseState : OriginalArtifactCondition,
                MaximumCondition = cofferRecord141 ? null : OriginalArtifactCondition,
                GeneratedValue = itemDefinition.Value,
                ArtifactId = $"0x{artifact.ArtifactId:X2}",
                Identified = true
            };
        }
    }

    public sealed class ArenaItemInstanceV01
    {
        public string ItemInstanceId { get; set; } = "";
        public string ItemDefinitionId { get; set; } = "";
        public int Quantity { get; set; } = 1;
        public int? CurrentCondition { get; set; }
        public int? MaximumCondition { get; set; }
        public int? CurrentCharges { get; set; }
        public int? MaximumCharges { get; set; }
        public string QualityId { get; set; } = "";
        public string MagicEffectId { get; set; } = "";
        public string ArtifactId { get; set; } = "";
        public int? GeneratedValue { get; set; }
        public bool Identified { get; set; } = true;
        public bool ReviewOnly { get; set; }
        /// <summary>
        /// MemberwiseClone copies every property; because all of them are strings, ints, bools or
        /// nullable ints, changing the copy never alters the original.
        /// </summary>
        public ArenaItemInstanceV01 Clone() => (ArenaItemInstanceV01)MemberwiseClone();

        /// <summary>
        /// Compares every state property except ItemInstanceId, Quantity and GeneratedValue, so
        /// instances with different generated values still count as stackable; a null other throws
        /// NullReferenceException.
        /// </summary>
        public bool StackCompatible(ArenaItemInstanceV01 other) =>
            ItemDefinitionId == other.ItemDefinitionId
            && CurrentCondition == other.CurrentCondition
            && MaximumCondition == other.MaximumCondition
            && CurrentCharges == other.CurrentCharges
            && MaximumCharges == other.MaximumCharges
            && QualityId == other.QualityId
            && MagicEffectId == other.MagicEffectId
            && ArtifactId == other.ArtifactId
            && Identified == other.Identified
            && ReviewOnly == other.ReviewOnly;
    }

    public sealed class ArenaInventoryStateV01
    {
        public const int OriginalRecordCapacity = 40;
        public int Gold { get; set; }
        public int Capacity { get; set; } = OriginalRecordCapacity;
        public List<ArenaItemInstanceV01> Items { get; set; } = [];
        /// <summary>
        /// Sums Quantity over every instance of the definition, so split stacks add up; an unknown
        /// ID gives 0.
        /// </summary>
        public int Quantity(string definitionId) =>
            Items.Where(x => x.ItemDefinitionId == definitionId).Sum(x => x.Quantity);
    }

    public sealed class ArenaEquipmentStateV01
    {
        /// <summary>
        /// Keyed by slot, so each slot holds at most one instance ID.
        /// </summary>
        public Dictionary<ArenaEquipmentSlotV01, string> EquippedInstanceBySlot { get; set; } = new();
        /// <summary>
        /// Linear scan of the slot values with ordinal comparison; it reports only presence, not
        /// which slot holds the instance.
        /// </summary>
        public bool IsEquipped(string instanceId) =>
            EquippedInstanceBySlot.Values.Contains(instanceId, StringComparer.Ordinal);
    }

    public sealed class ArenaWorldItemInstanceV01
    {
        public string StableInstanceId { get; set; } = "";
        public long WorldGenerationId { get; set; }
        public long MapGenerationId { get; set; }
        public string MapId { get; set; } = "";
        public string LevelId { get; set; } = "";
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public string SourceRecord { get; set; } = "";
        /// <summary>
        /// Defaults to a fresh empty instance rather than null.
        /// </summary>
        public ArenaItemInstanceV01 Item { get; set; } = new();
        public string VisualAssetId { get; set; } = "";
        public string InteractionBoundsId { get; set; } = "";
        public int? DoorKeyId { get; set; }
        public string RespawnPolicy { get; set; } = "NEVER_WITHIN_MAP_INSTANCE";
        public bool Collected { get; set; }
    }
}
