using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation.ItemRuntime;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The game-wide state a save carries beside the character and the dungeon: the rule engines,
/// the world map and world runtime, the DOS import state, the shift gate, the first-person view,
/// the audio mix and the automap notes.
/// </summary>
public sealed class ArenaPreMapUniversalStateV01
{
    public ArenaUniversalEngineStateV01 Engines { get; set; } = new();
    public ArenaWorldMapRuntimeStateV01 WorldMap { get; set; } = new();
    public ArenaWorldRuntimeStateV01 WorldRuntime { get; set; } = new();
    public ArenaDosLegacyStateV01 DosLegacy { get; set; } = new();
    public ArenaDosImportResumeStateV01 DosImportResume { get; set; } = new();
    public ArenaStartingDungeonShiftGateStateV01 ShiftGate { get; set; } = new();
    public ArenaFirstPersonStateV01 FirstPerson { get; set; } = new();
    public ArenaAudioRuntimeStateV01 Audio { get; set; } = new();
    public List<ArenaAutomapAnnotationV01> AutomapAnnotations { get; set; } = new();

    /// <summary>
    /// Rebuilds the parts that follow from a new game's items and settings: the audio mix, and the
    /// first-person view's weapon (the item in the weapon hand, or none), its family and the
    /// selected spell.
    /// </summary>
    public void Reconstruct(ArenaItemRuntimeStateV01 items, byte? selectedSpellId, ArenaGameSettingsV01 settings)
    {
        if (items == null) throw new ArgumentNullException(nameof(items));
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        Audio ??= new();
        Audio.Apply(settings);
        string weaponId = "";
        if (items.Equipment.EquippedInstanceBySlot.TryGetValue(ArenaEquipmentSlotV01.WeaponHand, out var instanceId))
        {
            weaponId = items.Inventory.Items.Find(item => string.Equals(item.ItemInstanceId, instanceId, StringComparison.Ordinal))?.ItemDefinitionId ?? "";
        }

        FirstPerson ??= new();
        FirstPerson.EquippedItemDefinitionId = weaponId;
        FirstPerson.Family = ArenaFirstPersonEquipmentResolverV01.Resolve(weaponId);
        FirstPerson.SelectedSpellId = selectedSpellId;
    }
}
