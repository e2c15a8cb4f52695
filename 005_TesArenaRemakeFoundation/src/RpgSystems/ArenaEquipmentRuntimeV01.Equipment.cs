using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.PlayableRuntime;

namespace TesArenaRemake.Foundation.RpgSystems
{
    /// <summary>
    /// Equipping, weapon damage and wear, and the use of potions and spell-bearing items on the RPG
    /// item state.
    /// </summary>
    public static partial class ArenaEquipmentRuntimeV01
    {
        /// <summary>
        /// Whether the owner may equip the item now: a broken item never, a two-handed weapon not
        /// beside an equipped shield, and a shield not beside an equipped two-handed weapon.
        /// </summary>
        public static bool CanEquip(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 owner, ArenaRpgItemStateV01 item, out string rejection)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            if (item == null) throw new ArgumentNullException(nameof(item));
            rejection = "";
            if (item.Broken)
            {
                rejection = "ITEM_BROKEN";
                return false;
            }
            var others = owner.Items.Where(value => value != null && value.Equipped && !ReferenceEquals(value, item)).ToList();
            if (item.OriginalCategory == ArenaRpgItemCategoryV01.Weapon && Hands(registry, item) >= 2
                && others.Any(value => value.ShieldType.HasValue))
            {
                rejection = "TWO_HANDED_WEAPON_WITH_SHIELD";
                return false;
            }
            if (item.ShieldType.HasValue
                && others.Any(value => value.OriginalCategory == ArenaRpgItemCategoryV01.Weapon && Hands(registry, value) >= 2))
            {
                rejection = "SHIELD_WITH_TWO_HANDED_WEAPON";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Equips the item when CanEquip allows it, taking off whatever the owner wears in the same
        /// place (another weapon, another shield, or armour of the same type).
        /// </summary>
        public static bool Equip(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 owner, ArenaRpgItemStateV01 item, out string status)
        {
            if (!CanEquip(registry, owner, item, out status)) return false;
            foreach (var other in owner.Items.Where(value => value != null && value.Equipped && !ReferenceEquals(value, item)))
            {
                bool samePlace = item.OriginalCategory == ArenaRpgItemCategoryV01.Weapon
                    ? other.OriginalCategory == ArenaRpgItemCategoryV01.Weapon
                    : item.ShieldType.HasValue
                        ? other.ShieldType.HasValue
                        : !other.ShieldType.HasValue && other.OriginalCategory == item.OriginalCategory && other.OriginalTypeId == item.OriginalTypeId;
                if (samePlace) other.Equipped = false;
            }
            item.Equipped = true;
            status = "EQUIPPED";
            return true;
        }

        /// <summary>
        /// The equipment's armor in each of the seven body regions: every equipped, unbroken armor
        /// piece adds its contribution to the region its subtype names, and an equipped shield adds
        /// its contribution to every region (the rule ArenaRegionalDefenseProductProjectionV02 uses).
        /// </summary>
        public static int[] CalculateRegionalArmor(ArenaGlobalRpgRegistryV01 registry, IEnumerable<ArenaRpgItemStateV01> items)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (items == null) throw new ArgumentNullException(nameof(items));
            const int regionCount = 7;
            var armor = new int[regionCount];
            foreach (var item in items)
            {
                if (item == null || !item.Equipped || item.Broken || item.ArmorContribution == 0) continue;
                if (item.ShieldType.HasValue)
                {
                    for (int region = 0; region < regionCount; region++) armor[region] += item.ArmorContribution;
                }
                else if (item.ArmorSubtype >= 0 && item.ArmorSubtype < regionCount)
                {
                    armor[item.ArmorSubtype] += item.ArmorContribution;
                }
            }
            return armor;
        }

        /// <summary>
        /// The weapon's damage range: the given range, nothing while the weapon is broken.
        /// </summary>
        public static (int Low, int High) CalculateWeaponDamageRange(ArenaGlobalRpgRegistryV01 registry, ArenaRpgItemStateV01 item, int low, int high)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (item == null) throw new ArgumentNullException(nameof(item));
            return item.Broken ? (0, 0) : (low, high);
        }

        /// <summary>
        /// Bare-handed damage, 2 to 3 (the controller's own default when no RPG state is bound).
        /// </summary>
        public static (int Low, int High) CalculateUnarmedDamageRange(IEnumerable<ArenaRpgItemStateV01> items)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            return (2, 3);
        }

        /// <summary>
        /// The divisor applied to a weapon's physical damage: the given one for an ordinary
        /// weapon, 3 for an artifact weapon (whose hits are the ones that wear it down).
        /// </summary>
        public static int ApplyArtifactPhysicalDamage(ArenaRpgItemStateV01 weapon, int divisor)
        {
            if (weapon == null) throw new ArgumentNullException(nameof(weapon));
            return weapon.ArtifactId.HasValue ? 3 : Math.Max(1, divisor);
        }

        /// <summary>
        /// Wears the item down by the damage dealt, divided by its material index (harder
        /// materials wear slower, at least one point a hit), and returns the condition left. An
        /// item at 0 is broken; with both destroyAtZero and unequipAtZero it is also taken off
        /// (removing a destroyed item from its owner is the caller's).
        /// </summary>
        public static int ApplyConditionLoss(ArenaRpgItemStateV01 item, int damage, int materialIndex, bool destroyAtZero, bool unequipAtZero)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (damage <= 0 || item.MaximumCondition <= 0) return item.CurrentCondition;
            int loss = Math.Max(1, damage / Math.Max(1, materialIndex));
            item.CurrentCondition = Math.Max(0, item.CurrentCondition - loss);
            if (item.CurrentCondition == 0)
            {
                item.Broken = true;
                if (destroyAtZero && unequipAtZero) item.Equipped = false;
            }
            return item.CurrentCondition;
        }

        /// <summary>
        /// Takes the fixed VOLENDRUNG proc loss off the artifact's condition; returns what is left.
        /// </summary>
        public static int ApplyVolendrungSpecialConditionLoss(ArenaGlobalRpgStateV01 owner, ArenaRpgItemStateV01 item)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            if (item == null) throw new ArgumentNullException(nameof(item));
            item.CurrentCondition = Math.Max(0, item.CurrentCondition - ArenaOriginalVolendrungSecondaryRuntimeV01.FixedConditionLoss);
            if (item.CurrentCondition == 0) item.Broken = true;
            return item.CurrentCondition;
        }

        /// <summary>
        /// The registry spell a potion's effect id names, or null when the registry has none.
        /// </summary>
        public static ArenaSpellDefinitionV01 RequirePotionSpell(ArenaGlobalRpgRegistryV01 registry, int effectId)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            return registry.Spells.SingleOrDefault(value => value.OriginalId == effectId);
        }

        /// <summary>
        /// Applies a drunk potion's spell to the drinker, with no magicka cost. A potion whose
        /// effect has no spell is used up with nothing applied.
        /// </summary>
        public static ArenaMagicItemUseResultV01 ApplyPotionEffect(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 owner, int effectId)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            var spell = RequirePotionSpell(registry, effectId);
            if (spell == null) return new ArenaMagicItemUseResultV01(true, true, 0, 0, null, "POTION_EFFECT_NONE:" + effectId);
            var cast = ArenaMagicRuntimeV01.ResolvePreparedCast(registry, owner, spell, null, FreeCast(owner, spell, "POTION_CAST_PREPARED"));
            return new ArenaMagicItemUseResultV01(true, true, 0, 0, cast, "POTION_APPLIED:" + effectId + ";" + cast.Telemetry);
        }

        /// <summary>
        /// Prepares the use of a spell-bearing item: the spell comes from the artifact, else from
        /// the item's magic effect id. A charged item spends one charge (none left refuses); an
        /// item without charges is used up and leaves the owner's items. Nothing is spent when the
        /// item has no spell or no target is available.
        /// </summary>
        public static ArenaPreparedSpellBearingItemUseV01 PrepareSpellBearingItemUse(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 owner, ArenaRpgItemStateV01 item, bool targetAvailable, bool hasCharges)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            if (item == null) throw new ArgumentNullException(nameof(item));
            var refused = new ArenaPreparedSpellBearingItemUseV01 { RemainingCondition = item.CurrentCondition, RemainingCharges = item.Charges };
            int? spellId = item.ArtifactId is { } artifact ? registry.Artifact(artifact).OriginalSpellId : item.ExplicitMagicEffectId;
            var spell = spellId is { } id ? registry.Spells.SingleOrDefault(value => value.OriginalId == id) : null;
            if (spell == null) { refused.Telemetry = "MAGIC_ITEM_SPELL_UNRESOLVED"; return refused; }
            if (!targetAvailable) { refused.Telemetry = "MAGIC_ITEM_TARGET_UNAVAILABLE"; return refused; }
            if (hasCharges && item.Charges <= 0) { refused.Telemetry = "MAGIC_ITEM_NO_CHARGES"; return refused; }
            bool removed = false;
            if (hasCharges) item.Charges--;
            else removed = owner.Items.Remove(item);
            return new ArenaPreparedSpellBearingItemUseV01
            {
                Prepared = true,
                ItemRemoved = removed,
                RemainingCondition = item.CurrentCondition,
                RemainingCharges = item.Charges,
                Spell = spell,
                PreparedCast = FreeCast(owner, spell, "MAGIC_ITEM_CAST_PREPARED"),
                Telemetry = "MAGIC_ITEM_PREPARED:" + spell.OriginalId
            };
        }

        /// <summary>
        /// Resolves a prepared item use on the target (the owner when null).
        /// </summary>
        public static ArenaMagicItemUseResultV01 ResolvePreparedSpellBearingItemUse(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 owner, ArenaGlobalRpgStateV01 target, ArenaPreparedSpellBearingItemUseV01 prepared)
        {
            if (prepared == null) throw new ArgumentNullException(nameof(prepared));
            if (!prepared.Prepared)
                return new ArenaMagicItemUseResultV01(false, prepared.ItemRemoved, prepared.RemainingCondition, prepared.RemainingCharges, null, prepared.Telemetry);
            var cast = ArenaMagicRuntimeV01.ResolvePreparedCast(registry, owner, prepared.Spell, target, prepared.PreparedCast);
            return new ArenaMagicItemUseResultV01(true, prepared.ItemRemoved, prepared.RemainingCondition, prepared.RemainingCharges, cast, prepared.Telemetry + ";" + cast.Telemetry);
        }

        /// <summary>
        /// Prepares and resolves a spell-bearing item use in one step.
        /// </summary>
        public static ArenaMagicItemUseResultV01 UseSpellBearingItem(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 owner, ArenaRpgItemStateV01 item, ArenaGlobalRpgStateV01 target, bool hasCharges)
        {
            return ResolvePreparedSpellBearingItemUse(registry, owner, target, PrepareSpellBearingItemUse(registry, owner, item, true, hasCharges));
        }

        /// <summary>
        /// The item's condition in words, by its share of the maximum: Broken at 0, New when full,
        /// and bands between (an item without a maximum reads New).
        /// </summary>
        public static string ConditionBand(ArenaRpgItemStateV01 item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (item.MaximumCondition <= 0) return "New";
            int percent = (int)((long)Math.Max(0, item.CurrentCondition) * 100 / item.MaximumCondition);
            return percent switch
            {
                <= 0 => "Broken",
                < 10 => "Very poor",
                < 30 => "Poor",
                < 50 => "Worn",
                < 70 => "Fair",
                < 85 => "Good",
                < 100 => "Very good",
                _ => "New"
            };
        }

        /// <summary>
        /// A new constructed magic item carrying the row's spell, with the given condition (also
        /// its maximum) and charges.
        /// </summary>
        public static ArenaRpgItemStateV01 CreateItemWithMagicEffectRow(ArenaMagicEffectRowDefinitionV01 row, string itemId, int condition, int charges)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));
            if (charges < 0) throw new ArgumentOutOfRangeException(nameof(charges));
            var item = CreateItemWithCondition(itemId, condition, condition);
            item.OriginalCategory = ArenaRpgItemCategoryV01.ConstructedMagicItem;
            item.MagicEffectRowIndex = row.RowIndex;
            item.ExplicitMagicEffectId = row.DirectOriginalSpellId is { } spellId ? checked((byte)spellId) : null;
            item.Charges = checked((ushort)charges);
            return item;
        }

        /// <summary>
        /// Adds an artifact to the owner's items; false (nothing added) when the owner already
        /// holds that artifact.
        /// </summary>
        public static bool RegisterArtifact(ArenaGlobalRpgStateV01 owner, ArenaRpgItemStateV01 artifact)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            if (artifact?.ArtifactId == null) throw new ArgumentException("An artifact item is required.", nameof(artifact));
            if (owner.Items.Any(value => value != null && value.ArtifactId == artifact.ArtifactId)) return false;
            owner.Items.Add(artifact);
            return true;
        }

        private static byte Hands(ArenaGlobalRpgRegistryV01 registry, ArenaRpgItemStateV01 item)
        {
            var weapon = registry.Weapons.FirstOrDefault(value => value.OriginalId == item.OriginalTypeId);
            return Math.Max(item.Hands, weapon?.Hands ?? (byte)0);
        }

        // The item pays for the cast, so no magicka is debited; the cast still carries its cost as
        // the spell point value it delivers.
        private static ArenaPreparedCastV01 FreeCast(ArenaGlobalRpgStateV01 owner, ArenaSpellDefinitionV01 spell, string telemetry)
        {
            return new ArenaPreparedCastV01(true, ArenaEffectResolutionV01.Applied, 0, spell.OriginalId, spell.Target, telemetry)
            {
                IncomingSpellPointValue = ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, owner.StoredLevel)
            };
        }
    }
}
