/*
 * Maps a source presentation asset plus an optional original INF entity index to a population
 * binding. The binding names the anchor kind, class, actor template, entity template, generation
 * status and authority text. Static lookup tables hold the creature, guard and city-exterior
 * entries. Resolve walks fixed checks in order, so the first matching branch decides the result
 * and later branches only see inputs that earlier ones let through. Inputs that contradict a table
 * come back as an UnresolvedBlocking binding instead of an exception. SourceAssetForActorTemplate
 * runs the creature crosswalk backwards, from actor template id to asset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.Population
{
    public static class ArenaPopulationSourceRegistryV02
    {
        /// <summary>
        /// CreatureAuthority and PlacementAuthority are reused by the helpers and switch arms below
        /// as the binding's authority text. Several branches write their authority strings inline
        /// instead.
        /// </summary>
        public const string RegistryId = "ARENA_POPULATION_SOURCE_ENTITY_CROSSWALK_V02";
        public const string CreatureAuthority = "exact INF *ITEM entity-index/asset crosswalk plus accepted P2.7 ARENA.EXE creature table";
        public const string PlacementAuthority = "exact MIF entity/flat word joined to referenced INF flat-table entry";
        public const string HumanoidClassAuthority = "exact INF *ITEM 55..72 to original class ID 0..17 plus verified unpacked ACD class order";
        public const string CityExteriorNpcAuthority = "exact settlement climate-INF *ITEM 16..31 exterior-populace table joined to its source DFA identity";
        public const string PalaceRulerAuthority = "source palace interior flat zero plus destination ruler seed/gender; original ruler has no INF *ITEM entity index";
        /// <summary>
        /// Indexed by class id 0..17, which Resolve derives as entity index minus 55. The order
        /// must stay aligned with that numbering, because the name is read positionally.
        /// </summary>
        private static readonly string[] HumanoidClassNames =
        {
            "MAGE", "SPELLSWORD", "BATTLEMAGE", "SORCEROR", "HEALER", "NIGHTBLADE", "BARD",
            "BURGLAR", "ROGUE", "ACROBAT", "THIEF", "ASSASSIN", "MONK", "ARCHER", "RANGER",
            "BARBARIAN", "WARRIOR", "KNIGHT",
        };
        /// <summary>
        /// One entry per creature entity index 32..54, keyed case-insensitively by asset. The actor
        /// template does not always echo the asset name; for example, OGRE.DFA binds to the
        /// minotaur template.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, ArenaPopulationSourceBindingV02> MonstersByAsset =
            new Dictionary<string, ArenaPopulationSourceBindingV02>(StringComparer.OrdinalIgnoreCase)
            {
                ["RAT.DFA"] = Monster("RAT.DFA", 32, "ARENA-ACTOR-RAT-V01"),
                ["GOBLIN.DFA"] = Monster("GOBLIN.DFA", 33, "ARENA-ACTOR-GOBLIN-V01"),
                ["LIZRDMAN.DFA"] = Monster("LIZRDMAN.DFA", 34, "ARENA-ACTOR-LIZARD_MAN-V01"),
                ["WOLF.DFA"] = Monster("WOLF.DFA", 35, "ARENA-ACTOR-WOLF-V01"),
                ["SNOWWOLF.DFA"] = Monster("SNOWWOLF.DFA", 36, "ARENA-ACTOR-SNOW_WOLF-V01"),
                ["ORC.DFA"] = Monster("ORC.DFA", 37, "ARENA-ACTOR-ORC-V01"),
                ["SKELETON.DFA"] = Monster("SKELETON.DFA", 38, "ARENA-ACTOR-SKELETON-V01"),
                ["OGRE.DFA"] = Monster("OGRE.DFA", 39, "ARENA-ACTOR-MINOTAUR-V01"),
                ["SPIDER.DFA"] = Monster("SPIDER.DFA", 40, "ARENA-ACTOR-SPIDER-V01"),
                ["GHOUL.DFA"] = Monster("GHOUL.DFA", 41, "ARENA-ACTOR-GHOUL-V01"),
                ["HELLHOUN.DFA"] = Monster("HELLHOUN.DFA", 42, "ARENA-ACTOR-HELL_HOUND-V01"),
                ["GHOST.DFA"] = Monster("GHOST.DFA", 43, "ARENA-ACTOR-GHOST-V01"),
                ["ZOMBIE.DFA"] = Monster("ZOMBIE.DFA", 44, "ARENA-ACTOR-ZOMBIE-V01"),
                ["TROLL.DFA"] = Monster("TROLL.DFA", 45, "ARENA-ACTOR-TROLL-V01"),
                ["WRAITH.DFA"] = Monster("WRAITH.DFA", 46, "ARENA-ACTOR-WRAITH-V01"),
                ["BEHOLDER.DFA"] = Monster("BEHOLDER.DFA", 47, "ARENA-ACTOR-HOMONCULUS-V01"),
                ["ICEGOLEM.DFA"] = Monster("ICEGOLEM.DFA", 48, "ARENA-ACTOR-ICE_GOLEM-V01"),
                ["STONEGOL.DFA"] = Monster("STONEGOL.DFA", 49, "ARENA-ACTOR-STONE_GOLEM-V01"),
                ["IRONGOLE.DFA"] = Monster("IRONGOLE.DFA", 50, "ARENA-ACTOR-IRON_GOLEM-V01"),
                ["FIREDAEM.DFA"] = Monster("FIREDAEM.DFA", 51, "ARENA-ACTOR-FIRE_DAEMON-V01"),
                ["MEDUSA.DFA"] = Monster("MEDUSA.DFA", 52, "ARENA-ACTOR-MEDUSA-V01"),
                ["VAMPIRE.DFA"] = Monster("VAMPIRE.DFA", 53, "ARENA-ACTOR-VAMPIRE-V01"),
                ["LICH.DFA"] = Monster("LICH.DFA", 54, "ARENA-ACTOR-LICH-V01")
            };

        /// <summary>
        /// Case-insensitive membership test. Resolve consults it only after every numbered branch
        /// has passed, so the entity index does not decide the guard case.
        /// </summary>
        private static readonly HashSet<string> GuardAssets = new(new[] { "GUARD1D.IMG", "GUARD1M.IMG" }, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sparse by design: 24, 25 and 27 are absent, so those indices fall through to the
        /// musician and service branches of Resolve. Keys compare by int, while the stored asset is
        /// compared case-insensitively at lookup time.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, (string Asset, string Class)> CityExteriorNpcs =
            new Dictionary<int, (string Asset, string Class)>
            {
                [16] = ("BEG#1.DFA", "CITY_BEGGAR_NPC_ANCHOR"),
                [17] = ("FIREMN.DFA", "CITY_FIRE_PERFORMER_NPC_ANCHOR"),
                [18] = ("HOKER1.DFA", "CITY_HAWKER_VARIANT_1_NPC_ANCHOR"),
                [19] = ("HOKER2.DFA", "CITY_HAWKER_VARIANT_2_NPC_ANCHOR"),
                [20] = ("HOKER3.DFA", "CITY_HAWKER_VARIANT_3_NPC_ANCHOR"),
                [21] = ("JSTER1.DFA", "CITY_JESTER_NPC_ANCHOR"),
                [22] = ("MERCH1.DFA", "CITY_MERCHANT_VARIANT_1_NPC_ANCHOR"),
                [23] = ("MERCH2.DFA", "CITY_MERCHANT_VARIANT_2_NPC_ANCHOR"),
                [26] = ("PREST1.DFA", "CITY_PRIEST_NPC_ANCHOR"),
                [28] = ("SHADY1.DFA", "CITY_SHADY_FIGURE_NPC_ANCHOR"),
                [29] = ("SNAKTM.DFA", "CITY_SNAKE_TAMER_NPC_ANCHOR"),
                [30] = ("VENDER.DFA", "CITY_VENDOR_NPC_ANCHOR"),
                [31] = ("WIZZ1.DFA", "CITY_WIZARD_NPC_ANCHOR")
            };

        /// <summary>
        /// The dictionary's value collection already implements IReadOnlyCollection, so the cast
        /// exposes all 23 creature bindings without copying them.
        /// </summary>
        public static IReadOnlyCollection<ArenaPopulationSourceBindingV02> MonsterBindings => (IReadOnlyCollection<ArenaPopulationSourceBindingV02>)MonstersByAsset.Values;

        /// <summary>
        /// Reverse lookup by ordinal template id. SingleOrDefault would throw if two creatures
        /// shared a template, which the current table avoids. Jagar Tharn has no creature-table
        /// entry, so it is special-cased and returns the bare "JTHARN" identity. Any other unknown
        /// template throws.
        /// </summary>
        public static string SourceAssetForActorTemplate(string actorTemplateId)
        {
            if (string.IsNullOrWhiteSpace(actorTemplateId)) throw new ArgumentException("Actor template identity is required.", nameof(actorTemplateId));
            var match = MonstersByAsset.Values.SingleOrDefault(value => string.Equals(value.ActorTemplateId, actorTemplateId, StringComparison.Ordinal));
            if (match is not null) return match.SourceAssetId;
            if (string.Equals(actorTemplateId, "ARENA-ACTOR-JAGAR_THARN-V01", StringComparison.Ordinal)) return "JTHARN";
            throw new InvalidOperationException("Actor template has no source presentation asset crosswalk: " + actorTemplateId);
        }

        /// <summary>
        /// The asset is uppercased once, so the later ordinal comparisons in the captive branch,
        /// the palace branch and ServiceRole behave case-insensitively. A null index means the
        /// placement has no INF entity entry.
        /// </summary>
        public static ArenaPopulationSourceBindingV02 Resolve(string sourceAssetId, int? originalEntityIndex)
        {
            if (string.IsNullOrWhiteSpace(sourceAssetId)) throw new ArgumentException("Source asset identity is required.", nameof(sourceAssetId));
            var asset = sourceAssetId.ToUpperInvariant();
            // A creature asset is accepted with a null index or with its own index. Example:
            // RAT.DFA with 32 resolves to the rat binding, while RAT.DFA with 33 blocks.
            if (MonstersByAsset.TryGetValue(asset, out var monster))
            {
                return !originalEntityIndex.HasValue || originalEntityIndex == monster.OriginalEntityIndex
                    ? monster
                    : Blocking(asset, originalEntityIndex, "creature asset/entity-index mismatch");
            }
            // Any creature-range index whose asset is not in the creature table blocks here,
            // before the later index-based branches can claim it.
            if (originalEntityIndex is >= 32 and <= 54)
            {
                return Blocking(asset, originalEntityIndex, "creature entity index resolved to an unexpected asset");
            }
            // Index 73 resolves only with JTHARN and yields the special boss binding. It uses the
            // same creature entity template and authority text as the creature entries.
            if (originalEntityIndex == 73)
            {
                return string.Equals(asset, "JTHARN", StringComparison.OrdinalIgnoreCase)
                    ? new(asset, 73, ArenaPopulationAnchorKindV02.SpecialBoss, "SPECIAL_BOSS_SPAWN", "ARENA-ACTOR-JAGAR_THARN-V01",
                        "ARENA-ENTITY-CREATURE-V01", "GENERATED_EXACT", CreatureAuthority)
                    : Blocking(asset, originalEntityIndex, "Jagar Tharn entity index resolved to an unexpected asset");
            }
            // Asset and index must agree. Example: 22 with merch1.dfa gives the merchant variant 1
            // anchor, while 22 with HOKER1.DFA blocks. Indices missing from the table skip this
            // branch.
            if (originalEntityIndex is int cityIndex &&
                CityExteriorNpcs.TryGetValue(cityIndex, out var cityNpc))
            {
                return string.Equals(asset, cityNpc.Asset, StringComparison.OrdinalIgnoreCase)
                    ? new(asset, originalEntityIndex, ArenaPopulationAnchorKindV02.CitizenNpc, cityNpc.Class, null,
                        "ARENA-ENTITY-CITY-EXTERIOR-NPC-V01", "GENERATED_EXACT",
                        "exact MIF entity/flat word joined to referenced INF flat-table entry; exact settlement climate-INF *ITEM 16..31 exterior-populace table joined to its source DFA identity; accepted BB-NPC-01 dialogue resolver and source role section binding")
                    : Blocking(asset, originalEntityIndex, "city exterior NPC index resolved to an unexpected asset");
            }
            // There is no asset check here. Example: index 60 gives class id 5, class
            // "HUMANOID_ACTOR_CLASS_005_NIGHTBLADE" and template "ARENA-HUMANOID-CLASS-005-V01".
            // The 55..72 range maps exactly onto the 18 class names, so the array index stays in
            // bounds.
            if (originalEntityIndex is >= 55 and <= 72)
            {
                var player = originalEntityIndex.Value - 55;
                return new(asset, originalEntityIndex, ArenaPopulationAnchorKindV02.HumanoidActor,
                    $"HUMANOID_ACTOR_CLASS_{player:D3}_{HumanoidClassNames[player]}",
                    "ARENA-HUMANOID-CLASS-" + player.ToString("D3") + "-V01",
                    "ARENA-ENTITY-HUMANOID-CLASS-ACTOR-V01",
                    "GENERATED_BOUNDED",
                    "exact MIF entity/flat word joined to referenced INF flat-table entry; exact INF *ITEM 55..72 to original class ID 0..17 plus verified unpacked ACD class order; equipment/material presentation selection remains explicit and fail-closed");
            }
            // Index 11 requires PRINCE.IMG and index 12 requires PRINCESS.IMG. The comparison runs
            // against the uppercased asset.
            if (originalEntityIndex is 11 or 12)
            {
                return asset != (originalEntityIndex == 11 ? "PRINCE.IMG" : "PRINCESS.IMG")
                    ? Blocking(asset, originalEntityIndex, "quest captive asset/entity-index mismatch")
                    : new(asset, originalEntityIndex, ArenaPopulationAnchorKindV02.CitizenNpc,
                        "QUEST_CAPTIVE_NPC_ANCHOR", null, "ARENA-ENTITY-QUEST-CAPTIVE-NPC-V01",
                        "GENERATED_EXACT",
                        "exact MIF entity/flat word joined to referenced INF flat-table entry; CD1.07 2000:B9E2..B9EE and RD1/RD2 INF11/12");
            }
            // Indices 83..90 become generic citizens whatever their asset.
            if (originalEntityIndex is >= 83 and <= 90)
            {
                return new(asset, originalEntityIndex, ArenaPopulationAnchorKindV02.CitizenNpc,
                    "CITIZEN_NPC_SPAWN", null, "ARENA-ENTITY-CITIZEN-NPC-V01",
                    "GENERATED_EXACT",
                    "exact MIF entity/flat word joined to referenced INF flat-table entry; accepted BB-NPC-04 generation and BB-NPC-01 dialogue authority");
            }
            // Both indices share one service binding. The role text is chosen from the asset, not
            // the index.
            if (originalEntityIndex is 15 or 27)
            {
                return new(asset, originalEntityIndex, ArenaPopulationAnchorKindV02.ServiceNpc,
                    ServiceRole(asset), null, "ARENA-ENTITY-SERVICE-NPC-V01",
                    "ANCHOR_IMPORTED_BEHAVIOR_DEFERRED",
                    "exact MIF entity/flat word joined to referenced INF flat-table entry; service behavior deferred without removing source NPC");
            }
            // The or pattern binds to the asset alone, so this branch needs a null index and
            // either ruler asset. A ruler asset that carries an index skips it.
            if (!originalEntityIndex.HasValue && asset is "KING.IMG" or "QUEEN.IMG")
            {
                return new(asset, null, ArenaPopulationAnchorKindV02.CitizenNpc,
                    "PALACE_RULER_NPC_ANCHOR", null, "ARENA-ENTITY-PALACE-RULER-NPC-V01",
                    "GENERATED_EXACT",
                    "exact MIF entity/flat word joined to referenced INF flat-table entry; source palace interior flat zero plus destination ruler seed/gender; original ruler has no INF *ITEM entity index");
            }
            // The original index is kept as given, which can be null. A guard asset with an index
            // already consumed above, such as 83, never reaches this branch.
            if (GuardAssets.Contains(asset))
            {
                return new(asset, originalEntityIndex, ArenaPopulationAnchorKindV02.GuardNpc,
                    "GUARD_NPC_ANCHOR", null, "ARENA-ENTITY-GUARD-NPC-V01", "ANCHOR_IMPORTED_BEHAVIOR_DEFERRED",
                    "exact MIF entity/flat word joined to referenced INF flat-table entry; accepted P2.7 guard authority; unresolved lifecycle branches fail closed");
            }
            // Remaining numbered indices map to fixed anchors. A null index with any other asset
            // becomes a decorative fixture. Everything else blocks, including 0, 9, 10, 74..82,
            // indices above 90 and negatives.
            return originalEntityIndex switch
            {
                1 => new(asset, 1, ArenaPopulationAnchorKindV02.FixedItem, "PROGRESSION_ITEM_ANCHOR",
                    null, "ARENA-ENTITY-FIXED-ITEM-V01", "GENERATED_EXACT",
                    PlacementAuthority),
                2 => new(asset, 2, ArenaPopulationAnchorKindV02.Corpse, "CORPSE_CONTAINER_ANCHOR",
                    null, "ARENA-ENTITY-CORPSE-V01", "GENERATED_EXACT",
                    PlacementAuthority),
                3 => new(asset, 3, ArenaPopulationAnchorKindV02.Container, "EQUIPMENT_REMNANT_CONTAINER",
                    null, "ARENA-ENTITY-CONTAINER-V01", "GENERATED_EXACT",
                    PlacementAuthority),
                >= 4 and <= 6 => new(asset, originalEntityIndex, ArenaPopulationAnchorKindV02.Container,
                    "TREASURE_NODE_ANCHOR", null, "ARENA-ENTITY-TREASURE-NODE-V01", "GENERATED_EXACT",
                    PlacementAuthority),
                7 or 8 => new(asset, originalEntityIndex, ArenaPopulationAnchorKindV02.Container,
                    "CHEST_CONTAINER_ANCHOR", null, "ARENA-ENTITY-CHEST-CONTAINER-V01", "GENERATED_EXACT",
                    PlacementAuthority),
                13 or 14 => new(asset, originalEntityIndex, ArenaPopulationAnchorKindV02.ScriptOrAmbient,
                    "QUEST_SCRIPT_ANCHOR", null, "ARENA-ENTITY-SCRIPT-ANCHOR-V01", "QUEST_OWNED_DEFERRED",
                    "exact MIF entity/flat word joined to referenced INF flat-table entry; exact original consumer is quest-owned"),
                24 or 25 => new(asset, originalEntityIndex, ArenaPopulationAnchorKindV02.CitizenNpc,
                    originalEntityIndex == 24 ? "CITY_MUSICIAN_VARIANT_1_NPC_ANCHOR" : "CITY_MUSICIAN_VARIANT_2_NPC_ANCHOR",
                    null, "ARENA-ENTITY-CITY-EXTERIOR-NPC-V01", "GENERATED_EXACT",
                    "exact MIF entity/flat word joined to referenced INF flat-table entry; non-quest musician uses BB-NPC-01 section 0112/0127 dialogue"),
                _ when !originalEntityIndex.HasValue => new(asset, null, ArenaPopulationAnchorKindV02.DecorativeFixture,
                    "DECORATIVE_FIXTURE", null, "ARENA-ENTITY-STATIC-FIXTURE-V01", "GENERATED_EXACT",
                    PlacementAuthority),
                _ => Blocking(asset, originalEntityIndex, "unregistered INF entity index")
            };
        }

        /// <summary>
        /// Every creature entry shares the monster kind, the spawn class, the creature entity
        /// template and the creature authority. Only the asset, index and actor template vary.
        /// </summary>
        private static ArenaPopulationSourceBindingV02 Monster(string asset, int entityIndex, string actorTemplateId) =>
            new(asset, entityIndex, ArenaPopulationAnchorKindV02.Monster, "MONSTER_SPAWN", actorTemplateId,
                "ARENA-ENTITY-CREATURE-V01", "GENERATED_EXACT", CreatureAuthority);

        /// <summary>
        /// Keeps the caller's asset and index, and appends the reason to the placement authority.
        /// Callers detect failure through the UnresolvedBlocking kind, since Resolve itself throws
        /// only on a blank asset.
        /// </summary>
        private static ArenaPopulationSourceBindingV02 Blocking(string asset, int? entityIndex, string reason) =>
            new(asset, entityIndex, ArenaPopulationAnchorKindV02.UnresolvedBlocking,
                "UNRESOLVED_BLOCKING", null, "ARENA-ENTITY-UNRESOLVED-V01", "SOURCE_DAMAGED_BLOCKING",
                "exact MIF entity/flat word joined to referenced INF flat-table entry; " + reason);

        /// <summary>
        /// Matches uppercase names because Resolve passes the uppercased asset. Any unlisted asset
        /// gets the generic service role rather than blocking.
        /// </summary>
        private static string ServiceRole(string asset) => asset switch
        {
            "BARTEND.DFA" => "INNKEEPER_OR_BARTENDER_NPC_ANCHOR",
            "PREST1.DFA" or "PREST2.DFA" => "TEMPLE_PRIEST_NPC_ANCHOR",
            "SMITH.DFA" => "SMITH_SERVICE_NPC_ANCHOR",
            "WIZZ1.DFA" => "MAGE_SERVICE_NPC_ANCHOR",
            "JSTER1.DFA" => "JESTER_NPC_ANCHOR",
            _ => "SERVICE_NPC_ANCHOR"
        };
    }
}
