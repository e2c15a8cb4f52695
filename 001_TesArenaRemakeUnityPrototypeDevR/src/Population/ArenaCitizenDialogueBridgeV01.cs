/*
 * Turns a citizen conversation into filled dialogue lines. Resolve, ResolveRumor and
 * ResolveWhereIs each check the request and stream, choose a template section and line, build a
 * token context from the world context, and pass the line through the shared resolver, which must
 * fill every token. Ordinary and rumour lines come from the catalog, with the entry index drawn
 * from the stream. Where-is lines come from a direction section supplied by the callback and are
 * indexed by compass point, with no draw. The same stream is handed to the context, so the order
 * of draws fixes the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// Joins the citizen dialogue catalog, the direction sections and the token resolver. Every line
/// is drawn from the conversation's seeded stream and its %-tokens are filled from the world
/// context; a token with no value throws "DIALOGUE_HANDLER_VALUE_REQUIRED:token".
/// The sections are those the dialogue compiler keeps: quotes 0100-0129, 0159 and 0160, and the
/// direction sections 260 and 261 of eight lines each. Plain choices: ordinary lines come from
/// 0100-0129, a general rumour from 0159 and a work rumour from 0160; directions come from 260
/// when spoken and 261 when inscribed on the map, indexed by the eight compass points.
/// </summary>
public sealed class ArenaCitizenDialogueBridgeV01
{
    /// <summary>
    /// The index order must match both the line order of sections 260 and 261 and the strings the
    /// conversation authority returns; "here" is not listed, so ResolveWhereIs rejects it.
    /// </summary>
    private static readonly string[] CompassPoints =
    {
        "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west"
    };

    private readonly ArenaCitizenDialogueCatalogV01 catalog;
    /// <summary>
    /// Given 260 or 261, returns that section's lines; a null or too-short list makes
    /// ResolveWhereIs throw.
    /// </summary>
    private readonly Func<int, IReadOnlyList<string>> requireDirectionSection;
    private readonly ArenaCitizenDialogueResolverV01 resolver = new();

    public ArenaCitizenDialogueBridgeV01(
        ArenaCitizenDialogueCatalogV01 catalog,
        Func<int, IReadOnlyList<string>> requireDirectionSection)
    {
        this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        this.requireDirectionSection = requireDirectionSection ?? throw new ArgumentNullException(nameof(requireDirectionSection));
    }

    public string GenerateCitizenName(int raceId, ArenaCitizenDialogueGenderV01 gender, uint seed)
    {
        return ArenaCitizenNameRuntimeV01.GenerateHumanName(raceId, gender, seed, catalog.NameChunks);
    }

    public string GenerateCitizenName(int raceId, ArenaCitizenDialogueGenderV01 gender, int seed)
    {
        // The unchecked cast keeps the bit pattern, so a seed of -1 becomes 4294967295.
        return GenerateCitizenName(raceId, gender, unchecked((uint)seed));
    }

    public ArenaCitizenDialogueResolutionV01 Resolve(ArenaCitizenDialogueRequestV01 request, ArenaCitizenRngV01 rng)
    {
        RequireRequest(request, rng);
        // Two draws happen in order: this one picks the section, then Pick draws the entry. For
        // example, a draw of 37 gives 100 + 7, which is section "0107".
        int section = 100 + rng.NextUInt16() % 30;
        return Pick(section.ToString("D4", CultureInfo.InvariantCulture), request, rng);
    }

    public ArenaCitizenDialogueResolutionV01 ResolveRumor(bool work, ArenaCitizenDialogueRequestV01 request, ArenaCitizenRngV01 rng)
    {
        RequireRequest(request, rng);
        return Pick(work ? "0160" : "0159", request, rng);
    }

    public ArenaCitizenDialogueResolutionV01 ResolveWhereIs(
        int approximateDistanceCells,
        string direction,
        ArenaCitizenDialogueRequestV01 request,
        ArenaCitizenRngV01 rng)
    {
        RequireRequest(request, rng);
        int point = Array.IndexOf(CompassPoints, direction);
        if (point < 0) throw new ArgumentException("A compass direction is required.", nameof(direction));
        // For example, 17 cells exceeds 16 and picks 261, while 16 cells picks 260.
        int section = ArenaCitizenConversationAuthorityV01.WhereIsUsesMapInscription(approximateDistanceCells) ? 261 : 260;
        var lines = requireDirectionSection(section);
        if (lines == null || point >= lines.Count) throw new InvalidOperationException("CITIZEN_DIRECTION_SECTION_INCOMPLETE:" + section);
        // %dir and %dis are added on top of the base context that already holds %cn; the distance
        // is given in cells, not Arena units.
        var context = Context(request, rng)
            .Set("%dir", direction)
            .Set("%dis", approximateDistanceCells.ToString(CultureInfo.InvariantCulture));
        return new ArenaCitizenDialogueResolutionV01(Fill(lines[point], context), section.ToString("D4", CultureInfo.InvariantCulture), point);
    }

    private ArenaCitizenDialogueResolutionV01 Pick(string sectionId, ArenaCitizenDialogueRequestV01 request, ArenaCitizenRngV01 rng)
    {
        if (!catalog.Sections.TryGetValue(sectionId, out var lines) || lines.Count == 0)
            throw new InvalidOperationException("CITIZEN_DIALOGUE_SECTION_MISSING:" + sectionId);
        // For example, a draw of 1000 over 12 lines gives entry 4.
        int entry = rng.NextUInt16() % lines.Count;
        return new ArenaCitizenDialogueResolutionV01(Fill(lines[entry], Context(request, rng)), sectionId, entry);
    }

    private string Fill(string line, ArenaCitizenDialogueContextV01 context)
    {
        var (text, unresolved) = resolver.Resolve(line, context);
        // Only the first unresolved token is named in the message.
        if (unresolved.Count > 0) throw new InvalidOperationException("DIALOGUE_HANDLER_VALUE_REQUIRED:" + unresolved[0]);
        return text;
    }

    private static ArenaCitizenDialogueContextV01 Context(ArenaCitizenDialogueRequestV01 request, ArenaCitizenRngV01 rng)
    {
        var world = request.Context;
        var context = new ArenaCitizenDialogueContextV01(world.PlayerFullName, world.PlayerGender, rng)
        {
            InitialDialogueGender = world.CitizenGender
        };
        // %cn is always set, and a null city name is set as an empty string.
        context.Set("%cn", world.CityName ?? "");
        return context;
    }

    private static void RequireRequest(ArenaCitizenDialogueRequestV01 request, ArenaCitizenRngV01 rng)
    {
        // A request whose Context is null throws the same ArgumentNullException as a null request.
        if (request?.Context == null) throw new ArgumentNullException(nameof(request));
        if (rng == null) throw new ArgumentNullException(nameof(rng));
    }
}
