using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// Street citizens: which time band and generation mode a map has at a world minute, the seeded
/// generation of a pool around the player, replacement of citizens that wandered out of range,
/// one tick of movement, and the presentation source of a citizen.
/// Positions are Arena units, 128 per cell; headings are 512 steps per turn, cardinal only
/// (0 moves +Y, 128 +X, 256 -Y, 384 -X).
/// </summary>
public static class ArenaCitizenAuthorityV01
{
    public const int CellUnits = 128;
    /// <summary>Citizens farther than this from the player are replaced (the same range as the wilderness handoff).</summary>
    public const int ActiveRange = 3072;
    /// <summary>Plain choice: the size of a citizen pool.</summary>
    public const int PoolSize = 16;
    /// <summary>Plain choice: units a walking citizen covers per tick.</summary>
    public const int StepUnits = 8;
    /// <summary>Plain choice: a citizen within this distance of a peaceful player stops and idles.</summary>
    public const int IdleRange = 192;
    /// <summary>Plain choice: the walking cycle has four frames.</summary>
    public const int WalkingFrameCount = 4;
    private const int DayStartMinute = 6 * 60;
    private const int DayEndMinute = 18 * 60;

    /// <summary>
    /// Cities and towns fill their streets by day only; villages and the wilderness keep citizens
    /// at every hour; every other map family has none.
    /// </summary>
    public static ArenaCitizenTimeProjectionV01 ProjectTimeBand(string mapFamily, long worldMinutes)
    {
        if (worldMinutes < 0) throw new ArgumentOutOfRangeException(nameof(worldMinutes));
        int minuteOfDay = (int)(worldMinutes % 1440);
        bool day = minuteOfDay >= DayStartMinute && minuteOfDay < DayEndMinute;
        switch (mapFamily)
        {
            case "SETTLEMENT_CITY":
            case "SETTLEMENT_TOWN":
                return day
                    ? new ArenaCitizenTimeProjectionV01(worldMinutes, minuteOfDay, ArenaCitizenTimeBandV01.DaytimeStreet, ArenaCitizenGenerationModeV01.Settlement, PoolSize)
                    : new ArenaCitizenTimeProjectionV01(worldMinutes, minuteOfDay, ArenaCitizenTimeBandV01.SuppressedNight, ArenaCitizenGenerationModeV01.Suppressed, 0);
            case "SETTLEMENT_VILLAGE":
                return new ArenaCitizenTimeProjectionV01(worldMinutes, minuteOfDay, ArenaCitizenTimeBandV01.VillageContinuous, ArenaCitizenGenerationModeV01.Settlement, PoolSize);
            case "WILDERNESS":
            case "WILDERNESS_COMPOSITION_BASE":
                return new ArenaCitizenTimeProjectionV01(worldMinutes, minuteOfDay, ArenaCitizenTimeBandV01.WildernessContinuous, ArenaCitizenGenerationModeV01.WildernessStaticBranch, PoolSize);
            default:
                return new ArenaCitizenTimeProjectionV01(worldMinutes, minuteOfDay, ArenaCitizenTimeBandV01.NotApplicable, ArenaCitizenGenerationModeV01.Suppressed, 0);
        }
    }

    /// <summary>Places a full pool on accepted, unoccupied cells, each drawn from the seeded stream.</summary>
    public static ArenaCitizenMaterializationV01 Generate(ArenaCitizenPoolRequestV01 request, ArenaCitizenRngV01 rng)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (rng == null) throw new ArgumentNullException(nameof(rng));
        uint prestate = rng.State;
        var citizens = new List<ArenaCitizenStateV01>();
        var elevations = new List<float>();
        var occupied = new HashSet<(int, int)>();
        int rejected = 0;
        if (request.GenerationMode != ArenaCitizenGenerationModeV01.Suppressed)
        {
            for (int ordinal = 0; ordinal < PoolSize; ordinal++)
            {
                if (TryPlace(request, rng, ordinal, occupied, ref rejected, out var citizen, out float elevation))
                {
                    citizens.Add(citizen);
                    elevations.Add(elevation);
                }
            }
        }
        return new ArenaCitizenMaterializationV01(citizens, elevations, prestate, rng.State, rng.ConsumptionCount, rejected);
    }

    /// <summary>Replaces every living citizen beyond ActiveRange with a new one of the same pool ordinal.</summary>
    public static ArenaCitizenRematerializationV01 RematerializeOutOfRange(
        ArenaCitizenPoolRequestV01 request,
        IReadOnlyList<ArenaCitizenStateV01> citizens,
        ArenaCitizenRngV01 rng)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (citizens == null) throw new ArgumentNullException(nameof(citizens));
        if (rng == null) throw new ArgumentNullException(nameof(rng));
        uint prestate = rng.State;
        var replacements = new List<ArenaCitizenStateV01>();
        var elevations = new List<float>();
        var occupied = new HashSet<(int, int)>();
        foreach (var citizen in citizens) occupied.Add((citizen.X, citizen.Y));
        int rejected = 0;
        foreach (var citizen in citizens)
        {
            if (citizen.Disposition == ArenaCitizenDispositionV01.Corpse ||
                ApproximateDistance(citizen.X, citizen.Y, request.PlayerX, request.PlayerY) < ActiveRange)
                continue;
            if (TryPlace(request, rng, citizen.Identity.PoolOrdinal, occupied, ref rejected, out var replacement, out float elevation))
            {
                occupied.Remove((citizen.X, citizen.Y));
                replacements.Add(replacement);
                elevations.Add(elevation);
            }
        }
        return new ArenaCitizenRematerializationV01(replacements, elevations, prestate, rng.State, rng.ConsumptionCount, rejected);
    }

    /// <summary>
    /// One tick of a citizen. A blocked destination turns the citizen by a quarter, half or three
    /// quarters chosen by the obstacle draw; a citizen near a peaceful, visible player idles; any
    /// other citizen steps forward along its heading.
    /// </summary>
    public static ArenaCitizenMovementDecisionV01 Move(
        ArenaCitizenStateV01 citizen,
        int playerX,
        int playerY,
        ArenaCitizenControlV01 control,
        bool blocked,
        ushort obstacleRandom)
    {
        if (citizen == null) throw new ArgumentNullException(nameof(citizen));
        int angle = NormalizeHeading(citizen.Angle);
        if (!control.MovementEnabled || citizen.Disposition == ArenaCitizenDispositionV01.Corpse)
            return new ArenaCitizenMovementDecisionV01(citizen.X, citizen.Y, angle, citizen.Frame, citizen.Flags, true, false);
        if (blocked)
        {
            int turned = NormalizeHeading(angle + 128 * (1 + obstacleRandom % 3));
            return new ArenaCitizenMovementDecisionV01(citizen.X, citizen.Y, turned, citizen.Frame, citizen.Flags, false, true);
        }
        bool calm = !control.Hostile && !control.PlayerWeaponDrawn && !control.PlayerInvisible;
        if (calm && ApproximateDistance(citizen.X, citizen.Y, playerX, playerY) <= IdleRange)
            return new ArenaCitizenMovementDecisionV01(citizen.X, citizen.Y, angle, citizen.Frame, citizen.Flags, true, false);
        var (dx, dy) = HeadingStep(angle);
        return new ArenaCitizenMovementDecisionV01(citizen.X + dx * StepUnits, citizen.Y + dy * StepUnits, angle, citizen.Frame, citizen.Flags, false, false);
    }

    /// <summary>
    /// Applies a hit to a citizen. A lethal hit leaves a corpse carrying gold and queues the guard
    /// response; a nonlethal hit makes the citizen flee. Plain choice: corpse gold is one draw below
    /// 50 from the seeded stream; no other outcome draws.
    /// </summary>
    public static ArenaCitizenViolenceResultV01 ApplyViolence(
        ArenaCitizenStateV01 citizen,
        ArenaCitizenViolenceOutcomeV01 outcome,
        ArenaCitizenRngV01 rng)
    {
        if (citizen == null) throw new ArgumentNullException(nameof(citizen));
        if (rng == null) throw new ArgumentNullException(nameof(rng));
        if (citizen.Disposition == ArenaCitizenDispositionV01.Corpse || outcome == ArenaCitizenViolenceOutcomeV01.None)
            return new ArenaCitizenViolenceResultV01(ArenaCitizenViolenceOutcomeV01.None, citizen.Disposition, false, 0, PresentationState(citizen.Disposition));
        if (outcome == ArenaCitizenViolenceOutcomeV01.LethalHit)
        {
            int gold = rng.NextUInt16() % 50;
            citizen.Disposition = ArenaCitizenDispositionV01.Corpse;
            return new ArenaCitizenViolenceResultV01(outcome, citizen.Disposition, true, gold, PresentationState(citizen.Disposition));
        }
        citizen.Disposition = ArenaCitizenDispositionV01.Fleeing;
        return new ArenaCitizenViolenceResultV01(outcome, citizen.Disposition, false, 0, PresentationState(citizen.Disposition));
    }

    private static string PresentationState(ArenaCitizenDispositionV01 disposition)
    {
        return disposition switch
        {
            ArenaCitizenDispositionV01.Corpse => "CORPSE",
            ArenaCitizenDispositionV01.Fleeing => "FLEEING",
            _ => "WALKING"
        };
    }

    public static byte AdvanceWalkingFrame(byte frame)
    {
        return (byte)((frame + 1) % WalkingFrameCount);
    }

    /// <summary>The centre of the cell that holds the coordinate, e.g. 306 gives 320.</summary>
    public static int CenterOnCell(int arenaUnits)
    {
        return (arenaUnits & ~(CellUnits - 1)) + CellUnits / 2;
    }

    /// <summary>Octagonal distance estimate: the longer axis plus half the shorter one.</summary>
    public static int ApproximateDistance(int x1, int y1, int x2, int y2)
    {
        int dx = Math.Abs(x1 - x2);
        int dy = Math.Abs(y1 - y2);
        return Math.Max(dx, dy) + Math.Min(dx, dy) / 2;
    }

    /// <summary>
    /// The source id of a citizen's sprite set: climate, gender and clothing. Plain choice: the id
    /// is composed from those three parts.
    /// </summary>
    public static string ResolvePresentationSource(ArenaCitizenGenderV01 gender, string climateFamily, ArenaCitizenClothingV01 clothing)
    {
        string climate = string.IsNullOrWhiteSpace(climateFamily) ? "TEMPERATE" : climateFamily.Trim().ToUpperInvariant();
        return "CITIZEN_" + climate + "_" + (gender == ArenaCitizenGenderV01.Female ? "F" : "M")
            + (clothing == ArenaCitizenClothingV01.ReputableClothing ? "_REPUTABLE" : "");
    }

    /// <summary>
    /// Plain choice: in a storm (display code 2 in the low seven bits) women wear the reputable
    /// clothing; otherwise everyone wears the citizen clothing. These are the sources the hydrated
    /// population assets preload.
    /// </summary>
    public static string ResolvePresentationSource(ArenaCitizenGenderV01 gender, string climateFamily, int weatherDisplayCode)
    {
        bool storm = (weatherDisplayCode & 127) == 2;
        return ResolvePresentationSource(gender, climateFamily,
            storm && gender == ArenaCitizenGenderV01.Female ? ArenaCitizenClothingV01.ReputableClothing : ArenaCitizenClothingV01.CitizenClothing);
    }

    private static bool TryPlace(
        ArenaCitizenPoolRequestV01 request,
        ArenaCitizenRngV01 rng,
        int ordinal,
        HashSet<(int, int)> occupied,
        ref int rejected,
        out ArenaCitizenStateV01 citizen,
        out float elevation)
    {
        citizen = null;
        elevation = 0f;
        if (request.Width <= 0 || request.Height <= 0) return false;
        // Plain choice: eight candidate cells per citizen before the slot stays empty.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            int cellX = rng.NextUInt16() % request.Width;
            int cellY = rng.NextUInt16() % request.Height;
            int x = cellX * CellUnits + CellUnits / 2;
            int y = cellY * CellUnits + CellUnits / 2;
            if (!request.CellAcceptsActor(cellX, cellY) ||
                ApproximateDistance(x, y, request.PlayerX, request.PlayerY) >= ActiveRange ||
                !occupied.Add((x, y)))
            {
                rejected++;
                continue;
            }
            ushort traits = rng.NextUInt16();
            var gender = (traits & 1) == 0 ? ArenaCitizenGenderV01.Male : ArenaCitizenGenderV01.Female;
            citizen = new ArenaCitizenStateV01
            {
                X = x,
                Y = y,
                Angle = ((traits >> 1) & 3) * 128,
                Frame = 0,
                Disposition = ArenaCitizenDispositionV01.Alive,
                Identity = new ArenaCitizenIdentityV01
                {
                    Gender = gender,
                    NameSeed = traits,
                    PoolOrdinal = ordinal,
                    StableCitizenId = request.MapId + ":CITIZEN:" + request.LevelIndex + ":" + ordinal.ToString("D3"),
                    PresentationSourceAssetId = ResolvePresentationSource(gender, request.ClimateFamily, request.WeatherDisplayCode)
                }
            };
            elevation = request.CellElevation(cellX, cellY);
            return true;
        }
        return false;
    }

    private static int NormalizeHeading(int angle)
    {
        return ((angle % 512) + 512) % 512;
    }

    private static (int, int) HeadingStep(int angle)
    {
        switch (angle)
        {
            case 0: return (0, 1);
            case 128: return (1, 0);
            case 256: return (0, -1);
            case 384: return (-1, 0);
            default: throw new InvalidOperationException("CITIZEN_CARDINAL_HEADING_REQUIRED");
        }
    }
}
