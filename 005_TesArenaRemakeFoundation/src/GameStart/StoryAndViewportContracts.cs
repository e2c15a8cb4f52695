
/*
 * Names HUD profiles, quest dialogue choices, journal states, vitals and service families as int
 * enums.
 */
namespace TesArenaRemake.Foundation.GameStart;

public enum ArenaHudProfileV01 { ModernMinimal, ClassicArena, Both, ClassicEnhanced, ClassicVanilla, Modern, ModernEnhanced, Original, Classic }

public enum ArenaQuestDialogueChoiceV01 { None, Accept, Decline, Continue, Exit, Back, End }

public enum ArenaJournalStatusV01 { Active, Completed, Failed }

public enum ArenaVitalIdV03 { Health, Fatigue, MagickaOrSpellPoints }

/// <summary>
/// MageGuild and Guild equal MagesGuild (3), and Shop equals Equipment (5), not EquipmentStore (0).
/// </summary>
public enum ArenaServiceFamilyV01
    { EquipmentStore, Inn, Temple, MagesGuild, NonCommercial, Equipment, Innkeeper, Mage, Magic, Smith, Tavern, Store, MageGuild = MagesGuild, Shop = Equipment, Guild = MagesGuild }
