/*
 * Implements town service arithmetic as stateless static helpers: starting gold, venue values,
 * merchant haggling, repair and sale pricing, inn stays, temple fees and blessings, shop refresh
 * timing and gold commits. Callers pass in random input as ushort words, so the same words always
 * give the same results. Haggling runs in a fixed order: GenerateNegotiationProfile builds a
 * profile, BeginNegotiation turns a base price and that profile into a mutable
 * ArenaNegotiationState, and SubmitNegotiationOffer or CancelNegotiation then advance the state
 * until Terminal is set, after which both throw. Prices above 65000 are halved for haggling and
 * doubled back in every outcome.
 */
using System;

namespace TesArenaRemake.Foundation.TownServices
{
    public static class ArenaTownServiceAuthorityV01
    {
        public const ushort LargePriceThreshold = 65000;
        public const uint RefreshThresholdTicks = 1440;
        public const byte ShopRecordStride = 13;
        public const uint StartingGoldMinimum = 50;
        public const uint StartingGoldMaximumExclusive = 200;
        public const int OriginalRepairSlotCapacity = 5;
        /// <summary>
        /// Indexed by room choice 0 to 4 through RequireInnRoomBaseRate.
        /// </summary>
        public static readonly ushort[] InnRoomBaseRates = { 10, 20, 35, 50, 75 };
        /// <summary>
        /// One multiplier per cure-mask bit, bits 0 to 2, read by ComputeTempleCurePrice.
        /// </summary>
        public static readonly byte[] TempleCureLevelMultipliers = { 25, 50, 75 };

        /// <summary>
        /// Yields 50 to 199: the word modulo 150 is added to 50, so word 1000 gives 1000 % 150 =
        /// 100 and 150 gold.
        /// </summary>
        public static uint GenerateStartingGold(ushort randomWord)
        {
            const uint range = StartingGoldMaximumExclusive - StartingGoldMinimum;
            return StartingGoldMinimum + (uint)(randomWord % range);
        }

        public static byte GenerateOrdinaryServiceVenueValue(ushort chanceWord, ushort rangeWord)
        {
            // Draws 0 to 100 and picks a band: 0-10 gives 3-5, 11-35 gives 6-10, 36-85 gives 11-15
            // and 86-100 gives 16-20. For example, chance 40 and range word 7 give 11 + 7 % 5 =
            // 13. The largest result is 20, so the checked byte cast cannot overflow.
            int tenPercentChance = chanceWord % 101;
            (int minimumInclusive, int maximumExclusive) = tenPercentChance < 11 ? (3, 6) :
                tenPercentChance < 36 ? (6, 11) :
                tenPercentChance < 86 ? (11, 16) : (16, 21);
            int value = minimumInclusive + rangeWord % (maximumExclusive - minimumInclusive);
            return checked((byte)value);
        }

        public static ArenaNegotiationProfile GenerateNegotiationProfile(
            ArenaServiceMode mode,
            byte venueValue,
            byte playerPersonalityPercent,
            ushort firstRandomWord,
            ushort secondRandomWord)
        {
            // Sale mode draws a first offset of 1-100 and a second of 40-60; other modes draw
            // 50-100 and 40-80.
            int firstOffset = mode == ArenaServiceMode.InventorySale
                ? 1 + firstRandomWord % 100
                : 50 + firstRandomWord % 51;

            int secondOffset = mode == ArenaServiceMode.InventorySale
                ? 40 + secondRandomWord % 21
                : 40 + secondRandomWord % 41;

            // The checked context covers the byte casts, so venueValue plus an offset above 255
            // throws OverflowException; venue values from GenerateOrdinaryServiceVenueValue are at
            // most 20 and stay well inside that range.
            return checked(new ArenaNegotiationProfile(
                venueValue,
                (byte)(venueValue + secondOffset),
                (byte)(venueValue + firstOffset),
                playerPersonalityPercent));
        }

        public static ArenaNegotiationState BeginNegotiation(
            ArenaServiceMode mode,
            uint basePrice,
            ArenaNegotiationProfile profile)
        {
            // Works on the possibly halved price, so when the base exceeds 65000 the boundary and
            // every later offer are in halved units.
            ushort currentOffer = ScaleDisplayedPriceForNegotiation(basePrice);
            ushort boundaryFactor = ComputeBoundaryFactor(profile.MerchantAttributeA, profile.PlayerPersonalityPercent);
            // Example: base 100, MerchantAttributeA 128, personality 50 and MerchantAttributeB 100
            // give factor (64 + 25) / 2 = 44 and delta 4400 >> 8 = 17. That makes the boundary 83
            // for a purchase or 117 for a sale, with 8 - 128 / 52 = 6 attempts and slope -14.
            return new ArenaNegotiationState
            {
                Mode = mode,
                Profile = profile,
                OriginalBasePrice = basePrice,
                LargePriceScaled = UsesLargePriceScaling(basePrice),
                CurrentOffer = currentOffer,
                AcceptableBoundary = ComputeAcceptableBoundary(mode, currentOffer, boundaryFactor),
                RemainingAttempts = ComputeAttemptBudget(profile.MerchantAttributeA),
                CounterofferSlope = ComputeCounterofferSlope(profile.MerchantAttributeB)
            };
        }

        public static ArenaNegotiationOutcome SubmitNegotiationOffer(
            ArenaNegotiationState state,
            ushort enteredOffer,
            ushort randomWord)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            if (state.Terminal)
            {
                throw new InvalidOperationException("NEGOTIATION_ALREADY_TERMINAL");
            }

            bool sale = state.Mode == ArenaServiceMode.InventorySale;
            // An entry already on the merchant's side of the current offer closes at once with
            // score 256 and no random word used: at or below the offer in sale mode, at or above
            // it otherwise.
            bool accepted = sale ? enteredOffer <= state.CurrentOffer : enteredOffer >= state.CurrentOffer;
            if (accepted)
            {
                state.Terminal = true;
                return NegotiationOutcome(state, ArenaNegotiationDisposition.Accepted, enteredOffer, 256, false);
            }

            // Entries past the acceptable boundary skip scoring, get score int.MinValue and leave
            // the random word unused, but they still cost an attempt below.
            bool unacceptable = sale ? enteredOffer > state.AcceptableBoundary : enteredOffer < state.AcceptableBoundary;
            int score = unacceptable
                ? int.MinValue
                : sale
                    ? ComputeSaleAcceptanceScore(state.CurrentOffer, state.AcceptableBoundary, enteredOffer, state.Profile.MerchantAttributeA, state.Profile.PlayerPersonalityPercent)
                    : ComputePurchaseAcceptanceScore(state.CurrentOffer, state.AcceptableBoundary, enteredOffer, state.Profile.MerchantAttributeA, state.Profile.PlayerPersonalityPercent);
            bool consumedRandomWord = !unacceptable;
            // Accepts when randomWord % 256 is below the score. For example, current 100, boundary
            // 83, entry 90, MerchantAttributeA 128 and personality 50 give a purchase score of
            // 1792 / 17 = 105, then 105 - 0 - 78 = 27, so words with a low byte of 0 to 26 accept.
            int acceptanceValue = unacceptable ? -1 : (int)(randomWord % 256);
            if (!unacceptable && acceptanceValue < score)
            {
                state.Terminal = true;
                return NegotiationOutcome(state, ArenaNegotiationDisposition.Accepted, enteredOffer, score, true);
            }

            // The decrement is skipped at 0, so a state that arrives with no attempts left is
            // rejected instead of wrapping.
            if (state.RemainingAttempts > 0)
            {
                state.RemainingAttempts--;
            }

            if (state.RemainingAttempts == 0)
            {
                state.Terminal = true;
                // Rejection reports the merchant's last offer, not the player's entry.
                return NegotiationOutcome(state, ArenaNegotiationDisposition.Rejected, state.CurrentOffer, score, consumedRandomWord);
            }

            // Continuing the example with slope -14: midpoint 95 and adjustment (95 * -14) >> 7 =
            // -11 give a purchase candidate of 84. That lies within 83 to 100 and becomes the new
            // offer. The clamp keeps each counteroffer between the previous offer and the
            // boundary.
            ushort midpoint = ComputeMidpoint(state.CurrentOffer, enteredOffer);
            short adjustment = ComputeCounterofferAdjustment(state.CurrentOffer, enteredOffer, state.CounterofferSlope);
            int candidate = sale ? midpoint - adjustment : midpoint + adjustment;
            int lowerBound = Math.Min(state.CurrentOffer, state.AcceptableBoundary);
            int upperBound = Math.Max(state.CurrentOffer, state.AcceptableBoundary);
            state.CurrentOffer = checked((ushort)Math.Clamp(candidate, lowerBound, upperBound));
            return NegotiationOutcome(state, ArenaNegotiationDisposition.Counteroffered, state.CurrentOffer, score, consumedRandomWord);
        }

        public static ArenaNegotiationOutcome CancelNegotiation(ArenaNegotiationState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            if (state.Terminal)
            {
                throw new InvalidOperationException("NEGOTIATION_ALREADY_TERMINAL");
            }

            // Cancelling records score 0 and no random word, and reports the standing offer.
            state.Terminal = true;
            return NegotiationOutcome(
                state,
                ArenaNegotiationDisposition.Cancelled,
                state.CurrentOffer,
                0,
                false);
        }

        public static int ComputePurchaseAcceptanceScore(
            ushort currentOffer,
            ushort acceptableBoundary,
            ushort enteredOffer,
            byte merchantAttributeA,
            byte playerPersonalityPercent)
        {
            unchecked
            {
                // The span runs from the boundary up to the current offer, and raw places the
                // entry within it scaled to 0-256. A zero span returns 256, which beats every
                // randomWord % 256 value.
                ushort denominator = (ushort)(currentOffer - acceptableBoundary);
                if (denominator == 0)
                {
                    return 256;
                }

                int raw = (int)(((ushort)(enteredOffer - acceptableBoundary) << 8) / denominator);
                // A higher MerchantAttributeA lowers the purchase score, while personality above
                // 128 raises it.
                return raw - (merchantAttributeA - 128) + (playerPersonalityPercent - 128);
            }
        }

        public static int ComputeSaleAcceptanceScore(
            ushort currentOffer,
            ushort acceptableBoundary,
            ushort enteredOffer,
            byte merchantAttributeA,
            byte playerPersonalityPercent)
        {
            unchecked
            {
                // Mirrors the purchase score with the boundary above the current offer, and here
                // MerchantAttributeA above 128 raises the score rather than lowering it.
                ushort denominator = (ushort)(acceptableBoundary - currentOffer);
                if (denominator == 0)
                {
                    return 256;
                }

                // Example: current 100, boundary 117 and entry 110 give (7 << 8) / 17 = 105 before
                // the attribute terms are added.
                int excess = (int)((ushort)((acceptableBoundary - enteredOffer) << 8) / denominator);
                return merchantAttributeA - 128 + excess + (playerPersonalityPercent - 128);
            }
        }

        private static ArenaNegotiationOutcome NegotiationOutcome(
            ArenaNegotiationState state,
            ArenaNegotiationDisposition disposition,
            ushort displayedPrice,
            int score,
            bool consumedRandomWord)
        {
            // Every outcome carries both the haggling-unit price and the restored price; for
            // example, 35000 restores to 70000 when LargePriceScaled is set.
            return new ArenaNegotiationOutcome(
                disposition,
                displayedPrice,
                RestoreDisplayedPrice(displayedPrice, state.LargePriceScaled),
                state.RemainingAttempts,
                score,
                consumedRandomWord);
        }

        /// <summary>
        /// Below 10 the quote is (1, basis, basis); otherwise the basis is split into tenths
        /// rounded down, so 57 gives (5, 10, 50).
        /// </summary>
        public static ArenaRepairQuote ComputeEquipmentRepairQuote(uint sourceBasis)
        {
            if (sourceBasis < 10)
            {
                return new ArenaRepairQuote(1, checked((ushort)sourceBasis), sourceBasis);
            }

            uint tenth = sourceBasis / 10;
            return new ArenaRepairQuote(tenth, 10, tenth * 10);
        }

        public static uint ComputeOrdinaryEquipmentSaleBasePrice(
            ushort currentCondition,
            ushort maximumCondition,
            uint sourceGeneratedValue)
        {
            if (maximumCondition == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumCondition));
            }

            // The product is checked and throws OverflowException past uint range. The value is
            // scaled by the condition fraction and floored, with a minimum of 1: condition 30 of
            // 60 on value 100 gives 50, and condition 0 gives 1.
            uint quotient = checked(currentCondition * sourceGeneratedValue) / maximumCondition;
            return Math.Max(1u, quotient);
        }

        public static uint ComputeRepairCompletionTime(uint currentTime, ushort durationDays)
        {
            // Each day adds RefreshThresholdTicks (1440), so 2 days from time 500 complete at
            // 3380.
            return currentTime + durationDays * RefreshThresholdTicks;
        }

        public static ushort RequireInnRoomBaseRate(int roomIndex)
        {
            // Casting to uint turns negative indexes into large values, so one comparison rejects
            // indexes below 0 and above 4.
            if ((uint)roomIndex >= (uint)InnRoomBaseRates.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(roomIndex));
            }

            return InnRoomBaseRates[roomIndex];
        }

        public static bool TryParseInnDurationDays(string? text, out ushort days)
        {
            days = 0;
            // Accepts one or two ASCII digits only; signs, whitespace and three-digit input fail.
            if (string.IsNullOrEmpty(text) || text.Length > 2)
            {
                return false;
            }

            foreach (char character in text)
            {
                if (character < '0' || character > '9')
                {
                    return false;
                }

                // At most 99 can be formed, so the checked cast never throws.
                days = checked((ushort)(days * 10 + (character - '0')));
            }

            // Zero is rejected, so "0" and "00" fail while "07" gives 7. When a later character is
            // not a digit, days keeps the digits read so far: "5x" leaves 5 and returns false.
            return days != 0;
        }

        /// <summary>
        /// Uses the same formula as ComputeRepairCompletionTime.
        /// </summary>
        public static uint ComputeInnRoomExpiry(uint currentTime, ushort durationDays)
        {
            return currentTime + durationDays * RefreshThresholdTicks;
        }

        public static byte ComputeAttemptBudget(byte negotiationAttribute)
        {
            // Every 52 points of the attribute remove one attempt, giving 8 attempts at 0-51 down
            // to 4 at 208-255.
            return checked((byte)(8 - (negotiationAttribute / 52)));
        }

        public static ushort ComputeBoundaryFactor(byte negotiationAttribute, byte participantAttribute)
        {
            // A low negotiation attribute and a high participant attribute both raise the factor,
            // and the result ranges from 0 to 127.
            int negotiationTerm = (256 - negotiationAttribute) / 2;
            int participantTerm = participantAttribute / 2;
            return checked((ushort)((negotiationTerm + participantTerm) / 2));
        }

        public static ushort ComputeBoundaryDelta(ushort basePrice, ushort factor)
        {
            // With a factor of at most 127 the delta stays under half the price; price 100 and
            // factor 44 give 17.
            return unchecked((ushort)((uint)(basePrice * factor) >> 8));
        }

        public static ushort ComputeAcceptableBoundary(ArenaServiceMode mode, ushort basePrice, ushort factor)
        {
            ushort delta = ComputeBoundaryDelta(basePrice, factor);
            // Sale boundaries lie above the price and purchase boundaries below it, matching the
            // direction that SubmitNegotiationOffer treats as unacceptable.
            return mode == ArenaServiceMode.InventorySale
                ? (ushort)(basePrice + delta)
                : (ushort)(basePrice - delta);
        }

        public static short ComputeCounterofferSlope(byte slopeAttribute)
        {
            // Centres the attribute on 128 and halves it with an arithmetic shift, giving -64 to
            // 63; 100 gives -14 and 200 gives 36.
            return checked((short)((slopeAttribute - 128) >> 1));
        }

        public static ushort ComputeMidpoint(ushort currentOffer, ushort enteredOffer)
        {
            unchecked
            {
                // Both operands widen to int, so the sum cannot overflow before the shift, and odd
                // sums round down.
                return (ushort)((currentOffer + enteredOffer) >> 1);
            }
        }

        public static short ComputeCounterofferAdjustment(ushort currentOffer, ushort enteredOffer, short slope)
        {
            unchecked
            {
                // The arithmetic shift divides by 128 rounding toward negative infinity, so
                // midpoint 95 and slope -14 give -1330 >> 7 = -11.
                return (short)(((short)ComputeMidpoint(currentOffer, enteredOffer) * slope) >> 7);
            }
        }

        public static bool UsesLargePriceScaling(uint price)
        {
            // The test is strictly above 65000, so 65000 itself is not halved.
            return price > LargePriceThreshold;
        }

        public static ushort ScaleDisplayedPriceForNegotiation(uint price)
        {
            // Halving uses integer division, so an odd large price loses 1 when restored: 70001
            // becomes 35000 and comes back as 70000.
            return unchecked((ushort)(UsesLargePriceScaling(price) ? price / 2u : price));
        }

        public static uint RestoreDisplayedPrice(ushort negotiatedPrice, bool wasScaled)
        {
            return wasScaled ? negotiatedPrice * 2u : negotiatedPrice;
        }

        public static ArenaServiceTransactionResult CommitGold(uint gold, uint chargedPrice)
        {
            // Too little gold leaves the balance unchanged with the false flag. Otherwise the
            // price is subtracted, so 100 gold and price 30 leave 70, and a price equal to the
            // gold leaves 0.
            if (gold < chargedPrice)
            {
                return new ArenaServiceTransactionResult(ArenaServiceTransactionDisposition.InsufficientGold, gold, gold, false);
            }

            return new ArenaServiceTransactionResult(
                ArenaServiceTransactionDisposition.Committed,
                gold,
                gold - chargedPrice,
                true);
        }

        /// <summary>
        /// Cancel and Reject both report the balance unchanged and differ only in disposition.
        /// </summary>
        public static ArenaServiceTransactionResult Cancel(uint gold)
        {
            return new ArenaServiceTransactionResult(ArenaServiceTransactionDisposition.Cancelled, gold, gold, false);
        }

        public static ArenaServiceTransactionResult Reject(uint gold)
        {
            return new ArenaServiceTransactionResult(ArenaServiceTransactionDisposition.Rejected, gold, gold, false);
        }

        public static ushort ComputeTempleHealingBasePrice(byte level)
        {
            // Level 0 costs 15 and level 255 costs 3840, so the checked cast never throws.
            return checked((ushort)(15 * (level + 1)));
        }

        public static ushort ComputeTempleSecondaryBasePrice(byte level)
        {
            // A third of the healing price at each level, from 5 to 1280.
            return checked((ushort)(5 * (level + 1)));
        }

        public static ushort ComputeTempleBlessingIncrement(ushort donation, ushort minimumDonation)
        {
            if (minimumDonation == 0 || donation < minimumDonation)
            {
                throw new ArgumentOutOfRangeException(nameof(donation));
            }

            unchecked
            {
                // Counts whole multiples of the minimum, scales by 256, adds 50 and divides by 100
                // to round. Thus 250 against 100 gives (2 * 256 + 50) / 100 = 5, and 100 against
                // 100 gives 3.
                uint scaled = (uint)((donation / minimumDonation) * 256 + 50);
                return (ushort)(scaled / 100);
            }
        }

        public static ArenaTempleBlessingOutcome EvaluateTempleBlessing(
            uint currentTime,
            uint previousDonationTimestamp,
            ushort donation,
            ushort minimumDonation)
        {
            // The increment is computed first, so an invalid donation throws even when the
            // blessing would not apply.
            ushort increment = ComputeTempleBlessingIncrement(donation, minimumDonation);
            // A zero timestamp counts as no earlier donation.
            if (previousDonationTimestamp == 0)
            {
                return new ArenaTempleBlessingOutcome(true, currentTime, donation, increment);
            }

            // Needs strictly more than 1440 ticks since the last donation, whereas the shop
            // refresh triggers at exactly 1440.
            if (currentTime - previousDonationTimestamp > RefreshThresholdTicks)
            {
                return new ArenaTempleBlessingOutcome(true, currentTime, donation, increment);
            }

            // A refused blessing keeps the earlier timestamp and reports an increment of 0.
            return new ArenaTempleBlessingOutcome(false, previousDonationTimestamp, donation, 0);
        }

        public static ushort ComputeMagesGuildSpellBasePrice(ushort storedPointCost)
        {
            // Doubles the stored cost with a shift, so 40 gives 80.
            return unchecked((ushort)(storedPointCost << 1));
        }

        public static ushort ComputeTempleCurePrice(byte level, ushort maximumHealth, byte cureMask)
        {
            // The mask must set at least one of bits 0 to 2 and no higher bit, so 0 and 8 both
            // throw.
            if ((cureMask & 0b1111_1000) != 0 || (cureMask & 0b111) == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(cureMask));
            }

            // The level factor caps at 20, which is reached from level 19 upward.
            uint levelFactor = Math.Min(20u, level + 1u);
            ushort total = 0;
            for (int index = 0; index < TempleCureLevelMultipliers.Length; index++)
            {
                if ((cureMask & (1 << index)) == 0)
                {
                    continue;
                }

                // Each selected cure adds its multiplier times the level factor plus maximum
                // health, so health is counted once per cure. For example, level 4, health 30 and
                // mask 0b101 give (25 * 5 + 30) + (75 * 5 + 30) = 560.
                ushort term = unchecked((ushort)(TempleCureLevelMultipliers[index] * levelFactor + maximumHealth));
                total += term;
            }

            return total;
        }

        public static bool ShouldRefreshEquipmentShop(uint currentTime, uint cachedTimestamp)
        {
            // Refreshes once at least 1440 ticks have passed, so cached 1000 with current 2440
            // refreshes.
            return currentTime - cachedTimestamp >= RefreshThresholdTicks;
        }

        public static ArenaInnRoomRecoveryResult RecoverRoom(uint currentTime, uint paidUntil, byte durationBound)
        {
            // The unsigned difference is read as signed, so an expired stay gives a negative
            // value; anything under 60 ticks remaining yields no recovery.
            if (unchecked((int)(paidUntil - currentTime)) < 60)
            {
                return new ArenaInnRoomRecoveryResult(false, 0);
            }

            // Rounds the remaining time up to whole 60-tick units and caps it at durationBound, so
            // 150 remaining gives 209 / 60 = 3. The cap also keeps the checked byte cast from
            // throwing.
            uint elapsedHours = (paidUntil - currentTime + 59) / 60;
            return new ArenaInnRoomRecoveryResult(true, checked((byte)Math.Min(elapsedHours, durationBound)));
        }

        public static ArenaLegalStateDisposition ClassifyGuardAdmission(bool guardResponseRequested)
        {
            return guardResponseRequested
                ? ArenaLegalStateDisposition.GuardResponseAdmissionOnly
                : ArenaLegalStateDisposition.NoDedicatedLegalStateProven;
        }
    }
}
