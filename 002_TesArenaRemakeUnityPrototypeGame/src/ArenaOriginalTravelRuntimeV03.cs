/*
 * Plans and commits overland journeys against the world map state. Plan and QuestRouteDays look up
 * both locations, turn each into a continental pixel, measure the distance, and round it up to
 * whole days. Plan also records the world minutes, the origin and the next transaction id. Commit
 * and CommitInterrupted first confirm that the world still matches that record and that the
 * transaction has not already been committed; only then do they write the clock, location and
 * transaction state. Any clock change or move between Plan and Commit therefore makes the plan
 * stale.
 */
using System;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// Overland travel between world locations. A plan measures the continental distance between
    /// the current location and the destination (longer axis plus a quarter of the shorter, in
    /// continental pixels), turns it into kilometres and whole days, and projects the arrival time;
    /// Commit then moves the world clock and the current location in one step.
    /// </summary>
    public static class ArenaOriginalTravelRuntimeV03
    {
        // Plain choice: the first commit holds no travel rule (distance, speed, terrain or death on the road).
        private const int KilometresPerPixel = 20;
        /// <summary>
        /// A day covers 60 km; distances round up to whole days.
        /// </summary>
        private const int KilometresPerDay = 60;
        /// <summary>
        /// Converts days to world minutes: 3 days advance 4320 minutes.
        /// </summary>
        private const int MinutesPerDay = 1440;

        public static ArenaOriginalTravelPlanV03 Plan(ArenaWorldMapRuntimeStateV01 world, ArenaGlobalRpgStateV01 rpg,
            ArenaWorldLocationRegistryV02 locations, ArenaOriginalTravelTerrainV01 terrain, string destinationLocationId)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));
            if (locations == null) throw new ArgumentNullException(nameof(locations));
            if (terrain == null) throw new ArgumentNullException(nameof(terrain));
            ArenaWorldLocationDefinitionV02 destination = RequireLocation(locations, destinationLocationId);
            // Travelling to the current location is an error here, whereas QuestRouteDays returns
            // 0 for it.
            if (string.Equals(world.CurrentLocationId, destination.LocationId, StringComparison.Ordinal))
                throw new InvalidOperationException("WORLD_TRAVEL_DESTINATION_IS_CURRENT:" + destinationLocationId);
            // A destination without a map id has nowhere to arrive, so it cannot be planned.
            if (string.IsNullOrWhiteSpace(destination.DestinationMapId))
                throw new InvalidOperationException("WORLD_TRAVEL_DESTINATION_UNMAPPED:" + destinationLocationId);
            int kilometres = DistanceKilometres(world, locations, terrain, destination);
            // Ceiling division with a minimum of one day: 130 km gives (130 + 59) / 60 = 3 days,
            // and 0 km still gives 1.
            int days = Math.Max(1, (kilometres + KilometresPerDay - 1) / KilometresPerDay);
            // Checked arithmetic throws OverflowException rather than wrapping to a negative
            // duration.
            int minutes = checked(days * MinutesPerDay);
            // The id is the next sequence number, zero-padded to six digits (sequence 41 gives
            // "ARENA-TRAVEL-000042"), and ExpectedWorldMinutes is the snapshot that CheckCurrent
            // compares against later.
            return new ArenaOriginalTravelPlanV03
            {
                TransactionId = "ARENA-TRAVEL-" + (world.TravelTransactionSequence + 1).ToString("D6"),
                OriginLocationId = world.CurrentLocationId ?? "",
                DestinationLocationId = destination.LocationId,
                DestinationMapId = destination.DestinationMapId,
                DestinationArrivalAnchorId = destination.ArrivalAnchorId ?? "",
                DestinationSourceName = destination.SourceName ?? "",
                DistanceKilometers = kilometres,
                FinalTravelDays = days,
                MinutesAdvanced = minutes,
                ExpectedWorldMinutes = world.WorldMinutes,
                ProjectedWorldMinutes = checked(world.WorldMinutes + minutes),
            };
        }

        /// <summary>Whole days from the current location to a destination, as a plan would count them.</summary>
        public static int QuestRouteDays(ArenaWorldMapRuntimeStateV01 world, ArenaWorldLocationRegistryV02 locations,
            ArenaOriginalTravelTerrainV01 terrain, string destinationLocationId)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));
            ArenaWorldLocationDefinitionV02 destination = RequireLocation(locations, destinationLocationId);
            // Returns 0 days for the current location; unlike Plan, it does not require the
            // destination to have a map id.
            if (string.Equals(world.CurrentLocationId, destination.LocationId, StringComparison.Ordinal)) return 0;
            int kilometres = DistanceKilometres(world, locations, terrain, destination);
            return Math.Max(1, (kilometres + KilometresPerDay - 1) / KilometresPerDay);
        }

        /// <summary>
        /// The first commit holds no rule for death on the road (ArenaOriginalTravelInterruptionV03
        /// only names what a projection carries), so no journey is cut short.
        /// </summary>
        public static ArenaOriginalTravelInterruptionV03 ProjectLethalInterruption(ArenaWorldMapRuntimeStateV01 world,
            ArenaGlobalRpgStateV01 rpg, ArenaOriginalTravelPlanV03 plan)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            // Null is the no-interruption answer; CommitInterrupted throws on a null interruption,
            // so it cannot be passed there.
            return null;
        }

        public static ArenaOriginalTravelCommitResultV03 Commit(ArenaWorldMapRuntimeStateV01 world,
            ArenaGlobalRpgStateV01 rpg, ArenaOriginalTravelPlanV03 plan)
        {
            // Both checks run before any write, so a rejected commit leaves the world unchanged.
            var stale = CheckCurrent(world, plan);
            if (stale != null) return stale;
            // Assigns the projection instead of adding minutes; the two agree because CheckCurrent
            // confirmed that WorldMinutes equals the planned start.
            world.WorldMinutes = plan.ProjectedWorldMinutes;
            // The minute sequence advances by the same amount, and the sub-minute tick count
            // restarts at 0.
            world.SourceClockMinuteSequence = checked(world.SourceClockMinuteSequence + plan.MinutesAdvanced);
            world.SourcePitTicksSinceMinute = 0;
            world.CurrentLocationId = plan.DestinationLocationId;
            world.SelectedLocationId = plan.DestinationLocationId;
            world.RevealedLocationIds.Add(plan.DestinationLocationId);
            // The transaction is recorded last, after all state writes have succeeded.
            CommitTransaction(world, plan);
            return new ArenaOriginalTravelCommitResultV03(true, "COMMITTED");
        }

        /// <summary>Commits the part of the journey made before the interruption; the location does not change.</summary>
        public static ArenaOriginalTravelCommitResultV03 CommitInterrupted(ArenaWorldMapRuntimeStateV01 world,
            ArenaGlobalRpgStateV01 rpg, ArenaOriginalTravelPlanV03 plan, ArenaOriginalTravelInterruptionV03 interruption)
        {
            // A missing interruption throws instead of returning a result code, unlike a stale
            // plan.
            if (interruption == null) throw new ArgumentNullException(nameof(interruption));
            var stale = CheckCurrent(world, plan);
            if (stale != null) return stale;
            // The interruption must carry this plan's transaction id; otherwise nothing is
            // written.
            if (!string.Equals(interruption.TransactionId, plan.TransactionId, StringComparison.Ordinal))
                return new ArenaOriginalTravelCommitResultV03(false, "INTERRUPTION_TRANSACTION_MISMATCH");
            // Clock and weather values come from the interruption, not from the plan; the location
            // fields are left as they were.
            world.WorldMinutes = interruption.ProjectedWorldMinutes;
            world.SourceClockMinuteSequence = interruption.ProjectedClockMinuteSequence;
            world.SourcePitTicksSinceMinute = 0;
            world.WeatherGenerationSequence = interruption.ProjectedWeatherGenerationSequence;
            world.WeatherGenerationDay = interruption.ProjectedWeatherGenerationDay;
            // Weather bands are replaced with a copy only when the interruption supplies them;
            // otherwise the existing bands stay.
            if (interruption.ProjectedWeatherByBand != null)
                world.WeatherByBand = interruption.ProjectedWeatherByBand.ToList();
            CommitTransaction(world, plan);
            return new ArenaOriginalTravelCommitResultV03(true, "COMMITTED_INTERRUPTED");
        }

        /// <summary>A location's continental pixel: its province-map point scaled into the province's continental rectangle.</summary>
        public static (int X, int Y) Continental(ArenaProvinceDefinitionV01 province, ArenaWorldLocationDefinitionV02 location)
        {
            if (province == null) throw new ArgumentNullException(nameof(province));
            if (location == null) throw new ArgumentNullException(nameof(location));
            // Multiplies before dividing so integer precision is kept, then truncates: a location
            // halfway across the province map lands halfway across the province's continental
            // width.
            int x = province.ContinentalX + location.WorldX * province.ContinentalWidth / ArenaOriginalTravelTerrainV01.Width;
            int y = province.ContinentalY + location.WorldY * province.ContinentalHeight / ArenaOriginalTravelTerrainV01.Height;
            return (x, y);
        }

        /// <summary>The weather band of a continental pixel: the index of the province whose rectangle holds it.</summary>
        public static int WeatherBand(ArenaWorldLocationRegistryV02 locations, int continentalX, int continentalY)
        {
            if (locations == null) throw new ArgumentNullException(nameof(locations));
            // Rectangles are half-open: a province at X 100 with width 50 holds X 100 to 149. The
            // first province containing the point wins.
            var province = locations.Provinces.FirstOrDefault(value =>
                continentalX >= value.ContinentalX && continentalX < value.ContinentalX + value.ContinentalWidth
                && continentalY >= value.ContinentalY && continentalY < value.ContinentalY + value.ContinentalHeight);
            // A point outside every province rectangle throws.
            if (province == null)
                throw new InvalidOperationException("WORLD_WEATHER_BAND_UNRESOLVED:" + continentalX + "," + continentalY);
            return province.ProvinceIndex;
        }

        private static int DistanceKilometres(ArenaWorldMapRuntimeStateV01 world, ArenaWorldLocationRegistryV02 locations,
            ArenaOriginalTravelTerrainV01 terrain, ArenaWorldLocationDefinitionV02 destination)
        {
            // The origin comes from the world's current location; an unknown current id fails the
            // same way as an unknown destination.
            ArenaWorldLocationDefinitionV02 origin = RequireLocation(locations, world.CurrentLocationId);
            var from = Continental(RequireProvince(locations, origin), origin);
            var to = Continental(RequireProvince(locations, destination), destination);
            // Both ends must lie on the continental terrain map.
            terrain?.TerrainFamilyAt(from.X, from.Y);
            terrain?.TerrainFamilyAt(to.X, to.Y);
            int dx = Math.Abs(to.X - from.X);
            int dy = Math.Abs(to.Y - from.Y);
            // Longer axis plus a quarter of the shorter, using integer division: dx 40 and dy 12
            // give 40 + 3 = 43 pixels, so 860 km and 15 days.
            int pixels = Math.Max(dx, dy) + Math.Min(dx, dy) / 4;
            return checked(pixels * KilometresPerPixel);
        }

        private static ArenaWorldLocationDefinitionV02 RequireLocation(ArenaWorldLocationRegistryV02 locations, string locationId)
        {
            if (locations == null) throw new ArgumentNullException(nameof(locations));
            // The first location with an ordinally equal id is used.
            return locations.Locations.FirstOrDefault(value => string.Equals(value.LocationId, locationId, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("WORLD_TRAVEL_LOCATION_UNKNOWN:" + locationId);
        }

        private static ArenaProvinceDefinitionV01 RequireProvince(ArenaWorldLocationRegistryV02 locations, ArenaWorldLocationDefinitionV02 location) =>
            locations.Provinces.FirstOrDefault(value => string.Equals(value.ProvinceId, location.ProvinceId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("WORLD_TRAVEL_PROVINCE_UNKNOWN:" + location.ProvinceId);

        private static ArenaOriginalTravelCommitResultV03 CheckCurrent(ArenaWorldMapRuntimeStateV01 world, ArenaOriginalTravelPlanV03 plan)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            // Checked before staleness, so replaying the last committed plan reports
            // DUPLICATE_TRANSACTION and not STALE_WORLD_STATE.
            if (string.Equals(world.LastCommittedTravelTransactionId, plan.TransactionId, StringComparison.Ordinal))
                return new ArenaOriginalTravelCommitResultV03(false, "DUPLICATE_TRANSACTION");
            // A null current location compares as "", matching the way Plan stored the origin.
            if (world.WorldMinutes != plan.ExpectedWorldMinutes
                || !string.Equals(world.CurrentLocationId ?? "", plan.OriginLocationId, StringComparison.Ordinal))
                return new ArenaOriginalTravelCommitResultV03(false, "STALE_WORLD_STATE");
            return null;
        }

        private static void CommitTransaction(ArenaWorldMapRuntimeStateV01 world, ArenaOriginalTravelPlanV03 plan)
        {
            // Bumping the sequence gives the next Plan a new id; the same id is stored as both the
            // last transaction and the last travel event.
            world.TravelTransactionSequence++;
            world.LastCommittedTravelTransactionId = plan.TransactionId;
            world.LastTravelEventId = plan.TransactionId;
        }
    }
}
