using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// What each class starts the game with, read from ARENA_STARTING_LOADOUT_REGISTRY_V01.json
/// ({"loadouts": [{"classId", "gold", "items": [{"itemId", "category", "condition",
/// "equipped"}]}]}, names matched without regard to case).
/// </summary>
public sealed class ArenaStartingLoadoutRegistryV01
{
    public sealed class Item
    {
        public string ItemId { get; set; } = "";
        public ArenaRpgItemCategoryV01 Category { get; set; }
        public int Condition { get; set; }
        public bool Equipped { get; set; }
    }

    public sealed class Loadout
    {
        public int ClassId { get; set; }
        public uint Gold { get; set; }
        public List<Item> Items { get; set; } = new();
    }

    public List<Loadout> Loadouts { get; set; } = new();

    /// <summary>
    /// Every loadout must name a known class once and only items with an id. The production
    /// profile also requires a loadout for every class of the registry.
    /// </summary>
    public void Validate(ArenaGlobalRpgRegistryV01 registry, bool productionProfile)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        Loadouts ??= new List<Loadout>();
        int classCount = registry.Classes.Count;
        var seen = new HashSet<int>();
        foreach (var loadout in Loadouts)
        {
            if (loadout == null || loadout.ClassId < 0 || loadout.ClassId >= classCount)
                throw new InvalidDataException("STARTING_LOADOUT_CLASS_UNKNOWN:" + loadout?.ClassId);
            if (!seen.Add(loadout.ClassId))
                throw new InvalidDataException("STARTING_LOADOUT_CLASS_DUPLICATE:" + loadout.ClassId);
            if ((loadout.Items ??= new List<Item>()).Any(item => item == null || string.IsNullOrWhiteSpace(item.ItemId)))
                throw new InvalidDataException("STARTING_LOADOUT_ITEM_ID_MISSING:" + loadout.ClassId);
        }
        if (productionProfile && seen.Count != classCount)
            throw new InvalidDataException("STARTING_LOADOUT_CLASS_MISSING");
    }

    /// <summary>The loadout of a class; a class without one starts with nothing.</summary>
    public Loadout ForClass(int classId) =>
        Loadouts?.FirstOrDefault(value => value.ClassId == classId) ?? new Loadout { ClassId = classId };
}
