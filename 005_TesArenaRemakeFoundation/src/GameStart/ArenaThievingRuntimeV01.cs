/*
 * Computes lockpicking and theft odds from a character's Intelligence, Agility, class and stored
 * level against a target difficulty, and rolls attempts with the RNG state kept on the shared RPG
 * state object. Chance is the single formula; Attempt and LockAppraisalMessage both build on it,
 * and the appraisal text is picked from the resulting percentage. Attempt and
 * RollBuildingLockDifficulty copy the RNG state and consumption count out of the RPG state, draw,
 * then write both back, so the caller's RPG object must be kept for the sequence to continue.
 * Appraisal draws nothing and leaves the RNG untouched.
 */
using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// Result of one attempt, with the RNG state and consumption count before and after so the
    /// draws can be replayed or audited; NoticeRoll is null when the attempt succeeded.
    /// </summary>
    public sealed record ArenaThievingAttemptV01(
        int ChancePercent,
        int AttemptRoll,
        int? NoticeRoll,
        bool Success,
        bool Noticed,
        uint RngPrestate,
        uint RngPoststate,
        ulong RngConsumptionBefore,
        ulong RngConsumptionAfter);

    public static class ArenaOriginalThievingRuntimeV01
    {
        /// <summary>
        /// Per-class divisor applied to the combined attribute skill, indexed by class id; its
        /// length sets the valid class id range checked in Chance.
        /// </summary>
        public static readonly int[] ClassDivisors =
        {
            8,
            8,
            8,
            8,
            8,
            4,
            4,
            2,
            4,
            4,
            3,
            5,
            8,
            8,
            8,
            8,
            8,
            8,
        };

        public static int Chance(byte intelligenceEncoded, byte agilityEncoded, int classId, byte storedLevel, int targetDifficulty)
        {
            // The unsigned cast turns negative ids into large values, so one comparison rejects
            // both negative and too-large ids.
            if ((uint)classId >= (uint)ClassDivisors.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(classId));
            }
            if (targetDifficulty <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(targetDifficulty));
            }
            // Adding 128 before dividing by 256 rounds to nearest, e.g. Intelligence 128 and
            // Agility 128 give 25728 / 256 = 100.
            int playerSkill = ((intelligenceEncoded + agilityEncoded) * 100 + 128) / 256;
            int reducePlayerSkillByClass = playerSkill / ClassDivisors[classId];
            // Worked example: skill 100 with divisor 8 gives 12, stored level 4 multiplies by 500
            // to 6000, difficulty 5 becomes 500, and 6000 / 500 = 12 percent.
            int effectiveSkill = checked(reducePlayerSkillByClass * ((storedLevel + 1) * 100));
            int effectiveDifficulty = checked(targetDifficulty * 100);
            return Math.Clamp(effectiveSkill / effectiveDifficulty, 0, 100);
        }

        public static ArenaThievingAttemptV01 Attempt(ArenaGlobalRpgStateV01 rpg, int targetDifficulty)
        {
            byte intelligence = rpg.AttributesEncoded.GetValueOrDefault("Intelligence");
            byte agility = rpg.AttributesEncoded.GetValueOrDefault("Agility");
            int chance = Chance(intelligence, agility, rpg.ClassId, rpg.StoredLevel, targetDifficulty);
            var rng = new ArenaRpgRngV01(rpg.RngState) { ConsumptionCount = rpg.RngConsumptionCount };
            uint pre = rng.State;
            ulong consumptionBefore = rng.ConsumptionCount;
            int attempt = rng.NextBelow(100);
            // A roll equal to the chance counts as success.
            bool success = attempt <= chance;
            int? noticeRoll = null;
            bool noticed = false;
            // The notice roll is only drawn on failure, so a success consumes one draw and a
            // failure two.
            if (!success)
            {
                noticeRoll = rng.NextBelow(100);
                // The notice threshold falls as the chance rises.
                noticed = noticeRoll.Value < 100 - chance;
            }
            rpg.RngState = rng.State;
            rpg.RngConsumptionCount = rng.ConsumptionCount;
            return new ArenaThievingAttemptV01(
                chance,
                attempt,
                noticeRoll,
                success,
                noticed,
                pre,
                rng.State,
                consumptionBefore,
                rng.ConsumptionCount);
        }

        public static int RollBuildingLockDifficulty(ArenaGlobalRpgStateV01 rpg)
        {
            if (rpg is null)
            {
                throw new ArgumentNullException(nameof(rpg));
            }
            var rng = new ArenaRpgRngV01(rpg.RngState) { ConsumptionCount = rpg.RngConsumptionCount };
            // Adds one so that a zero draw still gives a positive difficulty, which Chance
            // requires.
            int difficulty = rng.NextBelow(10) + 1;
            rpg.RngState = rng.State;
            rpg.RngConsumptionCount = rng.ConsumptionCount;
            return difficulty;
        }

        public static string LockAppraisalMessage(ArenaGlobalRpgStateV01 rpg, int targetDifficulty, bool magicallyHeld = false)
        {
            if (rpg is null)
            {
                throw new ArgumentNullException(nameof(rpg));
            }
            // Returns before any chance is computed, so targetDifficulty is not validated for
            // magically held locks.
            if (magicallyHeld)
            {
                return "This is a magically held lock...";
            }
            int intelligence = rpg.AttributesEncoded.GetValueOrDefault("Intelligence");
            int agility = rpg.AttributesEncoded.GetValueOrDefault("Agility");
            int chance = Chance((byte)intelligence, (byte)agility, rpg.ClassId, rpg.StoredLevel, targetDifficulty);
            return LockAppraisalMessageForChance(chance);
        }

        public static string LockAppraisalMessageForChance(int chancePercent)
        {
            if (chancePercent is < 0 or > 100)
            {
                throw new ArgumentOutOfRangeException(nameof(chancePercent));
            }
            // Thresholds are tested from highest to lowest and the first match wins; there is no
            // band between 30 and 45, so 30 to 44 share one message and anything below 30, such as
            // the 12 in the Chance example, falls through to the last.
            if (chancePercent >= 95)
            {
                return "This lock is an insult to your abilities...";
            }
            if (chancePercent >= 90)
            {
                return "You see a pathetic excuse for a lock...";
            }
            if (chancePercent >= 85)
            {
                return "You laugh at the amateur quality of this lock...";
            }
            if (chancePercent >= 80)
            {
                return "You are amused by this lock...";
            }
            if (chancePercent >= 75)
            {
                return "This lock seems relatively easy...";
            }
            if (chancePercent >= 70)
            {
                return "You think you should be able to pick this lock...";
            }
            if (chancePercent >= 65)
            {
                return "This lock would prove a good challenge...";
            }
            if (chancePercent >= 60)
            {
                return "You would be challenged by this lock...";
            }
            if (chancePercent >= 55)
            {
                return "This lock looks difficult...";
            }
            if (chancePercent >= 50)
            {
                return "You doubt your ability to open this lock...";
            }
            if (chancePercent >= 45)
            {
                return "This lock looks to be beyond your skills...";
            }
            if (chancePercent >= 30)
            {
                return "It'd be a miracle if you picked this lock...";
            }
            return "This lock has nothing to fear from you...";
        }
    }
}
