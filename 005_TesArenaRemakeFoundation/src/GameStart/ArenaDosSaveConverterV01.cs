using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// Checks on a game converted from a DOS save that are made again whenever the game is saved
    /// or loaded.
    /// </summary>
    public static class ArenaDosSaveConverterV01
    {
        /// <summary>
        /// A pending resume into an interior (one with an exterior return) is rebuilt from the
        /// saved current world, so that world must be kept in the legacy state as Base64 of
        /// non-empty bytes. Nothing is checked when no interior resume is pending.
        /// </summary>
        public static void ValidatePendingInteriorWorld(ArenaDosImportResumeStateV01 resume, ArenaDosLegacyStateV01 legacy)
        {
            if (resume == null || !resume.Pending || resume.ExteriorReturn == null) return;
            if (legacy == null || string.IsNullOrWhiteSpace(legacy.CurrentWorldBase64))
                throw new InvalidDataException("DOS_IMPORT_PENDING_INTERIOR_WORLD_MISSING");
            try
            {
                if (System.Convert.FromBase64String(legacy.CurrentWorldBase64).Length == 0)
                    throw new InvalidDataException("DOS_IMPORT_PENDING_INTERIOR_WORLD_MISSING");
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException("DOS_IMPORT_PENDING_INTERIOR_WORLD_INVALID", exception);
            }
        }

        /// <summary>
        /// Converts one original save slot into a new game state, built by character creation's own
        /// steps (draft, candidate, derived maximums) and then given the slot's name, race, class,
        /// level, experience, attributes, vitals, gold, spells and inventory. A race or class the
        /// RPG registry lacks, or an inventory row the item catalog does not resolve, refuses the
        /// slot with its own code. The original records are kept in the DOS legacy state, and a
        /// settlement location (world mode 4 without a pending return to the wilderness, as the
        /// shell passes the settlement source) becomes a pending resume. Each part the slot holds
        /// but the conversion does not carry over keeps the new game's value and adds a warning.
        /// </summary>
        public static ArenaDosSaveConversionResultV01 Convert(ArenaDosSaveSlotV01 slot, ArenaGlobalRpgRegistryV01 registry,
            ArenaStartingLoadoutRegistryV01 loadouts, ArenaGameSettingsV01 settings, ArenaItemCatalogV01 itemCatalog,
            ArenaWorldLocationRegistryV02 locations, ArenaQuestRegistryV01 quests, ArenaSettlementExactSourceIndexV01 settlementSource)
        {
            if (slot == null) throw new ArgumentNullException(nameof(slot));
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            var player = slot.Player;
            var data = slot.PlayerData;
            if (!registry.Races.Any(race => race.OriginalId == player.RaceId)) throw new InvalidDataException("DOS_SAVE_RACE_UNKNOWN:" + player.RaceId);
            if (!registry.Classes.Any(value => value.OriginalId == player.ClassId)) throw new InvalidDataException("DOS_SAVE_CLASS_UNKNOWN:" + player.ClassId);
            var draft = ArenaCharacterCreationRuntimeV01.New(new ArenaRpgRngV01(player.RandomSeed));
            draft.Choice.Name = player.Name;
            draft.Choice.RaceId = player.RaceId;
            draft.Choice.ClassId = player.ClassId;
            draft.Choice.SexVariant = player.Female;
            draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(player.RaceId, player.Female, player.FaceIndex);
            var rpg = ArenaCharacterCreationRuntimeV01.GenerateCandidate(registry, draft);
            // Plain choice (no rule names the byte order): the eight attribute bytes are in
            // ArenaAttributeIdV01 order, and the base bytes are the ceilings a drained attribute
            // recovers to.
            for (int index = 0; index < player.CurrentAttributesEncoded.Length; index++)
            {
                string attribute = ((ArenaAttributeIdV01)index).ToString();
                rpg.AttributesEncoded[attribute] = player.CurrentAttributesEncoded[index];
                rpg.AttributeRecoveryCeilingsEncoded[attribute] = player.BaseAttributesEncoded[index];
            }
            ArenaCharacterCreationRuntimeV01.Derive(rpg, registry.Class(player.ClassId));
            // The slot list shows the stored level plus one as the level.
            rpg.StoredLevel = player.StoredLevel;
            rpg.DisplayLevel = player.StoredLevel + 1;
            rpg.Experience = player.Experience;
            rpg.Health = player.Health;
            rpg.Derived.MaximumHealth = player.MaximumHealth;
            rpg.FatigueStored = player.FatigueStored;
            rpg.Magicka = player.Magicka;
            rpg.Derived.MaximumMagicka = player.MaximumMagicka;
            rpg.Gold = data.Gold;
            rpg.Spellbook.AddRange(player.KnownSpellIds);
            foreach (var item in player.Inventory)
            {
                // Plain choice (the code base maps no inventory row to a definition): the class bits
                // are the original category and the first byte the original item id.
                var matches = itemCatalog.Definitions.Where(value => value.OriginalCategory == item.ItemClass && value.OriginalItemId == item.SlotId).ToList();
                if (matches.Count != 1) throw new InvalidDataException("DOS_SAVE_ITEM_UNKNOWN:" + item.SlotIndex + ":" + item.ItemClass + ":" + item.SlotId);
                rpg.Items.Add(new ArenaRpgItemStateV01
                {
                    ItemId = matches[0].ItemDefinitionId,
                    OriginalCategory = (ArenaRpgItemCategoryV01)matches[0].OriginalCategory,
                    CurrentCondition = item.Condition,
                    MaximumCondition = item.MaximumCondition,
                    Equipped = item.Equipped,
                });
            }
            var game = new ArenaNewGameStateV01
            {
                CharacterName = player.Name.Trim(),
                SexVariant = player.Female,
                PortraitId = draft.Choice.PortraitId,
                Rpg = rpg,
                Settings = settings,
                Dungeon = new ArenaStartingDungeonStateV01(),
                Journal = new ArenaJournalStateV01(),
            };
            game.Universal.DosLegacy = new ArenaDosLegacyStateV01
            {
                SourceSlot = slot.SlotNumber,
                DecodedEngineBase64 = System.Convert.ToBase64String(slot.DecodedEngineBytes),
                CurrentWorldBase64 = slot.CurrentWorld?.ToBase64() ?? "",
                SourceFileSha256 = new Dictionary<string, string>(slot.SourceFileSha256, StringComparer.OrdinalIgnoreCase),
                StatesBase64 = System.Convert.ToBase64String(slot.StatesBytes),
                AutomapBase64 = System.Convert.ToBase64String(slot.AutomapBytes),
                CityDataBase64 = System.Convert.ToBase64String(slot.CityDataBytes),
                JournalBase64 = System.Convert.ToBase64String(slot.JournalBytes),
                MainQuestBase64 = System.Convert.ToBase64String(data.MainQuest),
                CityQuestsBase64 = System.Convert.ToBase64String(data.CityQuests),
                PalaceQuestsBase64 = System.Convert.ToBase64String(data.PalaceQuests),
                ArtifactQuestBase64 = System.Convert.ToBase64String(data.ArtifactQuest),
                SidecarsBase64 = slot.OptionalSidecars.ToDictionary(pair => pair.Key, pair => System.Convert.ToBase64String(pair.Value), StringComparer.OrdinalIgnoreCase),
            };
            var warnings = new List<string>();
            // Plain choice (no rule names the saved location's record): the active location at the
            // saved world coordinates, which the exterior return shares.
            var location = data.WorldMode == 4 && !data.ReturnToWilderness
                ? locations?.Locations.Where(value => value.Active && value.WorldX == data.WorldX && value.WorldY == data.WorldY).ToList()
                : null;
            if (location?.Count == 1)
            {
                game.Universal.WorldMap.CurrentLocationId = location[0].LocationId;
                game.Universal.DosImportResume = new ArenaDosImportResumeStateV01
                {
                    Pending = true,
                    LocationId = location[0].LocationId,
                    MapId = location[0].DestinationMapId,
                    ArrivalAnchorId = location[0].ArrivalAnchorId,
                    SourceLocationName = location[0].SourceName,
                    SourceMapName = slot.LoadedMapName,
                };
                warnings.Add("DOS_IMPORT_NOT_CONVERTED:POSITION");
            }
            else warnings.Add("DOS_IMPORT_NOT_CONVERTED:LOCATION:WORLD_MODE_" + data.WorldMode);
            if (quests != null)
            {
                ArenaDosMainCampaignMigrationV01.Apply(game, quests);
                ArenaDosArtifactSelectionHistoryMigrationV01.Apply(game, quests);
            }
            else warnings.Add("DOS_IMPORT_NOT_CONVERTED:MAIN_QUEST");
            // City, palace and artifact quests are restored when the game is loaded, through the
            // original generator where it can be replayed.
            if (data.CityQuests.Concat(data.PalaceQuests).Concat(data.ArtifactQuest).Any(value => value != 0))
                warnings.Add("DOS_IMPORT_NOT_CONVERTED:GENERATED_QUESTS");
            if (slot.CurrentWorld != null) warnings.Add("DOS_IMPORT_NOT_CONVERTED:WORLD_GEOMETRY");
            foreach (string part in new[] { "WORLD_CLOCK", "AUTOMAP", "JOURNAL", "CUSTOM_SPELLS", "STATUS_AND_EFFECTS", "KEYRING" })
                warnings.Add("DOS_IMPORT_NOT_CONVERTED:" + part);
            return new ArenaDosSaveConversionResultV01(game, warnings);
        }

        /// <summary>
        /// The terrain of the imported current world for one level, keyed by cell. Without a
        /// DOS legacy state there is nothing to project (basis NO_DOS_LEGACY). The decoding of the
        /// saved world geometry is not in the code base, so a saved world yields an empty
        /// projection with an UNRESOLVED basis, which callers only report.
        /// </summary>
        public static IReadOnlyDictionary<string, string> ProjectCurrentWorldTerrain(ArenaDosLegacyStateV01 legacy,
            ArenaNormalizedMapPackage package, string levelId, out string basis)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            var empty = new Dictionary<string, string>(StringComparer.Ordinal);
            if (legacy == null || string.IsNullOrWhiteSpace(legacy.CurrentWorldBase64))
            {
                basis = "NO_DOS_LEGACY";
                return empty;
            }
            basis = "UNRESOLVED:CURRENT_WORLD_GEOMETRY_DECODER_UNAVAILABLE:" + package.Identity.MapId + ":" + levelId;
            return empty;
        }
    }
}
