/*
 * A mutable record for one placed anchor of a normalized map, built either property by property
 * through object initializers or through the ten-argument constructor. Every string property
 * starts empty rather than null. The optional source values are nullable ints that stay null
 * unless set. Being a record, two anchors are equal when all their properties match.
 */
namespace TesArenaRemake.Foundation;

/// <summary>
/// One placed thing of a normalized map (start point, NPC, monster spawn, item, quest marker,
/// trigger, feature): where it stands, what it is and the source record and authority it comes
/// from.
/// </summary>
public sealed record ArenaNormalizedAnchor
{
    public ArenaNormalizedAnchor()
    {
    }

    /// <summary>
    /// Null arguments become empty strings. LineId, Role, RegionId, SourceRecordId and the other
    /// properties it does not take keep their defaults.
    /// </summary>
    public ArenaNormalizedAnchor(string anchorId, string levelId, int x, int y, string kind, string family,
        string entityTemplateId, string authority, bool fixtureEligible, string fixtureFamilyId)
    {
        AnchorId = anchorId ?? "";
        LevelId = levelId ?? "";
        X = x;
        Y = y;
        Kind = kind ?? "";
        Family = family ?? "";
        EntityTemplateId = entityTemplateId ?? "";
        Authority = authority ?? "";
        FixtureEligible = fixtureEligible;
        FixtureFamilyId = fixtureFamilyId ?? "";
    }

    public string AnchorId { get; set; } = "";
    public string Authority { get; set; } = "";
    public string EntityTemplateId { get; set; } = "";
    /// <summary>
    /// The map package compiler lists loot anchors whose Family is exactly CHEST as chests.
    /// </summary>
    public string Family { get; set; } = "";
    public bool FixtureEligible { get; set; }
    public string FixtureFamilyId { get; set; } = "";
    public string Kind { get; set; } = "";
    public string LevelId { get; set; } = "";
    public string LineId { get; set; } = "";
    public int? OriginalEntityIndex { get; set; }
    public string RegionId { get; set; } = "";
    /// <summary>
    /// A feature whose Role is exactly SERVICE is listed by the map package compiler as a service
    /// anchor.
    /// </summary>
    public string Role { get; set; } = "";
    public int? SourceFlatProperties { get; set; }
    public int? SourceLightIntensity { get; set; }
    public string SourceRecordId { get; set; } = "";
    public int? SourceTriggerCallbackBSelector { get; set; }
    public int? SourceYOffsetArenaUnits { get; set; }
    public double SubcellX { get; set; }
    public double SubcellY { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public string ImportDisposition { get; set; } = "";
    public string AttachmentMode { get; set; } = "";
    public string BillboardMode { get; set; } = "";
    public string CollisionMode { get; set; } = "";
}
