namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// One province of the world-location registry: its id and index, its source name and province
/// map asset, and the rectangle it covers on the 320 × 200 continental map.
/// </summary>
public sealed class ArenaProvinceDefinitionV01
{
    public string ProvinceId { get; set; } = "";
    public int ProvinceIndex { get; set; }
    public string SourceName { get; set; } = "";
    public string SourceMapAsset { get; set; } = "";
    public int ContinentalX { get; set; }
    public int ContinentalY { get; set; }
    public int ContinentalWidth { get; set; }
    public int ContinentalHeight { get; set; }
}
