/*
 * Names the two character creation paths and gathers the identity strings and version numbers for
 * game start. These cover contracts, schemas, loadout and spell registries, HUD profiles, control
 * and controller profiles, and rebinding. No member carries logic; the values matter only where
 * other code compares or stores them.
 */
using System.Numerics;
using System.Text.Json;

namespace TesArenaRemake.Foundation.GameStart
{
    public enum ArenaCharacterCreationPathV01 { Questionnaire, DirectClassSelection }

    public static class ArenaGameStartAuthorityV01
    {
        public const string Contract = "ARENA_GAME_START_CHARACTER_CREATION_FINAL_UI_V01";
        public const string CharacterSchema = "ARENA_CHARACTER_IDENTITY_SCHEMA_V01";
        public const string ChoiceSchema = "ARENA_CHARACTER_CREATION_CHOICE_SCHEMA_V01";
        public const string SaveSchema = "ARENA_GAME_START_SAVE_PAYLOAD_V01";
        public const int SaveSchemaVersion = 6;
        public const int MinimumCompatibleSaveSchemaVersion = 3;
        public const string LoadoutRegistry = "ARENA_STARTING_LOADOUT_REGISTRY_V01";
        public const string SpellRegistry = "ARENA_STARTING_SPELL_ASSIGNMENT_REGISTRY_V01";
        public const string ClassicHud = "ARENA_HUD_PROFILE_CLASSIC_ARENA_V01";
        public const string ModernHud = "ARENA_HUD_PROFILE_MODERN_MINIMAL_V01";
        public const string ClassicControls = "ARENA_CONTROL_PROFILE_CLASSIC_ARENA_V01";
        public const string ModernControls = "ARENA_CONTROL_PROFILE_MODERN_MORROWIND_STYLE_V01";
        public const string Controller = "ARENA_CONTROLLER_PROFILE_V01";
        public const string RebindingSchema = "ARENA_REBINDING_SCHEMA_V01";

        /// <summary>
        /// RandomConditionSelection and RandomMagicQualitySelection hold the same string, so a
        /// comparison by value cannot tell them apart. The same holds for ReviewLoadout and
        /// TemporaryCharacter.
        /// </summary>
        public const string RandomConditionSelection =
            "SOURCE_PROVEN_ITEM_RUNTIME_V02";
        public const string RandomMagicQualitySelection =
            "SOURCE_PROVEN_ITEM_RUNTIME_V02";
        public const string DynamicLoot =
            "SOURCE_PROVEN_ACD_LOCATION_LOOT_RUNTIME_V02";
        public const string ReviewLoadout = "DISABLED_IN_PRODUCTION";
        public const string TemporaryCharacter = "DISABLED_IN_PRODUCTION";
    }
}
