namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// Who a generated citizen is: stable id, pool ordinal, gender, name seed and presentation asset.
/// </summary>
public sealed record ArenaCitizenIdentityV01
{
    public ArenaCitizenGenderV01 Gender { get; set; }
    public ushort NameSeed { get; set; }
    public int PoolOrdinal { get; set; }
    public string PresentationSourceAssetId { get; set; } = "";
    public string StableCitizenId { get; set; } = "";
}
