/*
 * Holds one spell effect's settings and creates them only through four static factories, since
 * every setter is private. Each factory clamps negative costs, magnitudes and durations to zero,
 * and gives the fields it doesn't use neutral values: zero damage and healing, zero damage
 * reduction, and a speed multiplier of 1. Every factory sets ComponentCount to 1 and builds a
 * colon-separated ComponentSummary from the same clamped values it stores. The two instant
 * factories keep the default Raycast delivery, while the buff factories set DeliveryKind
 * themselves.
 */
using System;

namespace TesArenaRemake.Foundation
{
    public sealed class ArenaGrayboxSpellEffectDefinition
    {
        public string Name { get; private set; } = "";
        public string EffectKind { get; private set; } = "";
        public string TargetKind { get; private set; } = "";
        /// <summary>
        /// The two instant factories never assign this, so their effects keep this Raycast default.
        /// </summary>
        public string DeliveryKind { get; private set; } = "Raycast";
        public float ManaCost { get; private set; }
        public float Magnitude { get; private set; }
        public float InstantDamage { get; private set; }
        public float InstantHealing { get; private set; }
        public float DurationSeconds { get; private set; }
        public string BuffKind { get; private set; } = "";
        public float BuffDamageReductionFraction { get; private set; }
        /// <summary>
        /// A value of 1 means no change in speed, which is why effects that are not speed buffs are
        /// given 1.
        /// </summary>
        public float BuffMoveSpeedMultiplier { get; private set; } = 1f;
        public int ComponentCount { get; private set; }
        public string ComponentSummary { get; private set; } = "";

        /// <summary>
        /// Magnitude and InstantDamage both get the clamped magnitude. For example, a magnitude of
        /// -5 stores 0, and a magnitude of 7.5 gives the summary suffix "InstantDamage:7.5" through
        /// the 0.## format.
        /// </summary>
        public static ArenaGrayboxSpellEffectDefinition CreateInstantDamage(string name, string effectKind, float manaCost, float magnitude, string targetKind)
        {
            return new ArenaGrayboxSpellEffectDefinition
            {
                Name = name,
                EffectKind = effectKind,
                TargetKind = targetKind,
                ManaCost = Math.Max(0f, manaCost),
                Magnitude = Math.Max(0f, magnitude),
                InstantDamage = Math.Max(0f, magnitude),
                InstantHealing = 0f,
                DurationSeconds = 0f,
                BuffKind = "",
                BuffDamageReductionFraction = 0f,
                BuffMoveSpeedMultiplier = 1f,
                ComponentCount = 1,
                ComponentSummary = $"{effectKind}:InstantDamage:{Math.Max(0f, magnitude):0.##}"
            };
        }

        /// <summary>
        /// Mirrors CreateInstantDamage, with the clamped magnitude going to InstantHealing instead
        /// of InstantDamage.
        /// </summary>
        public static ArenaGrayboxSpellEffectDefinition CreateInstantHealing(string name, string effectKind, float manaCost, float magnitude, string targetKind)
        {
            return new ArenaGrayboxSpellEffectDefinition
            {
                Name = name,
                EffectKind = effectKind,
                TargetKind = targetKind,
                ManaCost = Math.Max(0f, manaCost),
                Magnitude = Math.Max(0f, magnitude),
                InstantDamage = 0f,
                InstantHealing = Math.Max(0f, magnitude),
                DurationSeconds = 0f,
                BuffKind = "",
                BuffDamageReductionFraction = 0f,
                BuffMoveSpeedMultiplier = 1f,
                ComponentCount = 1,
                ComponentSummary = $"{effectKind}:InstantHealing:{Math.Max(0f, magnitude):0.##}"
            };
        }

        public static ArenaGrayboxSpellEffectDefinition CreateTimedSelfBuff(string name, string effectKind, float manaCost, float magnitude, float durationSeconds, string buffKind, float damageReductionFraction, float moveSpeedMultiplier = 1f)
        {
            float safeMagnitude = Math.Max(0f, magnitude);
            float safeDurationSeconds = Math.Max(0f, durationSeconds);
            // The reduction is capped at 0.95, so the stored fraction never reaches 1. The speed
            // multiplier is kept between 0.1 and 3.
            float safeDamageReduction = Math.Clamp(damageReductionFraction, 0f, 0.95f);
            float safeMoveSpeedMultiplier = Math.Clamp(moveSpeedMultiplier, 0.1f, 3f);
            // The summary shows the speed multiplier only when buffKind is exactly "MoveSpeed",
            // compared ordinally and so case-sensitively; otherwise it shows the damage reduction.
            // For example, MoveSpeed with a multiplier of 5 and a duration of 12.5 gives
            // "…:MoveSpeed:3:12.5s".
            float summaryMagnitude = string.Equals(buffKind, "MoveSpeed", StringComparison.Ordinal) ? safeMoveSpeedMultiplier : safeDamageReduction;
            // TargetKind and DeliveryKind are forced to Self whatever the caller intends.
            return new ArenaGrayboxSpellEffectDefinition
            {
                Name = name,
                EffectKind = effectKind,
                TargetKind = "Self",
                DeliveryKind = "Self",
                ManaCost = Math.Max(0f, manaCost),
                Magnitude = safeMagnitude,
                InstantDamage = 0f,
                InstantHealing = 0f,
                DurationSeconds = safeDurationSeconds,
                BuffKind = buffKind,
                BuffDamageReductionFraction = safeDamageReduction,
                BuffMoveSpeedMultiplier = safeMoveSpeedMultiplier,
                ComponentCount = 1,
                ComponentSummary = $"{effectKind}:TimedBuff:{buffKind}:{summaryMagnitude:0.##}:{safeDurationSeconds:0.##}s"
            };
        }

        public static ArenaGrayboxSpellEffectDefinition CreateTimedTargetBuff(
            string name,
            string effectKind,
            float manaCost,
            float magnitude,
            float durationSeconds,
            string buffKind,
            string targetKind,
            float moveSpeedMultiplier)
        {
            float safeMagnitude = Math.Max(0f, magnitude);
            float safeDurationSeconds = Math.Max(0f, durationSeconds);
            // This factory takes no damage-reduction argument, so the stored reduction is always 0
            // and the summary always shows the clamped speed multiplier.
            float safeMoveSpeedMultiplier = Math.Clamp(moveSpeedMultiplier, 0.1f, 3f);
            // A null, empty or whitespace targetKind falls back to "Player".
            return new ArenaGrayboxSpellEffectDefinition
            {
                Name = name,
                EffectKind = effectKind,
                TargetKind = string.IsNullOrWhiteSpace(targetKind) ? "Player" : targetKind,
                DeliveryKind = "Raycast",
                ManaCost = Math.Max(0f, manaCost),
                Magnitude = safeMagnitude,
                InstantDamage = 0f,
                InstantHealing = 0f,
                DurationSeconds = safeDurationSeconds,
                BuffKind = buffKind,
                BuffDamageReductionFraction = 0f,
                BuffMoveSpeedMultiplier = safeMoveSpeedMultiplier,
                ComponentCount = 1,
                ComponentSummary = $"{effectKind}:TimedBuff:{buffKind}:{safeMoveSpeedMultiplier:0.##}:{safeDurationSeconds:0.##}s"
            };
        }
    }
}
